/*
 * Runs the PMR accessibility check over a list of BimElement items through
 * IPmrAccessibilityService and turns the returned report into bindable state: an overall rate and
 * label, a "compliant/total" label each for doors, sanitary rotation areas and ramps, and a flat
 * collection of failing details for a grid. CheckPmrAccessibility is gated first by IsPmrEnabled
 * and then by the "PmrAccessibility" license feature, and clears the report and details when
 * either gate blocks. When non-compliant elements exist, it asks the service for corrections and
 * returns them only if at least one suggestion was produced. ExportPmrReportCommand writes the
 * stored report to JSON under the same gates.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Input;
using MelriLix.Core.Abstractions;
using MelriLix.Core.Licensing;
using MelriLix.Core.Localization;
using MelriLix.Core.Models;
using MelriLix.UI.Helpers;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace MelriLix.UI.ViewModels;

public class PmrViewModel : ObservableObject
{
    private readonly IPmrAccessibilityService _pmrService;
    private readonly ILicenseManager _licenseManager;
    private readonly ILogger _logger;

    /// <summary>
    /// Null until a check succeeds, and set back to null when a gate blocks or the check throws;
    /// export does nothing while it is null.
    /// </summary>
    private PmrAccessibilityReport _pmrReport;
    private double _pmrComplianceRate;
    private bool _isPmrEnabled = true;
    private string _pmrComplianceLabel = "—";
    /// <summary>
    /// Per-check labels start as "—" and are only overwritten when the report contains a check of
    /// the matching type, so a report without a ramp check leaves the previous ramp label showing.
    /// </summary>
    private string _pmrDoorComplianceLabel = "—";
    private string _pmrSanitaryComplianceLabel = "—";
    private string _pmrRampComplianceLabel = "—";
    private ObservableCollection<PmrCheckDetail> _pmrNonCompliantDetails = new();

    public PmrViewModel(
        IPmrAccessibilityService pmrService,
        ILicenseManager licenseManager,
        ILogger logger)
    {
        _pmrService = pmrService;
        _licenseManager = licenseManager;
        _logger = logger;

        ExportPmrReportCommand = new RelayCommand(ExportPmrReport);
    }

    #region Properties

    /// <summary>Active ou desactive l'analyse PMR.</summary>
    public bool IsPmrEnabled
    {
        get => _isPmrEnabled;
        set => SetProperty(ref _isPmrEnabled, value);
    }

    public PmrAccessibilityReport PmrReport
    {
        get => _pmrReport;
        set => SetProperty(ref _pmrReport, value);
    }

    public double PmrComplianceRate
    {
        get => _pmrComplianceRate;
        set => SetProperty(ref _pmrComplianceRate, value);
    }

    public string PmrComplianceLabel
    {
        get => _pmrComplianceLabel;
        set => SetProperty(ref _pmrComplianceLabel, value);
    }

    public string PmrDoorComplianceLabel
    {
        get => _pmrDoorComplianceLabel;
        set => SetProperty(ref _pmrDoorComplianceLabel, value);
    }

    public string PmrSanitaryComplianceLabel
    {
        get => _pmrSanitaryComplianceLabel;
        set => SetProperty(ref _pmrSanitaryComplianceLabel, value);
    }

    public string PmrRampComplianceLabel
    {
        get => _pmrRampComplianceLabel;
        set => SetProperty(ref _pmrRampComplianceLabel, value);
    }

    public ObservableCollection<PmrCheckDetail> PmrNonCompliantDetails
    {
        get => _pmrNonCompliantDetails;
        set => SetProperty(ref _pmrNonCompliantDetails, value);
    }

    #endregion

    #region Commands

    public ICommand ExportPmrReportCommand { get; }

    #endregion

    #region Methods

    /// <summary>
    /// Verifie l'accessibilite PMR des elements BIM.
    /// </summary>
    public PmrCorrectionResult? CheckPmrAccessibility(List<BimElement> bimElements, string currentModelPath)
    {
        // The enabled flag is tested before the license so that a disabled analysis never queries
        // the license manager; the rate and text labels are left as they were.
        if (!_isPmrEnabled)
        {
            _logger.Info("PMR : analyse désactivée dans les paramètres");
            PmrReport = null;
            PmrNonCompliantDetails.Clear();
            return null;
        }

        if (!_licenseManager.CheckFeatureAccess("PmrAccessibility"))
        {
            _logger.Info("PMR : fonctionnalité réservée aux licences Professional+");
            PmrReport = null;
            PmrNonCompliantDetails.Clear();
            return null;
        }

        try
        {
            // Any exception from the service or from reading the report lands in the outer catch
            // below.
            PmrReport = _pmrService.CheckAccessibility(bimElements, currentModelPath);
            PmrComplianceRate = PmrReport.ComplianceRate;

            // Bands on the rate: 100 or more gives the compliant text, 85 gives the partial text,
            // and 79.9 gives the non-compliant text.
            if (PmrComplianceRate >= 100) PmrComplianceLabel = LocalizationService.Get("Pmr_Compliant");
            else if (PmrComplianceRate >= 80) PmrComplianceLabel = LocalizationService.Get("Pmr_Partial");
            else PmrComplianceLabel = LocalizationService.Get("Pmr_NonCompliant");

            // Fill per-check compliance labels
            foreach (var check in PmrReport.Checks)
            {
                // A check with 3 of 4 elements compliant shows "3/4"; a check that examined
                // nothing shows "N/A" rather than "0/0".
                var label = check.TotalChecked == 0
                    ? "N/A"
                    : $"{check.CompliantCount}/{check.TotalChecked}";

                // Other check types are ignored here; if two checks share a type, the later one in
                // the list sets the label.
                switch (check.CheckType)
                {
                    case PmrCheckType.DoorPassageWidth:
                        PmrDoorComplianceLabel = label;
                        break;
                    case PmrCheckType.SanitaryRotationArea:
                        PmrSanitaryComplianceLabel = label;
                        break;
                    case PmrCheckType.RampSlope:
                        PmrRampComplianceLabel = label;
                        break;
                }
            }

            // Collect non-compliant details for DataGrid
            PmrNonCompliantDetails.Clear();
            foreach (var check in PmrReport.Checks)
            {
                // Only checks flagged non-compliant contribute rows, and a null Details list is
                // skipped instead of failing the loop.
                if (!check.IsCompliant && check.Details != null)
                {
                    foreach (var detail in check.Details)
                    {
                        PmrNonCompliantDetails.Add(detail);
                    }
                }
            }

            _logger.Info($"PMR : {PmrReport.CompliantChecks}/{PmrReport.TotalChecks} check(s) conformes, " +
                         $"taux global {PmrComplianceRate:F0}%, {PmrReport.TotalNonCompliantElements} élément(s) non conforme(s)");

            // Generate corrections if non-compliant elements found
            if (PmrReport.TotalNonCompliantElements > 0)
            {
                // A failure while building corrections is only logged as a warning; the report and
                // details already filled stay in place and the method falls through to return
                // null.
                try
                {
                    var corrections = _pmrService.GeneratePmrCorrections(PmrReport);
                    // A corrections result with no suggestions is treated as having no
                    // corrections, whatever its script count.
                    if (corrections.Suggestions.Count > 0)
                    {
                        _logger.Info($"PMR corrections : {corrections.Suggestions.Count} suggestion(s), {corrections.Scripts.Count} script(s) générés");
                        return corrections;
                    }
                }
                catch (System.Exception corrEx)
                {
                    _logger.Warning($"Impossible de générer les corrections PMR : {corrEx.Message}");
                }
            }

            // Null here covers both a fully compliant report and a report whose corrections
            // produced nothing.
            return null;
        }
        catch (System.Exception ex)
        {
            // The report is cleared so that export is blocked, but the details collection and the
            // labels keep whatever this run had already written.
            _logger.Error("Erreur vérification PMR : " + ex.Message, ex);
            PmrReport = null;
            return null;
        }
    }

    private void ExportPmrReport()
    {
        // All three conditions are checked again at export time, so turning PMR off or losing the
        // feature after a check blocks export of the stored report.
        if (PmrReport == null) return;
        if (!_isPmrEnabled) return;
        if (!_licenseManager.CheckFeatureAccess("PmrAccessibility")) return;

        // The timestamp resolves to the minute, so two exports in the same minute get the same
        // base name.
        var filename = $"MelriLix_PMR_{System.DateTime.Now:yyyyMMdd_HHmm}";
        JsonExportHelper.ExportToJson(PmrReport, filename, _logger, "Rapport PMR");
    }

    #endregion
}
