// Stand-in (remplacement minimal) de l'API Revit (Autodesk.Revit.DB) : seuls les membres appelés par MelriLix.
using System;

namespace Autodesk.Revit.DB;

/// <summary>
/// Identifiant d'élément, comparé par valeur.
/// </summary>
public class ElementId : IEquatable<ElementId>
{
    public static ElementId InvalidElementId { get; } = new ElementId(-1L);

    public ElementId(long value)
    {
        Value = value;
    }

    /// <summary>Identifiant de la catégorie prédéfinie.</summary>
    public ElementId(BuiltInCategory category) : this((long)category)
    {
    }

    public long Value { get; }

    public bool Equals(ElementId? other) => other is not null && other.Value == Value;

    public override bool Equals(object? obj) => Equals(obj as ElementId);

    public override int GetHashCode() => Value.GetHashCode();

    public override string ToString() => Value.ToString(System.Globalization.CultureInfo.InvariantCulture);

    public static bool operator ==(ElementId? left, ElementId? right) =>
        left is null ? right is null : left.Equals(right);

    public static bool operator !=(ElementId? left, ElementId? right) => !(left == right);
}
