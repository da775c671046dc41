using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xbim.Ifc;
using Xbim.Ifc4.Interfaces;
using MelriLix.Core.Abstractions;
using MelriLix.Core.Licensing;
using MelriLix.Core.Models;

namespace MelriLix.Ifc.Adapters
{
    /// <summary>
    /// Extracteur de données BIM depuis un fichier IFC (IFC2X3, IFC4), pendant de RevitExtractor :
    /// mêmes catégories, mêmes modèles et mêmes clés de paramètres. Longueurs en m, surfaces en m²,
    /// volumes en m³ d'après les unités du fichier.
    /// </summary>
    public class IfcExtractor : IBimExtractor
    {
        private readonly ILogger _logger;
        private readonly ILicenseManager? _licenseManager;
        private string? _filePath;

        public IfcExtractor(ILogger logger, ILicenseManager? licenseManager = null)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _licenseManager = licenseManager;
        }

        /// <summary>
        /// Associe l'extracteur au fichier IFC à lire (appelé par la fabrique avant l'extraction)
        /// </summary>
        public void Initialize(string filePath)
        {
            if (string.IsNullOrEmpty(filePath))
                throw new ArgumentException("Chemin de fichier invalide", nameof(filePath));
            _filePath = filePath;
        }

        public bool CanHandle(string fileExtension)
        {
            return fileExtension?.ToLower() == ".ifc";
        }

        public string GetSourceType() => "IFC";

        /// <summary>
        /// Planning 4D du fichier (IfcWorkSchedule, IfcTask, IfcRelAssignsToProcess) ; null sans planning.
        /// </summary>
        public BimSchedule? ExtractScheduleOrNull()
        {
            if (string.IsNullOrEmpty(_filePath) || !File.Exists(_filePath)) return null;

            using var model = IfcStore.Open(_filePath);
            var workSchedule = model.Instances.OfType<IIfcWorkSchedule>().FirstOrDefault();
            if (workSchedule == null) return null;

            var schedule = new BimSchedule { Name = workSchedule.Name ?? "Planning IFC" };
            foreach (var task in model.Instances.OfType<IIfcTask>())
            {
                schedule.Tasks.Add(new BimTask
                {
                    Id = task.GlobalId,
                    Name = task.Name ?? task.GlobalId,
                    StartDate = ParseIfcDate(task.TaskTime?.ScheduleStart),
                    EndDate = ParseIfcDate(task.TaskTime?.ScheduleFinish),
                    LinkedElementIds = task.OperatesOn.SelectMany(r => r.RelatedObjects)
                        .OfType<IIfcProduct>().Select(p => p.GlobalId).ToList()
                });
            }
            return schedule;
        }

        public Task<List<BimElement>> ExtractElementsAsync(
            IEnumerable<string>? categories = null,
            CancellationToken cancellationToken = default,
            IProgress<int>? progress = null)
        {
            // Vérification de licence avant toute lecture, comme RevitExtractor
            LicenseGuard.EnsureValid(_licenseManager);

            if (string.IsNullOrEmpty(_filePath))
            {
                throw new InvalidOperationException("Fichier IFC non initialisé");
            }

            var filePath = _filePath;
            // Sans filtre, les treize catégories lues par RevitExtractor ("slabs" se lit comme "floors")
            var categoriesToExtract = categories?.ToList() ?? GetAllIfcCategories();

            // La lecture du fichier se fait hors du thread appelant (interface utilisateur)
            return Task.Run(() => ExtractCore(filePath, categoriesToExtract, cancellationToken, progress), cancellationToken);
        }

        private List<BimElement> ExtractCore(string filePath, List<string> categoriesToExtract,
            CancellationToken cancellationToken, IProgress<int>? progress)
        {
            using var model = IfcStore.Open(filePath);
            var units = new IfcUnits(model);
            var elements = new List<BimElement>();

            var totalCategories = categoriesToExtract.Count;
            var processedCategories = 0;

            foreach (var categoryName in categoriesToExtract)
            {
                cancellationToken.ThrowIfCancellationRequested();

                try
                {
                    foreach (var product in GetCategoryProducts(model, categoryName))
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        try
                        {
                            elements.Add(ConvertIfcProduct(product, categoryName, units));
                        }
                        catch (Exception ex) when (!(ex is OperationCanceledException))
                        {
                            // Un élément illisible est ignoré, le reste de la catégorie est extrait
                            _logger.Debug($"Erreur conversion élément {product.GlobalId}: {ex.Message}");
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    _logger.Warning($"Erreur extraction catégorie {categoryName}: {ex.Message}");
                }

                processedCategories++;

                // Progression en pourcentage de catégories traitées
                if (progress != null && totalCategories > 0)
                {
                    progress.Report((int)((double)processedCategories / totalCategories * 100));
                }
            }

            _logger.Info($"{elements.Count} éléments extraits du modèle IFC");
            return elements;
        }

        /// <summary>
        /// Éléments IFC d'une catégorie (noms de RevitExtractor) ; une catégorie inconnue ne donne rien.
        /// </summary>
        private static IEnumerable<IIfcProduct> GetCategoryProducts(IfcStore model, string categoryName)
        {
            var instances = model.Instances;
            return categoryName.ToLower() switch
            {
                "walls" => instances.OfType<IIfcWall>().Cast<IIfcProduct>().Concat(instances.OfType<IIfcCurtainWall>()),
                "doors" => instances.OfType<IIfcDoor>(),
                "windows" => instances.OfType<IIfcWindow>(),
                "floors" or "slabs" => instances.OfType<IIfcSlab>().Where(s => s.PredefinedType != IfcSlabTypeEnum.ROOF),
                "columns" => instances.OfType<IIfcColumn>(),
                "beams" => instances.OfType<IIfcBeam>(),
                // Les dalles de toiture hors d'un IfcRoof sont des toitures
                "roofs" => instances.OfType<IIfcRoof>().Cast<IIfcProduct>().Concat(instances.OfType<IIfcSlab>()
                    .Where(s => s.PredefinedType == IfcSlabTypeEnum.ROOF && !s.Decomposes.Any(r => r.RelatingObject is IIfcRoof))),
                "furniture" => instances.OfType<IIfcFurnishingElement>(),
                "stairs" => instances.OfType<IIfcStair>(),
                "railings" => instances.OfType<IIfcRailing>(),
                "rooms" => instances.OfType<IIfcSpace>(),
                "sprinklers" => instances.OfType<IIfcFireSuppressionTerminal>(),
                "firealarmdevices" => instances.OfType<IIfcAlarm>(),
                _ => Enumerable.Empty<IIfcProduct>()
            };
        }

        private static List<string> GetAllIfcCategories()
        {
            return new List<string>
            {
                "walls", "doors", "windows", "floors",
                "columns", "beams", "roofs", "furniture",
                "stairs", "railings", "rooms",
                "sprinklers", "firealarmdevices"
            };
        }

        private BimElement ConvertIfcProduct(IIfcProduct product, string categoryName, IfcUnits units)
        {
            // Modèle selon la catégorie, comme RevitExtractor (MepElement pour les autres)
            BimElement bimElement = categoryName.ToLower() switch
            {
                "walls" => new MelriLix.Core.Models.Wall(),
                "doors" => new MelriLix.Core.Models.Door(),
                "windows" => new MelriLix.Core.Models.Window(),
                "floors" or "slabs" => new MelriLix.Core.Models.Floor(),
                "columns" => new MelriLix.Core.Models.Column(),
                "beams" => new MelriLix.Core.Models.Beam(),
                "roofs" => new MelriLix.Core.Models.Roof(),
                "furniture" => new MelriLix.Core.Models.Furniture(),
                _ => new MepElement()
            };

            var typeObject = product.IsTypedBy.Select(r => r.RelatingType).FirstOrDefault(t => t != null);

            // Métadonnées communes
            bimElement.Id = product.GlobalId;
            bimElement.Category = categoryName;
            bimElement.Name = product.Name;
            SetFamilyAndType(product, typeObject, bimElement);

            var storey = FindStorey(product, 0);
            bimElement.Level = storey?.Name;
            if (storey?.Elevation != null)
            {
                bimElement.Parameters["Elevation"] = storey.Elevation.Value * units.Length;
            }

            if (!string.IsNullOrEmpty(bimElement.Name))
            {
                bimElement.Parameters["Name"] = bimElement.Name;
            }

            // Propriétés et quantités (type puis instance : l'instance l'emporte)
            var propertySets = new List<IIfcPropertySetDefinition>();
            if (typeObject != null) propertySets.AddRange(typeObject.HasPropertySets);
            propertySets.AddRange(product.IsDefinedBy
                .Where(r => r.RelatingPropertyDefinition != null)
                .SelectMany(r => r.RelatingPropertyDefinition!.PropertySetDefinitions));
            foreach (var set in propertySets)
            {
                ExtractPropertySet(set, bimElement, units);
            }

            // Matériau (instance puis type), couches jointes par " + " comme RevitExtractor
            var material = GetMaterial(product, units, out var layersThickness) ?? GetMaterial(typeObject, units, out layersThickness);

            var box = GetWorldBoundingBox(product, units);
            if (box != null)
            {
                StoreBoundingBox(box, bimElement);
            }
            else if (product.ObjectPlacement != null)
            {
                // Sans géométrie exploitable : origine du placement
                var origin = PlacementFrame(product.ObjectPlacement, 0).O;
                bimElement.Parameters["Location"] = FormattableString.Invariant($"{origin[0] * units.Length:F2},{origin[1] * units.Length:F2}");
            }

            FillMeasures(product, bimElement, box, layersThickness, units);

            if (!string.IsNullOrEmpty(material))
            {
                SetMaterial(bimElement, material);
            }

            // Fonction Extérieur/Intérieur depuis IsExternal (Pset_*Common)
            if (bimElement.Parameters.TryGetValue("IsExternal", out var isExternal) && isExternal is bool external)
            {
                var function = external ? "Exterior" : "Interior";
                bimElement.Parameters["Function"] = function;
                if (bimElement is MelriLix.Core.Models.Wall wall) wall.Function = function;
            }

            return bimElement;
        }

        /// <summary>
        /// Famille/type depuis l'objet type ("Famille:Type" comme les exports Revit), sinon ElementType
        /// ou la classe IFC pour la famille et ObjectType pour le type.
        /// </summary>
        private static void SetFamilyAndType(IIfcProduct product, IIfcTypeObject? typeObject, BimElement bimElement)
        {
            var typeName = typeObject?.Name;
            var colonIdx = typeName?.IndexOf(':') ?? -1;
            if (typeName != null && colonIdx > 0 && colonIdx < typeName.Length - 1)
            {
                bimElement.Family = typeName.Substring(0, colonIdx).Trim();
                bimElement.Type = typeName.Substring(colonIdx + 1).Trim();
                return;
            }

            bimElement.Family = (typeObject as IIfcElementType)?.ElementType ?? product.GetType().Name;
            bimElement.Type = typeName ?? product.ObjectType ?? "Unknown";
        }

        /// <summary>
        /// Étage : structure contenante, hôte de l'ouverture pour les portes/fenêtres, puis agrégation (pièces, volées).
        /// </summary>
        private static IIfcBuildingStorey? FindStorey(IIfcObjectDefinition? obj, int depth)
        {
            if (obj == null || depth > 10) return null;
            if (obj is IIfcBuildingStorey storey) return storey;

            if (obj is IIfcElement element)
            {
                var structure = element.ContainedInStructure.Select(r => r.RelatingStructure).FirstOrDefault(s => s != null);
                if (structure != null) return FindStorey(structure, depth + 1);

                var opening = element.FillsVoids.Select(r => r.RelatingOpeningElement).FirstOrDefault(o => o != null);
                if (opening != null) return FindStorey(opening, depth + 1);

                var host = (element as IIfcFeatureElementSubtraction)?.VoidsElements?.RelatingBuildingElement;
                if (host != null) return FindStorey(host, depth + 1);
            }

            return FindStorey(obj.Decomposes.Select(r => r.RelatingObject).FirstOrDefault(o => o != null), depth + 1);
        }

        /// <summary>
        /// Chaque propriété sous son nom seul et sous "NomPset.NomPropriété" ; quantités converties en m, m², m³.
        /// </summary>
        private static void ExtractPropertySet(IIfcPropertySetDefinition set, BimElement bimElement, IfcUnits units)
        {
            if (set is IIfcPropertySet pset)
            {
                foreach (var property in pset.HasProperties)
                {
                    object? value = property switch
                    {
                        IIfcPropertySingleValue single => units.Convert(single.NominalValue),
                        IIfcPropertyEnumeratedValue enumerated => string.Join(", ", enumerated.EnumerationValues
                            .Select(v => Convert.ToString(v.Value, CultureInfo.InvariantCulture))),
                        _ => null
                    };
                    SetParameter(bimElement, pset.Name, property.Name, value);
                }
            }
            else if (set is IIfcElementQuantity quantities)
            {
                foreach (var quantity in quantities.Quantities)
                {
                    object? value = quantity switch
                    {
                        IIfcQuantityLength length => length.LengthValue * IfcUnits.Factor(length.Unit, units.Length),
                        IIfcQuantityArea area => area.AreaValue * IfcUnits.Factor(area.Unit, units.Area),
                        IIfcQuantityVolume volume => volume.VolumeValue * IfcUnits.Factor(volume.Unit, units.Volume),
                        IIfcQuantityCount count => count.CountValue,
                        IIfcQuantityWeight weight => weight.WeightValue,
                        _ => null
                    };
                    SetParameter(bimElement, quantities.Name, quantity.Name, value);
                }
            }
        }

        private static void SetParameter(BimElement bimElement, string? setName, string name, object? value)
        {
            if (value == null || string.IsNullOrEmpty(name)) return;
            bimElement.Parameters[name] = value;
            if (!string.IsNullOrEmpty(setName))
            {
                bimElement.Parameters[$"{setName}.{name}"] = value;
            }
        }

        /// <summary>
        /// Mesures des modèles typés (mêmes clés que RevitExtractor) : quantités IFC d'abord, sinon
        /// dimensions de la boîte englobante.
        /// </summary>
        private static void FillMeasures(IIfcProduct product, BimElement bimElement, double[]? box, double layersThickness, IfcUnits units)
        {
            double dx = box != null ? box[3] - box[0] : 0;
            double dy = box != null ? box[4] - box[1] : 0;
            double dz = box != null ? box[5] - box[2] : 0;

            switch (bimElement)
            {
                case MelriLix.Core.Models.Wall wall:
                    wall.Length = Quantity(bimElement, "Length") ?? Math.Max(dx, dy);
                    wall.Height = Quantity(bimElement, "Height") ?? dz;
                    wall.Thickness = Quantity(bimElement, "Width", "Thickness") ?? (layersThickness > 0 ? layersThickness : Math.Min(dx, dy));
                    // La "Width" des quantités de base est l'épaisseur : la clé seule est celle de la largeur d'une baie
                    bimElement.Parameters.Remove("Width");
                    wall.Area = Quantity(bimElement, "NetSideArea", "GrossSideArea", "Area") ?? wall.Length * wall.Height;
                    wall.Volume = Quantity(bimElement, "NetVolume", "GrossVolume", "Volume") ?? wall.Area * wall.Thickness;
                    bimElement.Parameters["Length"] = wall.Length;
                    bimElement.Parameters["Area"] = wall.Area;
                    bimElement.Parameters["Volume"] = wall.Volume;
                    bimElement.Parameters["Height"] = wall.Height;
                    bimElement.Parameters["Thickness"] = wall.Thickness;
                    break;

                case MelriLix.Core.Models.Door door:
                    door.Width = ((product as IIfcDoor)?.OverallWidth * units.Length) ?? Quantity(bimElement, "Width") ?? Math.Max(dx, dy);
                    door.Height = ((product as IIfcDoor)?.OverallHeight * units.Length) ?? Quantity(bimElement, "Height") ?? dz;
                    bimElement.Parameters["Width"] = door.Width;
                    bimElement.Parameters["Height"] = door.Height;
                    break;

                case MelriLix.Core.Models.Window window:
                    window.Width = ((product as IIfcWindow)?.OverallWidth * units.Length) ?? Quantity(bimElement, "Width") ?? Math.Max(dx, dy);
                    window.Height = ((product as IIfcWindow)?.OverallHeight * units.Length) ?? Quantity(bimElement, "Height") ?? dz;
                    bimElement.Parameters["Width"] = window.Width;
                    bimElement.Parameters["Height"] = window.Height;
                    break;

                case MelriLix.Core.Models.Floor floor:
                    floor.Thickness = Quantity(bimElement, "Width", "Depth", "Thickness") ?? (layersThickness > 0 ? layersThickness : dz);
                    bimElement.Parameters.Remove("Width");
                    floor.Area = Quantity(bimElement, "NetArea", "GrossArea", "Area") ?? dx * dy;
                    floor.Volume = Quantity(bimElement, "NetVolume", "GrossVolume", "Volume") ?? floor.Area * floor.Thickness;
                    bimElement.Parameters["Area"] = floor.Area;
                    bimElement.Parameters["Volume"] = floor.Volume;
                    bimElement.Parameters["Thickness"] = floor.Thickness;
                    break;

                case MelriLix.Core.Models.Column column:
                    column.Length = Quantity(bimElement, "Length", "Height") ?? dz;
                    column.Area = Quantity(bimElement, "CrossSectionArea", "Area") ?? dx * dy;
                    column.Volume = Quantity(bimElement, "NetVolume", "GrossVolume", "Volume") ?? column.Area * column.Length;
                    // Dimension = Height pour un poteau
                    bimElement.Parameters["Height"] = column.Length;
                    bimElement.Parameters["Area"] = column.Area;
                    bimElement.Parameters["Volume"] = column.Volume;
                    break;

                case MelriLix.Core.Models.Roof roof:
                    roof.Area = Quantity(bimElement, "NetArea", "GrossArea", "ProjectedArea", "Area") ?? dx * dy;
                    roof.Volume = Quantity(bimElement, "NetVolume", "GrossVolume", "Volume") ?? 0;
                    bimElement.Parameters["Area"] = roof.Area;
                    bimElement.Parameters["Volume"] = roof.Volume;
                    break;

                case MepElement when product is IIfcSpace:
                    // Pièces : quantités de base (nettes, sinon brutes) sous les clés que lisent le PMR et la thermique
                    if (Quantity(bimElement, "NetFloorArea", "GrossFloorArea") is double area) bimElement.Parameters["Area"] = area;
                    if (Quantity(bimElement, "NetVolume", "GrossVolume") is double volume) bimElement.Parameters["Volume"] = volume;
                    if (Quantity(bimElement, "FinishCeilingHeight", "Height") is double height) bimElement.Parameters["Height"] = height;
                    break;

                case MelriLix.Core.Models.Beam beam:
                    beam.Length = Quantity(bimElement, "Length") ?? Math.Max(dx, dy);
                    beam.CrossSectionArea = Quantity(bimElement, "CrossSectionArea") ?? 0;
                    bimElement.Parameters["Length"] = beam.Length;
                    break;
            }
        }

        // Première quantité positive parmi les noms donnés
        private static double? Quantity(BimElement bimElement, params string[] names)
        {
            foreach (var name in names)
            {
                var value = bimElement.GetDouble(name);
                if (value.HasValue && value.Value > 0) return value.Value;
            }
            return null;
        }

        private static string? GetMaterial(IIfcObjectDefinition? obj, IfcUnits units, out double layersThickness)
        {
            layersThickness = 0;
            var select = obj?.HasAssociations.OfType<IIfcRelAssociatesMaterial>()
                .Select(r => r.RelatingMaterial).FirstOrDefault(m => m != null);
            if (select == null) return null;

            var layers = select switch
            {
                IIfcMaterialLayerSetUsage usage => usage.ForLayerSet?.MaterialLayers,
                IIfcMaterialLayerSet set => set.MaterialLayers,
                _ => null
            };
            if (layers != null)
            {
                layersThickness = layers.Sum(l => l.LayerThickness) * units.Length;
            }

            var names = select switch
            {
                IIfcMaterial material => new[] { material.Name },
                IIfcMaterialLayer layer => new[] { layer.Material?.Name },
                IIfcMaterialList list => list.Materials.Select(m => m.Name),
                IIfcMaterialConstituentSet constituents => constituents.MaterialConstituents.Select(c => c.Material?.Name),
                IIfcMaterialProfileSetUsage profileUsage => profileUsage.ForProfileSet?.MaterialProfiles.Select(p => p.Material?.Name),
                IIfcMaterialProfileSet profiles => profiles.MaterialProfiles.Select(p => p.Material?.Name),
                _ => layers?.Select(l => l.Material?.Name)
            };

            var materialNames = (names ?? Enumerable.Empty<string?>()).Where(n => !string.IsNullOrEmpty(n)).Distinct().ToList();
            return materialNames.Count > 0 ? string.Join(" + ", materialNames) : null;
        }

        private static void SetMaterial(BimElement bimElement, string material)
        {
            bimElement.Parameters["Material"] = material;

            // Mettre à jour aussi la propriété dédiée selon le type
            switch (bimElement)
            {
                case MelriLix.Core.Models.Wall wall: wall.Material = material; break;
                case MelriLix.Core.Models.Floor floor: floor.Material = material; break;
                case MelriLix.Core.Models.Roof roof: roof.Material = material; break;
                case MelriLix.Core.Models.Column column: column.Material = material; break;
                case MelriLix.Core.Models.Beam beam: beam.Material = material; break;
                case MelriLix.Core.Models.Door door: door.Material = material; break;
                case MelriLix.Core.Models.Window window: window.Material = material; break;
                case MelriLix.Core.Models.Furniture furniture: furniture.Material = material; break;
                case MelriLix.Core.Models.MepElement mep: mep.Material = material; break;
            }
        }

        /// <summary>
        /// Mêmes clés que RevitExtractor : BoundingBoxMin/Max "x,y,z", BoundingBox "LxlxH",
        /// Location = coin minimal en plan "x,y" (culture invariante).
        /// </summary>
        private static void StoreBoundingBox(double[] box, BimElement bimElement)
        {
            var width = box[3] - box[0];
            var height = box[4] - box[1];
            var depth = box[5] - box[2];

            bimElement.Parameters["BoundingBox_Width"] = width;
            bimElement.Parameters["BoundingBox_Height"] = height;
            bimElement.Parameters["BoundingBox_Depth"] = depth;
            bimElement.Parameters["BoundingBox"] = FormattableString.Invariant($"{width:F2}x{height:F2}x{depth:F2}");
            bimElement.Parameters["BoundingBoxMin"] = FormattableString.Invariant($"{box[0]:F4},{box[1]:F4},{box[2]:F4}");
            bimElement.Parameters["BoundingBoxMax"] = FormattableString.Invariant($"{box[3]:F4},{box[4]:F4},{box[5]:F4}");
            bimElement.Parameters["Location"] = FormattableString.Invariant($"{box[0]:F2},{box[1]:F2}");
            bimElement.Parameters["Volume_BBox"] = width * height * depth;
        }

        // ------------------------------------------------------------------
        // Géométrie : chaîne de placements et étendue de la représentation
        // ------------------------------------------------------------------

        /// <summary>
        /// Boîte englobante en coordonnées globales (minX, minY, minZ, maxX, maxY, maxZ) en mètres ;
        /// représentation "Box" de préférence, sinon "Body", sinon toutes.
        /// </summary>
        private static double[]? GetWorldBoundingBox(IIfcProduct product, IfcUnits units)
        {
            var representations = product.Representation?.Representations.ToList();
            if (representations == null || representations.Count == 0) return null;

            var chosen = representations.Where(r => r.RepresentationIdentifier == "Box").ToList();
            if (chosen.Count == 0) chosen = representations.Where(r => r.RepresentationIdentifier == "Body").ToList();
            if (chosen.Count == 0) chosen = representations;

            var frame = PlacementFrame(product.ObjectPlacement, 0);
            var points = new List<double[]>();
            foreach (var item in chosen.SelectMany(r => r.Items))
            {
                CollectPoints(item, frame, points, 0);
            }
            if (points.Count == 0) return null;

            var box = new double[6];
            for (int axis = 0; axis < 3; axis++)
            {
                box[axis] = points.Min(p => p[axis]) * units.Length;
                box[axis + 3] = points.Max(p => p[axis]) * units.Length;
            }
            return box;
        }

        private static void CollectPoints(IIfcRepresentationItem? item, Frame frame, List<double[]> points, int depth)
        {
            if (item == null || depth > 10) return;
            switch (item)
            {
                case IIfcBoundingBox bbox:
                    var corner = Coords(bbox.Corner);
                    foreach (var x in new[] { 0, bbox.XDim })
                        foreach (var y in new[] { 0, bbox.YDim })
                            foreach (var z in new[] { 0, bbox.ZDim })
                                points.Add(frame.Apply(corner[0] + x, corner[1] + y, corner[2] + z));
                    break;

                case IIfcExtrudedAreaSolid solid:
                    var solidFrame = frame.Then(Frame.From(solid.Position));
                    var direction = Normalize(solid.ExtrudedDirection?.DirectionRatios.ToArray(), new[] { 0.0, 0, 1 });
                    foreach (var p in ProfilePoints(solid.SweptArea))
                    {
                        points.Add(solidFrame.Apply(p[0], p[1], 0));
                        points.Add(solidFrame.Apply(p[0] + direction[0] * solid.Depth, p[1] + direction[1] * solid.Depth, direction[2] * solid.Depth));
                    }
                    break;

                case IIfcBooleanResult boolean:
                    // Étendue de l'opérande principal (le découpage ne fait que réduire le solide)
                    CollectPoints(boolean.FirstOperand, frame, points, depth + 1);
                    break;

                case IIfcMappedItem mapped:
                    var mappedFrame = frame.Then(Frame.From(mapped.MappingTarget)).Then(Frame.From(mapped.MappingSource?.MappingOrigin));
                    foreach (var mappedItem in mapped.MappingSource?.MappedRepresentation?.Items ?? Enumerable.Empty<IIfcRepresentationItem>())
                    {
                        CollectPoints(mappedItem, mappedFrame, points, depth + 1);
                    }
                    break;
            }
        }

        // Points 2D du contour d'un profil (rectangle, cercle, polyligne)
        private static IEnumerable<double[]> ProfilePoints(IIfcProfileDef? profile)
        {
            switch (profile)
            {
                case IIfcRectangleProfileDef rectangle:
                    var rectFrame = Frame.From(rectangle.Position);
                    foreach (var sx in new[] { -0.5, 0.5 })
                        foreach (var sy in new[] { -0.5, 0.5 })
                            yield return rectFrame.Apply(sx * rectangle.XDim, sy * rectangle.YDim, 0);
                    break;

                case IIfcCircleProfileDef circle:
                    var circleFrame = Frame.From(circle.Position);
                    foreach (var sx in new[] { -1, 1 })
                        foreach (var sy in new[] { -1, 1 })
                            yield return circleFrame.Apply(sx * circle.Radius, sy * circle.Radius, 0);
                    break;

                case IIfcArbitraryClosedProfileDef arbitrary when arbitrary.OuterCurve is IIfcPolyline polyline:
                    foreach (var point in polyline.Points)
                        yield return Coords(point);
                    break;

                case IIfcArbitraryClosedProfileDef arbitrary when arbitrary.OuterCurve is IIfcIndexedPolyCurve curve
                                                               && curve.Points is IIfcCartesianPointList2D list:
                    foreach (var point in list.CoordList)
                        yield return Pad(point.ToArray());
                    break;
            }
        }

        private static Frame PlacementFrame(IIfcObjectPlacement? placement, int depth)
        {
            if (placement is IIfcLocalPlacement local && depth < 50)
            {
                return PlacementFrame(local.PlacementRelTo, depth + 1).Then(Frame.From(local.RelativePlacement));
            }
            return new Frame();
        }

        private static double[] Coords(IIfcCartesianPoint? point) => Pad(point?.Coordinates.ToArray());

        private static double[] Pad(double[]? values)
        {
            var result = new double[3];
            for (int i = 0; i < 3 && values != null && i < values.Length; i++) result[i] = values[i];
            return result;
        }

        private static double[] Normalize(double[]? vector, double[] fallback)
        {
            var v = vector == null || vector.Length == 0 ? fallback : Pad(vector);
            var length = Math.Sqrt(v[0] * v[0] + v[1] * v[1] + v[2] * v[2]);
            return length < 1e-12 ? fallback : new[] { v[0] / length, v[1] / length, v[2] / length };
        }

        private static double[] Cross(double[] a, double[] b) =>
            new[] { a[1] * b[2] - a[2] * b[1], a[2] * b[0] - a[0] * b[2], a[0] * b[1] - a[1] * b[0] };

        /// <summary>
        /// Repère (axes X, Y, Z et origine O) ; Then compose un repère local dans celui-ci.
        /// </summary>
        private sealed class Frame
        {
            public double[] X = { 1, 0, 0 }, Y = { 0, 1, 0 }, Z = { 0, 0, 1 }, O = { 0, 0, 0 };

            public double[] Apply(double x, double y, double z) => new[]
            {
                O[0] + x * X[0] + y * Y[0] + z * Z[0],
                O[1] + x * X[1] + y * Y[1] + z * Z[1],
                O[2] + x * X[2] + y * Y[2] + z * Z[2]
            };

            private double[] Rotate(double[] v) => new[]
            {
                v[0] * X[0] + v[1] * Y[0] + v[2] * Z[0],
                v[0] * X[1] + v[1] * Y[1] + v[2] * Z[1],
                v[0] * X[2] + v[1] * Y[2] + v[2] * Z[2]
            };

            public Frame Then(Frame local) => new Frame
            {
                X = Rotate(local.X),
                Y = Rotate(local.Y),
                Z = Rotate(local.Z),
                O = Apply(local.O[0], local.O[1], local.O[2])
            };

            // IfcAxis2Placement3D (Axis = Z, RefDirection = X) ou IfcAxis2Placement2D
            public static Frame From(IIfcAxis2Placement? placement)
            {
                switch (placement)
                {
                    case IIfcAxis2Placement3D p3:
                        return Build(Coords(p3.Location), p3.RefDirection?.DirectionRatios.ToArray(), p3.Axis?.DirectionRatios.ToArray(), 1);
                    case IIfcAxis2Placement2D p2:
                        return Build(Coords(p2.Location), p2.RefDirection?.DirectionRatios.ToArray(), null, 1);
                    default:
                        return new Frame();
                }
            }

            // IfcCartesianTransformationOperator (Axis1 = X, Axis3 = Z, Scale)
            public static Frame From(IIfcCartesianTransformationOperator? op)
            {
                if (op == null) return new Frame();
                var axis3 = (op as IIfcCartesianTransformationOperator3D)?.Axis3?.DirectionRatios.ToArray();
                return Build(Coords(op.LocalOrigin), op.Axis1?.DirectionRatios.ToArray(), axis3, op.Scale ?? 1);
            }

            private static Frame Build(double[] origin, double[]? refDirection, double[]? axis, double scale)
            {
                var z = Normalize(axis, new[] { 0.0, 0, 1 });
                var r = Normalize(refDirection, new[] { 1.0, 0, 0 });
                var dot = r[0] * z[0] + r[1] * z[1] + r[2] * z[2];
                var x = Normalize(new[] { r[0] - dot * z[0], r[1] - dot * z[1], r[2] - dot * z[2] }, new[] { 1.0, 0, 0 });
                var y = Cross(z, x);
                return new Frame
                {
                    X = x.Select(c => c * scale).ToArray(),
                    Y = y.Select(c => c * scale).ToArray(),
                    Z = z.Select(c => c * scale).ToArray(),
                    O = origin
                };
            }
        }

        // ------------------------------------------------------------------
        // Unités du fichier (IfcUnitAssignment du projet)
        // ------------------------------------------------------------------

        /// <summary>
        /// Facteurs de conversion vers m, m², m³ (IfcSIUnit avec préfixe, IfcConversionBasedUnit).
        /// </summary>
        private sealed class IfcUnits
        {
            public double Length = 1, Area = 1, Volume = 1;

            public IfcUnits(IfcStore model)
            {
                var project = model.Instances.OfType<IIfcProject>().FirstOrDefault();
                foreach (var unit in project?.UnitsInContext?.Units.OfType<IIfcNamedUnit>() ?? Enumerable.Empty<IIfcNamedUnit>())
                {
                    if (unit.UnitType == IfcUnitEnum.LENGTHUNIT) Length = Factor(unit, 1);
                    else if (unit.UnitType == IfcUnitEnum.AREAUNIT) Area = Factor(unit, 1);
                    else if (unit.UnitType == IfcUnitEnum.VOLUMEUNIT) Volume = Factor(unit, 1);
                }
            }

            // Valeur d'une propriété : les mesures de longueur, surface, volume sont converties
            public object? Convert(IIfcValue? value) => value switch
            {
                null => null,
                IfcLengthMeasure or IfcPositiveLengthMeasure => ToDouble(value.Value) * Length,
                IfcAreaMeasure => ToDouble(value.Value) * Area,
                IfcVolumeMeasure => ToDouble(value.Value) * Volume,
                _ => value.Value
            };

            private static double ToDouble(object? value) =>
                value is IConvertible c ? c.ToDouble(CultureInfo.InvariantCulture) : 0;

            /// <summary>Facteur d'une unité nommée ; le préfixe SI s'applique au mètre avant le carré/cube.</summary>
            public static double Factor(IIfcNamedUnit? unit, double fallback, int depth = 0)
            {
                switch (unit)
                {
                    case IIfcSIUnit si:
                        var prefix = si.Prefix switch
                        {
                            IfcSIPrefix.EXA => 1e18, IfcSIPrefix.PETA => 1e15, IfcSIPrefix.TERA => 1e12,
                            IfcSIPrefix.GIGA => 1e9, IfcSIPrefix.MEGA => 1e6, IfcSIPrefix.KILO => 1e3,
                            IfcSIPrefix.HECTO => 1e2, IfcSIPrefix.DECA => 1e1, IfcSIPrefix.DECI => 1e-1,
                            IfcSIPrefix.CENTI => 1e-2, IfcSIPrefix.MILLI => 1e-3, IfcSIPrefix.MICRO => 1e-6,
                            IfcSIPrefix.NANO => 1e-9, IfcSIPrefix.PICO => 1e-12, IfcSIPrefix.FEMTO => 1e-15,
                            IfcSIPrefix.ATTO => 1e-18, _ => 1.0
                        };
                        return si.Name == IfcSIUnitName.SQUARE_METRE ? prefix * prefix
                            : si.Name == IfcSIUnitName.CUBIC_METRE ? prefix * prefix * prefix
                            : prefix;

                    case IIfcConversionBasedUnit converted when depth < 5 && converted.ConversionFactor != null:
                        // ex. pied : IFCMEASUREWITHUNIT(IFCLENGTHMEASURE(0.3048),#metre)
                        return ToDouble(converted.ConversionFactor.ValueComponent?.Value)
                            * Factor(converted.ConversionFactor.UnitComponent as IIfcNamedUnit, 1, depth + 1);

                    default:
                        return fallback;
                }
            }
        }

        private static DateTime ParseIfcDate(string? value)
        {
            return DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date) ? date : default;
        }
    }
}
