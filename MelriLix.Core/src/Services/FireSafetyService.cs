/*
 * Checks a set of BIM elements against fire-safety rules for one building type and returns a
 * FireSafetyResult. AnalyzeAsync first picks one rule from the static NormativeRules table. It can
 * then estimate sprinkler coverage and run the compartment, egress and fire-door checks, each only
 * if the options enable it. ComputeGlobalCompliance then turns the per-item verdicts into a
 * percentage, a label, critical issues and recommendations. Elements are selected by matching
 * their Category against the static case-insensitive sets, and area, width and rating are read
 * through ordered lists of parameter names. Coverage is computed before egress because it picks
 * the allowed distance, and the returned Task is already completed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using MelriLix.Core.Abstractions;
using MelriLix.Core.Models;

namespace MelriLix.Core.Services
{
    /// <summary>
    /// Service de sécurité incendie ERP.
    /// Analyse les éléments BIM selon les règles normatives ERP/IGH.
    /// </summary>
    public class FireSafetyService : IFireSafetyService
    {
        /// <summary>
        /// Receives the start and end summaries of each analysis plus warnings for missing spaces
        /// or unknown rules; the constructor rejects null, so it is never null here.
        /// </summary>
        private readonly ILogger _logger;

        // ------------------------------------------------------------------
        //  Catégories BIM utilisées comme filtre rapide
        // ------------------------------------------------------------------
        private static readonly HashSet<string> WallCategories = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Walls", "Murs", "IfcWall", "IfcWallStandardCase",
        };

        /// <summary>
        /// Shared by the egress check, which counts and measures doors per level, and the fire-door
        /// check, which reads their ratings.
        /// </summary>
        private static readonly HashSet<string> DoorCategories = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Doors", "Portes", "IfcDoor",
        };

        /// <summary>
        /// Spaces drive three things: compartment areas, one egress result per space, and the total
        /// area that sprinkler coverage is divided by.
        /// </summary>
        private static readonly HashSet<string> SpaceCategories = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Rooms", "Spaces", "IfcSpace", "Pièces",
        };

        /// <summary>
        /// A category match is enough for IsFireProtectionElement; elements outside these
        /// categories can still count through keywords in their name, family or type.
        /// </summary>
        private static readonly HashSet<string> FireProtectionCategories = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Fire Protection", "Protection incendie", "Sprinkler Systems",
            "IfcFireSuppressionTerminal", "Fire Alarm Devices", "Mechanical Equipment",
        };

        // Paramètres usuels pour la résistance au feu dans les modèles BIM
        private static readonly string[] FireRatingParamNames = new[]
        {
            "FireRating", "Fire Rating", "Résistance au feu",
            "Pset_WallCommon.FireRating", "Pset_DoorCommon.FireRating",
            "CF", "Coupe-feu", "REI", "EI",
        };

        /// <summary>
        /// Tried in this order by GetDoorWidth when the element is not a Door with a positive
        /// Width; the first positive value wins.
        /// </summary>
        private static readonly string[] WidthParamNames = new[]
        {
            "Width", "Largeur", "Rough Width", "Frame Width",
        };

        /// <summary>
        /// Tried in this order by GetArea after the Floor/Slab shortcut; the first positive value
        /// wins, so "Area" takes precedence over "GrossFloorArea".
        /// </summary>
        private static readonly string[] AreaParamNames = new[]
        {
            "Area", "Surface", "Superficie", "GrossFloorArea",
            "NetFloorArea", "Pset_SpaceCommon.GrossFloorArea",
        };

        // --- Distances maximales d'évacuation (mètres) ---
        private const double MaxEgressDistanceNoSprinkler = 40.0;
        /// <summary>
        /// Chosen when sprinkler coverage exceeds 50 %; it is only reported as
        /// AllowedEgressDistance and does not feed into IsCompliant.
        /// </summary>
        private const double MaxEgressDistanceSprinkler = 60.0;

        // --- Effectif seuil ---
        private const int OccupantThresholdMultipleExits = 50;

        // ------------------------------------------------------------------
        //  Règles normatives ERP par défaut
        // ------------------------------------------------------------------
        private static readonly List<ErpClassificationRule> NormativeRules = new List<ErpClassificationRule>
        {
            new ErpClassificationRule
            {
                // This entry must stay at index 0: ResolveRule returns NormativeRules[0] when
                // neither the combined key nor the bare type matches. Keys use the form TYPE or
                // TYPE_CATEGORY and are matched case-insensitively.
                ErpType = "ERP_M",
                MaxAreaPerCompartment = 2500.0,
                RequiredWallRating = "REI 120",
                RequiredDoorRating = "EI 60",
                MaxOccupantsPerExit = 100,
            },
            new ErpClassificationRule { ErpType = "ERP_M_2", MaxAreaPerCompartment = 2500.0, RequiredWallRating = "REI 60", RequiredDoorRating = "EI 30", MaxOccupantsPerExit = 100 },
            new ErpClassificationRule { ErpType = "ERP_M_3", MaxAreaPerCompartment = 2500.0, RequiredWallRating = "REI 60", RequiredDoorRating = "EI 30", MaxOccupantsPerExit = 100 },
            new ErpClassificationRule { ErpType = "ERP_R", MaxAreaPerCompartment = 2500.0, RequiredWallRating = "REI 120", RequiredDoorRating = "EI 60", MaxOccupantsPerExit = 100 },
            new ErpClassificationRule { ErpType = "ERP_R_2", MaxAreaPerCompartment = 2500.0, RequiredWallRating = "REI 60", RequiredDoorRating = "EI 30", MaxOccupantsPerExit = 100 },
            new ErpClassificationRule { ErpType = "ERP_R_5", MaxAreaPerCompartment = 300.0, RequiredWallRating = "REI 30", RequiredDoorRating = "EI 15", MaxOccupantsPerExit = 50 },
            new ErpClassificationRule { ErpType = "ERP_N", MaxAreaPerCompartment = 2500.0, RequiredWallRating = "REI 120", RequiredDoorRating = "EI 60", MaxOccupantsPerExit = 100 },
            new ErpClassificationRule { ErpType = "ERP_N_2", MaxAreaPerCompartment = 2500.0, RequiredWallRating = "REI 60", RequiredDoorRating = "EI 30", MaxOccupantsPerExit = 100 },
            new ErpClassificationRule { ErpType = "ERP_O", MaxAreaPerCompartment = 2500.0, RequiredWallRating = "REI 120", RequiredDoorRating = "EI 60", MaxOccupantsPerExit = 100 },
            new ErpClassificationRule { ErpType = "ERP_U", MaxAreaPerCompartment = 2500.0, RequiredWallRating = "REI 120", RequiredDoorRating = "EI 60", MaxOccupantsPerExit = 100 },
            new ErpClassificationRule { ErpType = "ERP_W", MaxAreaPerCompartment = 2500.0, RequiredWallRating = "REI 120", RequiredDoorRating = "EI 60", MaxOccupantsPerExit = 100 },
            new ErpClassificationRule { ErpType = "ERP_W_2", MaxAreaPerCompartment = 2500.0, RequiredWallRating = "REI 60", RequiredDoorRating = "EI 30", MaxOccupantsPerExit = 100 },
            new ErpClassificationRule { ErpType = "ERP_L", MaxAreaPerCompartment = 2500.0, RequiredWallRating = "REI 120", RequiredDoorRating = "EI 60", MaxOccupantsPerExit = 100 },
            new ErpClassificationRule { ErpType = "ERP_P", MaxAreaPerCompartment = 2500.0, RequiredWallRating = "REI 120", RequiredDoorRating = "EI 60", MaxOccupantsPerExit = 100 },
            new ErpClassificationRule { ErpType = "ERP_S", MaxAreaPerCompartment = 2500.0, RequiredWallRating = "REI 120", RequiredDoorRating = "EI 60", MaxOccupantsPerExit = 100 },
            new ErpClassificationRule { ErpType = "ERP_T", MaxAreaPerCompartment = 2500.0, RequiredWallRating = "REI 120", RequiredDoorRating = "EI 60", MaxOccupantsPerExit = 100 },
            new ErpClassificationRule { ErpType = "ERP_V", MaxAreaPerCompartment = 2500.0, RequiredWallRating = "REI 120", RequiredDoorRating = "EI 60", MaxOccupantsPerExit = 100 },
            new ErpClassificationRule { ErpType = "ERP_X", MaxAreaPerCompartment = 2500.0, RequiredWallRating = "REI 120", RequiredDoorRating = "EI 60", MaxOccupantsPerExit = 100 },
            new ErpClassificationRule { ErpType = "ERP_Y", MaxAreaPerCompartment = 2500.0, RequiredWallRating = "REI 120", RequiredDoorRating = "EI 60", MaxOccupantsPerExit = 100 },
        };

        /// <summary>
        /// The service holds no per-analysis state: all tables are static and read-only, and each
        /// call builds its own result.
        /// </summary>
        public FireSafetyService(ILogger logger)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// Analyse les éléments BIM pour valider la conformité sécurité incendie ERP.
        /// Les règles sont déterminées par le type d'ERP/IGH et la catégorie.
        /// </summary>
        public Task<FireSafetyResult> AnalyzeAsync(
            IEnumerable<BimElement> elements,
            FireSafetyOptions options)
        {
            // Both arguments are checked before anything is logged or enumerated, so a null input
            // never yields a partial result.
            if (elements == null) throw new ArgumentNullException(nameof(elements));
            if (options == null) throw new ArgumentNullException(nameof(options));

            // Materialized once because the element list is filtered again by every check and by
            // the coverage estimate.
            var elementsList = elements.ToList();
            _logger.Info($"FireSafety — Début analyse : {elementsList.Count} éléments, ERP={options.ErpType ?? "?"}, Cat={options.ErpCategory ?? "?"}");

            // Never null: unknown combinations fall back to the bare type, then to ERP_M.
            var rule = ResolveRule(options.ErpType, options.ErpCategory);

            var result = new FireSafetyResult
            {
                ErpCategory = options.ErpType,
                ErpClassification = options.ErpCategory,
            };

            // --- Couverture sprinkler ---
            double sprinklerCoverage = 0;
            // When sprinkler checking is off, coverage stays 0, so sprinklersAvailable is false
            // and the 40 m distance is used.
            if (options.CheckSprinklers)
            {
                sprinklerCoverage = CalculateSprinklerCoverage(elementsList);
                result.SprinklerCoverage = sprinklerCoverage;
            }

            // Strict comparison: exactly 50 % coverage still selects the no-sprinkler distance of
            // 40 m.
            bool sprinklersAvailable = sprinklerCoverage > 50;

            // --- Compartimentage ---
            if (options.CheckCompartments)
            {
                // Each check writes its own list only when enabled; ComputeGlobalCompliance counts
                // whatever the three lists contain.
                result.CompartmentResults = AnalyzeCompartments(elementsList, rule);
            }

            // --- Dégagements (Egress) ---
            if (options.CheckEgress)
            {
                result.EgressResults = AnalyzeEgress(elementsList, rule, sprinklersAvailable);
            }

            // --- Portes coupe-feu ---
            if (options.CheckFireDoors)
            {
                result.FireDoorResults = AnalyzeFireDoors(elementsList, rule);
            }

            // --- Calcul conformité globale ---
            ComputeGlobalCompliance(result);

            // Logged after ComputeGlobalCompliance because the rate and the issue count are only
            // set there.
            _logger.Info($"FireSafety — Fin analyse : conformité={result.GlobalComplianceRate:F1}%, issues critiques={result.CriticalIssues.Count}");
            return Task.FromResult(result);
        }

        /// <summary>
        /// Retourne les règles normatives par défaut pour un ERP donné.
        /// </summary>
        public List<ErpClassificationRule> GetDefaultRules(string erpType)
        {
            // Null or empty returns a new list holding the same rule instances, so changing a
            // returned rule changes the static table.
            if (string.IsNullOrEmpty(erpType))
                return new List<ErpClassificationRule>(NormativeRules);

            // Prefix match: "ERP_R" returns ERP_R, ERP_R_2 and ERP_R_5, and "ERP_M" returns ERP_M,
            // ERP_M_2 and ERP_M_3.
            return NormativeRules
                .Where(r => r.ErpType.StartsWith(erpType, StringComparison.OrdinalIgnoreCase))
                .ToList();
        }

        // ------------------------------------------------------------------
        //  Analyse : Compartimentage
        // ------------------------------------------------------------------
        private List<CompartmentResult> AnalyzeCompartments(List<BimElement> elements, ErpClassificationRule rule)
        {
            var results = new List<CompartmentResult>();

            var spaces = elements.Where(e => IsCategory(e.Category, SpaceCategories)).ToList();
            var walls = elements.Where(e => IsCategory(e.Category, WallCategories)).ToList();

            // With no spaces no compartment is produced at all, even if walls exist; a warning is
            // logged and the empty list is returned.
            if (spaces.Count == 0)
            {
                _logger.Warning("FireSafety — Aucun espace/room détecté pour l'analyse de compartimentage.");
                return results;
            }

            // On regroupe les espaces par niveau pour évaluer le compartimentage horizontal
            var spacesByLevel = spaces.GroupBy(s => s.Level ?? "Inconnu");

            // Each level is treated as one compartment: areas of all its spaces are summed, and
            // spaces whose Level is null are grouped under "Inconnu".
            foreach (var levelGroup in spacesByLevel)
            {
                double totalArea = 0;
                foreach (var space in levelGroup)
                {
                    // Spaces without a usable area add 0, so a level can report a smaller surface
                    // than it really has.
                    double area = GetArea(space);
                    totalArea += area;
                }

                string compartmentId = $"COMP_{levelGroup.Key}";
                // Walls are matched by comparing their Level string with the group key; a wall
                // with a null Level does not match the "Inconnu" group.
                string wallFireRating = GetDominantWallFireRating(walls, levelGroup.Key);
                // Inclusive limit: under ERP_M, 2500 m² passes and 2501 m² fails.
                bool isAreaOk = totalArea <= rule.MaxAreaPerCompartment;
                // A null dominant rating (no walls on the level, or none rated) counts as
                // non-compliant.
                bool isWallOk = IsFireRatingCompliant(wallFireRating, rule.RequiredWallRating);

                var issues = new List<string>();
                if (!isAreaOk)
                    issues.Add($"Surface compartiment ({totalArea:F0} m²) dépasse le maximum autorisé ({rule.MaxAreaPerCompartment:F0} m²).");
                if (!isWallOk)
                    issues.Add($"Classement murs ({wallFireRating ?? "Non renseigné"}) insuffisant, requis : {rule.RequiredWallRating}.");

                // CompartmentId and CompartmentName both come from the level key, so two levels
                // whose names differ only by case are still separate groups.
                results.Add(new CompartmentResult
                {
                    CompartmentId = compartmentId,
                    CompartmentName = $"Niveau {levelGroup.Key}",
                    Area = totalArea,
                    MaxAllowedArea = rule.MaxAreaPerCompartment,
                    IsCompliant = isAreaOk && isWallOk,
                    WallFireRating = wallFireRating ?? "Non renseigné",
                    RequiredFireRating = rule.RequiredWallRating,
                    Issues = issues,
                });
            }

            return results;
        }

        // ------------------------------------------------------------------
        //  Analyse : Dégagements (Egress)
        // ------------------------------------------------------------------
        private List<EgressResult> AnalyzeEgress(
            List<BimElement> elements,
            ErpClassificationRule rule,
            bool hasSprinklers)
        {
            var results = new List<EgressResult>();

            var spaces = elements.Where(e => IsCategory(e.Category, SpaceCategories)).ToList();
            var doors = elements.Where(e => IsCategory(e.Category, DoorCategories)).ToList();

            // The distance limit is recorded on each result but no path length is measured.
            double maxDist = hasSprinklers ? MaxEgressDistanceSprinkler : MaxEgressDistanceNoSprinkler;

            // One result per space; all spaces on the same level see the same door list.
            foreach (var space in spaces)
            {
                double area = GetArea(space);

                // Personnes = 1 par 10 m²
                int estimatedOccupants = Math.Max(1, (int)Math.Ceiling(area / 10.0));
                // Exits and width are derived from the area: 1 person per 10 m², and 1 passage
                // unit of 0.9 m per rule.MaxOccupantsPerExit people. For example, with 100,
                // 1,250 m² gives 125 people, which means 2 UP and 1.80 m, and 2 exits because
                // 125 > 50. An area of 0 still counts as 1 person.
                int requiredExits = Math.Max(1, (int)Math.Ceiling(estimatedOccupants / (double)rule.MaxOccupantsPerExit));

                // On tente de trouver des portes sur le même niveau pour estimer les sorties
                var nearbyDoors = doors.Where(d =>
                    string.Equals(d.Level, space.Level, StringComparison.OrdinalIgnoreCase)).ToList();

                // Counts every door on the level, not only doors bounding this space, so each
                // space on a level sees the same exit count.
                int exitCount = nearbyDoors.Count;
                // Threshold is strict: 50 occupants (up to 500 m²) need 1 exit, 51 occupants (501
                // to 510 m²) need 2.
                int minExitsRequired = estimatedOccupants > OccupantThresholdMultipleExits ? 2 : 1;

                double totalWidth = 0;
                // Doors without a positive width add 0 but still count as exits.
                foreach (var door in nearbyDoors)
                {
                    double w = GetDoorWidth(door);
                    totalWidth += w;
                }

                double requiredWidth = requiredExits * 0.9; // 0.9 m par unité de passage
                var issues = new List<string>();

                // The exit check uses minExitsRequired, while the width check uses requiredExits
                // passage units.
                bool exitsOk = exitCount >= minExitsRequired;
                // For example, under ERP_R_5 (50 per exit), 600 m² gives 60 occupants, 2 units and
                // 1.80 m, so two 0.90 m doors pass exactly.
                bool widthOk = totalWidth >= requiredWidth;

                if (!exitsOk)
                    issues.Add($"{exitCount} sortie(s) disponible(s), minimum requis : {minExitsRequired} (effectif : {estimatedOccupants}).");
                if (!widthOk)
                    issues.Add($"Largeur cumulée ({totalWidth:F2} m) insuffisante, minimum : {requiredWidth:F2} m ({requiredExits} UP).");

                // Distance d'évacuation non calculée (pas de parcours géométriques) : 0.
                double egressDistance = 0;

                // A null Id becomes an empty string; the name falls back to the level, then to a
                // fixed label.
                results.Add(new EgressResult
                {
                    SpaceId = space.Id ?? "",
                    SpaceName = space.Name ?? space.Level ?? "Espace inconnu",
                    OccupantLoad = estimatedOccupants,
                    ExitCount = exitCount,
                    MinRequiredExits = minExitsRequired,
                    EgressWidth = totalWidth,
                    MinRequiredWidth = requiredWidth,
                    MaxEgressDistance = egressDistance,
                    AllowedEgressDistance = maxDist,
                    IsCompliant = exitsOk && widthOk,
                    Issues = issues,
                });
            }

            return results;
        }

        // ------------------------------------------------------------------
        //  Analyse : Portes coupe-feu
        // ------------------------------------------------------------------
        private List<FireDoorResult> AnalyzeFireDoors(List<BimElement> elements, ErpClassificationRule rule)
        {
            var results = new List<FireDoorResult>();

            // Doors are taken from every level; their location is reported only by level.
            var doors = elements.Where(e => IsCategory(e.Category, DoorCategories)).ToList();

            foreach (var door in doors)
            {
                string actualRating = GetFireRating(door);
                // Doors with no rating under any known parameter name are skipped entirely, so
                // they neither pass nor fail in the global rate.
                if (string.IsNullOrEmpty(actualRating))
                    continue;

                // Only minutes are compared: "EI 30" against a required "EI 60" fails, and "EI 90"
                // passes.
                bool isCompliant = IsFireRatingCompliant(actualRating, rule.RequiredDoorRating);

                // The door's own rating text is kept as read (trimmed) so the issue message shows
                // what the model contains.
                results.Add(new FireDoorResult
                {
                    DoorId = door.Id ?? "",
                    FireRating = actualRating,
                    RequiredRating = rule.RequiredDoorRating,
                    IsCompliant = isCompliant,
                    Location = $"Niveau {door.Level ?? "?"}",
                });
            }

            return results;
        }

        // ------------------------------------------------------------------
        //  Couverture sprinkler
        // ------------------------------------------------------------------
        private double CalculateSprinklerCoverage(List<BimElement> elements)
        {
            var spaces = elements.Where(e => IsCategory(e.Category, SpaceCategories)).ToList();
            // Protection elements are counted across the whole model, not per space or per level.
            var protections = elements.Where(e => IsFireProtectionElement(e)).ToList();

            // No spaces, or spaces whose areas are all 0, yield 0 % rather than dividing by zero.
            if (spaces.Count == 0)
                return 0;

            double totalSpaceArea = 0;
            foreach (var space in spaces)
                totalSpaceArea += GetArea(space);

            if (totalSpaceArea <= 0)
                return 0;

            // Heuristique : 1 élément de protection couvre ~12 m²
            double coveredArea = protections.Count * 12.0;
            // For example, 10 protection elements cover 120 m²; against 400 m² of spaces that is
            // 30 %. With 40 elements the ratio is 480 m² / 400 m² = 120 %, capped at 100.
            return Math.Min(100.0, (coveredArea / totalSpaceArea) * 100.0);
        }

        // ------------------------------------------------------------------
        //  Conformité globale
        // ------------------------------------------------------------------
        private void ComputeGlobalCompliance(FireSafetyResult result)
        {
            // Every compartment, egress result and rated door counts as one check with equal
            // weight.
            int totalChecks = 0;
            int passedChecks = 0;

            // A failing compartment adds each of its issue lines, so one failure can produce
            // several critical issues.
            foreach (var c in result.CompartmentResults)
            {
                totalChecks++;
                if (c.IsCompliant) passedChecks++;
                else
                    foreach (var issue in c.Issues)
                        result.CriticalIssues.Add($"[Compartiment] {issue}");
            }

            foreach (var e in result.EgressResults)
            {
                totalChecks++;
                if (e.IsCompliant) passedChecks++;
                else
                    foreach (var issue in e.Issues)
                        result.CriticalIssues.Add($"[Dégagement] {issue}");
            }

            // Door results have no issue list, so one message is built per failing door.
            foreach (var d in result.FireDoorResults)
            {
                totalChecks++;
                if (d.IsCompliant) passedChecks++;
                else
                    result.CriticalIssues.Add($"[Porte CF] {d.DoorId} — classement {d.FireRating}, requis {d.RequiredRating}.");
            }

            // Zero checks happen when every check is disabled or the model has no spaces and no
            // rated doors; the rate is then 0 with a dedicated label and no thresholds apply.
            if (totalChecks == 0)
            {
                result.GlobalComplianceRate = 0;
                result.GlobalComplianceLabel = "Aucun contrôle effectué";
                result.Recommendations.Add("Vérifier que le modèle contient des espaces (Rooms/IfcSpace) et des murs avec paramètre FireRating.");
                return;
            }

            // For example, 7 passing out of 8 checks gives 87.5 %, which falls into the 70 to 90
            // band.
            result.GlobalComplianceRate = (passedChecks / (double)totalChecks) * 100.0;

            // Bands are inclusive at their lower bound: 90 → "Conforme", 70 → partial, 50 →
            // corrections required, below 50 → critical.
            if (result.GlobalComplianceRate >= 90)
                result.GlobalComplianceLabel = "Conforme";
            else if (result.GlobalComplianceRate >= 70)
            {
                result.GlobalComplianceLabel = "Partiellement conforme";
                result.Recommendations.Add("Corriger les non-conformités mineures identifiées.");
            }
            else if (result.GlobalComplianceRate >= 50)
            {
                result.GlobalComplianceLabel = "Non conforme — corrections requises";
                result.Recommendations.Add("Revoir le compartimentage et les dégagements.");
            }
            else
            {
                result.GlobalComplianceLabel = "Non conforme — critique";
                result.Recommendations.Add("Risques majeurs — revoir intégralement la sécurité incendie.");
            }

            // Reads the stored SprinklerCoverage, so this recommendation depends on whether the
            // coverage check ran.
            if (result.SprinklerCoverage < 50)
                result.Recommendations.Add("Couverture sprinkler insuffisante (< 50%). Envisager une installation complète.");
        }

        // ------------------------------------------------------------------
        //  Résolution de règle selon ErpType + ErpCategory
        // ------------------------------------------------------------------
        private ErpClassificationRule ResolveRule(string erpType, string erpCategory)
        {
            // A missing type means the ERP_M rule is used, the same entry as the final fallback.
            if (string.IsNullOrEmpty(erpType))
                erpType = "ERP_M";

            // Recherche d'une règle combinée type_category (ex : "ERP_R_5")
            string specificKey = erpType;
            // For example, type "ERP_R" with category "5" looks up "ERP_R_5".
            if (!string.IsNullOrEmpty(erpCategory))
                specificKey = erpType + "_" + erpCategory;

            var rule = NormativeRules.FirstOrDefault(r =>
                string.Equals(r.ErpType, specificKey, StringComparison.OrdinalIgnoreCase));

            // For example, "ERP_R" with category "3" has no ERP_R_3 entry, so the plain ERP_R rule
            // is used.
            if (rule == null)
            {
                // Fallback : on cherche juste le type principal sans catégorie
                rule = NormativeRules.FirstOrDefault(r =>
                    string.Equals(r.ErpType, erpType, StringComparison.OrdinalIgnoreCase));
            }

            // Reached only when the type itself is unknown, for example "ERP_Z"; the warning names
            // the combined key that was tried.
            if (rule == null)
            {
                _logger.Warning($"FireSafety — Aucune règle trouvée pour {specificKey}, utilisation des valeurs par défaut (ERP_M).");
                rule = NormativeRules[0];
            }

            return rule;
        }

        // ------------------------------------------------------------------
        //  Helpers d'extraction de données BimElement
        // ------------------------------------------------------------------

        private static bool IsCategory(string category, HashSet<string> accepted)
        {
            // Null or empty categories never match, so uncategorized elements are ignored by every
            // check.
            if (string.IsNullOrEmpty(category)) return false;
            return accepted.Contains(category);
        }

        private static string GetFireRating(BimElement element)
        {
            // Null parameters give null, which callers treat as "not rated".
            if (element == null || element.Parameters == null) return null;

            // Names are tried in list order and the first non-blank value wins, so "FireRating"
            // takes precedence over "REI" or "EI".
            foreach (var name in FireRatingParamNames)
            {
                if (element.Parameters.TryGetValue(name, out var val) && val != null)
                {
                    // Whitespace-only values are skipped and the next name is tried.
                    string s = val.ToString().Trim();
                    if (!string.IsNullOrEmpty(s)) return s;
                }
            }

            return null;
        }

        private static double GetArea(BimElement element)
        {
            // Floor / Slab fournissent déjà une propriété Area
            if (element is Floor f && f.Area > 0) return f.Area;
            if (element is Slab s && s.Area > 0) return s.Area;

            // Sinon on cherche dans les paramètres nommés
            foreach (var name in AreaParamNames)
            {
                double? val = element.GetDouble(name);
                if (val.HasValue && val.Value > 0)
                    return val.Value;
            }

            // 0 means "no area found"; callers add it without distinction.
            return 0;
        }

        private static double GetDoorWidth(BimElement element)
        {
            // La classe Door fournit déjà Width.
            if (element is Door d && d.Width > 0) return d.Width;

            foreach (var name in WidthParamNames)
            {
                double? val = element.GetDouble(name);
                if (val.HasValue && val.Value > 0)
                    return val.Value;
            }

            return 0;
        }

        /// <summary>
        /// Retourne le classement coupe-feu le plus fréquent parmi les murs d'un niveau donné.
        /// </summary>
        private static string GetDominantWallFireRating(List<BimElement> walls, string level)
        {
            // Level names are compared case-insensitively; a null Level matches only a null level
            // argument.
            var levelWalls = walls.Where(w => string.Equals(w.Level, level, StringComparison.OrdinalIgnoreCase)).ToList();

            if (levelWalls.Count == 0) return null;

            // Case-insensitive keys mean "rei 60" and "REI 60" are counted together, and the key
            // keeps the spelling first seen.
            var ratings = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

            foreach (var w in levelWalls)
            {
                string fr = GetFireRating(w);
                if (!string.IsNullOrEmpty(fr))
                {
                    ratings.TryGetValue(fr, out int count);
                    ratings[fr] = count + 1;
                }
            }

            // Walls exist on the level but none carries a rating, so the caller reports "Non
            // renseigné".
            if (ratings.Count == 0) return null;

            string dominant = null;
            int maxCount = 0;
            // Strict comparison: on a tie the rating the dictionary enumerates first is kept.
            foreach (var kv in ratings)
            {
                if (kv.Value > maxCount)
                {
                    maxCount = kv.Value;
                    dominant = kv.Key;
                }
            }

            return dominant;
        }

        /// <summary>
        /// Vérifie si un classement (ex : "REI 120") est égal ou supérieur à un classement requis.
        /// Utilise le dernier nombre de minutes trouvé dans la chaîne.
        /// </summary>
        private static bool IsFireRatingCompliant(string actual, string required)
        {
            // Missing actual rating always fails; a missing requirement always passes.
            if (string.IsNullOrEmpty(actual)) return false;
            if (string.IsNullOrEmpty(required)) return true;

            int actualMinutes = ExtractFireRatingMinutes(actual);
            int requiredMinutes = ExtractFireRatingMinutes(required);

            // Letter classes are ignored and only minutes are compared, so "E 120" satisfies "REI
            // 60".
            return actualMinutes >= requiredMinutes;
        }

        private static int ExtractFireRatingMinutes(string rating)
        {
            if (string.IsNullOrEmpty(rating)) return 0;

            // Stays 0 when the string has no digits, which then only satisfies a requirement that
            // also has no minutes.
            int lastMinutes = 0;
            bool inNumber = false;
            int numberStart = 0;

            for (int i = 0; i < rating.Length; i++)
            {
                char c = rating[i];
                if (char.IsDigit(c))
                {
                    if (!inNumber)
                    {
                        inNumber = true;
                        numberStart = i;
                    }
                }
                else
                {
                    // A digit run ends at the first non-digit character; its text is parsed and
                    // may replace the stored value.
                    if (inNumber)
                    {
                        // Only the last digit run in the string is kept, not the largest one.
                        // "REI 120" gives 120, while "EI 60 / 30" gives
                        // 30. A run that does not fit in an int fails TryParse, so the previously
                        // stored value stays. A string with no digits gives 0.
                        string numStr = rating.Substring(numberStart, i - numberStart);
                        if (int.TryParse(numStr, NumberStyles.Integer, CultureInfo.InvariantCulture, out int num))
                            lastMinutes = num;
                        inNumber = false;
                    }
                }
            }

            // Handles a number that runs to the end of the string, as in "REI 120", where no
            // trailing non-digit closes it.
            if (inNumber)
            {
                string numStr = rating.Substring(numberStart);
                if (int.TryParse(numStr, NumberStyles.Integer, CultureInfo.InvariantCulture, out int num))
                    lastMinutes = num;
            }

            return lastMinutes;
        }

        /// <summary>
        /// Counts toward sprinkler coverage; each matching element adds 12 m² regardless of its
        /// kind.
        /// </summary>
        private static bool IsFireProtectionElement(BimElement element)
        {
            if (element == null) return false;

            // A category match returns at once; otherwise the element's descriptive text is
            // searched.
            if (IsCategory(element.Category, FireProtectionCategories))
                return true;

            // Null parts concatenate as empty strings, and lowercasing is culture-invariant so the
            // keyword matches do not depend on the current culture.
            string lower = (element.Name + " " + element.Family + " " + element.Type).ToLowerInvariant();
            // Plain substring tests, so each keyword matches anywhere in the combined name, family
            // and type text.
            return lower.Contains("sprinkler")
                || lower.Contains("extincteur")
                || lower.Contains("firesuppression")
                || lower.Contains("fire suppression")
                || lower.Contains("désenfumage")
                || lower.Contains("ria ");
        }
    }
}
