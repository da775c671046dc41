using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace MelriLix.Core.Models
{
    /// <summary>
    /// Résultat complet de l'Auto-Correction — suggestions priorisées + scripts.
    /// </summary>
    public class AutoCorrectionReport
    {
        [JsonProperty("modelPath")]
        public string ModelPath { get; set; }

        /// <summary>
        /// Local time at creation; a deserialized report keeps the value from the JSON.
        /// </summary>
        [JsonProperty("generatedAt")]
        public DateTime GeneratedAt { get; set; } = DateTime.Now;

        /// <summary>
        /// Set by the producer; nothing here keeps it in step with Suggestions.Count.
        /// </summary>
        [JsonProperty("totalSuggestions")]
        public int TotalSuggestions { get; set; }

        [JsonProperty("totalAffectedElements")]
        public int TotalAffectedElements { get; set; }

        /// <summary>
        /// Corrections applicables en un clic (automatisables).
        /// </summary>
        [JsonProperty("totalScriptableCorrections")]
        public int TotalScriptableCorrections { get; set; }

        /// <summary>
        /// Score qualité estimé si toutes les corrections sont appliquées.
        /// </summary>
        [JsonProperty("estimatedScoreGain")]
        public double EstimatedScoreGain { get; set; }

        /// <summary>
        /// The list initializers mean a new report is never null-valued, but JSON with an explicit
        /// null can still set them to null.
        /// </summary>
        [JsonProperty("suggestions")]
        public List<CorrectionSuggestion> Suggestions { get; set; } = new List<CorrectionSuggestion>();

        [JsonProperty("scripts")]
        public List<CorrectionScript> Scripts { get; set; } = new List<CorrectionScript>();

        /// <summary>
        /// Résumé par domaine.
        /// </summary>
        [JsonProperty("domainSummaries")]
        public List<CorrectionDomainSummary> DomainSummaries { get; set; } = new List<CorrectionDomainSummary>();
    }
}
