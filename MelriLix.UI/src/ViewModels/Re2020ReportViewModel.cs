/*
 * Holds the state behind the certified RE2020 report screen: project identity fields, section
 * toggles, a target RE2020 version, a live preview of the carbon result against that version's
 * threshold, and a list of previously generated reports. A CarbonEstimationReport has to be
 * supplied through SetCarbonReport or CarbonReport before generation, and setting it or changing
 * SelectedVersion recomputes the preview. GenerateReportCommand checks the "CarbonRE2020" feature
 * and the presence of a report, asks for a PDF path, builds Re2020CertifiedReportOptions from the
 * fields and calls IRe2020CertifiedReportService, then reloads the history on success.
 * VerifyReportCommand asks the service to compare the selected history file with its stored hash.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Windows.Input;
using MelriLix.Core.Abstractions;
using MelriLix.Core.Localization;
using MelriLix.Core.Licensing;
using MelriLix.Core.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;

namespace MelriLix.UI.ViewModels;

/// <summary>
/// ViewModel pour le rapport RE2020 certifie — gestion des options, historique et verification.
/// </summary>
public class Re2020ReportViewModel : ObservableObject
{
    private readonly IRe2020CertifiedReportService _reportService;
    private readonly ILicenseManager _licenseManager;
    private readonly ILogger _logger;

    /// <summary>
    /// Null until a report is supplied; generation refuses to run and the preview shows
    /// placeholders while it is null.
    /// </summary>
    private CarbonEstimationReport? _carbonReport;
    /// <summary>
    /// Set to "Auto" in the constructor; UpdatePreview resolves "Auto" to a concrete version, but
    /// generation passes the raw selection to the service.
    /// </summary>
    private string? _selectedVersion;
    private bool _isGenerating;
    private string? _lastGeneratedPath;
    private Re2020ReportHistoryEntry? _selectedHistoryEntry;
    /// <summary>
    /// Created once in the constructor; RefreshHistory clears and refills this same instance rather
    /// than replacing it.
    /// </summary>
    private ObservableCollection<Re2020ReportHistoryEntry> _reportHistory;

    // Informations projet
    private string _projectName = "";
    /// <summary>
    /// Project fields default to empty strings; at generation an empty auditor name is replaced by
    /// the Windows user name.
    /// </summary>
    private string _projectAddress = "";
    private string _clientName = "";
    private string _auditorName = "";
    private string _auditorCompany = "";
    private string _permitNumber = "";

    // Options du rapport
    private bool _includeLotDetail = true;
    /// <summary>
    /// All report sections and signing are enabled by default and copied one to one into the
    /// options.
    /// </summary>
    private bool _includeAcvBreakdown = true;
    private bool _includeMaterialDetail = true;
    private bool _includeTraceability = true;
    private bool _signDocument = true;

    // Apercu
    private string _previewIcPerM2 = "—";
    /// <summary>
    /// Placeholder values that UpdatePreview restores whenever no carbon report is set.
    /// </summary>
    private string _previewThreshold = "—";
    private string _previewCompliance = "—";
    private string _previewComplianceColor = "#FF8A96A3";
    private string _previewBuildingType = "—";
    private string _previewVersion = "—";

    // Status & verification
    private string _statusMessage = "";
    private string _verificationResult = "";

    public Re2020ReportViewModel(
        IRe2020CertifiedReportService reportService,
        ILicenseManager licenseManager,
        ILogger logger)
    {
        _reportService = reportService;
        _licenseManager = licenseManager;
        _logger = logger;

        // Copies Re2020Versions.All into a new list; setting SelectedVersion then runs
        // UpdatePreview, which only writes placeholders because no report exists yet.
        AvailableVersions = new List<string>(Re2020Versions.All);
        SelectedVersion = "Auto";

        AvailableBuildingTypes = new List<string>
        {
            "Logement collectif",
            "Maison individuelle",
            "Bureau",
            "Enseignement",
            "Commerce"
        };

        // Historique
        ReportHistory = new ObservableCollection<Re2020ReportHistoryEntry>();

        // Commands
        GenerateReportCommand = new RelayCommand(GenerateReport);
        // The history collection must exist before the RefreshHistory call at the end of the
        // constructor, because that call clears and adds to it.
        VerifyReportCommand = new RelayCommand(VerifySelectedReport);
        RefreshHistoryCommand = new RelayCommand(RefreshHistory);

        // Charger l'historique au demarrage
        RefreshHistory();
    }

    #region Properties

    public CarbonEstimationReport? CarbonReport
    {
        get => _carbonReport;
        // UpdatePreview runs after every assignment, even when SetProperty finds the value
        // unchanged.
        set
        {
            SetProperty(ref _carbonReport, value);
            UpdatePreview();
        }
    }

    public string ProjectName
    {
        get => _projectName;
        set => SetProperty(ref _projectName, value);
    }

    public string ProjectAddress
    {
        get => _projectAddress;
        set => SetProperty(ref _projectAddress, value);
    }

    public string ClientName
    {
        get => _clientName;
        set => SetProperty(ref _clientName, value);
    }

    public string AuditorName
    {
        get => _auditorName;
        set => SetProperty(ref _auditorName, value);
    }

    public string AuditorCompany
    {
        get => _auditorCompany;
        set => SetProperty(ref _auditorCompany, value);
    }

    public string PermitNumber
    {
        get => _permitNumber;
        set => SetProperty(ref _permitNumber, value);
    }

    public string? SelectedVersion
    {
        get => _selectedVersion;
        set
        {
            // Changing the version refreshes the preview threshold and compliance immediately,
            // without regenerating anything.
            SetProperty(ref _selectedVersion, value);
            UpdatePreview();
        }
    }

    public bool IncludeLotDetail
    {
        get => _includeLotDetail;
        set => SetProperty(ref _includeLotDetail, value);
    }

    public bool IncludeAcvBreakdown
    {
        get => _includeAcvBreakdown;
        set => SetProperty(ref _includeAcvBreakdown, value);
    }

    public bool IncludeMaterialDetail
    {
        get => _includeMaterialDetail;
        set => SetProperty(ref _includeMaterialDetail, value);
    }

    public bool IncludeTraceability
    {
        get => _includeTraceability;
        set => SetProperty(ref _includeTraceability, value);
    }

    public bool SignDocument
    {
        get => _signDocument;
        set => SetProperty(ref _signDocument, value);
    }

    public string PreviewIcPerM2
    {
        get => _previewIcPerM2;
        set => SetProperty(ref _previewIcPerM2, value);
    }

    public string PreviewThreshold
    {
        get => _previewThreshold;
        set => SetProperty(ref _previewThreshold, value);
    }

    public string PreviewCompliance
    {
        get => _previewCompliance;
        set => SetProperty(ref _previewCompliance, value);
    }

    public string PreviewComplianceColor
    {
        get => _previewComplianceColor;
        set => SetProperty(ref _previewComplianceColor, value);
    }

    public string PreviewBuildingType
    {
        get => _previewBuildingType;
        set => SetProperty(ref _previewBuildingType, value);
    }

    public string PreviewVersion
    {
        get => _previewVersion;
        set => SetProperty(ref _previewVersion, value);
    }

    public string StatusMessage
    {
        get => _statusMessage;
        set => SetProperty(ref _statusMessage, value);
    }

    public bool IsGenerating
    {
        get => _isGenerating;
        set => SetProperty(ref _isGenerating, value);
    }

    public string? LastGeneratedPath
    {
        get => _lastGeneratedPath;
        set
        {
            // CanOpenPdf depends on this path, so its change notification is raised by hand here.
            SetProperty(ref _lastGeneratedPath, value);
            OnPropertyChanged(nameof(CanOpenPdf));
        }
    }

    /// <summary>
    /// Also tests File.Exists whenever it is read, so a file deleted after generation makes it
    /// false on the next read.
    /// </summary>
    public bool CanOpenPdf => !string.IsNullOrEmpty(_lastGeneratedPath) && File.Exists(_lastGeneratedPath);

    public Re2020ReportHistoryEntry? SelectedHistoryEntry
    {
        get => _selectedHistoryEntry;
        set => SetProperty(ref _selectedHistoryEntry, value);
    }

    public string VerificationResult
    {
        get => _verificationResult;
        set => SetProperty(ref _verificationResult, value);
    }

    public List<string> AvailableVersions { get; }
    public List<string> AvailableBuildingTypes { get; }

    public ObservableCollection<Re2020ReportHistoryEntry> ReportHistory
    {
        get => _reportHistory;
        set => SetProperty(ref _reportHistory, value);
    }

    #endregion

    #region Commands

    public ICommand GenerateReportCommand { get; }
    public ICommand VerifyReportCommand { get; }
    public ICommand RefreshHistoryCommand { get; }

    #endregion

    #region Methods

    /// <summary>
    /// Definit le rapport carbone source.
    /// </summary>
    public void SetCarbonReport(CarbonEstimationReport report)
    {
        // Goes through the property so the preview is recomputed.
        CarbonReport = report;
    }

    private void GenerateReport()
    {
        // The license is checked before anything else, so no save dialog appears for an unlicensed
        // user.
        if (!_licenseManager.CheckFeatureAccess("CarbonRE2020"))
        {
            StatusMessage = LocalizationService.Get("Re2020_FeatureReserved");
            _logger.Warning("Rapport RE2020 certifié bloqué — licence insuffisante");
            return;
        }

        if (_carbonReport == null)
        {
            StatusMessage = LocalizationService.Get("Re2020_NoReport");
            return;
        }

        try
        {
            // The finally block resets IsGenerating on every exit from this try, including cancel,
            // success, failure and exceptions.
            IsGenerating = true;
            StatusMessage = LocalizationService.Get("Re2020_Generating");

            // Dialogue de sauvegarde
            var saveDialog = new SaveFileDialog
            {
                Filter = LocalizationService.Get("Re2020_SaveFilter"),
                FileName = $"RE2020_Rapport_Certifie_{DateTime.Now:yyyyMMdd_HHmm}.pdf",
                Title = LocalizationService.Get("Re2020_SaveTitle")
            };

            // ShowDialog returns a nullable bool; both false and null count as a cancel, and the
            // status text is cleared.
            if (saveDialog.ShowDialog() != true)
            {
                StatusMessage = "";
                IsGenerating = false;
                return;
            }

            // The auditor name falls back to Environment.UserName when empty, AnalysisDate is
            // taken at generation time, and the area and model path come from the carbon report;
            // TargetRe2020Version may still be "Auto" here.
            var options = new Re2020CertifiedReportOptions
            {
                ProjectInfo = new Re2020ProjectInfo
                {
                    ProjectName = _projectName,
                    ProjectAddress = _projectAddress,
                    ClientName = _clientName,
                    AuditorName = string.IsNullOrEmpty(_auditorName) ? Environment.UserName : _auditorName,
                    AuditorCompany = _auditorCompany,
                    PermitNumber = _permitNumber,
                    ModelPath = _carbonReport.ModelPath,
                    AnalysisDate = DateTime.Now,
                    ReferenceAreaM2 = _carbonReport.ReferenceArea,
                    ReferenceAreaType = _carbonReport.ReferenceAreaType
                },
                TargetRe2020Version = _selectedVersion!,
                IncludeLotDetail = _includeLotDetail,
                IncludeAcvBreakdown = _includeAcvBreakdown,
                IncludeMaterialDetail = _includeMaterialDetail,
                IncludeTraceability = _includeTraceability,
                SignDocument = _signDocument
            };

            // The service can fail in two ways: it can return Success false with an ErrorMessage,
            // or it can throw into the catch below. Both paths end in StatusMessage and the log.
            var result = _reportService.GenerateCertifiedReport(saveDialog.FileName, _carbonReport, options);

            if (result.Success)
            {
                // LastGeneratedPath is taken from the result rather than the dialog, and setting
                // it refreshes CanOpenPdf.
                LastGeneratedPath = result.FilePath;
                StatusMessage = LocalizationService.Format("Re2020_Generated", Path.GetFileName(result.FilePath), result.Metadata.ReportId);
                _logger.Info($"Rapport RE2020 certifié : {result.FilePath}");
                // The history is reloaded only after a successful generation, so the new entry
                // appears in the list.
                RefreshHistory();
            }
            else
            {
                StatusMessage = LocalizationService.Format("Re2020_Error", result.ErrorMessage);
                _logger.Error($"Erreur rapport RE2020 : {result.ErrorMessage}");
            }
        }
        catch (Exception ex)
        {
            StatusMessage = LocalizationService.Format("Re2020_Error", ex.Message);
            _logger.Error($"Erreur rapport RE2020 certifié : {ex.Message}", ex);
        }
        finally
        {
            IsGenerating = false;
        }
    }

    private void VerifySelectedReport()
    {
        // Each failure case writes its message to VerificationResult instead of throwing.
        if (_selectedHistoryEntry == null)
        {
            VerificationResult = LocalizationService.Get("Re2020_SelectReport");
            return;
        }

        if (!File.Exists(_selectedHistoryEntry.FilePath))
        {
            VerificationResult = LocalizationService.Format("Re2020_FileNotFound", _selectedHistoryEntry.FilePath);
            return;
        }

        // The service receives the file path and the hash recorded in the history entry; any
        // difference is reported as a modified document.
        var isIntact = _reportService.VerifyReportIntegrity(
            _selectedHistoryEntry.FilePath,
            _selectedHistoryEntry.DocumentHash);

        if (isIntact)
        {
            VerificationResult = $"✓ Document intègre — Hash SHA-256 vérifié (ID: {_selectedHistoryEntry.ReportId})";
        }
        else
        {
            VerificationResult = $"✗ Document modifié — Le hash ne correspond plus (ID: {_selectedHistoryEntry.ReportId})";
        }
    }

    /// <summary>
    /// Failures are only logged. Because the service is called before Clear, a failure there leaves
    /// the previous list in place, while a failure during enumeration leaves a partly filled list.
    /// </summary>
    private void RefreshHistory()
    {
        try
        {
            var history = _reportService.GetReportHistory();
            ReportHistory.Clear();
            foreach (var entry in history)
            {
                ReportHistory.Add(entry);
            }
        }
        catch (Exception ex)
        {
            _logger.Warning($"Erreur chargement historique RE2020 : {ex.Message}");
        }
    }

    private void UpdatePreview()
    {
        // Without a report, every preview field goes back to its placeholder.
        if (_carbonReport == null)
        {
            PreviewIcPerM2 = "—";
            PreviewThreshold = "—";
            PreviewCompliance = "—";
            PreviewComplianceColor = "#FF8A96A3";
            PreviewBuildingType = "—";
            PreviewVersion = "—";
            return;
        }

        // Determine the RE2020 version to use
        var version = _selectedVersion;
        // A null, empty or "Auto" selection is resolved by Re2020Versions.DetectVersion from the
        // current clock, not from the analysis date, and only for the preview.
        if (string.IsNullOrEmpty(version) || version == "Auto")
        {
            version = Re2020Versions.DetectVersion(DateTime.Now);
        }

        PreviewVersion = version;
        // N1 gives one decimal in the current culture; for example, 612.345 is shown as 612.3 with
        // the culture's decimal separator.
        PreviewIcPerM2 = $"{_carbonReport.TotalIcPerM2:N1} kgCO2eq/m²";
        // When Compliance is null, the building type shows "—", but that null is still passed to
        // the threshold and compliance lookups below.
        PreviewBuildingType = _carbonReport.Compliance != null ? _carbonReport.Compliance.BuildingType : "—";

        var threshold = Re2020Versions.GetThresholdForVersion(version, _carbonReport.Compliance);
        // N0 rounds the threshold to a whole number, so 639.6 becomes 640.
        PreviewThreshold = $"{threshold:N0} kgCO2eq/m²";

        var isCompliant = Re2020Versions.IsCompliantForVersion(version, _carbonReport.Compliance);
        // These two texts are fixed French strings rather than LocalizationService lookups, and
        // the colour strings are paired with the compliant and non-compliant outcomes.
        PreviewCompliance = isCompliant ? "CONFORME" : "NON CONFORME";
        PreviewComplianceColor = isCompliant ? "#FF0E925E" : "#FFD13340";
    }
    #endregion
}
