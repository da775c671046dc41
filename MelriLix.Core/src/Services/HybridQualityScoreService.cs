using System;
using System.Collections.Generic;
using MelriLix.Core.Abstractions;
using MelriLix.Core.Licensing;
using MelriLix.Core.Models;
using MelriLix.Core.Rules;

namespace MelriLix.Core.Services
{
    /// <summary>
    /// Orchestrateur hybride du scoring qualité — décorateur de <see cref="QualityScoreService"/>.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Mêmes exigences que <see cref="HybridRuleEngine"/> : zéro WPF, .NET Framework 4.8,
    /// compatible Revit + Navisworks, sans async void.
    /// </para>
    /// <para>
    /// Délègue le scoring au serveur via <see cref="IServerComputeService.ComputeScoreAsync"/>
    /// quand les conditions sont remplies (feature flag + licence avec accès <c>AdvancedAnalytics</c>).
    /// Sinon — ou en cas d'échec réseau — bascule sur <see cref="QualityScoreService"/>.
    /// </para>
    /// </remarks>
    public class HybridQualityScoreService : IQualityScoreService
    {
        // ── Dépendances (injectées) ───────────────────────────────────────────

        private readonly QualityScoreService _localFallback;
        private readonly IServerComputeService _serverService;
        private readonly ILicenseManager _licenseManager;
        private readonly ILogger _logger;
        private readonly IServerComputeFeatureFlag _featureFlag;

        // ── Constructeur ─────────────────────────────────────────────────────

        /// <summary>
        /// Initialise une nouvelle instance de <see cref="HybridQualityScoreService"/>.
        /// </summary>
        /// <param name="localFallback">Moteur de scoring local — fallback en cas d'échec serveur.</param>
        /// <param name="serverService">Service de calcul serveur.</param>
        /// <param name="licenseManager">Gestionnaire de licence — vérifie l'accès <c>AdvancedAnalytics</c>.</param>
        /// <param name="logger">Interface de journalisation.</param>
        /// <param name="featureFlag">Drapeau d'activation du routage serveur pour le scoring.</param>
        public HybridQualityScoreService(
            QualityScoreService localFallback,
            IServerComputeService serverService,
            ILicenseManager licenseManager,
            ILogger logger,
            IServerComputeFeatureFlag featureFlag)
        {
            _localFallback = localFallback ?? throw new ArgumentNullException(nameof(localFallback));
            _serverService = serverService ?? throw new ArgumentNullException(nameof(serverService));
            _licenseManager = licenseManager ?? throw new ArgumentNullException(nameof(licenseManager));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _featureFlag = featureFlag ?? throw new ArgumentNullException(nameof(featureFlag));
        }

        // ── IQualityScoreService ──────────────────────────────────────────────

        /// <inheritdoc />
        public QualityScoreResult Compute(int totalElements, List<RuleResult> results)
        {
            // The absence of rules is passed as null, which later selects the two-argument
            // overload on the local service.
            return ComputeInternal(totalElements, results, null);
        }

        /// <inheritdoc />
        public QualityScoreResult Compute(int totalElements, List<RuleResult> results, List<RuleDefinition> rules)
        {
            return ComputeInternal(totalElements, results, rules);
        }

        // ── Orchestration ────────────────────────────────────────────────────

        /// <summary>
        /// Logique commune : sélectionne la cible puis délègue.
        /// </summary>
        private QualityScoreResult ComputeInternal(
            int totalElements,
            List<RuleResult> results,
            List<RuleDefinition> rules)
        {
            if (!ShouldUseServer())
            {
                _logger.Info("[HybridScore] Routage LOCAL (feature flag off ou licence sans accès serveur)");
                return LocalCompute(totalElements, results, rules);
            }

            try
            {
                _logger.Info("[HybridScore] Routage SERVEUR — scoring qualité déporté");

                // Blocks the calling thread until the server task completes, because Compute is
                // synchronous. Any fault raised by the task reaches the catch below and falls back
                // to local scoring.
                var serverResponse = _serverService.ComputeScoreAsync(totalElements, results)
                    .GetAwaiter()
                    .GetResult();

                // A null response is treated like a failure. The local result is returned without
                // any server-derived fields.
                if (serverResponse == null)
                {
                    _logger.Warning("[HybridScore] Réponse serveur nulle — fallback local");
                    return LocalCompute(totalElements, results, rules);
                }

                // Conversion ScoreComputeResult → QualityScoreResult
                // (label et couleur ne sont pas calculés côté serveur — on les dérive ici)
                var mapped = MapToResult(serverResponse);

                // CategoryBreakdowns : recalcul local pour conserver le breakdown
                // (le serveur ne renvoie pas cette granularité).
                var localResult = LocalCompute(totalElements, results, rules);
                // The mapped result keeps whatever default CategoryBreakdowns QualityScoreResult
                // has when the local computation returns null or has no breakdown.
                if (localResult != null && localResult.CategoryBreakdowns != null)
                {
                    mapped.CategoryBreakdowns = localResult.CategoryBreakdowns;
                }

                return mapped;
            }
            catch (Exception ex)
            {
                // Every exception is swallowed here, including failures inside MapToResult or the
                // breakdown recomputation, so this method never surfaces a server error to the
                // caller.
                _logger.Warning($"[HybridScore] Échec serveur : {ex.Message} — fallback local");
                return LocalCompute(totalElements, results, rules);
            }
        }

        /// <summary>
        /// Délégue à QualityScoreService local — choisit la surcharge selon la disponibilité des rules.
        /// </summary>
        private QualityScoreResult LocalCompute(
            int totalElements,
            List<RuleResult> results,
            List<RuleDefinition> rules)
        {
            // Null rules selects the overload without rules. An empty list is not null, so it goes
            // to the three-argument overload.
            if (rules == null)
            {
                return _localFallback.Compute(totalElements, results);
            }
            else
            {
                return _localFallback.Compute(totalElements, results, rules);
            }
        }

        /// <summary>
        /// Vérifie que le routage serveur est actif.
        /// </summary>
        private bool ShouldUseServer()
        {
            // The flag is checked before the licence, so a disabled flag never queries the licence
            // manager.
            if (!_featureFlag.IsServerComputeEnabled) return false;
            if (_licenseManager == null) return false;
            if (!_licenseManager.IsLicenseReady) return false;
            // Scoring requires "AdvancedAnalytics". The rule engine checks "CustomRules" instead,
            // so the two services can route differently under the same licence.
            return _licenseManager.CheckFeatureAccess("AdvancedAnalytics");
        }

        /// <summary>
        /// Mappe ScoreComputeResult → QualityScoreResult. Label/Color dérivés du pourcentage.
        /// </summary>
        private static QualityScoreResult MapToResult(ScoreComputeResult r)
        {
            // The value is rounded to one decimal before banding, so 89.96 becomes 90.0 and lands
            // in "Excellent". Raw 89.94 becomes 89.9 and is "Bon".
            double score = Math.Round(r.Percentage, 1);

            string label;
            string color;
            // The bands are inclusive lower bounds: 90 and above, then 75, then 50, with
            // everything below that as "Faible". A negative or NaN percentage falls through to
            // "Faible".
            if (score >= 90) { label = "Excellent"; color = "#FF0E925E"; }
            else if (score >= 75) { label = "Bon"; color = "#FF2D6FA8"; }
            else if (score >= 50) { label = "Moyen"; color = "#FFE86F25"; }
            else { label = "Faible"; color = "#FFD13340"; }

            return new QualityScoreResult
            {
                Score = score,
                Label = label,
                Color = color,
            };
        }
    }
}
