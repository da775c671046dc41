/*
 * Runs the main window's BIM model check: it records a model source (an IFC path or a Revit
 * document), runs a staged analysis on it and publishes each result as bindable properties, with
 * commands for rules, comparison, batch runs and exports. LoadIfc, UseRevit and SetRevitSource
 * only record the source. AnalyzeAsync then validates, extracts elements into _bimElements and
 * passes them, with Results and ValidationReport, through rules, scores, reports and the module
 * sub-view-models before saving history. Exports read what the last analysis left in fields.
 * Analysis, manual clash detection and batch processing share one cancellation source field, and
 * each one cancels the previous holder.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using MelriLix.Core.Abstractions;
using MelriLix.Core.Analytics;
using MelriLix.Core.Configuration;
using MelriLix.Core.Licensing;
using MelriLix.Core.Models;
using MelriLix.Core.Rules;
using MelriLix.Core.Services;
using MelriLix.Core.Localization;
using JsonFormatting = Newtonsoft.Json.Formatting;
using JsonConvert = Newtonsoft.Json.JsonConvert;
using MelriLix.UI.Helpers;
using MelriLix.UI.Views;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;

namespace MelriLix.UI.ViewModels
{
    /// <summary>
    /// Derives from ObservableObject, so every setter that goes through SetProperty raises
    /// PropertyChanged only when the value actually differs. SetProperty's boolean result is what
    /// SelectedValidationFilter uses to decide whether to re-filter.
    /// </summary>
    public class MainViewModel : ObservableObject
    {
        private readonly IRuleEngine _ruleEngine;
        private readonly IExportService _exportService;
        private readonly ILogger _logger;
        private readonly ILicenseManager _licenseManager;
        private readonly IConfigurationManager _configManager;
        private readonly IElementValidationService _elementValidationService;
        private readonly IQualityScoreService _qualityScoreService;
        /// <summary>
        /// Used in one place, SaveSnapshot, which builds and stores one history entry per completed
        /// analysis.
        /// </summary>
        private readonly IAnalysisSnapshotBuilder _snapshotBuilder;
        private readonly IBimCharterComplianceService _charterService;
        private readonly IModelHealthDashboardService _healthDashboardService;
        private readonly ISmartQuantityService _smartQuantityService;
        private readonly IChiffrageExportService _chiffrageService;
        private readonly IDataExploitationService _dataExploitationService;
        private readonly ISmartScoringService _smartScoringService;
        private readonly IModelComparisonService _modelComparisonService;
        private readonly IBatchProcessingService _batchProcessingService;
        private readonly IQualityPredictionService _qualityPredictionService;
        /// <summary>
        /// Single cancellation source shared by AnalyzeAsync, RunClashDetectionManualAsync and
        /// RunBatchProcessingAsync. Each of them cancels whatever source is stored here before
        /// installing its own, so starting one of these operations cancels any other still running,
        /// and CancelAnalysis always reaches the newest one. The field is null between runs,
        /// because each operation clears it in its finally block when it still holds its own
        /// source.
        /// </summary>
        private CancellationTokenSource? _analysisCts;
        /// <summary>
        /// Set to true by SetRevitSource and not set back to false anywhere in this class. While
        /// true, IFC validation and model loading are awaited on the calling thread instead of
        /// being pushed to the thread pool with Task.Run. This applies even to IFC files loaded
        /// later and to baseline loads for comparison.
        /// </summary>
        private bool _isRunningInsideRevit;
        /// <summary>
        /// Prediction made by RunQuickPrediction before the rules run. RecordPredictionFeedback
        /// pairs it with the final rule-based QualityScore and then clears it, so a given
        /// prediction is fed back at most once. When the feedback call throws, it stays set.
        /// </summary>
        private QualityPredictionResult? _lastPredictionResult;

        private ObservableCollection<RuleDefinition> _rules;
        /// <summary>
        /// Elements of the latest extraction. ExtractElementsAsync replaces it at each analysis,
        /// and every later stage, the sub-view-models and the export, comparison and clash commands
        /// all read it. Those commands test it for null or empty to detect that no usable analysis
        /// has run.
        /// </summary>
        private List<BimElement> _bimElements;
        /// <summary>
        /// ExecuteRulesAsync clears and refills this same instance rather than assigning a new one.
        /// Views bound to Results therefore receive item-level notifications, not a collection
        /// swap.
        /// </summary>
        private ObservableCollection<RuleResult> _results;
        private string _statusMessage;

        /// <summary>
        /// The setter is private. LoadRules swaps in a whole new collection, while OnRuleCreated
        /// and DeleteRule edit the current one in place and mirror each change in the rule engine.
        /// This keeps the list and the engine in step.
        /// </summary>
        public ObservableCollection<RuleDefinition> Rules
        {
            get => _rules;
            private set => SetProperty(ref _rules, value);
        }

        public ObservableCollection<RuleResult> Results
        {
            get => _results;
            set => SetProperty(ref _results, value);
        }

        public string StatusMessage
        {
            get => _statusMessage;
            set => SetProperty(ref _statusMessage, value);
        }

        /// <summary>
        /// True from just before the first pipeline stage of AnalyzeAsync until its finally block.
        /// Manual clash detection and batch processing leave it unchanged even though they use the
        /// same cancellation source.
        /// </summary>
        public bool IsAnalysisRunning
        {
            get => _isAnalysisRunning;
            private set => SetProperty(ref _isAnalysisRunning, value);
        }

        public string ModelInfo
        {
            get => _modelInfo;
            set => SetProperty(ref _modelInfo, value);
        }

        public bool IsRevitMode
        {
            get => _isRevitMode;
            set => SetProperty(ref _isRevitMode, value);
        }

        public bool IsIfcMode
        {
            get => _isIfcMode;
            set => SetProperty(ref _isIfcMode, value);
        }

        public string CurrentModelPath
        {
            get => _currentModelPath;
            set => SetProperty(ref _currentModelPath, value);
        }

        private readonly IModelService _modelService;
        private readonly IIfcValidator _ifcValidator;
        /// <summary>
        /// The same instance is exposed through HistoryService and handed to AnalyticsVm and
        /// DashboardVm in the constructor. Snapshots saved here are therefore the ones those
        /// modules read through it.
        /// </summary>
        private readonly AnalysisHistoryService _historyService;

        /// <summary>
        /// Holds either the IFC file path string set by LoadIfc or the Revit document object passed
        /// to SetRevitSource. Its runtime type matters: PreExtractionValidationAsync and
        /// ValidateIfcAsync run the IFC validator only when it is a string ending in .ifc. A null
        /// value makes AnalyzeAsync, ValidateIfcAsync and RefreshModelAsync stop at once.
        /// </summary>
        private object? _currentModelSource;
        private bool _isAnalysisRunning;
        private string _modelInfo;
        private bool _isRevitMode;
        private bool _isIfcMode;
        private string _currentModelPath;
        private ValidationReport? _validationReport;
        /// <summary>
        /// Optional: the constructor defaults it to null. In that case UseRevit reports that no
        /// Revit document is available instead of switching mode.
        /// </summary>
        private readonly IRevitDocumentProvider? _revitDocumentProvider;
        private double _qualityScore;
        private double _errorRate;
        private double _quantitativeScore;
        private double _financialRisk;
        private CharterComplianceReport? _charterReport;
        private double _charterComplianceRate;
        private ModelHealthDashboard? _healthDashboard;
        private double _healthGlobalScore;
        private SmartQuantityReport? _smartQuantityReport;
        private BordereauReport? _bordereauReport;
        private SmartScoringReport? _smartScoringReport;
        private double _smartScore;
        private double _predictedScore;
        private double _predictedScoreConfidence;
        private bool _hasPredictedScore;
        private double _predictionMae;
        private bool _hasPredictionAccuracy;

        // Collections pour Validation
        private ObservableCollection<ValidationCheckItem> _validationChecks = new();
        /// <summary>
        /// Every flattened problem row of the failed checks in the current report.
        /// PopulateValidationUI refills it and ApplyValidationFilter reads it to build the filtered
        /// view.
        /// </summary>
        private ObservableCollection<ValidationDetailItem> _validationDetails = new();
        /// <summary>
        /// Always replaced by ApplyValidationFilter or PopulateValidationUI, never edited in place,
        /// so the bound grid gets a single collection change per filter change.
        /// </summary>
        private ObservableCollection<ValidationDetailItem> _filteredValidationDetails = new();
        /// <summary>
        /// ApplyValidationFilter shows every detail when this is empty or equals the localized
        /// Validation_FilterAll text. Any other value is compared, ignoring case, with each
        /// detail's CheckId.
        /// </summary>
        private string _selectedValidationFilter = "Tous";
        /// <summary>
        /// Rebuilt by PopulateValidationUI as the all-label followed by the distinct check ids
        /// found in the details.
        /// </summary>
        private ObservableCollection<string> _availableValidationFilters = new() { "Tous" };
        /// <summary>
        /// Stays at this text until an analysis starts. AnalyzeAsync then sets an in-progress text,
        /// and PopulateValidationUI replaces it with a summary.
        /// </summary>
        private string _validationSummary = MelriLix.Core.Localization.LocalizationService.Get("Validation_NonePerformed");

        // ─── Indicateurs de l'analyse en cours ──────────────────────────
        private int _resultsErrorCount;
        private int _validationErrorCount;
        /// <summary>
        /// Holds the number of suggestions in the correction report, or zero when CorrectionVm has
        /// no report.
        /// </summary>
        private int _correctionsBadgeCount;
        private int _comparisonChangesCount;
        private int _smartRecommendationsCount;
        /// <summary>
        /// Comes straight from the quality score service's per-category breakdowns and is replaced
        /// at each analysis.
        /// </summary>
        private List<CategoryScoreBreakdown> _qualityScoreBreakdowns = new();
        /// <summary>
        /// Replaced as a whole by RefreshHistorySnapshots, at construction and after every saved
        /// snapshot.
        /// </summary>
        private ObservableCollection<AnalysisSnapshot> _historySnapshots = new();

        /// <summary>
        /// Catégories d'éléments disponibles (clé interne et libellé traduit).
        /// </summary>
        public List<MelriLix.Core.Localization.CategoryTranslation> AvailableCategories { get; } = new()
        {
            new() { InternalKey = "Walls", DisplayLabel = MelriLix.Core.Localization.BimCategoryTranslator.Translate("Walls") },
            new() { InternalKey = "Doors", DisplayLabel = MelriLix.Core.Localization.BimCategoryTranslator.Translate("Doors") },
            new() { InternalKey = "Windows", DisplayLabel = MelriLix.Core.Localization.BimCategoryTranslator.Translate("Windows") },
            new() { InternalKey = "Floors", DisplayLabel = MelriLix.Core.Localization.BimCategoryTranslator.Translate("Floors") },
            new() { InternalKey = "Slabs", DisplayLabel = MelriLix.Core.Localization.BimCategoryTranslator.Translate("Slabs") },
            new() { InternalKey = "Columns", DisplayLabel = MelriLix.Core.Localization.BimCategoryTranslator.Translate("Columns") },
            new() { InternalKey = "Beams", DisplayLabel = MelriLix.Core.Localization.BimCategoryTranslator.Translate("Beams") },
            new() { InternalKey = "Roofs", DisplayLabel = MelriLix.Core.Localization.BimCategoryTranslator.Translate("Roofs") },
            new() { InternalKey = "Furniture", DisplayLabel = MelriLix.Core.Localization.BimCategoryTranslator.Translate("Furniture") }
        };

        /// <summary>
        /// Sous-ViewModels des modules spécialisés (carbone, PMR, corrections, analytics, comparaison,
        /// dashboard, clashes, sécurité incendie, phasage, thermique).
        /// </summary>
        public CarbonViewModel CarbonVm { get; }
        public PmrViewModel PmrVm { get; }
        public CorrectionViewModel CorrectionVm { get; }
        public AnalyticsViewModel AnalyticsVm { get; }
        public ComparisonViewModel ComparisonVm { get; }
        public DashboardViewModel DashboardVm { get; }
        /// <summary>
        /// Clash detection runs here twice over: automatically as a pipeline stage of AnalyzeAsync,
        /// and on demand through RunClashDetectionCommand with the same elements.
        /// </summary>
        public ClashViewModel ClashVm { get; }
        public FireSafetyViewModel FireSafetyVm { get; }
        public PhasingViewModel PhasingVm { get; }
        public ThermalAnalysisViewModel ThermalVm { get; }

        /// <summary>Déclenché quand une analyse se termine (succès, erreur ou annulation).</summary>
        public event EventHandler? AnalysisCompleted;

        // Propriétés publiques pour le binding XAML
        private string _qualityScoreLabel = "—";
        /// <summary>
        /// This color string is also the value RunSmartScoring restores for SmartScoreColor when
        /// the feature is gated off. Every color property therefore starts and resets to the same
        /// value.
        /// </summary>
        private string _qualityScoreColor = "#FF8A96A3";
        private string _errorRateLabel = "—";
        private string _quantitativeScoreLabel = "—";
        private string _financialRiskLabel = "—";
        private string _charterComplianceLabel = "—";
        private ObservableCollection<CharterNonCompliantDetailItem> _charterNonCompliantDetails = new();
        private string _healthGlobalLabel = "—";
        private string _healthGlobalColor = "#FF8A96A3";
        private string _smartScoreLabel = "—";
        private string _smartScoreColor = "#FF8A96A3";
        private string _predictedScoreLabel = "—";
        private string _predictedScoreColor = "#FF8A96A3";
        private string _predictionAccuracyLabel = "—";

        /// <summary>Collection des checks de validation (affichés dans l'onglet Validation)</summary>
        public ObservableCollection<ValidationCheckItem> ValidationChecks
        {
            get => _validationChecks;
            set => SetProperty(ref _validationChecks, value);
        }

        /// <summary>Collection des détails de validation (tous les problèmes)</summary>
        public ObservableCollection<ValidationDetailItem> ValidationDetails
        {
            get => _validationDetails;
            set => SetProperty(ref _validationDetails, value);
        }

        /// <summary>Collection filtrée des détails</summary>
        public ObservableCollection<ValidationDetailItem> FilteredValidationDetails
        {
            get => _filteredValidationDetails;
            set => SetProperty(ref _filteredValidationDetails, value);
        }

        /// <summary>Filtre sélectionné (Tous ou un identifiant de check)</summary>
        public string SelectedValidationFilter
        {
            get => _selectedValidationFilter;
            set
            {
                // SetProperty returns false when the new value equals the current one, so
                // filtering happens only on a real change. For this reason PopulateValidationUI
                // calls ApplyValidationFilter itself after resetting the selection, since the
                // reset alone may change nothing.
                if (SetProperty(ref _selectedValidationFilter, value))
                {
                    ApplyValidationFilter();
                }
            }
        }

        /// <summary>Filtres disponibles</summary>
        public ObservableCollection<string> AvailableValidationFilters
        {
            get => _availableValidationFilters;
            set => SetProperty(ref _availableValidationFilters, value);
        }

        /// <summary>Résumé de la validation</summary>
        public string ValidationSummary
        {
            get => _validationSummary;
            set => SetProperty(ref _validationSummary, value);
        }

        /// <summary>Rapport de validation IFC (détaillé — utilisé pour les exports)</summary>
        public ValidationReport? ValidationReport
        {
            get => _validationReport;
            set => SetProperty(ref _validationReport, value);
        }

        /// <summary>Détail du score qualité : progression par catégorie d'éléments (KPI + progress bars UI).</summary>
        public List<CategoryScoreBreakdown> QualityScoreBreakdowns
        {
            get => _qualityScoreBreakdowns;
            set => SetProperty(ref _qualityScoreBreakdowns, value);
        }

        /// <summary>
        /// Returns the live list, not a copy. Callers see the elements of the latest extraction,
        /// and the property is null until an analysis has assigned it.
        /// </summary>
        public List<BimElement>? BimElements => _bimElements;

        /// <summary>Service d'historique local des analyses (consommé par le Dashboard et les graphiques).</summary>
        public AnalysisHistoryService HistoryService => _historyService;

        /// <summary>Snapshots historiques exposés en ObservableCollection pour liaison directe ListView/DataGrid WPF.</summary>
        public ObservableCollection<AnalysisSnapshot> HistorySnapshots
        {
            get => _historySnapshots;
            set => SetProperty(ref _historySnapshots, value);
        }

        /// <summary>Score qualité global du modèle (0-100) et libellé/couleur pour affichage.</summary>
        public double QualityScore { get => _qualityScore; set => SetProperty(ref _qualityScore, value); }
        public string QualityScoreLabel { get => _qualityScoreLabel; set => SetProperty(ref _qualityScoreLabel, value); }
        public string QualityScoreColor { get => _qualityScoreColor; set => SetProperty(ref _qualityScoreColor, value); }

        /// <summary>Taux d'erreur (% d'éléments concernés par au moins une règle échouée) et libellé.</summary>
        public double ErrorRate { get => _errorRate; set => SetProperty(ref _errorRate, value); }
        public string ErrorRateLabel { get => _errorRateLabel; set => SetProperty(ref _errorRateLabel, value); }

        /// <summary>Score quantitatif (% d'éléments avec données quantitatives remplies).</summary>
        public double QuantitativeScore { get => _quantitativeScore; set => SetProperty(ref _quantitativeScore, value); }
        public string QuantitativeScoreLabel { get => _quantitativeScoreLabel; set => SetProperty(ref _quantitativeScoreLabel, value); }

        /// <summary>Risque financier agrégé et libellé d'état.</summary>
        public double FinancialRisk { get => _financialRisk; set => SetProperty(ref _financialRisk, value); }
        public string FinancialRiskLabel { get => _financialRiskLabel; set => SetProperty(ref _financialRiskLabel, value); }

        /// <summary>Rapport de conformité à la charte BIM (résultat brut du service).</summary>
        public CharterComplianceReport? CharterReport { get => _charterReport; set => SetProperty(ref _charterReport, value); }
        /// <summary>
        /// CheckCharterCompliance maps this rate to a label: 90 and above is compliant, 70 up to
        /// under 90 is partial, and below 70 is non-compliant. For example, 85 is partial. It is 0
        /// when the charter feature is gated off.
        /// </summary>
        public double CharterComplianceRate { get => _charterComplianceRate; set => SetProperty(ref _charterComplianceRate, value); }
        public string CharterComplianceLabel { get => _charterComplianceLabel; set => SetProperty(ref _charterComplianceLabel, value); }

        /// <summary>
        /// Détails aplatis des non-conformités BIM Charter (une ligne par élément non conforme par check).
        /// Exposé en ObservableCollection pour liaison directe ListView/DataGrid WPF.
        /// </summary>
        public ObservableCollection<CharterNonCompliantDetailItem> CharterNonCompliantDetails
        {
            get => _charterNonCompliantDetails;
            set => SetProperty(ref _charterNonCompliantDetails, value);
        }

        /// <summary>Tableau de bord global de santé du modèle (score global 0-100).</summary>
        public ModelHealthDashboard? HealthDashboard { get => _healthDashboard; set => SetProperty(ref _healthDashboard, value); }
        /// <summary>
        /// Copied from HealthDashboard.GlobalScore during BuildHealthDashboard. Unlike the charter
        /// and smart-scoring values, it is never gated off, so every completed analysis updates it.
        /// </summary>
        public double HealthGlobalScore { get => _healthGlobalScore; set => SetProperty(ref _healthGlobalScore, value); }
        public string HealthGlobalLabel { get => _healthGlobalLabel; set => SetProperty(ref _healthGlobalLabel, value); }
        public string HealthGlobalColor { get => _healthGlobalColor; set => SetProperty(ref _healthGlobalColor, value); }

        /// <summary>Métrés intelligents (rapport consolidé par lot).</summary>
        public SmartQuantityReport? SmartQuantityReport { get => _smartQuantityReport; set => SetProperty(ref _smartQuantityReport, value); }

        /// <summary>Bordereau de chiffrage BTP (lignes + sous-totaux par lot).</summary>
        public BordereauReport? BordereauReport { get => _bordereauReport; set => SetProperty(ref _bordereauReport, value); }

        /// <summary>Rapport de scoring intelligent par IA (patterns d'erreurs + recommandations + score intelligent).</summary>
        public SmartScoringReport? SmartScoringReport { get => _smartScoringReport; set => SetProperty(ref _smartScoringReport, value); }
        /// <summary>
        /// Set from the smart scoring report, or reset to 0 when the AdvancedAnalytics feature is
        /// unavailable.
        /// </summary>
        public double SmartScore { get => _smartScore; set => SetProperty(ref _smartScore, value); }
        public string SmartScoreLabel { get => _smartScoreLabel; set => SetProperty(ref _smartScoreLabel, value); }
        public string SmartScoreColor { get => _smartScoreColor; set => SetProperty(ref _smartScoreColor, value); }

        /// <summary>
        /// Predicted before any rule runs. RecordPredictionFeedback later compares it with the
        /// rule-based QualityScore.
        /// </summary>
        public double PredictedScore { get => _predictedScore; set => SetProperty(ref _predictedScore, value); }
        public string PredictedScoreLabel { get => _predictedScoreLabel; set => SetProperty(ref _predictedScoreLabel, value); }
        public string PredictedScoreColor { get => _predictedScoreColor; set => SetProperty(ref _predictedScoreColor, value); }
        public double PredictedScoreConfidence { get => _predictedScoreConfidence; set => SetProperty(ref _predictedScoreConfidence, value); }
        /// <summary>
        /// False whenever prediction is gated off or throws. RecordPredictionFeedback sends no
        /// feedback while it is false, so a stale _lastPredictionResult from an earlier run is
        /// never reported.
        /// </summary>
        public bool HasPredictedScore { get => _hasPredictedScore; set => SetProperty(ref _hasPredictedScore, value); }

        public double PredictionMae { get => _predictionMae; set => SetProperty(ref _predictionMae, value); }
        public string PredictionAccuracyLabel { get => _predictionAccuracyLabel; set => SetProperty(ref _predictionAccuracyLabel, value); }
        /// <summary>
        /// Only ever set to true, once the accuracy report counts at least one feedback. This class
        /// never sets it back to false.
        /// </summary>
        public bool HasPredictionAccuracy { get => _hasPredictionAccuracy; set => SetProperty(ref _hasPredictionAccuracy, value); }

        // Indicateurs de l'analyse en cours (affichés par l'UI comme badges sur les onglets)
        public int ResultsErrorCount { get => _resultsErrorCount; set => SetProperty(ref _resultsErrorCount, value); }
        /// <summary>
        /// Counts failed checks, not failed detail rows, as set by PopulateValidationUI from
        /// ValidationReport.FailedChecks.
        /// </summary>
        public int ValidationErrorCount { get => _validationErrorCount; set => SetProperty(ref _validationErrorCount, value); }
        public int CorrectionsBadgeCount { get => _correctionsBadgeCount; set => SetProperty(ref _correctionsBadgeCount, value); }
        /// <summary>
        /// Sum of added, deleted and modified elements from the last comparison. For example, 3
        /// added, 1 deleted and 8 modified give 12.
        /// </summary>
        public int ComparisonChangesCount { get => _comparisonChangesCount; set => SetProperty(ref _comparisonChangesCount, value); }
        public int SmartRecommendationsCount { get => _smartRecommendationsCount; set => SetProperty(ref _smartRecommendationsCount, value); }

        /// <summary>Résultat du batch processing (null si pas encore exécuté).</summary>
        private BatchProcessingResult? _batchResult;
        public BatchProcessingResult? BatchResult
        {
            get => _batchResult;
            // HasBatchResult is computed from this field, so its notification is raised by hand
            // after every assignment. This happens even when SetProperty saw an equal value and
            // raised nothing for BatchResult.
            set { SetProperty(ref _batchResult, value); OnPropertyChanged(nameof(HasBatchResult)); }
        }
        /// <summary>
        /// False both when no batch has run and when the last batch produced no per-file results.
        /// ExportBatchReport applies the same test before writing anything.
        /// </summary>
        public bool HasBatchResult => _batchResult != null && _batchResult.FileResults.Count > 0;

        // Commandes
        public ICommand AnalyzeCommand { get; }
        public ICommand CancelAnalysisCommand { get; }
        public ICommand ExportCommand { get; }
        public ICommand AddRuleCommand { get; }
        public ICommand DeleteRuleCommand { get; }
        public ICommand ImportIfcCommand { get; }
        public ICommand LoadIfcCommand { get; }
        public ICommand UseRevitCommand { get; }
        public ICommand RefreshModelCommand { get; }
        public ICommand ValidateIfcCommand { get; }
        public ICommand ExportSmartQuantitiesCommand { get; }
        public ICommand ExportChiffrageCommand { get; }
        public ICommand ExportFullAuditJsonCommand { get; }
        public ICommand ExportElementsDataCommand { get; }
        public ICommand CompareModelsCommand { get; }
        public ICommand ExportComparisonCommand { get; }
        public ICommand ExportComparisonBcfCommand { get; }
        public ICommand ExportAiRecommendationsCommand { get; }
        public ICommand BatchProcessingCommand { get; }
        public ICommand ExportBatchReportCommand { get; }
        public ICommand RunClashDetectionCommand { get; }

        /// <summary>
        /// Stores the services, builds the module sub-view-models, reads the PMR switch from
        /// settings, seeds Rules from the rule engine, wires the commands and loads the history
        /// list. Several dependencies come from App.Services rather than from parameters.
        /// GetRequiredService throws when a service is not registered, while GetService returns
        /// null, so only the GetService lookups may leave a sub-view-model without that
        /// collaborator.
        /// </summary>
        public MainViewModel(
            IRuleEngine ruleEngine,
            IExportService exportService,
            IModelService modelService,
            IIfcValidator ifcValidator,
            ILogger logger,
            ILicenseManager licenseManager,
            IConfigurationManager configManager,
            IElementValidationService elementValidationService,
            IQualityScoreService qualityScoreService,
            IAnalysisSnapshotBuilder snapshotBuilder,
            AnalysisHistoryService historyService,
            IBimCharterComplianceService charterService,
            IModelHealthDashboardService healthDashboardService,
            ISmartQuantityService smartQuantityService,
            ICarbonEstimationService carbonService,
            IChiffrageExportService chiffrageService,
            IDataExploitationService dataExploitationService,
            IAutoCorrectionService autoCorrectionService,
            IDynamoExportService dynamoExportService,
            IPmrAccessibilityService pmrService,
            AnalyticsEngine analyticsEngine,
            ISmartScoringService smartScoringService,
            IModelComparisonService modelComparisonService,
            IBatchProcessingService batchProcessingService,
            IQualityPredictionService qualityPredictionService,
            IRevitDocumentProvider? revitDocumentProvider = null)
        {
            _ruleEngine = ruleEngine;
            _exportService = exportService;
            _modelService = modelService;
            _ifcValidator = ifcValidator;
            _logger = logger;
            _licenseManager = licenseManager;
            _configManager = configManager;
            _elementValidationService = elementValidationService;
            _qualityScoreService = qualityScoreService;
            _snapshotBuilder = snapshotBuilder;
            _historyService = historyService;
            _charterService = charterService;
            _healthDashboardService = healthDashboardService;
            _smartQuantityService = smartQuantityService;
            _chiffrageService = chiffrageService;
            _dataExploitationService = dataExploitationService;
            _smartScoringService = smartScoringService;
            _modelComparisonService = modelComparisonService;
            _batchProcessingService = batchProcessingService;
            _qualityPredictionService = qualityPredictionService;
            _revitDocumentProvider = revitDocumentProvider;

            // Instanciation des sous-ViewModels métier
            var re2020Report = App.Services.GetService<IRe2020CertifiedReportService>();
            // The certified report service is resolved with GetService, so CarbonViewModel may
            // receive null when that service is not registered.
            CarbonVm = new CarbonViewModel(carbonService, configManager, licenseManager, logger, re2020Report);
            PmrVm = new PmrViewModel(pmrService, licenseManager, logger);
            CorrectionVm = new CorrectionViewModel(autoCorrectionService, dynamoExportService, licenseManager, logger);
            AnalyticsVm = new AnalyticsViewModel(analyticsEngine, licenseManager, logger, historyService);
            // The BCF export service is also optional here. ExportComparisonBcf reports a
            // no-service status whenever ComparisonVm.ExportToBcf returns null.
            ComparisonVm = new ComparisonViewModel(modelComparisonService, licenseManager, logger, App.Services.GetService<BcfExportService>());
            DashboardVm = new DashboardViewModel(qualityScoreService, historyService, logger);

            // Instanciation du ViewModel de clash detection
            ClashVm = new ClashViewModel(
                App.Services.GetRequiredService<IClashDetectionService>(),
                App.Services.GetService<ClashBcfExportService>(),
                App.Services.GetService<ClashExcelExportService>(),
                licenseManager,
                logger,
                configManager);

            // Instanciation des ViewModels module Sécurité Incendie et Phasage
            FireSafetyVm = new FireSafetyViewModel(
                App.Services.GetRequiredService<IFireSafetyService>(),
                App.Services.GetRequiredService<IFireSafetyExportService>(),
                licenseManager,
                logger);

            // The phasing service itself is required. The four named collaborators are resolved
            // with GetService and may each be null.
            PhasingVm = new PhasingViewModel(
                App.Services.GetRequiredService<IConstructionPhasingService>(),
                licenseManager,
                logger,
                scheduleImportService: App.Services.GetService<IScheduleImportService>(),
                linkingService: App.Services.GetService<ITaskElementLinkingService>(),
                conflictDetector: App.Services.GetService<ITemporalConflictDetector>(),
                scheduleExportService: App.Services.GetService<ScheduleExportService>());

            // Pré-analyse thermique (extracteur IFC enregistré par AddIfc)
            ThermalVm = new ThermalAnalysisViewModel(
                App.Services.GetRequiredService<IThermalDataExtractor>(),
                App.Services.GetRequiredService<ThermalComplianceService>(),
                App.Services.GetRequiredService<ThermalBridgeDetector>(),
                App.Services.GetRequiredService<ThermalReportGenerator>(),
                licenseManager,
                logger);

            // Initialiser l'état de l'analyse PMR depuis la configuration
            try
            {
                // A missing Pmr section and any exception while reading settings both leave PMR
                // enabled. The analysis therefore includes the PMR step unless the configuration
                // explicitly disables it.
                var settings = _configManager.GetSettings();
                PmrVm.IsPmrEnabled = settings.Rules.Pmr?.Enabled ?? true;
            }
            catch (Exception ex)
            {
                _logger.Warning($"Impossible de charger le paramètre PMR : {ex.Message}");
                PmrVm.IsPmrEnabled = true;
            }

            // Seeds the bindable list with the rules the engine already holds. From here on,
            // additions and removals update both the list and the engine.
            _rules = new ObservableCollection<RuleDefinition>(_ruleEngine.GetRules());
            _results = new ObservableCollection<RuleResult>();

            // The command has no CanExecute condition, so invoking it again while a run is active
            // starts a new AnalyzeAsync. That call cancels the earlier run through _analysisCts
            // before creating its own source.
            AnalyzeCommand = new RelayCommand(async () => await AnalyzeAsync());
            CancelAnalysisCommand = new RelayCommand(CancelAnalysis);
            ExportCommand = new RelayCommand(Export);
            AddRuleCommand = new RelayCommand(AddRule);
            DeleteRuleCommand = new RelayCommand<object>(DeleteRule);
            // ImportIfcCommand and LoadIfcCommand both call LoadIfc, so either binding opens the
            // same file dialog and does the same thing.
            ImportIfcCommand = new RelayCommand(() => LoadIfc());
            LoadIfcCommand = new RelayCommand(() => LoadIfc());
            UseRevitCommand = new RelayCommand(() => UseRevit());
            RefreshModelCommand = new RelayCommand(async () => await RefreshModelAsync());
            ValidateIfcCommand = new RelayCommand(async () => await ValidateIfcAsync());
            ExportSmartQuantitiesCommand = new RelayCommand(ExportSmartQuantities);
            ExportChiffrageCommand = new RelayCommand(ExportChiffrage);
            ExportFullAuditJsonCommand = new RelayCommand(ExportFullAuditJson);
            ExportElementsDataCommand = new RelayCommand(ExportElementsData);
            CompareModelsCommand = new RelayCommand(async () => await CompareWithBaselineIfcAsync());
            ExportComparisonCommand = new RelayCommand(ExportComparison);
            ExportComparisonBcfCommand = new RelayCommand(ExportComparisonBcf);
            ExportAiRecommendationsCommand = new RelayCommand(ExportAiRecommendations);
            BatchProcessingCommand = new RelayCommand(async () => await RunBatchProcessingAsync());
            ExportBatchReportCommand = new RelayCommand(ExportBatchReport);
            // Unlike AnalyzeCommand, this reruns only the clash stage on the elements already
            // extracted.
            RunClashDetectionCommand = new RelayCommand(async () => await RunClashDetectionManualAsync());

            // Initialiser l'historique des analyses précédentes
            RefreshHistorySnapshots();

            StatusMessage = MelriLix.Core.Localization.LocalizationService.Get("Status_Ready");
            _logger.Debug("MainViewModel initialisé");
        }

        /// <summary>
        /// Runs the full analysis pipeline. Each stage reads what earlier stages left in fields:
        /// extraction fills _bimElements, rules fill Results, scoring reads Results, the health
        /// dashboard reads CharterReport and ValidationReport, and the snapshot and prediction
        /// feedback read QualityScore. Reordering stages therefore changes results. The license and
        /// missing-source checks return before the try block, so they raise no AnalysisCompleted.
        /// Returns and exceptions inside the try still reach the finally block, which resets state
        /// and raises the event.
        /// </summary>
        private async Task AnalyzeAsync()
        {
            // Vérification licence AVANT toute action d'analyse
            if (!LicenseGuard.IsValid(_licenseManager))
            {
                // License validity is checked before any state changes. A blocked run leaves the
                // previous results, source and cancellation source untouched.
                StatusMessage = MelriLix.Core.Localization.LocalizationService.Format("Status_LicensePrefix", LicenseGuard.GetStatusMessage(_licenseManager));
                _logger.Warning("Analyse bloquée — licence invalide");
                return;
            }

            // With nothing loaded, no cancellation source is created and AnalysisCompleted is not
            // raised.
            if (_currentModelSource == null)
            {
                StatusMessage = MelriLix.Core.Localization.LocalizationService.Get("Status_LoadModelFirst");
                return;
            }

            // Annule une analyse précédente si ce n'est pas la première
            _analysisCts?.Cancel();
            try
            {
                _analysisCts?.Dispose();
            }
            catch
            {
                // ignorer les erreurs lors de la libération de l'ancienne CTS
            }
            // The new source is also kept in a local, so the finally block disposes exactly this
            // run's source even after a newer run has replaced the field.
            var analysisCts = new CancellationTokenSource();
            _analysisCts = analysisCts;
            var cancellationToken = analysisCts.Token;

            // Set just before the try block, whose finally resets it on every path, including the
            // early returns of the pipeline stages.
            IsAnalysisRunning = true;
            try
            {
                // Réinitialiser le rapport de validation pour ne pas accumuler les résultats d'analyses précédentes
                ValidationReport = null;
                // The validation tab is emptied now so no rows from the previous model show while
                // extraction runs. PopulateValidationUI refills it after the post-extraction
                // checks.
                ValidationChecks.Clear();
                ValidationDetails.Clear();
                ValidationSummary = MelriLix.Core.Localization.LocalizationService.Get("Status_ValidationInProgress");

                // 1. Validation PRÉ-extraction (structure IFC ou document Revit)
                if (!await PreExtractionValidationAsync()) return;
                // Pre-extraction validation takes no token, so a cancel requested during it is
                // only noticed here.
                cancellationToken.ThrowIfCancellationRequested();

                // 2. Extraction des éléments du modèle (Revit ou IFC)
                if (!await ExtractElementsAsync(cancellationToken)) return;

                // 3. Quota: vérifier avant traitement
                if (!CheckElementQuota()) return;

                // 3b. Score qualité prédictif (rapide, avant règles)
                RunQuickPrediction();

                // 4. Validation POST-extraction
                PostExtractionValidation();

                // Rafraîchir immédiatement l'UI avec le rapport de validation.
                PopulateValidationUI();
                // Rule execution, scoring and the report builders below take no token. A cancel
                // requested during them is only seen at the checkpoint after analytics or by clash
                // detection.
                cancellationToken.ThrowIfCancellationRequested();

                // 5. Exécution des règles
                await ExecuteRulesAsync();

                // 6. Scores & métriques
                ComputeScoresAndMetrics();

                // 7. Charte BIM + Health Dashboard + Métrés + Bordereau
                CheckCharterCompliance();
                // Must follow CheckCharterCompliance because it reads CharterReport. It also runs
                // before SaveSnapshot, so its lookup of the previous snapshot happens before this
                // run's own snapshot is saved.
                BuildHealthDashboard();
                ExtractSmartQuantities();
                BuildBordereau();

                // 8. Scoring IA
                RunSmartScoring();

                // 9. Carbone
                StatusMessage = MelriLix.Core.Localization.LocalizationService.Get("Status_CarbonEstimation");
                // CarbonVm receives the same list instance as the other modules.
                // UpdateStatusAfterCarbon then replaces the carbon status text with an interim
                // completion summary.
                CarbonVm.EstimateCarbon(_bimElements!, CurrentModelPath);
                UpdateStatusAfterCarbon();

                // 10. PMR (avant les corrections, qui intègrent les corrections PMR)
                PmrCorrectionResult pmrResult = null!;
                // When PMR is disabled, or the check returns null, pmrResult stays null, and the
                // correction step below skips the PMR merge.
                if (PmrVm.IsPmrEnabled)
                {
                    StatusMessage = MelriLix.Core.Localization.LocalizationService.Get("Status_PmrCheck");
                    pmrResult = PmrVm.CheckPmrAccessibility(_bimElements!, CurrentModelPath);
                }
                else
                {
                    _logger.Info("PMR : analyse désactivée dans les paramètres, étape ignorée");
                }

                // 11. Corrections automatiques
                StatusMessage = MelriLix.Core.Localization.LocalizationService.Get("Status_AutoCorrections");
                // Corrections are built from ValidationReport and HealthDashboard as produced
                // earlier in this run. PMR corrections are merged afterwards, so they are added to
                // the same correction report.
                CorrectionVm.GenerateAutoCorrections(ValidationReport, HealthDashboard, _bimElements!, CurrentModelPath);
                if (pmrResult != null)
                {
                    CorrectionVm.MergePmrCorrections(pmrResult, CurrentModelPath);
                }
                // Falls back to zero when the correction view model holds no report.
                CorrectionsBadgeCount = CorrectionVm.AutoCorrectionReport?.TotalSuggestions ?? 0;

                // 12. Analytics
                StatusMessage = MelriLix.Core.Localization.LocalizationService.Get("Status_AdvancedAnalytics");
                // Analytics receives a copy of Results made by ToList, so later changes to the
                // bound collection do not reach it.
                await AnalyticsVm.RunAdvancedAnalyticsAsync(_bimElements!, Results.ToList(), CurrentModelPath, GetProjectInfo());
                // First checkpoint after the second one above. Corrections, carbon and PMR have
                // already been applied to their view models if a cancel is seen here.
                cancellationToken.ThrowIfCancellationRequested();

                // 13. Détection de clashes spatiaux
                StatusMessage = MelriLix.Core.Localization.LocalizationService.Get("Clash_Analyzing_Status");
                // The only stage given the cancellation token. An OperationCanceledException
                // thrown from it lands in the catch below and is reported as a cancellation.
                await ClashVm.RunDetectionAsync(_bimElements!, cancellationToken);

                // 14. Peupler automatiquement les modules Sécurité Incendie, Phasage et Thermique
                FireSafetyVm.SetElements(_bimElements!);
                PhasingVm.SetElements(_bimElements!);
                ThermalVm.SetElements(_bimElements!);

                // Needs the final QualityScore, which it stores in history and compares with the
                // earlier prediction. It runs after every module has been fed, so a cancelled or
                // failed run never saves a snapshot.
                SaveSnapshot();
                DashboardVm.Refresh(_bimElements!, Results.ToList(), SmartScoringReport);
                // Quota use is recorded only here. Runs that return early or throw never reach
                // this call, so they consume no quota.
                RecordQuota();

                // Message de statut final avec compteurs réels
                var modelTypeLabel = IsRevitMode ? "Revit" : "IFC";
                int failedRuleCount = Results?.Count(r => !r.IsValid) ?? 0;
                // This final message passes the number of failed rules and the score rounded to an
                // integer. Math.Round rounds midpoints to even by default, so 72.5 gives 72 and
                // 73.5 gives 74.
                StatusMessage = MelriLix.Core.Localization.LocalizationService.Format("Status_AnalysisComplete", modelTypeLabel, _bimElements.Count, failedRuleCount, (int)Math.Round(QualityScore), QualityScoreLabel);
            }
            catch (OperationCanceledException)
            {
                // Reached when ThrowIfCancellationRequested fires or when clash detection throws
                // on cancellation. The partial results already written to properties stay visible.
                StatusMessage = MelriLix.Core.Localization.LocalizationService.Get("Status_AnalysisCancelled");
                _logger.Info("Analyse annulée par l'utilisateur");
            }
            catch (LicenseNotValidException ex)
            {
                // A license exception from any stage is shown with the license prefix instead of
                // the generic error text.
                StatusMessage = MelriLix.Core.Localization.LocalizationService.Format("Status_LicensePrefix", ex.Message);
                _logger.Warning($"Analyse bloquée par licence : {ex.Message}");
            }
            catch (Exception ex)
            {
                // Any other failure ends the run. Properties set by the stages already completed
                // keep their new values.
                StatusMessage = MelriLix.Core.Localization.LocalizationService.Format("Status_Error", ex.Message);
                _logger.Error($"Erreur lors de l'analyse: {ex.Message}", ex);
            }
            finally
            {
                // The field is cleared before disposal so that CancelAnalysis sees null rather
                // than a disposed source. Only this run's own source is cleared and disposed, so a
                // concurrent replacement is left untouched.
                if (ReferenceEquals(_analysisCts, analysisCts)) _analysisCts = null;
                try
                {
                    // Disposal comes after the field check, so a concurrent CancelAnalysis either
                    // saw this source before it was cleared or sees null.
                    analysisCts.Dispose();
                }
                catch
                {
                    // ignorer les erreurs lors de la libération
                }
                // Reset before the event is raised, so AnalysisCompleted handlers already see
                // IsAnalysisRunning as false.
                IsAnalysisRunning = false;
                AnalysisCompleted?.Invoke(this, EventArgs.Empty);
            }
        }

        #region AnalyzeAsync — Helpers d'extraction

        /// <summary>Validation IFC de structure ou validation du document Revit avant extraction. Retourne false pour échec fatal.</summary>
        private async Task<bool> PreExtractionValidationAsync()
        {
            // In IFC mode, the validator runs only for a non-empty path ending in .ifc, compared
            // ignoring case. Other sources skip structure validation, and ValidationReport stays
            // null until PostExtractionValidation. The IFC branch never returns false; only an
            // invalid Revit model stops the run here.
            if (IsIfcMode)
            {
                var path = _currentModelSource as string;
                if (!string.IsNullOrEmpty(path) && path.EndsWith(".ifc", StringComparison.OrdinalIgnoreCase))
                {
                    StatusMessage = MelriLix.Core.Localization.LocalizationService.Get("Status_ValidationIfc");
                    // Options are null when the configuration has no ValidationOptions section,
                    // and they are passed to the validator unchanged.
                    var options = BuildValidationOptions();
                    // Inside Revit the validator is awaited directly on the calling thread.
                    // Otherwise it is offloaded with Task.Run so a long validation does not block
                    // the window.
                    if (_isRunningInsideRevit)
                    {
                        ValidationReport = await _ifcValidator.ValidateAsync(path, options);
                    }
                    else
                    {
                        ValidationReport = await Task.Run(async () =>
                            await _ifcValidator.ValidateAsync(path, options));
                    }
                    _logger.Info($"Validation IFC : {ValidationReport.PassedChecks}/{ValidationReport.TotalChecks} OK");
                }
            }
            else if (IsRevitMode)
            {
                // Validation PRÉ-extraction Revit : vérifier que le document est valide
                StatusMessage = MelriLix.Core.Localization.LocalizationService.Get("Status_ValidationRevit");
                // A Revit document the model service rejects ends the analysis before any
                // extraction takes place.
                if (!_modelService.ValidateModel(_currentModelSource))
                {
                    StatusMessage = MelriLix.Core.Localization.LocalizationService.Get("Status_RevitModelInvalid");
                    _logger.Warning("Validation Revit échouée");
                    return false;
                }
                _logger.Info("Modèle Revit validé");
            }
            return true;
        }

        /// <summary>Extraction des éléments (Revit ou IFC), gestion thread-affinité Revit. Retourne false si aucun résultat.</summary>
        private async Task<bool> ExtractElementsAsync(CancellationToken cancellationToken)
        {
            StatusMessage = IsRevitMode ? MelriLix.Core.Localization.LocalizationService.Get("Status_ExtractionRevit") : MelriLix.Core.Localization.LocalizationService.Get("Status_ExtractionIfc");

            var progressKey = IsRevitMode ? "Status_ExtractionRevitProgress" : "Status_ExtractionIfcProgress";
            // Progress<int> captures the synchronization context of the thread that creates it,
            // here the caller of AnalyzeAsync. Percentage reports raised from the thread-pool load
            // are therefore posted back there before StatusMessage changes.
            var progress = new Progress<int>(percent =>
            {
                StatusMessage = MelriLix.Core.Localization.LocalizationService.Format(progressKey, percent);
            });

            // In Revit mode the load runs on the calling thread. Otherwise it goes through
            // Task.Run with the token, which prevents the work from starting only if cancellation
            // came first. After it starts, stopping depends on LoadModelAsync observing the token.
            if (_isRunningInsideRevit)
            {
                _bimElements = await _modelService.LoadModelAsync(_currentModelSource!, cancellationToken, progress);
            }
            else
            {
                _bimElements = await Task.Run(async () =>
                    await _modelService.LoadModelAsync(_currentModelSource!, cancellationToken, progress),
                    cancellationToken);
            }

            // _bimElements has already been overwritten at this point. After a null or empty load,
            // the previous run's elements are gone, and the export, comparison and clash commands
            // refuse to run.
            if (_bimElements == null || _bimElements.Count == 0)
            {
                StatusMessage = MelriLix.Core.Localization.LocalizationService.Get("Status_NoElementsFound");
                _logger.Warning("Extraction terminée sans éléments");
                return false;
            }

            _logger.Info($"{_bimElements.Count} éléments extraits ({(IsRevitMode ? "Revit" : "IFC")})");
            return true;
        }

        /// <summary>Quota éléments max selon la licence. Retourne false si dépassé.</summary>
        private bool CheckElementQuota()
        {
            // Asks the license manager whether this extraction would go over the element quota,
            // before any further work. The message shows the remaining allowance and the requested
            // count with N0 grouping, for example 12,500 under an English culture.
            if (_licenseManager.WouldExceedQuota(_bimElements!.Count))
            {
                var remaining = _licenseManager.GetElementsRemaining();
                StatusMessage = MelriLix.Core.Localization.LocalizationService.Format("Status_QuotaExceeded", remaining.ToString("N0"), _bimElements.Count.ToString("N0"));
                _logger.Warning($"Quota dépassé : {_bimElements.Count} éléments demandés, {remaining} restants");
                return false;
            }
            return true;
        }

        /// <summary>Prédit rapidement le score qualité du modèle (avant exécution des règles).</summary>
        private void RunQuickPrediction()
        {
            // Gating licence : IA prédictive réservée aux plans Professional/Enterprise
            if (!_licenseManager.CheckFeatureAccess("AdvancedAnalytics"))
            {
                // With the feature off, only HasPredictedScore is cleared; the other prediction
                // properties keep earlier values. RecordPredictionFeedback checks this flag, so
                // nothing stale is fed back.
                HasPredictedScore = false;
                return;
            }

            if (_bimElements == null || _bimElements.Count == 0)
            {
                HasPredictedScore = false;
                return;
            }
            try
            {
                // The prediction uses quick metrics drawn only from the extracted elements, before
                // any rule runs. It can therefore be compared afterwards with the rule-based
                // QualityScore of the same model.
                var metrics = _qualityPredictionService.ExtractQuickMetrics(_bimElements);
                var prediction = _qualityPredictionService.Predict(metrics);

                _lastPredictionResult = prediction;
                PredictedScore = prediction.PredictedScore;
                PredictedScoreLabel = prediction.Label;
                PredictedScoreColor = prediction.Color;
                PredictedScoreConfidence = prediction.Confidence;
                HasPredictedScore = true;

                // The label reads heuristique when the service fell back to its heuristic, and the
                // algorithm name otherwise. It goes both into the status text and into the log.
                var modeLabel = prediction.IsFallbackHeuristic ? "heuristique" : prediction.Algorithm;
                StatusMessage = MelriLix.Core.Localization.LocalizationService.Format("Status_PredictedScore", prediction.PredictedScore.ToString("F0"), prediction.Label, modeLabel);
                _logger.Info($"Score prédictif : {prediction.PredictedScore:F1}/100 ({prediction.Label}), confiance={prediction.Confidence*100:F0}%, mode={modeLabel}, samples={prediction.TrainingSampleCount}");
            }
            catch (Exception ex)
            {
                // Prediction failure is not fatal: the pipeline continues with the prediction
                // hidden.
                _logger.Warning($"Prédiction score : échec — {ex.Message}");
                HasPredictedScore = false;
            }
        }

        /// <summary>Fusionne le rapport de validation IFC pré-extraction avec les checks post-extraction (jamais recréé).</summary>
        private void PostExtractionValidation()
        {
            // For Revit, the post-extraction report replaces ValidationReport outright, since
            // Revit pre-validation produces none. For IFC, the post checks are appended to the
            // Checks list of the structure report, so the object from pre-extraction validation is
            // changed in place. When no structure report exists, because the path did not end in
            // .ifc, the post report is used alone.
            if (IsRevitMode)
            {
                StatusMessage = MelriLix.Core.Localization.LocalizationService.Get("Status_PostValidationRevit");
                ValidationReport = _elementValidationService.ValidateExtractedElements(_bimElements!, "Revit");
                _logger.Info($"Validation Revit : {ValidationReport.PassedChecks}/{ValidationReport.TotalChecks} OK");
            }
            else if (IsIfcMode)
            {
                StatusMessage = MelriLix.Core.Localization.LocalizationService.Get("Status_PostValidationIfc");
                var postReport = _elementValidationService.ValidateExtractedElements(_bimElements!, "IFC");
                // Fusionner les checks post-extraction dans le rapport IFC existant (validation de structure)
                if (ValidationReport != null)
                {
                    // The log line below reports only the post-extraction counts, not the merged
                    // totals of the combined report.
                    ValidationReport.Checks.AddRange(postReport.Checks);
                }
                else
                {
                    ValidationReport = postReport;
                }
                _logger.Info($"Validation IFC post-extraction : {postReport.PassedChecks}/{postReport.TotalChecks} OK");
            }
        }

        /// <summary>Exécute les règles QC & quantitatives et alimente Results + ResultsErrorCount.</summary>
        private async Task ExecuteRulesAsync()
        {
            // QC rules and quantitative rules each receive their own copy of Rules and run one
            // after the other. Their results are concatenated in that order, QC first.
            StatusMessage = MelriLix.Core.Localization.LocalizationService.Get("Status_ExecutingRules");
            var qcResults = await _ruleEngine.ExecuteQCRulesAsync(_bimElements!, Rules.ToList());
            var quantitativeResults = await _ruleEngine.ExecuteQuantitativeRulesAsync(_bimElements!, Rules.ToList());

            // The existing collection is cleared and refilled item by item, so bindings to Results
            // stay attached to the same instance.
            Results.Clear();
            foreach (var result in qcResults.Concat(quantitativeResults))
            {
                Results.Add(result);
            }
            // Counts failed results, one per failing rule result, not failed elements.
            ResultsErrorCount = Results.Count(r => !r.IsValid);
        }

        /// <summary>Calcule Score Qualité, Taux d'erreur, Score quantitatif, Risque financier & leurs libellés/couleurs UI.</summary>
        private void ComputeScoresAndMetrics()
        {
            // Score Qualité (défini par IQualityScoreService)
            var allResults = Results.ToList();
            // Each failed result adds its number of failed element ids, or 1 when it lists none.
            // For example, failed results with 4 ids, an empty list and a null list give 4 + 1 + 1
            // = 6. An element that fails two rules is counted twice.
            int failedElementCount = allResults
                .Where(r => !r.IsValid)
                .Sum(r => r.FailedElementIds?.Count > 0 ? r.FailedElementIds.Count : 1);

            // The score, label, color and category breakdowns all come from the quality score
            // service, which receives the element count, the results and the rule list.
            var scoreResult = _qualityScoreService.Compute(_bimElements!.Count, allResults, Rules.ToList());
            QualityScore = scoreResult.Score;
            QualityScoreLabel = scoreResult.Label;
            QualityScoreColor = scoreResult.Color;
            QualityScoreBreakdowns = scoreResult.CategoryBreakdowns;

            // Taux d'erreur (% d'éléments concernés par au moins une règle échouée)
            ErrorRate = _bimElements!.Count > 0 ? (double)failedElementCount / _bimElements.Count * 100 : 0;
            // The bands are half-open: below 2 is excellent, 2 up to under 5 is good, 5 up to
            // under 10 is average, and 10 and above is high. With 6 failures among 200 elements,
            // ErrorRate is 6 / 200 × 100 = 3, labelled good. Because repeats are counted, the rate
            // can go above 100.
            if (ErrorRate < 2)
                ErrorRateLabel = MelriLix.Core.Localization.LocalizationService.Get("Score_Excellent");
            else if (ErrorRate < 5)
                ErrorRateLabel = MelriLix.Core.Localization.LocalizationService.Get("Score_Good");
            else if (ErrorRate < 10)
                ErrorRateLabel = MelriLix.Core.Localization.LocalizationService.Get("Score_Average");
            else
                ErrorRateLabel = MelriLix.Core.Localization.LocalizationService.Get("Score_High");

            // Score Quantitatif (% d'éléments avec données quantitatives)
            int withQuantities = 0;
            // An element counts as quantified when any one of its type's measures is positive.
            // Walls, floors, slabs, roofs and columns use area or volume, doors and windows need
            // both width and height, and beams use length. Any other type looks for a positive
            // double under the Area or Volume parameter key.
            foreach (var element in _bimElements!)
            {
                bool hasArea = false, hasVolume = false;
                if (element is Wall wall) { hasArea = wall.Area > 0; hasVolume = wall.Volume > 0; }
                else if (element is Floor floor) { hasArea = floor.Area > 0; hasVolume = floor.Volume > 0; }
                else if (element is Slab slab) { hasArea = slab.Area > 0; hasVolume = slab.Volume > 0; }
                else if (element is Roof roof) { hasArea = roof.Area > 0; hasVolume = roof.Volume > 0; }
                else if (element is Column col) { hasArea = col.Area > 0; hasVolume = col.Volume > 0; }
                else if (element is Door door) { hasArea = door.Width > 0 && door.Height > 0; }
                else if (element is MelriLix.Core.Models.Window window) { hasArea = window.Width > 0 && window.Height > 0; }
                else if (element is Beam beam) { hasArea = beam.Length > 0; }
                else
                {
                    // Only values stored as double count. An Area or Volume parameter held as an
                    // int, a float or a string leaves the element unquantified.
                    if (element.Parameters.TryGetValue("Area", out var areaObj) && areaObj is double area && area > 0)
                        hasArea = true;
                    if (element.Parameters.TryGetValue("Volume", out var volObj) && volObj is double volume && volume > 0)
                        hasVolume = true;
                }
                if (hasArea || hasVolume)
                    withQuantities++;
            }
            // For example, 85 quantified elements out of 100 give 85, which falls in the band from
            // 80 up to under 95. A score of 95 or more is complete, and below 50 is insufficient.
            QuantitativeScore = _bimElements!.Count > 0 ? (double)withQuantities / _bimElements.Count * 100 : 0;
            if (QuantitativeScore >= 95)
                QuantitativeScoreLabel = MelriLix.Core.Localization.LocalizationService.Get("Score_Complete");
            else if (QuantitativeScore >= 80)
                QuantitativeScoreLabel = MelriLix.Core.Localization.LocalizationService.Get("Score_Good");
            else if (QuantitativeScore >= 50)
                QuantitativeScoreLabel = MelriLix.Core.Localization.LocalizationService.Get("Score_Partial");
            else
                QuantitativeScoreLabel = MelriLix.Core.Localization.LocalizationService.Get("Score_Insufficient");

            // Risque Financier
            var financialResult = FinancialRiskService.Compute(_bimElements!, allResults);
            // The financial risk is computed by a static service call from the elements and the
            // same results copy used for the quality score.
            FinancialRisk = financialResult.RiskScore;
            FinancialRiskLabel = financialResult.Label;
        }

        /// <summary>Contrôle conformité BIM Charter (gaté licence). Peuple CharterNonCompliantDetails.</summary>
        private void CheckCharterCompliance()
        {
            // Charte BIM réservée aux plans Professional/Enterprise
            if (!_licenseManager.CheckFeatureAccess("BimCharter"))
            {
                // When the feature is gated off, every charter output is reset. A new empty
                // details collection is assigned so the bound list clears as well.
                _logger.Info("Charte BIM : fonctionnalité réservée aux plans Professional/Enterprise");
                CharterReport = null;
                CharterComplianceRate = 0;
                CharterComplianceLabel = "—";
                CharterNonCompliantDetails = new ObservableCollection<CharterNonCompliantDetailItem>();
            }
            else
            {
                StatusMessage = MelriLix.Core.Localization.LocalizationService.Get("Status_CharterCompliance");
                // LoadBimCharter returns an empty definition instead of throwing when the file is
                // missing or unreadable, so the compliance check always has a definition to run
                // against.
                var charterDef = LoadBimCharter();
                CharterReport = _charterService.CheckCompliance(_bimElements!, charterDef, CurrentModelPath);
                CharterComplianceRate = CharterReport.ComplianceRate;
                if (CharterComplianceRate >= 90) CharterComplianceLabel = MelriLix.Core.Localization.LocalizationService.Get("Charter_Compliant");
                else if (CharterComplianceRate >= 70) CharterComplianceLabel = MelriLix.Core.Localization.LocalizationService.Get("Charter_PartiallyCompliant");
                else CharterComplianceLabel = MelriLix.Core.Localization.LocalizationService.Get("Charter_NonCompliant");
                _logger.Info($"Charte BIM : {CharterReport.CompliantChecks}/{CharterReport.TotalChecks} conforme(s) ({CharterComplianceRate:F0}%)");

                // Aplatir les détails (un seul niveau) pour le binding XAML.
                var nonCompliantDetails = new ObservableCollection<CharterNonCompliantDetailItem>();
                // Only non-compliant results that carry details produce rows. Each detail becomes
                // one row with its check's id, name and severity text, so a check with 3 failing
                // elements yields 3 rows.
                if (CharterReport.Results != null)
                {
                    foreach (var result in CharterReport.Results)
                    {
                        if (!result.IsCompliant && result.Details != null)
                        {
                            foreach (var detail in result.Details)
                            {
                                nonCompliantDetails.Add(new CharterNonCompliantDetailItem
                                {
                                    CheckId = result.CheckId,
                                    CheckName = result.CheckName,
                                    Severity = result.Severity.ToString(),
                                    ElementId = detail.ElementId,
                                    ElementName = detail.ElementName,
                                    Category = detail.Category,
                                    Issue = detail.Issue,
                                    Level = detail.Level,
                                });
                            }
                        }
                    }
                }
                // Assigned as a new collection, so one property notification replaces the whole
                // list.
                CharterNonCompliantDetails = nonCompliantDetails;
            }
        }

        /// <summary>Construit le tableau de bord santé (géométrie + données + trend + alertes).</summary>
        private void BuildHealthDashboard()
        {
            StatusMessage = MelriLix.Core.Localization.LocalizationService.Get("Status_HealthDashboard");
            // Reads ValidationReport, a copy of Results and CharterReport. CharterReport is null
            // here when the charter feature is gated off.
            HealthDashboard = _healthDashboardService.BuildDashboard(_bimElements!, ValidationReport, Results.ToList(), CharterReport, CurrentModelPath);
            HealthGlobalScore = HealthDashboard.GlobalScore;
            HealthGlobalLabel = HealthDashboard.GlobalLabel;
            HealthGlobalColor = HealthDashboard.GlobalColor;

            var geoMetrics = HealthDashboard.GeometricQuality;
            if (geoMetrics != null)
            {
                _logger.Info($"Qualité géométrique : {geoMetrics.ValidObjectRate:F1}% valides, {geoMetrics.ClashCount} clash(s), {geoMetrics.CriticalClashRate:F2}% critiques, {geoMetrics.DuplicateCount} doublon(s), {geoMetrics.InvalidGeometryCount} géométrie(s) invalide(s)");
            }

            var dataMetrics = HealthDashboard.DataQuality;
            if (dataMetrics != null)
            {
                _logger.Info($"Qualité données : {dataMetrics.FieldCompletionRate:F1}% champs renseignés, EIR {dataMetrics.EirComplianceRate:F1}%, {dataMetrics.ElementsWithoutMaterial} sans matériau, classification {dataMetrics.ClassificationRate:F1}%");
            }

            // Tendance vs analyse précédente
            var previousSnapshot = _historyService.GetLatestSnapshotOrNull(CurrentModelPath);
            // Trend and alerts are only computed when a snapshot for this model path exists. A
            // model analysed for the first time logs neither trend nor alerts. failedElementCount
            // is recomputed the same way as in ComputeScoresAndMetrics.
            if (previousSnapshot != null)
            {
                int failedElementCount = Results.Where(r => !r.IsValid).Sum(r => r.FailedElementIds?.Count > 0 ? r.FailedElementIds.Count : 1);
                ModelHealthDashboardService.EnrichWithTrend(HealthDashboard, previousSnapshot, failedElementCount);
                var trend = HealthDashboard.ScoreTrend;
                if (trend != null)
                {
                    _logger.Info($"Évolution score : {trend.PreviousScore:F0} → {trend.CurrentScore:F0} ({trend.Direction}, delta={trend.Delta:+0.0;-0.0})");
                }

                if (HealthDashboard.Alerts != null && HealthDashboard.Alerts.Count > 0)
                {
                    foreach (var alert in HealthDashboard.Alerts)
                    {
                        // Severities are compared as exact French strings. Any other value,
                        // including one with different casing or accents, is logged at Info level
                        // without its message.
                        if (alert.Severity == "Critique" || alert.Severity == "Élevé")
                        {
                            _logger.Warning($"ALERTE [{alert.Severity}] {alert.Title} — {alert.Message}");
                        }
                        else
                        {
                            _logger.Info($"ALERTE [{alert.Severity}] {alert.Title}");
                        }
                    }
                }
            }

            _logger.Info($"Dashboard santé : score global = {HealthGlobalScore:F1}/100 ({HealthGlobalLabel})");
        }

        /// <summary>Extrait les métrés intelligents agrégés par lot (licence-gated).</summary>
        private void ExtractSmartQuantities()
        {
            // Métrés intelligents réservés aux plans Professional/Enterprise
            if (!_licenseManager.CheckFeatureAccess("SmartQuantities"))
            {
                // Clearing the report means ExportSmartQuantities later reports that there is
                // nothing to export, instead of exporting the quantities from an earlier analysis.
                _logger.Info("Métrés intelligents : fonctionnalité réservée aux plans Professional/Enterprise");
                SmartQuantityReport = null;
            }
            else
            {
                StatusMessage = MelriLix.Core.Localization.LocalizationService.Get("Status_SmartQuantities");
                // The second argument is passed as null, and the model path goes along for the
                // report.
                SmartQuantityReport = _smartQuantityService.ExtractSmartQuantities(_bimElements!, null, CurrentModelPath);
                _logger.Info($"Métrés intelligents : {SmartQuantityReport.Lines.Count} ligne(s), {SmartQuantityReport.LotSummaries.Count} lot(s)");
            }
        }

        /// <summary>Construit le bordereau de chiffrage BTP (pas de gating licence explicite dans le code actuel).</summary>
        private void BuildBordereau()
        {
            StatusMessage = MelriLix.Core.Localization.LocalizationService.Get("Status_Bordereau");
            // The bordereau is always rebuilt, with a null second argument. ExportChiffrage only
            // requires that it contains at least one line.
            BordereauReport = _chiffrageService.BuildBordereau(_bimElements!, null, CurrentModelPath);
            _logger.Info($"Bordereau : {BordereauReport.Lines.Count} ligne(s), {BordereauReport.LotSummaries.Count} lot(s)");
        }

        /// <summary>Scoring IA (licence-gated). Peuple SmartScoringReport/SmartScore(+Label/Color)/SmartRecommendationsCount.</summary>
        private void RunSmartScoring()
        {
            // Gating licence : scoring IA réservé aux plans Professional/Enterprise
            if (!_licenseManager.CheckFeatureAccess("AdvancedAnalytics"))
            {
                // The reset values match the field initializers, so the scoring widgets return to
                // the look they had before any analysis.
                _logger.Info("Scoring IA : fonctionnalité réservée aux plans Professional/Enterprise");
                SmartScoringReport = null;
                SmartScore = 0;
                SmartScoreLabel = "—";
                SmartScoreColor = "#FF8A96A3";
                SmartRecommendationsCount = 0;
            }
            else
            {
                StatusMessage = MelriLix.Core.Localization.LocalizationService.Get("Status_SmartScoring");
                // Smart scoring reads the ValidationReport from this run and a copy of Results, so
                // it sees the merged IFC checks.
                SmartScoringReport = _smartScoringService.Analyze(_bimElements!, Results.ToList(), ValidationReport, CurrentModelPath);
                SmartScore = SmartScoringReport.SmartScore;
                SmartScoreLabel = SmartScoringReport.SmartScoreLabel;
                SmartScoreColor = SmartScoringReport.SmartScoreColor;
                SmartRecommendationsCount = SmartScoringReport.SmartRecommendations.Count;
                // The summary is logged only when recommendations exist. The badge count above is
                // set in both cases.
                if (SmartScoringReport.SmartRecommendations.Count > 0)
                {
                    _logger.Info($"Scoring IA : {SmartScoringReport.TotalPatterns} pattern(s), {SmartScoringReport.SmartRecommendations.Count} recommandation(s), " +
                                 $"score={SmartScore:F1}/100 ({SmartScoreLabel}), " +
                                 $"temps gagné estimé={SmartScoringReport.EstimatedTimeSavedMinutes} min");
                }
            }
        }

        /// <summary>Met à jour le StatusMessage après l'étape carbone (compteurs réels : erreurs, score).</summary>
        private void UpdateStatusAfterCarbon()
        {
            // Builds an interim summary shown between the carbon step and the final message of
            // AnalyzeAsync. The same Status_AnalysisComplete key receives the failed-element count
            // here, with the score formatted by F0 as text. The log line gives both the
            // failed-rule and the failed-element counts.
            var modelTypeLabel = IsRevitMode ? "Revit" : "IFC";
            var allResults = Results.ToList();
            int failedRuleCount = allResults.Count(r => !r.IsValid);
            int failedElementCount = allResults.Where(r => !r.IsValid).Sum(r => r.FailedElementIds?.Count > 0 ? r.FailedElementIds.Count : 1);
            StatusMessage = MelriLix.Core.Localization.LocalizationService.Format("Status_AnalysisComplete", modelTypeLabel, _bimElements!.Count, failedElementCount, QualityScore.ToString("F0"), QualityScoreLabel);
            _logger.Info($"Analyse terminée ({modelTypeLabel}): {_bimElements.Count} éléments, {failedRuleCount} règle(s) KO, {failedElementCount} erreurs, score qualité={QualityScore:F1}/100");
        }

        /// <summary>Sauvegarde le snapshot historique et rafraîchit l'affichage Dashboard/History.</summary>
        private void SaveSnapshot()
        {
            // The snapshot is saved and the history list refreshed first. The prediction feedback
            // is recorded next, and the prediction model is invalidated last. InvalidateModel is
            // called on every save, whether or not any feedback was recorded.
            _snapshotBuilder.BuildAndSave(_bimElements!, Results.ToList(),
                IsRevitMode ? "Revit" : "IFC",
                CurrentModelPath, QualityScore);
            RefreshHistorySnapshots();

            RecordPredictionFeedback();

            _qualityPredictionService.InvalidateModel();
        }

        /// <summary>
        /// Sends the earlier prediction and the actual QualityScore to the prediction service, then
        /// reads its accuracy report. The accuracy label changes only when the report has at least
        /// one feedback. MAE is shown with one decimal and the share within 5 points as a whole
        /// percent, for example MAE 4.2 and 68. The prediction is cleared after a successful call;
        /// an exception is logged and leaves it set.
        /// </summary>
        private void RecordPredictionFeedback()
        {
            // Nothing is recorded when prediction was skipped in this run or when the feedback has
            // already been sent.
            if (_lastPredictionResult == null || !HasPredictedScore) return;

            try
            {
                _qualityPredictionService.RecordFeedback(
                    _lastPredictionResult.PredictedScore,
                    QualityScore,
                    CurrentModelPath,
                    _lastPredictionResult.Algorithm,
                    _lastPredictionResult.TrainingSampleCount);

                var accuracyReport = _qualityPredictionService.GetAccuracyReport();
                if (accuracyReport.TotalFeedbacks > 0)
                {
                    PredictionMae = accuracyReport.MeanAbsoluteError;
                    PredictionAccuracyLabel = MelriLix.Core.Localization.LocalizationService.Format("Status_PredictionAccuracy", accuracyReport.MeanAbsoluteError.ToString("F1"), accuracyReport.Within5PointsPercent.ToString("F0"), accuracyReport.TotalFeedbacks);
                    HasPredictionAccuracy = true;

                    _logger.Info($"Précision ML : MAE={accuracyReport.MeanAbsoluteError:F1}, " +
                                 $"RMSE={accuracyReport.RootMeanSquaredError:F1}, " +
                                 $"R²={accuracyReport.RSquared:F3}, " +
                                 $"±5pts={accuracyReport.Within5PointsPercent:F0}%, " +
                                 $"±10pts={accuracyReport.Within10PointsPercent:F0}%, " +
                                 $"feedbacks={accuracyReport.TotalFeedbacks}, algo={accuracyReport.CurrentAlgorithm}");
                }

                _lastPredictionResult = null;
            }
            catch (Exception ex)
            {
                _logger.Warning($"Feedback ML : erreur — {ex.Message}");
            }
        }

        /// <summary>Rafraîchit l'ObservableCollection lue par le Dashboard et l'Historique depuis le service d'historique.</summary>
        private void RefreshHistorySnapshots()
        {
            // Replaces the collection instead of editing it, so bindings get one notification. On
            // failure the previous collection stays in place.
            try
            {
                var snapshots = _historyService.GetAll();
                HistorySnapshots = new ObservableCollection<AnalysisSnapshot>(snapshots);
            }
            catch (Exception ex)
            {
                _logger.Warning($"Impossible de rafraîchir l'historique : {ex.Message}");
            }
        }

        /// <summary>Enregistre le quota d'éléments traités contre la licence.</summary>
        private void RecordQuota()
        {
            // Elements are recorded only after a complete run. The log line appears only while
            // some quota remains, so a run that uses up the quota exactly logs nothing.
            _licenseManager.RecordElementsProcessed(_bimElements!.Count);
            var remainingQuota = _licenseManager.GetElementsRemaining();
            if (remainingQuota > 0)
            {
                _logger.Info($"Quota éléments : {_licenseManager.GetElementsProcessed():N0} utilisés, {remainingQuota:N0} restants");
            }
        }

        /// <summary>
        /// Reads the field once into a local, so the null check and Cancel act on the same source
        /// even if a finishing run clears the field in between. With nothing running it does
        /// nothing and leaves the status message alone.
        /// </summary>
        private void CancelAnalysis()
        {
            var cts = _analysisCts;
            if (cts != null)
            {
                cts.Cancel();
                _logger.Info("Demande d'annulation de l'analyse en cours");
                StatusMessage = MelriLix.Core.Localization.LocalizationService.Get("Status_CancelInProgress");
            }
        }

        /// <summary>
        /// Définit la source Revit active depuis le Ribbon, sans dépendre du navigateur de fichiers.
        /// </summary>
        public void SetRevitSource(object documentSource, string? pathName, string title)
        {
            // A null document is ignored without any status message. Otherwise the source becomes
            // the Revit document, the two mode flags switch and in-Revit execution is turned on
            // for the rest of the session. A null pathName becomes an empty CurrentModelPath,
            // which GetProjectInfo treats as having no path.
            if (documentSource == null)
            {
                return;
            }

            _currentModelSource = documentSource;
            CurrentModelPath = pathName ?? string.Empty;
            IsRevitMode = true;
            IsIfcMode = false;
            _isRunningInsideRevit = true;
            ModelInfo = _modelService.GetModelInfo(documentSource);
            StatusMessage = MelriLix.Core.Localization.LocalizationService.Format("Status_RevitActive", title);
            _logger.Info("Mode Revit activé : " + title);
        }

        private void UseRevit()
        {
            if (!LicenseGuard.IsValid(_licenseManager))
            {
                StatusMessage = MelriLix.Core.Localization.LocalizationService.Format("Status_LicensePrefix", LicenseGuard.GetStatusMessage(_licenseManager));
                _logger.Warning("Mode Revit bloqué — licence invalide");
                return;
            }

            try
            {
                // A missing provider and a provider without an open document are reported the same
                // way, and neither changes the current source.
                if (_revitDocumentProvider == null || !_revitDocumentProvider.HasDocument)
                {
                    StatusMessage = MelriLix.Core.Localization.LocalizationService.Get("Status_NoRevitDocument");
                    _logger.Warning("Tentative de basculer en mode Revit sans document Revit actif");
                    return;
                }

                // Any exception from the provider's properties or from SetRevitSource is caught
                // below and shown as a switch error.
                SetRevitSource(
                    _revitDocumentProvider.Document,
                    _revitDocumentProvider.PathName,
                    _revitDocumentProvider.Title);
            }
            catch (Exception ex)
            {
                StatusMessage = MelriLix.Core.Localization.LocalizationService.Format("Status_RevitSwitchError", ex.Message);
                _logger.Error("Erreur UseRevit : " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Records the chosen path and the model info only; no extraction happens until
        /// AnalyzeAsync runs. Cancelling the dialog leaves the current source and status unchanged.
        /// </summary>
        private void LoadIfc()
        {
            if (!LicenseGuard.IsValid(_licenseManager))
            {
                StatusMessage = MelriLix.Core.Localization.LocalizationService.Format("Status_LicensePrefix", LicenseGuard.GetStatusMessage(_licenseManager));
                _logger.Warning("Import IFC bloqué — licence invalide");
                return;
            }

            var openFileDialog = new OpenFileDialog
            {
                Filter = MelriLix.Core.Localization.LocalizationService.Get("Dialog_IfcFilter"),
                Title = MelriLix.Core.Localization.LocalizationService.Get("Dialog_SelectIfc"),
                Multiselect = false
            };

            if (openFileDialog.ShowDialog() == true)
            {
                try
                {
                    StatusMessage = MelriLix.Core.Localization.LocalizationService.Get("Status_IfcLoading");
                    // The path string itself becomes the model source.
                    // PreExtractionValidationAsync and ValidateIfcAsync later test its .ifc
                    // extension.
                    _currentModelSource = openFileDialog.FileName;
                    CurrentModelPath = openFileDialog.FileName;
                    // _isRunningInsideRevit is left unchanged. After a Revit session, IFC loading
                    // and validation therefore still run on the calling thread.
                    IsIfcMode = true;
                    IsRevitMode = false;

                    ModelInfo = _modelService.GetModelInfo(_currentModelSource);
                    StatusMessage = MelriLix.Core.Localization.LocalizationService.Format("Status_IfcLoaded", Path.GetFileName(openFileDialog.FileName));
                    _logger.Info("Fichier IFC chargé: " + openFileDialog.FileName);
                }
                catch (Exception ex)
                {
                    StatusMessage = MelriLix.Core.Localization.LocalizationService.Format("Status_IfcLoadError", ex.Message);
                    _logger.Error("Erreur chargement IFC: " + ex.Message, ex);
                }
            }
        }

        /// <summary>
        /// Runs IFC structure validation on its own, outside the analysis pipeline. It replaces
        /// ValidationReport but does not refill the validation tab collections, which only
        /// PopulateValidationUI fills during an analysis.
        /// </summary>
        private async Task ValidateIfcAsync()
        {
            // Vérification licence AVANT toute action de validation
            if (!LicenseGuard.IsValid(_licenseManager))
            {
                StatusMessage = MelriLix.Core.Localization.LocalizationService.Format("Status_LicensePrefix", LicenseGuard.GetStatusMessage(_licenseManager));
                _logger.Warning("Validation IFC bloquée — licence invalide");
                return;
            }

            if (_currentModelSource == null)
            {
                StatusMessage = MelriLix.Core.Localization.LocalizationService.Get("Status_LoadModelFirst");
                return;
            }

            // A Revit document is not a string, and other files lack the .ifc extension. Both
            // cases get the IFC-only message and nothing is validated.
            if (_currentModelSource is not string ifcPath || !ifcPath.EndsWith(".ifc", StringComparison.OrdinalIgnoreCase))
            {
                StatusMessage = MelriLix.Core.Localization.LocalizationService.Get("Status_IfcValidationOnly");
                return;
            }

            try
            {
                StatusMessage = MelriLix.Core.Localization.LocalizationService.Get("Status_ValidationIfc");
                var options = BuildValidationOptions();
                if (_isRunningInsideRevit)
                {
                    ValidationReport = await _ifcValidator.ValidateAsync(ifcPath, options);
                }
                else
                {
                    ValidationReport = await Task.Run(async () =>
                        await _ifcValidator.ValidateAsync(ifcPath, options));
                }
                // The status key is chosen by IsFullyValid, and the counts shown come from the
                // report just produced.
                StatusMessage = ValidationReport.IsFullyValid
                    ? MelriLix.Core.Localization.LocalizationService.Format("Status_IfcValidationOk", ValidationReport.OverallStatus, ValidationReport.PassedChecks, ValidationReport.TotalChecks)
                    : MelriLix.Core.Localization.LocalizationService.Format("Status_IfcValidationFailed", ValidationReport.FailedChecks, ValidationReport.TotalChecks, ValidationReport.TotalChecks);

                _logger.Info("Validation IFC terminée : " + ValidationReport.OverallStatus);
            }
            catch (Exception ex)
            {
                StatusMessage = MelriLix.Core.Localization.LocalizationService.Format("Status_IfcValidationError", ex.Message);
                _logger.Error("Erreur validation IFC : " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Reruns the full analysis on the current source. The refresh message is soon replaced by
        /// AnalyzeAsync's own messages. Because AnalyzeAsync catches its own exceptions, the catch
        /// here only sees what escapes it, such as a failure while raising AnalysisCompleted.
        /// </summary>
        private async Task RefreshModelAsync()
        {
            if (_currentModelSource == null) return;

            try
            {
                StatusMessage = MelriLix.Core.Localization.LocalizationService.Get("Status_RefreshInProgress");
                await AnalyzeAsync();
            }
            catch (Exception ex)
            {
                StatusMessage = MelriLix.Core.Localization.LocalizationService.Format("Status_RefreshError", ex.Message);
                _logger.Error("Erreur rafraîchissement: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Writes the rule report to PDF, CSV or Excel according to the extension of the chosen
        /// file; anything that is not .pdf or .csv goes to Excel. Each format checks its own
        /// license feature, and a refusal throws LicenseNotValidException. That exception is caught
        /// below and also shown in a message box.
        /// </summary>
        private void Export()
        {
            // Vérification licence AVANT tout export
            if (!LicenseGuard.IsValid(_licenseManager))
            {
                StatusMessage = MelriLix.Core.Localization.LocalizationService.Format("Status_LicensePrefix", LicenseGuard.GetStatusMessage(_licenseManager));
                _logger.Warning("Export bloqué — licence invalide");
                return;
            }

            try
            {
                // Exports need the elements of a completed extraction. An earlier analysis that
                // extracted nothing leaves this list empty.
                if (_bimElements == null || _bimElements.Count == 0)
                {
                    StatusMessage = MelriLix.Core.Localization.LocalizationService.Get("Status_ExportRunAnalysisFirst");
                    return;
                }

                var saveDialog = new SaveFileDialog
                {
                    Filter = MelriLix.Core.Localization.LocalizationService.Get("Dialog_ExcelPdfFilter"),
                    FileName = $"MelriLix_Report_{DateTime.Now:yyyyMMdd_HHmm}"
                };
                // Preselects the configured format in the dialog. The user can still choose
                // another extension, and that extension decides the format.
                ApplyDefaultExportFormat(saveDialog);
                if (saveDialog.ShowDialog() == true)
                {
                    // Calculer les statistiques d'éléments par catégorie
                    var elementCounts = _bimElements.GroupBy(e => e.Category).ToDictionary(g => g.Key, g => Convert.ToDouble(g.Count()));
                    var ext = Path.GetExtension(saveDialog.FileName).ToLower();

                    // Element counts are grouped by Category and stored as doubles, so 12 walls
                    // give Walls → 12.0. The extension is lower-cased, so .PDF also selects the
                    // PDF export.
                    if (ext == ".pdf")
                    {
                        LicenseGuard.EnsureFeatureAccess(_licenseManager, "PdfExport");
                        _exportService.ExportToPdf(saveDialog.FileName, elementCounts, Results.ToList(),
                            _bimElements, GetProjectInfo(), ValidationReport, HealthDashboard, CorrectionVm.AutoCorrectionReport);
                    }
                    else if (ext == ".csv")
                    {
                        LicenseGuard.EnsureFeatureAccess(_licenseManager, "ExcelExport");
                        _exportService.ExportToCsv(saveDialog.FileName, elementCounts, Results.ToList(), ValidationReport);
                    }
                    else
                    {
                        LicenseGuard.EnsureFeatureAccess(_licenseManager, "ExcelExport");
                        _exportService.ExportToExcel(saveDialog.FileName, elementCounts, Results.ToList(), ValidationReport);
                    }

                    StatusMessage = MelriLix.Core.Localization.LocalizationService.Format("Status_ExportComplete", saveDialog.FileName);
                    _logger.Info("Export terminé: " + saveDialog.FileName);
                    // The export calls return nothing, so the file's existence is the only success
                    // check here. A missing file replaces the completion message and shows a
                    // warning box.
                    if (!File.Exists(saveDialog.FileName))
                    {
                        var missingMessage = MelriLix.Core.Localization.LocalizationService.Format("Status_ExportFileMissing", saveDialog.FileName);
                        StatusMessage = missingMessage;
                        _logger.Warning("Export : fichier introuvable après génération : " + saveDialog.FileName);
                        System.Windows.MessageBox.Show(missingMessage,
                            MelriLix.Core.Localization.LocalizationService.Get("Status_ExportFailedTitle"), MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }
            }
            catch (LicenseNotValidException ex)
            {
                StatusMessage = MelriLix.Core.Localization.LocalizationService.Format("Status_LicensePrefix", ex.Message);
                _logger.Warning($"Export bloqué par licence : {ex.Message}");
                System.Windows.MessageBox.Show(ex.Message,
                    MelriLix.Core.Localization.LocalizationService.Get("Status_ExportFailedTitle"), MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                StatusMessage = MelriLix.Core.Localization.LocalizationService.Format("Status_ExportError", ex.Message);
                _logger.Error("Erreur export: " + ex.Message, ex);
                System.Windows.MessageBox.Show(MelriLix.Core.Localization.LocalizationService.Format("Status_ExportError", ex.Message),
                    MelriLix.Core.Localization.LocalizationService.Get("Status_ExportFailedTitle"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Opens the rule editor modally. Every RuleCreated event it raises goes to OnRuleCreated,
        /// which registers the rule with the engine and then adds it to the list.
        /// </summary>
        private void AddRule()
        {
            var editor = new DynamicRuleEditor();
            editor.RuleCreated += (s, rule) => OnRuleCreated(rule);
            editor.ShowDialog();
        }

        /// <summary>
        /// The command parameter must be a RuleDefinition already in Rules; anything else is
        /// ignored without a message. The rule leaves the list first and the engine second, and the
        /// engine is only called for a non-blank Id. If the engine call throws, the rule is already
        /// gone from the list and the error is only logged.
        /// </summary>
        private void DeleteRule(object? parameter)
        {
            if (parameter is not RuleDefinition rule) return;

            try
            {
                if (!Rules.Contains(rule)) return;

                Rules.Remove(rule);
                if (!string.IsNullOrWhiteSpace(rule.Id))
                {
                    _ruleEngine.RemoveRule(rule.Id);
                }
                StatusMessage = MelriLix.Core.Localization.LocalizationService.Format("Status_RuleDeleted", rule.Id);
                _logger.Info("Règle supprimée: " + rule.Id);
            }
            catch (Exception ex)
            {
                _logger.Error("Erreur suppression règle " + rule.Id + ": " + ex.Message, ex);
            }
        }

        /// <summary>Applique le format d'export par défaut depuis les Settings utilisateur à la boîte d'enregistrement.</summary>
        private void ApplyDefaultExportFormat(SaveFileDialog saveDialog)
        {
            // Maps the configured format name, trimmed and compared ignoring case, to a 1-based
            // FilterIndex: pdf gives 2, csv gives 3, and any other value gives 1 with .xlsx.
            // Missing settings or a blank name leave the dialog unchanged, and any failure is only
            // logged.
            try
            {
                var preferredFormat = _configManager.GetSettings()?.Export?.DefaultFormat;
                if (string.IsNullOrWhiteSpace(preferredFormat)) return;

                int filterIndex;
                string defaultExt;
                switch (preferredFormat.Trim().ToLowerInvariant())
                {
                    case "pdf":
                        filterIndex = 2;
                        defaultExt = ".pdf";
                        break;
                    case "csv":
                        filterIndex = 3;
                        defaultExt = ".csv";
                        break;
                    default: // "excel"/"xlsx"
                        filterIndex = 1;
                        defaultExt = ".xlsx";
                        break;
                }

                // Each filter is a label|pattern pair, so the number of filters is half the parts.
                // For example, a filter string split into 4 parts has 2 filters, and csv's index 3
                // falls back to 1. The mapping expects Excel, PDF and CSV to appear in that order.
                int filterCount = (saveDialog.Filter ?? string.Empty).Split('|').Length / 2;
                if (filterIndex > filterCount) filterIndex = 1;

                saveDialog.FilterIndex = filterIndex;
                saveDialog.DefaultExt = defaultExt;
            }
            catch (Exception ex)
            {
                _logger.Warning("Format d'export par défaut ignoré : " + ex.Message);
            }
        }

        /// <summary>
        /// A null or empty list keeps the current rules. Otherwise the bound list is replaced and
        /// each rule is registered with the engine. Rules already in the engine but absent from the
        /// new list stay registered there.
        /// </summary>
        public void LoadRules(List<RuleDefinition> rules)
        {
            if (rules == null || rules.Count == 0) return;
            Rules = new ObservableCollection<RuleDefinition>(rules);
            foreach (var rule in rules)
            {
                try { _ruleEngine.AddDynamicRule(rule); }
                catch (InvalidOperationException) { /* Règle déjà enregistrée */ }
            }
            _logger.Info($"{rules.Count} règles chargées depuis la configuration");
        }

        /// <summary>
        /// The engine is called first. If AddDynamicRule throws, for example with the
        /// InvalidOperationException that LoadRules treats as a duplicate, the rule is not added to
        /// the list and the exception propagates out of the editor's event.
        /// </summary>
        private void OnRuleCreated(RuleDefinition rule)
        {
            _ruleEngine.AddDynamicRule(rule);
            Rules.Add(rule);
            StatusMessage = MelriLix.Core.Localization.LocalizationService.Format("Status_RuleAdded", rule.Id);
            _logger.Info("Règle ajoutée: " + rule.Id);
        }

        /// <summary>
        /// Construit un <see cref="IfcValidationOptions"/> pour la validation IFC
        /// en lisant la section ValidationOptions de la configuration.
        /// Retourne null si la section est absente.
        /// </summary>
        private IfcValidationOptions? BuildValidationOptions()
        {
            // Returns null when the configuration has no options section; the validator then
            // receives null. Otherwise the lists are copied into new collections. The dictionary
            // copy is shallow, so the per-category parameter lists are still the ones held by the
            // settings object.
            var validationSettings = GetValidationOptionsSettings();
            if (validationSettings == null) return null;

            return new IfcValidationOptions
            {
                ExpectedCategories = validationSettings.ExpectedCategories != null && validationSettings.ExpectedCategories.Count > 0
                    ? new List<string>(validationSettings.ExpectedCategories)
                    : new List<string>(),
                RequiredParametersByCategory = validationSettings.RequiredParametersByCategory != null && validationSettings.RequiredParametersByCategory.Count > 0
                    ? new Dictionary<string, List<string>>(validationSettings.RequiredParametersByCategory)
                    : new Dictionary<string, List<string>>()
            };
        }

        /// <summary>
        /// Charge la section <see cref="ValidationOptionsSettings"/> depuis la configuration utilisateur.
        /// Retourne null si la section Rules ou Validation.ValidationOptions est absente.
        /// </summary>
        private ValidationOptionsSettings? GetValidationOptionsSettings()
        {
            // Any failure while reading settings is logged and treated like a missing section, so
            // validation continues without options.
            try
            {
                var settings = _configManager.GetSettings();
                return settings?.Rules?.Validation?.ValidationOptions;
            }
            catch (Exception ex)
            {
                _logger.Warning($"Impossible de charger les options de validation : {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Construit un <see cref="ProjectInfo"/> depuis le contexte de l'analyse en cours et la configuration applicative.
        /// </summary>
        private ProjectInfo GetProjectInfo()
        {
            // Starts from a localized default name, an empty number and description, and the
            // version text 1.0.0. The configured application version, when present, replaces the
            // version. A non-empty model path replaces the name with the file name without
            // extension, so Models/Tower_A.ifc gives Tower_A.
            var projectName = MelriLix.Core.Localization.LocalizationService.Get("MainVm_ProjectName");
            var projectNumber = string.Empty;
            var description = string.Empty;
            var softwareVersion = "1.0.0";

            try
            {
                var settings = _configManager.GetSettings();
                if (settings?.Application != null)
                {
                    softwareVersion = settings.Application.Version ?? softwareVersion;
                }
            }
            catch (Exception ex)
            {
                _logger.Warning("Configuration non disponible pour ProjectInfo : " + ex.Message);
            }

            if (!string.IsNullOrEmpty(CurrentModelPath))
            {
                try { projectName = Path.GetFileNameWithoutExtension(CurrentModelPath); }
                catch (Exception ex) { _logger.Warning("Chemin modèle invalide pour extraction du nom : " + ex.Message); }
            }

            // Date and AnalysisDate each read the clock separately. Analyst is the Windows user
            // name of the running process.
            return new ProjectInfo
            {
                Name = projectName,
                Number = projectNumber,
                Date = DateTime.Now,
                Analyst = Environment.UserName,
                SoftwareVersion = softwareVersion,
                Description = description,
                CustomFields = new Dictionary<string, string>
                {
                    { "ModelPath", CurrentModelPath ?? "" },
                    { "ElementCount", (_bimElements?.Count ?? 0).ToString() },
                    { "AnalysisDate", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") },
                }
            };
        }

        /// <summary>
        /// The charter is read from the configuration folder on every analysis. A missing file,
        /// JSON that deserializes to null, or any read or parse error all yield a new empty
        /// definition instead of an exception.
        /// </summary>
        private BimCharterDefinition LoadBimCharter()
        {
            try
            {
                var path = _configManager.GetFullPath("Config/BimCharter.json");
                if (File.Exists(path))
                {
                    var charter = JsonConvert.DeserializeObject<BimCharterDefinition>(File.ReadAllText(path));
                    if (charter != null) return charter;
                }
            }
            catch (Exception ex)
            {
                _logger.Warning("Impossible de charger la charte BIM : " + ex.Message);
            }
            return new BimCharterDefinition();
        }

        /// <summary>
        /// No license check happens here. When the feature is gated off, ExtractSmartQuantities has
        /// already set the report to null, so this reports that there is nothing to export. The
        /// status changes only when the helper returns a path.
        /// </summary>
        private void ExportSmartQuantities()
        {
            if (SmartQuantityReport == null || SmartQuantityReport.Lines.Count == 0)
            {
                StatusMessage = MelriLix.Core.Localization.LocalizationService.Get("Status_NoSmartQuantities");
                return;
            }

            var path = JsonExportHelper.ExportToJson(
                SmartQuantityReport,
                $"MelriLix_Metres_{DateTime.Now:yyyyMMdd_HHmm}",
                _logger,
                "Métrés intelligents");
            if (path != null)
            {
                StatusMessage = MelriLix.Core.Localization.LocalizationService.Format("Status_SmartQuantitiesExported", path);
            }
        }

        /// <summary>
        /// Requires a bordereau with at least one line. The file path and the format chosen from
        /// its extension go to the chiffrage service, whose result carries success, path and
        /// exported line count, or an error message.
        /// </summary>
        private void ExportChiffrage()
        {
            if (BordereauReport == null || BordereauReport.Lines.Count == 0)
            {
                StatusMessage = MelriLix.Core.Localization.LocalizationService.Get("Status_NoBordereau");
                return;
            }

            try
            {
                var saveDialog = new Microsoft.Win32.SaveFileDialog
                {
                    Filter = MelriLix.Core.Localization.LocalizationService.Get("Dialog_ChiffrageFilter"),
                    FileName = $"MelriLix_Bordereau_{DateTime.Now:yyyyMMdd_HHmm}"
                };

                if (saveDialog.ShowDialog() == true)
                {
                    // The extension chosen in the dialog selects the format: .txt gives Attic+ (TXT),
                    // .xml gives DeviSOC (XML), .csv gives BatChiffrage (CSV), and anything else
                    // gives the generic Excel workbook.
                    var format = Path.GetExtension(saveDialog.FileName).ToLower() switch
                    {
                        ".txt" => ChiffrageFormat.AtticPlus,
                        ".xml" => ChiffrageFormat.DeviSOC,
                        ".csv" => ChiffrageFormat.BatChiffrage,
                        _ => ChiffrageFormat.GenericExcel
                    };

                    var result = _chiffrageService.Export(BordereauReport, saveDialog.FileName, format);
                    if (result.Success)
                    {
                        StatusMessage = MelriLix.Core.Localization.LocalizationService.Format("Status_BordereauExported", format, result.FilePath, result.LinesExported);
                        _logger.Info($"Export chiffrage {format} : {result.FilePath}");
                    }
                    else
                    {
                        StatusMessage = MelriLix.Core.Localization.LocalizationService.Format("Status_BordereauExportError", result.ErrorMessage);
                        _logger.Error("Erreur export chiffrage : " + result.ErrorMessage);
                    }
                }
            }
            catch (Exception ex)
            {
                StatusMessage = MelriLix.Core.Localization.LocalizationService.Format("Status_BordereauExportError", ex.Message);
                _logger.Error("Erreur export chiffrage : " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Gated by the DatabaseExport feature and by the presence of extracted elements. The JSON
        /// is built in memory from the elements and from whatever report objects the last analysis
        /// produced; CharterReport can be null here when the charter feature was gated off.
        /// </summary>
        private void ExportFullAuditJson()
        {
            // Gating licence : export JSON détaillé réservé aux plans Professional/Enterprise
            if (!_licenseManager.CheckFeatureAccess("DatabaseExport"))
            {
                StatusMessage = MelriLix.Core.Localization.LocalizationService.Get("License_ExportReservedPro");
                _logger.Info("Export audit JSON : accès refusé (licence)");
                return;
            }

            if (_bimElements == null || _bimElements.Count == 0)
            {
                StatusMessage = MelriLix.Core.Localization.LocalizationService.Get("Status_NoDataAvailable");
                return;
            }

            try
            {
                var saveDialog = new Microsoft.Win32.SaveFileDialog
                {
                    Filter = MelriLix.Core.Localization.LocalizationService.Get("Dialog_JsonFilter"),
                    FileName = $"MelriLix_AuditComplet_{DateTime.Now:yyyyMMdd_HHmm}.json"
                };

                if (saveDialog.ShowDialog() == true)
                {
                    var json = _dataExploitationService.ExportFullAuditReportToJson(
                        _bimElements, ValidationReport, HealthDashboard, CharterReport, CurrentModelPath);

                    // File.WriteAllText without an encoding writes UTF-8 with no byte order mark
                    // and overwrites any existing file.
                    File.WriteAllText(saveDialog.FileName, json);
                    StatusMessage = MelriLix.Core.Localization.LocalizationService.Format("Status_AuditExported", saveDialog.FileName);
                    _logger.Info("Audit complet JSON exporté : " + saveDialog.FileName);
                }
            }
            catch (Exception ex)
            {
                StatusMessage = MelriLix.Core.Localization.LocalizationService.Format("Status_AuditExportError", ex.Message);
                _logger.Error("Erreur export audit JSON : " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Shares the DatabaseExport gate with the audit export. A .csv extension selects CSV, and
        /// any other extension selects JSON.
        /// </summary>
        private void ExportElementsData()
        {
            // Gating licence : export des données d'éléments bruts réservé aux plans Professional/Enterprise
            if (!_licenseManager.CheckFeatureAccess("DatabaseExport"))
            {
                StatusMessage = MelriLix.Core.Localization.LocalizationService.Get("License_RawDataReservedPro");
                _logger.Info("Export données brutes : accès refusé (licence)");
                return;
            }

            if (_bimElements == null || _bimElements.Count == 0)
            {
                StatusMessage = MelriLix.Core.Localization.LocalizationService.Get("Status_NoDataAvailable");
                return;
            }

            try
            {
                var saveDialog = new Microsoft.Win32.SaveFileDialog
                {
                    Filter = MelriLix.Core.Localization.LocalizationService.Get("Dialog_JsonCsvFilter"),
                    FileName = $"MelriLix_Elements_{DateTime.Now:yyyyMMdd_HHmm}"
                };

                if (saveDialog.ShowDialog() == true)
                {
                    var extension = Path.GetExtension(saveDialog.FileName).ToLower();

                    string output;
                    if (extension == ".csv")
                    {
                        output = _dataExploitationService.ExportElementsToCsv(_bimElements);
                    }
                    else
                    {
                        output = _dataExploitationService.ExportElementsToJson(_bimElements);
                    }

                    File.WriteAllText(saveDialog.FileName, output);
                    StatusMessage = MelriLix.Core.Localization.LocalizationService.Format("Status_DataExported", _bimElements.Count, saveDialog.FileName);
                    _logger.Info("Données brutes exportées (" + extension + ") : " + saveDialog.FileName);
                }
            }
            catch (Exception ex)
            {
                StatusMessage = MelriLix.Core.Localization.LocalizationService.Format("Status_DataExportError", ex.Message);
                _logger.Error("Erreur export données brutes : " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Peuple les collections Validation et le filtre depuis ValidationReport.
        /// </summary>
        private void PopulateValidationUI()
        {
            // The collections are emptied in place first, so a report with no checks leaves the
            // tab empty with the all-label filter.
            ValidationChecks.Clear();
            ValidationDetails.Clear();

            // The empty-report branch does not change ValidationErrorCount, so that badge keeps
            // its previous value.
            if (ValidationReport == null || ValidationReport.Checks.Count == 0)
            {
                ValidationSummary = MelriLix.Core.Localization.LocalizationService.Get("Validation_NoChecks");
                AvailableValidationFilters = new ObservableCollection<string> { MelriLix.Core.Localization.LocalizationService.Get("Validation_FilterAll") };
                SelectedValidationFilter = MelriLix.Core.Localization.LocalizationService.Get("Validation_FilterAll");
                FilteredValidationDetails = new ObservableCollection<ValidationDetailItem>();
                return;
            }

            // Remplir les checks
            foreach (var check in ValidationReport.Checks)
            {
                // Every check gets one row, passed or failed. DetailsCount counts all of a check's
                // details, including those of a passed check, whose details are not flattened
                // below.
                ValidationChecks.Add(new ValidationCheckItem
                {
                    CheckId = check.CheckId,
                    CheckName = check.CheckName,
                    IsValid = check.IsValid,
                    Status = check.Status,
                    Message = check.Message,
                    DetailsCount = check.Details?.Count ?? 0
                });

                // Aplatir les détails (omettre les checks passés sans issues)
                if (!check.IsValid && check.Details != null)
                {
                    foreach (var detail in check.Details)
                    {
                        // The detail's Type is what fills the Category column of the row.
                        ValidationDetails.Add(new ValidationDetailItem
                        {
                            CheckId = check.CheckId,
                            CheckName = check.CheckName,
                            ElementId = detail.ElementId,
                            ElementName = detail.ElementName,
                            Category = detail.Type,
                            Issue = detail.Issue,
                            Level = detail.Level,
                            View = detail.View
                        });
                    }
                }
            }

            // Résumé
            int passedChecks = ValidationReport.PassedChecks;
            // Pass, fail and total counts come from the report's own properties. failedCount is
            // the number of flattened detail rows, so 2 failed checks with 5 and 3 problems give
            // failedCount 8.
            int failedChecks = ValidationReport.FailedChecks;
            int totalChecks = ValidationReport.TotalChecks;
            int failedCount = ValidationDetails.Count;

            ValidationSummary = failedChecks > 0
                ? MelriLix.Core.Localization.LocalizationService.Format("Validation_SummaryFailed", passedChecks, totalChecks, failedChecks, failedCount)
                : MelriLix.Core.Localization.LocalizationService.Format("Validation_SummaryOk", passedChecks, totalChecks);

            // The tab badge therefore shows 2 in that example, the failed checks, not the 8
            // problem rows.
            ValidationErrorCount = failedChecks;

            // Remplir filtres (Tous + IDs uniques)
            var filters = new ObservableCollection<string> { MelriLix.Core.Localization.LocalizationService.Get("Validation_FilterAll") };
            // Distinct ignores case and keeps the first spelling seen, and OrderBy then sorts with
            // the default culture comparer. Ids B, a, A give the filters a and B.
            foreach (var checkId in ValidationDetails.Select(d => d.CheckId).Distinct(System.StringComparer.OrdinalIgnoreCase).OrderBy(c => c))
            {
                filters.Add(checkId);
            }
            AvailableValidationFilters = filters;
            SelectedValidationFilter = MelriLix.Core.Localization.LocalizationService.Get("Validation_FilterAll");
            // Called explicitly because setting the all-label may not change the property, in
            // which case its setter does not filter.
            ApplyValidationFilter();
        }

        /// <summary>
        /// Filtre la collection ValidationDetails selon le filtre sélectionné.
        /// </summary>
        private void ApplyValidationFilter()
        {
            // Always builds a fresh collection. The all-label and an empty selection copy every
            // detail; any other value keeps the rows whose CheckId matches it, ignoring case.
            var allLabel = MelriLix.Core.Localization.LocalizationService.Get("Validation_FilterAll");
            if (string.IsNullOrEmpty(_selectedValidationFilter) || _selectedValidationFilter == allLabel)
            {
                FilteredValidationDetails = new ObservableCollection<ValidationDetailItem>(ValidationDetails);
                return;
            }

            var filtered = ValidationDetails
                .Where(d => string.Equals(d.CheckId, _selectedValidationFilter, StringComparison.OrdinalIgnoreCase))
                .ToList();

            FilteredValidationDetails = new ObservableCollection<ValidationDetailItem>(filtered);
        }

        /// <summary>
        /// Compare avec un modèle de base (IFC) pour identifier les éléments ajoutés / modifiés / supprimés.
        /// Charge le fichier IFC de base, extrait ses éléments via le service modèle, puis lance la comparaison.
        /// </summary>
        private async Task CompareWithBaselineIfcAsync()
        {
            // Needs a valid license and elements from a completed analysis. The baseline file is
            // loaded through the same model service as the analysis, so the two element lists are
            // comparable.
            if (!LicenseGuard.IsValid(_licenseManager))
            {
                StatusMessage = MelriLix.Core.Localization.LocalizationService.Format("Status_LicensePrefix", LicenseGuard.GetStatusMessage(_licenseManager));
                return;
            }

            if (_bimElements == null || _bimElements.Count == 0)
            {
                StatusMessage = MelriLix.Core.Localization.LocalizationService.Get("Status_CompareRunAnalysisFirst");
                return;
            }

            var openFileDialog = new Microsoft.Win32.OpenFileDialog
            {
                Filter = MelriLix.Core.Localization.LocalizationService.Get("Dialog_IfcFilter"),
                Title = MelriLix.Core.Localization.LocalizationService.Get("Dialog_SelectBaselineIfc")
            };

            if (openFileDialog.ShowDialog() != true) return;

            try
            {
                StatusMessage = MelriLix.Core.Localization.LocalizationService.Get("Status_CompareLoadingBaseline");

                List<BimElement> baselineElements;
                if (_isRunningInsideRevit)
                {
                    // The baseline load is not cancellable and reports no progress. It follows the
                    // same thread choice as the analysis, depending on _isRunningInsideRevit.
                    baselineElements = await _modelService.LoadModelAsync(
                        openFileDialog.FileName, CancellationToken.None, null);
                }
                else
                {
                    baselineElements = await Task.Run(async () =>
                        await _modelService.LoadModelAsync(
                            openFileDialog.FileName, CancellationToken.None, null));
                }

                if (baselineElements == null || baselineElements.Count == 0)
                {
                    StatusMessage = MelriLix.Core.Localization.LocalizationService.Get("Status_CompareNoBaseline");
                    return;
                }

                StatusMessage = MelriLix.Core.Localization.LocalizationService.Format("Status_CompareInProgress", baselineElements.Count, _bimElements.Count);

                // Baseline first, current model second. The labels are the file names of the two
                // paths, and the two trailing options are passed as null.
                ComparisonVm.RunComparison(
                    baselineElements,
                    _bimElements,
                    Path.GetFileName(openFileDialog.FileName),
                    Path.GetFileName(CurrentModelPath ?? "Modèle courant"),
                    null,
                    null);

                // The badge sums added, deleted and modified elements, and the status then shows
                // the comparison view model's own summary.
                ComparisonChangesCount = ComparisonVm.AddedCount + ComparisonVm.DeletedCount + ComparisonVm.ModifiedCount;
                StatusMessage = ComparisonVm.ComparisonSummary;
            }
            catch (LicenseNotValidException ex)
            {
                StatusMessage = MelriLix.Core.Localization.LocalizationService.Format("Status_LicensePrefix", ex.Message);
                _logger.Warning($"Comparaison bloquée par licence : {ex.Message}");
            }
            catch (Exception ex)
            {
                StatusMessage = MelriLix.Core.Localization.LocalizationService.Format("Status_CompareError", ex.Message);
                _logger.Error($"Erreur comparaison de versions : {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Exporte les recommandations IA (scoring intelligent) au format JSON ou CSV.
        /// Réservé aux plans Professional/Enterprise (gating licence AdvancedAnalytics).
        /// </summary>
        private void ExportAiRecommendations()
        {
            // AdvancedAnalytics is the same feature key that gates prediction and smart scoring,
            // so a plan without it has no report to export anyway.
            if (!_licenseManager.CheckFeatureAccess("AdvancedAnalytics"))
            {
                StatusMessage = MelriLix.Core.Localization.LocalizationService.Get("License_FeatureReservedPro");
                _logger.Info("Export recommandations IA : accès refusé (licence)");
                return;
            }

            if (SmartScoringReport == null || SmartScoringReport.SmartRecommendations.Count == 0)
            {
                StatusMessage = MelriLix.Core.Localization.LocalizationService.Get("Status_NoRecommendations");
                return;
            }

            try
            {
                var saveDialog = new Microsoft.Win32.SaveFileDialog
                {
                    Filter = MelriLix.Core.Localization.LocalizationService.Get("Dialog_JsonCsvFilter"),
                    FileName = $"MelriLix_RecommandationsIA_{DateTime.Now:yyyyMMdd_HHmm}"
                };

                if (saveDialog.ShowDialog() != true) return;

                var extension = Path.GetExtension(saveDialog.FileName).ToLower();

                if (extension == ".csv")
                {
                    ExportAiRecommendationsToCsv(saveDialog.FileName);
                }
                else
                {
                    // Property names in the JSON follow the members used, so the report's fields
                    // keep their own names; Analyzedat is named explicitly.
                    var dto = new
                    {
                        SmartScore,
                        SmartScoreLabel,
                        SmartScoringReport.TotalPatterns,
                        SmartScoringReport.TotalAffectedElements,
                        SmartScoringReport.EstimatedTimeSavedMinutes,
                        Analyzedat = DateTime.Now,
                        CurrentModelPath,
                        SmartScoringReport.SmartRecommendations,
                        SmartScoringReport.CategorySummaries,
                        SmartScoringReport.ErrorPatterns,
                    };
                    var json = JsonConvert.SerializeObject(dto, JsonFormatting.Indented);
                    File.WriteAllText(saveDialog.FileName, json);
                }

                StatusMessage = MelriLix.Core.Localization.LocalizationService.Format("Status_RecommendationsExported", SmartScoringReport.SmartRecommendations.Count, saveDialog.FileName);
                _logger.Info($"Export recommandations IA ({extension}) : {saveDialog.FileName}");
            }
            catch (Exception ex)
            {
                StatusMessage = MelriLix.Core.Localization.LocalizationService.Format("Status_RecommendationsExportError", ex.Message);
                _logger.Error($"Erreur export recommandations IA : {ex.Message}", ex);
            }
        }

        private void ExportAiRecommendationsToCsv(string filePath)
        {
            var sb = new StringBuilder();
            // The header has nine semicolon-separated columns, and each row below writes the same
            // nine fields in the same order.
            sb.AppendLine("#;Titre;Catégorie;Éléments affectés;% affectés;Gain score;Temps (min);Description;Valeur suggérée");

            foreach (var rec in SmartScoringReport!.SmartRecommendations)
            {
                // Semicolons inside text are turned into commas so every row keeps nine fields,
                // and null text becomes empty. Numbers follow the current culture, so under French
                // settings 12.345 prints as 12,3% with a comma that does not clash with the
                // semicolon separator.
                sb.AppendLine($"{rec.Priority};{rec.Title?.Replace(";", ",") ?? string.Empty};{rec.Category?.Replace(";", ",") ?? string.Empty};{rec.AffectedCount};{rec.AffectedPercent:F1}%;{rec.EstimatedScoreGain:F1};{rec.EstimatedTimeMinutes};{rec.Description?.Replace(";", ",") ?? string.Empty};{rec.SuggestedValue?.Replace(";", ",") ?? string.Empty}");
            }

            // Encoding.UTF8 writes a byte order mark at the start of the file, unlike the
            // encoding-less writes used by the other exports.
            File.WriteAllText(filePath, sb.ToString(), Encoding.UTF8);
            _logger.Info($"Export recommandations IA (CSV) : {filePath}");
        }

        /// <summary>
        /// Exporte le rapport de comparaison en fichier BCF pour collaboration BIM.
        /// </summary>
        private void ExportComparisonBcf()
        {
            // Requires a comparison result. The file name and the current Windows user name go to
            // ComparisonVm, and a null return is reported as a missing BCF service.
            if (ComparisonVm.ComparisonResult == null)
            {
                StatusMessage = MelriLix.Core.Localization.LocalizationService.Get("Status_NoComparison");
                return;
            }

            try
            {
                var saveDialog = new Microsoft.Win32.SaveFileDialog
                {
                    Filter = MelriLix.Core.Localization.LocalizationService.Get("Dialog_BcfFilter"),
                    FileName = $"MelriLix_Comparison_{DateTime.Now:yyyyMMdd_HHmm}.bcf",
                    Title = MelriLix.Core.Localization.LocalizationService.Get("MainVm_BcfExportTitle")
                };

                if (saveDialog.ShowDialog() != true) return;

                var result = ComparisonVm.ExportToBcf(saveDialog.FileName, Environment.UserName);
                if (result != null)
                {
                    StatusMessage = MelriLix.Core.Localization.LocalizationService.Format("Status_BcfExported", saveDialog.FileName);
                    _logger.Info($"BCF Export : {saveDialog.FileName}");
                }
                else
                {
                    StatusMessage = MelriLix.Core.Localization.LocalizationService.Get("Status_BcfNoService");
                }
            }
            catch (Exception ex)
            {
                StatusMessage = MelriLix.Core.Localization.LocalizationService.Format("Status_BcfExportError", ex.Message);
                _logger.Error($"Erreur export BCF : {ex.Message}", ex);
            }
        }

        /// <summary>
        /// A .csv extension selects ComparisonVm's CSV text; any other extension selects its JSON
        /// text. Either text is then written to the chosen file.
        /// </summary>
        private void ExportComparison()
        {
            if (ComparisonVm.ComparisonResult == null)
            {
                StatusMessage = MelriLix.Core.Localization.LocalizationService.Get("Status_NoComparison");
                return;
            }

            try
            {
                var saveDialog = new Microsoft.Win32.SaveFileDialog
                {
                    Filter = MelriLix.Core.Localization.LocalizationService.Get("Dialog_JsonCsvFilter"),
                    FileName = $"MelriLix_Comparison_{DateTime.Now:yyyyMMdd_HHmm}"
                };

                if (saveDialog.ShowDialog() == true)
                {
                    var ext = Path.GetExtension(saveDialog.FileName).ToLower();
                    string output;

                    if (ext == ".csv")
                        output = ComparisonVm.ExportToCsv();
                    else
                        output = ComparisonVm.ExportToJson();

                    File.WriteAllText(saveDialog.FileName, output);
                    StatusMessage = MelriLix.Core.Localization.LocalizationService.Format("Status_ComparisonExported", saveDialog.FileName);
                    _logger.Info("Comparaison exportée (" + ext + ") : " + saveDialog.FileName);
                }
            }
            catch (Exception ex)
            {
                StatusMessage = MelriLix.Core.Localization.LocalizationService.Format("Status_ExportError", ex.Message);
                _logger.Error("Erreur export comparaison : " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Relance manuellement la détection de clashes sur les éléments de la dernière analyse.
        /// </summary>
        private async Task RunClashDetectionManualAsync()
        {
            // Reruns only the clash stage on the elements of the last analysis. It takes over the
            // shared cancellation source, so it cancels a running analysis or batch and
            // CancelAnalysis can stop it. Unlike AnalyzeAsync, it leaves IsAnalysisRunning and
            // AnalysisCompleted untouched.
            if (!_licenseManager.CheckFeatureAccess("ClashDetection"))
            {
                StatusMessage = MelriLix.Core.Localization.LocalizationService.Get("Clash_LicenseRequired");
                return;
            }

            if (_bimElements == null || _bimElements.Count == 0)
            {
                StatusMessage = MelriLix.Core.Localization.LocalizationService.Get("Clash_NoElements");
                return;
            }

            // Annule une analyse précédente si ce n'est pas la première
            _analysisCts?.Cancel();
            try { _analysisCts?.Dispose(); } catch { }
            var analysisCts = new System.Threading.CancellationTokenSource();
            _analysisCts = analysisCts;
            var cancellationToken = analysisCts.Token;

            try
            {
                StatusMessage = MelriLix.Core.Localization.LocalizationService.Get("Clash_Analyzing_Status");
                await ClashVm.RunDetectionAsync(_bimElements, cancellationToken);
                // Copies the clash view model's own status text, so the main status shows the
                // detection summary.
                StatusMessage = ClashVm.StatusMessage;
            }
            catch (OperationCanceledException)
            {
                StatusMessage = MelriLix.Core.Localization.LocalizationService.Get("Clash_Cancelled");
            }
            catch (Exception ex)
            {
                StatusMessage = MelriLix.Core.Localization.LocalizationService.Format("Clash_Error", ex.Message);
                _logger.Error("Erreur clash detection manuelle", ex);
            }
            finally
            {
                // As in AnalyzeAsync, only this run's own source is cleared before disposal, so
                // cancel requests never reach a disposed source and a newer run keeps its own.
                if (ReferenceEquals(_analysisCts, analysisCts)) _analysisCts = null;
                try { analysisCts.Dispose(); } catch { }
            }
        }

        /// <summary>
        /// Asks whether to include subfolders, lets the user pick a folder, counts its .ifc files
        /// for confirmation, then hands the folder to the batch service on the thread pool. The
        /// count is only used for the prompt: the service receives the folder and the subfolder
        /// choice, not the file list.
        /// </summary>
        private async Task RunBatchProcessingAsync()
        {
            // Gating licence : le Batch Processing (traitement en masse de fichiers IFC) est
            // une fonctionnalité Professional/Enterprise.
            if (!_licenseManager.CheckFeatureAccess("BatchProcessing"))
            {
                StatusMessage = MelriLix.Core.Localization.LocalizationService.Get("License_FeatureReservedPro");
                _logger.Info("Batch processing : acces refuse (licence)");
                return;
            }

            // The subfolder question comes before the folder choice, and its answer sets both the
            // local count and the service's scan.
            var includeSubDirs = MessageBox.Show(
                MelriLix.Core.Localization.LocalizationService.Get("Batch_IncludeSubdirs"),
                MelriLix.Core.Localization.LocalizationService.Get("Batch_ConfirmTitle"),
                MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;

            // A WinForms folder dialog is used. When a main window exists, its handle is wrapped
            // as the owner so the dialog is modal to that window; otherwise it opens without an
            // owner.
            var folderDialog = new System.Windows.Forms.FolderBrowserDialog
            {
                Description = MelriLix.Core.Localization.LocalizationService.Get("Batch_SelectDirectory"),
                ShowNewFolderButton = false
            };
            var mainWindow = System.Windows.Application.Current?.MainWindow;
            var owner = mainWindow != null
                ? new WinFormsOwnerWrapper(new System.Windows.Interop.WindowInteropHelper(mainWindow).Handle)
                : (System.Windows.Forms.IWin32Window?)null;
            var result = owner != null
                ? folderDialog.ShowDialog(owner)
                : folderDialog.ShowDialog();
            if (result != System.Windows.Forms.DialogResult.OK) return;

            var directoryPath = folderDialog.SelectedPath;
            var searchOption = includeSubDirs
                ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
            string[] files;
            try
            {
                // On Windows, a pattern with a three-letter extension also matches longer
                // extensions that begin with .ifc. Access errors are reported and end the command.
                files = Directory.GetFiles(directoryPath, "*.ifc", searchOption);
            }
            catch (Exception ex)
            {
                StatusMessage = MelriLix.Core.Localization.LocalizationService.Format("Batch_Error", ex.Message);
                _logger.Error("Erreur batch processing : " + ex.Message, ex);
                return;
            }

            if (files.Length == 0)
            {
                StatusMessage = MelriLix.Core.Localization.LocalizationService.Get("Batch_NoIfcFiles");
                return;
            }

            var confirm = MessageBox.Show(
                MelriLix.Core.Localization.LocalizationService.Format("Batch_ConfirmPrompt", files.Length, directoryPath),
                MelriLix.Core.Localization.LocalizationService.Get("Batch_ConfirmTitle"),
                MessageBoxButton.OKCancel, MessageBoxImage.Question);
            if (confirm != MessageBoxResult.OK) return;

            // The shared cancellation source is taken over only after confirmation, so declining
            // leaves any running analysis untouched.
            _analysisCts?.Cancel();
            try { _analysisCts?.Dispose(); } catch { }
            var analysisCts = new System.Threading.CancellationTokenSource();
            _analysisCts = analysisCts;
            var cancellationToken = analysisCts.Token;

            try
            {
                var progress = new System.Progress<BatchProgressInfo>(info =>
                {
                    StatusMessage = MelriLix.Core.Localization.LocalizationService.Format("Batch_Progress", info.CurrentFileIndex, info.TotalFiles, info.CurrentFileName, info.PercentComplete);
                });

                // The Progress callback was created on this thread, so per-file updates are posted
                // back here before StatusMessage changes. For example, file 3 of 10 shows its
                // index, total, name and percentage.
                var batchResult = await Task.Run(async () =>
                    await _batchProcessingService.ProcessDirectoryAsync(
                        directoryPath, includeSubDirs, cancellationToken, progress));

                // Assigning through the property also raises HasBatchResult. The duration is
                // formatted as minutes and seconds, so 2 min 7 s shows 02:07.
                BatchResult = batchResult;
                StatusMessage = MelriLix.Core.Localization.LocalizationService.Format("Batch_Complete", BatchResult.SuccessfulFiles, BatchResult.TotalFiles, BatchResult.TotalElements, BatchResult.AverageQualityScore, BatchResult.TotalDuration.ToString(@"mm\:ss"));
                _logger.Info($"Batch termine : {BatchResult.SuccessfulFiles}/{BatchResult.TotalFiles} OK");
            }
            catch (OperationCanceledException)
            {
                StatusMessage = MelriLix.Core.Localization.LocalizationService.Get("Batch_Cancelled");
                _logger.Info("Batch annule par l'utilisateur");
            }
            catch (LicenseNotValidException ex)
            {
                StatusMessage = MelriLix.Core.Localization.LocalizationService.Format("Status_LicensePrefix", ex.Message);
                _logger.Warning($"Batch bloque par licence : {ex.Message}");
            }
            catch (Exception ex)
            {
                StatusMessage = MelriLix.Core.Localization.LocalizationService.Format("Batch_Error", ex.Message);
                _logger.Error("Erreur batch processing : " + ex.Message, ex);
            }
            finally
            {
                // As in the other two runs, only this run's own source is cleared and disposed. A
                // newer operation keeps its own.
                if (ReferenceEquals(_analysisCts, analysisCts)) _analysisCts = null;
                try { analysisCts.Dispose(); } catch { }
            }
        }

        private void ExportBatchReport()
        {
            // Uses the same test as HasBatchResult. The whole batch result object is serialized as
            // indented JSON into the chosen file.
            if (BatchResult == null || BatchResult.FileResults.Count == 0)
            {
                StatusMessage = MelriLix.Core.Localization.LocalizationService.Get("Batch_NoResult");
                return;
            }

            try
            {
                var saveDialog = new Microsoft.Win32.SaveFileDialog
                {
                    Filter = MelriLix.Core.Localization.LocalizationService.Get("Dialog_JsonFilter"),
                    FileName = $"MelriLix_Batch_{DateTime.Now:yyyyMMdd_HHmm}.json"
                };

                if (saveDialog.ShowDialog() == true)
                {
                    var json = JsonConvert.SerializeObject(BatchResult, JsonFormatting.Indented);
                    File.WriteAllText(saveDialog.FileName, json);
                    StatusMessage = MelriLix.Core.Localization.LocalizationService.Format("Batch_ExportSuccess", saveDialog.FileName);
                    _logger.Info("Rapport batch exporte : " + saveDialog.FileName);
                }
            }
            catch (Exception ex)
            {
                StatusMessage = MelriLix.Core.Localization.LocalizationService.Format("Batch_ExportError", ex.Message);
                _logger.Error("Erreur export rapport batch : " + ex.Message, ex);
            }
        }

        #endregion
    }
}
