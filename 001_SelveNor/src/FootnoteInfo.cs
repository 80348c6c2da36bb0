namespace SelveNor
{
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    /// The text the server gives back for a sent message, to be added to the email.
    /// </summary>
    [Serializable]
    [DataContract]
    public struct FootnoteInfo
    {
        [DataMember]
        public string Plaintext { get; set; }

        [DataMember]
        public string Html { get; set; }
    }
}
