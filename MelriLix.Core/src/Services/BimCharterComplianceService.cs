using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using MelriLix.Core.Abstractions;
using MelriLix.Core.Models;

namespace MelriLix.Core.Services
{
    /// <summary>
    /// Contrôle d'un modèle par rapport à la charte BIM : un résultat par règle que la charte fixe
    /// (une charte vide ne donne aucun résultat, donc 100 %), avec les identifiants CHARTER_* lus
    /// par le tableau de bord santé.
    /// </summary>
    public class BimCharterComplianceService : IBimCharterComplianceService
    {
        private readonly ILogger _logger;

        public BimCharterComplianceService(ILogger logger)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        public CharterComplianceReport CheckCompliance(List<BimElement> elements, BimCharterDefinition charter, string modelPath)
        {
            if (elements == null) throw new ArgumentNullException(nameof(elements));
            charter = charter ?? new BimCharterDefinition();

            var report = new CharterComplianceReport
            {
                CharterName = charter.Name,
                CharterVersion = charter.Version,
                Phase = charter.CurrentPhase,
                ModelPath = modelPath,
                TotalElements = elements.Count
            };

            if (!string.IsNullOrWhiteSpace(charter.NamingPattern))
                report.Results.Add(CheckPattern("CHARTER_NAMING_FAMILY", "Nommage des familles", charter.NamingPattern,
                    elements, e => e.Family, "Famille"));

            if (!string.IsNullOrWhiteSpace(charter.TypeNamingPattern))
                report.Results.Add(CheckPattern("CHARTER_NAMING_TYPE", "Nommage des types", charter.TypeNamingPattern,
                    elements, e => e.Type, "Type"));

            var prefixes = (charter.ForbiddenFamilyPrefixes ?? new List<string>()).Where(p => !string.IsNullOrWhiteSpace(p)).ToList();
            if (prefixes.Count > 0)
            {
                var details = elements
                    .Where(e => !string.IsNullOrEmpty(e.Family))
                    .Select(e => (e, prefix: prefixes.FirstOrDefault(p => e.Family.StartsWith(p, StringComparison.OrdinalIgnoreCase))))
                    .Where(x => x.prefix != null)
                    .Select(x => Detail(x.e, $"Famille « {x.e.Family} » : préfixe interdit « {x.prefix} »"))
                    .ToList();
                report.Results.Add(Result("CHARTER_FORBIDDEN_FAM", "Préfixes de familles interdits", CharterSeverity.Error, details,
                    $"Aucune famille avec un préfixe interdit ({string.Join(", ", prefixes)})", "élément(s) de famille interdite"));
            }

            // LOD requis pour la phase courante (paramètre "LOD" de l'élément, ex. "300" ou "LOD 300").
            var lodEntry = (charter.RequiredLodByPhase ?? new Dictionary<string, int>())
                .FirstOrDefault(kv => string.Equals(kv.Key, charter.CurrentPhase, StringComparison.OrdinalIgnoreCase));
            if (lodEntry.Key != null)
            {
                var details = new List<CharterComplianceDetail>();
                foreach (var e in elements)
                {
                    var lod = ReadLod(e);
                    if (lod == null) details.Add(Detail(e, "LOD non renseigné"));
                    else if (lod < lodEntry.Value) details.Add(Detail(e, $"LOD {lod} < LOD {lodEntry.Value} requis en phase {lodEntry.Key}"));
                }
                report.Results.Add(Result("CHARTER_LOD", $"LOD requis ({lodEntry.Key})", CharterSeverity.Error, details,
                    $"Tous les éléments atteignent le LOD {lodEntry.Value}", $"élément(s) sous le LOD {lodEntry.Value}"));
            }

            var sharedParams = charter.RequiredSharedParametersByCategory ?? new Dictionary<string, List<string>>();
            if (sharedParams.Count > 0)
            {
                var details = new List<CharterComplianceDetail>();
                foreach (var entry in sharedParams)
                    foreach (var e in elements.Where(e => string.Equals(e.Category, entry.Key, StringComparison.OrdinalIgnoreCase)))
                        foreach (var param in entry.Value ?? new List<string>())
                            if (!ElementValidationService.HasValue(e, param))
                                details.Add(Detail(e, $"Paramètre partagé manquant : {param}"));
                report.Results.Add(Result("CHARTER_SHARED_PARAMS", "Paramètres partagés obligatoires", CharterSeverity.Error, details,
                    "Tous les paramètres partagés obligatoires sont renseignés", "paramètre(s) partagé(s) manquant(s)"));
            }

            var worksets = charter.AllowedWorksetsByCategory ?? new Dictionary<string, List<string>>();
            if (worksets.Count > 0)
            {
                var details = new List<CharterComplianceDetail>();
                foreach (var entry in worksets)
                {
                    foreach (var e in elements.Where(e => string.Equals(e.Category, entry.Key, StringComparison.OrdinalIgnoreCase)))
                    {
                        var ws = e.Parameters.TryGetValue("Workset", out var w) ? w?.ToString() : null;
                        if (string.IsNullOrWhiteSpace(ws)) details.Add(Detail(e, "Sous-projet (workset) non renseigné"));
                        else if (!(entry.Value ?? new List<string>()).Any(a => string.Equals(a, ws, StringComparison.OrdinalIgnoreCase)))
                            details.Add(Detail(e, $"Sous-projet « {ws} » non autorisé (autorisés : {string.Join(", ", entry.Value ?? new List<string>())})"));
                    }
                }
                report.Results.Add(Result("CHARTER_WORKSET", "Sous-projets par catégorie", CharterSeverity.Warning, details,
                    "Tous les éléments sont dans un sous-projet autorisé", "élément(s) hors sous-projet autorisé"));
            }

            if (!string.IsNullOrWhiteSpace(charter.FileNamingPattern))
                report.Results.Add(CheckFileNaming(charter.FileNamingPattern, modelPath));

            if (charter.MaxFileSizeMB > 0)
                report.Results.Add(CheckFileSize(charter.MaxFileSizeMB, modelPath));

            if (!string.IsNullOrWhiteSpace(charter.RequiredIfcVersion))
                report.Results.Add(CheckIfcVersion(charter.RequiredIfcVersion.Trim(), modelPath));

            _logger.Info($"Charte « {report.CharterName} » : {report.CompliantChecks}/{report.TotalChecks} règle(s) respectée(s)");
            return report;
        }

        /// <summary>
        /// Pattern non ancré, comme le testeur de l'éditeur de charte ; les éléments sans valeur sont ignorés.
        /// Un pattern invalide donne un résultat non conforme sans détail.
        /// </summary>
        private CharterComplianceResult CheckPattern(string id, string name, string pattern, List<BimElement> elements,
            Func<BimElement, string> selector, string label)
        {
            Regex regex;
            try { regex = new Regex(pattern); }
            catch (ArgumentException ex)
            {
                return new CharterComplianceResult { CheckId = id, CheckName = name, Severity = CharterSeverity.Warning, IsCompliant = false,
                    Message = $"Pattern invalide « {pattern} » : {ex.Message}" };
            }

            var details = new List<CharterComplianceDetail>();
            foreach (var e in elements)
            {
                var value = selector(e);
                if (string.IsNullOrWhiteSpace(value)) continue;
                if (!regex.IsMatch(value)) details.Add(Detail(e, $"{label} « {value} » non conforme au pattern « {pattern} »"));
            }
            return Result(id, name, CharterSeverity.Warning, details,
                $"Toutes les valeurs respectent le pattern « {pattern} »", "élément(s) au nommage non conforme");
        }

        private static CharterComplianceResult CheckFileNaming(string pattern, string modelPath)
        {
            const string id = "CHARTER_FILE_NAMING", name = "Nommage du fichier";
            if (string.IsNullOrWhiteSpace(modelPath)) return NotVerifiable(id, name, "chemin du modèle inconnu");
            var fileName = Path.GetFileNameWithoutExtension(modelPath);
            bool match;
            try { match = Regex.IsMatch(fileName, pattern); }
            catch (ArgumentException ex)
            {
                return new CharterComplianceResult { CheckId = id, CheckName = name, Severity = CharterSeverity.Warning, IsCompliant = false,
                    Message = $"Pattern invalide « {pattern} » : {ex.Message}" };
            }
            return new CharterComplianceResult
            {
                CheckId = id, CheckName = name, Severity = CharterSeverity.Warning, IsCompliant = match,
                Message = match ? $"Le fichier « {fileName} » respecte le pattern « {pattern} »"
                    : $"Le fichier « {fileName} » ne respecte pas le pattern « {pattern} »"
            };
        }

        private static CharterComplianceResult CheckFileSize(int maxMb, string modelPath)
        {
            const string id = "CHARTER_FILE_SIZE", name = "Taille du fichier";
            if (string.IsNullOrWhiteSpace(modelPath) || !File.Exists(modelPath)) return NotVerifiable(id, name, "fichier du modèle introuvable");
            var sizeMb = new FileInfo(modelPath).Length / (1024.0 * 1024.0);
            return new CharterComplianceResult
            {
                CheckId = id, CheckName = name, Severity = CharterSeverity.Warning, IsCompliant = sizeMb <= maxMb,
                Message = $"Taille du fichier : {sizeMb:F1} Mo (maximum {maxMb} Mo)"
            };
        }

        /// <summary>Version IFC lue dans FILE_SCHEMA de l'en-tête STEP (fichiers .ifc uniquement).</summary>
        private static CharterComplianceResult CheckIfcVersion(string required, string modelPath)
        {
            const string id = "CHARTER_IFC_VERSION", name = "Version IFC";
            if (string.IsNullOrWhiteSpace(modelPath) || !File.Exists(modelPath)
                || !string.Equals(Path.GetExtension(modelPath), ".ifc", StringComparison.OrdinalIgnoreCase))
                return NotVerifiable(id, name, "le modèle n'est pas un fichier IFC lisible");

            string schema = null;
            try
            {
                using (var reader = new StreamReader(modelPath))
                {
                    string line;
                    while (schema == null && (line = reader.ReadLine()) != null)
                    {
                        var m = Regex.Match(line, @"FILE_SCHEMA\s*\(\s*\(\s*'([^']+)'", RegexOptions.IgnoreCase);
                        if (m.Success) schema = m.Groups[1].Value.Trim();
                        else if (line.Trim().Equals("DATA;", StringComparison.OrdinalIgnoreCase)) break;
                    }
                }
            }
            catch (IOException ex)
            {
                return NotVerifiable(id, name, "en-tête illisible (" + ex.Message + ")");
            }
            return new CharterComplianceResult
            {
                CheckId = id, CheckName = name, Severity = CharterSeverity.Error,
                IsCompliant = string.Equals(schema, required, StringComparison.OrdinalIgnoreCase),
                Message = schema == null ? "FILE_SCHEMA absent de l'en-tête IFC" : $"Version du fichier : {schema} (requise : {required})"
            };
        }

        private static CharterComplianceResult NotVerifiable(string id, string name, string reason) => new CharterComplianceResult
        {
            CheckId = id, CheckName = name, Severity = CharterSeverity.Info, IsCompliant = true,
            Message = $"Non vérifiable : {reason}"
        };

        private static CharterComplianceResult Result(string id, string name, CharterSeverity severity,
            List<CharterComplianceDetail> details, string okMessage, string koSuffix) => new CharterComplianceResult
        {
            CheckId = id,
            CheckName = name,
            Severity = severity,
            IsCompliant = details.Count == 0,
            Message = details.Count == 0 ? okMessage : $"{details.Count} {koSuffix}",
            Details = details
        };

        private static CharterComplianceDetail Detail(BimElement e, string issue) => new CharterComplianceDetail
        {
            ElementId = e.Id,
            ElementName = e.Name,
            Category = e.Category,
            Level = e.Level,
            Issue = issue
        };

        private static int? ReadLod(BimElement e)
        {
            var key = e.Parameters.Keys.FirstOrDefault(k => string.Equals(k, "LOD", StringComparison.OrdinalIgnoreCase));
            var m = key != null ? Regex.Match(e.Parameters[key]?.ToString() ?? "", @"\d+") : Match.Empty;
            return m.Success ? int.Parse(m.Value) : (int?)null;
        }
    }
}
