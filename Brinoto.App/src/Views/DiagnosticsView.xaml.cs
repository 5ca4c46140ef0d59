/*
 * Code-behind for the diagnostics page; it only loads its markup.
 */
using System.Windows.Controls;

namespace Brinoto.App.Views
{
    public partial class DiagnosticsView : UserControl
    {
        public DiagnosticsView()
        {
            InitializeComponent();
        }
    }
}
