/*
 * Defines an exception type that adds no members and only forwards the four standard Exception
 * constructors to the base class.
 */
using System;
using System.Runtime.Serialization;

namespace Seldalix
{
    public class AccountNotActivatedException : Exception
    {

        public AccountNotActivatedException() : base() { }

        public AccountNotActivatedException(string message) : base(message) { }

        public AccountNotActivatedException(string message, Exception inner) : base(message, inner) { }

        /// <summary>
        /// Lets the exception be rebuilt from serialized data.
        /// </summary>
        public AccountNotActivatedException(SerializationInfo info, StreamingContext context) : base(info, context) { }

    }
}
