/*
 * Value type holding two optional yes/no settings for a file link, serialized as a data contract
 * and compared by value. Equals, ==, != and GetHashCode all use the same two nullable flags, so an
 * unset flag and false stay distinct.
 */
using System;
using System.Runtime.Serialization;

namespace SelveNor
{
    [DataContract]
    [Serializable]
    public struct FileLinkParameters: IEquatable<FileLinkParameters>
    {
        [DataMember]
        public Nullable<Boolean> RequestDownloadReceipt { get; set; }
        [DataMember]
        public Nullable<Boolean> RequireAuthentication { get; set; }
        
        public override bool Equals(Object obj)
        {
            if (obj is FileLinkParameters)
            {
                return this.Equals((FileLinkParameters)obj);
            }
            return false;
        }

        /// <summary>
        /// Maps a nullable flag to one of three codes: null to 0, true to 1 and false to 2.
        /// </summary>
        private static Int32 GetCode(Nullable<Boolean> value)
        {
            if (!value.HasValue)
            {
                return 0;
            }
            return value.Value ? 1: 2;
        }

        /// <summary>
        /// Treats the two codes as base-3 digits, so the nine combinations hash to 0..8 with no
        /// collisions; for example, true and false give 1*3+2 = 5.
        /// </summary>
        public override Int32 GetHashCode()
        {
            return GetCode(this.RequestDownloadReceipt) * 3
                + GetCode(this.RequireAuthentication);
        }

        public Boolean Equals(FileLinkParameters other)
        {
            return this.RequestDownloadReceipt == other.RequestDownloadReceipt
                && this.RequireAuthentication == other.RequireAuthentication;
        }

        public static Boolean operator == (FileLinkParameters value1, FileLinkParameters value2)
        {
            return value1.Equals(value2);
        }

        public static Boolean operator != (FileLinkParameters value1, FileLinkParameters value2)
        {
            return !value1.Equals(value2);
        }
    }
}
