/*
 * Blocking is 0 and Info 2, the reverse order of CharterSeverity.
 */
namespace MelriLix.Core.Rules
{
    public enum RuleType
    {
        Quantitative,
        QC
    }

    public enum SeverityLevel
    {
        Blocking,
        Warning,
        Info
    }
}
