/*
 * Turns a flat list of BIM elements into an ordered construction sequence. GeneratePhasing checks
 * the "Scheduling" feature, groups elements by level, by phase or by category rank plus level, and
 * hands the groups to BuildReport. BuildReport makes one numbered step per group, indexes elements
 * by id and may merge steps down to a maximum. GetElementsAtStep then reads a finished report and
 * returns everything built up to a given step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelriLix.Core.Abstractions;
using MelriLix.Core.Licensing;
using MelriLix.Core.Models;

namespace MelriLix.Core.Services
{
    /// <summary>
    /// Generates construction phasing / sequence schedules grouping elements
    /// by category priority, level order and structural dependencies.
    /// </summary>
    public class ConstructionPhasingService : IConstructionPhasingService
    {
        // Default category construction order (top → bottom)
        private static readonly Dictionary<string, int> CategoryOrder = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            { "StructuralFoundations", 1 },
            { "Columns", 2 },
            { "Beams", 2 },
            { "Floors", 3 },
            { "Walls", 4 },
            { "CurtainWalls", 4 },
            { "Roofs", 4 },
            { "Doors", 5 },
            { "Windows", 5 },
            { "MechanicalEquipment", 6 },
            { "ElectricalEquipment", 6 },
            { "Ceilings", 7 },
            { "GenericModels", 7 }
        };

        private readonly ILogger _logger;
        private readonly ILicenseManager _licenseManager;

        public ConstructionPhasingService(ILogger logger, ILicenseManager licenseManager)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _licenseManager = licenseManager ?? throw new ArgumentNullException(nameof(licenseManager));
        }

        public PhasingReport GeneratePhasing(List<BimElement> elements, PhasingOptions options)
        {
            if (elements == null) throw new ArgumentNullException(nameof(elements));
            if (options == null) throw new ArgumentNullException(nameof(options));

            // Without the feature the caller gets a report with only Strategy set, with no steps,
            // no element index and zero totals, rather than an exception.
            if (!_licenseManager.CheckFeatureAccess("Scheduling"))
            {
                _logger.Warning("Scheduling feature requires Professional+ license.");
                return new PhasingReport { Strategy = options.Strategy };
            }

            _logger.Info($"Generating phasing with strategy {options.Strategy} for {elements.Count} elements.");

            List<IGrouping<string, BimElement>> groups;

            // Any strategy value not matched here, including unrecognised enum values, falls
            // through to the category-then-level grouping.
            switch (options.Strategy)
            {
                case PhasingStrategy.ByLevel:
                    groups = GenerateByLevel(elements);
                    break;

                case PhasingStrategy.ByPhase:
                    groups = GenerateByPhase(elements);
                    break;

                case PhasingStrategy.ByCategoryThenLevel:
                default:
                    groups = GenerateByCategoryThenLevel(elements);
                    break;
            }

            var report = BuildReport(elements, groups, options);
            _logger.Info($"Phasing generated: {report.Steps.Count} steps, {report.TotalElements} elements.");
            return report;
        }

        public List<BimElement> GetElementsAtStep(PhasingReport report, int step)
        {
            if (report == null) throw new ArgumentNullException(nameof(report));
            // Steps are zero-based, and an out-of-range step yields an empty list instead of
            // throwing.
            if (step < 0 || step >= report.Steps.Count)
                return new List<BimElement>();

            // The result is cumulative: ids from step 0 through the requested step are unioned, so
            // step 2 returns the elements of steps 0, 1 and 2, with duplicates removed by the set.
            var targetIds = new HashSet<string>();
            for (int i = 0; i <= step; i++)
            {
                foreach (var id in report.Steps[i].ElementIds)
                    targetIds.Add(id);
            }

            var result = new List<BimElement>();
            foreach (var id in targetIds)
            {
                // Ids with no entry in ElementIndex are skipped, and output order follows HashSet
                // enumeration rather than step order.
                if (report.ElementIndex.TryGetValue(id, out var element))
                    result.Add(element);
            }

            return result;
        }

        private List<IGrouping<string, BimElement>> GenerateByLevel(List<BimElement> elements)
        {
            // Null levels are grouped as "Unknown", and levels sort as text, so "Level 10" comes
            // before "Level 2".
            return elements
                .GroupBy(e => e.Level ?? "Unknown")
                .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        private List<IGrouping<string, BimElement>> GenerateByPhase(List<BimElement> elements)
        {
            return elements
                .GroupBy(e => GetPhaseValue(e))
                .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Sorts by category rank, then by level, and groups on a "rank_level" key. GroupBy keeps
        /// the order in which keys first appear, so the groups come out already sequenced. Because
        /// the key uses the rank and not the category, a column and a beam on "L1" both land in
        /// step "2_L1".
        /// </summary>
        private List<IGrouping<string, BimElement>> GenerateByCategoryThenLevel(List<BimElement> elements)
        {
            return elements
                .OrderBy(e => GetCategoryOrder(e))
                .ThenBy(e => e.Level ?? "Unknown", StringComparer.OrdinalIgnoreCase)
                .GroupBy(e => $"{GetCategoryOrder(e)}_{e.Level ?? "Unknown"}")
                .ToList();
        }

        private PhasingReport BuildReport(List<BimElement> elements, List<IGrouping<string, BimElement>> groups, PhasingOptions options)
        {
            var report = new PhasingReport
            {
                Strategy = options.Strategy,
                TotalElements = elements.Count
            };

            // Elements with a null or empty id are left out of the index, and for a duplicate id
            // the later element wins.
            foreach (var e in elements)
            {
                if (!string.IsNullOrEmpty(e.Id))
                    report.ElementIndex[e.Id] = e;
            }

            int stepIndex = 0;
            foreach (var group in groups)
            {
                var step = new PhasingStep
                {
                    Index = stepIndex,
                    Label = BuildStepLabel(group, options.Strategy),
                    ElementIds = group.Where(e => e.Id != null).Select(e => e.Id).ToList()
                };

                report.Steps.Add(step);
                stepIndex++;
            }

            // Merging runs only when MaxSteps is set, positive and exceeded. Zero or negative
            // values leave the steps untouched.
            if (options.MaxSteps.HasValue && options.MaxSteps.Value > 0 && report.Steps.Count > options.MaxSteps.Value)
            {
                report.Steps = MergeSteps(report.Steps, options.MaxSteps.Value);
            }

            return report;
        }

        private List<PhasingStep> MergeSteps(List<PhasingStep> steps, int maxSteps)
        {
            var merged = new List<PhasingStep>();
            // Steps are merged in consecutive chunks of ceil(count / max). With 10 steps and a
            // maximum of 4 the chunk size is 3, giving chunks of 3, 3, 3 and 1. With 9 steps and a
            // maximum of 4 it gives only 3 steps, so the result can be below the maximum.
            int chunkSize = (int)Math.Ceiling(steps.Count / (double)maxSteps);

            for (int i = 0; i < steps.Count; i += chunkSize)
            {
                var chunk = steps.Skip(i).Take(chunkSize).ToList();
                // Merged steps are renumbered from 0. A label reads "first → last" when a chunk
                // holds more than one step.
                var combined = new PhasingStep
                {
                    Index = merged.Count,
                    Label = chunk.First().Label + (chunk.Count > 1 ? " → " + chunk.Last().Label : ""),
                    ElementIds = chunk.SelectMany(s => s.ElementIds).ToList()
                };
                merged.Add(combined);
            }

            return merged;
        }

        private string BuildStepLabel(IGrouping<string, BimElement> group, PhasingStrategy strategy)
        {
            switch (strategy)
            {
                case PhasingStrategy.ByLevel:
                    return group.Key;
                case PhasingStrategy.ByPhase:
                    return group.Key;
                case PhasingStrategy.ByCategoryThenLevel:
                    // The label comes from the group's first element, so a step mixing same-rank
                    // categories shows only that element's category.
                    var first = group.FirstOrDefault();
                    if (first != null)
                        return $"{first.Category ?? "Unknown"} - {first.Level ?? "Unknown"}";
                    return group.Key;
                default:
                    return group.Key;
            }
        }

        private int GetCategoryOrder(BimElement element)
        {
            var cat = element.Category ?? "";
            // Walls are ranked before the table lookup. Exterior walls get 4, alongside roofs and
            // curtain walls, and all other walls get 5, alongside doors and windows. This
            // overrides the table's own "Walls" entry.
            if (cat.Equals("Walls", StringComparison.OrdinalIgnoreCase))
            {
                return IsExternalWall(element) ? 4 : 5;
            }

            if (CategoryOrder.TryGetValue(cat, out var order))
                return order;

            // Missing or unlisted categories rank 99, so they form the last steps.
            return 99;
        }

        private bool IsExternalWall(BimElement element)
        {
            // An "IsExternal" parameter decides only when it is a bool or a string, where "true"
            // (any case) or "1" count as exterior. Other value types fall through to the
            // "Function" check.
            if (element.Parameters.TryGetValue("IsExternal", out var ext))
            {
                if (ext is bool b) return b;
                if (ext is string s) return s.Equals("true", StringComparison.OrdinalIgnoreCase) || s == "1";
            }

            if (element.Parameters.TryGetValue("Function", out var func))
            {
                var funcStr = func?.ToString() ?? "";
                // A Function text containing "Exterior" or "External" in any case, such as
                // "Exterior Wall", marks the wall as external.
                return funcStr.IndexOf("Exterior", StringComparison.OrdinalIgnoreCase) >= 0
                    || funcStr.IndexOf("External", StringComparison.OrdinalIgnoreCase) >= 0;
            }

            return false;
        }

        private string GetPhaseValue(BimElement element)
        {
            // "Phase Created" is checked before "PhaseCreated", and null values are skipped.
            // Elements with neither parameter group under "Unknown".
            if (element.Parameters.TryGetValue("Phase Created", out var pc) && pc != null)
                return pc.ToString();
            if (element.Parameters.TryGetValue("PhaseCreated", out var pc2) && pc2 != null)
                return pc2.ToString();
            return "Unknown";
        }
    }
}
