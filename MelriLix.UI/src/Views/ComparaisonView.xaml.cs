/*
 * Code-behind that only loads the control's XAML and holds no logic.
 */
using System.Windows.Controls;

namespace MelriLix.UI.Views;

/// <summary>
/// ComparaisonView.xaml.cs
/// </summary>
public partial class ComparaisonView : UserControl
{
    public ComparaisonView()
    {
        InitializeComponent();
    }
}
