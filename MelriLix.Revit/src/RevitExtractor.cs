/*
 * Converts the placed elements of an open Revit document into BimElement models.
 * ExtractElementsAsync runs the license check and then walks a list of category names. It maps
 * each name to a built-in category, collects that category's instances and hands each one to
 * ConvertRevitElement. That method chooses a typed model by element class and category name, fills
 * the shared identity fields and copies every readable Revit parameter. It then adds bounding-box
 * values and resolves a material, converting lengths, areas and volumes from Revit internal units
 * to metric. Once all categories are done, link and base-point data are attached to the first
 * element, and failures along the way are logged and skipped.
 */
using Autodesk.Revit.DB;
using MelriLix.Core.Abstractions;
using MelriLix.Core.Licensing;
using MelriLix.Core.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Wall = Autodesk.Revit.DB.Wall;
using Floor = Autodesk.Revit.DB.Floor;

namespace MelriLix.Revit.Adapters;

/// <summary>
/// Extracteur de données BIM depuis Revit .rvt
/// </summary>
public partial class RevitExtractor : IBimExtractor
{
    /// <summary>
    /// Source of every collector and GetElement lookup below. It is null only when the logger-only
    /// constructor was used; ExtractElementsAsync then throws and ExtractModelMetadata returns
    /// early.
    /// </summary>
    private readonly Document _document;
    private readonly ILogger _logger;
    /// <summary>
    /// Optional; passed to LicenseGuard at the start of every extraction, and may be null.
    /// </summary>
    private readonly ILicenseManager? _licenseManager;

    public RevitExtractor(Document document, ILogger logger, ILicenseManager? licenseManager = null)
    {
        // A null document fails here at construction; the logger is stored as given, without a
        // check.
        _document = document ?? throw new ArgumentNullException(nameof(document));
        _logger = logger;
        _licenseManager = licenseManager;
    }
    
    /// <summary>
    /// Constructeur alternatif pour extraction depuis fichier .rvt
    /// </summary>
    public RevitExtractor(ILogger logger)
    {
        _logger = logger;
        // The field is deliberately left null with the null-forgiving operator, so any extraction
        // on an instance built this way stops at the InvalidOperationException in
        // ExtractElementsAsync.
        _document = null!;
    }

    public bool CanHandle(string fileExtension)
    {
        // The comparison is lower-cased, so ".RVT" also matches; a null extension gives null,
        // which is not equal, so the result is false.
        return fileExtension?.ToLower() == ".rvt";
    }
    
    public string GetSourceType() => "Revit";

    /// <summary>
    /// This extractor provides no schedule; callers get null every time.
    /// </summary>
    public BimSchedule? ExtractScheduleOrNull() => null;

    public Task<List<BimElement>> ExtractElementsAsync(
        IEnumerable<string>? categories = null,
        CancellationToken cancellationToken = default,
        IProgress<int>? progress = null)
    {
        // The license check runs before the document null check and before any Revit collection is
        // made.
        LicenseGuard.EnsureValid(_licenseManager);

        if (_document == null)
        {
            throw new InvalidOperationException("Document Revit non disponible");
        }
        
        var elements = new List<BimElement>();
        // Null means the full list from GetAllRevitCategories. An empty list gives no iterations,
        // no progress reports and an empty result, and ExtractModelMetadata then does nothing.
        var categoriesToExtract = categories?.ToList() ?? GetAllRevitCategories();
        
        var totalCategories = categoriesToExtract.Count;
        var processedCategories = 0;

        foreach (var categoryName in categoriesToExtract)
        {
            // Cancellation is only checked between categories, so a category that has started is
            // collected to the end before the token is seen.
            cancellationToken.ThrowIfCancellationRequested();
            
            try
            {
                var categoryElements = ExtractCategoryElements(categoryName);
                elements.AddRange(categoryElements);
            }
            catch (OperationCanceledException)
            {
                // Rethrown so cancellation raised during a category is not swallowed by the
                // general handler below.
                throw;
            }
            catch (Exception ex)
            {
                // A failing category is logged and skipped; it still counts as processed below, so
                // progress still reaches 100.
                _logger.Warning($"Erreur extraction catégorie {categoryName}: {ex.Message}");
            }
            
            processedCategories++;
            
            // Rapporter la progression
            if (progress != null && totalCategories > 0)
            {
                // Progress is the share of categories done, truncated by the int cast. For
                // example, with 13 categories, after 5 the value is 5/13*100 = 38.46, reported as
                // 38; after the last it is 100.
                var progressPercent = (int)((double)processedCategories / totalCategories * 100);
                progress.Report(progressPercent);
            }
        }

        // Extraction des métadonnées au niveau du modèle (liens, coordonnées partagées)
        ExtractModelMetadata(elements);

        _logger.Info($"{elements.Count} éléments extraits du modèle Revit");
        // All work above is synchronous, so the returned task is already completed and the
        // extraction ran on the calling thread.
        return Task.FromResult(elements);
    }
    
    private List<BimElement> ExtractCategoryElements(string categoryName)
    {
        var elements = new List<BimElement>();
        
        // Convertir le nom de catégorie en BuiltInCategory
        var builtInCategory = GetBuiltInCategory(categoryName);
        // Names with no mapping give an empty list with no warning, so a misspelt category just
        // yields nothing.
        if (builtInCategory == null) return elements;

        // The built-in category is wrapped in an ElementId for the filter, and type definitions
        // are excluded so that only placed instances are converted.
        var collector = new FilteredElementCollector(_document)
            .OfCategoryId(new ElementId(builtInCategory.Value))
            .WhereElementIsNotElementType();

        foreach (var element in collector)
        {
            try
            {
                // A failure on one element is logged at debug level and skipped; the rest of the
                // category continues.
                var bimElement = ConvertRevitElement(element, categoryName);
                if (bimElement != null)
                {
                    elements.Add(bimElement);
                }
            }
            catch (Exception ex)
            {
                _logger.Debug($"Erreur conversion élément {element.Id}: {ex.Message}");
            }
        }
        
        return elements;
    }
    
    private BimElement? ConvertRevitElement(Element element, string categoryName)
    {
        BimElement bimElement;
        
        // Type de base selon la catégorie
        switch (element)
        {
            // Walls, floors and roofs are matched by class whatever category was requested. A
            // FamilyInstance gets a typed model only when the requested category name matches its
            // case. Every other element, such as sprinklers, rooms, stairs and railings, falls to
            // the generic MepElement. Elements requested as "slabs" are Floor objects, so they
            // become Floor models.
            case Wall wall:
                bimElement = ConvertWall(wall);
                break;
                
            case FamilyInstance door when string.Equals(categoryName, "doors", StringComparison.OrdinalIgnoreCase):
                bimElement = ConvertDoor(door);
                break;
                
            case FamilyInstance window when string.Equals(categoryName, "windows", StringComparison.OrdinalIgnoreCase):
                bimElement = ConvertWindow(window);
                break;
                
            case Floor floor:
                bimElement = ConvertFloor(floor);
                break;
                
            case FamilyInstance column when string.Equals(categoryName, "columns", StringComparison.OrdinalIgnoreCase):
                bimElement = ConvertColumn(column);
                break;

            case RoofBase roof:
                bimElement = ConvertRoof(roof);
                break;

            case FamilyInstance beam when string.Equals(categoryName, "beams", StringComparison.OrdinalIgnoreCase):
                bimElement = ConvertBeam(beam);
                break;

            case FamilyInstance furniture when string.Equals(categoryName, "furniture", StringComparison.OrdinalIgnoreCase):
                bimElement = ConvertFurniture(furniture);
                break;
            
            default:
                // Fallback for any element not matched above; it still receives all common fields,
                // parameters, geometry and material below.
                bimElement = new MepElement(); // Générique
                break;
        }
        
        // Métadonnées communes
        bimElement.Id = element.Id.ToString();
        // This is the requested name, not Revit's own category name, so the same floor collected
        // under "floors" and "slabs" carries different Category values.
        bimElement.Category = categoryName;
        bimElement.Name = element.Name;
        bimElement.Family = GetFamilyName(element);
        bimElement.Type = GetTypeName(element);
        bimElement.Level = ResolveLevel(element);

        // Stocker le Name explicitement dans Parameters (l'init de Name ne le fait pas)
        if (!string.IsNullOrEmpty(bimElement.Name))
        {
            // Stored before ExtractElementParameters, which skips keys that already exist. The
            // element name and the metric values set by the Convert methods therefore win over
            // same-named raw Revit parameters. CalculateGeometricProperties must run after the
            // converters, because its door and window fallbacks test the Width and Height they
            // set.
            bimElement.Parameters["Name"] = bimElement.Name;
        }

        // Extraction COMPLÈTE de tous les paramètres Revit
        ExtractElementParameters(element, bimElement);

        // Extraire HostId pour déterminer si l'élément est attaché à un mur/sol/porte
        if (element is FamilyInstance fi && fi.Host != null)
        {
            // Written after the parameter copy, so these keys overwrite any Revit parameter of the
            // same name; a null host name is stored as an empty string.
            bimElement.Parameters["Host Id"] = fi.Host.Id.ToString();
            bimElement.Parameters["Host Name"] = fi.Host.Name ?? "";
        }

        // Extraire les propriétés géométriques avec conversion unités
        CalculateGeometricProperties(element, bimElement);

        // Extraire le matériau depuis Revit (priorité aux vraies données Revit)
        ExtractRevitMaterial(element, bimElement);

        // Every branch above assigns a model, so the result is non-null here; the caller's null
        // check still guards it.
        return bimElement;
    }
    
    /// <summary>
    /// Missing parameters read as 0 and stay 0 after conversion. Each value is converted from
    /// internal feet, for example a length of 10 ft becomes 3.048 m and an area of 100 ft² becomes
    /// 9.290304 m². Thickness comes from the wall type's Width rather than from an instance
    /// parameter.
    /// </summary>
    private BimElement ConvertWall(Wall wall)
    {
        var length = UnitUtils.ConvertFromInternalUnits(
            wall.get_Parameter(BuiltInParameter.CURVE_ELEM_LENGTH)?.AsDouble() ?? 0,
            UnitTypeId.Meters);

        var area = UnitUtils.ConvertFromInternalUnits(
            wall.get_Parameter(BuiltInParameter.HOST_AREA_COMPUTED)?.AsDouble() ?? 0,
            UnitTypeId.SquareMeters);

        var volume = UnitUtils.ConvertFromInternalUnits(
            wall.get_Parameter(BuiltInParameter.HOST_VOLUME_COMPUTED)?.AsDouble() ?? 0,
            UnitTypeId.CubicMeters);

        var height = UnitUtils.ConvertFromInternalUnits(
            wall.get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM)?.AsDouble() ?? 0,
            UnitTypeId.Meters);

        // NE PAS extraire material ici - sera fait après depuis la vraie source Revit
        var thickness = UnitUtils.ConvertFromInternalUnits(wall.WallType?.Width ?? 0, UnitTypeId.Meters);

        // The typed properties and the Parameters entries hold the same metric values, so code
        // that reads either one sees the same numbers.
        var bimWall = new MelriLix.Core.Models.Wall
        {
            Length = length,
            Area = area,
            Volume = volume,
            Height = height,
            Thickness = thickness
        };

        // Stocker aussi dans Parameters pour les phases Core
        bimWall.Parameters["Length"] = length;
        bimWall.Parameters["Area"] = area;
        bimWall.Parameters["Volume"] = volume;
        bimWall.Parameters["Height"] = height;
        bimWall.Parameters["Thickness"] = thickness;

        return bimWall;
    }
    
    /// <summary>
    /// Width and height may sit on the instance or on its type, so the helper searches both. When
    /// it finds nothing positive it returns 0, and CalculateGeometricProperties may later replace
    /// that 0 with bounding-box values.
    /// </summary>
    private BimElement ConvertDoor(FamilyInstance door)
    {
        // Method prioritaire : profond tracking des paramètres Revit (largeur/hauteur peuvent être sur le type)
        double width = GetFamilyInstanceDimension(door, BuiltInParameter.DOOR_WIDTH, "Width", "Largeur");
        // Same search for the height, using the English and French parameter names as a last
        // resort.
        double height = GetFamilyInstanceDimension(door, BuiltInParameter.DOOR_HEIGHT, "Height", "Hauteur");
        
        var bimDoor = new MelriLix.Core.Models.Door
        {
            Width = width,
            Height = height
        };

        // Extraire le Mark de la porte
        bimDoor.Mark = door.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString() ?? "";

        // Stocker aussi dans Parameters pour les phases Core
        bimDoor.Parameters["Width"] = width;
        bimDoor.Parameters["Height"] = height;

        return bimDoor;
    }
    
    /// <summary>
    /// Same lookup as for doors but with the window built-in parameters; zero results can also be
    /// filled later from the bounding box.
    /// </summary>
    private BimElement ConvertWindow(FamilyInstance window)
    {
        double width = GetFamilyInstanceDimension(window, BuiltInParameter.WINDOW_WIDTH, "Width", "Largeur");
        // The height follows the same order: the instance, then the type, then the English or
        // French name.
        double height = GetFamilyInstanceDimension(window, BuiltInParameter.WINDOW_HEIGHT, "Height", "Hauteur");

        var bimWindow = new MelriLix.Core.Models.Window
        {
            Width = width,
            Height = height
        };

        // Stocker aussi dans Parameters pour les phases Core
        bimWindow.Parameters["Width"] = width;
        bimWindow.Parameters["Height"] = height;

        return bimWindow;
    }
    
    /// <summary>
    /// Thickness comes from the floor's own thickness parameter. Any missing value becomes 0 m, 0
    /// m² or 0 m³.
    /// </summary>
    private BimElement ConvertFloor(Floor floor)
    {
        var area = UnitUtils.ConvertFromInternalUnits(
            floor.get_Parameter(BuiltInParameter.HOST_AREA_COMPUTED)?.AsDouble() ?? 0,
            UnitTypeId.SquareMeters);
        
        var volume = UnitUtils.ConvertFromInternalUnits(
            floor.get_Parameter(BuiltInParameter.HOST_VOLUME_COMPUTED)?.AsDouble() ?? 0,
            UnitTypeId.CubicMeters);
        
        var thickness = UnitUtils.ConvertFromInternalUnits(
            floor.get_Parameter(BuiltInParameter.FLOOR_ATTR_THICKNESS_PARAM)?.AsDouble() ?? 0,
            UnitTypeId.Meters);
        
        // NE PAS extraire material ici - sera fait après depuis la vraie source Revit

        var bimFloor = new MelriLix.Core.Models.Floor
        {
            Area = area,
            Volume = volume,
            Thickness = thickness
        };

        // Stocker aussi dans Parameters pour les phases Core
        bimFloor.Parameters["Area"] = area;
        bimFloor.Parameters["Volume"] = volume;
        bimFloor.Parameters["Thickness"] = thickness;

        return bimFloor;
    }
    
    private BimElement ConvertColumn(FamilyInstance column)
    {
        // The ?? chain only moves on when a parameter is absent (null). A FAMILY_HEIGHT_PARAM that
        // is present but equal to 0 gives a height of 0 without trying the length parameters.
        var height = UnitUtils.ConvertFromInternalUnits(
            column.get_Parameter(BuiltInParameter.FAMILY_HEIGHT_PARAM)?.AsDouble() ??
            column.get_Parameter(BuiltInParameter.INSTANCE_LENGTH_PARAM)?.AsDouble() ??
            column.get_Parameter(BuiltInParameter.CURVE_ELEM_LENGTH)?.AsDouble() ??
            0, 
            UnitTypeId.Meters);
            
        // Area and volume use the host computed parameters and are 0 when the column does not
        // expose them.
        var area = UnitUtils.ConvertFromInternalUnits(
            column.get_Parameter(BuiltInParameter.HOST_AREA_COMPUTED)?.AsDouble() ?? 0,
            UnitTypeId.SquareMeters);
        
        var volume = UnitUtils.ConvertFromInternalUnits(
            column.get_Parameter(BuiltInParameter.HOST_VOLUME_COMPUTED)?.AsDouble() ?? 0,
            UnitTypeId.CubicMeters);
        
        // NE PAS extraire material ici - sera fait après depuis la vraie source Revit

        var column_bim = new MelriLix.Core.Models.Column
        {
            Length = height,
            Area = area,
            Volume = volume
        };
        
        // Dimension = Height pour un poteau
        column_bim.Parameters["Height"] = height;
        column_bim.Parameters["Area"] = area;
        column_bim.Parameters["Volume"] = volume;
        
        return column_bim;
    }
    
    /// <summary>
    /// RoofBase covers the different roof kinds, so they all share this area and volume extraction.
    /// </summary>
    private BimElement ConvertRoof(RoofBase roof)
    {
        var area = UnitUtils.ConvertFromInternalUnits(
            roof.get_Parameter(BuiltInParameter.HOST_AREA_COMPUTED)?.AsDouble() ?? 0,
            UnitTypeId.SquareMeters);
        
        var volume = UnitUtils.ConvertFromInternalUnits(
            roof.get_Parameter(BuiltInParameter.HOST_VOLUME_COMPUTED)?.AsDouble() ?? 0,
            UnitTypeId.CubicMeters);
        
        // NE PAS extraire material ici - sera fait après depuis la vraie source Revit

        var roof_bim = new MelriLix.Core.Models.Roof
        {
            Area = area,
            Volume = volume
        };
        
        // The area and volume are mirrored into Parameters like the other converters, so the later
        // parameter copy keeps these metric values.
        roof_bim.Parameters["Area"] = area;
        roof_bim.Parameters["Volume"] = volume;
        
        return roof_bim;
    }
    
    /// <summary>
    /// As with columns, the fallback to CURVE_ELEM_LENGTH only happens when INSTANCE_LENGTH_PARAM
    /// is missing, not when it is present and zero.
    /// </summary>
    private BimElement ConvertBeam(FamilyInstance beam)
    {
        // Les poutres peuvent avoir plusieurs paramètres de longueur selon la famille
        var length = UnitUtils.ConvertFromInternalUnits(
            beam.get_Parameter(BuiltInParameter.INSTANCE_LENGTH_PARAM)?.AsDouble() ??
            beam.get_Parameter(BuiltInParameter.CURVE_ELEM_LENGTH)?.AsDouble() ??
            0, 
            UnitTypeId.Meters);
            
        // NE PAS extraire material ici - sera fait après depuis la vraie source Revit

        var beam_bim = new MelriLix.Core.Models.Beam
        {
            Length = length
        };
        
        // Only the length is stored; area and volume keys for beams come only from the generic
        // parameter copy, if the element has them.
        beam_bim.Parameters["Length"] = length;
        
        return beam_bim;
    }
    
    /// <summary>
    /// No dimensions are set here; furniture only gets values from the parameter copy, the bounding
    /// box and the material lookup.
    /// </summary>
    private BimElement ConvertFurniture(FamilyInstance furniture)
    {
        // Mobilier simple - pas de dimensions critiques pour les règles ADA/Code
        // NE PAS extraire material ici - sera fait après depuis la vraie source Revit
        
        return new MelriLix.Core.Models.Furniture();
    }
    
    /// <summary>
    /// Extrait tous les paramètres d'un élément Revit et les stocke dans le BimElement
    /// </summary>
    private void ExtractElementParameters(Element element, BimElement bimElement)
    {
        // Parcourir tous les paramètres de l'élément
        foreach (Parameter param in element.Parameters)
        {
            // Parameters without a value are skipped, so an unset parameter leaves no key rather
            // than a 0 or an empty string.
            if (!param.HasValue) continue;
            
            // Utiliser le nom du paramètre comme clé
            var paramName = param.Definition?.Name;
            // The parameter's display name is the dictionary key; a parameter with no definition
            // name cannot be stored.
            if (string.IsNullOrEmpty(paramName)) continue;
            
            // Éviter les doublons si le paramètre est déjà stocké
            if (bimElement.Parameters.ContainsKey(paramName)) continue;
            
            // When an element has several parameters with the same name, the first one seen is
            // kept and later ones are skipped by the check above. Any exception while reading a
            // value drops only that parameter.
            try
            {
                // Obtenir la valeur selon le type de stockage
                object? value = null;
                
                // The stored object type follows the Revit storage type: double, int, string or id
                // text.
                switch (param.StorageType)
                {
                    // Numbers are converted from internal units by ConvertParameterToMetric, so a
                    // length shown in millimetres is still stored in metres.
                    case StorageType.Double:
                        // Les valeurs Revit sont dans les unités internes (pieds).
                        // On convertit toujours en mètres pour la cohérence du modèle BIM.
                        value = ConvertParameterToMetric(param);
                        break;
                    case StorageType.Integer:
                        // Integer storage is copied raw; Yes/No parameters therefore arrive as 0
                        // or 1.
                        value = param.AsInteger();
                        break;
                    case StorageType.String:
                        // AsString can return null, and the null check below then leaves no entry.
                        value = param.AsString();
                        break;
                    case StorageType.ElementId:
                        // Ids are stored as their text form, so other code compares them as
                        // strings, the same way as the Host Id above.
                        var elementId = param.AsElementId();
                        value = elementId != null ? elementId.ToString() : null;
                        break;
                    default:
                        // Pour les autres types, utiliser AsValueString
                        value = param.AsValueString();
                        break;
                }
                
                // Stocker la valeur si elle n'est pas null
                if (value != null)
                {
                    // The value is only stored when one was produced; a null from any branch adds
                    // no key.
                    bimElement.Parameters[paramName] = value;
                }
            }
            catch
            {
                // Ignorer les paramètres qui causent des erreurs d'extraction
                continue;
            }
        }
    }
    
    /// <summary>
    /// Extrait le nom de la famille Revit correctement
    /// Priorise : FamilyInstance.Family.Name > ELEM_FAMILY_AND_TYPE_PARAM > Category
    /// </summary>
    private string GetFamilyName(Element element)
    {
        // Pour les FamilyInstance, utiliser Family.Name ou Symbol.Family.Name
        if (element is FamilyInstance fi)
        {
            // Symbol est la FamilySymbol (type), contient la référence à la Family
            var symbol = fi.Symbol;
            // For family instances the family comes from the instance's type (symbol); when that
            // is missing, the type-parameter path below is tried.
            if (symbol?.Family != null)
            {
                return symbol.Family.Name;
            }
        }
        
        // Pour les éléments non-FamilyInstance, utiliser le paramètre standard
        var typeId = element.GetTypeId();
        // Other elements, such as system walls and floors, get the family name from their type
        // element's family-name parameter.
        if (typeId != null && typeId != ElementId.InvalidElementId)
        {
            var elementType = _document.GetElement(typeId);
            if (elementType != null)
            {
                // ALL_MODEL_FAMILY_NAME = Famille du type
                var familyParam = elementType.get_Parameter(BuiltInParameter.ALL_MODEL_FAMILY_NAME);
                if (familyParam != null && familyParam.HasValue)
                {
                    var familyName = familyParam.AsString();
                    if (!string.IsNullOrEmpty(familyName))
                    {
                        return familyName;
                    }
                }
                
                var familyParam2 = elementType.get_Parameter(BuiltInParameter.ALL_MODEL_FAMILY_NAME);
                if (familyParam2 != null && familyParam2.HasValue)
                {
                    var familyName = familyParam2.AsString();
                    if (!string.IsNullOrEmpty(familyName))
                    {
                        return familyName;
                    }
                }
            }
        }
        
        // Dernier recours : utiliser le paramètre ELEM_FAMILY_AND_TYPE_PARAM et extraire la partie famille
        var familyAndType = element.get_Parameter(BuiltInParameter.ELEM_FAMILY_AND_TYPE_PARAM)?.AsValueString();
        // The family is the part before the first colon. For example "Basic Wall : Generic 200mm"
        // gives "Basic Wall". A colon at index 0 or no colon returns the whole trimmed string. If
        // this parameter is also empty, the Revit category name or "Unknown" is used.
        if (!string.IsNullOrEmpty(familyAndType))
        {
            var colonIdx = familyAndType.IndexOf(':');
            return colonIdx > 0 ? familyAndType.Substring(0, colonIdx).Trim() : familyAndType.Trim();
        }
        
        // Fallback : utiliser la catégorie
        return element.Category?.Name ?? "Unknown";
    }
    
    /// <summary>
    /// Extrait le nom du type Revit
    /// </summary>
    private string GetTypeName(Element element)
    {
        // The type name is read from the type element first, using its type-name parameter and
        // then its Name.
        var typeId = element.GetTypeId();
        if (typeId != null && typeId != ElementId.InvalidElementId)
        {
            var elementType = _document.GetElement(typeId);
            if (elementType != null)
            {
                // ALL_MODEL_TYPE_NAME = Type du type
                var typeParam = elementType.get_Parameter(BuiltInParameter.ALL_MODEL_TYPE_NAME);
                if (typeParam != null && typeParam.HasValue)
                {
                    var typeName = typeParam.AsString();
                    if (!string.IsNullOrEmpty(typeName))
                    {
                        return typeName;
                    }
                }
                
                // Fallback : utiliser le nom du type
                if (!string.IsNullOrEmpty(elementType.Name))
                {
                    return elementType.Name;
                }
            }
        }
        
        // Dernier recours : utiliser ELEM_FAMILY_AND_TYPE_PARAM et extraire la partie type
        var familyAndType = element.get_Parameter(BuiltInParameter.ELEM_FAMILY_AND_TYPE_PARAM)?.AsValueString();
        if (!string.IsNullOrEmpty(familyAndType))
        {
            var colonIdx = familyAndType.IndexOf(':');
            // The type is the part after the first colon. For example "Basic Wall : Generic 200mm"
            // gives "Generic 200mm". With no colon, or a colon as the last character, the whole
            // trimmed string is returned.
            if (colonIdx >= 0 && colonIdx < familyAndType.Length - 1)
            {
                return familyAndType.Substring(colonIdx + 1).Trim();
            }
            return familyAndType.Trim();
        }
        
        // Reached only when no type element and no family-and-type text is found.
        return "Unknown";
    }

    /// <summary>
    /// Méthode helper pour extraire les dimensions des FamilyInstance (portes, fenêtres).
    /// Priorité : paramètre instance → paramètre type (FamilySymbol) → LookupParameter nommé (fallback).
    /// </summary>
    private static double GetFamilyInstanceDimension(FamilyInstance fi, BuiltInParameter builtIn, string nameEN, string nameFR)
    {
        // 1. Instance directe
        var value = fi.get_Parameter(builtIn)?.AsDouble() ?? 0;
        // Only strictly positive values are accepted, so a 0 or negative value at one level moves
        // the search on to the next. A found value of 3 ft returns 0.9144 m.
        if (value > 0) return UnitUtils.ConvertFromInternalUnits(value, UnitTypeId.Meters);

        // 2. Type (FamilySymbol)
        var symbol = fi.Symbol;
        if (symbol != null)
        {
            value = symbol.get_Parameter(builtIn)?.AsDouble() ?? 0;
            // The type-level value is used when the instance has none, which is common for door
            // and window sizes defined per type.
            if (value > 0) return UnitUtils.ConvertFromInternalUnits(value, UnitTypeId.Meters);
        }

        // 3. LookupParameter fallback par nom (EN + FR) sur l'instance puis le type
        value = fi.LookupParameter(nameEN)?.AsDouble() ?? 0;
        // Name lookup returns the first parameter with that name; English is tried before French
        // on the instance, then both on the type.
        if (value > 0) return UnitUtils.ConvertFromInternalUnits(value, UnitTypeId.Meters);

        // The French name is tried on the instance before moving on to the type.
        value = fi.LookupParameter(nameFR)?.AsDouble() ?? 0;
        if (value > 0) return UnitUtils.ConvertFromInternalUnits(value, UnitTypeId.Meters);

        // The named lookups on the type run only when the instance has a symbol at all.
        if (symbol != null)
        {
            value = symbol.LookupParameter(nameEN)?.AsDouble() ?? 0;
            if (value > 0) return UnitUtils.ConvertFromInternalUnits(value, UnitTypeId.Meters);

            value = symbol.LookupParameter(nameFR)?.AsDouble() ?? 0;
            if (value > 0) return UnitUtils.ConvertFromInternalUnits(value, UnitTypeId.Meters);
        }

        // A result of 0 means "not found"; ConvertDoor and ConvertWindow store it, and the
        // bounding-box fallback may replace it.
        return 0;
    }

    /// <summary>
    /// Extrait le matériau depuis Revit (priorité aux vraies données Revit)
    /// Ordre de priorité :
    /// 1. ELEM_MATERIAL_PARAM direct (instance)
    /// 2. Paramètre matériau du type (FamilySymbol)
    /// 3. GetMaterialIds() — matériaux composites (murs, sols) ou multi-matériaux
    /// </summary>
    private void ExtractRevitMaterial(Element element, BimElement bimElement)
    {
        try
        {
            string? material = null;

            // 1. Essayer ELEM_MATERIAL_PARAM direct
            var materialParam = element.get_Parameter(BuiltInParameter.ELEM_MATERIAL_PARAM);
            // Only an id-valued material parameter is accepted here; a material parameter stored
            // any other way is ignored.
            if (materialParam != null && materialParam.HasValue && materialParam.StorageType == StorageType.ElementId)
            {
                var materialId = materialParam.AsElementId();
                if (materialId != null && materialId != ElementId.InvalidElementId)
                {
                    // The as-cast yields null when the id points to something that is not a
                    // Material, so that case falls through to the next step.
                    var materialElem = _document.GetElement(materialId) as Material;
                    if (materialElem != null)
                    {
                        material = materialElem.Name;
                    }
                }
            }

            // 2. Si pas trouvé, chercher dans le type (FamilySymbol)
            if (string.IsNullOrEmpty(material))
            {
                // When the instance has no material, the same parameter is read from its type
                // element.
                var typeId = element.GetTypeId();
                if (typeId != null && typeId != ElementId.InvalidElementId)
                {
                    var elementType = _document.GetElement(typeId);
                    if (elementType != null)
                    {
                        var typeMaterialParam = elementType.get_Parameter(BuiltInParameter.ELEM_MATERIAL_PARAM);
                        if (typeMaterialParam != null && typeMaterialParam.HasValue && typeMaterialParam.StorageType == StorageType.ElementId)
                        {
                            var materialId = typeMaterialParam.AsElementId();
                            if (materialId != null && materialId != ElementId.InvalidElementId)
                            {
                                var materialElem = _document.GetElement(materialId) as Material;
                                if (materialElem != null)
                                {
                                    material = materialElem.Name;
                                }
                            }
                        }
                    }
                }
            }

            // 3. Dernier recours : GetMaterialIds() — capture les matériaux composites (murs, sols)
            if (string.IsNullOrEmpty(material))
            {
                // The false argument asks for materials without paint materials; this step covers
                // layered walls and floors that have no single material parameter.
                var materialIds = element.GetMaterialIds(false);
                if (materialIds != null && materialIds.Count > 0)
                {
                    var materialNames = new List<string>();
                    foreach (var matId in materialIds)
                    {
                        var matElem = _document.GetElement(matId) as Material;
                        if (matElem != null && !string.IsNullOrEmpty(matElem.Name))
                        {
                            materialNames.Add(matElem.Name);
                        }
                    }
                    if (materialNames.Count > 0)
                    {
                        // Several materials are joined in the order returned, for example
                        // "Concrete + Insulation".
                        material = string.Join(" + ", materialNames);
                    }
                }
            }

            if (!string.IsNullOrEmpty(material))
            {
                // The key is always overwritten, even when a Revit parameter named "Material" was
                // copied earlier.
                bimElement.Parameters["Material"] = material;

                // Mettre à jour aussi la propriété dédiée selon le type
                switch (bimElement)
                {
                    // The typed Material property is only set when still empty, so a value already
                    // present on the model is kept.
                    case MelriLix.Core.Models.Wall wall when string.IsNullOrEmpty(wall.Material):
                        wall.Material = material;
                        break;
                    case MelriLix.Core.Models.Floor floor when string.IsNullOrEmpty(floor.Material):
                        floor.Material = material;
                        break;
                    case MelriLix.Core.Models.Slab slab when string.IsNullOrEmpty(slab.Material):
                        slab.Material = material;
                        break;
                    case MelriLix.Core.Models.Roof roof when string.IsNullOrEmpty(roof.Material):
                        roof.Material = material;
                        break;
                    case MelriLix.Core.Models.Column column when string.IsNullOrEmpty(column.Material):
                        column.Material = material;
                        break;
                    case MelriLix.Core.Models.Beam beam when string.IsNullOrEmpty(beam.Material):
                        beam.Material = material;
                        break;
                    case MelriLix.Core.Models.Door door when string.IsNullOrEmpty(door.Material):
                        door.Material = material;
                        break;
                    case MelriLix.Core.Models.Window window when string.IsNullOrEmpty(window.Material):
                        window.Material = material;
                        break;
                    case MelriLix.Core.Models.Furniture furniture when string.IsNullOrEmpty(furniture.Material):
                        furniture.Material = material;
                        break;
                    case MelriLix.Core.Models.MepElement mep when string.IsNullOrEmpty(mep.Material):
                        mep.Material = material;
                        break;
                }
            }
        }
        catch (Exception ex)
        {
            // A failure leaves the element without a material; the error is logged only at debug
            // level.
            _logger.Debug($"Erreur extraction matériau {element.Id}: {ex.Message}");
        }
    }
    
    /// <summary>
    /// Calcule les propriétés géométriques (bounding box, min/max)
    /// </summary>
    private void CalculateGeometricProperties(Element element, BimElement bimElement)
    {
        try
        {
            // Calculer la bounding box
            var bbox = element.get_BoundingBox(null);
            // The null view gives the model bounding box; elements without geometry return null
            // and get none of the keys below.
            if (bbox != null)
            {
                // Convertir en mètres
                var width = UnitUtils.ConvertFromInternalUnits(bbox.Max.X - bbox.Min.X, UnitTypeId.Meters);
                // The Z extent is stored as BoundingBox_Depth and the Y extent as
                // BoundingBox_Height, so "Depth" here is the vertical size.
                var depth = UnitUtils.ConvertFromInternalUnits(bbox.Max.Z - bbox.Min.Z, UnitTypeId.Meters);
                var height = UnitUtils.ConvertFromInternalUnits(bbox.Max.Y - bbox.Min.Y, UnitTypeId.Meters);
                
                bimElement.Parameters["BoundingBox_Width"] = width;
                bimElement.Parameters["BoundingBox_Height"] = height;
                bimElement.Parameters["BoundingBox_Depth"] = depth;
                // The summary is width(X) x height(Y) x depth(Z) to two decimals with invariant
                // culture, for example "0.90x0.20x2.10".
                bimElement.Parameters["BoundingBox"] = FormattableString.Invariant($"{width:F2}x{height:F2}x{depth:F2}");
                
                // Stocker les coordonnées min/max pour calcul d'espacement
                var minX = UnitUtils.ConvertFromInternalUnits(bbox.Min.X, UnitTypeId.Meters);
                var minY = UnitUtils.ConvertFromInternalUnits(bbox.Min.Y, UnitTypeId.Meters);
                var minZ = UnitUtils.ConvertFromInternalUnits(bbox.Min.Z, UnitTypeId.Meters);
                var maxX = UnitUtils.ConvertFromInternalUnits(bbox.Max.X, UnitTypeId.Meters);
                var maxY = UnitUtils.ConvertFromInternalUnits(bbox.Max.Y, UnitTypeId.Meters);
                var maxZ = UnitUtils.ConvertFromInternalUnits(bbox.Max.Z, UnitTypeId.Meters);

                // Corner coordinates use four decimals and the invariant culture, so the decimal
                // point is always '.' and the comma only separates values.
                bimElement.Parameters["BoundingBoxMin"] = FormattableString.Invariant($"{minX:F4},{minY:F4},{minZ:F4}");
                bimElement.Parameters["BoundingBoxMax"] = FormattableString.Invariant($"{maxX:F4},{maxY:F4},{maxZ:F4}");
                // Location is the minimum corner's X,Y to two decimals, not the element's centre.
                bimElement.Parameters["Location"] = FormattableString.Invariant($"{UnitUtils.ConvertFromInternalUnits(bbox.Min.X, UnitTypeId.Meters):F2},{UnitUtils.ConvertFromInternalUnits(bbox.Min.Y, UnitTypeId.Meters):F2}");
                
                // Calculer le volume depuis bounding box pour portes/fenêtres
                bimElement.Parameters["Volume_BBox"] = width * height * depth;
                
                // Pour les portes et fenêtres : utiliser la BBox hauteur si paramètres non trouvés
                if (bimElement is MelriLix.Core.Models.Door door)
                {
                    // Used only when the parameter search gave no positive height; the vertical Z
                    // extent serves as the height.
                    if (door.Height <= 0 && depth > 0)
                    {
                        door.Height = depth; // La bounding box "depth" = hauteur pour porte verticale
                        bimElement.Parameters["Height"] = depth;
                    }
                    if (door.Width <= 0)
                    {
                        // The plan orientation is not known, so the larger horizontal extent is
                        // taken. A door in a wall along Y with an X extent of 0.2 m and a Y extent
                        // of 0.9 m gets a width of 0.9 m.
                        var calculatedWidth = Math.Max(width, height); // Prendre le plus grand côté
                        if (calculatedWidth > 0)
                        {
                            door.Width = calculatedWidth;
                            bimElement.Parameters["Width"] = calculatedWidth;
                        }
                    }
                }
                else if (bimElement is MelriLix.Core.Models.Window window)
                {
                    // Same fallback as for doors: the vertical extent replaces a missing window
                    // height.
                    if (window.Height <= 0 && depth > 0)
                    {
                        window.Height = depth;
                        bimElement.Parameters["Height"] = depth;
                    }
                    if (window.Width <= 0)
                    {
                        // As for doors, the larger of the X and Y extents is taken as the window
                        // width.
                        var calculatedWidth = Math.Max(width, height);
                        if (calculatedWidth > 0)
                        {
                            window.Width = calculatedWidth;
                            bimElement.Parameters["Width"] = calculatedWidth;
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // A failure here can leave some bounding-box keys already written and the rest
            // missing.
            _logger.Debug($"Erreur calcul géométrique {element.Id}: {ex.Message}");
        }
    }

    /// <summary>
    /// Convertit la valeur d'un paramètre Revit de ses unités internes vers le système métrique.
    /// Revit utilise toujours les pieds en interne. On convertit selon le type d'unité du paramètre.
    /// Retourne la valeur brute si l'unité n'est pas déterminable.
    /// </summary>
    private static double ConvertParameterToMetric(Parameter param)
    {
        // The raw value is in Revit internal units and is returned unchanged whenever the unit
        // cannot be resolved.
        var rawValue = param.AsDouble();
        try
        {
            // The parameter's display unit decides the target. Any length unit converts to metres,
            // any listed area unit to m², and any listed volume unit to m³. Every other unit is
            // converted into its own display unit, for example an angle shown in degrees comes out
            // in degrees.
            var spec = param.GetUnitTypeId();
            if (spec == null || spec.Empty()) return rawValue;

            // Longueurs (pieds → mètres)
            if (spec.Equals(UnitTypeId.Meters) || spec.Equals(UnitTypeId.Feet) ||
                spec.Equals(UnitTypeId.Millimeters) || spec.Equals(UnitTypeId.Centimeters) ||
                spec.Equals(UnitTypeId.Inches) || spec.Equals(UnitTypeId.FractionalInches) ||
                spec.Equals(UnitTypeId.FeetFractionalInches) || spec.Equals(UnitTypeId.Decimeters) ||
                spec.Equals(UnitTypeId.MetersCentimeters))
            {
                // The result is metres whatever unit the project displays. For example, a
                // parameter shown in millimetres with an internal value of 3.28084 ft gives 1.0.
                return UnitUtils.ConvertFromInternalUnits(rawValue, UnitTypeId.Meters);
            }

            // Surfaces (pi² → m²)
            if (spec.Equals(UnitTypeId.SquareMeters) || spec.Equals(UnitTypeId.SquareFeet))
            {
                // An internal 10.7639 ft² becomes 1.0 m², whether it is shown in square feet or
                // square metres.
                return UnitUtils.ConvertFromInternalUnits(rawValue, UnitTypeId.SquareMeters);
            }

            // Volumes (pi³ → m³)
            if (spec.Equals(UnitTypeId.CubicMeters) || spec.Equals(UnitTypeId.CubicFeet))
            {
                // An internal 35.3147 ft³ becomes 1.0 m³, whatever volume unit is displayed.
                return UnitUtils.ConvertFromInternalUnits(rawValue, UnitTypeId.CubicMeters);
            }

            // Angles, ratios, autres : conversion directe si possible
            return UnitUtils.ConvertFromInternalUnits(rawValue, spec);
        }
        catch
        {
            // A parameter without a unit, or one whose unit cannot be converted, falls back to the
            // raw internal value.
            return rawValue;
        }
    }

    /// <summary>
    /// Convertit le nom de catégorie en BuiltInCategory
    /// </summary>
    private BuiltInCategory? GetBuiltInCategory(string categoryName)
    {
        // The match is case-insensitive through ToLower. "floors" and "slabs" both map to
        // OST_Floors, so asking for both collects each floor twice under two Category names.
        // "beams" maps to structural framing. A null name throws here, and the per-category
        // handler in ExtractElementsAsync logs it.
        return categoryName.ToLower() switch
        {
            "walls" => BuiltInCategory.OST_Walls,
            "doors" => BuiltInCategory.OST_Doors,
            "windows" => BuiltInCategory.OST_Windows,
            "floors" => BuiltInCategory.OST_Floors,
            "columns" => BuiltInCategory.OST_Columns,
            "beams" => BuiltInCategory.OST_StructuralFraming,
            "slabs" => BuiltInCategory.OST_Floors, // Slabs sont un type de Floors
            "roofs" => BuiltInCategory.OST_Roofs,
            "furniture" => BuiltInCategory.OST_Furniture,
            "stairs" => BuiltInCategory.OST_Stairs,
            "railings" => BuiltInCategory.OST_Railings,
            "rooms" => BuiltInCategory.OST_Rooms,
            "sprinklers" => BuiltInCategory.OST_Sprinklers,
            "firealarmdevices" => BuiltInCategory.OST_FireAlarmDevices,
            _ => null
        };
    }
    
    /// <summary>
    /// Retourne toutes les catégories Revit supportées
    /// </summary>
    private List<string> GetAllRevitCategories()
    {
        // These are the 13 names used when no categories are given. "slabs" is not among them, so
        // a default run does not collect floors twice.
        return new List<string>
        {
            "walls", "doors", "windows", "floors", 
            "columns", "beams", "roofs", "furniture",
            "stairs", "railings", "rooms",
            "sprinklers", "firealarmdevices"
        };
    }
    
    /// <summary>
    /// Extrait les métadonnées au niveau du modèle (liens Revit, coordonnées partagées).
    /// Attache les informations au premier élément extrait comme conteneur de métadonnées modèle.
    /// </summary>
    private void ExtractModelMetadata(List<BimElement> elements)
    {
        // With no elements there is nowhere to attach the data, so all model-level metadata is
        // dropped.
        if (elements.Count == 0 || _document == null) return;

        // The first extracted element carries the model-level keys. They all start with an
        // underscore to keep them apart from Revit parameter names.
        var firstElement = elements[0];
        var modelMetadata = new Dictionary<string, object>();

        // === 1. RevitLinks (fichiers externes) ===
        try
        {
            // Every link instance placed in the host model is counted, so one linked file placed
            // twice counts twice.
            var linkInstances = new FilteredElementCollector(_document)
                .OfClass(typeof(RevitLinkInstance))
                .Cast<RevitLinkInstance>()
                .ToList();

            modelMetadata["_RevitLinks_Count"] = linkInstances.Count;
            int loadedCount = 0, notLoadedCount = 0;
            var linkDetails = new List<string>();

            foreach (var link in linkInstances)
            {
                // A link whose document is not loaded returns null, and that is what marks it as
                // NotLoaded.
                var linkDoc = link.GetLinkDocument();
                bool isLoaded = linkDoc != null;
                if (isLoaded) loadedCount++; else notLoadedCount++;

                var linkName = link.Name ?? "Inconnu";
                var status = isLoaded ? "Loaded" : "NotLoaded";
                string linkType = "Unknown";
                try
                {
                    // The link type decides Attachment versus Overlay; any attachment type other
                    // than Attachment is reported as Overlay.
                    var linkTypeElem = _document.GetElement(link.GetTypeId()) as RevitLinkType;
                    if (linkTypeElem != null)
                    {
                        linkType = linkTypeElem.AttachmentType == AttachmentType.Attachment ? "Attachment" : "Overlay";
                        // Essayer d'obtenir le chemin complet du fichier
                        var extRef = linkTypeElem.GetExternalFileReference();
                        if (extRef != null)
                        {
                            // When the type has an external file reference, its user-visible path
                            // replaces the instance name as the identifier.
                            var path = ModelPathUtils.ConvertModelPathToUserVisiblePath(extRef.GetAbsolutePath());
                            if (!string.IsNullOrEmpty(path))
                                linkName = path; // Chemin complet comme identifiant
                        }
                    }
                }
                catch { }

                // Each entry has the form name|status|type, for example
                // "ModelA|NotLoaded|Attachment". Entries are joined with ";;" below, so a reader
                // splits on ";;" first and then on "|".
                linkDetails.Add($"{linkName}|{status}|{linkType}");
            }

            // If the collection throws partway, keys set earlier (such as _RevitLinks_Count) stay
            // in the dictionary while these counts are missing.
            modelMetadata["_RevitLinks_Loaded"] = loadedCount;
            modelMetadata["_RevitLinks_NotLoaded"] = notLoadedCount;
            modelMetadata["_RevitLinks_Details"] = string.Join(";;", linkDetails);
        }
        catch (Exception ex)
        {
            _logger.Debug($"Erreur extraction liens Revit : {ex.Message}");
        }

        // === 2. Coordonnées partagées (Project Base Point & Survey Point) ===
        try
        {
            // Project Base Point : position nord/est par rapport à l'origine interne Revit
            var projectBpPoints = new FilteredElementCollector(_document)
                .OfCategory(BuiltInCategory.OST_ProjectBasePoint)
                .WhereElementIsNotElementType()
                .ToList();

            // Only the first project base point found is used.
            if (projectBpPoints.Count > 0)
            {
                var bp = projectBpPoints[0];
                var ewParam = bp.get_Parameter(BuiltInParameter.BASEPOINT_EASTWEST_PARAM);
                var nsParam = bp.get_Parameter(BuiltInParameter.BASEPOINT_NORTHSOUTH_PARAM);
                var elevParam = bp.get_Parameter(BuiltInParameter.BASEPOINT_ELEVATION_PARAM);
                var angleParam = bp.get_Parameter(BuiltInParameter.BASEPOINT_ANGLETON_PARAM);
                
                double eastWest = ewParam?.AsDouble() ?? 0;
                double northSouth = nsParam?.AsDouble() ?? 0;
                double elevation = elevParam?.AsDouble() ?? 0;
                double angle = angleParam?.AsDouble() ?? 0;

                modelMetadata["_ProjectBasePoint_EW"] = UnitUtils.ConvertFromInternalUnits(eastWest, UnitTypeId.Meters);
                modelMetadata["_ProjectBasePoint_NS"] = UnitUtils.ConvertFromInternalUnits(northSouth, UnitTypeId.Meters);
                modelMetadata["_ProjectBasePoint_Elev"] = UnitUtils.ConvertFromInternalUnits(elevation, UnitTypeId.Meters);
                // The angle is stored in Revit's internal angle unit (radians), unlike the
                // distances, which are converted to metres.
                modelMetadata["_ProjectBasePoint_Angle"] = angle;
                modelMetadata["_ProjectBasePoint_Found"] = true;
            }
            else
            {
                modelMetadata["_ProjectBasePoint_Found"] = false;
            }

            // Survey Point : position dans le système de coordonnées partagées du projet
            var surveyPoints = new FilteredElementCollector(_document)
                .OfCategory(BuiltInCategory.OST_SharedBasePoint)
                .WhereElementIsNotElementType()
                .ToList();

            // Only the first survey point found is used; its angle is not read.
            if (surveyPoints.Count > 0)
            {
                var sp = surveyPoints[0];
                var ewParam = sp.get_Parameter(BuiltInParameter.BASEPOINT_EASTWEST_PARAM);
                var nsParam = sp.get_Parameter(BuiltInParameter.BASEPOINT_NORTHSOUTH_PARAM);
                var elevParam = sp.get_Parameter(BuiltInParameter.BASEPOINT_ELEVATION_PARAM);
                
                double eastWest = ewParam?.AsDouble() ?? 0;
                double northSouth = nsParam?.AsDouble() ?? 0;
                double elevation = elevParam?.AsDouble() ?? 0;

                modelMetadata["_SurveyPoint_EW"] = UnitUtils.ConvertFromInternalUnits(eastWest, UnitTypeId.Meters);
                modelMetadata["_SurveyPoint_NS"] = UnitUtils.ConvertFromInternalUnits(northSouth, UnitTypeId.Meters);
                modelMetadata["_SurveyPoint_Elev"] = UnitUtils.ConvertFromInternalUnits(elevation, UnitTypeId.Meters);
                modelMetadata["_SurveyPoint_Found"] = true;
            }
            else
            {
                modelMetadata["_SurveyPoint_Found"] = false;
            }

            // Calcul du décalage entre les deux points (détecte si coordonnées partagées actives)
            if (modelMetadata.ContainsKey("_SurveyPoint_Found") && modelMetadata["_SurveyPoint_Found"] is bool sfBool && sfBool &&
                modelMetadata.ContainsKey("_ProjectBasePoint_Found") && modelMetadata["_ProjectBasePoint_Found"] is bool bpBool && bpBool)
            {
                // Both found flags are true at this point, so these keys exist as doubles; the 0
                // defaults only guard the type test.
                var bpEW = modelMetadata.ContainsKey("_ProjectBasePoint_EW") && modelMetadata["_ProjectBasePoint_EW"] is double bpEWV ? bpEWV : 0;
                var bpNS = modelMetadata.ContainsKey("_ProjectBasePoint_NS") && modelMetadata["_ProjectBasePoint_NS"] is double bpNSV ? bpNSV : 0;
                var spEW = modelMetadata.ContainsKey("_SurveyPoint_EW") && modelMetadata["_SurveyPoint_EW"] is double spEWV ? spEWV : 0;
                var spNS = modelMetadata.ContainsKey("_SurveyPoint_NS") && modelMetadata["_SurveyPoint_NS"] is double spNSV ? spNSV : 0;
                
                // Shared coordinates count as active when the two points differ by more than 0.001
                // m (1 mm) east-west or north-south; elevation is not compared. For example, a
                // base point EW of 0 and a survey EW of -125.5 gives a difference of 125.5, so the
                // result is true.
                bool sharedCoordsActive = Math.Abs(bpEW - spEW) > 0.001 || Math.Abs(bpNS - spNS) > 0.001;
                modelMetadata["_SharedCoordinates_Active"] = sharedCoordsActive;
            }
            else
            {
                // Reported as false when either point is missing.
                modelMetadata["_SharedCoordinates_Active"] = false;
            }
        }
        catch (Exception ex)
        {
            _logger.Debug($"Erreur extraction coordonnées partagées : {ex.Message}");
        }

        // Attacher les métadonnées au premier élément
        foreach (var kvp in modelMetadata)
        {
            // These keys overwrite any same-named entries already on the first element.
            firstElement.Parameters[kvp.Key] = kvp.Value;
        }
    }
}
