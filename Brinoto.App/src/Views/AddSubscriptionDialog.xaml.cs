using System;
using System.Windows;
using Brinoto.App.ViewModels;

namespace Brinoto.App.Views
{
    public partial class AddSubscriptionDialog : Window
    {
        public AddSubscriptionDialog(SubscriptionsViewModel model)
        {
            if (model == null) { throw new ArgumentNullException("model"); }

            InitializeComponent();
            // The page's model is shared, so the form starts empty whatever was typed last time.
            model.ClearEntry();
            DataContext = model;
            model.ProfilesChanged += OnProfilesChanged;
            Closed += delegate { model.ProfilesChanged -= OnProfilesChanged; };
        }

        /// <summary>True once the subscription was added and its servers fetched.</summary>
        public bool Added { get; private set; }

        private void OnProfilesChanged(object sender, EventArgs e)
        {
            Added = true;
            Close();
        }

        private void OnCancel(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
