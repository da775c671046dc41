using System.Windows.Controls;

namespace MelriLix.UI.Views;

/// <summary>
/// Vue principale de validation IFC. Code-behind minimal (DataContext via XAML).
/// </summary>
public partial class ValidationView : UserControl
{
    /// <summary>
    /// Only builds the XAML tree; the DataContext is set from XAML, not here.
    /// </summary>
    public ValidationView()
    {
        InitializeComponent();
    }
}
