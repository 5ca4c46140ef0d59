/*
 * Code-behind for the about page; each link button carries its link in Tag, which is handed to
 * OfficialLinks.Open as a string.
 */
using System.Windows;
using System.Windows.Controls;
using Brinoto.App.Presentation;

namespace Brinoto.App.Views
{
    public partial class AboutView : UserControl
    {
        public AboutView()
        {
            InitializeComponent();
        }

        private void OnOpenLink(object sender, RoutedEventArgs e)
        {
            if (sender is Button button)
            {
                OfficialLinks.Open(button.Tag as string);
            }
        }
    }
}
