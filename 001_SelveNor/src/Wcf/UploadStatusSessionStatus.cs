namespace SelveNor.Wcf {
 
    /// <summary>
    /// Internal status flags to track the state of an upload.
    /// </summary>
    public enum UploadStatusSessionStatus
    {
        /// <summary>
        /// As the first member, this is the zero value an unset status takes.
        /// </summary>
        NoSendInfo,
        HasSendInfo,
        BatchSent,
    }
}
