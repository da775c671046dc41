using Autodesk.Revit.DB;

namespace MelriLix.Revit.Adapters;

public partial class RevitExtractor
{
    /// <summary>
    /// Nom du niveau Revit de l'élément (via LevelId), ou null si l'élément n'a pas de niveau.
    /// </summary>
    private string? ResolveLevel(Element element)
    {
        var levelId = element.LevelId;
        if (levelId == null || levelId == ElementId.InvalidElementId) return null;

        return (_document.GetElement(levelId) as Level)?.Name;
    }
}
