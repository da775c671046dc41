/*
 * WPF user control whose code-behind only loads its markup.
 */
namespace MelriLix.UI.Views;
public partial class RulesView : System.Windows.Controls.UserControl
{
    public RulesView()
    {
        // Builds the controls declared in the paired XAML file.
        InitializeComponent();
    }
}
