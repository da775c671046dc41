/*
 * Wraps a local carbon estimator and, when configuration requires server-certified results, checks
 * the feature and then asks a compute gateway for the RE2020 result. If the configuration flag is
 * off or cannot be read, the local estimator's report is returned marked as not certified.
 * Otherwise a feature denial, a null server result, a gateway failure or any other exception from
 * the server step ends in BuildDegradedPreview. That method reruns the local estimator and records
 * the reason in DegradedReason and Warnings. Only a non-null server result mapped through
 * MapToReport comes back with IsServerCertified set to true.
 */
using System;
using MelriLix.Core.Abstractions;
using MelriLix.Core.Configuration;
using MelriLix.Core.Exceptions;
using MelriLix.Core.Licensing;
using MelriLix.Core.Localization;
using MelriLix.Core.Models;
using Newtonsoft.Json;

namespace MelriLix.Core.Services
{
    /// <summary>
    /// Décorateur d'application : revalide la feature serveur RE2020 avant le calcul Carbon.
    /// Fail-closed : aucun marqueur local ne conditionne le déclenchement.
    /// </summary>
    public class SecuredCarbonEstimationService : ICarbonEstimationService
    {
        /// <summary>
        /// Feature name checked by FeatureGuard.RequireAsync and inserted into the localized
        /// degraded-reason message.
        /// </summary>
        public const string FeatureName = "CarbonRE2020";
        /// <summary>
        /// Operation name that RunServerCarbon sends to the compute gateway.
        /// </summary>
        public const string ComputeOperation = "carbon";

        /// <summary>
        /// Local estimator used both on the unrestricted path and for every degraded preview.
        /// </summary>
        private readonly ICarbonEstimationService _localInner;
        private readonly IComputeGateway _computeGateway;
        private readonly FeatureGuard _featureGuard;
        private readonly ILicenseManager _licenseManager;
        private readonly IConfigurationManager _configManager;
        private readonly ILogger _logger;

        public SecuredCarbonEstimationService(
            ICarbonEstimationService localInner,
            IComputeGateway computeGateway,
            FeatureGuard featureGuard,
            ILicenseManager licenseManager,
            IConfigurationManager configManager,
            ILogger logger)
        {
            // Every dependency is required, so a null argument fails here rather than at the first
            // estimate.
            _localInner     = localInner     ?? throw new ArgumentNullException(nameof(localInner));
            _computeGateway = computeGateway ?? throw new ArgumentNullException(nameof(computeGateway));
            _featureGuard   = featureGuard   ?? throw new ArgumentNullException(nameof(featureGuard));
            _licenseManager = licenseManager ?? throw new ArgumentNullException(nameof(licenseManager));
            _configManager  = configManager  ?? throw new ArgumentNullException(nameof(configManager));
            _logger         = logger         ?? throw new ArgumentNullException(nameof(logger));
        }

        // ── ICarbonEstimationService ──────────────────────────────────────────

        public CarbonEstimationReport EstimateCarbon(
            System.Collections.Generic.List<BimElement> elements,
            double referenceAreaM2,
            string modelPath)
        {
            // Delegates with default options, so both overloads follow the same gating path.
            return EstimateCarbon(elements, referenceAreaM2, modelPath, new CarbonEstimationOptions());
        }

        public CarbonEstimationReport EstimateCarbon(
            System.Collections.Generic.List<BimElement> elements,
            double                                         referenceAreaM2,
            string                                         modelPath,
            CarbonEstimationOptions                        options)
        {
            // Null options are replaced here, so RunServerCarbon and MapToReport can read
            // BuildingType and ReferenceAreaType without null checks.
            options = options ?? new CarbonEstimationOptions();

            // Si le mode "Calcul certifié serveur" est désactivé, le calcul local est
            // la référence autorisée. Le marqueur serveur ne doit pas devenir bloquant.
            if (!IsServerCarbonRequired())
            {
                // The local result is returned even when null; a non-null report has
                // IsServerCertified cleared, so a flag set by the inner service is not passed on.
                CarbonEstimationReport local = _localInner.EstimateCarbon(
                    elements, referenceAreaM2, modelPath, options);

                if (local != null)
                    local.IsServerCertified = false;

                return local;
            }

            // ── 1. Revalidation FeatureGuard ──────────────────────────────────
            try
            {
                // A null element list counts as zero, and that count is the quantity handed to the
                // guard.
                int elementCount = elements?.Count ?? 0;
                // Blocks on the async guard. Only FeatureAccessDeniedException is handled here, so
                // any other exception from the guard propagates to the caller.
                _featureGuard.RequireAsync(FeatureName, elementCount).GetAwaiter().GetResult();
            }
            catch (FeatureAccessDeniedException ex)
            {
                _logger.Warning($"[SecuredCarbon] Accès refusé : {ex.Message}");
                // The denial message itself becomes the degraded reason, whereas the server
                // failures below share one localized message.
                return BuildDegradedPreview(elements, referenceAreaM2, modelPath, options, ex.Message);
            }

            // ── 2. Tentative de calcul serveur RE2020 (EN21/BT-01 + EnergieSim) ──
            try
            {
                // A null result means the gateway returned nothing usable: either no run result or
                // empty result JSON.
                CarbonResult serverResult = RunServerCarbon(elements, referenceAreaM2, options);

                if (serverResult == null)
                {
                    _logger.Warning("[SecuredCarbon] Résultat serveur null — mode dégradé.");
                    return BuildDegradedPreview(elements, referenceAreaM2, modelPath, options,
                        LocalizationService.Format("Carbon_ServerUnavailablePreview", FeatureName));
                }

                // Mapping runs inside the try, so an exception thrown while mapping also ends in
                // the generic handler and yields a degraded preview.
                CarbonEstimationReport report = MapToReport(serverResult, modelPath, options);
                // Both flags are set after mapping because MapToReport builds a fresh report
                // without them.
                report.IsServerCertified  = true;
                report.DegradedReason     = null;

                // The per-m² value is logged with no decimals (F0), so 640.6 is logged as 641.
                _logger.Info(
                    $"[SecuredCarbon] RE2020 certifié serveur : " +
                    $"Ic/m²={report.TotalIcPerM2:F0}, conforme={report.IsCompliant}");
                return report;
            }
            catch (ComputeGatewayException ex)
            {
                // Gateway failures are logged as warnings rather than errors and produce the same
                // localized reason as a null result.
                _logger.Warning($"[SecuredCarbon] Échec passerelle de calcul : {ex.Message} — mode dégradé.");
                return BuildDegradedPreview(elements, referenceAreaM2, modelPath, options,
                    LocalizationService.Format("Carbon_ServerUnavailablePreview", FeatureName));
            }
            catch (Exception ex)
            {
                // This catch-all means the server step never throws to the caller; the exception
                // object is passed to the Error log along with its message.
                _logger.Error($"[SecuredCarbon] Erreur inattendue : {ex.Message}", ex);
                return BuildDegradedPreview(elements, referenceAreaM2, modelPath, options,
                    LocalizationService.Format("Carbon_ServerUnavailablePreview", FeatureName));
            }
        }

        // ── Méthodes privées ──────────────────────────────────────────────────

        /// <summary>
        /// Envoie les éléments BIM au serveur compute via passerelle attestée.
        /// Le résultat porte les valeurs officielles EN21 / BT-01.
        /// </summary>
        private CarbonResult RunServerCarbon(
            System.Collections.Generic.List<BimElement> elements,
            double referenceAreaM2,
            CarbonEstimationOptions options)
        {
            // The enum member name is sent as text, not its numeric value.
            string buildingType = options.BuildingType.ToString();

            // These property names are the field names the gateway receives; a null element list
            // is sent as an empty array rather than as null.
            string payloadJson = JsonConvert.SerializeObject(new
            {
                Elements           = elements ?? new System.Collections.Generic.List<BimElement>(),
                BuildingType       = buildingType,
                ReferenceArea      = referenceAreaM2,
                ReferenceAreaType  = options.ReferenceAreaType.ToString(),
                IcEnergieKwhPerM2  = options.IcEnergieKwhPerM2,
                EnergyMixFactor    = options.EnergyMixFactor
            });

            // The call is waited on synchronously, with no feature token and no cancellation.
            ComputeRunResult runResult = _computeGateway.RunAsync(
                ComputeOperation,
                payloadJson,
                featureToken: null,
                cancellationToken: default
            ).ConfigureAwait(false).GetAwaiter().GetResult();

            // A missing run result or empty ResultJson returns null, so the caller takes the
            // degraded path instead of deserializing.
            if (runResult == null || string.IsNullOrEmpty(runResult.ResultJson))
                return null;

            // Deserialization errors are not caught here; they reach the generic catch in
            // EstimateCarbon.
            return JsonConvert.DeserializeObject<CarbonResult>(runResult.ResultJson);
        }

        /// <summary>
        /// Construit un rapport RE2020 local de preview (non certifié).
        /// Les lots calculés localement sont conservés, mais ne constituent pas
        /// une attestation serveur opposable.
        /// </summary>
        private CarbonEstimationReport BuildDegradedPreview(
            System.Collections.Generic.List<BimElement> elements,
            double                                      referenceAreaM2,
            string                                      modelPath,
            CarbonEstimationOptions                     options,
            string                                      reason)
        {
            // The local estimator runs with the same inputs and options as the server attempt.
            CarbonEstimationReport localPreview = _localInner.EstimateCarbon(
                elements, referenceAreaM2, modelPath, options);

            if (localPreview == null)
            {
                // When the local estimator yields nothing, a report holding only the model path is
                // built, so callers still receive the flags and the warning.
                localPreview = new CarbonEstimationReport { ModelPath = modelPath };
            }

            localPreview.IsServerCertified = false;
            localPreview.DegradedReason     = reason;
            // The Warnings list is created on demand, so the reason is always appended as the last
            // entry.
            if (localPreview.Warnings == null)
                localPreview.Warnings = new System.Collections.Generic.List<string>();
            localPreview.Warnings.Add(reason);

            return localPreview;
        }

        /// <summary>
        /// Lit le flag de configuration <c>Security.RequireServerCarbon</c>.
        /// Retourne <c>false</c> si la section est absente (déploiement permissif).
        /// </summary>
        private bool IsServerCarbonRequired()
        {
            try
            {
                // A missing settings object or Security section yields false. Any exception while
                // reading configuration is swallowed and also yields false, which sends the call
                // to the uncertified local path.
                return _configManager.GetSettings()?.Security?.RequireServerCarbon ?? false;
            }
            catch { return false; }
        }

        /// <summary>
        /// Convertit un CarbonResult (DTO serveur) en CarbonEstimationReport complet.
        /// </summary>
        private static CarbonEstimationReport MapToReport(
            CarbonResult            r,
            string                  modelPath,
            CarbonEstimationOptions options)
        {
            // The server's reference-area type wins unless it is NonSpecifie; in that case the
            // caller's option is used, and NonSpecifie is kept only if both are unspecified.
            ReferenceAreaType reference = r.ReferenceAreaType != ReferenceAreaType.NonSpecifie
                ? r.ReferenceAreaType
                : options?.ReferenceAreaType ?? ReferenceAreaType.NonSpecifie;

            // Null collections from the server become empty lists so consumers can iterate without
            // checks; scalar and object values such as AcvTotals and Compliance are copied as they
            // are.
            return new CarbonEstimationReport
            {
                ModelPath              = modelPath,
                TotalIcConstruction    = r.TotalIcConstruction,
                TotalIcPerM2           = r.TotalIcPerM2,
                TotalIcEnergie         = r.TotalIcEnergie,
                TotalIcEnergiePerM2    = r.TotalIcEnergiePerM2,
                ReferenceArea          = r.ReferenceArea,
                RE2020Threshold        = r.RE2020Threshold,
                IsCompliant            = r.IsCompliant,
                ComplianceMargin       = r.ComplianceMargin,
                TotalIcConstructionWithD = r.TotalIcConstructionWithD,
                ReferenceAreaType      = reference,
                Compliance             = r.Compliance,
                Lines                  = r.Lines ?? new System.Collections.Generic.List<CarbonLine>(),
                LotSummaries           = r.LotSummaries ?? new System.Collections.Generic.List<CarbonLotSummary>(),
                CategorySummaries      = r.CategorySummaries ?? new System.Collections.Generic.List<CarbonCategorySummary>(),
                LotAcvSummaries        = r.LotAcvSummaries ?? new System.Collections.Generic.List<CarbonLotAcvSummary>(),
                AcvTotals              = r.AcvTotals,
                Warnings               = r.Warnings ?? new System.Collections.Generic.List<string>()
            };
        }
    }
}
