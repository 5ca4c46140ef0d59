using System.Windows;
using System.Windows.Controls;
using Brinoto.App.Presentation;
using Brinoto.App.ViewModels;

namespace Brinoto.App.Views
{
    public partial class HomeView : UserControl
    {
        public HomeView()
        {
            InitializeComponent();

            // The view supplies the clipboard; the view model decides what goes on it.
            DataContextChanged += delegate
            {
                if (DataContext is ConnectionViewModel model)
                {
                    // Set on each context change, so a newly assigned model also gets the
                    // clipboard writer.
                    model.CopyToClipboard = ClipboardText.Write;
                }
            };
        }

        private void OnOpenOfficialLink(object sender, RoutedEventArgs e)
        {
            if (sender is Button button)
            {
                OfficialLinks.Open(button.Tag as string);
            }
        }

        // The request is the view model's, raised where the data is.
        private void OnGoToServers(object sender, RoutedEventArgs e)
        {
            if (DataContext is ConnectionViewModel model)
            {
                model.RequestServers();
            }
        }
    }
}
