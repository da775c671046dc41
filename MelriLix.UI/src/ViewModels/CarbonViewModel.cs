/*
 * Estimates RE2020 construction and energy carbon for a set of BIM elements and exposes the result
 * as bindable values: the raw report, per-m² figures, compliance flags, display labels and the
 * certified or degraded status. An estimate first sums a reference area from floor and slab
 * elements, reads carbon options from the settings, calls the carbon service and copies the
 * report's fields into the properties. The FDES import writes a custom emission-factor file to a
 * fixed path and records it in the settings, and the next estimate picks it up through the
 * options. The certified report dialog and the JSON export work only on an estimate that already
 * exists, and both the estimate and the dialog require the "CarbonRE2020" feature.
 */
using MelriLix.Core.Abstractions;
using MelriLix.Core.Configuration;
using MelriLix.Core.Licensing;
using MelriLix.Core.Models;
using MelriLix.Core.Services;
using MelriLix.UI.Helpers;
using MelriLix.UI.Views;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MessageBox = System.Windows.MessageBox;
using System.Windows.Input;

namespace MelriLix.UI.ViewModels;

/// <summary>
/// ViewModel pour l'estimation carbone RE2020 (IC construction + IC énergie).
/// </summary>
public class CarbonViewModel : ObservableObject
{
    private readonly ICarbonEstimationService _carbonService;
    private readonly IConfigurationManager _configManager;
    private readonly ILicenseManager _licenseManager;
    private readonly ILogger _logger;
    /// <summary>
    /// Optional dependency: when it is not supplied, OpenRe2020Report logs a warning and returns
    /// without opening anything.
    /// </summary>
    private readonly IRe2020CertifiedReportService? _re2020ReportService;
    private CarbonEstimationReport? _carbonReport;
    private double _carbonIcPerM2;
    private bool _carbonIsCompliant;
    /// <summary>
    /// "—" is the placeholder for "no value"; a license denial puts it back in every label.
    /// </summary>
    private string _carbonComplianceLabel = "—";
    private double _carbonIcEnergiePerM2;
    private string _carbonIcEnergieLabel = "—";
    private Re2020Compliance? _carbonCompliance;
    private string _carbonComplianceDetailLabel = "—";
    private bool _isServerCertified;
    /// <summary>
    /// Derived from the degraded reason, not set directly: it is true exactly when that reason is a
    /// non-empty string.
    /// </summary>
    private bool _isDegradedPreview;
    private string? _degradedReason;

    public CarbonViewModel(
        ICarbonEstimationService carbonService,
        IConfigurationManager configManager,
        ILicenseManager licenseManager,
        ILogger logger,
        IRe2020CertifiedReportService? re2020ReportService = null)
    {
        _carbonService = carbonService;
        _configManager = configManager;
        _licenseManager = licenseManager;
        _logger = logger;
        _re2020ReportService = re2020ReportService;
        // The commands are created without a CanExecute check, so they stay enabled, and each
        // handler checks its own preconditions and returns early.
        ExportCarbonReportCommand = new RelayCommand(ExportCarbonReport);
        ImportFdesCommand = new RelayCommand(ImportFdes);
        ExportFdesCommand = new RelayCommand(ExportFdes);
        OpenRe2020ReportCommand = new RelayCommand(OpenRe2020Report);
    }

    /// <summary>Rapport carbone RE2020 (IC construction, lignes, risques).</summary>
    public CarbonEstimationReport? CarbonReport
    {
        get => _carbonReport;
        set => SetProperty(ref _carbonReport, value);
    }

    /// <summary>Ic construction en kgCO2eq/m² (somme / référence). 0 si pas d'estimation.</summary>
    public double CarbonIcPerM2 { get => _carbonIcPerM2; set => SetProperty(ref _carbonIcPerM2, value); }

    /// <summary>True si Ic construction conforme à la limite RE2020 2022.</summary>
    public bool CarbonIsCompliant { get => _carbonIsCompliant; set => SetProperty(ref _carbonIsCompliant, value); }

    /// <summary>Libellé conformité construction pour affichage (ex. "Conforme" / "Non conforme" / "—").</summary>
    public string CarbonComplianceLabel { get => _carbonComplianceLabel; set => SetProperty(ref _carbonComplianceLabel, value); }

    /// <summary>Ic énergie en kgCO2eq/m² (énergie × facteur EDF). 0 si non disponible.</summary>
    public double CarbonIcEnergiePerM2 { get => _carbonIcEnergiePerM2; set => SetProperty(ref _carbonIcEnergiePerM2, value); }

    /// <summary>Libellé Ic énergie pour affichage (ex. "45 kgCO2eq/m²" ou "—").</summary>
    public string CarbonIcEnergieLabel { get => _carbonIcEnergieLabel; set => SetProperty(ref _carbonIcEnergieLabel, value); }

    /// <summary>
    /// Résultat de conformité RE2020 détaillé (construction et énergie) pour le type de bâtiment.
    /// </summary>
    public Re2020Compliance? CarbonCompliance { get => _carbonCompliance; set => SetProperty(ref _carbonCompliance, value); }

    /// <summary>Libellé conformité détaillé pour affichage (inclut détails énergie).</summary>
    public string CarbonComplianceDetailLabel { get => _carbonComplianceDetailLabel; set => SetProperty(ref _carbonComplianceDetailLabel, value); }

    /// <summary>True si le calcul carbone a utilisé le moteur certifié/serveur.</summary>
    public bool IsServerCertified { get => _isServerCertified; set => SetProperty(ref _isServerCertified, value); }

    /// <summary>True si le calcul carbone a fonctionné en mode local dégradé/aperçu.</summary>
    public bool IsDegradedPreview { get => _isDegradedPreview; set => SetProperty(ref _isDegradedPreview, value); }

    /// <summary>Raison de la dégradation carbone (serveur indisponible, facteurs non certifiés, etc.), null si nominal.</summary>
    public string? DegradedReason { get => _degradedReason; set => SetProperty(ref _degradedReason, value); }

    /// <summary>Commande pour exporter le rapport carbone.</summary>
    public ICommand ExportCarbonReportCommand { get; }

    /// <summary>Commande pour importer une base FDES personnalisée.</summary>
    public ICommand ImportFdesCommand { get; }

    /// <summary>Commande pour exporter la base FDES active.</summary>
    public ICommand ExportFdesCommand { get; }

    /// <summary>Commande pour ouvrir le rapport RE2020 certifié aperçu.</summary>
    public ICommand OpenRe2020ReportCommand { get; }

    /// <summary>
    /// Lance l'estimation carbone si la licence le permet.
    /// </summary>
    /// <returns>Toujours null.</returns>
    public string? EstimateCarbon(List<BimElement> bimElements, string? currentModelPath)
    {
        // On denial every derived property goes back to its default, so the bindings never mix an
        // earlier estimate with the denied state.
        if (!_licenseManager.CheckFeatureAccess("CarbonRE2020"))
        {
            _logger.Info("Carbone RE2020 : fonctionnalité réservée aux plans Professional/Enterprise");
            CarbonReport = null;
            CarbonIcPerM2 = 0;
            CarbonIsCompliant = false;
            CarbonComplianceLabel = "—";
            CarbonIcEnergiePerM2 = 0;
            CarbonIcEnergieLabel = "—";
            CarbonCompliance = null;
            CarbonComplianceDetailLabel = "—";
            IsServerCertified = false;
            IsDegradedPreview = false;
            DegradedReason = null;
            return null;
        }

        // Passed to the service as the reference area; it is 0 when no floor or slab has a
        // positive area.
        var referenceAreaM2 = ComputeReferenceArea(bimElements);
        // Charger les options carbone depuis la configuration
        var carbonOptions = LoadCarbonEstimationOptions();
        // The options are reloaded on every estimate, so a settings change such as a new FDES
        // import applies to the next run without a restart.
        CarbonReport = _carbonService.EstimateCarbon(
            bimElements,
            referenceAreaM2,
            currentModelPath,
            carbonOptions);

        // False when the service returns no report as well as when the report is not certified.
        IsServerCertified = CarbonReport != null && CarbonReport.IsServerCertified;
        DegradedReason = CarbonReport?.DegradedReason;
        // An empty reason counts as nominal, the same as a null one.
        IsDegradedPreview = !string.IsNullOrEmpty(DegradedReason);
        if (IsDegradedPreview)
        {
            _logger.Warning("Carbone RE2020 : mode dégradé/aperçu — " + DegradedReason);
        }

        CarbonIcPerM2 = CarbonReport.TotalIcPerM2;
        CarbonIsCompliant = CarbonReport.IsCompliant;
        // F0 rounds to whole units, so 312.6 is shown as "Conforme (313 kgCO2eq/m²)".
        CarbonComplianceLabel = CarbonReport.IsCompliant ? $"Conforme ({CarbonIcPerM2:F0} kgCO2eq/m²)" : $"Non conforme ({CarbonIcPerM2:F0} kgCO2eq/m²)";

        CarbonIcEnergiePerM2 = CarbonReport.TotalIcEnergiePerM2;
        // Values of zero or below show "—", so 0 gives "—" and 45.4 gives "45 kgCO2eq/m²".
        CarbonIcEnergieLabel = CarbonReport.TotalIcEnergiePerM2 > 0 ? $"{CarbonReport.TotalIcEnergiePerM2:F0} kgCO2eq/m²" : "—";
        CarbonCompliance = CarbonReport.Compliance;
        if (CarbonCompliance != null)
        {
            // One mark per threshold year, for example "LogementCollectif — 2022:✓ | 2025:✓ |
            // 2028:✗ | 2031:✗".
            CarbonComplianceDetailLabel = string.Format(
                "{0} — 2022:{1} | 2025:{2} | 2028:{3} | 2031:{4}",
                CarbonCompliance.BuildingType,
                CarbonCompliance.IsCompliant2022 ? "✓" : "✗",
                CarbonCompliance.IsCompliant2025 ? "✓" : "✗",
                CarbonCompliance.IsCompliant2028 ? "✓" : "✗",
                CarbonCompliance.IsCompliant2031 ? "✓" : "✗");
        }

        _logger.Info($"Carbone RE2020 : Ic={CarbonReport.TotalIcConstruction:F0} kgCO2eq, Ic/m²={CarbonIcPerM2:F0}, conforme={CarbonIsCompliant}");
        _logger.Info($"Ic énergie : {CarbonReport.TotalIcEnergie:F0} kgCO2eq, Ic énergie/m²={CarbonIcEnergiePerM2:F0}");
        if (CarbonCompliance != null)
        {
            // Margins are logged only for the 2022 and 2025 thresholds; the later years log only
            // their pass or fail flag.
            _logger.Info($"RE2020 [{CarbonCompliance.BuildingType}] : 2022={CarbonCompliance.IsCompliant2022} (marge {CarbonCompliance.Margin2022:F0}), 2025={CarbonCompliance.IsCompliant2025} (marge {CarbonCompliance.Margin2025:F0}), 2028={CarbonCompliance.IsCompliant2028}, 2031={CarbonCompliance.IsCompliant2031}");
        }
        if (CarbonReport.LotSummaries != null && CarbonReport.LotSummaries.Count > 0)
        {
            // One log line per lot, with its share of the total to one decimal.
            foreach (var lot in CarbonReport.LotSummaries)
                _logger.Info($"  {lot.LotId} ({lot.LotName}) : {lot.TotalCarbon:F0} kgCO2eq ({lot.PercentOfTotal:F1}%), {lot.ElementCount} éléments");
        }

        return null;
    }

    /// <summary>
    /// Builds the service options from the Rules.Carbon settings section; a missing section or any
    /// exception gives a default options object, so an estimate always has options.
    /// </summary>
    private CarbonEstimationOptions LoadCarbonEstimationOptions()
    {
        try
        {
            var settings = _configManager.GetSettings();
            if (settings?.Rules?.Carbon != null)
            {
                var carbonSettings = settings.Rules.Carbon;
                // The building type is parsed case-insensitively; an unknown or empty value falls
                // back to LogementCollectif.
                if (!Enum.TryParse<Re2020BuildingType>(carbonSettings.BuildingType, true, out var buildingType))
                    buildingType = Re2020BuildingType.LogementCollectif;

                // A custom factors path is resolved to a full path only when one is set;
                // ImportFdes stores it as a path relative to the configuration.
                return new CarbonEstimationOptions
                {
                    BuildingType = buildingType,
                    CustomEmissionFactorsPath = !string.IsNullOrEmpty(carbonSettings.CustomEmissionFactorsPath)
                        ? _configManager.GetFullPath(carbonSettings.CustomEmissionFactorsPath)
                        : null,
                    IcEnergieKwhPerM2 = carbonSettings.IcEnergieKwhPerM2,
                    EnergyMixFactor = carbonSettings.EnergyMixFactor
                };
            }
        }
        catch (Exception ex)
        {
            // Logged only as a warning: the estimate goes on with the default options.
            _logger.Warning("Impossible de charger les options carbone : " + ex.Message);
        }

        return new CarbonEstimationOptions();
    }

    /// <summary>
    /// Sums the area of elements whose Category is "floors" or "slabs", ignoring case, with an
    /// empty list giving 0. A typed Floor or Slab uses its own Area when it is positive; otherwise
    /// the "Area" parameter counts only if it is a boxed double above 0, so an int or string value
    /// is skipped. Example: a floor with Area 120 plus a slab with Area 0 and Parameters["Area"] =
    /// 80.0 gives 200.
    /// </summary>
    private static double ComputeReferenceArea(List<BimElement> elements)
    {
        double total = 0;
        foreach (var e in elements)
        {
            if (string.Equals(e.Category, "floors", StringComparison.OrdinalIgnoreCase))
            {
                // The category is checked first, so a Floor object whose Category is not "floors"
                // adds nothing.
                if (e is Floor f && f.Area > 0) total += f.Area;
                else if (e.Parameters.TryGetValue("Area", out var a) && a is double d && d > 0) total += d;
            }
            else if (string.Equals(e.Category, "slabs", StringComparison.OrdinalIgnoreCase))
            {
                if (e is Slab s && s.Area > 0) total += s.Area;
                else if (e.Parameters.TryGetValue("Area", out var a) && a is double d && d > 0) total += d;
            }
        }
        return total;
    }

    private void ExportCarbonReport()
    {
        // Returns without any message when there is no report or the report has no lines.
        if (CarbonReport == null || CarbonReport.Lines.Count == 0) return;

        // The file name carries the local time to the minute (yyyyMMdd_HHmm), so two exports in
        // the same minute propose the same name.
        JsonExportHelper.ExportToJson(CarbonReport, $"MelriLix_Carbone_RE2020_{System.DateTime.Now:yyyyMMdd_HHmm}", _logger, "Rapport carbone");
    }

    private void OpenRe2020Report()
    {
        // The checks run in order (license, service, existing estimate), and each failure only
        // logs a warning.
        if (!_licenseManager.CheckFeatureAccess("CarbonRE2020"))
        {
            _logger.Warning("Rapport RE2020 certifié bloqué — licence insuffisante");
            return;
        }

        if (_re2020ReportService == null)
        {
            _logger.Warning("Service de rapport RE2020 certifié non disponible");
            return;
        }

        if (CarbonReport == null)
        {
            _logger.Warning("Rapport RE2020 : aucune estimation carbone disponible — lancez d'abord une analyse");
            return;
        }

        // A new view model and dialog are created on each call; ShowDialog blocks until the user
        // closes the window.
        var vm = new Re2020ReportViewModel(_re2020ReportService, _licenseManager, _logger);
        vm.SetCarbonReport(CarbonReport);
        var view = new Re2020ReportView(vm);
        view.ShowDialog();
    }

    private void ImportFdes()
    {
        try
        {
            var openDialog = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "Fichiers JSON|*.json|Tous les fichiers|*.*",
                Title = "Importer une base FDES personnalisée"
            };

            if (openDialog.ShowDialog() == true)
            {
                // The file is parsed first to make sure it holds at least one factor; only then is
                // it copied.
                var factors = Newtonsoft.Json.JsonConvert.DeserializeObject<List<CarbonEmissionFactor>>(
                    System.IO.File.ReadAllText(openDialog.FileName));

                if (factors != null && factors.Count > 0)
                {
                    // A single fixed destination is used, so each import overwrites the previous
                    // custom base.
                    var destPath = _configManager.GetFullPath("Config/IniesEmissionFactors.json");
                    var destDir = System.IO.Path.GetDirectoryName(destPath);
                    if (!string.IsNullOrEmpty(destDir))
                        System.IO.Directory.CreateDirectory(destDir);

                    // The original file is copied as it is, not the parsed list written out again.
                    System.IO.File.Copy(openDialog.FileName, destPath, true);

                    var settings = _configManager.GetSettings();
                    // The Carbon section is created if it is missing; the relative path saved here
                    // is resolved by LoadCarbonEstimationOptions on the next estimate.
                    if (settings!.Rules.Carbon == null)
                        settings.Rules.Carbon = new CarbonSettings();
                    settings.Rules.Carbon.CustomEmissionFactorsPath = "Config/IniesEmissionFactors.json";
                    _configManager.SaveSettings(settings);

                    _logger.Info($"Base FDES importée : {openDialog.FileName} → {destPath} ({factors.Count} facteurs)");
                }
            }
        }
        catch (Exception ex)
        {
            // A read, parse or copy failure before SaveSettings leaves the settings unchanged.
            _logger.Error("Erreur import FDES : " + ex.Message, ex);
        }
    }

    private void ExportFdes()
    {
        try
        {
            var saveDialog = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "JSON|*.json",
                FileName = $"IniesEmissionFactors_{DateTime.Now:yyyyMMdd}.json",
                Title = "Exporter la base FDES"
            };

            if (saveDialog.ShowDialog() == true)
            {
                List<CarbonEmissionFactor>? factors = null;
                // The file at the fixed import location is read; the CustomEmissionFactorsPath
                // setting is not consulted.
                var customFactorsPath = _configManager.GetFullPath("Config/IniesEmissionFactors.json");
                if (System.IO.File.Exists(customFactorsPath))
                {
                    factors = Newtonsoft.Json.JsonConvert.DeserializeObject<List<CarbonEmissionFactor>>(
                        System.IO.File.ReadAllText(customFactorsPath));
                }

                // Falls back to the built-in defaults when the custom file is missing, empty or
                // deserializes to null.
                if (factors == null || factors.Count == 0)
                    factors = CarbonEstimationService.GetDefaultEmissionFactors();

                // Written as indented JSON, replacing any existing file at the chosen path.
                var json = Newtonsoft.Json.JsonConvert.SerializeObject(factors, Newtonsoft.Json.Formatting.Indented);
                System.IO.File.WriteAllText(saveDialog.FileName, json);
                _logger.Info($"Base FDES exportée : {saveDialog.FileName} ({factors.Count} facteurs)");
            }
        }
        catch (Exception ex)
        {
            _logger.Error("Erreur export FDES : " + ex.Message, ex);
        }
    }
}
