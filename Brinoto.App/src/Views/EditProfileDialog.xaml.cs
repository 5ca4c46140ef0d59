using System;
using System.Windows;
using Brinoto.App.ViewModels;

namespace Brinoto.App.Views
{
    public partial class EditProfileDialog : Window
    {
        private readonly EditProfileViewModel _model;

        public EditProfileDialog(EditProfileViewModel model)
        {
            if (model == null) { throw new ArgumentNullException("model"); }

            InitializeComponent();
            _model = model;
            DataContext = model;
            model.Saved += OnSaved;
            Closed += delegate
            {
                model.Saved -= OnSaved;
                // A typed secret is never left behind in the model once the dialog is gone.
                model.Clear();
            };
        }

        /// <summary>True once the service has stored the changes.</summary>
        public bool Stored { get; private set; }

        private void OnSaved(object sender, string profileId)
        {
            Stored = true;
            NewPassword.Clear();
            Close();
        }

        /// <summary>
        /// A PasswordBox does not bind, so what is typed is handed over here; an emptied box means
        /// the stored secret is kept.
        /// </summary>
        private void OnPasswordChanged(object sender, RoutedEventArgs e)
        {
            string typed = NewPassword.Password;
            _model.ReplacementPassword = typed.Length == 0 ? null : typed;
            _model.HasTypedPassword = typed.Length > 0;
        }

        private void OnCancel(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
