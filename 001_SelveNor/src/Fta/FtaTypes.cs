namespace SelveNor.Fta
{
    public enum ChunkUploadState
    {
        NotUploaded = 0,
        Uploading,
        Uploaded
    }

    /// <summary>
    /// Names match the server's error/code values, which are parsed by name.
    /// </summary>
    public enum UploadErrorCode
    {
        None = 0,
        InvalidApiKey,
        InvalidPassword,
        NoApiKey,
        InvalidUrl
    }

    /// <summary>
    /// Tests whether upload was cancelled.
    /// </summary>
    public delegate bool CancelUploadHandler();

    public delegate void UploadAttachmentCallback(FilePositionInfo position, UploadStatistics statistics);

    public interface IUploaderSession
    {
    }

    public static class FtaBusinessLogic
    {
        /// <summary>
        /// Server address whose host names the upload-session file.
        /// </summary>
        public const string PingInfoUrl = "/account";
    }
}
