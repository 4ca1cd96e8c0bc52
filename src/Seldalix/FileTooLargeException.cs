/*
 * Defines an exception type that forwards the four standard Exception constructors to the base
 * class and adds nothing else.
 */
using System;
using System.Runtime.Serialization;

namespace Seldalix
{
    public class FileTooLargeException : Exception
    {

        public FileTooLargeException() : base() { }

        public FileTooLargeException(string message) : base(message) { }

        public FileTooLargeException(string message, Exception inner) : base(message, inner) { }

        /// <summary>
        /// Rebuilds the exception from serialized data.
        /// </summary>
        public FileTooLargeException(SerializationInfo info, StreamingContext context) : base(info, context) { }

    }
}
