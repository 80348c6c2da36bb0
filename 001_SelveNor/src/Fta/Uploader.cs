using System.Globalization;
using System.Collections.Generic;
using System.Xml;
using System.Net;
using System;
using System.Text;
using System.Text.RegularExpressions;
using System.IO;
using System.Xml.Serialization;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;

namespace SelveNor.Fta {
	/// <summary>Provides access to SelveNor API.</summary>
	[System.Runtime.InteropServices.ComVisible(false)]
	[SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Uploader")]
	public class Uploader : IDisposable {
		private const bool UseV2Auth = true;
		private const string RelUrl_FileDrop = "/filedrop/api";

		/// <summary>Gets the selected settings used by current instance of uploader</summary>
		protected ISelveNorerviceRequestSettings SelectedSettings {
			get { return factory.Factory.Settings; }
		}
		private readonly ClassUtilities factory;
		private UploadAttachmentCallback _callback;
		private string keySettingsRead;
		private string chunkInfoCachePath;
		private bool tolerateReadSettingsFailure;
		private bool noAutoSaveSettings;
		private Dictionary<ulong, FilePositionInfo> chunkInfoCache = new Dictionary<ulong, FilePositionInfo>();
		private object chunkInfoKey = new object();

		/// <summary>Creates and initializes <see cref="Uploader"/>.</summary>
		/// <param name="factory">Class factory builder for different environments.</param>
		public Uploader(IClassFactory factory) {
			this.factory = new ClassUtilities(factory);
			ClassUtilities.EnableCertificateTrust();
		}

		/// <summary>Resets cached API key.</summary>
		public void ResetKey() {
			ResetKeyHandler.Reset();
		}

		/// <summary>
		/// Executes given action within a try-catch block which ensures soft recovery when authentication settings have changed.
		/// </summary>
		/// <param name="action">Action to execute</param>
		public void Execute(Action action) {
			if (action == null) {
				throw new ArgumentNullException("action");
			}
			// Only WebException is retried, up to 3 attempts, with the cached key reset between
			// them. The third failure is rethrown. Every other exception resets the key and is
			// rethrown at once.
			for (int attempt = 0; attempt < 3; attempt++) try {
				action();
				break;
			} catch (WebException ex) {
				Utils.Trace(ex);
				if (attempt >= 2) throw;
				ResetKey();
			} catch (UploadException ex) {
				Utils.Trace(ex);
				ResetKey();
				// DO cleanup: reset api key and delete preferences
				switch (ex.ErrorCode) {
					// An invalid key is also cleared from persisted settings and saved, so the
					// next run does not reuse it.
					case UploadErrorCode.InvalidApiKey:
						var settings = SelectedSettings;
						settings.PersistedApiKey = "";
						settings.Save();
						break;
				}
				throw;
			} catch (System.Exception ex) {
				Utils.Trace(ex);
				ResetKey();
				throw;
			}
		}

		/// <summary>Creates request to uri in the same domain as given uri but with given relative address specified.</summary>
		/// <param name="uri">Uri to fetch host name from.</param>
		/// <param name="relativeUrl">Address suffix.</param>
		/// <returns>Web request.</returns>
		private static HttpWebRequest CreateRequest(Uri uri, string relativeUrl) {
			return CreateRequest(SharedSettingsData.GetUri(uri, relativeUrl));
		}

		private static HttpWebRequest CreateRequest(Uri url) {
			return (HttpWebRequest)WebRequest.Create(url);
		}

		private static bool AllowHttpNotFound(WebException ex) {
			HttpWebResponse response = ex.Response as HttpWebResponse;
			return response != null
				&& response.StatusCode == HttpStatusCode.NotFound;
		}

		public void DeleteAttachment(string attachmentId) {

			ClearLastResponse();
			var settings = SelectedSettings;

			// Local upload state is dropped before the request, and a 404 from the server is
			// accepted, so deleting an attachment already gone on the server still succeeds.
			UploadStateFactory.DropAttachment(attachmentId);

			var request = CreateRequest(settings.GetUri(string.Format(CultureInfo.InvariantCulture, "/attachments/{0}", attachmentId)));
			ITracer tracer = GetRequestTracer(request);
			try {
				SetRequest(request, tracer, settings);
				request.ContentType = "text/xml";
				request.Method = "DELETE";
			} finally { if (tracer != null) tracer.Dispose(); }

			ReadResponse(request, AllowHttpNotFound);
		}

		/// <summary>Gets object used to cleanup API key in the session.</summary>
		public IResetHandler ResetKeyHandler {
			get { return Session; }
		}

		private static string XmlEncode(string text) {
			return XmlWrapper.Encode(text);
		}

		/// <summary>Cleans up resources.</summary>
		/// <param name="isDisposing">Value indicating whether <see cref="Dispose(bool)"/> was called from Dispose() or finalizer.</param>
		protected virtual void Dispose(bool isDisposing) {
		}

		/// <summary>Cleans up resources</summary>
		public void Dispose() {
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>Executes cleanups.</summary>
		~Uploader() {
			Dispose(false);
		}

		/// <summary>Gets API key for specified authentication settings</summary>
		/// <param name="_set">Authentication settings</param>
		/// <returns>API key</returns>
		private string GetApiKey(ISelveNorerviceRequestSettingsData _set) {
			return GetApiKey(_set, null);
		}

		/// <summary>Gets API key for specified authentication settings</summary>
		/// <param name="_set">Authentication settings</param>
		/// <param name="loginPassword">Password in environment supporting password prompt</param>
		/// <returns>API key</returns>
		private string GetApiKey(ISelveNorerviceRequestSettingsData _set, string loginPassword) {
			var key = CurrentKey(_set);

			// The password is used only when no key can be resolved. A successful logon stores a
			// key in the session, which the second CurrentKey call then picks up.
			if (string.IsNullOrEmpty(key)) {
				if (!string.IsNullOrEmpty(loginPassword)) {
					CheckLogOn(_set, loginPassword);
					key = CurrentKey(_set);
				}
			}

			if (string.IsNullOrEmpty(key)) {
				throw new UploadException(Utils.LocalizeString(Messages.CannotObtainApiKeyNoDetails));
			}
			return key;
		}

		private static string CurrentKey(ISelveNorerviceRequestSettingsData _set) {
			_set.AttemptAutoSignIn(false);
			string key = _set.ResolvedApiKey;
			if (key == null) {
				return null;
			}

			// A key read from settings is adopted only while the session has none. Its expiry is
			// pinned to DateTime.MaxValue so a key loaded from settings does not expire while the
			// application runs.
			if (string.IsNullOrEmpty(Session.CurrentKey)) {
				// this is initialization from settings
				Session.CurrentKey = key;

				// setting CurrentKey does not change expire date unless it equals to the new key. For keys from settings,
				// we do not want to change if application is running.
				if (!string.IsNullOrEmpty(Session.CurrentKey)) {
					Session.KeyExpiresAt = DateTime.MaxValue;
				}
			}

			return Session.CurrentKey;
		}

		private static KeySession Session {
			get { return KeySession.Instance; }
		}
		private static string lastResponseData;
		private static string lastResponseContentType;
		/// <summary>Reads raw server response contennt type of the server for the last executed opertaion.</summary>
		public static string LastResponseContentType { get { return lastResponseContentType; } set { lastResponseContentType = value; } }
		/// <summary>Reads raw server response data from the last executed operation.</summary>
		public static string LastResponseData { get { return lastResponseData; } set { lastResponseData = value; } }

		private static void ClearLastResponse() {
			LastResponseContentType = null;
			LastResponseData = null;
		}

		/// <summary>
		/// This yields at most one URI. A configured DefaultBaseUrl that parses as absolute wins,
		/// and the fragment path is then skipped. The sequence is lazy, so the DNS lookup and port
		/// probe run only when a caller enumerates it.
		/// </summary>
		private IEnumerable<Uri> CollectUriToTry(ISelveNorerviceRequestSettingsData settings) {
			bool defaultUrlReturned = false;
			// first, try to execute normal way (as configured)
			if (!string.IsNullOrEmpty(settings.DefaultBaseUrl)) {
				Uri result;
				if (Uri.TryCreate(settings.DefaultBaseUrl, UriKind.Absolute, out result)) {
					yield return result;
					defaultUrlReturned = true;
				}
			}

			// then, minimize call delays associated with the fact that host
			// may not negotiate SSL over specified protocol. If SSL negotiation fails,
			// subsequent attempts as HTTPS will not attempt connection (which otherwise would
			// produce serious delays).
			// This is a windows client specific infrustructure.
			if (!defaultUrlReturned && !string.IsNullOrEmpty(settings.UrlFragment)) {
				UrlAndProtocol pa = UrlAndProtocol.Parse(settings.UrlFragment);

				Uri tryUrl = null;
				try {
					using (var probe = new System.Net.Sockets.TcpClient()) {

						tryUrl = pa.WithProtocol("https").ToUri();
						// Only the first resolved address is probed on port 443.
						var ippa = Dns.GetHostAddresses(tryUrl.DnsSafeHost)[0];

						var result = probe.BeginConnect(ippa, 443, delegate(IAsyncResult arx) {
							try {
								System.Net.Sockets.TcpClient cc = (System.Net.Sockets.TcpClient)arx.AsyncState;
								try {
									cc.EndConnect(arx);
								} catch {
								}
								cc.Close();
							} catch { }
						}
							, probe);
						// A probe that finishes within 5 seconds keeps https. A probe that is
						// still pending, or any DNS or socket exception, falls back to http on the
						// same fragment.
						result.AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(5), false);
						if (!result.IsCompleted) {
							tryUrl = null;
						}
					}
				} catch {
					tryUrl = null;
				}
				if (tryUrl != null) {
					yield return tryUrl;
				}
				else {
					yield return pa.WithProtocol("http").ToUri();
				}
			}

		}

		/// <summary>
		/// Gets the user API key in the email account.
		/// </summary>
		/// <param name="email">The email address.</param>
		/// <returns>
		/// User API key
		/// </returns>
		/// <exception cref="XmlException">Thrown if the server return value is not a proper XML string.</exception>
		/// <exception cref="ServerReportedException">Thrown if the server reports an error message in the XML message or an invalid URL was specified.</exception>
		/// <exception cref="UnexpectedResponseException">Thrown if the XML specified ok an OK answer, but the required API key was not in the response.</exception> 
		[SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Api")]
		public string GetApiKeyForEmail(string email) {

			var request = CreateRequest(SelectedSettings.GetUri("/account/api_key?email="
				+ Uri.EscapeDataString(email)));

			using (ITracer w = GetRequestTracer(request)) {
				SetRequest(request, w, SelectedSettings);
				request.ContentType = "text/xml";
				request.Method = "GET";
			}

			string respData = ReadResponse(request);
			XmlWrapper doc = XmlWrapper.Create(respData);
			string userApiKey = doc.Select("user/api_key");
			// An empty or whitespace response counts as "no key" and ends in
			// UnexpectedResponseException, not an XML error.
			if (doc.IsEmpty) {
				userApiKey = null;
			} else {
				string msg1 = doc.Select("error/message");
				if (!string.IsNullOrEmpty(msg1)) {
					throw new ServerReportedException(msg1, respData);
				} else {
					userApiKey = doc.Select("user/api_key");
				}
			}
			if (string.IsNullOrEmpty(userApiKey)) {
				throw UnexpectedResponseException.CreateWithComment(respData,
					Utils.LocalizeString(Messages.EmptyUser));
			}
			return userApiKey;
		}

		/// <summary>
		/// Creates the file link and returns it.
		/// </summary>
		/// <param name="attachmentId">Id of the attachment being linked.</param>
		/// <param name="expiresAt">The expiration date.</param>
		/// <param name="createParameters">Link creation parameters.</param>
		/// <returns>URL of the created link</returns>
		/// <exception cref="XmlException">Thrown if the server return value is not a proper XML string.</exception>
		/// <exception cref="ServerReportedException">Thrown if the server reports an error message in the XML message or an invalid URL was specified.</exception>
		/// <exception cref="UnexpectedResponseException">Thrown if the XML specified ok an OK answer, but the required API key was not in the response.</exception> 
		public string CreateFileLink(string attachmentId, DateTime? expiresAt, FileLinkParameters createParameters) {
			HttpWebRequest request = CreateRequestPost("/link", writer => {
				writer.Write("<link>");
				WriteXml(writer, "attachment", attachmentId);
				if (expiresAt.HasValue) {
					WriteXml(writer, "expires_at", expiresAt.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
				}
				// Optional flags that are null are omitted, leaving the server default. Only the
				// date part of expiresAt is sent.
				WriteXmlIfPresent(writer, "download_receipt", createParameters.RequestDownloadReceipt);
				WriteXmlIfPresent(writer, "require_authentication", createParameters.RequireAuthentication);
				writer.Write("</link>");
			});

			return GetResponseValue(request, "link/url");
		}

		private string GetResponseValue(HttpWebRequest request, string xpath) {
			string respData = ReadResponse(request);
			XmlWrapper doc = XmlWrapper.Create(respData);

			// A server error message takes precedence over a present value. A missing or empty
			// value is treated as a malformed response.
			string msg = doc.Select("error/message");
			if (!string.IsNullOrEmpty(msg)) {
				throw new ServerReportedException(msg, respData);
			}
			string value = doc.Select(xpath);

			if (string.IsNullOrEmpty(value)) {
				throw UnexpectedResponseException.CreateNoComment(respData);
			}
			return value;
		}

		private HttpWebRequest CreateRequestPost(string relUrl, Action<TextWriter> writeRequest) {
			var settings = SelectedSettings;
			var request = CreateRequest(settings.GetUri(relUrl));

			using (ITracer audit = GetRequestTracer(request)) {
				SetRequest(request, audit, settings);
				request.ContentType = "text/xml";
				request.Method = "POST";
			}

			ClearLastResponse();

			using (StreamWrapper requestStream = new StreamWrapper(request.GetRequestStream())) {
				using (StreamWriter writer = requestStream.OpenWriter()) {
					requestStream.Release();
					writeRequest(writer);
					writer.Flush();
				}
			}
			return request;
		}

		/// <summary>
		/// Creates the file request with specified recipient, subject and message.
		/// </summary>
		/// <param name="recipient">Email address of the recipient.</param>
		/// <param name="subject">Request subject</param>
		/// <param name="message">Request message.</param>
	    /// <param name="sendEmail">Determines if an email should be sent to the recipient.</param>
		/// <returns>Request URL</returns>
		public string CreateFileRequest(string recipient, string subject, string message, bool sendEmail) {
			HttpWebRequest request = CreateRequestPost("/requests", writer => {
				writer.Write("<request>");
				WriteXml(writer, "recipient", recipient);
				WriteXml(writer, "subject", subject);
				WriteXml(writer, "message", message);
			    WriteXml(writer, "send_email", sendEmail);
				writer.Write("</request>");
			});

			return GetResponseValue(request, "request/url");
		}


		/// <exception cref="ServerReportedException"></exception>
		/// <exception cref="UnexpectedResponseException"></exception>
		private void TryConnect(Uri currentUrl, ISelveNorerviceRequestSettingsData settings, string userPassword, bool lastAttempt) {

			HttpWebRequest request = CreateRequest(currentUrl, "/login");
			using (ITracer w = GetRequestTracer(request)) {
				SetRequest(request, w, settings);
				request.ContentType = "text/xml";
				request.Method = "POST";
				// The last candidate URL gets 30 s and earlier ones 10 s, so slow fallbacks fail
				// fast while the final try gets more time.
				request.Timeout = lastAttempt ? 30000: 10000;

			}

			ClearLastResponse();
			using (StreamWrapper rs = new StreamWrapper(request.GetRequestStream())) {
				using (StreamWriter s = rs.OpenWriter()) {
					rs.Release();
					s.Write("<user>");
					s.Write("<email>{0}</email>", XmlEncode(settings.UserName));
					s.Write("<password>{0}</password>", XmlEncode(userPassword));
					s.Write("</user>");
					s.Flush();
				}
			}

			string respData = ReadResponse(request);
			XmlWrapper doc = XmlWrapper.Create(respData);

			var msg = doc.Select("error/message");
			if (!string.IsNullOrEmpty(msg)) {
				throw new ServerReportedException(msg, respData);
			}
			string userApiKey = doc.Select("user/api_key");
			if (string.IsNullOrEmpty(userApiKey)) {
				throw UnexpectedResponseException.CreateWithComment(respData,
					Utils.LocalizeString(Messages.EmptyUser));
			}

			Session.CurrentKey = userApiKey;
			Session.KeyExpiresAt = DateTime.MaxValue;
			settings.PersistedApiKey = userApiKey;
			// Remembering the URL that worked means later logons take the DefaultBaseUrl branch of
			// CollectUriToTry and skip the port probe.
			settings.DefaultBaseUrl = currentUrl.ToString();

			// The target is the passed settings when they are full request settings, otherwise the
			// shared current instance. It is null when NoAutoSaveSettings is set.
			var settingsToUpdate = NoAutoSaveSettings ? null : settings as ISelveNorerviceRequestSettings ?? SharedSettings.CurrentInstance;
			if (settingsToUpdate != null) {
				settingsToUpdate.Import(settings);
				settingsToUpdate.Save();

				ReadSettings(settingsToUpdate);

			settingsToUpdate.DefaultBaseUrl = currentUrl.ToString();
			settingsToUpdate.Save();
		}
		}

		/// <summary>Executes user logon sequence to check user name and password and receive an API key.</summary>
		/// <param name="settings">User credentials to test.</param>
		/// <param name="userPassword">Password to test.</param>
		/// <exception cref="ServerReportedException"></exception>
		/// <exception cref="UploadException">Thrown if no sigon details or no host are present.</exception>
		[SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
		public void CheckLogOn(ISelveNorerviceRequestSettingsData settings, string userPassword) {
			if (settings == null) {
				throw new ArgumentNullException("settings");
			}
			if (string.IsNullOrEmpty(userPassword)) {
				// An empty password is rejected before any network call, with the NoApiKey code.
				throw new UploadException(Utils.LocalizeString(Messages.PleaseLogin) ) { ErrorCode = UploadErrorCode.NoApiKey };
			}

			ClearLastResponse();

			var urls = new Queue<Uri>();
			foreach (Uri u in CollectUriToTry(settings)) {
				urls.Enqueue(u);
			}

			// No usable URL gives the InvalidUrl code, so callers can tell it apart from a
			// credential failure.
			if (urls.Count == 0) {
				throw new UploadException(Utils.LocalizeString(Messages.PleaseLogin)) { ErrorCode = UploadErrorCode.InvalidUrl };
			}

			var exceptions = ExceptionInfos.Create();

			// Each URL is tried once. UploadExceptions are collected, and on the last URL the most
			// descriptive one is thrown. Any other exception ends the loop at once, replaced by a
			// collected UploadException when one exists.
			while (urls.Count > 0) {
				var currentUrl = urls.Dequeue();
				var lastAttempt = urls.Count == 0;
				try {
					TryConnect(currentUrl, settings, userPassword, lastAttempt);
				} catch (UploadException ex1) {
					exceptions.Add(ex1);

					if (lastAttempt) {
						throw exceptions.PickMostDescriptive();
					} else
						continue;

				} catch {
					UploadException ex1 = exceptions.PickMostDescriptive();
					if (ex1 != null) {
						throw ex1;
					} else
						throw;
				}
				break;
			}
		}

		/// <summary>
		/// When <see cref="TolerateReadSettingsFailure"/> is <c>true</c>, failure to read settings will not cause an exeption.
		/// If failure occurs, settings will not be modified.
		/// </summary>
		public bool TolerateReadSettingsFailure {
			get { return tolerateReadSettingsFailure; }
			set { tolerateReadSettingsFailure = value; }
		}

		/// <summary>
		/// When <see cref="NoAutoSaveSettings"/> is <c>true</c>, settings will not be saved.
		/// If settings are initialization, settings will not be modified.
		/// </summary>
		public bool NoAutoSaveSettings {
			get { return noAutoSaveSettings; }
			set { noAutoSaveSettings = value; }
		}
		/// <summary>
		/// Reads upload settings from the server and updates settings selected by settings parameter.
		/// </summary>
		/// <param name="settings">Settings class wrapper</param>
		///<param name="request">Request to perform asking for the data</param>
		/// <exception cref="ServerReportedException"></exception>
		/// <exception cref="UnexpectedResponseException"></exception>
		/// <exception cref="ArgumentNullException">Argument is null</exception>
		[SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
		private static void ReadSettings(ClassUtilities factory, ISelveNorerviceRequestSettings _set, WebRequest request, KeySession session) {
			if (request == null) {
				throw new ArgumentNullException("request");
			}
			if (session == null) {
				throw new ArgumentNullException("session");
			}

			string respData = ReadResponse(factory.Factory.TracingModule, request, true);

			IPolicyWorker worker;
			factory.CreatePolicy(out worker);
			worker.Settings = _set.Settings;

			try {
				_set.UpdateFromXmlResponse(respData, request.RequestUri);
				worker.UpdateSettingsFromPolicies(_set);
			} catch (Exception ex) {
				throw UnexpectedResponseException.CreateNoComment(respData, ex);
			}
			session.KeyExpiresAt = DateTime.MaxValue;
			_set.PersistedApiKey = session.CurrentKey;
		}

		/// <summary>
		/// Reads upload settings from the server and updates settings selected by settings parameter.
		/// </summary>
		/// <param name="settings">Settings class wrapper</param>
		/// <exception cref="ServerReportedException"></exception>
		/// <exception cref="UnexpectedResponseException"></exception>
		/// <exception cref="ArgumentNullException">Argument is null</exception>
		public void ReadSettings(ISelveNorerviceRequestSettings settings) {
			if (settings == null) {
				throw new ArgumentNullException("settings");
			}

			HttpWebRequest request = CreateRequest(settings.GetUri("account"));
			using (ITracer w = GetRequestTracer(request)) {
				request.ContentType = "text/xml";
				SetRequest(request, w, settings);
			}
			try {
				ReadSettings(factory, settings, request, Session);
			} catch {
				// Failure is tolerated only when some key is already present. Settings are still
				// saved afterwards, keeping whatever the partial update changed.
				if (tolerateReadSettingsFailure && (!string.IsNullOrEmpty(settings.OnetimeApiKey) || !string.IsNullOrEmpty(settings.PersistedApiKey))) {
					// If key is available, it probably means settings are altered already so we may have an API key but missing some
					// config elements.
				} else {
					throw;
				}
			}
			settings.Save();
		}

		/// <summary>Fetches list of attachments uploaded for resend scenario.</summary>
		/// <returns>File setttings stored previously on server.</returns>
		/// <exception cref="ServerReportedException">Server declared error during the request.</exception>
		/// <exception cref="UnexpectedResponseException">Server responded with broken response or problematic content.</exception>
		[SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate")]
		public IEnumerable<ResendFileInfo> GetAttachmentInfos() {
			var settings = SelectedSettings;
			HttpWebRequest request = CreateRequest(settings.GetUri("attachments.xml"));
			using (ITracer w = GetRequestTracer(request)) {
				SetRequest(request, w, settings);

				var response = ReadResponse(request);
				var wrapper = XmlWrapper.Create(response);
				return wrapper.GetResendFileInfo("attachments/attachment");
			}
		}

		private static string GetNodeValue(XmlNode element, string nodeName) {
			var node = element.SelectSingleNode(nodeName);
			return node == null ? null : node.InnerText;
		}


		private ISelveNorerviceRequestSettings ReadSettingsOnce() {
			var settings = SelectedSettings;
			if (!settings.IsNotUpdateable) {
				string checkSettings = settings.OnetimeApiKey;
				if (string.IsNullOrEmpty(checkSettings)) {
					checkSettings = settings.PersistedApiKey;
				}
				// Server settings are re-read only when the effective key changes, with the
				// one-time key preferred over the persisted one. keySettingsRead is updated only
				// after ReadSettings returns, so a failed read is retried on the next call.
				// Non-updateable settings, such as file drop settings, are never read.
				if (keySettingsRead != checkSettings) {
					ReadSettings(settings);
					keySettingsRead = checkSettings;
				}
			}
			return settings;
		}


		/// <summary>Performs management of connections made by the current instance of the uploader.</summary>
		public void Init() {
			ReadSettingsOnce();
		}

		/// <summary>Gets file overview.</summary>
		/// <param name="id">File ID.</param>
		/// <returns>File overview.</returns>
		public XmlMessage GetMessage(string id) {
			return Deserialize<XmlMessage>("message/" + id);
		}

		/// <summary>Validates specified list or recipients against the server's rules.</summary>
		/// <param name="recipients">Recipients to validate.</param>
		/// <returns>Explanation list why each recipient is not considered valid. Null if no rules are defined.</returns>
		public string[] ValidateRecipients(string[] recipients) {
			if (recipients == null) {
				throw new ArgumentNullException("recipients");
			}

			// Local address checks run first. Any error found there is returned without a server
			// call.
			List<string> errlist = new List<string>(SelectedSettings.ValidateEmailAddresses(recipients));
			if (errlist.Count > 0) {
				return errlist.ToArray();
			}

			if (!SelectedSettings.IsFeatureSupported(SelveNorerverFeature.ValidateRecipients)
				|| !SelectedSettings.ResolveValidateRecipients()) {
				// Null means no server rule applies: either the feature is unsupported or
				// validation is switched off.
				return null; // assume recipients are valid
			}

			string data = XmlWrapper.CreateRecipientArrayXml(recipients);

			try {
				var wrapper = XmlWrapper.Create(ReadResponse("message/valid_recipients", "POST", data));
				return wrapper.ReadErrors();
			} catch (UploadException ex) {
				return new string[] { ex.Message };
			}
		}

		/// <summary>Deletes all attachments in the message.</summary>
		/// <param name="messageId">Id of the message</param>
		public void DeleteAttachmentsInMessage(string messageId) {
			// Every "%" in the template is replaced by the message id.
			ReadResponse("/message/%/delete_attachments".Replace("%", messageId), "DELETE", null, AllowHttpNotFound);
		}

		private string ReadResponse(string relUri) {
			return ReadResponse(relUri, "GET", null);
		}

		private string ReadResponse(string relUri, string httpMethod, string requestData) {
			return ReadResponse(relUri, httpMethod, requestData, null);
		}

		private string ReadResponse(string relUri, string httpMethod, string requestData, Predicate<WebException> exceptionValidator) {
			if (string.IsNullOrEmpty(httpMethod)) {
				throw new ArgumentNullException("httpMethod");
			}

			ClearLastResponse();

			var settings = ReadSettingsOnce();
			HttpWebRequest request = CreateRequest(settings.GetUri(relUri));
			using (var tracer = GetRequestTracer(request)) {
				SetRequest(request, tracer, settings);
				request.ContentType = "text/xml";
				request.Method = httpMethod;
				if (requestData != null) {
					using (StreamWrapper requestStream = new StreamWrapper(request.GetRequestStream())) {
						using (StreamWriter writer = requestStream.OpenWriter()) {
							requestStream.Release();
							writer.Write(requestData);
							writer.Flush();
						}
					}
				}
				return ReadResponse(request, exceptionValidator);
			}
		}

		private T Deserialize<T>(string relUri) {
			using (StringReader sr = new StringReader(ReadResponse(relUri))) {
				var s = new XmlSerializer(typeof(T));
				return (T)s.Deserialize(sr);
			}
		}

		/// <summary>
		/// Download a specified file and save it to a local file path.
		/// </summary>
		/// <param name="url">Url of the resource.</param>
		/// <param name="localFilePath">Local file path to save the downloaded file to.</param>
		public void DownloadFile(Uri url, string localFilePath) {
			ClearLastResponse();

			var settings = ReadSettingsOnce();
			HttpWebRequest rq = CreateRequest(url);
			using (var tracer = GetRequestTracer(rq)) {
				SetRequest(rq, tracer, settings);
				rq.ContentType = "text/xml";
				rq.Method = "GET";

				using (WebResponse response = rq.GetResponse()) {
					using (Stream responseStream = response.GetResponseStream()) {
						// File.Create replaces any existing file. The body is copied in 4096-byte
						// blocks, so memory use does not grow with file size.
						using (var fileStream = File.Create(localFilePath)) {
							// Write to the new file as we go along so we don't fill up memory with a giant file
							byte[] transferBuffer = new byte[4096];
							while (true) {
								int bytesRead = responseStream.Read(transferBuffer, 0, transferBuffer.Length);
								if (bytesRead <= 0)
									break;

								fileStream.Write(transferBuffer, 0, bytesRead);
							}
						}
					}
				}
			}
		}

		/// <summary>Gets list of messages using given filter parameters.</summary>
		/// <param name="filter">Message filter.</param>
		/// <returns>List of defined messages.</returns>
		[SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate")]
		public XmlMessageInfoArray GetMessages(MessageRequestFilter filter) {			

			var requestData = new StringBuilder("message");
			// The query string is appended only when the filter has a value, otherwise the plain
			// "message" listing is requested.
			if (filter.HasValue) {
				requestData.Append('?');
				requestData.Append(filter.GetRequestQueryString());
			}
			return Deserialize<XmlMessageInfoArray>(requestData.ToString());
		}

		/// <summary>Gets state manager for upload session used by current instance of uploader.</summary>
		public IUploadAttachmentStateFactory UploadStateFactory {
			get {
				return factory.Factory.UploadAttachmentStateFactory;
			}
		}

		/// <summary>
		/// Executes file upload session and saves uploaded files on the server.
		/// </summary>
		/// <param name="uploadSession">Upload session to upload attachments for.</param>
		/// <param name="callback">Callback to fetch upload status.</param>
		/// <param name="cancelUploadDelegate">Callback to test whether upload was cancelled</param>
		/// <returns>Uploaded attachment id.</returns>
		[SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
		public string UploadAttachment(UploadAttachmentSession uploadSession, UploadAttachmentCallback callback, CancelUploadHandler cancelUploadDelegate) {
			if (uploadSession == null || !uploadSession.HasValue) {
				throw new ArgumentNullException("uploadSession");
			}
			var sourceFilePath = uploadSession.SourceFilePath;
			if (string.IsNullOrEmpty(sourceFilePath)) {
				throw new ArgumentNullException("uploadSession");
			}

			var settings = ReadSettingsOnce();
			ClearLastResponse();

			_callback = callback;
			string alias = uploadSession.FileAlias;

			// delete state if server-side state has been destroyed
			// delete state if size of the chunks mismatches chunk info at the source
			var chunks = uploadSession.CalculateChunks();
			if (chunks != null) {
				List<ChunkInfo> existingInfo = new List<ChunkInfo>();
				foreach (ChunkInfo ci in chunks) {
					if (ci.State == ChunkUploadState.Uploaded) {
						existingInfo.Add(ci);
					}
				}
				if (existingInfo.Count > 0) {

					var serverChunkInfo = GetChunkInfo(alias);
					bool flag;
					if (serverChunkInfo != null && serverChunkInfo.Chunks != null) {
						flag = false;
						Dictionary<int, ChunkInfoElement> sci = new Dictionary<int, ChunkInfoElement>();
						foreach (var chk in serverChunkInfo.Chunks) {
							sci[chk.Id] = chk;
						}
						foreach (ChunkInfo key in existingInfo) {
							ChunkInfo ck = key;
							if (!sci.ContainsKey(ck.Element.Id)) {
								flag = true;
							} else {
								ChunkInfoElement srvChunk = sci[ck.Element.Id];
								if (srvChunk.Size != ck.Element.Size) {
									flag = true;
								}
							}
							if (flag) {
								break;
							}
						}
					} else {
						flag = true;
					}

					if (flag) {
						uploadSession.SetChunkInfo(null);
					} else {
						if (callback != null) {
							ulong fileLen = (ulong)new FileInfo(uploadSession.SourceFilePath).Length;

							foreach (ChunkInfo ck in existingInfo) {
								ChunkInfo ci = ck;
								var fpi = new FilePositionInfo() {
									FileLength = fileLen,
									ChunkStart = ci.Element.Start,
									ChunkUploadedBytes = ci.Element.Size,
									FilePath = uploadSession.SourceFilePath
								};
								// Chunks already on the server are put into the progress cache at
								// their start offset, so progress totals can count bytes sent in
								// an earlier run. This is done only when a callback exists.
								chunkInfoCache[fpi.ChunkStart] = fpi;
							}
						}
					}
				}

				// Chunks are recalculated because SetChunkInfo(null) above may have reset their
				// states.
				chunks = uploadSession.CalculateChunks();
			}

			Queue<ChunkInfoElement?> chunksToUpload = new Queue<ChunkInfoElement?>();
			if (chunks == null) {
				// A null entry stands for a single upload of the whole file without chunk fields.
				chunksToUpload.Enqueue(null);
			} else {
				// Chunks are sent in ascending Id order whatever order CalculateChunks returns.
				Array.Sort(chunks, (a, b) => a.Element.Id.CompareTo(b.Element.Id));

				foreach (var c in chunks) {
					if (c.State == ChunkUploadState.NotUploaded) {
						chunksToUpload.Enqueue(c.Element);
					}
				}
				// If every chunk is already uploaded, nothing is sent, so the id from the earlier
				// run is the only possible result. Without it there is nothing to return.
				if (chunksToUpload.Count == 0 && string.IsNullOrEmpty(uploadSession.UploadedAttachmentId)) {
					throw new InvalidOperationException("All chunks uploaded but ID is not present");
				}
			}
			string attachmentId = null;

			while (chunksToUpload.Count > 0) {
				ChunkInfoElement? chunk = chunksToUpload.Dequeue();
				if (chunk.HasValue) {
					// The state becomes Uploading before the send and Uploaded, then persisted,
					// after each successful chunk. An interrupted run can then resume from the
					// last completed chunk.
					uploadSession.SetChunkState(chunk.Value, ChunkUploadState.Uploading);
				}

				UploadAttachmentResult result = UploadAttachmentChunk(settings, chunk, uploadSession, cancelUploadDelegate);

				if (chunk.HasValue && result.Success) {
					uploadSession.SetChunkState(chunk.Value, ChunkUploadState.Uploaded);
					UploadStateFactory.UpdateSession(uploadSession);
				}
				if (result.Cancelled) {
					return null;
				}

				// The last non-empty id returned by any chunk request wins.
				if (!string.IsNullOrEmpty(result.AttachmentId)) {
					attachmentId = result.AttachmentId;
				}
			}

			_callback = null;

			if (!string.IsNullOrEmpty(attachmentId)) {
				uploadSession.UploadedAttachmentId = attachmentId;
				uploadSession.FinishedUploadUtc = DateTime.UtcNow;

				try {
					UploadStateFactory.UpdateSession(uploadSession);
				} catch (Exception ex) {
					Utils.Trace(ex);
				}
				OnAttachmentUploaded(attachmentId);
			}

			return attachmentId;
		}

		private struct ExceptionInfos {
			private List<UploadException> all;
			public static ExceptionInfos Create() {
				ExceptionInfos result = new ExceptionInfos() {
					all = new List<UploadException>(),
				};
				return result;
			}
			public void Add(UploadException ex) {
				all.Add(ex);
			}
			/// <summary>
			/// Returns the first collected exception with a specific ErrorCode, else the first one
			/// collected, or null when none were collected.
			/// </summary>
			public UploadException PickMostDescriptive() {
				if (all.Count == 0) {
					return null;
				}
				return all.Find(ex => ex.ErrorCode != UploadErrorCode.None)
					?? all[0];
			}
		}

		[Serializable]
		private struct UploadAttachmentResult {
			public string AttachmentId { get; set; }
			public bool Cancelled { get; set; }
			public bool Success { get; set; }
		}

		private UploadAttachmentResult UploadAttachmentChunk(ISelveNorerviceRequestSettings settings, ChunkInfoElement? chunkInfo, UploadAttachmentSession uploadSession, CancelUploadHandler cancelUploadDelegate) {

			HttpWebRequest request1 = CreateRequest(settings.GetUri("attachments"));

			using (var helper = new RequestStreamHelper(settings))
			{
				ITracer tracer = GetRequestTracer(request1);
				try {
					// SetRequest must run before the protocol, keep-alive and pipelining settings
					// below, because it resets ProtocolVersion and KeepAlive to its own defaults.
					SetRequest(request1, tracer, settings);

					bool useVer10;
					if (settings.GetBoolPolicySetting("UploadUseHttpVersion10") ?? true) {
						useVer10 = true;
						request1.ProtocolVersion = HttpVersion.Version10;
					} else {
						request1.ProtocolVersion = HttpVersion.Version11;
						useVer10 = false;
					}

					// Pipelining is only allowed over HTTP 1.1. A pipelined request always keeps
					// the connection alive, whatever the UploadRequestKeepAlive policy says.
					request1.Pipelined = !useVer10 && (settings.GetBoolPolicySetting("UploadRequestPipelined") ?? false);
					request1.KeepAlive = request1.Pipelined || (settings.GetBoolPolicySetting("UploadRequestKeepAlive") ?? true) ;
					// With write buffering off, the body streams straight to the socket.
					// ContentLength must therefore be known before GetRequestStream is called,
					// unless SendChunked is on. The CloseWriter callback below provides it.
					request1.AllowWriteStreamBuffering = false;
					request1.SendChunked = settings.GetBoolPolicySetting("UploadRequestChunked") ?? false;

					// 300,000,000 ms is about 83 hours, and Timeout -1 is infinite, so a large
					// chunk on a slow link is not cut off.
					request1.ReadWriteTimeout = 300000000; // don't time out
					request1.Timeout = -1;

					helper.CancelUpload = cancelUploadDelegate;

					// In emulation mode the helper records the multipart body first. That lets its
					// total length be computed and set as ContentLength, and Replay then writes
					// the recorded body into the real request stream.
					helper.EmulationMode = true;

					request1.ContentType = "multipart/form-data; boundary=" + helper.Boundary;
					request1.Method = "POST";
					var origName = uploadSession.FileAlias;

					if (chunkInfo.HasValue) {
						helper.WriteField("chunk", chunkInfo.Value.Id.ToString(CultureInfo.InvariantCulture));
						helper.WriteField("chunks", uploadSession.ChunkCount.ToString(CultureInfo.InvariantCulture));
						helper.WriteField("name", Path.GetFileName(origName));
					}

					// For chunked uploads the part file name gets a two-digit chunk suffix. For
					// example, alias "a.txt" with chunk 3 becomes "a.txt.03". A whole-file upload
					// keeps the alias unchanged.
					helper.WriteFile("Filedata",
						uploadSession.SourceFilePath,
						origName + (chunkInfo.HasValue ? "." + chunkInfo.Value.Id.ToString("00", CultureInfo.InvariantCulture) : ""),
						chunkInfo);

					// the end of upload
					if (!helper.Canceled) {
						helper.CloseWriter(delegate(object obj) {
							request1.ContentLength = helper.GetContentLength();
						});
					}
				} finally {
					if (tracer != null) tracer.Dispose();
				}
				if (!helper.Canceled) {
					helper.UploadFileInProgress += helper_UploadFileInProgress;
					try {
						try {
							try {
								// A failure to record the attempt is only traced, so that
								// bookkeeping never blocks the upload itself.
								UploadStateFactory.RecordUploadAttempt(uploadSession, chunkInfo);
							} catch (Exception ex) {
								Utils.Trace(ex);
							}

							Stream requestStream = request1.GetRequestStream();
							try {
								helper.Replay(requestStream);
								if (helper.Canceled) {
									request1.Abort();
								} else {
									uploadSession.LastError = ErrorInfo.Empty;
									uploadSession.LastChunkUploadedUtc = DateTime.UtcNow;
								}
							} finally { if (requestStream != null) requestStream.Dispose(); }
						} catch (Exception ex) {
							// Any transfer error is stored on the session as LastError and
							// persisted. The exception is swallowed only when the helper reports
							// cancellation, which turns the result into Cancelled instead of an
							// error.
							try {
								uploadSession.LastError = factory.Factory.ErrorConverter.GetErrorInfo(ex);
								UploadStateFactory.UpdateSession(uploadSession);
							} catch (Exception canExc) {
								Utils.Trace(canExc);
							}

							if (!helper.Canceled) {
								Utils.Trace(ex);
								throw;
							}
						}

					} finally {
						helper.UploadFileInProgress -= helper_UploadFileInProgress;
					}
				}
				UploadAttachmentResult result = new UploadAttachmentResult();
				if (helper.Canceled) {
					result.Cancelled = true;
				} else {
					// The response body of the attachments POST is taken as the attachment id. It
					// is read only when the upload was not cancelled.
					result.AttachmentId = ReadResponse(request1);
					result.Success = true;
				}
				return result;
			}
		}

		/// <summary>Override to notify callers that attachment is uploaded.</summary>
		/// <param name="attachmentId">Attachment ID that has been uploaded.</param>
		protected virtual void OnAttachmentUploaded(string attachmentId) {
		}

		private void helper_UploadFileInProgress(object sender, UploadFileEventArgs args) {
			if (_callback != null) {
				// When progress moves to another file, the cache starts fresh, so totals never mix
				// chunks of different files. Entries are keyed by chunk start offset, so repeated
				// events for one chunk replace each other.
				if (chunkInfoCachePath != args.FilePositionInfo.FilePath) {
					chunkInfoCachePath = args.FilePositionInfo.FilePath;
					chunkInfoCache = new Dictionary<ulong, FilePositionInfo>();
				}
				FilePositionInfo result;
				lock (chunkInfoKey) {
					chunkInfoCache[args.FilePositionInfo.ChunkStart] = args.FilePositionInfo;
					result = FilePositionInfo.CalculateTotal(chunkInfoCache.Values);
				}
				// The callback runs outside the lock, so it cannot hold up other progress updates
				// waiting on chunkInfoKey.
				_callback.Invoke(result, args.Statistics);
			}
		}

		private ITracer GetRequestTracer(HttpWebRequest request) {
			return factory.Factory.TracingModule.GetRequestTracer(request);
		}

		private void SetRequest(HttpWebRequest rq, ITracer sbAudit, ISelveNorerviceRequestSettingsData set) {
			// Requests whose URI ends in "/login" get no Authorization header. At logon there is
			// usually no key yet, and GetApiKey would throw an UploadException instead of letting
			// the login go out.
			SetRequest(rq, sbAudit, set, !rq.RequestUri.ToString().EndsWith("/login", StringComparison.Ordinal));
		}

		/// <summary>
		/// The Authorization header carries the API key as the Basic user name with a fixed
		/// password of "x". For example, key "abc" is sent as Base64 of "abc:x". The trace line
		/// writes only "Basic ***", so the key never reaches the trace output.
		/// </summary>
		private void SetRequest(HttpWebRequest rq, ITracer sbAudit, ISelveNorerviceRequestSettingsData set, bool addAuthorizationHeader) {
			if (addAuthorizationHeader) {
				string authValue = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(GetApiKey(set) + ":x"));
				rq.Headers.Add("Authorization", authValue);
				if (sbAudit != null) {
					sbAudit.WriteLine(string.Format(CultureInfo.CurrentCulture,
						"Setting header: Authorization={0}", "Basic ***"));
				}
			}
			// These defaults (HTTP 1.0, no keep-alive, no auto-redirect, empty Expect) are applied
			// on every call. Callers that need other values, such as UploadAttachmentChunk, must
			// set them after SetRequest, or they are overwritten.
			rq.ProtocolVersion = new Version(1, 0);

			// Allow basic authentication
			rq.UseDefaultCredentials = false;

			// The "Accept" header. */*=All
			// Only required if a specific header type is to be requested
			rq.Accept = "*/*";

			// Stop the handling of the response if it's a "moved permanently", in other words,
			// act as if there's no way translating between http and https (assume the requested url is correct).
			rq.AllowAutoRedirect = false;

			// No need to hold live connections for a basic file upload
			rq.KeepAlive = false;

			// Default for Expect is "100-continue" which seems to fail sometimes
			rq.Expect = "";
		}

		/// <summary>Fetches information about file chunks previously uploaded on the server.</summary>
		/// <param name="name">Name of the file.</param>
		/// <returns>Information about file chunks</returns>
		public ChunkInfos GetChunkInfo(string name) {
			ClearLastResponse();
			var settings = SelectedSettings;
			HttpWebRequest request = CreateRequest(settings.GetUri("/attachments/available_chunks?name=" + Uri.EscapeDataString(name)));

			using (var tracer = GetRequestTracer(request)) {
				SetRequest(request, tracer, settings);
				request.ContentType = "text/xml";
				request.Method = "GET";
				// A 404 yields null, which UploadAttachment treats as "no server info" and answers
				// by restarting all chunks.
				var serializedChunkInfo = ReadResponse(request, true, IsHttpNotFound);
				if (string.IsNullOrEmpty(serializedChunkInfo)) {
					return null;
				}
				using (StringReader sr = new StringReader(serializedChunkInfo)) {
					var s = new XmlSerializer(typeof(ChunkInfos));
					return (ChunkInfos)s.Deserialize(sr);
				}
			}
		}

		private static bool IsHttpNotFound(WebException ex) {
			if (ex == null) {
				return false;
			}
			var resp = ex.Response as HttpWebResponse;
			return resp != null && resp.StatusCode == HttpStatusCode.NotFound;
		}


		/// <summary>
		/// Gets the list of settings from file drop endpoint. We can expect either not found or success.
		/// </summary>
		/// <param name="uri">File drop endpoint to execute probe on.</param>
		/// <returns>File drop settings - can be null if expected settings are not found.</returns>
		/// <exception cref="ServerReportedException"></exception>
		/// <exception cref="UnexpectedResponseException"></exception>
		/// <exception cref="TransparentException"></exception>
		/// <exception cref="WebException"></exception>
		/// <exception cref="UploadException"></exception>
		public SharedSettings GetFileDropInfo(Uri uri) {
			ClearLastResponse();

			HttpWebRequest request = CreateRequest(uri);
			// This request skips SetRequest, so it carries no Authorization header and keeps the
			// HttpWebRequest defaults.
			using (GetRequestTracer(request)) {
				request.ContentType = "text/xml";
				request.Method = "GET";
				var respData = ReadResponse(request);

				var wrapper = XmlWrapper.Create(respData);

				SharedSettings settings = new SharedSettings();
				settings.NoSave = true;

				settings.OnetimeApiKey = wrapper.Select("filedrop/api_key");
				// NoSave and IsNotUpdateable keep these settings from being persisted or refreshed
				// by ReadSettingsOnce.
				settings.IsNotUpdateable = true;
				settings.DefaultBaseUrl = new Uri(uri, new Uri("/", UriKind.Relative)).ToString();
				// Registering the endpoint lets SendToFileDrop with a null uri post back to this
				// same address.
				settings.RegisterUri(RelUrl_FileDrop, uri);

				UInt64 externRes;
				// NumberStyles.None rejects signs, whitespace and separators, so a value like
				// "1,024" is ignored and the default is kept.
				if (UInt64.TryParse(wrapper.Select("filedrop/max_upload_size"),
					NumberStyles.None, CultureInfo.InvariantCulture, out externRes)) {
					settings.MaxMbSize = externRes;
				}

				Int32 intRes;
				if (Int32.TryParse(wrapper.Select("filedrop/version_numeric"),
					NumberStyles.None, CultureInfo.InvariantCulture, out intRes)) {
					settings.ServerVersionSequenceNumber = intRes;
				}

				// A missing or empty list keeps the existing value instead of clearing it.
				settings.BlockedExtensionsArray = wrapper.ParseList("filedrop/invalid_extensions") ?? settings.BlockedExtensionsArray;
				settings.AcceptedFileTypes = wrapper.ParseList("filedrop/accepted_filetypes") ?? settings.AcceptedFileTypes;
				settings.NoSave = true;
				return settings;
			}
		}

		/// <summary>Uploads attachments to the server to create attachment instance for sending.</summary>
		/// <returns>Upload response as returned by the server. Server creates attachment receipts and returns <c>attachment</c> elements within message element.</returns>
		/// <exception cref="ServerReportedException">Server reported error message for the request.</exception>
		/// <exception cref="UnexpectedResponseException">Server returned response seems corrupted.</exception>
		/// <exception cref="TransparentException">Connection error while uploading</exception>
		/// <exception cref="WebException">Connection error while uploading</exception>
		/// <exception cref="UploadException">Server reported error.</exception>
		[SuppressMessage("Microsoft.Design", "CA1006:DoNotNestGenericTypesInMemberSignatures")]
		public string SendToFileDrop(string from, string subject, string body, IEnumerable<string> sourceAttachments, IEnumerable<KeyValuePair<string, string>> requestParameters) {
			return SendToFileDrop(null, from, subject, body, sourceAttachments, requestParameters);
		}

		/// <summary>Uploads attachments to the server to create attachment instance for sending.</summary>
		/// <returns>Upload response as returned by the server. Server creates attachment receipts and returns <c>attachment</c> elements within message element.</returns>
		/// <exception cref="ServerReportedException">Server reported error message for the request.</exception>
		/// <exception cref="UnexpectedResponseException">Server returned response seems corrupted.</exception>
		/// <exception cref="TransparentException">Connection error while uploading</exception>
		/// <exception cref="WebException">Connection error while uploading</exception>
		/// <exception cref="UploadException">Server reported error.</exception>
		[SuppressMessage("Microsoft.Design", "CA1006:DoNotNestGenericTypesInMemberSignatures")]
		public string SendToFileDrop(Uri uri, string from,  string subject, string body, IEnumerable<string> sourceAttachments, IEnumerable<KeyValuePair<string, string>> requestParameters) {
			var settings = ReadSettingsOnce();

			ClearLastResponse();

			HttpWebRequest request = CreateRequest(uri ?? settings.GetUri(RelUrl_FileDrop));

			using (ITracer w = GetRequestTracer(request)) {
				// No Authorization header is sent here. The API key travels inside the XML body as
				// api_key instead.
				SetRequest(request, w, settings, false);
				request.ContentType = "text/xml";
				request.Method = "POST";

				using (StreamWrapper rs = new StreamWrapper(request.GetRequestStream())) {
					using (StreamWriter s = rs.OpenWriter()) {
						rs.Release();
						using (TextWriter sw = w.GetWriter(s)) {
							sw.Write("<message>");
							sw.Write("<api_key>{0}</api_key>", XmlEncode(GetApiKey(settings)));
							sw.Write("<from>{0}</from>", XmlEncode(from));

							Write(sw, subject, body, sourceAttachments);

							if (requestParameters != null) {
								foreach (var kvp in requestParameters) {
									sw.Write("<{0}>{1}</{0}>", kvp.Key, XmlEncode(kvp.Value));
								}
							}

							sw.Write("</message>");
						}
					}
				}

				string respString = ReadResponse(request);
				return respString;
			}
		}

		/// <summary>
		/// When overridden in derived class, determines list of attachments that are finally assigned to the resulting message.
		/// </summary>
		/// <param name="sourceAttachments">List of attachment ids</param>
		/// <returns>List of attachment ids that will be assigned to the messafe</returns>
		protected virtual IEnumerable<string> ResolveAttachments(IEnumerable<string> sourceAttachments) {
			return sourceAttachments;
		}

		private static SecureOption GetDefaultSecureOption(ISelveNorerviceRequestSettings settings) {
			SharedSettings shSettings = settings as SharedSettings ?? SharedSettings.CurrentInstance;
			if (shSettings != null) {
				return shSettings.DefaultSecureOptions;
			}
			return SecureOption.SelectedOnly;
		}

		/// <summary>Sends message to the host.</summary>
		/// <param name="recipients">Message recipients. Can be null. ARRAY elements cannot be null.</param>
		/// <param name="cc">Message secondary recipients. Can be null. ARRAY elements cannot be null.</param>
		/// <param name="bcc">Message hidden recipients. Can be null. ARRAY elements cannot be null.</param>
		/// <param name="subject">Message subject.</param>
		/// <param name="body">Message text.</param>
		/// <param name="options">Message processing options.</param>
		/// <param name="sourceAttachments">List of attachment IDs to attach to message.</param>
		/// <returns>Message instance after send operation if sent successfully; otherwise <c>null</c>.</returns>
		[SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
		public FootnoteInfo? SendMessage(string[] recipients, string[] cc, string[] bcc, string subject, string body, SendMessageOptions options, IEnumerable<string> sourceAttachments) {
			var settings = ReadSettingsOnce();

			ClearLastResponse();

			HttpWebRequest request = CreateRequest(settings.GetUri("/message"));
			using (ITracer w = GetRequestTracer(request)) {
				SetRequest(request, w, settings);
				request.ContentType = "text/xml";
				request.Method = "POST";

				using (StreamWrapper rs = new StreamWrapper(request.GetRequestStream())) {
					using (StreamWriter s = rs.OpenWriter()) {
						rs.Release();
						using (TextWriter sw = w.GetWriter(s)) {
							sw.Write("<message>");

							sw.Write("<recipients type=\"array\">");
							if (recipients != null) {
								foreach (string email in recipients) {
									WriteXml(sw, "recipient", email);
								}
							}
							sw.Write("</recipients>");

							sw.Write("<cc type=\"array\">");
							if (cc != null) {
								foreach (string email in cc) {
									WriteXml(sw, "cc", email);
								}
							}
							sw.Write("</cc>");
							sw.Write("<bcc type=\"array\">");
							if (bcc != null) {
								foreach (string email in bcc) {
									WriteXml(sw, "bcc", email);
								}
							}
							sw.Write("</bcc>");

							if(options.ExpiresAt != null) {
								sw.Write(string.Format(CultureInfo.InvariantCulture, "<expires_at>{0:0000}-{1:00}-{2:00}</expires_at>",
								options.ExpiresAt.Value.Year, options.ExpiresAt.Value.Month, options.ExpiresAt.Value.Day));
							}
							// Zero or a negative value sends no download limit at all.
							if (options.ExpiresAfterDownloads > 0) {
								sw.Write(string.Format(CultureInfo.InvariantCulture, "<expires_after>{0:0}</expires_after>",
							options.ExpiresAfterDownloads));
							}
							
							Write(sw, subject, body, sourceAttachments);

							WriteXml(sw, "send_email", (options.NotifyRecipients != NotifyRecipientMode.DoNotSend));
							if (SelectedSettings.IsFeatureSupported(SelveNorerverFeature.SecureMessage)) {
								WriteXml(sw, "secure_message", (options.NotifyRecipients == NotifyRecipientMode.SendSecureMessage));
							}
							if (SelectedSettings.IsFeatureSupported(SelveNorerverFeature.PrivateMessage)) {
								WriteXml(sw, "private_message", options.NotifyRecipients == NotifyRecipientMode.SendSecureMessage);
							}
							bool require_login = (options.SecureOption ?? SecureOption.SelectedOnly) != SecureOption.Open;
							WriteXml(sw, "require_login", require_login);
							sw.Write("<authorization>{0}</authorization>", ((int)(options.SecureOption ?? GetDefaultSecureOption(settings))).ToString(CultureInfo.InvariantCulture));
							sw.Write("</message>");
							sw.Flush();
						}
					}
				}
			}

			string respString = ReadResponse(request);
			XmlDocument xml = new XmlDocument();
			xml.XmlResolver = null;

			try {
				xml.LoadXml(respString);

				FootnoteInfo mi = default(FootnoteInfo);
				var plain = xml.SelectSingleNode("message/plain");
				if (plain != null)
					mi.Plaintext = plain.InnerText.Replace("\r", "").Replace("\n", Environment.NewLine);

				var html = xml.SelectSingleNode("message/html");
				if (html != null) {
					string value = html.InnerText;
					// The HTML is unescaped only when the server lacks AutoEncodeHtml and the text
					// still contains "&lt;". "&amp;" is replaced last, so "&amp;lt;" becomes
					// "&lt;" and not "<".
					if (value.Contains("&lt;") && !settings.IsFeatureSupported(SelveNorerverFeature.AutoEncodeHtml)) {
						value = value
							.Replace("&lt;", "<")
							.Replace("&gt;", ">")
							.Replace("&quot;", "\"")
							.Replace("&apos;", "'")
							.Replace("&amp;", "&");
					}
					mi.Html = value;
				}
				return mi;
			} catch (Exception ex) {
				try {
					Utils.TraceError(Utils.Format("Error while loading xml: {0}\r\n{1}", respString, ex.ToString()));
					factory.Factory.UiHelper.UiNotifyError(Utils.Format(Messages.GenericHttpError, ex.Message, respString));
				} catch {
					// muting
				}
			}
			return null;
		}

		private static void WriteXmlEncoded(TextWriter writer, string tag, string encodedValue) {
			writer.Write(string.Format(CultureInfo.InvariantCulture, "<{0}>{1}</{0}>", tag, encodedValue));
		}

		private static void WriteXml(TextWriter writer, string tag, string value) {
			WriteXmlEncoded(writer, tag, XmlEncode(value));
		}

		private static void WriteXml(TextWriter writer, string tag, bool value) {
			WriteXmlEncoded(writer, tag, value ? "true" : "false");
		}

		private static void WriteXmlIfPresent(TextWriter writer, string tag, bool? value) {
			if (value.HasValue) {
				WriteXml(writer, tag, value.Value);
			}
		}

		private void Write(TextWriter writer, string subject, string body, IEnumerable<string> sourceAttachments) {
			writer.Write("<subject>{0}</subject>", XmlEncode(subject));
			writer.Write("<message>{0}</message>", XmlEncode(body));
			writer.Write("<attachments type='array'>");
			var attachments = ResolveAttachments(sourceAttachments);
			if (attachments != null) {
				foreach (string ai in attachments) {
					writer.Write("<attachment>{0}</attachment>", ai);
					ConfirmAttachmentUsage(ai);
				}
			}
			writer.Write("</attachments>");
		}

		/// <summary>Confims use of the attachment on the server site. Uploaded attachments are expired after 5 minutes if not used in new file context.</summary>
		/// <param name="attachmentId">Attachment to confirm</param>
		protected virtual void ConfirmAttachmentUsage(string attachmentId) {
			// Dropping local state marks the attachment as used, so it is not offered again from
			// stored upload state.
			UploadStateFactory.DropAttachment(attachmentId);
		}


		private string ReadResponse(WebRequest request) {
			return ReadResponse(request, true);
		}

		private string ReadResponse(WebRequest request, bool expectHttpOk) {
			return ReadResponse(request, expectHttpOk, null);
		}
		private string ReadResponse(WebRequest request, Predicate<WebException> exceptionValidator) {
			return ReadResponse(request, true, exceptionValidator);
		}
		private string ReadResponse(WebRequest request, bool expectHttpOk, Predicate<WebException> exceptionValidator) {
			return ReadResponse(factory.Factory.TracingModule, request, expectHttpOk, exceptionValidator);
		}

		private static string ReadResponseInner(WebRequest request, string writePath, bool expectHttpOk) {
			using (WebResponse response = request.GetResponse()) {
				using (StreamWrapper respStream = new StreamWrapper(response.GetResponseStream())) {
					using (StreamReader streamReader = respStream.OpenReader()) {
						var text = streamReader.ReadToEnd();
						// The body is written to the trace file before the status check, so failed
						// responses are captured too.
						if (!string.IsNullOrEmpty(writePath) && !string.IsNullOrEmpty(text)) {
							File.WriteAllText(writePath, text);
						}

						// Non-XML responses, such as "text/html", are kept in
						// LastResponseContentType and LastResponseData for inspection. A type like
						// "text/xml; charset=utf-8" matches the pattern and clears them.
						if (!System.Text.RegularExpressions.Regex.IsMatch(response.ContentType, @"^\w+/xml")) {
							Uploader.LastResponseContentType = response.ContentType;
							Uploader.LastResponseData = text;
						} else {
							ClearLastResponse();
						}

						if (!expectHttpOk) {
							return text;
						}

						HttpWebResponse httpResponse = (HttpWebResponse)response;
						// With expectHttpOk, any other status that reaches here, for example 201,
						// is treated as a failure and raised as TransparentException.
						if (httpResponse.StatusCode == HttpStatusCode.OK) {
							return text;
						}
						var sbError = Utils.Format(Messages.InvalidResponse + " ({0} {1})",
							httpResponse.StatusCode, httpResponse.StatusDescription) + " @ " + request.Method
							+ " " + request.RequestUri.ToString();
						throw new TransparentException(sbError);
					}
				}
			}
		}

		internal static string ReadResponse(ITracingModule tracer, WebRequest request, bool expectHttpOk) {
			return ReadResponse(tracer, request, expectHttpOk, null);
		}

		internal static string ReadResponse(ITracingModule tracer, WebRequest request, bool expectHttpOk, Predicate<WebException> exceptionValidator) {
			ClearLastResponse();

			string writePath = tracer == null ? null : tracer.GetWriteTraceFile(null, "response");
			string errorSuffix = null;

			try {
				return ReadResponseInner(request, writePath, expectHttpOk);
			} catch (WebException ex) {
				// When the validator accepts the error, for example HTTP 404 on deletes or chunk
				// lookups, the call returns null instead of throwing.
				if (exceptionValidator != null && exceptionValidator(ex)) {
					// muting exception
					return null;
				}
				string details = null;
				var errorCode = UploadErrorCode.None;
				GetDetailsFromErrorResponseStream(ex, ref errorCode, ref details);

				// errorSuffix is set before the throw, because exceptions thrown here are not
				// caught by the sibling catch below. The finally block writes it to the trace file
				// with the "error.txt" suffix.
				errorSuffix = !string.IsNullOrEmpty(details) ? details : ex.ToString();

				// A readable server error becomes an UploadException carrying the parsed code.
				// Otherwise the original WebException propagates unchanged.
				if (!string.IsNullOrEmpty(details)) throw new UploadException(details, ex) { ErrorCode = errorCode };

				throw;
			} catch (Exception ex) {
				if (errorSuffix == null) {
					errorSuffix = ex.ToString();
				}
				throw;
			} finally {
				if (!string.IsNullOrEmpty(writePath) && !string.IsNullOrEmpty(errorSuffix)) {
					File.WriteAllText(writePath + "error.txt", errorSuffix);
				}
			}
		}

		[SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
		private static void GetDetailsFromErrorResponseStream(WebException ex, ref UploadErrorCode code, ref string details) {
			if (ex.Response != null) {
				try {
					using (StreamWrapper respErr = new StreamWrapper(ex.Response.GetResponseStream())) {
						using (StreamReader sr2 = respErr.OpenReader()) {
							string errText = sr2.ReadToEnd();
							if (!string.IsNullOrEmpty(errText)) {
								try {
									XmlDocument errorDoc = new XmlDocument();
									errorDoc.XmlResolver = null;
									errorDoc.LoadXml(errText);
									var codeNode = errorDoc.SelectSingleNode("error/code");
									if (codeNode != null) {
										try {
											string cd = (codeNode.InnerText ?? "").Trim();
											if (!string.IsNullOrEmpty(cd)) {
												// The code must match an UploadErrorCode member name
												// exactly. Unknown names are ignored, and the code
												// stays as it was.
												code = (UploadErrorCode)Enum.Parse(typeof(UploadErrorCode), cd);
											}
										} catch {
										}
									}
									// "errors/error" takes precedence over "error/message". When
									// the server sent no code, the configured regexes classify the
									// message text as an invalid key or an invalid password.
									var errorNode = errorDoc.SelectSingleNode("errors/error") ?? errorDoc.SelectSingleNode("error/message");
									if (errorNode != null) {
										details = (errorNode.InnerText ?? "").Trim();
										if (code == UploadErrorCode.None) {
											if (Regex.IsMatch(details, Properties.Settings.Default.CaptureInvalidApiKeyServerResponse, RegexOptions.IgnoreCase)) {
												code = UploadErrorCode.InvalidApiKey;
											} else if (Regex.IsMatch(details, Properties.Settings.Default.CaptureInvalidPasswordServerResponse, RegexOptions.IgnoreCase)) {
												code = UploadErrorCode.InvalidPassword;
											}
										}
									}
								} catch {
									details = null;
								}
								// If the error body is not usable XML, or carries no message, the
								// details fall back to the exception message combined with the raw
								// body text.
								if (string.IsNullOrEmpty(details))
									details = Utils.Format(Messages.FullDetailsMask, ex.Message, errText);
							}
						}
					}
				} catch {
					// muting exception
				}

				// If code is still invalid, and this is HTTP Unauthorized
				if (code == UploadErrorCode.None) {					
					var response = ex.Response as HttpWebResponse;
					if (response != null) {
						if (response.StatusCode == HttpStatusCode.Unauthorized) {
							code = UploadErrorCode.InvalidPassword;
						}
					}
				}
			}
		}

		private struct XmlWrapper {
			private readonly XmlDocument _doc;

			private static readonly XmlDocument EncodeDoc = new XmlDocument();
			/// <summary>
			/// Escaping comes from XmlElement.InnerText. For example, "a&lt;b&amp;c" becomes
			/// "a&amp;lt;b&amp;amp;c".
			/// </summary>
			public static string Encode(string text) {
				var empty = EncodeDoc.CreateElement("x");
				empty.InnerText = text;
				return empty.InnerXml;
			}

			public static string CreateRecipientArrayXml(string[] recipients) {
				XmlDocument doc = new XmlDocument();
				XmlElement array = doc.CreateElement("recipients");
				doc.AppendChild(array);
				array.SetAttribute("type", "array");
				foreach (string rec in recipients) {
					XmlElement rr = doc.CreateElement("recipient");
					rr.InnerText = rec;
					array.AppendChild(rr);
				}
				return array.OuterXml;
			}

			private XmlWrapper(XmlDocument document) {
				this._doc = document;
			}

			public static XmlWrapper Create(string s) {
				// Null or whitespace-only input gives an empty wrapper. Select, ReadErrors and
				// GetResendFileInfo then return null or nothing instead of throwing.
				if (s != null && !Regex.IsMatch(s, @"^\s*$", RegexOptions.Singleline)) {
					XmlDocument doc = new XmlDocument();
					// With XmlResolver set to null, no external resources referenced by the
					// response are loaded while parsing.
					doc.XmlResolver = null;
					doc.LoadXml(s);
					XmlWrapper result = new XmlWrapper(doc);
					return result;
				} else
					return new XmlWrapper();
			}

			public bool IsEmpty { get { return _doc == null; } }
			public string[] ReadErrors() {
				if (_doc == null) {
					return null;
				}
				List<string> lst = new List<string>();
				foreach (XmlNode node in _doc.SelectNodes("errors/error")) {
					lst.Add(node.InnerText);
				}
				return lst.Count == 0 ? null : lst.ToArray();
			}


			/// <summary>Parses values from pre-defined element and returns them as list.</summary>
			/// <param name="path">XPath to find elements.</param>
			/// <returns>List of strings written in comma or space-separated mode.</returns>
			public string[] ParseList(string path) {
				var strVal = this.Select(path);
				if (!string.IsNullOrEmpty(strVal)) {
					// Commas and spaces both separate items, and empty items are dropped. For
					// example, "exe, bat" gives ["exe", "bat"].
					return strVal.Split(new char[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
				}
				return null;
			}

			/// <summary>Selects certain node by its path.</summary>
			/// <param name="path">XPath query.</param>
			/// <returns>Inner text of the element path points to.</returns>
			/// <remarks>If node is not found, function returns null. If node is found, function guarantees non-null result.</remarks>
			public string Select(string path) {
				if (_doc == null) {
					return null;
				}
				var node = _doc.SelectSingleNode(path);
				return node == null ? null : node.InnerText;
			}

			public IEnumerable<ResendFileInfo> GetResendFileInfo(string xPath) {
				if (_doc == null) {
					yield break;
				}
				foreach (XmlElement attachment in _doc.SelectNodes(xPath)) {
					string checksumString = GetNodeValue(attachment, "checksum");

					byte[] hash = null;
					try {
						// A checksum that is not valid Base64 leaves the hash null instead of
						// failing the whole listing. A missing or unparsable size becomes 0.
						if (!string.IsNullOrEmpty(checksumString)) {
							hash = Convert.FromBase64String(checksumString);
						}
					} catch {
					}

					ResendFileInfo info = new ResendFileInfo() {
						Alias = GetNodeValue(attachment, "filename"),
						AttachmentId = GetNodeValue(attachment, "id"),
						FileSize = Utils.ToUlong(GetNodeValue(attachment, "size")) ?? 0,
						Sha1Hash = hash,
					};
					yield return info;
				}

			}

		}
	}
}
