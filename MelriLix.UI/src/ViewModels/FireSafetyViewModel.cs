/*
 * Holds the inputs, results and UI state of a fire safety compliance check for a WPF view. The
 * chosen ERP type, category and check flags are copied into a FireSafetyOptions snapshot and sent
 * to IFireSafetyService together with the BIM elements stored by SetElements or AnalyzeAsync.
 * Analysis runs only when that element list is non-empty and the license manager grants the
 * "FireSafety" feature. ApplyResult copies the service result into bindable KPIs and collections
 * and sets HasResults. The three export commands need HasResults, ask for a file path, then
 * rebuild a FireSafetyResult from the current view state and pass it to IFireSafetyExportService.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using MelriLix.Core.Abstractions;
using MelriLix.Core.Licensing;
using MelriLix.Core.Localization;
using MelriLix.Core.Models;

namespace MelriLix.UI.ViewModels
{
    /// <summary>
    /// Every bindable property writes through ObservableObject.SetProperty, which raises
    /// PropertyChanged only when the new value differs from the stored one.
    /// </summary>
    public class FireSafetyViewModel : ObservableObject
    {
        /// <summary>
        /// The constructor rejects null for each of these four dependencies, so later code uses
        /// them without null checks.
        /// </summary>
        private readonly IFireSafetyService _fireSafetyService;
        private readonly IFireSafetyExportService _exportService;
        private readonly ILicenseManager _licenseManager;
        private readonly ILogger _logger;

        /// <summary>
        /// Written by SetElements and AnalyzeAsync and read by RunAnalysisAsync; the caller's list
        /// reference is stored, so later changes to that list are seen by the next run.
        /// </summary>
        private List<BimElement> _lastElements;

        // ERP
        private string _erpType;
        /// <summary>
        /// Set in the constructor rather than at declaration and passed unchanged into
        /// FireSafetyOptions on each run.
        /// </summary>
        private string _erpCategory;

        // Analysis options
        private bool _checkCompartments;
        /// <summary>
        /// All four start as true in the constructor; they are read only when options are built, so
        /// toggling during a run has no effect on it.
        /// </summary>
        private bool _checkEgress;
        private bool _checkFireDoors;
        private bool _checkSprinklers;

        // Global KPIs
        private double _globalComplianceRate;
        /// <summary>
        /// Dash placeholder shown until a result with a label arrives; ApplyResult falls back to
        /// the same value when the service gives a null label.
        /// </summary>
        private string _globalComplianceLabel = "\u2014";
        private double _sprinklerCoverage;

        // Collections
        private System.Collections.ObjectModel.ObservableCollection<CompartmentResult> _compartmentResults =
            new System.Collections.ObjectModel.ObservableCollection<CompartmentResult>();
        /// <summary>
        /// Each collection is created once here and then cleared and refilled in place by
        /// ApplyResult, so views bound to the instance see item changes without rebinding.
        /// </summary>
        private System.Collections.ObjectModel.ObservableCollection<EgressResult> _egressResults =
            new System.Collections.ObjectModel.ObservableCollection<EgressResult>();
        private System.Collections.ObjectModel.ObservableCollection<FireDoorResult> _fireDoorResults =
            new System.Collections.ObjectModel.ObservableCollection<FireDoorResult>();
        private System.Collections.ObjectModel.ObservableCollection<string> _criticalIssues =
            new System.Collections.ObjectModel.ObservableCollection<string>();
        private System.Collections.ObjectModel.ObservableCollection<string> _recommendations =
            new System.Collections.ObjectModel.ObservableCollection<string>();

        // State
        private bool _isAnalyzing;
        /// <summary>
        /// Set to true only by ApplyResult for a non-null result and never reset, so exports stay
        /// enabled after a later failed or skipped run.
        /// </summary>
        private bool _hasResults;
        private string _statusMessage;

        /// <summary>
        /// Only RunAnalysisAsync becomes a command; AnalyzeAsync is left for direct callers that
        /// want the result back.
        /// </summary>
        public FireSafetyViewModel(
            IFireSafetyService fireSafetyService,
            IFireSafetyExportService exportService,
            ILicenseManager licenseManager,
            ILogger logger)
        {
            _fireSafetyService = fireSafetyService ?? throw new ArgumentNullException(nameof(fireSafetyService));
            _exportService = exportService ?? throw new ArgumentNullException(nameof(exportService));
            _licenseManager = licenseManager ?? throw new ArgumentNullException(nameof(licenseManager));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));

            RunAnalysisCommand = new AsyncRelayCommand(RunAnalysisAsync);
            ExportExcelCommand = new RelayCommand(ExportExcel);
            ExportPdfCommand = new RelayCommand(ExportPdf);
            ExportJsonCommand = new RelayCommand(ExportJson);

            // Defaults
            _erpType = "ERP_M";
            _erpCategory = "1";
            _checkCompartments = true;
            _checkEgress = true;
            _checkFireDoors = true;
            _checkSprinklers = true;
            // The ready message is looked up once here, so it follows the language active when the
            // view model is built.
            _statusMessage = MelriLix.Core.Localization.LocalizationService.Get("Fire_Status_Ready");
        }

        // ==================== Selection lists ====================

        public List<string> AvailableErpTypes { get; } = new List<string>
        {
            "ERP_L", "ERP_M", "ERP_N", "ERP_O", "ERP_P", "ERP_R", "ERP_S",
            "ERP_T", "ERP_U", "ERP_V", "ERP_W", "ERP_X", "ERP_Y"
        };

        /// <summary>
        /// Selectable values for ErpCategory; the constructor default "1" is the first entry, as
        /// the default "ERP_M" is in AvailableErpTypes.
        /// </summary>
        public List<string> AvailableErpCategories { get; } = new List<string>
        {
            "1", "2", "3", "4", "5"
        };

        // ==================== ERP Properties ====================

        public string ErpType
        {
            get => _erpType;
            set => SetProperty(ref _erpType, value);
        }

        public string ErpCategory
        {
            get => _erpCategory;
            set => SetProperty(ref _erpCategory, value);
        }

        // ==================== Analysis Options ====================

        public bool CheckCompartments
        {
            get => _checkCompartments;
            set => SetProperty(ref _checkCompartments, value);
        }

        public bool CheckEgress
        {
            get => _checkEgress;
            set => SetProperty(ref _checkEgress, value);
        }

        public bool CheckFireDoors
        {
            get => _checkFireDoors;
            set => SetProperty(ref _checkFireDoors, value);
        }

        public bool CheckSprinklers
        {
            get => _checkSprinklers;
            set => SetProperty(ref _checkSprinklers, value);
        }

        // ==================== Global KPIs ====================

        public double GlobalComplianceRate
        {
            get => _globalComplianceRate;
            set => SetProperty(ref _globalComplianceRate, value);
        }

        public string GlobalComplianceLabel
        {
            get => _globalComplianceLabel;
            set => SetProperty(ref _globalComplianceLabel, value);
        }

        public double SprinklerCoverage
        {
            get => _sprinklerCoverage;
            set => SetProperty(ref _sprinklerCoverage, value);
        }

        // ==================== Result Collections ====================

        public System.Collections.ObjectModel.ObservableCollection<CompartmentResult> CompartmentResults
        {
            // Replacing a collection raises change notification, and ApplyResult and the exports
            // then work on the new instance because they read the same backing field.
            get => _compartmentResults;
            set => SetProperty(ref _compartmentResults, value);
        }

        public System.Collections.ObjectModel.ObservableCollection<EgressResult> EgressResults
        {
            get => _egressResults;
            set => SetProperty(ref _egressResults, value);
        }

        public System.Collections.ObjectModel.ObservableCollection<FireDoorResult> FireDoorResults
        {
            get => _fireDoorResults;
            set => SetProperty(ref _fireDoorResults, value);
        }

        public System.Collections.ObjectModel.ObservableCollection<string> CriticalIssues
        {
            get => _criticalIssues;
            set => SetProperty(ref _criticalIssues, value);
        }

        public System.Collections.ObjectModel.ObservableCollection<string> Recommendations
        {
            get => _recommendations;
            set => SetProperty(ref _recommendations, value);
        }

        // ==================== UI State ====================

        public bool IsAnalyzing
        {
            // Raised only by RunAnalysisAsync; AnalyzeAsync does not touch it.
            get => _isAnalyzing;
            set => SetProperty(ref _isAnalyzing, value);
        }

        public bool HasResults
        {
            get => _hasResults;
            set => SetProperty(ref _hasResults, value);
        }

        public string StatusMessage
        {
            get => _statusMessage;
            set => SetProperty(ref _statusMessage, value);
        }

        // ==================== Commands ====================

        public IAsyncRelayCommand RunAnalysisCommand { get; }
        public IRelayCommand ExportExcelCommand { get; }
        public IRelayCommand ExportPdfCommand { get; }
        public IRelayCommand ExportJsonCommand { get; }

        // ==================== Public API ====================

        /// <summary>
        /// Set elements to analyze
        /// </summary>
        public void SetElements(List<BimElement> elements)
        {
            // No validation here: a null or empty list is accepted and reported only when
            // RunAnalysisAsync runs.
            _lastElements = elements;
        }

        /// <summary>
        /// Run the fire safety analysis asynchronously
        /// </summary>
        public async Task RunAnalysisAsync()
        {
            // The element check comes before the license check, so an empty model reports
            // NoElements even without a license; both exits leave earlier results and HasResults
            // as they were.
            if (_lastElements == null || _lastElements.Count == 0)
            {
                _logger.Warning("FireSafety VM — Aucun élément BIM disponible pour l'analyse.");
                StatusMessage = MelriLix.Core.Localization.LocalizationService.Get("Fire_Status_NoElements");
                return;
            }

            // License check
            if (!_licenseManager.CheckFeatureAccess("FireSafety"))
            {
                _logger.Info("FireSafety VM — Fonctionnalité réservée aux licences Professional+.");
                StatusMessage = MelriLix.Core.Localization.LocalizationService.Get("Fire_Status_LicenseRequired");
                return;
            }

            // Set only after both checks pass, so an early return never leaves the busy flag
            // raised.
            IsAnalyzing = true;
            StatusMessage = MelriLix.Core.Localization.LocalizationService.Get("Fire_Status_Analyzing");

            try
            {
                // Takes a snapshot of the current selections; the service sees only these values,
                // not later property changes.
                var options = new FireSafetyOptions
                {
                    ErpType = _erpType,
                    ErpCategory = _erpCategory,
                    CheckCompartments = _checkCompartments,
                    CheckEgress = _checkEgress,
                    CheckFireDoors = _checkFireDoors,
                    CheckSprinklers = _checkSprinklers
                };

                // Any exception from the service or from ApplyResult is caught below, so the
                // command itself does not fault.
                var result = await _fireSafetyService.AnalyzeAsync(_lastElements, options);

                ApplyResult(result);
                // Reads GlobalComplianceRate after ApplyResult, so the message shows the new rate
                // when a result was applied.
                StatusMessage = MelriLix.Core.Localization.LocalizationService.Format("Fire_Status_Complete", GlobalComplianceRate);
            }
            catch (Exception ex)
            {
                // The log text stays fixed while the status carries the exception message for the
                // user.
                _logger.Error("FireSafety VM — Erreur lors de l'analyse.", ex);
                StatusMessage = MelriLix.Core.Localization.LocalizationService.Format("Fire_Status_Error", ex.Message);
            }
            finally
            {
                // Runs on success, failure and exception alike, so the busy flag is always cleared
                // once the analysis has started.
                IsAnalyzing = false;
            }
        }

        /// <summary>
        /// Run analysis with explicit elements list
        /// </summary>
        public async Task<FireSafetyResult> AnalyzeAsync(List<BimElement> elements)
        {
            // Stored before validation, so a null or empty list here also makes a later
            // RunAnalysisCommand stop with the NoElements status.
            _lastElements = elements;

            if (elements == null || elements.Count == 0)
            {
                // Null means nothing was analysed; unlike RunAnalysisAsync, no status message is
                // set here.
                return null;
            }

            // A missing license is only logged and returned as null, leaving the status and
            // current results unchanged.
            if (!_licenseManager.CheckFeatureAccess("FireSafety"))
            {
                _logger.Info("FireSafety VM — Fonctionnalité réservée aux licences Professional+.");
                return null;
            }

            var options = new FireSafetyOptions
            {
                ErpType = _erpType,
                ErpCategory = _erpCategory,
                CheckCompartments = _checkCompartments,
                CheckEgress = _checkEgress,
                CheckFireDoors = _checkFireDoors,
                CheckSprinklers = _checkSprinklers
            };

            // No try block here: exceptions from the service or ApplyResult reach the caller, and
            // IsAnalyzing stays false during the call.
            var result = await _fireSafetyService.AnalyzeAsync(elements, options);
            ApplyResult(result);
            return result;
        }

        // ==================== Private Helpers ====================

        /// <summary>
        /// Apply the service result to all observable properties
        /// </summary>
        private void ApplyResult(FireSafetyResult result)
        {
            // A null result leaves every KPI, collection and HasResults untouched, so the previous
            // results stay visible.
            if (result == null)
            {
                return;
            }

            // Global KPIs
            GlobalComplianceRate = result.GlobalComplianceRate;
            // Each collection is cleared before refilling, so items from an earlier run never mix
            // with the new ones.
            GlobalComplianceLabel = result.GlobalComplianceLabel ?? "\u2014";
            SprinklerCoverage = result.SprinklerCoverage;

            // Compartments
            CompartmentResults.Clear();
            foreach (var item in result.CompartmentResults)
            {
                CompartmentResults.Add(item);
            }

            // Egress
            EgressResults.Clear();
            foreach (var item in result.EgressResults)
            {
                EgressResults.Add(item);
            }

            // Fire doors
            FireDoorResults.Clear();
            foreach (var item in result.FireDoorResults)
            {
                FireDoorResults.Add(item);
            }

            // Critical issues
            CriticalIssues.Clear();
            foreach (var issue in result.CriticalIssues)
            {
                CriticalIssues.Add(issue);
            }

            // Recommendations
            Recommendations.Clear();
            foreach (var rec in result.Recommendations)
            {
                Recommendations.Add(rec);
            }

            // Set last, after every collection is filled, which enables the export methods.
            HasResults = true;
        }

        private void ExportExcel()
        {
            // Without a result the command returns silently, before any dialog is shown.
            if (!HasResults)
            {
                return;
            }

            var dialog = new SaveFileDialog
            {
                Filter = "Excel (*.xlsx)|*.xlsx",
                FileName = "FireSafety_Report.xlsx"
            };

            // ShowDialog returns a nullable bool; comparing with true treats both cancel (false)
            // and null as no export.
            if (dialog.ShowDialog() == true)
            {
                try
                {
                    // The export is rebuilt from the bound state rather than from a stored service
                    // result, so it reflects the collections as they are now.
                    var result = BuildResultFromCurrentState();
                    _exportService.ExportExcel(result, dialog.FileName);
                    _logger.Info("FireSafety VM — Excel exporté : " + dialog.FileName);
                }
                catch (Exception ex)
                {
                    // Failures are only logged; StatusMessage is not updated, so the user gets no
                    // on-screen error.
                    _logger.Error("FireSafety VM — Erreur export Excel.", ex);
                }
            }
        }

        /// <summary>
        /// Same flow as ExportExcel, differing only in filter, default file name and export call.
        /// </summary>
        private void ExportPdf()
        {
            if (!HasResults)
            {
                return;
            }

            var dialog = new SaveFileDialog
            {
                Filter = "PDF (*.pdf)|*.pdf",
                FileName = "FireSafety_Report.pdf"
            };

            if (dialog.ShowDialog() == true)
            {
                try
                {
                    var result = BuildResultFromCurrentState();
                    _exportService.ExportPdf(result, dialog.FileName);
                    _logger.Info("FireSafety VM — PDF exporté : " + dialog.FileName);
                }
                catch (Exception ex)
                {
                    _logger.Error("FireSafety VM — Erreur export PDF.", ex);
                }
            }
        }

        /// <summary>
        /// Same flow as ExportExcel, writing JSON through the export service.
        /// </summary>
        private void ExportJson()
        {
            if (!HasResults)
            {
                return;
            }

            var dialog = new SaveFileDialog
            {
                Filter = "JSON (*.json)|*.json",
                FileName = "FireSafety_Report.json"
            };

            if (dialog.ShowDialog() == true)
            {
                try
                {
                    var result = BuildResultFromCurrentState();
                    _exportService.ExportJson(result, dialog.FileName);
                    _logger.Info("FireSafety VM — JSON exporté : " + dialog.FileName);
                }
                catch (Exception ex)
                {
                    _logger.Error("FireSafety VM — Erreur export JSON.", ex);
                }
            }
        }

        /// <summary>
        /// Builds a FireSafetyResult object from the current view model state for export
        /// </summary>
        private FireSafetyResult BuildResultFromCurrentState()
        {
            // Builds a new result on each call; the loops below call Add directly on its
            // collections, so FireSafetyResult must create them itself, or Add throws.
            var result = new FireSafetyResult
            {
                ErpCategory = _erpType,
                ErpClassification = _erpCategory,
                GlobalComplianceRate = _globalComplianceRate,
                GlobalComplianceLabel = _globalComplianceLabel,
                SprinklerCoverage = _sprinklerCoverage
            };

            // Items are added in view order, so the export keeps the order shown to the user.
            foreach (var item in _compartmentResults)
            {
                result.CompartmentResults.Add(item);
            }

            foreach (var item in _egressResults)
            {
                result.EgressResults.Add(item);
            }

            foreach (var item in _fireDoorResults)
            {
                result.FireDoorResults.Add(item);
            }

            foreach (var issue in _criticalIssues)
            {
                result.CriticalIssues.Add(issue);
            }

            foreach (var rec in _recommendations)
            {
                result.Recommendations.Add(rec);
            }

            return result;
        }
    }
}
