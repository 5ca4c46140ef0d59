/*
 * Main window that turns the shell view model's requests into modal dialogs, remembers its size
 * and position between runs, and hides to the tray instead of closing unless an exit is asked for.
 * The constructor subscribes to add, edit, paste and subscription requests from the shell model
 * and its profiles model and hands the model a confirm callback; each handler shows a dialog owned
 * by this window and reloads profiles when something was stored. Placement is restored from
 * UiSettings at construction and saved through the store on every close attempt, including those
 * that only hide the window.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Brinoto.App.Services;
using Brinoto.App.ViewModels;

namespace Brinoto.App.Views
{
    public partial class ShellWindow : Window
    {
        private readonly ShellViewModel _model;
        private readonly UiSettings _settings;
        private readonly IUiSettingsStore _store;
        /// <summary>
        /// Set by ExitNow just before Close so that OnClosing lets the window really close instead
        /// of hiding it.
        /// </summary>
        private bool _exiting;

        public ShellWindow(ShellViewModel model, UiSettings settings, IUiSettingsStore store)
        {
            if (model == null) { throw new ArgumentNullException("model"); }
            if (settings == null) { throw new ArgumentNullException("settings"); }
            if (store == null) { throw new ArgumentNullException("store"); }

            _model = model;
            _settings = settings;
            _store = store;

            InitializeComponent();
            DataContext = model;

            // Add-profile and add-subscription requests can come from the shell model or from its
            // profiles model; both routes reach the same handlers and dialogs.
            model.AddProfileRequested += OnAddProfileRequested;
            model.EditProfileRequested += OnEditProfileRequested;
            model.AddSubscriptionRequested += OnAddSubscriptionRequested;
            model.Profiles.AddProfileRequested += OnAddProfileRequested;
            model.Profiles.AddSubscriptionRequested += OnAddSubscriptionRequested;
            model.Profiles.PasteRequested += OnPasteRequested;

            // Gives the model a way to ask the user a yes-or-no question, answered by a
            // ConfirmDialog owned by this window.
            model.ConfirmAsync = ConfirmAsync;
            model.CloseRequested += delegate { ExitNow(); };

            // Restored after InitializeComponent so that any MinWidth and MinHeight from the
            // markup are in place when the saved size is checked against them.
            RestorePlacement();
        }

        /// <summary>Raised when the user chooses to quit the interface rather than close it.</summary>
        public event EventHandler ExitRequested;

        /// <summary>Closes for real, skipping the close-to-tray intercept.</summary>
        public void ExitNow()
        {
            _exiting = true;
            Close();
        }

        /// <summary>Brings the window forward from the tray.</summary>
        public void Reveal()
        {
            // Shown first, since the close-to-tray path hides the window rather than closing it.
            Show();
            if (WindowState == WindowState.Minimized)
            {
                WindowState = WindowState.Normal;
            }
            Activate();
            if (!IsActive)
            {
                // `Activate()` is a request, not a command: the system may refuse the
                // foreground change. Toggling Topmost brings the window forward anyway.
                Topmost = true;
                Topmost = false;
            }
            Focus();
        }

        /// <summary>
        /// <kbd>Ctrl</kbd>+<kbd>V</kbd> imports from the clipboard on the Servers page and nowhere
        /// else. While a box that holds text has the focus, the key pastes into it as usual.
        /// </summary>
        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            base.OnPreviewKeyDown(e);

            // Only Ctrl+V counts, with or without Shift; Alt or the Windows key held with it, or a
            // key already handled earlier, leaves the press alone.
            if (e.Handled || e.Key != Key.V
                || (Keyboard.Modifiers & ModifierKeys.Control) == 0
                || (Keyboard.Modifiers & (ModifierKeys.Alt | ModifierKeys.Windows)) != 0)
            {
                return;
            }

            // Outside the Servers page, Ctrl+V is left entirely to the focused control.
            if (_model.Page != ShellPage.Servers)
            {
                return;
            }

            // Asked of the focused control itself: an editable `ComboBox` takes text too.
            if (IsTextInput(Keyboard.FocusedElement as DependencyObject))
            {
                return;
            }

            // Marked handled so the key does not also reach the focused control, then dealt with
            // exactly as the page's paste button is.
            e.Handled = true;
            ServersPage.PasteFromClipboard();
        }

        private static bool IsTextInput(DependencyObject element)
        {
            // `&&` binds tighter than `||`, so the ComboBox test is one clause: a non-editable
            // combo box is not text input, and Ctrl+V imports while it has the focus.
            return element is System.Windows.Controls.Primitives.TextBoxBase ||
                element is System.Windows.Controls.PasswordBox ||
                element is System.Windows.Controls.ComboBox box && box.IsEditable;
        }

        /// <summary>
        /// Close to tray. We only intercept a genuine close; <see cref="ExitNow"/> sets the
        /// flag before invoking it so the real exit still runs.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            base.OnClosing(e);

            // Saved on every close attempt, so a close that only hides to the tray still stores
            // the placement.
            SavePlacement();

            // An explicit exit, or a setting that makes closing quit the interface, raises
            // ExitRequested and lets the close go on; otherwise the close is cancelled and the
            // window only hides.
            if (_exiting || _settings.OnClose == CloseAction.ExitInterface)
            {
                ExitRequested?.Invoke(this, EventArgs.Empty);
                return;
            }

            e.Cancel = true;
            Hide();
        }

        private void OnDismissNotice(object sender, RoutedEventArgs e)
        {
            _model.ClearNotice();
        }

        private void OnOpenOfficialLink(object sender, RoutedEventArgs e)
        {
            if (sender is System.Windows.Controls.Button button)
            {
                Presentation.OfficialLinks.Open(button.Tag as string);
            }
        }

        // Async void because these are event handlers: the dialogs are shown and awaited here.
        private async void OnAddProfileRequested(object sender, EventArgs e)
        {
            // Null means nothing was pasted, so the dialog's link is left as the view model sets
            // it.
            await ShowAddProfileAsync(null).ConfigureAwait(true);
        }

        // Counted before opening, so a single valid configuration is taken by the quick path.
        private async void OnPasteRequested(object sender, string text)
        {
            // The pasted text is scanned before any dialog opens, so its counts decide which
            // dialog, if any, is shown.
            var import = new ImportPasteViewModel(ChannelOf(_model), Localization.Loc.Current, text);
            await import.ScanAsync().ConfigureAwait(true);

            // Example: text with one configuration and no subscription skips the import dialog and
            // opens the add-profile dialog with the text as its link; two configurations, or any
            // subscription, go to the import dialog.
            if (import.ConfigurationCount == 1 && import.SubscriptionCount == 0)
            {
                await ShowAddProfileAsync(text).ConfigureAwait(true);
                return;
            }

            // Nothing recognised gives a warning notice and no dialog.
            if (import.IsEmpty)
            {
                _model.Say(Localization.Loc.Current.Get("Import_NothingFound"), NoticeSeverity.Warning);
                return;
            }

            var dialog = new ImportPasteDialog(import) { Owner = this };
            dialog.ShowDialog();

            // Profiles are reloaded only when the dialog reports an import, but the import's
            // message is shown either way.
            if (dialog.Imported)
            {
                await _model.ReloadProfilesAsync().ConfigureAwait(true);
            }

            if (import.HasMessage)
            {
                _model.Say(import.Message, import.Severity);
            }
        }

        private async Task ShowAddProfileAsync(string pasted)
        {
            var profile = new AddProfileViewModel(ChannelOf(_model), Localization.Loc.Current);
            if (!string.IsNullOrEmpty(pasted))
            {
                profile.Link = pasted;
            }

            var dialog = new AddProfileDialog(profile) { Owner = this };

            // `ShowDialog` only reports why it closed; `Completed` reports what it did.
            bool imported = false;
            // The flag is read right after the modal ShowDialog returns, so only a Completed
            // raised while the dialog was open counts; a cancel or a discard leaves it false.
            dialog.Model.Completed += delegate { imported = true; };
            dialog.ShowDialog();

            if (imported)
            {
                await _model.ReloadProfilesAsync().ConfigureAwait(true);
                // The notice reports a count of one, since this dialog adds a single profile.
                _model.Say(Localization.Loc.Current.Format("Import_Added", 1), NoticeSeverity.Information);
            }
        }

        private async void OnEditProfileRequested(object sender, string profileId)
        {
            var edit = new EditProfileViewModel(ChannelOf(_model), Localization.Loc.Current);
            // A profile that cannot be loaded is not edited.
            if (!await edit.LoadAsync(profileId).ConfigureAwait(true))
            {
                return;
            }

            bool connect = false;
            // The request only sets a flag; connecting waits until the dialog has closed, the
            // change is stored and the list is reloaded.
            edit.ConnectRequested += delegate { connect = true; };

            var dialog = new EditProfileDialog(edit) { Owner = this };
            dialog.ShowDialog();

            // Without a stored change nothing is reloaded, and a connect request made in the
            // dialog is dropped as well.
            if (!dialog.Stored)
            {
                return;
            }

            // Reload and reselect: selection is by id, so a renamed profile keeps its place.
            await _model.ReloadProfilesAsync().ConfigureAwait(true);
            _model.Profiles.SelectById(profileId);

            if (connect)
            {
                // The home page is shown before the connection attempt starts.
                _model.Page = ShellPage.Home;
                await _model.ConnectSelectedAsync().ConfigureAwait(true);
            }
        }

        private async void OnAddSubscriptionRequested(object sender, EventArgs e)
        {
            // The subscription dialog works on the model's Subscriptions directly; the profile
            // list is reloaded only when it reports that one was added.
            var dialog = new AddSubscriptionDialog(_model.Subscriptions) { Owner = this };
            dialog.ShowDialog();

            if (dialog.Added)
            {
                await _model.ReloadProfilesAsync().ConfigureAwait(true);
            }
        }

        private static Brinoto.App.Services.IServiceChannel ChannelOf(ShellViewModel model)
        {
            return model.Channel;
        }

        private Task<bool> ConfirmAsync(string title, string body)
        {
            var dialog = new ConfirmDialog(title, body) { Owner = this };
            // The dialog is modal, so the task is already complete when returned; closing it
            // without confirming makes ShowDialog give false or null, which counts as no.
            return Task.FromResult(dialog.ShowDialog() == true);
        }

        private void RestorePlacement()
        {
            // Nothing is restored without a saved placement, or when a saved width or height is
            // below the window's minimum, so the window keeps its markup size and start location.
            if (!_settings.HasWindowPlacement ||
                _settings.WindowWidth < MinWidth ||
                _settings.WindowHeight < MinHeight)
            {
                return;
            }

            Width = _settings.WindowWidth;
            Height = _settings.WindowHeight;

            // The saved size is applied even when the saved position is not; the position is used
            // only when it lies on a screen, and the start location becomes manual so Left and Top
            // take effect.
            if (IsOnAScreen(_settings.WindowLeft, _settings.WindowTop))
            {
                Left = _settings.WindowLeft;
                Top = _settings.WindowTop;
                WindowStartupLocation = WindowStartupLocation.Manual;
            }

            // Maximized is set after the normal bounds, so restoring from maximized returns to
            // those bounds.
            if (_settings.WindowMaximized)
            {
                WindowState = WindowState.Maximized;
            }
        }

        private void SavePlacement()
        {
            // The maximized flag is recorded in every state, so a minimized window stores false
            // here.
            _settings.WindowMaximized = WindowState == WindowState.Maximized;

            // Only the normal bounds are kept.
            if (WindowState == WindowState.Normal)
            {
                _settings.WindowWidth = Width;
                _settings.WindowHeight = Height;
                _settings.WindowLeft = Left;
                _settings.WindowTop = Top;
            }

            _settings.HasWindowPlacement = true;
            // Written through the store on each close, including closes that only hide to the
            // tray.
            _store.Save(_settings);
        }

        private static bool IsOnAScreen(double left, double top)
        {
            double screenLeft = SystemParameters.VirtualScreenLeft;
            double screenTop = SystemParameters.VirtualScreenTop;
            double screenRight = screenLeft + SystemParameters.VirtualScreenWidth;
            double screenBottom = screenTop + SystemParameters.VirtualScreenHeight;

            // Only the top-left corner is checked against the virtual screen that spans all
            // monitors, with an 80-unit margin: the left edge may sit up to 80 left of the
            // desktop, and the corner must lie at least 80 inside the right and bottom edges.
            // Example: for a desktop at 0,0 of 1920 by 1080, left -50 with top 100 passes, while
            // left 1900 fails since it exceeds 1840.
            return left >= screenLeft - 80 && top >= screenTop &&
                left <= screenRight - 80 && top <= screenBottom - 80;
        }
    }
}
