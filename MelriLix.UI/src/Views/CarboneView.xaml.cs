/*
 * Code-behind that only loads the control's XAML and holds no logic.
 */
using System.Windows.Controls;

namespace MelriLix.UI.Views;

/// <summary>
/// CarboneView.xaml.cs
/// </summary>
public partial class CarboneView : UserControl
{
    public CarboneView()
    {
        InitializeComponent();
    }
}
