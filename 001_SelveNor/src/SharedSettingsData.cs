using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net;
using System.Xml;
using System.Xml.Serialization;
using System.Xml.XPath;
using SelveNor.Fta;

namespace SelveNor
{

	/// <summary>
	/// Settings shared by the components that send requests to the file exchange server.
	/// </summary>
	[Serializable]
	public class SharedSettingsData : ISelveNorerviceRequestSettingsData
	{

		[SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields")]
		private bool _defaultBaseUrlForced;

		private bool _validateRecipients;

		/// <summary>
		/// Initializes a new instance of the <see cref="SharedSettingsData"/> class.
		/// </summary>
		///
		public SharedSettingsData()
		{
			// Recipient validation is on unless server settings or an override turn it off.
			_validateRecipients = true;
		}

		/// <summary>
		/// Gets or sets the default URL on the server at which file exchange service has been installed.
		/// </summary>
		/// <remarks>
		/// <para>
		/// This property can be either explicitly supplied by the user via Web interface property sheet, or
		/// obtained from the server.
		/// For example, if are accessing URL http://files.example/Files,
		/// this value sets to http://files.example/Files/.
		/// </para>
		/// </remarks>
		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1056:UriPropertiesShouldNotBeStrings")]
		[ServerConfigurableSetting("BaseUrl", TrackIsEnforcedVarName = "_defaultBaseUrlForced")]
		public string DefaultBaseUrl { get; set; }

		/// <summary>
		/// Gets or sets the default URL on the server at which automatic sign-in service is provided.
		/// </summary>
		[XmlIgnore]
		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1056:UriPropertiesShouldNotBeStrings")]
		[ServerConfigurableSetting]
		public string AutoSignInServiceUrl
		{
			get;
			set;
		}

		/// <summary>
		/// API key to be used in all requests to server API. This key is resolved most accurately: onetime API
		/// takes precedence before persisted API key.
		/// </summary>
		public string ResolvedApiKey
		{
			// A one-time key, even an empty string, hides the persisted key, because only null
			// falls through.
			get { return OnetimeApiKey ?? PersistedApiKey; }
		}

		/// <summary>
		/// Gets a value indicating whether server API key was acquired at least once.
		/// </summary>
		public bool HasUsedClientLicense
		{
			// True when either key is non-empty; an empty one-time key makes this false even if a
			// persisted key exists.
			get { return !string.IsNullOrEmpty(ResolvedApiKey); }
		}

		/// <summary>
		/// Returns a value indicating whether object can resolve automatic sign-in URL.
		/// </summary>
		/// <param name="withUiPermission">
		/// <see langword="true" /> if caller has permissions to use UI, <see langword="false" /> otherwise.
		/// </param>
		/// <returns>
		/// <see langword="true" /> if object can resolve automatic sign in URL, <see langword="false" /> otherwise.
		/// </returns>
		public bool CanAttemptAutoSignIn(bool withUiPermission)
		{
			if (string.IsNullOrEmpty(AutoSignInServiceUrl))
			{
				return false;
			}

			// Without UI permission, sign-in is attempted only when startup authentication is
			// configured or a key was already obtained.
			return withUiPermission || AuthenticateOnStartup || HasUsedClientLicense;
		}

		/// <summary>
		/// Attempts to use automatic sign-in settings to have this object supplied with sufficient number of data
		/// service requests.
		/// </summary>
		/// <param name="withUiPermission">
		/// <see langword="true" /> if caller has permissions to use UI, <see langword="false" /> otherwise.
		/// </param>
		public void AttemptAutoSignIn(bool withUiPermission)
		{
			// Every failure before Save returns silently, so a missing key, email or unreachable
			// host leaves the existing settings untouched.
			if (this.CanAttemptAutoSignIn(withUiPermission))
			{
				try
				{
					Uri uri;
					if (!Uri.TryCreate(this.AutoSignInServiceUrl, UriKind.Absolute, out uri))
					{
						return;
					}

					// Resolving the host first lets an unreachable sign-in server end the attempt
					// quietly instead of waiting on a web request.
					var hostEntry = System.Net.Dns.GetHostEntry(uri.DnsSafeHost);
					if (hostEntry == null || hostEntry.AddressList == null || hostEntry.AddressList.Length == 0)
					{
						return;
					}

					var request = (HttpWebRequest)WebRequest.Create(new Uri(this.AutoSignInServiceUrl));
					// Sends the current Windows credentials, so the server can identify the user
					// without a password prompt.
					request.UseDefaultCredentials = true;

					var stream = Uploader.ReadResponse((ITracingModule)null, request, true);

					var document = new XmlDocument();
					document.LoadXml(stream);

					var key = GetXmlField(document, "ApiKeyData/ApiKey");
					if (string.IsNullOrEmpty(key))
					{
						return;
					}
					var username = GetXmlField(document, "ApiKeyData/Email");
					if (string.IsNullOrEmpty(username))
					{
						return;
					}
					// UserName and PersistedApiKey are set only after both key and email are
					// present, so a partial response never stores one without the other.
					this.UserName = username;
					this.PersistedApiKey = key;

					var urlPrefix = GetXmlField(document, "ApiKeyData/ServerUrl");
					if (!string.IsNullOrEmpty(urlPrefix))
					{
						// The forced flag is set together with the server-supplied address and is
						// never cleared here; a response without ServerUrl keeps the previous base
						// URL and flag.
						this.DefaultBaseUrlForced = true;
						this.DefaultBaseUrl = urlPrefix;
					}

					this.Save();
				}
				catch (Exception x)
				{
					Utils.Trace(x);
					// With UI permission the error reaches the caller for display; without it the
					// failure is only traced and swallowed.
					if (withUiPermission)
					{
						throw;
					}
				}
			}
		}

		/// <summary>
		/// Saves settings to persistent store.
		/// </summary>
		public virtual void Save()
		{
		}

		/// <summary>
		/// Extracts the XML field data.
		/// </summary>
		/// <param name="document">The document.</param>
		/// <param name="path">The path.</param>
		/// <returns>Node value as string.</returns>
		protected static string GetXmlField(IXPathNavigable document, string path)
		{
			if (document == null)
			{
				throw new ArgumentNullException("document");
			}
			var node = document.CreateNavigator().SelectSingleNode(path);
			return node == null ? null : node.Value;
		}

		/// <summary>
		/// Gets or sets the list of legal domains for validation e-mail addresses.
		/// </summary>
		/// <value>The allow recipients domains.</value>
		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1819:PropertiesShouldNotReturnArrays")]
		[ServerConfigurableSetting("user/recipients_domains")]
		public string[] AllowRecipientsDomains
		{
			get;
			set;
		}

		/// <summary>
		/// Validates the e-mail addresses syntactically.
		/// </summary>
		/// <param name="emailAddresses">The e-mail addresses.</param>
		/// <returns>Enumeration of errors produced if any.</returns>
		public IEnumerable<string> ValidateEmailAddresses(IEnumerable<string> emailAddresses)
		{
			if (emailAddresses == null)
			{
				throw new ArgumentNullException("emailAddresses");
			}
			// A null or empty domain list disables the check, so every address passes.
			if (this.AllowRecipientsDomains != null && this.AllowRecipientsDomains.Length > 0)
			{
				// Errors are yielded lazily, so nothing is checked until the caller enumerates the
				// result.
				foreach (var address in emailAddresses)
				{
					var index = address.IndexOf('@');
					// An index of 0 means nothing precedes '@', which is rejected like a missing
					// '@'; a null address throws here.
					if (index <= 0)
					{
						yield return string.Format("Cannot parse domain from email address {0}", address);
						continue;
					}

					var domain = address.Substring(index + 1);
					// Domains are compared whole and without case, so "Example.com" matches
					// "example.com" but a subdomain "mail.example.com" does not.
					if (Array.Find(this.AllowRecipientsDomains, d => string.Equals(d, domain, StringComparison.OrdinalIgnoreCase)) == null)
					{
						yield return string.Format("Domain {0} is not in allowed domain list {1}", domain, string.Join(", ", this.AllowRecipientsDomains));
						continue;
					}
				}
			}
		}

		/// <summary>
		/// Gets or sets a value indicating if <see cref="DefaultBaseUrl"/> property has been forcibly changed.
		/// </summary>
		[XmlIgnore]
		public bool DefaultBaseUrlForced
		{
			get { return _defaultBaseUrlForced; }
			set { _defaultBaseUrlForced = value; }
		}

		/// <summary>
		/// Gets or sets a value indicating whether validate recipients should be checked.
		/// </summary>
		[ServerConfigurableSetting]
		public bool ValidateRecipients
		{
			get { return _validateRecipients; }
			set { _validateRecipients = value; }
		}

		[ServerConfigurableSetting]
		public bool AuthenticateOnStartup
		{
			get;
			set;
		}

		[XmlIgnore]
		public bool? ValidateRecipientsOverride
		{
			get;
			set;
		}

		public bool ResolveValidateRecipients()
		{
			// An explicit override, true or false, wins over the server-configured setting.
			return ValidateRecipientsOverride ?? ValidateRecipients;
		}

		/// <summary>
		/// Gets or sets the API key that is saved between application restarts.
		/// </summary>
		/// <remarks>
		/// This value has unencrypted string. If it is sensitive to your organisation, you may encrypt it
		/// somewhere around (of course, server should be able to decrypt it).
		/// </remarks>
		[SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Api")]
		public string PersistedApiKey { get; set; }

		/// <summary>
		/// Gets or sets the onetime API key. This value is never persisted.
		/// </summary>
		[XmlIgnore]
		[SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Api")]
		public string OnetimeApiKey { get; set; }

		/// <summary>
		/// Gets or sets a value indicating whether values of this object cannot be updated from the server.
		/// </summary>
		[XmlIgnore]
		public bool IsNotUpdateable { get; set; }

		/// <summary>
		/// Gets the URI based on base URI and relative path.
		/// </summary>
		/// <param name="uri">The base URI.</param>
		/// <param name="relativePath">The relative path.</param>
		/// <returns>URI object.</returns>
		public static Uri GetUri(Uri uri, string relativePath)
		{
			if (uri == null)
			{
				throw new ArgumentNullException("uri");
			}
			if (string.IsNullOrEmpty(relativePath))
			{
				return uri;
			}
			return new Uri(uri, new Uri(relativePath.TrimStart(new[] { '/' }), UriKind.Relative));
		}

		/// <summary>
		/// Resolves base URI.
		/// </summary>
		[SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
		public Uri ResolveUri()
		{
			try
			{
				if (!string.IsNullOrEmpty(this.DefaultBaseUrl))
				{
					Uri result;
					// A relative or malformed base URL is treated as absent and yields null.
					if (Uri.TryCreate(this.DefaultBaseUrl, UriKind.Absolute, out result))
					{
						return result;
					}
				}
			}
			catch
			{
			}
			return null;
		}

		/// <summary>
		/// Dictionary of full URLs registered for R-URLs.
		/// </summary>
		Dictionary<string, Uri> overloadedUri = new Dictionary<string, Uri>();

		/// <summary>
		/// Registers a full URL for R-URL.
		/// </summary>
		/// <param name="relativePath">R-URL.</param>
		/// <param name="uri">URL to register.</param>
		public void RegisterUri(string relativePath, Uri uri)
		{
			if (relativePath == null)
			{
				throw new ArgumentNullException("relativePath");
			}
			if (uri == null)
			{
				// Passing a null URI removes the registration, restoring resolution against the
				// base URL.
				overloadedUri.Remove(relativePath);
			}
			else
			{
				overloadedUri[relativePath] = uri;
			}
		}

		/// <summary>
		/// Gets the URI by specified R-URI.
		/// </summary>
		/// <param name="relativePath">The relative path.</param>
		/// <returns>Full URL.</returns>
		public Uri GetUri(string relativePath)
		{
			// A registered full URL takes precedence over the base URL, and a null path throws
			// from the dictionary lookup.
			if (overloadedUri.ContainsKey(relativePath))
			{
				return overloadedUri[relativePath];
			}
			else
			{
				var uri = this.ResolveUri();
				if (uri == null)
				{
					// No usable base URL means no address can be built, so this fails rather than
					// returning a relative URI.
					throw new InvalidOperationException();
				}
				return GetUri(uri, relativePath);
			}
		}

		/// <summary>
		/// Gets or sets URL fragment to be added to URLs resolved.
		/// </summary>
		[SuppressMessage("Microsoft.Design", "CA1056:UriPropertiesShouldNotBeStrings")]
		public string UrlFragment
		{
			get;
			set;
		}

		/// <summary>
		/// Gets or sets the user name.
		/// </summary>
		[XmlElement("Username")]
		public string UserName
		{
			get;
			set;
		}
	}

}
