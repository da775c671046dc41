using MelriLix.Core.Abstractions;
using MelriLix.Core.Models;

namespace MelriLix.Core.Licensing
{
    /// <summary>
    /// Static enforcement helper for license checks.
    /// Call EnsureValid() at the start of any premium operation to prevent execution with an invalid license.
    /// </summary>
    public static class LicenseGuard
    {
        /// <summary>
        /// Ensures that a valid license exists. Throws <see cref="LicenseNotValidException"/> if not.
        /// </summary>
        public static void EnsureValid(ILicenseManager licenseManager)
        {
            if (licenseManager == null)
            {
                throw new LicenseNotValidException("Le gestionnaire de licences n'est pas disponible.");
            }

            var current = licenseManager.CurrentLicense;
            if (current == null || !current.IsValid)
            {
                // The license's own validation message is used when there is one. Otherwise a
                // generic text is shown.
                throw new LicenseNotValidException(current?.ValidationMessage ?? "Licence invalide ou expirée.");
            }
        }

        /// <summary>
        /// Ensures that the current license allows access to a specific feature.
        /// </summary>
        public static void EnsureFeatureAccess(ILicenseManager licenseManager, string featureName)
        {
            // Each Ensure* method first checks that a license exists and is valid, so a null
            // manager or an invalid license throws before any feature or quota question is asked.
            EnsureValid(licenseManager);

            if (!licenseManager.CheckFeatureAccess(featureName))
            {
                throw new LicenseNotValidException($"Votre licence ne permet pas d'accéder à la fonctionnalité « {featureName} ».");
            }
        }

        /// <summary>
        /// Ensures that the current license allows processing the given number of elements (vérification du palier de licence).
        /// </summary>
        public static void EnsureElementCount(ILicenseManager licenseManager, int elementCount)
        {
            EnsureValid(licenseManager);

            // This checks the element count against the license tier. EnsureElementQuota checks it
            // against the remaining pool.
            if (!licenseManager.CanProcessProject(elementCount))
            {
                throw new LicenseNotValidException(
                    $"Votre licence ne permet pas de traiter {elementCount} éléments. Veuillez mettre à niveau.");
            }
        }

        /// <summary>
        /// Ensures that adding the given element count won't exceed the remaining license quota.
        /// </summary>
        public static void EnsureElementQuota(ILicenseManager licenseManager, int elementCount)
        {
            EnsureValid(licenseManager);

            if (licenseManager.WouldExceedQuota(elementCount))
            {
                // The remaining count is read only on failure, for the message. N0 formats it with
                // group separators, for example 12 500 or 12,500, depending on culture.
                long remaining = licenseManager.GetElementsRemaining();
                throw new LicenseNotValidException(
                    $"Quota d'éléments dépassé : {remaining:N0} élément(s) restant(s) sur votre licence. " +
                    $"Ce projet en contient {elementCount:N0}. Veuillez mettre à niveau.");
            }
        }

        /// <summary>
        /// Returns true if a valid license exists, without throwing.
        /// </summary>
        public static bool IsValid(ILicenseManager licenseManager)
        {
            // Unlike EnsureValid, this never throws. A null manager simply means "not valid".
            if (licenseManager == null)
                return false;

            var current = licenseManager.CurrentLicense;
            return current != null && current.IsValid;
        }

        /// <summary>
        /// Returns a human-readable status message about the current license state.
        /// </summary>
        public static string GetStatusMessage(ILicenseManager licenseManager)
        {
            if (licenseManager == null)
                return "Gestionnaire de licences non disponible.";

            var current = licenseManager.CurrentLicense;
            if (current == null)
                return "Aucune licence détectée.";

            if (current.IsValid)
                return $"Licence {current.Type} valide — {current.DaysRemaining} jour(s) restant(s).";

            // An invalid license without a message falls back to the same generic text as
            // EnsureValid.
            return current.ValidationMessage ?? "Licence invalide ou expirée.";
        }
    }

    /// <summary>
    /// Exception thrown when a license check fails.
    /// </summary>
    public class LicenseNotValidException : System.Exception
    {
        public LicenseNotValidException(string message) : base(message)
        {
        }

        public LicenseNotValidException(string message, System.Exception inner) : base(message, inner)
        {
        }
    }
}
