/*
 * Turns a list of rule validation results into a 0–100 quality score with a label and color, and
 * can also split the penalty by rule category. Each failed result adds its severity weight times
 * its number of failed elements. The sum is divided by the element count and subtracted from 100.
 * The three-argument Compute takes its score from the two-argument one, then recomputes the same
 * penalties grouped by each rule's Category. The weight table and failed-count rule are written
 * out in both methods, so changing only one makes the breakdowns disagree with the score.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelriLix.Core.Abstractions;
using MelriLix.Core.Rules;

namespace MelriLix.Core.Services
{
    /// <summary>
    /// Calcule un score de qualité BIM (0-100) à partir des résultats de validation.
    /// Score = 100 - pénalité totale normalisée.
    /// Les éléments bloquants pèsent x5, les avertissements x2, les infos x0.5.
    /// </summary>
    public class QualityScoreService : IQualityScoreService
    {
        /// <summary>
        /// Surcharge avec analyse par discipline (utilise les champs Category des règles).
        /// </summary>
        public QualityScoreResult Compute(
            int totalElements,
            List<RuleResult> results,
            List<RuleDefinition> rules)
        {
            // Calcul global de base
            var baseResult = Compute(totalElements, results);

            // Without rules or results there is nothing to group, so the global result is returned
            // with no breakdowns. When totalElements is zero or less but results exist, breakdowns
            // are still built even though the score is 100.
            if (rules == null || rules.Count == 0 || results == null || results.Count == 0)
                return baseResult;

            // Construire un lookup ruleId → category
            var ruleCategoryMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Rules lacking an Id or Category are skipped, and a later rule with the same Id
            // (ignoring case) overwrites an earlier one.
            foreach (var rule in rules)
            {
                if (!string.IsNullOrEmpty(rule.Id) && !string.IsNullOrEmpty(rule.Category))
                    ruleCategoryMap[rule.Id] = rule.Category;
            }

            // Grouper les échecs par discipline
            var categoryPenalties = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            var categoryFailedCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            double totalPenalty = 0;

            // Only failing results add penalty, as in the global score.
            var failures = results.Where(r => !r.IsValid).ToList();
            foreach (var result in failures)
            {
                double weight;
                switch (result.Severity)
                {
                    case SeverityLevel.Blocking: weight = 5.0; break;
                    case SeverityLevel.Warning: weight = 2.0; break;
                    case SeverityLevel.Info: weight = 0.5; break;
                    // Any severity outside the three known levels is weighted like a warning.
                    default: weight = 2.0; break;
                }

                // A failure that lists no element ids still counts as one failed element, so it
                // always adds some penalty.
                int failedCount = result.FailedElementIds != null && result.FailedElementIds.Count > 0
                    ? result.FailedElementIds.Count
                    : 1;

                double penalty = weight * failedCount;
                totalPenalty += penalty;

                // Attribuer à une discipline
                string category = "Autre";
                // Failures with no RuleId, or whose rule is unknown or has no Category, are
                // gathered under "Autre".
                if (result.RuleId != null && ruleCategoryMap.TryGetValue(result.RuleId, out var cat))
                    category = cat;

                if (!categoryPenalties.ContainsKey(category))
                {
                    categoryPenalties[category] = 0;
                    categoryFailedCounts[category] = 0;
                }
                categoryPenalties[category] += penalty;
                categoryFailedCounts[category] += failedCount;
            }

            // Construire les breakdowns par discipline
            foreach (var kvp in categoryPenalties)
            {
                // ContributionPercent is this category's share of the total penalty, rounded to
                // one decimal, so the shares may not add up to exactly 100; for penalties 30 and
                // 10 they are 75 and 25.
                baseResult.CategoryBreakdowns.Add(new CategoryScoreBreakdown
                {
                    Category = kvp.Key,
                    FailedCount = categoryFailedCounts.ContainsKey(kvp.Key) ? categoryFailedCounts[kvp.Key] : 0,
                    Penalty = Math.Round(kvp.Value, 2),
                    ContributionPercent = totalPenalty > 0
                        ? Math.Round((kvp.Value / totalPenalty) * 100.0, 1)
                        : 0
                });
            }

            // Trier par contribution décroissante
            baseResult.CategoryBreakdowns.Sort((a, b) => b.ContributionPercent.CompareTo(a.ContributionPercent));

            return baseResult;
        }

        public QualityScoreResult Compute(int totalElements, List<RuleResult> results)
        {
            // A non-positive element count would make the division below meaningless, so it gives
            // a perfect score, as does an empty result list.
            if (totalElements <= 0 || results == null || results.Count == 0)
            {
                return new QualityScoreResult
                {
                    Score = 100,
                    Label = "Excellent",
                    Color = "#FF0E925E"
                };
            }

            // Ne compter que les résultats en échec
            var failures = results.Where(r => !r.IsValid).ToList();

            if (failures.Count == 0)
            {
                return new QualityScoreResult
                {
                    Score = 100,
                    Label = "Excellent",
                    Color = "#FF0E925E"
                };
            }

            // Calcul de la pénalité pondérée
            double totalPenalty = 0;
            foreach (var result in failures)
            {
                double weight;
                switch (result.Severity)
                {
                    case SeverityLevel.Blocking: weight = 5.0; break;
                    case SeverityLevel.Warning: weight = 2.0; break;
                    case SeverityLevel.Info: weight = 0.5; break;
                    default: weight = 2.0; break;
                }

                // Le nombre d'éléments en échec
                int failedCount = result.FailedElementIds != null && result.FailedElementIds.Count > 0
                    ? result.FailedElementIds.Count
                    : 1;

                // Example: two blocking failures with 3 element ids each add 5 × 3 × 2 = 30
                // penalty.
                totalPenalty += weight * failedCount;
            }

            // Score = 100 - (pénalité / totalElements) * 100, clampé à [0, 100]
            // Plus il y a d'éléments, plus la pénalité est diluée
            double normalizedPenalty = totalPenalty / totalElements;
            // With 200 elements, 30 / 200 = 0.15 and the score is 100 − 15 = 85, labelled "Bon". A
            // penalty larger than the element count would go negative, so the score is floored at
            // 0.
            double score = Math.Max(0, 100.0 - (normalizedPenalty * 100.0));

            // Arrondir à 1 décimale
            score = Math.Round(score, 1);

            // Label et couleur
            string label;
            string color;
            // Thresholds are checked from highest down on the already rounded score, so 89.96
            // rounds to 90.0 and counts as "Excellent".
            if (score >= 90)
            {
                label = "Excellent";
                color = "#FF0E925E";
            }
            else if (score >= 75)
            {
                label = "Bon";
                color = "#FF2D6FA8";
            }
            else if (score >= 50)
            {
                label = "Moyen";
                color = "#FFE86F25";
            }
            else
            {
                label = "Faible";
                color = "#FFD13340";
            }

            return new QualityScoreResult
            {
                Score = score,
                Label = label,
                Color = color
            };
        }
    }
}
