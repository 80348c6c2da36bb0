namespace SelveNor
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Net;
    using Fta;

    /// <summary>
    /// Hands out the settings, tracing, error and upload-state services one environment uses.
    /// </summary>
    public interface IClassFactory
    {
        T CreatePolicy<T>();

        ITracingModule TracingModule { get; }

        ISelveNorerviceRequestSettings Settings { get; }

        IUiHelper UiHelper { get; }

        IErrorConverter ErrorConverter { get; }

        IUploadAttachmentStateFactory UploadAttachmentStateFactory { get; }
    }

    public interface ITracingModule
    {
        ITracer GetRequestTracer(HttpWebRequest request);

        /// <summary>
        /// Returns null when request and response files are not written.
        /// </summary>
        string GetWriteTraceFile(string filePrefix, string fileSuffix);

        void StartTracing(object traceHost);
    }

    public interface ITracer : IDisposable
    {
        void WriteLine(string line);

        /// <summary>
        /// Returns a writer that writes to copyTo and to the trace at once.
        /// </summary>
        TextWriter GetWriter(TextWriter copyTo);
    }

    /// <summary>
    /// The connection part of the settings: server, keys and user.
    /// </summary>
    public interface ISelveNorerviceRequestSettingsData
    {
        string DefaultBaseUrl { get; set; }

        string PersistedApiKey { get; set; }

        string OnetimeApiKey { get; set; }

        string UrlFragment { get; set; }

        string UserName { get; set; }

        string ResolvedApiKey { get; }

        void AttemptAutoSignIn(bool withUiPermission);
    }

    public interface ISelveNorerviceRequestSettings : ISelveNorerviceRequestSettingsData
    {
        Uri GetUri(string relativePath);

        void Save();

        void Import(ISelveNorerviceRequestSettingsData data);

        bool IsFeatureSupported(SelveNorerverFeature feature);

        bool? GetBoolPolicySetting(string keyName);

        ulong? ChunkLengthToUpload { get; }

        string GetXmlFileNameByHostName(string fileNameMask, string hostName);

        ISharedSettingsValueProvider Settings { get; }

        void UpdateFromXmlResponse(string xmlResponse, Uri requestUri);

        bool IsNotUpdateable { get; }

        IEnumerable<string> ValidateEmailAddresses(IEnumerable<string> emailAddresses);

        bool ResolveValidateRecipients();
    }

    /// <summary>
    /// A source of policy values; a key it does not hold gives a ValueSet without a value.
    /// </summary>
    public interface ISharedSettingsValueProvider
    {
        ValueSet<object> GetValue(ValueKey key);

        ValueSet<bool?> GetValueBool(ValueKey key);

        ValueSet<uint?> GetValueUInt32(ValueKey key);

        ValueSet<string[]> GetValueArray(ValueKey key);
    }

    public interface IUiHelper
    {
        void UiNotifyError(Exception ex);

        void UiNotifyError(string msg);
    }

    public interface IErrorConverter
    {
        ErrorInfo GetErrorInfo(Exception ex);
    }

    public interface IResetHandler
    {
        void Reset();
    }

    /// <summary>
    /// Keeps the state of uploads so that an interrupted one can be resumed.
    /// </summary>
    public interface IUploadAttachmentStateFactory
    {
        void DropAttachment(string attachmentId);

        void UpdateSession(UploadAttachmentSession session);

        void RecordUploadAttempt(UploadAttachmentSession session, ChunkInfoElement? chunkInfo);
    }

    public interface IHasValue
    {
        object Value { get; }
    }

    public interface IHasSourceInfo
    {
    }

    public interface IEmailInjectSettings
    {
    }

    public interface IEnvironmentInformation
    {
        bool AllowInsecureHttps { get; }

        bool VerboseLoggingEnabled { get; }

        string TempSubfolder { get; }

        bool IsEmailClient { get; }
    }

    /// <summary>
    /// Applies the values of its provider to the properties marked as server configurable.
    /// </summary>
    [Policy]
    public interface IPolicyWorker
    {
        ISharedSettingsValueProvider Settings { set; }

        void UpdateSettingsFromPolicies(ISelveNorerviceRequestSettings settings);
    }
}
