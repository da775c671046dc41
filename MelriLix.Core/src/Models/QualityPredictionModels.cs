using System.Collections.Generic;

namespace MelriLix.Core.Models
{
    /// <summary>
    /// Input vector for the ML.NET quality prediction model.
    /// Features extracted from a BIM model for regression training.
    /// </summary>
    public class QualityPredictionInput
    {
        /// <summary>Total element count in the model.</summary>
        public int TotalElements { get; set; }

        /// <summary>Number of distinct IFC categories present.</summary>
        public int DistinctCategoryCount { get; set; }

        /// <summary>Fraction of elements with at least one filled parameter (0..1).</summary>
        public double ParameterFillRate { get; set; }

        /// <summary>Fraction of elements belonging to the most common category (0..1).</summary>
        public double DominantCategoryRatio { get; set; }

        /// <summary>Total surface area over all elements.</summary>
        public double TotalSurface { get; set; }

        /// <summary>Total volume over all elements.</summary>
        public double TotalVolume { get; set; }

        /// <summary>Category breakdown: element count per IFC category name.</summary>
        public Dictionary<string, int> CategoryCounts { get; set; } = new Dictionary<string, int>();
    }

    /// <summary>
    /// Result produced by the prediction engine.
    /// </summary>
    public class QualityPredictionResult
    {
        /// <summary>Predicted quality score.</summary>
        public double PredictedScore { get; set; }

        /// <summary>Applied severity label.</summary>
        public string Label { get; set; }

        /// <summary>Display color hex for the label.</summary>
        public string Color { get; set; }

        /// <summary>Model confidence (0..1).</summary>
        public double Confidence { get; set; }

        /// <summary>Number of samples used to train this prediction.</summary>
        public int TrainingSampleCount { get; set; }

        /// <summary>Whether the result came from the fallback heuristic (no ML.NET model).</summary>
        public bool IsFallbackHeuristic { get; set; }

        /// <summary>Algorithm used for the prediction.</summary>
        public string Algorithm { get; set; }
    }

    /// <summary>
    /// A single prediction feedback entry: actual vs predicted score for a past model.
    /// Used to track prediction accuracy over time.
    /// </summary>
    public class PredictionFeedback
    {
        /// <summary>Path of the model this feedback refers to.</summary>
        public string ModelPath { get; set; }

        /// <summary>Score that was predicted.</summary>
        public double PredictedScore { get; set; }

        /// <summary>The actual score observed afterwards.</summary>
        public double ActualScore { get; set; }

        /// <summary>Absolute prediction error.</summary>
        public double AbsoluteError { get; set; }

        /// <summary>Date of the feedback.</summary>
        public System.DateTime Date { get; set; } = System.DateTime.Now;

        /// <summary>Algorithm that produced the prediction.</summary>
        public string Algorithm { get; set; }

        /// <summary>Number of training samples at prediction time.</summary>
        public int TrainingSampleCount { get; set; }
    }

    /// <summary>
    /// Aggregated prediction accuracy report.
    /// </summary>
    public class PredictionAccuracyReport
    {
        /// <summary>Total number of feedback entries.</summary>
        public int TotalFeedbacks { get; set; }

        /// <summary>Mean Absolute Error across all feedbacks.</summary>
        public double MeanAbsoluteError { get; set; }

        /// <summary>Root Mean Squared Error across all feedbacks.</summary>
        public double RootMeanSquaredError { get; set; }

        /// <summary>Coefficient of determination.</summary>
        public double RSquared { get; set; }

        /// <summary>Percentage of predictions within 5 points of actual.</summary>
        public double Within5PointsPercent { get; set; }

        /// <summary>Percentage of predictions within 10 points of actual.</summary>
        public double Within10PointsPercent { get; set; }

        /// <summary>Current model algorithm.</summary>
        public string CurrentAlgorithm { get; set; }

        /// <summary>Current training sample count.</summary>
        public int CurrentTrainingSamples { get; set; }

        /// <summary>True if ML.NET is available, false if using fallback heuristic.</summary>
        public bool IsMlNetActive { get; set; }

        /// <summary>Recent feedback entries for detailed inspection.</summary>
        public List<PredictionFeedback> RecentFeedbacks { get; set; } = new List<PredictionFeedback>();
    }
}
