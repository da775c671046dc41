/*
 * Flags likely thermal bridges in a BIM model from element types, wall function text and level
 * names alone, with no geometry involved. DetectThermalBridges first buckets elements by level,
 * then runs five junction checks in a fixed order and concatenates what they return. Each check
 * emits at most one aggregated risk per level, or per model, carrying a location label, a junction
 * type, a severity, a recommendation and a few sample element ids. IsExteriorWall and IsFloor
 * decide which elements every check counts. A single summary line per call goes to the logger.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelriLix.Core.Models;
using MelriLix.Core.Models.Thermal;
using MelriLix.Core.Abstractions;

namespace MelriLix.Core.Services
{
    /// <summary>
    /// Détecte les ponts thermiques (jonctions mal isolées entre éléments BIM).
    /// Analyse les adjacences : mur/plancher, mur/toiture, mur/fenêtre, angles, etc.
    /// </summary>
    public class ThermalBridgeDetector
    {
        /// <summary>
        /// Receives one summary line per DetectThermalBridges call with the total and the
        /// per-severity counts.
        /// </summary>
        private readonly ILogger _logger;

        public ThermalBridgeDetector(ILogger logger)
        {
            // A null logger is rejected here, so the detection methods can log without null
            // checks.
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// Détecte les ponts thermiques potentiels à partir des éléments BIM.
        /// </summary>
        /// <param name="elements">Éléments du modèle</param>
        /// <param name="thermalData">Données thermiques par élément (pour enrichir l'analyse)</param>
        /// <returns>Liste des risques de ponts thermiques</returns>
        public List<ThermalBridgeRisk> DetectThermalBridges(
            List<BimElement> elements,
            List<ThermalElementData> thermalData)
        {
            // Null or empty input returns a fresh empty list before anything is logged.
            if (elements == null || elements.Count == 0)
                return new List<ThermalBridgeRisk>();

            var risks = new List<ThermalBridgeRisk>();

            // Dictionnaire pour retrouver rapidement les éléments par niveau
            var elementsByLevel = new Dictionary<string, List<BimElement>>(StringComparer.OrdinalIgnoreCase);
            // The dictionary ignores case, so "RDC" and "rdc" share one bucket, and the first
            // spelling seen becomes the key shown in location labels.
            foreach (var e in elements)
            {
                // Elements with a null Level go into an "Unknown" bucket, which every per-level
                // check then treats like any other level name.
                var level = e.Level ?? "Unknown";
                if (!elementsByLevel.TryGetValue(level, out var list))
                {
                    list = new List<BimElement>();
                    elementsByLevel[level] = list;
                }
                list.Add(e);
            }

            // Dictionnaire rapide pour les données thermiques alignées sur les éléments BIM
            var thermalByElementId = new Dictionary<string, ThermalElementData>();
            if (thermalData != null)
            {
                foreach (var td in thermalData)
                {
                    // Entries with a null or empty id are dropped, and for a repeated id the later
                    // entry replaces the earlier one.
                    if (!string.IsNullOrEmpty(td.ElementId))
                        thermalByElementId[td.ElementId] = td;
                }
            }

            // --- Détection des jonctions ---

            // 1. Jonctions mur/plancher (murs extérieurs + planchers intermédiaires)
            risks.AddRange(DetectWallFloorJunctions(elements, elementsByLevel));

            // 2. Jonctions mur/toiture
            risks.AddRange(DetectWallRoofJunctions(elements, elementsByLevel));

            // 3. Jonctions mur/fenêtre (appui, linteau, jambages)
            risks.AddRange(DetectWallWindowJunctions(elements, elementsByLevel));

            // 4. Angles de murs / jonctions mur/mur
            risks.AddRange(DetectWallCorners(elements, elementsByLevel));

            // 5. Jonctions sous-sol/RDC (planchers sur terre-plein, liaisons périphériques)
            risks.AddRange(DetectWallGroundFloorJunctions(elements, elementsByLevel));

            // Each severity count is a separate pass over the merged list, so the three counts add
            // up to the total only when every risk is High, Medium or Low.
            _logger.Info(
                $"Ponts thermiques : {risks.Count} risques détectés ({risks.Count(r => r.Severity == ThermalBridgeSeverity.High)} High, " +
                $"{risks.Count(r => r.Severity == ThermalBridgeSeverity.Medium)} Medium, " +
                $"{risks.Count(r => r.Severity == ThermalBridgeSeverity.Low)} Low)");

            return risks;
        }

        /// <summary>
        /// Jonctions mur extérieur / plancher intermédiaire.
        /// Chaque niveau contenant des murs extérieurs et des planchers génère un risque potentiel.
        /// </summary>
        private List<ThermalBridgeRisk> DetectWallFloorJunctions(
            List<BimElement> elements,
            Dictionary<string, List<BimElement>> elementsByLevel)
        {
            var risks = new List<ThermalBridgeRisk>();

            // Walks a snapshot of the keys and only reads the buckets, so each level is visited
            // exactly once.
            foreach (var levelKey in elementsByLevel.Keys.ToList())
            {
                var levelElements = elementsByLevel[levelKey];
                var exteriorWalls = levelElements
                    .Where(e => IsExteriorWall(e))
                    .ToList();

                var floors = levelElements
                    .Where(e => IsFloor(e))
                    .ToList();

                // One Medium risk per level holding both kinds: a level with 10 exterior walls and
                // 4 floors yields one risk whose ids are the first 3 walls followed by the first 2
                // floors.
                if (exteriorWalls.Count > 0 && floors.Count > 0)
                {
                    // On limite à un risque agrégé par niveau pour éviter le spam
                    var relatedIds = new List<string>();
                    relatedIds.AddRange(exteriorWalls.Take(3).Select(w => w.Id));
                    relatedIds.AddRange(floors.Take(2).Select(f => f.Id));

                    risks.Add(new ThermalBridgeRisk
                    {
                        Location = $"Niveau {levelKey} — Jonction mur/plancher",
                        JunctionType = "Plancher intermédiaire",
                        Severity = ThermalBridgeSeverity.Medium,
                        Recommendation = "Vérifier la présence d'un rupteur de pont thermique ou d'une isolation par l'extérieur continue.",
                        RelatedElementIds = relatedIds
                    });
                }
            }

            return risks;
        }

        /// <summary>
        /// Jonctions mur extérieur / toiture.
        /// </summary>
        private List<ThermalBridgeRisk> DetectWallRoofJunctions(
            List<BimElement> elements,
            Dictionary<string, List<BimElement>> elementsByLevel)
        {
            var risks = new List<ThermalBridgeRisk>();

            // Roofs are matched by type across the whole model, whatever their level, so a single
            // roof anywhere is enough to enable this check.
            var roofs = elements.Where(e => e is Roof).ToList();
            if (roofs.Count == 0) return risks;

            var exteriorWalls = elements.Where(e => IsExteriorWall(e)).ToList();
            // Exterior walls are also taken from the whole model here, not from the level buckets.
            if (exteriorWalls.Count == 0) return risks;

            // Tête de mur sous toiture — point critique
            var topLevelWalls = exteriorWalls
                .Where(w => !string.IsNullOrEmpty(w.Level))
                .GroupBy(w => w.Level)
                .OrderByDescending(g => g.Key)
                .FirstOrDefault();

            // The chosen group is the level name that sorts last as a string, so with levels "2"
            // and "10" the "2" group wins. Walls with a null or empty Level are left out rather
            // than put under "Unknown", and the grouping is case-sensitive. The group is null only
            // when no exterior wall has a level.
            if (topLevelWalls != null)
            {
                var relatedIds = new List<string>();
                // The single High risk lists up to two walls from that level and up to two roofs
                // from anywhere in the model.
                relatedIds.AddRange(topLevelWalls.Take(2).Select(w => w.Id));
                relatedIds.AddRange(roofs.Take(2).Select(r => r.Id));

                risks.Add(new ThermalBridgeRisk
                {
                    Location = $"Niveau {topLevelWalls.Key} — Jonction mur/toiture",
                    JunctionType = "Tête de mur / acrotère",
                    Severity = ThermalBridgeSeverity.High,
                    Recommendation = "Assurer la continuité de l'isolation entre le mur et la toiture. Vérifier le traitement de l'acrotère.",
                    RelatedElementIds = relatedIds
                });
            }

            return risks;
        }

        /// <summary>
        /// Jonctions mur / fenêtre (appui, linteau, jambages).
        /// </summary>
        private List<ThermalBridgeRisk> DetectWallWindowJunctions(
            List<BimElement> elements,
            Dictionary<string, List<BimElement>> elementsByLevel)
        {
            var risks = new List<ThermalBridgeRisk>();

            foreach (var kvp in elementsByLevel)
            {
                var levelKey = kvp.Key;
                var levelElements = kvp.Value;

                var windows = levelElements.Where(e => e is Window).ToList();
                var exteriorWalls = levelElements.Where(e => IsExteriorWall(e)).ToList();

                // Severity depends only on the window count of the level: 6 or more windows gives
                // High, while 1 to 5 gives Medium, whatever the number of walls.
                if (windows.Count > 0 && exteriorWalls.Count > 0)
                {
                    var relatedIds = new List<string>();
                    // Only window ids are listed, at most three, and the walls of the level are
                    // not included.
                    relatedIds.AddRange(windows.Take(3).Select(w => w.Id));

                    // Sévérité selon le nombre de fenêtres
                    var severity = windows.Count > 5
                        ? ThermalBridgeSeverity.High
                        : ThermalBridgeSeverity.Medium;

                    risks.Add(new ThermalBridgeRisk
                    {
                        Location = $"Niveau {levelKey} — {windows.Count} fenêtre(s) dans murs extérieurs",
                        JunctionType = "Tableau / Linteau / Appui de fenêtre",
                        Severity = severity,
                        Recommendation = "Vérifier le retour d'isolation en tableau, linteau et appui de baie. Privilégier la pose en tunnel ou avec précadre isolant.",
                        RelatedElementIds = relatedIds
                    });
                }
            }

            return risks;
        }

        /// <summary>
        /// Jonctions entre murs extérieurs (angles sortants/rentrants).
        /// </summary>
        private List<ThermalBridgeRisk> DetectWallCorners(
            List<BimElement> elements,
            Dictionary<string, List<BimElement>> elementsByLevel)
        {
            var risks = new List<ThermalBridgeRisk>();

            foreach (var kvp in elementsByLevel)
            {
                var levelKey = kvp.Key;
                var exteriorWalls = kvp.Value.Where(e => IsExteriorWall(e)).ToList();

                // The estimate uses integer division with a floor of 2: 2 to 5 walls give 2
                // corners, 6 or 7 give 3, and 9 give 4. The risk is always Low and lists at most
                // four wall ids.
                if (exteriorWalls.Count >= 2)
                {
                    // Simplification : le nombre d'angles est estimé à partir du nombre
                    // de murs extérieurs du niveau (au moins 2).
                    var cornerCount = Math.Max(2, exteriorWalls.Count / 2);

                    risks.Add(new ThermalBridgeRisk
                    {
                        Location = $"Niveau {levelKey} — ~{cornerCount} angle(s) de murs extérieurs",
                        JunctionType = "Angle sortant / rentrant",
                        Severity = ThermalBridgeSeverity.Low,
                        Recommendation = "Les angles sortants concentrent les déperditions. L'isolation par l'extérieur (ITE) traite naturellement ces ponts thermiques.",
                        RelatedElementIds = exteriorWalls.Take(4).Select(w => w.Id).ToList()
                    });
                }
            }

            return risks;
        }

        /// <summary>
        /// Jonctions sous-sol / RDC : plancher bas en contact avec le terrain.
        /// </summary>
        private List<ThermalBridgeRisk> DetectWallGroundFloorJunctions(
            List<BimElement> elements,
            Dictionary<string, List<BimElement>> elementsByLevel)
        {
            var risks = new List<ThermalBridgeRisk>();

            // Identifier le niveau bas (RDC ou sous-sol)
            var groundLevelNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "0", "RDC", "Ground", "Level 0", "Niveau 0", "Rez-de-chaussée" };
            // The ground level is the first key in dictionary enumeration that matches one of the
            // fixed names, compared ignoring case, so "rdc" and "LEVEL 0" both qualify.
            string groundLevel = null;

            foreach (var level in elementsByLevel.Keys)
            {
                if (groundLevelNames.Contains(level))
                {
                    groundLevel = level;
                    break;
                }
            }

            // Si pas de niveau explicitement nommé, prendre le niveau le plus bas
            if (groundLevel == null && elementsByLevel.Count > 0)
            {
                // Without a named match, the key that sorts first as a string is taken, so keys
                // "1", "2" and "Unknown" give "1".
                groundLevel = elementsByLevel.Keys.OrderBy(k => k).First();
            }

            if (groundLevel == null)
                return risks;

            // Sécurité supplémentaire : s'assurer que groundLevel existe bien dans le dictionnaire
            if (!elementsByLevel.TryGetValue(groundLevel, out var groundElements))
                return risks;

            // Only the chosen level is examined, so floors or walls on other levels never
            // contribute to this risk.
            var exteriorWalls = groundElements.Where(e => IsExteriorWall(e)).ToList();
            var floors = groundElements.Where(e => IsFloor(e)).ToList();

            // One High risk at most, listing up to two exterior walls followed by up to two
            // floors.
            if (exteriorWalls.Count > 0 && floors.Count > 0)
            {
                var relatedIds = new List<string>();
                relatedIds.AddRange(exteriorWalls.Take(2).Select(w => w.Id));
                relatedIds.AddRange(floors.Take(2).Select(f => f.Id));

                risks.Add(new ThermalBridgeRisk
                {
                    Location = $"Niveau {groundLevel} — Pied de mur / jonction dalle sur terre-plein",
                    JunctionType = "Liaison périphérique (pied de mur)",
                    Severity = ThermalBridgeSeverity.High,
                    Recommendation = "Vérifier la présence d'une isolation périphérique verticale ou horizontale en pied de mur. " +
                                     "Traitement critique pour la RE2020.",
                    RelatedElementIds = relatedIds
                });
            }

            return risks;
        }

        #region Helpers

        private bool IsExteriorWall(BimElement element)
        {
            // Only Wall instances can qualify; any other element type returns false before its
            // function text is read.
            if (!(element is Wall wall)) return false;

            // Heuristique : la fonction indique "exterior", "extérieur" ou "external"
            var function = wall.Function ?? "";
            // Substring match ignoring case, with a null Function treated as empty and so false:
            // "Exterior - Bearing" or "Mur extérieur porteur" match, while "Interior" does not.
            return function.IndexOf("Exterior", StringComparison.OrdinalIgnoreCase) >= 0
                || function.IndexOf("Extérieur", StringComparison.OrdinalIgnoreCase) >= 0
                || function.IndexOf("External", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private bool IsFloor(BimElement element)
        {
            // Both Floor and Slab instances count as floors for the wall/floor and ground junction
            // checks.
            return element is Floor || element is Slab;
        }

        #endregion
    }
}
