/*
 * Defines a duplex WCF contract through which clients start, cancel, query and remove attachment
 * uploads, create file-link sessions and URLs, validate recipients and send messages. The service
 * pushes per-file status changes back through the callback contract. Most operations identify
 * uploads or sessions by Guid.
 */
namespace SelveNor.Wcf {
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.ServiceModel;
    using System.ServiceModel.Description;

    /// <summary>
    /// Setting CallbackContract makes the service duplex, so clients must implement
    /// IUploaderServiceCallback and use a binding that supports callbacks.
    /// </summary>
    [ServiceContract(CallbackContract = typeof(IUploaderServiceCallback))]
    public interface IUploaderService {
        [OperationContract]
        bool ShowInterface();

        [OperationContract]
        void Ping();
        
        [OperationContract]
        void DisplayConfigDialog(bool inSync);
        
        [OperationContract]
        Guid[] UploadAttachments(SessionInfo sessionInfo, FileSourceInfo[] files, ResendFileInfo[] resendFiles);

        [OperationContract]
        UploadInitializedStatusFile[] UploadAttachmentsWithStatus(SessionInfo sessionInfo, FileSourceInfo[] files, ResendFileInfo[] resendFiles);
        
        [OperationContract]
        Guid CreateFileLinkSession(FileSourceInfo[] files);

        [OperationContract]
        [SuppressMessage("Microsoft.Design", "CA1055:UriReturnValuesShouldNotBeStrings")]
        string CreateFileLinkUrl(CreateFileLinkParameters parameters);
        
        [OperationContract]
        void CancelUpload(Guid[] elementIds);
        
        [OperationContract]
        void CancelSessions(Guid[] sessionIds);
        
        /// <summary>
        /// MessageParameter fixes the wire name as sessionIDs, so renaming the C# parameter leaves
        /// existing clients working, while changing this name would break them.
        /// </summary>
        [OperationContract]
        UploadStatusSession[] QuerySessionStatus([MessageParameter(Name="sessionIDs")] Guid[] sessionIds);
        
        /// <summary>
        /// One-way calls return without waiting for the service, so the caller gets no reply and no
        /// fault.
        /// </summary>
        [OperationContract(IsOneWay=true)]
        void RefreshInfo();
        
        [OperationContract]
        void RemoveAttachments([MessageParameter(Name = "sessionIDs")] Guid[] sessionIds, string[] attachmentsIds);

        [OperationContract]
        bool SendMessage(Guid sessionId, [MessageParameter(Name="msgInfo")] SendMessageInfo messageInfo, UploadOptions uploadOptions, bool actualSendEmail);

        [OperationContract]
        string[] ValidateRecipients(string[] recipients);
    }

    [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Uploader")]
    public interface IUploaderServiceCallback {
        
        /// <summary>
        /// One-way, so the service need not wait for the client to handle each notification.
        /// </summary>
        [OperationContract(IsOneWay=true)]
        void NotifyStatusChanged(UploadStatusFile currentFile);
    }
}
