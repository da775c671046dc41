// Stand-in (remplacement minimal) du toolkit xBIM : classes d'entités IFC nommées comme dans le schéma
// (GetType().Name sert dans les rapports), seuls les attributs lus par MelriLix.
// Table des positions : ordre des attributs EXPRESS, hérités d'abord ; identique en IFC2X3 et IFC4
// pour tous les attributs lus ici, sauf IfcTask.TaskTime (IFC4 seulement).
//   IfcRoot : GlobalId 0, OwnerHistory 1, Name 2, Description 3 ; IfcObject : ObjectType 4
//   IfcProduct : ObjectPlacement 5, Representation 6
//   IfcDoor/IfcWindow : OverallHeight 8, OverallWidth 9 ; IfcSlab : PredefinedType 8
//   IfcBuildingStorey : Elevation 9 ; IfcSite : RefLatitude 9, RefLongitude 10, RefElevation 11
//   IfcProject : UnitsInContext 8 ; IfcTypeObject : HasPropertySets 5 ; IfcElementType : ElementType 8
//   IfcRel* : objets liés 4 / 5 (IfcRelAssignsToProcess : RelatedObjects 4, RelatingProcess 6)
using System.Collections.Generic;
using System.Linq;
using Xbim.Ifc4.Interfaces;

namespace Xbim.Ifc
{
    // ---------------- Racine, objets, produits ----------------
    internal abstract class IfcRoot : IfcEntity, IIfcRoot
    {
        public string GlobalId => Str(0) ?? "";
        public IIfcOwnerHistory? OwnerHistory => Get<IIfcOwnerHistory>(1);
        public string? Name => Str(2);
        public string? Description => Str(3);
    }

    internal abstract class IfcObjectDefinition : IfcRoot, IIfcObjectDefinition
    {
        public IEnumerable<IIfcRelAssociates> HasAssociations => Inverse<IIfcRelAssociates>(nameof(HasAssociations));
        public IEnumerable<IIfcRelAggregates> Decomposes => Inverse<IIfcRelAggregates>(nameof(Decomposes));
    }

    internal abstract class IfcObject : IfcObjectDefinition, IIfcObject
    {
        public string? ObjectType => Str(4);
        public IEnumerable<IIfcRelDefinesByProperties> IsDefinedBy => Inverse<IIfcRelDefinesByProperties>(nameof(IsDefinedBy));
        public IEnumerable<IIfcRelDefinesByType> IsTypedBy => Inverse<IIfcRelDefinesByType>(nameof(IsTypedBy));
    }

    internal abstract class IfcProduct : IfcObject, IIfcProduct
    {
        public IIfcObjectPlacement? ObjectPlacement => Get<IIfcObjectPlacement>(5);
        public IIfcProductRepresentation? Representation => Get<IIfcProductRepresentation>(6);
    }

    internal abstract class IfcElement : IfcProduct, IIfcElement
    {
        public IEnumerable<IIfcRelContainedInSpatialStructure> ContainedInStructure => Inverse<IIfcRelContainedInSpatialStructure>(nameof(ContainedInStructure));
        public IEnumerable<IIfcRelFillsElement> FillsVoids => Inverse<IIfcRelFillsElement>(nameof(FillsVoids));
    }

    // Éléments de construction (sous-types de IfcBuildingElement en IFC2X3 et IFC4)
    internal abstract class IfcBuildingElement : IfcElement, IIfcBuildingElement { }
    internal class IfcWall : IfcBuildingElement, IIfcWall { }
    internal class IfcWallStandardCase : IfcWall { }
    internal class IfcWallElementedCase : IfcWall { }
    internal class IfcCurtainWall : IfcBuildingElement, IIfcCurtainWall { }
    internal class IfcDoor : IfcBuildingElement, IIfcDoor
    {
        public double? OverallHeight => Num(8);
        public double? OverallWidth => Num(9);
    }
    internal class IfcDoorStandardCase : IfcDoor { }
    internal class IfcWindow : IfcBuildingElement, IIfcWindow
    {
        public double? OverallHeight => Num(8);
        public double? OverallWidth => Num(9);
    }
    internal class IfcWindowStandardCase : IfcWindow { }
    internal class IfcSlab : IfcBuildingElement, IIfcSlab { public IfcSlabTypeEnum? PredefinedType => Enum<IfcSlabTypeEnum>(8); }
    internal class IfcSlabStandardCase : IfcSlab { }
    internal class IfcSlabElementedCase : IfcSlab { }
    internal class IfcColumn : IfcBuildingElement, IIfcColumn { }
    internal class IfcColumnStandardCase : IfcColumn { }
    internal class IfcBeam : IfcBuildingElement, IIfcBeam { }
    internal class IfcBeamStandardCase : IfcBeam { }
    internal class IfcRoof : IfcBuildingElement, IIfcRoof { }
    internal class IfcStair : IfcBuildingElement, IIfcStair { }
    internal class IfcStairFlight : IfcBuildingElement { }
    internal class IfcRailing : IfcBuildingElement, IIfcRailing { }
    internal class IfcBuildingElementProxy : IfcBuildingElement, IIfcBuildingElementProxy { }
    internal class IfcCovering : IfcBuildingElement { }
    internal class IfcMember : IfcBuildingElement { }
    internal class IfcMemberStandardCase : IfcMember { }
    internal class IfcPlate : IfcBuildingElement { }
    internal class IfcPlateStandardCase : IfcPlate { }
    internal class IfcFooting : IfcBuildingElement { }
    internal class IfcPile : IfcBuildingElement { }
    internal class IfcRamp : IfcBuildingElement { }
    internal class IfcRampFlight : IfcBuildingElement { }
    internal class IfcChimney : IfcBuildingElement { }
    internal class IfcShadingDevice : IfcBuildingElement { }

    // Autres éléments lus par catégorie
    internal class IfcFurnishingElement : IfcElement, IIfcFurnishingElement { }
    internal class IfcFurniture : IfcFurnishingElement { }
    internal class IfcSystemFurnitureElement : IfcFurnishingElement { }
    internal class IfcFlowTerminal : IfcElement { }
    internal class IfcFireSuppressionTerminal : IfcFlowTerminal, IIfcFireSuppressionTerminal { }
    internal class IfcAlarm : IfcElement, IIfcAlarm { }

    internal abstract class IfcFeatureElementSubtraction : IfcElement, IIfcFeatureElementSubtraction
    {
        public IIfcRelVoidsElement? VoidsElements => Inverse<IIfcRelVoidsElement>(nameof(VoidsElements)).FirstOrDefault();
    }
    internal class IfcOpeningElement : IfcFeatureElementSubtraction, IIfcOpeningElement { }
    internal class IfcOpeningStandardCase : IfcOpeningElement { }

    // ---------------- Structure spatiale ----------------
    internal abstract class IfcSpatialElement : IfcProduct, IIfcSpatialElement { }
    internal abstract class IfcSpatialStructureElement : IfcSpatialElement { }
    internal class IfcSite : IfcSpatialStructureElement, IIfcSite
    {
        public IfcCompoundPlaneAngleMeasure? RefLatitude => Angle(9);
        public IfcCompoundPlaneAngleMeasure? RefLongitude => Angle(10);
        public double? RefElevation => Num(11);
        private IfcCompoundPlaneAngleMeasure? Angle(int i) => Raw(i) is List<object?> l
            ? new IfcCompoundPlaneAngleMeasure(l.Select(o => (long)(ToDouble(o) ?? 0)))
            : null;
    }
    internal class IfcBuilding : IfcSpatialStructureElement, IIfcBuilding { }
    internal class IfcBuildingStorey : IfcSpatialStructureElement, IIfcBuildingStorey { public double? Elevation => Num(9); }
    internal class IfcSpace : IfcSpatialStructureElement, IIfcSpace { }

    internal class IfcProject : IfcObjectDefinition, IIfcProject
    {
        public IIfcUnitAssignment? UnitsInContext => Get<IIfcUnitAssignment>(8);
    }

    // ---------------- Types (les *TYPE non listés sont lus comme IfcElementType) ----------------
    internal class IfcTypeObject : IfcObjectDefinition, IIfcTypeObject
    {
        public IEnumerable<IIfcPropertySetDefinition> HasPropertySets => Many<IIfcPropertySetDefinition>(5);
    }
    internal class IfcTypeProduct : IfcTypeObject { }
    internal class IfcElementType : IfcTypeProduct, IIfcElementType { public string? ElementType => Str(8); }
    internal class IfcDoorStyle : IfcTypeProduct { }
    internal class IfcWindowStyle : IfcTypeProduct { }

    // ---------------- Relations ----------------
    internal abstract class IfcRelationship : IfcRoot { }

    internal class IfcRelContainedInSpatialStructure : IfcRelationship, IIfcRelContainedInSpatialStructure
    {
        private static readonly (int, string)[] Links = { (4, "ContainedInStructure") };
        internal override (int Arg, string Name)[] InverseLinks => Links;
        public IEnumerable<IIfcProduct> RelatedElements => Many<IIfcProduct>(4);
        public IIfcSpatialElement? RelatingStructure => Get<IIfcSpatialElement>(5);
    }

    internal class IfcRelAggregates : IfcRelationship, IIfcRelAggregates
    {
        private static readonly (int, string)[] Links = { (5, "Decomposes") };
        internal override (int Arg, string Name)[] InverseLinks => Links;
        public IIfcObjectDefinition? RelatingObject => Get<IIfcObjectDefinition>(4);
        public IEnumerable<IIfcObjectDefinition> RelatedObjects => Many<IIfcObjectDefinition>(5);
    }

    internal class IfcRelVoidsElement : IfcRelationship, IIfcRelVoidsElement
    {
        private static readonly (int, string)[] Links = { (5, "VoidsElements") };
        internal override (int Arg, string Name)[] InverseLinks => Links;
        public IIfcElement? RelatingBuildingElement => Get<IIfcElement>(4);
        public IIfcFeatureElementSubtraction? RelatedOpeningElement => Get<IIfcFeatureElementSubtraction>(5);
    }

    internal class IfcRelFillsElement : IfcRelationship, IIfcRelFillsElement
    {
        private static readonly (int, string)[] Links = { (5, "FillsVoids") };
        internal override (int Arg, string Name)[] InverseLinks => Links;
        public IIfcOpeningElement? RelatingOpeningElement => Get<IIfcOpeningElement>(4);
        public IIfcElement? RelatedBuildingElement => Get<IIfcElement>(5);
    }

    internal class IfcRelDefinesByProperties : IfcRelationship, IIfcRelDefinesByProperties
    {
        private static readonly (int, string)[] Links = { (4, "IsDefinedBy") };
        internal override (int Arg, string Name)[] InverseLinks => Links;
        public IIfcPropertySetDefinitionSelect? RelatingPropertyDefinition => Get<IIfcPropertySetDefinitionSelect>(5);
    }

    internal class IfcRelDefinesByType : IfcRelationship, IIfcRelDefinesByType
    {
        private static readonly (int, string)[] Links = { (4, "IsTypedBy") };
        internal override (int Arg, string Name)[] InverseLinks => Links;
        public IIfcTypeObject? RelatingType => Get<IIfcTypeObject>(5);
    }

    internal abstract class IfcRelAssociates : IfcRelationship, IIfcRelAssociates
    {
        private static readonly (int, string)[] Links = { (4, "HasAssociations") };
        internal override (int Arg, string Name)[] InverseLinks => Links;
        public IEnumerable<IIfcObjectDefinition> RelatedObjects => Many<IIfcObjectDefinition>(4);
    }
    internal class IfcRelAssociatesClassification : IfcRelAssociates, IIfcRelAssociatesClassification { }
    internal class IfcRelAssociatesMaterial : IfcRelAssociates, IIfcRelAssociatesMaterial
    {
        public IIfcMaterialSelect? RelatingMaterial => Get<IIfcMaterialSelect>(5);
    }

    internal class IfcRelAssignsToProcess : IfcRelationship, IIfcRelAssignsToProcess
    {
        private static readonly (int, string)[] Links = { (6, "OperatesOn") };
        internal override (int Arg, string Name)[] InverseLinks => Links;
        public IEnumerable<IIfcObjectDefinition> RelatedObjects => Many<IIfcObjectDefinition>(4);
    }

    // ---------------- Propriétés et quantités ----------------
    internal abstract class IfcPropertySetDefinition : IfcRoot, IIfcPropertySetDefinition
    {
        public IEnumerable<IIfcPropertySetDefinition> PropertySetDefinitions => new[] { this };
    }
    internal class IfcPropertySet : IfcPropertySetDefinition, IIfcPropertySet
    {
        public IEnumerable<IIfcProperty> HasProperties => Many<IIfcProperty>(4);
    }
    internal class IfcElementQuantity : IfcPropertySetDefinition, IIfcElementQuantity
    {
        public IEnumerable<IIfcPhysicalQuantity> Quantities => Many<IIfcPhysicalQuantity>(5);
    }

    internal abstract class IfcProperty : IfcEntity, IIfcProperty { public string Name => Str(0) ?? ""; }
    internal class IfcPropertySingleValue : IfcProperty, IIfcPropertySingleValue { public IIfcValue? NominalValue => Get<IIfcValue>(2); }
    internal class IfcPropertyEnumeratedValue : IfcProperty, IIfcPropertyEnumeratedValue { public IEnumerable<IIfcValue> EnumerationValues => Many<IIfcValue>(2); }

    internal abstract class IfcPhysicalSimpleQuantity : IfcEntity, IIfcPhysicalSimpleQuantity
    {
        public string Name => Str(0) ?? "";
        public IIfcNamedUnit? Unit => Get<IIfcNamedUnit>(2);
        protected double Value => Num(3) ?? 0;
    }
    internal class IfcQuantityLength : IfcPhysicalSimpleQuantity, IIfcQuantityLength { public double LengthValue => Value; }
    internal class IfcQuantityArea : IfcPhysicalSimpleQuantity, IIfcQuantityArea { public double AreaValue => Value; }
    internal class IfcQuantityVolume : IfcPhysicalSimpleQuantity, IIfcQuantityVolume { public double VolumeValue => Value; }
    internal class IfcQuantityCount : IfcPhysicalSimpleQuantity, IIfcQuantityCount { public double CountValue => Value; }
    internal class IfcQuantityWeight : IfcPhysicalSimpleQuantity, IIfcQuantityWeight { public double WeightValue => Value; }

    // ---------------- Unités ----------------
    internal class IfcUnitAssignment : IfcEntity, IIfcUnitAssignment { public IEnumerable<IIfcUnit> Units => Many<IIfcUnit>(0); }
    internal abstract class IfcNamedUnit : IfcEntity, IIfcNamedUnit { public IfcUnitEnum? UnitType => Enum<IfcUnitEnum>(1); }
    internal class IfcSIUnit : IfcNamedUnit, IIfcSIUnit
    {
        public IfcSIPrefix? Prefix => Enum<IfcSIPrefix>(2);
        public IfcSIUnitName? Name => Enum<IfcSIUnitName>(3);
    }
    internal class IfcConversionBasedUnit : IfcNamedUnit, IIfcConversionBasedUnit
    {
        public string? Name => Str(2);
        public IIfcMeasureWithUnit? ConversionFactor => Get<IIfcMeasureWithUnit>(3);
    }
    internal class IfcConversionBasedUnitWithOffset : IfcConversionBasedUnit { }
    internal class IfcDerivedUnit : IfcEntity, IIfcUnit { }
    internal class IfcMonetaryUnit : IfcEntity, IIfcUnit { }
    internal class IfcMeasureWithUnit : IfcEntity, IIfcMeasureWithUnit
    {
        public IIfcValue? ValueComponent => Get<IIfcValue>(0);
        public IIfcUnit? UnitComponent => Get<IIfcUnit>(1);
    }

    // ---------------- Historique, application ----------------
    internal class IfcOwnerHistory : IfcEntity, IIfcOwnerHistory
    {
        public IIfcPersonAndOrganization? OwningUser => Get<IIfcPersonAndOrganization>(0);
        public IIfcApplication? OwningApplication => Get<IIfcApplication>(1);
    }
    internal class IfcPersonAndOrganization : IfcEntity, IIfcPersonAndOrganization
    {
        public IIfcPerson? ThePerson => Get<IIfcPerson>(0);
        public IIfcOrganization? TheOrganization => Get<IIfcOrganization>(1);
    }
    internal class IfcPerson : IfcEntity, IIfcPerson { }
    internal class IfcOrganization : IfcEntity, IIfcOrganization { }
    internal class IfcApplication : IfcEntity, IIfcApplication { public string? ApplicationFullName => Str(2); }

    // ---------------- Placement et géométrie ----------------
    internal class IfcCartesianPoint : IfcEntity, IIfcCartesianPoint { public IEnumerable<double> Coordinates => Nums(0); }
    internal class IfcDirection : IfcEntity, IIfcDirection { public IEnumerable<double> DirectionRatios => Nums(0); }
    internal class IfcLocalPlacement : IfcEntity, IIfcLocalPlacement
    {
        public IIfcObjectPlacement? PlacementRelTo => Get<IIfcObjectPlacement>(0);
        public IIfcAxis2Placement? RelativePlacement => Get<IIfcAxis2Placement>(1);
    }
    internal class IfcAxis2Placement3D : IfcEntity, IIfcAxis2Placement3D
    {
        public IIfcCartesianPoint? Location => Get<IIfcCartesianPoint>(0);
        public IIfcDirection? Axis => Get<IIfcDirection>(1);
        public IIfcDirection? RefDirection => Get<IIfcDirection>(2);
    }
    internal class IfcAxis2Placement2D : IfcEntity, IIfcAxis2Placement2D
    {
        public IIfcCartesianPoint? Location => Get<IIfcCartesianPoint>(0);
        public IIfcDirection? RefDirection => Get<IIfcDirection>(1);
    }
    internal class IfcProductDefinitionShape : IfcEntity, IIfcProductRepresentation
    {
        public IEnumerable<IIfcRepresentation> Representations => Many<IIfcRepresentation>(2);
    }
    internal class IfcShapeRepresentation : IfcEntity, IIfcRepresentation
    {
        public string? RepresentationIdentifier => Str(1);
        public IEnumerable<IIfcRepresentationItem> Items => Many<IIfcRepresentationItem>(3);
    }
    internal class IfcGeometricRepresentationContext : IfcEntity, IIfcGeometricRepresentationContext
    {
        public string? ContextType => Str(1);
        public virtual IIfcDirection? TrueNorth => Get<IIfcDirection>(5);
    }
    internal class IfcGeometricRepresentationSubContext : IfcGeometricRepresentationContext
    {
        // Attribut dérivé (*) : celui du contexte parent (ParentContext en 7e position)
        public override IIfcDirection? TrueNorth => Get<IIfcGeometricRepresentationContext>(6)?.TrueNorth;
    }
    internal class IfcExtrudedAreaSolid : IfcEntity, IIfcExtrudedAreaSolid
    {
        public IIfcProfileDef? SweptArea => Get<IIfcProfileDef>(0);
        public IIfcAxis2Placement3D? Position => Get<IIfcAxis2Placement3D>(1);
        public IIfcDirection? ExtrudedDirection => Get<IIfcDirection>(2);
        public double Depth => Num(3) ?? 0;
    }
    internal class IfcRectangleProfileDef : IfcEntity, IIfcRectangleProfileDef
    {
        public IIfcAxis2Placement2D? Position => Get<IIfcAxis2Placement2D>(2);
        public double XDim => Num(3) ?? 0;
        public double YDim => Num(4) ?? 0;
    }
    internal class IfcRectangleHollowProfileDef : IfcRectangleProfileDef { }
    internal class IfcCircleProfileDef : IfcEntity, IIfcCircleProfileDef
    {
        public IIfcAxis2Placement2D? Position => Get<IIfcAxis2Placement2D>(2);
        public double Radius => Num(3) ?? 0;
    }
    internal class IfcCircleHollowProfileDef : IfcCircleProfileDef { }
    internal class IfcArbitraryClosedProfileDef : IfcEntity, IIfcArbitraryClosedProfileDef { public IIfcCurve? OuterCurve => Get<IIfcCurve>(2); }
    internal class IfcPolyline : IfcEntity, IIfcPolyline { public IEnumerable<IIfcCartesianPoint> Points => Many<IIfcCartesianPoint>(0); }
    internal class IfcIndexedPolyCurve : IfcEntity, IIfcIndexedPolyCurve { public IIfcCartesianPointList? Points => Get<IIfcCartesianPointList>(0); }
    internal class IfcCartesianPointList2D : IfcEntity, IIfcCartesianPointList2D
    {
        public IEnumerable<IEnumerable<double>> CoordList => Raw(0) is List<object?> l
            ? l.OfType<List<object?>>().Select(p => p.Select(ToDouble).Select(d => d ?? 0).ToList()).ToList()
            : Enumerable.Empty<IEnumerable<double>>();
    }
    internal class IfcBoundingBox : IfcEntity, IIfcBoundingBox
    {
        public IIfcCartesianPoint? Corner => Get<IIfcCartesianPoint>(0);
        public double XDim => Num(1) ?? 0;
        public double YDim => Num(2) ?? 0;
        public double ZDim => Num(3) ?? 0;
    }
    internal class IfcBooleanResult : IfcEntity, IIfcBooleanResult { public IIfcRepresentationItem? FirstOperand => Get<IIfcRepresentationItem>(1); }
    internal class IfcBooleanClippingResult : IfcBooleanResult { }
    internal class IfcMappedItem : IfcEntity, IIfcMappedItem
    {
        public IIfcRepresentationMap? MappingSource => Get<IIfcRepresentationMap>(0);
        public IIfcCartesianTransformationOperator? MappingTarget => Get<IIfcCartesianTransformationOperator>(1);
    }
    internal class IfcRepresentationMap : IfcEntity, IIfcRepresentationMap
    {
        public IIfcAxis2Placement? MappingOrigin => Get<IIfcAxis2Placement>(0);
        public IIfcRepresentation? MappedRepresentation => Get<IIfcRepresentation>(1);
    }
    internal class IfcCartesianTransformationOperator3D : IfcEntity, IIfcCartesianTransformationOperator3D
    {
        public IIfcDirection? Axis1 => Get<IIfcDirection>(0);
        public IIfcDirection? Axis2 => Get<IIfcDirection>(1);
        public IIfcCartesianPoint? LocalOrigin => Get<IIfcCartesianPoint>(2);
        public double? Scale => Num(3);
        public IIfcDirection? Axis3 => Get<IIfcDirection>(4);
    }
    internal class IfcCartesianTransformationOperator3DnonUniform : IfcCartesianTransformationOperator3D { }

    // ---------------- Géoréférencement, classification ----------------
    internal class IfcMapConversion : IfcEntity, IIfcMapConversion
    {
        public double Eastings => Num(2) ?? 0;
        public double Northings => Num(3) ?? 0;
    }
    internal class IfcProjectedCRS : IfcEntity, IIfcProjectedCRS { }
    internal class IfcClassification : IfcEntity, IIfcClassification { public string? Name => Str(3); }
    internal class IfcClassificationReference : IfcEntity, IIfcClassificationReference { }

    // ---------------- Matériaux ----------------
    internal class IfcMaterial : IfcEntity, IIfcMaterial { public string? Name => Str(0); }
    internal class IfcMaterialLayer : IfcEntity, IIfcMaterialLayer
    {
        public IIfcMaterial? Material => Get<IIfcMaterial>(0);
        public double LayerThickness => Num(1) ?? 0;
    }
    internal class IfcMaterialLayerWithOffsets : IfcMaterialLayer { }
    internal class IfcMaterialLayerSet : IfcEntity, IIfcMaterialLayerSet { public IEnumerable<IIfcMaterialLayer> MaterialLayers => Many<IIfcMaterialLayer>(0); }
    internal class IfcMaterialLayerSetUsage : IfcEntity, IIfcMaterialLayerSetUsage { public IIfcMaterialLayerSet? ForLayerSet => Get<IIfcMaterialLayerSet>(0); }
    internal class IfcMaterialList : IfcEntity, IIfcMaterialList { public IEnumerable<IIfcMaterial> Materials => Many<IIfcMaterial>(0); }
    internal class IfcMaterialConstituentSet : IfcEntity, IIfcMaterialConstituentSet { public IEnumerable<IIfcMaterialConstituent> MaterialConstituents => Many<IIfcMaterialConstituent>(2); }
    internal class IfcMaterialConstituent : IfcEntity, IIfcMaterialConstituent { public IIfcMaterial? Material => Get<IIfcMaterial>(2); }
    internal class IfcMaterialProfileSetUsage : IfcEntity, IIfcMaterialProfileSetUsage { public IIfcMaterialProfileSet? ForProfileSet => Get<IIfcMaterialProfileSet>(0); }
    internal class IfcMaterialProfileSet : IfcEntity, IIfcMaterialProfileSet { public IEnumerable<IIfcMaterialProfile> MaterialProfiles => Many<IIfcMaterialProfile>(2); }
    internal class IfcMaterialProfile : IfcEntity, IIfcMaterialProfile { public IIfcMaterial? Material => Get<IIfcMaterial>(2); }

    // ---------------- Planning ----------------
    internal class IfcWorkSchedule : IfcRoot, IIfcWorkSchedule { }
    internal class IfcTask : IfcRoot, IIfcTask
    {
        public IEnumerable<IIfcRelAssignsToProcess> OperatesOn => Inverse<IIfcRelAssignsToProcess>(nameof(OperatesOn));
        // IFC4 : TaskTime en 12e position ; IFC2X3 n'a pas cet attribut
        public IIfcTaskTime? TaskTime => IsIfc2X3 ? null : Get<IIfcTaskTime>(11);
    }
    internal class IfcTaskTime : IfcEntity, IIfcTaskTime
    {
        public string? ScheduleStart => Str(5);
        public string? ScheduleFinish => Str(6);
    }
}
