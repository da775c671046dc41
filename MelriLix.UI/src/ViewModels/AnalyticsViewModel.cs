/*
 * Runs advanced project analytics only when the license grants the "AdvancedAnalytics" feature,
 * and publishes the result through a bindable property. Each run builds a project context from the
 * project info and from saved history snapshots of the same model, then hands that context to the
 * engine with the elements and the rule results the caller has already computed. If access is
 * denied or any step throws, the property is set back to null, so the view does not keep showing a
 * previous run.
 */
using MelriLix.Core.Abstractions;
using MelriLix.Core.Analytics;
using MelriLix.Core.Licensing;
using MelriLix.Core.Models;
using MelriLix.Core.Rules;
using MelriLix.Core.Services;
using CommunityToolkit.Mvvm.ComponentModel;

namespace MelriLix.UI.ViewModels;

/// <summary>
/// ViewModel pour l'analyse avancée (Professional+). Gère l'exécution
/// de l'AnalyticsEngine et l'exposition de ProjectAnalytics.
/// </summary>
public class AnalyticsViewModel : ObservableObject
{
    /// <summary>
    /// Called once per run with the elements, the rule results and the context built here; its
    /// result is published as it is returned.
    /// </summary>
    private readonly AnalyticsEngine _analyticsEngine;
    private readonly ILicenseManager _licenseManager;
    private readonly ILogger _logger;
    /// <summary>
    /// Read again on every run, so snapshots saved since the last run are included; only those
    /// whose ModelPath matches the current model are used.
    /// </summary>
    private readonly AnalysisHistoryService _historyService;
    /// <summary>
    /// Backing field; SetProperty raises the change notification only when the new value differs
    /// from the old one.
    /// </summary>
    private ProjectAnalytics? _projectAnalytics;

    public AnalyticsViewModel(
        AnalyticsEngine analyticsEngine,
        ILicenseManager licenseManager,
        ILogger logger,
        AnalysisHistoryService historyService)
    {
        _analyticsEngine = analyticsEngine;
        _licenseManager = licenseManager;
        _logger = logger;
        _historyService = historyService;
    }

    /// <summary>Analyses avancées du projet (tendances, anomalies, patterns temporels, recommandations).</summary>
    public ProjectAnalytics? ProjectAnalytics
    {
        get => _projectAnalytics;
        set => SetProperty(ref _projectAnalytics, value);
    }

    /// <summary>
    /// Exécute l'analyse avancée (AnalyticsEngine) si la licence le permet.
    /// Reçoit les résultats de validation déjà calculés.
    /// </summary>
    public async Task RunAdvancedAnalyticsAsync(
        List<BimElement> bimElements,
        List<RuleResult> results,
        string? currentModelPath,
        ProjectInfo? projectInfo)
    {
        // The feature key must match the license manager's name for it; on denial the property is
        // cleared rather than left with earlier results.
        if (!_licenseManager.CheckFeatureAccess("AdvancedAnalytics"))
        {
            _logger.Info("AdvancedAnalytics : fonctionnalité réservée aux licences Professional+");
            ProjectAnalytics = null;
            return;
        }

        try
        {
            // A fresh context per run; HistoricalData stays unset (not an empty list) when no
            // snapshot matches, so the engine gets no history at all.
            var projectContext = new ProjectContext { ProjectInfo = projectInfo };

            // Injecter les données historiques pour analyse de tendance
            var allSnapshots = _historyService.GetAll();
            // History needs a known model path: an unsaved model (null or empty path) is analysed
            // without trend data.
            if (allSnapshots != null && allSnapshots.Count > 0 && !string.IsNullOrEmpty(currentModelPath))
            {
                // Filtrer les snapshots du même modèle
                var sameModel = new List<AnalysisSnapshot>();
                foreach (var s in allSnapshots)
                {
                    // The comparison ignores case, so "Model.ifc" and "MODEL.IFC" count as the
                    // same model.
                    if (string.Equals(s.ModelPath, currentModelPath, StringComparison.OrdinalIgnoreCase))
                        sameModel.Add(s);
                }

                if (sameModel.Count > 0)
                {
                    projectContext.HistoricalData = new List<HistoricalData>();
                    foreach (var s in sameModel)
                    {
                        // Each snapshot becomes one data point: its date plus the two metadata
                        // keys QualityScore and ElementCount (taken from TotalElements), in the
                        // order GetAll returns them.
                        projectContext.HistoricalData.Add(new HistoricalData
                        {
                            Date = s.Date,
                            Metadata = new Dictionary<string, object>
                            {
                                ["QualityScore"] = s.QualityScore,
                                ["ElementCount"] = s.TotalElements
                            }
                        });
                    }
                }
            }

            // The engine call is awaited inside the try, so its exceptions reach the catch below,
            // as do those from reading history or from the logging.
            ProjectAnalytics = await _analyticsEngine.AnalyzeProjectAsync(bimElements, results, projectContext);

            if (ProjectAnalytics != null)
            {
                _logger.Info($"AdvancedAnalytics : {ProjectAnalytics.Anomalies.Count} anomalie(s), {ProjectAnalytics.Trends.Count} tendance(s), {ProjectAnalytics.Recommendations.Count} recommandation(s)");
                if (ProjectAnalytics.Statistics != null)
                {
                    // P1 formats the error rate as a percentage with one decimal, so 0.125 is
                    // logged as 12.5 %.
                    _logger.Info($"Statistiques : {ProjectAnalytics.Statistics.TotalElements} éléments, " +
                                 $"taux erreur={ProjectAnalytics.Statistics.ErrorRate:P1}, {ProjectAnalytics.Statistics.MissingParameters} paramètre(s) manquant(s)");
                }
            }
        }
        catch (Exception ex)
        {
            // The exception is logged and not rethrown, so the caller always completes; the
            // property is cleared so a failed run shows nothing.
            _logger.Error("Erreur analyse avancée : " + ex.Message, ex);
            ProjectAnalytics = null;
        }
    }
}
