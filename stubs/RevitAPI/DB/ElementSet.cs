// Stand-in (remplacement minimal) de l'API Revit (Autodesk.Revit.DB) : seuls les membres appelés par MelriLix.
namespace Autodesk.Revit.DB;

/// <summary>Ensemble d'éléments passé à une commande externe (non lu par MelriLix).</summary>
public class ElementSet
{
}
