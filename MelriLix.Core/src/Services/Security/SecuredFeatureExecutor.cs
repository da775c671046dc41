using System;
using System.Threading.Tasks;
using MelriLix.Core.Licensing;

namespace MelriLix.Core.Services.Security
{
    /// <summary>
    /// Exécute une fonctionnalité protégée après les vérifications locales de licence
    /// (accès à la fonctionnalité, puis quota quand des éléments sont traités).
    /// Aucun élément n'est comptabilisé ici : MainViewModel.RecordQuota s'en charge.
    /// </summary>
    public class SecuredFeatureExecutor
    {
        private readonly ILicenseManager _licenseManager;

        public SecuredFeatureExecutor(ILicenseManager licenseManager)
        {
            _licenseManager = licenseManager;
        }

        public T Execute<T>(string feature, int elementCount, Func<T> action)
        {
            EnsureAllowed(feature, elementCount);
            return action();
        }

        public Task<T> ExecuteAsync<T>(string feature, int elementCount, Func<Task<T>> action)
        {
            EnsureAllowed(feature, elementCount);
            return action();
        }

        private void EnsureAllowed(string feature, int elementCount)
        {
            LicenseGuard.EnsureFeatureAccess(_licenseManager, feature);
            if (elementCount > 0)
                LicenseGuard.EnsureElementQuota(_licenseManager, elementCount);
        }
    }
}
