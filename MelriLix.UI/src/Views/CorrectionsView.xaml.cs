/*
 * Code-behind that only loads its XAML; it has no logic of its own.
 */
using System.Windows.Controls;

namespace MelriLix.UI.Views;

/// <summary>
/// CorrectionsView.xaml.cs
/// </summary>
public partial class CorrectionsView : UserControl
{
    public CorrectionsView()
    {
        InitializeComponent();
    }
}
