/*
 * Code-behind for the dashboard control that hands the two snapshots picked in its comparison
 * combo boxes to the bound DashboardViewModel.
 */
using System.Windows;
using System.Windows.Controls;
using MelriLix.UI.ViewModels;

namespace MelriLix.UI.Views;

/// <summary>
/// DashboardView.xaml.cs
/// Vue principale du tableau de bord.
/// </summary>
public partial class DashboardView : UserControl
{
    public DashboardView()
    {
        InitializeComponent();
    }

    private void BtnDashboardCompare_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing when the DataContext is not a DashboardViewModel.
        if (DataContext is not DashboardViewModel vm) return;
        // A side becomes null when nothing is selected or the item is not an AnalysisSnapshot, and
        // nulls are passed on unchanged.
        var before = cboCompareA.SelectedItem as MelriLix.Core.Models.AnalysisSnapshot;
        var after  = cboCompareB.SelectedItem as MelriLix.Core.Models.AnalysisSnapshot;
        vm.RunComparison(before, after);
    }
}
