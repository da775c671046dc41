using System.Collections.Generic;

namespace MelriLix.Core.Models
{
    /// <summary>
    /// Résultat de l'analyse de correction PMR : suggestions + scripts.
    /// </summary>
    public class PmrCorrectionResult
    {
        /// <summary>
        /// Suggestions de modification par élément.
        /// </summary>
        public List<PmrCorrectionSuggestion> Suggestions { get; set; } = new List<PmrCorrectionSuggestion>();

        /// <summary>
        /// Scripts pour appliquer les modifications automatiquement.
        /// </summary>
        public List<PmrCorrectionScript> Scripts { get; set; } = new List<PmrCorrectionScript>();
    }
}
