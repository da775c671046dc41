using System.Collections.Generic;
using Newtonsoft.Json;
using MelriLix.Core.Rules;

namespace MelriLix.Core.Models
{
    /// <summary>
    /// Résultat du calcul du score de qualité BIM.
    /// Contient le score, sa décomposition par règle, et les compteurs d'issues.
    /// </summary>
    public class ScoreComputeResult
    {
        /// <summary>Score final du modèle.</summary>
        [JsonProperty("Score")]
        public double Score { get; set; }

        /// <summary>Score maximal théorique.</summary>
        [JsonProperty("MaxScore")]
        public double MaxScore { get; set; }

        /// <summary>Pourcentage de qualité (0-100).</summary>
        [JsonProperty("Percentage")]
        public double Percentage { get; set; }

        /// <summary>Grade de qualité.</summary>
        [JsonProperty("Grade")]
        public string Grade { get; set; }

        /// <summary>Nombre total d'issues BLOQUANTES.</summary>
        [JsonProperty("BlockingCount")]
        public int BlockingCount { get; set; }

        /// <summary>Nombre total d'issues AVERTISSEMENT.</summary>
        [JsonProperty("WarningCount")]
        public int WarningCount { get; set; }

        /// <summary>Nombre total d'issues INFORMATION.</summary>
        [JsonProperty("InfoCount")]
        public int InfoCount { get; set; }

        /// <summary>Décomposition du score par règle.</summary>
        [JsonProperty("Breakdown")]
        public List<ScoreBreakdownItem> Breakdown { get; set; } = new List<ScoreBreakdownItem>();
    }

    /// <summary>
    /// Contribution d'une règle au score final.
    /// </summary>
    public class ScoreBreakdownItem
    {
        /// <summary>
        /// The JSON names match the property names exactly, so renaming a property changes neither
        /// the serialized form nor readers of older files.
        /// </summary>
        [JsonProperty("RuleId")]
        public string RuleId { get; set; }

        [JsonProperty("Severity")]
        public SeverityLevel Severity { get; set; }

        /// <summary>
        /// Weight is an integer per rule; the mapping from severity to weight is not decided here.
        /// </summary>
        [JsonProperty("Weight")]
        public int Weight { get; set; }

        [JsonProperty("Message")]
        public string Message { get; set; }

        /// <summary>
        /// FailedElementCount is the number of elements that broke this rule, not the number of
        /// issues.
        /// </summary>
        [JsonProperty("FailedElementCount")]
        public int FailedElementCount { get; set; }
    }
}
