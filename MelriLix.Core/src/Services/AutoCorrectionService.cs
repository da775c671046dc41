using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using MelriLix.Core.Abstractions;
using MelriLix.Core.Models;

namespace MelriLix.Core.Services
{
    /// <summary>
    /// Corrections automatiques : une suggestion par contrôle de validation en échec (domaine du
    /// tableau de bord santé, sévérité, éléments concernés, étapes manuelles, priorité) et un script
    /// Python (pyRevit / Dynamo) pour les contrôles corrigeables par script (NAME, PARAM_*).
    /// </summary>
    public class AutoCorrectionService : IAutoCorrectionService
    {
        private readonly ILogger _logger;

        /// <summary>Étapes manuelles par préfixe d'identifiant de contrôle (premier préfixe correspondant).</summary>
        private static readonly List<KeyValuePair<string, string[]>> ManualStepsByPrefix = new List<KeyValuePair<string, string[]>>
        {
            new KeyValuePair<string, string[]>("NAME", new[] { "1. Sélectionner les éléments signalés (script fourni)", "2. Renommer selon la convention de nommage du projet", "3. Relancer l'analyse" }),
            new KeyValuePair<string, string[]>("PARAM_", new[] { "1. Sélectionner les éléments signalés (script fourni)", "2. Renseigner les paramètres manquants (propriétés d'occurrence ou de type)", "3. Vérifier le mapping des paramètres à l'export IFC", "4. Relancer l'analyse" }),
            new KeyValuePair<string, string[]>("RANGE", new[] { "1. Contrôler les dimensions signalées (erreur d'unité ou de saisie)", "2. Corriger la géométrie ou la valeur du paramètre", "3. Ajuster les plages de plausibilité si la valeur est justifiée" }),
            new KeyValuePair<string, string[]>("DUP", new[] { "1. Localiser les éléments en double par leur identifiant", "2. Supprimer les copies superposées ou réattribuer un identifiant unique", "3. Relancer l'analyse" }),
            new KeyValuePair<string, string[]>("GEOM", new[] { "1. Localiser les éléments sans surface/volume", "2. Supprimer les éléments vides ou reprendre leur géométrie", "3. Vérifier l'export des quantités de base (IFC)" }),
            new KeyValuePair<string, string[]>("VOLCONSIST", new[] { "1. Comparer Volume et Surface × Épaisseur des éléments signalés", "2. Corriger l'épaisseur ou la géométrie (mur courbe, profil modifié)", "3. Relancer l'analyse" }),
            new KeyValuePair<string, string[]>("LEVEL", new[] { "1. Sélectionner les éléments sans niveau", "2. Définir le niveau de référence (contrainte inférieure / niveau hôte)", "3. Relancer l'analyse" }),
            new KeyValuePair<string, string[]>("DOOR_WIN_HOST", new[] { "1. Localiser les portes/fenêtres orphelines", "2. Les replacer dans un mur hôte ou les supprimer", "3. Relancer l'analyse" }),
            new KeyValuePair<string, string[]>("REVIT_LINKS", new[] { "1. Ouvrir Gérer les liens", "2. Recharger ou supprimer les liens non chargés", "3. Vérifier les chemins des fichiers liés" }),
            new KeyValuePair<string, string[]>("SHARED_COORDS", new[] { "1. Acquérir ou publier les coordonnées partagées depuis le modèle de référence", "2. Vérifier la position du point topographique et du point de base", "3. Relancer l'analyse" }),
        };

        public AutoCorrectionService(ILogger logger)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        public AutoCorrectionReport GenerateCorrections(ValidationReport validationReport, ModelHealthDashboard healthDashboard,
            List<BimElement> elements, string modelPath)
        {
            var report = new AutoCorrectionReport { ModelPath = modelPath };
            if (validationReport?.Checks == null) return report;

            var usedIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var check in validationReport.Checks.Where(c => !c.IsValid))
            {
                var checkId = check.CheckId ?? "";
                var details = check.Details ?? new List<CheckDetail>();
                var ids = details.Select(d => d.ElementId).Where(id => !string.IsNullOrEmpty(id)).Distinct().ToList();
                int affected = details.Count;
                var domain = ModelHealthDashboardService.ResolveDomain(checkId);

                // Un même contrôle peut figurer deux fois (validation IFC + post-extraction) : suffixe pour garder des IDs uniques.
                var key = checkId;
                for (int n = 2; !usedIds.Add(key); n++) key = checkId + "_" + n;

                bool scriptable = ids.Count > 0 && (checkId.Equals("NAME", StringComparison.OrdinalIgnoreCase)
                                                    || checkId.StartsWith("PARAM_", StringComparison.OrdinalIgnoreCase));

                var suggestion = new CorrectionSuggestion
                {
                    SuggestionId = "SUG_" + key,
                    CheckId = checkId,
                    Domain = domain,
                    Severity = affected > 10 ? "Élevé" : affected > 3 ? "Moyen" : "Faible",
                    Title = "Corriger : " + (check.CheckName ?? checkId),
                    Description = elements != null && elements.Count > 0
                        ? $"{check.Message} ({affected} élément(s) concerné(s) sur {elements.Count})"
                        : check.Message,
                    AffectedCount = affected,
                    AffectedElementIds = ids.Take(200).ToList(),
                    IsScriptable = scriptable,
                    ScriptId = scriptable ? "SCRIPT_" + key : null,
                    EstimatedScoreGain = EstimateGain(healthDashboard, domain, affected),
                    CorrectionType = scriptable ? "SemiAuto" : "Manuel",
                    ManualSteps = (ManualStepsByPrefix.FirstOrDefault(kv => checkId.StartsWith(kv.Key, StringComparison.OrdinalIgnoreCase)).Value
                                   ?? new[] { "1. Consulter le détail du contrôle dans l'onglet Validation", "2. Corriger les éléments signalés dans le modèle", "3. Relancer l'analyse" }).ToList()
                };
                report.Suggestions.Add(suggestion);

                if (scriptable)
                {
                    var isName = checkId.Equals("NAME", StringComparison.OrdinalIgnoreCase);
                    // Paramètres manquants relevés dans les détails ("Paramètre manquant : X").
                    var missingParams = details.Select(d => d.Issue ?? "")
                        .Where(i => i.StartsWith("Paramètre manquant : ", StringComparison.Ordinal))
                        .Select(i => i.Substring("Paramètre manquant : ".Length).Trim())
                        .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                    report.Scripts.Add(new CorrectionScript
                    {
                        ScriptId = suggestion.ScriptId,
                        Title = isName ? "Nommer les éléments sans nom" : "Sélectionner les éléments aux paramètres manquants (" + checkId + ")",
                        Description = isName
                            ? "Sélectionne les éléments sans nom et renseigne le paramètre Name quand il est modifiable (Catégorie_Id)."
                            : "Sélectionne les éléments signalés et liste, pour chacun, les paramètres requis non renseignés.",
                        ScriptFormat = "Python",
                        Language = "Python",
                        Content = isName ? BuildNameScript(ids) : BuildParamScript(ids, missingParams),
                        TargetElementCount = ids.Count,
                        TargetElementIds = ids.Take(200).ToList(),
                        AssociatedCheckIds = new List<string> { checkId },
                        FileExtension = ".py",
                        Warnings = new List<string>
                        {
                            "⚠ SAUVEGARDER le modèle avant d'exécuter ce script",
                            "⚠ Exécuter dans la console Python de Revit (pyRevit / Dynamo Python Script)"
                        }
                    });
                }
            }

            // Priorité : gain estimé, puis sévérité, puis nombre d'éléments.
            report.Suggestions = report.Suggestions
                .OrderByDescending(s => s.EstimatedScoreGain)
                .ThenByDescending(s => s.Severity == "Élevé" ? 2 : s.Severity == "Moyen" ? 1 : 0)
                .ThenByDescending(s => s.AffectedCount)
                .ToList();
            for (int i = 0; i < report.Suggestions.Count; i++) report.Suggestions[i].Priority = i + 1;

            report.DomainSummaries = report.Suggestions
                .GroupBy(s => s.Domain)
                .Select(g => new CorrectionDomainSummary
                {
                    Domain = g.Key,
                    SuggestionCount = g.Count(),
                    AffectedElements = g.Sum(s => s.AffectedCount),
                    ScriptableCount = g.Count(s => s.IsScriptable),
                    EstimatedScoreGain = Math.Round(g.Sum(s => s.EstimatedScoreGain), 1)
                })
                .OrderByDescending(d => d.EstimatedScoreGain)
                .ToList();

            report.TotalSuggestions = report.Suggestions.Count;
            report.TotalAffectedElements = report.Suggestions.Sum(s => s.AffectedCount);
            report.TotalScriptableCorrections = report.Scripts.Count;
            report.EstimatedScoreGain = Math.Round(report.Suggestions.Sum(s => s.EstimatedScoreGain), 1);

            _logger.Info($"AutoCorrection : {report.TotalSuggestions} suggestion(s), {report.TotalScriptableCorrections} script(s)");
            return report;
        }

        /// <summary>
        /// Part du gain du domaine (points manquants × poids) au prorata des anomalies du contrôle
        /// parmi celles du domaine ; 0 sans tableau de bord ou pour un contrôle hors domaine.
        /// </summary>
        private static double EstimateGain(ModelHealthDashboard dashboard, string domain, int affected)
        {
            var ds = dashboard?.DomainScores?.FirstOrDefault(d => d.Domain == domain);
            if (ds == null) return 0;
            double share = Math.Min(1.0, (double)Math.Max(1, affected) / Math.Max(1, ds.IssueCount));
            return Math.Round((100 - ds.Score) * ds.Weight * share, 1);
        }

        private static string BuildNameScript(List<string> ids)
        {
            var sb = ScriptHeader("Nommer les elements sans nom", ids);
            sb.AppendLine("TransactionManager.Instance.EnsureInTransaction(doc)");
            sb.AppendLine("for eid in element_ids:");
            sb.AppendLine("    try:");
            sb.AppendLine("        elem = doc.GetElement(ElementId(int(eid)))");
            sb.AppendLine("        if elem is None:");
            sb.AppendLine("            continue");
            sb.AppendLine("        ids_to_select.Add(elem.Id)");
            sb.AppendLine("        cat = elem.Category.Name if elem.Category else 'Element'");
            sb.AppendLine("        p = elem.LookupParameter('Name')");
            // Seul un paramètre Name vide et modifiable est renseigné ; sinon l'élément est listé pour un renommage manuel.
            sb.AppendLine("        if p is not None and not p.IsReadOnly and not p.AsString():");
            sb.AppendLine("            p.Set('{0}_{1}'.format(cat, eid))");
            sb.AppendLine("            print('  ID={0} | {1} | nom attribue : {1}_{0}'.format(eid, cat))");
            sb.AppendLine("        else:");
            sb.AppendLine("            print('  ID={0} | {1} | a renommer manuellement'.format(eid, cat))");
            sb.AppendLine("    except Exception as e:");
            sb.AppendLine("        print('Erreur sur ID {0}: {1}'.format(eid, str(e)))");
            sb.AppendLine("TransactionManager.Instance.TransactionTaskDone()");
            return ScriptFooter(sb);
        }

        private static string BuildParamScript(List<string> ids, List<string> parameters)
        {
            var sb = ScriptHeader("Parametres requis manquants", ids);
            sb.AppendLine("PARAMS = [" + string.Join(", ", parameters.Select(PyString)) + "]");
            sb.AppendLine("for eid in element_ids:");
            sb.AppendLine("    try:");
            sb.AppendLine("        elem = doc.GetElement(ElementId(int(eid)))");
            sb.AppendLine("        if elem is None:");
            sb.AppendLine("            continue");
            sb.AppendLine("        ids_to_select.Add(elem.Id)");
            sb.AppendLine("        missing = [n for n in PARAMS if elem.LookupParameter(n) is None or not elem.LookupParameter(n).HasValue]");
            sb.AppendLine("        print('  ID={0} | manquant(s) : {1}'.format(eid, ', '.join(missing) if missing else '-'))");
            sb.AppendLine("    except Exception as e:");
            sb.AppendLine("        print('Erreur sur ID {0}: {1}'.format(eid, str(e)))");
            return ScriptFooter(sb);
        }

        private static StringBuilder ScriptHeader(string title, List<string> ids)
        {
            var sb = new StringBuilder();
            sb.AppendLine("# -*- coding: utf-8 -*-");
            sb.AppendLine("\"\"\"MelriLix — " + title + "\"\"\"");
            sb.AppendLine("# Exécuter dans pyRevit / Dynamo Python Script");
            sb.AppendLine();
            sb.AppendLine("import clr");
            sb.AppendLine("clr.AddReference('RevitAPI')");
            sb.AppendLine("clr.AddReference('RevitAPIUI')");
            sb.AppendLine("clr.AddReference('RevitServices')");
            sb.AppendLine("from Autodesk.Revit.DB import *");
            sb.AppendLine("from Autodesk.Revit.UI import *");
            sb.AppendLine("from RevitServices.Persistence import DocumentManager");
            sb.AppendLine("from RevitServices.Transactions import TransactionManager");
            sb.AppendLine("from System.Collections.Generic import List");
            sb.AppendLine();
            sb.AppendLine("doc = DocumentManager.Instance.CurrentDBDocument");
            sb.AppendLine("uidoc = DocumentManager.Instance.CurrentUIApplication.ActiveUIDocument");
            sb.AppendLine();
            // Limité à 200 identifiants, comme AffectedElementIds / TargetElementIds.
            sb.AppendLine("element_ids = [" + string.Join(", ", ids.Take(200).Select(PyString)) + "]");
            sb.AppendLine("ids_to_select = List[ElementId]()");
            sb.AppendLine("print('=== MelriLix : " + title.Replace("'", " ") + " ===')");
            return sb;
        }

        private static string ScriptFooter(StringBuilder sb)
        {
            sb.AppendLine();
            sb.AppendLine("if ids_to_select.Count > 0:");
            sb.AppendLine("    uidoc.Selection.SetElementIds(ids_to_select)");
            sb.AppendLine("    print('{0} element(s) selectionne(s)'.format(ids_to_select.Count))");
            return sb.ToString();
        }

        private static string PyString(string value) => "'" + value.Replace("\\", "\\\\").Replace("'", "\\'") + "'";
    }
}
