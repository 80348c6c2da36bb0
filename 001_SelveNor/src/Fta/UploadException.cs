/*
 * Upload exception that carries an UploadErrorCode, settable only inside the assembly, and keeps
 * it through binary serialization under the "ErrorCode" key.
 */
using System;
using System.Runtime.Serialization;
using System.Security;

namespace SelveNor.Fta
{
    [Serializable]
    public class UploadException: TransparentException
    {
        public UploadException()
        {
        }

        public UploadException(string message): base(message)
        {
        }

        public UploadException(string message, Exception baseEx): base(message, baseEx)
        {
        }
        
        /// <summary>
        /// Reads back the code that GetObjectData stored under the same key, so the two must stay
        /// in step.
        /// </summary>
        protected UploadException(SerializationInfo info, StreamingContext context): base(info, context)
        {
            // Для всех кастомных полей напишем сериализацию-десериалиазацию вручную.
            ErrorCode = (UploadErrorCode)info.GetValue(FieldErrorCode, typeof(UploadErrorCode));
        }

        public UploadErrorCode ErrorCode { get; internal set; }
        
        private const string FieldErrorCode = "ErrorCode";

        [SecurityCritical]
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue(FieldErrorCode, ErrorCode, typeof(UploadErrorCode));

            base.GetObjectData(info, context);
        }
    }
}
