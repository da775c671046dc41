using System.Text;
using System.Xml.Linq;
using ClosedXML.Excel;
using MelriLix.Core.Abstractions;
using MelriLix.Core.Models;
using MelriLix.Core.Rules;
using MelriLix.Core.Services;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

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

        // Même chemin, même date d'écriture : le cache sert les 8 éléments sans relire le fichier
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
    public async Task RulesAreAddedRemovedSavedToTheRulesFileAndReloadedAndARuleOnAMissingParameterFailsEveryElement()
    {
        var elements = SmallModel();
        var doorWidth = new RuleDefinition { Id = "PORTE_PMR", Type = RuleType.QC, Category = "doors", Parameter = "Width", MinValue = 0.9, ErrorMessage = "Passage < 0,90 m", Severity = SeverityLevel.Blocking };
        var acoustic = new RuleDefinition { Id = "MUR_ACOUS", Type = RuleType.QC, Category = "walls", Parameter = "IndiceAffaiblissement", MinValue = 40, ErrorMessage = "Rw manquant", Severity = SeverityLevel.Warning };
        var wallArea = new RuleDefinition { Id = "MURS_SURF", Type = RuleType.Quantitative, Category = "walls", Parameter = "Area", Calculation = "sum", Unit = "m²" };
        var rulesPath = Path.Combine(TestEnvironment.NewTempDir(), "Config", "UserRules.json");

        using (var sp = AnalysisPipelineTests.Container())
        {
            var engine = sp.GetRequiredService<IRuleEngine>();
            Assert.IsType<HybridRuleEngine>(engine);
            foreach (var rule in new[] { doorWidth, acoustic, wallArea, new RuleDefinition { Id = "TEMP", Type = RuleType.QC, Category = "doors" } })
                engine.AddDynamicRule(rule);
            Assert.Throws<InvalidOperationException>(() => engine.AddDynamicRule(new RuleDefinition { Id = "PORTE_PMR" }));
            engine.RemoveRule("TEMP");
            Assert.Equal(new[] { "PORTE_PMR", "MUR_ACOUS", "MURS_SURF" }, engine.GetRules().Select(r => r.Id));

            // Le paramètre absent de tous les murs fait échouer chacun d'eux
            var qc = await engine.ExecuteQCRulesAsync(elements, engine.GetRules().ToList());
            Assert.Equal(new[] { "W1", "W2", "W3" }, qc.Single(r => r.RuleId == "MUR_ACOUS").FailedElementIds);
            Assert.Equal(new[] { "D2" }, qc.Single(r => r.RuleId == "PORTE_PMR").FailedElementIds);

            // MainWindow.SaveRulesToFile
            Directory.CreateDirectory(Path.GetDirectoryName(rulesPath)!);
            File.WriteAllText(rulesPath, JsonConvert.SerializeObject(engine.GetRules().ToList(), Formatting.Indented));
        }

        using (var sp = AnalysisPipelineTests.Container())
        {
            // MainWindow.LoadDefaultRules puis MainViewModel.LoadRules
            var engine = sp.GetRequiredService<IRuleEngine>();
            var loaded = JsonConvert.DeserializeObject<List<RuleDefinition>>(File.ReadAllText(rulesPath))!;
            foreach (var rule in loaded)
                engine.AddDynamicRule(rule);

            var qc = await engine.ExecuteQCRulesAsync(elements, engine.GetRules().ToList());
            var quantitative = await engine.ExecuteQuantitativeRulesAsync(elements, engine.GetRules().ToList());
            Assert.Equal(new[] { "PORTE_PMR", "MUR_ACOUS" }, qc.Select(r => r.RuleId));   // Blocking avant Warning
            Assert.Equal(new[] { "D2" }, qc[0].FailedElementIds);
            Assert.Equal(new[] { "W1", "W2", "W3" }, qc[1].FailedElementIds);
            Assert.Equal(25, Assert.Single(quantitative).CalculatedValue);
        }
    }

    [Fact]
    public void QualityScoreWeighsFailuresBySeverityPerCategoryAndFinancialRiskAddsMissingQuantities()
    {
        using var sp = AnalysisPipelineTests.Container();
        // 30 murs quantifiés, 10 portes sans dimensions
        var elements = Enumerable.Range(1, 30).Select(i => (BimElement)Wall("W" + i, 10))
            .Concat(Enumerable.Range(1, 10).Select(i => (BimElement)Door("D" + i, 0))).ToList();
        var rules = new List<RuleDefinition>
        {
            new RuleDefinition { Id = "MUR_EP", Category = "walls", Severity = SeverityLevel.Blocking },
            new RuleDefinition { Id = "PORTE_NOM", Category = "doors", Severity = SeverityLevel.Info }
        };
        var results = new List<RuleResult>
        {
            new RuleResult { RuleId = "MUR_EP", IsValid = false, Severity = SeverityLevel.Blocking, FailedElementIds = { "W1", "W2" } },
            new RuleResult { RuleId = "PORTE_NOM", IsValid = false, Severity = SeverityLevel.Info },
            new RuleResult { RuleId = "MURS_SURF", IsValid = true, Severity = SeverityLevel.Blocking }
        };

        // Pénalité 5 × 2 + 0,5 × 1 = 10,5 sur 40 éléments → 100 − 26,25
        var score = sp.GetRequiredService<IQualityScoreService>().Compute(elements.Count, results, rules);
        Assert.IsType<HybridQualityScoreService>(sp.GetRequiredService<IQualityScoreService>());
        Assert.Equal((73.8, "Moyen"), (score.Score, score.Label));
        Assert.Equal(new[] { ("walls", 2, 10.0, 95.2), ("doors", 1, 0.5, 4.8) },
            score.CategoryBreakdowns.Select(b => (b.Category, b.FailedCount, b.Penalty, b.ContributionPercent)));

        // Erreurs 3/40 → 75 × 0,40 ; sévérité (10 × 2 + 0,5)/40 → 51,25 × 0,35 ; 10/40 sans quantité → 25 × 0,25
        var risk = FinancialRiskService.Compute(elements, results);
        Assert.Equal((54.2, "Élevé"), (risk.RiskScore, risk.Label));
    }

    [Fact]
    public void HealthDashboardScoresTheDomainsAndTheTrendComparesWithThePreviousSnapshot()
    {
        var history = new AnalysisHistoryService(TestEnvironment.NewTempDir());
        const string path = "C:/Projets/Maison.ifc";
        var elements = SmallModel();
        new AnalysisSnapshotBuilder(history, new TestLogger()).BuildAndSave(elements,
            new List<RuleResult> { new RuleResult { RuleId = "PORTE_PMR", IsValid = false, FailedElementIds = { "D2" } } }, "IFC", path, 95);

        using var sp = AnalysisPipelineTests.Container();
        var validation = new ValidationReport { Checks =
        {
            CheckResult.Ok("NAME", "Nommage", "OK"),
            CheckResult.Ko("PARAM_WALLS", "Paramètres Walls", "2 paramètres manquants",
                new List<CheckDetail> { new CheckDetail { ElementId = "W1" }, new CheckDetail { ElementId = "W3" } })
        } };
        var dashboard = sp.GetRequiredService<ModelHealthDashboardService>().BuildDashboard(elements, validation, new List<RuleResult>(), null, path);

        // Quantitatifs : 0 check sur 1 réussi, pénalité 2/5 éléments plafonnée à 30 → 0 ; les autres domaines à 100
        Assert.Equal(0, dashboard.DomainScores.Single(d => d.Domain == "Quantitatifs").Score);
        Assert.Equal(75, dashboard.GlobalScore);
        Assert.Equal("Quantitatifs", dashboard.TopIssues[0].Domain);
        Assert.Equal(("Quantitatifs", "+25 points sur le score global"), (dashboard.Recommendations[0].Domain, dashboard.Recommendations[0].EstimatedImpact));
        Assert.Equal(2, dashboard.CategoryHealth.Single(c => c.Category == "walls").ErrorCount);
        Assert.Equal(0, dashboard.DataQuality.FieldCompletionRate);

        var previous = history.GetLatestSnapshotOrNull(path.ToUpperInvariant());
        ModelHealthDashboardService.EnrichWithTrend(dashboard, previous, currentErrors: 3);
        Assert.Equal((95.0, 75.0, -20.0, "Régression"), (dashboard.ScoreTrend.PreviousScore, dashboard.ScoreTrend.CurrentScore, dashboard.ScoreTrend.Delta, dashboard.ScoreTrend.Direction));
        Assert.Equal((1, 2), (dashboard.ScoreTrend.PreviousErrors, dashboard.ScoreTrend.ErrorDelta));
        Assert.Equal(new[] { "Régression significative du score qualité", "Augmentation significative des erreurs" }, dashboard.Alerts.Select(a => a.Title));
    }

    [Fact]
    public void SmartQuantitiesGroupByLotAndTheJsonExportReadsBack()
    {
        using var sp = AnalysisPipelineTests.Container();
        var report = sp.GetRequiredService<SmartQuantityService>().ExtractSmartQuantities(SmallModel(), null, "maison.ifc");

        var walls = report.Lines.Single(l => l.PosteCCTP == "01.01");
        Assert.Equal((25.0, 2, "R+0"), (walls.Quantity, walls.ElementCount, walls.Level));
        Assert.Equal(2, report.Lines.Single(l => l.PosteCCTP == "04.02").Quantity);   // portes à l'unité
        Assert.Contains("walls/Basic Wall/BA 20 (Level=R+1) : quantité = 0 pour \"Area\"", report.Warnings);
        Assert.Equal(25.0, report.LotSummaries.Single(s => s.LotCode == "01").TotalArea);

        // JsonExportHelper.ExportToJson
        var file = Path.Combine(TestEnvironment.NewTempDir(), "MelriLix_Metres.json");
        File.WriteAllText(file, JsonConvert.SerializeObject(report, Formatting.Indented));
        var json = JObject.Parse(File.ReadAllText(file));
        Assert.Equal(25.0, json["lines"]!.Single(l => (string)l["posteCCTP"]! == "01.01")["quantity"]!.Value<double>());
        Assert.Equal(report.Lines.Count, JsonConvert.DeserializeObject<SmartQuantityReport>(File.ReadAllText(file))!.Lines.Count);
    }

    [Fact]
    public void BordereauIsExportedInEachFormatOfTheExportCommandAndAnUnwritablePathIsReported()
    {
        using var sp = AnalysisPipelineTests.Container();
        var chiffrage = sp.GetRequiredService<ChiffrageExportService>();
        var bordereau = chiffrage.BuildBordereau(SmallModel(), null, "maison.ifc");
        Assert.Equal(25, bordereau.Lines.Single(l => l.PosteCCTP == "01.01").Quantity);
        Assert.Equal(2, bordereau.Lines.Single(l => l.PosteCCTP == "05.01").Quantity);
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
    public void SmartScoringFindsTheRulePatternAndTheMissingParametersAndScoresBelowAPerfectModel()
    {
        using var sp = AnalysisPipelineTests.Container();
        var elements = Enumerable.Range(1, 5).Select(i => (BimElement)Wall("W" + i, 10)).ToList();
        foreach (var wall in elements.Take(2))
            wall.Parameters["FireRating"] = "REI 60";
        var results = new List<RuleResult> { new RuleResult { RuleId = "MUR_EP", IsValid = false, Severity = SeverityLevel.Blocking, Message = "Mur trop mince", FailedElementIds = { "W1", "W2", "W3" } } };

        var report = sp.GetRequiredService<ISmartScoringService>().Analyze(elements, results, null, "maison.ifc");

        var rulePattern = report.ErrorPatterns.Single(p => p.SourceCheckId == "RULE_MUR_EP");
        Assert.Equal(("Geometry", 3, 5), (rulePattern.PatternType, rulePattern.AffectedCount, rulePattern.TotalInScope));
        var fireRating = report.ErrorPatterns.Single(p => p.Parameter == "FireRating");
        Assert.Equal(new[] { "W3", "W4", "W5" }, fireRating.AffectedElementIds);
        Assert.InRange(report.SmartScore, 0, 99.9);
        Assert.Equal(report.ErrorPatterns.Count, report.TotalPatterns);
        Assert.NotEmpty(report.SmartRecommendations);

        var clean = sp.GetRequiredService<ISmartScoringService>().Analyze(new List<BimElement>(), results, null, "vide.ifc");
        Assert.Equal((100.0, "Excellent"), (clean.SmartScore, clean.SmartScoreLabel));
    }

    [Fact]
    public async Task QualityPredictionUsesTheHeuristicThenFastTreeOnTheHistoryAndKeepsItsFeedback()
    {
        using var sp = AnalysisPipelineTests.Container();
        var elements = await sp.GetRequiredService<IModelService>().LoadModelAsync(AnalysisPipelineTests.SampleCopy());

        // Moins de 5 analyses : heuristique. 8 éléments tous quantifiés (60), 7 catégories (20), moins de 50 éléments (10)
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

    [Fact]
    public void SnapshotsAreSavedToTheHistoryAndTheLatestOfAModelIsFoundAfterAReload()
    {
        var dir = TestEnvironment.NewTempDir();
        var history = new AnalysisHistoryService(dir);
        var builder = new AnalysisSnapshotBuilder(history, new TestLogger());
        var elements = SmallModel();
        var failure = new RuleResult { RuleId = "PORTE_PMR", IsValid = false, FailedElementIds = { "D2" } };

        builder.BuildAndSave(elements, new List<RuleResult> { failure }, "IFC", "C:/Projets/Maison.ifc", 80);
        Thread.Sleep(20);
        builder.BuildAndSave(elements, new List<RuleResult> { failure, new RuleResult { RuleId = "X", IsValid = false } }, "IFC", "C:/Projets/Maison.ifc", 70);
        builder.BuildAndSave(elements, new List<RuleResult>(), "IFC", "C:/Projets/Autre.ifc", 100);

        var reloaded = new AnalysisHistoryService(dir);
        Assert.Equal(new[] { 100.0, 70.0, 80.0 }, reloaded.GetAll().Select(s => s.QualityScore));
        var latest = reloaded.GetLatestSnapshotOrNull("c:/projets/maison.ifc")!;
        Assert.Equal((70.0, 2, 5), (latest.QualityScore, latest.TotalErrors, latest.TotalElements));
        Assert.Equal((3, 25.0, 0), (latest.CategoryStats.Single(c => c.Category == "walls").Count, latest.CategoryStats.Single(c => c.Category == "walls").Area, latest.CategoryStats.Single(c => c.Category == "walls").Errors));
        Assert.Equal(1, latest.CategoryStats.Single(c => c.Category == "doors").Errors);
        Assert.Null(reloaded.GetLatestSnapshotOrNull("C:/Projets/Inconnu.ifc"));
    }
}
