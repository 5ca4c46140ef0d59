/*
 * Code-behind for the settings page; it only loads its markup.
 */
using System.Windows.Controls;

namespace Brinoto.App.Views
{
    public partial class SettingsView : UserControl
    {
        public SettingsView()
        {
            InitializeComponent();
        }
    }
}
