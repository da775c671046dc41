/*
 * Three strategy choices; an unset value is ByLevel, the first member.
 */
namespace MelriLix.Core.Models
{
    public enum PhasingStrategy
    {
        ByLevel,
        ByPhase,
        ByCategoryThenLevel
    }
}
