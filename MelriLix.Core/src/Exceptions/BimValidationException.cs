/*
 * Exception type whose two constructors pass a message, and optionally an inner cause, to the base
 * Exception.
 */
using System;

namespace MelriLix.Core.Exceptions
{
    [Serializable]
    public class BimValidationException : Exception
    {
        public BimValidationException(string message) : base(message)
        {
        }

        public BimValidationException(string message, Exception inner) : base(message, inner)
        {
        }
    }
}
