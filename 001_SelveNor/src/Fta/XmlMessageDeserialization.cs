using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;

namespace SelveNor.Fta
{
    /// <summary>
    /// Provides methods to construct local files from XML description
    /// </summary>
    [XmlRoot("messages")]
    public class XmlMessageInfoArray
    {
        private XmlMessageInfo[] _messages;

        /// <summary>
        /// Gets list of messages
        /// </summary>
        [XmlElement("message")]
        [SuppressMessage("Microsoft.Performance", "CA1819:PropertiesShouldNotReturnArrays")]
        public XmlMessageInfo[] Messages { get { return _messages; } set { _messages = value; } }
    }

    /// <summary>
    /// Indicates filter for request
    /// </summary>
    [Serializable]
    public struct MessageRequestFilter
    {
        /// <summary>
        /// A numeric value indicating how far to look back
        /// </summary>
        public int LastHours { get; set; }

        /// <summary>
        /// A numeric value indicating how far to look back
        /// </summary>
        public DateTime? SinceDate { get; set; }

        /// <summary>
        /// Checks that <see cref="MessageRequestFilter"/> contains a filter value
        /// </summary>
        public bool HasValue { get { return LastHours > 0 || SinceDate.HasValue; } }

        /// <summary>
        /// Gets a part for request Uri in query line to append, not including question mark.
        /// </summary>
        /// <returns>Query string as string, such as "sent_after=2012-07-17" without quesiton mark, or null if no filter is specified</returns>
        public string GetRequestQueryString()
        {
            // LastHours takes precedence over SinceDate when both are set. For example, LastHours
            // 24 gives "sent_in_the_last=24".
            if (LastHours > 0) return string.Format(CultureInfo.InvariantCulture, "sent_in_the_last={0}", LastHours);
            else if (SinceDate.HasValue)
            {
                var date = SinceDate.Value;
                // Only the date part is sent, and time of day is dropped. For example, 2012-07-17
                // 15:30 gives "sent_after=2012-07-17".
                return string.Format(CultureInfo.InvariantCulture, "sent_after={0:0000}-{1:00}-{2:00}", date.Year, date.Month, date.Day);
            }
            else return null;
        }
    }

    /// <summary>
    /// Provides methods to construct local files from XML download description
    /// </summary>
    public class XmlMessageInfo
    {
        /// <summary>
        /// Element created_at carries date and time, while expires_at carries only a date.
        /// </summary>
        private const string DateFormatMaskXmlWithTime = "yyyy-MM-dd HH:mm:ss";
        private const string DateFormatMaskXmlNoTime = "yyyy-MM-dd";

        private string _id;
        private string _sender;
        private string[] _recipients;
        private DateTime _created;
        private DateTime _expiresAt;
        private string _authorizationDescription;
        private string _subject;
        private string _size;
        private SecureOption _authorization;

        /// <summary>
        /// Gets message Id
        /// </summary>
        [XmlElement("id")]
        public string MessageId { get { return _id; } set { _id = value; } }

        /// <summary>
        /// Gets sender email
        /// </summary>
        [XmlElement("sender")]
        public string Sender { get { return _sender; } set { _sender = value; } }

        /// <summary>
        /// Gets array of recipients
        /// </summary>
        [XmlArray("recipients")]
        [XmlArrayItem("recipient")]
        [SuppressMessage("Microsoft.Performance", "CA1819:PropertiesShouldNotReturnArrays")]
        public string[] Recipients { get { return _recipients; } set { _recipients = value; } }

        /// <summary>
        /// Gets the date and time this message was created
        /// </summary>
        [XmlIgnore]
        public DateTime Created { get { return _created; } set { 
            _created = value; 
            }  }

        /// <summary>
        /// Determines the expiration date
        /// </summary>
        [XmlIgnore]
        public DateTime ExpiresAt { get { return _expiresAt; } set { _expiresAt = value; } }

        /// <summary>
        /// Gets directory path for single file. Avoids ending slash
        /// </summary>
        /// <param name="pathMask">Mask to apply</param>
        /// <param name="maxLength">The maximum length to allow for resolved path</param>
        /// <returns>Fully-qualified path</returns>
        public string ResolvePath(string pathMask, int maxLength)
        {
            // Date tokens use the local time at the moment of resolving, not the message's Created
            // date. One value is read so that every token in a mask agrees.
            var now = DateTime.Now;
            string value = Regex.Replace(pathMask, "%(?<w>.*?)%", m => 
            {
                var x = m.Groups["w"].Value;
                // A doubled "%%" is an escaped literal percent sign.
                if (String.IsNullOrEmpty(x)) return "%";
                var y = x.Split(':');
                string part = null;
                switch (y[0])
                {
                    case "YY": return (now.Year % 100).ToString("00", CultureInfo.InvariantCulture);
                    case "YYYY": return now.Year.ToString("0000", CultureInfo.InvariantCulture);
                    case "MM": return now.Month.ToString("00", CultureInfo.InvariantCulture);
                    case "M": return now.Month.ToString("0", CultureInfo.InvariantCulture);
                    case "DD": return now.Day.ToString("00", CultureInfo.InvariantCulture);
                    case "D": return now.Day.ToString("0", CultureInfo.InvariantCulture);
                    case "DOMAIN":
                        if (!string.IsNullOrEmpty(Sender))
                        {
                            int at = Sender.IndexOf('@');
                            if (at >= 0) part = Sender.Substring(at+1); 
                        }
                        break;
                    case "SENDER": part = Sender; break;
                    case "SUBJECT": part = Subject; break;
                    // Unknown tokens are left in the path unchanged, percent signs included.
                    default: return m.Value;
                }
                // try truncating
                if (!string.IsNullOrEmpty(part) && y.Length > 1 )
                {
                    int charCount;
                    if (int.TryParse(y[1], NumberStyles.None, CultureInfo.InvariantCulture, out charCount)
                        && part.Length > charCount && charCount > 0)
                    {
                        part = part.Substring(0, charCount);
                    }
                }
                // This step keeps a sender or subject from adding path separators or invalid
                // characters. A missing value returns null, which Regex.Replace treats as an empty
                // string.
                return ToPathSegment(part);
            });
            // The cut is a plain character cut. It can split a segment or leave a trailing
            // separator.
            if (value.Length > maxLength) return value.Substring(0, maxLength);
            return value;
        }

        private static string ToPathSegment(string part)
        {
            if (string.IsNullOrEmpty(part)) return part;
            var invalid = Path.GetInvalidFileNameChars();
            var chars = part.ToCharArray();
            for (int i = 0; i < chars.Length; i++)
            {
                // Invalid file-name characters include the directory separators, so one value
                // cannot produce extra folder levels.
                if (Array.IndexOf(invalid, chars[i]) >= 0) chars[i] = '_';
            }
            var result = new string(chars);
            // A segment made only of dots and spaces, such as "..", would point to the parent
            // folder or be invalid. Its dots become underscores, so ".." becomes "__".
            if (result.Trim('.', ' ').Length == 0) result = result.Replace('.', '_');
            return result;
        }

        [XmlElement("expires_at"), EditorBrowsable(EditorBrowsableState.Never)]
        public string XmlExpires { get { return ExpiresAt.ToString(DateFormatMaskXmlNoTime, CultureInfo.InvariantCulture); } set { ExpiresAt = ParseDate(value, DateFormatMaskXmlNoTime); } }

        /// <summary>
        /// Gets string equivalent of the message
        /// </summary>
        /// <returns>XML document</returns>
        public override string ToString()
        {
            var settings = new System.Xml.XmlWriterSettings();
            // With no declaration, the XML fragment can be embedded or logged as is.
            settings.OmitXmlDeclaration = true;
            var textBuilder = new StringBuilder();
            using (var xmlWriter = System.Xml.XmlWriter.Create(textBuilder, settings))
            {
                var serializer = new XmlSerializer(GetType());
                serializer.Serialize(xmlWriter, this);
                xmlWriter.Flush();
                return textBuilder.ToString();
            }
        }

        [XmlElement("authorization"), EditorBrowsable(EditorBrowsableState.Never)]
        public int XmlAuthorization { get { return (int)Authorization; } set { Authorization = (SecureOption)value; } }

        [XmlElement("authorization_description")]
        public string AuthorizationDescription { get { return _authorizationDescription; } set { _authorizationDescription = value; } }

        [XmlElement("subject")]
        public string Subject { get { return _subject; } set { _subject = value; } }

        [XmlElement("size")]
        public string Size { get { return _size; } set { _size = value; } }

        [XmlIgnore]
        public SecureOption Authorization { get { return _authorization; } set { _authorization = value; } }

        [XmlElement("created_at"), EditorBrowsable(EditorBrowsableState.Never)]
        public string XmlCreated { get { return Created.ToString(DateFormatMaskXmlWithTime, CultureInfo.InvariantCulture); } set { Created = ParseDate(value, DateFormatMaskXmlWithTime); } }

        /// <summary>
        /// The exact mask is tried first, then any invariant-culture form. If both fail, the
        /// current local time is used instead of an error.
        /// </summary>
        private static DateTime ParseDate(string value, string preferredMask)
        {
            DateTime dt;
            if (DateTime.TryParseExact(value, preferredMask, CultureInfo.InvariantCulture, DateTimeStyles.None, out dt))
                return dt;
            if (DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out dt))
                return dt;
            return DateTime.Now;
        }
    }

    /// <summary>
    /// Provides methods to construct local files from XML description
    /// </summary>
    [XmlRoot("message")]
    public class XmlMessage : XmlMessageInfo
    {
        private string _message;
        private XmlAttachmentInfo[] _attachments;

        /// <summary>
        /// Gets message text
        /// </summary>
        [XmlElement("message")]
        public string Message { get { return _message; } set { _message = value; } }

        /// <summary>
        /// Gets list of attachments
        /// </summary>
        [XmlArray("attachments")]
        [XmlArrayItem("attachment")]
        [SuppressMessage("Microsoft.Performance", "CA1819:PropertiesShouldNotReturnArrays")]
        public XmlAttachmentInfo[] Attachments{ get { return _attachments; } set { _attachments = value; } }
    }

    /// <summary>
    /// Describes XML message attachment
    /// </summary>
    [XmlRoot("attachment")]
    public class XmlAttachmentInfo
    {
        private string _fileName;
        private long _size;
        private string _type;
        private string _checksum;
        private string _crc;
        private string _url;

        /// <summary>
        /// Gets attachment file name
        /// </summary>
        [XmlElement("filename")]
        public string FileName { get { return _fileName; } set { _fileName = value; } }

        /// <summary>
        /// Gets attachment size
        /// </summary>
        [XmlElement("size")]
        public long Size { get { return _size; } set { _size = value; } }

        /// <summary>
        /// Gets content type
        /// </summary>
        [XmlElement("content_type")]
        public string ContentType { get { return _type; } set { _type = value; } }

        /// <summary>
        /// Gets attachment hash
        /// </summary>
        [XmlElement("checksum")]
        public string Checksum { get { return _checksum; } set { _checksum = value; } }

        /// <summary>
        /// Gets attachment hash
        /// </summary>
        [XmlElement("crc32")]
        [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Crc")]
        public string Crc32 { get { return _crc; } set { _crc = value; } }

        /// <summary>
        /// Gets attachment download URL
        /// </summary>
        [XmlElement("url")]
        [SuppressMessage("Microsoft.Design", "CA1056:UriPropertiesShouldNotBeStrings")]
        public string Url { get { return _url; } set { _url = value; } }

        /// <summary>
        /// Validates the local file system against the file description
        /// </summary>
        /// <param name="filePath">Path to local file</param>
        /// <returns>Error description or null</returns>
        public string ValidateLocalFile(string filePath)
        {
            // A size of zero or less means the size is unknown, so the check is skipped. A missing
            // file makes FileInfo.Length throw FileNotFoundException.
            if (Size > 0)
            {
                var info = new FileInfo(filePath);
                if (info.Length != Size)
                    return string.Format(CultureInfo.CurrentCulture, "File size does not match: expected {0:#,##0}, but actual size is {1:#,##0}", Size, info.Length);
            }
            return null;
        }

        /// <summary>
        /// Gets the download file as a Uri, or null if the address is not well-formatted.
        /// </summary>
        /// <returns>Uri instance or null</returns>
        public Uri ResolveUri()
        {
            if (!string.IsNullOrEmpty(Url))
            {
                Uri url;
                // Relative URLs are rejected, so a Uri is returned only when it can be downloaded
                // without a base address.
                if (Uri.TryCreate(Url, UriKind.Absolute, out url))
                {
                    return url;
                }
            }
            return null;
        }
    }
}
