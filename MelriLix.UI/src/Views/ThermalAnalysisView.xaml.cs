using System.Windows.Controls;

namespace MelriLix.UI.Views;

/// <summary>
/// Vue d'analyse thermique / RE2020. Code-behind minimal.
/// </summary>
public partial class ThermalAnalysisView : UserControl
{
    /// <summary>
    /// Loads the XAML-defined tree; all logic lives in the bound view model.
    /// </summary>
    public ThermalAnalysisView()
    {
        InitializeComponent();
    }
}
