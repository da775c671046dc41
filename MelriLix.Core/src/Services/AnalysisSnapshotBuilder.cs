/*
 * Turns one analysis run into an AnalysisSnapshot and passes it to AnalysisHistoryService.Save. It
 * groups the elements by category and counts errors, both overall and per category, by matching
 * failed element IDs. It sums area and volume from the typed element classes, or from the
 * Parameters dictionary for any other element, and rounds every figure. Any exception is logged as
 * a warning instead of being thrown, so a failure here never interrupts the caller.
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
    /// Builds an AnalysisSnapshot from analysis results and saves it to history.
    /// </summary>
    public class AnalysisSnapshotBuilder : IAnalysisSnapshotBuilder
    {
        private readonly AnalysisHistoryService _historyService;
        private readonly ILogger _logger;

        public AnalysisSnapshotBuilder(AnalysisHistoryService historyService, ILogger logger)
        {
            // Both dependencies are required at construction, so BuildAndSave can use them without
            // null checks.
            _historyService = historyService ?? throw new ArgumentNullException(nameof(historyService));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// Builds a snapshot from parsed BIM elements and validation results, then persists it.
        /// </summary>
        public void BuildAndSave(List<BimElement> elements, List<RuleResult> results, string mode, string modelPath, double qualityScore)
        {
            // A null elements or results argument throws inside this try. The exception is logged
            // as a warning and nothing is saved.
            try
            {
                // A null category is grouped together with any element whose category is literally
                // "Unknown".
                var grouped = elements.GroupBy(e => e.Category ?? "Unknown").ToList();

                // Each failed result counts its failed IDs, or 1 if it lists none. For example,
                // failed results with 4 IDs, an empty list and a null list give 4 + 1 + 1 = 6.
                // Results that passed add nothing.
                int totalErrors = results.Where(r => !r.IsValid).Sum(r =>
                    r.FailedElementIds != null && r.FailedElementIds.Count > 0
                        ? r.FailedElementIds.Count
                        : 1);

                // Label uses local time. When modelPath is null, the mode string is stored as
                // ModelPath, so history lookups for that snapshot are keyed by mode.
                var snapshot = new AnalysisSnapshot
                {
                    Label         = $"Analyse {mode} — {DateTime.Now:dd/MM/yyyy HH:mm}",
                    ModelPath     = modelPath ?? mode,
                    Mode          = mode,
                    TotalElements = elements.Count,
                    TotalErrors   = totalErrors
                };

                var failedResults = results.Where(r => !r.IsValid).ToList();

                foreach (var group in grouped)
                {
                    string category  = group.Key;
                    var catElements  = group.ToList();

                    // Count errors affecting elements of this category (by ID match)
                    var catElementIds = new HashSet<string>(
                        catElements.Select(e => e.Id).Where(id => !string.IsNullOrEmpty(id)));

                    // Only IDs belonging to this category count, and a duplicated ID counts twice.
                    // Failed results with no IDs add to TotalErrors but to no category, so the
                    // category errors can sum to less than the total. For example, IDs {w1, x9}
                    // against a category holding only w1 give 1.
                    int catErrors = failedResults
                        .Where(r => r.FailedElementIds != null)
                        .Sum(r => r.FailedElementIds.Count(id => catElementIds.Contains(id)));

                    double area    = 0;
                    double volume  = 0;

                    // The typed Area and Volume properties are used for these five classes. Every
                    // other element goes to the Parameters lookup.
                    foreach (var e in catElements)
                    {
                        // Read from typed properties first (most reliable)
                        if (e is Wall wall)
                        {
                            area   += wall.Area;
                            volume += wall.Volume;
                        }
                        else if (e is Floor floor)
                        {
                            area   += floor.Area;
                            volume += floor.Volume;
                        }
                        else if (e is Slab slab)
                        {
                            area   += slab.Area;
                            volume += slab.Volume;
                        }
                        else if (e is Roof roof)
                        {
                            area   += roof.Area;
                            volume += roof.Volume;
                        }
                        else if (e is Column col)
                        {
                            area   += col.Area;
                            volume += col.Volume;
                        }
                        else
                        {
                            // Generic fallback : parameters dictionary
                            if (e.Parameters.TryGetValue("Area", out var areaObj) && areaObj is double areaVal)
                                area += areaVal;
                            // As with Area above, a value is added only when the stored object is
                            // a boxed double. An int or string value is skipped silently.
                            if (e.Parameters.TryGetValue("Volume", out var volObj) && volObj is double volVal)
                                volume += volVal;
                        }
                    }

                    // ErrorRate is errors divided by count, to four decimals. For example, 3
                    // errors over 8 elements gives 0.375.
                    snapshot.CategoryStats.Add(new CategoryStat
                    {
                        Category  = category,
                        Count     = catElements.Count,
                        Area      = Math.Round(area, 2),
                        Volume    = Math.Round(volume, 4),
                        Errors    = catErrors,
                        ErrorRate = catElements.Count > 0
                                        ? Math.Round((double)catErrors / catElements.Count, 4)
                                        : 0
                    });

                    // The totals add the rounded per-category values, so they match what the
                    // categories show. For example, 10.004 + 5.003 becomes 10.00 + 5.00 = 15.00,
                    // not 15.01.
                    snapshot.TotalSurface += Math.Round(area, 2);
                    snapshot.TotalVolume  += Math.Round(volume, 4);
                }

                // This re-rounds to remove floating-point drift left by adding many rounded
                // values.
                snapshot.TotalSurface  = Math.Round(snapshot.TotalSurface, 2);
                snapshot.TotalVolume   = Math.Round(snapshot.TotalVolume, 4);
                snapshot.QualityScore  = Math.Round(qualityScore, 1);

                // Save may trim older history and swallows write errors, so the log line below
                // runs even if the file was not written.
                _historyService.Save(snapshot);
                _logger.Info("Snapshot d'analyse sauvegardé dans l'historique");
            }
            catch (Exception ex)
            {
                // Non-blocking: log error but don't interrupt analysis
                _logger.Warning($"Impossible de sauvegarder le snapshot : {ex.Message}");
            }
        }
    }
}
