/*
 * Central factory and service locator: it builds policy objects, either the built-in policy worker
 * or an implementation registered per interface, and hands out shared helpers for tracing,
 * settings, UI, email parsing and error conversion. Settings come from the constructor argument
 * when one is given, and otherwise from the shared current settings on each access. The tracing
 * module and the upload state store are created lazily on first use, the store being loaded from
 * whatever Settings returns at that moment. Instance is a process-wide default built without
 * settings.
 */
namespace SelveNor
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using SelveNor.Fta;

    public class ClassFactory : IClassFactory {
        private SharedSettings _privateSettings;

        private ITracingModule tracingModule;
        private static IClassFactory _instance;

        private IUploadAttachmentStateFactory uploadStateFactory;
        /// <summary>
        /// Maps an interface type to the concrete type CreatePolicy instantiates; only Register
        /// fills it.
        /// </summary>
        private Dictionary<Type, Type> mappedTypes = new Dictionary<Type, Type>();
        private EmailParser emailParser = new EmailParser();
        private readonly IErrorConverter errConverter = new DefaultErrorConverter();

        public ClassFactory()
        {
            _privateSettings = null;
        }

        public ClassFactory(SharedSettings settings)
        {
            _privateSettings = settings;
        }

        /// <summary>
        /// Only interfaces can be mapped, and the first registration for an interface wins: a later
        /// Register with the same T is ignored silently. The new() constraint lets CreatePolicy
        /// build TC through Activator without arguments.
        /// </summary>
        public void Register<T, TC>()
            where TC : class, T, new()
        {
            if (!typeof(T).IsInterface)
            {
                throw new ArgumentException("Not an interface");
            }

            if (!this.mappedTypes.ContainsKey(typeof(T)))
            {
                this.mappedTypes[typeof(T)] = typeof(TC);
            }
        }

        private static object CreatePolicyInternal<T>()
        {
            if (typeof(T) == typeof(IPolicyWorker))
            {
                return new PolicyWorker();
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Resolution order is the built-in IPolicyWorker first, then a registered type; for
        /// example after Register&lt;IFoo, Foo&gt;(), each CreatePolicy&lt;IFoo&gt;() call returns
        /// a new Foo. Unknown types throw NotImplementedException.
        /// </summary>
        public T CreatePolicy<T>()
        {
            var result = CreatePolicyInternal<T>();
            if (result == null)
            {
                if (mappedTypes.ContainsKey(typeof(T)))
                {
                    result = Activator.CreateInstance(mappedTypes[typeof(T)]);
                }
            }

            if (result == null)
            {
                throw new NotImplementedException();
            }

            return (T)result;
        }

        public ITracingModule TracingModule
        {
            get
            {
                return this.tracingModule ?? (this.tracingModule = new DefaultTracingModule());
            }
        }

        public static IClassFactory Instance
        {
            get
            {
                return _instance ?? (_instance = new ClassFactory());
            }
        }

        public IEmailInjectSettings EmailInjectSettings
        {
            get
            {
                return SharedSettings.CurrentInstance;
            }
        }

        /// <summary>
        /// Gets the settings object for the Outlook add-in or sync tool
        /// </summary>
        public ISelveNorerviceRequestSettings Settings
        {
            get
            {
                return this._privateSettings ?? SharedSettings.CurrentInstance;
            }
        }

        public IUiHelper UiHelper
        {
            get
            {
                return SharedSettings.UiHelper;
            }
        }

        public EmailParser EmailParser
        {
            get
            {
                return emailParser;
            }
        }

        public IErrorConverter ErrorConverter
        {
            get { return errConverter; }
        }

        public IUploadAttachmentStateFactory UploadAttachmentStateFactory
        {
            // Loaded once from the XML store for the current Settings and then cached; assigning
            // replaces it, and assigning null makes the next read load again.
            get { return this.uploadStateFactory ?? (this.uploadStateFactory = UploadSessionStorageXml.Load(this.Settings)); }
            set { this.uploadStateFactory = value; }
        }

        /// <summary>
        /// Turns any exception into an ErrorInfo stamped with the current UTC time and the
        /// exception message; only upload exceptions also carry their error code.
        /// </summary>
        private class DefaultErrorConverter : IErrorConverter
        {
            public ErrorInfo GetErrorInfo(Exception ex)
            {
                if (ex == null)
                {
                    throw new ArgumentNullException("ex");
                }

                var info = new ErrorInfo()
                {
                    DateTimeUtc = DateTime.UtcNow,
                    ErrorMessage = ex.Message
                };

                var fta = ex as SelveNor.Fta.UploadException;
                if (fta != null)
                {
                    info.ErrorCode = fta.ErrorCode;
                }

                return info;
            }
        }
    }
}
