using System;
using System.Runtime.Serialization;

namespace SelveNor
{
    /// <summary>
    /// The exception that is being thrown out of the SelveNor API to user code.
    /// </summary>
    [Serializable]
    public class TransparentException: Exception
    {
        /// <summary>
        /// TransparentException is serializable.
        /// </summary>
        /// <param name="info"></param>
        /// <param name="context"></param>
        protected TransparentException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
        /// <summary>
        /// Initializes a new instance of the TransparentException class. 
        /// This is a default constructor that you can use in case you don't 
        /// have anything meaningful to say
        /// </summary>
        public TransparentException(): base()
        {
        }
        /// <summary>
        /// Initializes a new instance of the TransparentException class. 
        /// </summary>
        /// <param name="message">Exception message</param>
        public TransparentException(String message): base(message)
        {
        }
        /// <summary>
        /// Initializes a new instance of the TransparentException class
        /// </summary>
        /// <param name="message">Exception messgage</param>
        /// <param name="innerEx">Reasonexception that occurred</param>
        public TransparentException(String message, Exception innerEx): base(message, innerEx)
        {
        }
    }
}
