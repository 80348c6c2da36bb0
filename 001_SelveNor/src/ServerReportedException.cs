/*
 * Exception for an error reported by the server that keeps the raw response text in Response and
 * carries it through serialization under the "Response" key.
 */
using System;
using System.Runtime.Serialization;
using System.Security;

namespace SelveNor
{
    [Serializable]
    public class ServerReportedException: TransparentException
    {
        private const string FIELD_RESPONSE = "Response";

        private readonly string _response;
        
        /// <summary>
        /// Builds the message from the readable error and the raw response with
        /// Messages.FullDetailsMask; the other constructors leave Response null.
        /// </summary>
        public ServerReportedException(string humanReadableError, string response) :
            base(Utils.Format(Messages.FullDetailsMask, humanReadableError, response))
        {
            _response = response;
        }

        public ServerReportedException(string message): base(message)
        {

        }

        public ServerReportedException()
            : base()
        {
        }

        public ServerReportedException(string message, Exception innerEx)
            : base(message, innerEx)
        {
        }

        /// <summary>
        /// Reads back the value that GetObjectData stored under FIELD_RESPONSE.
        /// </summary>
        protected ServerReportedException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            _response = info.GetString(FIELD_RESPONSE);
        }

        [SecurityCritical]
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue(FIELD_RESPONSE, _response);
            
            base.GetObjectData(info, context);
        }

        public string Response
        {
            get { return _response; }
        }
    }
}
