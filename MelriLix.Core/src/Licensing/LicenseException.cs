using System;

namespace MelriLix.Core.Licensing
{
    /// <summary>
    /// Thrown when a license operation (verification, activation, renewal) fails.
    /// </summary>
    public class LicenseException : Exception
    {
        /// <summary>
        /// Use this overload when wrapping a lower-level failure, such as a cryptographic or
        /// network error, so its original exception and stack trace are kept as InnerException.
        /// </summary>
        public LicenseException(string message) : base(message) { }
        public LicenseException(string message, Exception inner) : base(message, inner) { }
    }
}
