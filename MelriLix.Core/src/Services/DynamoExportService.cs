/*
 * Turns a CorrectionScript into a Dynamo .dyn JSON graph that holds one Python node whose code is
 * the script content, and writes it to disk. ExportAllToDynamo walks a report's scripts, derives a
 * file name from each ScriptId and hands each one to ExportToDynamo. ExportToDynamo builds the
 * JSON with GenerateDynamoJson, creates the parent folder and writes the file. A failure in one
 * script is logged and skipped so the rest still export. The only shared state is the logger.
 */
using System;
using System.Collections.Generic;
using System.IO;
using MelriLix.Core.Abstractions;
using MelriLix.Core.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MelriLix.Core.Services
{
    /// <summary>
    /// Implementation de IDynamoExportService.
    /// Exporte les scripts de correction en format Dynamo (.dyn) importable
    /// dans Dynamo Player Standalone.
    /// </summary>
    public class DynamoExportService : IDynamoExportService
    {
        private readonly ILogger _logger;

        public DynamoExportService(ILogger logger)
        {
            _logger = logger;
        }

        // --- Public methods ---

        public void ExportToDynamo(CorrectionScript script, string outputPath)
        {
            // The argument checks sit outside the try, so these exceptions propagate without being
            // logged.
            if (script == null) throw new ArgumentNullException(nameof(script));
            if (string.IsNullOrEmpty(outputPath))
                throw new ArgumentNullException(nameof(outputPath));

            try
            {
                // The JSON is built before any disk access, so a failure here leaves no folder or
                // file behind.
                var json = GenerateDynamoJson(script);

                // Ensure the output directory exists
                var directory = Path.GetDirectoryName(outputPath);
                // GetDirectoryName returns an empty string for a bare name such as fix.dyn, and
                // the file then lands in the current directory. CreateDirectory does nothing if
                // the folder already exists.
                if (!string.IsNullOrEmpty(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                // Any existing file at this path is overwritten.
                File.WriteAllText(outputPath, json, System.Text.Encoding.UTF8);
                _logger.Info($"Dynamo .dyn exporté : {outputPath}");
            }
            catch (Exception ex)
            {
                // The exception is logged and rethrown. When the call comes from
                // ExportAllToDynamo, the same failure is also logged there as a warning.
                _logger.Error($"Erreur export Dynamo : {ex.Message}", ex);
                throw;
            }
        }

        public List<string> ExportAllToDynamo(AutoCorrectionReport report, string outputDirectory)
        {
            if (report == null) throw new ArgumentNullException(nameof(report));
            if (string.IsNullOrEmpty(outputDirectory))
                throw new ArgumentNullException(nameof(outputDirectory));

            var exportedPaths = new List<string>();

            // The folder is created even when the report has no scripts.
            Directory.CreateDirectory(outputDirectory);

            foreach (var script in report.Scripts)
            {
                // Each script is caught separately, so later scripts still export. A failed
                // script's path is left out of the returned list, which is why the final log
                // compares the two counts.
                try
                {
                    // Different ids can map to the same name, such as a/b and a_b, which both
                    // become a_b.dyn. The later file overwrites the earlier one, and both paths
                    // are returned.
                    var fileName = SanitizeFileName(script.ScriptId) + ".dyn";
                    var outputPath = Path.Combine(outputDirectory, fileName);
                    ExportToDynamo(script, outputPath);
                    exportedPaths.Add(outputPath);
                }
                catch (Exception ex)
                {
                    _logger.Warning($"Impossible d'exporter le script {script.ScriptId} en .dyn : {ex.Message}");
                }
            }

            _logger.Info($"Export Dynamo terminé : {exportedPaths.Count}/{report.Scripts.Count} fichier(s) .dyn dans {outputDirectory}");
            return exportedPaths;
        }

        public string GenerateDynamoJson(CorrectionScript script)
        {
            // New GUIDs are made on every call, so exporting the same script twice gives files
            // whose ids differ.
            var nodeId = Guid.NewGuid().ToString();
            var graphId = Guid.NewGuid().ToString();

            // The Python code is stored as is; the JSON writer escapes it
            var pythonCode = script.Content ?? "";

            // Build the .dyn JSON structure
            var dyn = new JObject
            {
                // Graph-level fields
                ["Uuid"] = graphId,
                ["IsCustomNode"] = false,
                ["Description"] = script.Description ?? $"MelriLix AutoCorrection — {script.Title}",
                ["Name"] = script.Title ?? script.ScriptId,
                ["ElementResolver"] = new JObject
                {
                    ["ResolutionMap"] = new JObject()
                },
                ["Inputs"] = new JArray(),
                ["Outputs"] = new JArray(),

                // Nodes: one PythonScriptNode containing the correction script
                ["Nodes"] = new JArray
                {
                    new JObject
                    {
                        // nodeId is reused as the NodeViews Id and in the annotation's Nodes list.
                        // All three must match so the canvas position and the group attach to this
                        // node.
                        ["ConcreteType"] = "PythonNodeModels.PythonNode, PythonNodeModels",
                        ["NodeType"] = "PythonScriptNode",
                        ["Code"] = pythonCode,
                        ["Engine"] = "CPython3",
                        ["Id"] = nodeId,
                        ["Inputs"] = new JArray(),
                        ["Outputs"] = new JArray
                        {
                            new JObject
                            {
                                // The output port gets its own GUID, separate from the node id.
                                ["Id"] = Guid.NewGuid().ToString(),
                                ["Name"] = "OUT",
                                ["Description"] = "Résultat du script de correction",
                                ["UsingDefaultValue"] = false,
                                ["Level"] = 2,
                                ["UseLevels"] = false,
                                ["KeepListStructure"] = false
                            }
                        },
                        ["Replication"] = "Disabled",
                        ["Description"] = BuildNodeDescription(script)
                    }
                },

                // No connectors needed — single node
                ["Connectors"] = new JArray(),

                ["Dependencies"] = new JArray(),

                ["NodeLibraryDependencies"] = new JArray(),

                ["Bindings"] = new JArray(),

                // View: canvas layout and node visibility
                ["View"] = new JObject
                {
                    ["Dynamo"] = new JObject
                    {
                        ["ScaleFactor"] = 1,
                        ["HasRunWithoutCrash"] = false,
                        ["IsVisibleInDynamoLibrary"] = true,
                        ["Version"] = "2.16.0.0",
                        ["RunType"] = "Manual",
                        ["RunPeriod"] = "1000"
                    },
                    ["Camera"] = new JObject
                    {
                        ["EyeX"] = 0,
                        ["EyeY"] = 0,
                        ["EyeZ"] = 0,
                        ["LookX"] = 0,
                        ["LookY"] = 0,
                        ["LookZ"] = 0,
                        ["UpX"] = 0,
                        ["UpY"] = 1,
                        ["UpZ"] = 0
                    },
                    ["NodeViews"] = new JArray
                    {
                        new JObject
                        {
                            // The annotation box spans x 220 to 620 and y 100 to 300. The node at
                            // 250, 150 therefore sits inside the group.
                            ["ShowGeometry"] = true,
                            ["Name"] = script.Title ?? script.ScriptId,
                            ["Id"] = nodeId,
                            ["IsSetAsInput"] = false,
                            ["IsSetAsOutput"] = false,
                            ["Excluded"] = false,
                            ["X"] = 250.0,
                            ["Y"] = 150.0
                        }
                    },
                    ["Annotations"] = new JArray
                    {
                        new JObject
                        {
                            ["Id"] = Guid.NewGuid().ToString(),
                            ["Title"] = $"MelriLix — {script.Title}",
                            ["Nodes"] = new JArray { nodeId },
                            ["Left"] = 220.0,
                            ["Top"] = 100.0,
                            ["Width"] = 400.0,
                            ["Height"] = 200.0,
                            ["FontSize"] = 14,
                            ["InitialTop"] = 130.0,
                            ["InitialHeight"] = 140.0,
                            ["TextblockHeight"] = 0,
                            ["Background"] = "#FFC1D676"
                        }
                    }
                }
            };

            // The graph is serialized as indented JSON, and this text is what ExportToDynamo
            // writes.
            return dyn.ToString(Formatting.Indented);
        }

        // --- Private helpers ---

        private static string BuildNodeDescription(CorrectionScript script)
        {
            // A null Title or Description interpolates as empty text. For example, Title Fix
            // walls, no description, one warning Locked and a count of 12 give: the header, Fix
            // walls, two blank lines, the warnings heading, - Locked, then Éléments ciblés : 12.
            var desc = $"MelriLix AutoCorrection\n{script.Title}\n\n{script.Description}";
            if (script.Warnings != null && script.Warnings.Count > 0)
            {
                desc += "\n\n⚠ Avertissements :";
                foreach (var w in script.Warnings)
                {
                    desc += $"\n- {w}";
                }
            }
            desc += $"\n\nÉléments ciblés : {script.TargetElementCount}";
            return desc;
        }

        /// <summary>
        /// Removes characters that are not valid in file names.
        /// </summary>
        private static string SanitizeFileName(string name)
        {
            // A null or empty ScriptId becomes script, so every such script in one report is
            // written to script.dyn.
            if (string.IsNullOrEmpty(name))
                return "script";

            // The set of invalid characters depends on the platform. On Windows, Fix:Walls/01
            // becomes Fix_Walls_01; on Linux only the slash and the null character are replaced.
            var invalidChars = Path.GetInvalidFileNameChars();
            foreach (var c in invalidChars)
            {
                name = name.Replace(c, '_');
            }
            return name;
        }
    }
}
