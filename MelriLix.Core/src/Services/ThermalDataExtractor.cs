using System;
using System.Collections.Generic;
using System.Linq;
using MelriLix.Core.Abstractions;
using MelriLix.Core.Helper;
using MelriLix.Core.Models;
using MelriLix.Core.Models.Thermal;

namespace MelriLix.Core.Services
{
    /// <summary>
    /// Extrait les données thermiques (surface, U, R) des éléments de l'enveloppe à partir des
    /// éléments BIM, quel que soit le format source. IfcThermalExtractor l'enrichit avec les Psets IFC.
    /// </summary>
    public class ThermalDataExtractor : IThermalDataExtractor
    {
        /// <summary>Hauteur sous plafond conventionnelle (m) quand un espace ou un plancher n'en donne pas.</summary>
        private const double DefaultStoreyHeight = 2.5;

        private static readonly HashSet<string> SpaceCategories = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "rooms", "spaces", "ifcspace", "pièces"
        };

        private readonly ILogger _logger;

        public ThermalDataExtractor(ILogger logger)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// Une donnée par élément d'enveloppe : U depuis ThermalTransmittance (ou le référentiel par nom
        /// de type), R = 1/U ; valide seulement avec un U et une surface positifs.
        /// </summary>
        public List<ThermalElementData> ExtractThermalData(List<BimElement> elements)
        {
            var result = new List<ThermalElementData>();
            if (elements == null) return result;

            int fallbackCount = 0;
            foreach (var element in elements.Where(IsEnvelopeElement))
            {
                var data = new ThermalElementData
                {
                    ElementId = element.Id,
                    Category = string.IsNullOrEmpty(element.Category) ? GetEnvelopeKind(element) : element.Category,
                    Area = GetArea(element)
                };

                var uValue = BimGeometryHelper.GetUValue(element, out bool fallbackUsed);
                if (uValue.HasValue && uValue.Value > 0)
                {
                    data.UValue = uValue.Value;
                    data.ThermalResistance = 1.0 / uValue.Value;
                    if (fallbackUsed) fallbackCount++;
                }
                else
                {
                    data.MissingProperties.Add("U-Value");
                }

                if (data.Area <= 0)
                    data.MissingProperties.Add("Area");

                data.HasValidThermalData = data.UValue > 0 && data.Area > 0;
                result.Add(data);
            }

            _logger.Info($"Thermique : {result.Count} élément(s) d'enveloppe, {result.Count(d => d.HasValidThermalData)} avec données valides" +
                         (fallbackCount > 0 ? $", {fallbackCount} U issu(s) du référentiel par type" : ""));
            return result;
        }

        /// <summary>
        /// Toitures et baies font toujours partie de l'enveloppe ; murs seulement s'ils sont extérieurs
        /// (paramètre IsExternal ou fonction « Exterior ») ; portes et planchers seulement avec IsExternal.
        /// </summary>
        public bool IsEnvelopeElement(BimElement element)
        {
            if (element == null) return false;

            switch (GetEnvelopeKind(element))
            {
                case "Roof":
                case "Window":
                    return true;
                case "Wall":
                    if (BimGeometryHelper.IsExternalByParam(element)) return true;
                    var function = (element as Wall)?.Function ?? "";
                    return function.IndexOf("Exterior", StringComparison.OrdinalIgnoreCase) >= 0
                        || function.IndexOf("Extérieur", StringComparison.OrdinalIgnoreCase) >= 0
                        || function.IndexOf("External", StringComparison.OrdinalIgnoreCase) >= 0;
                case "Door":
                case "Floor":
                    return BimGeometryHelper.IsExternalByParam(element);
                default:
                    return false;
            }
        }

        /// <summary>
        /// Somme des volumes des espaces (pièces / IfcSpace), ou surface × hauteur quand le volume manque ;
        /// sans espace, estimation par la surface des planchers × 2,5 m.
        /// </summary>
        public double ExtractHeatedVolume(List<BimElement> elements)
        {
            if (elements == null) return 0;

            var spaces = elements.Where(e => e != null && SpaceCategories.Contains(e.Category ?? "")).ToList();
            double volume = 0;
            if (spaces.Count > 0)
            {
                foreach (var space in spaces)
                {
                    var v = CarbonEstimationService.Measure(space, "Volume");
                    if (v <= 0)
                    {
                        var height = CarbonEstimationService.Measure(space, "Height");
                        v = CarbonEstimationService.Measure(space, "Area") * (height > 0 ? height : DefaultStoreyHeight);
                    }
                    volume += v;
                }
                return volume;
            }

            var floorArea = elements.Where(e => e != null && GetEnvelopeKind(e) == "Floor").Sum(e => CarbonEstimationService.Measure(e, "Area"));
            volume = floorArea * DefaultStoreyHeight;
            if (volume > 0)
                _logger.Warning($"Thermique : aucun espace dans le modèle, volume chauffé estimé à {volume:F0} m³ (surface des planchers × {DefaultStoreyHeight} m)");
            return volume;
        }

        // ==================== HELPERS PRIVÉS ====================

        /// <summary>Type de paroi (Wall, Roof, Window, Door, Floor) d'après la classe, sinon la catégorie ; null sinon.</summary>
        private static string GetEnvelopeKind(BimElement element)
        {
            if (element is Wall) return "Wall";
            if (element is Roof) return "Roof";
            if (element is Window) return "Window";
            if (element is Door) return "Door";
            if (element is Floor || element is Slab) return "Floor";

            var cat = element.Category ?? "";
            bool Has(params string[] words) => words.Any(w => cat.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0);
            // Le mur-rideau est une baie vitrée : testé avant les murs.
            if (Has("Curtain", "rideau", "Window", "Fenêtre")) return "Window";
            if (Has("Wall", "Mur")) return "Wall";
            if (Has("Roof", "Toit")) return "Roof";
            if (Has("Door", "Porte")) return "Door";
            if (Has("Floor", "Slab", "Plancher")) return "Floor";
            return null;
        }

        /// <summary>Surface en m² : Area, sinon largeur × hauteur (baies et portes).</summary>
        private static double GetArea(BimElement element)
        {
            var area = CarbonEstimationService.Measure(element, "Area");
            return area > 0 ? area : CarbonEstimationService.Measure(element, "Width") * CarbonEstimationService.Measure(element, "Height");
        }
    }
}
