/*
 * Two value providers read settings by ValueKey, one from the registry and one from an XML
 * response document, and turn raw objects into typed ValueSet results. Each GetValue tries the
 * key's names in the order ValueKey.AllKeys yields them and returns the first match, wrapped with
 * a description of its source. The typed getters call GetValue and then convert the result. They
 * return an empty ValueSet when the value is missing or cannot be converted. The registry provider
 * searches the current user, then the local machine, then on a 64-bit OS the other local-machine
 * view. The XML provider resolves slash-containing keys as XPath and falls back to key=value lines
 * parsed from user/custom_settings.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Xml;
using Microsoft.Win32;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Text;

namespace SelveNor {
    /// <summary>
    /// Reads settings from the SelveNor\SFT key, trying the current user before the local machine.
    /// </summary>
    public class SharedSettingsRegistryProvider : ISharedSettingsValueProvider {
        // Registry
        private const string RelRegKeyPath = @"SelveNor\SFT";
        /// <summary>
        /// Path opened under each root hive, i.e. Software\SelveNor\SFT.
        /// </summary>
        public const string RegKeyPath = @"Software\" + RelRegKeyPath;

        // Singleton instance
        private static SharedSettingsRegistryProvider _instance = new SharedSettingsRegistryProvider();
        /// <summary>
        /// One shared instance, created when the type is initialized; the class holds no
        /// per-instance fields, so sharing it carries no state between calls.
        /// </summary>
        public static SharedSettingsRegistryProvider Instance { get { return _instance; } }

        /// <summary>
        /// Only a value stored as a string array (a multi-string registry value) yields a result;
        /// any other type, or a missing value, returns an empty ValueSet.
        /// </summary>
        public ValueSet<string[]> GetValueArray(ValueKey key) {
            ValueSet<object> val = GetValue(key);
            if (val.HasValue) {
                var stringArray = val.Value as string[];
                if (stringArray != null) {
                    // Trailing zeros can appear in BDR paths
                    for (int i = 0; i < stringArray.Length; i++)
                        stringArray[i] = stringArray[i].TrimEnd('\0');
                    // The trimming above edits the array returned by GetValue in place, and that
                    // same array is wrapped here.
                    return new ValueSet<string[]>(stringArray, val.SourceInfo);
                }
            }
            return new ValueSet<string[]>();
        }

        /// <summary>
        /// Accepts anything Convert.ToUInt32 can convert, such as a DWORD int or a numeric string.
        /// Negative numbers, overflow, non-numeric text and a null value all give an empty ValueSet
        /// instead of an exception. Example: "42" gives 42; "-1" gives no value.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", 
            Justification="We really don't care")]
        public ValueSet<uint?> GetValueUInt32(ValueKey key) {
            ValueSet<object> val = GetValue(key);
            if (val.HasValue) {
                object o = val.Value;
                try {
                    if (o != null)
                        return new ValueSet<uint?>((uint?)Convert.ToUInt32(o, CultureInfo.InvariantCulture), val.SourceInfo);
                }
                catch {}
            }
            return new ValueSet<uint?>();
        }

        /// <summary>
        /// Example: key HKEY_CURRENT_USER\Software\SelveNor\SFT with value name Limit gives
        /// "HKEY_CURRENT_USER\Software\SelveNor\SFT:Limit".
        /// </summary>
        private static string GetSourceInfo(RegistryKey key, string keyName) {
            return string.Format(CultureInfo.CurrentCulture, @"{0}:{1}", key.Name, keyName);
        }

        /// <summary>
        /// Yields root keys lazily in search order, each with a short label used only in trace
        /// output. The other-view key is opened only when the caller advances to it and is disposed
        /// when the iterator resumes or is disposed, so it stays open while GetValue reads from it.
        /// </summary>
        private IEnumerable<KeyValuePair<RegistryKey, string>> GetRootKeys() {
                yield return new KeyValuePair<RegistryKey,string>(Registry.CurrentUser, "HKCU");
                yield return new KeyValuePair<RegistryKey,string>(Registry.LocalMachine, "HKLM");
                if (Environment.Is64BitOperatingSystem) { // 64 bit OS, we need to test the other view
                    // A 64-bit process sees the 64-bit view by default, so the other view is the
                    // 32-bit one, and the reverse holds for a 32-bit process.
                    RegistryView registryView64 = Environment.Is64BitProcess ? RegistryView.Registry32 : RegistryView.Registry64;
                    string viewString = Environment.Is64BitProcess ? "HKLM-32" : "HKLM-64";
                    using (RegistryKey otherView = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, registryView64)) {
                        yield return new KeyValuePair<RegistryKey,string>(otherView, viewString);
                    }
                }
        }

        /// <summary>
        /// Roots are the outer loop and key names the inner one, so any name found under HKCU wins
        /// over every name under HKLM. Example: HKCU holding only the plain setting name beats HKLM
        /// holding the XPath name. A root without the SFT subkey is skipped.
        /// </summary>
        public ValueSet<object> GetValue(ValueKey key) {
            foreach (var rootKeyEntry in GetRootKeys()) {
                using (RegistryKey SFTKey = rootKeyEntry.Key.OpenSubKey(RegKeyPath)) {
                    if (SFTKey != null) {
                        // Value names are read once per root so that each candidate name is tested
                        // with a case-insensitive match before any value is read.
                        string[] regSubKeyNames = SFTKey.GetValueNames();
                        foreach (var keyName in key.AllKeys) {
                            // value names in the registry are case insensitive, from quick testing
                            // this appears to have the same results as the Qt wrapper (which uses
                            // QString::contains.)
                            if (!string.IsNullOrEmpty(Array.Find(regSubKeyNames,
                                    s => string.Equals(keyName, s, StringComparison.OrdinalIgnoreCase)))) {
                                Trace.TraceInformation(string.Format(CultureInfo.CurrentCulture,
                                    "{2} reg key found {0}, querying value {1}", RegKeyPath, keyName, rootKeyEntry.Value));
                                // A name that is listed but reads back as null still ends the
                                // search, giving HasValue true with a null Value.
                                object settingObj = SFTKey.GetValue(keyName, null);
                                Trace.TraceInformation(settingObj == null ? "value not found" : 
                                    string.Format(CultureInfo.CurrentCulture, "Value is {0}", settingObj));
                                return new ValueSet<object>(settingObj, GetSourceInfo(SFTKey, keyName));
                            }
                        }
                    }
                }
            }
            // Reached when no root has the subkey or none of its value names match; HasValue is
            // false.
            return new ValueSet<object>();
        }

        /// <summary>A setting is true if it reads "true" (in any case) or is a number below 9
        /// other than 0; it is false if it reads "false" or is 0.</summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", 
            Justification="We really don't care")]
        public ValueSet<bool?> GetValueBool(ValueKey key) {
            // Any exception, from the registry read or from Convert.ToInt32 on text such as "yes",
            // is swallowed and gives an empty ValueSet.
            try {
                ValueSet<object> val = GetValue(key);
                if (val.HasValue) {
                    object settingObj = val.Value;
                    if (settingObj != null) {
                        string strVal = settingObj as string;
                        if (strVal != null) {
                            // "True" and "FALSE" both match here. Other strings fall through to
                            // numeric conversion, so "1" gives true.
                            switch (strVal.ToUpperInvariant()) {
                                case "TRUE":
                                    return new ValueSet<bool?>(true, val.SourceInfo);
                                case "FALSE":
                                    return new ValueSet<bool?>(false, val.SourceInfo);
                            }
                        }
                        // All other strings will be converted (and error out if not possible). We don't need 
                        // to check explicitly for RegistryValueKind should be entered as DWORD and that
                        // this method will work for any other kind.
                        int i = Convert.ToInt32(settingObj, CultureInfo.InvariantCulture);
                        // Example: DWORD 5 gives true, 0 gives false, and 9 or 12 give an empty
                        // ValueSet.
                        if (i < 9) // Docs only specify up to 8
                            return new ValueSet<bool?>(i != 0, val.SourceInfo);
                    }
                }
            }
            catch {}
            return new ValueSet<bool?>();
        }
    }

    /// <summary>
    /// Wraps one parsed XML response: the document is kept and queried on each lookup, while the
    /// custom lines are parsed once, here in the constructor.
    /// </summary>
    [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Xml")]
    internal class SharedSettingsXmlResponseProvider : ISharedSettingsValueProvider {
        private XmlDocument xml;
        /// <summary>
        /// Custom keys are matched case-insensitively, like registry value names.
        /// </summary>
        private Dictionary<string, string> customLines = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public SharedSettingsXmlResponseProvider(XmlDocument doc) {
            xml = doc;
            XmlNode customSettingsNode = doc.SelectSingleNode("user/custom_settings");
            if (customSettingsNode != null) {
                string customSettings = customSettingsNode.InnerText;
                if (!string.IsNullOrEmpty(customSettings)) {
                    if (!string.IsNullOrEmpty(customSettings)) {
                        // Splitting on each newline character separately and dropping empty
                        // entries handles CRLF and LF text alike. Each line is split at its first
                        // '=' only, so "url=a=b" stores key "url" with value "a=b". Lines without
                        // '=' are ignored, and for a duplicate key the first occurrence wins.
                        var lines = customSettings.Split(Environment.NewLine.ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                        foreach (string line in lines) {
                            var split = line.Split(new char[] { '=' }, 2);
                            if (split.Length == 2) {
                                var key = split[0].Trim();
                                if (!customLines.ContainsKey(key)) {
                                    customLines.Add(key, split[1].Trim());
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns null instead of an empty ValueSet so the caller can tell a miss from a hit; the
        /// source info reads e.g. "CustomLine:Limit".
        /// </summary>
        private ValueSet<object>? GetCustomValue(string keyName) {
            if (customLines.ContainsKey(keyName)) {
                return new ValueSet<object>(customLines[keyName] ?? "", 
                    string.Format(CultureInfo.CurrentCulture, "CustomLine:{0}", keyName));
            }
            return null;
        }


        /// <summary>
        /// For each name from AllKeys, an XPath lookup runs first when the name contains '/', then
        /// the custom lines are checked, and the first hit returns. A plain name without '/' is
        /// looked up only in the custom lines.
        /// </summary>
        public ValueSet<object> GetValue(ValueKey key) {
            foreach (string keyName in key.AllKeys) {
                bool isXPath = keyName.Contains("/");
                if (isXPath) {
                    var node = xml.SelectSingleNode(keyName);
                    if (node != null) {
                        string nodeText = node.InnerText;
                        string typeAttr = node.Attributes["type"] == null ? null : node.Attributes["type"].Value;
                        // The node's type attribute picks the conversion. Bool text must be
                        // exactly lowercase "true" or "false". A failed bool or integer conversion
                        // breaks out to the custom-line check for the same name instead of
                        // returning. A missing or unknown type returns the raw inner text.
                        switch (typeAttr) {
                            case "bool":
                            case "boolean":
                                switch (nodeText) {
                                    case "true":
                                        return new ValueSet<object>(true, new XmlNodeSourceInfo(node));
                                    case "false":
                                        return new ValueSet<object>(false, new XmlNodeSourceInfo(node));
                                }
                                break;
                            case "integer":
                                uint value;
                                // NumberStyles.None allows digits only: "42" gives 42u, while "
                                // 42", "+5", "-1" and "4294967296" all fail.
                                if (uint.TryParse(nodeText, NumberStyles.None, CultureInfo.InvariantCulture, out value))
                                    return new ValueSet<object>(value, new XmlNodeSourceInfo(node));
                                break;
                            case "array":
                                var arr = new List<string>();
                                // "*" selects only element children, and each item's full inner
                                // text is used. Empty items are dropped, so an array whose items
                                // are all empty still returns an empty array that counts as a
                                // value.
                                foreach (XmlElement itemNode in node.SelectNodes("*")) {
                                    string itemText = itemNode.InnerText;
                                    // Ignore empty strings
                                    if (!string.IsNullOrEmpty(itemText))
                                        arr.Add(itemText);
                                }
                                return new ValueSet<object>(arr.ToArray(), new XmlNodeSourceInfo(node));
                                // Other types... we don't have other JSON types to convert
                            default:
                                return new ValueSet<object>(nodeText, new XmlNodeSourceInfo(node));
                        }
                    }
                }

                // Check custom values
                // Only reasonable to resemble Registry on custom_lines
                var customValue = GetCustomValue(keyName);
                if (customValue.HasValue) {
                    return customValue.Value;
                }

            }
            return new ValueSet<object>();
        }

        /// <summary>
        /// Bools from typed nodes pass through, and the strings "0" to "8" follow the registry
        /// rule. Any other string gives no value, including "true" from an untyped node or a custom
        /// line. A uint from an integer node goes through Convert.ToInt32, where values above
        /// int.MaxValue throw and end up with no value.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", 
            Justification="We really don't care")]
        public ValueSet<bool?> GetValueBool(ValueKey keyName) {
            var vs = GetValue(keyName);
            if (vs.HasValue) {
                object o = vs.Value;
                if (o is bool)
                    return new ValueSet<bool?>((bool)o, vs.SourceInfo);
                else if (o is string) {
                    switch ((string)o) {
                        case "1":
                        case "2":
                        case "3":
                        case "4":
                        case "5":
                        case "6":
                        case "7":
                        case "8":
                            return new ValueSet<bool?>(true, vs.SourceInfo);
                        case "0":
                            return new ValueSet<bool?>(false, vs.SourceInfo);
                    }
                } else {
                    try {
                        return new ValueSet<bool?>(Convert.ToInt32(vs.Value, CultureInfo.InvariantCulture) != 0, vs.SourceInfo);
                    } catch {}
                }
            }
            return new ValueSet<bool?>();
        }

        /// <summary>
        /// Converts bools (true gives 1), uints and numeric strings. Unparsable text, negative
        /// numbers and string arrays throw, which is caught and gives an empty ValueSet.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", 
            Justification="We really don't care")]
        public ValueSet<uint?> GetValueUInt32(ValueKey keyName) {
            ValueSet<object> val = GetValue(keyName);
            if (val.HasValue) {
                try {
                    return new ValueSet<uint?>((uint?)Convert.ToUInt32(val.Value, CultureInfo.InvariantCulture), val.SourceInfo);
                }
                catch { }
            }
            return new ValueSet<uint?>();
        }

        /// <summary>
        /// Only typed array nodes produce a string[]; custom lines are always strings, so they
        /// never yield an array here.
        /// </summary>
        public ValueSet<string[]> GetValueArray(ValueKey keyName) {
            ValueSet<object> val = GetValue(keyName);
            if (val.HasValue) {
                object o = val.Value;
                var arr = o as string[];
                if (arr != null)
                    return new ValueSet<string[]>(arr, val.SourceInfo);
            }
            return new ValueSet<string[]>();
        }

        /// <summary>
        /// Kept as source info and turned into a path only when ToString is called. Only element
        /// ancestors are prefixed, so element limit under user gives "xml:user/limit".
        /// </summary>
        private struct XmlNodeSourceInfo {
            public XmlNode Node;

            public XmlNodeSourceInfo(XmlNode node) {
                Node = node;
            }

            public override string ToString() {
                var sb = new StringBuilder(Node.Name);
                for (var node = Node.ParentNode; node != null; node = node.ParentNode) {
                    if (node.NodeType == XmlNodeType.Element) {
                        sb.Insert(0, '/');
                        sb.Insert(0, node.Name);
                    }
                }
                sb.Insert(0, "xml:");
                return sb.ToString();
            }
        }
    }
}
