/*
 * Records one operation's duration and memory figure, stamped with local time when created.
 */
using System;

namespace MelriLix.Core.Models
{
    public class PerformanceMetrics
    {
        public string OperationName { get; set; }
        public TimeSpan Duration { get; set; }
        public long MemoryUsage { get; set; }
        public DateTime Timestamp { get; set; } = DateTime.Now;
    }
}
