/*
 * Computes a 0–100 financial risk score from BIM elements and their rule results, and maps it to a
 * label and a color. Three sub-scores are blended: the failure rate, a penalty weighted by
 * severity, and the share of elements that have no usable area or volume. Each sub-score is capped
 * at 100. They are combined with the weights 0.40, 0.35 and 0.25. The total is then clamped to
 * 0–100, rounded to one decimal and matched to one of four bands. The service is stateless, and
 * FinancialRiskResult only carries the three outputs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelriLix.Core.Models;
using MelriLix.Core.Rules;

namespace MelriLix.Core.Services
{
    /// <summary>
    /// Résultat de l'analyse de risque financier.
    /// </summary>
    public class FinancialRiskResult
    {
        /// <summary>
        /// Ranges from 0 to 100 with one decimal. It is 0 with the label "—" when there are no
        /// elements.
        /// </summary>
        public double RiskScore { get; set; }
        public string Label { get; set; }
        public string Color { get; set; }
    }

    /// <summary>
    /// Service de calcul du risque financier à partir des résultats de validation.
    /// Score sur 100 : 0 = très faible risque, 100 = risque critique.
    /// </summary>
    public static class FinancialRiskService
    {
        // ─── Poids de la formule ───
        private const double W_ERROR_RATE = 0.40;
        /// <summary>
        /// The three weights sum to 1.0, so the weighted total stays within 0–100 whenever each
        /// sub-score does.
        /// </summary>
        private const double W_SEVERITY = 0.35;
        private const double W_MISSING_QUANT = 0.25;

        /// <summary>
        /// Calcule le score de risque financier.
        /// </summary>
        public static FinancialRiskResult Compute(
            List<BimElement> elements,
            List<RuleResult> results)
        {
            // Returns a neutral result here, which avoids the divisions by totalElements below.
            if (elements == null || elements.Count == 0)
            {
                return new FinancialRiskResult { RiskScore = 0, Label = "—", Color = "#FF8A96A3" };
            }

            int totalElements = elements.Count;
            // A null results list is treated as "no failures".
            var failedResults = (results ?? new List<RuleResult>()).Where(r => !r.IsValid).ToList();

            // ── 1. Taux d'erreur (40%) ──
            double totalErrors = failedResults.Sum(r => r.FailedElementIds != null && r.FailedElementIds.Count > 0 ? r.FailedElementIds.Count : 1);
            // Each failed result counts its failed element IDs, or 1 when none are listed. The
            // ×1000 factor saturates at a 10% rate. For example, 5 errors over 200 elements gives
            // 0.025, which becomes 25.
            double errorRate = totalErrors / totalElements;
            double errorScore = Math.Min(100, errorRate * 1000);

            // ── 2. Sévérité pondérée (35%) ──
            double severityPenalty = 0;
            // The weights are Blocking 10, Warning 3 and Info 0.5, and any other level falls back
            // to 3. Each weight is multiplied by the same per-result count used for the error
            // rate.
            foreach (var r in failedResults)
            {
                double weight;
                switch (r.Severity)
                {
                    case SeverityLevel.Blocking:
                        weight = 10;
                        break;
                    case SeverityLevel.Warning:
                        weight = 3;
                        break;
                    case SeverityLevel.Info:
                        weight = 0.5;
                        break;
                    default:
                        weight = 3;
                        break;
                }
                int count = r.FailedElementIds != null && r.FailedElementIds.Count > 0 ? r.FailedElementIds.Count : 1;
                severityPenalty += weight * count;
            }
            // Example: one Blocking result with 3 failed IDs over 50 elements gives a penalty of
            // 30, so 30/50×100 = 60.
            double severityScore = Math.Min(100, (severityPenalty / totalElements) * 100);

            // ── 3. Éléments manquants de quantité (25%) ──
            int elementsWithQuantity = 0;
            foreach (BimElement el in elements)
            {
                bool hasArea = false;
                bool hasVolume = false;

                // Typed elements are judged on their own properties. Door and Window need both a
                // positive width and height, and Beam only needs a positive length. Any other type
                // falls back to the "Area"/"Volume" parameters, which count only when they are
                // boxed doubles above 0.
                if (el is Wall wall) { hasArea = wall.Area > 0; hasVolume = wall.Volume > 0; }
                else if (el is Floor floor) { hasArea = floor.Area > 0; hasVolume = floor.Volume > 0; }
                else if (el is Slab slab) { hasArea = slab.Area > 0; hasVolume = slab.Volume > 0; }
                else if (el is Roof roof) { hasArea = roof.Area > 0; hasVolume = roof.Volume > 0; }
                else if (el is Column column) { hasArea = column.Area > 0; hasVolume = column.Volume > 0; }
                else if (el is Door door) { hasArea = door.Width > 0 && door.Height > 0; }
                else if (el is Window window) { hasArea = window.Width > 0 && window.Height > 0; }
                else if (el is Beam beam) { hasArea = beam.Length > 0; }
                else
                {
                    object areaObj;
                    if (el.Parameters.TryGetValue("Area", out areaObj) && areaObj is double area && area > 0) hasArea = true;
                    object volObj;
                    if (el.Parameters.TryGetValue("Volume", out volObj) && volObj is double volume && volume > 0) hasVolume = true;
                }

                // An element counts as quantified if it has either a usable area or a usable
                // volume.
                if (hasArea || hasVolume) elementsWithQuantity++;
            }
            // Example: 80 of 100 elements quantified gives a missing rate of 0.2 and a sub-score
            // of 20.
            double missingRate = 1.0 - ((double)elementsWithQuantity / totalElements);
            double missingScore = missingRate * 100;

            // ── Score global ──
            double rawScore = W_ERROR_RATE * errorScore + W_SEVERITY * severityScore + W_MISSING_QUANT * missingScore;
            // Example: sub-scores 25, 60 and 20 give 10 + 21 + 5 = 36.0.
            double score = Math.Round(Math.Min(100, Math.Max(0, rawScore)), 1);

            // ── Label & Couleur ──
            string label;
            string color;
            // Each band's upper bound is inclusive, so 20.0 is Faible and 50.0 is Modéré. Anything
            // above 75 is Critique.
            if (score <= 20)
            {
                label = "Faible";
                color = "#FF0E925E";
            }
            else if (score <= 50)
            {
                label = "Modéré";
                color = "#FFE86F25";
            }
            else if (score <= 75)
            {
                label = "Élevé";
                color = "#FFD13340";
            }
            else
            {
                label = "Critique";
                color = "#FF8B0000";
            }

            return new FinancialRiskResult
            {
                RiskScore = score,
                Label = label,
                Color = color
            };
        }
    }
}
