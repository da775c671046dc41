// Stand-in (remplacement minimal) des attributs de l'API Revit (Autodesk.Revit.Attributes) : seuls ceux
// utilisés par le démarrage de l'add-in MelriLix.
using System;

namespace Autodesk.Revit.Attributes;

public enum TransactionMode
{
    ReadOnly
}

/// <summary>Mode de transaction déclaré par une commande externe.</summary>
[AttributeUsage(AttributeTargets.Class)]
public class TransactionAttribute : Attribute
{
    public TransactionAttribute(TransactionMode mode)
    {
        Mode = mode;
    }

    public TransactionMode Mode { get; }
}
