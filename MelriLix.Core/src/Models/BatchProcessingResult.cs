/*
 * Holds per-file outcomes of a batch folder run and folds them into folder-wide totals. Callers
 * fill FileResults with one BatchFileResult per file, then call ComputeConsolidatedMetrics once
 * all are added. It derives counts, quality statistics, merged category counts and the ten most
 * violated rules from successful entries only. Failed entries count only toward TotalFiles and
 * FailedFiles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelriLix.Core.Rules;

namespace MelriLix.Core.Models
{
    /// <summary>
    /// Result for a single file processed in batch mode.
    /// </summary>
    public class BatchFileResult
    {
        public string FilePath { get; set; }
        public string FileName { get; set; }
        /// <summary>
        /// When false, ComputeConsolidatedMetrics ignores this file's counts, score, categories and
        /// rule results.
        /// </summary>
        public bool Success { get; set; }
        public string ErrorMessage { get; set; }
        public int ElementCount { get; set; }
        public int ErrorCount { get; set; }
        public double QualityScore { get; set; }
        public string QualityLabel { get; set; }
        public ValidationReport ValidationReport { get; set; }
        public TimeSpan Duration { get; set; }
        /// <summary>
        /// The initializer keeps this non-null, because ComputeConsolidatedMetrics enumerates it,
        /// and CategoryCounts, for every successful file without a null check.
        /// </summary>
        public List<RuleResult> RuleResults { get; set; } = new List<RuleResult>();
        public Dictionary<string, int> CategoryCounts { get; set; } = new Dictionary<string, int>();
    }

    /// <summary>
    /// Full result of a batch folder processing operation.
    /// </summary>
    public class BatchProcessingResult
    {
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        /// <summary>
        /// ComputeConsolidatedMetrics does not set the timing fields; the caller fills them.
        /// </summary>
        public TimeSpan TotalDuration { get; set; }
        public string DirectoryPath { get; set; }
        public List<BatchFileResult> FileResults { get; set; } = new List<BatchFileResult>();

        public int TotalFiles { get; set; }
        public int SuccessfulFiles { get; set; }
        public int FailedFiles { get; set; }

        public int TotalElements { get; set; }
        public int TotalErrors { get; set; }

        /// <summary>
        /// Average, min and max keep their prior values when no file succeeded, because they are
        /// assigned only when at least one did.
        /// </summary>
        public double AverageQualityScore { get; set; }
        public double MinQualityScore { get; set; }
        public double MaxQualityScore { get; set; }

        public Dictionary<string, int> ConsolidatedCategoryCounts { get; set; } = new Dictionary<string, int>();
        public List<BatchRuleViolationSummary> TopViolatedRules { get; set; } = new List<BatchRuleViolationSummary>();

        /// <summary>
        /// Compute consolidated metrics based on individual file results.
        /// Call after all file results are added.
        /// </summary>
        public void ComputeConsolidatedMetrics()
        {
            var successful = FileResults.Where(f => f.Success).ToList();

            TotalFiles = FileResults.Count;
            SuccessfulFiles = successful.Count;
            FailedFiles = TotalFiles - SuccessfulFiles;

            TotalElements = successful.Sum(f => f.ElementCount);
            TotalErrors = successful.Sum(f => f.ErrorCount);

            if (successful.Count > 0)
            {
                // Only the average is rounded, to one decimal. Scores 80, 85 and 92 give 85.666…,
                // stored as 85.7, while min and max stay 80 and 92.
                AverageQualityScore = Math.Round(successful.Average(f => f.QualityScore), 1);
                MinQualityScore = successful.Min(f => f.QualityScore);
                MaxQualityScore = successful.Max(f => f.QualityScore);
            }

            // Cleared first so a repeated call does not double the sums. For example, {Wall:3} and
            // {Wall:2, Door:1} merge to {Wall:5, Door:1}.
            ConsolidatedCategoryCounts.Clear();
            foreach (var file in successful)
            {
                foreach (var kv in file.CategoryCounts)
                {
                    if (ConsolidatedCategoryCounts.ContainsKey(kv.Key))
                        ConsolidatedCategoryCounts[kv.Key] += kv.Value;
                    else
                        ConsolidatedCategoryCounts[kv.Key] = kv.Value;
                }
            }

            // Failed rule results are grouped by RuleId, and null ids are pooled under "Unknown".
            // Each failure counts its failed element ids, or 1 when it lists none. So R1 failing
            // with 3 ids in one file and with none in another totals 4 across 2 affected files.
            // Severity comes from the group's first result. The ten largest totals are kept, and
            // ties stay in first-seen order.
            var allFailedRules = successful
                .SelectMany(f => f.RuleResults)
                .Where(r => !r.IsValid)
                .GroupBy(r => r.RuleId ?? "Unknown")
                .Select(g => new BatchRuleViolationSummary
                {
                    RuleId = g.Key,
                    TotalViolations = g.Sum(r => (r.FailedElementIds != null && r.FailedElementIds.Count > 0) ? r.FailedElementIds.Count : 1),
                    AffectedFiles = successful.Count(f => f.RuleResults.Any(r => !r.IsValid && r.RuleId == g.Key)),
                    Severity = g.First().Severity
                })
                .OrderByDescending(v => v.TotalViolations)
                .Take(10)
                .ToList();

            // Replaces the list instead of appending, so each call yields a fresh top ten.
            TopViolatedRules = allFailedRules;
        }
    }

    /// <summary>
    /// Aggregated violation summary for a specific rule across all batch files.
    /// </summary>
    public class BatchRuleViolationSummary
    {
        public string RuleId { get; set; }
        public int TotalViolations { get; set; }
        public int AffectedFiles { get; set; }
        public SeverityLevel Severity { get; set; }
    }
}
