using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;

namespace SelveNor
{
    /// <summary>
    /// Provides method for parsing email address
    /// </summary>
    public class EmailParser
    {
        /// <summary>
        /// Gets or sets whether the file-path is allowed to be specified
        /// </summary>
        public bool AllowFiles
        {
            get;
            set;
        }

        /// <summary>
        /// Reads comma or semi-colon separated list of email addresses
        /// </summary>
        /// <param name="value">String with email addresses delimited by comma or semi-colon</param>
        /// <returns>First valid email or null if none could be determined</returns>
        public string ParseEmail(string value)
        {
            // Only the first address that survives the trim and pattern check in ParseEmails is
            // returned. A null or empty result from ParseEmails both map to null here.
            var array = ParseEmails(value);
            return (array == null || array.Length <= 0) ? null : array[0];
        }

        /// <summary>
        /// Reads comma or semi-colon separated list of email addresses
        /// </summary>
        /// <param name="value">String with email addresses delimited by comma or semi-colon along with a file path or web link</param>
        /// <returns>Array of valid email addresses</returns>
        public string[] ParseEmails(string value)
        {
            if (value == null)
                throw new ArgumentNullException("value");

            string[] array = null;
            //Check if string contains an e-mail pattern. Parse all as URL or File path only if regex condition is not met.
            //E-mail may not be necessarily correct
            if (!string.IsNullOrEmpty(value))
            {
                // The pattern is not anchored, so one address anywhere in the text makes the whole
                // value count as a typed list, even if a link or path is also present.
                if (Regex.IsMatch(value, Utils.EmailRegexPattern, RegexOptions.IgnoreCase))
                    array = value.Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
                else
                {
                    Uri uri;
                    // A file: URI is not downloaded here; it drops through to the file branch,
                    // which passes the original string to File.Exists.
                    if (Uri.TryCreate(value, UriKind.Absolute, out uri) && !uri.Scheme.Equals("file", StringComparison.OrdinalIgnoreCase))
                    {
                        using (var wc = new WebClient())
                        {
                            var content = wc.DownloadString(uri);
                            // Splitting on CR and LF separately leaves an empty entry between the
                            // two characters of each CRLF; the loop below skips those.
                            array = content.Split(new char[] { (char)13, (char)10 });
                        }
                    }
                    else
                    {
                        // Paths are read only when AllowFiles is set; otherwise a path gives no
                        // addresses and the method returns null.
                        if (AllowFiles)
                        {
                            if (File.Exists(value))
                            {
                                array = File.ReadAllLines(value);
                            }
                        }
                    }
                }
            }
            // Reached when the value is empty, the file is missing or files are not allowed.
            if (array == null)
            {
                return null;
            }
            List<string> strList = new List<string>();
            foreach (string item in array)
            {
                if (!string.IsNullOrEmpty(item))
                {
                    var @string = item.Trim();
                    // Each entry is checked again, so lines from a download or file that hold no
                    // address are dropped.
                    if (Regex.IsMatch(@string, Utils.EmailRegexPattern, RegexOptions.IgnoreCase))
                    {
                        strList.Add(@string);
                    }
                }
            }
            // An empty list gives null rather than an empty array, so callers must check for null.
            return (strList.Count <= 0) ? null : strList.ToArray();
        }
    }
}
