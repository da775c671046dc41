using MelriLix.Core.Abstractions;
using MelriLix.Core.Licensing;

namespace MelriLix.Tests;

/// <summary>Licence double of the tests: state set by each test, never by the program.</summary>
public sealed class TestLicenseManager : ILicenseManager
{
    public TestLicenseManager(LicenseType type = LicenseType.Professional, bool valid = true, params string[] deniedFeatures)
    {
        CurrentLicense = new LicenseInfo
        {
            Type = type,
            Status = valid ? LicenseStatus.Valid : LicenseStatus.Expired,
            ExpirationDate = valid ? DateTime.UtcNow.AddDays(30) : DateTime.UtcNow.AddDays(-1),
            MaxElements = 1_000_000
        };
        DeniedFeatures = new HashSet<string>(deniedFeatures);
    }

    public HashSet<string> DeniedFeatures { get; }
    public long Remaining { get; set; } = 1_000_000;
    public LicenseInfo CurrentLicense { get; }
    public bool IsLicenseReady => true;
    public event EventHandler? LicenseStateChanged { add { } remove { } }
    public Task<LicenseInfo> ValidateLicenseAsync(string licenseKey) => Task.FromResult(CurrentLicense);
    public Task<bool> ActivateLicenseAsync(string licenseKey, string email, string name) => Task.FromResult(false);
    public Task<bool> CheckForUpdatesAsync() => Task.FromResult(false);
    /// <summary>Trial and Personal are refused the advanced features, as LicenseManager decides.</summary>
    public bool CheckFeatureAccess(string featureName) => CurrentLicense.IsValid && !DeniedFeatures.Contains(featureName)
        && !(CurrentLicense.Type is LicenseType.Trial or LicenseType.Personal && AdvancedFeatures.IsAdvanced(featureName));
    public bool CanProcessProject(int elementCount) => CurrentLicense.IsValid;
    public void ResetToTrial() { }
    public bool HasTrialBeenUsed() => true;
    public Task<bool> RefreshLicenseAsync() => Task.FromResult(false);
    public Task StartDeferredValidationAsync() => Task.CompletedTask;
    public void RecordElementsProcessed(int count) => Remaining -= count;
    public long GetElementsProcessed() => 0;
    public long GetElementsRemaining() => Remaining;
    public bool WouldExceedQuota(int count) => count > Remaining;
}

public sealed class TestLogger : ILogger
{
    public List<string> Lines { get; } = new();
    public void Info(string message) => Lines.Add("INFO " + message);
    public void Warning(string message) => Lines.Add("WARN " + message);
    public void Error(string message, Exception? ex = null) => Lines.Add("ERROR " + message);
    public void Debug(string message) => Lines.Add("DEBUG " + message);
}
