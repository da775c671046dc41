/*
 * Code-behind that only loads the control's XAML, nothing more.
 */
using System.Windows.Controls;

namespace MelriLix.UI.Views;

/// <summary>
/// PmrView.xaml.cs
/// </summary>
public partial class PmrView : UserControl
{
    public PmrView()
    {
        InitializeComponent();
    }
}
