/*
 * Finds anomalies in BIM elements and their validation results and returns them as one flat list,
 * built by three independent passes that append to a shared list in a fixed order. The first
 * groups elements by category and flags area and volume values outside interquartile fences. The
 * second checks each element for a missing identifier or level and, for structural types, a
 * missing material. The third runs only when results exist and flags a rule that accounts for most
 * failures; all work is synchronous and wrapped in a completed task.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelriLix.Core.Abstractions;
using MelriLix.Core.Models;
using MelriLix.Core.Rules;

namespace MelriLix.Core.Analytics
{
    /// <summary>
    /// Détecteur d'anomalies — valeurs aberrantes, éléments sans identifiant, niveau ou matériau,
    /// concentrations de violations.
    /// </summary>
    public class AnomalyDetector : IAnomalyDetector
    {
        /// <summary>Multiplicateur IQR pour détection d'outliers (1.5 = standard, 3.0 = extrême)</summary>
        private const double IqrMultiplier = 1.5;

        /// <summary>
        /// Détecte les anomalies parmi une collection d'éléments BIM et leurs résultats de validation.
        /// </summary>
        public Task<List<Anomaly>> DetectAsync(List<BimElement> elements, List<RuleResult> results)
        {
            var anomalies = new List<Anomaly>();

            // A null or empty element list returns an empty list without looking at results, so
            // the rule concentration pass is skipped too.
            if (elements == null || elements.Count == 0)
                return Task.FromResult(anomalies);

            // 1. Valeurs aberrantes statistiques par catégorie
            DetectOutliersByCategory(elements, anomalies);

            // 2. Anomalies structurelles (éléments sans ID, sans niveau, sans matériau)
            DetectStructuralAnomalies(elements, anomalies);

            // 3. Concentration d'échecs sur une même règle
            if (results != null && results.Count > 0)
                DetectRuleConcentrationAnomalies(results, anomalies);

            return Task.FromResult(anomalies);
        }

        /// <summary>
        /// Détecte les valeurs aberrantes via IQR (Interquartile Range) par catégorie.
        /// </summary>
        private void DetectOutliersByCategory(List<BimElement> elements, List<Anomaly> anomalies)
        {
            // Elements with a null category are pooled under "Unknown" and compared with each
            // other as one population.
            foreach (var group in elements.GroupBy(e => e.Category ?? "Unknown"))
            {
                // This size check counts every element, but only those with a positive area or
                // volume reach the IQR step, which repeats the five-value minimum for each
                // measure.
                if (group.Count() < 5) continue; // Pas assez d'échantillons pour IQR

                // Area outliers
                var areaValues = new List<KeyValuePair<string, double>>();
                var volumeValues = new List<KeyValuePair<string, double>>();

                foreach (var element in group)
                {
                    double area = 0;
                    double volume = 0;

                    // Only Wall, Floor, Slab, Column and Roof supply Area and Volume here; every
                    // other type stays at zero and is dropped by the positive checks below, so
                    // Beams, Doors and Windows are never tested for outliers.
                    if (element is Wall wall) { area = wall.Area; volume = wall.Volume; }
                    else if (element is Floor floor) { area = floor.Area; volume = floor.Volume; }
                    else if (element is Slab slab) { area = slab.Area; volume = slab.Volume; }
                    else if (element is Column column) { area = column.Area; volume = column.Volume; }
                    else if (element is Roof roof) { area = roof.Area; volume = roof.Volume; }

                    // Zero and negative values are left out rather than treated as data; the
                    // element Id is the key, and may be null.
                    if (area > 0) areaValues.Add(new KeyValuePair<string, double>(element.Id, area));
                    if (volume > 0) volumeValues.Add(new KeyValuePair<string, double>(element.Id, volume));
                }

                DetectIqrOutliers(areaValues, group.Key, "Area", anomalies);
                DetectIqrOutliers(volumeValues, group.Key, "Volume", anomalies);
            }
        }

        /// <summary>
        /// Applique la méthode IQR pour détecter les valeurs aberrantes.
        /// </summary>
        private void DetectIqrOutliers(
            List<KeyValuePair<string, double>> values,
            string category,
            string paramName,
            List<Anomaly> anomalies)
        {
            if (values.Count < 5) return;

            var sorted = values.OrderBy(v => v.Value).ToList();
            int n = sorted.Count;

            // Quartiles are taken by index, not interpolated: for the sorted values 10, 11, 12,
            // 13, 14, 15, 16, 100 (n = 8), q1 is sorted[2] = 12 and q3 is sorted[6] = 16, so the
            // IQR is 4, the fences are 6 and 22, and only 100 is flagged.
            double q1 = sorted[n / 4].Value;
            double q3 = sorted[(3 * n) / 4].Value;
            double iqr = q3 - q1;

            // When the quartile values are equal, the IQR is zero and nothing is flagged, even a
            // value far from the rest.
            if (iqr <= 0) return; // Pas de dispersion

            double lowerBound = q1 - IqrMultiplier * iqr;
            double upperBound = q3 + IqrMultiplier * iqr;

            // Iterating the unsorted list keeps anomalies in the element order of the category
            // group.
            foreach (var item in values)
            {
                if (item.Value < lowerBound || item.Value > upperBound)
                {
                    // Low values get severity 0.7 and high ones 0.5, so an unusually small
                    // quantity ranks above an unusually large one; area and volume anomalies for
                    // one element differ by the parameter name in their Id.
                    string direction = item.Value < lowerBound ? "anormalement faible" : "anormalement élevé(e)";
                    anomalies.Add(new Anomaly
                    {
                        Id = $"OUTLIER_{category}_{paramName}_{item.Key}",
                        Type = "StatisticalOutlier",
                        Description = $"{paramName} {direction} pour {category} ({item.Value:F2}, " +
                                      $"plage attendue [{lowerBound:F2} — {upperBound:F2}])",
                        ElementId = item.Key,
                        Category = category,
                        Severity = item.Value < lowerBound ? 0.7 : 0.5
                    });
                }
            }
        }

        /// <summary>
        /// Détecte les anomalies structurelles (éléments sans ID, sans niveau, sans matériau assigné).
        /// </summary>
        private void DetectStructuralAnomalies(List<BimElement> elements, List<Anomaly> anomalies)
        {
            // The checks are independent, so one element can yield up to three structural
            // anomalies: missing ID, missing level and missing material.
            foreach (var element in elements)
            {
                // Element without unique ID
                if (string.IsNullOrEmpty(element.Id))
                {
                    // The N format gives 32 hex digits after the 13-character prefix; cutting to
                    // 30 keeps 17 of them as a random suffix, and 1.0 is the highest severity used
                    // in this class.
                    anomalies.Add(new Anomaly
                    {
                        Id = $"STRUCT_NO_ID_{Guid.NewGuid():N}".Substring(0, 30),
                        Type = "StructuralAnomaly",
                        Description = "Élément sans identifiant unique",
                        ElementId = "",
                        Category = element.Category ?? "Unknown",
                        Severity = 1.0
                    });
                }

                // Element without level/storey
                if (string.IsNullOrEmpty(element.Level))
                {
                    // When the element also lacks an ID, this Id is the bare prefix, so several
                    // such anomalies can carry the same Id.
                    anomalies.Add(new Anomaly
                    {
                        Id = $"STRUCT_NO_LEVEL_{element.Id}",
                        Type = "StructuralAnomaly",
                        Description = "Élément sans niveau assigné",
                        ElementId = element.Id ?? "",
                        Category = element.Category ?? "Unknown",
                        Severity = 0.6
                    });
                }

                // Structural elements without material
                if (element is Wall || element is Floor || element is Slab ||
                    element is Column || element is Beam || element is Roof)
                {
                    // Beam is checked for material here though it has no area or volume in the
                    // outlier pass; types outside these six are never checked for material.
                    string material = null;
                    if (element is Wall w) material = w.Material;
                    else if (element is Floor f) material = f.Material;
                    else if (element is Slab s) material = s.Material;
                    else if (element is Column c) material = c.Material;
                    else if (element is Beam b) material = b.Material;
                    else if (element is Roof r) material = r.Material;

                    if (string.IsNullOrEmpty(material))
                    {
                        anomalies.Add(new Anomaly
                        {
                            Id = $"STRUCT_NO_MATERIAL_{element.Id}",
                            Type = "StructuralAnomaly",
                            Description = $"Élément {element.Category} sans matériau assigné",
                            ElementId = element.Id ?? "",
                            Category = element.Category ?? "Unknown",
                            Severity = 0.5
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Détecte les concentrations d'échecs sur une même règle.
        /// </summary>
        private void DetectRuleConcentrationAnomalies(
            List<RuleResult> results,
            List<Anomaly> anomalies)
        {
            // Only invalid results count; valid ones never add to any total.
            var failedResults = results.Where(r => !r.IsValid).ToList();
            if (failedResults.Count == 0) return;

            // Group by rule ID
            var ruleFailureCounts = new Dictionary<string, int>();
            foreach (var result in failedResults)
            {
                // A null RuleId is counted under "Unknown", merging all such results into one
                // bucket.
                string ruleId = result.RuleId ?? "Unknown";
                if (!ruleFailureCounts.ContainsKey(ruleId))
                    ruleFailureCounts[ruleId] = 0;

                // Count failed elements from the result
                int failedCount = result.FailedElementIds != null && result.FailedElementIds.Count > 0
                    ? result.FailedElementIds.Count
                    : 1;
                // A failed result with no listed element IDs still counts as one failure, so every
                // failed result adds at least one to its rule's total.
                ruleFailureCounts[ruleId] += failedCount;
            }

            // Detect if one rule dominates (>50% of all failures)
            int totalFailures = ruleFailureCounts.Values.Sum();
            if (totalFailures == 0) return;

            foreach (var kvp in ruleFailureCounts)
            {
                double percentage = (double)kvp.Value / totalFailures;
                // Both conditions must hold: with 6 failures on rule A and 4 on rule B, A has 60%
                // of 10 and more than five, so it is flagged; 3 against 1 is 75% but too few
                // failures. Because the test is above half, at most one rule can be flagged per
                // call.
                if (percentage > 0.50 && kvp.Value > 5)
                {
                    // The rule ID is both the Id suffix and the Category, and ElementId is empty
                    // because the finding concerns a rule, not one element.
                    anomalies.Add(new Anomaly
                    {
                        Id = $"CONC_{kvp.Key}",
                        Type = "ErrorConcentration",
                        Description = $"Concentration d'erreurs sur la règle {kvp.Key} " +
                                      $"({kvp.Value} erreurs, {percentage:P0} du total)",
                        ElementId = "",
                        Category = kvp.Key,
                        Severity = 0.8
                    });
                }
            }
        }
    }
}
