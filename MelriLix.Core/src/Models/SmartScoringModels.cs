using System.Collections.Generic;
using Newtonsoft.Json;

namespace MelriLix.Core.Models
{
    /// <summary>
    /// Motif d'erreur récurrent détecté par le scoring intelligent.
    /// </summary>
    public class ErrorPattern
    {
        [JsonProperty("patternId")]
        public string PatternId { get; set; }

        [JsonProperty("patternType")]
        public string PatternType { get; set; }

        [JsonProperty("category")]
        public string Category { get; set; }

        [JsonProperty("family")]
        public string Family { get; set; }

        [JsonProperty("typeName")]
        public string TypeName { get; set; }

        [JsonProperty("parameter")]
        public string Parameter { get; set; }

        [JsonProperty("affectedCount")]
        public int AffectedCount { get; set; }

        [JsonProperty("totalInScope")]
        public int TotalInScope { get; set; }

        /// <summary>Part des éléments concernés, de 0 à 1.</summary>
        [JsonProperty("affectedRatio")]
        public double AffectedRatio { get; set; }

        /// <summary>Sévérité de 0 à 1.</summary>
        [JsonProperty("severity")]
        public double Severity { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; }

        [JsonProperty("affectedElementIds")]
        public List<string> AffectedElementIds { get; set; } = new List<string>();

        /// <summary>Identifiant du contrôle de validation à l'origine du motif (ex. PARAM_WALLS).</summary>
        [JsonProperty("sourceCheckId")]
        public string SourceCheckId { get; set; }
    }

    /// <summary>
    /// Recommandation priorisée avec gain estimé.
    /// </summary>
    public class SmartRecommendation
    {
        [JsonProperty("recommendationId")]
        public string RecommendationId { get; set; }

        [JsonProperty("priority")]
        public int Priority { get; set; }

        [JsonProperty("severity")]
        public string Severity { get; set; }

        [JsonProperty("title")]
        public string Title { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; }

        [JsonProperty("category")]
        public string Category { get; set; }

        [JsonProperty("affectedCount")]
        public int AffectedCount { get; set; }

        [JsonProperty("affectedPercent")]
        public double AffectedPercent { get; set; }

        [JsonProperty("estimatedScoreGain")]
        public double EstimatedScoreGain { get; set; }

        [JsonProperty("estimatedTimeMinutes")]
        public int EstimatedTimeMinutes { get; set; }

        [JsonProperty("suggestedValue")]
        public string SuggestedValue { get; set; }

        [JsonProperty("valueSource")]
        public string ValueSource { get; set; }

        [JsonProperty("sourcePatternIds")]
        public List<string> SourcePatternIds { get; set; } = new List<string>();

        [JsonProperty("affectedElementIds")]
        public List<string> AffectedElementIds { get; set; } = new List<string>();

        [JsonProperty("manualSteps")]
        public List<string> ManualSteps { get; set; } = new List<string>();
    }

    /// <summary>
    /// Synthèse des motifs d'erreur par catégorie.
    /// </summary>
    public class CategoryPatternSummary
    {
        [JsonProperty("category")]
        public string Category { get; set; }

        [JsonProperty("totalElements")]
        public int TotalElements { get; set; }

        [JsonProperty("affectedElements")]
        public int AffectedElements { get; set; }

        [JsonProperty("patternCount")]
        public int PatternCount { get; set; }

        [JsonProperty("dominantIssue")]
        public string DominantIssue { get; set; }

        [JsonProperty("categoryScore")]
        public double CategoryScore { get; set; }
    }

    /// <summary>
    /// Paramètre manquant sur une partie des éléments d'une catégorie.
    /// </summary>
    public class ParameterGap
    {
        [JsonProperty("category")]
        public string Category { get; set; }

        [JsonProperty("parameter")]
        public string Parameter { get; set; }

        [JsonProperty("missingCount")]
        public int MissingCount { get; set; }

        [JsonProperty("totalCount")]
        public int TotalCount { get; set; }

        [JsonProperty("missingPercent")]
        public double MissingPercent { get; set; }

        /// <summary>Valeur la plus fréquente parmi les éléments renseignés.</summary>
        [JsonProperty("majorityValue")]
        public string MajorityValue { get; set; }

        [JsonProperty("majorityPercent")]
        public double MajorityPercent { get; set; }
    }
}
