using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using MelriLix.Core.Abstractions;
using MelriLix.Core.Configuration;
using MelriLix.Core.Helper;
using MelriLix.Core.Models;

namespace MelriLix.Core.Services
{
    /// <summary>
    /// Validation post-extraction des éléments BIM (Revit ou IFC) : un CheckResult par contrôle,
    /// avec les identifiants que le tableau de bord santé et le scoring rattachent à leurs domaines
    /// (NAME, PARAM_&lt;CATÉGORIE&gt;, RANGE, DUP, GEOM, VOLCONSIST, LEVEL, DOOR_WIN_HOST,
    /// REVIT_LINKS, SHARED_COORDS).
    /// </summary>
    public class ElementValidationService : IElementValidationService
    {
        private readonly ILogger _logger;
        private readonly IConfigurationManager _configManager;

        public ElementValidationService(ILogger logger, IConfigurationManager configManager = null)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _configManager = configManager;
        }

        public ValidationReport ValidateExtractedElements(List<BimElement> elements, string sourceName)
        {
            if (elements == null) throw new ArgumentNullException(nameof(elements));

            // Rules.Validation et ValidationOptions absents → valeurs par défaut des classes de configuration.
            var settings = _configManager?.GetSettings()?.Rules?.Validation ?? new ValidationSettings();
            var options = settings.ValidationOptions ?? new ValidationOptionsSettings();
            // MaxErrorsPerRule ≤ 0 : aucun plafond sur les détails.
            int maxDetails = settings.MaxErrorsPerRule > 0 ? settings.MaxErrorsPerRule : int.MaxValue;

            var report = new ValidationReport();

            report.Checks.Add(Build("NAME", "Nommage des éléments", maxDetails,
                elements.Where(e => string.IsNullOrWhiteSpace(e.Name)).Select(e => Detail(e, "Nom de l'élément manquant")).ToList(),
                "Tous les éléments ont un nom", "élément(s) sans nom"));

            // Un contrôle PARAM_ par catégorie configurée (ex. "Walls" → PARAM_WALLS), catégories comparées sans casse.
            foreach (var entry in options.RequiredParametersByCategory ?? new Dictionary<string, List<string>>())
            {
                var checkId = "PARAM_" + entry.Key.ToUpper();
                var inCategory = elements.Where(e => string.Equals(e.Category, entry.Key, StringComparison.OrdinalIgnoreCase)).ToList();
                if (inCategory.Count == 0)
                {
                    report.Checks.Add(CheckResult.Ok(checkId, $"Paramètres {entry.Key}", $"Aucun élément {entry.Key} dans le modèle (non applicable)"));
                    continue;
                }
                var details = new List<CheckDetail>();
                foreach (var e in inCategory)
                    foreach (var param in entry.Value ?? new List<string>())
                        if (!HasValue(e, param))
                            details.Add(Detail(e, $"Paramètre manquant : {param}"));
                report.Checks.Add(Build(checkId, $"Paramètres {entry.Key}", maxDetails, details,
                    $"Tous les {inCategory.Count} éléments {entry.Key} ont les paramètres requis ({string.Join(", ", entry.Value ?? new List<string>())})",
                    $"paramètre(s) manquant(s) sur {inCategory.Count} élément(s) {entry.Key}"));
            }

            // Plages de plausibilité : seules les valeurs renseignées (> 0) sont comparées.
            var rangeDetails = new List<CheckDetail>();
            foreach (var e in elements)
            {
                foreach (var range in options.PlausibilityRanges ?? new Dictionary<string, PlausibilityRange>())
                {
                    var value = GetNumber(e, range.Key);
                    if (value > 0 && (value < range.Value.Min || value > range.Value.Max))
                        rangeDetails.Add(Detail(e, $"{range.Key} = {value:0.###} {range.Value.Unit} hors plage [{range.Value.Min} ; {range.Value.Max}]"));
                }
            }
            report.Checks.Add(Build("RANGE", "Plages de plausibilité", maxDetails, rangeDetails,
                "Toutes les dimensions renseignées sont plausibles", "valeur(s) hors plage de plausibilité"));

            // Doublons d'identifiant : chaque occurrence après la première est signalée.
            var dupDetails = elements
                .Where(e => !string.IsNullOrEmpty(e.Id))
                .GroupBy(e => e.Id, StringComparer.OrdinalIgnoreCase)
                .Where(g => g.Count() > 1)
                .SelectMany(g => g.Skip(1).Select(e => Detail(e, $"Identifiant {g.Key} en double ({g.Count()} occurrences)")))
                .ToList();
            report.Checks.Add(Build("DUP", "Doublons d'identifiant", maxDetails, dupDetails,
                "Aucun identifiant en double", "élément(s) en double"));

            var geomDetails = new List<CheckDetail>();
            var volDetails = new List<CheckDetail>();
            foreach (var e in elements)
            {
                var missing = MissingGeometry(e);
                if (missing != null) geomDetails.Add(Detail(e, missing));
                if (!BimGeometryHelper.IsGeometryConsistent(e, out var reason)) volDetails.Add(Detail(e, reason));
            }
            report.Checks.Add(Build("GEOM", "Géométrie renseignée", maxDetails, geomDetails,
                "Tous les éléments géométriques ont des dimensions", "élément(s) sans géométrie exploitable"));
            report.Checks.Add(Build("VOLCONSIST", "Cohérence Volume / Surface × Épaisseur", maxDetails, volDetails,
                "Dimensions cohérentes", "élément(s) aux dimensions incohérentes"));

            report.Checks.Add(Build("LEVEL", "Affectation aux niveaux", maxDetails,
                elements.Where(e => string.IsNullOrWhiteSpace(e.Level)).Select(e => Detail(e, "Aucun niveau associé")).ToList(),
                "Tous les éléments sont associés à un niveau", "élément(s) sans niveau"));

            if (string.Equals(sourceName, "Revit", StringComparison.OrdinalIgnoreCase))
            {
                // L'hôte n'est connu que côté Revit ("Host Id") ; en IFC le lien ouverture/remplissage relève d'IFC_OPENING.
                report.Checks.Add(Build("DOOR_WIN_HOST", "Portes et fenêtres hébergées", maxDetails,
                    elements.Where(e => IsDoorOrWindow(e) && !HasValue(e, "Host Id")).Select(e => Detail(e, "Porte/fenêtre sans mur hôte")).ToList(),
                    "Toutes les portes et fenêtres sont hébergées", "porte(s)/fenêtre(s) sans hôte"));

                // Métadonnées modèle posées par RevitExtractor sur le premier élément.
                if (elements.Count > 0)
                {
                    var links = CheckRevitLinks(elements[0], maxDetails);
                    if (links != null) report.Checks.Add(links);
                    var coords = CheckSharedCoordinates(elements[0]);
                    if (coords != null) report.Checks.Add(coords);
                }
            }

            _logger.Info($"Validation post-extraction ({sourceName}) : {report.PassedChecks}/{report.TotalChecks} contrôle(s) OK");
            return report;
        }

        private static CheckResult CheckRevitLinks(BimElement first, int maxDetails)
        {
            if (!first.Parameters.ContainsKey("_RevitLinks_Count")) return null;
            var count = first.GetDouble("_RevitLinks_Count") ?? 0;
            if (count == 0) return CheckResult.Ok("REVIT_LINKS", "Liens Revit", "Aucun lien Revit dans le modèle");

            // Format RevitExtractor : "nom|Loaded/NotLoaded|type" séparés par ";;".
            var details = (first.Parameters.TryGetValue("_RevitLinks_Details", out var raw) ? raw?.ToString() ?? "" : "")
                .Split(new[] { ";;" }, StringSplitOptions.RemoveEmptyEntries)
                .Select(l => l.Split('|'))
                .Where(p => p.Length >= 2 && p[1] == "NotLoaded")
                .Select(p => new CheckDetail { ElementName = p[0], Type = "Liens Revit", Issue = $"Lien non chargé ({(p.Length > 2 ? p[2] : "Unknown")})" })
                .ToList();
            var notLoaded = (int)(first.GetDouble("_RevitLinks_NotLoaded") ?? details.Count);
            if (notLoaded == 0 && details.Count == 0)
                return CheckResult.Ok("REVIT_LINKS", "Liens Revit", $"{count:0} lien(s) Revit chargé(s)");
            return CheckResult.Ko("REVIT_LINKS", "Liens Revit",
                $"{notLoaded}/{count:0} lien(s) Revit non chargé(s)", details.Take(maxDetails).ToList());
        }

        private static CheckResult CheckSharedCoordinates(BimElement first)
        {
            if (!first.Parameters.ContainsKey("_SharedCoordinates_Active")) return null;
            if (BimGeometryHelper.ParseBoolParam(first, "_SharedCoordinates_Active"))
                return CheckResult.Ok("SHARED_COORDS", "Coordonnées partagées", "Coordonnées partagées actives (point topographique distinct du point de base)");
            var message = BimGeometryHelper.ParseBoolParam(first, "_SurveyPoint_Found") && BimGeometryHelper.ParseBoolParam(first, "_ProjectBasePoint_Found")
                ? "Point de base et point topographique confondus — coordonnées partagées non définies"
                : "Point de base ou point topographique introuvable — coordonnées partagées non vérifiables";
            return CheckResult.Ko("SHARED_COORDS", "Coordonnées partagées", message);
        }

        /// <summary>Ok si aucun détail, sinon Ko avec le total réel dans le message et les détails plafonnés.</summary>
        private static CheckResult Build(string id, string name, int maxDetails, List<CheckDetail> details, string okMessage, string koSuffix)
        {
            if (details.Count == 0) return CheckResult.Ok(id, name, okMessage);
            return CheckResult.Ko(id, name, $"{details.Count} {koSuffix}", details.Take(maxDetails).ToList());
        }

        private static CheckDetail Detail(BimElement e, string issue) => new CheckDetail
        {
            ElementId = e.Id,
            ElementName = string.IsNullOrWhiteSpace(e.Name) ? "Sans nom" : e.Name,
            Type = e.Category,
            Level = e.Level,
            Issue = issue
        };

        /// <summary>Motif d'absence de géométrie, selon les règles du tableau de bord santé ; null si renseignée ou non géométrique.</summary>
        private static string MissingGeometry(BimElement e)
        {
            if (e is Wall || e is Floor || e is Slab || e is Roof || e is Column)
                return GetNumber(e, "Area") > 0 || GetNumber(e, "Volume") > 0 ? null : "Surface et volume nuls";
            if (e is Beam)
                return GetNumber(e, "Length") > 0 ? null : "Longueur nulle";
            if (e is Door || e is Window)
                return GetNumber(e, "Width") > 0 && GetNumber(e, "Height") > 0 ? null : "Largeur ou hauteur nulle";
            return null;
        }

        private static bool IsDoorOrWindow(BimElement e)
            => e is Door || e is Window
               || string.Equals(e.Category, "doors", StringComparison.OrdinalIgnoreCase)
               || string.Equals(e.Category, "windows", StringComparison.OrdinalIgnoreCase);

        /// <summary>Valeur numérique : paramètre (clé sans casse) puis propriété double de même nom ; 0 si inconnue.</summary>
        internal static double GetNumber(BimElement e, string name)
        {
            var key = FindKey(e, name);
            var fromParam = key != null ? e.GetDouble(key) : null;
            if (fromParam.HasValue) return fromParam.Value;
            var prop = e.GetType().GetProperty(name, BindingFlags.IgnoreCase | BindingFlags.Instance | BindingFlags.Public);
            return prop != null && prop.PropertyType == typeof(double) && prop.GetValue(e) is double d ? d : 0;
        }

        /// <summary>Clé de paramètre de même nom, casse ignorée (clé exacte d'abord) ; null si absente.</summary>
        private static string FindKey(BimElement e, string name)
            => e.Parameters.ContainsKey(name) ? name
               : e.Parameters.Keys.FirstOrDefault(k => string.Equals(k, name, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Paramètre renseigné : clé présente (sans casse) avec une valeur non vide, ou propriété typée
        /// de même nom non vide (texte) ou strictement positive (nombre).
        /// </summary>
        internal static bool HasValue(BimElement e, string name)
        {
            var key = FindKey(e, name);
            if (key != null && !string.IsNullOrWhiteSpace(e.Parameters[key]?.ToString())) return true;
            var prop = e.GetType().GetProperty(name, BindingFlags.IgnoreCase | BindingFlags.Instance | BindingFlags.Public);
            if (prop == null || prop.Name == nameof(BimElement.Parameters)) return false;
            var value = prop.GetValue(e);
            return value is double d ? d > 0 : !string.IsNullOrWhiteSpace(value?.ToString());
        }
    }
}
