/*
 * Runs three accessibility checks over a list of BIM elements and turns their failures into
 * correction advice. CheckAccessibility sorts the elements into doors, sanitary rooms and ramps
 * using the category and keyword helpers, measures each one through the parameter readers, and
 * collects one PmrCheckResult per check into a report. GeneratePmrCorrections reads that report
 * back. For each failing check of a known type, it builds a suggestion with a severity and manual
 * steps, plus a pyRevit/Dynamo Python script that embeds the failing element IDs. The keyword sets
 * are static and read-only, and no method keeps state between calls.
 */
using MelriLix.Core.Abstractions;
using MelriLix.Core.Models;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace MelriLix.Core.Services
{
    /// <summary>
    /// Implémentation du service d'accessibilité PMR.
    /// Vérifie la conformité aux normes françaises :
    /// - France : arrêté du 20/04/2017 (NF P 99-611)
    /// </summary>
    public class PmrAccessibilityService : IPmrAccessibilityService
    {
        /// <summary>Mots-clés identifiant les sanitaires dans les noms de pièces et types</summary>
        private static readonly HashSet<string> SanitaryKeywords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "sanitaire", "wc", "toilette", "toilettes", "sdb", "salle de bain",
            "salle d'eau", "bathroom", "restroom", "lavabo", "douche", "shower",
            "vestiaire", "locker room", "pmr", "handicapé", "handicape"
        };

        /// <summary>Mots-clés identifiant les rampes dans les noms</summary>
        private static readonly HashSet<string> RampKeywords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "rampe", "ramp", "rampe pmr", "rampe d'accès", "rampe acces",
            "access ramp", "wheelchair ramp"
        };

        /// <summary>Catégories contenant des pièces</summary>
        private static readonly HashSet<string> RoomCategories = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "rooms", "spaces", "ifcspace"
        };

        /// <summary>
        /// Effectue la vérification de conformité PMR complète sur un modèle.
        /// Exécute les trois contrôles : largeur portes, aire rotation sanitaires, pente rampes.
        /// </summary>
        /// <param name="elements">Liste des éléments BIM du modèle analysé</param>
        /// <param name="modelPath">Chemin du fichier du modèle (passé dans le rapport)</param>
        /// <returns>Rapport PMR complet avec tous les contrôles</returns>
        public PmrAccessibilityReport CheckAccessibility(List<BimElement> elements, string modelPath)
        {
            // Only elements is guarded; modelPath is copied into the report as given, including
            // null.
            if (elements == null) throw new ArgumentNullException("elements");

            // The timestamp is UTC. The report starts with no checks, and the three calls below
            // append them in a fixed order: doors, sanitary rooms, ramps. GeneratePmrCorrections
            // walks the checks in that same order, so its suggestions and scripts come out in that
            // order too.
            var report = new PmrAccessibilityReport
            {
                ModelPath = modelPath,
                GeneratedAt = DateTime.UtcNow
            };

            // Each check filters the full element list on its own, so one element can be tested by
            // more than one check. For example, a space named "WC rampe" is tested both as a
            // sanitary room and as a ramp.
            report.Checks.Add(CheckDoorPassageWidths(elements));
            report.Checks.Add(CheckSanitaryRotationAreas(elements));
            report.Checks.Add(CheckRampSlopes(elements));

            return report;
        }

        /// <summary>
        /// Génère des corrections Revit pour les non-conformités PMR.
        /// Pour les portes etrécies : propose d'élargir à 0.90 m.
        /// Pour les sanitaires : signale la surface insuffisante.
        /// Pour les rampes : signale la pente excessive.
        /// </summary>
        /// <param name="pmrReport">Rapport PMR issu de CheckAccessibility</param>
        /// <returns>Suggestions de correction et scripts Dynamo/pyRevit</returns>
        public PmrCorrectionResult GeneratePmrCorrections(PmrAccessibilityReport pmrReport)
        {
            if (pmrReport == null) throw new ArgumentNullException("pmrReport");

            // Suggestions and Scripts start empty and are filled in pairs by the switch below.
            var result = new PmrCorrectionResult();

            // Checks are visited in report order, so the output order follows the order in which
            // CheckAccessibility added them.
            foreach (var check in pmrReport.Checks)
            {
                // Checks that passed, or that carry no details, produce nothing. A failing check
                // built by this class always has at least one detail, because its IsCompliant is
                // set from details.Count == 0.
                if (check.IsCompliant || check.Details == null || check.Details.Count == 0)
                    continue;

                // Blank IDs are dropped and repeats collapsed, so elementIds.Count can be smaller
                // than NonCompliantCount, which still counts every detail. For example, five
                // details with IDs "10", "10", "11", "" and null give ["10", "11"], while
                // AffectedCount stays 5.
                var elementIds = check.Details
                    .Where(d => !string.IsNullOrEmpty(d.ElementId))
                    .Select(d => d.ElementId)
                    .Distinct()
                    .ToList();

                // Severity depends only on the non-compliant count: 11 or more is "Élevé", 4 to 10
                // is "Moyen", and 0 to 3 is "Faible". For example, 12 failing doors give "Élevé",
                // exactly 10 gives "Moyen", and 3 gives "Faible".
                string severity = check.NonCompliantCount > 10 ? "Élevé" :
                                  check.NonCompliantCount > 3 ? "Moyen" : "Faible";

                // Check types other than the three cases below match no case and add neither a
                // suggestion nor a script.
                switch (check.CheckType)
                {
                    case PmrCheckType.DoorPassageWidth:
                    {
                        // Suggestion : élargir les portes non conformes
                        string title = "Élargir les portes non conformes PMR (< 0,90 m)";
                        // string.Format uses the current culture here, so the threshold prints
                        // with the local decimal separator (a comma under a French culture). The
                        // Python scripts, by contrast, force the invariant culture.
                        string description = string.Format(
                            "{0} porte(s) ont une largeur de passage inférieure au seuil réglementaire PMR de {1:F2} m " +
                            "(Arrêté du 20/04/2017). Ces portes doivent être remplacées ou élargies.",
                            check.NonCompliantCount, PmrConstants.MinDoorPassageWidth);

                        // Only step 3 reads the constant. The other steps, including the 0,90 m
                        // clearance wording, are fixed text and do not change with PmrConstants.
                        var manualSteps = new List<string>
                        {
                            "1. Sélectionner les portes signalées par leur ID dans Revit",
                            "2. Vérifier la largeur de passage (Width) dans les propriétés de type",
                            string.Format("3. Remplacer la famille de porte par un modèle ≥ {0:F2} m (ex : 0,93 m standard PMR)", PmrConstants.MinDoorPassageWidth),
                            "4. Vérifier que l'ouverture murale est adaptée à la nouvelle largeur",
                            "5. Contrôler l'arc d'ouverture — espace libre ≥ 0,90 m côté poignée",
                            "6. Relancer l'analyse PMR pour valider la correction"
                        };

                        // Script pyRevit pour identifier et lister les portes
                        string script = GenerateScript_FixDoorWidth(elementIds);

                        // SuggestionId and ScriptId concatenate the enum member name, e.g.
                        // "SUG_PMR_DoorPassageWidth" and "SCRIPT_PMR_DoorPassageWidth". The
                        // suggestion's ScriptId equals the script's ScriptId below, which is the
                        // only link between the two objects. The ID list is capped at 200 entries,
                        // while AffectedCount keeps the full detail count.
                        var suggestion = new PmrCorrectionSuggestion
                        {
                            SuggestionId = "SUG_PMR_" + check.CheckType,
                            CheckType = check.CheckType,
                            Title = title,
                            Description = description,
                            Severity = severity,
                            AffectedCount = check.NonCompliantCount,
                            AffectedElementIds = elementIds.Take(200).ToList(),
                            ManualSteps = manualSteps,
                            IsScriptable = true,
                            ScriptId = "SCRIPT_PMR_" + check.CheckType
                        };

                        // TargetElementCount is taken before truncation, so with 250 distinct IDs
                        // it reads 250 while TargetElementIds holds the first 200. The embedded
                        // script text is capped at the same 200 by FormatIdList.
                        var correctionScript = new PmrCorrectionScript
                        {
                            ScriptId = "SCRIPT_PMR_" + check.CheckType,
                            Title = "Identifier et préparer le remplacement des portes PMR",
                            Description = "Sélectionne les portes non conformes PMR et génère un rapport avec la largeur actuelle et la largeur cible.",
                            Content = script,
                            CheckType = check.CheckType,
                            TargetElementCount = elementIds.Count,
                            TargetElementIds = elementIds.Take(200).ToList()
                        };

                        // The suggestion and its script are appended together, so for the three
                        // handled check types Suggestions and Scripts stay index-aligned.
                        result.Suggestions.Add(suggestion);
                        result.Scripts.Add(correctionScript);
                        break;
                    }
                    // Same shape as the door case: fixed title, formatted description, manual
                    // steps, a generated script, then a suggestion/script pair sharing one
                    // ScriptId. Its details include rooms whose area was missing, so those IDs are
                    // also placed in the script.
                    case PmrCheckType.SanitaryRotationArea:
                    {
                        string title = "Agrandir les sanitaires sans aire de rotation PMR (∅1,50 m)";
                        // Both the diameter and the area come from PmrConstants and are formatted
                        // with two decimals in the current culture.
                        string description = string.Format(
                            "{0} sanitaire(s) n'ont pas une surface suffisante pour inscrire un cercle de rotation de ∅{1:F2} m (surface minimale {2:F2} m², NF P 99-611).",
                            check.NonCompliantCount, PmrConstants.MinRotationDiameter, PmrConstants.MinRotationArea);

                        var manualSteps = new List<string>
                        {
                            "1. Identifier les sanitaires signalés dans la vue en plan",
                            string.Format("2. Vérifier la surface : doit permettre un cercle ∅{0:F2} m (aire ≥ {1:F2} m²)", PmrConstants.MinRotationDiameter, PmrConstants.MinRotationArea),
                            "3. Déplacer ou supprimer les équipements sanitaires obstruant l'aire de rotation",
                            "4. Si la surface est insuffisante : modifier les cloisons pour agrandir la pièce",
                            "5. Placer un cercle de référence ∅1,50 m pour vérifier visuellement la rotation fauteuil",
                            "6. Vérifier l'accessibilité de la porte du sanitaire (≥ 0,90 m, ouverture vers l'extérieur)"
                        };

                        // The generated script prints each listed room's area and its shortfall
                        // against the area constant.
                        string script = GenerateScript_ReportSanitaryAreas(elementIds);

                        var suggestion = new PmrCorrectionSuggestion
                        {
                            SuggestionId = "SUG_PMR_" + check.CheckType,
                            CheckType = check.CheckType,
                            Title = title,
                            Description = description,
                            Severity = severity,
                            AffectedCount = check.NonCompliantCount,
                            AffectedElementIds = elementIds.Take(200).ToList(),
                            ManualSteps = manualSteps,
                            IsScriptable = true,
                            ScriptId = "SCRIPT_PMR_" + check.CheckType
                        };

                        var correctionScript = new PmrCorrectionScript
                        {
                            ScriptId = "SCRIPT_PMR_" + check.CheckType,
                            Title = "Rapport des sanitaires PMR non conformes",
                            Description = "Sélectionne les sanitaires non conformes et affiche leur surface actuelle vs surface requise.",
                            Content = script,
                            CheckType = check.CheckType,
                            TargetElementCount = elementIds.Count,
                            TargetElementIds = elementIds.Take(200).ToList()
                        };

                        result.Suggestions.Add(suggestion);
                        result.Scripts.Add(correctionScript);
                        break;
                    }
                    // Ramp case, built like the other two. Here the percentage shown in the title,
                    // description and steps is the literal 5.0, not PmrConstants.MaxRampSlope.
                    case PmrCheckType.RampSlope:
                    {
                        string title = "Corriger les pentes de rampes non conformes PMR (> 5%)";
                        // {1:F0} applied to 5.0 prints "5". The "tous les 10 m" landing spacing is
                        // fixed wording.
                        string description = string.Format(
                            "{0} rampe(s) ont une pente supérieure au seuil réglementaire de {1:F0}% (Arrêté du 20/04/2017). " +
                            "Les rampes PMR doivent avoir une pente ≤ 5% avec paliers de repos tous les 10 m.",
                            check.NonCompliantCount, 5.0);

                        var manualSteps = new List<string>
                        {
                            "1. Sélectionner les rampes signalées par leur ID dans Revit",
                            "2. Vérifier le paramètre Slope (Pente) dans les propriétés de la rampe",
                            string.Format("3. Modifier la rampe pour obtenir une pente ≤ {0:F0}% (allonger la rampe ou réduire le dénivelé)", 5.0),
                            "4. Ajouter des paliers de repos (longueur ≥ 1,40 m) tous les 10 m de long",
                            "5. Vérifier la largeur de la rampe (≥ 1,20 m entre mains courantes)",
                            "6. S'assurer de la présence de garde-corps et mains courantes continues"
                        };

                        // The ramp IDs include ramps whose slope was missing as well as those over
                        // the limit.
                        string script = GenerateScript_ReportRampSlopes(elementIds);

                        var suggestion = new PmrCorrectionSuggestion
                        {
                            SuggestionId = "SUG_PMR_" + check.CheckType,
                            CheckType = check.CheckType,
                            Title = title,
                            Description = description,
                            Severity = severity,
                            AffectedCount = check.NonCompliantCount,
                            AffectedElementIds = elementIds.Take(200).ToList(),
                            ManualSteps = manualSteps,
                            IsScriptable = true,
                            ScriptId = "SCRIPT_PMR_" + check.CheckType
                        };

                        var correctionScript = new PmrCorrectionScript
                        {
                            ScriptId = "SCRIPT_PMR_" + check.CheckType,
                            Title = "Rapport des rampes PMR non conformes",
                            Description = "Sélectionne les rampes non conformes et affiche la pente actuelle vs pente maximale.",
                            Content = script,
                            CheckType = check.CheckType,
                            TargetElementCount = elementIds.Count,
                            TargetElementIds = elementIds.Take(200).ToList()
                        };

                        result.Suggestions.Add(suggestion);
                        result.Scripts.Add(correctionScript);
                        break;
                    }
                }
            }

            // When every check in the report is compliant or has no details, the result holds no
            // suggestions and no scripts.
            return result;
        }

        /// <summary>
        /// Vérifie la largeur de passage des portes (seuil PMR : Width ≥ 0,90 m)
        /// </summary>
        private PmrCheckResult CheckDoorPassageWidths(List<BimElement> elements)
        {
            // Doors are picked only by a category equal to "doors", ignoring case. Categories such
            // as "Door" or "Doors (IFC)" are not matched.
            var doors = elements.Where(e => string.Equals(e.Category, "doors", StringComparison.OrdinalIgnoreCase)).ToList();

            // With no doors, the check reports compliant at 100% with zero counts and a "non
            // applicable" message.
            if (doors.Count == 0)
            {
                return new PmrCheckResult
                {
                    CheckType = PmrCheckType.DoorPassageWidth,
                    CheckName = "Largeur de passage portes PMR",
                    IsCompliant = true,
                    TotalChecked = 0,
                    CompliantCount = 0,
                    NonCompliantCount = 0,
                    ComplianceRate = 100,
                    Message = "Aucune porte dans le modèle (non applicable)"
                };
            }

            var details = new List<PmrCheckDetail>();
            // compliantCount holds only measured doors that meet the threshold; failing doors are
            // counted through details.Count.
            int compliantCount = 0;

            foreach (var door in doors)
            {
                // GetDoorWidth prefers a positive Door.Width, falls back to the "Width" parameter,
                // and returns 0 when neither gives a value.
                double width = GetDoorWidth(door);

                // Doors without a usable width are left out of every count rather than reported as
                // failures. If every door lacks a width, checkedCount is 0 and the check reports
                // compliant at 100% with a "0 porte(s) vérifiée(s)" message.
                if (width <= 0)
                    continue; // paramètre non renseigné

                // The test is inclusive, so a width exactly equal to the threshold passes. Widths
                // are compared as read, with no unit conversion.
                bool compliant = width >= PmrConstants.MinDoorPassageWidth;
                if (compliant)
                {
                    compliantCount++;
                }
                else
                {
                    // Only failing doors get a detail; passing ones only raise compliantCount, so
                    // Details never lists compliant elements.
                    details.Add(new PmrCheckDetail
                    {
                        ElementId = door.Id,
                        ElementName = GetDisplayName(door),
                        Category = door.Category,
                        Level = door.Level,
                        CheckType = PmrCheckType.DoorPassageWidth,
                        MeasuredValue = width,
                        ThresholdValue = PmrConstants.MinDoorPassageWidth,
                        Unit = "m",
                        Issue = string.Format("Largeur de passage {0:F2} m < {1:F2} m (seuil PMR)", width, PmrConstants.MinDoorPassageWidth)
                    });
                }
            }

            // The rate is a percentage of doors that had a width: 7 compliant out of 10 measured
            // gives 7.0 / 10 * 100 = 70. The zero guard matters because the early return only
            // covers an empty door list, not a list where every width was missing.
            int checkedCount = compliantCount + details.Count;
            bool isCompliant = details.Count == 0;
            double complianceRate = checkedCount > 0 ? (double)compliantCount / checkedCount * 100 : 100;

            // The message is formatted in the current culture. For example, 3 failures among 10
            // measured doors give "3/10 porte(s) non conformes".
            return new PmrCheckResult
            {
                CheckType = PmrCheckType.DoorPassageWidth,
                CheckName = "Largeur de passage portes PMR",
                IsCompliant = isCompliant,
                TotalChecked = checkedCount,
                CompliantCount = compliantCount,
                NonCompliantCount = details.Count,
                ComplianceRate = complianceRate,
                Message = isCompliant
                    ? string.Format("{0} porte(s) vérifiée(s) — toutes conformes (≥ {1:F2} m)", checkedCount, PmrConstants.MinDoorPassageWidth)
                    : string.Format("{0}/{1} porte(s) non conformes (largeur < {2:F2} m)", details.Count, checkedCount, PmrConstants.MinDoorPassageWidth),
                Details = details
            };
        }

        /// <summary>
        /// Vérifie la disponibilité de l'aire de rotation PMR dans les sanitaires.
        /// Le cercle de rotation de 1,50 m de diamètre est vérifié de façon approchée
        /// par la surface de la pièce.
        /// </summary>
        private PmrCheckResult CheckSanitaryRotationAreas(List<BimElement> elements)
        {
            // IsSanitaryRoom requires both a room-like category and a sanitary keyword in the
            // display name or type.
            var sanitaryRooms = elements.Where(e => IsSanitaryRoom(e)).ToList();

            if (sanitaryRooms.Count == 0)
            {
                return new PmrCheckResult
                {
                    CheckType = PmrCheckType.SanitaryRotationArea,
                    CheckName = "Aire de rotation sanitaires PMR",
                    IsCompliant = true,
                    TotalChecked = 0,
                    CompliantCount = 0,
                    NonCompliantCount = 0,
                    ComplianceRate = 100,
                    Message = "Aucun sanitaire détecté dans le modèle (non applicable)"
                };
            }

            var details = new List<PmrCheckDetail>();
            int compliantCount = 0;

            foreach (var room in sanitaryRooms)
            {
                // GetRoomArea takes a positive "Area" parameter first, then a positive Floor.Area,
                // and otherwise returns 0.
                double area = GetRoomArea(room);

                // Unlike doors, a sanitary room with no area counts as non-compliant with
                // MeasuredValue 0, so it lowers the rate and makes the whole check fail.
                if (area <= 0)
                {
                    details.Add(new PmrCheckDetail
                    {
                        ElementId = room.Id,
                        ElementName = GetDisplayName(room),
                        Category = room.Category,
                        Level = room.Level,
                        CheckType = PmrCheckType.SanitaryRotationArea,
                        MeasuredValue = 0,
                        ThresholdValue = PmrConstants.MinRotationArea,
                        Unit = "m²",
                        Issue = "Surface du sanitaire non renseignée — impossible de vérifier l'aire de rotation PMR"
                    });
                    continue;
                }

                // Only the total area is compared to the threshold area; the room's shape is not
                // read, so a long, narrow room with enough area passes.
                if (area >= PmrConstants.MinRotationArea)
                {
                    compliantCount++;
                }
                else
                {
                    details.Add(new PmrCheckDetail
                    {
                        ElementId = room.Id,
                        ElementName = GetDisplayName(room),
                        Category = room.Category,
                        Level = room.Level,
                        CheckType = PmrCheckType.SanitaryRotationArea,
                        MeasuredValue = area,
                        ThresholdValue = PmrConstants.MinRotationArea,
                        Unit = "m²",
                        Issue = string.Format(
                            "Surface {0:F2} m² < {1:F2} m² (aire de rotation ∅{2:F2} m inscrite)",
                            area, PmrConstants.MinRotationArea, PmrConstants.MinRotationDiameter)
                    });
                }
            }

            // Every sanitary room lands either in compliantCount or in details, so checkedCount
            // equals sanitaryRooms.Count. For example, four rooms, one with no area and one too
            // small, give 2/4 non-compliant and a 50% rate.
            int checkedCount = compliantCount + details.Count;
            bool isCompliant = details.Count == 0;
            double complianceRate = checkedCount > 0 ? (double)compliantCount / checkedCount * 100 : 100;

            return new PmrCheckResult
            {
                CheckType = PmrCheckType.SanitaryRotationArea,
                CheckName = "Aire de rotation sanitaires PMR",
                IsCompliant = isCompliant,
                TotalChecked = checkedCount,
                CompliantCount = compliantCount,
                NonCompliantCount = details.Count,
                ComplianceRate = complianceRate,
                Message = isCompliant
                    ? string.Format("{0} sanitaire(s) vérifié(s) — tous conformes (aire ≥ {1:F2} m²)", checkedCount, PmrConstants.MinRotationArea)
                    : string.Format("{0}/{1} sanitaire(s) non conformes (aire de rotation insuffisante)", details.Count, checkedCount),
                Details = details
            };
        }

        /// <summary>
        /// Vérifie la pente des rampes accessibles (> 5% non conforme PMR)
        /// </summary>
        private PmrCheckResult CheckRampSlopes(List<BimElement> elements)
        {
            // Détecter les rampes : catégorie "Ramps" ou éléments avec "ramp" dans famille/type/nom
            var ramps = elements.Where(e => IsRampElement(e)).ToList();

            // With no ramp detected, the check returns compliant at 100% with zero counts and a
            // "non applicable" message.
            if (ramps.Count == 0)
            {
                return new PmrCheckResult
                {
                    CheckType = PmrCheckType.RampSlope,
                    CheckName = "Pente rampes PMR",
                    IsCompliant = true,
                    TotalChecked = 0,
                    CompliantCount = 0,
                    NonCompliantCount = 0,
                    ComplianceRate = 100,
                    Message = "Aucune rampe détectée dans le modèle (non applicable)"
                };
            }

            var details = new List<PmrCheckDetail>();
            int compliantCount = 0;
            int checkedCount = 0;

            foreach (var ramp in ramps)
            {
                // GetSlope returns the first positive value of "Slope", then "Pente", read as a
                // ratio; otherwise it returns null.
                double? slope = GetSlope(ramp);

                // Null covers both a missing parameter and a zero or negative value, because
                // GetSlope skips non-positive values. Such ramps are reported with MeasuredValue
                // 0.
                if (slope == null)
                {
                    // Pente non renseignée — ne peut pas vérifier, compté comme non conforme
                    details.Add(new PmrCheckDetail
                    {
                        ElementId = ramp.Id,
                        ElementName = GetDisplayName(ramp),
                        Category = ramp.Category,
                        Level = ramp.Level,
                        CheckType = PmrCheckType.RampSlope,
                        MeasuredValue = 0,
                        ThresholdValue = PmrConstants.MaxRampSlope,
                        Unit = "ratio",
                        Issue = "Pente de la rampe non renseignée — vérification manuelle requise"
                    });
                    continue;
                }

                checkedCount++;
                // The test is inclusive: a slope equal to MaxRampSlope passes. Values are taken as
                // ratios, so 0.05 means 5%, and a value stored as 5 is read as 500%.
                bool compliant = slope.Value <= PmrConstants.MaxRampSlope;

                if (compliant)
                {
                    compliantCount++;
                }
                else
                {
                    // MeasuredValue is rounded to four decimals, while the Issue text multiplies
                    // by 100 and shows one decimal in the current culture. For example, a slope of
                    // 0.08333 gives MeasuredValue 0.0833 and "Pente 8.3% > 5%", with a comma
                    // separator under a French culture.
                    details.Add(new PmrCheckDetail
                    {
                        ElementId = ramp.Id,
                        ElementName = GetDisplayName(ramp),
                        Category = ramp.Category,
                        Level = ramp.Level,
                        CheckType = PmrCheckType.RampSlope,
                        MeasuredValue = Math.Round(slope.Value, 4),
                        ThresholdValue = PmrConstants.MaxRampSlope,
                        Unit = "ratio",
                        Issue = string.Format(
                            "Pente {0:F1}% > {1:F0}% (seuil PMR)",
                            slope.Value * 100, 5.0)
                    });
                }
            }

            // total counts every ramp, including those whose slope was missing. For example, three
            // ramps with one missing and one too steep give 1 compliant out of 3, about 33.3%.
            int total = compliantCount + details.Count;
            bool isCompliant = details.Count == 0;
            double complianceRate = total > 0 ? (double)compliantCount / total * 100 : 100;

            return new PmrCheckResult
            {
                CheckType = PmrCheckType.RampSlope,
                CheckName = "Pente rampes PMR",
                IsCompliant = isCompliant,
                TotalChecked = total,
                CompliantCount = compliantCount,
                NonCompliantCount = details.Count,
                ComplianceRate = complianceRate,
                Message = isCompliant
                    ? string.Format("{0} rampe(s) vérifiée(s) — toutes conformes (pente ≤ {1:F0}%)", total, 5.0)
                    : string.Format("{0}/{1} rampe(s) non conformes (pente > {2:F0}%)", details.Count, total, 5.0),
                Details = details
            };
        }

        /// <summary>Génère un script pour lister les portes PMR non conformes et les sélectionner</summary>
        private static string GenerateScript_FixDoorWidth(List<string> elementIds)
        {
            // Builds a standalone Python script for pyRevit or a Dynamo Python node. The Revit and
            // RevitServices assemblies are loaded through clr before the imports that need them.
            var sb = new StringBuilder();
            sb.AppendLine("# -*- coding: utf-8 -*-");
            sb.AppendLine("\"\"\"MelriLix — Identifier et préparer le remplacement des portes PMR non conformes\"\"\"");
            sb.AppendLine("# Exécuter dans pyRevit / Dynamo Python Script");
            sb.AppendLine();
            sb.AppendLine("import clr");
            sb.AppendLine("clr.AddReference('RevitAPI')");
            sb.AppendLine("clr.AddReference('RevitAPIUI')");
            sb.AppendLine("clr.AddReference('RevitServices')");
            sb.AppendLine("from Autodesk.Revit.DB import *");
            sb.AppendLine("from Autodesk.Revit.UI import *");
            sb.AppendLine("from RevitServices.Persistence import DocumentManager");
            sb.AppendLine("from System.Collections.Generic import List");
            sb.AppendLine();
            // doc and uidoc come from the RevitServices DocumentManager, so the script expects
            // that module to be importable in the host.
            sb.AppendLine("doc = DocumentManager.Instance.CurrentDBDocument");
            sb.AppendLine("uidoc = DocumentManager.Instance.CurrentUIApplication.ActiveUIDocument");
            sb.AppendLine();
            sb.AppendLine("# IDs des portes non conformes PMR");
            // FormatIdList returns quoted IDs, e.g. door_ids = ["123", "456"]. With no IDs the
            // list is empty, so the loop does nothing and no selection is made.
            sb.AppendLine(string.Format("door_ids = [{0}]", FormatIdList(elementIds)));
            // The invariant culture keeps a dot decimal separator. Under a French culture a value
            // such as 0.9 would print as 0,9, which Python reads as a tuple.
            sb.AppendLine(string.Format("MIN_WIDTH = {0}  # metres", PmrConstants.MinDoorPassageWidth.ToString(CultureInfo.InvariantCulture)));
            sb.AppendLine();
            sb.AppendLine("ids_to_select = List[ElementId]()");
            sb.AppendLine("print('=== Rapport portes PMR non conformes ===')");
            sb.AppendLine("print('')");
            sb.AppendLine();
            // Each string ID is turned into an int for ElementId. A non-numeric ID raises inside
            // the try and is printed by the except branch, and the other IDs still run. Elements
            // that are not found are skipped without a message and are not selected.
            sb.AppendLine("for did in door_ids:");
            sb.AppendLine("    try:");
            sb.AppendLine("        elem = doc.GetElement(ElementId(int(did)))");
            sb.AppendLine("        if elem is None:");
            sb.AppendLine("            continue");
            sb.AppendLine("        ids_to_select.Add(ElementId(int(did)))");
            sb.AppendLine("        width_param = elem.LookupParameter('Width')");
            // Revit returns lengths in internal feet, so multiplying by 0.3048 gives metres. When
            // LookupParameter finds no "Width" on the element, 0 is printed.
            sb.AppendLine("        width_val = width_param.AsDouble() * 0.3048 if width_param else 0");
            sb.AppendLine("        level = doc.GetElement(elem.LevelId)");
            sb.AppendLine("        level_name = level.Name if level else 'N/A'");
            sb.AppendLine("        family_name = ''");
            // The hasattr guard lets elements without a Symbol attribute print an empty family
            // name instead of raising.
            sb.AppendLine("        if hasattr(elem, 'Symbol') and elem.Symbol:");
            sb.AppendLine("            family_name = elem.Symbol.FamilyName or ''");
            sb.AppendLine("        print('  ID={0} | {1} | Niveau={2} | Largeur={3:.2f}m | Requis>={4:.2f}m'.format(");
            sb.AppendLine("            did, family_name, level_name, width_val, MIN_WIDTH))");
            sb.AppendLine("    except Exception as e:");
            sb.AppendLine("        print('Erreur sur ID {0}: {1}'.format(did, str(e)))");
            sb.AppendLine();
            // The selection is set only when at least one ID resolved to an element, and
            // SetElementIds sets the current selection to exactly these elements.
            sb.AppendLine("if ids_to_select.Count > 0:");
            sb.AppendLine("    uidoc.Selection.SetElementIds(ids_to_select)");
            sb.AppendLine("    print('')");
            sb.AppendLine("    print('{0} porte(s) non conforme(s) selectionnee(s)'.format(ids_to_select.Count))");
            sb.AppendLine("    print('Action : remplacer par une famille de porte >= {0:.2f}m'.format(MIN_WIDTH))");
            return sb.ToString();
        }

        /// <summary>Génère un script pour lister les sanitaires PMR non conformes et les sélectionner</summary>
        private static string GenerateScript_ReportSanitaryAreas(List<string> elementIds)
        {
            var sb = new StringBuilder();
            sb.AppendLine("# -*- coding: utf-8 -*-");
            sb.AppendLine("\"\"\"MelriLix — Rapport des sanitaires PMR non conformes (aire de rotation)\"\"\"");
            sb.AppendLine();
            sb.AppendLine("import clr");
            sb.AppendLine("clr.AddReference('RevitAPI')");
            sb.AppendLine("clr.AddReference('RevitAPIUI')");
            sb.AppendLine("clr.AddReference('RevitServices')");
            sb.AppendLine("from Autodesk.Revit.DB import *");
            sb.AppendLine("from Autodesk.Revit.UI import *");
            sb.AppendLine("from RevitServices.Persistence import DocumentManager");
            sb.AppendLine("from System.Collections.Generic import List");
            sb.AppendLine();
            sb.AppendLine("doc = DocumentManager.Instance.CurrentDBDocument");
            sb.AppendLine("uidoc = DocumentManager.Instance.CurrentUIApplication.ActiveUIDocument");
            sb.AppendLine();
            sb.AppendLine("# IDs des sanitaires non conformes");
            sb.AppendLine(string.Format("room_ids = [{0}]", FormatIdList(elementIds)));
            // The area is written with four decimals in the invariant culture, so the Python
            // constant carries a dot separator.
            sb.AppendLine(string.Format("MIN_AREA = {0}  # m2 (cercle diam 1.50m)", PmrConstants.MinRotationArea.ToString("F4", CultureInfo.InvariantCulture)));
            sb.AppendLine();
            sb.AppendLine("ids_to_select = List[ElementId]()");
            sb.AppendLine("print('=== Rapport sanitaires PMR — aire de rotation ===')");
            sb.AppendLine("print('')");
            sb.AppendLine();
            sb.AppendLine("for rid in room_ids:");
            sb.AppendLine("    try:");
            sb.AppendLine("        elem = doc.GetElement(ElementId(int(rid)))");
            sb.AppendLine("        if elem is None:");
            sb.AppendLine("            continue");
            sb.AppendLine("        ids_to_select.Add(ElementId(int(rid)))");
            sb.AppendLine("        area_param = elem.LookupParameter('Area')");
            // Revit returns areas in square feet, and 0.092903 converts them to square metres; for
            // example, 20 ft² prints as about 1.86 m².
            sb.AppendLine("        area_val = area_param.AsDouble() * 0.092903 if area_param else 0");
            sb.AppendLine("        name_param = elem.LookupParameter('Name')");
            sb.AppendLine("        name_val = name_param.AsString() if name_param else 'N/A'");
            sb.AppendLine("        level = doc.GetElement(elem.LevelId)");
            sb.AppendLine("        level_name = level.Name if level else 'N/A'");
            // The shortfall is clamped at zero when printed, so a room larger than MIN_AREA shows
            // Deficit=0.00.
            sb.AppendLine("        deficit = MIN_AREA - area_val");
            sb.AppendLine("        print('  ID={0} | {1} | Niveau={2} | Surface={3:.2f}m2 | Requis>={4:.2f}m2 | Deficit={5:.2f}m2'.format(");
            sb.AppendLine("            rid, name_val, level_name, area_val, MIN_AREA, max(0, deficit)))");
            sb.AppendLine("    except Exception as e:");
            sb.AppendLine("        print('Erreur sur ID {0}: {1}'.format(rid, str(e)))");
            sb.AppendLine();
            sb.AppendLine("if ids_to_select.Count > 0:");
            sb.AppendLine("    uidoc.Selection.SetElementIds(ids_to_select)");
            sb.AppendLine("    print('')");
            sb.AppendLine("    print('{0} sanitaire(s) non conforme(s) selectionnee(s)'.format(ids_to_select.Count))");
            sb.AppendLine("    print('Action : agrandir pour permettre un cercle de rotation diam 1.50m')");
            return sb.ToString();
        }

        /// <summary>Génère un script pour lister les rampes non conformes et les sélectionner</summary>
        private static string GenerateScript_ReportRampSlopes(List<string> elementIds)
        {
            var sb = new StringBuilder();
            sb.AppendLine("# -*- coding: utf-8 -*-");
            sb.AppendLine("\"\"\"MelriLix — Rapport des rampes PMR non conformes (pente > 5%)\"\"\"");
            sb.AppendLine();
            sb.AppendLine("import clr");
            sb.AppendLine("clr.AddReference('RevitAPI')");
            sb.AppendLine("clr.AddReference('RevitAPIUI')");
            sb.AppendLine("clr.AddReference('RevitServices')");
            sb.AppendLine("from Autodesk.Revit.DB import *");
            sb.AppendLine("from Autodesk.Revit.UI import *");
            sb.AppendLine("from RevitServices.Persistence import DocumentManager");
            sb.AppendLine("from System.Collections.Generic import List");
            sb.AppendLine();
            sb.AppendLine("doc = DocumentManager.Instance.CurrentDBDocument");
            sb.AppendLine("uidoc = DocumentManager.Instance.CurrentUIApplication.ActiveUIDocument");
            sb.AppendLine();
            sb.AppendLine("# IDs des rampes non conformes");
            sb.AppendLine(string.Format("ramp_ids = [{0}]", FormatIdList(elementIds)));
            // MaxRampSlope is written in the invariant culture, and the printed maximum is
            // MAX_SLOPE * 100.
            sb.AppendLine(string.Format("MAX_SLOPE = {0}  # ratio (5%)", PmrConstants.MaxRampSlope.ToString(CultureInfo.InvariantCulture)));
            sb.AppendLine();
            sb.AppendLine("ids_to_select = List[ElementId]()");
            sb.AppendLine("print('=== Rapport rampes PMR — pente non conforme ===')");
            sb.AppendLine("print('')");
            sb.AppendLine();
            sb.AppendLine("for rmid in ramp_ids:");
            sb.AppendLine("    try:");
            sb.AppendLine("        elem = doc.GetElement(ElementId(int(rmid)))");
            sb.AppendLine("        if elem is None:");
            sb.AppendLine("            continue");
            sb.AppendLine("        ids_to_select.Add(ElementId(int(rmid)))");
            sb.AppendLine("        slope_param = elem.LookupParameter('Slope')");
            // A missing parameter prints 0%.
            sb.AppendLine("        slope_val = slope_param.AsDouble() if slope_param else 0");
            sb.AppendLine("        family_name = ''");
            sb.AppendLine("        if hasattr(elem, 'Symbol') and elem.Symbol:");
            sb.AppendLine("            family_name = elem.Symbol.FamilyName or ''");
            sb.AppendLine("        level = doc.GetElement(elem.LevelId)");
            sb.AppendLine("        level_name = level.Name if level else 'N/A'");
            sb.AppendLine("        print('  ID={0} | {1} | Niveau={2} | Pente={3:.1f}% | Max={4:.0f}%'.format(");
            // The slope is printed as slope_val * 100 with no unit conversion, so it is treated as
            // a ratio, as in GetSlope; for example, 0.08 prints as 8.0%.
            sb.AppendLine("            rmid, family_name, level_name, slope_val * 100, MAX_SLOPE * 100))");
            sb.AppendLine("    except Exception as e:");
            sb.AppendLine("        print('Erreur sur ID {0}: {1}'.format(rmid, str(e)))");
            sb.AppendLine();
            sb.AppendLine("if ids_to_select.Count > 0:");
            sb.AppendLine("    uidoc.Selection.SetElementIds(ids_to_select)");
            sb.AppendLine("    print('')");
            sb.AppendLine("    print('{0} rampe(s) non conforme(s) selectionnee(s)'.format(ids_to_select.Count))");
            sb.AppendLine("    print('Action : allonger la rampe ou reduire le denivele pour obtenir pente <= 5%')");
            return sb.ToString();
        }

        /// <summary>
        /// Caps at 200 like the suggestion lists, so a script never embeds more IDs than
        /// TargetElementIds holds. Each ID is wrapped in double quotes and joined with ", ", so
        /// ["12", "34"] becomes "12", "34" inside the Python list brackets.
        /// </summary>
        private static string FormatIdList(List<string> ids)
        {
            if (ids == null || ids.Count == 0) return "";
            var limited = ids.Take(200).ToList();
            return string.Join(", ", limited.Select(id => string.Format("\"{0}\"", id)));
        }

        // ==================== Helpers ====================

        /// <summary>Retourne la largeur de passage d'une porte (propriété directe ou paramètre)</summary>
        private static double GetDoorWidth(BimElement element)
        {
            // A Door object with a positive Width wins. Otherwise the "Width" parameter is read,
            // either as a number or as an invariant-culture string.
            var door = element as Door;
            if (door != null && door.Width > 0)
                return door.Width;

            double? w = GetNumericParameter(element, "Width");
            // A missing or unparsable parameter yields 0, which the door check treats as no data.
            // A negative parameter is returned as is and is likewise skipped by the width <= 0
            // test.
            return w ?? 0;
        }

        /// <summary>Vérifie si un élément est un sanitaire (par catégorie ou nom)</summary>
        private static bool IsSanitaryRoom(BimElement element)
        {
            // Elements with no category are never treated as rooms.
            if (string.IsNullOrEmpty(element.Category)) return false;

            // Les pièces BIM
            bool isRoom = RoomCategories.Contains(element.Category)
                || (element.Category ?? "").IndexOf("room", StringComparison.OrdinalIgnoreCase) >= 0
                || (element.Category ?? "").IndexOf("space", StringComparison.OrdinalIgnoreCase) >= 0;

            // A category is room-like if it is in RoomCategories or contains "room" or "space"
            // anywhere, ignoring case. So "Rooms", "IfcSpace" and also "Bathroom" qualify.
            if (!isRoom) return false;

            // Vérifier le nom/type contre les mots-clés sanitaire
            string name = GetDisplayName(element).ToLower();
            // Keywords are matched as substrings of the lowercased display name. Short keywords
            // such as "wc" or "sdb" also match inside longer words, and "pmr" makes any room with
            // that string in its name count; for example, "Bureau PMR" is checked as a sanitary
            // room.
            foreach (var kw in SanitaryKeywords)
            {
                if (name.Contains(kw.ToLower()))
                    return true;
            }

            // Vérifier le type aussi
            string typeName = (element.Type ?? "").ToLower();
            // The type name gets the same substring test only when the display name matched no
            // keyword.
            foreach (var kw in SanitaryKeywords)
            {
                if (typeName.Contains(kw.ToLower()))
                    return true;
            }

            return false;
        }

        /// <summary>Retourne la surface d'une pièce (m²)</summary>
        private static double GetRoomArea(BimElement element)
        {
            // Priorité 1 : paramètre Area
            var area = GetNumericParameter(element, "Area");
            // Only a positive Area parameter is used; 0 or a negative value falls through to the
            // Floor fallback.
            if (area.HasValue && area.Value > 0)
                return area.Value;

            // Priorité 2 : Floor Area propriété
            var floor = element as MelriLix.Core.Models.Floor;
            // This fallback applies only when the element is the MelriLix Floor model type, named
            // in full here.
            if (floor != null && floor.Area > 0)
                return floor.Area;

            // A return of 0 tells the sanitary check the area is missing, which it reports as a
            // failure.
            return 0;
        }

        /// <summary>Vérifie si un élément est une rampe en détectant "ramp" dans la catégorie, la famille, le type ou le nom</summary>
        private static bool IsRampElement(BimElement element)
        {
            // Uncategorised elements are never ramps, even when their name mentions one.
            if (string.IsNullOrEmpty(element.Category)) return false;

            // The category tests run in order. A category containing "ramp" wins first, so one
            // holding both "ramp" and "railing" is still a ramp. The railing test then excludes
            // handrails before the keyword search on family, type and name.
            string cat = element.Category.ToLower();

            // Catégorie "Ramps" est explicitement une rampe
            if (cat.Contains("ramp"))
                return true;

            // Un garde-corps n'est jamais une rampe : "rampe" y désigne la main courante
            if (cat.Contains("railing"))
                return false;

            // Vérifier aussi dans famille, type, nom
            string fam = (element.Family ?? "").ToLower();
            string type = (element.Type ?? "").ToLower();
            string name = GetDisplayName(element).ToLower();

            // Keywords are matched as substrings. Since "ramp" is itself a keyword, any family,
            // type or name containing "ramp" or "rampe" matches, e.g. a type "Rampe béton 4%".
            foreach (var kw in RampKeywords)
            {
                var kwLower = kw.ToLower();
                if (fam.Contains(kwLower) || type.Contains(kwLower) || name.Contains(kwLower))
                    return true;
            }

            // Vérifier aussi dans la catégorie si c'est "stairs" + mention ramp
            if (cat == "stairs" && (fam.Contains("ramp") || fam.Contains("rampe") || type.Contains("ramp") || type.Contains("rampe")))
                return true;

            return false;
        }

        /// <summary>Retourne la pente d'une rampe (ratio 0.05 = 5%)</summary>
        private static double? GetSlope(BimElement element)
        {
            // Premier paramètre positif trouvé, par ordre de priorité
            foreach (var paramName in new[] { "Slope", "Pente" })
            {
                // The loop returns the first positive value. "Slope" therefore overrides "Pente"
                // when both are positive, and a zero "Slope" lets "Pente" be used.
                var value = GetNumericParameter(element, paramName);
                if (value.HasValue && value.Value > 0)
                    return value.Value;
            }

            // Null means no positive slope was found under either name.
            return null;
        }

        /// <summary>Lit un paramètre numérique (m ou ratio) depuis un élément</summary>
        private static double? GetNumericParameter(BimElement element, string paramName)
        {
            object value;
            // The key is looked up through TryGetValue, so whether "width" matches "Width" depends
            // on the comparer of the Parameters dictionary.
            if (element.Parameters.TryGetValue(paramName, out value))
            {
                // Only double, int, long, float and string values are converted; any other type,
                // or a null value, returns null.
                if (value is double d) return d;
                if (value is int i) return i;
                if (value is long l) return l;
                if (value is float f) return f;
                var s = value as string;
                // Strings are parsed with NumberStyles.Float and the invariant culture. So "0.93"
                // and "9.3e-1" parse, while "0,93" fails and yields null.
                if (s != null && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d))
                    return d;
            }
            return null;
        }

        /// <summary>Retourne le nom d'affichage d'un élément</summary>
        private static string GetDisplayName(BimElement element)
        {
            object val;
            // The "Name" parameter wins when it is present, non-null and meaningful after
            // trimming.
            if (element.Parameters.TryGetValue("Name", out val) && val != null)
            {
                string s = val.ToString().Trim();
                // Blank text, "_" and "N/A" in any case are treated as placeholders, so the lookup
                // moves on. Otherwise the trimmed text is what gets returned.
                if (!string.IsNullOrEmpty(s) && s != "_"
                    && !string.Equals(s, "N/A", StringComparison.OrdinalIgnoreCase))
                    return s;
            }
            if (!string.IsNullOrEmpty(element.Name))
                return element.Name;
            if (!string.IsNullOrEmpty(element.Family))
                return element.Family;
            // Never returns null, so callers can call ToLower on the result directly.
            return "Sans nom";
        }
    }
}
