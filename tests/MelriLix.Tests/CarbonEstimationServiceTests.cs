using MelriLix.Core.Models;
using MelriLix.Core.Services;
using Newtonsoft.Json;

namespace MelriLix.Tests;

public class CarbonEstimationServiceTests
{
    [Fact]
    public void ConcreteSlabAndTimberWallGiveLinesLotsAndTotalsThatAddUp()
    {
        var elements = new List<BimElement>
        {
            new Slab { Id = "S1", Category = "Floors", Material = "Béton armé", Volume = 10, Area = 50, Thickness = 0.2 },
            new Wall { Id = "W1", Category = "Walls", Material = "Bois lamellé", Function = "Interior", Volume = 2, Area = 10 }
        };
        var defaults = CarbonEstimationService.GetDefaultEmissionFactors();
        var concrete = defaults.Single(f => f.MaterialKeyword == "beton arme");
        var timber = defaults.Single(f => f.MaterialKeyword == "bois");

        var report = new CarbonEstimationService(new TestLogger()).EstimateCarbon(elements, 100, "model.ifc",
            new CarbonEstimationOptions { BuildingType = Re2020BuildingType.Bureau });

        Assert.Equal(2, report.Lines.Count);
        var slabLine = report.Lines.Single(l => l.Category == "Floors");
        Assert.Equal(concrete.FdesReference, slabLine.FdesReference); // « béton armé » l'emporte sur « béton »
        Assert.Equal("m³", slabLine.Unit);
        Assert.Equal(10 * concrete.CarbonPerUnit, slabLine.TotalCarbon, 6);
        Assert.Equal(2 * timber.CarbonPerUnit, report.Lines.Single(l => l.Category == "Walls").TotalCarbon, 6);

        var total = 10 * concrete.CarbonPerUnit + 2 * timber.CarbonPerUnit;
        Assert.Equal(total, report.TotalIcConstruction, 6);
        Assert.Equal(total / 100, report.TotalIcPerM2, 6);
        Assert.Equal(total, report.AcvTotals.Total, 6);
        // Dalle en superstructure, mur intérieur non porteur en cloisonnement.
        Assert.Equal(new[] { "Lot3", "Lot5" }, report.LotSummaries.Select(l => l.LotId));
        Assert.Equal(total, report.LotSummaries.Sum(l => l.TotalCarbon), 6);
        Assert.Equal(100, report.LotSummaries.Sum(l => l.PercentOfTotal), 6);
        Assert.Equal(total, report.LotAcvSummaries.Sum(l => l.AcvBreakdown.Total), 6);
        Assert.Equal(2, report.LotSummaries.Sum(l => l.ElementCount));

        Assert.Equal("Bureau", report.Compliance.BuildingType);
        Assert.Equal(920, report.RE2020Threshold);
        Assert.True(report.IsCompliant);
        Assert.Equal(920 - total / 100, report.ComplianceMargin, 6);
        Assert.Empty(report.Warnings);
    }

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
