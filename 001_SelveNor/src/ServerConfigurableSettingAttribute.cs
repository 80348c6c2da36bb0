/*
 * Attributes that tie a property to a setting path and a default value; the numeric variant adds a
 * scale factor and the string-array variant adds separator characters. A setting counts as custom
 * when it has no path or its path has no slash. This matches the XML provider, which runs only
 * slash-containing keys as XPath queries and otherwise looks in the custom lines.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace SelveNor {
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
    [SuppressMessage("Microsoft.Performance", "CA1813:AvoidUnsealedAttributes")]
    public class ServerConfigurableSettingAttribute : Attribute {
        private string _xPath;

        public string XPath {
            get { return _xPath; }
        }

        public object DefaultValue { get; set; }
        public string TrackIsEnforcedVarName { get; set; }

        /// <summary>
        /// With this constructor the XPath stays null, so IsCustomSetting is true.
        /// </summary>
        public ServerConfigurableSettingAttribute() {}

        [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "x")]
        public ServerConfigurableSettingAttribute(string xPath) {
            _xPath = xPath;
        }

        /// <summary>
        /// Example: null, "" and "Limit" are custom; "user/limit" is not.
        /// </summary>
        public bool IsCustomSetting {
            get { return string.IsNullOrEmpty(XPath) || !XPath.Contains("/"); }
        }
    }

    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
    public sealed class ServerConfigurableNumericSettingAttribute : ServerConfigurableSettingAttribute {
        private double _factor;

        [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "x")]
        public ServerConfigurableNumericSettingAttribute(string xPath) : base(xPath) {}
        /// <summary>
        /// A factor of zero or below, including the unset default, reads back as 1, so multiplying
        /// by it never zeroes a value. Example: Factor = -2 reads 1; Factor = 0.5 reads 0.5.
        /// </summary>
        public double Factor {
            get { return _factor <= 0d ? 1d : _factor; }
            set { _factor = value; }
        }
    }

    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
    public sealed class ServerConfigurableStringArraySettingAttribute : ServerConfigurableSettingAttribute {
        [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "x")]
        public ServerConfigurableStringArraySettingAttribute(string xPath) : base(xPath) { }

        public string ValueSeparators { get; set; }
    }
}
