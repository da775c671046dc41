/*
 * Data shapes for comparing two versions of a BIM model: VersionComparisonResult holds per-element
 * VersionDelta entries, roll-ups by discipline, category, level and material, overall statistics
 * and matching counts. Each delta records how an element was matched and scored, and optionally
 * its property, material, classification and position changes. Collections start empty, while the
 * single summary objects stay null until set.
 */
using System;
using System.Collections.Generic;

namespace MelriLix.Core.Models
{
    /// <summary>Résultat complet d'une comparaison de versions BIM.</summary>
    public class VersionComparisonResult
    {
        public string BaselineLabel { get; set; }
        public string CurrentLabel { get; set; }
        public string ProjectPhaseBaseline { get; set; }
        public string ProjectPhaseCurrent { get; set; }
        public int BaselineElementCount { get; set; }
        public int CurrentElementCount { get; set; }

        /// <summary>
        /// Unlike the lists, Statistics, QuantitativeImpact and MatchStats have no initializer and
        /// read as null until a caller assigns them, so readers must check before use.
        /// </summary>
        public VersionComparisonStatistics Statistics { get; set; }
        public List<VersionDelta> Deltas { get; set; } = new List<VersionDelta>();
        public List<DisciplineSummary> ByDiscipline { get; set; } = new List<DisciplineSummary>();
        public List<CategoryVersionSummary> ByCategory { get; set; } = new List<CategoryVersionSummary>();
        public List<LevelVersionSummary> ByLevel { get; set; } = new List<LevelVersionSummary>();
        public List<MaterialChangeSummary> MaterialChanges { get; set; } = new List<MaterialChangeSummary>();
        public QuantitativeImpactSummary QuantitativeImpact { get; set; }
        public MatchingStatistics MatchStats { get; set; }
        public TimeSpan ComparisonDuration { get; set; }
        /// <summary>
        /// Taken from the local clock when the object is constructed, not when the comparison
        /// finishes; ComparisonDuration is stored separately.
        /// </summary>
        public DateTime Timestamp { get; set; } = DateTime.Now;
        public List<string> Warnings { get; set; } = new List<string>();
    }

    /// <summary>Représente le delta pour un élément entre baseline et current.</summary>
    public class VersionDelta
    {
        public string ElementId { get; set; }
        public string ElementName { get; set; }
        public ChangeType Change { get; set; }
        public string Category { get; set; }
        public string Family { get; set; }
        public string Type { get; set; }
        public string Level { get; set; }
        public string Discipline { get; set; }
        public MatchType MatchMethod { get; set; }
        /// <summary>
        /// Stored as given; nothing here bounds it or ties it to MatchMethod.
        /// </summary>
        public double SimilarityScore { get; set; }

        /// <summary>
        /// Keyed by one string name per property; it starts empty, so an element with no property
        /// changes has an empty map rather than null.
        /// </summary>
        public Dictionary<string, PropertyDelta> PropertyChanges { get; set; } = new Dictionary<string, PropertyDelta>();
        /// <summary>
        /// These nullable doubles let an unmeasured value (null) differ from a measured zero; for
        /// example, a displacement of 0.0 is a measured shift of zero metres.
        /// </summary>
        public double? GeometricDeviation { get; set; }
        /// <summary>
        /// MaterialChange and ClassificationChange have no initializer and stay null unless set;
        /// when set, HasChanged carries the verdict rather than a comparison of old and new values
        /// made here.
        /// </summary>
        public MaterialDelta MaterialChange { get; set; }
        public ClassificationDelta ClassificationChange { get; set; }
        public double? SpatialDisplacementMeters { get; set; }
        public double? PositionX { get; set; }
        public double? PositionY { get; set; }
        public MergeSplitType MergeSplitHint { get; set; }
    }

    public class MaterialDelta
    {
        public string OldMaterial { get; set; }
        public string NewMaterial { get; set; }
        /// <summary>
        /// Set independently of OldMaterial and NewMaterial; nothing in this class compares them.
        /// </summary>
        public bool HasChanged { get; set; }
    }

    public class ClassificationDelta
    {
        public string OldCategory { get; set; }
        public string NewCategory { get; set; }
        public string OldType { get; set; }
        public string NewType { get; set; }
        public bool HasChanged { get; set; }
    }

    public class VersionComparisonStatistics
    {
        public int TotalBaselineElements { get; set; }
        public int TotalCurrentElements { get; set; }
        public int AddedElements { get; set; }
        public int DeletedElements { get; set; }
        public int ModifiedElements { get; set; }
        public int UnchangedElements { get; set; }
        /// <summary>
        /// Stored as given; it is not computed here from the counts above.
        /// </summary>
        public double ChangePercentage { get; set; }
        public int GeometryChanges { get; set; }
        public int PropertyOnlyChanges { get; set; }
        public int MaterialChanges { get; set; }
        public int ClassificationChanges { get; set; }
    }

    public class DisciplineSummary
    {
        public string Discipline { get; set; }
        public int BaselineCount { get; set; }
        public int CurrentCount { get; set; }
        public int Added { get; set; }
        public int Deleted { get; set; }
        public int Modified { get; set; }
        public int Unchanged { get; set; }
        public int Total { get; set; }
        public double ChangeRate { get; set; }
    }

    public class CategoryVersionSummary
    {
        public string Category { get; set; }
        public int BaselineCount { get; set; }
        public int CurrentCount { get; set; }
        public int Added { get; set; }
        public int Deleted { get; set; }
        public int Modified { get; set; }
        public int Unchanged { get; set; }
        public int Total { get; set; }
        public double DeltaArea { get; set; }
        public double DeltaVolume { get; set; }
    }

    public class LevelVersionSummary
    {
        public string Level { get; set; }
        public int BaselineCount { get; set; }
        public int CurrentCount { get; set; }
        public int Added { get; set; }
        public int Deleted { get; set; }
        public int Modified { get; set; }
        public int Unchanged { get; set; }
        public int Total { get; set; }
    }

    public class MaterialChangeSummary
    {
        public string OldMaterial { get; set; }
        public string NewMaterial { get; set; }
        public int ElementCount { get; set; }
        /// <summary>
        /// Kept separately from ElementCount, which is not derived from this list's length.
        /// </summary>
        public List<string> AffectedElementIds { get; set; } = new List<string>();
    }

    public class MatchingStatistics
    {
        public int ExactIdMatches { get; set; }
        public int HeuristicMatches { get; set; }
        public int UnmatchedBaseline { get; set; }
        public int UnmatchedCurrent { get; set; }
        /// <summary>
        /// Stored as given; nothing here computes it from HeuristicMatches.
        /// </summary>
        public double AverageHeuristicScore { get; set; }
    }
}
