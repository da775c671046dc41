/*
 * Compares two lists of BIM elements through the comparison service and copies the result into
 * bindable properties for the comparison view. RunComparison checks the license and that both
 * lists are non-empty, waits synchronously for the asynchronous comparison, stores the result and
 * then calls PopulateUI to fill the counts, the grouped summary lists and the summary text.
 * ComparisonResult is the state shared by all methods: the JSON, CSV and BCF exports read it and
 * return null until a comparison has succeeded. Every refusal or failure is reported by
 * overwriting ComparisonSummary rather than by throwing.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using MelriLix.Core.Localization;
using MelriLix.Core.Abstractions;
using MelriLix.Core.Licensing;
using MelriLix.Core.Models;
using MelriLix.Core.Services;

namespace MelriLix.UI.ViewModels;

/// <summary>
/// ViewModel pour la comparaison de versions BIM (Du résultat au delta avec explication visuelle).
/// </summary>
public partial class ComparisonViewModel : ObservableObject
{
    private readonly IModelComparisonService _comparisonService;
    private readonly ILicenseManager _licenseManager;
    private readonly ILogger _logger;
    /// <summary>
    /// Optional; when it is null, ExportToBcf logs a warning and returns null instead of exporting.
    /// </summary>
    private readonly BcfExportService? _bcfExportService;

    [ObservableProperty]
    private VersionComparisonResult? _comparisonResult;

    /// <summary>
    /// Every outcome of RunComparison, including refusals and errors, is reported by overwriting
    /// this text.
    /// </summary>
    [ObservableProperty]
    private string _comparisonSummary = LocalizationService.Get("Comparison_NonePerformed");

    [ObservableProperty]
    private string _baselineLabel = string.Empty;

    [ObservableProperty]
    private string _currentLabel = string.Empty;

    [ObservableProperty]
    private bool _hasComparisonResult;

    /// <summary>
    /// PopulateUI clears and refills these collections in place instead of replacing them, so bound
    /// views keep the same instances.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<VersionDelta> _deltas = new();

    [ObservableProperty]
    private ObservableCollection<DisciplineSummary> _disciplineSummaries = new();

    [ObservableProperty]
    private ObservableCollection<CategoryVersionSummary> _categorySummaries = new();

    [ObservableProperty]
    private ObservableCollection<LevelVersionSummary> _levelSummaries = new();

    [ObservableProperty]
    private ObservableCollection<MaterialChangeSummary> _materialChanges = new();

    [ObservableProperty]
    private int _addedCount;

    [ObservableProperty]
    private int _deletedCount;

    [ObservableProperty]
    private int _modifiedCount;

    [ObservableProperty]
    private int _unchangedCount;

    [ObservableProperty]
    private double _changePercentage;

    public ComparisonViewModel(
        IModelComparisonService comparisonService,
        ILicenseManager licenseManager,
        ILogger logger,
        BcfExportService? bcfExportService = null)
    {
        _comparisonService = comparisonService;
        _licenseManager = licenseManager;
        _logger = logger;
        _bcfExportService = bcfExportService;
    }

    public void RunComparison(
        List<BimElement> baseline,
        List<BimElement> current,
        string baselineLabel,
        string currentLabel,
        string? phaseBaseline,
        string? phaseCurrent)
    {
        // The license is checked before the inputs, so an unlicensed user sees the
        // reserved-feature message even when the lists are empty.
        if (!_licenseManager.CheckFeatureAccess("ModelVersionComparison"))
        {
            ComparisonSummary = LocalizationService.Get("Comparison_FeatureReserved");
            _logger.Info("Comparaison de versions : accès refusé (licence)");
            return;
        }

        if (baseline == null || baseline.Count == 0)
        {
            ComparisonSummary = LocalizationService.Get("Comparison_NoBaseline");
            return;
        }

        if (current == null || current.Count == 0)
        {
            ComparisonSummary = LocalizationService.Get("Comparison_NoCurrent");
            return;
        }

        try
        {
            // Null labels fall back to fixed names, and geometric, heuristic, material and
            // classification comparison are switched on for every run.
            var options = new VersionComparisonOptions
            {
                BaselineLabel = baselineLabel ?? "Baseline",
                CurrentLabel = currentLabel ?? "Current",
                ProjectPhaseBaseline = phaseBaseline,
                ProjectPhaseCurrent = phaseCurrent,
                EnableGeometricComparison = true,
                EnableHeuristicMatching = true,
                CompareMaterials = true,
                CompareClassification = true
            };

            // Blocks the calling thread until the comparison ends; GetResult rethrows the task's
            // own exception rather than an AggregateException, so the license catch below can
            // match it.
            var task = _comparisonService.CompareVersionsAsync(baseline, current, options);
            ComparisonResult = task.GetAwaiter().GetResult();
            PopulateUI(ComparisonResult);

            // The counts read here were just set by PopulateUI; the labels are the raw parameters,
            // not the defaulted ones.
            _logger.Info($"Comparaison : {baselineLabel} vs {currentLabel} — {AddedCount} ajouté(s), {DeletedCount} supprimé(s), {ModifiedCount} modifié(s)");
        }
        catch (LicenseNotValidException ex)
        {
            ComparisonSummary = $"Licence : {ex.Message}";
            _logger.Warning($"Comparaison bloquée par licence : {ex.Message}");
        }
        catch (Exception ex)
        {
            // ComparisonResult is not reset here, so the exports still use the last successful
            // result.
            ComparisonSummary = $"Erreur comparaison : {ex.Message}";
            _logger.Error($"Erreur comparaison de versions : {ex.Message}", ex);
        }
    }

    public string? ExportToJson()
    {
        // Both text exports return null until a comparison has produced a result; otherwise the
        // service serialises the stored result.
        if (ComparisonResult == null) return null;
        return _comparisonService.ExportComparisonToJson(ComparisonResult);
    }

    public string? ExportToCsv()
    {
        if (ComparisonResult == null) return null;
        return _comparisonService.ExportComparisonToCsv(ComparisonResult);
    }

    public string? ExportToBcf(string outputPath, string? authorName = null)
    {
        if (ComparisonResult == null)
        {
            _logger.Warning("BCF Export : aucune comparaison disponible");
            return null;
        }

        if (_bcfExportService == null)
        {
            _logger.Warning("BCF Export : service non disponible");
            return null;
        }

        try
        {
            // The service reports success as a boolean: the path is returned only on true, and
            // null signals any failure, including a thrown exception.
            return _bcfExportService.ExportToBcf(ComparisonResult, outputPath, authorName, null) ? outputPath : null;
        }
        catch (Exception ex)
        {
            _logger.Error($"Erreur export BCF : {ex.Message}", ex);
            return null;
        }
    }

    private void PopulateUI(VersionComparisonResult? result)
    {
        // A null result hides the result view and replaces the summary, while counts and lists
        // from an earlier run are left as they were.
        HasComparisonResult = result != null;
        if (result == null)
        {
            ComparisonSummary = LocalizationService.Get("Comparison_NoResult");
            return;
        }

        BaselineLabel = result.BaselineLabel;
        CurrentLabel = result.CurrentLabel;

        // Counts and percentage come from the service statistics; they are not recomputed from the
        // delta list.
        AddedCount = result.Statistics.AddedElements;
        DeletedCount = result.Statistics.DeletedElements;
        ModifiedCount = result.Statistics.ModifiedElements;
        UnchangedCount = result.Statistics.UnchangedElements;
        ChangePercentage = result.Statistics.ChangePercentage;

        Deltas.Clear();
        foreach (var delta in result.Deltas)
            Deltas.Add(delta);

        DisciplineSummaries.Clear();
        foreach (var d in result.ByDiscipline)
            DisciplineSummaries.Add(d);

        CategorySummaries.Clear();
        foreach (var c in result.ByCategory)
            CategorySummaries.Add(c);

        LevelSummaries.Clear();
        foreach (var l in result.ByLevel)
            LevelSummaries.Add(l);

        MaterialChanges.Clear();
        foreach (var m in result.MaterialChanges)
            MaterialChanges.Add(m);

        // For example, labels V1 and V2 with 3 added, 1 deleted, 2 modified, 94 unchanged, 6.0
        // percent and a 0.43 s duration give "V1 → V2 : 3 ajouté(s), 1 supprimé(s), 2 modifié(s),
        // 94 inchangé(s) (6.0% de changements) — 0.4s".
        ComparisonSummary = $"{result.BaselineLabel} → {result.CurrentLabel} : {AddedCount} ajouté(s), {DeletedCount} supprimé(s), {ModifiedCount} modifié(s), {UnchangedCount} inchangé(s) ({ChangePercentage:F1}% de changements) — {result.ComparisonDuration.TotalSeconds:F1}s";

        // The heuristic-match note is appended only when match statistics exist and report at
        // least one such match.
        if (result.MatchStats != null && result.MatchStats.HeuristicMatches > 0)
        {
            ComparisonSummary += $" [{result.MatchStats.HeuristicMatches} match(s) heuristique(s)]";
        }
    }
}
