namespace SelveNor
{
    using System;

    /// <summary>
    /// A server address split into its scheme and the rest, so it can be tried over another
    /// protocol.
    /// </summary>
    public struct UrlAndProtocol
    {
        private const string SchemeDelimiter = "://";

        public string Protocol { get; private set; }

        public string Address { get; private set; }

        /// <summary>
        /// "files.example/x" has no scheme and reads as https; "http://files.example" keeps http.
        /// </summary>
        public static UrlAndProtocol Parse(string urlFragment)
        {
            if (urlFragment == null)
            {
                throw new ArgumentNullException("urlFragment");
            }

            var value = urlFragment.Trim();
            var index = value.IndexOf(SchemeDelimiter, StringComparison.Ordinal);
            return index < 0
                ? new UrlAndProtocol { Protocol = Uri.UriSchemeHttps, Address = value }
                : new UrlAndProtocol { Protocol = value.Substring(0, index), Address = value.Substring(index + SchemeDelimiter.Length) };
        }

        public UrlAndProtocol WithProtocol(string scheme)
        {
            return new UrlAndProtocol { Protocol = scheme, Address = this.Address };
        }

        public Uri ToUri()
        {
            return new Uri(this.Protocol + SchemeDelimiter + this.Address, UriKind.Absolute);
        }
    }
}
