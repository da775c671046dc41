using MelriLix.Bootstrapper;
using MelriLix.Core.Abstractions;
using MelriLix.Core.Configuration;
using MelriLix.Core.Licensing;
using MelriLix.Core.Models;
using MelriLix.Core.Rules;
using MelriLix.Core.Services;
using MelriLix.Ifc;
using Microsoft.Extensions.DependencyInjection;

namespace MelriLix.Tests;

/// <summary>The analysis as MainViewModel.AnalyzeAsync runs it, through the program's container.</summary>
public class AnalysisPipelineTests
{
    /// <summary>The container as App.OnStartup builds it, with the licence double of the tests.</summary>
    internal static ServiceProvider Container()
    {
        var services = new ServiceCollection().AddCoreServices().AddIfc();
        services.AddSingleton<ILicenseManager>(new TestLicenseManager());
        return services.BuildServiceProvider();
    }

    internal static string DataFile(string name, [System.Runtime.CompilerServices.CallerFilePath] string f = "") =>
        Path.Combine(Path.GetDirectoryName(f)!, "Data", name);

    /// <summary>A copy of the sample model under its own path (the history and the element cache key on the path).</summary>
    internal static string SampleCopy()
    {
        var path = Path.Combine(TestEnvironment.NewTempDir(), "sample.ifc");
        File.Copy(DataFile("sample.ifc"), path);
        return path;
    }

    internal const string WindowId = "1WiNd0000000000000001a";

    [Fact]
    public async Task AnalyzeRunsEveryStepOnTheSampleModelInTheOrderOfAnalyzeAsync()
    {
        using var sp = Container();
        var path = SampleCopy();

        // 1. Validation pré-extraction (BuildValidationOptions : null sans section ValidationOptions)
        var optionsSettings = sp.GetRequiredService<IConfigurationManager>().GetSettings()?.Rules?.Validation?.ValidationOptions;
        var options = optionsSettings == null ? null : new IfcValidationOptions
        {
            ExpectedCategories = new List<string>(optionsSettings.ExpectedCategories ?? new List<string>()),
            RequiredParametersByCategory = new Dictionary<string, List<string>>(optionsSettings.RequiredParametersByCategory ?? new Dictionary<string, List<string>>())
        };
        var validationReport = await sp.GetRequiredService<IIfcValidator>().ValidateAsync(path, options);
        Assert.True(validationReport.IsFullyValid, string.Join(" | ", validationReport.Checks.Where(c => !c.IsValid).Select(c => c.Message)));
        Assert.Contains(validationReport.Checks, c => c.CheckId == "IFC_OPENING");

        // 2. Extraction : deux murs, une porte, une fenêtre, une dalle de plancher, un poteau, une poutre, une toiture
        var elements = await sp.GetRequiredService<IModelService>().LoadModelAsync(path, CancellationToken.None, new Progress<int>());
        Assert.Equal(
            new Dictionary<string, int> { ["beams"] = 1, ["columns"] = 1, ["doors"] = 1, ["floors"] = 1, ["roofs"] = 1, ["rooms"] = 1, ["walls"] = 2, ["windows"] = 1 },
            elements.GroupBy(e => e.Category).OrderBy(g => g.Key).ToDictionary(g => g.Key, g => g.Count()));

        // 4. Validation post-extraction, ajoutée au rapport IFC
        var postReport = sp.GetRequiredService<IElementValidationService>().ValidateExtractedElements(elements, "IFC");
        validationReport.Checks.AddRange(postReport.Checks);
        // RANGE : l'épaisseur de 0,20 m des murs et de la dalle n'est pas lue comme une largeur de baie
        foreach (var id in new[] { "NAME", "DUP", "LEVEL", "RANGE", "PARAM_WALLS", "PARAM_DOORS", "PARAM_WINDOWS" })
            Assert.True(postReport.Checks.Single(c => c.CheckId == id).IsValid, id);

        // 5. Règles : la liste de l'onglet Règles part de GetRules(), puis l'éditeur ajoute chaque règle au moteur
        var engine = sp.GetRequiredService<IRuleEngine>();
        var rules = new List<RuleDefinition>(engine.GetRules());
        foreach (var rule in new[]
        {
            new RuleDefinition { Id = "FEN_UW", Type = RuleType.QC, Category = "windows", Parameter = "ThermalTransmittance", MaxValue = 1.3, ErrorMessage = "Uw > 1,3 W/m².K", Severity = SeverityLevel.Warning },
            new RuleDefinition { Id = "PORTE_PMR", Type = RuleType.QC, Category = "doors", Parameter = "Width", MinValue = 0.9, ErrorMessage = "Passage < 0,90 m", Severity = SeverityLevel.Blocking },
            new RuleDefinition { Id = "MURS_SURF", Type = RuleType.Quantitative, Category = "walls", Parameter = "Area", Calculation = "sum", Unit = "m²" },
            // Règle par défaut de SettingsWindow : les dalles sont les "floors" des extracteurs
            new RuleDefinition { Id = "Slabs_TotalArea", Type = RuleType.Quantitative, Category = "Slabs", Parameter = "Area", Unit = "m²", Calculation = "Sum", Severity = SeverityLevel.Info }
        })
        {
            engine.AddDynamicRule(rule);
            rules.Add(rule);
        }
        var qcResults = await engine.ExecuteQCRulesAsync(elements, rules.ToList());
        var quantitativeResults = await engine.ExecuteQuantitativeRulesAsync(elements, rules.ToList());
        var results = qcResults.Concat(quantitativeResults).ToList();
        var failed = Assert.Single(results, r => !r.IsValid);
        Assert.Equal("FEN_UW", failed.RuleId);
        Assert.Equal(new[] { WindowId }, failed.FailedElementIds);   // Uw 1,4 de la fenêtre F1
        Assert.Equal(13.11 + 12.0, results.Single(r => r.RuleId == "MURS_SURF").CalculatedValue!.Value, 6);
        Assert.Equal(20.0, results.Single(r => r.RuleId == "Slabs_TotalArea").CalculatedValue!.Value, 6);

        // 6. Score : une règle Warning (poids 2) en échec sur 1 élément des 9 → 100 − 2/9 × 100
        var score = sp.GetRequiredService<IQualityScoreService>().Compute(elements.Count, results, rules.ToList());
        Assert.Equal(77.8, score.Score);
        Assert.Equal("windows", Assert.Single(score.CategoryBreakdowns).Category);
        // Risque financier : 1 erreur sur 9 éléments sature le taux d'erreur (plafond à 10 %)
        var risk = FinancialRiskService.Compute(elements, results);
        Assert.Equal((51.7, "Élevé"), (risk.RiskScore, risk.Label));

        // 7. Charte (vide, comme LoadBimCharter sans fichier), tableau de santé, métrés, bordereau
        var charterReport = sp.GetRequiredService<IBimCharterComplianceService>().CheckCompliance(elements, new BimCharterDefinition(), path);
        var dashboard = sp.GetRequiredService<ModelHealthDashboardService>().BuildDashboard(elements, validationReport, results, charterReport, path);
        Assert.Equal(9, dashboard.TotalElements);
        Assert.Equal(6, dashboard.GeometricQuality.TotalGeometricElements);      // portes et fenêtres exclues
        Assert.Equal(100, dashboard.GeometricQuality.ValidObjectRate);
        Assert.Equal(2, dashboard.DataQuality.ElementsWithoutMaterial);          // ni la fenêtre ni la pièce n'ont de matériau
        Assert.Null(sp.GetRequiredService<AnalysisHistoryService>().GetLatestSnapshotOrNull(path));
        Assert.Null(dashboard.ScoreTrend);

        var quantities = sp.GetRequiredService<SmartQuantityService>().ExtractSmartQuantities(elements, null, path);
        var wallArea = quantities.Lines.Single(l => l.PosteCCTP == "01.01");
        Assert.Equal((25.11, 2), (wallArea.Quantity, wallArea.ElementCount));
        Assert.Equal(3.0 + 5.0 + 9.0, quantities.LotSummaries.Single(s => s.LotCode == "01").TotalLength, 6); // poteau + poutre + murs
        Assert.Equal(6, quantities.LotSummaries.Single(s => s.LotCode == "01").ElementCount); // murs, dalle, poteau, poutre, toiture : une fois chacun

        var bordereau = sp.GetRequiredService<ChiffrageExportService>().BuildBordereau(elements, null, path);
        Assert.Equal("rooms", Assert.Single(bordereau.UnmappedCategories));
        Assert.Equal(new[] { "01", "04", "05", "07", "08" }, bordereau.LotSummaries.Select(s => s.LotCode));
        Assert.Equal(1, bordereau.Lines.Single(l => l.PosteCCTP == "05.01").Quantity);
        Assert.Equal(6, bordereau.LotSummaries.Single(s => s.LotCode == "01").ElementCount);

        // 8. Scoring IA : la fenêtre n'a ni allège ni type de vitrage
        var smart = sp.GetRequiredService<ISmartScoringService>().Analyze(elements, results, validationReport, path);
        Assert.Contains(smart.ErrorPatterns, p => p.Parameter == "SillHeight" && p.AffectedElementIds.SequenceEqual(new[] { WindowId }));
        Assert.InRange(smart.SmartScore, 0, 99.9);
        Assert.NotEmpty(smart.SmartRecommendations);

        // Snapshot de l'analyse
        sp.GetRequiredService<IAnalysisSnapshotBuilder>().BuildAndSave(elements, results, "IFC", path, score.Score);
        var snapshot = sp.GetRequiredService<AnalysisHistoryService>().GetLatestSnapshotOrNull(path);
        Assert.NotNull(snapshot);
        Assert.Equal((9, 1, 77.8), (snapshot!.TotalElements, snapshot.TotalErrors, snapshot.QualityScore));
        Assert.Equal(1, snapshot.CategoryStats.Single(c => c.Category == "windows").Errors);
    }
}
