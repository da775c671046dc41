/*
 * Code-behind that only loads the control's XAML and holds no logic.
 */
using System.Windows.Controls;

namespace MelriLix.UI.Views;

/// <summary>
/// FireSafetyView.xaml.cs
/// </summary>
public partial class FireSafetyView : UserControl
{
    public FireSafetyView()
    {
        InitializeComponent();
    }
}
