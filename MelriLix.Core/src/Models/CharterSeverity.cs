/*
 * Severity levels whose numeric values rise from Info to Critical.
 */
namespace MelriLix.Core.Models
{
    public enum CharterSeverity
    {
        Info,
        Warning,
        Error,
        Critical
    }
}
