/*
 * Wraps the core thermal extractor and fills in U-values it could not find for IFC elements.
 * ExtractThermalData runs the core extraction first. For each result still lacking valid thermal
 * data, it looks up the source element by Id and reads a transmittance, first from a direct
 * parameter and then from the common property set for the element's category. Envelope checks and
 * heated-volume extraction go to the core extractor unchanged.
 */
using MelriLix.Core.Abstractions;
using MelriLix.Core.Models;
using MelriLix.Core.Models.Thermal;
using MelriLix.Core.Services;

namespace MelriLix.Ifc.Thermal;

/// <summary>
/// Extracteur de données thermiques pour fichiers IFC.
/// Enrichissement des données avec les Pset_ThermalTransmittance.
/// </summary>
public class IfcThermalExtractor : IThermalDataExtractor
{
    private readonly ILogger _logger;
    private readonly ThermalDataExtractor _coreExtractor;

    // Mapping Catégorie → Pset
    private static readonly Dictionary<string, string> PsetMapping = new(StringComparer.OrdinalIgnoreCase)
    {
        ["IfcWall"] = "Pset_WallCommon",
        ["IfcWallStandardCase"] = "Pset_WallCommon",
        ["IfcRoof"] = "Pset_RoofCommon",
        ["IfcSlab"] = "Pset_SlabCommon",
        ["IfcWindow"] = "Pset_WindowCommon",
        ["IfcDoor"] = "Pset_DoorCommon",
        ["IfcCurtainWall"] = "Pset_CurtainWallCommon",
        ["Walls"] = "Pset_WallCommon",
        ["Roofs"] = "Pset_RoofCommon",
        ["Floors"] = "Pset_SlabCommon",
        ["Windows"] = "Pset_WindowCommon",
        ["Doors"] = "Pset_DoorCommon"
    };

    public IfcThermalExtractor(ILogger logger)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _coreExtractor = new ThermalDataExtractor(logger);
    }

    public List<ThermalElementData> ExtractThermalData(List<BimElement> elements)
    {
        // Utiliser l'extracteur core
        var thermalData = _coreExtractor.ExtractThermalData(elements);

        // Enrichir avec les Psets pour les éléments sans validation
        foreach (var data in thermalData)
        {
            if (!data.HasValidThermalData)
            {
                // Matches by Id, so if several elements share an Id only the first is used; a
                // result with no matching element is left as it was.
                var element = elements.FirstOrDefault(e => e.Id == data.ElementId);
                if (element != null)
                {
                    var uValue = TryGetPsetThermalTransmittance(element);
                    if (uValue > 0)
                    {
                        data.UValue = uValue;
                        // Resistance is the reciprocal of U, e.g. U = 0.25 gives R = 4.0; the
                        // uValue > 0 check above keeps this from dividing by zero.
                        data.ThermalResistance = 1.0 / uValue;
                        // A U-value alone is not enough: the data only counts as valid when a
                        // positive area is also present.
                        data.HasValidThermalData = data.Area > 0;
                        data.MissingProperties.Remove("U-Value");
                    }
                }
            }
        }

        _logger.Info($"IFC Thermal : {thermalData.Count} éléments enrichis, {thermalData.Count(d => d.HasValidThermalData)} avec U valide");

        return thermalData;
    }

    public bool IsEnvelopeElement(BimElement element)
    {
        return _coreExtractor.IsEnvelopeElement(element);
    }

    public double ExtractHeatedVolume(List<BimElement> elements)
    {
        return _coreExtractor.ExtractHeatedVolume(elements);
    }

    /// <summary>
    /// Returns 0 rather than null when nothing usable is found, so the caller treats any
    /// non-positive result as absent.
    /// </summary>
    private double TryGetPsetThermalTransmittance(BimElement element)
    {
        if (element.Parameters == null)
            return 0;

        // 1. Paramètre direct
        var uValue = element.GetDouble("ThermalTransmittance");
        if (uValue.HasValue && uValue.Value > 0)
            return uValue.Value;

        // 2. Pset par catégorie
        if (!string.IsNullOrEmpty(element.Category) &&
            PsetMapping.TryGetValue(element.Category, out var psetName))
        {
            // Keys join the property set and property name with a dot, e.g. category IfcWindow
            // reads Pset_WindowCommon.ThermalTransmittance; category lookup ignores case.
            var key = $"{psetName}.ThermalTransmittance";
            var psetValue = element.GetDouble(key);
            if (psetValue.HasValue && psetValue.Value > 0)
                return psetValue.Value;
        }

        return 0;
    }
}
