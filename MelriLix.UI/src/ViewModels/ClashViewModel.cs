/*
 * Runs clash detection on a list of BIM elements and holds the results, counts, filter choices and
 * exports for a dashboard tab. RunDetectionAsync first adjusts the shared ClashTest objects in
 * place, with configured tolerances and flags and then any 4D schedule map, before passing them to
 * the detection service. It then copies the report into bindable collections, rebuilds the level
 * and test filter lists, and calls ApplyFilters. Changing any filter property or the search text
 * also reruns ApplyFilters, which rebuilds FilteredClashes from Clashes. The two export commands
 * write the whole last report, not the filtered view, to a file the user picks.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MelriLix.Core.Abstractions;
using MelriLix.Core.Configuration;
using MelriLix.Core.Licensing;
using MelriLix.Core.Localization;
using MelriLix.Core.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace MelriLix.UI.ViewModels
{
    /// <summary>
    /// ViewModel pour l'onglet clash detection du Dashboard.
    /// </summary>
    public class ClashViewModel : ObservableObject
    {
        /// <summary>
        /// Only this dependency is null-checked in the constructor; the other services are stored
        /// as given and are null-checked at use only by the export methods.
        /// </summary>
        private readonly IClashDetectionService _clashService;
        private readonly MelriLix.Core.Services.ClashBcfExportService _clashBcfExportService;
        private readonly MelriLix.Core.Services.ClashExcelExportService _clashExcelExportService;
        private readonly ILicenseManager _licenseManager;
        private readonly ILogger _logger;
        private readonly IConfigurationManager _configManager;
        private readonly IBimExtractor _extractor;

        /// <summary>
        /// Unfiltered results of the last successful run; FilteredClashes is always rebuilt from
        /// this list.
        /// </summary>
        private ObservableCollection<ClashResult> _clashes;
        private ObservableCollection<ClashResult> _filteredClashes;
        /// <summary>
        /// These same ClashTest instances are mutated by ApplyConfiguredTolerances and
        /// ApplyScheduleDataIfNeeded and then passed to the service, so changes from one run carry
        /// over into the next.
        /// </summary>
        private ObservableCollection<ClashTest> _tests;
        private ObservableCollection<ClashGroup> _groupsByDiscipline;
        private ObservableCollection<ClashGroup> _groupsByLevel;
        /// <summary>
        /// Stays null until a detection completes; both exports refuse to run while it is null.
        /// </summary>
        private ClashDetectionReport? _lastReport;
        private string _statusMessage;
        private string _selectedSeverityFilter;
        private string _selectedLevelFilter;
        private string _selectedTestFilter;
        private string _searchText;
        private int _totalClashes;
        private int _criticalCount;
        private int _highCount;
        private int _mediumCount;
        private int _lowCount;
        private bool _isAnalyzing;
        private long _elapsedMs;
        private ObservableCollection<string> _availableLevels;
        private ObservableCollection<string> _availableTests;

        /// <summary>
        /// Only clashService is required; configManager and extractor are optional, and without
        /// them no configured tolerances or 4D schedule are applied.
        /// </summary>
        public ClashViewModel(
            IClashDetectionService clashService,
            MelriLix.Core.Services.ClashBcfExportService clashBcfExportService,
            MelriLix.Core.Services.ClashExcelExportService clashExcelExportService,
            ILicenseManager licenseManager,
            ILogger logger,
            IConfigurationManager? configManager = null,
            IBimExtractor? extractor = null)
        {
            _clashService = clashService ?? throw new ArgumentNullException(nameof(clashService));
            _clashBcfExportService = clashBcfExportService;
            _clashExcelExportService = clashExcelExportService;
            _licenseManager = licenseManager;
            _logger = logger;
            _configManager = configManager;
            _extractor = extractor;

            _clashes = new ObservableCollection<ClashResult>();
            _filteredClashes = new ObservableCollection<ClashResult>();
            // Tests are fetched once here and reused for every run.
            _tests = new ObservableCollection<ClashTest>(_clashService.GetDefaultTests());
            _groupsByDiscipline = new ObservableCollection<ClashGroup>();
            _groupsByLevel = new ObservableCollection<ClashGroup>();
            _statusMessage = LocalizationService.Get("Clash_Ready");

            // The localized "all" label is the first entry of each filter list; ApplyFilters
            // treats it, null and empty as "no filter".
            var allOption = LocalizationService.Get("Clash_SevAll");
            _availableLevels = new ObservableCollection<string> { allOption };
            _availableTests = new ObservableCollection<string> { allOption };
            // These English names must match ClashSeverity member names, because ApplyFilters
            // parses the selection with Enum.TryParse.
            SeverityFilterItems = new ObservableCollection<string> { allOption, "Critical", "High", "Medium", "Low" };

            ExportBcfCommand = new RelayCommand(ExportBcf);
            ExportExcelCommand = new RelayCommand(ExportExcel);
        }

        public ObservableCollection<ClashResult> Clashes
        {
            get => _clashes;
            // Replacing this collection does not refilter; RunDetectionAsync calls ApplyFilters
            // itself after setting it.
            set => SetProperty(ref _clashes, value);
        }

        public ObservableCollection<ClashResult> FilteredClashes
        {
            get => _filteredClashes;
            set => SetProperty(ref _filteredClashes, value);
        }

        public ObservableCollection<ClashTest> Tests
        {
            get => _tests;
            set => SetProperty(ref _tests, value);
        }

        public ObservableCollection<ClashGroup> GroupsByDiscipline
        {
            get => _groupsByDiscipline;
            set => SetProperty(ref _groupsByDiscipline, value);
        }

        public ObservableCollection<ClashGroup> GroupsByLevel
        {
            get => _groupsByLevel;
            set => SetProperty(ref _groupsByLevel, value);
        }

        public string StatusMessage
        {
            get => _statusMessage;
            set => SetProperty(ref _statusMessage, value);
        }

        public string? SelectedSeverityFilter
        {
            get => _selectedSeverityFilter;
            // A filter change that SetProperty reports as real triggers an immediate refilter of
            // the current Clashes.
            set { if (SetProperty(ref _selectedSeverityFilter, value)) ApplyFilters(); }
        }

        public string? SelectedLevelFilter
        {
            get => _selectedLevelFilter;
            set { if (SetProperty(ref _selectedLevelFilter, value)) ApplyFilters(); }
        }

        public string? SelectedTestFilter
        {
            get => _selectedTestFilter;
            set { if (SetProperty(ref _selectedTestFilter, value)) ApplyFilters(); }
        }

        public int TotalClashes
        {
            get => _totalClashes;
            // TotalClashesLabel is computed from this field, so its change notification is raised
            // here by hand.
            set { if (SetProperty(ref _totalClashes, value)) OnPropertyChanged(nameof(TotalClashesLabel)); }
        }

        /// <summary>
        /// Severity counts come from the report and do not follow the active filters.
        /// </summary>
        public int CriticalCount
        {
            get => _criticalCount;
            set => SetProperty(ref _criticalCount, value);
        }

        public int HighCount
        {
            get => _highCount;
            set => SetProperty(ref _highCount, value);
        }

        public int MediumCount
        {
            get => _mediumCount;
            set => SetProperty(ref _mediumCount, value);
        }

        public int LowCount
        {
            get => _lowCount;
            set => SetProperty(ref _lowCount, value);
        }

        public bool IsAnalyzing
        {
            get => _isAnalyzing;
            set => SetProperty(ref _isAnalyzing, value);
        }

        public long ElapsedMs
        {
            get => _elapsedMs;
            set => SetProperty(ref _elapsedMs, value);
        }

        public IRelayCommand ExportBcfCommand { get; }

        public IRelayCommand ExportExcelCommand { get; }

        /// <summary>
        /// Texte de recherche pour filtrage en temps reel.
        /// </summary>
        public string? SearchText
        {
            get => _searchText;
            // Each keystroke that changes the text refilters the full list.
            set { if (SetProperty(ref _searchText, value)) ApplyFilters(); }
        }

        /// <summary>
        /// Niveaux disponibles pour le filtre (peuplés après détection).
        /// </summary>
        public ObservableCollection<string> AvailableLevels
        {
            get => _availableLevels;
            set => SetProperty(ref _availableLevels, value);
        }

        /// <summary>
        /// Tests disponibles pour le filtre (peuplés après détection).
        /// </summary>
        public ObservableCollection<string> AvailableTests
        {
            get => _availableTests;
            set => SetProperty(ref _availableTests, value);
        }

        public ObservableCollection<string> SeverityFilterItems { get; private set; }

        /// <summary>
        /// The view toggle reaches the tests only through ApplyConfiguredTolerances, which returns
        /// early when no configuration manager was supplied.
        /// </summary>
        private bool _isTemporalFilterEnabled;

        public bool IsTemporalFilterEnabled
        {
            get => _isTemporalFilterEnabled;
            set => SetProperty(ref _isTemporalFilterEnabled, value);
        }

        /// <summary>
        /// Formatted on each read with the current total; it stays current because the TotalClashes
        /// setter notifies it.
        /// </summary>
        public string TotalClashesLabel => LocalizationService.Format("Clash_TotalLabel", _totalClashes);

        /// <summary>
        /// Execute la detection de clashes sur les elements fournis.
        /// </summary>
        public async Task RunDetectionAsync(List<BimElement> elements, CancellationToken ct)
        {
            // The license is checked before the input, so an unlicensed call with an empty list
            // reports the license message.
            if (!_licenseManager.CheckFeatureAccess("ClashDetection"))
            {
                StatusMessage = LocalizationService.Get("Clash_LicenseRequired");
                return;
            }

            if (elements == null || elements.Count == 0)
            {
                StatusMessage = LocalizationService.Get("Clash_NoElements");
                return;
            }

            // IsAnalyzing is reset in finally, so it goes back to false after success,
            // cancellation or error; on failure the previous results stay on screen.
            try
            {
                IsAnalyzing = true;
                StatusMessage = LocalizationService.Format("Clash_Analyzing", elements.Count);

                // Apply tolerances from the settings if configured
                ApplyConfiguredTolerances();

                // Apply 4D schedule data if temporal filtering is enabled
                ApplyScheduleDataIfNeeded();

                // Tolerances must be applied before the schedule step, because
                // ApplyScheduleDataIfNeeded reads EnableTemporalFiltering, which
                // ApplyConfiguredTolerances sets.
                _lastReport = await _clashService.DetectClashesAsync(elements, _tests, ct);

                Clashes = new ObservableCollection<ClashResult>(_lastReport.Clashes);
                GroupsByDiscipline = new ObservableCollection<ClashGroup>(_lastReport.GroupsByDiscipline);
                GroupsByLevel = new ObservableCollection<ClashGroup>(_lastReport.GroupsByLevel);

                TotalClashes = _lastReport.TotalClashes;
                CriticalCount = _lastReport.CriticalCount;
                HighCount = _lastReport.HighCount;
                MediumCount = _lastReport.MediumCount;
                LowCount = _lastReport.LowCount;
                ElapsedMs = _lastReport.ElapsedMilliseconds;

                // Peupler les filtres des levels et tests disponibles
                var allOption = LocalizationService.Get("Clash_SevAll");
                var levels = new ObservableCollection<string> { allOption };
                // A null level is shown as "---"; ApplyFilters maps null the same way, so picking
                // "---" matches those clashes.
                foreach (var lvl in _lastReport.Clashes.Select(c => c.Level ?? "---").Distinct().OrderBy(l => l))
                    levels.Add(lvl);
                AvailableLevels = levels;

                var tests = new ObservableCollection<string> { allOption };
                foreach (var test in _lastReport.Clashes.Select(c => c.TestName).Distinct().OrderBy(t => t))
                    tests.Add(test);
                // Selected filter values are not reset here, so a previous selection keeps
                // applying even when it is absent from the new lists.
                AvailableTests = tests;

                // Appliquer les filtres
                ApplyFilters();

                StatusMessage = LocalizationService.Format("Clash_Done", _lastReport.TotalClashes, _lastReport.ElapsedMilliseconds);
            }
            catch (OperationCanceledException)
            {
                StatusMessage = LocalizationService.Get("Clash_Cancelled");
            }
            catch (Exception ex)
            {
                _logger.Error("Erreur lors de la détection de clashes", ex);
                StatusMessage = LocalizationService.Format("Clash_Error", ex.Message);
            }
            finally
            {
                IsAnalyzing = false;
            }
        }

        /// <summary>
        /// Applique les tolerances configurees aux tests par defaut.
        /// </summary>
        private void ApplyConfiguredTolerances()
        {
            // Without a configuration manager the tests keep their current tolerances and flags.
            if (_configManager == null) return;

            try
            {
                // Any exception while reading settings is logged as a warning and detection goes
                // on with the tests as they are.
                var clashSettings = _configManager.GetSettings().Rules.ClashDetection;
                if (clashSettings == null) return;

                foreach (var test in _tests)
                {
                    // Tolerances are matched by exact test name and override only when the setting
                    // is above zero; for example ToleranceStrMep of 0 leaves the "STR vs MEP"
                    // tolerance unchanged.
                    if (test.Name == "STR vs MEP" && clashSettings.ToleranceStrMep > 0)
                        test.Tolerance = clashSettings.ToleranceStrMep;
                    else if (test.Name == "STR vs ARQ" && clashSettings.ToleranceStrArq > 0)
                        test.Tolerance = clashSettings.ToleranceStrArq;
                    else if (test.Name == "ARQ vs MEP" && clashSettings.ToleranceArqMep > 0)
                        test.Tolerance = clashSettings.ToleranceArqMep;

                    // Unlike the tolerances, these flags are copied to every test, whatever its
                    // name.
                    test.ExcludeIntraDiscipline = clashSettings.ExcludeIntraDiscipline;
                    test.ExcludeSameType = clashSettings.ExcludeSameType;
                    test.EnableCrossLevelDetection = clashSettings.EnableCrossLevelDetection;
                    // Temporal filtering turns on if either the settings or the on-screen toggle
                    // requests it.
                    test.EnableTemporalFiltering = clashSettings.EnableTemporalFiltering || _isTemporalFilterEnabled;
                }
            }
            catch (Exception ex)
            {
                _logger.Warning("Impossible de charger les tolerances clash : " + ex.Message);
            }
        }

        /// <summary>
        /// Extrait le planning 4D si le filtrage temporel est active et applique
        /// la map element→tâche aux tests concernés.
        /// </summary>
        private void ApplyScheduleDataIfNeeded()
        {
            // The schedule is extracted only when at least one test asks for temporal filtering.
            bool anyTemporal = false;
            foreach (var test in _tests)
            {
                if (test.EnableTemporalFiltering)
                {
                    anyTemporal = true;
                    break;
                }
            }

            if (!anyTemporal) return;

            BimSchedule? schedule = null;
            if (_extractor != null)
            {
                try
                {
                    // An extraction failure is logged and treated like a missing schedule below.
                    schedule = _extractor.ExtractScheduleOrNull();
                }
                catch (Exception ex)
                {
                    _logger.Warning("Erreur extraction planning 4D : " + ex.Message);
                }
            }

            // With no schedule or no tasks, temporal filtering is switched off on every test so
            // detection runs without time-based filtering.
            if (schedule == null || schedule.Tasks.Count == 0)
            {
                _logger.Info("Aucun planning 4D disponible — filtrage temporel désactivé automatiquement");
                foreach (var test in _tests)
                {
                    test.EnableTemporalFiltering = false;
                    test.ElementTaskMap = null;
                }
                return;
            }

            var elementTaskMap = schedule.BuildElementTaskMap();
            // A schedule whose tasks link no elements is handled like a missing one.
            if (elementTaskMap.Count == 0)
            {
                _logger.Info("Planning 4D extrait mais aucune liaison élément/tâche — filtrage temporel désactivé");
                foreach (var test in _tests)
                {
                    test.EnableTemporalFiltering = false;
                    test.ElementTaskMap = null;
                }
                return;
            }

            _logger.Info($"Planning 4D appliqué : {schedule.Tasks.Count} tâches, {elementTaskMap.Count} éléments liés");
            // The same map instance is shared by every test that still has temporal filtering
            // enabled.
            foreach (var test in _tests)
            {
                if (test.EnableTemporalFiltering)
                    test.ElementTaskMap = elementTaskMap;
            }
        }

        /// <summary>
        /// Filters combine with AND in this order: severity, level, test, then search; each step is
        /// skipped when its value is null, empty or the "all" label.
        /// </summary>
        private void ApplyFilters()
        {
            var allOption = LocalizationService.Get("Clash_SevAll");
            // The LINQ chain is deferred and runs once, when the new collection is built at the
            // end.
            IEnumerable<ClashResult> filtered = _clashes;

            if (!string.IsNullOrEmpty(_selectedSeverityFilter) && _selectedSeverityFilter != allOption)
            {
                // An unparsable severity string applies no severity filter, so every severity
                // passes.
                if (Enum.TryParse<ClashSeverity>(_selectedSeverityFilter, out var sev))
                    filtered = filtered.Where(c => c.Severity == sev);
            }

            if (!string.IsNullOrEmpty(_selectedLevelFilter) && _selectedLevelFilter != allOption)
                filtered = filtered.Where(c => (c.Level ?? "---") == _selectedLevelFilter);

            if (!string.IsNullOrEmpty(_selectedTestFilter) && _selectedTestFilter != allOption)
                filtered = filtered.Where(c => c.TestName == _selectedTestFilter);

            // A whitespace-only search passes this check and trims to an empty term, which IndexOf
            // finds at position 0, so any clash with one non-null searched field matches.
            if (!string.IsNullOrEmpty(_searchText))
            {
                var term = _searchText.Trim();
                // A clash matches if any listed field contains the term, ignoring case; for
                // example a search of " pipe " becomes "pipe" and matches a category "Pipe
                // Segment".
                filtered = filtered.Where(c =>
                    (c.ElementNameA != null && c.ElementNameA.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0) ||
                    (c.ElementNameB != null && c.ElementNameB.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0) ||
                    (c.ElementIdA != null && c.ElementIdA.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0) ||
                    (c.ElementIdB != null && c.ElementIdB.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0) ||
                    (c.CategoryA != null && c.CategoryA.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0) ||
                    (c.CategoryB != null && c.CategoryB.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0) ||
                    (c.Description != null && c.Description.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0));
            }

            // A new collection is assigned instead of editing the old one, so bound views get a
            // single property change.
            FilteredClashes = new ObservableCollection<ClashResult>(filtered);
        }

        private void ExportBcf()
        {
            // The whole last report is exported, whatever filters are active.
            if (_lastReport == null || _lastReport.Clashes.Count == 0)
            {
                StatusMessage = LocalizationService.Get("Clash_NothingToExport");
                return;
            }

            if (_clashBcfExportService == null)
            {
                // Clash_Error is fetched without a message argument here, unlike the Format calls
                // in the catch blocks.
                StatusMessage = LocalizationService.Get("Clash_Error");
                return;
            }

            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "BCF Files (*.bcf)|*.bcf",
                DefaultExt = ".bcf",
                FileName = $"ClashReport_{DateTime.Now:yyyyMMdd_HHmm}.bcf"
            };

            // ShowDialog returns a nullable bool; comparing with true treats both cancel and null
            // as no export.
            if (dialog.ShowDialog() == true)
            {
                try
                {
                    // Failures while writing are logged and shown in the status bar rather than
                    // thrown to the command.
                    _clashBcfExportService.ExportToBcf(_lastReport, dialog.FileName, null);
                    StatusMessage = LocalizationService.Format("Clash_BcfExported", dialog.FileName);
                    _logger.Info("Clash BCF exporté : " + dialog.FileName);
                }
                catch (Exception ex)
                {
                    _logger.Error("Erreur export BCF clash", ex);
                    StatusMessage = LocalizationService.Format("Clash_Error", ex.Message);
                }
            }
        }

        private void ExportExcel()
        {
            // Same guards as ExportBcf: a completed report with at least one clash, and an export
            // service.
            if (_lastReport == null || _lastReport.Clashes.Count == 0)
            {
                StatusMessage = LocalizationService.Get("Clash_NothingToExport");
                return;
            }

            if (_clashExcelExportService == null)
            {
                StatusMessage = LocalizationService.Get("Clash_Error");
                return;
            }

            // The dialog filter and default extension limit the suggested file to .xlsx.
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "Excel Files (*.xlsx)|*.xlsx",
                DefaultExt = ".xlsx",
                FileName = $"ClashReport_{DateTime.Now:yyyyMMdd_HHmm}.xlsx"
            };

            if (dialog.ShowDialog() == true)
            {
                try
                {
                    // The full report is written to the chosen path; errors are logged and shown
                    // in the status message.
                    _clashExcelExportService.ExportToExcel(_lastReport, dialog.FileName);
                    StatusMessage = LocalizationService.Format("Clash_ExcelExported", dialog.FileName);
                    _logger.Info("Clash Excel exporte : " + dialog.FileName);
                }
                catch (Exception ex)
                {
                    _logger.Error("Erreur export Excel clash", ex);
                    StatusMessage = LocalizationService.Format("Clash_Error", ex.Message);
                }
            }
        }
    }
}
