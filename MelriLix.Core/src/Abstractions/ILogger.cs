using System;

namespace MelriLix.Core.Abstractions
{
    /// <summary>
    /// Interface for logging operations
    /// </summary>
    public interface ILogger
    {
        /// <summary>
        /// Log an information message
        /// </summary>
        void Info(string message);

        /// <summary>
        /// Log a warning message
        /// </summary>
        void Warning(string message);

        /// <summary>
        /// Log an error message
        /// </summary>
        void Error(string message, Exception ex = null);

        /// <summary>
        /// Log a debug message
        /// </summary>
        void Debug(string message);
    }
}
