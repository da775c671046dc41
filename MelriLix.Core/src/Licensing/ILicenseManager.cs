/*
 * Contract for license state and checks: validation, activation, update and refresh calls run
 * async, while feature access, project-size and quota checks are synchronous, and
 * LicenseStateChanged signals state changes.
 */
using System;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace MelriLix.Core.Licensing
{
    public interface ILicenseManager
    {
        LicenseInfo CurrentLicense { get; }
        bool IsLicenseReady { get; }
        event EventHandler LicenseStateChanged;

        Task<LicenseInfo> ValidateLicenseAsync(string licenseKey);
        Task<bool> ActivateLicenseAsync(string licenseKey, string email, string name);
        Task<bool> CheckForUpdatesAsync();

        bool CheckFeatureAccess(string featureName);
        bool CanProcessProject(int elementCount);

        void ResetToTrial();
        bool HasTrialBeenUsed();

        Task<bool> RefreshLicenseAsync();
        Task StartDeferredValidationAsync();

        /// <summary>
        /// Per-call counts are int, while processed and remaining totals are long.
        /// </summary>
        void RecordElementsProcessed(int count);
        long GetElementsProcessed();
        long GetElementsRemaining();
        bool WouldExceedQuota(int count);
    }
}
