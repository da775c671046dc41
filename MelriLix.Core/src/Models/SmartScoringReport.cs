using System.Collections.Generic;
using Newtonsoft.Json;

namespace MelriLix.Core.Models
{
    /// <summary>
    /// Rapport de scoring intelligent : score agrege, patterns d'erreur,
    /// recommandations avec estimation du temps gagné.
    /// </summary>
    public class SmartScoringReport
    {
        /// <summary>
        /// Unbounded double. No range is enforced here, and the label and color are stored
        /// alongside it rather than derived from it.
        /// </summary>
        [JsonProperty("smartScore")]
        public double SmartScore { get; set; }

        [JsonProperty("smartScoreLabel")]
        public string SmartScoreLabel { get; set; }

        [JsonProperty("smartScoreColor")]
        public string SmartScoreColor { get; set; }

        /// <summary>
        /// Stored apart from ErrorPatterns, so it can differ from ErrorPatterns.Count unless both
        /// are set together.
        /// </summary>
        [JsonProperty("totalPatterns")]
        public int TotalPatterns { get; set; }

        [JsonProperty("totalAffectedElements")]
        public int TotalAffectedElements { get; set; }

        /// <summary>
        /// Whole minutes only, so any fractional estimate is lost when it is assigned here.
        /// </summary>
        [JsonProperty("estimatedTimeSavedMinutes")]
        public int EstimatedTimeSavedMinutes { get; set; }

        /// <summary>
        /// These four lists start empty, so a report deserialized without a key still exposes an
        /// empty list instead of null.
        /// </summary>
        [JsonProperty("errorPatterns")]
        public List<ErrorPattern> ErrorPatterns { get; set; } = new List<ErrorPattern>();

        [JsonProperty("smartRecommendations")]
        public List<SmartRecommendation> SmartRecommendations { get; set; } = new List<SmartRecommendation>();

        [JsonProperty("categorySummaries")]
        public List<CategoryPatternSummary> CategorySummaries { get; set; } = new List<CategoryPatternSummary>();

        [JsonProperty("parameterGaps")]
        public List<ParameterGap> ParameterGaps { get; set; } = new List<ParameterGap>();
    }
}
