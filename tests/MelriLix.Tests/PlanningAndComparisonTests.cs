using System.IO.Compression;
using System.Runtime.CompilerServices;
using ClosedXML.Excel;
using MelriLix.Bootstrapper;
using MelriLix.Core.Abstractions;
using MelriLix.Core.Analytics;
using MelriLix.Core.Licensing;
using MelriLix.Core.Models;
using MelriLix.Core.Rules;
using MelriLix.Core.Services;
using MelriLix.Ifc;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;

namespace MelriLix.Tests;

/// <summary>
/// Phasage et planning, comparaison de versions, batch et analytics : chaque job passe par
/// le service que le programme résout de son conteneur, avec un double de licence enregistré après
/// AddCoreServices.
/// </summary>
public class PlanningAndComparisonTests
{
    private static string Data(string file, [CallerFilePath] string here = "") => Path.Combine(Path.GetDirectoryName(here)!, "Data", file);

    /// <summary>Le conteneur du programme, la licence remplacée par le double des tests.</summary>
    private static ServiceProvider Container(ILicenseManager? licence = null)
    {
        var services = new ServiceCollection().AddCoreServices().AddIfc();
        services.AddSingleton<ILicenseManager>(licence ?? new TestLicenseManager());
        return services.BuildServiceProvider();
    }

    private static Task<List<BimElement>> Load(ServiceProvider services, string path) =>
        services.GetRequiredService<IModelService>().LoadModelAsync(path);

    private static string Id(List<BimElement> elements, string name) => elements.Single(e => e.Name == name).Id;

    // ---------- Phasage et planning ----------

    [Fact]
    public async Task Phasing_builds_the_structure_first_shows_steps_cumulatively_and_exports_json_and_excel()
    {
        using var services = Container();
        var elements = await Load(services, Data("sample.ifc"));
        var phasing = services.GetRequiredService<IConstructionPhasingService>();

        var report = phasing.GeneratePhasing(elements, new PhasingOptions { Strategy = PhasingStrategy.ByCategoryThenLevel });

        Assert.Equal(9, report.TotalElements);
        // Poteau et poutre (ossature) d'abord, la dalle ensuite ; menuiseries et mur intérieur, puis la pièce en dernier
        Assert.Equal(new[] { "Poteau C1", "Poutre B1" }, report.Steps[0].ElementIds.Select(id => report.ElementIndex[id].Name).OrderBy(n => n));
        Assert.Equal("Dalle N1", report.ElementIndex[report.Steps[1].ElementIds.Single()].Name);
        Assert.Equal(new[] { "Fenêtre F1", "Mur Est", "Porte P1" }, report.Steps[^2].ElementIds.Select(id => report.ElementIndex[id].Name).OrderBy(n => n));
        Assert.Equal(3, phasing.GetElementsAtStep(report, 1).Count);
        Assert.Equal(9, phasing.GetElementsAtStep(report, report.Steps.Count - 1).Count);

        var dir = TestEnvironment.NewTempDir();
        var export = services.GetRequiredService<PhasingExportService>();
        export.ExportToJson(report, Path.Combine(dir, "phasage.json"));
        export.ExportToExcel(report, Path.Combine(dir, "phasage.xlsx"));

        var json = JObject.Parse(File.ReadAllText(Path.Combine(dir, "phasage.json")));
        Assert.Equal(report.Steps.Count, (int)json["stepsCount"]!);
        Assert.Equal(report.Steps[1].ElementIds, json["steps"]![1]!["elementIds"]!.Select(t => (string)t!));
        using var book = new XLWorkbook(Path.Combine(dir, "phasage.xlsx"));
        Assert.Equal(report.Steps.Count + 1, book.Worksheets.Count);
        Assert.Equal(9, book.Worksheet("Synthèse").Cell(5, 2).GetValue<int>());
        Assert.Equal("Dalle N1", book.Worksheet("Étape 2").Cell(5, 6).GetString());
    }

    private const string PlanningCsv =
        "TaskId;Name;Start;End;Discipline;Level;Categories\n" +
        "T1;Structure;2025-03-03;2025-03-14;Structure;Niveau 1;columns,beams,floors\n" +
        "T2;Murs;2025-03-10;2025-03-28;Gros oeuvre;Niveau 1;walls\n" +
        "T3;Menuiseries;31/03/2025;11/04/2025;Menuiserie;Niveau 1;doors,windows;;0;45,5\n" +
        "T4;Ligne sans dates;;;Structure;Niveau 1;walls\n";

    private const string PlanningXml =
        "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n" +
        "<Project xmlns=\"http://schemas.microsoft.com/project\"><Tasks>\n" +
        "  <Task><UID>10</UID><Name>Couverture</Name><Start>2025-04-01T08:00:00</Start><Finish>2025-04-15T17:00:00</Finish>" +
        "<Discipline>Couverture</Discipline><Level>Niveau 1</Level><Categories>roofs</Categories><PercentComplete>25</PercentComplete></Task>\n" +
        "</Tasks></Project>";

    private static List<ScheduleTask> ImportPlanning(ServiceProvider services, out ScheduleImportResult csv, out ScheduleImportResult xml)
    {
        var dir = TestEnvironment.NewTempDir();
        File.WriteAllText(Path.Combine(dir, "planning.csv"), PlanningCsv);
        File.WriteAllText(Path.Combine(dir, "planning.xml"), PlanningXml);
        var import = services.GetRequiredService<IScheduleImportService>();
        csv = import.Import(Path.Combine(dir, "planning.csv"));
        xml = import.Import(Path.Combine(dir, "planning.xml"));
        return csv.Tasks.Concat(xml.Tasks).ToList();
    }

    [Fact]
    public void Schedule_import_reads_a_csv_and_a_project_xml_planning_and_reports_the_bad_line()
    {
        using var services = Container();
        ImportPlanning(services, out var csv, out var xml);

        Assert.True(csv.Success, csv.ErrorMessage);
        Assert.Equal(new[] { "T1", "T2", "T3" }, csv.Tasks.Select(t => t.TaskId));
        var t3 = csv.Tasks[2];
        Assert.Equal((new DateTime(2025, 3, 31), new DateTime(2025, 4, 11), "Niveau 1", 45.5), (t3.StartDate, t3.EndDate, t3.Level, t3.ProgressPercent));
        Assert.Equal(new[] { "doors", "windows" }, t3.LinkedCategories);
        Assert.Equal(1, csv.SkippedLines);
        Assert.Contains("Ligne 5", Assert.Single(csv.Warnings));

        // Séparateur virgule : la colonne des catégories, entre guillemets, garde ses virgules
        var comma = Path.Combine(TestEnvironment.NewTempDir(), "planning.csv");
        File.WriteAllText(comma, "TaskId,Name,Start,End,Discipline,Level,Categories,ParentTaskId,IndentLevel,ProgressPercent\n" +
            "T5,Menuiseries,2025-03-31,2025-04-11,Menuiserie,Niveau 1,\"doors,windows\",T3,1,\"45,5\"\n");
        var t5 = Assert.Single(services.GetRequiredService<IScheduleImportService>().Import(comma).Tasks);
        Assert.Equal(new[] { "doors", "windows" }, t5.LinkedCategories);
        Assert.Equal(("T3", 1, 45.5), (t5.ParentTaskId, t5.IndentLevel, t5.ProgressPercent));

        Assert.True(xml.Success, xml.ErrorMessage);
        var roof = Assert.Single(xml.Tasks);
        Assert.Equal(("10", "Couverture", new DateTime(2025, 4, 15, 17, 0, 0), 25.0), (roof.TaskId, roof.Name, roof.EndDate, roof.ProgressPercent));
        Assert.Equal(new[] { "roofs" }, roof.LinkedCategories);
    }

    [Fact]
    public async Task Linking_ties_tasks_to_elements_by_category_and_level_takes_manual_links_and_answers_what_stands_at_a_date()
    {
        using var services = Container();
        var elements = await Load(services, Data("sample.ifc"));
        var tasks = ImportPlanning(services, out _, out _);
        var linking = services.GetRequiredService<ITaskElementLinkingService>();

        var report = linking.LinkAutomatically(tasks, elements);

        Assert.Equal((4, 4, 9, 8, 1), (report.TotalTasks, report.LinkedTasks, report.TotalElements, report.LinkedElements, report.UnlinkedElements));
        Assert.Equal(new[] { "Mur Est", "Mur Sud" }, report.Links.Where(l => l.TaskId == "T2").Select(l => elements.Single(e => e.Id == l.ElementId).Name).OrderBy(n => n));

        // Lien manuel : ajouté une fois, retiré ; un lien automatique n'est pas retiré
        var column = Id(elements, "Poteau C1");
        linking.AddManualLink(report, "T3", column);
        linking.AddManualLink(report, "T3", column);
        Assert.Single(report.Links, l => l.TaskId == "T3" && l.ElementId == column && l.Source == LinkSource.Manual);
        linking.RemoveManualLink(report, "T3", column);
        linking.RemoveManualLink(report, "T1", column);
        Assert.DoesNotContain(report.Links, l => l.TaskId == "T3" && l.ElementId == column);
        Assert.Contains(report.Links, l => l.TaskId == "T1" && l.ElementId == column);

        // Le 20 mars : structure terminée, murs en cours, menuiseries et couverture pas commencées
        var standing = linking.GetElementsAtDate(report, tasks, elements, new DateTime(2025, 3, 20));
        Assert.Equal(new[] { "Dalle N1", "Mur Est", "Mur Sud", "Poteau C1", "Poutre B1" }, standing.Select(e => e.Name).OrderBy(n => n));
    }

    [Fact]
    public async Task Temporal_conflicts_rank_overlaps_of_trades_on_a_level_and_the_annotated_planning_exports_to_json_and_excel()
    {
        using var services = Container();
        var elements = await Load(services, Data("sample.ifc"));
        var tasks = ImportPlanning(services, out _, out _);
        var report = services.GetRequiredService<ITaskElementLinkingService>().LinkAutomatically(tasks, elements);

        var conflicts = services.GetRequiredService<ITemporalConflictDetector>().DetectConflicts(tasks, report);

        // Menuiseries / couverture : près de 10 jours (High) ; structure / murs : 4 jours (Medium) ; murs et menuiseries ne se touchent pas
        Assert.Equal(new[] { ("High", "T3", "10"), ("Medium", "T1", "T2") }, conflicts.Select(c => (c.Severity, c.TaskIdA, c.TaskIdB)));
        Assert.Equal(4, conflicts[1].OverlapDuration.TotalDays);

        var dir = TestEnvironment.NewTempDir();
        var export = services.GetRequiredService<ScheduleExportService>();
        export.ExportToJson(tasks, report, conflicts, Path.Combine(dir, "planning.json"));
        export.ExportToExcel(tasks, report, conflicts, Path.Combine(dir, "planning.xlsx"));

        var json = JObject.Parse(File.ReadAllText(Path.Combine(dir, "planning.json")));
        Assert.Equal((4, report.Links.Count, 2), ((int)json["TaskCount"]!, (int)json["LinkCount"]!, (int)json["ConflictCount"]!));
        using var book = new XLWorkbook(Path.Combine(dir, "planning.xlsx"));
        var planning = book.Worksheet("Planning");
        Assert.Equal(("T2", 2), (planning.Cell(3, 1).GetString(), planning.Cell(3, 9).GetValue<int>()));
        Assert.Equal(report.Links.Count + 1, book.Worksheet("Liaisons").LastRowUsed()!.RowNumber());
        Assert.Equal(("High", "Menuiseries", "Couverture"), (book.Worksheet("Conflits").Cell(2, 1).GetString(), book.Worksheet("Conflits").Cell(2, 2).GetString(), book.Worksheet("Conflits").Cell(2, 3).GetString()));
    }

    // ---------- Comparaison de versions ----------

    /// <summary>
    /// Seconde version de la maquette : poteau C1 déplacé de (-2, -2), poutre B1 supprimée avec ses
    /// relations, poteau C2 ajouté au niveau.
    /// </summary>
    private static string WriteSecondVersion(string dir)
    {
        var lines = File.ReadAllLines(Data("sample.ifc")).ToList();
        lines[lines.FindIndex(l => l.StartsWith("#140="))] = "#140=IFCCARTESIANPOINT((2.,1.,0.));";
        lines.RemoveAll(l => l.StartsWith("#158=") || l.StartsWith("#194=") || l.StartsWith("#236="));
        int contained = lines.FindIndex(l => l.StartsWith("#170="));
        lines[contained] = lines[contained].Replace(",#158,", ",").Replace("#165)", "#165,#303)");
        lines.InsertRange(contained, new[]
        {
            "#300=IFCCARTESIANPOINT((1.,3.,0.));",
            "#301=IFCAXIS2PLACEMENT3D(#300,$,$);",
            "#302=IFCLOCALPLACEMENT(#44,#301);",
            "#303=IFCCOLUMN('1CoLuMn000000000000002',#5,'Poteau C2',$,$,#302,#146,$,.COLUMN.);"
        });
        var path = Path.Combine(dir, "sample_v2.ifc");
        File.WriteAllLines(path, lines);
        return path;
    }

    [Fact]
    public async Task Version_comparison_finds_the_moved_removed_and_added_elements_and_exports_csv_json_and_bcf()
    {
        using var services = Container();
        var dir = TestEnvironment.NewTempDir();
        var baseline = await Load(services, Data("sample.ifc"));
        var current = await Load(services, WriteSecondVersion(dir));
        var comparison = services.GetRequiredService<IModelComparisonService>();

        // Options de ComparisonViewModel.RunComparison
        var result = await comparison.CompareVersionsAsync(baseline, current, new VersionComparisonOptions
        {
            BaselineLabel = "sample.ifc", CurrentLabel = "sample_v2.ifc",
            EnableGeometricComparison = true, EnableHeuristicMatching = true, CompareMaterials = true, CompareClassification = true
        });

        Assert.Equal((1, 1, 1, 7), (result.Statistics.AddedElements, result.Statistics.DeletedElements, result.Statistics.ModifiedElements, result.Statistics.UnchangedElements));
        var moved = result.Deltas.Single(d => d.Change == ChangeType.Modified);
        Assert.Equal("Poteau C1", moved.ElementName);
        Assert.Equal(Math.Sqrt(8), moved.SpatialDisplacementMeters!.Value, 2);
        Assert.Equal("Poutre B1", result.Deltas.Single(d => d.Change == ChangeType.Deleted).ElementName);
        Assert.Equal(("Poteau C2", "1CoLuMn000000000000002"), result.Deltas.Where(d => d.Change == ChangeType.Added).Select(d => (d.ElementName, d.ElementId)).Single());

        var csv = comparison.ExportComparisonToCsv(result).Split('\n', StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal(4, csv.Length);
        Assert.Contains(csv, l => l.StartsWith(Id(baseline, "Poutre B1") + ";Poutre B1;Supprimé;beams;Structure;Niveau 1"));
        var json = JObject.Parse(comparison.ExportComparisonToJson(result));
        Assert.Equal(3, json["Deltas"]!.Count());

        var bcf = Path.Combine(dir, "comparaison.bcfzip");
        Assert.True(services.GetRequiredService<BcfExportService>().ExportToBcf(result, bcf, "Claire Martin"));
        using var zip = ZipFile.OpenRead(bcf);
        var markups = zip.Entries.Where(e => e.FullName.EndsWith("/markup.bcf")).Select(e => new StreamReader(e.Open()).ReadToEnd()).ToList();
        Assert.Equal(3, markups.Count);
        Assert.Contains(markups, m => m.Contains("<Title>Élément supprimé : Poutre B1 [beams]</Title>") && m.Contains("Priority=\"Critical\""));
        Assert.Contains(zip.Entries, e => e.FullName == "bcf.version");

        // Un écart sur un paramètre ignoré laisse l'élément inchangé, y compris dans son groupe
        current.Single(e => e.Name == "Mur Sud").Parameters["Commentaire"] = "revu";
        var ignored = await comparison.CompareVersionsAsync(baseline, current, new VersionComparisonOptions { IgnoredParameters = { "Commentaire" } });
        Assert.Equal((7, 7, 2), (ignored.Statistics.UnchangedElements, ignored.ByCategory.Sum(c => c.Unchanged), comparison.FilterByCategory(ignored, "walls").Statistics.UnchangedElements));
    }

    // ---------- Traitement par lot ----------

    [Fact]
    public async Task Batch_processes_every_ifc_of_a_folder_and_names_the_file_that_failed()
    {
        using var services = Container();
        var dir = TestEnvironment.NewTempDir();
        File.Copy(Data("sample.ifc"), Path.Combine(dir, "a_sample.ifc"));
        File.Copy(Data("sample_mm_ifc2x3.ifc"), Path.Combine(dir, "b_sample_mm.ifc"));
        File.WriteAllText(Path.Combine(dir, "c_casse.ifc"), "ceci n'est pas un fichier IFC");

        // Comme BatchProcessingCommand : le service du conteneur (enveloppe sécurisée)
        var result = await services.GetRequiredService<IBatchProcessingService>().ProcessDirectoryAsync(dir, false, CancellationToken.None, null);

        Assert.Equal((3, 2, 1), (result.TotalFiles, result.SuccessfulFiles, result.FailedFiles));
        var failed = result.FileResults.Single(f => !f.Success);
        Assert.Equal("c_casse.ifc", failed.FileName);
        Assert.False(string.IsNullOrWhiteSpace(failed.ErrorMessage));
        Assert.Equal(9, result.FileResults.Single(f => f.FileName == "a_sample.ifc").ElementCount);
        Assert.Equal(result.FileResults.Where(f => f.Success).Sum(f => f.ElementCount), result.TotalElements);
    }

    [Fact]
    public async Task Batch_processing_refuses_a_trial_licence()
    {
        using var services = Container(new TestLicenseManager(LicenseType.Trial));
        var dir = TestEnvironment.NewTempDir();
        File.Copy(Data("sample.ifc"), Path.Combine(dir, "sample.ifc"));

        // Le service vérifie lui-même la fonctionnalité "BatchProcessing", sous l'enveloppe sécurisée
        var ex = await Assert.ThrowsAsync<LicenseNotValidException>(() =>
            services.GetRequiredService<BatchProcessingService>().ProcessDirectoryAsync(dir, false, CancellationToken.None, null));
        Assert.Contains("BatchProcessing", ex.Message);
    }

    // ---------- Analytics ----------

    [Fact]
    public async Task Analytics_gives_statistics_anomalies_trends_from_history_and_recommendations()
    {
        using var services = Container();
        var elements = new List<BimElement>();
        foreach (var (area, i) in new[] { 10.0, 11, 12, 11, 10, 100 }.Select((a, i) => (a, i)))
            elements.Add(new Wall { Id = "W" + i, Name = "Mur " + i, Category = "walls", Level = "R+0", Area = area, Volume = area * 0.2, Material = "Béton" });
        for (int i = 0; i < 51; i++)
            elements.Add(new Door { Id = "D" + i, Name = "Porte " + i, Category = "doors", Level = i == 0 ? null : "R+0" });
        var results = new List<RuleResult>
        {
            new RuleResult { RuleId = "PORTE_LARGEUR", IsValid = false, FailedElementIds = Enumerable.Range(1, 6).Select(i => "D" + i).ToList() },
            new RuleResult { RuleId = "MUR_EPAISSEUR", IsValid = false, FailedElementIds = new List<string> { "W5" } }
        };
        // Historique comme AnalyticsViewModel le construit depuis les instantanés (métadonnées seules)
        var context = new ProjectContext
        {
            HistoricalData = new List<HistoricalData>
            {
                new HistoricalData { Date = new DateTime(2025, 1, 10), Metadata = new Dictionary<string, object> { ["QualityScore"] = 70.0, ["ElementCount"] = 80 } },
                new HistoricalData { Date = new DateTime(2025, 2, 10), Metadata = new Dictionary<string, object> { ["QualityScore"] = 75.0, ["ElementCount"] = 70 } }
            }
        };

        var analytics = await services.GetRequiredService<AnalyticsEngine>().AnalyzeProjectAsync(elements, results, context);

        Assert.Equal(57, analytics.Statistics.TotalElements);
        Assert.Equal(new Dictionary<string, int> { ["walls"] = 6, ["doors"] = 51 }, analytics.Statistics.ElementsByCategory);
        Assert.Equal(102, analytics.Statistics.MissingParameters);
        Assert.Contains(analytics.Anomalies, a => a.Type == "StatisticalOutlier" && a.ElementId == "W5");
        Assert.Contains(analytics.Anomalies, a => a.Id == "STRUCT_NO_LEVEL_D0");
        Assert.Contains(analytics.Anomalies, a => a.Id == "CONC_PORTE_LARGEUR");
        var count = Assert.Single(analytics.Trends);
        Assert.Equal(new[] { 80.0, 70, 57 }, count.DataPoints.Select(p => p.Value));
        Assert.Equal("Baisse", count.TrendDirection);
        Assert.Equal("Paramètres manquants", Assert.Single(analytics.Recommendations).Title);
    }
}
