/*
 * Defines an exception type with no extra members; all four of its constructors forward their
 * arguments unchanged to Exception.
 */
using System;
using System.Runtime.Serialization;

namespace Seldalix
{
    public class InvalidFileException : Exception
    {

        public InvalidFileException() : base() { }

        public InvalidFileException(string message) : base(message) { }

        public InvalidFileException(string message, Exception inner) : base(message, inner) { }

        public InvalidFileException(SerializationInfo info, StreamingContext context) : base(info, context) { }

    }
}
