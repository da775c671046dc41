/*
 * Builds a health dashboard for a BIM model from the element list and three validation sources:
 * internal checks, advanced rules and charter compliance. BuildDashboard first flattens every
 * source into one list of check entries. Each weighted domain then selects its entries by check-ID
 * prefix from the mapping table and scores them. Later builders read that same list or the raw
 * report to produce top issues, recommendations, per-category health, geometric indicators and
 * data-quality indicators. The two static tables are shared read-only state: the weights decide
 * the global score, and the mapping decides which domain a check ID belongs to. EnrichWithTrend is
 * a separate step, run after BuildDashboard, that compares the resulting global score with an
 * earlier snapshot and writes the trend and alerts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelriLix.Core.Abstractions;
using MelriLix.Core.Models;
using MelriLix.Core.Rules;

namespace MelriLix.Core.Services
{
    /// <summary>
    /// Compile les résultats de toutes les validations en un tableau de bord de santé du modèle BIM.
    /// Calcule les scores par domaine, identifie les problèmes critiques, et produit des recommandations.
    /// </summary>
    public class ModelHealthDashboardService : IModelHealthDashboardService
    {
        /// <summary>
        /// Pondération des domaines pour le calcul du score global.
        /// Géométrie (25%) et Quantitatifs (25%) sont les plus importants pour un métré fiable.
        /// </summary>
        private static readonly Dictionary<string, double> DomainWeights = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase)
        {
            { "Géométrie", 0.25 },
            { "Nommage", 0.10 },
            { "Classification", 0.15 },
            { "Quantitatifs", 0.25 },
            { "Conformité", 0.15 },
            { "Cohérence", 0.10 }
        };

        /// <summary>
        /// Mapping des checkId vers les domaines.
        /// </summary>
        private static readonly Dictionary<string, List<string>> DomainCheckMapping = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase)
        {
            { "Géométrie", new List<string> { "GEOM", "VOLCONSIST", "AREACONSIST", "RANGE", "SPATIAL_CONFLICT", "BBOX_OVERLAP",
                                               "IFC_GEOREF", "SHARED_COORDS", "IFC_GEOM_REPR", "DOOR_SWING_CLASH" } },
            { "Nommage", new List<string> { "NAME", "CHARTER_NAMING_FAMILY", "CHARTER_NAMING_TYPE", "CHARTER_LEVEL_NAMING", "CHARTER_FORBIDDEN_FAM" } },
            { "Classification", new List<string> { "CAT", "CLASS", "CAT_CORRECT", "IFC_SCHEMA", "IFC_SPATIAL", "IFC_OPENING", "PROXY", "INPLACE",
                                                     "IFC_PROJECT_INFO", "IFC_CLASSIFICATION", "IFC_UNITS", "IFC_PSET", "IFC_MVD" } },
            { "Quantitatifs", new List<string> { "PARAM_", "DBLCOUNT_ID", "DBLCOUNT_RATIO", "DBLCOUNT_IDENT", "DUP", "UNIT", "PHASE" } },
            { "Conformité", new List<string> { "CHARTER_LOD", "CHARTER_SHARED_PARAMS", "CHARTER_MATERIAL", "CHARTER_WORKSET", "CHARTER_DTU_ROOF", "CHARTER_LEVEL_ASSIGN", "CHARTER_FILE_NAMING" } },
            { "Cohérence", new List<string> { "LEVEL", "LEVEL_ELEV_ALIGN", "WORKSET", "ROOM_CLOSED", "WALL_ROOMBOUND", "DOOR_WIN_HOST", "MEP_SLOPE", "MEP_RESERVATIONS", "MEP_SPACE_ROOM", "DISCIPLINE_CONSISTENCY",
                                                      "STR_ARQ_DIM", "CROSSDISC_DUP", "REVIT_LINKS" } }
        };

        /// <summary>
        /// Construit un tableau de bord de santé complet à partir de tous les résultats de validation.
        /// </summary>
        public ModelHealthDashboard BuildDashboard(
            List<BimElement> elements,
            ValidationReport validationReport,
            List<RuleResult> ruleResults,
            CharterComplianceReport charterReport,
            string modelPath)
        {
            // Only elements is mandatory. The three reports and the model path may be null, and a
            // null report contributes no check entries.
            if (elements == null) throw new ArgumentNullException(nameof(elements));

            // TotalElements also serves further down as the denominator for the element penalty,
            // the critical clash rate and the classification rate.
            var dashboard = new ModelHealthDashboard
            {
                ModelPath = modelPath,
                TotalElements = elements.Count
            };

            // Collecter tous les checks avec leur ID et statut
            var allChecks = new List<DashboardCheckEntry>();

            // Validation interne (CheckResult)
            if (validationReport != null)
            {
                // Each internal check becomes one entry whose failure count is its number of
                // detail rows. A check with null details records 0 failures.
                foreach (var check in validationReport.Checks)
                {
                    allChecks.Add(new DashboardCheckEntry
                    {
                        CheckId = check.CheckId,
                        IsValid = check.IsValid,
                        FailedCount = check.Details?.Count ?? 0,
                        Message = check.Message
                    });
                }
            }

            // Validation avancée (RuleResult)
            if (ruleResults != null)
            {
                foreach (var rule in ruleResults)
                {
                    // The RULE_ prefix keeps rule IDs apart from internal and charter IDs. No
                    // prefix in the domain mapping begins with RULE, so these entries feed the top
                    // issues and the failed-check list but no domain score, and ResolveDomain
                    // files them under Autre.
                    allChecks.Add(new DashboardCheckEntry
                    {
                        CheckId = "RULE_" + rule.RuleId,
                        IsValid = rule.IsValid,
                        FailedCount = rule.FailedElementIds?.Count ?? 0,
                        Message = rule.Message
                    });
                }
            }

            // Charter compliance
            if (charterReport != null)
            {
                foreach (var result in charterReport.Results)
                {
                    // Charter results use IsCompliant as their validity flag, so from here on a
                    // non-compliant charter item counts exactly like a failed check.
                    allChecks.Add(new DashboardCheckEntry
                    {
                        CheckId = result.CheckId,
                        IsValid = result.IsCompliant,
                        FailedCount = result.Details?.Count ?? 0,
                        Message = result.Message
                    });
                }
            }

            // Calculer les scores par domaine
            foreach (var kvp in DomainWeights)
            {
                // Iterating the weights table rather than the mapping means only weighted domains
                // get a score. The weights 0.25, 0.10, 0.15, 0.25, 0.15 and 0.10 sum to 1.0, so
                // the weighted global score stays within 0 to 100.
                var domainName = kvp.Key;
                var weight = kvp.Value;

                // Trouver les checks de ce domaine
                var prefixes = DomainCheckMapping.ContainsKey(domainName) ? DomainCheckMapping[domainName] : new List<string>();
                // Matching is by case-insensitive prefix, so PARAM_ covers every PARAM_xxx check
                // and CAT also catches CAT_CORRECT. An ID that starts with prefixes from two
                // domains is counted in both domain scores.
                var domainChecks = allChecks.Where(c =>
                    prefixes.Any(p => c.CheckId.StartsWith(p, StringComparison.OrdinalIgnoreCase))
                ).ToList();

                double score;
                int issueCount;

                // A domain with no matching entries scores 100 with no issues, so it adds its full
                // weight to the global score instead of pulling it down.
                if (domainChecks.Count == 0)
                {
                    score = 100; // Pas de checks pour ce domaine = score parfait (non applicable)
                    issueCount = 0;
                }
                else
                {
                    var passed = domainChecks.Count(c => c.IsValid);
                    var total = domainChecks.Count;
                    // Each failed entry adds its failure count, or 1 when it reported no details,
                    // so a failing check never contributes zero issues to the domain.
                    issueCount = domainChecks.Where(c => !c.IsValid).Sum(c => c.FailedCount > 0 ? c.FailedCount : 1);

                    // Score = ratio de checks passés, moins une pénalité selon le ratio d'éléments en anomalie
                    var checkScore = (double)passed / total * 100;
                    // Example: 4 checks with 3 passing give 75. If the failed one has 12 details
                    // and the model has 200 elements, the penalty is 12/200×100 = 6, so the score
                    // is 69.0 (Moyen). With 100 issues the raw penalty of 50 is capped at 30,
                    // giving 45. A model with no elements gets no penalty.
                    var elementPenalty = elements.Count > 0
                        ? Math.Min(30, (double)issueCount / elements.Count * 100) // Max 30 points de pénalité
                        : 0;
                    // The score is clamped at 0 and rounded to one decimal before labelling, so
                    // the label thresholds see the rounded value.
                    score = Math.Max(0, Math.Round(checkScore - elementPenalty, 1));
                }

                string label, color;
                GetScoreLabels(score, out label, out color);

                // DomainScores must be filled at this point, because the global score, the
                // recommendations and their impact estimates all read these entries.
                dashboard.DomainScores.Add(new DomainScore
                {
                    Domain = domainName,
                    Score = score,
                    Label = label,
                    Color = color,
                    Weight = weight,
                    IssueCount = issueCount
                });
            }

            // Score global pondéré
            double globalScore = 0;
            foreach (var ds in dashboard.DomainScores)
            {
                // Example: five domains at 100 contribute 0.75×100 = 75, and Géométrie at 68 adds
                // 0.25×68 = 17, giving 92.0 (Excellent).
                globalScore += ds.Score * ds.Weight;
            }
            dashboard.GlobalScore = Math.Round(globalScore, 1);
            string globalLabel, globalColor;
            GetScoreLabels(dashboard.GlobalScore, out globalLabel, out globalColor);
            dashboard.GlobalLabel = globalLabel;
            dashboard.GlobalColor = globalColor;

            // Top Issues (les corrections les plus impactantes)
            var failedChecks = allChecks.Where(c => !c.IsValid).OrderByDescending(c => c.FailedCount).ToList();
            // The ten failed entries with the most failures become top issues. Ties keep their
            // collection order because OrderByDescending is a stable sort.
            foreach (var check in failedChecks.Take(10))
            {
                // The domain comes from ResolveDomain's first prefix hit, so RULE_ entries and
                // unmapped IDs show as Autre.
                var domain = ResolveDomain(check.CheckId);
                // More than 10 failures is Élevé, 4 to 10 is Moyen, and 0 to 3 is Faible. Unlike
                // the domain issue count, an entry with no details keeps 0 here and lands in
                // Faible.
                dashboard.TopIssues.Add(new HealthIssue
                {
                    Domain = domain,
                    Severity = check.FailedCount > 10 ? "Élevé" : check.FailedCount > 3 ? "Moyen" : "Faible",
                    Description = check.Message,
                    AffectedCount = check.FailedCount,
                    ImpactDescription = GetImpactDescription(domain, check.FailedCount)
                });
            }

            // Recommandations générées automatiquement
            dashboard.Recommendations = BuildRecommendations(dashboard.DomainScores, failedChecks);

            // Category Health
            dashboard.CategoryHealth = BuildCategoryHealth(elements, validationReport);

            // Indicateurs géométriques détaillés
            dashboard.GeometricQuality = BuildGeometricQualityMetrics(elements, validationReport);

            // Indicateurs qualité des données
            dashboard.DataQuality = BuildDataQualityMetrics(elements, allChecks, validationReport, charterReport);

            return dashboard;
        }

        /// <summary>
        /// Enrichit le tableau de bord avec la tendance par rapport au snapshot précédent.
        /// </summary>
        public static void EnrichWithTrend(ModelHealthDashboard dashboard, AnalysisSnapshot previousSnapshot, int currentErrors)
        {
            // Without a previous snapshot nothing is written, and ScoreTrend and Alerts stay as
            // BuildDashboard left them.
            if (dashboard == null || previousSnapshot == null) return;

            var previousScore = previousSnapshot.QualityScore;
            var currentScore = dashboard.GlobalScore;
            // Delta is rounded to one decimal before the thresholds are tested, so a raw change of
            // −1.04 becomes −1.0 and counts as Stable.
            var delta = Math.Round(currentScore - previousScore, 1);

            var previousErrors = previousSnapshot.TotalErrors;
            // currentErrors comes from the caller rather than from the dashboard, and it is
            // compared as given with the snapshot's TotalErrors.
            var errorDelta = currentErrors - previousErrors;

            string direction;
            // A rise of more than one point is Amélioration and a fall of more than one point is
            // Régression. Any change within ±1 inclusive is Stable.
            if (delta > 1) direction = "Amélioration";
            else if (delta < -1) direction = "Régression";
            else direction = "Stable";

            // The trend stores both scores and both error counts, so the display can show the raw
            // values next to the deltas.
            dashboard.ScoreTrend = new ScoreTrend
            {
                PreviousScore = previousScore,
                CurrentScore = currentScore,
                Delta = delta,
                Direction = direction,
                PreviousDate = previousSnapshot.Date,
                PreviousErrors = previousErrors,
                CurrentErrors = currentErrors,
                ErrorDelta = errorDelta
            };

            // Alertes automatiques
            dashboard.Alerts = new List<HealthAlert>();

            // The alert list is replaced on each call, so alerts from an earlier enrichment do not
            // accumulate. Example: a previous 80 and current 72.5 give −7.5 and a high alert. A −3
            // gives only the medium alert, because the else branch runs only when the first test
            // fails, and exactly −5 also lands there.
            if (delta < -5)
            {
                dashboard.Alerts.Add(new HealthAlert
                {
                    Severity = "Élevé",
                    Title = "Régression significative du score qualité",
                    Message = $"Le score est passé de {previousScore:F0} à {currentScore:F0} ({delta:+0.0;-0.0} points) " +
                              $"depuis l'analyse du {previousSnapshot.Date:dd/MM/yyyy HH:mm}. " +
                              "Vérifier les modifications récentes du modèle."
                });
            }
            else if (delta < -1)
            {
                dashboard.Alerts.Add(new HealthAlert
                {
                    Severity = "Moyen",
                    Title = "Légère régression du score qualité",
                    Message = $"Score : {previousScore:F0} → {currentScore:F0} ({delta:+0.0;-0.0} points)"
                });
            }

            // This alert is independent of the trend: any score under 50 adds a critical alert,
            // even when the score has improved.
            if (currentScore < 50)
            {
                dashboard.Alerts.Add(new HealthAlert
                {
                    Severity = "Critique",
                    Title = "Score qualité critique",
                    Message = $"Le score global ({currentScore:F0}/100) est inférieur au seuil critique de 50. " +
                              "Le modèle nécessite une revue complète avant livraison."
                });
            }

            // The test is skipped when there were no previous errors, which also avoids dividing
            // by zero. Example: going from 40 to 50 errors is +25%, above the 20% threshold, so it
            // raises an alert; going from 40 to 48 is exactly 20% and does not.
            if (previousErrors > 0 && errorDelta > 0)
            {
                var errorIncrease = (double)errorDelta / previousErrors * 100;
                if (errorIncrease > 20)
                {
                    dashboard.Alerts.Add(new HealthAlert
                    {
                        Severity = "Élevé",
                        Title = "Augmentation significative des erreurs",
                        Message = $"Nombre d'erreurs : {previousErrors} → {currentErrors} (+{errorDelta}, +{errorIncrease:F0}%). " +
                                  "Identifier les éléments ajoutés/modifiés responsables."
                    });
                }
            }

            // This alert can appear together with the critical one; for example, a move from 30 to
            // 45 yields both.
            if (delta > 10)
            {
                dashboard.Alerts.Add(new HealthAlert
                {
                    Severity = "Info",
                    Title = "Amélioration notable du score qualité",
                    Message = $"Score : {previousScore:F0} → {currentScore:F0} (+{delta:F0} points). Bonne progression !"
                });
            }
        }

        #region Geometric Quality Builder

        /// <summary>
        /// Construit les indicateurs géométriques détaillés à partir des résultats de validation.
        /// </summary>
        private static GeometricQualityMetrics BuildGeometricQualityMetrics(
            List<BimElement> elements,
            ValidationReport validationReport)
        {
            var metrics = new GeometricQualityMetrics();

            // Catégories géométriques (avec dimensions physiques)
            var geometricCategories = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "walls", "floors", "slabs", "roofs", "columns", "beams"
            };

            // Only elements whose category is one of the six names, compared case-insensitively,
            // are counted. Elements with another or missing category are ignored by these metrics.
            var geometricElements = elements.Where(e =>
                !string.IsNullOrEmpty(e.Category) && geometricCategories.Contains(e.Category)
            ).ToList();

            metrics.TotalGeometricElements = geometricElements.Count;

            // Compter les éléments avec géométrie valide (Area > 0 ou Volume > 0)
            int validGeomCount = 0;
            foreach (var element in geometricElements)
            {
                bool hasArea = false;
                bool hasVolume = false;

                // Typed elements are judged by their own properties: positive area or volume,
                // except beams, which count only when their length is positive.
                if (element is Wall w) { hasArea = w.Area > 0; hasVolume = w.Volume > 0; }
                else if (element is Floor fl) { hasArea = fl.Area > 0; hasVolume = fl.Volume > 0; }
                else if (element is Slab sl) { hasArea = sl.Area > 0; hasVolume = sl.Volume > 0; }
                else if (element is Roof r) { hasArea = r.Area > 0; hasVolume = r.Volume > 0; }
                else if (element is Column c) { hasArea = c.Area > 0; hasVolume = c.Volume > 0; }
                else if (element is Beam b) { hasArea = b.Length > 0; }
                else
                {
                    // Vérifier dans les paramètres génériques
                    if (element.Parameters.TryGetValue("Area", out var areaObj) && areaObj is double areaVal)
                        if (areaVal > 0) hasArea = true;
                    // Like the Area test above, this fallback covers elements in a geometric
                    // category that are of none of the typed classes. Only boxed double values
                    // count, so an int or string parameter leaves the flag false.
                    if (element.Parameters.TryGetValue("Volume", out var volObj) && volObj is double volVal)
                        if (volVal > 0) hasVolume = true;
                }

                if (hasArea || hasVolume) validGeomCount++;
            }

            metrics.ValidGeometricElements = validGeomCount;
            metrics.InvalidGeometryCount = metrics.TotalGeometricElements - validGeomCount;
            // With no geometric elements the valid rate is 100, not 0. Example: 40 geometric
            // elements with 36 valid give 90.0 and 4 invalid.
            metrics.ValidObjectRate = metrics.TotalGeometricElements > 0
                ? Math.Round((double)validGeomCount / metrics.TotalGeometricElements * 100, 1)
                : 100;

            // Analyser les résultats de validation pour clashs et doublons
            if (validationReport != null)
            {
                // Checks de collision/conflit spatial
                var clashCheckIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                {
                    "BBOX_OVERLAP", "SPATIAL_CONFLICT", "MEP_RESERVATIONS", "DOOR_SWING_CLASH"
                };

                // Checks critiques (clash certain)
                var criticalClashIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                {
                    "MEP_RESERVATIONS", "BBOX_OVERLAP"
                };

                // Checks de doublon
                var duplicateIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                {
                    "DUP", "DBLCOUNT_IDENT", "CROSSDISC_DUP"
                };

                // Only internal validation checks are read here, so rule and charter results add
                // nothing to clash or duplicate counts. IDs are matched exactly, not by prefix.
                foreach (var check in validationReport.Checks)
                {
                    // Passing checks, and failed checks without details, add nothing to the
                    // counts.
                    if (check.IsValid || check.Details == null) continue;

                    var failCount = check.Details.Count;

                    if (clashCheckIds.Contains(check.CheckId))
                        metrics.ClashCount += failCount;
                    // MEP_RESERVATIONS and BBOX_OVERLAP sit in both sets, so their failures count
                    // once in ClashCount and again in CriticalClashCount.
                    if (criticalClashIds.Contains(check.CheckId))
                        metrics.CriticalClashCount += failCount;
                    if (duplicateIds.Contains(check.CheckId))
                        metrics.DuplicateCount += failCount;
                }
            }

            // Taux de clash critiques
            metrics.CriticalClashRate = elements.Count > 0
                ? Math.Round((double)metrics.CriticalClashCount / elements.Count * 100, 2)
                : 0;

            // The critical clash rate computed above is per element of the whole model, not per
            // geometric element, with two decimals: 3 critical failures over 600 elements give
            // 0.5.
            return metrics;
        }

        #endregion

        #region Data Quality Builder

        /// <summary>
        /// Construit les indicateurs qualité des données à partir des résultats de validation.
        /// </summary>
        private static DataQualityMetrics BuildDataQualityMetrics(
            List<BimElement> elements,
            List<DashboardCheckEntry> allChecks,
            ValidationReport validationReport,
            CharterComplianceReport charterReport)
        {
            var metrics = new DataQualityMetrics();
            metrics.TotalElements = elements.Count;

            // --- Completion rate des champs obligatoires ---
            // Analyser les checks de paramètres requis
            var paramChecks = allChecks.Where(c =>
                c.CheckId.StartsWith("PARAM_", StringComparison.OrdinalIgnoreCase)
            ).ToList();

            // Each PARAM_ entry counts as one required field however many elements failed it, so
            // the completion rate is a share of passing checks, not of filled element values.
            // Example: 8 PARAM_ checks with 6 passing give 75.0.
            if (paramChecks.Count > 0)
            {
                // Chaque check PARAM_ concerne un paramètre requis
                int filledChecks = paramChecks.Count(c => c.IsValid);
                metrics.TotalRequiredFields = paramChecks.Count;
                metrics.FilledRequiredFields = filledChecks;
                metrics.FieldCompletionRate = paramChecks.Count > 0
                    ? Math.Round((double)filledChecks / paramChecks.Count * 100, 1)
                    : 100;
            }
            else
            {
                metrics.TotalRequiredFields = 0;
                metrics.FilledRequiredFields = 0;
                metrics.FieldCompletionRate = 100; // Pas de checks = pas de champ obligatoire = OK
            }

            // --- Taux d'éléments sans matériau ---
            int noMaterialCount = 0;
            foreach (var element in elements)
            {
                bool hasMaterial = false;

                // Type and material are tested together in each condition. A wall, floor, slab,
                // roof, column or beam with a blank Material property therefore falls through the
                // chain to the generic parameter lookup below.
                if (element is Wall w && !string.IsNullOrWhiteSpace(w.Material)) hasMaterial = true;
                else if (element is Floor fl && !string.IsNullOrWhiteSpace(fl.Material)) hasMaterial = true;
                else if (element is Slab sl && !string.IsNullOrWhiteSpace(sl.Material)) hasMaterial = true;
                else if (element is Roof r && !string.IsNullOrWhiteSpace(r.Material)) hasMaterial = true;
                else if (element is Column c && !string.IsNullOrWhiteSpace(c.Material)) hasMaterial = true;
                else if (element is Beam b && !string.IsNullOrWhiteSpace(b.Material)) hasMaterial = true;
                else
                {
                    // Vérifier dans les paramètres génériques
                    foreach (var key in new[] { "Material", "Matériau", "MaterialName" })
                    {
                        // A value under any of the three keys counts if its ToString text is not
                        // blank. Unlike the area test, the value may be of any type.
                        if (element.Parameters.TryGetValue(key, out var val) && val != null)
                        {
                            if (!string.IsNullOrWhiteSpace(val.ToString()))
                            {
                                hasMaterial = true;
                                break;
                            }
                        }
                    }
                }

                // Elements of every category are counted here, not only the geometric ones.
                if (!hasMaterial) noMaterialCount++;
            }

            metrics.ElementsWithoutMaterial = noMaterialCount;

            // --- EIR Compliance ---
            var eirCheckIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "IFC_PROJECT_INFO", "IFC_CLASSIFICATION", "IFC_UNITS", "IFC_SCHEMA",
                "IFC_SPATIAL", "IFC_GEOREF", "CHARTER_FILE_NAMING", "CHARTER_SHARED_PARAMS",
                "CHARTER_LOD"
            };

            // EIR entries can come from any of the three sources but are matched by exact ID, so a
            // RULE_-prefixed entry never matches. With no EIR entries the rate is 100.
            var eirChecks = allChecks.Where(c => eirCheckIds.Contains(c.CheckId)).ToList();
            metrics.TotalEirChecks = eirChecks.Count;
            metrics.PassedEirChecks = eirChecks.Count(c => c.IsValid);
            metrics.EirComplianceRate = eirChecks.Count > 0
                ? Math.Round((double)metrics.PassedEirChecks / eirChecks.Count * 100, 1)
                : 100;

            // --- Taux de classification ---
            var classCheck = allChecks.FirstOrDefault(c =>
                string.Equals(c.CheckId, "IFC_CLASSIFICATION", StringComparison.OrdinalIgnoreCase)
            );

            // Only the first entry with this ID is used when several sources report it.
            if (classCheck != null && classCheck.IsValid)
            {
                // Classification valide = tous les éléments sont classés
                metrics.ClassifiedElementCount = elements.Count;
                metrics.ClassificationRate = 100;
            }
            else if (classCheck != null)
            {
                // Check échoué: estimer le nombre d'éléments classifiés
                metrics.ClassifiedElementCount = Math.Max(0, elements.Count - classCheck.FailedCount);
                // The classified count is estimated as the element count minus the check's failure
                // count, clamped at zero. Example: 500 elements and 120 failures give 380
                // classified, a rate of 76.0.
                metrics.ClassificationRate = elements.Count > 0
                    ? Math.Round((double)metrics.ClassifiedElementCount / elements.Count * 100, 1)
                    : 0;
            }
            else
            {
                // Pas de check de classification = non applicable
                metrics.ClassifiedElementCount = 0;
                // Unlike the other rates, a missing check yields 0 rather than 100.
                metrics.ClassificationRate = 0;
            }

            return metrics;
        }

        #endregion

        #region Helper Methods

        /// <summary>
        /// Détermine le label et la couleur en fonction du score (0-100).
        /// </summary>
        private static void GetScoreLabels(double score, out string label, out string color)
        {
            // Lower bounds are inclusive: 90 is Excellent, 75 is Bon, 50 is Moyen and 49.9 is
            // Faible. The colour strings are eight-digit hex values with the alpha byte first.
            if (score >= 90)
            {
                label = "Excellent";
                color = "#FF0E925E"; // Green
            }
            else if (score >= 75)
            {
                label = "Bon";
                color = "#FF2D6FA8"; // Blue
            }
            else if (score >= 50)
            {
                label = "Moyen";
                color = "#FFE86F25"; // Orange
            }
            else
            {
                label = "Faible";
                color = "#FFD13340"; // Red
            }
        }

        /// <summary>
        /// Résout le domaine d'un check à partir de son ID.
        /// </summary>
        internal static string ResolveDomain(string checkId)
        {
            // Returns the first domain with a matching prefix in the dictionary's enumeration
            // order. IDs matching no prefix get Autre.
            foreach (var kvp in DomainCheckMapping)
            {
                foreach (var prefix in kvp.Value)
                {
                    if (checkId.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                        return kvp.Key;
                }
            }
            return "Autre";
        }

        /// <summary>
        /// Génère une description d'impact pour un domaine donné.
        /// </summary>
        private static string GetImpactDescription(string domain, int count)
        {
            // Domain names are matched exactly and case-sensitively. Autre and any other value get
            // the generic text.
            switch (domain)
            {
                case "Géométrie":
                    return $"{count} élément(s) avec données géométriques incorrectes — métrés faussés";
                case "Quantitatifs":
                    return $"{count} anomalie(s) quantitative(s) — risque de sur/sous-estimation des coûts";
                case "Classification":
                    return $"{count} problème(s) de classification — échanges IFC compromis";
                case "Conformité":
                    return $"{count} non-conformité(s) charte — reprise de modélisation nécessaire";
                case "Nommage":
                    return $"{count} problème(s) de nommage — difficulté d'exploitation du modèle";
                case "Cohérence":
                    return $"{count} incohérence(s) — fiabilité du modèle réduite";
                default:
                    return $"{count} problème(s) détecté(s)";
            }
        }

        /// <summary>
        /// Génère des recommandations automatiques basées sur les domaines les plus faibles.
        /// </summary>
        private static List<HealthRecommendation> BuildRecommendations(
            List<DomainScore> domainScores,
            List<DashboardCheckEntry> failedChecks)
        {
            var recommendations = new List<HealthRecommendation>();
            // Priority is both the rank shown to the user and the counter that caps the list.
            int priority = 1;

            // Trier les domaines par score croissant
            var weakDomains = domainScores.OrderBy(d => d.Score).ToList();

            // Domains are sorted so the weakest comes first, which gives priority 1 to the lowest
            // score.
            foreach (var domain in weakDomains)
            {
                // A domain at 90 or above is skipped without consuming a priority number.
                if (domain.Score >= 90) continue; // Pas de recommandation si score excellent

                string title, description, impact;

                switch (domain.Domain)
                {
                    case "Géométrie":
                        title = "Corriger les éléments avec géométrie invalide";
                        description = "Vérifier les éléments avec surface ou volume nul/incohérent. " +
                                     "Utiliser la vérification de modèle Revit ou un audit IFC.";
                        // The estimate is what the global score would gain if this domain reached
                        // 100, computed as (100 − score) × weight. Example: Géométrie at 68 with
                        // weight 0.25 gives +8 points.
                        impact = $"+{Math.Round((100 - domain.Score) * domain.Weight, 0)} points sur le score global";
                        break;
                    case "Quantitatifs":
                        title = "Compléter les paramètres quantitatifs manquants";
                        description = "Renseigner Area, Volume, Width, Height pour tous les éléments concernés. " +
                                     "Vérifier l'absence de doublons.";
                        impact = $"+{Math.Round((100 - domain.Score) * domain.Weight, 0)} points sur le score global";
                        break;
                    case "Classification":
                        title = "Harmoniser les classifications IFC";
                        description = "Vérifier les paramètres IfcExportAs et ObjectType pour chaque catégorie.";
                        impact = $"+{Math.Round((100 - domain.Score) * domain.Weight, 0)} points sur le score global";
                        break;
                    case "Conformité":
                        title = "Mettre le modèle en conformité avec la charte BIM";
                        description = "Corriger les nommages de familles/types, compléter les paramètres partagés, " +
                                     "vérifier le LOD en fonction de la phase projet.";
                        impact = $"+{Math.Round((100 - domain.Score) * domain.Weight, 0)} points sur le score global";
                        break;
                    case "Nommage":
                        title = "Corriger les conventions de nommage";
                        description = "Renommer les familles/types/niveaux selon la convention du projet. " +
                                     "Éviter les noms génériques (Generic, default).";
                        impact = $"+{Math.Round((100 - domain.Score) * domain.Weight, 0)} points sur le score global";
                        break;
                    case "Cohérence":
                        title = "Résoudre les incohérences du modèle";
                        description = "Vérifier les niveaux d'affectation, les murs Room Bounding, " +
                                     "les portes/fenêtres orphelines, et les worksets.";
                        impact = $"+{Math.Round((100 - domain.Score) * domain.Weight, 0)} points sur le score global";
                        break;
                    default:
                        // This case applies to domain names with no case above, and it gets no
                        // numeric estimate.
                        title = $"Améliorer le domaine {domain.Domain}";
                        description = $"Score actuel : {domain.Score:F0}/100";
                        impact = "Impact non quantifié";
                        break;
                }

                recommendations.Add(new HealthRecommendation
                {
                    Priority = priority++,
                    Title = title,
                    Description = description,
                    EstimatedImpact = impact,
                    Domain = domain.Domain
                });

                // The test runs after the increment, so the loop stops once five recommendations
                // have been added.
                if (priority > 5) break; // Max 5 recommandations
            }

            return recommendations;
        }

        /// <summary>
        /// Construit le tableau de santé par catégorie.
        /// </summary>
        private static List<CategoryHealth> BuildCategoryHealth(
            List<BimElement> elements,
            ValidationReport validationReport)
        {
            // Categories are grouped case-insensitively, so Walls and walls share one row, and
            // elements with a blank category are left out.
            var categoryHealthList = new List<CategoryHealth>();

            // Grouper les éléments par catégorie
            var categories = elements
                .Where(e => !string.IsNullOrEmpty(e.Category))
                .GroupBy(e => e.Category, StringComparer.OrdinalIgnoreCase)
                .ToList();

            // Collecter les IDs d'éléments avec erreurs
            var errorIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Errors come only from the internal validation report, so rule and charter failures
            // do not mark elements here. The set counts an element once however many checks
            // flagged it.
            if (validationReport != null)
            {
                foreach (var check in validationReport.Checks)
                {
                    if (!check.IsValid && check.Details != null)
                    {
                        foreach (var detail in check.Details)
                        {
                            if (!string.IsNullOrEmpty(detail.ElementId))
                                errorIds.Add(detail.ElementId);
                        }
                    }
                }
            }

            foreach (var group in categories)
            {
                var elementsInCategory = group.ToList();
                // An element with a null Id is looked up as an empty string, which is never in the
                // set because empty IDs are skipped when the set is filled.
                int errorCount = elementsInCategory.Count(e => errorIds.Contains(e.Id ?? ""));

                // Calculer le taux de complétude (éléments avec paramètres valides)
                int withValidParams = 0;
                foreach (var e in elementsInCategory)
                {
                    bool hasValid = false;
                    // The test matches the one used for geometric metrics, plus doors and windows,
                    // which need both width and height positive. Other elements fall back to boxed
                    // double Area or Volume parameters.
                    if (e is Wall wall) hasValid = wall.Area > 0 || wall.Volume > 0;
                    else if (e is Floor floor) hasValid = floor.Area > 0 || floor.Volume > 0;
                    else if (e is Slab slab) hasValid = slab.Area > 0 || slab.Volume > 0;
                    else if (e is Roof roof) hasValid = roof.Area > 0 || roof.Volume > 0;
                    else if (e is Column col) hasValid = col.Area > 0 || col.Volume > 0;
                    else if (e is Beam beam) hasValid = beam.Length > 0;
                    else if (e is Door door) hasValid = door.Width > 0 && door.Height > 0;
                    else if (e is Window win) hasValid = win.Width > 0 && win.Height > 0;
                    else
                    {
                        if (e.Parameters.TryGetValue("Area", out var a) && a is double aVal && aVal > 0)
                            hasValid = true;
                        if (e.Parameters.TryGetValue("Volume", out var v) && v is double vVal && vVal > 0)
                            hasValid = true;
                    }
                    if (hasValid) withValidParams++;
                }

                double completeness = elementsInCategory.Count > 0
                    ? (double)withValidParams / elementsInCategory.Count * 100
                    : 0;

                // Score de santé de la catégorie = 100 - pourcentage d'éléments en erreur
                double healthScore = elementsInCategory.Count > 0
                    ? Math.Max(0, 100 - (double)errorCount / elementsInCategory.Count * 100)
                    : 100;

                // Example: 50 walls with 5 flagged give a health score of 90.0, and if 45 of them
                // have area or volume, completeness is also 90.0. The list is then sorted so the
                // largest categories come first.
                categoryHealthList.Add(new CategoryHealth
                {
                    Category = group.Key,
                    ElementCount = elementsInCategory.Count,
                    ErrorCount = errorCount,
                    HealthScore = Math.Round(healthScore, 1),
                    CompletenessRate = Math.Round(completeness, 1)
                });
            }

            // Trier par nombre d'éléments décroissant
            return categoryHealthList.OrderByDescending(c => c.ElementCount).ToList();
        }

        #endregion

        /// <summary>
        /// Entrée de check pour le tableau de bord (agrège CheckResult, RuleResult, CharterComplianceResult).
        /// </summary>
        private class DashboardCheckEntry
        {
            /// <summary>
            /// This entry is the single shape every source is reduced to. FailedCount holds the
            /// number of detail rows or failed element IDs, or 0 when the source gave none; domain
            /// scoring treats a failed entry with 0 as one issue.
            /// </summary>
            public string CheckId { get; set; }
            public bool IsValid { get; set; }
            public int FailedCount { get; set; }
            public string Message { get; set; }
        }
    }
}
