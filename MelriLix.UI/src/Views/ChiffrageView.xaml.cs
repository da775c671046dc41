/*
 * Code-behind that only loads its XAML; it has no logic of its own.
 */
using System.Windows.Controls;

namespace MelriLix.UI.Views;

/// <summary>
/// ChiffrageView.xaml.cs
/// </summary>
public partial class ChiffrageView : UserControl
{
    public ChiffrageView()
    {
        InitializeComponent();
    }
}
