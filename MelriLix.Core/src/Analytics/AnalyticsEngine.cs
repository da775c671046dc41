/*
 * Builds a ProjectAnalytics report for a set of BIM elements by running three injected services in
 * sequence: the statistics calculator, then the anomaly detector, then the trend analyzer only
 * when the context carries history. Recommendations are derived last from the statistics already
 * placed in the report, so they depend on the calculator having run first. A separate helper times
 * any asynchronous operation and reports its duration and the change in managed heap size.
 */
using MelriLix.Core.Abstractions;
using MelriLix.Core.Models;
using MelriLix.Core.Rules;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MelriLix.Core.Analytics
{
    /// <summary>
    /// Moteur d'analytics et de statistiques avancées
    /// </summary>
    public class AnalyticsEngine
    {
        /// <summary>
        /// The three collaborators are supplied once through the constructor and shared by every
        /// call; the constructor stores them as given without checking them.
        /// </summary>
        private readonly IStatisticsCalculator _calculator;
        private readonly ITrendAnalyzer _trendAnalyzer;
        private readonly IAnomalyDetector _anomalyDetector;

        public AnalyticsEngine(
            IStatisticsCalculator calculator,
            ITrendAnalyzer trendAnalyzer,
            IAnomalyDetector anomalyDetector)
        {
            _calculator = calculator;
            _trendAnalyzer = trendAnalyzer;
            _anomalyDetector = anomalyDetector;
        }

        /// <summary>
        /// Analyse complète des données du modèle
        /// </summary>
        public async Task<ProjectAnalytics> AnalyzeProjectAsync(
            List<BimElement> elements,
            List<RuleResult> results,
            ProjectContext context)
        {
            // Each step awaits the previous one, so the services never run concurrently on the
            // same element list.
            var analytics = new ProjectAnalytics();
            
            // Statistiques descriptives
            analytics.Statistics = await _calculator.CalculateStatisticsAsync(elements);
            
            // Détection d'anomalies
            analytics.Anomalies = await _anomalyDetector.DetectAsync(elements, results);
            
            // Analyse des tendances (si historique disponible)
            if (context.HistoricalData != null)
            {
                // Without historical data, Trends keeps whatever value ProjectAnalytics gives it
                // on creation.
                analytics.Trends = await _trendAnalyzer.AnalyzeTrendsAsync(
                    context.HistoricalData, 
                    elements);
            }
            
            // Génération de recommandations
            analytics.Recommendations = GenerateRecommendations(analytics);
            
            return analytics;
        }

        /// <summary>
        /// Génère des recommandations
        /// </summary>
        private List<Recommendation> GenerateRecommendations(ProjectAnalytics analytics)
        {
            // Both thresholds are strict: an error rate of exactly 0.1 or exactly 100 missing
            // parameters gives no recommendation. For example, ErrorRate 0.1234 gives a High entry
            // showing 12.34 % (formatted by the current culture), and MissingParameters 150 gives
            // a Medium one; both can be returned together.
            var recommendations = new List<Recommendation>();
            
            // Recommandation sur le taux d'erreur
            if (analytics.Statistics.ErrorRate > 0.1)
            {
                recommendations.Add(new Recommendation
                {
                    Priority = Priority.High,
                    Title = "Taux d'erreur élevé",
                    Description = $"Le taux d'erreur est de {analytics.Statistics.ErrorRate:P2}. " +
                                 "Revoyez les règles de validation.",
                    Action = "Ajustez les seuils des règles QC"
                });
            }
            
            // Recommandation sur les paramètres manquants
            if (analytics.Statistics.MissingParameters > 100)
            {
                // When the calculator is StatisticsCalculator, each element can add two to
                // MissingParameters, so as few as 51 elements lacking data can pass this
                // threshold.
                recommendations.Add(new Recommendation
                {
                    Priority = Priority.Medium,
                    Title = "Paramètres manquants",
                    Description = $"{analytics.Statistics.MissingParameters} paramètres requis manquants.",
                    Action = "Complétez les paramètres obligatoires"
                });
            }
            
            return recommendations;
        }

        /// <summary>
        /// Calcule les métriques de performance
        /// </summary>
        public async Task<PerformanceMetrics> MeasurePerformanceAsync(
            Func<Task> operation, 
            string operationName)
        {
            // Passing true forces a collection so the baseline excludes earlier garbage; the
            // second read does not collect, so MemoryUsage includes garbage made by the operation
            // and can be negative if a collection runs meanwhile.
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            var memoryBefore = GC.GetTotalMemory(true);
            
            // If the operation throws, the exception propagates and no metrics are returned.
            await operation();
            
            var memoryAfter = GC.GetTotalMemory(false);
            var elapsed = stopwatch.Elapsed;
            
            // Timestamp is local time and marks when measurement finished, not when it started.
            return new PerformanceMetrics
            {
                OperationName = operationName,
                Duration = elapsed,
                MemoryUsage = memoryAfter - memoryBefore,
                Timestamp = DateTime.Now
            };
        }
    }
}
