/*
 * Code-behind that only loads its XAML and holds no logic.
 */
using System.Windows.Controls;

namespace MelriLix.UI.Views;

/// <summary>
/// HealthView.xaml.cs
/// </summary>
public partial class HealthView : UserControl
{
    public HealthView()
    {
        InitializeComponent();
    }
}
