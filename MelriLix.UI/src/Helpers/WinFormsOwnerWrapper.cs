using System;

namespace MelriLix.UI.Helpers;

/// <summary>
/// Présente le handle d'une fenêtre WPF comme propriétaire Windows Forms
/// (rend modal le sélecteur de dossier du traitement par lot).
/// </summary>
internal sealed class WinFormsOwnerWrapper : System.Windows.Forms.IWin32Window
{
    public WinFormsOwnerWrapper(IntPtr handle)
    {
        Handle = handle;
    }

    public IntPtr Handle { get; }
}
