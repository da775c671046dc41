// Stand-in (remplacement minimal) de l'API Revit (Autodesk.Revit.DB) : seuls les membres appelés par MelriLix.
// Les propriétés marquées "propre au stand-in" servent à construire un document en mémoire.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB;

/// <summary>
/// Élément d'un document Revit. Les longueurs sont en pieds (unités internes de Revit).
/// </summary>
public class Element
{
    public ElementId Id { get; internal set; } = ElementId.InvalidElementId;

    public Document? Document { get; internal set; }

    public string Name { get; set; } = "";

    public Category? Category { get; set; }

    /// <summary>Niveau de l'élément (InvalidElementId s'il n'en a pas).</summary>
    public ElementId LevelId { get; set; } = ElementId.InvalidElementId;

    /// <summary>Propre au stand-in : identifiant du type de l'élément (rendu par GetTypeId).</summary>
    public ElementId TypeId { get; set; } = ElementId.InvalidElementId;

    public IList<Parameter> Parameters { get; } = new List<Parameter>();

    /// <summary>Propre au stand-in : matériaux de la géométrie (rendus par GetMaterialIds(false)).</summary>
    public List<ElementId> MaterialIds { get; } = new();

    /// <summary>Propre au stand-in : boîte englobante (rendue par get_BoundingBox).</summary>
    public BoundingBoxXYZ? BoundingBox { get; set; }

    public ElementId GetTypeId() => TypeId;

    public Parameter? get_Parameter(BuiltInParameter parameterId) =>
        Parameters.FirstOrDefault(p => p.BuiltInParameter == parameterId);

    public Parameter? LookupParameter(string name) =>
        Parameters.FirstOrDefault(p => p.Definition.Name == name);

    public ICollection<ElementId> GetMaterialIds(bool returnPaintMaterials) =>
        returnPaintMaterials ? new List<ElementId>() : MaterialIds.ToList();

    public BoundingBoxXYZ? get_BoundingBox(View? view) => BoundingBox;
}

/// <summary>Type d'élément (exclu par WhereElementIsNotElementType).</summary>
public class ElementType : Element
{
}

public class Category
{
    public Category(BuiltInCategory builtInCategory, string name)
    {
        Id = new ElementId(builtInCategory);
        Name = name;
    }

    public ElementId Id { get; }

    public string Name { get; }
}

public class View : Element
{
}

public class Level : Element
{
}

public class Material : Element
{
}

public class Family : Element
{
}

public class FamilySymbol : ElementType
{
    public Family? Family { get; set; }
}

public class FamilyInstance : Element
{
    /// <summary>Élément hôte (le mur d'une porte, par exemple).</summary>
    public Element? Host { get; set; }

    public FamilySymbol? Symbol => Document?.GetElement(GetTypeId()) as FamilySymbol;
}

public class WallType : ElementType
{
    /// <summary>Épaisseur du mur, en pieds.</summary>
    public double Width { get; set; }
}

public class Wall : Element
{
    public WallType? WallType => Document?.GetElement(GetTypeId()) as WallType;
}

public class Floor : Element
{
}

public class RoofBase : Element
{
}

public class XYZ
{
    public XYZ(double x, double y, double z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    public double X { get; }
    public double Y { get; }
    public double Z { get; }
}

public class BoundingBoxXYZ
{
    public XYZ Min { get; set; } = new XYZ(0, 0, 0);
    public XYZ Max { get; set; } = new XYZ(0, 0, 0);
}
