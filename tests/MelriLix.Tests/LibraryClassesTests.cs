using MelriLix.Core.Extensions;
using MelriLix.Core.Models;
using MelriLix.Core.Processing;
using MelriLix.Core.Rules;
using MelriLix.Core.Services;
using MelriLix.Core.Spatial;

namespace MelriLix.Tests;

/// <summary>
/// Library classes that nothing in the program calls yet: one test each for what its public
/// method promises.
/// </summary>
public class LibraryClassesTests
{
    private static Wall Wall(string id, object? thickness = null, double area = 0)
    {
        var wall = new Wall { Id = id, Category = "Walls", Area = area };
        if (thickness != null) wall.Parameters["Thickness"] = thickness;
        return wall;
    }

    [Fact]
    public void RuleParserCompilesRequiredKeysAndInclusiveBoundsIntoAPredicate()
    {
        var parser = new RuleParser();
        var bounded = parser.CompileRule(new RuleDefinition
        {
            Parameter = "Thickness", RequiredParameters = new() { "Thickness" }, MinValue = 0.1, MaxValue = 0.5
        });

        Assert.True(bounded(Wall("A", 0.1)));
        Assert.True(bounded(Wall("B", 0.5)));
        Assert.False(bounded(Wall("C", 0.6)));
        Assert.False(bounded(Wall("D"))); // clé requise absente : court-circuit avant la lecture
        // Une borne sur un paramètre non requis et absent refuse l'élément sans lever d'exception.
        Assert.False(parser.CompileRule(new RuleDefinition { Parameter = "Thickness", MinValue = 0.1 })(Wall("F")));
        // Une règle sans condition accepte tout élément.
        Assert.True(parser.CompileRule(new RuleDefinition())(Wall("E")));
    }

    [Fact]
    public void DynamicRuleBuilderBuildsRulesFromTemplatesAndValidatesJsonRules()
    {
        var builder = new DynamicRuleBuilder(new TestLogger());

        var rule = builder.CreateRuleFromTemplate("AreaCheck", new Dictionary<string, object> { ["MinValue"] = 1.0, ["MaxValue"] = 50.0 });

        Assert.StartsWith("AreaCheck_", rule.Id);
        Assert.Equal((RuleType.QC, "Walls", "Area", SeverityLevel.Warning, (double?)1.0, (double?)50.0),
            (rule.Type, rule.Category, rule.Parameter, rule.Severity, rule.MinValue, rule.MaxValue));
        Assert.Throws<ArgumentException>(() => builder.CreateRuleFromTemplate("Inconnu", new()));
        var blocking = builder.CreateRuleFromTemplate("AreaCheck", new Dictionary<string, object> { ["Severity"] = "Blocking", ["Type"] = (int)RuleType.Quantitative });
        Assert.Equal((SeverityLevel.Blocking, RuleType.Quantitative), (blocking.Severity, blocking.Type));

        var fromJson = builder.CreateRuleFromJson("{\"RuleId\":\"R1\",\"RuleType\":\"QC\",\"Category\":\"Doors\",\"Parameter\":\"Width\",\"MinValue\":0.8}");
        Assert.Equal(("R1", RuleType.QC, "Doors", (double?)0.8), (fromJson.Id, fromJson.Type, fromJson.Category, fromJson.MinValue));
        // Une règle QC sans paramètre est refusée.
        Assert.Throws<ArgumentException>(() => builder.CreateRuleFromJson("{\"RuleId\":\"R2\",\"RuleType\":\"QC\",\"Category\":\"Doors\"}"));
    }

    [Fact]
    public void RuleStorageLoadsWhatItSavedAndRejectsABadSchema()
    {
        var path = Path.Combine(TestEnvironment.NewTempDir(), "UserRules.json");
        var storage = new RuleStorage(path);
        Assert.Empty(storage.Load()); // pas encore de fichier

        storage.Save(new List<RuleDefinition>
        {
            new() { Id = "R1", Type = RuleType.QC, Category = "Walls", Parameter = "Thickness", MinValue = 0.1, Severity = SeverityLevel.Blocking }
        });
        var loaded = Assert.Single(storage.Load());
        Assert.Equal(("R1", RuleType.QC, "Walls", "Thickness", (double?)0.1, SeverityLevel.Blocking),
            (loaded.Id, loaded.Type, loaded.Category, loaded.Parameter, loaded.MinValue, loaded.Severity));

        File.WriteAllText(path, "[{\"RuleId\":\"R1\",\"RuleType\":\"Autre\",\"Category\":\"Walls\"},{\"RuleType\":\"QC\"}]");
        var ex = Assert.Throws<InvalidOperationException>(() => storage.Load());
        Assert.Contains("3 erreur(s)", ex.Message);
    }

    [Fact]
    public void QcCheckerFlagsEachFailingElementOnceAndSkipsQuantitativeRules()
    {
        var elements = new List<BimElement>
        {
            Wall("W1", 0.2), Wall("W2", "0.05"), Wall("W3"), new Door { Id = "D1", Category = "Doors" }
        };
        var rules = new List<RuleDefinition>
        {
            new() { Id = "THICK", Type = RuleType.QC, Category = "walls", Parameter = "Thickness", Unit = "m",
                    RequiredParameters = new() { "Thickness" }, MinValue = 0.1, ErrorMessage = "Mur trop fin" },
            new() { Id = "NO_DOORS_MATCH", Type = RuleType.QC, Category = "Windows", Parameter = "Width", MinValue = 1 },
            new() { Id = "SUM", Type = RuleType.Quantitative, Category = "Walls", Parameter = "Area", Calculation = "Sum" }
        };

        var results = new QCChecker().CheckRules(elements, rules);

        Assert.Equal(new[] { "THICK", "NO_DOORS_MATCH" }, results.Select(r => r.RuleId));
        Assert.False(results[0].IsValid);
        Assert.Equal(new[] { "W2", "W3" }, results[0].FailedElementIds.OrderBy(i => i));
        Assert.Equal($"Mur trop fin : {0.05} m", results[0].Message);
        Assert.True(results[1].IsValid);
        Assert.Equal("OK", results[1].Message);
    }

    [Fact]
    public async Task RuleCheckerFailsMissingParametersOutOfRangeValuesAndWrongBooleans()
    {
        var elements = new List<BimElement> { Wall("W1", 0.2), Wall("W2", 0.05), Wall("W3"), new Door { Id = "D1", Category = "Doors" } };
        var checker = new RuleChecker();

        var range = await checker.CheckRuleAsync(elements, new RuleDefinition
        {
            Id = "THICK", Category = "Walls", Parameter = "Thickness", RequiredParameters = new() { "Thickness" }, MinValue = 0.1, Severity = SeverityLevel.Warning
        });
        Assert.Equal(("THICK", false, SeverityLevel.Warning), (range.RuleId, range.IsValid, range.Severity));
        Assert.Equal(new[] { "W2", "W3" }, range.FailedElementIds);
        // Une règle sans Parameter ne vérifie que les paramètres requis.
        var required = await checker.CheckRuleAsync(elements, new RuleDefinition { Id = "REQ", Category = "Walls", RequiredParameters = new() { "Thickness" } });
        Assert.Equal(new[] { "W3" }, required.FailedElementIds);

        elements[0].Parameters["IsExternal"] = "True";
        elements[1].Parameters["IsExternal"] = "0";
        var boolean = await checker.CheckRuleAsync(elements.Take(2).ToList(), new RuleDefinition
        {
            Id = "EXT", Category = "Walls", Parameter = "IsExternal", ExpectedBoolValue = true, ErrorMessage = "Mur non extérieur"
        });
        Assert.Equal(new[] { "W2" }, boolean.FailedElementIds);
        Assert.Equal("Mur non extérieur", boolean.Message);
    }

    [Fact]
    public void QuantityCalculatorSumsCountsAndAveragesParametersOrTypedProperties()
    {
        var elements = new List<BimElement> { Wall("W1", area: 10), Wall("W2", area: 20), Wall("W3", area: 0) };
        elements[0].Parameters["Area"] = "12.5"; // le paramètre prime sur la propriété typée
        var calculator = new QuantityCalculator();

        Assert.Equal(32.5, calculator.Calculate(elements, new RuleDefinition { Parameter = "Area", Calculation = "SUM" }));
        Assert.Equal(3, calculator.Calculate(elements, new RuleDefinition { Parameter = "Area", Calculation = "Count" }));
        Assert.Equal(32.5 / 3, calculator.Calculate(elements, new RuleDefinition { Parameter = "Area", Calculation = "average" }), 9);
        Assert.Equal(0, calculator.Calculate(new List<BimElement>(), new RuleDefinition { Parameter = "Area", Calculation = "Count" }));
    }

    [Fact]
    public void QuantCalculatorComputesOneQuantityOverTheRuleCategory()
    {
        var elements = new List<BimElement> { Wall("W1", 0.2), Wall("W2", 0.3), new Door { Id = "D1", Category = "Doors", Parameters = { ["Thickness"] = 0.05 } } };
        var calculator = new QuantCalculator();

        var sum = calculator.CalculateQuantities(elements, new RuleDefinition { Category = "walls", Parameter = "Thickness", Calculation = "Sum" });
        var count = calculator.CalculateQuantities(elements, new RuleDefinition { Category = "Walls", Parameter = "Thickness", Calculation = "Count" });
        var average = calculator.CalculateQuantities(elements, new RuleDefinition { Category = "Walls", Parameter = "Thickness", Calculation = "Average" });

        Assert.Equal(0.5, sum["Thickness"], 9);
        Assert.Equal(2, count["Count"]);
        Assert.Equal(0.25, average["Thickness"], 9);
    }

    [Fact]
    public async Task ParallelProcessorKeepsGoodResultsAndCountsFailedBatches()
    {
        var logger = new TestLogger();
        var processor = new ParallelProcessor(logger, maxDegreeOfParallelism: 3);

        var squares = await processor.ProcessInParallelAsync(Enumerable.Range(1, 10), async i =>
        {
            await Task.Yield();
            return i == 7 ? throw new InvalidOperationException("échec") : i * i;
        });
        Assert.Equal(Enumerable.Range(1, 10).Where(i => i != 7).Select(i => i * i), squares.OrderBy(x => x));
        Assert.Contains(logger.Lines, l => l.StartsWith("WARN 1 erreurs"));

        var seen = new System.Collections.Concurrent.ConcurrentBag<int>();
        var result = await processor.ProcessLargeDatasetAsync(Enumerable.Range(1, 2500), batch =>
        {
            if (batch.Contains(1500)) throw new InvalidOperationException("lot en échec");
            foreach (var i in batch) seen.Add(i);
            return Task.CompletedTask;
        }, batchSize: 1000);
        Assert.Equal((2, 1), (result.SuccessfulBatches, result.FailedBatches));
        Assert.Single(result.Errors);
        Assert.Equal(1500, seen.Count); // lots 1 (1-1000) et 3 (2001-2500)
    }

    [Fact]
    public void BatchSplitsIntoFullBatchesThenTheRestAndRejectsANonPositiveSize()
    {
        var batches = Enumerable.Range(1, 2500).Batch(1000).ToList();

        Assert.Equal(new[] { 1000, 1000, 500 }, batches.Select(b => b.Count));
        Assert.Equal(Enumerable.Range(1, 2500), batches.SelectMany(b => b));
        Assert.Empty(Array.Empty<int>().Batch(10));
        Assert.Throws<ArgumentOutOfRangeException>(() => new[] { 1 }.Batch(0).ToList());
    }

    [Fact]
    public async Task ModelComparerReportsAddedDeletedAndModifiedElementsWithTheirAreaChange()
    {
        var baseline = new List<BimElement>
        {
            new Wall { Id = "W1", Category = "Walls", Area = 10 },
            new Wall { Id = "W2", Category = "Walls", Area = 5 },
            new Wall { Id = "W3", Category = "Walls", Area = 4 }
        };
        var current = new List<BimElement>
        {
            new Wall { Id = "W1", Category = "Walls", Area = 12 },
            new Wall { Id = "W2", Category = "Walls", Area = 5 },
            new Slab { Id = "S1", Category = "Floors", Area = 30 }
        };
        var logger = new TestLogger();

        var result = await new ModelComparer(logger, new SimpleSpatialIndexer(logger)).CompareAsync(baseline, current, new ComparisonOptions());

        Assert.Equal((1, 1, 1, 1), (result.Statistics.AddedElements, result.Statistics.DeletedElements,
            result.Statistics.ModifiedElements, result.Statistics.UnchangedElements));
        Assert.Equal(new[] { "S1", "W1", "W3" }, result.ChangedElementIds.OrderBy(i => i));
        var w1 = result.Deltas.Single(d => d.ElementId == "W1");
        Assert.Equal((10.0, 12.0), ((double)w1.PropertyChanges["Area"].OldValue, (double)w1.PropertyChanges["Area"].NewValue));
        Assert.Equal(2 - 4, result.QuantitativeImpact.ByCategory.Single(c => c.Category == "Walls").DeltaArea, 9);
        Assert.Equal(30 + 2 - 4, result.QuantitativeImpact.TotalDeltaArea, 9);
    }
}
