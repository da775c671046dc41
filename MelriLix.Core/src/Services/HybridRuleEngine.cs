using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelriLix.Core.Abstractions;
using MelriLix.Core.Licensing;
using MelriLix.Core.Models;
using MelriLix.Core.Rules;

namespace MelriLix.Core.Services
{
    /// <summary>
    /// Orchestrateur hybride — décorateur du <see cref="RuleEngine"/> local avec
    /// routage serveur conditionnel pour les RuleSets identifiés et la licence avec accès <c>CustomRules</c>.
    /// </summary>
    /// <remarks>
    /// <para>
    /// <b>Contraintes structurelles</b> :
    /// <list type="bullet">
    /// <item><description>Zéro référence WPF — observé par Revit + Navisworks.</description></item>
    /// <item><description>Compatibilité .NET Framework 4.8 stricte — pas de C# 9+.</description></item>
    /// <item><description>Aucun async void — toutes les méthodes async sont async Task.</description></item>
    /// <item><description>Fallback systématique — aucune défaillance serveur ne bloque la validation.</description></item>
    /// </list>
    /// </para>
    /// <para>
    /// <b>Logique de routage</b> :
    /// <list type="number">
    /// <item><description>Feature flag <see cref="IServerComputeFeatureFlag"/> désactivé → LocalEngine.</description></item>
    /// <item><description>Licence sans accès <c>CustomRules</c> → LocalEngine.</description></item>
    /// <item><description>Aucune règle <c>RULESET:*</c> dans la liste → LocalEngine.</description></item>
    /// <item><description>Sinon → <see cref="IServerComputeService.EvaluateRulesAsync(List{BimElement}, List{string})"/> sur les RuleSets identifiés,
    /// LocalEngine sur les règles non-serveur restantes, fusion des résultats.</description></item>
    /// <item><description>Échec serveur → politique de repli.</description></item>
    /// </list>
    /// </para>
    /// </remarks>
    public class HybridRuleEngine : IRuleEngine
    {
        // ── Dépendances (injectées) ───────────────────────────────────────────

        private readonly RuleEngine _localFallback;
        private readonly IServerComputeService _serverService;
        private readonly ILicenseManager _licenseManager;
        private readonly ILogger _logger;
        private readonly IServerComputeFeatureFlag _featureFlag;

        // ── Constructeur ─────────────────────────────────────────────────────

        /// <summary>
        /// Initialise une nouvelle instance de <see cref="HybridRuleEngine"/>.
        /// </summary>
        /// <param name="localFallback">Moteur de règles local — fallback en cas d'échec serveur.</param>
        /// <param name="serverService">Service de calcul serveur.</param>
        /// <param name="licenseManager">Gestionnaire de licence — vérifie l'accès <c>CustomRules</c>.</param>
        /// <param name="logger">Interface de journalisation.</param>
        /// <param name="featureFlag">Drapeau d'activation du routage serveur.</param>
        public HybridRuleEngine(
            RuleEngine localFallback,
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

        // ── IRuleEngine ───────────────────────────────────────────────────────

        /// <inheritdoc />
        public Task<List<RuleResult>> ExecuteQuantitativeRulesAsync(
            List<BimElement> elements, List<RuleDefinition> rules)
        {
            return EvaluateAsync(elements, rules, RuleType.Quantitative);
        }

        /// <inheritdoc />
        public Task<List<RuleResult>> ExecuteQCRulesAsync(
            List<BimElement> elements, List<RuleDefinition> rules)
        {
            return EvaluateAsync(elements, rules, RuleType.QC);
        }

        /// <inheritdoc />
        public void AddDynamicRule(RuleDefinition rule)
        {
            // Pas de routage serveur pour la définition de règles (opération purement locale).
            _localFallback.AddDynamicRule(rule);
        }

        /// <inheritdoc />
        public void RemoveRule(string ruleId)
        {
            _localFallback.RemoveRule(ruleId);
        }

        /// <inheritdoc />
        public List<RuleDefinition> GetRules()
        {
            return _localFallback.GetRules();
        }

        // ── Orchestration ────────────────────────────────────────────────────

        private async Task<List<RuleResult>> EvaluateAsync(
            List<BimElement> elements,
            List<RuleDefinition> rules,
            RuleType type)
        {
            // 1. Anti-corruption : feature flag + licence en premier.
            if (!ShouldUseServer())
            {
                _logger.Info($"[HybridRules] Routage LOCAL (feature flag off ou plan < Professional)");
                return await LocalAsync(elements, rules, type).ConfigureAwait(false);
            }

            // 2. Identification des RuleSets "SERVER" dans la liste fournie.
            //    Convention : les services métier signalent ces RuleSets par RuleDefinition
            //    avec Id préfixé "RULESET:" (ex: "RULESET:Structural").
            var ruleSetIds = ExtractRuleSetIds(rules);
            // Rules without a "RULESET:" prefix, or with a null or empty Id, always stay local,
            // even when the server succeeds.
            var localRules = GetNonServerRules(rules);

            if (ruleSetIds.Count == 0)
            {
                // Aucun RuleSet serveur identifié — fonctionnement local pur.
                _logger.Info($"[HybridRules] Aucun RULESET:* — évaluation LOCALE complète");
                // Only the non-server rules are passed here. Since no RULESET entry exists in this
                // case, this equals the whole input apart from a null list, which becomes an empty
                // list.
                return await LocalAsync(elements, localRules, type).ConfigureAwait(false);
            }

            // 3. Routage serveur sur les RuleSets identifiés.
            var results = new List<RuleResult>();
            try
            {
                _logger.Info($"[HybridRules] Routage SERVEUR — RuleSets : {string.Join(",", ruleSetIds)}");
                // Only the set names without the prefix are sent, deduplicated case-sensitively.
                // For example, "RULESET:Carbon" and "RULESET:Carbon" produce one "Carbon".
                var serverResults = await _serverService.EvaluateRulesAsync(elements, ruleSetIds).ConfigureAwait(false);
                if (serverResults == null)
                {
                    // Réponse nulle = échec soft → politique de repli.
                    _logger.Warning("[HybridRules] Réponse serveur nulle — application de la politique de repli");
                    return await HandleServerFailureAsync(elements, ruleSetIds, localRules, type).ConfigureAwait(false);
                }
                // Server results come first, followed by local results, so callers see that order
                // in the merged list.
                results.AddRange(serverResults);
            }
            catch (Exception ex)
            {
                _logger.Warning($"[HybridRules] Échec serveur : {ex.Message} — application de la politique de repli");
                // A thrown exception and a null response both follow the same fallback policy.
                return await HandleServerFailureAsync(elements, ruleSetIds, localRules, type).ConfigureAwait(false);
            }

            // 4. Évaluation locale des règles non-serveur, fusion.
            if (localRules.Count > 0)
            {
                // The local evaluation runs outside the try block, so exceptions from the local
                // engine on the server path propagate to the caller instead of triggering the
                // fallback.
                var localResults = await LocalAsync(elements, localRules, type).ConfigureAwait(false);
                if (localResults != null)
                {
                    results.AddRange(localResults);
                }
            }

            return results;
        }

        /// <summary>
        /// Politique de repli RuleSets "SERVER" injoignables.
        /// </summary>
        /// <remarks>
        /// RuleSets IP-critiques (Structural, PMR, Charter, Carbon, RE2020, Custom) ne sont PAS
        /// recalculés localement. Repli = RuleResult.IsValid=false "Vérification indéterminée" + log Warning explicite.
        /// Les autres RuleSets sont évalués localement avec les règles non-serveur.
        /// </remarks>
        private async Task<List<RuleResult>> HandleServerFailureAsync(
            List<BimElement> elements,
            List<string> ruleSetIds,
            List<RuleDefinition> localRules,
            RuleType type)
        {
            var results = new List<RuleResult>();
            var safelyLocalRuleSetIds = new List<string>();

            foreach (var rsId in ruleSetIds)
            {
                // The lookup is case-insensitive, so "carbon" from "RULESET:carbon" is also
                // withheld from local evaluation.
                if (IpCriticalRuleSets.Contains(rsId))
                {
                    _logger.Warning($"[HybridRules] RuleSet IP-critique '{rsId}' non recalculé localement — résultat indéterminé");
                    // One placeholder result is produced per protected set. IsValid is false and
                    // no elements are listed, so it counts as a failure without blaming any
                    // specific element.
                    results.Add(new RuleResult
                    {
                        RuleId = $"RULESET:{rsId}",
                        IsValid = false,
                        Severity = SeverityLevel.Warning,
                        Message = "Vérification indéterminée : serveur de calcul injoignable. "
                                + "Ce contrôle nécessite une connexion et ne peut être évalué localement.",
                        FailedElementIds = new List<string>(),
                    });
                }
                else
                {
                    // Sets not in the protected list are handed to the local engine below, under
                    // their original prefixed Id.
                    safelyLocalRuleSetIds.Add(rsId);
                }
            }

            // Construire une liste de règles "locales de repli" = localRules + RULESET non-IP-critiques.
            var fallbackLocalRules = new List<RuleDefinition>(localRules ?? new List<RuleDefinition>());
            foreach (var rsId in safelyLocalRuleSetIds)
            {
                // The recreated definition has only its Id, in the form "RULESET:" plus the name,
                // with the name's original case kept. How the local engine treats such a bare
                // definition is decided by RuleEngine.
                fallbackLocalRules.Add(new RuleDefinition { Id = $"RULESET:{rsId}" });
            }

            // When every requested set is protected and there are no plain rules, the local engine
            // is not called. The result is then only the undetermined placeholders.
            if (fallbackLocalRules.Count > 0)
            {
                var localResults = await LocalAsync(elements, fallbackLocalRules, type).ConfigureAwait(false);
                if (localResults != null)
                {
                    results.AddRange(localResults);
                }
            }

            // Placeholders for protected sets come before any locally evaluated results.
            return results;
        }

        // RuleSets dont le calcul ne peut PAS être recopié localement (IP-critique non-distribuable).
        private static readonly HashSet<string> IpCriticalRuleSets = new HashSet<string>(
            StringComparer.OrdinalIgnoreCase)
        {
            "Structural", "PMR", "Charter", "Carbon", "RE2020", "Custom"
        };

        /// <summary>
        /// Évaluation locale via le <see cref="RuleEngine"/> sous-jacent.
        /// </summary>
        private Task<List<RuleResult>> LocalAsync(
            List<BimElement> elements,
            List<RuleDefinition> rules,
            RuleType type)
        {
            // Any type other than Quantitative is routed to QC evaluation.
            if (type == RuleType.Quantitative)
            {
                return _localFallback.ExecuteQuantitativeRulesAsync(elements, rules);
            }
            else
            {
                return _localFallback.ExecuteQCRulesAsync(elements, rules);
            }
        }

        /// <summary>
        /// Vérifie que le routage serveur est actif : flag + licence + accès CustomRules.
        /// </summary>
        private bool ShouldUseServer()
        {
            if (!_featureFlag.IsServerComputeEnabled) return false;
            if (_licenseManager == null) return false;
            if (!_licenseManager.IsLicenseReady) return false;
            // The server path is allowed only when the flag is on, the licence is ready and
            // CustomRules access is granted. Any failing condition means purely local evaluation.
            return _licenseManager.CheckFeatureAccess("CustomRules");
        }

        /// <summary>
        /// Extrait les IDs des RuleSets serveur (préfixe "RULESET:").
        /// </summary>
        private static List<string> ExtractRuleSetIds(List<RuleDefinition> rules)
        {
            // Null or empty input gives an empty list, which sends EvaluateAsync down the local
            // path.
            if (rules == null || rules.Count == 0) return new List<string>();
            // The prefix match ignores case, but Distinct uses the default case-sensitive
            // comparer, so "Carbon" and "carbon" both reach the server as separate sets.
            return rules
                .Where(r => !string.IsNullOrEmpty(r.Id) && r.Id.StartsWith("RULESET:", StringComparison.OrdinalIgnoreCase))
                .Select(r => r.Id.Substring("RULESET:".Length))
                .Distinct()
                .ToList();
        }

        /// <summary>
        /// Extrait les règles non-serveur (Id absent ou sans préfixe RULESET:).
        /// </summary>
        private static List<RuleDefinition> GetNonServerRules(List<RuleDefinition> rules)
        {
            // This is the exact complement of ExtractRuleSetIds's filter, so every definition goes
            // to one side only.
            if (rules == null || rules.Count == 0) return new List<RuleDefinition>();
            return rules
                .Where(r => string.IsNullOrEmpty(r.Id) || !r.Id.StartsWith("RULESET:", StringComparison.OrdinalIgnoreCase))
                .ToList();
        }
    }
}
