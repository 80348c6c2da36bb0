/*
 * Connects to an uploader service over a named pipe whose address depends on the current Windows
 * session, through a WCF duplex channel. EnsureUploaderService keeps one proxy. Under a lock it
 * pings the proxy, and if the proxy has failed or been disposed, it drops the proxy and closes the
 * factory. It then builds a new proxy through UploaderServiceFactory. The default factory allows
 * only one open ChannelFactory, so CloseFactory must run before a new channel can be created.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;

namespace SelveNor.Wcf {
	public sealed class WcfHelper : IDisposable {

		public WcfHelper() { }

		/// <summary>
		/// Callback that does nothing, used when no callback is supplied, because a duplex factory
		/// needs a callback instance.
		/// </summary>
		private class CBObject : IUploaderServiceCallback {
			public void NotifyStatusChanged(UploadStatusFile currentFile) {
			}
		}

		private ChannelFactory factory;

		private GetUploaderServiceHandler _uploaderServiceFactory;

		private IUploaderService _uploaderService;

		private IUploaderService CreateUploaderService() {
			return CreateUploaderService(null);
		}
		[SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
		public void CloseFactory() {
			if (factory != null) {
				try {
					factory.Close();
				}
				catch {
				}
				factory = null;
			}
		}

		public void Dispose() {
			CloseFactory();
		}

		private readonly object lockService = new object();

		/// <summary>
		/// Yields one address ending in the session id of the current process, so each logon
		/// session reaches its own service instance.
		/// </summary>
		public static IEnumerable<string> SessionSingleUri() {
			using (var p = Process.GetCurrentProcess()) {
				var sessionId = p.SessionId.ToString(CultureInfo.InvariantCulture);
				yield return "net.pipe://localhost/SelveNor/UploaderServiceV0_" + sessionId;
			}
		}

		[SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
		public static Binding CreateServiceBinding() {
			NetNamedPipeBinding binding;
			try {
				binding = new NetNamedPipeBinding("default");
			}
			catch {
				binding = new NetNamedPipeBinding();
				binding.MaxConnections = 1500;
				binding.MaxReceivedMessageSize = 99999998L;
				binding.MaxBufferSize = 99999998;
				binding.SendTimeout = TimeSpan.FromMinutes(20);
				binding.OpenTimeout = TimeSpan.FromMinutes(20);
				binding.ReceiveTimeout = TimeSpan.FromMinutes(20);
				binding.TransactionFlow = false;
				binding.ReaderQuotas.MaxDepth = 96;
				binding.ReaderQuotas.MaxStringContentLength = 9000000;
				binding.ReaderQuotas.MaxArrayLength = 9000000;
				binding.ReaderQuotas.MaxBytesPerRead = 9000000;
				binding.Security.Mode = NetNamedPipeSecurityMode.None;
			}
			return binding;
		}
		[SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Uploader")]
		public IUploaderService CreateUploaderService(IUploaderServiceCallback callback) {
			if (factory != null) {
				throw new InvalidOperationException(Utils.LocalizeString("Factory already created"));
			}

			var contract = ContractDescription.GetContract(typeof(IUploaderService));

			EndpointAddress ad = null;
			foreach (var u in SessionSingleUri()) {
				ad = new EndpointAddress(u);
				break;
			}
			if (ad == null) {
				throw new InvalidOperationException(Utils.LocalizeString("No endpoint address specified"));
			}

			var endPoint = new ServiceEndpoint(
				contract,
				CreateServiceBinding(),
				ad);
			var newFactory = new DuplexChannelFactory<IUploaderService>(callback ?? new CBObject(), endPoint);
			factory = newFactory;
			var ch = newFactory.CreateChannel();
			return ch;
		}

		[SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Uploader")]
		public GetUploaderServiceHandler UploaderServiceFactory {
			// Unless replaced, this falls back to the private overload, which passes a null
			// callback and so uses CBObject.
			get { return _uploaderServiceFactory ?? new GetUploaderServiceHandler(CreateUploaderService); }
			set { _uploaderServiceFactory = value; }
		}

		[SuppressMessage("Microsoft.Naming", "CA2204:Literals should be spelled correctly", MessageId = "UploaderServiceFactory")]
		[SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Uploader")]
		public IUploaderService UploaderService {
			get {
				EnsureUploaderService();
				return _uploaderService;
			}
		}



		/// <summary>
		/// All checks and recreation run under lockService, so concurrent callers share one proxy.
		/// </summary>
		public void EnsureUploaderService() {
			lock (lockService) {
				if (_uploaderService != null) {
					try {
						// The query with an empty id array serves as a liveness check; any other
						// exception type propagates and leaves the proxy in place.
						_uploaderService.QuerySessionStatus(new Guid[0]);
					}
					catch (CommunicationException) {
						_uploaderService = null;
						CloseFactory();
					}
					catch (ObjectDisposedException) {
						_uploaderService = null;
						CloseFactory();
					}
				}
				if (_uploaderService == null) {
					var factory = UploaderServiceFactory;
					if (factory == null)
						throw new InvalidOperationException("UploaderServiceFactory");
					_uploaderService = factory();
				}
			}
		}
	}
}
