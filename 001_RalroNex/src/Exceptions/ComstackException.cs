#nullable enable

using System;

namespace RalroNex.Exceptions
{
    /// <summary>
    /// Class for exceptions related to computation
    /// </summary>
    public class ComstackException : Exception
    {
        /// <summary>
        /// Error code (defined in MessageCodes.cs) 
        /// </summary>
        public int ErrorCode
        {
            // Holds a caller-assigned code and defaults to 0 when not set.
            get { return errorCode; }
            set { errorCode = value; }
        }

        /// <summary>
        /// No constructor sets this, so it must be assigned after construction.
        /// </summary>
        private int errorCode;

        /// <summary>
        /// default constructor
        /// </summary>
        public ComstackException() { }

        /// <summary>
        /// Constructor that overwrites the message
        /// </summary>
        /// <param name="message">The message</param>
        public ComstackException(string message)
            : base(message) { }

        /// <summary>
        /// Constructor that overwrites the message and gives error stack
        /// </summary>
        /// <param name="message">The message</param>
        /// <param name="inner">The detailed error stack</param>
        public ComstackException(string message, System.Exception inner)
            : base(message, inner) { }
    }
}
