namespace MelriLix.Core.Models
{
    /// <summary>
    /// The first four members pair elements by GUID. HeuristicMatch pairs them by signature
    /// instead.
    /// </summary>
    public enum MatchType
    {
        Exact,           // GUID identique
        Modified,        // Même GUID, propriétés changées
        Added,           // Nouveau GUID dans V2
        Deleted,         // GUID présent en V1, absent en V2
        HeuristicMatch   // Match flou par signature
    }

    /// <summary>
    /// None is zero, so elements outside any split or merge need no explicit value.
    /// </summary>
    public enum MergeSplitType
    {
        None,
        SplitSource,     // 1 dans V1 → N dans V2
        SplitFragment,   // Un des N fragments de la scission
        MergeResult,     // N dans V1 → 1 dans V2
        MergeSource      // Un des N éléments fusionnés
    }
}
