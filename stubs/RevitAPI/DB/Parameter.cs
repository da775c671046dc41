// Stand-in (remplacement minimal) de l'API Revit (Autodesk.Revit.DB) : seuls les membres appelés par MelriLix.
using System.Globalization;

namespace Autodesk.Revit.DB;

public enum StorageType
{
    Integer,
    Double,
    String,
    ElementId
}

public class Definition
{
    internal Definition(string name)
    {
        Name = name;
    }

    public string Name { get; }
}

/// <summary>
/// Paramètre d'un élément. Une valeur Double est en unités internes de Revit (pieds, pi², pi³).
/// Le constructeur est propre au stand-in.
/// </summary>
public class Parameter
{
    private readonly object? _value;
    private readonly ForgeTypeId? _unitTypeId;

    /// <param name="unitTypeId">Unité d'affichage du paramètre (null : sans unité)</param>
    public Parameter(string name, double value, ForgeTypeId? unitTypeId = null, BuiltInParameter? builtInParameter = null)
    {
        Definition = new Definition(name);
        StorageType = StorageType.Double;
        _value = value;
        _unitTypeId = unitTypeId;
        BuiltInParameter = builtInParameter;
    }

    internal BuiltInParameter? BuiltInParameter { get; }

    public Definition Definition { get; }

    public StorageType StorageType { get; }

    public bool HasValue => _value != null;

    public double AsDouble() => _value is double d ? d : 0;

    public int AsInteger() => _value is int i ? i : 0;

    public string? AsString() => _value as string;

    public ElementId AsElementId() => _value as ElementId ?? ElementId.InvalidElementId;

    public string? AsValueString() => _value switch
    {
        null => null,
        double d => d.ToString(CultureInfo.InvariantCulture),
        _ => _value.ToString()
    };

    /// <summary>Unité du paramètre ; un ForgeTypeId vide pour un paramètre sans unité.</summary>
    public ForgeTypeId GetUnitTypeId() => _unitTypeId ?? new ForgeTypeId("");
}
