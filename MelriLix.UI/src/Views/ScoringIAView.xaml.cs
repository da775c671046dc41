/*
 * WPF user control with no logic beyond loading its XAML.
 */
using System.Windows.Controls;
namespace MelriLix.UI.Views;
public partial class ScoringIAView : System.Windows.Controls.UserControl
{
    public ScoringIAView()
    {
        // Creates and connects the elements declared in the matching XAML.
        InitializeComponent();
    }
}
