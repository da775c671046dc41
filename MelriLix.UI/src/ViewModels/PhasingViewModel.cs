/*
 * Drives a 4D construction sequencing screen that works in two modes. In step mode, SetElements
 * supplies model elements and the Generate command asks the phasing service for a report of
 * ordered steps. Changing CurrentStep, by hand, through the first/last commands or through an 800
 * ms playback timer, then refills VisibleElements for that step. In planning mode a schedule file
 * is imported, its tasks are linked to elements, temporal conflicts are detected from the tasks
 * and links, and moving TimelineDate refills VisibleElements with the elements linked to tasks
 * active on that date. Import, linking and conflict detection must run in that order, because each
 * one enables the next through HasPlanningImported and HasLinkingReport. Both modes write the same
 * VisibleElements and StepLabel, so the view shows whichever mode updated them last.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MelriLix.Core.Abstractions;
using MelriLix.Core.Licensing;
using MelriLix.Core.Localization;
using MelriLix.Core.Models;
using MelriLix.Core.Services;

namespace MelriLix.UI.ViewModels
{
    /// <summary>
    /// ViewModel pour le sequencage 4D (planning constructif IfcWork / IfcTask).
    /// </summary>
    public class PhasingViewModel : ObservableObject
    {
        private readonly IConstructionPhasingService _phasingService;
        /// <summary>
        /// These four services are optional in the constructor and may hold null; every method that
        /// uses one tests it for null first and then either reports a status message or returns
        /// without acting.
        /// </summary>
        private readonly IScheduleImportService _scheduleImportService;
        private readonly ITaskElementLinkingService _linkingService;
        private readonly ITemporalConflictDetector _conflictDetector;
        private readonly ScheduleExportService _scheduleExportService;
        private readonly ILicenseManager _licenseManager;
        private readonly ILogger _logger;

        /// <summary>
        /// Set only by SetElements; while it is null or empty, Generate and LinkTasks stay
        /// disabled.
        /// </summary>
        private List<BimElement>? _elements;
        private int _currentStep;
        /// <summary>
        /// Holds the last 0-based step index, not the number of steps: ExecuteGenerate stores
        /// Steps.Count - 1, so a 5-step report gives 4, and both playback and GoToLast stop at that
        /// value.
        /// </summary>
        private int _totalSteps;
        private string _stepLabel;
        private PhasingStrategy _selectedStrategy;
        private bool _isPlaying;
        private bool _isGenerated;
        private string _statusMessage;
        private double _progressPercent;
        /// <summary>
        /// Last report returned by the phasing service; UpdateVisibleElements does nothing while it
        /// is null.
        /// </summary>
        private PhasingReport? _report;
        /// <summary>
        /// Non-null only between Play and Pause; Pause stops it, detaches the tick handler and
        /// drops it, so the next Play builds a fresh timer.
        /// </summary>
        private DispatcherTimer? _playTimer;

        // --- Import planning et liaison taches-elements ---
        private List<ScheduleTask>? _importedTasks;
        /// <summary>
        /// Reset to null on every successful import, so links built for an earlier planning are
        /// never used with new tasks.
        /// </summary>
        private ScheduleLinkingReport? _linkingReport;
        /// <summary>
        /// Replaced on every import attempt, including a failed one, while _importedTasks keeps the
        /// tasks of the last successful import.
        /// </summary>
        private ScheduleImportResult? _lastImportResult;
        private bool _hasPlanningImported;
        private bool _hasLinkingReport;
        private int _conflictCount;
        private string _planningInfo;
        private string _linkingInfo;
        /// <summary>
        /// Until an import runs, the timeline covers one year starting today; a successful import
        /// replaces the range with the earliest task start and the latest task end.
        /// </summary>
        private DateTime _timelineDate = DateTime.Today;
        private DateTime _timelineMinDate = DateTime.Today;
        private DateTime _timelineMaxDate = DateTime.Today.AddYears(1);

        /// <summary>
        /// Constructeur principal avec injection de dependances.
        /// </summary>
        public PhasingViewModel(
            IConstructionPhasingService phasingService,
            ILicenseManager licenseManager,
            ILogger logger,
            IScheduleImportService? scheduleImportService = null,
            ITaskElementLinkingService? linkingService = null,
            ITemporalConflictDetector? conflictDetector = null,
            ScheduleExportService? scheduleExportService = null)
        {
            // Only these three dependencies are required, and a null here throws during
            // construction.
            _phasingService = phasingService ?? throw new ArgumentNullException(nameof(phasingService));
            _licenseManager = licenseManager ?? throw new ArgumentNullException(nameof(licenseManager));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _scheduleImportService = scheduleImportService!;
            _linkingService = linkingService!;
            _conflictDetector = conflictDetector!;
            _scheduleExportService = scheduleExportService!;

            // The collections are created once here. VisibleElements and StepSummaries are later
            // cleared and refilled in place, while the other three are swapped for new instances,
            // and each swap raises OnPropertyChanged by hand.
            VisibleElements = new ObservableCollection<BimElement>();
            StepSummaries = new ObservableCollection<PhasingStepSummary>();
            ImportedTasks = new ObservableCollection<ScheduleTask>();
            TemporalConflicts = new ObservableCollection<TemporalConflict>();
            TaskLinks = new ObservableCollection<TaskElementLink>();

            // Each CanExecute delegate is re-queried only when a property setter below or
            // SetElements calls NotifyCanExecuteChanged.
            GenerateCommand = new RelayCommand(ExecuteGenerate, CanGenerate);
            PlayCommand = new RelayCommand(Play, CanPlay);
            PauseCommand = new RelayCommand(Pause, CanPause);
            FirstStepCommand = new RelayCommand(GoToFirst, () => IsGenerated);
            LastStepCommand = new RelayCommand(GoToLast, () => IsGenerated);
            ExportCommand = new AsyncRelayCommand(ExportAsync, () => IsGenerated);
            ImportPlanningCommand = new RelayCommand(ImportPlanning);
            LinkTasksCommand = new RelayCommand(LinkTasks, CanLinkTasks);
            DetectConflictsCommand = new RelayCommand(DetectConflicts, CanDetectConflicts);
            ExportPlanningCommand = new RelayCommand(ExportPlanning, () => HasPlanningImported);
            AddManualLinkCommand = new RelayCommand<Tuple<string, string>>(AddManualLink);
            RemoveManualLinkCommand = new RelayCommand<Tuple<string, string>>(RemoveManualLink);

            // The default strategy is set through the property so that bindings get a change
            // notification.
            SelectedStrategy = PhasingStrategy.ByCategoryThenLevel;
            StatusMessage = LocalizationService.Get("Phasing_Ready");
        }

        // --- Proprietes bindees ---

        /// <summary>Etape courante (index 0-based).</summary>
        public int CurrentStep
        {
            get => _currentStep;
            set
            {
                // The refresh runs only when the value really changes, so assigning the current
                // step again leaves VisibleElements as they are.
                if (SetProperty(ref _currentStep, value))
                    UpdateVisibleElements();
            }
        }

        /// <summary>Nombre total d'etapes.</summary>
        public int TotalSteps
        {
            get => _totalSteps;
            set => SetProperty(ref _totalSteps, value);
        }

        /// <summary>Label de l'etape courante.</summary>
        public string StepLabel
        {
            get => _stepLabel;
            set => SetProperty(ref _stepLabel, value);
        }

        /// <summary>Strategie de phasage selectionnee.</summary>
        public PhasingStrategy SelectedStrategy
        {
            get => _selectedStrategy;
            set => SetProperty(ref _selectedStrategy, value);
        }

        /// <summary>Lecture automatique en cours.</summary>
        public bool IsPlaying
        {
            get => _isPlaying;
            set
            {
                // CanPlay and CanPause both read this flag, so the two commands must re-evaluate
                // whenever playback starts or stops.
                if (SetProperty(ref _isPlaying, value))
                {
                    PlayCommand.NotifyCanExecuteChanged();
                    PauseCommand.NotifyCanExecuteChanged();
                }
            }
        }

        /// <summary>Phasage genere.</summary>
        public bool IsGenerated
        {
            get => _isGenerated;
            set
            {
                // All four navigation commands and export depend on this flag, so all of them are
                // re-queried when it flips.
                if (SetProperty(ref _isGenerated, value))
                {
                    PlayCommand.NotifyCanExecuteChanged();
                    PauseCommand.NotifyCanExecuteChanged();
                    FirstStepCommand.NotifyCanExecuteChanged();
                    LastStepCommand.NotifyCanExecuteChanged();
                    ExportCommand.NotifyCanExecuteChanged();
                }
            }
        }

        /// <summary>Message de statut.</summary>
        public string StatusMessage
        {
            get => _statusMessage;
            set => SetProperty(ref _statusMessage, value);
        }

        /// <summary>Pourcentage de progression.</summary>
        public double ProgressPercent
        {
            get => _progressPercent;
            set => SetProperty(ref _progressPercent, value);
        }

        /// <summary>Elements visibles a l'etape courante (cumulatif).</summary>
        public ObservableCollection<BimElement> VisibleElements { get; }

        /// <summary>Resume de toutes les etapes.</summary>
        public ObservableCollection<PhasingStepSummary> StepSummaries { get; }

        /// <summary>Taches importees depuis le planning (IfcWork / IfcTask / CSV).</summary>
        public ObservableCollection<ScheduleTask> ImportedTasks { get; set; }

        /// <summary>Conflits temporels detectes entre taches et dependances.</summary>
        public ObservableCollection<TemporalConflict> TemporalConflicts { get; set; }

        /// <summary>Liaisons tache-element visualisees.</summary>
        public ObservableCollection<TaskElementLink> TaskLinks { get; set; }


        // --- Commandes ---

        /// <summary>Commande de generation du phasage.</summary>
        public RelayCommand GenerateCommand { get; }

        /// <summary>Commande lecture automatique.</summary>
        public RelayCommand PlayCommand { get; }

        /// <summary>Commande pause.</summary>
        public RelayCommand PauseCommand { get; }

        /// <summary>Commande premiere etape.</summary>
        public RelayCommand FirstStepCommand { get; }

        /// <summary>Commande derniere etape.</summary>
        public RelayCommand LastStepCommand { get; }

        /// <summary>Commande export.</summary>
        public AsyncRelayCommand ExportCommand { get; }

        /// <summary>Commande import planning.</summary>
        public RelayCommand ImportPlanningCommand { get; }

        /// <summary>Commande liaison automatique taches-elements.</summary>
        public RelayCommand LinkTasksCommand { get; }

        /// <summary>Commande detection conflits temporels.</summary>
        public RelayCommand DetectConflictsCommand { get; }

        /// <summary>Commande export planning annote.</summary>
        public RelayCommand ExportPlanningCommand { get; }

        /// <summary>Commande ajout liaison manuelle tache-element.</summary>
        public RelayCommand<Tuple<string, string>> AddManualLinkCommand { get; }

        /// <summary>Commande suppression liaison manuelle tache-element.</summary>
        public RelayCommand<Tuple<string, string>> RemoveManualLinkCommand { get; }

        /// <summary>Un planning a ete importe (taches disponibles pour liaison).</summary>
        public bool HasPlanningImported
        {
            get => _hasPlanningImported;
            set
            {
                // Linking, conflict detection and planning export all require an imported
                // planning, so each is re-queried here.
                if (SetProperty(ref _hasPlanningImported, value))
                {
                    LinkTasksCommand.NotifyCanExecuteChanged();
                    DetectConflictsCommand.NotifyCanExecuteChanged();
                    ExportPlanningCommand.NotifyCanExecuteChanged();
                }
            }
        }

        /// <summary>Une liaison a ete effectuee (rapport disponible).</summary>
        public bool HasLinkingReport
        {
            get => _hasLinkingReport;
            set
            {
                // Conflict detection needs both an import and a linking report, so it is
                // re-queried when either flag changes.
                if (SetProperty(ref _hasLinkingReport, value))
                {
                    DetectConflictsCommand.NotifyCanExecuteChanged();
                }
            }
        }

        /// <summary>Nombre de conflits temporels detectes.</summary>
        public int ConflictCount
        {
            get => _conflictCount;
            set => SetProperty(ref _conflictCount, value);
        }

        /// <summary>Information sur le planning importe (nb taches, source).</summary>
        public string PlanningInfo
        {
            get => _planningInfo;
            set => SetProperty(ref _planningInfo, value);
        }

        /// <summary>Information sur la liaison (nb liees, nb non liees).</summary>
        public string LinkingInfo
        {
            get => _linkingInfo;
            set => SetProperty(ref _linkingInfo, value);
        }

        /// <summary>Date courante de la timeline 4D.</summary>
        public DateTime TimelineDate
        {
            get => _timelineDate;
            set
            {
                // Moving the date recomputes visibility from the task links; before any linking
                // has run, UpdateTimelineVisibility returns at once and nothing changes.
                if (SetProperty(ref _timelineDate, value))
                {
                    UpdateTimelineVisibility();
                }
            }
        }

        /// <summary>Date minimale de la timeline.</summary>
        public DateTime TimelineMinDate
        {
            get => _timelineMinDate;
            set => SetProperty(ref _timelineMinDate, value);
        }

        /// <summary>Date maximale de la timeline.</summary>
        public DateTime TimelineMaxDate
        {
            get => _timelineMaxDate;
            set => SetProperty(ref _timelineMaxDate, value);
        }

        // --- Methodes ---

        /// <summary>Strategies disponibles.</summary>
        public IEnumerable<PhasingStrategy> AvailableStrategies => new[] { PhasingStrategy.ByLevel, PhasingStrategy.ByCategory, PhasingStrategy.ByCategoryThenLevel };

        /// <summary>
        /// An empty element list disables Generate in the same way as a missing one.
        /// </summary>
        private bool CanGenerate() => _elements != null && _elements.Count > 0;
        private bool CanPlay() => IsGenerated && !IsPlaying;
        private bool CanPause() => IsGenerated && IsPlaying;

        /// <summary>
        /// Definit les elements source.
        /// </summary>
        public void SetElements(List<BimElement> elements)
        {
            // The caller's list is stored as given. Generate and LinkTasks both test it, so both
            // commands must re-query CanExecute.
            _elements = elements;
            GenerateCommand.NotifyCanExecuteChanged();
            LinkTasksCommand.NotifyCanExecuteChanged();
        }

        private void ExecuteGenerate()
        {
            try
            {
                // The license check runs first, so without the Scheduling feature nothing else
                // happens and the previous report stays in place.
                if (!_licenseManager.CheckFeatureAccess("Scheduling"))
                {
                    StatusMessage = LocalizationService.Get("Phasing_LicenseRequired");
                    return;
                }

                StatusMessage = LocalizationService.Get("Phasing_Generating");

                // Checked again here because running a RelayCommand does not re-test CanGenerate
                // by itself.
                if (_elements == null || _elements.Count == 0)
                {
                    StatusMessage = LocalizationService.Get("Phasing_NoElements");
                    return;
                }

                var options = new PhasingOptions { Strategy = SelectedStrategy };
                // _report is replaced before the empty check, so a report with no steps returns
                // with _report pointing at it while IsGenerated and the summaries keep their
                // earlier values.
                _report = _phasingService.GeneratePhasing(_elements, options);

                if (_report.Steps.Count == 0)
                {
                    StatusMessage = LocalizationService.Get("Phasing_NoSteps");
                    return;
                }

                // Example: a report with 5 steps gives TotalSteps 4, so navigation and playback
                // cover indices 0 to 4.
                TotalSteps = _report.Steps.Count - 1;
                IsGenerated = true;

                BuildStepSummaries();
                // IsGenerated and the summaries are set before CurrentStep is assigned. The step is
                // reset directly and the visible elements refreshed explicitly, so they always
                // reflect the new report even if CurrentStep was already 0.
                _currentStep = 0;
                OnPropertyChanged(nameof(CurrentStep));
                UpdateVisibleElements();

                StatusMessage = LocalizationService.Format("Phasing_Generated", _report.Steps.Count, _report.TotalElements);
            }
            catch (Exception ex)
            {
                // Any failure during generation is logged and shown only as a status message; the
                // flags keep whatever values they had reached before the failure.
                _logger.Error("Error generating phasing", ex);
                StatusMessage = LocalizationService.Get("Phasing_Error");
            }
        }

        /// <summary>
        /// Progress divides by the last index. With 5 steps (TotalSteps 4), step 2 gives 2 / 4 *
        /// 100 = 50 and the last step gives 100, while a single-step report has TotalSteps 0 and
        /// shows 0.
        /// </summary>
        private void UpdateVisibleElements()
        {
            if (_report == null) return;

            // The collection is cleared and refilled rather than replaced, so bindings keep the
            // same instance and no manual property notification is needed.
            var visible = _phasingService.GetElementsAtStep(_report, _currentStep);
            VisibleElements.Clear();
            foreach (var elem in visible)
            {
                VisibleElements.Add(elem);
            }

            // Mettre a jour le label
            if (_currentStep >= 0 && _currentStep < _report.Steps.Count)
            {
                // The label changes only when the index falls inside the report's steps; otherwise
                // the previous label stays.
                StepLabel = _report.Steps[_currentStep].Label;
            }

            // Progression
            ProgressPercent = TotalSteps > 0 ? (_currentStep / (double)TotalSteps) * 100 : 0;
        }

        private void BuildStepSummaries()
        {
            // Summaries are rebuilt from scratch for each report, in the report's step order.
            StepSummaries.Clear();
            int cumulative = 0;

            foreach (var step in _report!.Steps)
            {
                // The running total counts every id of the step, including ids missing from
                // ElementIndex, so ElementCount and CumulativeCount can exceed the sum of the
                // category breakdown.
                cumulative += step.ElementIds.Count;

                var breakdown = new Dictionary<string, int>();
                foreach (var id in step.ElementIds)
                {
                    // Ids not found in ElementIndex are left out of the breakdown only, and a null
                    // category is grouped under "Unknown". Example: ids A (Wall), B (Wall) and C
                    // (null category) give Wall = 2 and Unknown = 1.
                    if (_report.ElementIndex.TryGetValue(id, out var el))
                    {
                        var cat = el.Category ?? "Unknown";
                        if (breakdown.ContainsKey(cat))
                            breakdown[cat]++;
                        else
                            breakdown[cat] = 1;
                    }
                }

                // Per-step progress uses the report's TotalElements: with 10 elements and running
                // totals of 4, 7 and 10, the steps show 40, 70 and 100 percent, and a total of
                // zero gives 0.
                StepSummaries.Add(new PhasingStepSummary
                {
                    StepIndex = step.Index,
                    Label = step.Label,
                    ElementCount = step.ElementIds.Count,
                    CumulativeCount = cumulative,
                    ProgressPercent = _report.TotalElements > 0 ? (cumulative / (double)_report.TotalElements) * 100 : 0,
                    CategoryBreakdown = breakdown
                });
            }
        }

        private void Play()
        {
            // The flag is set before the timer starts, so Play is disabled and Pause enabled
            // before the first tick.
            IsPlaying = true;

            // A DispatcherTimer ticks on the UI dispatcher thread, so the tick handler can change
            // CurrentStep and the bound collections directly.
            _playTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(800)
            };
            _playTimer.Tick += OnPlayTimerTick;
            _playTimer.Start();
        }

        private void OnPlayTimerTick(object? sender, EventArgs e)
        {
            // Each tick advances one step through the CurrentStep setter, which refreshes the
            // view. Once TotalSteps is reached, the next tick pauses playback and does not wrap
            // around. Example: with 4 steps from step 0, three ticks (2.4 s) reach the end and a
            // fourth tick stops playback.
            if (CurrentStep < TotalSteps)
            {
                CurrentStep++;
            }
            else
            {
                Pause();
            }
        }

        private void Pause()
        {
            IsPlaying = false;
            // With no timer present, this method only clears the playing flag.
            if (_playTimer != null)
            {
                _playTimer.Stop();
                _playTimer.Tick -= OnPlayTimerTick;
                _playTimer = null;
            }
        }

        /// <summary>
        /// Both go through the CurrentStep setter, so nothing is refreshed if the view is already
        /// on that step.
        /// </summary>
        private void GoToFirst() => CurrentStep = 0;
        private void GoToLast() => CurrentStep = TotalSteps;

        /// <summary>
        /// Runs synchronously on the calling thread, dialog and file writing included, and returns
        /// an already completed task.
        /// </summary>
        private Task ExportAsync()
        {
            if (_report == null || _report.Steps.Count == 0)
            {
                StatusMessage = LocalizationService.Get("Phasing_NoSteps");
                return Task.CompletedTask;
            }

            try
            {
                var dialog = new Microsoft.Win32.SaveFileDialog
                {
                    Filter = LocalizationService.Get("Dialog_ExcelJsonFilter"),
                    FileName = $"MelriLix_Phasing_{DateTime.Now:yyyyMMdd_HHmm}"
                };

                if (dialog.ShowDialog() == true)
                {
                    // A new export service is created for each export and shares this view model's
                    // logger.
                    var exportService = new PhasingExportService(_logger);

                    // The extension is compared in lower case, so ".JSON" also selects JSON; any
                    // other extension, or none at all, selects Excel.
                    if (Path.GetExtension(dialog.FileName).ToLower() == ".json")
                    {
                        exportService.ExportToJson(_report, dialog.FileName);
                    }
                    else
                    {
                        exportService.ExportToExcel(_report, dialog.FileName);
                    }

                    StatusMessage = LocalizationService.Format("Phasing_Exported", dialog.FileName);
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Error exporting phasing", ex);
                // Failures appear to the user with the exception message and are logged with the
                // full exception.
                StatusMessage = LocalizationService.Format("Phasing_ExportError", ex.Message);
            }

            return Task.CompletedTask;
        }

        // --- Import planning ---

        /// <summary>
        /// Ouvre un dialogue de selection de fichier et importe le planning (IfcWork / IfcTask / CSV).
        /// </summary>
        private void ImportPlanning()
        {
            // Like every scheduling action here, import is refused without the Scheduling feature,
            // before any dialog opens.
            if (!_licenseManager.CheckFeatureAccess("Scheduling"))
            {
                StatusMessage = LocalizationService.Get("Phasing_LicenseRequired");
                return;
            }

            if (_scheduleImportService == null)
            {
                StatusMessage = LocalizationService.Get("Phasing_NoImportService");
                _logger.Warning("Import planning : IScheduleImportService non disponible");
                return;
            }

            // The filter comes from the import service, so the dialog offers the formats that
            // service declares; cancelling returns without touching the status or the current
            // tasks.
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Filter = _scheduleImportService.SupportedFormatsFilter,
                Title = LocalizationService.Get("Phasing_SelectPlanningFile")
            };

            if (dialog.ShowDialog() != true)
                return;

            try
            {
                StatusMessage = LocalizationService.Get("Phasing_ImportingPlanning");

                _lastImportResult = _scheduleImportService.Import(dialog.FileName);

                // A failed import keeps the previously imported tasks, links, flags and timeline.
                if (!_lastImportResult.Success)
                {
                    StatusMessage = LocalizationService.Format("Phasing_ImportError", _lastImportResult.ErrorMessage);
                    _logger.Warning($"Import planning échoué : {_lastImportResult.ErrorMessage}");
                    return;
                }

                // A new planning invalidates the old links: clearing the report and
                // HasLinkingReport disables conflict detection until LinkTasks runs again.
                _importedTasks = _lastImportResult.Tasks;
                _linkingReport = null;
                HasLinkingReport = false;
                // ImportedTasks has a plain auto-setter, so the change must be raised by hand;
                // TaskLinks and TemporalConflicts below follow the same pattern.
                ImportedTasks = new ObservableCollection<ScheduleTask>(_importedTasks);
                OnPropertyChanged(nameof(ImportedTasks));
                HasPlanningImported = true;

                // Mettre a jour la timeline avec les dates du planning
                if (_importedTasks.Count > 0)
                {
                    // Min and Max throw on an empty sequence, which is why the count guard comes
                    // first; an empty planning keeps the previous timeline range.
                    TimelineMinDate = _importedTasks.Min(t => t.StartDate);
                    TimelineMaxDate = _importedTasks.Max(t => t.EndDate);
                    // This triggers UpdateTimelineVisibility only if the date actually changes,
                    // and even then it returns early because linking was just reset.
                    TimelineDate = TimelineMinDate;
                }

                // The warnings only change the wording of the status message and the log line;
                // they do not block the import.
                int warningCount = _lastImportResult.Warnings.Count;
                PlanningInfo = LocalizationService.Format("Phasing_PlanningImported",
                    _importedTasks.Count, Path.GetFileName(dialog.FileName));
                StatusMessage = warningCount > 0
                    ? LocalizationService.Format("Phasing_ImportedWithWarnings", _importedTasks.Count, warningCount)
                    : LocalizationService.Format("Phasing_ImportedOk", _importedTasks.Count);

                _logger.Info($"Planning importé : {_importedTasks.Count} tâches depuis {dialog.FileName} ({_lastImportResult.SourceFormat}), {warningCount} avertissement(s)");
            }
            catch (Exception ex)
            {
                StatusMessage = LocalizationService.Format("Phasing_ImportError", ex.Message);
                _logger.Error("Erreur import planning", ex);
            }
        }

        // --- Liaison taches-elements ---

        private bool CanLinkTasks()
        {
            // Both an imported planning and a non-empty element list are required; SetElements and
            // the HasPlanningImported setter re-query this.
            return HasPlanningImported && _elements != null && _elements.Count > 0;
        }

        /// <summary>
        /// Lance la liaison automatique entre taches importees et elements du modele.
        /// </summary>
        private void LinkTasks()
        {
            if (!_licenseManager.CheckFeatureAccess("Scheduling"))
            {
                StatusMessage = LocalizationService.Get("Phasing_LicenseRequired");
                return;
            }

            // The service check comes after the license check, so an unlicensed user sees the
            // license message even when the service is missing.
            if (_linkingService == null)
            {
                StatusMessage = LocalizationService.Get("Phasing_NoLinkingService");
                _logger.Warning("Liaison tâches : ITaskElementLinkingService non disponible");
                return;
            }

            // The task list is tested again because running the command does not re-test
            // CanLinkTasks by itself.
            if (_importedTasks == null || _importedTasks.Count == 0)
            {
                StatusMessage = LocalizationService.Get("Phasing_NoPlanningToLink");
                return;
            }

            try
            {
                StatusMessage = LocalizationService.Get("Phasing_LinkingInProgress");

                // The null-forgiving operator on _elements relies on CanLinkTasks having required
                // a non-empty element list before the command was enabled.
                _linkingReport = _linkingService.LinkAutomatically(_importedTasks, _elements!);
                HasLinkingReport = true;

                // Each run builds a new link collection from the report, so the previous links
                // shown are dropped.
                TaskLinks = new ObservableCollection<TaskElementLink>(_linkingReport.Links);
                OnPropertyChanged(nameof(TaskLinks));

                // Message arguments are the linked and total tasks, then the linked and total
                // elements, for example 12 of 15 tasks and 340 of 500 elements.
                LinkingInfo = LocalizationService.Format("Phasing_LinkingResult",
                    _linkingReport.LinkedTasks, _linkingReport.TotalTasks,
                    _linkingReport.LinkedElements, _linkingReport.TotalElements);

                StatusMessage = LinkingInfo;

                _logger.Info($"Liaison auto : {_linkingReport.LinkedTasks}/{_linkingReport.TotalTasks} tâches liées, " +
                    $"{_linkingReport.LinkedElements}/{_linkingReport.TotalElements} éléments liés, " +
                    $"{_linkingReport.Warnings.Count} avertissement(s)");
            }
            catch (Exception ex)
            {
                StatusMessage = LocalizationService.Format("Phasing_LinkingError", ex.Message);
                _logger.Error("Erreur liaison tâches-éléments", ex);
            }
        }

        // --- Detection conflits temporels ---

        private bool CanDetectConflicts()
        {
            // HasLinkingReport becomes true only after LinkTasks succeeds and resets on every new
            // import, so conflicts are always computed against links for the current tasks.
            return HasPlanningImported && HasLinkingReport;
        }

        /// <summary>
        /// Lance la detection de conflits temporels (retards, surcharges, incoherences).
        /// </summary>
        private void DetectConflicts()
        {
            if (!_licenseManager.CheckFeatureAccess("Scheduling"))
            {
                StatusMessage = LocalizationService.Get("Phasing_LicenseRequired");
                return;
            }

            if (_conflictDetector == null)
            {
                StatusMessage = LocalizationService.Get("Phasing_NoConflictService");
                _logger.Warning("Détection conflits : ITemporalConflictDetector non disponible");
                return;
            }

            try
            {
                StatusMessage = LocalizationService.Get("Phasing_DetectingConflicts");

                // _importedTasks is non-null here because HasPlanningImported becomes true only
                // after a successful import has assigned it.
                var conflicts = _conflictDetector.DetectConflicts(_importedTasks!, _linkingReport);

                TemporalConflicts = new ObservableCollection<TemporalConflict>(conflicts);
                OnPropertyChanged(nameof(TemporalConflicts));

                // The count comes from the returned list, so zero conflicts also resets the
                // counter shown to the user.
                ConflictCount = conflicts.Count;
                if (conflicts.Count > 0)
                {
                    StatusMessage = LocalizationService.Format("Phasing_ConflictsFound", conflicts.Count);
                    _logger.Warning($"Conflits temporels : {conflicts.Count} détecté(s)");
                }
                else
                {
                    StatusMessage = LocalizationService.Get("Phasing_NoConflicts");
                    _logger.Info("Aucun conflit temporel détecté");
                }
            }
            catch (Exception ex)
            {
                StatusMessage = LocalizationService.Format("Phasing_ConflictError", ex.Message);
                _logger.Error("Erreur détection conflits temporels", ex);
            }
        }

        // --- Liaisons manuelles ---

        private void AddManualLink(Tuple<string, string>? taskAndElement)
        {
            if (taskAndElement == null)
                return;
            // Without a linking service or an existing report, manual links are ignored silently
            // and no status message is shown.
            if (_linkingService == null || _linkingReport == null)
                return;

            try
            {
                // Item1 is passed as the task and Item2 as the element, matching the order used in
                // the status message.
                _linkingService.AddManualLink(_linkingReport, taskAndElement.Item1, taskAndElement.Item2);

                // Rafraichir la liste
                TaskLinks = new ObservableCollection<TaskElementLink>(_linkingReport.Links);
                // The list is rebuilt from the report's Links after the call, so the view shows
                // whatever the service left in the report.
                OnPropertyChanged(nameof(TaskLinks));

                StatusMessage = LocalizationService.Format("Phasing_ManualLinkAdded",
                    taskAndElement.Item1, taskAndElement.Item2);
            }
            catch (Exception ex)
            {
                // Errors are logged only as warnings, and the status message keeps its previous
                // text.
                _logger.Warning($"Erreur ajout liaison manuelle : {ex.Message}");
            }
        }

        private void RemoveManualLink(Tuple<string, string>? taskAndElement)
        {
            if (taskAndElement == null)
                return;
            if (_linkingService == null || _linkingReport == null)
                return;

            try
            {
                // The same tuple order as AddManualLink applies: Item1 is the task and Item2 the
                // element.
                _linkingService.RemoveManualLink(_linkingReport, taskAndElement.Item1, taskAndElement.Item2);

                // Rafraichir la liste
                TaskLinks = new ObservableCollection<TaskElementLink>(_linkingReport.Links);
                OnPropertyChanged(nameof(TaskLinks));

                StatusMessage = LocalizationService.Format("Phasing_ManualLinkRemoved",
                    taskAndElement.Item1, taskAndElement.Item2);
            }
            catch (Exception ex)
            {
                // As with adding, a failed removal is only logged, and the displayed links stay as
                // they were.
                _logger.Warning($"Erreur suppression liaison manuelle : {ex.Message}");
            }
        }

        // --- Timeline 4D visibilite ---

        /// <summary>
        /// Met a jour la visibilite des elements selon la date courante de la timeline.
        /// Les elements lies a une tache dont la date courante est dans [Start, End]
        /// sont visibles, les autres sont masques.
        /// </summary>
        private void UpdateTimelineVisibility()
        {
            // Nothing happens until tasks, elements and a linking report all exist, so moving the
            // date before LinkTasks has run leaves the view unchanged.
            if (_linkingService == null || _linkingReport == null || _importedTasks == null || _elements == null)
                return;

            try
            {
                // The service decides which elements are visible on the date; the result replaces
                // the contents of VisibleElements, including any step-mode content.
                var visibleElements = _linkingService.GetElementsAtDate(
                    _linkingReport, _importedTasks, _elements, _timelineDate);

                VisibleElements.Clear();
                foreach (var elem in visibleElements)
                {
                    VisibleElements.Add(elem);
                }

                // This overwrites the label used by step mode; the date is formatted
                // day/month/year and followed by the number of visible elements.
                StepLabel = LocalizationService.Format("Phasing_TimelineLabel",
                    _timelineDate.ToString("dd/MM/yyyy"), visibleElements.Count);
            }
            catch (Exception ex)
            {
                // Timeline errors are only logged as warnings, so the view keeps its last content.
                _logger.Warning($"Erreur timeline 4D : {ex.Message}");
            }
        }

        // --- Export planning annote ---

        /// <summary>
        /// Exporte le planning annote (taches + liaisons + conflits) en Excel ou JSON.
        /// </summary>
        private void ExportPlanning()
        {
            // A planning with no tasks counts the same as no planning and is not exported.
            if (_importedTasks == null || _importedTasks.Count == 0)
            {
                StatusMessage = LocalizationService.Get("Phasing_NoPlanningToExport");
                return;
            }

            if (_scheduleExportService == null)
            {
                StatusMessage = LocalizationService.Get("Phasing_NoExportService");
                _logger.Warning("Export planning : ScheduleExportService non disponible");
                return;
            }

            try
            {
                var dialog = new Microsoft.Win32.SaveFileDialog
                {
                    Filter = LocalizationService.Get("Dialog_ExcelJsonFilter"),
                    FileName = $"MelriLix_Planning_{DateTime.Now:yyyyMMdd_HHmm}"
                };

                // Cancelling the dialog returns without changing the status message.
                if (dialog.ShowDialog() != true)
                    return;

                var ext = Path.GetExtension(dialog.FileName).ToLower();
                // The conflicts currently displayed are copied into a new list; results from an
                // earlier DetectConflicts run are exported until a newer run replaces them.
                var conflicts = TemporalConflicts != null
                    ? new List<TemporalConflict>(TemporalConflicts)
                    : new List<TemporalConflict>();

                if (ext == ".json")
                {
                    // _linkingReport is passed as it is, which is null when LinkTasks has not run
                    // since the last import.
                    _scheduleExportService.ExportToJson(_importedTasks, _linkingReport, conflicts, dialog.FileName);
                }
                else
                {
                    _scheduleExportService.ExportToExcel(_importedTasks, _linkingReport, conflicts, dialog.FileName);
                }

                StatusMessage = LocalizationService.Format("Phasing_PlanningExported", dialog.FileName);
                _logger.Info($"Planning annoté exporté : {dialog.FileName}");
            }
            catch (Exception ex)
            {
                // Reuses the phasing export error message, so both export paths report failures in
                // the same way.
                StatusMessage = LocalizationService.Format("Phasing_ExportError", ex.Message);
                _logger.Error("Erreur export planning annoté", ex);
            }
        }
    }
}
