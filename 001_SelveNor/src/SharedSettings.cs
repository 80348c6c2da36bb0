/*
 * Holds the program's persisted settings: it loads them from an XML file in the user's application
 * data folder, saves them back there, and shares them through a lazily loaded static instance that
 * is rebuilt when the file's write time changes. Server responses, and the last cached response
 * for the default server, feed a combined lookup. That lookup answers policy queries from the XML
 * first and the registry provider second, and a policy worker applies those values to the instance
 * after it loads. Many properties carry defaults and clamps, so values that are omitted or zero
 * fall back to usable numbers. Saving serializes the whole instance under a static lock, records
 * the new write time so the instance is not treated as stale, and raises the static Saved event;
 * UI culture changes raise CultureChanged.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;
using System.Diagnostics;

namespace SelveNor
{
	/// <summary>
	/// Class to serialize as xml file to save program settings
	/// </summary>
	public sealed class SharedSettings : SharedSettingsData, ISelveNorerviceRequestSettings, IEmailInjectSettings
	{
		/// <summary>
		/// A private lock instance to prevent deadlock within accessing program settings
		/// </summary>
		private static readonly object InstanceLock = new object();

		#region
		/// <summary>
		/// Fallback number of expiration days that DefaultDaysExpiration uses when the stored value
		/// is zero or negative.
		/// </summary>
		private const int DEF_DAYS = 14;
		#endregion

		/// <summary>
		/// local instance date last change to check before save
		/// </summary>
		[NonSerialized]
		internal DateTime? LastModifiedUtc;

		/// <summary>
		/// XmlSerializer needs this parameterless constructor to build the instances Load returns;
		/// the field initializers supply the defaults.
		/// </summary>
		public SharedSettings()
		{
		}

		/// <summary>
		/// Compares ServerVersionSequenceNumber against a fixed minimum for each feature, so while
		/// that number is 0 every listed feature reports false. A feature value with no case throws
		/// NotImplementedException, so any new member of the enum needs a case here.
		/// </summary>
		public bool IsFeatureSupported(SelveNorerverFeature feature)
		{
			switch (feature)
			{
				case SelveNorerverFeature.ValidateRecipients:
					return ServerVersionSequenceNumber >= 20309;
				case SelveNorerverFeature.AutoEncodeHtml:
					return ServerVersionSequenceNumber >= 20310;
				case SelveNorerverFeature.SecureMessage:
					return ServerVersionSequenceNumber >= 20350;
				case SelveNorerverFeature.PrivateMessage:
					return ServerVersionSequenceNumber >= 20461;
				default:
					throw new NotImplementedException(feature.ToString());
			}
		}



		/// <summary>
		/// Copies the five connection fields from another settings source and throws
		/// ArgumentNullException for null. Nothing is written to disk; Save must be called to
		/// persist the change.
		/// </summary>
		public void Import(ISelveNorerviceRequestSettingsData data)
		{
			if (data == null)
				throw new ArgumentNullException("data");

			this.DefaultBaseUrl = data.DefaultBaseUrl;
			this.PersistedApiKey = data.PersistedApiKey;
			this.UrlFragment = data.UrlFragment;
			this.UserName = data.UserName;
			this.OnetimeApiKey = data.OnetimeApiKey;;
		}

		/// <summary>
		/// Returns a new base-class object holding only the same five connection fields, without
		/// this instance's file info, events or policy lookup.
		/// </summary>
		public SharedSettingsData CloneSerializablePart()
		{
			return new SharedSettingsData
			{
				DefaultBaseUrl = DefaultBaseUrl,
				PersistedApiKey = PersistedApiKey,
				UrlFragment = UrlFragment,
				UserName = UserName,
				OnetimeApiKey = OnetimeApiKey
			};
		}

		/// <summary>
		/// The response becomes the first source Settings consults before anything touches the
		/// disk, so lookups see it even if caching fails. XmlResolver is null so no external
		/// resources are resolved while parsing. The document is then written to
		/// response_&lt;host&gt;.xml beside the settings file, where ReadLastPolicyXml finds it on
		/// a later load. Save errors are swallowed, but a parse error from LoadXml reaches the
		/// caller.
		/// </summary>
		[SuppressMessage("Microsoft.Design",
			"CA1031:DoNotCatchGeneralExceptionTypes")]
		public void UpdateFromXmlResponse(string xmlResponse, Uri requestUri)
		{
			var doc = new XmlDocument();
			doc.XmlResolver = null;
			doc.LoadXml(xmlResponse);
			valueProvider.UpdateXml(doc);
			try
			{
				var saveTo = GetServerXmlFilePath(requestUri);
				if (!string.IsNullOrEmpty(saveTo))
				{
					doc.Save(saveTo);
				}
			}
			catch
			{
				// ignoring	
			}
		}

		/// <summary>
		/// Names the cache file after the request host, e.g. host files.example gives
		/// response_files.example.xml.
		/// </summary>
		private string GetServerXmlFilePath(Uri serverUri)
		{
			return GetXmlFilePathByHostName("response_{0}.xml", serverUri.Host);
		}

		/// <summary>
		/// Returns null when the instance has no settings file, which happens when it was not
		/// produced by Load; both callers treat null or empty as "do not cache".
		/// </summary>
		public string GetXmlFilePathByHostName(string fileNameMask, string hostName)
		{
			if (_fileInfo == null)
				return null;

			return Path.Combine(_fileInfo.DirectoryName, GetXmlFileNameByHostName(fileNameMask, hostName));
		}

		public string GetXmlFileNameByHostName(string fileNameMask, string hostName)
		{
			// Each pass finds an invalid file-name character and replaces every occurrence of it
			// with '_', then searches again. The cleaned host fills the mask's {0} placeholder.
			while (true)
			{
				var i = hostName.IndexOfAny(Path.GetInvalidFileNameChars());
				if (i <= 0)
				{
					break;
				}
				hostName = hostName.Replace(hostName[i], '_');
			}
			return String.Format(CultureInfo.CurrentCulture, fileNameMask, hostName);
		}

		/// <summary>
		/// Restores the last known server policy for DefaultBaseUrl's host, so Settings answers
		/// from it before any new request. It does nothing when the URL is empty or not absolute,
		/// when there is no settings file, or when no cached response exists. A malformed cached
		/// file throws, and CurrentInstance catches and traces that.
		/// </summary>
		public void ReadLastPolicyXml()
		{
			var url = DefaultBaseUrl;
			if (!string.IsNullOrEmpty(url))
			{
				Uri serverUri;
				if (Uri.TryCreate(url, UriKind.Absolute, out serverUri))
				{
					var fileName = GetServerXmlFilePath(serverUri);
					if (!string.IsNullOrEmpty(fileName) && File.Exists(fileName))
					{
						var doc = new XmlDocument();
						doc.XmlResolver = null;
						doc.Load(fileName);
						valueProvider.UpdateXml(doc);
					}
				}
			}
		}

		/// <summary>
		/// These three lookups go through the combined provider: the latest server XML wins, and
		/// the registry is consulted only when the XML has no value for the key.
		/// </summary>
		public uint? GetIntPolicySetting(string keyName)
		{
			return this.Settings.GetValueUInt32(new ValueKey(keyName)).Value;
		}

		public string GetStringPolicySetting(string keyName)
		{
			return this.Settings.GetValue(new ValueKey(keyName)).Value as string;
		}

		public bool? GetBoolPolicySetting(string keyName)
		{
			return this.Settings.GetValueBool(new ValueKey(keyName)).Value;
		}

		/// <summary>
		/// Exposes the combined provider only through its interface, so only UpdateFromXmlResponse
		/// and ReadLastPolicyXml can swap in new XML.
		/// </summary>
		public ISharedSettingsValueProvider Settings
		{
			get { return (ISharedSettingsValueProvider)this.valueProvider; }
		}

		#region

		/// <summary>
		/// Created once per instance. Its XML source is empty until a response or cached file is
		/// loaded, so lookups before that reach only the registry.
		/// </summary>
		private readonly CombinedProvider valueProvider = new CombinedProvider();

		private class CombinedProvider : ISharedSettingsValueProvider
		{
			private SharedSettingsXmlResponseProvider xmlProvider;

			/// <summary>
			/// Yields providers in priority order: the XML response provider if one has been set,
			/// then the registry singleton. The sequence is rebuilt on every enumeration, so a
			/// replaced xmlProvider takes effect on the next lookup.
			/// </summary>
			private IEnumerable<ISharedSettingsValueProvider> AllProviders
			{
				get
				{
					if (xmlProvider != null)
					{
						yield return xmlProvider;
					}
					yield return SharedSettingsRegistryProvider.Instance;
				}
			}

			/// <summary>
			/// Replaces any earlier response rather than merging with it, so keys missing from the
			/// new document fall through to the registry.
			/// </summary>
			public void UpdateXml(XmlDocument doc)
			{
				this.xmlProvider = new SharedSettingsXmlResponseProvider(doc);
			}

			/// <summary>
			/// The first provider whose result has a value wins; if none has one, the default
			/// ValueSet is returned. The typed getters below follow the same rule for bool, uint
			/// and string arrays.
			/// </summary>
			public ValueSet<object> GetValue(ValueKey keyName)
			{
				foreach (var provider in this.AllProviders)
				{
					var result = provider.GetValue(keyName);
					if (result.HasValue)
						return result;
				}
				return default(ValueSet<object>);
			}

			public ValueSet<bool?> GetValueBool(ValueKey keyName)
			{
				foreach (var provider in this.AllProviders)
				{
					var result = provider.GetValueBool(keyName);
					if (result.HasValue)
						return result;
				}
				return default(ValueSet<bool?>);
			}

			public ValueSet<uint?> GetValueUInt32(ValueKey keyName)
			{
				foreach (var provider in this.AllProviders)
				{
					var result = provider.GetValueUInt32(keyName);
					if (result.HasValue)
						return result;
				}
				return default(ValueSet<uint?>);
			}

			public ValueSet<string[]> GetValueArray(ValueKey keyName)
			{
				foreach (var provider in this.AllProviders)
				{
					var result = provider.GetValueArray(keyName);
					if (result.HasValue)
						return result;
				}
				return default(ValueSet<string[]>);
			}
		}
		#endregion

		/// <summary>
		/// XmlSerializer omits a value equal to its DefaultValue attribute when writing. The field
		/// initializer below therefore matches it (2 here), so an omitted element reads back as the
		/// same value.
		/// </summary>
		[ServerConfigurableSetting("outlook/OverrideAttachFileDialog")]
		[DefaultValue(2)]
		public uint OverrideAttachFileDialog
		{
			get { return overrideAttachFileDialog; }
			set { overrideAttachFileDialog = value; }
		}
		private uint overrideAttachFileDialog = 2;

		[DefaultValue(true)]
		[ServerConfigurableSetting("user/change_expiration")]
		public bool AllowChangeExpiration
		{
			get
			{
				return allowChangeExpiration;
			}
			set
			{
				allowChangeExpiration = value;
			}
		}
		private bool allowChangeExpiration = true;

		[DefaultValue(true)]
		[ServerConfigurableSetting("user/allow_users_to_change_authorization")]
		public bool AllowChangeSecureOptions
		{
			get
			{
				return allowChangeSecureOptions;
			}
			set
			{
				allowChangeSecureOptions = value;
			}
		}
		private bool allowChangeSecureOptions = true;

		[ServerConfigurableSetting]
		public string DefaultBrowseFilesFolder { get; set; }

		/// <summary>
		/// Falls back lazily to UiDummyHelper when no UI has been registered, so readers never get
		/// null. Assigning null makes the next read create a fresh dummy.
		/// </summary>
		public static IUiHelper UiHelper
		{
			get { return _uiHelper ?? (_uiHelper = new UiDummyHelper()); }
			set { _uiHelper = value; }
		}

		private static IUiHelper _uiHelper;

		[DefaultValue(true)]
		[ServerConfigurableSetting("user/can_use_specified_recipients")]
		public bool CanUseSpecifiedRecipients
		{
			get
			{
				return canUseSpecifiedRecipients;
			}
			set
			{
				canUseSpecifiedRecipients = value;
			}
		}
		private bool canUseSpecifiedRecipients = true;

		[ServerConfigurableSetting("user/can_use_specified_recipients_and_local")]
		[DefaultValue(true)]
		public bool CanUseSpecifiedRecipientsAndLocal
		{
			get
			{
				return canUseSpecifiedRecipientsAndLocal;
			}
			set
			{
				canUseSpecifiedRecipientsAndLocal = value;
			}
		}
		private bool canUseSpecifiedRecipientsAndLocal = true;

		[ServerConfigurableSetting("user/can_use_anyone_with_auth")]
		[DefaultValue(true)]
		public bool CanUseAnyoneWithAuthentication
		{
			get
			{
				return canUseAnyoneWithAuthentication;
			}
			set
			{
				canUseAnyoneWithAuthentication = value;
			}
		}
		private bool canUseAnyoneWithAuthentication = true;

		[ServerConfigurableSetting("user/can_use_anyone")]
		[DefaultValue(true)]
		public bool CanUseAnyone
		{
			get
			{
				return canUseAnyone;
			}
			set
			{
				canUseAnyone = value;
			}
		}
		private bool canUseAnyone = true;

		public int LastPanelWidth { get; set; }

		public int LastPanelHeight { get; set; }

		public PanelDockPosition LastPanelDock { get; set; }

		public PanelMode LastPanelMode { get; set; }

		[XmlElement("LanguageID")]
		public string LanguageId { get; set; }

		/// <summary>
		/// Reapplies the UI culture only when the id actually changes; the new id is not saved
		/// here.
		/// </summary>
		public void SetLanguageId(string value)
		{
			if (this.LanguageId != value)
			{
				this.LanguageId = value;
				this.SetUiCulture();
			}
		}

		/// <summary>
		/// With no LanguageId, the UI culture follows the thread's formatting culture. Otherwise
		/// the named culture is used, except that a neutral culture matching the formatting
		/// culture's language keeps the specific one: "de" with CurrentCulture "de-AT" yields
		/// de-AT. An unknown id makes GetCultureInfo throw CultureNotFoundException, which
		/// propagates. Only the current thread changes, and CultureChanged fires only when the
		/// culture name differs from before.
		/// </summary>
		public void SetUiCulture()
		{
			var id = this.LanguageId;
			var old = Thread.CurrentThread.CurrentUICulture.Name;
			var cult = Thread.CurrentThread.CurrentCulture;
			var defCult = cult;

			if (!string.IsNullOrEmpty(id))
			{
				var lang = CultureInfo.GetCultureInfo(id);
				if (lang.IsNeutralCulture && !cult.IsNeutralCulture && lang.TwoLetterISOLanguageName == cult.TwoLetterISOLanguageName)
				{
					// no action
				}
				else
				{
					defCult = lang;
				}
			}
			Thread.CurrentThread.CurrentUICulture = defCult;
			if (Thread.CurrentThread.CurrentUICulture.Name != old)
			{
				// i.e. lang had been updated
				if (CultureChanged != null)
				{
					CultureChanged(this, EventArgs.Empty);
				}
			}
		}

		/// <summary>
		/// The initializer repeats the DefaultValue, so an omitted element deserializes as true.
		/// </summary>
		[DefaultValue(true)]
		[ServerConfigurableSetting("user/enable_send_folders")]
		public bool ShowButtonAttachFolder { get; set; } = true;

		[DefaultValue(10)]
		[ServerConfigurableSetting]
		public int ConnectWindowsAgentTimeout { get; set; } = 10;

		[ServerConfigurableSetting("user/api_enable_secure_send")]
		[DefaultValue(true)]
		[SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Api")]
		public bool ApiEnableSecureSend
		{
			get
			{
				return apiEnableSecureSend;
			}
			set
			{
				apiEnableSecureSend = value;
			}
		}
		private bool apiEnableSecureSend = true;

		bool apiEnablePrivateMessage = false;

		[DefaultValue(false)]
		[ServerConfigurableSetting("user/enable_private_message")]
		[SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Api")]
		public bool ApiEnablePrivateMessage
		{
			get
			{
				return apiEnablePrivateMessage;
			}
			set
			{
				apiEnablePrivateMessage = value;
			}
		}

		/// <summary>
		/// Initial value for secure send button visibility taken from the server.
		/// Supposed to change when connected to servers that doesn't support "enable_secure_send"
		/// </summary>
		bool? initialButtonSecureSend;
		
		/// <summary>
		/// The result depends on the server version known so far. From 20500 up it mirrors
		/// ApiEnablePrivateMessage, and for any other positive version ApiEnableSecureSend. At 0 or
		/// below it returns the last assigned value, falling back to ApiEnableSecureSend if none
		/// was assigned.
		/// </summary>
		[ServerConfigurableSetting]
		public bool ShowButtonSecureSend
		{
			get
			{
				// BUG09166 - if the version is not supported, we will detect it later during the connect, and so we should base the UI for public message on ApiEnableSecureSend (which will be read from the server response), and not the local setting
				if (ServerVersionSequenceNumber >= 20500)
				{
					return ApiEnablePrivateMessage;
				}
				else if (ServerVersionSequenceNumber > 0)
				{
					// new server, reset it to ApiEnableSecureSend
					return ApiEnableSecureSend;
				}
				else if (initialButtonSecureSend.HasValue)
				{
					// user-stored settings
					return initialButtonSecureSend.Value;
				}
				return ApiEnableSecureSend;
			}
			// Stores the user's choice; the getter uses it only while ServerVersionSequenceNumber
			// is 0 or below.
			set
			{
				initialButtonSecureSend = value;
			}
		}

		[ServerConfigurableSetting]
		[DefaultValue(false)]
		public bool DisableSetDownloadCount { get; set; }

		/// <summary>
		/// True only when the policy lookup returns true; a missing key and false both give false.
		/// </summary>
		public bool EnableOnlySecureSendWithPlugin
		{
			get
			{
				return GetBoolPolicySetting("EnableOnlySecureSendWithPlugin") == true;
			}
		}
		#region Static properties
		/// <summary>
		/// Keeps program data instance of type SharedSettings
		/// </summary>
		private static volatile SharedSettings _instance;

		/// <summary>
		/// Serializer used to read and save the settings file
		/// </summary>
		private static XmlSerializer _ser;

		/// <summary>
		/// True if the legacy settings file should no longer be read and deleted
		/// </summary>
		private static bool _doNotUseLegacyInfo;

		/// <summary>
		/// Built on first use and shared by Load and Save.
		/// </summary>
		private static XmlSerializer Ser
		{
			get
			{
				return _ser ??
					   (_ser = new XmlSerializer(typeof(SharedSettings)));
			}
		}

		#region
		/// <summary>
		/// The error-level Obsolete attribute makes any call fail to compile; the body just
		/// forwards to the registry singleton.
		/// </summary>
		[Obsolete("use SharedSettingsRegistryProvider.Instance.GetValueBool", true)]
		public static bool? GetRegKeyValueBool(string keyName)
		{
			return SharedSettingsRegistryProvider.Instance.GetValueBool((ValueKey)keyName).Value;
		}
		#endregion

		#region public static void RemoveLegacyConnectionInfo()

		/// <summary>
		/// Sets the static flag before touching the disk. Even if deletion fails, CurrentInstance
		/// will not copy the legacy file again in this process, and file errors are ignored.
		/// </summary>
		[SuppressMessage("Microsoft.Design",
			"CA1031:DoNotCatchGeneralExceptionTypes")]
		public static void RemoveLegacyConnectionInfo()
		{
			try
			{
				_doNotUseLegacyInfo = true;
				var fi = new FileInfo(PathToLegacyCache);
				if (fi.Exists)
					fi.Delete();
			}
			catch
			{
				//ignoring file store erros
			}
		}
		#endregion

		#region
		/// <summary>
		/// Also error-level obsolete; it returns the registry provider's whole ValueSet boxed as
		/// object, not its Value.
		/// </summary>
		[Obsolete("Use SharedSettingsRegistryProvider.GetRegKeyValue", true)]
		public static object GetRegKeyValue(string keyName)
		{
			return SharedSettingsRegistryProvider.Instance.GetValue((ValueKey)keyName);
		}
		#endregion

		#region
		/// <summary>
		/// Null or empty id arrays do nothing. Deletion runs on a thread-pool thread so the caller
		/// is not blocked; if queueing is refused, it runs synchronously on the calling thread.
		/// </summary>
		public void DeleteAttachmentsAsync(string[] attachmentIds)
		{
			if (attachmentIds != null && attachmentIds.Length > 0)
			{
				// float in copy mode and doesn't allow to send another file until upload is completed
				// so auto delete can be improved to do it in background
				if (!ThreadPool.QueueUserWorkItem(DoDeleteAttachmentsAsync, attachmentIds))
				{
					DoDeleteAttachmentsAsync(attachmentIds);
				}
			}
		}

		/// <summary>
		/// Uses one uploader for all ids and traces each failing id before moving on, so one bad id
		/// does not stop the rest. An exception from creating the uploader is not caught here.
		/// </summary>
		[SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
		private void DoDeleteAttachmentsAsync(object ids)
		{
			string[] actualIds = (string[])ids;
			using (var helper = new Fta.Uploader(ClassFactory.Instance))
			{
				foreach (var key in actualIds)
				{
					try
					{
						helper.DeleteAttachment(key);
					}
					catch (Exception exc)
					{
						Trace.TraceError(exc.ToString());
					}
				}
			}
		}
		#endregion

		/// <summary>
		/// Folder keeping temporary xml files for responses of different servers
		/// </summary>
		public static string WebResponseFolder { get; private set; }

		/// <summary>
		/// Creates the SelveNor folder under ApplicationData on any read where it is missing, so
		/// callers can write into the returned path directly.
		/// </summary>
		public static string DataFolder
		{
			get
			{
				var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SelveNor");
				if (!Directory.Exists(folder))
				{
					Directory.CreateDirectory(folder);
				}
				return folder;
			}
		}

		#region
		/// <summary>
		/// Path to a file keeping info about the settings for the main UI part
		/// </summary>
		private static string PathToLegacyCache
		{
			// The legacy file that CurrentInstance migrates from when liquid.xml is missing.
			get
			{
				return Path.Combine(
					Path.Combine(
						Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
									 "SelveNor"),
						"Secure File Transfer for Outlook"),
					"fta11.xml");
			}
		}
		#endregion
		#endregion
		#region

		/// <summary>
		/// Zero or negative stored values, including the unset default 0, read as 999. The XML
		/// element keeps the Agent_ prefix.
		/// </summary>
		[XmlElement("Agent_MaxFilesToDrop")]
		public int AgentMaxFilesToDrop
		{
			get
			{
				return _maxFilesToDrop <= 0 ?
					999 :
					_maxFilesToDrop;
			}
			set { _maxFilesToDrop = value; }
		}

		private int _maxFilesToDrop;

		/// <summary>
		/// Reads as 10 seconds until a value is assigned; once set, even TimeSpan.Zero is kept.
		/// </summary>
		[XmlElement("Agent_KeepSelectedFilesVisibleAfter")]
		public TimeSpan AgentKeepSelectedFilesVisibleAfter
		{
			get
			{
				return _keepSelectedFilesVisibleAfter ?? TimeSpan.FromSeconds(10);
			}
			set
			{
				_keepSelectedFilesVisibleAfter = value;
			}
		}

		private TimeSpan? _keepSelectedFilesVisibleAfter;
		#endregion
		#region
		/// <summary>
		/// File keeping deserialized data
		/// </summary>
		[NonSerialized]
		private FileInfo _fileInfo;

		/// <summary>
		/// Static property to get instance of SelveNor that holds program settings. Get it once while working with
		/// errors and asuming no changes were made. Don't grab it for a short period assuming settings are not changed
		/// </summary>
		[SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
		public static SharedSettings CurrentInstance
		{
			// Before returning the cached instance, compares the settings file's last write time
			// with the time recorded at load or save. If they differ, or no time was recorded, the
			// instance is dropped and rebuilt. A file that has vanished does not invalidate it,
			// and an instance without file info skips the check and stays cached.
			get
			{
				// early handling of file changes (the changes in-proc are handled with Saved event)
				// The instance is read once, as another thread may drop the static field meanwhile.
				var current = _instance;
				if (current != null)
				{
					if (current._fileInfo != null)
					{
						current._fileInfo.Refresh();
						bool outOfDate = false;
						if (current._fileInfo.Exists)
						{
							var time = current._fileInfo.LastWriteTimeUtc;
							var prev = current.LastModifiedUtc;
							outOfDate = !prev.HasValue || time != prev.Value;
						}

						if (outOfDate)
						{
							_instance = current = null;
						}
					}
				}

				// old logics with late handling of reset
				if (current == null)
				{
					// Double-checked creation: another thread may have rebuilt the instance while
					// this one waited for the lock, so _instance is tested again inside it.
					lock (InstanceLock)
					{
						if (_instance == null)
						{
							try
							{
								// When liquid.xml is missing and migration is still allowed, an
								// existing legacy file is copied in and then deleted, which also
								// blocks further migration for the process.
								var fileInfo = new FileInfo(Path.Combine(DataFolder, "liquid.xml"));
								if (!fileInfo.Exists && !_doNotUseLegacyInfo)
								{
									var old = PathToLegacyCache;
									if (File.Exists(old))
									{
										File.Copy(old, fileInfo.FullName);
										fileInfo.Refresh();
										RemoveLegacyConnectionInfo();
									}
								}

								// The instance is published before the cached policy XML is read
								// and policies are applied. A failure reading the cached XML is
								// traced without discarding the loaded settings.
								var instance = Load(fileInfo);
								_instance = instance;
								try
								{
									instance.ReadLastPolicyXml();
								}
								catch (Exception exc)
								{
									Utils.Trace(exc);
								}
								// The policy worker receives the combined provider and writes
								// policy values onto the freshly loaded instance.
								IPolicyWorker policy;
								Utils.CreatePolicy(out policy);
								policy.Settings = instance.Settings;
								policy.UpdateSettingsFromPolicies(instance);
							}
							catch (IOException)
							{
								// if file is being used, than this is a second thread
								_instance = new SharedSettings();
							}
							catch (UnauthorizedAccessException)
							{
								// As with an IOException above, a default instance without file
								// info is used. Save does nothing for it, and it is never
								// reloaded, because the staleness check needs file info.
								_instance = new SharedSettings();
							}
						}
						current = _instance;
					}
				}
				return current;
			}
		}

		/// <summary>
		/// Load data from xml file
		/// </summary>
		[SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
		private static SharedSettings Load(FileInfo fileInfo)
		{
			// Any deserialization error, such as a corrupt file, yields a default instance. That
			// instance has no LastModifiedUtc, so while the file exists each CurrentInstance read
			// reloads it until Save records a time. Errors opening the file are not caught here.
			// The file info is attached in every case, so Save writes back to the same path.
			SharedSettings result = null;
			if (fileInfo.Exists)
			{
				using (var file = fileInfo.OpenRead())
				{
					try
					{
						result = (SharedSettings)Ser.Deserialize(file);
						result.LastModifiedUtc = fileInfo.LastWriteTimeUtc;
					}
					catch
					{
						//ignoring serialization error and start with fresh file
					}
				}
			}
			if (result == null)
			{
				result = new SharedSettings();
			}
			result._fileInfo = fileInfo;
			return result;
		}
		#endregion

		#region
		/// <summary>
		/// When true, Save writes nothing and Saved is not raised.
		/// </summary>
		public bool NoSave { get; set; }

		/// <summary>
		/// Save instance to the file
		/// </summary>
		public override void Save()
		{
			// Skipped for instances without a file, such as the default made when the settings
			// file could not be read.
			if (!NoSave && _fileInfo != null)
			{
				// The lock object is static, so saves from every instance in the process are
				// serialized.
				lock (lockObject)
				{
					// An IOException is retried after 500 ms. The counter drops after each
					// failure, giving up to four attempts before the exception is rethrown; other
					// exception types propagate at once.
					var attemptsLeft = 3;
					while (true)
					{
						try
						{
							using (var file = System.IO.File.Open(_fileInfo.FullName, FileMode.OpenOrCreate, FileAccess.ReadWrite))
							{
								Ser.Serialize(file, this);
								// OpenOrCreate does not truncate, so the length is cut to what was
								// just written; otherwise a shorter document would leave the old
								// tail behind and break the XML.
								file.SetLength(file.Position);
								file.Flush();
							}
							break;
						}
						catch (IOException)
						{
							if (attemptsLeft <= 0)
							{
								throw;
							}
							Thread.Sleep(500);
						}
						--attemptsLeft;
					}
				}
				// Recording the new write time stops CurrentInstance from treating this process's
				// own save as an outside change and reloading.
				_fileInfo.Refresh();
				this.LastModifiedUtc = _fileInfo.LastWriteTimeUtc;
				InvokeSaved();
			}
		}

		private static readonly Object lockObject = new Object();

		private void InvokeSaved()
		{
			if (Saved != null)
			{
				Saved(this, EventArgs.Empty);
			}
		}

		/// <summary>
		/// DefaultBaseUrl is always required. The UriAndKey level also requires PersistedApiKey,
		/// while every other level accepts the URL alone.
		/// </summary>
		public bool HasFullConnectionInfoAndKeys(CheckCredentialsLevel level)
		{
			if (string.IsNullOrEmpty(this.DefaultBaseUrl))
				return false;
			switch (level)
			{
				case CheckCredentialsLevel.UriAndKey:
					if (string.IsNullOrEmpty(this.PersistedApiKey))
						return false;
					break;
				default:
					break;
			}
			return true;
		}
		/// <summary>
		/// Fires when current instance of the program settings is saved onto the disk
		/// </summary>
		public static event EventHandler Saved;

		/// <summary>
		/// Fires when s/t is about to change UI language within the same runtime
		/// </summary>
		public static event EventHandler CultureChanged;

		#endregion
		#region server config
		/// <summary>
		/// AllowedRange states a minimum of 1, and the initializer matches the DefaultValue so an
		/// omitted element reads as 1.
		/// </summary>
		[SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Api")]
		[AllowedRange(Min = 1)]
		[DefaultValue(1)]
		[ServerConfigurableSetting("user/api_version")]
		/// <summary>
		/// ApiVersion retrieved from the currect server
		/// </summary>
		public int ApiVersion { get; set; } = 1;

		[ServerConfigurableSetting("user/version_numeric")]
		/// <summary>
		/// server version retrieved from the currect server encoded into a number (e.g. 20301)
		/// </summary>
		public int ServerVersionSequenceNumber { get; set; }

		[SuppressMessage("Microsoft.Design", "CA1056:UriPropertiesShouldNotBeStrings")]
		[ServerConfigurableSetting]
		/// <summary>
		/// preinstalled URL of documentation
		/// </summary>
		public string OverrideHelpUri { get; set; }

		/// <summary>
		/// The base is OverrideHelpUri when it parses as absolute, otherwise GetUri("/help"), and
		/// finally a built-in address. The anchor is resolved against that base by the Uri(Uri,
		/// string) constructor, so a fragment like "#upload" is appended to the page, while a
		/// relative path replaces the last segment.
		/// </summary>
		[SuppressMessage("Microsoft.Usage", "CA2234:PassSystemUriObjectsInsteadOfStrings")]
		public Uri GetHelpUri(string anchor)
		{
			Uri result;
			if (!string.IsNullOrWhiteSpace(this.OverrideHelpUri))
			{
				if (!Uri.TryCreate(this.OverrideHelpUri, UriKind.Absolute, out result))
					result = null;
			}
			else
			{
				result = null;
			}
			if (result == null)
			{
				result = this.GetUri("/help") ?? new Uri("http://help.example/userguide.html");
			}
			return new Uri(result, anchor);
		}


		[ServerConfigurableSetting("user/menubar_title")]
		public string MenuTitle { get; set; }

		[ServerConfigurableSetting("user/page_title")]
		public string ServiceTitle { get; set; }

		[ServerConfigurableNumericSetting("user/delete_inactive_user")]
		public int DeleteInactiveUser { get; set; }

		/// <summary>
		/// Empty or whitespace names are returned unchanged; an empty ServiceTitle brands as
		/// "SelveNor".
		/// </summary>
		public string ApplyBranding(string name)
		{
			if (string.IsNullOrWhiteSpace(name))
				return name;
			var title = this.ServiceTitle;
			if (string.IsNullOrWhiteSpace(title))
			{
				title = "SelveNor";
			}

			const string SelveNorSubString = "SelveNor";

			// The placeholder is replaced first; then standalone "SelveNor" words are swapped for
			// the title, so "About SelveNor" becomes "About " plus the title while "SelveNorLib"
			// stays.
			name = name.Replace("%SELVENOR%", title);

			// With the default title the word pass would change nothing, so it is skipped. The
			// lookarounds accept only non-word characters or the string ends as boundaries, so
			// "SelveNor_x" is also left alone, since '_' is a word character.
			if (title != SelveNorSubString)
			{
				name = Regex.Replace(name, @"(?<=\W|^)" + Regex.Escape(SelveNorSubString) + @"(?=\W|$)", title);
			}
			return name;
		}

		[ServerConfigurableSetting("user/default_file_expiration")]
		public int DefaultDaysExpiration
		{
			// Zero or negative stored days fall back to DEF_DAYS (14), and the result is capped by
			// MaxDateExpiration when set. Stored 0 with a maximum of 7 gives 7; stored 30 with a
			// maximum of 60 gives 30. The setter stores the raw value, so reading it back can
			// differ from what was assigned.
			get
			{
				var days = defaultDaysExpiration <= 0 ? DEF_DAYS : defaultDaysExpiration;
				if (this.MaxDateExpiration.HasValue)
				{
					if (this.MaxDateExpiration.Value < days)
					{
						days = this.MaxDateExpiration.Value;
					}
				}
				return days;
			}
			set { this.defaultDaysExpiration = value; }
		}
		private int defaultDaysExpiration;

		[ServerConfigurableSetting]
		public int DefaultExpirationDownloadCount { get; set; }

		[ServerConfigurableSetting]
		public int MaxExpirationDownloadCount { get; set; }

		[ServerConfigurableSetting("user/max_expiration")]
		public int? MaxDateExpiration { get; set; }

		[ServerConfigurableSetting]
		public bool ShowSecureAttachmentRegion
		{
			get { return showSecureAttachmentRegion; }
			set { showSecureAttachmentRegion = value; }
		}
		bool showSecureAttachmentRegion = true;

		/// <summary>
		/// True only when the policy lookup returns true.
		/// </summary>
		public bool DoNotUseTaskPane
		{
			get
			{
				return GetBoolPolicySetting("DoNotUseTaskPane") == true;
			}
		}

		[SuppressMessage("Microsoft.Naming", "CA1709:IdentifiersShouldBeCasedCorrectly", MessageId = "Mb")]
		[ServerConfigurableSetting("user/max_file_size")]
		public ulong MaxMbSize { get; set; }

		[XmlIgnore]
		public ulong MaxFileSizeInBytes
		{
			// An explicitly assigned byte count wins. While that field is 0, the value is derived
			// from MaxMbSize, e.g. 5 MB reads as 5,242,880.
			get
			{
				return maxFileSizeInBytes > 0 ? maxFileSizeInBytes : (this.MaxMbSize * 1024 * 1024);
			}
			// Also keeps MaxMbSize in step by rounding up to whole megabytes through float:
			// 1,500,000 bytes is about 1.43 MB and stores 2. Assigning 0 leaves MaxMbSize
			// unchanged. Only MaxMbSize is serialized, so the byte value does not survive a
			// reload.
			set
			{
				maxFileSizeInBytes = value;
				var InMb = (ulong)Math.Ceiling((((float)value) / 1024 / 1024));
				if (InMb != 0/*may be set by uint->ulong conversion (bug 7074)*/)
				{
					this.MaxMbSize = InMb;
				}
			}
		}
		[NonSerialized]
		private ulong maxFileSizeInBytes;

		[ServerConfigurableSetting]
		public bool AutoUploadAnySize { get; set; }

		/// <summary>
		/// Returns the auto-upload threshold in bytes, or 0 when AutoUploadAnySize is set. Values
		/// at or below MinAutoUploadKb (500), including 0, become DefaultAutoUploadKb: 300 gives
		/// 10,485,760 bytes and 2,048 gives 2,097,152.
		/// </summary>
		public ulong ResolveAutoUpload()
		{
			if (AutoUploadAnySize)
			{
				return 0;
			}
			uint kb = AutoUploadInKb;
			if (kb <= MinAutoUploadKb)
			{
				kb = DefaultAutoUploadKb;
			}
			return kb * 1024ul;
		}

		/// <summary>
		/// Holds the value AutoUploadInKb falls back to when _autoUploadSizeEnforced is set and the
		/// user may not override.
		/// </summary>
		[SuppressMessage("Microsoft.Naming", "CA1709:IdentifiersShouldBeCasedCorrectly", MessageId = "Kb")]
		[AllowedRange(Min = MinAutoUploadKb, DefaultValue = DefaultAutoUploadKb)]
		[ServerConfigurableNumericSetting("user/api_client_size_override", Factor = 1024, TrackIsEnforcedVarName = "_autoUploadSizeEnforced")]
		public UInt32 AutoUploadInKbAuto
		{
			get { return autoUploadAuto; }
			set { autoUploadAuto = value; }
		}

		private uint autoUploadAuto;

		const uint MinAutoUploadKb = 500;
		const uint DefaultAutoUploadKb = 10240;

		[SuppressMessage("Microsoft.Naming", "CA1709:IdentifiersShouldBeCasedCorrectly", MessageId = "Kb")]
		[ServerConfigurableSetting]
		[AllowedRange(Min = MinAutoUploadKb, DefaultValue = DefaultAutoUploadKb)]
		public uint AutoUploadInKb
		{
			// A non-zero stored value wins when CanOverrideSize is true. Otherwise an enforced
			// size returns AutoUploadInKbAuto, and without enforcement the stored value, possibly
			// 0, is returned.
			get
			{
				if (this.CanOverrideSize && _autoUploadInKb != 0)
					return _autoUploadInKb;
				else if (_autoUploadSizeEnforced)
					return this.AutoUploadInKbAuto;
				else return _autoUploadInKb;
			}
			// Under enforcement, assigning the same value as AutoUploadInKbAuto stores 0, so the
			// getter keeps following that value if it later changes instead of pinning a copy.
			set
			{
				if (this._autoUploadSizeEnforced && value == this.autoUploadAuto)
				{
					_autoUploadInKb = 0;
				}
				else
				{
					_autoUploadInKb = value;
				}
			}
		}
		uint _autoUploadInKb;
		[SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields")]
		bool _autoUploadSizeEnforced;

		/// <summary>
		/// Reports enforcement only when the user cannot override. The setter writes the raw flag,
		/// which AutoUploadInKb also reads.
		/// </summary>
		public bool AutoUploadSizeEnforced
		{
			get
			{
				return this._autoUploadSizeEnforced && !this.CanOverrideSize;
			}

			set
			{
				this._autoUploadSizeEnforced = value;
			}
		}

		[ServerConfigurableNumericSetting("user/can_override_size_limit")]
		public bool CanOverrideSize { get; set; }

		[ServerConfigurableSetting]
		public bool NoFileIcons { get; set; }

		[ServerConfigurableSetting]
		public uint? UploadChunksKB { get; set; }

		/// <summary>
		/// Converts UploadChunksKB to bytes, e.g. 512 gives 524,288; unset stays null.
		/// </summary>
		public ulong? ChunkLengthToUpload
		{
			get
			{
				var t = this.UploadChunksKB;
				if (t.HasValue)
				{
					return t.Value * 1024UL;
				}
				return null;
			}
		}

		/// <summary>
		/// _secureOptions stays null until DefaultSecureOptions is assigned. _secureDl starts true
		/// and turns false only when Anyone is assigned, which selects the preference list.
		/// </summary>
		SecureOption? _secureOptions;

		bool _secureDl = true;

		/// <summary>
		/// Returns the first preference for the current _secureDl, not the assigned
		/// DefaultSecureOptions; both preference lists are non-empty, so the throw is not reached.
		/// </summary>
		[SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate")]
		/// <summary>
		/// Gets SecureOption even if server sometimes does not support cBoxAuthModeSets
		/// </summary>
		public SecureOption GetDefaultSecureOption()
		{
			// to get nice 1st item from the list
			foreach (var first in GetDefaultSecureOptionPreferences())
				return first;
			throw new InvalidOperationException();
		}

		public IEnumerable<SecureOption> GetDefaultSecureOptionPreferences()
		{
			return GetDefaultSecureOptionPreferences(this._secureDl);
		}

		/// <summary>
		/// The secure lists start with SelectedAndLocal. Once Anyone has been chosen, the list
		/// starts with Anyone and offers SelectedAndLocal second.
		/// </summary>
		private static IEnumerable<SecureOption> GetDefaultSecureOptionPreferences(bool secureDL)
		{
			if (secureDL)
			{
				yield return SecureOption.SelectedAndLocal;
				yield return SecureOption.SelectedOnly;
				yield return SecureOption.AnyAuthenticated;
				yield break;
			}
			yield return SecureOption.Anyone;
			yield return SecureOption.SelectedAndLocal;
		}

		[ServerConfigurableSetting("user/default_authorization")]
		public SecureOption DefaultSecureOptions
		{
			// Returns the assigned value, or, while none has been assigned, the first preference,
			// which is SelectedAndLocal for a fresh instance.
			get
			{
				if (_secureOptions.HasValue)
				{
					return _secureOptions.Value;
				}
				else
				{
					foreach (var value in GetDefaultSecureOptionPreferences(this._secureDl))
						return value; // we dit set to local when initialized, but just in case
					return SecureOption.Anyone;
				}
			}
			// Assigning also updates _secureDl, so the preference order changes along with it.
			set
			{
				_secureDl = value != SecureOption.Anyone;
				_secureOptions = value;
			}
		}

		[SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields")]
		bool _injectPositionEnforced;

		public bool InjectPositionEnforced
		{
			get
			{
				return _injectPositionEnforced;
			}
			set
			{
				_injectPositionEnforced = value;
			}
		}

		[ServerConfigurableSetting]
		public bool NoInterceptDragDrop { get; set; }

		[ServerConfigurableSetting("user/injectPosition", TrackIsEnforcedVarName = "_injectPositionEnforced")]
		public InjectTextPosition InjectPosition { get; set; }

		[SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields")]
		bool _uploadMessageBodyModeEnforced;

		public bool UploadMessageBodyModeEnforced
		{
			get
			{
				return _uploadMessageBodyModeEnforced;
			}
			set
			{
				_uploadMessageBodyModeEnforced = value;
			}
		}

		[ServerConfigurableSetting("user/uploadMessageBodyMode", TrackIsEnforcedVarName = "_uploadMessageBodyModeEnforced")]
		public UploadMessageBodyMode UploadMessageBodyMode { get; set; }

		[ServerConfigurableSetting("can_use_file_requests")]
		public bool CanUseFileRequests { get; set; }

		[ServerConfigurableSetting("user/limit_recipient_domains")]
		public bool LimitRecipientsDomains { get; set; }

		[ServerConfigurableSetting("user/can_send_to_local_users")]
		public bool CanSendToLocalUsers
		{
			get { return canSendToLocalUsers; }
			set { canSendToLocalUsers = value; }
		}
		private bool canSendToLocalUsers = true;

		[ServerConfigurableSetting("exchange/use_pr_smtp_address")]
		public bool UsePrimarySmtpAddressFirst { get; set; }

		[ServerConfigurableStringArraySetting("user/blocked_extensions",
			ValueSeparators = ",; ")]
		[SuppressMessage("Microsoft.Performance", "CA1819:PropertiesShouldNotReturnArrays")]
		public string[] BlockedExtensionsArray
		{
			// Hands out a copy, so callers that edit the array do not change the settings. The
			// initial list blocks common executable and script extensions.
			get
			{
				return Clone(_blockedExtensionsArray);
			}
			set { _blockedExtensionsArray = value; }
		}

		/// <summary>
		/// Null stays null; otherwise a shallow copy holding the same strings.
		/// </summary>
		private static string[] Clone(string[] source)
		{
			if (source == null)
			{
				return null;
			}
			var arr = new string[source.Length];
			source.CopyTo(arr, 0);
			return arr;
		}

		string[] _blockedExtensionsArray = new [] { "exe", "vbs", "pif", "scr", "bat", "cmd", "com", "cpl" };

		[SuppressMessage("Microsoft.Performance", "CA1804:RemoveUnusedLocals", MessageId = "file")]
		public bool BlockedByExtension(string filePath)
		{
			// Returns true as soon as the enumerator yields the single path.
			foreach (string file in this.BlockedByExtension(new string[] { filePath })) 
				return true;
			return false;
		}
		
		/// <summary>
		/// Lazy: the lists are read when enumeration begins, not at call time. A file is yielded
		/// when its extension is in the blocked list, or else when an accepted list exists and
		/// lacks the extension; with both lists empty or null, nothing is yielded. Extensions are
		/// compared without dots and ignoring case, so "Report.EXE" matches "exe"; a file with no
		/// extension is compared as an empty string.
		/// </summary>
		public IEnumerable<string> BlockedByExtension(IEnumerable<string> filePaths)
		{
			var arr = this.BlockedExtensionsArray;
			var arr2 = this.AcceptedFileTypes;
			if ((arr != null && arr.Length > 0) || (arr2 != null && arr2.Length > 0))
			{
				foreach (var file in filePaths)
				{
					var ext = (Path.GetExtension(file) ?? "").TrimStart('.').ToLower();
					if (arr != null && arr.Length > 0 && Array.Find(arr, s => string.Equals(s, ext, StringComparison.CurrentCultureIgnoreCase)) != null)
					{
						yield return file;
					}
					else if (arr2 != null && arr2.Length > 0 && Array.Find(arr2, s => string.Equals(s, ext, StringComparison.CurrentCultureIgnoreCase)) == null)
					{
						yield return file;
					}
				}
			}
		}

		/// <summary>
		/// Null or empty means BlockedByExtension applies no accepted-type restriction.
		/// </summary>
		[ServerConfigurableStringArraySetting("user/accepted_filetypes", ValueSeparators = ";, ")]
		[SuppressMessage("Microsoft.Performance", "CA1819:PropertiesShouldNotReturnArrays")]
		public string[] AcceptedFileTypes { get; set; }

		#endregion

		#region

		/// <summary>
		/// Fallback when no UI helper is registered: errors only go to Trace, ShowConfig always
		/// reports no change, and EnsureSettings returns CurrentInstance without prompting.
		/// </summary>
		private class UiDummyHelper : IUiHelper
		{
			/// <summary>
			/// Shows error to a user
			/// </summary>
			public void UiNotifyError(Exception ex)
			{
				if (ex == null)
				{
					throw new ArgumentNullException("ex");
				}
				Trace.TraceError(ex.ToString());
			}

			public void UiNotifyError(string msg)
			{
				Trace.TraceError(msg);
			}

			public ShowConfigResult ShowConfig(SharedSettings settings, bool allowPublishBody, bool forceOutlookPlugInAttachFiles, bool forceOutlookPlugInAttachSecureLink)
			{
				return ShowConfigResult.ConfigNotChanged;
			}

			public SharedSettings EnsureSettings(IResetHandler handler)
			{
				return CurrentInstance;
			}
		}
		#endregion

	}
}
