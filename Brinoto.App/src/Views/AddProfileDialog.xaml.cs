/*
 * Window around an AddProfileViewModel bound as its data context; whichever route closes it, the
 * closing step asks before discarding a changed draft and clears the model once the close goes
 * ahead.
 */
using System;
using System.ComponentModel;
using System.Windows;
using Brinoto.App.Localization;
using Brinoto.App.ViewModels;

namespace Brinoto.App.Views
{
    public partial class AddProfileDialog : Window
    {
        public AddProfileDialog(AddProfileViewModel model)
        {
            if (model == null) { throw new ArgumentNullException("model"); }

            InitializeComponent();
            DataContext = model;
            Model = model;
        }

        public AddProfileViewModel Model { get; private set; }

        /// <summary>Closing is where the draft is checked, because the close button, the window
        /// chrome and <c>Alt+F4</c> are three routes to the same place.</summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            base.OnClosing(e);

            // An unchanged draft has nothing to lose, so the window closes without asking.
            if (e.Cancel || !Model.IsDirty) { Model.Clear(); return; }

            Loc l = Loc.Current;
            if (MessageBox.Show(this,
                    l.Get("AddProfile_DiscardBody"), l.Get("AddProfile_DiscardTitle"),
                    MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
            {
                // Choosing Cancel in the prompt, or dismissing it, keeps the window open with the
                // draft intact.
                e.Cancel = true;
                return;
            }

            Model.Clear();
        }

        private void OnClose(object sender, RoutedEventArgs e) { Close(); }
    }
}
