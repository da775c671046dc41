/*
 * Compares two versions of a list of model elements and builds a ComparisonResult holding
 * per-element deltas, counts, area and volume totals by category, and the run time. CompareAsync
 * runs on the thread pool. It optionally builds the spatial index, pairs elements through
 * ElementMatcher and turns each pair into a ModelDelta in AnalyzeElementDelta. It then derives
 * statistics and quantitative impact from the deltas plus the match list. Modified pairs get
 * property changes from both parameters and reflected numeric properties, plus an averaged
 * deviation score when geometric comparison is on. DeltaReportGenerator wraps a finished result
 * into a report.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using MelriLix.Core.Abstractions;
using MelriLix.Core.Models;

namespace MelriLix.Core.Services
{
    public class ModelComparer
    {
        private readonly ILogger _logger;
        /// <summary>
        /// Shared by every call on this instance. Each call that enables geometric comparison
        /// rebuilds it from that call's current list.
        /// </summary>
        private readonly ISpatialIndexer _spatialIndexer;

        public ModelComparer(ILogger logger, ISpatialIndexer spatialIndexer)
        {
            _logger = logger;
            _spatialIndexer = spatialIndexer;
        }

        /// <summary>
        /// MatchingTolerance decides Exact versus Modified, while PropertyComparisonThreshold only
        /// decides which differences get recorded. A Modified element can therefore carry an empty
        /// PropertyChanges when all of its differences stay within the second threshold.
        /// </summary>
        public async Task<ComparisonResult> CompareAsync(
            List<BimElement> baseline, 
            List<BimElement> current, 
            ComparisonOptions options)
        {
            return await Task.Run(() =>
            {
                var result = new ComparisonResult();
                // Started inside the task, so ComparisonDuration covers indexing, matching,
                // analysis and statistics but not time spent waiting to be scheduled.
                var stopwatch = Stopwatch.StartNew();

                // Build spatial indexes if geometric comparison is enabled
                if (options.EnableGeometricComparison)
                {
                    _spatialIndexer.BuildIndex(current);
                }

                // Match elements between versions
                var matcher = new ElementMatcher(options.MatchingTolerance);
                var matches = matcher.FindMatches(baseline, current);

                // Analyze deltas
                int unchangedCount = 0;
                // Exact pairs are only counted, never stored, so result.Deltas holds Added,
                // Deleted and Modified entries only.
                foreach (var match in matches)
                {
                    var delta = AnalyzeElementDelta(match, options);
                    if (delta.Change != ChangeType.Unchanged)
                    {
                        result.Deltas.Add(delta);
                    }
                    else
                    {
                        unchangedCount++;
                    }
                }

                // Calculate statistics
                result.Statistics = CalculateStatistics(result.Deltas, baseline.Count, current.Count, unchangedCount);

                // Calculate quantitative impact with category breakdown
                result.QuantitativeImpact = CalculateQuantitativeImpact(result.Deltas, matches);
                // Distinct uses the default case-sensitive string comparison and keeps
                // first-occurrence order. This differs from the case-insensitive lookups in
                // CalculateQuantitativeImpact.
                result.ChangedElementIds = result.Deltas
                    .Where(d => d.Change != ChangeType.Unchanged && !string.IsNullOrEmpty(d.ElementId))
                    .Select(d => d.ElementId!)
                    .Distinct()
                    .ToList();

                result.ComparisonDuration = stopwatch.Elapsed;

                _logger.Info($"Comparaison terminée: {result.Deltas.Count} changements détectés, " +
                            $"ΔArea={result.QuantitativeImpact.TotalDeltaArea:F2} m², " +
                            $"ΔVolume={result.QuantitativeImpact.TotalDeltaVolume:F2} m³");
                return result;
            });
        }

        /// <summary>
        /// Id and Category come from the current element when there is one, otherwise from the
        /// baseline, so a Deleted delta still carries both. Added and Deleted deltas get no
        /// property changes or deviation.
        /// </summary>
        private ModelDelta AnalyzeElementDelta(ElementMatch match, ComparisonOptions options)
        {
            var delta = new ModelDelta
            {
                ElementId = match.Current?.Id ?? match.Baseline?.Id,
                Category = match.Current?.Category ?? match.Baseline?.Category
            };

            switch (match.Type)
            {
                case MatchType.Exact:
                    delta.Change = ChangeType.Unchanged;
                    break;

                case MatchType.Added:
                    delta.Change = ChangeType.Added;
                    break;

                case MatchType.Deleted:
                    delta.Change = ChangeType.Deleted;
                    break;

                case MatchType.Modified:
                    delta.Change = ChangeType.Modified;
                    // The null-forgiving operators rely on FindMatches setting both Baseline and
                    // Current for every Modified match.
                    delta.PropertyChanges = CompareProperties(
                        match.Baseline!.Parameters,
                        match.Current!.Parameters,
                        options.PropertyComparisonThreshold);
                    
                    // Also check typed properties (Area, Volume, etc.) for changes
                    CompareTypedProperties(match.Baseline, match.Current, delta.PropertyChanges, options.PropertyComparisonThreshold);

                    if (options.EnableGeometricComparison)
                    {
                        // Left at its default for every delta that is not Modified or when
                        // geometric comparison is off.
                        delta.GeometricDeviation = CalculateGeometricDeviation(match.Baseline, match.Current);
                    }
                    break;
            }

            return delta;
        }

        /// <summary>
        /// Walks the union of both key sets. A key missing on one side reads as null through
        /// TryGetValue, so an added or removed parameter always shows as a change with null on the
        /// missing side.
        /// </summary>
        private Dictionary<string, PropertyDelta> CompareProperties(
            Dictionary<string, object> baselineProps,
            Dictionary<string, object> currentProps,
            double threshold)
        {
            var changes = new Dictionary<string, PropertyDelta>();

            var allKeys = baselineProps.Keys.Union(currentProps.Keys);
            foreach (var key in allKeys)
            {
                baselineProps.TryGetValue(key, out var oldVal);
                currentProps.TryGetValue(key, out var newVal);

                if (!AreValuesEqual(oldVal, newVal, threshold))
                {
                    changes[key] = new PropertyDelta
                    {
                        Name = key,
                        OldValue = oldVal,
                        NewValue = newVal,
                        PercentageChange = CalculatePercentageChange(oldVal, newVal)
                    };
                }
            }

            return changes;
        }

        /// <summary>
        /// Each call creates a fresh generator, which holds no state.
        /// </summary>
        public async Task<ComparisonReport> GenerateDeltaReportAsync(
            ComparisonResult result, 
            ReportFormat format)
        {
            var generator = new DeltaReportGenerator();
            return await generator.GenerateAsync(result, format);
        }

        /// <summary>
        /// TotalElements is the larger of the two list sizes. ChangePercentage is a fraction, not
        /// multiplied by 100. Example: 10 baseline and 10 current elements with 1 added, 1 deleted
        /// and 2 modified give 4 / 10 = 0.4. Empty lists give 0.
        /// </summary>
        private ComparisonStatistics CalculateStatistics(
            List<ModelDelta> deltas,
            int baselineCount,
            int currentCount,
            int unchangedCount)
        {
            var stats = new ComparisonStatistics
            {
                TotalElements = Math.Max(baselineCount, currentCount),
                AddedElements = deltas.Count(d => d.Change == ChangeType.Added),
                DeletedElements = deltas.Count(d => d.Change == ChangeType.Deleted),
                ModifiedElements = deltas.Count(d => d.Change == ChangeType.Modified),
                UnchangedElements = unchangedCount
            };

            stats.ChangePercentage = stats.TotalElements > 0
                ? (double)(stats.AddedElements + stats.DeletedElements + stats.ModifiedElements) / stats.TotalElements
                : 0;

            return stats;
        }

        /// <summary>
        /// Groups the deltas by category and sums signed area and volume changes. Before and after
        /// values are read back from the matched elements by reflection.
        /// </summary>
        private QuantitativeImpactSummary CalculateQuantitativeImpact(List<ModelDelta> deltas, List<ElementMatch> matches)
        {
            var impact = new QuantitativeImpactSummary();
            var categoryMap = new Dictionary<string, CategoryQuantitativeDelta>(System.StringComparer.OrdinalIgnoreCase);
            var matchLookup = new Dictionary<string, ElementMatch>(System.StringComparer.OrdinalIgnoreCase);

            // Build lookup for matches to get before/after values
            foreach (var match in matches)
            {
                var id = match.Current?.Id ?? match.Baseline?.Id;
                // Ids are keyed ignoring case and the first match per Id is kept, so Ids that
                // differ only in case share one entry.
                if (!string.IsNullOrEmpty(id) && !matchLookup.ContainsKey(id))
                {
                    matchLookup[id] = match;
                }
            }

            // Process each delta
            foreach (var delta in deltas)
            {
                // A null category is grouped as "Unknown". Category names are compared ignoring
                // case, and the spelling seen first becomes the Category label.
                var category = delta.Category ?? "Unknown";
                if (!categoryMap.TryGetValue(category, out var catDelta))
                {
                    catDelta = new CategoryQuantitativeDelta { Category = category };
                    categoryMap[category] = catDelta;
                }

                // Get quantitative values from match
                ElementMatch? match = null;
                if (!string.IsNullOrEmpty(delta.ElementId))
                {
                    matchLookup.TryGetValue(delta.ElementId, out match);
                }

                // An element without a readable Area or Volume contributes 0 for that quantity.
                double beforeArea = 0, afterArea = 0;
                double beforeVolume = 0, afterVolume = 0;

                if (match?.Baseline != null)
                {
                    beforeArea = GetTypedPropertyValue(match.Baseline, "Area") ?? 0;
                    beforeVolume = GetTypedPropertyValue(match.Baseline, "Volume") ?? 0;
                }

                if (match?.Current != null)
                {
                    afterArea = GetTypedPropertyValue(match.Current, "Area") ?? 0;
                    afterVolume = GetTypedPropertyValue(match.Current, "Volume") ?? 0;
                }

                // Accumulate deltas by change type
                switch (delta.Change)
                {
                    // Added elements add their current value, deleted ones subtract their baseline
                    // value, and modified ones add the difference. For example, a wall growing
                    // from area 10 to 12 adds 2, and a deleted slab of area 5 subtracts 5.
                    case ChangeType.Added:
                        catDelta.AddedCount++;
                        catDelta.DeltaArea += afterArea;
                        catDelta.DeltaVolume += afterVolume;
                        break;
                    case ChangeType.Deleted:
                        catDelta.DeletedCount++;
                        catDelta.DeltaArea -= beforeArea;
                        catDelta.DeltaVolume -= beforeVolume;
                        break;
                    case ChangeType.Modified:
                        catDelta.ModifiedCount++;
                        catDelta.DeltaArea += (afterArea - beforeArea);
                        catDelta.DeltaVolume += (afterVolume - beforeVolume);
                        break;
                }
            }

            impact.ByCategory = new List<CategoryQuantitativeDelta>(categoryMap.Values);
            
            // Calculate totals
            foreach (var cat in impact.ByCategory)
            {
                // The totals are exactly the sum of the per-category figures.
                impact.TotalDeltaArea += cat.DeltaArea;
                impact.TotalDeltaVolume += cat.DeltaVolume;
            }

            return impact;
        }

        /// <summary>
        /// Two nulls are equal, and a single null is a change. Two doubles are equal within the
        /// threshold, inclusive: with threshold 0.01, 2.00 against 2.01 is equal. Anything else
        /// uses Equals, so an int and a double never match and a float is compared exactly.
        /// </summary>
        private bool AreValuesEqual(object? oldVal, object? newVal, double threshold)
        {
            if (oldVal == null && newVal == null) return true;
            if (oldVal == null || newVal == null) return false;

            if (oldVal is double oldDouble && newVal is double newDouble)
            {
                return Math.Abs(oldDouble - newDouble) <= threshold;
            }

            return oldVal.Equals(newVal);
        }

        /// <summary>
        /// Example: 4 to 5 gives 25. A zero old value or any non-double operand gives null.
        /// </summary>
        private double? CalculatePercentageChange(object? oldVal, object? newVal)
        {
            if (oldVal is double oldDouble && newVal is double newDouble)
            {
                if (oldDouble != 0)
                {
                    return ((newDouble - oldDouble) / oldDouble) * 100;
                }
            }
            return null;
        }

        /// <summary>
        /// Averages whichever terms are available: the planar location distance in raw coordinate
        /// units, the mean relative bounding-box difference, and the relative difference of each
        /// numeric property. Example: distance 0.5, box 0.1 and Area 10 to 12 (2 / 12 ≈ 0.167) give
        /// (0.5 + 0.1 + 0.167) / 3 ≈ 0.256.
        /// </summary>
        private double CalculateGeometricDeviation(BimElement baseline, BimElement current)
        {
            double totalDeviation = 0;
            int comparisons = 0;

            // 1. Location deviation (distance between element centers)
            var locDeviation = CalculateLocationDeviation(baseline, current);
            // -1 marks missing or unparsable data. A real distance of 0 still counts as a
            // comparison.
            if (locDeviation >= 0)
            {
                totalDeviation += locDeviation;
                comparisons++;
            }

            // 2. Bounding box deviation (difference in dimensions)
            var bboxDeviation = CalculateBoundingBoxDeviation(baseline, current);
            if (bboxDeviation >= 0)
            {
                totalDeviation += bboxDeviation;
                comparisons++;
            }

            // 3. Compare actual typed properties (Area, Volume, Length, Width, Height)
            var propertiesToCompare = new[] { "Area", "Volume", "Length", "Width", "Height", "Thickness", "Diameter", "CrossSectionArea" };
            foreach (var propName in propertiesToCompare)
            {
                var baselineValue = GetTypedPropertyValue(baseline, propName);
                var currentValue = GetTypedPropertyValue(current, propName);

                if (baselineValue.HasValue && currentValue.HasValue)
                {
                    var maxValue = Math.Max(Math.Abs(baselineValue.Value), Math.Abs(currentValue.Value));
                    // Properties that are zero on both sides are skipped rather than counted as
                    // zero deviation.
                    if (maxValue > 0)
                    {
                        var deviation = Math.Abs(currentValue.Value - baselineValue.Value) / maxValue;
                        totalDeviation += deviation;
                        comparisons++;
                    }
                }
            }

            // Returns 0 when nothing could be compared, the same value as a perfect match.
            return comparisons > 0 ? totalDeviation / comparisons : 0;
        }

        /// <summary>
        /// Calculates deviation based on element location difference.
        /// </summary>
        private double CalculateLocationDeviation(BimElement baseline, BimElement current)
        {
            // The parameter must be a string of the form "x,y". Any other type turns into null
            // through the as cast and gives -1.
            if (!baseline.Parameters.TryGetValue("Location", out var baseLoc) ||
                !current.Parameters.TryGetValue("Location", out var currLoc))
            {
                return -1; // No location data
            }

            var baseCoords = ParseLocation(baseLoc as string);
            var currCoords = ParseLocation(currLoc as string);

            if (baseCoords == null || currCoords == null)
            {
                return -1;
            }

            // Euclidean distance
            var dx = currCoords.Item1 - baseCoords.Item1;
            var dy = currCoords.Item2 - baseCoords.Item2;
            // Only x and y are used. For example, (0,0) to (3,4) gives 5.
            return Math.Sqrt(dx * dx + dy * dy);
        }

        private Tuple<double, double>? ParseLocation(string? locStr)
        {
            if (string.IsNullOrEmpty(locStr)) return null;
            // Parts beyond the second are ignored, so "1,2,3" gives (1,2). Invariant culture means
            // decimals need a dot.
            var parts = locStr.Split(',');
            if (parts.Length >= 2 &&
                double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var x) &&
                double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var y))
            {
                return Tuple.Create(x, y);
            }
            return null;
        }

        /// <summary>
        /// Calculates deviation based on bounding box dimensions difference.
        /// </summary>
        private double CalculateBoundingBoxDeviation(BimElement baseline, BimElement current)
        {
            // Same -1 convention as the location term. The value must be a string like "2x3x4".
            if (!baseline.Parameters.TryGetValue("BoundingBox", out var baseBbox) ||
                !current.Parameters.TryGetValue("BoundingBox", out var currBbox))
            {
                return -1; // No bounding box data
            }

            var baseDims = ParseBoundingBox(baseBbox as string);
            var currDims = ParseBoundingBox(currBbox as string);

            if (baseDims == null || currDims == null)
            {
                return -1;
            }

            // Compare each dimension
            double totalDiff = 0;
            // Both arrays have length 3, because ParseBoundingBox returns nothing else.
            for (int i = 0; i < baseDims.Length; i++)
            {
                var maxDim = Math.Max(Math.Abs(baseDims[i]), Math.Abs(currDims[i]));
                if (maxDim > 0)
                {
                    totalDiff += Math.Abs(currDims[i] - baseDims[i]) / maxDim;
                }
            }

            // Example: 2x3x4 against 2x3x5 gives (0 + 0 + 1 / 5) / 3 ≈ 0.067.
            return totalDiff / baseDims.Length;
        }

        private double[]? ParseBoundingBox(string? bboxStr)
        {
            if (string.IsNullOrEmpty(bboxStr)) return null;
            // Splits on lowercase 'x' only and needs exactly three parts, so "2X3X4" or "2x3"
            // gives null.
            var parts = bboxStr.Split('x');
            if (parts.Length == 3 &&
                double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var l) &&
                double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var w) &&
                double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var h))
            {
                return new[] { l, w, h };
            }
            return null;
        }

        /// <summary>
        /// Reads a public instance property by name, ignoring case. It yields a value only for
        /// double or double? properties holding a value, and null on a missing property, another
        /// type or any reflection exception.
        /// </summary>
        private double? GetTypedPropertyValue(BimElement element, string propertyName)
        {
            try
            {
                var property = element.GetType().GetProperty(propertyName, 
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.IgnoreCase);
                
                if (property != null && (property.PropertyType == typeof(double) || property.PropertyType == typeof(double?)))
                {
                    var value = property.GetValue(element);
                    if (value is double d)
                    {
                        return d;
                    }
                }
            }
            catch
            {
                // Ignore reflection errors
            }
            return null;
        }

        /// <summary>
        /// Adds changes for the reflected numeric properties into the dictionary already filled
        /// from parameters.
        /// </summary>
        private void CompareTypedProperties(BimElement baseline, BimElement current, 
            Dictionary<string, PropertyDelta> changes, double threshold)
        {
            var propertiesToCompare = new[] { "Area", "Volume", "Length", "Width", "Height", "Thickness", "Diameter", "CrossSectionArea" };
            
            foreach (var propName in propertiesToCompare)
            {
                // A parameter with the same key already recorded takes precedence, and the
                // reflected value is not checked.
                if (changes.ContainsKey(propName))
                {
                    continue;
                }

                var baselineValue = GetTypedPropertyValue(baseline, propName);
                var currentValue = GetTypedPropertyValue(current, propName);

                if (baselineValue.HasValue || currentValue.HasValue)
                {
                    // A missing side counts as 0 for the difference but is recorded as null.
                    // Example: no baseline Area and a current Area of 3 gives OldValue null,
                    // NewValue 3 and PercentageChange null.
                    var baselineVal = baselineValue ?? 0;
                    var currentVal = currentValue ?? 0;
                    
                    if (Math.Abs(baselineVal - currentVal) > threshold)
                    {
                        changes[propName] = new PropertyDelta
                        {
                            Name = propName,
                            OldValue = baselineValue.HasValue ? (object)baselineValue.Value : null,
                            NewValue = currentValue.HasValue ? (object)currentValue.Value : null,
                            PercentageChange = baselineVal != 0 ? ((currentVal - baselineVal) / baselineVal) * 100 : (double?)null
                        };
                    }
                }
            }
        }
    }

    /// <summary>
    /// Builds the report synchronously and returns it as a completed task. GeneratedDate uses local
    /// time, and Format holds the enum member's name.
    /// </summary>
    public class DeltaReportGenerator
    {
        public async Task<ComparisonReport> GenerateAsync(ComparisonResult result, ReportFormat format)
        {
            return await Task.FromResult(new ComparisonReport
            {
                Title = "Comparison Report",
                GeneratedDate = DateTime.Now,
                Result = result,
                Format = format.ToString()
            });
        }
    }
}
