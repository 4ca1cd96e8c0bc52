/*
 * Defines an exception type that adds no members and forwards the four standard Exception
 * constructors to its base class.
 */
using System;
using System.Runtime.Serialization;

namespace Seldalix
{
    public class UnauthorisedUserException : Exception
    {

        public UnauthorisedUserException() : base() { }

        public UnauthorisedUserException(string message) : base(message) { }

        public UnauthorisedUserException(string message, Exception inner) : base(message, inner) { }

        /// <summary>
        /// Serialization constructor, used when the exception is restored from serialized data.
        /// </summary>
        public UnauthorisedUserException(SerializationInfo info, StreamingContext context) : base(info, context) { }

    }
}
