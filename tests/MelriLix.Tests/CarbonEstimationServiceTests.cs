using MelriLix.Core.Models;
using MelriLix.Core.Services;
using Newtonsoft.Json;

namespace MelriLix.Tests;

public class CarbonEstimationServiceTests
{
    [Fact]
    public void CustomFactorsFileUnknownMaterialAndZeroAreaAreHandled()
    {
        var dir = Path.Combine(Path.GetTempPath(), "MelriLixCarbon_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        try
        {
            var path = Path.Combine(dir, "factors.json");
            File.WriteAllText(path, JsonConvert.SerializeObject(new List<CarbonEmissionFactor>
            {
                new() { MaterialKeyword = "ossature bois", FdesReference = "CUSTOM-OSB", CarbonPerUnit = 40, Unit = "kgCO2eq/m²" }
            }));
            var elements = new List<BimElement>
            {
                new Wall { Id = "W1", Category = "Walls", Material = "Ossature bois + Laine", Area = 12, Volume = 3 },
                new Wall { Id = "W2", Category = "Walls", Material = "Unobtainium", Area = 5, Volume = 1 }
            };

            var report = new CarbonEstimationService(new TestLogger()).EstimateCarbon(elements, 0, null,
                new CarbonEstimationOptions { CustomEmissionFactorsPath = path });

            // Facteur en m² : la quantité est la surface du mur ; le matériau dominant est la première couche.
            var line = Assert.Single(report.Lines);
            Assert.Equal("CUSTOM-OSB", line.FdesReference);
            Assert.Equal(12, line.Quantity);
            Assert.Equal(480, report.TotalIcConstruction, 6);
            Assert.Equal(480, line.AcvBreakdown.A1A3, 6); // sans ratios ACV, tout en A1-A3
            Assert.Contains(report.Warnings, w => w.Contains("Unobtainium"));
            Assert.Contains(report.Warnings, w => w.Contains("Surface de référence nulle"));
            Assert.Equal(0, report.TotalIcPerM2);
            Assert.False(report.IsCompliant);
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }
}
