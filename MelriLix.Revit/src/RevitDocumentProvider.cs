using Autodesk.Revit.DB;
using MelriLix.Core.Abstractions;

namespace MelriLix.Revit.Adapters;

/// <summary>
/// Expose le document Revit actif aux couches qui ne dépendent pas de l'API Revit (ViewModels).
/// </summary>
public class RevitDocumentProvider : IRevitDocumentProvider
{
    private readonly Document? _document;

    public RevitDocumentProvider(Document? document)
    {
        _document = document;
    }

    public object Document => _document;

    public string PathName => _document?.PathName ?? string.Empty;

    public string Title => _document?.Title ?? string.Empty;

    public bool HasDocument => _document != null;
}
