using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using ClosedXML.Excel;
using MelriLix.Bootstrapper;
using MelriLix.Core.Abstractions;
using MelriLix.Core.Configuration;
using MelriLix.Core.Licensing;
using MelriLix.Core.Models;
using MelriLix.Core.Services;
using MelriLix.Ifc;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PdfSharpCore.Pdf.IO;

namespace MelriLix.Tests;

/// <summary>
/// One test per module job of the program's tabs: clashes, fire safety, accessibility,
/// corrections, carbon and the RE2020 certified report, each through the service the program's
/// container resolves.
/// </summary>
public class ModuleJobsTests
{
    private const string MurSud = "2O2Fr$t4X7Zf8NOew3FLOH", MurEst = "3O2Fr$t4X7Zf8NOew3FLOH";
    private const string PorteP1 = "1DoOr0000000000000001a", FenetreF1 = "1WiNd0000000000000001a";

    /// <summary>The program's container, with the tests' licence double registered after AddCoreServices.</summary>
    private static ServiceProvider Container()
    {
        var services = new ServiceCollection().AddCoreServices().AddIfc();
        services.AddSingleton<ILicenseManager>(new TestLicenseManager());
        return services.BuildServiceProvider();
    }

    private static string SamplePath([CallerFilePath] string thisFile = "") =>
        Path.Combine(Path.GetDirectoryName(thisFile)!, "Data", "sample.ifc");

    private static Task<List<BimElement>> LoadSample(IServiceProvider services) =>
        services.GetRequiredService<IModelService>().LoadModelAsync(SamplePath());

    [Fact]
    public async Task ClashesOfTheSampleUseTheConfiguredTolerancesAndExportToBcfAndExcel()
    {
        using var services = Container();
        var elements = await LoadSample(services);
        // Un tuyau qui n'entame le Mur Sud que de 5 mm : sous la tolérance STR/MEP, pas de clash.
        elements.Add(new MepElement
        {
            Id = "PIPE1", Name = "Tuyau EU", Category = "Pipes", Level = "Niveau 1",
            Parameters = { ["BoundingBoxMin"] = "2,0.095,4", ["BoundingBoxMax"] = "3,0.5,4.1" }
        });
        // Une poutre, rangée sous "beams" comme le font les extracteurs, qui traverse la fenêtre F1.
        elements.Add(new Beam
        {
            Id = "B2", Name = "Linteau", Category = "beams", Level = "Niveau 1",
            Parameters = { ["BoundingBoxMin"] = "4.8,1.6,4.5", ["BoundingBoxMax"] = "5.2,1.8,4.7" }
        });
        var clashService = services.GetRequiredService<IClashDetectionService>();
        var settings = services.GetRequiredService<IConfigurationManager>().GetSettings().Rules.ClashDetection;
        var tests = clashService.GetDefaultTests();
        // Comme ClashViewModel.ApplyConfiguredTolerances.
        tests.Single(t => t.Name == "STR vs MEP").Tolerance = settings.ToleranceStrMep;
        tests.Single(t => t.Name == "STR vs ARQ").Tolerance = settings.ToleranceStrArq;
        tests.Single(t => t.Name == "ARQ vs MEP").Tolerance = settings.ToleranceArqMep;

        var report = await clashService.DetectClashesAsync(elements, tests, CancellationToken.None);

        Assert.Equal(new[] { (MurSud, PorteP1), (MurEst, FenetreF1), ("B2", FenetreF1) }.OrderBy(p => p.Item1),
            report.Clashes.Select(c => (c.ElementIdA, c.ElementIdB)).OrderBy(p => p.Item1));
        Assert.All(report.Clashes, c => Assert.Equal("STR vs ARQ", c.TestName));
        Assert.All(report.Clashes, c => Assert.Equal(0.2, c.PenetrationDepth, 6));
        Assert.Equal(3, report.CriticalCount);
        Assert.Equal("Niveau 1", Assert.Single(report.GroupsByLevel).Key);

        var dir = TestEnvironment.NewTempDir();
        var bcf = Path.Combine(dir, "clashes.bcf");
        Assert.True(services.GetRequiredService<ClashBcfExportService>().ExportToBcf(report, bcf, "Testeur"));
        using (var zip = ZipFile.OpenRead(bcf))
        {
            Assert.NotNull(zip.GetEntry("bcf.version"));
            var titles = zip.Entries.Where(e => e.Name == "markup.bcf")
                .Select(e => { using var s = e.Open(); return XDocument.Load(s).Root!.Element("Topic")!.Element("Title")!.Value; })
                .ToList();
            Assert.Contains("STR vs ARQ: Mur Sud vs Porte P1", titles);
            Assert.Contains("STR vs ARQ: Mur Est vs Fenêtre F1", titles);
            var selected = zip.Entries.Where(e => e.Name == "viewpoint.bcfv")
                .SelectMany(e => { using var s = e.Open(); return XDocument.Load(s).Descendants("Component").Select(c => (string)c.Attribute("IfcGuid")!).ToList(); });
            Assert.Equal(new[] { "B2", FenetreF1, FenetreF1, MurEst, MurSud, PorteP1 }.OrderBy(x => x), selected.OrderBy(x => x));
        }

        var xlsx = Path.Combine(dir, "clashes.xlsx");
        services.GetRequiredService<ClashExcelExportService>().ExportToExcel(report, xlsx);
        using var workbook = new XLWorkbook(xlsx);
        Assert.Equal(3, workbook.Worksheet("Synthese").Cell("B5").GetValue<int>());
        var all = workbook.Worksheet("Tous les Clashes");
        Assert.Equal(new[] { "Linteau", "Mur Est", "Mur Sud" }, new[] { all.Cell(2, 3).GetString(), all.Cell(3, 3).GetString(), all.Cell(4, 3).GetString() }.OrderBy(x => x));
        Assert.True(all.Cell(5, 1).IsEmpty());
        Assert.Equal(3, workbook.Worksheet("Critical").RowsUsed().Count() - 1);
    }

    [Fact]
    public async Task FireSafetyOfTheSampleFlagsTheUnderRatedDoorAndWallsAndExportsThreeFormats()
    {
        using var services = Container();
        var elements = await LoadSample(services);

        // Les options par défaut de FireSafetyViewModel.
        var result = await services.GetRequiredService<IFireSafetyService>().AnalyzeAsync(elements, new FireSafetyOptions
        {
            ErpType = "ERP_M", ErpCategory = "1", CheckCompartments = true, CheckEgress = true, CheckFireDoors = true, CheckSprinklers = true
        });

        // ERP_M : murs REI 120 et portes EI 60 requis ; la maquette porte REI 60 et EI 30.
        var compartment = Assert.Single(result.CompartmentResults);
        Assert.False(compartment.IsCompliant);
        Assert.Equal("REI 60", compartment.WallFireRating);
        var egress = Assert.Single(result.EgressResults);
        Assert.True(egress.IsCompliant);
        Assert.Equal((1, 1, 0.9), (egress.OccupantLoad, egress.ExitCount, egress.EgressWidth));
        var door = Assert.Single(result.FireDoorResults);
        Assert.Equal((PorteP1, "EI 30", "EI 60", false), (door.DoorId, door.FireRating, door.RequiredRating, door.IsCompliant));
        Assert.Equal(100.0 / 3, result.GlobalComplianceRate, 6);
        Assert.Equal("Non conforme — critique", result.GlobalComplianceLabel);
        Assert.Contains(result.CriticalIssues, i => i.Contains(PorteP1));

        // ERP_R_5 : une unité de passage (0,90 m) pour 50 personnes ; 600 m² font 60 personnes, donc 2 UP (1,80 m).
        var hall = new List<BimElement>
        {
            new MepElement { Id = "S1", Category = "Rooms", Level = "RDC", Parameters = { ["Area"] = 600.0 } },
            new Door { Id = "P1", Category = "Doors", Level = "RDC", Width = 0.8 },
            new Door { Id = "P2", Category = "Doors", Level = "RDC", Width = 0.8 }
        };
        var r5 = await services.GetRequiredService<IFireSafetyService>().AnalyzeAsync(hall, new FireSafetyOptions { ErpType = "ERP_R", ErpCategory = "5", CheckEgress = true });
        var hallEgress = Assert.Single(r5.EgressResults);
        Assert.Equal((60, 2, 1.8, false), (hallEgress.OccupantLoad, hallEgress.ExitCount, hallEgress.MinRequiredWidth, hallEgress.IsCompliant));

        var export = services.GetRequiredService<IFireSafetyExportService>();
        var dir = TestEnvironment.NewTempDir();
        export.ExportExcel(result, Path.Combine(dir, "feu.xlsx"));
        using (var workbook = new XLWorkbook(Path.Combine(dir, "feu.xlsx")))
        {
            Assert.Equal("Non conforme — critique", workbook.Worksheet("Récapitulatif").Cell(6, 2).GetString());
            Assert.Equal(PorteP1, workbook.Worksheet("Portes coupe-feu").Cell(2, 1).GetString());
        }
        export.ExportPdf(result, Path.Combine(dir, "feu.pdf"));
        using (var pdf = PdfReader.Open(Path.Combine(dir, "feu.pdf"), PdfDocumentOpenMode.Import))
            Assert.Equal(1, pdf.PageCount);
        export.ExportJson(result, Path.Combine(dir, "feu.json"));
        var json = JsonConvert.DeserializeObject<FireSafetyResult>(File.ReadAllText(Path.Combine(dir, "feu.json")))!;
        Assert.Equal(result.GlobalComplianceRate, json.GlobalComplianceRate);
        Assert.Equal(PorteP1, Assert.Single(json.FireDoorResults).DoorId);
    }

    [Fact]
    public async Task AccessibilityFlagsNarrowDoorSmallWcAndSteepRampWithScriptedCorrections()
    {
        using var services = Container();
        var elements = await LoadSample(services);
        elements.Add(new Door { Id = "D2", Name = "Porte étroite", Category = "Doors", Level = "Niveau 1", Width = 0.8 });
        elements.Add(new Floor { Id = "WC1", Name = "WC PMR", Category = "Rooms", Level = "Niveau 1", Area = 1.5 });
        elements.Add(new StructuralElement { Id = "R1", Name = "Rampe d'accès", Category = "Ramps", Level = "Niveau 1", Parameters = { ["Slope"] = 0.08 } });
        elements.Add(new StructuralElement { Id = "GC1", Name = "Main courante", Category = "Railings", Family = "Rampe bois", Level = "Niveau 1" }); // pas une rampe
        var pmr = services.GetRequiredService<IPmrAccessibilityService>();

        var report = pmr.CheckAccessibility(elements, SamplePath());

        // L'ordre et les types que lit PmrViewModel.
        Assert.Equal(new[] { PmrCheckType.DoorPassageWidth, PmrCheckType.SanitaryRotationArea, PmrCheckType.RampSlope },
            report.Checks.Select(c => c.CheckType));
        var doors = report.Checks[0];
        Assert.Equal((2, 1), (doors.TotalChecked, doors.CompliantCount)); // Porte P1 à 0,90 m passe
        Assert.Equal("D2", Assert.Single(doors.Details).ElementId);
        Assert.Equal("WC1", Assert.Single(report.Checks[1].Details).ElementId); // le WC de la maquette (4,50 m²) passe
        Assert.Equal(0.08, Assert.Single(report.Checks[2].Details).MeasuredValue, 6);
        Assert.Equal(3, report.TotalNonCompliantElements);
        Assert.Equal(0, report.CompliantChecks);
        // Taux en pourcentage, sur les éléments vérifiés : PmrViewModel le compare à 100 et 80.
        Assert.Equal(50, doors.ComplianceRate, 6);
        Assert.Equal(40, report.ComplianceRate, 6);

        var corrections = pmr.GeneratePmrCorrections(report);

        Assert.Equal(new[] { "SCRIPT_PMR_DoorPassageWidth", "SCRIPT_PMR_SanitaryRotationArea", "SCRIPT_PMR_RampSlope" },
            corrections.Scripts.Select(s => s.ScriptId));
        Assert.Equal(corrections.Scripts.Select(s => s.ScriptId), corrections.Suggestions.Select(s => s.ScriptId));
        Assert.Contains("\"D2\"", corrections.Scripts[0].Content);
        Assert.Contains("\"WC1\"", corrections.Scripts[1].Content);
        Assert.Contains("\"R1\"", corrections.Scripts[2].Content);
    }

    [Fact]
    public async Task CorrectionScriptsOfTheSampleExportAsDynamoGraphs()
    {
        using var services = Container();
        var elements = await LoadSample(services);
        // Un mur sans nom : le contrôle NAME échoue et appelle un script de renommage.
        elements.Add(new Wall { Id = "W9", Category = "walls", Family = "Mur de base", Type = "Béton 20", Level = "Niveau 1", Area = 10, Volume = 2, Thickness = 0.2, Length = 4, Height = 2.5 });
        var validation = services.GetRequiredService<IElementValidationService>().ValidateExtractedElements(elements, "IFC");
        Assert.Contains(validation.Checks, c => c.CheckId == "NAME" && !c.IsValid);
        var report = services.GetRequiredService<IAutoCorrectionService>().GenerateCorrections(validation, null, elements, SamplePath());
        Assert.NotEmpty(report.Scripts);

        var dynDir = Path.Combine(TestEnvironment.NewTempDir(), "Dynamo");
        var dynFiles = services.GetRequiredService<IDynamoExportService>().ExportAllToDynamo(report, dynDir);

        Assert.Equal(report.Scripts.Count, dynFiles.Count);
        Assert.All(dynFiles, f => Assert.Equal(".dyn", Path.GetExtension(f)));
        foreach (var script in report.Scripts)
        {
            var dyn = JObject.Parse(File.ReadAllText(Path.Combine(dynDir, script.ScriptId + ".dyn")));
            var node = Assert.Single((JArray)dyn["Nodes"]!);
            Assert.Equal(script.Content, (string)node["Code"]!);
            Assert.Equal((string)node["Id"]!, (string)dyn["View"]!["NodeViews"]![0]!["Id"]!);
        }
    }

    [Fact]
    public async Task CarbonOfTheSampleIsTheLocalEstimateWhenServerCarbonIsOff()
    {
        using var services = Container();
        var elements = await LoadSample(services);
        var carbon = services.GetRequiredService<ICarbonEstimationService>();
        Assert.IsType<SecuredCarbonEstimationService>(carbon);
        var floorArea = elements.OfType<Floor>().Sum(f => f.Area);

        var report = carbon.EstimateCarbon(elements, floorArea, SamplePath(), new CarbonEstimationOptions { BuildingType = Re2020BuildingType.LogementCollectif });

        Assert.False(report.IsServerCertified);
        Assert.Null(report.DegradedReason);
        Assert.True(report.TotalIcConstruction > 0);
        Assert.Equal(report.TotalIcConstruction / 20, report.TotalIcPerM2, 6);
        // Béton des murs, de la dalle et du poteau ; la poutre acier, la porte et la toiture n'ont pas de volume exploitable.
        Assert.Equal(new[] { "columns", "floors", "walls" }, report.Lines.Select(l => l.Category).OrderBy(c => c));
        Assert.All(report.Lines, l => Assert.Equal("Béton", l.Material));
    }

    [Fact]
    public void ServerCarbonRequiredOnATrialIsRefusedBeforeTheServerAndGivesTheUncertifiedLocalPreview()
    {
        var services = new ServiceCollection().AddCoreServices().AddIfc();
        services.AddSingleton<ILicenseManager>(new TestLicenseManager(LicenseType.Trial));
        var settings = new AppSettings();
        settings.Security.RequireServerCarbon = true;
        services.AddSingleton<IConfigurationManager>(new AuditModel.Settings(settings));
        var gateway = new CountingGateway();
        services.AddSingleton<IComputeGateway>(gateway);
        using var provider = services.BuildServiceProvider();
        var elements = new List<BimElement> { new Slab { Id = "S1", Category = "Floors", Material = "Béton", Volume = 4, Area = 20, Thickness = 0.2 } };

        var report = provider.GetRequiredService<ICarbonEstimationService>().EstimateCarbon(elements, 20, "m.ifc", new CarbonEstimationOptions());

        Assert.Equal(0, gateway.Calls);
        Assert.False(report.IsServerCertified);
        Assert.Contains("CarbonRE2020", report.DegradedReason);
        Assert.Contains(report.DegradedReason, report.Warnings);
        Assert.Single(report.Lines);
        Assert.True(report.TotalIcConstruction > 0);
    }

    private sealed class CountingGateway : IComputeGateway
    {
        public int Calls;
        public Task<ComputeRunResult> RunAsync(string operation, string inputJson, string featureToken = null, CancellationToken cancellationToken = default)
        {
            Calls++;
            return Task.FromResult<ComputeRunResult>(null!);
        }
    }

    [Fact]
    public async Task Re2020CertifiedReportIsAPdfWhoseHashVerifiesUntilAByteChanges()
    {
        using var services = Container();
        var elements = await LoadSample(services);
        var carbon = services.GetRequiredService<ICarbonEstimationService>().EstimateCarbon(elements, 20, SamplePath(), new CarbonEstimationOptions());
        var service = services.GetRequiredService<IRe2020CertifiedReportService>();
        var pdf = Path.Combine(TestEnvironment.NewTempDir(), "RE2020.pdf");

        var result = service.GenerateCertifiedReport(pdf, carbon, new Re2020CertifiedReportOptions
        {
            ProjectInfo = new Re2020ProjectInfo { ProjectName = "Projet Test", AuditorName = "Testeur", ModelPath = SamplePath(), ReferenceAreaM2 = 20 }
        });

        Assert.True(result.Success, result.ErrorMessage);
        using (var doc = PdfReader.Open(pdf, PdfDocumentOpenMode.Import))
            Assert.Equal(9, doc.PageCount); // garde, projet, indicateurs, conformité, lots, ACV, matériaux, traçabilité, conclusion
        Assert.True(File.Exists(Path.ChangeExtension(pdf, ".re2020.json")));
        var entry = service.GetReportHistory().Single(h => h.ReportId == result.Metadata.ReportId);
        Assert.Equal((pdf, "Projet Test", result.Metadata.DocumentHash), (entry.FilePath, entry.ProjectName, entry.DocumentHash));
        Assert.True(service.VerifyReportIntegrity(pdf, entry.DocumentHash));

        var bytes = File.ReadAllBytes(pdf);
        bytes[bytes.Length / 2] ^= 0x01;
        File.WriteAllBytes(pdf, bytes);
        Assert.False(service.VerifyReportIntegrity(pdf, entry.DocumentHash));
    }
}
