/*
 * Drives a thermal envelope analysis over a set of BIM elements and exposes its results for
 * binding. The host must call SetElements first, which enables RunAnalysisCommand. A run checks
 * the licence feature, extracts per-element thermal data, checks it against the selected
 * regulation profile, optionally detects thermal bridges, and assembles a ThermalAnalysisReport
 * whose figures fill the observable collections and KPI properties. Setting IsAnalysisComplete
 * enables the three export commands, which all go through ExportToFile with the stored report.
 * Errors during analysis or export are logged and shown in StatusMessage rather than thrown.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MelriLix.Core.Abstractions;
using MelriLix.Core.Models;
using MelriLix.Core.Models.Thermal;
using MelriLix.Core.Services;
using MelriLix.Core.Licensing;
using MelriLix.Core.Localization;

namespace MelriLix.UI.ViewModels
{
    /// <summary>
    /// ViewModel pour l'analyse thermique.
    /// Affiche les résultats d'extraction U-value, conformité RE2020,
    /// ponts thermiques et génère les rapports multi-format.
    /// </summary>
    public class ThermalAnalysisViewModel : ObservableObject
    {
        private readonly IThermalDataExtractor _thermalExtractor;
        private readonly ThermalComplianceService _complianceService;
        private readonly ThermalBridgeDetector _bridgeDetector;
        private readonly ThermalReportGenerator _reportGenerator;
        private readonly ILicenseManager _licenseManager;
        private readonly ILogger _logger;

        /// <summary>
        /// Set only through SetElements; the caller's list is held by reference, and CanRunAnalysis
        /// needs it non-null and non-empty.
        /// </summary>
        private List<BimElement> _elements;
        /// <summary>
        /// Report from the last completed run; ExportToFile reads it and returns early while it is
        /// null.
        /// </summary>
        private ThermalAnalysisReport _report;
        private string _statusMessage;
        private bool _isAnalysisComplete;
        private ThermalRegulationProfile _selectedProfile;
        private double _complianceRate;
        private double _dataCoverage;
        private double _totalEnvelopeArea;
        private double _compactnessRatio;
        private double _glazingRatio;
        private double _estimatedHeatLoss;
        private int _bridgeCount;
        private bool _detectBridges = true;
        /// <summary>
        /// Temperature difference applied in BuildReport: a summed U×A of 120 at the default 25
        /// gives an estimated loss of 3000.
        /// </summary>
        private double _referenceDeltaT = 25.0;

        public ThermalAnalysisViewModel(
            IThermalDataExtractor thermalExtractor,
            ThermalComplianceService complianceService,
            ThermalBridgeDetector bridgeDetector,
            ThermalReportGenerator reportGenerator,
            ILicenseManager licenseManager,
            ILogger logger)
        {
            // Every dependency is required; a null argument throws before any collection or
            // command is created.
            _thermalExtractor = thermalExtractor ?? throw new ArgumentNullException(nameof(thermalExtractor));
            _complianceService = complianceService ?? throw new ArgumentNullException(nameof(complianceService));
            _bridgeDetector = bridgeDetector ?? throw new ArgumentNullException(nameof(bridgeDetector));
            _reportGenerator = reportGenerator ?? throw new ArgumentNullException(nameof(reportGenerator));
            _licenseManager = licenseManager ?? throw new ArgumentNullException(nameof(licenseManager));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));

            ThermalElements = new ObservableCollection<ThermalElementData>();
            ComplianceResults = new ObservableCollection<ThermalComplianceResult>();
            ThermalBridgeRisks = new ObservableCollection<ThermalBridgeRisk>();
            NonCompliantElements = new ObservableCollection<ThermalComplianceResult>();

            // Running is enabled by CanRunAnalysis, while the three exports depend only on
            // IsAnalysisComplete, whose setter re-queries them.
            RunAnalysisCommand = new RelayCommand(RunAnalysis, CanRunAnalysis);
            ExportExcelCommand = new RelayCommand(ExportExcel, () => IsAnalysisComplete);
            ExportPdfCommand = new RelayCommand(ExportPdf, () => IsAnalysisComplete);
            ExportJsonCommand = new RelayCommand(ExportJson, () => IsAnalysisComplete);

            SelectedProfile = ThermalRegulationProfile.RE2020_H1;
            StatusMessage = LocalizationService.Get("Thermal_Ready");
        }

        #region Propriétés

        public ThermalAnalysisReport Report
        {
            get => _report;
            set => SetProperty(ref _report, value);
        }

        public string StatusMessage
        {
            get => _statusMessage;
            set => SetProperty(ref _statusMessage, value);
        }

        public bool IsAnalysisComplete
        {
            get => _isAnalysisComplete;
            set
            {
                // SetProperty returns true only when the value actually changes, so the export
                // buttons are re-evaluated only on real transitions.
                if (SetProperty(ref _isAnalysisComplete, value))
                {
                    ExportExcelCommand.NotifyCanExecuteChanged();
                    ExportPdfCommand.NotifyCanExecuteChanged();
                    ExportJsonCommand.NotifyCanExecuteChanged();
                }
            }
        }

        /// <summary>
        /// Changing the profile does not reset IsAnalysisComplete or the displayed results; they
        /// reflect the profile of the last run until RunAnalysis is invoked again.
        /// </summary>
        public ThermalRegulationProfile SelectedProfile
        {
            get => _selectedProfile;
            set => SetProperty(ref _selectedProfile, value);
        }

        public double ComplianceRate
        {
            get => _complianceRate;
            set => SetProperty(ref _complianceRate, value);
        }

        public double DataCoverage
        {
            get => _dataCoverage;
            set => SetProperty(ref _dataCoverage, value);
        }

        public double TotalEnvelopeArea
        {
            get => _totalEnvelopeArea;
            set => SetProperty(ref _totalEnvelopeArea, value);
        }

        public double CompactnessRatio
        {
            get => _compactnessRatio;
            set => SetProperty(ref _compactnessRatio, value);
        }

        public double GlazingRatio
        {
            get => _glazingRatio;
            set => SetProperty(ref _glazingRatio, value);
        }

        public double EstimatedHeatLoss
        {
            get => _estimatedHeatLoss;
            set => SetProperty(ref _estimatedHeatLoss, value);
        }

        public int BridgeCount
        {
            get => _bridgeCount;
            set => SetProperty(ref _bridgeCount, value);
        }

        /// <summary>
        /// When false, RunAnalysis keeps an empty bridge list, so the report, ThermalBridgeRisks
        /// and BridgeCount all show no bridges.
        /// </summary>
        public bool DetectBridges
        {
            get => _detectBridges;
            set => SetProperty(ref _detectBridges, value);
        }

        public double ReferenceDeltaT
        {
            get => _referenceDeltaT;
            set => SetProperty(ref _referenceDeltaT, value);
        }

        /// <summary>Profils disponibles pour le sélecteur.</summary>
        public IEnumerable<ThermalRegulationProfile> AvailableProfiles =>
            ThermalRegulationProfile.GetAllProfiles();

        /// <summary>Liste des données thermiques extraites.</summary>
        public ObservableCollection<ThermalElementData> ThermalElements { get; }

        /// <summary>Liste des résultats de conformité.</summary>
        public ObservableCollection<ThermalComplianceResult> ComplianceResults { get; }

        /// <summary>Liste des risques de pont thermique.</summary>
        public ObservableCollection<ThermalBridgeRisk> ThermalBridgeRisks { get; }

        /// <summary>Liste des éléments non conformes.</summary>
        public ObservableCollection<ThermalComplianceResult> NonCompliantElements { get; }

        /// <summary>Commande pour lancer l'analyse thermique.</summary>
        public RelayCommand RunAnalysisCommand { get; }

        /// <summary>Commande pour exporter en Excel.</summary>
        public RelayCommand ExportExcelCommand { get; }

        /// <summary>Commande pour exporter en PDF.</summary>
        public RelayCommand ExportPdfCommand { get; }

        /// <summary>Commande pour exporter en JSON.</summary>
        public RelayCommand ExportJsonCommand { get; }

        #endregion

        /// <summary>
        /// Injecte les éléments du modèle pour analyse.
        /// </summary>
        public void SetElements(List<BimElement> elements)
        {
            _elements = elements;
            // Refreshes the run button's enabled state; earlier results and IsAnalysisComplete are
            // left untouched.
            RunAnalysisCommand.NotifyCanExecuteChanged();
        }

        private bool CanRunAnalysis()
        {
            return _elements != null && _elements.Count > 0;
        }

        private void RunAnalysis()
        {
            try
            {
                // The licence check runs before anything else, so without the ThermalPreAnalysis
                // feature only the status text changes and earlier results remain.
                if (!_licenseManager.CheckFeatureAccess("ThermalPreAnalysis"))
                {
                    StatusMessage = LocalizationService.Get("Thermal_LicenseRequired");
                    return;
                }

                StatusMessage = LocalizationService.Get("Thermal_Analyzing");

                // Options carry the profile, ΔT and bridge flag used by the compliance check;
                // BuildReport copies the profile name and ΔT into the report.
                var options = new ThermalAnalysisOptions
                {
                    RegulationProfile = SelectedProfile,
                    ReferenceDeltaT = ReferenceDeltaT,
                    DetectThermalBridges = DetectBridges
                };

                // 1. Extraction des données thermiques
                var thermalData = _thermalExtractor.ExtractThermalData(_elements);

                // With no envelope data the run ends before the report, collections or KPIs are
                // touched, so a previous run's figures stay on screen.
                if (thermalData.Count == 0)
                {
                    StatusMessage = LocalizationService.Get("Thermal_NoEnvelopeElements");
                    return;
                }

                // 2. Vérification de conformité
                var compliance = _complianceService.CheckCompliance(thermalData, SelectedProfile, options);

                // 3. Détection des ponts thermiques
                var bridges = new List<ThermalBridgeRisk>();
                // Bridge detection reads the raw elements as well as the extracted data.
                if (DetectBridges)
                {
                    bridges = _bridgeDetector.DetectThermalBridges(_elements, thermalData);
                }

                // 4. Calcul des métriques enveloppe
                var heatedVolume = _thermalExtractor.ExtractHeatedVolume(_elements);

                // 5. Assemblage du rapport
                var report = BuildReport(thermalData, compliance, bridges, heatedVolume, options);
                Report = report;

                UpdateCollections(thermalData, compliance, bridges);
                // UpdateKpis must run before the log call below, which reads the ComplianceRate it
                // sets.
                UpdateKpis(report, compliance);

                // Set only after the report, collections and KPIs are filled; an exception in any
                // earlier step leaves it at its previous value.
                IsAnalysisComplete = true;
                // The completion message receives the element count and the coverage percentage,
                // in that order.
                StatusMessage = LocalizationService.Format("Thermal_AnalysisComplete",
                    thermalData.Count, report.DataQuality.CoveragePercent);

                _logger.Info(string.Format("Analyse thermique : {0} éléments, couverture {1:F1}%, conformité {2:F1}%",
                    thermalData.Count, report.DataQuality.CoveragePercent, ComplianceRate));
            }
            catch (Exception ex)
            {
                _logger.Error("Erreur analyse thermique", ex);
                // Exceptions from any step are logged and shown here instead of propagating to the
                // command.
                StatusMessage = LocalizationService.Format("Thermal_Error", ex.Message);
            }
        }

        /// <summary>
        /// Combines the extracted data, compliance results and bridges into one report, and derives
        /// envelope area, compactness, glazing ratio, heat loss and data-quality figures from
        /// thermalData alone.
        /// </summary>
        private ThermalAnalysisReport BuildReport(
            List<ThermalElementData> thermalData,
            List<ThermalComplianceResult> compliance,
            List<ThermalBridgeRisk> bridges,
            double heatedVolume,
            ThermalAnalysisOptions options)
        {
            var report = new ThermalAnalysisReport
            {
                Elements = thermalData,
                ComplianceResults = compliance,
                PotentialThermalBridges = bridges,
                RegulationProfile = options.RegulationProfile.Name,
                ReferenceDeltaT = options.ReferenceDeltaT
            };

            // Enveloppe
            report.TotalEnvelopeArea = thermalData.Sum(d => d.Area);
            report.TotalHeatedVolume = heatedVolume;
            // Envelope area per unit of heated volume, e.g. 600 over 1500 gives 0.4; a volume of
            // zero or less yields 0 rather than dividing.
            report.CompactnessRatio = heatedVolume > 0
                ? report.TotalEnvelopeArea / heatedVolume
                : 0;

            // Ratio vitrage
            var glazingArea = thermalData.Where(d => IsWindowCategory(d.Category)).Sum(d => d.Area);
            var wallArea = thermalData.Where(d => IsWallCategory(d.Category)).Sum(d => d.Area);
            var totalFacade = wallArea + glazingArea;
            // Glazing share of the facade: 100 of window area and 300 of wall area give 100 / 400
            // = 0.25, which UpdateKpis shows as 25. These area sums include elements without valid
            // thermal data.
            report.GlazingRatio = totalFacade > 0 ? glazingArea / totalFacade : 0;

            // Répartition perte thermique par catégorie
            double totalHeatLoss = 0;
            foreach (var data in thermalData)
            {
                // Elements lacking valid thermal data are left out of both the total and the
                // per-category breakdown.
                if (!data.HasValidThermalData) continue;

                // Each element adds U × area, e.g. U 0.2 over an area of 50 adds 10 to the
                // coefficient.
                totalHeatLoss += data.UValue * data.Area;

                var normalizedCategory = NormalizeCategory(data.Category);
                // NormalizeCategory returns null only for a null or empty category, so such
                // elements count in the total but get no breakdown entry.
                if (!string.IsNullOrEmpty(normalizedCategory))
                {
                    // A missing key leaves current at 0, so the first element of a category
                    // creates its entry.
                    report.HeatLossByCategory.TryGetValue(normalizedCategory, out double current);
                    report.HeatLossByCategory[normalizedCategory] = current + (data.UValue * data.Area);
                }
            }
            report.EstimatedHeatLossCoefficient = totalHeatLoss;
            // The watt estimate is the coefficient times ReferenceDeltaT, e.g. 120 × 25 = 3000.
            report.EstimatedHeatLossWatts = totalHeatLoss * options.ReferenceDeltaT;

            // Qualité des données
            int withData = thermalData.Count(d => d.HasValidThermalData);
            report.ElementsWithThermalData = withData;
            report.ElementsWithoutThermalData = thermalData.Count - withData;
            // Coverage is the percentage of elements with valid data, e.g. 30 of 40 gives 75, and
            // it is 0 for an empty list. MissingCategories lists each non-empty raw category, once
            // per exact string, that has at least one element without data.
            report.DataQuality = new ThermalDataQuality
            {
                TotalEnvelopeElements = thermalData.Count,
                ElementsWithUValue = withData,
                CoveragePercent = thermalData.Count > 0 ? (double)withData / thermalData.Count * 100 : 0,
                MissingCategories = thermalData
                    .Where(d => !d.HasValidThermalData)
                    .Select(d => d.Category)
                    .Where(c => !string.IsNullOrEmpty(c))
                    .Distinct()
                    .ToList()
            };

            return report;
        }

        /// <summary>
        /// Refills the existing collections in place; since the properties are get-only, bound
        /// views keep the same instances and see the Clear and Add notifications.
        /// NonCompliantElements is the subset of compliance whose IsCompliant is false.
        /// </summary>
        private void UpdateCollections(
            List<ThermalElementData> thermalData,
            List<ThermalComplianceResult> compliance,
            List<ThermalBridgeRisk> bridges)
        {
            ThermalElements.Clear();
            foreach (var d in thermalData) ThermalElements.Add(d);

            ComplianceResults.Clear();
            foreach (var c in compliance) ComplianceResults.Add(c);

            NonCompliantElements.Clear();
            foreach (var c in compliance.Where(r => !r.IsCompliant))
                NonCompliantElements.Add(c);

            ThermalBridgeRisks.Clear();
            foreach (var b in bridges) ThermalBridgeRisks.Add(b);
        }

        private void UpdateKpis(ThermalAnalysisReport report, List<ThermalComplianceResult> compliance)
        {
            // GlazingRatio is scaled from a fraction to a percentage here, while CoveragePercent
            // is already a percentage; ComplianceRate comes from the compliance service.
            ComplianceRate = _complianceService.GetComplianceRate(compliance);
            DataCoverage = report.DataQuality.CoveragePercent;
            TotalEnvelopeArea = report.TotalEnvelopeArea;
            CompactnessRatio = report.CompactnessRatio;
            GlazingRatio = report.GlazingRatio * 100;
            EstimatedHeatLoss = report.EstimatedHeatLossWatts;
            BridgeCount = report.PotentialThermalBridges.Count;
        }

        #region Export

        private void ExportExcel()
        {
            ExportToFile("xlsx");
        }

        private void ExportPdf()
        {
            ExportToFile("pdf");
        }

        private void ExportJson()
        {
            ExportToFile("json");
        }

        private void ExportToFile(string format)
        {
            // Direct calls made before any analysis has completed do nothing.
            if (_report == null) return;

            try
            {
                string filter;
                // Any format other than xlsx or pdf gets the JSON filter.
                switch (format)
                {
                    case "xlsx": filter = "Excel (*.xlsx)|*.xlsx"; break;
                    case "pdf": filter = "PDF (*.pdf)|*.pdf"; break;
                    default: filter = "JSON (*.json)|*.json"; break;
                }

                // The suggested name is stamped with the local date and time as yyyyMMdd_HHmm, so
                // two exports in the same minute propose the same name.
                var dialog = new Microsoft.Win32.SaveFileDialog
                {
                    Filter = filter,
                    FileName = $"MelriLix_Thermal_{DateTime.Now:yyyyMMdd_HHmm}.{format}"
                };

                // Cancelling returns without changing the status message.
                if (dialog.ShowDialog() != true) return;

                // Here the fallback is PDF rather than JSON; both switches agree for the three
                // formats the commands pass.
                switch (format)
                {
                    case "xlsx":
                        _reportGenerator.ExportToExcel(_report, dialog.FileName);
                        break;
                    case "json":
                        _reportGenerator.ExportToJson(_report, dialog.FileName);
                        break;
                    default:
                        _reportGenerator.ExportToPdf(_report, dialog.FileName);
                        break;
                }

                StatusMessage = LocalizationService.Format("Thermal_Exported", dialog.FileName);
                _logger.Info($"Rapport thermique exporté : {dialog.FileName}");
            }
            catch (Exception ex)
            {
                StatusMessage = LocalizationService.Format("Thermal_ExportError", ex.Message);
                _logger.Error("Erreur export rapport thermique", ex);
            }
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Case-insensitive substring match on English or French terms; a null or empty category is
        /// never a wall.
        /// </summary>
        private bool IsWallCategory(string category)
        {
            if (string.IsNullOrEmpty(category)) return false;
            return category.IndexOf("Wall", StringComparison.OrdinalIgnoreCase) >= 0
                || category.IndexOf("Mur", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Matches window, French window or curtain terms in any case; a null or empty category is
        /// never a window.
        /// </summary>
        private bool IsWindowCategory(string category)
        {
            if (string.IsNullOrEmpty(category)) return false;
            return category.IndexOf("Window", StringComparison.OrdinalIgnoreCase) >= 0
                || category.IndexOf("Fenêtre", StringComparison.OrdinalIgnoreCase) >= 0
                || category.IndexOf("Curtain", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Maps categories to Wall, Window, Roof, Floor or Door for the heat-loss breakdown. Wall
        /// is tested first, so "Curtain Wall" maps to Wall; unmatched names come back unchanged and
        /// become their own breakdown keys.
        /// </summary>
        private string NormalizeCategory(string category)
        {
            if (string.IsNullOrEmpty(category)) return null;
            if (IsWallCategory(category)) return "Wall";
            if (IsWindowCategory(category)) return "Window";
            if (category.IndexOf("Roof", StringComparison.OrdinalIgnoreCase) >= 0
                || category.IndexOf("Toit", StringComparison.OrdinalIgnoreCase) >= 0)
                return "Roof";
            if (category.IndexOf("Floor", StringComparison.OrdinalIgnoreCase) >= 0
                || category.IndexOf("Slab", StringComparison.OrdinalIgnoreCase) >= 0
                || category.IndexOf("Plancher", StringComparison.OrdinalIgnoreCase) >= 0)
                return "Floor";
            if (category.IndexOf("Door", StringComparison.OrdinalIgnoreCase) >= 0
                || category.IndexOf("Porte", StringComparison.OrdinalIgnoreCase) >= 0)
                return "Door";
            return category;
        }

        #endregion
    }
}
