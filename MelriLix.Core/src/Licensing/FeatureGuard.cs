using System.Threading.Tasks;
using MelriLix.Core.Abstractions;
using MelriLix.Core.Configuration;
using MelriLix.Core.Exceptions;
using MelriLix.Core.Localization;

namespace MelriLix.Core.Licensing
{
    /// <summary>
    /// Contrôle d'accès aux fonctionnalités premium.
    /// Applique une défense en profondeur :
    ///   1) Jeton de licence local (HMAC anti-altération) — validation rapide
    ///   2) Jeton de fonctionnalité signé côté serveur (HMAC unique par session) — optionnel
    ///
    /// L'autorisation serveur est activée via la configuration
    /// (<c>Security.RequireServerFeatureAuth</c>). En l'absence de jeton serveur
    /// valide, les fonctionnalités premium sont refusées (mode dégradé).
    /// </summary>
    public class FeatureGuard
    {
        private readonly ILicenseManager _licenseManager;
        private readonly IFeatureAuthorizationProvider _authProvider;
        private readonly IConfigurationManager _configManager;
        private readonly ILogger _logger;

        public FeatureGuard(
            ILicenseManager licenseManager,
            IFeatureAuthorizationProvider authProvider,
            IConfigurationManager configManager,
            ILogger logger)
        {
            _licenseManager = licenseManager;
            _authProvider = authProvider;
            _configManager = configManager;
            _logger = logger;
        }

        /// <summary>
        /// Vérifie l'accès à une fonctionnalité en appliquant tour à tour :
        ///  - Débogueur détecté → avertissement journalisé
        ///  - Licence locale (<see cref="ILicenseManager.CheckFeatureAccess"/>)
        ///  - Quota d'éléments IFC (<paramref name="elementCount"/> optionnel, 0 = non vérifié)
        ///  - Optionnel : Jeton serveur signé HMAC (si configuré)
        /// </summary>
        /// <param name="featureName">Nom de la fonctionnalité premium.</param>
        /// <param name="elementCount">
        /// Nombre d'éléments du projet à traiter (IFC/Revit). 0 pour ignorer le contrôle de quota.
        /// </param>
        /// <exception cref="FeatureAccessDeniedException">Accès refusé.</exception>
        public async Task RequireAsync(string featureName, int elementCount = 0)
        {
            // 0. Débogueur : log d'alerte, la vérification de sécurité sera faite en dessous
            if (AntiDebugGuard.IsDebuggerAttached())
            {
                _logger.Warning($"FeatureGuard: débogueur détecté durant l'autorisation de '{featureName}'.");
            }

            // 1. Validation locale (rapide)
            if (!_licenseManager.CheckFeatureAccess(featureName))
            {
                _logger.Warning($"FeatureGuard: accès local refusé pour '{featureName}'.");
                throw new FeatureAccessDeniedException(
                    featureName,
                    FeatureDenialReason.LocalLicense,
                    LocalizationService.Format("License_FeatureAccessDenied", featureName));
            }

            // 2. Contrôle du quota d'éléments (local, pool de licences)
            if (elementCount > 0 && _licenseManager.WouldExceedQuota(elementCount))
            {
                _logger.Warning($"FeatureGuard: quota dépassé pour '{featureName}' ({elementCount} éléments).");
                throw new FeatureAccessDeniedException(
                    featureName,
                    FeatureDenialReason.QuotaExceeded,
                    LocalizationService.Format("License_FeatureQuotaExceeded", featureName, elementCount));
            }

            // 3. Validation serveur signée (si activée)
            if (!IsServerAuthRequired())
            {
                return;
            }

            // ConfigureAwait(false) avoids resuming on the caller's UI context, so a host that
            // blocks on this task does not deadlock.
            var signedToken = await _authProvider.RequestFeatureTokenOrNull(featureName).ConfigureAwait(false);
            // A null token covers both an unreachable server and a refused request. Either way the
            // feature is denied with the reason ServerUnreachable.
            if (signedToken == null)
            {
                _logger.Warning($"FeatureGuard: aucun jeton serveur valide pour '{featureName}' — accès refusé (mode dégradé).");
                throw new FeatureAccessDeniedException(
                    featureName,
                    FeatureDenialReason.ServerUnreachable,
                    LocalizationService.Format("License_FeatureServerUnreachable", featureName));
            }

            _logger.Info($"FeatureGuard: accès '{featureName}' autorisé (jeton serveur vérifié).");
        }

        private bool IsServerAuthRequired()
        {
            // A missing or failing configuration turns server authorisation off, and access then
            // rests on the local checks alone.
            try
            {
                var settings = _configManager.GetSettings();
                var security = settings?.Security;
                if (security == null) return false;
                return security.RequireServerFeatureAuth;
            }
            catch
            {
                return false;
            }
        }
    }
}
