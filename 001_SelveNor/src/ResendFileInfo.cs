namespace SelveNor
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Runtime.Serialization;

    /// <summary>
    /// A file already stored on the server, which can be sent again without an upload.
    /// </summary>
    [Serializable]
    [DataContract]
    public class ResendFileInfo
    {
        [DataMember]
        public string Alias { get; set; }

        [DataMember]
        public string AttachmentId { get; set; }

        [DataMember]
        public ulong FileSize { get; set; }

        [DataMember]
        [SuppressMessage("Microsoft.Performance", "CA1819:PropertiesShouldNotReturnArrays")]
        public byte[] Sha1Hash { get; set; }
    }
}
