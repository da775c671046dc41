using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelriLix.Core.Abstractions;
using MelriLix.Core.Models;

namespace MelriLix.Core.Analytics
{
    /// <summary>
    /// Analyzes trends from historical analysis data.
    /// Tracks element count growth, material completion rate, and category diversity over time.
    /// </summary>
    public class TrendAnalyzer : ITrendAnalyzer
    {
        /// <summary>
        /// Analyze trends by comparing historical data with current analysis results.
        /// Produces up to three trend series: element count, material completion, category diversity.
        /// </summary>
        public Task<List<Trend>> AnalyzeTrendsAsync(List<HistoricalData> historicalData, List<BimElement> currentData)
        {
            var trends = new List<Trend>();

            // A null or empty history, or a null current list, gives an empty list and never null,
            // so callers can iterate the result directly.
            if (historicalData == null || historicalData.Count == 0 || currentData == null)
            {
                return Task.FromResult(trends);
            }

            var countTrend = BuildElementCountTrend(historicalData, currentData);
            if (countTrend != null) trends.Add(countTrend);

            var materialTrend = BuildMaterialCompletionTrend(historicalData, currentData);
            if (materialTrend != null) trends.Add(materialTrend);

            var diversityTrend = BuildCategoryDiversityTrend(historicalData, currentData);
            if (diversityTrend != null) trends.Add(diversityTrend);

            return Task.FromResult(trends);
        }

        /// <summary>
        /// Build a trend tracking total element count over time.
        /// </summary>
        private Trend BuildElementCountTrend(List<HistoricalData> history, List<BimElement> current)
        {
            var trend = new Trend { Name = "Nombre total d'éléments" };

            // Snapshots are sorted by date so that the first and last points compared by
            // ComputeDirection are the oldest and the newest.
            foreach (var h in history.OrderBy(h => h.Date).ToList())
            {
                // Snapshots from the history carry no element list, only Metadata["ElementCount"]
                // (as AnalyticsViewModel fills it); a snapshot with neither adds the value 0. This
                // series alone keeps such snapshots, while the other two series skip them.
                int count = h.Elements != null && h.Elements.Count > 0 ? h.Elements.Count
                    : h.Metadata != null && h.Metadata.TryGetValue("ElementCount", out var c) ? Convert.ToInt32(c) : 0;
                trend.DataPoints.Add(new DataPoint
                {
                    Date = h.Date,
                    Value = count
                });
            }

            // The current model is always added last, stamped with the local time, so it becomes
            // the comparison end point.
            trend.DataPoints.Add(new DataPoint
            {
                Date = DateTime.Now,
                Value = current.Count
            });

            trend.TrendDirection = ComputeDirection(trend.DataPoints);

            // With a non-empty history there are always at least two points here. The check
            // matters mainly in the other two builders, where empty snapshots are skipped.
            if (trend.DataPoints.Count < 2)
            {
                return null;
            }

            return trend;
        }

        /// <summary>
        /// Build a trend tracking material completion rate over time.
        /// </summary>
        private Trend BuildMaterialCompletionTrend(List<HistoricalData> history, List<BimElement> current)
        {
            var trend = new Trend { Name = "Taux de remplissage matériau" };

            foreach (var h in history.OrderBy(h => h.Date).ToList())
            {
                // Empty snapshots are left out so that they do not show up as 0 % material and
                // distort the trend.
                if (h.Elements == null || h.Elements.Count == 0) continue;

                double rate = ComputeMaterialCompletionRate(h.Elements);
                trend.DataPoints.Add(new DataPoint
                {
                    Date = h.Date,
                    Value = rate
                });
            }

            // An empty current model is not plotted. The trend then ends at the last non-empty
            // snapshot.
            if (current.Count > 0)
            {
                double currentRate = ComputeMaterialCompletionRate(current);
                trend.DataPoints.Add(new DataPoint
                {
                    Date = DateTime.Now,
                    Value = currentRate
                });
            }

            trend.TrendDirection = ComputeDirection(trend.DataPoints);

            if (trend.DataPoints.Count < 2) return null;

            return trend;
        }

        /// <summary>
        /// Build a trend tracking the number of distinct element categories over time.
        /// </summary>
        private Trend BuildCategoryDiversityTrend(List<HistoricalData> history, List<BimElement> current)
        {
            var trend = new Trend { Name = "Nombre de catégories distinctes" };

            foreach (var h in history.OrderBy(h => h.Date).ToList())
            {
                // Skipping empty snapshots keeps a count of 0 categories from appearing as a
                // sudden drop.
                if (h.Elements == null || h.Elements.Count == 0) continue;

                // Elements with a null category are grouped together under "Unknown", so they
                // count as one category and not as none.
                int distinctCategories = h.Elements
                    .Select(e => e.Category ?? "Unknown")
                    .Distinct()
                    .Count();

                trend.DataPoints.Add(new DataPoint
                {
                    Date = h.Date,
                    Value = distinctCategories
                });
            }

            if (current.Count > 0)
            {
                int currentDiversity = current
                    .Select(e => e.Category ?? "Unknown")
                    .Distinct()
                    .Count();

                trend.DataPoints.Add(new DataPoint
                {
                    Date = DateTime.Now,
                    Value = currentDiversity
                });
            }

            trend.TrendDirection = ComputeDirection(trend.DataPoints);

            if (trend.DataPoints.Count < 2) return null;

            return trend;
        }

        /// <summary>
        /// Compute the percentage of structural elements that have a valid material assigned.
        /// </summary>
        private static double ComputeMaterialCompletionRate(List<BimElement> elements)
        {
            // This guards the empty list. Callers already skip empty sets, so 0 is never plotted
            // from here.
            if (elements.Count == 0) return 0;

            int withMaterial = 0;
            int structural = 0;

            // Only the six structural types count towards the denominator. Any other element is
            // skipped and affects neither count.
            foreach (var el in elements)
            {
                // Only count structural elements that need material data
                bool isStructural = el is Wall || el is Floor || el is Slab || el is Column || el is Beam || el is Roof;
                if (!isStructural) continue;

                structural++;

                // Each structural type exposes its own Material property, so the element is cast
                // type by type. If a new structural type is added to isStructural, it also needs a
                // branch here, or it is counted as having no material.
                string mat = null;
                var wall = el as Wall;
                if (wall != null) mat = wall.Material;
                else
                {
                    var floor = el as Floor;
                    if (floor != null) mat = floor.Material;
                    else
                    {
                        var slab = el as Slab;
                        if (slab != null) mat = slab.Material;
                        else
                        {
                            var col = el as Column;
                            if (col != null) mat = col.Material;
                            else
                            {
                                var beam = el as Beam;
                                if (beam != null) mat = beam.Material;
                                else
                                {
                                    var roof = el as Roof;
                                    if (roof != null) mat = roof.Material;
                                }
                            }
                        }
                    }
                }

                // An empty string counts as missing, in the same way as null.
                if (!string.IsNullOrEmpty(mat))
                    withMaterial++;
            }

            // A set with no structural elements has nothing missing, so it reports 100 % rather
            // than dividing by zero. For example, a model of only doors reports 100.
            if (structural == 0) return 100.0;
            // The cast to double must come before the division, otherwise the integer result is
            // truncated. For example, 3 of 4 gives 75.0 rather than 0.
            return (double)withMaterial / structural * 100.0;
        }

        /// <summary>
        /// Determine trend direction based on comparison of first and last data point.
        /// </summary>
        private static string ComputeDirection(List<DataPoint> points)
        {
            // A single point has nothing to compare with, so the direction is "Stable".
            if (points.Count < 2) return "Stable";

            var first = points[0].Value;
            var last = points[points.Count - 1].Value;

            // When the first value is near zero a percentage change cannot be computed, so any
            // rise counts as "Hausse" and anything else, including a fall, is reported as
            // "Stable". For example, 0 then 12 gives "Hausse"; 0 then 0 gives "Stable".
            if (Math.Abs(first) < 0.001) return last > first ? "Hausse" : "Stable";

            // The change is relative to the size of the first value, so a negative starting value
            // still gives the right sign. For example, 200 then 215 gives 0.075, which is
            // "Hausse"; 200 then 205 gives 0.025, which is "Stable".
            double pctChange = (last - first) / Math.Abs(first);

            // A band of ±5 % counts as "Stable", so small swings between snapshots are not
            // reported as a trend.
            if (pctChange > 0.05) return "Hausse";
            if (pctChange < -0.05) return "Baisse";
            return "Stable";
        }
    }
}
