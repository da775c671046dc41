using ClosedXML.Excel;
using MelriLix.Core.Models;
using MelriLix.Core.Models.Thermal;
using MelriLix.Core.Services;
using PdfSharpCore.Pdf.IO;

namespace MelriLix.Tests;

public class ThermalDataExtractorTests
{
    private static List<BimElement> Model() => new()
    {
        new Wall { Id = "EXT", Category = "Walls", Function = "Exterior", Area = 20, Parameters = { ["ThermalTransmittance"] = 0.25 } },
        new Wall { Id = "INT", Category = "Walls", Function = "Interior", Area = 15, Parameters = { ["ThermalTransmittance"] = 2.0 } },
        new Wall { Id = "NOU", Category = "Walls", Function = "Exterior", Area = 8 },
        new Roof { Id = "R1", Category = "Roofs", Area = 100, Parameters = { ["ThermalTransmittance"] = "0.2" } },
        new Window { Id = "F1", Category = "Windows", Width = 1.2, Height = 1.5, Parameters = { ["ThermalTransmittance"] = 1.4 } },
        new MepElement { Id = "P1", Category = "rooms", Parameters = { ["Area"] = 40.0, ["Volume"] = 100.0 } },
        new MepElement { Id = "P2", Category = "rooms", Parameters = { ["Area"] = 20.0 } }
    };

    [Fact]
    public void EnvelopeElementsAreExtractedWithTheirUValuesAndInteriorWallsLeftOut()
    {
        var extractor = new ThermalDataExtractor(new TestLogger());

        var data = extractor.ExtractThermalData(Model());

        Assert.Equal(new[] { "EXT", "NOU", "R1", "F1" }, data.Select(d => d.ElementId));
        var wall = data.Single(d => d.ElementId == "EXT");
        Assert.Equal(0.25, wall.UValue);
        Assert.Equal(4.0, wall.ThermalResistance, 6);
        Assert.True(wall.HasValidThermalData);
        Assert.Equal(0.2, data.Single(d => d.ElementId == "R1").UValue);
        Assert.Equal(1.8, data.Single(d => d.ElementId == "F1").Area, 6);

        var missing = data.Single(d => d.ElementId == "NOU");
        Assert.False(missing.HasValidThermalData);
        Assert.Contains("U-Value", missing.MissingProperties);

        // Espace avec volume + espace sans volume (surface × 2,5 m).
        Assert.Equal(150, extractor.ExtractHeatedVolume(Model()), 6);
    }

    [Fact]
    public void ExcelAndPdfExportsOpenInTheirReaders()
    {
        var path = Path.Combine(Path.GetTempPath(), "MelriLixThermal_" + Guid.NewGuid().ToString("N") + ".xlsx");
        try
        {
            var data = new ThermalDataExtractor(new TestLogger()).ExtractThermalData(Model());
            var report = new ThermalAnalysisReport { Elements = data, RegulationProfile = "RE2020 H1", TotalEnvelopeArea = data.Sum(d => d.Area) };

            new ThermalReportGenerator(new TestLogger()).ExportToExcel(report, path);

            using var workbook = new XLWorkbook(path);
            var sheet = workbook.Worksheet("Éléments");
            Assert.Equal("EXT", sheet.Cell(2, 1).GetString());
            Assert.Equal(0.25, sheet.Cell(2, 4).GetDouble());
            Assert.Equal(data.Count + 1, sheet.LastRowUsed()!.RowNumber());

            new ThermalReportGenerator(new TestLogger()).ExportToPdf(report, Path.ChangeExtension(path, ".pdf"));
            using var pdf = PdfReader.Open(Path.ChangeExtension(path, ".pdf"), PdfDocumentOpenMode.Import);
            Assert.Equal(1, pdf.PageCount);
        }
        finally
        {
            File.Delete(path);
            File.Delete(Path.ChangeExtension(path, ".pdf"));
        }
    }
}
