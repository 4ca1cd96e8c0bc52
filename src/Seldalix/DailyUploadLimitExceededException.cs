/*
 * Defines an exception type that adds no members of its own; each of its four constructors passes
 * its arguments straight to Exception.
 */
using System;
using System.Runtime.Serialization;

namespace Seldalix
{
    public class DailyUploadLimitExceededException : Exception
    {

        public DailyUploadLimitExceededException() : base() { }

        public DailyUploadLimitExceededException(string message) : base(message) { }

        public DailyUploadLimitExceededException(string message, Exception inner) : base(message, inner) { }

        /// <summary>
        /// Serialization constructor, used when the exception is rebuilt from serialized data.
        /// </summary>
        public DailyUploadLimitExceededException(SerializationInfo info, StreamingContext context) : base(info, context) { }

    }
}
