/*
 * Compares a baseline and a current list of BIM elements and reports each element as added,
 * deleted, modified or unchanged, together with statistics, summaries by discipline, category and
 * level, material changes and area/volume impact. CompareVersionsAsync checks the license and its
 * arguments. CompareVersionsCore then filters both lists and drops repeated Ids. It pairs elements
 * first by equal Id, then by a weighted similarity score within each category, and marks the rest
 * as added or deleted. AnalyzeVersionDelta turns each pair into a VersionDelta; every aggregate is
 * built from those deltas. Merge/split hints are set last. The filter and export methods take a
 * finished result.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using MelriLix.Core.Abstractions;
using MelriLix.Core.Licensing;
using MelriLix.Core.Models;
using Newtonsoft.Json;

namespace MelriLix.Core.Services
{
    /// <summary>
    /// Service de comparaison de versions BIM — cœur du module de suivi de suppression.
    /// Compare un modèle de référence (Baseline) avec un modèle courant (Current)
    /// et produit un delta de changements granulaire (ajouts, suppressions, modifications).
    /// 
    /// <para><b>Algorithme :</b></para>
    /// <list type="number">
    ///   <item>Matching exact par ElementId</item>
    ///   <item>Matching heuristique par catégorie (similarité famille, type, niveau, position)</item>
    ///   <item>Diff propriété par propriété</item>
    ///   <item>Fusion/division heuristique</item>
    /// </list>
    /// 
    /// <para>Modes d'utilisation :</para>
    /// <list type="bullet">
    ///   <item><see cref="CompareVersionsAsync(List{BimElement}, List{BimElement}, VersionComparisonOptions)"/> : comparaison complète de deux jeux d'éléments</item>
    /// </list>
    /// </summary>
    public class ModelComparisonService : IModelComparisonService
    {
        /// <summary>
        /// Only Warning and Info are called on the logger: once when the spatial index fails and
        /// once with the final counts.
        /// </summary>
        private readonly ILogger _logger;
        /// <summary>
        /// Receives the filtered current list when EnableGeometricComparison is on. If building the
        /// index throws, the comparison still goes on and only a warning is added.
        /// </summary>
        private readonly ISpatialIndexer _spatialIndexer;
        private readonly ILicenseManager _licenseManager;

        public ModelComparisonService(
            ILogger logger,
            ISpatialIndexer spatialIndexer,
            ILicenseManager licenseManager)
        {
            _logger = logger;
            _spatialIndexer = spatialIndexer;
            _licenseManager = licenseManager;
        }

        /// <summary>
        /// Compare deux versions d'un projet BIM et retourne un rapport complet
        /// des changements (ajouts, suppressions, modifications).
        /// C'est le cœur du module de suivi de suppression.
        /// PRÉREQUIS : licence valide.
        /// </summary>
        public Task<VersionComparisonResult> CompareVersionsAsync(
            List<BimElement> baseline,
            List<BimElement> current,
            VersionComparisonOptions options)
        {
            // === Security: License and validation ===
            LicenseGuard.EnsureValid(_licenseManager);

            // Both lists are required, but options are not: a null options value falls back to a
            // default VersionComparisonOptions.
            if (baseline == null) throw new ArgumentNullException(nameof(baseline));
            if (current == null) throw new ArgumentNullException(nameof(current));
            options = options ?? new VersionComparisonOptions();

            // The whole comparison runs synchronously on the caller's thread, and the returned
            // Task is already complete. An exception from CompareVersionsCore is thrown by this
            // call itself rather than stored in the task.
            return Task.FromResult(this.CompareVersionsCore(baseline, current, options));
        }

        private VersionComparisonResult CompareVersionsCore(
            List<BimElement> baseline,
            List<BimElement> current,
            VersionComparisonOptions options)
        {
            // Timing starts before filtering, so ComparisonDuration covers every step through
            // merge/split detection.
            var sw = Stopwatch.StartNew();

            // 1. Pré-traitement des éléments
            var filteredBaseline = ApplyFilters(baseline, options);
            // Both sides go through the same filters. An element excluded by a category, level or
            // discipline filter is therefore neither added nor deleted; it is simply absent from
            // the comparison.
            var filteredCurrent = ApplyFilters(current, options);
            // Null labels fall back to "Baseline" and "Current"; the phases are copied as given,
            // even when null.
            var result = new VersionComparisonResult
            {
                BaselineLabel = options.BaselineLabel ?? "Baseline",
                CurrentLabel = options.CurrentLabel ?? "Current",
                ProjectPhaseBaseline = options.ProjectPhaseBaseline,
                ProjectPhaseCurrent = options.ProjectPhaseCurrent
            };

            // 2. Indexation spatiale
            if (options.EnableGeometricComparison)
            {
                try
                {
                    // The index is built over the current side only, and only after filtering.
                    _spatialIndexer.BuildIndex(filteredCurrent);
                }
                catch (Exception ex)
                {
                    _logger.Warning("Index spatial non disponible : " + ex.Message);
                    result.Warnings.Add("Index spatial indisponible — comparaison géométrique limitée.");
                }
            }

            // 3. Pré-dédoublonnage des IDs (Dictionary<string> -> lookup O(1))
            int baselineDuplicates = 0;
            int currentDuplicates = 0;
            // Ids are compared case-insensitively, so "W-1" and "w-1" are duplicates. Only the
            // first occurrence enters the dictionary; later ones are counted and otherwise
            // ignored.
            var baselineDict = BuildIdIndex(filteredBaseline, out baselineDuplicates);
            // The distinct list keeps list order and keeps every element with a null or empty Id.
            // Example: Ids A, a, B, "", "" give a dictionary {A, B} with 1 duplicate and a
            // distinct list of 4 elements.
            var distinctBaselineList = SelectDistinctById(filteredBaseline);

            var currentDict = BuildIdIndex(filteredCurrent, out currentDuplicates);
            var distinctCurrentList = SelectDistinctById(filteredCurrent);

            // The warning appears only when at least one side had a repeated non-empty Id.
            if (baselineDuplicates > 0 || currentDuplicates > 0)
            {
                result.Warnings.Add(
                    $"{baselineDuplicates} doublon(s) d'ID ignoré(s) dans baseline, " +
                    $"{currentDuplicates} dans current — seule la première occurrence par ID est comparée.");
            }

            // Mettre à jour les compteurs "utiles" (distinct) pour le résultat
            result.BaselineElementCount = distinctBaselineList.Count;
            // These counts include elements with an empty Id, even though such elements never
            // enter the matching, added or deleted steps below.
            result.CurrentElementCount = distinctCurrentList.Count;

            // 4. Matching exact par ID
            var matchPool = new List<ElementMatch>();
            // Both sets use the same case-insensitive comparer as the Id dictionaries, so
            // membership checks agree with the lookups in BuildIdIndex.
            var matchedBaselineIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var matchedCurrentIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int exactMatches = 0;

            foreach (var cur in distinctCurrentList)
            {
                // An empty Id cannot be looked up. The second test skips an Id already paired,
                // which keeps each current Id to a single match.
                if (string.IsNullOrEmpty(cur.Id) || matchedCurrentIds.Contains(cur.Id))
                    continue;
                // A current element whose Id is absent from the baseline stays unmatched and may
                // still be paired by the heuristic step.
                if (!baselineDict.TryGetValue(cur.Id, out var baseElement))
                    continue;

                // A match whose fields are all equal is recorded as MatchType.Exact with score 1.
                // Otherwise the real similarity is stored for reporting, and the pair still stays
                // matched by ID whatever its score.
                bool identical = AreElementsEqual(baseElement, cur, options);
                // A non-identical Id pair can have any score, including 0 when its category
                // changed, because CalculateSimilarity returns 0 across categories.
                matchPool.Add(new ElementMatch
                {
                    Baseline = baseElement,
                    Current = cur,
                    Type = identical ? MatchType.Exact : MatchType.Modified,
                    SimilarityScore = identical ? 1.0 : CalculateSimilarity(baseElement, cur, options)
                });
                // Both sets record the same Id because an Id match pairs equal Ids on both sides.
                matchedBaselineIds.Add(cur.Id);
                matchedCurrentIds.Add(cur.Id);
                exactMatches++;
            }

            // 5. Matching heuristique par catégorie (GUID instable)
            int heuristicMatches = 0;
            // Holds the sum of accepted heuristic scores, for the average in the warning and in
            // MatchStats.
            double heuristicScoreSum = 0;
            if (options.EnableHeuristicMatching)
            {
                // Only elements with a non-empty Id that the Id step left unpaired are candidates.
                var unmatchedBaseline = distinctBaselineList
                    .Where(e => !string.IsNullOrEmpty(e.Id) && !matchedBaselineIds.Contains(e.Id))
                    .ToList();
                var unmatchedCurrent = distinctCurrentList
                    .Where(e => !string.IsNullOrEmpty(e.Id) && !matchedCurrentIds.Contains(e.Id))
                    .ToList();

                // Baseline candidates are grouped by category, case-insensitively, and a null
                // category is grouped as "Unknown". A current element is only compared with its
                // own group, which CalculateSimilarity would otherwise reject with 0 anyway.
                var poolByCategory = new Dictionary<string, List<BimElement>>(StringComparer.OrdinalIgnoreCase);
                foreach (var e in unmatchedBaseline)
                {
                    string cat = e.Category ?? "Unknown";
                    if (!poolByCategory.TryGetValue(cat, out var pool))
                    {
                        pool = new List<BimElement>();
                        poolByCategory[cat] = pool;
                    }
                    pool.Add(e);
                }

                // Matching is greedy in current-list order. Each current element takes the best
                // candidate still in its pool, so an earlier element can take a candidate that a
                // later one would have scored higher.
                foreach (var cur in unmatchedCurrent)
                {
                    string cat = cur.Category ?? "Unknown";
                    if (!poolByCategory.TryGetValue(cat, out var pool) || pool.Count == 0)
                        continue;

                    BimElement best = null;
                    // Starting at 0 with a strict comparison means a score must be above 0 and at
                    // least the threshold. On a tie, the first candidate in the pool is kept.
                    double bestScore = 0;
                    foreach (var candidate in pool)
                    {
                        // Within one category group the score is at least 3/13 ≈ 0.23, so the
                        // threshold decides most rejections.
                        double score = CalculateSimilarity(candidate, cur, options);
                        if (score > bestScore && score >= options.HeuristicMatchThreshold)
                        {
                            bestScore = score;
                            best = candidate;
                        }
                    }

                    // If no candidate reaches HeuristicMatchThreshold, the current element stays
                    // unmatched and is later reported as added.
                    if (best == null)
                        continue;

                    matchPool.Add(new ElementMatch
                    {
                        Baseline = best,
                        Current = cur,
                        Type = MatchType.HeuristicMatch,
                        SimilarityScore = bestScore
                    });
                    matchedBaselineIds.Add(best.Id);
                    matchedCurrentIds.Add(cur.Id);
                    // Removing the chosen candidate keeps each baseline element to at most one
                    // heuristic partner.
                    pool.Remove(best);
                    heuristicMatches++;
                    heuristicScoreSum += bestScore;
                }

                // Example: two heuristic pairs scoring 0.80 and 0.70 give the text "score moyen :
                // 0.75"; the number is formatted with the current culture.
                if (heuristicMatches > 0)
                {
                    result.Warnings.Add(
                        $"{heuristicMatches} élément(s) appariés par heuristique (GUID instable) " +
                        $"— score moyen : {heuristicScoreSum / heuristicMatches:F2}");
                }
            }

            // Éléments non appariés : ajouts et suppressions
            foreach (var cur in distinctCurrentList)
            {
                // A current element with an empty Id is never reported as added; it only shows up
                // in CurrentElementCount.
                if (!string.IsNullOrEmpty(cur.Id) && !matchedCurrentIds.Contains(cur.Id))
                {
                    matchPool.Add(new ElementMatch { Current = cur, Type = MatchType.Added, SimilarityScore = 0 });
                }
            }

            foreach (var bas in distinctBaselineList)
            {
                // Likewise, a baseline element with an empty Id is never reported as deleted.
                if (!string.IsNullOrEmpty(bas.Id) && !matchedBaselineIds.Contains(bas.Id))
                {
                    matchPool.Add(new ElementMatch { Baseline = bas, Type = MatchType.Deleted, SimilarityScore = 0 });
                }
            }

            // 6. Diff propriété par propriété
            int unchangedCount = 0;
            // Holds the pairs whose delta came back Unchanged; the discipline, category and level
            // summaries count unchanged elements from this list.
            var unchangedMatches = new List<ElementMatch>();
            // Ignored parameter names are matched case-insensitively; a null list means nothing is
            // ignored.
            var ignoredParams = new HashSet<string>(options.IgnoredParameters ?? new List<string>(), StringComparer.OrdinalIgnoreCase);
            foreach (var match in matchPool)
            {
                // Exact deltas come back as Unchanged and are only counted here. A modified
                // ID match or a heuristic match that shows no change is also counted as unchanged.
                var delta = AnalyzeVersionDelta(match, options, ignoredParams);
                // Only added, deleted and modified deltas are stored, so Deltas never holds an
                // Unchanged entry and every later consumer treats it as the list of changes.
                if (delta.Change != ChangeType.Unchanged)
                    result.Deltas.Add(delta);
                else
                {
                    unchangedCount++;
                    // The statistics built next receive only the unchanged count. The summaries
                    // receive these pairs, because there is no delta to read a discipline,
                    // category or level from.
                    unchangedMatches.Add(match);
                }
            }

            // 7. Calcul des statistiques
            result.Statistics = BuildStatistics(result.Deltas, distinctBaselineList.Count, distinctCurrentList.Count, unchangedCount);

            // 8. Statistiques de matching
            result.MatchStats = new MatchingStatistics
            {
                ExactIdMatches = exactMatches,
                HeuristicMatches = heuristicMatches,
                UnmatchedBaseline = result.Deltas.Count(d => d.Change == ChangeType.Deleted),
                UnmatchedCurrent = result.Deltas.Count(d => d.Change == ChangeType.Added),
                AverageHeuristicScore = heuristicMatches > 0
                    ? heuristicScoreSum / heuristicMatches
                    : 0
            };

            // 9. Résumés par discipline, catégorie, niveau
            result.ByDiscipline = BuildDisciplineSummaries(result.Deltas, unchangedCount, unchangedMatches);
            // Each summary counts Added, Deleted and Modified from Deltas and Unchanged from the
            // pairs; totals and per-side counts are then derived from those four numbers.
            result.ByCategory = BuildCategorySummaries(result.Deltas, unchangedMatches);
            result.ByLevel = BuildLevelSummaries(result.Deltas, unchangedMatches);

            // 10. Changements matériaux & quantitatif
            result.MaterialChanges = BuildMaterialChangeSummaries(result.Deltas);
            // The whole matchPool is passed so that each delta can reach its baseline and current
            // elements to read Area and Volume.
            result.QuantitativeImpact = CalculateQuantitativeImpact(result.Deltas, matchPool);

            // 11. Détection fusion/division heuristique
            DetectMergeSplitEvents(result.Deltas, options);

            // The hints were just set on the delta objects in Deltas. Statistics, summaries and
            // quantitative impact were computed earlier, so there they still count as plain
            // additions and deletions.
            var taggedCount = result.Deltas.Count(d => d.MergeSplitHint != MergeSplitType.None);
            if (taggedCount > 0)
            {
                result.Warnings.Add(
                    $"{taggedCount} élément(s) annoté(s) comme fusion/division probable (MergeSplitHint) — " +
                    "vérifier avant de comptabiliser ces changements comme ajouts/suppressions indépendants.");
            }

            // Taken just before logging, so only the log call and the return fall outside the
            // measured time.
            result.ComparisonDuration = sw.Elapsed;

            _logger.Info($"Comparaison de versions terminée : " +
                         $"{result.Statistics.AddedElements} ajouté(s), " +
                         $"{result.Statistics.DeletedElements} supprimé(s), " +
                         $"{result.Statistics.ModifiedElements} modifié(s), " +
                         $"{result.Statistics.UnchangedElements} inchangé(s) " +
                         $"en {result.ComparisonDuration.TotalSeconds:F1}s");

            return result;
        }

        /// <summary>
        /// Filtre le diff par discipline MOE pour des rapports ciblés.
        /// Exemple : filtrer uniquement les changements de l'Architecture.
        /// </summary>
        public VersionComparisonResult FilterByDiscipline(
            VersionComparisonResult fullResult,
            string discipline)
        {
            // A null result or an empty discipline returns the same instance, not a filtered copy.
            if (fullResult == null || string.IsNullOrEmpty(discipline))
                return fullResult;

            // Only labels, phases, timestamp, duration, warnings, Deltas and Statistics are filled
            // in; the summaries, MatchStats, material changes and impact keep their initial
            // values.
            var filtered = new VersionComparisonResult
            {
                BaselineLabel = fullResult.BaselineLabel,
                CurrentLabel = fullResult.CurrentLabel,
                ProjectPhaseBaseline = fullResult.ProjectPhaseBaseline,
                ProjectPhaseCurrent = fullResult.ProjectPhaseCurrent,
                Timestamp = fullResult.Timestamp,
                ComparisonDuration = fullResult.ComparisonDuration,
                Warnings = fullResult.Warnings
            };

            // Delta.Discipline comes from GetDiscipline, so unmapped categories must be filtered
            // with "Autre".
            filtered.Deltas = fullResult.Deltas
                .Where(d => string.Equals(d.Discipline, discipline, StringComparison.OrdinalIgnoreCase))
                .ToList();

            // Recalculer les statistiques pour cette discipline
            int unchangedCount = 0;
            // Unchanged elements have no deltas, so their count is read from the full result's
            // ByDiscipline summary, which must be set, as CompareVersionsCore does.
            var discSummary = fullResult.ByDiscipline.FirstOrDefault(s =>
                string.Equals(s.Discipline, discipline, StringComparison.OrdinalIgnoreCase));
            if (discSummary != null)
            {
                unchangedCount = discSummary.Unchanged;
            }

            // The per-side totals are rebuilt the same way as in the summaries. Example: 2 added,
            // 1 deleted, 3 modified and 4 unchanged give baseline 8, current 9 and a change
            // percentage of 6/9 ≈ 66.7.
            filtered.Statistics = BuildStatistics(filtered.Deltas,
                filtered.Deltas.Count(d => d.Change == ChangeType.Deleted) + unchangedCount +
                filtered.Deltas.Count(d => d.Change == ChangeType.Modified),
                filtered.Deltas.Count(d => d.Change == ChangeType.Added) + unchangedCount +
                filtered.Deltas.Count(d => d.Change == ChangeType.Modified),
                unchangedCount);

            return filtered;
        }

        /// <summary>
        /// Filtre le diff par catégorie pour des rapports ciblés.
        /// </summary>
        public VersionComparisonResult FilterByCategory(
            VersionComparisonResult fullResult,
            string category)
        {
            // Same contract as FilterByDiscipline: a null result or empty category returns the
            // input unchanged.
            if (fullResult == null || string.IsNullOrEmpty(category))
                return fullResult;

            var filtered = new VersionComparisonResult
            {
                BaselineLabel = fullResult.BaselineLabel,
                CurrentLabel = fullResult.CurrentLabel,
                ProjectPhaseBaseline = fullResult.ProjectPhaseBaseline,
                ProjectPhaseCurrent = fullResult.ProjectPhaseCurrent,
                Timestamp = fullResult.Timestamp,
                ComparisonDuration = fullResult.ComparisonDuration,
                Warnings = fullResult.Warnings
            };

            // The comparison is case-insensitive against each delta's Category as stored, which
            // for modified elements is the current element's category.
            filtered.Deltas = fullResult.Deltas
                .Where(d => string.Equals(d.Category, category, StringComparison.OrdinalIgnoreCase))
                .ToList();

            int unchangedCount = 0;
            // The unchanged count comes from the full result's ByCategory, which must be set.
            var catSummary = fullResult.ByCategory.FirstOrDefault(s =>
                string.Equals(s.Category, category, StringComparison.OrdinalIgnoreCase));
            if (catSummary != null)
            {
                unchangedCount = catSummary.Unchanged;
            }

            // Baseline is deleted + modified + unchanged and current is added + modified +
            // unchanged, as in FilterByDiscipline.
            filtered.Statistics = BuildStatistics(filtered.Deltas,
                filtered.Deltas.Count(d => d.Change == ChangeType.Deleted) + unchangedCount +
                filtered.Deltas.Count(d => d.Change == ChangeType.Modified),
                filtered.Deltas.Count(d => d.Change == ChangeType.Added) + unchangedCount +
                filtered.Deltas.Count(d => d.Change == ChangeType.Modified),
                unchangedCount);

            return filtered;
        }

        /// <summary>
        /// Exporte le résultat de comparaison en JSON structuré pour analyse humaine.
        /// </summary>
        public string ExportComparisonToJson(VersionComparisonResult result)
        {
            // A null result yields an empty JSON object rather than "null".
            if (result == null) return "{}";

            // Null-valued properties are left out of the output instead of being written as null.
            var settings = new JsonSerializerSettings
            {
                Formatting = Formatting.Indented,
                NullValueHandling = NullValueHandling.Ignore
            };

            return JsonConvert.SerializeObject(result, settings);
        }

        /// <summary>
        /// Exporte le résultat de comparaison en CSV pour une analyse Excel.
        /// </summary>
        public string ExportComparisonToCsv(VersionComparisonResult result)
        {
            // A null result yields an empty string, not even a header line.
            if (result == null) return "";

            var sb = new StringBuilder();

            // En-tête
            sb.AppendLine("ElementId;Nom;Changement;Categorie;Discipline;Niveau;Famille;Type;" +
                          "MethodeMatch;Score;DeviationGeom;AncienMateriau;NouveauMateriau;NbPropChangees");

            // One line per delta. Unchanged elements have no delta and so never appear in the CSV.
            foreach (var delta in result.Deltas)
            {
                // Any value other than Added, Deleted or Modified is written as "Inchangé".
                var changeStr = delta.Change switch
                {
                    ChangeType.Added => "Ajouté",
                    ChangeType.Deleted => "Supprimé",
                    ChangeType.Modified => "Modifié",
                    _ => "Inchangé"
                };

                // Fields are joined with ';'. Only the name, family, type and material fields go
                // through EscapeCsv. The numbers use the current culture's decimal separator, so
                // under a comma-decimal culture the score prints as "0,875".
                sb.AppendLine(string.Join(";",
                    delta.ElementId ?? "",
                    EscapeCsv(delta.ElementName ?? ""),
                    changeStr,
                    delta.Category ?? "",
                    delta.Discipline ?? "",
                    delta.Level ?? "",
                    EscapeCsv(delta.Family ?? ""),
                    EscapeCsv(delta.Type ?? ""),
                    delta.MatchMethod.ToString(),
                    delta.SimilarityScore.ToString("F3"),
                    delta.GeometricDeviation?.ToString("F6") ?? "",
                    EscapeCsv(delta.MaterialChange?.OldMaterial ?? ""),
                    EscapeCsv(delta.MaterialChange?.NewMaterial ?? ""),
                    delta.PropertyChanges.Count.ToString()));
            }

            return sb.ToString();
        }

        // ===============================================================================================
        // UTILITAIRES PRIVÉS
        // ===============================================================================================

        private List<BimElement> ApplyFilters(List<BimElement> elements, VersionComparisonOptions options)
        {
            // With no filter set, the input list itself is returned, not a copy. Each active
            // filter narrows the previous result in turn.
            var filtered = elements;

            if (!string.IsNullOrEmpty(options.CategoryFilter))
            {
                filtered = filtered
                    .Where(e => string.Equals(e.Category, options.CategoryFilter, StringComparison.OrdinalIgnoreCase))
                    .ToList();
            }

            if (!string.IsNullOrEmpty(options.LevelFilter))
            {
                filtered = filtered
                    .Where(e => string.Equals(e.Level, options.LevelFilter, StringComparison.OrdinalIgnoreCase))
                    .ToList();
            }

            if (!string.IsNullOrEmpty(options.DisciplineFilter))
            {
                // The discipline filter uses the same category mapping as the deltas, so "Autre"
                // keeps elements with an unmapped, null or empty category.
                filtered = filtered
                    .Where(e => string.Equals(GetDiscipline(e), options.DisciplineFilter, StringComparison.OrdinalIgnoreCase))
                    .ToList();
            }

            return filtered;
        }

        /// <summary>
        /// Construit un index O(1) des éléments par ID.
        /// Les doublons d'ID sont signalés et seule la première occurrence est conservée.
        /// Centralise la logique de dédoublonnage pour éviter la duplication.
        /// </summary>
        /// <param name="elements">Liste des éléments à indexer.</param>
        /// <param name="duplicates">Nombre de doublons détectés.</param>
        /// <returns>Dictionnaire ID -> Element (première occurrence uniquement).</returns>
        private static Dictionary<string, BimElement> BuildIdIndex(
            List<BimElement> elements,
            out int duplicates)
        {
            // Case-insensitive keys mean two Ids that differ only by letter case count as one Id.
            var result = new Dictionary<string, BimElement>(StringComparer.OrdinalIgnoreCase);
            duplicates = 0;
            foreach (var e in elements)
            {
                // Elements with an empty Id are neither indexed nor counted as duplicates.
                if (string.IsNullOrEmpty(e.Id))
                    continue;
                // The first occurrence wins, matching the element that SelectDistinctById keeps
                // for the same Id.
                if (result.ContainsKey(e.Id))
                {
                    duplicates++;
                    continue;
                }
                result[e.Id] = e;
            }
            return result;
        }

        /// <summary>
        /// Filtre une liste d'éléments pour ne conserver qu'un seul élément par ID
        /// (première occurrence). Utilisé pour préparer les listes distinctes après
        /// l'analyse de doublons par <see cref="BuildIdIndex"/>.
        /// </summary>
        private static List<BimElement> SelectDistinctById(List<BimElement> elements)
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var result = new List<BimElement>(elements.Count);
            foreach (var e in elements)
            {
                // HashSet.Add returns false on a repeat, so later copies of an Id are dropped.
                // Empty Ids skip the set and are all kept.
                if (string.IsNullOrEmpty(e.Id) || seen.Add(e.Id))
                    result.Add(e);
            }
            return result;
        }

        // -----------------------------------------------------------------------------------------------
        // MATCHING ALGORITHM
        // -----------------------------------------------------------------------------------------------

        private bool AreElementsEqual(BimElement a, BimElement b, VersionComparisonOptions options)
        {
            // Comparaison rapide des propriétés de base
            if (a.Category != b.Category ||
                a.Family != b.Family ||
                a.Type != b.Type)
            {
                // Category, Family and Type are compared with ordinal, case-sensitive equality
                // here, unlike CalculateSimilarity. So "Walls" against "walls" is never an Exact
                // match.
                return false;
            }

            // Comparaison des paramètres
            if (options.CompareProperties)
            {
                // AreParametersEqual does not consult IgnoredParameters, so a difference in an
                // ignored parameter is enough to make the pair Modified at this stage.
                if (!AreParametersEqual(a.Parameters, b.Parameters, options))
                {
                    return false;
                }
            }

            // Comparaison des matériaux
            if (options.CompareMaterials)
            {
                var aMat = GetMaterial(a);
                var bMat = GetMaterial(b);
                // Material names are compared case-insensitively, and two null materials count as
                // equal.
                if (!string.Equals(aMat, bMat, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
            }

            // Comparaison des propriétés typées (Area, Volume, etc.)
            foreach (var propName in new[] { "Area", "Volume", "Length", "Width", "Height", "Thickness" })
            {
                // The six dimensions are read only from matching double properties of the element
                // type, not from Parameters.
                var aVal = GetTypedValue(a, propName);
                var bVal = GetTypedValue(b, propName);

                // A dimension present on one side and missing on the other counts as a difference.
                if (aVal.HasValue != bVal.HasValue)
                    return false;

                // Example: with GeometricTolerance 0.01, Area 10.000 against 10.004 passes and
                // 10.000 against 10.020 fails.
                if (aVal.HasValue && Math.Abs(aVal.Value - bVal.Value) > options.GeometricTolerance)
                    return false;
            }

            // Reached only when every enabled check passed; the dimension checks run whatever the
            // options say.
            return true;
        }

        /// <summary>
        /// Returns a weighted score between 0 and 1. The weights add up to 13, and each one is
        /// counted whether or not its criterion matched.
        /// </summary>
        private double CalculateSimilarity(BimElement a, BimElement b, VersionComparisonOptions options)
        {
            double score = 0;
            double totalWeight = 0;

            // Catégorie (poids fort)
            totalWeight += 3;
            // A category mismatch ends the scoring at 0, so heuristic matching never pairs across
            // categories. An Id pair whose category changed is also stored with score 0.
            if (string.Equals(a.Category, b.Category, StringComparison.OrdinalIgnoreCase))
                score += 3;
            else
                return 0; // Catégorie différente = pas de match

            // Famille (poids fort)
            totalWeight += 2;
            if (string.Equals(a.Family, b.Family, StringComparison.OrdinalIgnoreCase))
                score += 2;

            // Type (poids fort)
            totalWeight += 2;
            if (string.Equals(a.Type, b.Type, StringComparison.OrdinalIgnoreCase))
                score += 2;

            // Nom (poids moyen)
            totalWeight += 1;
            if (string.Equals(a.Name, b.Name, StringComparison.OrdinalIgnoreCase))
                score += 1;

            // Niveau (poids moyen)
            totalWeight += 1.5;
            if (string.Equals(a.Level, b.Level, StringComparison.OrdinalIgnoreCase))
                score += 1.5;

            // Position XY (poids moyen, uniquement si disponible)
            totalWeight += 2;
            // The 2 position points are always part of the weight. Elements without a parsable
            // Location can therefore score at most 11/13 ≈ 0.846.
            var aLoc = ParseLocation(a);
            var bLoc = ParseLocation(b);
            if (aLoc != null && bLoc != null)
            {
                // Steps on the XY distance, in Location units: below 0.1 gives 2, below 0.5 gives
                // 1.5, below 2.0 gives 0.5, and anything farther gives 0.
                double distXY = Math.Sqrt(Math.Pow(aLoc.Item1 - bLoc.Item1, 2) + Math.Pow(aLoc.Item2 - bLoc.Item2, 2));
                if (distXY < 0.1) score += 2;
                else if (distXY < 0.5) score += 1.5;
                else if (distXY < 2.0) score += 0.5;
            }

            // Caractéristiques dimensionnelles (poids faible)
            totalWeight += 1.5;
            double geomScore = 0;
            int geomCount = 0;
            foreach (var prop in new[] { "Area", "Volume", "Length" })
            {
                var aVal = GetTypedValue(a, prop);
                var bVal = GetTypedValue(b, prop);
                // A dimension counts only when both sides have it and the baseline value is
                // positive, which also avoids dividing by zero.
                if (aVal.HasValue && bVal.HasValue && aVal.Value > 0)
                {
                    double ratio = bVal.Value / aVal.Value;
                    // Ratio bands: within 10% earns 1 and within 20% earns 0.5. Example: Area
                    // ratio 1.05 earns 1 and Volume ratio 1.15 earns 0.5, an average of 0.75 that
                    // adds 1.125.
                    if (ratio >= 0.9 && ratio <= 1.1) geomScore += 1;
                    else if (ratio >= 0.8 && ratio <= 1.2) geomScore += 0.5;
                    geomCount++;
                }
            }
            // When no dimension is comparable, nothing is added but the 1.5 weight still counts.
            if (geomCount > 0)
                score += (geomScore / geomCount) * 1.5;

            // Example: same category, family, type and level, different name, no location and no
            // dimensions gives 8.5/13 ≈ 0.654.
            return totalWeight > 0 ? score / totalWeight : 0;
        }

        // -----------------------------------------------------------------------------------------------
        // VERSION DELTA ANALYSIS
        // -----------------------------------------------------------------------------------------------

        private VersionDelta AnalyzeVersionDelta(
            ElementMatch match,
            VersionComparisonOptions options,
            HashSet<string> ignoredParams)
        {
            // Descriptive fields come from the current element whenever there is one, so a
            // modified element is reported with its new name, category and level.
            var element = match.Current ?? match.Baseline;
            var delta = new VersionDelta
            {
                ElementId = element.Id,
                ElementName = element.Name,
                Category = element.Category,
                Family = element.Family,
                Type = element.Type,
                Level = element.Level,
                Discipline = GetDiscipline(element),
                MatchMethod = match.Type,
                SimilarityScore = match.SimilarityScore
            };

            // Exact pairs already passed AreElementsEqual, so no further detail is computed for
            // them.
            if (match.Type == MatchType.Exact)
            {
                delta.Change = ChangeType.Unchanged;
                return delta;
            }

            if (match.Type == MatchType.Added)
            {
                delta.Change = ChangeType.Added;
                // Added and deleted deltas keep a position so that DetectMergeSplitEvents can
                // measure distances between them.
                var loc = ParseLocation(match.Current);
                if (loc != null)
                {
                    delta.PositionX = loc.Item1;
                    delta.PositionY = loc.Item2;
                }
                return delta;
            }

            if (match.Type == MatchType.Deleted)
            {
                delta.Change = ChangeType.Deleted;
                // A deleted element's position comes from its baseline side, the only side it has.
                var loc = ParseLocation(match.Baseline);
                if (loc != null)
                {
                    delta.PositionX = loc.Item1;
                    delta.PositionY = loc.Item2;
                }
                return delta;
            }

            // Reached for Modified and HeuristicMatch, where both Baseline and Current are
            // set.
            delta.Change = ChangeType.Modified;

            // The property diff skips ignored parameters and uses PropertyTolerance for numbers.
            if (options.CompareProperties)
            {
                delta.PropertyChanges = CompareProperties(
                    match.Baseline.Parameters,
                    match.Current.Parameters,
                    options.PropertyTolerance,
                    ignoredParams);
            }

            if (options.EnableGeometricComparison)
            {
                // Mixes relative dimension changes with raw XY distance; see
                // CalculateGeometricDeviation.
                delta.GeometricDeviation = CalculateGeometricDeviation(match.Baseline, match.Current);
            }

            if (options.CompareMaterials)
            {
                var oldMat = GetMaterial(match.Baseline);
                var newMat = GetMaterial(match.Current);
                // A MaterialDelta is attached even when nothing changed; HasChanged tells the two
                // cases apart.
                delta.MaterialChange = new MaterialDelta
                {
                    OldMaterial = oldMat,
                    NewMaterial = newMat,
                    HasChanged = !string.Equals(oldMat, newMat, StringComparison.OrdinalIgnoreCase)
                };
            }

            if (options.CompareClassification)
            {
                // Heuristic pairs always share a category (case-insensitively), so for them only a
                // Type change can set HasChanged. Id pairs can change either.
                delta.ClassificationChange = new ClassificationDelta
                {
                    OldCategory = match.Baseline.Category,
                    NewCategory = match.Current.Category,
                    OldType = match.Baseline.Type,
                    NewType = match.Current.Type,
                    HasChanged = !string.Equals(match.Baseline.Category, match.Current.Category, StringComparison.OrdinalIgnoreCase) ||
                                 !string.Equals(match.Baseline.Type, match.Current.Type, StringComparison.OrdinalIgnoreCase)
                };
            }

            // Only the checks enabled in options can produce a flag; a disabled check leaves its
            // flag false.
            bool hasPropertyChanges = delta.PropertyChanges != null && delta.PropertyChanges.Count > 0;
            // A deviation exactly equal to GeometricTolerance is not a change; it must be strictly
            // greater.
            bool hasGeometryChange = delta.GeometricDeviation.HasValue && delta.GeometricDeviation.Value > options.GeometricTolerance;
            bool hasMaterialChange = delta.MaterialChange != null && delta.MaterialChange.HasChanged;
            bool hasClassificationChange = delta.ClassificationChange != null && delta.ClassificationChange.HasChanged;

            // Déplacement spatial (XY)
            if (match.Baseline != null && match.Current != null)
            {
                // The XY move is tested separately from GeometricDeviation. Example: with
                // tolerance 0.01, a 0.3 move marks the element modified even if the averaged
                // deviation stays below tolerance.
                var baseLoc = ParseLocation(match.Baseline);
                var curLoc = ParseLocation(match.Current);
                if (baseLoc != null && curLoc != null)
                {
                    double displacement = Math.Sqrt(
                        Math.Pow(curLoc.Item1 - baseLoc.Item1, 2) +
                        Math.Pow(curLoc.Item2 - baseLoc.Item2, 2));
                    // Stored rounded to 4 decimals; the tolerance test uses the unrounded value.
                    delta.SpatialDisplacementMeters = Math.Round(displacement, 4);
                    if (displacement > options.GeometricTolerance)
                        hasGeometryChange = true;
                }
                // The position comes from the current element even when the baseline has no
                // location.
                if (curLoc != null)
                {
                    delta.PositionX = curLoc.Item1;
                    delta.PositionY = curLoc.Item2;
                }
            }

            // With no flag set, the pair is downgraded to Unchanged and only counted by the
            // caller. This happens for an Id pair whose Category differs only by letter case when
            // CompareClassification is off.
            if (!hasPropertyChanges && !hasGeometryChange && !hasMaterialChange && !hasClassificationChange)
            {
                delta.Change = ChangeType.Unchanged;
            }

            return delta;
        }

        private Dictionary<string, PropertyDelta> CompareProperties(
            Dictionary<string, object> baselineProps,
            Dictionary<string, object> currentProps,
            double threshold,
            HashSet<string> ignoredParams)
        {
            var result = new Dictionary<string, PropertyDelta>();

            // Collecter toutes les clés uniques
            var allKeys = new HashSet<string>(baselineProps.Keys, StringComparer.OrdinalIgnoreCase);
            // The union of keys from both sides is case-insensitive, so a key that differs only by
            // case across the two sides is checked once.
            foreach (var key in currentProps.Keys)
                allKeys.Add(key);

            foreach (var key in allKeys)
            {
                // Ignored parameters are skipped only in this diff. AreParametersEqual still
                // compares them, so they can push a match out of Exact.
                if (ignoredParams.Contains(key)) continue;

                // A key missing on one side reads as null. It is reported as a change unless the
                // other side's value is also null.
                baselineProps.TryGetValue(key, out var oldVal);
                currentProps.TryGetValue(key, out var newVal);

                // Only differing keys enter the result, so an empty dictionary means no property
                // change.
                if (!AreValuesEqual(oldVal, newVal, threshold))
                {
                    // PercentageChange stays null unless both values are doubles and the old one
                    // is non-zero.
                    result[key] = new PropertyDelta
                    {
                        Name = key,
                        OldValue = oldVal,
                        NewValue = newVal,
                        PercentageChange = CalculatePercentageChange(oldVal, newVal)
                    };
                }
            }

            return result;
        }

        private bool AreParametersEqual(
            Dictionary<string, object> a,
            Dictionary<string, object> b,
            VersionComparisonOptions options)
        {
            // A different number of parameters is a difference on its own, including entries in
            // IgnoredParameters.
            if (a.Count != b.Count) return false;

            foreach (var kvp in a)
            {
                // The key lookup uses the second dictionary's own comparer.
                if (!b.ContainsKey(kvp.Key)) return false;
                if (!AreValuesEqual(kvp.Value, b[kvp.Key], options.PropertyTolerance))
                    return false;
            }

            return true;
        }

        private bool AreValuesEqual(object oldVal, object newVal, double threshold)
        {
            // Two nulls are equal, and null against any value is different.
            if (oldVal == null && newVal == null) return true;
            if (oldVal == null || newVal == null) return false;

            // Comparaison numérique avec tolérance
            if (oldVal is double oldDouble && newVal is double newDouble)
            {
                // The tolerance is inclusive. Example: with 0.001, 2.5 against 2.5008 is equal.
                return Math.Abs(oldDouble - newDouble) <= threshold;
            }

            // Comparaison string -> double
            if (oldVal is string oldStr && newVal is string newStr)
            {
                // Both strings must parse as invariant-culture numbers. "3.50" against "3.5" is
                // then equal, while "3,5" does not parse and falls back to text comparison.
                if (double.TryParse(oldStr, NumberStyles.Float, CultureInfo.InvariantCulture, out double oldNum) &&
                    double.TryParse(newStr, NumberStyles.Float, CultureInfo.InvariantCulture, out double newNum))
                {
                    return Math.Abs(oldNum - newNum) <= threshold;
                }
                // Non-numeric text is compared case-insensitively.
                return string.Equals(oldStr, newStr, StringComparison.OrdinalIgnoreCase);
            }

            // Mixed types fall back to Equals. A boxed double 3.0 against the string "3", or a
            // boxed int 3 against a double 3.0, is therefore different.
            return oldVal.Equals(newVal);
        }

        private double? CalculatePercentageChange(object oldVal, object newVal)
        {
            if (oldVal is double oldDouble && newVal is double newDouble)
            {
                if (oldDouble != 0)
                {
                    // Example: 200 to 250 gives +25; 250 to 200 gives -20.
                    return ((newDouble - oldDouble) / oldDouble) * 100.0;
                }
            }
            return null;
        }

        /// <summary>
        /// Averages the relative change of every dimension present on both sides with the raw XY
        /// distance, in Location units.
        /// </summary>
        private double CalculateGeometricDeviation(BimElement baseline, BimElement current)
        {
            // Somme normalisée des écarts des caractéristiques dimensionnelles clés
            double totalDeviation = 0;
            int factorCount = 0;

            // Vérifier les caractéristiques principales
            foreach (var propName in new[] { "Area", "Volume", "Length", "Width", "Height", "Thickness" })
            {
                var bVal = GetTypedValue(baseline, propName);
                var cVal = GetTypedValue(current, propName);

                if (bVal.HasValue && cVal.HasValue)
                {
                    double maxVal = Math.Max(Math.Abs(bVal.Value), Math.Abs(cVal.Value));
                    if (maxVal > 0)
                    {
                        // The relative change divides by the larger magnitude. For positive values
                        // the result stays between 0 and 1: 10 to 12 gives 2/12 ≈ 0.167.
                        double deviation = Math.Abs(cVal.Value - bVal.Value) / maxVal;
                        totalDeviation += deviation;
                        factorCount++;
                    }
                }
            }

            // Ajouter écart de position
            var baseLoc = ParseLocation(baseline);
            var curLoc = ParseLocation(current);
            if (baseLoc != null && curLoc != null)
            {
                double posDeviation = Math.Sqrt(
                    Math.Pow(baseLoc.Item1 - curLoc.Item1, 2) +
                    Math.Pow(baseLoc.Item2 - curLoc.Item2, 2));
                // The position term is not normalized. Example: Area 10→12 (0.167), Length 5→5 (0)
                // and a 0.3 move average to 0.467/3 ≈ 0.156.
                totalDeviation += posDeviation;
                factorCount++;
            }

            // With no comparable factor the deviation is 0, which never exceeds a non-negative
            // tolerance.
            return factorCount > 0 ? totalDeviation / factorCount : 0;
        }

        // -----------------------------------------------------------------------------------------------
        // STATISTICS
        // -----------------------------------------------------------------------------------------------

        private VersionComparisonStatistics BuildStatistics(
            List<VersionDelta> deltas,
            int baselineCount,
            int currentCount,
            int unchangedCount)
        {
            // GeometryChanges and PropertyOnlyChanges use a fixed 0.001 deviation cut that ignores
            // GeometricTolerance. A modified delta with property changes and a deviation at or
            // below 0.001 counts as property-only.
            var stats = new VersionComparisonStatistics
            {
                TotalBaselineElements = baselineCount,
                TotalCurrentElements = currentCount,
                AddedElements = deltas.Count(d => d.Change == ChangeType.Added),
                DeletedElements = deltas.Count(d => d.Change == ChangeType.Deleted),
                ModifiedElements = deltas.Count(d => d.Change == ChangeType.Modified),
                UnchangedElements = unchangedCount,
                GeometryChanges = deltas.Count(d =>
                    d.Change == ChangeType.Modified &&
                    d.GeometricDeviation.HasValue &&
                    d.GeometricDeviation.Value > 0.001),
                PropertyOnlyChanges = deltas.Count(d =>
                    d.Change == ChangeType.Modified &&
                    d.PropertyChanges.Count > 0 &&
                    (!d.GeometricDeviation.HasValue || d.GeometricDeviation.Value <= 0.001)),
                MaterialChanges = deltas.Count(d =>
                    d.MaterialChange != null && d.MaterialChange.HasChanged),
                ClassificationChanges = deltas.Count(d =>
                    d.ClassificationChange != null && d.ClassificationChange.HasChanged)
            };

            // The percentage is taken against the larger side. Example: 100 baseline, 104 current,
            // 6 added, 2 deleted and 10 modified give 18/104 ≈ 17.3%.
            int totalElements = Math.Max(baselineCount, currentCount);
            stats.ChangePercentage = totalElements > 0
                ? ((double)(stats.AddedElements + stats.DeletedElements + stats.ModifiedElements) / totalElements) * 100.0
                : 0;

            return stats;
        }

        private List<DisciplineSummary> BuildDisciplineSummaries(
            List<VersionDelta> deltas,
            int unchangedTotal,
            List<ElementMatch> matches)
        {
            var disciplineMap = new Dictionary<string, DisciplineSummary>(StringComparer.OrdinalIgnoreCase);

            foreach (var delta in deltas)
            {
                // Delta disciplines come from GetDiscipline, which returns "Autre" when nothing
                // matches, so the null fallback only guards deltas built elsewhere.
                string disc = delta.Discipline ?? "Autre";
                if (!disciplineMap.TryGetValue(disc, out var summary))
                {
                    summary = new DisciplineSummary { Discipline = disc };
                    disciplineMap[disc] = summary;
                }

                // Deltas never carry Unchanged here; unchanged elements are counted only from the
                // pairs below.
                switch (delta.Change)
                {
                    case ChangeType.Added:
                        summary.Added++;
                        break;
                    case ChangeType.Deleted:
                        summary.Deleted++;
                        break;
                    case ChangeType.Modified:
                        summary.Modified++;
                        break;
                }
            }

            // Ajouter les inchangés comptés depuis les matches
            foreach (var match in matches)
            {
                // An unchanged pair takes its discipline from the current element when present,
                // otherwise from the baseline element.
                string disc = GetDiscipline(match.Current ?? match.Baseline);
                if (!disciplineMap.TryGetValue(disc, out var summary))
                {
                    summary = new DisciplineSummary { Discipline = disc };
                    disciplineMap[disc] = summary;
                }
                summary.Unchanged++;
            }

            // Calculer les taux et compteurs de base
            foreach (var summary in disciplineMap.Values)
            {
                // Example: 2 added, 1 deleted, 3 modified and 4 unchanged give a total of 10, a
                // baseline of 8, a current of 9 and a change rate of 60%.
                summary.Total = summary.Added + summary.Deleted + summary.Modified + summary.Unchanged;
                summary.BaselineCount = summary.Deleted + summary.Modified + summary.Unchanged;
                summary.CurrentCount = summary.Added + summary.Modified + summary.Unchanged;
                summary.ChangeRate = summary.Total > 0
                    ? ((double)(summary.Added + summary.Deleted + summary.Modified) / summary.Total) * 100.0
                    : 0;
            }

            // Disciplines with the most elements come first.
            return disciplineMap.Values.OrderByDescending(d => d.Total).ToList();
        }

        private List<CategoryVersionSummary> BuildCategorySummaries(
            List<VersionDelta> deltas,
            List<ElementMatch> matches)
        {
            var map = new Dictionary<string, CategoryVersionSummary>(StringComparer.OrdinalIgnoreCase);

            foreach (var delta in deltas)
            {
                // Changes are grouped by the category stored on the delta. A modified element
                // whose category changed is therefore counted under its new category.
                string cat = delta.Category ?? "Unknown";
                if (!map.TryGetValue(cat, out var summary))
                {
                    summary = new CategoryVersionSummary { Category = cat };
                    map[cat] = summary;
                }

                switch (delta.Change)
                {
                    case ChangeType.Added: summary.Added++; break;
                    case ChangeType.Deleted: summary.Deleted++; break;
                    case ChangeType.Modified: summary.Modified++; break;
                }
            }

            foreach (var match in matches)
            {
                // Unchanged pairs are grouped the same way, using the current side first.
                string cat = (match.Current ?? match.Baseline).Category ?? "Unknown";
                if (!map.TryGetValue(cat, out var summary))
                {
                    summary = new CategoryVersionSummary { Category = cat };
                    map[cat] = summary;
                }
                summary.Unchanged++;
            }

            foreach (var s in map.Values)
            {
                s.Total = s.Added + s.Deleted + s.Modified + s.Unchanged;
                s.BaselineCount = s.Deleted + s.Modified + s.Unchanged;
                s.CurrentCount = s.Added + s.Modified + s.Unchanged;
            }

            // Categories with the most elements come first.
            return map.Values.OrderByDescending(c => c.Total).ToList();
        }

        private List<LevelVersionSummary> BuildLevelSummaries(
            List<VersionDelta> deltas,
            List<ElementMatch> matches)
        {
            var map = new Dictionary<string, LevelVersionSummary>(StringComparer.OrdinalIgnoreCase);

            foreach (var delta in deltas)
            {
                // Elements without a level are grouped as "Non défini".
                string lvl = delta.Level ?? "Non défini";
                if (!map.TryGetValue(lvl, out var summary))
                {
                    summary = new LevelVersionSummary { Level = lvl };
                    map[lvl] = summary;
                }

                switch (delta.Change)
                {
                    case ChangeType.Added: summary.Added++; break;
                    case ChangeType.Deleted: summary.Deleted++; break;
                    case ChangeType.Modified: summary.Modified++; break;
                }
            }

            foreach (var match in matches)
            {
                string lvl = (match.Current ?? match.Baseline).Level ?? "Non défini";
                if (!map.TryGetValue(lvl, out var summary))
                {
                    summary = new LevelVersionSummary { Level = lvl };
                    map[lvl] = summary;
                }
                summary.Unchanged++;
            }

            foreach (var s in map.Values)
            {
                s.Total = s.Added + s.Deleted + s.Modified + s.Unchanged;
                s.BaselineCount = s.Deleted + s.Modified + s.Unchanged;
                s.CurrentCount = s.Added + s.Modified + s.Unchanged;
            }

            // Levels are sorted as strings with the default culture-aware comparer, so "Level 10"
            // comes before "Level 2".
            return map.Values.OrderBy(l => l.Level).ToList();
        }

        private List<MaterialChangeSummary> BuildMaterialChangeSummaries(List<VersionDelta> deltas)
        {
            // The key uses the default, case-sensitive comparer. Transitions differing only in
            // case get separate entries, even though HasChanged ignores case.
            var map = new Dictionary<string, MaterialChangeSummary>();

            foreach (var delta in deltas)
            {
                if (delta.MaterialChange != null && delta.MaterialChange.HasChanged)
                {
                    // A null material is shown as "(vide)" in both the key and the summary.
                    string key = (delta.MaterialChange.OldMaterial ?? "(vide)") + " -> " + (delta.MaterialChange.NewMaterial ?? "(vide)");
                    if (!map.TryGetValue(key, out var summary))
                    {
                        summary = new MaterialChangeSummary
                        {
                            OldMaterial = delta.MaterialChange.OldMaterial ?? "(vide)",
                            NewMaterial = delta.MaterialChange.NewMaterial ?? "(vide)"
                        };
                        map[key] = summary;
                    }
                    summary.ElementCount++;
                    // A change is counted even without an Id, but only non-empty Ids are listed.
                    if (!string.IsNullOrEmpty(delta.ElementId))
                        summary.AffectedElementIds.Add(delta.ElementId);
                }
            }

            // The most frequent material transitions come first.
            return map.Values.OrderByDescending(m => m.ElementCount).ToList();
        }

        private QuantitativeImpactSummary CalculateQuantitativeImpact(
            List<VersionDelta> deltas,
            List<ElementMatch> matches)
        {
            var impact = new QuantitativeImpactSummary();
            var byCat = new Dictionary<string, CategoryQuantitativeDelta>(StringComparer.OrdinalIgnoreCase);

            // Index delta -> match pour O(1) lookup dans la boucle principale
            var matchByElementId = new Dictionary<string, ElementMatch>(StringComparer.OrdinalIgnoreCase);
            foreach (var m in matches)
            {
                // Pairs are indexed by the current element's Id, or by the baseline's for deleted
                // ones. This is the same Id that AnalyzeVersionDelta put on the delta.
                string id = (m.Current ?? m.Baseline)?.Id;
                // The first pair for an Id is kept if two pairs share it.
                if (!string.IsNullOrEmpty(id) && !matchByElementId.ContainsKey(id))
                    matchByElementId[id] = m;
            }

            foreach (var delta in deltas)
            {
                string cat = delta.Category ?? "Unknown";
                CategoryQuantitativeDelta catDelta;
                if (!byCat.TryGetValue(cat, out catDelta))
                {
                    catDelta = new CategoryQuantitativeDelta { Category = cat };
                    byCat[cat] = catDelta;
                }

                ElementMatch? match = null;
                if (!string.IsNullOrEmpty(delta.ElementId))
                    matchByElementId.TryGetValue(delta.ElementId, out match);

                // A missing Area or Volume counts as 0, so it lowers or raises the deltas like an
                // empty element would.
                double baseArea = 0, curArea = 0, baseVol = 0, curVol = 0;
                if (match?.Baseline != null)
                {
                    baseArea = GetTypedValue(match.Baseline, "Area") ?? 0;
                    baseVol = GetTypedValue(match.Baseline, "Volume") ?? 0;
                }
                if (match?.Current != null)
                {
                    curArea = GetTypedValue(match.Current, "Area") ?? 0;
                    curVol = GetTypedValue(match.Current, "Volume") ?? 0;
                }

                // Added elements bring their full current quantities, deleted ones remove their
                // full baseline quantities, and modified ones add the difference. Example: a wall
                // going from 12 to 15 m² adds +3.
                switch (delta.Change)
                {
                    case ChangeType.Added:
                        catDelta.AddedCount++;
                        catDelta.DeltaArea += curArea;
                        catDelta.DeltaVolume += curVol;
                        break;
                    case ChangeType.Deleted:
                        catDelta.DeletedCount++;
                        catDelta.DeltaArea -= baseArea;
                        catDelta.DeltaVolume -= baseVol;
                        break;
                    case ChangeType.Modified:
                        catDelta.ModifiedCount++;
                        catDelta.DeltaArea += (curArea - baseArea);
                        catDelta.DeltaVolume += (curVol - baseVol);
                        break;
                }
            }

            // The totals are sums over the category entries, so they cover only changed elements.
            impact.ByCategory = byCat.Values.ToList();
            foreach (var c in impact.ByCategory)
            {
                impact.TotalDeltaArea += c.DeltaArea;
                impact.TotalDeltaVolume += c.DeltaVolume;
            }

            return impact;
        }

        /// <summary>
        /// Détecte les fusions/divisions heuristiques :
        ///  - Division : 1 élément supprimé + 2 à 8 ajoutés de la même catégorie et du même niveau, proches (Δ &lt; 5 m).
        ///               L'élément supprimé prend MergeSplitHint=SplitSource ; les ajoutés = SplitFragment.
        ///  - Fusion  : 1 élément ajouté + 2 à 8 supprimés de la même catégorie et du même niveau, proches (Δ &lt; 5 m).
        ///               L'élément ajouté prend MergeSplitHint=MergeResult ; les supprimés = MergeSource.
        /// Heuristique : aide à ne PAS comptabiliser ces changements
        /// comme ajouts/suppressions indépendants dans les rapports.
        /// </summary>
        private static void DetectMergeSplitEvents(
            List<VersionDelta> deltas,
            VersionComparisonOptions options)
        {
            // Indexer les suppressions et ajouts
            var deletedDeltas = deltas.Where(d => d.Change == ChangeType.Deleted).ToList();
            // These lists hold the same delta objects as result.Deltas, so setting a hint here
            // changes the result directly.
            var addedDeltas = deltas.Where(d => d.Change == ChangeType.Added).ToList();

            // A split needs at least one deletion and one addition, and so does a merge.
            if (deletedDeltas.Count == 0 || addedDeltas.Count == 0)
                return;

            // Distance max pour considérer additions/suppressions comme fusion/division (en mètres)
            const double fusionThreshold = 5.0;

            // Détection Division : 1 source supprimée + ≥2 ajoutés de la même catégorie proches
            foreach (var del in deletedDeltas)
            {
                // Candidates exclude deltas that already carry a hint. Category and level are
                // compared case-insensitively, and two null values count as equal.
                var candidates = addedDeltas
                    .Where(a => a.MergeSplitHint == MergeSplitType.None
                        && string.Equals(a.Category, del.Category, StringComparison.OrdinalIgnoreCase)
                        && string.Equals(a.Level, del.Level, StringComparison.OrdinalIgnoreCase))
                    .ToList();

                // The 2–8 limit is checked before the distance filter. With 9 candidates on the
                // same category and level, no split is recorded even if only 3 are close.
                if (candidates.Count < 2 || candidates.Count > 8)
                    continue;

                // Filtrer par distance géométrique si la position est disponible
                var nearby = new List<VersionDelta>();
                foreach (var c in candidates)
                {
                    // A distance of -1 means one side has no position; such candidates are kept as
                    // nearby.
                    double dist = ComputeDeltaDistance(del, c);
                    if (dist >= 0 && dist < fusionThreshold)
                        nearby.Add(c);
                    else if (dist < 0)
                        nearby.Add(c); // Position inconnue, ajouter par défaut
                }

                // Conditions : 2 à 8 fragments (max pour éviter les faux positifs)
                if (nearby.Count >= 2 && nearby.Count <= 8)
                {
                    // Example: a deleted wall at (0,0) and added walls on the same level at (1,0),
                    // (2,0) and (10,0) leave two nearby, so the wall becomes SplitSource and the
                    // two become SplitFragment.
                    del.MergeSplitHint = MergeSplitType.SplitSource;
                    foreach (var n in nearby)
                        n.MergeSplitHint = MergeSplitType.SplitFragment;
                }
            }

            // Détection Fusion : 1 cible ajoutée + ≥2 sources supprimées de la même catégorie proches
            foreach (var addItem in addedDeltas)
            {
                // Additions already tagged as split fragments cannot also become merge results.
                if (addItem.MergeSplitHint != MergeSplitType.None)
                    continue;

                // Deletions already tagged as split sources are excluded, so one delta gets at
                // most one hint.
                var candidates = deletedDeltas
                    .Where(d => d.MergeSplitHint == MergeSplitType.None
                        && string.Equals(d.Category, addItem.Category, StringComparison.OrdinalIgnoreCase)
                        && string.Equals(d.Level, addItem.Level, StringComparison.OrdinalIgnoreCase))
                    .ToList();

                if (candidates.Count < 2 || candidates.Count > 8)
                    continue;

                var nearby = new List<VersionDelta>();
                foreach (var c in candidates)
                {
                    double dist = ComputeDeltaDistance(addItem, c);
                    if (dist >= 0 && dist < fusionThreshold)
                        nearby.Add(c);
                    else if (dist < 0)
                        nearby.Add(c);
                }

                // Same 2–8 rule as for splits; the addition becomes MergeResult and the deletions
                // MergeSource.
                if (nearby.Count >= 2 && nearby.Count <= 8)
                {
                    addItem.MergeSplitHint = MergeSplitType.MergeResult;
                    foreach (var n in nearby)
                        n.MergeSplitHint = MergeSplitType.MergeSource;
                }
            }
        }

        /// <summary>
        /// Calcule la distance XY entre deux deltas (approximation euclidienne en mètres).
        /// Retourne -1 si la position est indisponible.
        /// </summary>
        private static double ComputeDeltaDistance(VersionDelta a, VersionDelta b)
        {
            // -1 works as a marker because a real distance is never negative.
            if (!a.PositionX.HasValue || !a.PositionY.HasValue ||
                !b.PositionX.HasValue || !b.PositionY.HasValue)
                return -1;

            double dx = a.PositionX.Value - b.PositionX.Value;
            double dy = a.PositionY.Value - b.PositionY.Value;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        // -----------------------------------------------------------------------------------------------
        // UTILITY HELPERS
        // -----------------------------------------------------------------------------------------------

        /// <summary>
        /// Mapping catégorie BIM -> discipline MOE.
        /// </summary>
        private static readonly Dictionary<string, string> CategoryToDiscipline = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "Walls", "Architecture" },
            { "Doors", "Architecture" },
            { "Windows", "Architecture" },
            { "Floors", "Architecture" },
            { "Slabs", "Structure" },
            { "Columns", "Structure" },
            { "Beams", "Structure" },
            { "Roofs", "Architecture" },
            { "Furniture", "Architecture" },
            { "MepElement", "MEP" },
            { "Site", "Architecture" },
            { "StructuralElement", "Structure" }
        };

        /// <summary>
        /// Looks the category up case-insensitively in CategoryToDiscipline. A null element, an
        /// empty category or an unmapped category gives "Autre", never null.
        /// </summary>
        private static string GetDiscipline(BimElement element)
        {
            if (element == null || string.IsNullOrEmpty(element.Category))
                return "Autre";

            if (CategoryToDiscipline.TryGetValue(element.Category, out var disc))
                return disc;

            return "Autre";
        }

        private static string GetMaterial(BimElement element)
        {
            if (element == null)
                return null;

            // Vérifier directement la propriété Material
            var materialProp = element.GetType().GetProperty("Material");
            // A public "Material" property on the element's runtime type takes precedence, but
            // only when it holds a non-empty string.
            if (materialProp != null)
            {
                // A non-string value becomes null here, and the code then falls back to the
                // parameters.
                var matValue = materialProp.GetValue(element) as string;
                if (!string.IsNullOrEmpty(matValue))
                    return matValue;
            }

            // Fallback sur les paramètres
            if (element.Parameters.TryGetValue("Material", out var mat))
                return mat?.ToString();

            // Null when neither the property nor the "Material" parameter gives a value.
            return null;
        }

        private static double? GetTypedValue(BimElement element, string propertyName)
        {
            try
            {
                // The property name is matched case-insensitively among public instance properties
                // of the runtime type.
                var prop = element.GetType().GetProperty(propertyName, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.IgnoreCase);
                // Only double and double? properties count; any other type gives null.
                if (prop != null && (prop.PropertyType == typeof(double) || prop.PropertyType == typeof(double?)))
                {
                    var val = prop.GetValue(element);
                    // A double? without a value boxes to null and so also gives null.
                    if (val is double)
                        return (double)val;
                }
            }
            catch
            {
                // Ignore
            }
            // Reached when the property is absent, of another type or empty, and when reflection
            // throws, since exceptions are swallowed.
            return null;
        }

        private static Tuple<double, double> ParseLocation(BimElement element)
        {
            if (element == null) return null;

            // Location must be a string parameter; any other value type yields null.
            if (!element.Parameters.TryGetValue("Location", out var loc)) return null;
            var locStr = loc as string;
            if (string.IsNullOrEmpty(locStr)) return null;

            // Splits on commas, so the parts count tells "x,y" apart from the other layouts tried
            // below.
            var parts = locStr.Split(',');
            if (parts.Length == 2)
            {
                // Example: "12.5,3.25" parses as (12.5, 3.25) with the invariant culture.
                if (double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double x) &&
                    double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double y))
                {
                    return Tuple.Create(x, y);
                }
            }

            // Tenter format avec virgules décimales (X,x,Y,y)
            if (parts.Length == 4)
            {
                // Example: "12,5,3,25" is read as (12.5, 3.25) by joining parts 1–2 and 3–4 with a
                // dot.
                if (double.TryParse(parts[0] + "." + parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double x) &&
                    double.TryParse(parts[2] + "." + parts[3], NumberStyles.Float, CultureInfo.InvariantCulture, out double y))
                {
                    return Tuple.Create(x, y);
                }
            }

            // Essayer juste X, Y
            if (parts.Length >= 2)
            {
                // With three or more parts, the first two are used. "1.5,2.0,3.0" gives (1.5,
                // 2.0), and "1.5,2,3,4" fails the join above and also gives (1.5, 2).
                if (double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double x) &&
                    double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double y))
                {
                    return Tuple.Create(x, y);
                }
            }

            // Null when the string fits none of these layouts, for example a single number.
            return null;
        }

        private static string EscapeCsv(string value)
        {
            if (string.IsNullOrEmpty(value)) return "";
            // Values holding the separator, a double quote or a line feed are wrapped in quotes,
            // with inner quotes doubled. Example: Mur "A"; ext becomes "Mur ""A""; ext".
            if (value.Contains(";") || value.Contains("\"") || value.Contains("\n"))
            {
                return "\"" + value.Replace("\"", "\"\"") + "\"";
            }
            return value;
        }
    }
}
