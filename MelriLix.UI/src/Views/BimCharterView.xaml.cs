/*
 * Code-behind for a user control whose one button opens a BimCharterEditorWindow as a modal
 * dialog, owned by the window that hosts the control.
 */
using System.Windows;
using System.Windows.Controls;

namespace MelriLix.UI.Views;

/// <summary>
/// BimCharterView.xaml.cs
/// </summary>
public partial class BimCharterView : UserControl
{
    public BimCharterView()
    {
        InitializeComponent();
    }

    private void BtnEditBimCharter_Click(object sender, RoutedEventArgs e)
    {
        var editor = new BimCharterEditorWindow
        {
            Owner = Window.GetWindow(this)
        };
        editor.ShowDialog();
    }
}
