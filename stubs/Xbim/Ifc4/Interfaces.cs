// Stand-in (remplacement minimal) du toolkit xBIM (Xbim.Ifc4.Interfaces) : seules les interfaces et
// les membres appelés par MelriLix (IfcValidator, IfcExtractor), valables pour IFC2X3 et IFC4.
// Les attributs se lisent par position dans les classes de Xbim.Ifc (IfcEntities.cs).
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Xbim.Common;

namespace Xbim.Ifc4.Interfaces
{
    // ---------------- Racine, objets, produits ----------------
    public interface IIfcRoot : IPersistEntity
    {
        string GlobalId { get; }
        IIfcOwnerHistory? OwnerHistory { get; }
        string? Name { get; }
        string? Description { get; }
    }

    public interface IIfcObjectDefinition : IIfcRoot
    {
        IEnumerable<IIfcRelAssociates> HasAssociations { get; }
        IEnumerable<IIfcRelAggregates> Decomposes { get; }
    }

    public interface IIfcObject : IIfcObjectDefinition
    {
        string? ObjectType { get; }
        IEnumerable<IIfcRelDefinesByProperties> IsDefinedBy { get; }
        IEnumerable<IIfcRelDefinesByType> IsTypedBy { get; }
    }

    public interface IIfcProduct : IIfcObject
    {
        IIfcObjectPlacement? ObjectPlacement { get; }
        IIfcProductRepresentation? Representation { get; }
    }

    public interface IIfcElement : IIfcProduct
    {
        IEnumerable<IIfcRelContainedInSpatialStructure> ContainedInStructure { get; }
        IEnumerable<IIfcRelFillsElement> FillsVoids { get; }
    }

    public interface IIfcBuildingElement : IIfcElement { }
    public interface IIfcWall : IIfcBuildingElement { }
    public interface IIfcCurtainWall : IIfcBuildingElement { }
    public interface IIfcDoor : IIfcBuildingElement { double? OverallHeight { get; } double? OverallWidth { get; } }
    public interface IIfcWindow : IIfcBuildingElement { double? OverallHeight { get; } double? OverallWidth { get; } }
    public interface IIfcSlab : IIfcBuildingElement { IfcSlabTypeEnum? PredefinedType { get; } }
    public interface IIfcColumn : IIfcBuildingElement { }
    public interface IIfcBeam : IIfcBuildingElement { }
    public interface IIfcRoof : IIfcBuildingElement { }
    public interface IIfcStair : IIfcBuildingElement { }
    public interface IIfcRailing : IIfcBuildingElement { }
    public interface IIfcBuildingElementProxy : IIfcBuildingElement { }
    public interface IIfcFurnishingElement : IIfcElement { }
    public interface IIfcFireSuppressionTerminal : IIfcElement { }
    public interface IIfcAlarm : IIfcElement { }

    public interface IIfcFeatureElementSubtraction : IIfcElement
    {
        IIfcRelVoidsElement? VoidsElements { get; }
    }

    public interface IIfcOpeningElement : IIfcFeatureElementSubtraction { }

    // ---------------- Structure spatiale ----------------
    public interface IIfcSpatialElement : IIfcProduct { }

    public interface IIfcSite : IIfcSpatialElement
    {
        IfcCompoundPlaneAngleMeasure? RefLatitude { get; }
        IfcCompoundPlaneAngleMeasure? RefLongitude { get; }
        double? RefElevation { get; }
    }

    public interface IIfcBuilding : IIfcSpatialElement { }
    public interface IIfcBuildingStorey : IIfcSpatialElement { double? Elevation { get; } }
    public interface IIfcSpace : IIfcSpatialElement { }

    public interface IIfcProject : IIfcObjectDefinition { IIfcUnitAssignment? UnitsInContext { get; } }

    // ---------------- Types ----------------
    public interface IIfcTypeObject : IIfcObjectDefinition
    {
        IEnumerable<IIfcPropertySetDefinition> HasPropertySets { get; }
    }

    public interface IIfcElementType : IIfcTypeObject { string? ElementType { get; } }

    // ---------------- Relations ----------------
    public interface IIfcRelContainedInSpatialStructure : IIfcRoot
    {
        IEnumerable<IIfcProduct> RelatedElements { get; }
        IIfcSpatialElement? RelatingStructure { get; }
    }

    public interface IIfcRelAggregates : IIfcRoot
    {
        IIfcObjectDefinition? RelatingObject { get; }
        IEnumerable<IIfcObjectDefinition> RelatedObjects { get; }
    }

    public interface IIfcRelVoidsElement : IIfcRoot
    {
        IIfcElement? RelatingBuildingElement { get; }
        IIfcFeatureElementSubtraction? RelatedOpeningElement { get; }
    }

    public interface IIfcRelFillsElement : IIfcRoot
    {
        IIfcOpeningElement? RelatingOpeningElement { get; }
        IIfcElement? RelatedBuildingElement { get; }
    }

    public interface IIfcRelDefinesByProperties : IIfcRoot
    {
        IIfcPropertySetDefinitionSelect? RelatingPropertyDefinition { get; }
    }

    public interface IIfcRelDefinesByType : IIfcRoot { IIfcTypeObject? RelatingType { get; } }

    public interface IIfcRelAssociates : IIfcRoot
    {
        IEnumerable<IIfcObjectDefinition> RelatedObjects { get; }
    }

    public interface IIfcRelAssociatesClassification : IIfcRelAssociates { }
    public interface IIfcRelAssociatesMaterial : IIfcRelAssociates { IIfcMaterialSelect? RelatingMaterial { get; } }

    public interface IIfcRelAssignsToProcess : IIfcRoot { IEnumerable<IIfcObjectDefinition> RelatedObjects { get; } }

    // ---------------- Propriétés et quantités ----------------
    public interface IIfcPropertySetDefinitionSelect
    {
        IEnumerable<IIfcPropertySetDefinition> PropertySetDefinitions { get; }
    }

    public interface IIfcPropertySetDefinition : IIfcRoot, IIfcPropertySetDefinitionSelect { }
    public interface IIfcPropertySet : IIfcPropertySetDefinition { IEnumerable<IIfcProperty> HasProperties { get; } }
    public interface IIfcElementQuantity : IIfcPropertySetDefinition { IEnumerable<IIfcPhysicalQuantity> Quantities { get; } }

    public interface IIfcProperty : IPersistEntity { string Name { get; } }
    public interface IIfcPropertySingleValue : IIfcProperty { IIfcValue? NominalValue { get; } }
    public interface IIfcPropertyEnumeratedValue : IIfcProperty { IEnumerable<IIfcValue> EnumerationValues { get; } }

    public interface IIfcPhysicalQuantity : IPersistEntity { string Name { get; } }
    public interface IIfcPhysicalSimpleQuantity : IIfcPhysicalQuantity { IIfcNamedUnit? Unit { get; } }
    public interface IIfcQuantityLength : IIfcPhysicalSimpleQuantity { double LengthValue { get; } }
    public interface IIfcQuantityArea : IIfcPhysicalSimpleQuantity { double AreaValue { get; } }
    public interface IIfcQuantityVolume : IIfcPhysicalSimpleQuantity { double VolumeValue { get; } }
    public interface IIfcQuantityCount : IIfcPhysicalSimpleQuantity { double CountValue { get; } }
    public interface IIfcQuantityWeight : IIfcPhysicalSimpleQuantity { double WeightValue { get; } }

    /// <summary>Valeur typée (IFCLABEL('x'), IFCBOOLEAN(.T.), IFCLENGTHMEASURE(2.5)...) ; Value = string, bool, long ou double.</summary>
    public interface IIfcValue { object? Value { get; } }

    // Mesures dont la valeur dépend des unités du fichier (les autres types restent génériques)
    public sealed class IfcLengthMeasure : IIfcValue { public object? Value { get; } internal IfcLengthMeasure(object? v) { Value = v; } public override string ToString() => $"{Value}"; }
    public sealed class IfcPositiveLengthMeasure : IIfcValue { public object? Value { get; } internal IfcPositiveLengthMeasure(object? v) { Value = v; } public override string ToString() => $"{Value}"; }
    public sealed class IfcAreaMeasure : IIfcValue { public object? Value { get; } internal IfcAreaMeasure(object? v) { Value = v; } public override string ToString() => $"{Value}"; }
    public sealed class IfcVolumeMeasure : IIfcValue { public object? Value { get; } internal IfcVolumeMeasure(object? v) { Value = v; } public override string ToString() => $"{Value}"; }

    /// <summary>Angle composé (degrés, minutes, secondes, millionièmes de seconde) de IfcSite.RefLatitude/RefLongitude.</summary>
    public readonly struct IfcCompoundPlaneAngleMeasure : IEnumerable<long>
    {
        private readonly long[] _components;
        internal IfcCompoundPlaneAngleMeasure(IEnumerable<long> components) { _components = components.ToArray(); }
        public IEnumerator<long> GetEnumerator() => ((IEnumerable<long>)(_components ?? new long[0])).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    // ---------------- Unités ----------------
    public interface IIfcUnitAssignment : IPersistEntity { IEnumerable<IIfcUnit> Units { get; } }
    public interface IIfcUnit : IPersistEntity { }
    public interface IIfcNamedUnit : IIfcUnit { IfcUnitEnum? UnitType { get; } }
    public interface IIfcSIUnit : IIfcNamedUnit { IfcSIPrefix? Prefix { get; } IfcSIUnitName? Name { get; } }
    public interface IIfcConversionBasedUnit : IIfcNamedUnit { string? Name { get; } IIfcMeasureWithUnit? ConversionFactor { get; } }
    public interface IIfcMeasureWithUnit : IPersistEntity { IIfcValue? ValueComponent { get; } IIfcUnit? UnitComponent { get; } }

    public enum IfcUnitEnum
    {
        ABSORBEDDOSEUNIT, AMOUNTOFSUBSTANCEUNIT, AREAUNIT, DOSEEQUIVALENTUNIT, ELECTRICCAPACITANCEUNIT,
        ELECTRICCHARGEUNIT, ELECTRICCONDUCTANCEUNIT, ELECTRICCURRENTUNIT, ELECTRICRESISTANCEUNIT,
        ELECTRICVOLTAGEUNIT, ENERGYUNIT, FORCEUNIT, FREQUENCYUNIT, ILLUMINANCEUNIT, INDUCTANCEUNIT,
        LENGTHUNIT, LUMINOUSFLUXUNIT, LUMINOUSINTENSITYUNIT, MAGNETICFLUXDENSITYUNIT, MAGNETICFLUXUNIT,
        MASSUNIT, PLANEANGLEUNIT, POWERUNIT, PRESSUREUNIT, RADIOACTIVITYUNIT, SOLIDANGLEUNIT,
        THERMODYNAMICTEMPERATUREUNIT, TIMEUNIT, VOLUMEUNIT, USERDEFINED
    }

    public enum IfcSIPrefix { EXA, PETA, TERA, GIGA, MEGA, KILO, HECTO, DECA, DECI, CENTI, MILLI, MICRO, NANO, PICO, FEMTO, ATTO }

    public enum IfcSIUnitName
    {
        AMPERE, BECQUEREL, CANDELA, COULOMB, CUBIC_METRE, DEGREE_CELSIUS, FARAD, GRAM, GRAY, HENRY, HERTZ,
        JOULE, KELVIN, LUMEN, LUX, METRE, MOLE, NEWTON, OHM, PASCAL, RADIAN, SECOND, SIEMENS, SIEVERT,
        SQUARE_METRE, STERADIAN, TESLA, VOLT, WATT, WEBER
    }

    public enum IfcSlabTypeEnum { FLOOR, ROOF, LANDING, BASESLAB, USERDEFINED, NOTDEFINED }

    // ---------------- Historique, application ----------------
    public interface IIfcOwnerHistory : IPersistEntity
    {
        IIfcPersonAndOrganization? OwningUser { get; }
        IIfcApplication? OwningApplication { get; }
    }

    public interface IIfcPersonAndOrganization : IPersistEntity
    {
        IIfcPerson? ThePerson { get; }
        IIfcOrganization? TheOrganization { get; }
    }

    public interface IIfcPerson : IPersistEntity { }
    public interface IIfcOrganization : IPersistEntity { }
    public interface IIfcApplication : IPersistEntity { string? ApplicationFullName { get; } }

    // ---------------- Placement et géométrie ----------------
    public interface IIfcRepresentationItem : IPersistEntity { }
    public interface IIfcCartesianPoint : IIfcRepresentationItem { IEnumerable<double> Coordinates { get; } }
    public interface IIfcDirection : IIfcRepresentationItem { IEnumerable<double> DirectionRatios { get; } }

    public interface IIfcObjectPlacement : IPersistEntity { }
    public interface IIfcLocalPlacement : IIfcObjectPlacement
    {
        IIfcObjectPlacement? PlacementRelTo { get; }
        IIfcAxis2Placement? RelativePlacement { get; }
    }

    public interface IIfcAxis2Placement : IPersistEntity { }
    public interface IIfcAxis2Placement3D : IIfcAxis2Placement
    {
        IIfcCartesianPoint? Location { get; }
        IIfcDirection? Axis { get; }
        IIfcDirection? RefDirection { get; }
    }
    public interface IIfcAxis2Placement2D : IIfcAxis2Placement { IIfcCartesianPoint? Location { get; } IIfcDirection? RefDirection { get; } }

    public interface IIfcProductRepresentation : IPersistEntity { IEnumerable<IIfcRepresentation> Representations { get; } }

    public interface IIfcRepresentation : IPersistEntity
    {
        string? RepresentationIdentifier { get; }
        IEnumerable<IIfcRepresentationItem> Items { get; }
    }

    public interface IIfcGeometricRepresentationContext : IPersistEntity
    {
        string? ContextType { get; }
        IIfcDirection? TrueNorth { get; }
    }

    public interface IIfcExtrudedAreaSolid : IIfcRepresentationItem
    {
        IIfcProfileDef? SweptArea { get; }
        IIfcAxis2Placement3D? Position { get; }
        IIfcDirection? ExtrudedDirection { get; }
        double Depth { get; }
    }

    public interface IIfcProfileDef : IPersistEntity { }
    public interface IIfcRectangleProfileDef : IIfcProfileDef { IIfcAxis2Placement2D? Position { get; } double XDim { get; } double YDim { get; } }
    public interface IIfcCircleProfileDef : IIfcProfileDef { IIfcAxis2Placement2D? Position { get; } double Radius { get; } }
    public interface IIfcArbitraryClosedProfileDef : IIfcProfileDef { IIfcCurve? OuterCurve { get; } }
    public interface IIfcCurve : IIfcRepresentationItem { }
    public interface IIfcPolyline : IIfcCurve { IEnumerable<IIfcCartesianPoint> Points { get; } }
    public interface IIfcIndexedPolyCurve : IIfcCurve { IIfcCartesianPointList? Points { get; } }
    public interface IIfcCartesianPointList : IIfcRepresentationItem { }
    public interface IIfcCartesianPointList2D : IIfcCartesianPointList { IEnumerable<IEnumerable<double>> CoordList { get; } }

    public interface IIfcBoundingBox : IIfcRepresentationItem
    {
        IIfcCartesianPoint? Corner { get; }
        double XDim { get; }
        double YDim { get; }
        double ZDim { get; }
    }

    public interface IIfcBooleanResult : IIfcRepresentationItem { IIfcRepresentationItem? FirstOperand { get; } }

    public interface IIfcMappedItem : IIfcRepresentationItem
    {
        IIfcRepresentationMap? MappingSource { get; }
        IIfcCartesianTransformationOperator? MappingTarget { get; }
    }

    public interface IIfcRepresentationMap : IPersistEntity
    {
        IIfcAxis2Placement? MappingOrigin { get; }
        IIfcRepresentation? MappedRepresentation { get; }
    }

    public interface IIfcCartesianTransformationOperator : IIfcRepresentationItem
    {
        IIfcDirection? Axis1 { get; }
        IIfcDirection? Axis2 { get; }
        IIfcCartesianPoint? LocalOrigin { get; }
        double? Scale { get; }
    }

    public interface IIfcCartesianTransformationOperator3D : IIfcCartesianTransformationOperator { IIfcDirection? Axis3 { get; } }

    // ---------------- Géoréférencement ----------------
    public interface IIfcMapConversion : IPersistEntity { double Eastings { get; } double Northings { get; } }
    public interface IIfcProjectedCRS : IPersistEntity { }

    // ---------------- Classification ----------------
    public interface IIfcClassification : IPersistEntity { string? Name { get; } }
    public interface IIfcClassificationReference : IPersistEntity { }

    // ---------------- Matériaux ----------------
    public interface IIfcMaterialSelect : IPersistEntity { }
    public interface IIfcMaterial : IIfcMaterialSelect { string? Name { get; } }
    public interface IIfcMaterialLayer : IIfcMaterialSelect { IIfcMaterial? Material { get; } double LayerThickness { get; } }
    public interface IIfcMaterialLayerSet : IIfcMaterialSelect { IEnumerable<IIfcMaterialLayer> MaterialLayers { get; } }
    public interface IIfcMaterialLayerSetUsage : IIfcMaterialSelect { IIfcMaterialLayerSet? ForLayerSet { get; } }
    public interface IIfcMaterialList : IIfcMaterialSelect { IEnumerable<IIfcMaterial> Materials { get; } }
    public interface IIfcMaterialConstituentSet : IIfcMaterialSelect { IEnumerable<IIfcMaterialConstituent> MaterialConstituents { get; } }
    public interface IIfcMaterialConstituent : IIfcMaterialSelect { IIfcMaterial? Material { get; } }
    public interface IIfcMaterialProfileSetUsage : IIfcMaterialSelect { IIfcMaterialProfileSet? ForProfileSet { get; } }
    public interface IIfcMaterialProfileSet : IIfcMaterialSelect { IEnumerable<IIfcMaterialProfile> MaterialProfiles { get; } }
    public interface IIfcMaterialProfile : IIfcMaterialSelect { IIfcMaterial? Material { get; } }

    // ---------------- Planning (IFC4) ----------------
    public interface IIfcWorkSchedule : IIfcRoot { }
    public interface IIfcTask : IIfcRoot
    {
        IEnumerable<IIfcRelAssignsToProcess> OperatesOn { get; }
        IIfcTaskTime? TaskTime { get; }
    }
    public interface IIfcTaskTime : IPersistEntity { string? ScheduleStart { get; } string? ScheduleFinish { get; } }
}
