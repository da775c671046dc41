using MelriLix.Core.Configuration;
using MelriLix.Core.Models;
using MelriLix.Core.Services;
using Newtonsoft.Json.Linq;

namespace MelriLix.Tests;

internal static class AuditModel
{
    public static Wall Wall(string id, string name = "Mur BA 20", string level = "R+0") => new Wall
    {
        Id = id, Name = name, Category = "walls", Family = "Basic Wall", Type = "BA 20", Level = level,
        Area = 10, Volume = 2, Thickness = 0.2, Length = 4, Height = 2.5
    };

    public static Door Door(string id, string level = "R+0") => new Door
    {
        Id = id, Name = "Porte 90", Category = "doors", Family = "MLX_Porte", Type = "90x210", Level = level, Width = 0.9, Height = 2.1
    };

    public static List<BimElement> Clean() => new List<BimElement>
    {
        Wall("1"), Door("2"),
        new Floor { Id = "3", Name = "Dalle", Category = "floors", Level = "R+0", Area = 50, Volume = 10, Thickness = 0.2 }
    };

    /// <summary>Configuration double: returns the given settings, writes nothing.</summary>
    public sealed class Settings : IConfigurationManager
    {
        private readonly AppSettings _settings;
        public Settings(AppSettings settings) => _settings = settings;
        public AppSettings GetSettings() => _settings;
        public void SaveSettings(AppSettings settings) { }
        public void ResetToDefaults() { }
        public string GetFullPath(string relativePath) => relativePath;
        public T LoadConfiguration<T>(string filePath) where T : class, new() => new T();
        public void SaveConfiguration<T>(string filePath, T configuration) { }
    }
}

public class ElementValidationServiceTests
{
    private static List<string> Failed(ValidationReport r) => r.Checks.Where(c => !c.IsValid).Select(c => c.CheckId).OrderBy(x => x).ToList();

    [Fact]
    public void Nameless_wall_duplicate_id_and_missing_level_fail_their_checks_and_a_clean_model_passes()
    {
        var service = new ElementValidationService(new TestLogger());

        var clean = service.ValidateExtractedElements(AuditModel.Clean(), "IFC");
        Assert.True(clean.IsFullyValid, string.Join(" | ", clean.Checks.Where(c => !c.IsValid).Select(c => c.CheckId + ": " + c.Message)));
        Assert.Contains(clean.Checks, c => c.CheckId == "PARAM_WALLS");

        var broken = new List<BimElement>
        {
            AuditModel.Wall("1", name: null), AuditModel.Wall("2"), AuditModel.Wall("2"), AuditModel.Door("4", level: "")
        };
        var report = service.ValidateExtractedElements(broken, "IFC");

        Assert.Equal(new[] { "DUP", "LEVEL", "NAME", "PARAM_WALLS" }, Failed(report));
        var name = report.Checks.Single(c => c.CheckId == "NAME").Details.Single();
        Assert.Equal(("1", "walls", "R+0"), (name.ElementId, name.Type, name.Level));
        Assert.Equal("2", report.Checks.Single(c => c.CheckId == "DUP").Details.Single().ElementId);
        Assert.Equal("4", report.Checks.Single(c => c.CheckId == "LEVEL").Details.Single().ElementId);
        Assert.Contains("Name", report.Checks.Single(c => c.CheckId == "PARAM_WALLS").Details.Single().Issue);
    }

    [Fact]
    public void Geometry_and_range_checks_flag_empty_inconsistent_and_implausible_elements()
    {
        var elements = AuditModel.Clean();
        elements.Add(new Floor { Id = "10", Name = "Vide", Category = "floors", Level = "R+0" });                                // GEOM (et PARAM_FLOORS : Area)
        elements.Add(new Slab { Id = "11", Name = "Dalle", Category = "slabs", Level = "R+0", Area = 10, Thickness = 0.2, Volume = 5 }); // VOLCONSIST
        elements.Add(new Window { Id = "12", Name = "Baie", Category = "windows", Level = "R+0", Width = 8, Height = 2 });          // RANGE (Width)

        var report = new ElementValidationService(new TestLogger()).ValidateExtractedElements(elements, "IFC");

        Assert.Equal(new[] { "GEOM", "PARAM_FLOORS", "RANGE", "VOLCONSIST" }, Failed(report));
        Assert.Equal("10", report.Checks.Single(c => c.CheckId == "GEOM").Details.Single().ElementId);
        Assert.Equal("11", report.Checks.Single(c => c.CheckId == "VOLCONSIST").Details.Single().ElementId);
        Assert.Equal("12", report.Checks.Single(c => c.CheckId == "RANGE").Details.Single().ElementId);
    }

    [Fact]
    public void Revit_source_adds_host_links_and_shared_coordinate_checks_from_the_first_element()
    {
        var elements = AuditModel.Clean();
        var first = elements[0];
        first.Parameters["_RevitLinks_Count"] = 2;
        first.Parameters["_RevitLinks_NotLoaded"] = 1;
        first.Parameters["_RevitLinks_Details"] = @"C:\Liens\STR.rvt|Loaded|Overlay;;C:\Liens\CVC.rvt|NotLoaded|Attachment";
        first.Parameters["_ProjectBasePoint_Found"] = true;
        first.Parameters["_SurveyPoint_Found"] = true;
        first.Parameters["_SharedCoordinates_Active"] = false;

        var service = new ElementValidationService(new TestLogger());
        var revit = service.ValidateExtractedElements(elements, "Revit");

        Assert.Equal(new[] { "DOOR_WIN_HOST", "REVIT_LINKS", "SHARED_COORDS" }, Failed(revit));
        Assert.Equal("2", revit.Checks.Single(c => c.CheckId == "DOOR_WIN_HOST").Details.Single().ElementId);
        Assert.Equal(@"C:\Liens\CVC.rvt", revit.Checks.Single(c => c.CheckId == "REVIT_LINKS").Details.Single().ElementName);

        elements[1].Parameters["Host Id"] = "1";
        first.Parameters["_RevitLinks_NotLoaded"] = 0;
        first.Parameters["_RevitLinks_Details"] = @"C:\Liens\STR.rvt|Loaded|Overlay";
        first.Parameters["_SharedCoordinates_Active"] = true;
        Assert.True(service.ValidateExtractedElements(elements, "Revit").IsFullyValid);
        Assert.DoesNotContain(service.ValidateExtractedElements(elements, "IFC").Checks, c => c.CheckId is "DOOR_WIN_HOST" or "REVIT_LINKS" or "SHARED_COORDS");
    }
}

public class BimCharterComplianceServiceTests
{
    [Fact]
    public void Family_naming_pattern_flags_the_family_that_breaks_it_and_an_empty_charter_is_fully_compliant()
    {
        var service = new BimCharterComplianceService(new TestLogger());
        var elements = new List<BimElement> { AuditModel.Wall("1"), AuditModel.Door("2") };
        elements[1].Family = "ARC_MLX_Porte";

        var empty = service.CheckCompliance(elements, new BimCharterDefinition(), null);
        Assert.Empty(empty.Results);
        Assert.Equal(100, empty.ComplianceRate);

        // Unanchored like the charter editor's tester: "MLX_" matches inside "ARC_MLX_Porte".
        var report = service.CheckCompliance(elements, new BimCharterDefinition { NamingPattern = "MLX_" }, null);
        var result = Assert.Single(report.Results);
        Assert.Equal("CHARTER_NAMING_FAMILY", result.CheckId);
        Assert.False(result.IsCompliant);
        var detail = Assert.Single(result.Details);
        Assert.Equal(("1", "walls"), (detail.ElementId, detail.Category));
        Assert.Contains("Basic Wall", detail.Issue);
        Assert.Equal(0, report.ComplianceRate);
    }

    [Fact]
    public void File_rules_read_the_model_file_name_size_and_ifc_header()
    {
        var dir = TestEnvironment.NewTempDir();
        var path = Path.Combine(dir, "PRJ_ARC_Maquette.ifc");
        File.WriteAllText(path, "ISO-10303-21;\nHEADER;\nFILE_DESCRIPTION(('ViewDefinition [CoordinationView_V2.0]'),'2;1');\nFILE_SCHEMA(('IFC2X3'));\nENDSEC;\nDATA;\nENDSEC;\nEND-ISO-10303-21;\n");
        var charter = new BimCharterDefinition { FileNamingPattern = "^PRJ_[A-Z]{3}_", MaxFileSizeMB = 1, RequiredIfcVersion = "IFC4" };
        var service = new BimCharterComplianceService(new TestLogger());

        var report = service.CheckCompliance(new List<BimElement>(), charter, path);

        Assert.True(report.Results.Single(r => r.CheckId == "CHARTER_FILE_NAMING").IsCompliant);
        Assert.True(report.Results.Single(r => r.CheckId == "CHARTER_FILE_SIZE").IsCompliant);
        var ifc = report.Results.Single(r => r.CheckId == "CHARTER_IFC_VERSION");
        Assert.False(ifc.IsCompliant);
        Assert.Contains("IFC2X3", ifc.Message);

        charter.RequiredIfcVersion = "ifc2x3";
        Assert.True(service.CheckCompliance(new List<BimElement>(), charter, path).Results.Single(r => r.CheckId == "CHARTER_IFC_VERSION").IsCompliant);
        // Sans chemin, chaque règle de fichier reste présente mais non vérifiable.
        Assert.Equal(3, service.CheckCompliance(new List<BimElement>(), charter, null).Results.Count(r => r.IsCompliant && r.Severity == CharterSeverity.Info));
    }
}

public class AutoCorrectionServiceTests
{
    [Fact]
    public void Failed_name_and_param_checks_get_scripted_suggestions_and_a_clean_report_gets_none()
    {
        var elements = new List<BimElement> { AuditModel.Wall("101", name: null), AuditModel.Wall("102"), AuditModel.Door("103", level: null) };
        var validation = new ElementValidationService(new TestLogger()).ValidateExtractedElements(elements, "IFC");
        var dashboard = new ModelHealthDashboardService().BuildDashboard(elements, validation, null, null, "m.ifc");
        var service = new AutoCorrectionService(new TestLogger());

        var report = service.GenerateCorrections(validation, dashboard, elements, "m.ifc");

        Assert.Equal(new[] { "LEVEL", "NAME", "PARAM_WALLS" }, report.Suggestions.Select(s => s.CheckId).OrderBy(x => x));
        var name = report.Suggestions.Single(s => s.CheckId == "NAME");
        Assert.Equal("Nommage", name.Domain);
        Assert.True(name.IsScriptable);
        Assert.Equal(new[] { "101" }, name.AffectedElementIds);
        Assert.Contains("'101'", report.Scripts.Single(s => s.ScriptId == name.ScriptId).Content);
        var param = report.Suggestions.Single(s => s.CheckId == "PARAM_WALLS");
        Assert.Equal("Quantitatifs", param.Domain);
        Assert.Contains("PARAMS = ['Name']", report.Scripts.Single(s => s.ScriptId == param.ScriptId).Content);
        var level = report.Suggestions.Single(s => s.CheckId == "LEVEL");
        Assert.False(level.IsScriptable);
        Assert.NotEmpty(level.ManualSteps);

        Assert.Equal(new[] { 1, 2, 3 }, report.Suggestions.Select(s => s.Priority));
        Assert.Equal(2, report.TotalScriptableCorrections);
        Assert.Equal(3, report.TotalAffectedElements);
        Assert.True(report.EstimatedScoreGain > 0);
        Assert.Equal(report.TotalSuggestions, report.DomainSummaries.Sum(d => d.SuggestionCount));
        Assert.Equal(report.EstimatedScoreGain, report.DomainSummaries.Sum(d => d.EstimatedScoreGain), 1);

        var clean = new ElementValidationService(new TestLogger()).ValidateExtractedElements(AuditModel.Clean(), "IFC");
        var none = service.GenerateCorrections(clean, null, AuditModel.Clean(), "m.ifc");
        Assert.Equal(0, none.TotalSuggestions);
        Assert.Empty(none.Scripts);
    }
}

public class DataExploitationServiceTests
{
    [Fact]
    public void Full_audit_json_accepts_null_reports()
    {
        var json = JObject.Parse(new DataExploitationService(new TestLogger())
            .ExportFullAuditReportToJson(AuditModel.Clean(), null, null, null, "m.ifc"));

        Assert.Equal(JTokenType.Null, json["validation"]!.Type);
        Assert.Equal(JTokenType.Null, json["healthDashboard"]!.Type);
        Assert.Equal(JTokenType.Null, json["charterCompliance"]!.Type);
        Assert.Equal(3, (int)json["statistics"]!["totalElements"]!);
    }

}
