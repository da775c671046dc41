/*
 * Turns a validation report into correction suggestions and scripts through the auto-correction
 * service, lets PMR accessibility corrections be appended to the same report, keeps the script
 * that matches the selected suggestion, and writes the report and its scripts to disk through save
 * dialogs. AutoCorrectionReport is the shared state. GenerateAutoCorrections replaces it,
 * MergePmrCorrections adds to it and creates it if it is absent, and the two export commands and
 * the script lookup read it. Because generation replaces the report, PMR corrections merged before
 * a later generation are lost, so merging has to follow generation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using Newtonsoft.Json;
using MelriLix.Core.Abstractions;
using MelriLix.Core.Licensing;
using MelriLix.Core.Localization;
using MelriLix.Core.Models;
using MelriLix.Core.Services;

namespace MelriLix.UI.ViewModels;

/// <summary>
/// ViewModel pour les corrections automatiques (du rapport à l'action — scripts et export Dynamo).
/// </summary>
public partial class CorrectionViewModel : ObservableObject
{
    private readonly IAutoCorrectionService _autoCorrectionService;
    private readonly IDynamoExportService _dynamoExportService;
    private readonly ILicenseManager _licenseManager;
    private readonly ILogger _logger;

    [ObservableProperty]
    private AutoCorrectionReport? _autoCorrectionReport;

    [ObservableProperty]
    private CorrectionSuggestion? _selectedCorrectionSuggestion;

    [ObservableProperty]
    private CorrectionScript? _selectedCorrectionScript;

    public CorrectionViewModel(
        IAutoCorrectionService autoCorrectionService,
        IDynamoExportService dynamoExportService,
        ILicenseManager licenseManager,
        ILogger logger)
    {
        _autoCorrectionService = autoCorrectionService;
        _dynamoExportService = dynamoExportService;
        _licenseManager = licenseManager;
        _logger = logger;
        // The commands take no parameter and have no can-execute condition; each export method
        // checks its own preconditions and returns silently when they fail.
        ExportCorrectionScriptsCommand = new RelayCommand(ExportCorrectionScripts);
        ExportDynamoScriptsCommand = new RelayCommand(ExportDynamoScripts);
    }

    public ICommand ExportCorrectionScriptsCommand { get; }

    public ICommand ExportDynamoScriptsCommand { get; }

    /// <summary>
    /// Generated hook of the SelectedCorrectionSuggestion property, so every selection change,
    /// including a change to null, updates SelectedCorrectionScript.
    /// </summary>
    partial void OnSelectedCorrectionSuggestionChanged(CorrectionSuggestion? value)
    {
        UpdateSelectedCorrectionScript();
    }

    /// <summary>
    /// Déclenche la génération des corrections automatiques après les validations.
    /// </summary>
    public void GenerateAutoCorrections(
        ValidationReport? validationReport,
        ModelHealthDashboard? healthDashboard,
        List<BimElement>? bimElements,
        string? currentModelPath)
    {
        // Without the feature the report is set to null, so the views show no corrections instead
        // of stale ones.
        if (!_licenseManager.CheckFeatureAccess("AutoCorrection"))
        {
            _logger.Info("AutoCorrection : fonctionnalité réservée aux licences Professional+");
            AutoCorrectionReport = null;
            return;
        }

        // A missing report or one with no failed checks leaves nothing to correct, so the previous
        // report is dropped.
        if (validationReport == null || validationReport.FailedChecks == 0)
        {
            AutoCorrectionReport = null;
            return;
        }

        try
        {
            // The new report replaces any earlier one, including PMR items merged into it before.
            AutoCorrectionReport = _autoCorrectionService.GenerateCorrections(
                validationReport,
                healthDashboard,
                bimElements,
                currentModelPath);

            if (AutoCorrectionReport.TotalSuggestions > 0)
            {
                _logger.Info($"AutoCorrection : {AutoCorrectionReport.TotalSuggestions} suggestion(s), " +
                    $"{AutoCorrectionReport.TotalScriptableCorrections} script(s), " +
                    $"gain estimé +{AutoCorrectionReport.EstimatedScoreGain:F1} points");
            }
        }
        catch (Exception ex)
        {
            // On any service failure the report is null rather than partial.
            _logger.Error($"Erreur génération corrections : {ex.Message}", ex);
            AutoCorrectionReport = null;
        }
    }

    /// <summary>
    /// Fusionne les suggestions et scripts de corrections PMR avec le rapport principal.
    /// </summary>
    public void MergePmrCorrections(PmrCorrectionResult? pmrCorrections, string? currentModelPath)
    {
        if (pmrCorrections == null) return;

        // When generation produced no report, PMR items start a fresh report tied to the given
        // model path.
        if (AutoCorrectionReport == null)
        {
            AutoCorrectionReport = new AutoCorrectionReport
            {
                ModelPath = currentModelPath
            };
        }

        // PMR suggestions are numbered after the existing ones: with 4 suggestions already present
        // they receive priorities 5, 6, 7 and so on.
        int priority = AutoCorrectionReport.Suggestions.Count + 1;
        foreach (var pmrSuggestion in pmrCorrections.Suggestions)
        {
            // Each PMR suggestion gets the check id "PMR_" plus its check type, the same form as
            // the AssociatedCheckIds of the PMR scripts below, a fixed domain, a correction type
            // taken from IsScriptable and a score gain of zero.
            AutoCorrectionReport.Suggestions.Add(new CorrectionSuggestion
            {
                SuggestionId = pmrSuggestion.SuggestionId,
                CheckId = $"PMR_{pmrSuggestion.CheckType}",
                Domain = "Accessibilité PMR",
                Severity = pmrSuggestion.Severity,
                Title = pmrSuggestion.Title,
                Description = pmrSuggestion.Description,
                AffectedCount = pmrSuggestion.AffectedCount,
                AffectedElementIds = pmrSuggestion.AffectedElementIds,
                ManualSteps = pmrSuggestion.ManualSteps,
                IsScriptable = pmrSuggestion.IsScriptable,
                ScriptId = pmrSuggestion.ScriptId,
                CorrectionType = pmrSuggestion.IsScriptable ? "SemiAuto" : "Manuel",
                Priority = priority++,
                EstimatedScoreGain = 0
            });
        }

        foreach (var pmrScript in pmrCorrections.Scripts)
        {
            // PMR scripts are always marked as Python with a .py extension, which
            // ExportCorrectionScripts uses to name the script file, and carry three fixed
            // warnings.
            AutoCorrectionReport.Scripts.Add(new CorrectionScript
            {
                ScriptId = pmrScript.ScriptId,
                Title = pmrScript.Title,
                Description = pmrScript.Description,
                Content = pmrScript.Content,
                ScriptFormat = "Python",
                Language = "Python",
                AssociatedCheckIds = new List<string> { $"PMR_{pmrScript.CheckType}" },
                TargetElementCount = pmrScript.TargetElementCount,
                TargetElementIds = pmrScript.TargetElementIds,
                Warnings = new List<string>
                {
                    "⚠ SAUVEGARDER le modèle avant d'exécuter ce script",
                    "⚠ Exécuter dans la console Python de Revit (pyRevit / Dynamo Python Script)",
                    "⚠ Les corrections PMR nécessitent souvent une intervention manuelle complémentaire"
                },
                FileExtension = ".py"
            });
        }

        // Totals are recomputed over the whole lists, so they cover generated and merged items
        // together; the scriptable total is the script count.
        AutoCorrectionReport.TotalSuggestions = AutoCorrectionReport.Suggestions.Count;
        AutoCorrectionReport.TotalAffectedElements = AutoCorrectionReport.Suggestions.Sum(s => s.AffectedCount);
        AutoCorrectionReport.TotalScriptableCorrections = AutoCorrectionReport.Scripts.Count;
    }

    /// <summary>
    /// Met à jour le script sélectionné quand une suggestion est choisie dans l'UI.
    /// </summary>
    private void UpdateSelectedCorrectionScript()
    {
        // A script is looked up only when a report exists and the suggestion is scriptable with a
        // non-empty ScriptId; otherwise the selected script is cleared.
        if (_selectedCorrectionSuggestion == null || AutoCorrectionReport == null || !_selectedCorrectionSuggestion.IsScriptable || string.IsNullOrEmpty(_selectedCorrectionSuggestion.ScriptId))
        {
            SelectedCorrectionScript = null;
            return;
        }

        // Matching is by ScriptId: when no script has that id the result is null, and with
        // duplicate ids the first one wins.
        SelectedCorrectionScript = AutoCorrectionReport.Scripts
            .FirstOrDefault(s => s.ScriptId == _selectedCorrectionSuggestion.ScriptId);
    }

    /// <summary>
    /// Export le rapport de corrections + scripts associés dans un fichier JSON.
    /// </summary>
    private void ExportCorrectionScripts()
    {
        // Relies on the stored TotalSuggestions rather than the list count, and the license is
        // checked again at export time.
        if (AutoCorrectionReport == null || AutoCorrectionReport.TotalSuggestions == 0) return;
        if (!_licenseManager.CheckFeatureAccess("AutoCorrection")) return;

        try
        {
            // The default file name is stamped with the local date and time to the minute in the
            // yyyyMMdd_HHmm form.
            var saveDialog = new SaveFileDialog
            {
                Filter = LocalizationService.Get("Correction_ExportFilter"),
                FileName = $"MelriLix_Corrections_{DateTime.Now:yyyyMMdd_HHmm}.json",
                Title = LocalizationService.Get("Correction_ExportTitle")
            };

            if (saveDialog.ShowDialog() == true)
            {
                var outputDir = Path.GetDirectoryName(saveDialog.FileName)!;
                var fileBaseName = Path.GetFileNameWithoutExtension(saveDialog.FileName);

                // Scripts go to a folder named after the JSON file: choosing Report.json puts them
                // in Report_Scripts in the same folder.
                var scriptsDir = Path.Combine(outputDir, fileBaseName + "_Scripts");

                // The report is written as indented JSON before any script file, and an existing
                // file at that path is overwritten.
                var json = JsonConvert.SerializeObject(AutoCorrectionReport, Formatting.Indented);
                File.WriteAllText(saveDialog.FileName, json);

                // The scripts folder is created only when there are scripts; CreateDirectory does
                // nothing if it already exists.
                if (AutoCorrectionReport.Scripts.Count > 0)
                {
                    Directory.CreateDirectory(scriptsDir);
                    foreach (var script in AutoCorrectionReport.Scripts)
                    {
                        // Each file is named ScriptId plus FileExtension, so two scripts with the
                        // same id write the same file and the last one remains.
                        var scriptFileName = script.ScriptId + script.FileExtension;
                        File.WriteAllText(Path.Combine(scriptsDir, scriptFileName), script.Content);
                    }
                }

                _logger.Info($"Scripts de correction exportés : {saveDialog.FileName} + {AutoCorrectionReport.Scripts.Count} scripts");
            }
        }
        catch (Exception ex)
        {
            // Failures are only logged; this method shows the user no message.
            _logger.Error("Erreur export scripts de correction : " + ex.Message, ex);
        }
    }

    /// <summary>
    /// Export des scripts de correction en fichiers Dynamo .dyn.
    /// </summary>
    private void ExportDynamoScripts()
    {
        // Requires scripts rather than suggestions, since only scripts are passed to the Dynamo
        // export.
        if (AutoCorrectionReport == null || AutoCorrectionReport.Scripts.Count == 0) return;
        if (!_licenseManager.CheckFeatureAccess("AutoCorrection")) return;

        try
        {
            var saveDialog = new SaveFileDialog
            {
                Filter = LocalizationService.Get("Correction_DynamoFilter"),
                FileName = $"MelriLix_Dynamo_{DateTime.Now:yyyyMMdd_HHmm}.dyn",
                Title = LocalizationService.Get("Correction_DynamoTitle")
            };

            if (saveDialog.ShowDialog() == true)
            {
                var outputDir = Path.GetDirectoryName(saveDialog.FileName)!;
                var fileBaseName = Path.GetFileNameWithoutExtension(saveDialog.FileName);
                // The chosen .dyn path only names a folder: picking Fixes.dyn sends output to
                // Fixes_Dynamo beside it, and this method writes nothing at the chosen path
                // itself.
                var dynamoDir = Path.Combine(outputDir, fileBaseName + "_Dynamo");

                var dynFiles = _dynamoExportService.ExportAllToDynamo(AutoCorrectionReport, dynamoDir);
                _logger.Info($"Export Dynamo : {dynFiles.Count} .dyn dans {dynamoDir}");
            }
        }
        catch (Exception ex)
        {
            _logger.Error("Erreur export Dynamo .dyn : " + ex.Message, ex);
        }
    }
}
