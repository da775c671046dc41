using System;
using System.Collections.Generic;

namespace MelriLix.Core.Models
{
    /// <summary>
    /// Delta détecté entre deux versions d'un même élément.
    /// </summary>
    public class ModelDelta
    {
        public string ElementId { get; set; }
        public ChangeType Change { get; set; }
        public string Category { get; set; }

        /// <summary>
        /// Déviation géométrique maximale entre les deux versions.
        /// </summary>
        public double? GeometricDeviation { get; set; }

        /// <summary>
        /// Changements de propriétés : Key = nom paramètre, Value = info de changement.
        /// </summary>
        public Dictionary<string, PropertyDelta> PropertyChanges { get; set; }
            = new Dictionary<string, PropertyDelta>();

        /// <summary>
        /// This delta model has no default timestamp, unlike ComparisonResult, so it stays
        /// DateTime.MinValue unless it is set.
        /// </summary>
        public DateTime Timestamp { get; set; }
    }

    /// <summary>
    /// Détail d'un changement sur un paramètre.
    /// </summary>
    public class PropertyDelta
    {
        public string Name { get; set; }
        public object OldValue { get; set; }
        public object NewValue { get; set; }
        /// <summary>Pourcentage de changement pour les valeurs numériques (null pour les strings).</summary>
        public double? PercentageChange { get; set; }
    }

    /// <summary>
    /// Résultat d'une comparaison de version.
    /// </summary>
    public class ComparisonResult
    {
        /// <summary>Liste de tous les deltas détectés.</summary>
        public List<ModelDelta> Deltas { get; set; } = new List<ModelDelta>();

        /// <summary>Statistiques agrégées de la comparaison.</summary>
        public ComparisonStatistics Statistics { get; set; }

        /// <summary>
        /// Résumé quantitatif des impacts (surface, volume).
        /// </summary>
        public QuantitativeImpactSummary QuantitativeImpact { get; set; }

        /// <summary>Date/heure de la comparaison.</summary>
        public DateTime Timestamp { get; set; } = DateTime.Now;

        /// <summary>Durée du traitement.</summary>
        public TimeSpan ComparisonDuration { get; set; }

        /// <summary>Ids des éléments impactés (pour rapport léger).</summary>
        public List<string> ChangedElementIds { get; set; } = new List<string>();
    }

    /// <summary>
    /// Summary of quantitative impact across all categories.
    /// </summary>
    public class QuantitativeImpactSummary
    {
        /// <summary>Total area impact (m²) across all categories (signed: negative = reduction).</summary>
        public double TotalDeltaArea { get; set; }

        /// <summary>Total volume impact (m³) across all categories (signed: negative = reduction).</summary>
        public double TotalDeltaVolume { get; set; }

        /// <summary>Breakdown by Revit category.</summary>
        public List<CategoryQuantitativeDelta> ByCategory { get; set; } = new List<CategoryQuantitativeDelta>();
    }

    /// <summary>
    /// Quantitative delta for a single Revit category.
    /// </summary>
    public class CategoryQuantitativeDelta
    {
        /// <summary>
        /// These counts and deltas are for one category. The totals in QuantitativeImpactSummary
        /// are meant to be their sums.
        /// </summary>
        public string Category { get; set; }
        public int AddedCount { get; set; }
        public int DeletedCount { get; set; }
        public int ModifiedCount { get; set; }
        /// <summary>
        /// The deltas are signed, current minus baseline, and negative means a reduction. For
        /// example, 120 m² followed by 100 m² gives −20.
        /// </summary>
        public double DeltaArea { get; set; }
        public double DeltaVolume { get; set; }
    }

    /// <summary>
    /// Options de comparaison.
    /// </summary>
    public class ComparisonOptions
    {
        /// <summary>Active la comparaison géométrique.</summary>
        public bool EnableGeometricComparison { get; set; } = true;

        /// <summary>Tolérance géométrique en mètres (défaut 1mm).</summary>
        public double MatchingTolerance { get; set; } = 0.001;

        /// <summary>Active la comparaison des paramètres.</summary>
        public bool CompareParameters { get; set; } = true;

        /// <summary>Seuil de pourcentage pour ignorer les changements mineurs (défaut 0.1%).</summary>
        public double PropertyComparisonThreshold { get; set; } = 0.001;

        /// <summary>Liste des paramètres à ignorer dans la comparaison.</summary>
        public List<string> IgnoredParameters { get; set; } = new List<string>();
    }

    /// <summary>
    /// Statistiques de comparaison agrégées.
    /// </summary>
    public class ComparisonStatistics
    {
        /// <summary>Nombre total d'éléments comparés.</summary>
        public int TotalElements { get; set; }

        /// <summary>Nombre d'éléments ajoutés.</summary>
        public int AddedElements { get; set; }

        /// <summary>Nombre d'éléments supprimés.</summary>
        public int DeletedElements { get; set; }

        /// <summary>Nombre d'éléments modifiés.</summary>
        public int ModifiedElements { get; set; }

        /// <summary>Nombre d'éléments inchangés.</summary>
        public int UnchangedElements { get; set; }

        /// <summary>Pourcentage d'éléments modifiés (ou ajoutés/supprimés).</summary>
        public double ChangePercentage { get; set; }
    }

    /// <summary>
    /// Correspondance entre deux versions d'un même élément.
    /// </summary>
    public class ElementMatch
    {
        /// <summary>Élément de la version baseline.</summary>
        public BimElement Baseline { get; set; }

        /// <summary>Élément de la version current.</summary>
        public BimElement Current { get; set; }

        /// <summary>Type de correspondance.</summary>
        public MatchType Type { get; set; }

        /// <summary>Score de similarité entre 0 et 1.</summary>
        public double SimilarityScore { get; set; }
    }

    /// <summary>
    /// Rapport de comparaison généré.
    /// </summary>
    public class ComparisonReport
    {
        /// <summary>
        /// Content holds the rendered report in the encoding named by Format. It can be null before
        /// rendering.
        /// </summary>
        public string Title { get; set; }
        public DateTime GeneratedDate { get; set; }
        public ComparisonResult Result { get; set; }
        public string Format { get; set; }
        public byte[] Content { get; set; }
    }

    // ========================================
    // Version comparison (comparaison versions chronologiques)
    // ========================================

    /// <summary>
    /// Options spécifiques à la comparaison V2-V1 avec filtrage BIM et scoring heuristique.
    /// Reprend les options de ComparisonOptions avec des filtres par discipline, catégorie, niveau, phase.
    /// </summary>
    public class VersionComparisonOptions
    {
        /// <summary>Si non null : ne comparer que cette discipline (ex: "Architecture").</summary>
        public string DisciplineFilter { get; set; }

        /// <summary>Si non null : ne comparer que cette catégorie Revit (ex: "OST_Walls").</summary>
        public string CategoryFilter { get; set; }

        /// <summary>Si non null : ne comparer que ce niveau/étage (ex: "R+1").</summary>
        public string LevelFilter { get; set; }

        /// <summary>Phase projet V1 optionnelle (ex: "APS", "APD", "PRO", "DCE").</summary>
        public string ProjectPhaseBaseline { get; set; }

        /// <summary>Phase projet V2 optionnelle.</summary>
        public string ProjectPhaseCurrent { get; set; }

        /// <summary>Active la comparaison géométrique BoundingBox.</summary>
        public bool EnableGeometricComparison { get; set; } = true;

        /// <summary>Tolérance géométrique en mètres (défaut 1mm).</summary>
        public double GeometricTolerance { get; set; } = 0.001;

        /// <summary>Active la comparaison des propriétés.</summary>
        public bool CompareProperties { get; set; } = true;

        /// <summary>Seuil de variation en pourcentage pour les numériques (défaut 0.1%).</summary>
        public double PropertyTolerance { get; set; } = 0.001;

        /// <summary>Active la comparaison des matériaux.</summary>
        public bool CompareMaterials { get; set; } = true;

        /// <summary>Active la comparaison de la classification (Uniformat/OmniClass).</summary>
        public bool CompareClassification { get; set; } = true;

        /// <summary>
        /// Active le matching heuristique pour les éléments sans UniqueId stable
        /// (ifcGuid/unique_id manquant).
        /// </summary>
        public bool EnableHeuristicMatching { get; set; } = true;

        /// <summary>
        /// Seuil minimal de score heuristique pour accepter un matching non-UniqueId.
        /// Entre 0 et 1. Défaut 0.75 (bonne confiance).
        /// </summary>
        public double HeuristicMatchThreshold { get; set; } = 0.75;

        /// <summary>Liste des paramètres à ignorer dans la comparaison (timestamps auto, etc.).</summary>
        public List<string> IgnoredParameters { get; set; } = new List<string>();

        /// <summary>Label de la version de référence affiché dans les rapports (défaut "Baseline").</summary>
        public string BaselineLabel { get; set; } = "Baseline";

        /// <summary>Label de la version courante affiché dans les rapports (défaut "Current").</summary>
        public string CurrentLabel { get; set; } = "Current";
    }
}
