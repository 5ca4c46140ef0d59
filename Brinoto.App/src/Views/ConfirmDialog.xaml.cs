/*
 * Modal confirmation window: the constructor fills the title and body, and the confirm handler
 * sets DialogResult to true before closing.
 */
using System.Windows;

namespace Brinoto.App.Views
{
    public partial class ConfirmDialog : Window
    {
        public ConfirmDialog(string title, string body)
        {
            InitializeComponent();

            Title = title;
            TitleText.Text = title;
            BodyText.Text = body;
        }

        private void OnConfirm(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }
    }
}
