using System;
using System.Windows;
using Brinoto.App.ViewModels;

namespace Brinoto.App.Views
{
    public partial class ImportPasteDialog : Window
    {
        public ImportPasteDialog(ImportPasteViewModel model)
        {
            if (model == null) { throw new ArgumentNullException("model"); }

            InitializeComponent();
            DataContext = model;
            model.Completed += OnCompleted;
            Closed += delegate { model.Completed -= OnCompleted; };
        }

        /// <summary>True once something from the paste was actually added.</summary>
        public bool Imported { get; private set; }

        // The dialog stays open after the import, so its outcome line can be read.
        private void OnCompleted(object sender, EventArgs e)
        {
            Imported = true;
        }

        private void OnClose(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
