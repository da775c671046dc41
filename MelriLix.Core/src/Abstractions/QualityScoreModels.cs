/*
 * Plain result types for a quality score: a score with label and colour, plus per-category failure
 * counts, penalties and contribution shares.
 */
using System.Collections.Generic;

namespace MelriLix.Core.Abstractions
{
    public class CategoryScoreBreakdown
    {
        public string Category { get; set; }
        public int FailedCount { get; set; }
        public double Penalty { get; set; }
        public double ContributionPercent { get; set; }
    }

    public class QualityScoreResult
    {
        public double Score { get; set; }
        public string Label { get; set; }
        public string Color { get; set; }
        /// <summary>
        /// Starts as an empty list rather than null unless reassigned.
        /// </summary>
        public List<CategoryScoreBreakdown> CategoryBreakdowns { get; set; } = new List<CategoryScoreBreakdown>();
    }
}
