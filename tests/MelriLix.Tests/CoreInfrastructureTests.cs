using MelriLix.Core.Configuration;
using MelriLix.Core.Licensing;
using MelriLix.Core.Services.Security;

namespace MelriLix.Tests;

public class CoreInfrastructureTests
{
    [Fact]
    public void SettingsAreSavedAndReadBackWithoutGrowingTheirLists()
    {
        var saved = new ConfigurationManager();
        var settings = saved.GetSettings();
        Assert.Same(settings, saved.GetSettings());
        settings.UI.Language = "en-US";
        var formats = settings.Export.Formats.Count;
        saved.SaveSettings(settings);

        var reread = new ConfigurationManager().GetSettings();
        Assert.Equal("en-US", reread.UI.Language);
        Assert.Equal(formats, reread.Export.Formats.Count);
    }

    [Fact]
    public void ExecutorRefusesAFeatureTheLicenceDeniesAndRunsAnAllowedOne()
    {
        var denied = new SecuredFeatureExecutor(new TestLicenseManager(LicenseType.Trial));
        var ran = false;
        Assert.Throws<LicenseNotValidException>(() => denied.Execute("Dashboard", 10, () => ran = true));
        Assert.False(ran);

        var quota = new SecuredFeatureExecutor(new TestLicenseManager { Remaining = 5 });
        Assert.Throws<LicenseNotValidException>(() => quota.Execute("Dashboard", 10, () => true));

        var allowed = new SecuredFeatureExecutor(new TestLicenseManager());
        Assert.Equal(42, allowed.Execute("Dashboard", 10, () => 42));
    }
}
