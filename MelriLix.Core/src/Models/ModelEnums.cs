/*
 * Shared enums for change tracking, clashes, priority and costing export formats; each takes its
 * first member when unset.
 */
namespace MelriLix.Core.Models
{
    public enum ChangeType
    {
        Added,
        Modified,
        Deleted,
        Unchanged
    }

    public enum ClashType
    {
        Hard,
        Clearance
    }

    public enum ClashStatus
    {
        New,
        Active,
        Resolved,
        Approved,
        Ignored
    }

    public enum ClashSeverity
    {
        Low,
        Medium,
        High,
        Critical
    }

    /// <summary>
    /// Priority mirrors ClashSeverity member for member, so a numeric cast between them keeps the
    /// same name.
    /// </summary>
    public enum Priority
    {
        Low,
        Medium,
        High,
        Critical
    }

    public enum ChiffrageFormat
    {
        AtticPlus,
        DeviSOC,
        BatChiffrage,
        GenericExcel
    }
}
