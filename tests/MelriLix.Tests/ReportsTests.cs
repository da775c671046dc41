using System.Text;
using System.Text.RegularExpressions;
using ClosedXML.Excel;
using MelriLix.Core.Abstractions;
using MelriLix.Core.Configuration;
using MelriLix.Core.Models;
using MelriLix.Core.Rules;
using MelriLix.Core.Services;
using Microsoft.Extensions.DependencyInjection;
using UglyToad.PdfPig;

namespace MelriLix.Tests;

/// <summary>
/// Exports of the Export command (IExportService = ExcelExporter, PdfExporter) and the rules
/// import/export of the Settings window, from the program's container; the written files are
/// opened and read back.
/// </summary>
public class ReportsTests
{
    /// <summary>W2 has no name (NAME, PARAM_WALLS fail), D1 no level (LEVEL fails).</summary>
    private static List<BimElement> SmallModel() => new()
    {
        new Wall { Id = "W1", Name = "Mur 1", Category = "Walls", Level = "RDC", Area = 12, Volume = 2.4, Thickness = 0.2 },
        new Wall { Id = "W2", Name = "", Category = "Walls", Level = "RDC", Area = 10, Volume = 2, Thickness = 0.2 },
        new Door { Id = "D1", Name = "Porte 1", Category = "Doors", Width = 0.9, Height = 2.1 }
    };

    private static List<RuleResult> QcResults() => new()
    {
        new RuleResult { RuleId = "WALL_THICK", IsValid = false, Severity = SeverityLevel.Blocking, Message = "Épaisseur; trop faible", FailedElementIds = { "W2" } },
        new RuleResult { RuleId = "DOOR_WIDTH", IsValid = true, Severity = SeverityLevel.Warning, Message = "OK" }
    };

    /// <summary>The container as App.OnStartup builds it, with the export's auto-open turned off (in memory only).</summary>
    private static ServiceProvider Services()
    {
        var services = ContainerTests.BuildProgramContainer();
        services.GetRequiredService<IConfigurationManager>().GetSettings().Export.AutoOpenAfterExport = false;
        return services;
    }

    /// <summary>Element counts per category, as MainViewModel.Export passes them.</summary>
    private static Dictionary<string, double> Counts(List<BimElement> elements)
        => elements.GroupBy(e => e.Category).ToDictionary(g => g.Key, g => (double)g.Count());

    /// <summary>PdfPig colle les chaînes dessinées séparément : on compare sans espaces.</summary>
    private static string Normalize(string text) => Regex.Replace(text, @"\s+", "");

    [Fact]
    public async Task ExcelExportWritesTheValidationQuantityAndQcSheets()
    {
        using var services = Services();
        var elements = SmallModel();
        var validation = services.GetRequiredService<IElementValidationService>().ValidateExtractedElements(elements, "IFC");
        Assert.Equal(new[] { "NAME", "PARAM_WALLS", "LEVEL" }, validation.Checks.Where(c => !c.IsValid).Select(c => c.CheckId));
        var path = Path.Combine(TestEnvironment.NewTempDir(), "rapport.xlsx");

        services.GetRequiredService<IExportService>().ExportToExcel(path, Counts(elements), QcResults(), validation);

        using var workbook = new XLWorkbook(path);
        Assert.Equal(new[] { "Validation IFC", "Quantitatif", "Contrôle Qualité" }, workbook.Worksheets.Select(w => w.Name));

        var val = workbook.Worksheet("Validation IFC");
        Assert.Equal("KO", val.Cell("B4").GetString());
        Assert.Equal(validation.PassedChecks, val.Cell("B5").GetValue<int>());
        Assert.Equal(3, val.Cell("B6").GetValue<int>());
        // Une ligne par contrôle à partir de la ligne 10, puis le détail des éléments en erreur.
        Assert.Equal(validation.Checks.Select(c => c.CheckId), Enumerable.Range(10, validation.TotalChecks).Select(r => val.Cell(r, 1).GetString()));
        var detailRows = val.RowsUsed().Where(r => r.Cell(2).GetString() is "W2" or "D1").Select(r => r.Cell(1).GetString() + "|" + r.Cell(2).GetString()).ToList();
        Assert.Equal(new[] { "Nommage des éléments|W2", "Paramètres Walls|W2", "Affectation aux niveaux|D1" }, detailRows);

        var quant = workbook.Worksheet("Quantitatif");
        Assert.Equal(("Walls", 2.0), (quant.Cell("B2").GetString(), quant.Cell("C2").GetDouble()));
        Assert.Equal(("Doors", 1.0), (quant.Cell("B3").GetString(), quant.Cell("C3").GetDouble()));

        var qc = workbook.Worksheet("Contrôle Qualité");
        Assert.Equal(new[] { "WALL_THICK", "ERREUR", "Blocking", "Épaisseur; trop faible", "W2" }, Enumerable.Range(1, 5).Select(c => qc.Cell(2, c).GetString()));
        Assert.Equal("OK", qc.Cell(3, 2).GetString());

        // Rapport complet : surfaces et volumes ont chacun leur total
        var quantities = new Dictionary<string, double> { ["Walls_Area"] = 22, ["Walls_Volume"] = 4.4, ["Floors_Area"] = 50 };
        var report = await services.GetRequiredService<IExportService>().GenerateReportAsync(new ExportData { Quantities = quantities, ProjectInfo = new ProjectInfo() }, ReportFormat.Excel);
        using var full = new XLWorkbook(report);
        var totals = full.Worksheet("Quantitatif");
        File.Delete(report);
        Assert.Equal(("TOTAL", "SUMIF(D4:D6,\"m²\",C4:C6)", "m²", "SUMIF(D4:D6,\"m³\",C4:C6)", "m³"),
            (totals.Cell(7, 1).GetString(), totals.Cell(7, 3).FormulaA1, totals.Cell(7, 4).GetString(), totals.Cell(8, 3).FormulaA1, totals.Cell(8, 4).GetString()));
    }

    [Fact]
    public void CsvExportWritesTheThreeTablesWithABomAndQuotesSemicolons()
    {
        using var services = Services();
        var elements = SmallModel();
        var validation = services.GetRequiredService<IElementValidationService>().ValidateExtractedElements(elements, "IFC");
        var path = Path.Combine(TestEnvironment.NewTempDir(), "rapport.csv");

        services.GetRequiredService<IExportService>().ExportToCsv(path, Counts(elements), QcResults(), validation);

        Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, File.ReadAllBytes(path).Take(3));
        var lines = File.ReadAllLines(path, Encoding.UTF8);
        Assert.Equal("Validation", lines[0]);
        Assert.Contains("NAME;Nommage des éléments;KO;1 élément(s) sans nom", lines);
        Assert.Equal(validation.TotalChecks, lines.Skip(2).TakeWhile(l => l != "").Count());
        Assert.Contains("Walls;Walls;2;", lines);
        Assert.Contains("Doors;Doors;1;", lines);
        Assert.Contains("WALL_THICK;ERREUR;Blocking;\"Épaisseur; trop faible\";W2", lines);
        Assert.Contains("DOOR_WIDTH;VALIDE;Warning;OK;", lines);
    }

    [Fact]
    public void PdfExportHoldsTheValidationHealthDashboardAndCorrectionPages()
    {
        using var services = Services();
        var elements = SmallModel();
        var qc = QcResults();
        var validation = services.GetRequiredService<IElementValidationService>().ValidateExtractedElements(elements, "IFC");
        var dashboard = services.GetRequiredService<ModelHealthDashboardService>().BuildDashboard(elements, validation, qc, null, "modele.ifc");
        var corrections = services.GetRequiredService<IAutoCorrectionService>().GenerateCorrections(validation, dashboard, elements, "modele.ifc");
        Assert.Equal(3, corrections.TotalSuggestions);
        var path = Path.Combine(TestEnvironment.NewTempDir(), "rapport.pdf");
        var project = new ProjectInfo { Name = "Projet Test", Analyst = "Testeur", Date = new DateTime(2024, 5, 2) };

        services.GetRequiredService<IExportService>().ExportToPdf(path, Counts(elements), qc, elements, project, validation, dashboard, corrections);

        using var pdf = PdfDocument.Open(path);
        var pages = pdf.GetPages().Select(p => Normalize(p.Text)).ToList();
        // Couverture, synthèse, tableau de bord (ses recommandations se poursuivent sur une page), quantitatif, QC,
        // validation, statistiques, éléments, corrections.
        var titles = new[]
        {
            "Synthèse — Indicateurs clés", "Dashboard santé du modèle", "Dashboard santé — Recommandations (suite)", "Récapitulatif quantitatif",
            "Résultats du contrôle qualité", "Validation IFC", "Statistiques par catégorie", "Liste des éléments",
            "Suggestions de correction automatique"
        };
        Assert.Equal(titles.Length + 1, pages.Count);
        Assert.Contains("ProjetTest", pages[0]);
        Assert.Contains("Élémentsanalysés:3", pages[0]);
        Assert.Equal(titles.Select(Normalize), pages.Skip(1).Select(p => titles.Select(Normalize).Single(t => p.StartsWith(t))));

        Assert.Contains(Normalize($"{dashboard.GlobalScore:F0}Score global /100 — {dashboard.GlobalLabel}"), pages[2]);
        Assert.All(dashboard.Recommendations.Skip(1), rec => Assert.Contains(Normalize($"{rec.Priority}{rec.Domain}"), pages[3]));
        Assert.Contains(Normalize($"OK : {validation.PassedChecks} | KO : 3"), pages[6]);
        Assert.Contains(Normalize("Nommage des éléments KO 1 élément(s) sans nom"), pages[6]);
        Assert.All(new[] { "W1", "W2", "D1" }, id => Assert.Contains(id, pages[8]));
        Assert.Contains(Normalize($"Suggestions : 3 | Éléments concernés : {corrections.TotalAffectedElements} | Scripts : 2"), pages[9]);

        // Surfaces, volumes et comptages : un total par unité
        var mixedPath = Path.Combine(TestEnvironment.NewTempDir(), "quantites.pdf");
        var quantities = new Dictionary<string, double> { ["Walls_Area"] = 22, ["Walls_Volume"] = 4.4, ["Doors_Count"] = 1, ["Floors_Area"] = 50 };
        services.GetRequiredService<IExportService>().ExportToPdf(mixedPath, quantities, qc, elements, project, null);
        using var mixed = PdfDocument.Open(mixedPath);
        Assert.Contains(Normalize($"TOTAL {72.0:N2} m² TOTAL {4.4:N2} m³ TOTAL {1.0:N2} unité"), Normalize(mixed.GetPage(3).Text));
    }

    [Fact]
    public void CarbonPdfHasCoverSynthesisLotsAndChartsPages()
    {
        using var services = Services();
        var elements = new List<BimElement>
        {
            new Slab { Id = "S1", Category = "Floors", Material = "Béton armé", Volume = 10, Area = 50, Thickness = 0.2 },
            new Wall { Id = "W1", Category = "Walls", Material = "Bois lamellé", Function = "Interior", Volume = 2, Area = 10 }
        };
        var carbon = services.GetRequiredService<CarbonEstimationService>().EstimateCarbon(elements, 100, "modele.ifc",
            new CarbonEstimationOptions { BuildingType = Re2020BuildingType.Bureau });
        var path = Path.Combine(TestEnvironment.NewTempDir(), "carbone.pdf");

        services.GetRequiredService<PdfExporter>().ExportCarbonReport(path, carbon, new ProjectInfo { Analyst = "Testeur" });

        using var pdf = PdfDocument.Open(path);
        var pages = pdf.GetPages().Select(p => Normalize(p.Text)).ToList();
        Assert.Equal(4, pages.Count);
        Assert.Contains("modele.ifc", pages[0]);
        Assert.Contains(Normalize($"Ic construction/m² {carbon.TotalIcPerM2:N1} kgCO2eq/m²"), pages[0]);
        Assert.Contains(Normalize(carbon.IsCompliant ? "Conformité 2022 CONFORME" : "Conformité 2022 NON CONFORME"), pages[0]);
        Assert.StartsWith(Normalize("Synthèse carbone — Conformité RE2020"), pages[1]);
        Assert.Contains(Normalize($"TOTAL {carbon.AcvTotals.Total:N1} 100%"), pages[1]);
        Assert.StartsWith(Normalize("Ventilation carbone par lot RE2020"), pages[2]);
        Assert.All(carbon.LotSummaries, lot => Assert.Contains(lot.LotId, pages[2]));
        Assert.All(carbon.LotSummaries, lot => Assert.Contains(Normalize($"{lot.TotalCarbon:N1} {lot.PercentOfTotal:N1}% {lot.ElementCount}"), pages[2]));
        Assert.StartsWith(Normalize("Graphiques carbone"), pages[3]);
    }

    [Fact]
    public void AnExportToAPathThatCannotBeWrittenThrowsToTheCaller()
    {
        using var services = Services();
        var elements = SmallModel();
        // Le chemin désigne un dossier existant : aucun fichier ne peut y être écrit.
        var path = Directory.CreateDirectory(Path.Combine(TestEnvironment.NewTempDir(), "rapport.xlsx")).FullName;

        Assert.Throws<UnauthorizedAccessException>(() =>
            services.GetRequiredService<IExportService>().ExportToExcel(path, Counts(elements), QcResults(), null));
        Assert.Empty(Directory.EnumerateFileSystemEntries(path));
    }

    [Fact]
    public void RulesExportedToExcelImportBackUnchanged()
    {
        var rules = new List<RuleDefinition>
        {
            new() { Id = "WALL_THICK", Type = RuleType.QC, Category = "Walls", Parameter = "Thickness", Unit = "m",
                    RequiredParameters = new() { "Thickness", "Material" }, MinValue = 0.1, ErrorMessage = "Mur trop fin", Severity = SeverityLevel.Blocking },
            new() { Id = "WALL_AREA", Type = RuleType.Quantitative, Category = "Walls", Parameter = "Area", Unit = "m²",
                    Calculation = "Sum", MaxValue = 5000, ErrorMessage = "", Severity = SeverityLevel.Info }
        };
        var path = Path.Combine(TestEnvironment.NewTempDir(), "regles.xlsx");

        RuleExcelService.Export(rules, path);
        var imported = RuleExcelService.Import(path);

        string Key(RuleDefinition r) => string.Join("|", r.Id, r.Type, r.Category, r.Parameter, r.Unit, r.Calculation ?? "",
            string.Join(",", r.RequiredParameters ?? new List<string>()), r.MinValue, r.MaxValue, r.ErrorMessage, r.Severity);
        Assert.Equal(rules.Select(Key), imported.Select(Key));
    }

    [Fact]
    public void RuleImportReadsTheMarketTemplateHeadersAndSkipsRowsWithoutId()
    {
        var path = Path.Combine(TestEnvironment.NewTempDir(), "modele_marche.xlsx");
        using (var wb = new XLWorkbook())
        {
            var ws = wb.Worksheets.Add("Feuil1");
            var rows = new[]
            {
                new[] { "Sévérité", "Nom de la règle", "Catégorie", "Paramètre", "Min", "Message d'erreur", "Type" },
                new[] { "warning", "DOOR_W", "Doors", "Width", "0.8", "Porte étroite", "qc" },
                new[] { "Blocking", "", "Walls", "Area", "", "", "QC" }
            };
            for (int r = 0; r < rows.Length; r++)
                for (int c = 0; c < rows[r].Length; c++)
                    ws.Cell(r + 1, c + 1).Value = r > 0 && c == 4 && rows[r][c] != "" ? double.Parse(rows[r][c], System.Globalization.CultureInfo.InvariantCulture) : rows[r][c];
            wb.SaveAs(path);
        }

        var rule = Assert.Single(RuleExcelService.Import(path));

        Assert.Equal(("DOOR_W", RuleType.QC, "Doors", "Width", (double?)0.8, "Porte étroite", SeverityLevel.Warning),
            (rule.Id, rule.Type, rule.Category, rule.Parameter, rule.MinValue, rule.ErrorMessage, rule.Severity));
        Assert.Null(rule.MaxValue);
    }
}
