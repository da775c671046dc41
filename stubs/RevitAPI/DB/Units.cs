// Stand-in (remplacement minimal) de l'API Revit (Autodesk.Revit.DB) : seuls les membres appelés par MelriLix.
// Revit stocke les longueurs en pieds ; la conversion ci-dessous est réelle (1 pi = 0,3048 m).
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB;

/// <summary>Identifiant d'unité, comparé par valeur.</summary>
public class ForgeTypeId : IEquatable<ForgeTypeId>
{
    public ForgeTypeId(string typeId)
    {
        TypeId = typeId ?? "";
    }

    public string TypeId { get; }

    public bool Empty() => TypeId.Length == 0;

    public bool Equals(ForgeTypeId? other) => other is not null && other.TypeId == TypeId;

    public override bool Equals(object? obj) => Equals(obj as ForgeTypeId);

    public override int GetHashCode() => TypeId.GetHashCode();

    public override string ToString() => TypeId;
}

public static class UnitTypeId
{
    public static ForgeTypeId Feet { get; } = new("feet");
    public static ForgeTypeId Meters { get; } = new("meters");
    public static ForgeTypeId Centimeters { get; } = new("centimeters");
    public static ForgeTypeId Millimeters { get; } = new("millimeters");
    public static ForgeTypeId Decimeters { get; } = new("decimeters");
    public static ForgeTypeId MetersCentimeters { get; } = new("metersCentimeters");
    public static ForgeTypeId Inches { get; } = new("inches");
    public static ForgeTypeId FractionalInches { get; } = new("fractionalInches");
    public static ForgeTypeId FeetFractionalInches { get; } = new("feetFractionalInches");
    public static ForgeTypeId SquareFeet { get; } = new("squareFeet");
    public static ForgeTypeId SquareMeters { get; } = new("squareMeters");
    public static ForgeTypeId CubicFeet { get; } = new("cubicFeet");
    public static ForgeTypeId CubicMeters { get; } = new("cubicMeters");
}

public static class UnitUtils
{
    private const double MetersPerFoot = 0.3048;

    // Facteur : valeur dans l'unité = valeur interne (pieds, pi², pi³) × facteur
    private static readonly Dictionary<ForgeTypeId, double> Factors = new()
    {
        [UnitTypeId.Feet] = 1.0,
        [UnitTypeId.Meters] = MetersPerFoot,
        [UnitTypeId.Centimeters] = MetersPerFoot * 100.0,
        [UnitTypeId.Millimeters] = MetersPerFoot * 1000.0,
        [UnitTypeId.SquareFeet] = 1.0,
        [UnitTypeId.SquareMeters] = MetersPerFoot * MetersPerFoot,
        [UnitTypeId.CubicFeet] = 1.0,
        [UnitTypeId.CubicMeters] = MetersPerFoot * MetersPerFoot * MetersPerFoot,
    };

    public static double ConvertFromInternalUnits(double value, ForgeTypeId unitTypeId)
    {
        if (unitTypeId == null || !Factors.TryGetValue(unitTypeId, out var factor))
        {
            throw new ArgumentException($"Unité non prise en charge : {unitTypeId}", nameof(unitTypeId));
        }

        return value * factor;
    }
}
