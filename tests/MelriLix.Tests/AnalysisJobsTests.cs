using System.Text;
using System.Xml.Linq;
using ClosedXML.Excel;
using MelriLix.Core.Abstractions;
using MelriLix.Core.Models;
using MelriLix.Core.Rules;
using MelriLix.Core.Services;
using Microsoft.Extensions.DependencyInjection;

namespace MelriLix.Tests;

/// <summary>One test per job that AnalyzeAsync and the export commands call, with the error paths they rest on.</summary>
public class AnalysisJobsTests
{
    private static Wall Wall(string id, double area, string level = "R+0") => new Wall
    {
        Id = id, Name = "Mur " + id, Category = "walls", Family = "Basic Wall", Type = "BA 20", Level = level,
        Area = area, Volume = area * 0.2, Length = area / 2.5, Height = 2.5, Thickness = 0.2, Material = "Béton"
    };

    private static Door Door(string id, double width = 0.9) => new Door
    {
        Id = id, Name = "Porte " + id, Category = "doors", Family = "Porte simple", Type = "90x210", Level = "R+0", Width = width, Height = 2.1
    };

    /// <summary>Trois murs au R+0 (deux quantifiés), un mur vide au R+1, deux portes.</summary>
    private static List<BimElement> SmallModel() => new()
    {
        Wall("W1", 10), Wall("W2", 15), Wall("W3", 0, "R+1"), Door("D1"), Door("D2", 0.8)
    };

    [Fact]
    public async Task LoadServesTheElementCacheByPathUntilTheFileChangesAndAnEmptyModelLoadsNoElement()
    {
        using var sp = AnalysisPipelineTests.Container();
        var models = sp.GetRequiredService<IModelService>();
        var path = AnalysisPipelineTests.SampleCopy();

        Assert.Equal($"Fichier IFC: {path}", models.GetModelInfo(path));
        Assert.True(models.ValidateModel(path));
        Assert.Equal(9, (await models.LoadModelAsync(path)).Count);

        // Même chemin, même date d'écriture : le cache sert les 9 éléments sans relire le fichier
        var written = File.GetLastWriteTimeUtc(path);
        File.Copy(AnalysisPipelineTests.DataFile("defects.ifc"), path, overwrite: true);
        File.SetLastWriteTimeUtc(path, written);
        Assert.Equal(9, (await models.LoadModelAsync(path)).Count);

        // Le fichier a changé : le cache est invalidé et le nouveau contenu est lu
        File.SetLastWriteTimeUtc(path, written.AddMinutes(1));
        var reloaded = await models.LoadModelAsync(path);
        Assert.Equal(new[] { "Mur flottant", "" }, reloaded.Select(e => e.Name ?? ""));

        // Maquette sans élément : aucune erreur, une liste vide (AnalyzeAsync s'arrête alors avant le quota)
        var empty = Path.Combine(TestEnvironment.NewTempDir(), "vide.ifc");
        File.WriteAllText(empty, "ISO-10303-21;\nHEADER;\nFILE_DESCRIPTION((''),'2;1');\nFILE_NAME('vide.ifc','2024-01-15T10:00:00',(''),(''),'','','');\n"
            + "FILE_SCHEMA(('IFC4'));\nENDSEC;\nDATA;\n#1=IFCPROJECT('0YvctVUKr0kugbFTf53O9L',$,'Vide',$,$,$,$,$,$);\nENDSEC;\nEND-ISO-10303-21;\n");
        Assert.True(models.ValidateModel(empty));
        Assert.Empty(await models.LoadModelAsync(empty));

        var notIfc = Path.ChangeExtension(empty, ".txt");
        var zeroBytes = Path.Combine(Path.GetDirectoryName(empty)!, "nul.ifc");
        File.WriteAllText(notIfc, "x");
        File.WriteAllText(zeroBytes, "");
        foreach (var invalid in new[] { notIfc, zeroBytes, Path.Combine(Path.GetDirectoryName(empty)!, "absent.ifc") })
            Assert.False(models.ValidateModel(invalid), invalid);
    }

    [Fact]
    public async Task RulesAreAddedAndRemovedAndARuleOnAMissingParameterFailsEveryElement()
    {
        var elements = SmallModel();
        var doorWidth = new RuleDefinition { Id = "PORTE_PMR", Type = RuleType.QC, Category = "doors", Parameter = "Width", MinValue = 0.9, ErrorMessage = "Passage < 0,90 m", Severity = SeverityLevel.Blocking };
        var acoustic = new RuleDefinition { Id = "MUR_ACOUS", Type = RuleType.QC, Category = "walls", Parameter = "IndiceAffaiblissement", MinValue = 40, ErrorMessage = "Rw manquant", Severity = SeverityLevel.Warning };
        using var sp = AnalysisPipelineTests.Container();
        var engine = sp.GetRequiredService<IRuleEngine>();
        Assert.IsType<HybridRuleEngine>(engine);
        foreach (var rule in new[] { doorWidth, acoustic, new RuleDefinition { Id = "TEMP", Type = RuleType.QC, Category = "doors" } })
            engine.AddDynamicRule(rule);
        Assert.Throws<InvalidOperationException>(() => engine.AddDynamicRule(new RuleDefinition { Id = "PORTE_PMR" }));
        engine.RemoveRule("TEMP");
        Assert.Equal(new[] { "PORTE_PMR", "MUR_ACOUS" }, engine.GetRules().Select(r => r.Id));

        // Le paramètre absent de tous les murs fait échouer chacun d'eux ; Blocking avant Warning
        var qc = await engine.ExecuteQCRulesAsync(elements, engine.GetRules().ToList());
        Assert.Equal(new[] { "PORTE_PMR", "MUR_ACOUS" }, qc.Select(r => r.RuleId));
        Assert.Equal(new[] { "D2" }, qc[0].FailedElementIds);
        Assert.Equal(new[] { "W1", "W2", "W3" }, qc[1].FailedElementIds);
    }

    [Fact]
    public void ChiffrageExportWritesEachFormatOfTheExportCommandAndReportsAnUnwritablePath()
    {
        using var sp = AnalysisPipelineTests.Container();
        var chiffrage = sp.GetRequiredService<ChiffrageExportService>();
        var bordereau = chiffrage.BuildBordereau(SmallModel(), null, "maison.ifc");
        var dir = TestEnvironment.NewTempDir();

        var attic = chiffrage.Export(bordereau, Path.Combine(dir, "b.txt"), ChiffrageFormat.AtticPlus);
        Assert.True(attic.Success, attic.ErrorMessage);
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        var atticLines = File.ReadAllLines(attic.FilePath, Encoding.GetEncoding(1252));
        Assert.Equal("Code\tDésignation\tUnité\tQuantité\tPU HT\tTotal HT\tNiveau\tCommentaire", atticLines[0]);
        Assert.Contains(atticLines, l => l.StartsWith("01.01\tMurs — surface nette (déduction baies) — Basic Wall — BA 20\tm²\t25.000"));

        var xml = chiffrage.Export(bordereau, Path.Combine(dir, "b.xml"), ChiffrageFormat.DeviSOC);
        Assert.True(xml.Success, xml.ErrorMessage);
        Assert.Equal(bordereau.Lines.Count, XDocument.Load(xml.FilePath).Descendants("Ouvrage").Count());

        var csv = chiffrage.Export(bordereau, Path.Combine(dir, "b.csv"), ChiffrageFormat.BatChiffrage);
        Assert.True(csv.Success, csv.ErrorMessage);
        var csvLines = File.ReadAllLines(csv.FilePath, Encoding.UTF8);
        Assert.Equal(1 + bordereau.Lines.Count, csvLines.Length);
        Assert.Contains(csvLines, l => l.StartsWith("05;05.01;") && l.Contains(";2.000;"));

        var xlsx = chiffrage.Export(bordereau, Path.Combine(dir, "b.xlsx"), ChiffrageFormat.GenericExcel);
        Assert.True(xlsx.Success, xlsx.ErrorMessage);
        using (var workbook = new XLWorkbook(xlsx.FilePath))
            Assert.Equal(new[] { "Récapitulatif" }.Concat(bordereau.LotSummaries.Select(s => s.LotCode + " - " + s.LotName)),
                workbook.Worksheets.Select(w => w.Name));

        // Un fichier ne peut pas servir de dossier : l'échec est rendu, pas levé
        var failed = chiffrage.Export(bordereau, Path.Combine(attic.FilePath, "b.csv"), ChiffrageFormat.BatChiffrage);
        Assert.False(failed.Success);
        Assert.False(string.IsNullOrEmpty(failed.ErrorMessage));
    }

    [Fact]
    public async Task QualityPredictionUsesTheHeuristicThenFastTreeOnTheHistoryAndKeepsItsFeedback()
    {
        using var sp = AnalysisPipelineTests.Container();
        var elements = await sp.GetRequiredService<IModelService>().LoadModelAsync(AnalysisPipelineTests.SampleCopy());

        // Moins de 5 analyses : heuristique. 9 éléments tous quantifiés (60), 8 catégories (20), moins de 50 éléments (10)
        var fresh = new QualityPredictionService(new AnalysisHistoryService(TestEnvironment.NewTempDir()), new TestLogger());
        var metrics = fresh.ExtractQuickMetrics(elements);
        Assert.Equal((9, 8, 1.0), (metrics.TotalElements, metrics.DistinctCategoryCount, metrics.ParameterFillRate));
        var heuristic = fresh.Predict(metrics);
        Assert.Equal((90.0, true, "Heuristic"), (heuristic.PredictedScore, heuristic.IsFallbackHeuristic, heuristic.Algorithm));

        // Plus de 30 analyses : ML.NET FastTree (doit se charger sur x86-64 comme sur Arm64)
        var history = new AnalysisHistoryService(TestEnvironment.NewTempDir());
        for (int i = 0; i < 35; i++)
            history.Save(new AnalysisSnapshot
            {
                Date = DateTime.Now.AddDays(-i), ModelPath = $"m{i}.ifc", TotalElements = 20 + 10 * i, TotalSurface = 60 + 30 * i, QualityScore = 50 + i,
                CategoryStats = Enumerable.Range(0, 2 + i % 5).Select(c => new CategoryStat { Category = "c" + c, Count = 10, Area = c % 2 == 0 ? 10 : 0 }).ToList()
            });
        var trained = new QualityPredictionService(history, new TestLogger());
        var prediction = trained.Predict(metrics);
        Assert.Equal(("FastTree", false), (prediction.Algorithm, prediction.IsFallbackHeuristic));
        Assert.InRange(prediction.PredictedScore, 50, 84);
        Assert.True(trained.GetAccuracyReport().IsMlNetActive);

        // Retour d'expérience : prédit contre score réel, conservé d'une session à l'autre
        int before = trained.GetAccuracyReport().TotalFeedbacks;
        trained.RecordFeedback(80, 70, "a.ifc", prediction.Algorithm, prediction.TrainingSampleCount);
        trained.RecordFeedback(60, 62, "b.ifc", prediction.Algorithm, prediction.TrainingSampleCount);
        var accuracy = trained.GetAccuracyReport();
        Assert.Equal(before + 2, accuracy.TotalFeedbacks);
        Assert.Equal(new[] { 10.0, 2.0 }, accuracy.RecentFeedbacks.TakeLast(2).Select(f => f.AbsoluteError));
        Assert.Equal(before + 2, new QualityPredictionService(history, new TestLogger()).GetAccuracyReport().TotalFeedbacks);
    }
}
