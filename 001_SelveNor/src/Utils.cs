using System;
using System.Collections.Generic;
using System.Text;
using System.Diagnostics;
using System.ServiceModel.Security;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Xml.Serialization;
using System.Text.RegularExpressions;
using System.Globalization;
using System.IO.Compression;

using dt = System.Diagnostics.Trace;
using System.Security.Cryptography.X509Certificates;

namespace SelveNor
{
    #region Utils class
    /// <summary>
    /// Provides some notifications support
    /// </summary>
    [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId="Utils")]
    public static class Utils
    {
        /// <summary>
        /// An email regex pattern
        /// </summary>
        public const string EmailRegexPattern = @"([a-zA-Z0-9_\-\.]+)@((\[[0-9]{1,3}\.[0-9]{1,3}\.[0-9]{1,3}\.)|(([a-zA-Z0-9\-]+\.)+))([a-zA-Z]{2,4}|[0-9]{1,13})";

        private static Wcf.WcfHelper /*Nullable*/ _wcfHelper;
        private static IEnvironmentInformation _environment;

        /// <summary>
        /// Gets the shared WCF helper, creating it on first use
        /// </summary>
        public static Wcf.WcfHelper/*!*/ WcfHelper { get { return _wcfHelper ?? (_wcfHelper = new Wcf.WcfHelper()); } }

        /// <summary>
        /// Replaces escaped line break sequences with actual line breaks
        /// </summary>
        public static string LocalizeString(string value)
        {
            if (string.IsNullOrEmpty(value))
                return value;
            // Turns the two-character sequences backslash-n and backslash-r from resource text
            // into real line breaks.
            return value.Replace("\\n", "\n").Replace("\\r", "\r");
        }

        /// <summary>
        /// Determines whether the argument is present in the argument list
        /// </summary>
        public static bool FindArg(string[] args, string arg)
        {
            return (args != null && Array.IndexOf<string>(args, arg) >= 0);
        }

        /// <summary>
        /// Writes all exception information into the debug log
        /// </summary>
        [Conditional("TRACE")]
        public static void Trace(Exception ex)
        {
            // The null check runs only in TRACE builds, because without TRACE the whole call is
            // removed, arguments included.
            if (ex == null)
            {
                throw new ArgumentNullException("ex");
            }
            TraceError(ex.ToString());
        }

        /// <summary>
        /// Writes the error message into the debug log
        /// </summary>
        [Conditional("TRACE")]
        public static void TraceError(string message)
        {
            dt.TraceError(message);
        }

        /// <summary>
        /// Determines that value1 is the same as or equivalent to value2
        /// </summary>
        public static bool IsSame<T>(T[]/*!*/ value1, T[]/*!*/ value2)
            where T: IEquatable<T>
        {
            if (value1 == null) { throw new ArgumentNullException("value1"); }
            if (value2 == null) { throw new ArgumentNullException("value2"); }
            // Arrays of different lengths are never equal. Two empty arrays are equal. A null
            // element throws on Equals.
            if (value1.Length != value2.Length)
                return false;

            for (int i = 0; i < value1.Length; i++)
            {
                if (!value1[i].Equals(value2[i]))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Writes the message into the debug log only when verbose logging is enabled
        /// </summary>
        [Conditional("TRACE")]
        public static void TraceVerbose(string message)
        {
            if (EnvironmentInfo.VerboseLoggingEnabled)
            {
                dt.WriteLine(message);
            }
        }

        /// <summary>
        /// Writes the message into the debug log
        /// </summary>
        [Conditional("TRACE")]
        public static void TraceInformation(string /*!*/ message)
        {
            dt.TraceInformation(message);
        }

        /// <summary>
        /// Gets the target value
        /// </summary>
        /// <param name="value">String value to localize</param>
        /// <returns>Message</returns>
        public static string LocalizeString(/*Nullable*/FormatString value)
        {
            return value.DefaultValue;
        }

        /// <summary>
        /// Creates a policy instance through the class factory
        /// </summary>
        public static void CreatePolicy<T>(out T value)
        {
            value = ClassFactory.Instance.CreatePolicy<T>();
        }

        /// <summary>
        /// Returns ULong if the string contains unsigned integer
        /// </summary>
        public static ulong /*Nullable*/? ToUlong(string /*Nullable*/ value)
        {
            ulong result;
            // NumberStyles.None rejects signs, spaces and separators, so " 12", "-1" and "1,000"
            // all return null, as do overflow and null input.
            if (!ulong.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out result))
                return null;
            return result;
        }


        /// <summary>
        /// Provides safe formatting of translatable strings
        /// </summary>
        public static string Format(FormatString /*!*/ formatValue, /*Nullable*/object par)
        {
            string value = LocalizeString(formatValue);
            try
            {
                return string.Format(CultureInfo.CurrentCulture, value, par);
            }
            catch (FormatException)
            {
                // Catching FormatException keeps a bad translated mask, such as one with stray
                // braces or an index past the arguments, from crashing the caller. The unformatted
                // mask is returned instead.
                dt.TraceError("Invalid format mask: {0} from formatValue {1}", value, formatValue);
                return value;
            }
        }


        /// <summary>
        /// Provides safe formatting of translatable strings
        /// </summary>
        public static string Format(FormatString /*!*/ formatValue, /*Nullable*/object par1, /*Nullable*/object par2)
        {
            string value = LocalizeString(formatValue);
            try
            {
                return string.Format(CultureInfo.CurrentCulture, value, par1, par2);
            }
            catch (FormatException)
            {
                dt.TraceError("Invalid format mask: {0} from formatValue {1}", value, formatValue);
                return value;
            }
        }


        /// <summary>
        /// Provides safe formatting of translatable strings
        /// </summary>
        public static string Format(FormatString /*!*/ formatValue, /*Nullable*/params object[] /*!*/ pars)
        {
            string value = LocalizeString(formatValue);
            try
            {
                return string.Format(CultureInfo.CurrentCulture, value, pars);
            }
            catch (FormatException)
            {
                dt.TraceError("Invalid format mask: {0} from formatValue {1}", value,  formatValue);
                return value;
            }
        }


        /// <summary>
        /// Provides safe formatting of translatable strings
        /// </summary>
        public static string Format(string /*!*/ formatValue, /*Nullable*/object par)
        {
            try
            {
                return string.Format(CultureInfo.CurrentCulture, LocalizeString(formatValue), par);
            }
            catch (FormatException)
            {
                dt.TraceError("Invalid format mask: {0}", formatValue);
                // The raw input is returned, so escaped line breaks are not converted on this
                // path.
                return formatValue;
            }
        }

        /// <summary>
        /// Provides safe formatting of translatable strings
        /// </summary>
        public static string Format(string /*!*/ formatValue, /*Nullable*/object par1, /*Nullable*/object par2)
        {
            try
            {
                return string.Format(CultureInfo.CurrentCulture, LocalizeString(formatValue), par1, par2);
            }
            catch (FormatException)
            {
                dt.TraceError("Invalid format mask: {0}", formatValue);
                return formatValue;
            }
        }

        /// <summary>
        /// Provides safe formatting of translatable strings
        /// </summary>
        public static string Format(string /*!*/ formatValue, /*Nullable*/params object[] /*!*/ pars)
        {
            try
            {
                return string.Format(CultureInfo.CurrentCulture, LocalizeString(formatValue), pars);
            }
            catch (FormatException)
            {
                dt.TraceError("Invalid format mask: {0}", formatValue);
                return formatValue;
            }
        }
        
        /// <summary>
        /// Gets human-readable file/process size
        /// </summary>
        public static string GetFileSize(ulong bytes)
        {
            return BytesToString(bytes, 1, 1);
        }

        public static T[] ToArray<T>(IEnumerable<T>/*!*/ source)
        {
            return new List<T>(source).ToArray();
        }

        private static string GetDecimalMask(int decimals)
        {
            // For example, 2 gives ".00" and 0 or less gives an empty string, which becomes the
            // number format of the "{0}" in the size message masks.
            if (decimals > 0) return "." + new string('0', decimals);
            return "";
        }

        /// <summary>
        /// Converts TimeSpan to the printable expression
        /// </summary>
        /// <param name="timeSpan">Time span</param>
        /// <returns></returns>
        public static string ToString(TimeSpan? timeSpan)
        {
            if (!timeSpan.HasValue)
                return null;
            return ToString(timeSpan.Value);
        }

        /// <summary>
        /// Converts TimeSpan to the printable expression
        /// </summary>
        /// <param name="timeSpan">Time span</param>
        /// <returns></returns>
        public static string ToString(TimeSpan timeSpan)
        {
            // From one hour up, hours and minutes are shown. Remaining seconds are dropped in the
            // hour form.
            if (timeSpan.TotalHours >= 1) 
                return Format(Messages.TimeLeft_HoursMin, (int)timeSpan.TotalHours, timeSpan.Minutes);
            else if (timeSpan.TotalMinutes >= 1) 
                return Format(Messages.TimeLeft_Min, timeSpan.Minutes, timeSpan.Seconds);
            // Under a minute, the seconds are passed as a fractional double. Rounding depends on
            // the message mask.
            return Format(Messages.TimeLeft_Sec, timeSpan.TotalSeconds);
        }

        /// <summary>
        /// Converts number of bytes to appropriate CB/kb/MB/TB expression
        /// </summary>
        public static string BytesToString(ulong bytes, int mbDecimals, int kbDecimals)
        {
            // The limits are strict, so exactly 1024 bytes shows as bytes and exactly 1048576
            // shows as KB. For example, 1572864 bytes with 1 decimal gives 1.5 MB.
            if (bytes > 1048576) return Format(Messages.FileSize_MB.Replace("{0}", "{0:0" + GetDecimalMask(mbDecimals) + "}"), bytes / 1024.0 / 1024.0);
            if (bytes > 1024) return Format(Messages.FileSize_KB.Replace("{0}", "{0:0" + GetDecimalMask(kbDecimals) + "}"), bytes / 1024.0);
            return Format(Messages.FileSize_Bytes, bytes);
        }

        /// <summary>
        /// Erases temporary files and root temporary file directory
        /// </summary>
        public static void ShutdownSession()
        {
            // The first call creates the handler, so shutting down also fixes the environment (see
            // the EnvironmentInfo setter).
            TempFiles.Dispose();
        }

        private static TempFileHandler _tempFiles;

        /// <summary>
        /// Gets access to temporary files
        /// </summary>
        public static TempFileHandler TempFiles
        {
            get
            {
                if (_tempFiles == null)
                {
                    string subFolder = EnvironmentInfo.TempSubfolder;
                    if (string.IsNullOrEmpty(subFolder))
                    {
                        // GetEntryAssembly returns null when the entry point is unmanaged, such as
                        // an Office add-in host. A custom environment must then provide
                        // TempSubfolder.
                        subFolder = Assembly.GetEntryAssembly().GetName().Name + ".dir";
                    }
                    _tempFiles = new TempFileHandler(subFolder);
                }
                return _tempFiles;
            }
        }

        /// <summary>
        /// Provides access to environment settings for this context
        /// </summary>
        public static IEnvironmentInformation EnvironmentInfo
        {
            get { return _environment ?? GenericEnvironment.Default; }
            set {
                    // The environment must be set before the first use of temp files, because the
                    // temp folder name has already been taken from it.
                    if (_tempFiles != null)
                        throw new InvalidOperationException();
                    _environment = value;
                }
        }

        /// <summary>
        /// Returns an HTML-decoded value equivalent to the input.
        /// </summary>
        /// <param name="text">Original text</param>
        /// <returns>HTML-decoded string</returns>
        public static string HtmlDecode(string text)
        {
            if (text == null) return null;
            // Only the five named XML entities are decoded. Numeric references such as those
            // written by HtmlEncode are left unchanged.
            return Regex.Replace(text, @"&(?<v>\w+);", m => {
                switch (m.Groups["v"].Value)
                {
                    case "quot": return "\"";
                    case "lt": return "<";
                    case "gt": return ">";
                    case "apos": return "'";
                    case "amp": return "&";
                }
                return m.Value;
            });
        }

        /// <summary>
        /// Returns an HTML-encoded value equivalent to the input.
        /// </summary>
        /// <param name="text">Original text</param>
        /// <returns>HTML-encoded string</returns>
        [SuppressMessage("Microsoft.Globalization", "CA1308:NormalizeStringsToUppercase")]
        public static string HtmlEncode(string /*Nullable*/ text)
        {
            if (text == null)
                return null;
            StringBuilder/*!*/ builder = new StringBuilder(text.Length);
            foreach (char forEach in text)
            {
                switch (forEach)
                {
                    case '<': builder.Append("&lt;"); break;
                    case '>': builder.Append("&gt;"); break;
                    case '"': builder.Append("&quot;"); break;
                    case '&': builder.Append("&amp;"); break;
                    default:
                        // Characters above 159 become decimal references, so the output stays
                        // ASCII for Latin-1 and beyond. Control and C1 characters pass through
                        // unchanged, and apostrophes are not encoded.
                        if (forEach > (char)(159))
                        {
                            builder.Append("&#");
                            builder.Append(((int)forEach).ToString(CultureInfo.InvariantCulture));
                            builder.Append(';');
                        }
                        else builder.Append(forEach);
                        break;
                }
            } //foreach
            return builder.ToString();
        }

        #region Generic environment
        [ComVisible(false)]
        internal /* Struct */ struct GenericEnvironment : IEnvironmentInformation
        {
            /// <summary>
            /// A new struct is returned each time, so properties set on Default never persist.
            /// VerboseLoggingEnabled is always false through it.
            /// </summary>
            internal static GenericEnvironment Default { get { return new GenericEnvironment(); } }

            [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
            public bool UnsecuredHttpDisabled { get; set; }
            
            public bool AllowInsecureHttps { get { return !UnsecuredHttpDisabled; } }
            
            public string AppName { get { return Messages.ApplicationName; } }

            public bool VerboseLoggingEnabled { get; set; }
            
            public bool IsEmailClient { get { return false; } }

            public bool ModeOutlook2003 { get { return false; } }

            public IntPtr NativeWindowHandle { get { return IntPtr.Zero; } }

            public string TempSubfolder { get { return null; } }

            /// <summary>
            /// Falls back to the calling or executing assembly when there is no managed entry
            /// assembly.
            /// </summary>
            public Version AppVersion { get { return (Assembly.GetEntryAssembly() ?? Assembly.GetCallingAssembly() ?? Assembly.GetExecutingAssembly()).GetName().Version; } }
        }
        #endregion // GenericEnvironment

    }
    
    #endregion // Utils

}
