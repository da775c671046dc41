/*
 * Code-behind that only loads its XAML and holds no logic.
 */
using System.Windows.Controls;

namespace MelriLix.UI.Views;

/// <summary>
/// PhasingView.xaml.cs
/// </summary>
public partial class PhasingView : UserControl
{
    public PhasingView()
    {
        InitializeComponent();
    }
}
