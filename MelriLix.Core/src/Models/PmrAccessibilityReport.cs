using System;
using System.Collections.Generic;
using System.Linq;
using MelriLix.Core.Rules;

namespace MelriLix.Core.Models
{
    /// <summary>
    /// Résultat complet de l'analyse d'accessibilité PMR pour un modèle BIM.
    /// </summary>
    public class PmrAccessibilityReport
    {
        /// <summary>Chemin du modèle analysé.</summary>
        public string ModelPath { get; set; }

        /// <summary>Date de l'analyse.</summary>
        public DateTime GeneratedAt { get; set; }

        /// <summary>Liste des vérifications PMR effectuées.</summary>
        public List<PmrCheckResult> Checks { get; set; } = new();

        /// <summary>Total des vérifications effectuées.</summary>
        public int TotalChecks => Checks.Count;

        /// <summary>Nombre de vérifications conformes.</summary>
        public int CompliantChecks => Checks.Count(c => c.IsCompliant);

        /// <summary>Nombre de vérifications non conformes.</summary>
        public int NonCompliantChecks => Checks.Count(c => !c.IsCompliant);

        /// <summary>Indique si le modèle est globalement conforme PMR.</summary>
        public bool IsFullyCompliant => Checks.All(c => c.IsCompliant);

        /// <summary>Pourcentage global de conformité (0-100).</summary>
        public double ComplianceRate
        {
            // The rate is weighted by elements checked, not by checks, so a large failing check
            // counts for more than a small passing one.
            get
            {
                // Example: checks of 10 elements with 9 compliant and 90 elements with 45
                // compliant give 54 / 100, so 54 %, not the 70 % of a per-check average.
                var total = Checks.Sum(c => c.TotalChecked);
                var compliant = Checks.Sum(c => c.CompliantCount);
                // An empty report, or one where no element was checked, reports 100 % instead of
                // dividing by zero.
                return total > 0 ? (double)compliant / total * 100.0 : 100.0;
            }
        }

        /// <summary>Nombre total d'éléments non conformes.</summary>
        public int TotalNonCompliantElements => Checks.Sum(c => c.NonCompliantCount);
    }
}
