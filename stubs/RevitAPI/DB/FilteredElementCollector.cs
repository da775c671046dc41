// Stand-in (remplacement minimal) de l'API Revit (Autodesk.Revit.DB) : seuls les membres appelés par MelriLix.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB;

/// <summary>
/// Parcourt les éléments d'un document ; chaque filtre appliqué restreint le résultat.
/// </summary>
public class FilteredElementCollector : IEnumerable<Element>
{
    private readonly Document _document;
    private readonly List<Func<Element, bool>> _filters = new();

    public FilteredElementCollector(Document document)
    {
        _document = document ?? throw new ArgumentNullException(nameof(document));
    }

    public FilteredElementCollector OfCategoryId(ElementId categoryId)
    {
        _filters.Add(e => e.Category != null && e.Category.Id == categoryId);
        return this;
    }

    public FilteredElementCollector OfCategory(BuiltInCategory category) => OfCategoryId(new ElementId(category));

    public FilteredElementCollector OfClass(Type type)
    {
        _filters.Add(type.IsInstanceOfType);
        return this;
    }

    public FilteredElementCollector WhereElementIsNotElementType()
    {
        _filters.Add(e => e is not ElementType);
        return this;
    }

    public IEnumerator<Element> GetEnumerator() =>
        _document.Elements.Where(e => _filters.All(f => f(e))).ToList().GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
