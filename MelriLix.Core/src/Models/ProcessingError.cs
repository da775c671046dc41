/*
 * Captures one failed item as plain strings plus a timestamp, usually built from an exception
 * through FromException.
 */
using System;

namespace MelriLix.Core.Models
{
    public class ProcessingError
    {
        public string ItemId { get; set; }
        public string ErrorMessage { get; set; }
        public string StackTrace { get; set; }
        /// <summary>
        /// Defaults to local time, but FromException replaces it with UTC.
        /// </summary>
        public DateTime Timestamp { get; set; } = DateTime.Now;

        /// <summary>
        /// A null itemId or stack trace becomes an empty string, so readers get no nulls there. ex
        /// itself must not be null, because its Message is read.
        /// </summary>
        public static ProcessingError FromException(Exception ex, string itemId = null)
        {
            return new ProcessingError
            {
                ItemId = itemId ?? string.Empty,
                ErrorMessage = ex.Message,
                StackTrace = ex.StackTrace ?? string.Empty,
                Timestamp = DateTime.UtcNow
            };
        }
    }
}
