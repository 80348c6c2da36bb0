/*
 * Exception for a response that could not be parsed, keeping the raw response text in Response; it
 * derives from Exception directly, not from TransparentException. The static Create methods build
 * the message from Messages templates using the application name and the response. They then pass
 * the response to the private constructors, which are the only ones that set Response; the public
 * constructors leave it null.
 */
using System;
using System.Runtime.Serialization;
using System.Security;

namespace SelveNor
{
    [Serializable]
    public class UnexpectedResponseException: Exception
    {
        private const string Response_Field = "Response";

        private readonly string _response;

        /// <summary>
        /// Uses the template that includes a reason, passing the comment and one extra null
        /// argument after it.
        /// </summary>
        public static UnexpectedResponseException CreateWithComment(string response, string comment)
        {
            return new UnexpectedResponseException
                (
                    Utils.Format(Messages.CannotParseXmlResponseWithReason, Messages.ApplicationName, response, comment, null),
                    response
                );
        }

        public static UnexpectedResponseException CreateNoComment(string response)
        {
            UnexpectedResponseException ex = new UnexpectedResponseException
                (
                    Utils.Format(Messages.CannotParseXmlResponseNoReason, Messages.ApplicationName, response),
                    response
                );
            
            return ex;
        }

        /// <summary>
        /// Builds the same message as the other CreateNoComment overload and keeps innerEx as the
        /// inner exception.
        /// </summary>
        public static UnexpectedResponseException CreateNoComment(string response, Exception innerEx)
        {
            UnexpectedResponseException ex = new UnexpectedResponseException
                (
                    Utils.Format(Messages.CannotParseXmlResponseNoReason, Messages.ApplicationName, response),
                    innerEx,
                    response);
            
            return ex;
        }

        
        private UnexpectedResponseException
            (
                string message,
                Exception innerEx,
                string response
            )
            : base(message, innerEx)
        {
            _response = response;
        }

        private UnexpectedResponseException(string message, string response) : base(message)
        {
            _response = response;
        }

        public UnexpectedResponseException(): base()
        {
        }

        /// <summary>
        /// Restores Response from the "Response" entry written by GetObjectData.
        /// </summary>
        protected UnexpectedResponseException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            if (info == null)
            {
                throw new ArgumentNullException("info");
            }

            _response = info.GetString(Response_Field);
        }

        public UnexpectedResponseException(String message): base(message)
        {
        }
        
        public UnexpectedResponseException(String message, Exception innerEx): base(message, innerEx)
        {
        }

        public string Response
        {
            get { return _response; }
        }

        /// <summary>
        /// Writes Response under the same key the deserializing constructor reads, then lets the
        /// base class add its own fields.
        /// </summary>
        [SecurityCritical]
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue(Response_Field, _response);

            base.GetObjectData(info, context);
        }
    }
}
