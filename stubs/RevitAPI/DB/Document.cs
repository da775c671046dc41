// Stand-in (remplacement minimal) de l'API Revit (Autodesk.Revit.DB, fournie par le programme hôte Revit,
// non disponible ici) : seuls les membres appelés par MelriLix (MelriLix.Revit et le démarrage
// de l'add-in dans MelriLix.UI). Le document est construit en mémoire par l'appelant (Add).
using System.Collections.Generic;

namespace Autodesk.Revit.DB;

/// <summary>
/// Document Revit tenu en mémoire : la liste de ses éléments, dans l'ordre d'ajout.
/// </summary>
public class Document
{
    private readonly List<Element> _elements = new();
    private long _nextId = 1;

    /// <summary>Chemin du fichier .rvt (vide si le document n'a jamais été enregistré).</summary>
    public string PathName { get; set; } = "";

    public string Title { get; set; } = "";

    /// <summary>
    /// Propre au stand-in : ajoute l'élément au document et lui donne un ElementId.
    /// </summary>
    public T Add<T>(T element) where T : Element
    {
        element.Id = new ElementId(_nextId++);
        element.Document = this;
        _elements.Add(element);
        return element;
    }

    public Element? GetElement(ElementId id)
    {
        return _elements.Find(e => e.Id == id);
    }

    internal IEnumerable<Element> Elements => _elements;
}
