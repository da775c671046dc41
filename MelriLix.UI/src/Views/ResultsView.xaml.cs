/*
 * Code-behind that only loads the control's XAML, nothing more.
 */
using System.Windows.Controls;
using MelriLix.UI.ViewModels;

namespace MelriLix.UI.Views;

public partial class ResultsView : UserControl
{
    public ResultsView()
    {
        InitializeComponent();
    }
}
