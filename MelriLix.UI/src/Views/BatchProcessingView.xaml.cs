/*
 * Code-behind for the batch processing view, which only loads its XAML-defined content.
 */
using System.Windows.Controls;

namespace MelriLix.UI.Views
{
    public partial class BatchProcessingView : UserControl
    {
        public BatchProcessingView()
        {
            InitializeComponent();
        }
    }
}
