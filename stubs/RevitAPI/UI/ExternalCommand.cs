// Stand-in (remplacement minimal) de l'API d'interface de Revit (Autodesk.Revit.UI, fournie par le programme
// hôte Revit, non disponible ici) : seuls les membres appelés par le démarrage de l'add-in MelriLix
// (MelriLix.UI/src/RevitCommand.cs). Ici, rien n'appelle la commande : Revit le fait à l'exécution.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI;

public enum Result
{
    Succeeded,
    Failed
}

/// <summary>Commande externe lancée par Revit.</summary>
public interface IExternalCommand
{
    Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
}

public class ExternalCommandData
{
    public UIApplication Application { get; set; } = new();
}

public class UIApplication
{
    /// <summary>Document actif (null si aucun document n'est ouvert).</summary>
    public UIDocument? ActiveUIDocument { get; set; }
}

public class UIDocument
{
    public UIDocument(Document document)
    {
        Document = document;
    }

    public Document Document { get; }
}
