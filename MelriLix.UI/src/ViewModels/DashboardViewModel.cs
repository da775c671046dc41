/*
 * Builds the dashboard state for a WPF view from one analysis run: the element list, the rule
 * results, an optional smart-scoring report and the stored history of analysis snapshots. Refresh
 * stores those inputs in fields and then runs the Load methods one after another. Each Load method
 * reads the fields and replaces one group of bindable properties: KPI strings and brushes,
 * LiveCharts series, or detail collections. The quality score comes from the injected service, or
 * from a local fallback formula when no service was supplied. RunComparison is public, so a caller
 * can compare any two snapshots once Refresh has filled ComparisonSnapshots.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Media;
using MelriLix.Core.Abstractions;
using MelriLix.Core.Localization;
using MelriLix.Core.Models;
using MelriLix.Core.Rules;
using MelriLix.Core.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using LiveCharts;
using LiveCharts.Wpf;

namespace MelriLix.UI.ViewModels
{
    /// <summary>
    /// Derives from the toolkit's ObservableObject so that every setter below can raise
    /// property-change notifications through SetProperty for the bound view.
    /// </summary>
    public class DashboardViewModel : ObservableObject
    {
        /// <summary>
        /// May be null; LoadKpiCards then switches to FallbackComputeQualityScore instead of
        /// calling the service.
        /// </summary>
        private readonly IQualityScoreService _qualityScoreService;
        /// <summary>
        /// May be null; Refresh then uses an empty history, so the trend, variation and comparison
        /// sections show their empty states.
        /// </summary>
        private readonly AnalysisHistoryService _historyService;
        private readonly ILogger _logger;

        /// <summary>
        /// These inputs are replaced on each Refresh and read by every Load method. Refresh turns
        /// null lists into empty ones, so the Load methods can enumerate them without null checks.
        /// </summary>
        private List<BimElement> _elements = new();
        private List<RuleResult> _results = new();
        private List<AnalysisSnapshot> _history = new();
        /// <summary>
        /// Unlike the lists, this can stay null after Refresh; LoadKpiCards checks it before
        /// reading the smart score.
        /// </summary>
        private SmartScoringReport _smartScoringReport;

        // KPI
        private string _kpiElements = "0";
        private string _kpiErrors = "0";
        private string _kpiSurface = "0";
        private string _kpiErrorRate = "0%";
        private string _kpiErrorRateLevel = "—";
        private string _kpiScore = "—";
        private string _kpiScoreLevel = "—";
        private System.Windows.Media.Brush _kpiScoreBrush;
        private string _kpiQuantScore = "—";
        private string _kpiQuantScoreLevel = "—";
        private string _kpiFinancialRisk = "—";
        private string _kpiFinancialRiskLevel = "—";

        // KPI Smart Scoring
        private string _kpiSmartScore = "—";
        private string _kpiSmartScoreLabel = "—";
        private string _kpiSmartPatterns = "";
        private System.Windows.Media.Brush _kpiSmartScoreBrush;

        // Charts
        private LiveCharts.SeriesCollection _categorySeries;
        private LiveCharts.SeriesCollection _errorSeries;
        private List<string> _dates;
        private LiveCharts.SeriesCollection _comparisonSeries;
        private List<string> _comparisonCategories;

        // Détails
        private ObservableCollection<CategoryDetail> _categoryDetails = new();
        private ObservableCollection<TopViolatedRule> _topViolatedRules = new();
        private ObservableCollection<ModelChange> _variations = new();
        private string _variationSummary = "—";
        private ObservableCollection<ModelChange> _comparisonChanges = new();
        private string _comparisonChangesCount = "0 changement(s) détecté(s)";
        private ObservableCollection<AnalysisSnapshot> _comparisonSnapshots = new();
        /// <summary>
        /// True only when the last Refresh received at least one element; history or results alone
        /// do not set it.
        /// </summary>
        private bool _hasDashboardData;

        // Propriétés publiques
        public string KpiElements { get => _kpiElements; set => SetProperty(ref _kpiElements, value); }
        public string KpiErrors { get => _kpiErrors; set => SetProperty(ref _kpiErrors, value); }
        public string KpiSurface { get => _kpiSurface; set => SetProperty(ref _kpiSurface, value); }
        public string KpiErrorRate { get => _kpiErrorRate; set => SetProperty(ref _kpiErrorRate, value); }
        public string KpiErrorRateLevel { get => _kpiErrorRateLevel; set => SetProperty(ref _kpiErrorRateLevel, value); }
        public string KpiScore { get => _kpiScore; set => SetProperty(ref _kpiScore, value); }
        public string KpiScoreLevel { get => _kpiScoreLevel; set => SetProperty(ref _kpiScoreLevel, value); }
        public System.Windows.Media.Brush KpiScoreBrush { get => _kpiScoreBrush; set => SetProperty(ref _kpiScoreBrush, value); }
        public string KpiQuantScore { get => _kpiQuantScore; set => SetProperty(ref _kpiQuantScore, value); }
        public string KpiQuantScoreLevel { get => _kpiQuantScoreLevel; set => SetProperty(ref _kpiQuantScoreLevel, value); }
        public string KpiFinancialRisk { get => _kpiFinancialRisk; set => SetProperty(ref _kpiFinancialRisk, value); }
        public string KpiFinancialRiskLevel { get => _kpiFinancialRiskLevel; set => SetProperty(ref _kpiFinancialRiskLevel, value); }
        public string KpiSmartScore { get => _kpiSmartScore; set => SetProperty(ref _kpiSmartScore, value); }
        public string KpiSmartScoreLabel { get => _kpiSmartScoreLabel; set => SetProperty(ref _kpiSmartScoreLabel, value); }
        public string KpiSmartPatterns { get => _kpiSmartPatterns; set => SetProperty(ref _kpiSmartPatterns, value); }
        public System.Windows.Media.Brush KpiSmartScoreBrush { get => _kpiSmartScoreBrush; set => SetProperty(ref _kpiSmartScoreBrush, value); }
        public LiveCharts.SeriesCollection CategorySeries { get => _categorySeries; set => SetProperty(ref _categorySeries, value); }
        public LiveCharts.SeriesCollection ErrorSeries { get => _errorSeries; set => SetProperty(ref _errorSeries, value); }
        public List<string> Dates { get => _dates; set => SetProperty(ref _dates, value); }
        public LiveCharts.SeriesCollection ComparisonSeries { get => _comparisonSeries; set => SetProperty(ref _comparisonSeries, value); }
        public List<string> ComparisonCategories { get => _comparisonCategories; set => SetProperty(ref _comparisonCategories, value); }
        public ObservableCollection<CategoryDetail> CategoryDetails { get => _categoryDetails; set => SetProperty(ref _categoryDetails, value); }
        public ObservableCollection<TopViolatedRule> TopViolatedRules { get => _topViolatedRules; set => SetProperty(ref _topViolatedRules, value); }
        public ObservableCollection<ModelChange> Variations { get => _variations; set => SetProperty(ref _variations, value); }
        public string VariationSummary { get => _variationSummary; set => SetProperty(ref _variationSummary, value); }
        public ObservableCollection<ModelChange> ComparisonChanges { get => _comparisonChanges; set => SetProperty(ref _comparisonChanges, value); }
        public string ComparisonChangesCount { get => _comparisonChangesCount; set => SetProperty(ref _comparisonChangesCount, value); }
        public ObservableCollection<AnalysisSnapshot> ComparisonSnapshots { get => _comparisonSnapshots; set => SetProperty(ref _comparisonSnapshots, value); }
        public bool HasDashboardData
        {
            get => _hasDashboardData;
            set => SetProperty(ref _hasDashboardData, value);
        }

        /// <summary>
        /// No argument is checked here; the null cases for the two services are handled later in
        /// Refresh and LoadKpiCards.
        /// </summary>
        public DashboardViewModel(
            IQualityScoreService qualityScoreService,
            AnalysisHistoryService historyService,
            ILogger logger)
        {
            _qualityScoreService = qualityScoreService;
            _historyService = historyService;
            _logger = logger;

            // Initialise KPI brushes (couleurs par défaut = gris neutre)
            KpiScoreBrush = new System.Windows.Media.SolidColorBrush(
                (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FF8A96A3"));
            KpiSmartScoreBrush = new System.Windows.Media.SolidColorBrush(
                (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FF8A96A3"));
        }

        /// <summary>
        /// Entry point for a new analysis. The fields must be assigned before the Load calls
        /// because every Load method reads them. The history is fetched again on each call, so
        /// snapshots saved since the last call are included.
        /// </summary>
        public void Refresh(List<BimElement> elements, List<RuleResult> results, SmartScoringReport smartScoringReport)
        {
            // A null argument becomes an empty list, which gives zero KPIs and the "no data"
            // placeholders instead of an exception.
            _elements = elements ?? new List<BimElement>();
            _results = results ?? new List<RuleResult>();
            _smartScoringReport = smartScoringReport;
            _history = _historyService != null ? _historyService.GetAll() : new List<AnalysisSnapshot>();

            HasDashboardData = _elements.Count > 0;

            LoadKpiCards();
            LoadCategoryData();
            LoadErrorTrendData();
            LoadCategoryDetails();
            LoadTopViolatedRules();
            LoadVariationVsPrevious();
            LoadComparisonSnapshots();
        }

        // --- Méthodes internes ---

        private void LoadKpiCards()
        {
            // Each invalid result counts the number of its FailedElementIds, or 1 when it has
            // none. For example, results failing on 3 ids, on 0 ids and on 1 id give an error
            // count of 5.
            int total = _elements.Count;
            int errorCount = _results.Where(r => !r.IsValid).Sum(r =>
                r.FailedElementIds != null && r.FailedElementIds.Count > 0 ? r.FailedElementIds.Count : 1);

            // Surface totale (mètres carrés)
            double totalArea = 0;
            // Area comes from the typed Area property of walls, floors, slabs, roofs and columns.
            // Other elements contribute only when their "Area" parameter holds a boxed double, so
            // an int or string value there is skipped.
            foreach (var element in _elements)
            {
                if (element is Wall wall)
                    totalArea += wall.Area;
                else if (element is Floor floor)
                    totalArea += floor.Area;
                else if (element is Slab slab)
                    totalArea += slab.Area;
                else if (element is Roof roof)
                    totalArea += roof.Area;
                else if (element is Column column)
                    totalArea += column.Area;
                else if (element.Parameters.TryGetValue("Area", out var areaVal) && areaVal is double a)
                    totalArea += a;
            }

            // Taux d'erreur = % d'éléments en erreur
            double errorRate = total > 0 ? (double)errorCount / total * 100 : 0;

            // The "N0" format uses the current culture's group separator and rounds the area to a
            // whole number.
            KpiElements = total.ToString("N0");
            KpiErrors = errorCount.ToString("N0");
            KpiSurface = totalArea.ToString("N0");
            KpiErrorRate = $"{errorRate:F1}%";

            // Palier du taux d'erreur
            if (errorRate < 2) KpiErrorRateLevel = LocalizationService.Get("Score_Excellent");
            else if (errorRate < 5) KpiErrorRateLevel = LocalizationService.Get("Score_Good");
            else if (errorRate < 10) KpiErrorRateLevel = LocalizationService.Get("Score_Average");
            else KpiErrorRateLevel = LocalizationService.Get("Score_High");

            // Score qualité élément
            var qualityResult = _qualityScoreService != null
                ? _qualityScoreService.Compute(total, _results)
                : FallbackComputeQualityScore(total, _results);

            // The score is shown with no decimals. The label comes from the result as is, whether
            // it was produced by the service or by the fallback.
            KpiScore = qualityResult.Score.ToString("F0");
            KpiScoreLevel = qualityResult.Label;

            // The brush is replaced only when the result's colour string parses. An empty or
            // invalid colour leaves the brush that was set before.
            var colorResult = TryParseColor(qualityResult.Color);
            if (colorResult != null)
            {
                KpiScoreBrush = new System.Windows.Media.SolidColorBrush(colorResult.Value);
            }

            // Score Intelligent (Smart Scoring)
            if (_smartScoringReport != null && _smartScoringReport.SmartScore > 0)
            {
                KpiSmartScore = _smartScoringReport.SmartScore.ToString("F0");
                KpiSmartScoreLabel = _smartScoringReport.SmartScoreLabel;
                KpiSmartPatterns = string.Format("{0} pattern(s)", _smartScoringReport.TotalPatterns);

                var smartColor = TryParseColor(_smartScoringReport.SmartScoreColor);
                if (smartColor != null)
                {
                    KpiSmartScoreBrush = new System.Windows.Media.SolidColorBrush(smartColor.Value);
                }
            }

            // Complétude quantitative (QTO Readiness)
            // % d'éléments avec >= 1 quantité exploitable (Area > 0 ou Volume > 0)
            int elementsWithQTO = 0;
            // An element counts as quantity-ready when either its area or its volume is strictly
            // positive. The typed properties are used first, and then "Area" and "Volume"
            // parameters that hold a double.
            foreach (var element in _elements)
            {
                bool hasArea = false;
                bool hasVolume = false;

                if (element is Wall w) { hasArea = w.Area > 0; hasVolume = w.Volume > 0; }
                else if (element is Floor f) { hasArea = f.Area > 0; hasVolume = f.Volume > 0; }
                else if (element is Slab s) { hasArea = s.Area > 0; hasVolume = s.Volume > 0; }
                else if (element is Roof r) { hasArea = r.Area > 0; hasVolume = r.Volume > 0; }
                else if (element is Column c) { hasArea = c.Area > 0; hasVolume = c.Volume > 0; }
                else
                {
                    if (element.Parameters.TryGetValue("Area", out var av) && av is double ad && ad > 0) hasArea = true;
                    if (element.Parameters.TryGetValue("Volume", out var vv) && vv is double vd && vd > 0) hasVolume = true;
                }

                if (hasArea || hasVolume) elementsWithQTO++;
            }

            // Example: 100 elements with 85 of them ready gives "85%", which fails ">= 95" and
            // passes ">= 80", so it is labelled Score_Good. With no elements the value is 0%,
            // labelled Score_Insufficient.
            double qtoReadiness = total > 0 ? (double)elementsWithQTO / total * 100 : 0;
            KpiQuantScore = $"{qtoReadiness:F0}%";
            if (qtoReadiness >= 95) KpiQuantScoreLevel = LocalizationService.Get("Score_Complete");
            else if (qtoReadiness >= 80) KpiQuantScoreLevel = LocalizationService.Get("Score_Good");
            else if (qtoReadiness >= 50) KpiQuantScoreLevel = LocalizationService.Get("Score_Partial");
            else KpiQuantScoreLevel = LocalizationService.Get("Score_Insufficient");

            // Risque Financier
            var finRisk = MelriLix.Core.Services.FinancialRiskService.Compute(_elements, _results);
            // FinancialRiskService is called statically with the same element and result lists,
            // and only its RiskScore and Label are displayed.
            KpiFinancialRisk = $"{finRisk.RiskScore:F0}";
            KpiFinancialRiskLevel = finRisk.Label;
        }

        private void LoadCategoryData()
        {
            // Elements with a null Category are grouped under the localized "Other" text, and that
            // key also goes through BimCategoryTranslator later.
            var groups = _elements.GroupBy(e => e.Category ?? LocalizationService.Get("Common_Other")).ToList();

            // An empty pie would draw nothing, so a single slice of value 1 titled with the "no
            // data" text is shown instead.
            if (groups.Count == 0)
            {
                CategorySeries = new LiveCharts.SeriesCollection
                {
                    new PieSeries
                    {
                        Title = LocalizationService.Get("Dashboard_NoData"),
                        Values = new ChartValues<double> { 1 },
                        DataLabels = true
                    }
                };
                return;
            }

            var series = new LiveCharts.SeriesCollection();
            // Slices are ordered by element count, largest first, and each slice value is the
            // number of elements in its category.
            foreach (var group in groups.OrderByDescending(g => g.Count()))
            {
                series.Add(new PieSeries
                {
                    Title = Core.Localization.BimCategoryTranslator.Translate(group.Key),
                    Values = new ChartValues<double> { group.Count() },
                    DataLabels = true
                });
            }
            CategorySeries = series;
        }

        private void LoadErrorTrendData()
        {
            // With no history, the chart gets a single zero point and one "—" axis label, so the
            // chart and its labels still have one entry each.
            if (_history.Count == 0)
            {
                ErrorSeries = new LiveCharts.SeriesCollection
                {
                    new LineSeries
                    {
                        Title = LocalizationService.Get("Dashboard_Errors"),
                        Values = new ChartValues<double> { 0 }
                    }
                };
                Dates = new List<string> { "—" };
                return;
            }

            // Garder uniquement les 10 derniers snapshots
            var recent = _history.OrderBy(h => h.Date).ToList();
            if (recent.Count > 10)
            {
                recent = recent.Skip(recent.Count - 10).ToList();
            }

            // Série : nombre d'erreurs (depuis le snapshot)
            ErrorSeries = new LiveCharts.SeriesCollection
            {
                new LineSeries
                {
                    // The second series divides element counts by 10 and is drawn dashed. For
                    // example, 850 elements plot as 85, which keeps the element curve on a scale
                    // close to the error counts.
                    Title = LocalizationService.Get("Dashboard_Errors"),
                    Values = new ChartValues<double>(recent.Select(h => (double)h.TotalErrors))
                },
                new LineSeries
                {
                    Title = LocalizationService.Get("Dashboard_ElementsDiv10"),
                    Values = new ChartValues<double>(recent.Select(h => h.TotalElements / 10.0)),
                    StrokeDashArray = new System.Windows.Media.DoubleCollection { 4, 2 }
                }
            };

            // The labels are built from the same ordered list as both series, so label i matches
            // point i. The format shows only day and month.
            Dates = recent.Select(h => h.Date.ToString("dd/MM")).ToList();
        }

        private void LoadCategoryDetails()
        {
            // Failures are matched to categories through FailedElementIds. Invalid results with no
            // ids therefore add nothing to any category here, even though the KPI error count
            // gives them a weight of 1.
            var errors = _results.Where(r => !r.IsValid).ToList();
            var groups = _elements.GroupBy(e => e.Category ?? LocalizationService.Get("Common_Other")).ToList();

            var details = new List<CategoryDetail>();
            foreach (var group in groups)
            {
                var key = group.Key;
                var elements = group.ToList();

                // Récupérer les IDs des éléments de cette catégorie pour les matcher avec FailedElementIds
                var catElementIds = new HashSet<string>(elements.Select(e => e.Id).Where(id => !string.IsNullOrEmpty(id)));

                // An id is counted once for each failing rule that lists it. Two rules failing on
                // the same wall add 2 to the category.
                int catErrors = errors.Where(r => r.FailedElementIds != null)
                    .Sum(r => r.FailedElementIds.Count(id => catElementIds.Contains(id)));

                // Surface moyenne et volume moyen
                double totalArea = 0;
                double totalVolume = 0;
                foreach (var element in elements)
                {
                    if (element is Wall wall) { totalArea += wall.Area; totalVolume += wall.Volume; }
                    else if (element is Floor floor) { totalArea += floor.Area; totalVolume += floor.Volume; }
                    else if (element is Slab slab) { totalArea += slab.Area; totalVolume += slab.Volume; }
                    else if (element is Roof roof) { totalArea += roof.Area; totalVolume += roof.Volume; }
                    else if (element is Column column) { totalArea += column.Area; totalVolume += column.Volume; }
                    else
                    {
                        if (element.Parameters.TryGetValue("Area", out var av) && av is double ad) totalArea += ad;
                        if (element.Parameters.TryGetValue("Volume", out var vv) && vv is double vd) totalVolume += vd;
                    }
                }

                // Conformity is a fraction, not a percentage. For example, 20 elements with 3
                // matched failures give (20 - 3) / 20 = 0.85.
                double conformity = elements.Count > 0 ? (double)(elements.Count - catErrors) / elements.Count : 1.0;

                details.Add(new CategoryDetail
                {
                    Category = Core.Localization.BimCategoryTranslator.Translate(key),
                    Count = elements.Count,
                    Area = Math.Round(totalArea, 2),
                    Volume = Math.Round(totalVolume, 4),
                    Errors = catErrors,
                    Conformity = conformity
                });
            }

            // Rows are ordered by element count, largest first, which matches the order of the pie
            // slices.
            CategoryDetails = new ObservableCollection<CategoryDetail>(
                details.OrderByDescending(d => d.Count));
        }

        private void LoadTopViolatedRules()
        {
            var errors = _results.Where(r => !r.IsValid).ToList();
            // With no failures, a single placeholder row ranked 1 is shown with "—" fields and the
            // "no violation" message.
            if (errors.Count == 0)
            {
                TopViolatedRules = new ObservableCollection<TopViolatedRule>
                {
                    new TopViolatedRule { Rank = 1, RuleId = "—", Severity = "—", FailedCount = 0, Message = LocalizationService.Get("Dashboard_NoViolation") }
                };
                return;
            }

            // Failures are grouped by RuleId, with a null id becoming "Unknown". Each group's
            // count uses the same rule as the KPI: the number of failed ids, or 1 when there are
            // none.
            var top5 = errors
                .GroupBy(r => r.RuleId ?? "Unknown")
                .Select(g =>
                {
                    int count = g.Sum(r => r.FailedElementIds != null && r.FailedElementIds.Count > 0
                        ? r.FailedElementIds.Count : 1);
                    // Severity and Message are taken from the first result in the group, so other
                    // messages for the same rule are not shown.
                    return new { RuleId = g.Key, FailedCount = count, Severity = g.First().Severity.ToString(), Message = g.First().Message ?? "" };
                })
                .OrderByDescending(r => r.FailedCount)
                .Take(5)
                .Select((r, i) => new TopViolatedRule
                {
                    Rank = i + 1,
                    RuleId = r.RuleId,
                    Severity = r.Severity,
                    FailedCount = r.FailedCount,
                    Message = r.Message.Length > 80 ? r.Message.Substring(0, 80) + "…" : r.Message
                })
                .ToList();

            TopViolatedRules = new ObservableCollection<TopViolatedRule>(top5);
        }

        private void LoadVariationVsPrevious()
        {
            // Comparing needs two snapshots. With fewer, the list is cleared and the summary says
            // there is no previous version.
            if (_history.Count < 2)
            {
                VariationSummary = LocalizationService.Get("Dashboard_NoPreviousVersion");
                Variations = new ObservableCollection<ModelChange>();
                return;
            }

            // The history is sorted by date, newest first, so current is the latest snapshot and
            // previous is the one before it, whatever order GetAll returned.
            var sorted = _history.OrderByDescending(s => s.Date).ToList();
            var current = sorted[0];
            var previous = sorted[1];

            var changes = new List<ModelChange>();

            // Variation score
            if (previous.QualityScore > 0)
            {
                double scoreDiff = current.QualityScore - previous.QualityScore;
                if (Math.Abs(scoreDiff) > 0.5)
                {
                    changes.Add(new ModelChange
                    {
                        Type = scoreDiff > 0 ? "↑ Score" : "↓ Score",
                        Detail = $"{previous.QualityScore:F0} → {current.QualityScore:F0} ({(scoreDiff > 0 ? "+" : "")}{scoreDiff:F0} pts)"
                    });
                }
            }

            // Variation nombre d'éléments
            if (previous.TotalElements > 0)
            {
                // The element change is relative to the previous count and must exceed 5%. For
                // example, 200 to 220 gives 0.10, which is formatted as "+10% (200 → 220)".
                double elemDiff = (double)(current.TotalElements - previous.TotalElements) / previous.TotalElements;
                if (Math.Abs(elemDiff) > 0.05)
                {
                    changes.Add(new ModelChange
                    {
                        Type = "Δ Éléments",
                        Detail = $"{elemDiff:+0%;-0%} ({previous.TotalElements} → {current.TotalElements})"
                    });
                }
            }

            // Variation erreurs
            if (previous.TotalErrors > 0 || current.TotalErrors > 0)
            {
                int errorDiff = current.TotalErrors - previous.TotalErrors;
                if (errorDiff != 0)
                {
                    changes.Add(new ModelChange
                    {
                        Type = errorDiff > 0 ? "↑ Erreurs" : "↓ Erreurs",
                        Detail = $"{(errorDiff > 0 ? "+" : "")}{errorDiff} ({previous.TotalErrors} → {current.TotalErrors})"
                    });
                }
            }

            Variations = new ObservableCollection<ModelChange>(changes);
            // The summary names the previous snapshot's date, because the listed changes are
            // measured against it.
            VariationSummary = changes.Count > 0
                ? LocalizationService.Format("Dashboard_VariationCount", changes.Count, previous.Date.ToString("dd/MM/yyyy HH:mm"))
                : LocalizationService.Format("Dashboard_NoSignificantVariation", previous.Date.ToString("dd/MM/yyyy HH:mm"));
        }

        private void LoadComparisonSnapshots()
        {
            // Every history entry is offered for selection, in the order returned by the history
            // service.
            ComparisonSnapshots = new ObservableCollection<AnalysisSnapshot>(_history);

            if (_history.Count >= 2)
            {
                var sorted = _history.OrderByDescending(s => s.Date).ToList();
                var current = sorted[0];
                var previous = sorted[1];
                // By default the two newest snapshots are compared, with the older one passed
                // first, so the first bar series shows the earlier state.
                RunComparison(previous, current);
            }
            else
            {
                ComparisonSeries = new LiveCharts.SeriesCollection();
                ComparisonCategories = new List<string>();
                ComparisonChanges = new ObservableCollection<ModelChange>();
                ComparisonChangesCount = LocalizationService.Get("Dashboard_SelectSnapshots");
            }
        }

        /// <summary>
        /// Can be called directly with two snapshots chosen in the view. Either argument being null
        /// resets the chart and change log to the "select snapshots" state.
        /// </summary>
        public void RunComparison(AnalysisSnapshot snapshotA, AnalysisSnapshot snapshotB)
        {
            if (snapshotA == null || snapshotB == null)
            {
                ComparisonSeries = new LiveCharts.SeriesCollection();
                ComparisonCategories = new List<string>();
                ComparisonChanges = new ObservableCollection<ModelChange>();
                ComparisonChangesCount = LocalizationService.Get("Dashboard_SelectSnapshots");
                return;
            }

            // Collecter toutes les catégories présentes dans les deux snapshots
            var allCategories = snapshotA.CategoryStats
                .Select(c => c.Category)
                .Union(snapshotB.CategoryStats.Select(c => c.Category))
                .Distinct()
                .OrderBy(c => c)
                .ToList();

            var translatedCategories = allCategories
                .Select(c => Core.Localization.BimCategoryTranslator.Translate(c))
                .ToList();

            // Construire les séries en barres
            var prevValues = new ChartValues<double>();
            var currValues = new ChartValues<double>();

            foreach (var cat in allCategories)
            {
                // A category missing from one snapshot counts as 0 there. If a snapshot lists a
                // category twice, only its first entry is read.
                var catA = snapshotA.CategoryStats.FirstOrDefault(c => c.Category == cat);
                var catB = snapshotB.CategoryStats.FirstOrDefault(c => c.Category == cat);
                prevValues.Add(catA?.Count ?? 0);
                currValues.Add(catB?.Count ?? 0);
            }

            ComparisonSeries = new LiveCharts.SeriesCollection
            {
                new ColumnSeries { Title = snapshotA.Date.ToString("dd/MM/yyyy HH:mm"), Values = prevValues },
                new ColumnSeries { Title = snapshotB.Date.ToString("dd/MM/yyyy HH:mm"), Values = currValues }
            };
            ComparisonCategories = translatedCategories;

            // Journal des changements
            var changes = new List<ModelChange>();
            foreach (var cat in allCategories)
            {
                var catA = snapshotA.CategoryStats.FirstOrDefault(c => c.Category == cat);
                var catB = snapshotB.CategoryStats.FirstOrDefault(c => c.Category == cat);

                int countA = catA?.Count ?? 0;
                int countB = catB?.Count ?? 0;
                // Example: walls at 10 elements with 3 errors in A and 12 elements with 1 error in
                // B give an addition entry of "+2" and a "↓ Erreurs" entry of "-2".
                int countDiff = countB - countA;

                string translatedCat = Core.Localization.BimCategoryTranslator.Translate(cat);

                // Changements d'éléments
                if (countDiff > 0)
                {
                    changes.Add(new ModelChange
                    {
                        Type = LocalizationService.Get("Dashboard_Addition"),
                        Category = translatedCat,
                        Detail = LocalizationService.Format("Dashboard_ElementsFormat", $"+{countDiff}")
                    });
                }
                else if (countDiff < 0)
                {
                    changes.Add(new ModelChange
                    {
                        Type = LocalizationService.Get("Dashboard_Deletion"),
                        Category = translatedCat,
                        Detail = LocalizationService.Format("Dashboard_ElementsFormat", countDiff)
                    });
                }

                // Changements d'erreurs
                int errorsA = catA?.Errors ?? 0;
                int errorsB = catB?.Errors ?? 0;
                int errorDiff = errorsB - errorsA;

                if (errorDiff != 0)
                {
                    changes.Add(new ModelChange
                    {
                        Type = errorDiff > 0 ? "↑ Erreurs" : "↓ Erreurs",
                        Category = translatedCat,
                        Detail = LocalizationService.Format("Dashboard_ErrorsFormat", $"{(errorDiff > 0 ? "+" : "")}{errorDiff}")
                    });
                }
            }

            ComparisonChanges = new ObservableCollection<ModelChange>(changes);
            // The count covers element and error entries together, so one category can add up to
            // two changes.
            ComparisonChangesCount = LocalizationService.Format("Dashboard_ChangesDetected", changes.Count);
        }

        // --- Méthodes utilitaires ---

        private static QualityScoreResult FallbackComputeQualityScore(int totalElements, List<RuleResult> results)
        {
            // Used only when no IQualityScoreService was injected. Having no elements, a null
            // results list or no failures all give a perfect score of 100.
            if (totalElements <= 0 || results == null)
            {
                return new QualityScoreResult { Score = 100, Label = "Excellent", Color = "#FF0E925E" };
            }

            var errors = results.Where(r => !r.IsValid).ToList();
            if (errors.Count == 0)
            {
                return new QualityScoreResult { Score = 100, Label = "Excellent", Color = "#FF0E925E" };
            }

            double weight = 0;
            foreach (var error in errors)
            {
                // Blocking weighs 5, Warning 2 and Info 0.5, as in QualityScoreService. Any other
                // severity is weighted like Warning.
                double severityWeight = error.Severity switch
                {
                    SeverityLevel.Blocking => 5.0,
                    SeverityLevel.Warning => 2.0,
                    SeverityLevel.Info => 0.5,
                    _ => 2.0
                };
                int count = (error.FailedElementIds != null && error.FailedElementIds.Count > 0)
                    ? error.FailedElementIds.Count : 1;
                weight += severityWeight * count;
            }

            // Score example: 100 elements, two Blocking results on one element each (weight 10)
            // and one Info result with 4 ids (weight 2) give a total weight of 12 and a score
            // of 88.0, labelled "Bon". The score is clamped at 0 when the weight exceeds the
            // element count.
            double score = Math.Max(0, Math.Round(100 - (weight / totalElements * 100), 1));

            // Bands are tested from the top down on the score after rounding to one decimal. For
            // example, 74.9 is labelled "Moyen" and 75.0 is labelled "Bon".
            return score switch
            {
                >= 90 => new QualityScoreResult { Score = score, Label = "Excellent", Color = "#FF0E925E" },
                >= 75 => new QualityScoreResult { Score = score, Label = "Bon", Color = "#FF2D6FA8" },
                >= 50 => new QualityScoreResult { Score = score, Label = "Moyen", Color = "#FFE86F25" },
                _ => new QualityScoreResult { Score = score, Label = "Faible", Color = "#FFD13340" }
            };
        }

        /// <summary>
        /// Returns null for an empty string or any text ColorConverter cannot parse. The catch-all
        /// turns every parse exception into null, so the callers keep their current brush.
        /// </summary>
        private static System.Windows.Media.Color? TryParseColor(string hex)
        {
            if (string.IsNullOrEmpty(hex)) return null;
            try
            {
                return (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex);
            }
            catch
            {
                return null;
            }
        }

        // --- Classes internes ---

        public class CategoryDetail
        {
            public string Category { get; set; }
            public int Count { get; set; }
            public double Area { get; set; }
            public double Volume { get; set; }
            public int Errors { get; set; }
            public double Conformity { get; set; }
        }

        /// <summary>
        /// One entry of either the variation list or the comparison log. Category is left unset for
        /// the overall variations built in LoadVariationVsPrevious.
        /// </summary>
        public class ModelChange
        {
            public string Type { get; set; }
            public string Category { get; set; }
            public string Detail { get; set; }
        }

        /// <summary>
        /// One row of the most-violated-rules table. Severity holds the enum's ToString text, and
        /// Message may already be cut to 80 characters plus an ellipsis.
        /// </summary>
        public class TopViolatedRule
        {
            public int Rank { get; set; }
            public string RuleId { get; set; }
            public string Severity { get; set; }
            public int FailedCount { get; set; }
            public string Message { get; set; }
        }
    }
}
