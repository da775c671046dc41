/*
 * Finds spatial clashes between BIM elements by reducing each element to an axis-aligned box and
 * comparing boxes from two category groups per test. DetectClashesAsync resolves each box once
 * through GetBoundingBoxOrNull and buckets the elements by level. For every test it then runs
 * RunTestOnLevel on each level, in parallel for large models, plus RunCrossLevelTest on adjacent
 * levels when asked. Both feed DetectPairs, which picks sweep-and-prune or an STRtree by group
 * size, applies PassesFilters and builds ClashResult objects. All results go into one concurrent
 * bag, are deduplicated per test and element pair, sorted, and summarised by BuildReport.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MelriLix.Core.Abstractions;
using MelriLix.Core.Configuration;
using MelriLix.Core.Models;
using NetTopologySuite.Geometries;
using NetTopologySuite.Index.Strtree;

namespace MelriLix.Core.Services
{
    /// <summary>
    /// Keeps no per-run state beyond the injected logger and optional configuration. Each
    /// DetectClashesAsync call builds its own level buckets and result bag, so the static category
    /// tables are the only data shared between calls.
    /// </summary>
    public class ClashDetectionService : IClashDetectionService
    {
        private readonly ILogger _logger;
        /// <summary>
        /// May be null; GetMaxDegreeOfParallelism then falls back to the processor count.
        /// </summary>
        private readonly IConfigurationManager _configManager;

        // ---------------------------------------------------------------
        // Disciplines standards BTP
        // ---------------------------------------------------------------
        private static readonly HashSet<string> StructuralCategories = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Walls", "Structural Columns", "Structural Framing", "Floors", "Foundation", "Columns", "Beams",
            "Murs", "Poteaux porteurs", "Ossatures", "Sols", "Fondations", "Poteaux",
            "IfcWall", "IfcColumn", "IfcBeam", "IfcSlab", "IfcFooting"
        };

        /// <summary>
        /// Each category set mixes English and French category names with IFC class names and
        /// compares case-insensitively, so "ifcdoor" and "IfcDoor" match the same entry.
        /// </summary>
        private static readonly HashSet<string> ArchitecturalCategories = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Doors", "Windows", "Stairs", "Railings", "Ceilings", "Roofs", "Curtain Panels",
            "Portes", "Fenêtres", "Escaliers", "Garde-corps", "Plafonds", "Toits",
            "IfcDoor", "IfcWindow", "IfcStair", "IfcRailing", "IfcCovering", "IfcRoof"
        };

        /// <summary>
        /// Used as the B side of the STR vs MEP and ARQ vs MEP defaults. An element whose category
        /// is in none of the three sets is not picked by any default test.
        /// </summary>
        private static readonly HashSet<string> MepCategories = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Ducts", "Pipes", "Conduits", "Cable Trays", "Mechanical Equipment", "Plumbing Fixtures",
            "Gaines", "Canalisations", "Chemins de câbles", "Équipements mécaniques",
            "IfcDuctSegment", "IfcPipeSegment", "IfcCableCarrierSegment", "IfcFlowTerminal"
        };

        /// <summary>
        /// Handed to every default test as this same list instance, not a copy, so changing one
        /// returned test's ExcludedCategories changes it for all three tests and for later
        /// GetDefaultTests calls.
        /// </summary>
        private static readonly List<string> DefaultExcludedCategories = new List<string>
        {
            "IfcOpeningElement", "IfcVirtualElement", "IfcSpace", "IfcAnnotation"
        };

        /// <summary>
        /// Bucket key for elements whose Level is null. It is left out of the adjacent-level pass
        /// and turned back into a null Level by BuildClashResult.
        /// </summary>
        private const string NoLevelKey = "__NO_LEVEL__";

        // Au-delà de ce nombre d'éléments, les étages sont traités en parallèle
        private const int ParallelThreshold = 2000;

        // Seuil : en-dessous, on utilise sweep-and-prune (léger, déterministe)
        // Au-dessus, on bascule sur RTree pour optimiser les grandes maquettes
        private const int RTreeThreshold = 1000;

        /// <summary>
        /// The logger is required and a null one throws ArgumentNullException; the configuration
        /// manager is optional.
        /// </summary>
        public ClashDetectionService(ILogger logger, IConfigurationManager configManager = null)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _configManager = configManager;
        }

        /// <summary>
        /// Resolves the thread count for the per-level Parallel.ForEach. A positive configured
        /// MaxParallelThreads wins, otherwise the processor count is used, and the result is
        /// clamped to 1..upperBound. Example: nothing configured on an 8-core machine with 3 levels
        /// gives min(8, 3) = 3.
        /// </summary>
        private int GetMaxDegreeOfParallelism(int upperBound)
        {
            int configured = 0;
            // Any exception while reading settings is swallowed and treated as "not configured",
            // so a broken configuration only makes this fall back to the processor count.
            try
            {
                AppSettings settings = _configManager != null ? _configManager.GetSettings() : null;
                if (settings != null && settings.Performance != null)
                    configured = settings.Performance.MaxParallelThreads;
            }
            catch
            {
                configured = 0;
            }

            int degree = configured > 0 ? configured : Environment.ProcessorCount;
            if (degree > upperBound) degree = upperBound;
            if (degree < 1) degree = 1;
            return degree;
        }

        /// <summary>
        /// Builds new ClashTest objects on each call, with the category sets copied into fresh
        /// lists. ClashType, the exclusion flags and cross-level detection keep whatever defaults
        /// ClashTest gives them.
        /// </summary>
        public List<ClashTest> GetDefaultTests()
        {
            return new List<ClashTest>
            {
                new ClashTest
                {
                    // Tolerance is in the coordinate unit of the boxes; the description text in
                    // BuildClashResult labels depths with "m", so 0.01 reads as 1 cm.
                    Name = "STR vs MEP",
                    GroupA = "STR",
                    GroupB = "MEP",
                    Tolerance = 0.01,
                    CategoriesA = StructuralCategories.ToList(),
                    CategoriesB = MepCategories.ToList(),
                    ExcludedCategories = DefaultExcludedCategories
                },
                new ClashTest
                {
                    Name = "STR vs ARQ",
                    GroupA = "STR",
                    GroupB = "ARQ",
                    Tolerance = 0.02,
                    CategoriesA = StructuralCategories.ToList(),
                    CategoriesB = ArchitecturalCategories.ToList(),
                    ExcludedCategories = DefaultExcludedCategories
                },
                new ClashTest
                {
                    Name = "ARQ vs MEP",
                    GroupA = "ARQ",
                    GroupB = "MEP",
                    Tolerance = 0.01,
                    CategoriesA = ArchitecturalCategories.ToList(),
                    CategoriesB = MepCategories.ToList(),
                    ExcludedCategories = DefaultExcludedCategories
                }
            };
        }

        /// <summary>
        /// Runs synchronously on the caller's thread and returns an already-completed task.
        /// Cancellation surfaces as OperationCanceledException, from the token checks or from
        /// Parallel.ForEach. A null test list means the three default tests, and a null element
        /// list throws.
        /// </summary>
        public Task<ClashDetectionReport> DetectClashesAsync(
            IEnumerable<BimElement> elements,
            IEnumerable<ClashTest> tests,
            CancellationToken cancellationToken)
        {
            if (elements == null) throw new ArgumentNullException(nameof(elements));

            var sw = Stopwatch.StartNew();
            // Materialised once so the input is enumerated a single time, and so the total
            // reported later also counts elements that end up without a box.
            List<BimElement> elementList = elements.ToList();
            List<ClashTest> testList = tests != null ? tests.ToList() : GetDefaultTests();

            _logger.Info($"Clash Detection : démarrage sur {elementList.Count} éléments, {testList.Count} tests");

            // 1. Pré-extraction des bounding boxes (un seul passage)
            var elementsWithBbox = new List<ElementWithBbox>();
            // Elements without a resolvable box are dropped here and never appear in any clash,
            // though they still count in TotalElements.
            foreach (BimElement element in elementList)
            {
                cancellationToken.ThrowIfCancellationRequested();

                BimBoundingBox3D bbox = GetBoundingBoxOrNull(element);
                if (bbox == null) continue;

                elementsWithBbox.Add(new ElementWithBbox
                {
                    Element = element,
                    Bbox = bbox
                });
            }

            _logger.Info($"Clash Detection : {elementsWithBbox.Count}/{elementList.Count} éléments avec bounding box valide");

            // 2. Partitionner par clé étage (ou unique "__NO_LEVEL__" si pas d'étage)
            var byLevel = elementsWithBbox
                .GroupBy(e => e.Element.Level ?? NoLevelKey)
                .ToDictionary(g => g.Key, g => g.ToList());

            // 3. Bag concurrent pour collecter les clashs
            var allClashes = new ConcurrentBag<ClashResult>();

            // Every test reuses the same level buckets; the tests differ only in the category
            // filters, tolerance and flags applied inside RunTestOnLevel and PassesFilters.
            foreach (ClashTest test in testList)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // Étage par étage (parallélisé si > 1 étage)
                List<string> levelKeys = byLevel.Keys.ToList();

                // The size threshold is checked against the whole model, not per level. Example:
                // 2500 boxed elements on 3 levels run in parallel, while 5000 elements on a single
                // level stay sequential because there is only one key.
                if (levelKeys.Count > 1 && elementsWithBbox.Count >= ParallelThreshold)
                {
                    // Each iteration only reads byLevel and test and writes to the ConcurrentBag,
                    // so the shared collections need no lock. The degree is capped at the level
                    // count because each level is one work item.
                    Parallel.ForEach(levelKeys, new ParallelOptions
                    {
                        CancellationToken = cancellationToken,
                        MaxDegreeOfParallelism = GetMaxDegreeOfParallelism(levelKeys.Count)
                    }, levelKey =>
                    {
                        List<ClashResult> localResults = RunTestOnLevel(test, byLevel[levelKey], levelKey, cancellationToken);
                        foreach (ClashResult r in localResults) allClashes.Add(r);
                    });
                }
                else
                {
                    // Sequential path for small models or a single level; the order in which
                    // levels are visited does not matter because of the final sort.
                    foreach (KeyValuePair<string, List<ElementWithBbox>> kvp in byLevel)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        List<ClashResult> localResults = RunTestOnLevel(test, kvp.Value, kvp.Key, cancellationToken);
                        foreach (ClashResult r in localResults) allClashes.Add(r);
                    }
                }

                // Test médian : étages adjacents (optionnel)
                if (test.EnableCrossLevelDetection && levelKeys.Count > 1)
                {
                    // Levels are ordered by the mean MinZ of their elements, not by name, so a
                    // level called "10" sorts above "2" only if its elements really sit higher.
                    // The no-level bucket has no height and is excluded.
                    List<string> levelsSorted = levelKeys
                        .Where(k => k != NoLevelKey)
                        .OrderBy(k => GetLevelElevation(byLevel, k))
                        .ToList();

                    // Only neighbouring levels are paired. With 4 sorted levels this gives 3 calls
                    // (0/1, 1/2, 2/3), so elements two levels apart are not cross-checked.
                    for (int i = 0; i < levelsSorted.Count - 1; i++)
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        // The "L1 / L2" label becomes the Level of every clash found across those
                        // two levels.
                        List<ClashResult> crossResults = RunCrossLevelTest(
                            test,
                            byLevel[levelsSorted[i]],
                            byLevel[levelsSorted[i + 1]],
                            $"{levelsSorted[i]} / {levelsSorted[i + 1]}",
                            cancellationToken);

                        foreach (ClashResult r in crossResults) allClashes.Add(r);
                    }
                }
            }

            // 4. Déduplication finale (un même couple peut apparaître sur 2 niveaux adjacents)
            List<ClashResult> finalClashes = DeduplicateClashes(allClashes.ToList());

            // 5. Tri déterministe : par test puis par elementId (A puis B, alphabétique)
            finalClashes.Sort((a, b) =>
            {
                // Ordinal comparison keeps the output order independent of the current culture.
                // Ties on the test name fall back to the A id and then the B id.
                int cmp = string.Compare(a.TestName, b.TestName, StringComparison.Ordinal);
                if (cmp != 0) return cmp;
                cmp = string.Compare(a.ElementIdA, b.ElementIdA, StringComparison.Ordinal);
                if (cmp != 0) return cmp;
                return string.Compare(a.ElementIdB, b.ElementIdB, StringComparison.Ordinal);
            });

            // Stopped before BuildReport, so the elapsed time covers box extraction, detection,
            // deduplication and sorting but not the report grouping.
            sw.Stop();

            ClashDetectionReport report = BuildReport(elementList.Count, finalClashes, testList, sw.ElapsedMilliseconds);

            _logger.Info(
                $"Clash Detection terminée : {report.TotalClashes} clashes en {sw.ElapsedMilliseconds}ms " +
                $"(Critical={report.CriticalCount}, High={report.HighCount}, Medium={report.MediumCount}, Low={report.LowCount})");

            return Task.FromResult(report);
        }

        // ---------------------------------------------------------------
        // Détection d'un test sur un étage unique
        // ---------------------------------------------------------------

        private List<ClashResult> RunTestOnLevel(
            ClashTest test,
            List<ElementWithBbox> levelElements,
            string levelKey,
            CancellationToken ct)
        {
            // A null category list means no filter, because FilterByCategories then returns every
            // element. A test with both lists null compares every element on the level with every
            // other one, each pair in both orders; DeduplicateClashes later merges the two orders.
            var catA = test.CategoriesA != null
                ? new HashSet<string>(test.CategoriesA, StringComparer.OrdinalIgnoreCase)
                : null;
            var catB = test.CategoriesB != null
                ? new HashSet<string>(test.CategoriesB, StringComparer.OrdinalIgnoreCase)
                : null;
            // An empty exclusion list is treated like null and skips this pass. Elements with a
            // null Category are matched as the empty string.
            var excluded = test.ExcludedCategories != null && test.ExcludedCategories.Count > 0
                ? new HashSet<string>(test.ExcludedCategories, StringComparer.OrdinalIgnoreCase)
                : null;

            var filtered = excluded != null
                ? levelElements.Where(e => !excluded.Contains(e.Element.Category ?? "")).ToList()
                : levelElements;

            List<ElementWithBbox> groupA = FilterByCategories(filtered, catA);
            List<ElementWithBbox> groupB = FilterByCategories(filtered, catB);

            // Returning early avoids sorting or building an R-tree when one side has nothing to
            // compare.
            if (groupA.Count == 0 || groupB.Count == 0)
                return new List<ClashResult>();

            return DetectPairs(groupA, groupB, test, levelKey, ct);
        }

        // ---------------------------------------------------------------
        // Test médian : étages adjacents
        // ---------------------------------------------------------------

        private List<ClashResult> RunCrossLevelTest(
            ClashTest test,
            List<ElementWithBbox> levelA,
            List<ElementWithBbox> levelB,
            string crossLevelLabel,
            CancellationToken ct)
        {
            var catA = test.CategoriesA != null
                ? new HashSet<string>(test.CategoriesA, StringComparer.OrdinalIgnoreCase)
                : null;
            var catB = test.CategoriesB != null
                ? new HashSet<string>(test.CategoriesB, StringComparer.OrdinalIgnoreCase)
                : null;

            // First pass compares A-category elements of the lower level with B-category elements
            // of the upper one; the caller passes the levels in ascending mean height.
            List<ElementWithBbox> groupA = FilterByCategories(levelA, catA);
            List<ElementWithBbox> groupB = FilterByCategories(levelB, catB);

            var results = new List<ClashResult>();
            if (groupA.Count > 0 && groupB.Count > 0)
                results.AddRange(DetectPairs(groupA, groupB, test, crossLevelLabel, ct));

            // Aussi : AStage groupA vs BStage groupB pour capturer les clashs d'étages différents
            List<ElementWithBbox> aStageGroupB = FilterByCategories(levelB, catA);
            // Second pass swaps which level supplies each side while keeping A-category elements
            // in the A slot. Both vertical arrangements are covered, and ElementIdA still refers
            // to the A-category element.
            List<ElementWithBbox> bStageGroupA = FilterByCategories(levelA, catB);
            if (aStageGroupB.Count > 0 && bStageGroupA.Count > 0)
                results.AddRange(DetectPairs(aStageGroupB, bStageGroupA, test, crossLevelLabel, ct));

            return results;
        }

        // ---------------------------------------------------------------
        // Détection de paires : sweep-and-prune ou RTree selon volume
        // ---------------------------------------------------------------

        private List<ClashResult> DetectPairs(
            List<ElementWithBbox> groupA,
            List<ElementWithBbox> groupB,
            ClashTest test,
            string levelLabel,
            CancellationToken ct)
        {
            // Switches on the combined size of both sides. Example: 600 + 500 = 1100 elements use
            // the STRtree, while 600 + 300 = 900 elements use sweep-and-prune.
            if (groupA.Count + groupB.Count >= RTreeThreshold)
                return DetectWithRTree(groupA, groupB, test, levelLabel, ct);

            return SweepAndPrune(groupA, groupB, test, levelLabel, ct);
        }

        /// <summary>
        /// Sweep-and-prune sur l'axe X : on trie les éléments par MinX, on balaie
        /// et on ne compare que ceux dont les intervalles X se recouvrent.
        /// Complexité amortie : O((n+m) log(n+m) + nm/k) où k est la fraction d'éléments qui se recouvrent sur X.
        /// </summary>
        private List<ClashResult> SweepAndPrune(
            List<ElementWithBbox> groupA,
            List<ElementWithBbox> groupB,
            ClashTest test,
            string level,
            CancellationToken ct)
        {
            var results = new List<ClashResult>();

            // Trier par MinX croissant
            var sortedA = groupA.OrderBy(e => e.Bbox.MinX).ToList();
            // Both sides are sorted by MinX so that the start of the B window only moves forward
            // as the MinX of A grows.
            var sortedB = groupB.OrderBy(e => e.Bbox.MinX).ToList();

            // Tolérance sur X
            int startIdx = 0;

            foreach (ElementWithBbox a in sortedA)
            {
                ct.ThrowIfCancellationRequested();

                // Avancer startIdx tant que B.MaxX < A.MinX - tolerance
                while (startIdx < sortedB.Count
                    && sortedB[startIdx].Bbox.MaxX < a.Bbox.MinX - test.Tolerance)
                {
                    // A skipped B ends before a.MinX - tolerance. Later A elements have an equal
                    // or larger MinX, so that B cannot reach them either and is dropped for good.
                    // Example: with tolerance 0.01 and a.MinX = 5, a B with MaxX 4.98 is skipped
                    // and one with MaxX 4.995 is kept.
                    startIdx++;
                }

                // Comparer avec tous les B dont MinX <= A.MaxX + tolerance
                for (int j = startIdx; j < sortedB.Count; j++)
                {
                    ElementWithBbox b = sortedB[j];
                    // B is sorted by MinX, so once one B starts beyond a.MaxX + tolerance every
                    // later one does too, and the inner loop can stop.
                    if (b.Bbox.MinX > a.Bbox.MaxX + test.Tolerance) break;

                    // Skip si même élément (cas STR vs STR par exemple)
                    if (a.Element.Id == b.Element.Id) continue;

                    // Filtres catégorie, type et temporel
                    if (!PassesFilters(a, b, test)) continue;

                    // Tests bbox 3D précis
                    if (test.ClashType == ClashType.Clearance)
                    {
                        // Clearance mode reports pairs whose gap is non-negative but below the
                        // tolerance, and records the missing clearance as the depth. Example:
                        // tolerance 0.05 and gap 0.01 give 0.04, which ClassifySeverity rates
                        // Medium.
                        double gap = a.Bbox.GetMinGap(b.Bbox);
                        if (gap >= 0 && gap < test.Tolerance)
                            results.Add(BuildClashResult(a, b, test, level, test.Tolerance - gap));
                    }
                    else
                    {
                        // Hard-clash mode needs both the tolerance-aware intersection and a
                        // penetration depth of at least the tolerance, so contacts shallower than
                        // the tolerance are ignored. Example: with tolerance 0.01, a depth of 0.08
                        // is reported as High and a depth of 0.005 is dropped.
                        if (a.Bbox.Intersects(b.Bbox, test.Tolerance))
                        {
                            double penetration = a.Bbox.GetPenetrationDepth(b.Bbox);
                            if (penetration >= test.Tolerance)
                                results.Add(BuildClashResult(a, b, test, level, penetration));
                        }
                    }
                }
            }

            return results;
        }

        /// <summary>
        /// Indexes group B in two dimensions only. Each B envelope is its XY box grown by the
        /// tolerance, and the A query is grown the same way, so candidates up to twice the
        /// tolerance apart in X or Y come back. Height is not indexed; the box tests below decide
        /// along Z.
        /// </summary>
        private List<ClashResult> DetectWithRTree(
            List<ElementWithBbox> groupA,
            List<ElementWithBbox> groupB,
            ClashTest test,
            string level,
            CancellationToken ct)
        {
            var results = new List<ClashResult>();

            var rtree = new STRtree<ElementWithBbox>();
            foreach (ElementWithBbox b in groupB)
            {
                var envelope = new Envelope(
                    b.Bbox.MinX - test.Tolerance, b.Bbox.MaxX + test.Tolerance,
                    b.Bbox.MinY - test.Tolerance, b.Bbox.MaxY + test.Tolerance);
                rtree.Insert(envelope, b);
            }
            // Build freezes the tree, so every insert has to come before it and every query after
            // it.
            rtree.Build();

            foreach (ElementWithBbox a in groupA)
            {
                ct.ThrowIfCancellationRequested();

                var queryEnvelope = new Envelope(
                    a.Bbox.MinX - test.Tolerance, a.Bbox.MaxX + test.Tolerance,
                    a.Bbox.MinY - test.Tolerance, a.Bbox.MaxY + test.Tolerance);

                IList<ElementWithBbox> candidates = rtree.Query(queryEnvelope);

                foreach (ElementWithBbox b in candidates)
                {
                    // The per-pair checks from here on are identical to those in SweepAndPrune; a
                    // change to one should be mirrored in the other.
                    if (a.Element.Id == b.Element.Id) continue;
                    if (!PassesFilters(a, b, test)) continue;

                    if (test.ClashType == ClashType.Clearance)
                    {
                        double gap = a.Bbox.GetMinGap(b.Bbox);
                        if (gap >= 0 && gap < test.Tolerance)
                            results.Add(BuildClashResult(a, b, test, level, test.Tolerance - gap));
                    }
                    else
                    {
                        if (a.Bbox.Intersects(b.Bbox, test.Tolerance))
                        {
                            double penetration = a.Bbox.GetPenetrationDepth(b.Bbox);
                            if (penetration >= test.Tolerance)
                                results.Add(BuildClashResult(a, b, test, level, penetration));
                        }
                    }
                }
            }

            return results;
        }

        // ---------------------------------------------------------------
        // Filtres et construction
        // ---------------------------------------------------------------

        private static bool PassesFilters(ElementWithBbox a, ElementWithBbox b, ClashTest test)
        {
            // ExcludeIntraDiscipline : éléments de même catégorie (mur vs mur) souvent ignorés
            if (test.ExcludeIntraDiscipline
                && string.Equals(a.Element.Category, b.Element.Category, StringComparison.OrdinalIgnoreCase))
            {
                // With ExcludeIntraDiscipline set, two elements of the same category are not
                // compared. string.Equals also treats two null categories as equal, so those pairs
                // are skipped as well.
                return false;
            }

            // ExcludeSameType : même famille et type
            if (test.ExcludeSameType
                && !string.IsNullOrEmpty(a.Element.Type)
                && !string.IsNullOrEmpty(b.Element.Type)
                && string.Equals(a.Element.Type, b.Element.Type, StringComparison.OrdinalIgnoreCase))
            {
                // Same-type exclusion needs a non-empty Type on both sides, so untyped elements
                // are not excluded by it.
                return false;
            }

            // Filtrage temporel 4D (optionnel)
            if (test.EnableTemporalFiltering && test.ElementTaskMap != null && test.ElementTaskMap.Count > 0)
            {
                // An element missing from the task map is not filtered out: temporal filtering
                // drops a pair only when both elements have a task and those tasks do not overlap.
                bool hasTaskA = test.ElementTaskMap.TryGetValue(a.Element.Id, out BimTask taskA);
                bool hasTaskB = test.ElementTaskMap.TryGetValue(b.Element.Id, out BimTask taskB);

                // Si les deux éléments ont une tâche et que ces tâches ne se chevauchent pas
                // dans le temps, le clash est ignoré
                if (hasTaskA && hasTaskB)
                {
                    if (!taskA.HasTemporalOverlap(taskB))
                        return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Each result gets a new random Id, so ids differ between runs even for the same pair;
        /// ordering and deduplication rely on the test name and element ids instead.
        /// </summary>
        private static ClashResult BuildClashResult(
            ElementWithBbox a,
            ElementWithBbox b,
            ClashTest test,
            string level,
            double penetration)
        {
            // The reported clash point is the midpoint between the two box centres, not the centre
            // of the overlap.
            a.Bbox.GetCenter(out double ax, out double ay, out double az);
            b.Bbox.GetCenter(out double bx, out double by, out double bz);

            // Tri alphabétique de la paire pour DisciplinePairKey (clé canonique)
            string g1 = string.Compare(test.GroupA, test.GroupB, StringComparison.OrdinalIgnoreCase) <= 0 ? test.GroupA : test.GroupB;
            // The group ordering makes the key independent of side: STR/MEP and MEP/STR both give
            // "MEP ↔ STR", so BuildReport groups them together.
            string g2 = g1 == test.GroupA ? test.GroupB : test.GroupA;
            string disciplinePairKey = $"{g1} ↔ {g2}";

            // Restores a null Level for the no-level bucket; cross-level labels pass through
            // unchanged.
            string levelKey = level == NoLevelKey ? null : level;

            return new ClashResult
            {
                Id = Guid.NewGuid().ToString("N"),
                TestName = test.Name,
                ElementIdA = a.Element.Id,
                ElementNameA = a.Element.Name ?? a.Element.Family ?? a.Element.Id,
                CategoryA = a.Element.Category,
                ElementIdB = b.Element.Id,
                ElementNameB = b.Element.Name ?? b.Element.Family ?? b.Element.Id,
                CategoryB = b.Element.Category,
                Level = levelKey,
                PenetrationDepth = penetration,
                Severity = ClassifySeverity(penetration),
                Status = ClashStatus.New,
                DetectedAt = DateTime.Now,
                PointX = (ax + bx) / 2.0,
                PointY = (ay + by) / 2.0,
                PointZ = (az + bz) / 2.0,
                ClashType = test.ClashType,
                DisciplinePairKey = disciplinePairKey,
                Description = $"{test.Name} : {a.Element.Category} [{a.Element.Id}] ↔ " +
                              $"{b.Element.Category} [{b.Element.Id}] (" +
                              $"{penetration:F3}m)"
            };
        }

        /// <summary>
        /// With no filter this returns the input list itself, so callers must not modify the
        /// result. Otherwise it returns a new list of the elements whose category, with null read
        /// as empty, is in the set.
        /// </summary>
        private static List<ElementWithBbox> FilterByCategories(List<ElementWithBbox> elements, HashSet<string> categories)
        {
            if (categories == null) return elements;
            return elements.Where(e => categories.Contains(e.Element.Category ?? "")).ToList();
        }

        /// <summary>
        /// The thresholds apply to the depth passed in, which in Clearance mode is the missing
        /// clearance. Examples: 0.15 is Critical, 0.149 and 0.05 are High, 0.049 is Medium, 0.019
        /// is Low.
        /// </summary>
        private static ClashSeverity ClassifySeverity(double penetration)
        {
            if (penetration >= 0.15) return ClashSeverity.Critical;
            if (penetration >= 0.05) return ClashSeverity.High;
            if (penetration >= 0.02) return ClashSeverity.Medium;
            return ClashSeverity.Low;
        }

        /// <summary>
        /// Déduplique les clashs identiques (mêmes 2 éléments, même test).
        /// </summary>
        private static List<ClashResult> DeduplicateClashes(List<ClashResult> clashes)
        {
            // Keys on the test name plus both ids in ordinal order, so a pair found with A and B
            // swapped, or again on an adjacent-level pass, is kept once. The first occurrence in
            // enumeration order wins, together with its Level and depth.
            var seen = new HashSet<string>();
            var result = new List<ClashResult>();

            foreach (ClashResult c in clashes)
            {
                string firstId = string.Compare(c.ElementIdA, c.ElementIdB, StringComparison.Ordinal) <= 0
                    ? c.ElementIdA
                    : c.ElementIdB;
                string other = firstId == c.ElementIdA ? c.ElementIdB : c.ElementIdA;
                // Example: test "STR vs MEP" with ids "w2" and "d1" gives the key "STR vs
                // MEP|d1|w2", whichever way round the pair was found.
                string key = $"{c.TestName}|{firstId}|{other}";

                if (seen.Add(key))
                    result.Add(c);
            }

            return result;
        }

        /// <summary>
        /// Counts each severity and builds three groupings over the same ClashResult instances; the
        /// group lists hold references to the same objects, not copies.
        /// </summary>
        private static ClashDetectionReport BuildReport(
            int totalElements,
            List<ClashResult> clashes,
            List<ClashTest> tests,
            long elapsedMs)
        {
            // Discipline and level groups are ordered by size, largest first, and a null Level is
            // grouped under an em dash. Severity groups are ordered Critical, High, Medium, Low by
            // rank, not by count.
            return new ClashDetectionReport
            {
                AnalysisDate = DateTime.Now,
                TotalElements = totalElements,
                TotalClashes = clashes.Count,
                CriticalCount = clashes.Count(c => c.Severity == ClashSeverity.Critical),
                HighCount = clashes.Count(c => c.Severity == ClashSeverity.High),
                MediumCount = clashes.Count(c => c.Severity == ClashSeverity.Medium),
                LowCount = clashes.Count(c => c.Severity == ClashSeverity.Low),
                ElapsedMilliseconds = elapsedMs,
                Tests = tests,
                Clashes = clashes,
                GroupsByDiscipline = clashes.GroupBy(c => c.DisciplinePairKey ?? "Unknown")
                    .Select(g => new ClashGroup { Key = g.Key, Description = g.Key, Count = g.Count(), Clashes = g.ToList() })
                    .OrderByDescending(g => g.Count).ToList(),
                GroupsByLevel = clashes.GroupBy(c => c.Level ?? "—")
                    .Select(g => new ClashGroup { Key = g.Key, Description = g.Key, Count = g.Count(), Clashes = g.ToList() })
                    .OrderByDescending(g => g.Count).ToList(),
                GroupsBySeverity = clashes.GroupBy(c => c.Severity)
                    .Select(g => new ClashGroup { Key = g.Key.ToString(), Description = g.Key.ToString(), Count = g.Count(), Clashes = g.ToList() })
                    .OrderByDescending(g => g.Key == "Critical" ? 4 : g.Key == "High" ? 3 : g.Key == "Medium" ? 2 : 1).ToList()
            };
        }

        // ---------------------------------------------------------------
        // Conversion des propriétés en BimBoundingBox3D
        // ---------------------------------------------------------------

        /// <summary>
        /// Retourne un BimBoundingBox3D à partir des propriétés IFC/Revit de l'élément.
        /// 
        /// Stratégie de résolution par ordre de priorité :
        ///   1. BoundingBoxMin / BoundingBoxMax (format "x,y,z" ou à virgule décimale)
        ///   2. BoundingBoxSizeX/Y/Z + Location (si l'élément a une bbox connue en taille)
        ///   3. Location + paramètres dimensionnels (Width/Height/Length) standard IFC
        ///   4. Sinon null (l'élément n'est pas exploitable pour le clash)
        /// </summary>
        public BimBoundingBox3D GetBoundingBoxOrNull(BimElement element)
        {
            // A null element returns null rather than throwing, so the caller simply skips it.
            if (element == null) return null;

            // 1. BoundingBox explicite au format CSV "x,y,z"
            if (element.Parameters.TryGetValue("BoundingBoxMin", out object minObj)
                && element.Parameters.TryGetValue("BoundingBoxMax", out object maxObj))
            {
                // Only string values are parsed here. A min or max stored as another type, or one
                // that fails to parse, falls through to the next strategy.
                var minCoords = ParsePoint3D(minObj as string);
                var maxCoords = ParsePoint3D(maxObj as string);
                if (minCoords != null && maxCoords != null)
                {
                    return new BimBoundingBox3D
                    {
                        MinX = minCoords.Item1, MinY = minCoords.Item2, MinZ = minCoords.Item3,
                        MaxX = maxCoords.Item1, MaxY = maxCoords.Item2, MaxZ = maxCoords.Item3
                    };
                }
            }

            // 2. BoundingBoxSizeX/Y/Z + Location : construit une bbox centrée sur l'élément
            double? sizeX = element.GetDouble("BoundingBoxSizeX");
            double? sizeY = element.GetDouble("BoundingBoxSizeY");
            double? sizeZ = element.GetDouble("BoundingBoxSizeZ");
            // All three sizes must be present and strictly positive, otherwise this strategy is
            // skipped entirely.
            if (sizeX.HasValue && sizeY.HasValue && sizeZ.HasValue
                && sizeX.Value > 0 && sizeY.Value > 0 && sizeZ.Value > 0)
            {
                double cx = 0, cy = 0, cz = 0;
                bool hasCenter = false;

                // Location gives the centre in X and Y but the base in Z, so the box spans cz to
                // cz + sizeZ instead of being centred vertically.
                if (element.Parameters.TryGetValue("Location", out object locObj))
                {
                    var coords = ParsePoint3D(locObj as string);
                    if (coords != null)
                    {
                        cx = coords.Item1; cy = coords.Item2; cz = coords.Item3;
                        hasCenter = true;
                    }
                }

                // Override Z avec Elevation si fourni explicitement
                double? elev = element.GetDouble("Elevation");
                // In this strategy, Elevation replaces the Location height whenever it is present,
                // even when Location has a non-zero Z.
                if (elev.HasValue) cz = elev.Value;

                // Without a parsable Location this strategy yields nothing; strategy 3 also needs
                // Location, so the element then ends as null.
                if (hasCenter)
                {
                    return new BimBoundingBox3D
                    {
                        MinX = cx - sizeX.Value / 2,
                        MinY = cy - sizeY.Value / 2,
                        MinZ = cz,
                        MaxX = cx + sizeX.Value / 2,
                        MaxY = cy + sizeY.Value / 2,
                        MaxZ = cz + sizeZ.Value
                    };
                }
            }

            // 3. Location + dimensions standards (Width/Height/Length ou Depth)
            if (element.Parameters.TryGetValue("Location", out object loc2Obj))
            {
                var coords = ParsePoint3D(loc2Obj as string);
                if (coords != null)
                {
                    // Width runs along X and Length along Y. A missing or non-positive value falls
                    // back to the second parameter, then to 0.3, 2.5 and 0.3. Example: Location
                    // "10,5,0", Elevation 3 and no dimensions give X 9.85..10.15, Y 4.85..5.15 and
                    // Z 3..5.5.
                    double width = GetDimension(element, "Width", "Thickness", 0.3);
                    double height = GetDimension(element, "Height", null, 2.5);
                    double length = GetDimension(element, "Length", "Depth", 0.3);

                    double z = coords.Item3;
                    double? elev = element.GetDouble("Elevation");
                    // Unlike strategy 2, Elevation is used here only when the Location height is
                    // effectively zero (within 1e-9), so a real Z from the model is kept.
                    if (elev.HasValue && System.Math.Abs(z) < 1e-9)
                        z = elev.Value;

                    return new BimBoundingBox3D
                    {
                        MinX = coords.Item1 - width / 2,
                        MinY = coords.Item2 - length / 2,
                        MinZ = z,
                        MaxX = coords.Item1 + width / 2,
                        MaxY = coords.Item2 + length / 2,
                        MaxZ = z + height
                    };
                }
            }

            return null;
        }

        // ---------------------------------------------------------------
        // Helpers
        // ---------------------------------------------------------------

        /// <summary>
        /// Parse une chaîne au format "x,y,z" en coordonnées flottantes.
        /// Accepte aussi le format "x,y" (z=0) et les formats à virgule décimale en 6 ou 4 parties.
        /// </summary>
        private static Tuple<double, double, double> ParsePoint3D(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return null;

            // The part count alone decides the format: 3 parts are dot-decimal x,y,z and 2 parts
            // dot-decimal x,y; 6 parts are comma-decimal x,y,z and 4 parts comma-decimal x,y. A
            // 2-part string like "1,5" is therefore read as x = 1, y = 5.
            string[] parts = value.Split(',');

            // InvariantCulture keeps "." as the decimal mark whatever the machine's locale.
            if (parts.Length == 3
                && double.TryParse(parts[0].Trim(), System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out double x)
                && double.TryParse(parts[1].Trim(), System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out double y)
                && double.TryParse(parts[2].Trim(), System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out double z))
            {
                return Tuple.Create(x, y, z);
            }

            if (parts.Length == 2
                && double.TryParse(parts[0].Trim(), System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out x)
                && double.TryParse(parts[1].Trim(), System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out y))
            {
                // A missing Z defaults to 0, which strategy 3 in GetBoundingBoxOrNull treats as no
                // height and may replace with Elevation.
                return Tuple.Create(x, y, 0.0);
            }

            // Format à virgule décimale : chaque coordonnée occupe deux parties
            if (parts.Length == 6)
            {
                // Each coordinate is rebuilt by joining its integer and fractional parts with a
                // dot. Example: "1,5,2,0,3,25" gives (1.5, 2.0, 3.25).
                string xStr = parts[0].Trim() + "." + parts[1].Trim();
                string yStr = parts[2].Trim() + "." + parts[3].Trim();
                string zStr = parts[4].Trim() + "." + parts[5].Trim();
                if (double.TryParse(xStr, System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out x)
                    && double.TryParse(yStr, System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out y)
                    && double.TryParse(zStr, System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out z))
                {
                    return Tuple.Create(x, y, z);
                }
            }

            // Example: "1,5,2,5" gives (1.5, 2.5, 0).
            if (parts.Length == 4)
            {
                string xStr = parts[0].Trim() + "." + parts[1].Trim();
                string yStr = parts[2].Trim() + "." + parts[3].Trim();
                if (double.TryParse(xStr, System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out x)
                    && double.TryParse(yStr, System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out y))
                {
                    return Tuple.Create(x, y, 0.0);
                }
            }

            // Any other part count, such as 5, or any part that does not parse gives null.
            return null;
        }

        /// <summary>
        /// Parse un nombre décimal avec gestion du séparateur local (virgule ou point).
        /// </summary>
        private static bool TryParseLocalizedDouble(string text, out double result)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                result = 0;
                return false;
            }

            text = text.Trim();

            if (double.TryParse(text, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out result))
                return true;

            string replaced = text.Replace(',', '.');
            if (double.TryParse(replaced, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out result))
                return true;

            result = 0;
            return false;
        }

        /// <summary>
        /// Zero and negative values count as missing, so a parameter set to 0 still gets the
        /// fallback or default size instead of a flat box.
        /// </summary>
        private static double GetDimension(
            BimElement element,
            string primaryParam,
            string fallbackParam,
            double defaultValue)
        {
            double? v = element.GetDouble(primaryParam);
            if (v.HasValue && v.Value > 0) return v.Value;

            if (fallbackParam != null)
            {
                v = element.GetDouble(fallbackParam);
                if (v.HasValue && v.Value > 0) return v.Value;
            }

            return defaultValue;
        }

        /// <summary>
        /// Estimates a level's height as the mean MinZ of its elements; it is used only to order
        /// levels for the adjacent-level pass. Example: MinZ values 3.0, 3.2 and 2.8 give 3.0. An
        /// unknown or empty key sorts as 0.
        /// </summary>
        private static double GetLevelElevation(
            Dictionary<string, List<ElementWithBbox>> byLevel,
            string levelKey)
        {
            if (!byLevel.TryGetValue(levelKey, out List<ElementWithBbox> elements) || elements.Count == 0)
                return 0;

            double sum = 0;
            foreach (ElementWithBbox e in elements)
                sum += e.Bbox.MinZ;
            return sum / elements.Count;
        }

        /// <summary>
        /// Pairs an element with its resolved box so the parameter parsing in GetBoundingBoxOrNull
        /// runs once per element, not once per test or pair.
        /// </summary>
        private class ElementWithBbox
        {
            public BimElement Element { get; set; }
            public BimBoundingBox3D Bbox { get; set; }
        }
    }
}
