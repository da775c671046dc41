// Stand-in (remplacement minimal) de l'API Revit (Autodesk.Revit.DB) : seuls les membres appelés par MelriLix
// (liens Revit vers d'autres fichiers .rvt).
namespace Autodesk.Revit.DB;

public enum AttachmentType
{
    Attachment,
    Overlay
}

public class RevitLinkInstance : Element
{
    /// <summary>Propre au stand-in : document lié s'il est chargé, null sinon.</summary>
    public Document? LinkDocument { get; set; }

    public Document? GetLinkDocument() => LinkDocument;
}

public class RevitLinkType : ElementType
{
    public AttachmentType AttachmentType { get; set; } = AttachmentType.Overlay;

    /// <summary>Propre au stand-in : chemin du fichier lié (null si inconnu).</summary>
    public string? PathName { get; set; }

    public ExternalFileReference? GetExternalFileReference() =>
        PathName == null ? null : new ExternalFileReference(new ModelPath(PathName));
}

public class ExternalFileReference
{
    private readonly ModelPath _path;

    internal ExternalFileReference(ModelPath path)
    {
        _path = path;
    }

    public ModelPath GetAbsolutePath() => _path;
}

public class ModelPath
{
    internal ModelPath(string path)
    {
        Path = path;
    }

    internal string Path { get; }
}

public static class ModelPathUtils
{
    public static string ConvertModelPathToUserVisiblePath(ModelPath path) => path.Path;
}
