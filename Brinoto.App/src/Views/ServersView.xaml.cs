/*
 * Code-behind for the servers page that passes sort choices, add buttons and clipboard pastes on
 * to the ProfilesViewModel in its data context. Each handler does nothing while the data context
 * is some other type.
 */
using System.Windows;
using System.Windows.Controls;
using Brinoto.App.ViewModels;

namespace Brinoto.App.Views
{
    public partial class ServersView : UserControl
    {
        public ServersView()
        {
            InitializeComponent();
        }

        private void OnSortChanged(object sender, SelectionChangedEventArgs e)
        {
            if (DataContext is ProfilesViewModel model && sender is ComboBox box)
            {
                // The sort box's items are read by position: index 1 is latency, 2 is name, and
                // anything else, including -1 when nothing is selected, keeps the original order.
                switch (box.SelectedIndex)
                {
                    case 1: model.Sort = ProfileSort.Latency; break;
                    case 2: model.Sort = ProfileSort.Name; break;
                    default: model.Sort = ProfileSort.Original; break;
                }
            }
        }

        private void OnAddProfile(object sender, RoutedEventArgs e)
        {
            if (DataContext is ProfilesViewModel model) { model.RequestAddProfile(); }
        }

        private void OnAddSubscription(object sender, RoutedEventArgs e)
        {
            if (DataContext is ProfilesViewModel model) { model.RequestAddSubscription(); }
        }

        private void OnPasteFromClipboard(object sender, RoutedEventArgs e)
        {
            PasteFromClipboard();
        }

        /// <summary>Shared with <kbd>Ctrl</kbd>+<kbd>V</kbd> on the page, so that pressing it there
        /// is the button rather than a second copy of it — including its handling of a busy
        /// clipboard, which is reported rather than thrown.</summary>
        internal void PasteFromClipboard()
        {
            if (!(DataContext is ProfilesViewModel model))
            {
                return;
            }

            // A busy clipboard is reported through the view model and nothing is pasted; every
            // other outcome passes whatever text TryRead produced on to RequestPaste.
            if (ClipboardText.TryRead(out string text) == ClipboardText.ReadOutcome.Busy)
            {
                model.ReportClipboardBusy();
                return;
            }

            model.RequestPaste(text);
        }
    }
}
