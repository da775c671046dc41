/*
 * Code-behind that only loads the control's XAML; it contains no other logic.
 */
using System.Windows.Controls;

namespace MelriLix.UI.Views;

/// <summary>
/// ClashDetectionView.xaml.cs
/// </summary>
public partial class ClashDetectionView : UserControl
{
    public ClashDetectionView()
    {
        InitializeComponent();
    }
}
