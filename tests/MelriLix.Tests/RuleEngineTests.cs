using MelriLix.Core.Licensing;
using MelriLix.Core.Models;
using MelriLix.Core.Rules;
using MelriLix.Core.Services;

namespace MelriLix.Tests;

public class RuleEngineTests
{
    private static readonly List<BimElement> Elements = new()
    {
        new Wall { Id = "W1", Category = "Walls", Name = "Mur 1", Thickness = 0.20, Area = 10 },
        new Wall { Id = "W2", Category = "Walls", Name = "Mur 2", Thickness = 0.05, Area = 6 },
        new Door { Id = "D1", Category = "Doors", Name = "Porte", Width = 0.9 }
    };

    [Fact]
    public async Task AnInvalidLicenceStopsTheEngine()
    {
        var engine = new RuleEngine(null, new TestLogger(), new TestLicenseManager(valid: false));
        await Assert.ThrowsAsync<LicenseNotValidException>(() => engine.ExecuteQCRulesAsync(Elements, new List<RuleDefinition>()));
    }
}
