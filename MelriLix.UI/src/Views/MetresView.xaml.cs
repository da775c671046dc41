/*
 * Code-behind that only loads the control's XAML, nothing more.
 */
using System.Windows.Controls;

namespace MelriLix.UI.Views;

/// <summary>
/// MetresView.xaml.cs
/// </summary>
public partial class MetresView : UserControl
{
    public MetresView()
    {
        InitializeComponent();
    }
}
