/*
 * Value bag of per-message settings: expiry by download count or by time, an optional secure
 * option and the recipient notification mode, with default struct equality.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace SelveNor
{
    [SuppressMessage("Microsoft.Performance", "CA1815:OverrideEqualsAndOperatorEqualsOnValueTypes")]
    public struct SendMessageOptions
    {
        public Int32 ExpiresAfterDownloads { get; set; }
        public DateTime? ExpiresAt { get; set; }
        public SecureOption? SecureOption { get; set; }
        public NotifyRecipientMode NotifyRecipients { get; set; }
    }
}
