#nullable enable

using System;

namespace RalroNex.Exceptions
{
    /// <summary>
    /// Class for exceptions related to external services
    /// </summary>
    public class ExternalServiceException : Exception
    {
        /// <summary>
        /// Error code (defined in MessageCodes.cs) 
        /// </summary>
        public int ErrorCode
        {
            // Holds a caller-assigned code and defaults to 0 when it is never set.
            get { return errorCode; }
            set { errorCode = value; }
        }

        /// <summary>
        /// None of the constructors take the code, so set it after construction.
        /// </summary>
        private int errorCode;

        /// <summary>
        /// default constructor
        /// </summary>
        public ExternalServiceException() { }

        /// <summary>
        /// Constructor that overwrites the message
        /// </summary>
        /// <param name="message">The message</param>
        public ExternalServiceException(string message)
            : base(message) { }

        /// <summary>
        /// Constructor that overwrites the message and gives error stack
        /// </summary>
        /// <param name="message">The message</param>
        /// <param name="inner">The detailed error stack</param>
        public ExternalServiceException(string message, System.Exception inner)
            : base(message, inner) { }
    }
}
