using System.Runtime.CompilerServices;
using MelriLix.Bootstrapper;
using MelriLix.Core.Abstractions;
using MelriLix.Core.Configuration;
using MelriLix.Core.Licensing;
using MelriLix.Core.Models;
using MelriLix.Ifc;
using Microsoft.Extensions.DependencyInjection;

namespace MelriLix.Tests;

public class IfcModelTests
{
    public static string DataFile(string name, [CallerFilePath] string here = "") => Path.Combine(Path.GetDirectoryName(here)!, "Data", name);

    private static ServiceProvider Container(ILicenseManager licence)
    {
        var services = new ServiceCollection().AddCoreServices().AddIfc();
        services.AddSingleton(licence);
        return services.BuildServiceProvider();
    }

    [Fact]
    public async Task MillimetreUnitsAreConvertedToMetres()
    {
        using var services = Container(new TestLicenseManager());
        var elements = await services.GetRequiredService<IModelService>().LoadModelAsync(DataFile("sample_mm_ifc2x3.ifc"));

        Assert.Equal(5.0, elements.OfType<Wall>().Single().Length, 6);
        Assert.Equal(0.9, elements.OfType<Door>().Single().Width, 6);
    }

    [Fact]
    public async Task TheValidatorFindsTheSavedProfilesCategoriesAndFlagsTheDefects()
    {
        using var services = Container(new TestLicenseManager());
        var validator = services.GetRequiredService<IIfcValidator>();

        // Catégories attendues d'un profil enregistré par SettingsWindow : la dalle compte pour "Floors" comme pour "Slabs"
        var good = await validator.ValidateAsync(DataFile("sample.ifc"), new IfcValidationOptions { ExpectedCategories = new ValidationOptionsSettings().ExpectedCategories });
        var categories = good.Checks.Single(c => c.CheckId == "CAT");
        Assert.True(categories.IsValid, categories.Message);

        var bad = await validator.ValidateAsync(DataFile("defects.ifc"));
        var failed = bad.Checks.Where(c => !c.IsValid).Select(c => c.CheckId).ToList();
        Assert.Contains("IFC_SPATIAL", failed);
        Assert.Contains("PROXY", failed);
        Assert.Contains("IFC_OPENING", failed);
        Assert.Contains("PARAM_WALLS", failed);
    }

    [Fact]
    public async Task AMissingFileAndANonIfcFileGiveTheFileAndErrChecks()
    {
        using var services = Container(new TestLicenseManager());
        var validator = services.GetRequiredService<IIfcValidator>();

        var missing = await validator.ValidateAsync(Path.Combine(TestEnvironment.NewTempDir(), "absent.ifc"));
        Assert.Equal("FILE", Assert.Single(missing.Checks).CheckId);
        Assert.False(missing.IsFullyValid);

        var text = Path.Combine(TestEnvironment.NewTempDir(), "notes.ifc");
        File.WriteAllText(text, "ceci n'est pas un fichier STEP");
        var notIfc = await validator.ValidateAsync(text);
        Assert.Equal("ERR", Assert.Single(notIfc.Checks).CheckId);
    }

    [Fact]
    public async Task AnExpiredLicenceStopsTheExtraction()
    {
        using var services = Container(new TestLicenseManager(valid: false));
        await Assert.ThrowsAsync<LicenseNotValidException>(() => services.GetRequiredService<IModelService>().LoadModelAsync(DataFile("sample.ifc")));
    }
}
