/*
 * Names a setting by a plain name and an optional XPath, and lists the candidate names that
 * providers try in order. A string converts implicitly to a key with no XPath. Being a struct, a
 * key is copied on assignment, so setting a property on a copy leaves the original unchanged.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;

namespace SelveNor {
    [SuppressMessage("Microsoft.Performance", "CA1815:OverrideEqualsAndOperatorEqualsOnValueTypes", 
        Justification="By design")]
    public struct ValueKey {
        private string _settingName;
        private string _xPath;

        public static implicit operator ValueKey(string key) {
            return new ValueKey(key);
        }

        public ValueKey(string name) : this(name, null) {}

        [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId="x")]
        public ValueKey(string name, string xPath) {
            _settingName = name;
            _xPath = xPath;
        }

        /// <summary>
        /// The XPath comes first, so path lookups take precedence, and the name follows unless it
        /// equals the XPath. Example: name "Limit" with XPath "user/limit" yields "user/limit" then
        /// "Limit"; "Limit" with a null XPath yields only "Limit"; both null yields nothing.
        /// </summary>
        public IEnumerable<string> AllKeys {
            get {
                if (!string.IsNullOrEmpty(_xPath))
                    yield return _xPath;
                if (_settingName != _xPath)
                    yield return _settingName;
            }
        }

        public string SettingName {
            get { return _settingName; }
            set { _settingName = value; }
        }

        public string XPath {
            get { return _xPath; }
            set { _xPath = value; }
        }

        public override string ToString() {
            if (!string.IsNullOrEmpty(XPath))
                return string.Format(CultureInfo.CurrentCulture, "{0}; XPath: {1}", SettingName, XPath);
            else
                return SettingName;
        }
    }
}
