/*
 * Runs the operator interface as one process per session: a later launch asks the running instance
 * to show its window and then shuts itself down. The first instance loads saved UI settings,
 * applies language and theme, and wires the shell view model to the tray icon and the main window.
 * It then starts the service channel and a background timer that pumps fresh state from the shell
 * view model every quarter second and mirrors it into the tray. Tray and window commands go
 * through the shell view model. On exit the pump stops and the view model, tray, channel and
 * single-instance guard are disposed in that order. Unhandled exceptions are shown in a dialog and
 * can also be appended to a diagnostic file.
 */
using System;
using System.IO;
using System.Security;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Brinoto.App.Infrastructure;
using Brinoto.App.Localization;
using Brinoto.App.Services;
using Brinoto.App.Tray;
using Brinoto.App.ViewModels;
using Brinoto.App.Views;
using Microsoft.Win32;

namespace Brinoto.App
{
    /// <summary>
    /// Brinoto Interface - the operator surface.
    ///
    /// Connection state lives in the service, so closing the window changes nothing about a
    /// connection.
    /// </summary>
    public partial class App : System.Windows.Application
    {
        /// <summary>
        /// Period of the background pump: each tick awaits the shell's PumpAsync and then refreshes
        /// the tray text and icon state.
        /// </summary>
        public static readonly TimeSpan PumpInterval = TimeSpan.FromMilliseconds(250);

        /// <summary>
        /// Held in a static; OnExit copies it and nulls the field before disposing, so the guard is
        /// released once.
        /// </summary>
        private static SingleInstance _single;
        private ServiceChannel _channel;
        private ShellViewModel _shell;
        private ShellWindow _window;
        private TrayIcon _tray;
        private DispatcherTimer _pump;
        private UiSettings _settings;
        private UiSettingsStore _store;
        /// <summary>
        /// True while a PumpAsync call is still awaiting, so a tick that fires meanwhile returns at
        /// once instead of overlapping it.
        /// </summary>
        private bool _pumping;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // The Local\\ prefix scopes both names to the current Windows session, so the
            // single-instance check is per user session.
            _single = new SingleInstance("Local\\Brinoto.Interface", "Local\\Brinoto.Interface.Activate");
            if (!_single.IsFirst)
            {
                // A later launch only signals the running instance, releases its own guard and
                // exits before settings, tray or window exist, which is why OnExit null-checks
                // every field.
                _single.SignalFirst();
                _single.Dispose();
                _single = null;
                Shutdown();
                return;
            }

            // These handlers are attached only after the single-instance check, so a rejected
            // second launch never reports through them.
            DispatcherUnhandledException += OnDispatcherException;
            AppDomain.CurrentDomain.UnhandledException += OnDomainException;

            _store = new UiSettingsStore();
            _settings = _store.Load();
            // Language and theme are applied before the window is built, so it draws with them
            // from the start.
            Loc.Current.Use(_settings.Language);
            ApplyTheme(_settings.Theme);

            _channel = new ServiceChannel();
            _shell = new ShellViewModel(_channel, _store, _settings, Loc.Current, new WpfDispatcher());
            _tray = new TrayIcon();
            _tray.OpenRequested += delegate { Reveal(); };
            _tray.ToggleRequested += OnTrayToggle;
            _tray.ExitRequested += delegate { ExitInterface(); };
            _shell.Notification += OnNotification;

            Loc.Current.LanguageChanged += OnLanguageChanged;
            // ThemeChanged carries no value; the handler reads the theme back from the same
            // _settings instance that was handed to the shell view model.
            _shell.Settings.ThemeChanged += delegate { ApplyTheme(_settings.Theme); };

            _window = new ShellWindow(_shell, _settings, _store);
            _window.ExitRequested += delegate { ExitInterface(); };
            _window.Show();

            // Reveal is queued onto the UI dispatcher, so it runs on the UI thread whichever
            // thread raises ActivationRequested.
            _single.ActivationRequested += delegate { Dispatcher.BeginInvoke((Action)Reveal); };
            _single.Listen();

            // The channel starts only after the window and every event handler are in place.
            _channel.Start();

            // Background priority ranks the ticks below input and rendering on the dispatcher.
            _pump = new DispatcherTimer(DispatcherPriority.Background);
            _pump.Interval = PumpInterval;
            _pump.Tick += OnPump;
            _pump.Start();

            // Not awaited: OnStartup returns while the first load continues on the dispatcher.
            StartInitialLoad();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            if (_pump != null)
            {
                _pump.Stop();
                _pump.Tick -= OnPump;
            }
            if (_shell != null)
            {
                _shell.Dispose();
            }
            if (_tray != null)
            {
                _tray.Dispose();
            }
            if (_channel != null)
            {
                _channel.Dispose();
            }
            // The static field is cleared before disposal, so nothing afterwards can reach a
            // disposed guard through it.
            SingleInstance single = _single;
            _single = null;
            if (single != null)
            {
                single.Dispose();
            }
            base.OnExit(e);
        }

        /// <summary>
        /// async void: an exception thrown here goes to the dispatcher and ends up in
        /// OnDispatcherException rather than in a caller.
        /// </summary>
        private async void StartInitialLoad()
        {
            if (_shell == null)
            {
                return;
            }
            // Let the window draw before the first round-trip.
            await Task.Delay(50).ConfigureAwait(true);
            await _shell.InitializeAsync().ConfigureAwait(true);
        }

        private async void OnPump(object sender, EventArgs e)
        {
            // With a 250 ms interval, a round trip slower than one tick would otherwise start a
            // second PumpAsync on top of the first.
            if (_shell == null || _pumping)
            {
                return;
            }
            _pumping = true;
            try
            {
                await _shell.PumpAsync().ConfigureAwait(true);
                if (_tray != null)
                {
                    // The tray is updated after the pump has finished, so its icon and text follow
                    // the newest state.
                    _tray.Relocalize(_shell.Connection.IsOnline);
                    _tray.Apply(_shell.TrayShowsConnected, _shell.TrayText);
                }
            }
            catch (Exception)
            {
                // A transient failure must not stop the loop.
            }
            finally
            {
                _pumping = false;
            }
        }

        private async void OnTrayToggle(object sender, EventArgs e)
        {
            if (_shell == null)
            {
                return;
            }
            // The toggle mirrors the primary action: Connect connects the selected profile, while
            // Disconnect, Cancel and PutSettingsBack all call DisconnectAsync; any other value
            // does nothing.
            switch (_shell.Connection.PrimaryAction)
            {
                case PrimaryAction.Connect:
                    await _shell.ConnectSelectedAsync().ConfigureAwait(true);
                    break;
                case PrimaryAction.Disconnect:
                case PrimaryAction.Cancel:
                case PrimaryAction.PutSettingsBack:
                    await _shell.DisconnectAsync().ConfigureAwait(true);
                    break;
            }
        }

        private void OnNotification(object sender, NoticeViewModel notice)
        {
            if (_tray == null || _shell == null)
            {
                return;
            }
            if (notice.Kind == NoticeKind.Connected && !_shell.Connection.IsOnline)
            {
                // A fast attempt that has already been abandoned would otherwise announce itself late.
                return;
            }
            // Any severity other than Information makes the tray notification ask for attention.
            bool attention = notice.Severity != NoticeSeverity.Information;
            _tray.Notify(notice.Text, attention);
        }

        private void OnLanguageChanged(object sender, EventArgs e)
        {
            if (_tray != null && _shell != null)
            {
                _tray.Relocalize(_shell.Connection.IsOnline);
                _tray.Apply(_shell.TrayShowsConnected, _shell.TrayText);
            }
        }

        private void Reveal()
        {
            if (_window != null)
            {
                _window.Reveal();
            }
        }

        private void ExitInterface()
        {
            // Stopping the UI never tears down the connection: the service owns it, so a closed
            // window is not a change of state. Exiting only ends the interface process.
            Shutdown();
        }

        private void ApplyTheme(ThemePreference preference)
        {
            // Dark forces the dark palette, System follows the Windows setting, and every other
            // preference gives the light one.
            bool dark = preference == ThemePreference.Dark
                || (preference == ThemePreference.System && WindowsPrefersDark());
            ResourceDictionary palette = new ResourceDictionary();
            palette.Source = new Uri(dark ? "Themes/Dark.xaml" : "Themes/Light.xaml", UriKind.Relative);
            // Slot 0 of the merged dictionaries is treated as the palette and replaced in place,
            // so repeated theme changes do not stack dictionaries.
            if (Resources.MergedDictionaries.Count > 0)
            {
                Resources.MergedDictionaries[0] = palette;
            }
            else
            {
                Resources.MergedDictionaries.Add(palette);
            }
        }

        private static bool WindowsPrefersDark()
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize"))
                {
                    if (key == null)
                    {
                        return false;
                    }
                    object value = key.GetValue("AppsUseLightTheme");
                    // AppsUseLightTheme set to 0 means dark; a missing key, a missing value or a
                    // non-integer value reads as light.
                    return value is int && ((int)value) == 0;
                }
            }
            catch (SecurityException)
            {
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
        }

        private void OnDispatcherException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            // Marking the exception handled keeps the application running after a UI-thread
            // failure.
            e.Handled = true;
            Report(e.Exception);
        }

        private void OnDomainException(object sender, UnhandledExceptionEventArgs e)
        {
            // ExceptionObject is not always an Exception; any other object becomes null and Report
            // ignores it.
            Report(e.ExceptionObject as Exception);
        }

        private void Report(Exception error)
        {
            if (error == null)
            {
                return;
            }
            try
            {
                // When BRINOTO_UI_DIAGNOSTIC names a file, the full exception text is appended to
                // it.
                string path = Environment.GetEnvironmentVariable("BRINOTO_UI_DIAGNOSTIC");
                if (!string.IsNullOrEmpty(path))
                {
                    File.AppendAllText(path, error + Environment.NewLine);
                }
                // Failures while reporting, including from the dialog itself, are swallowed so the
                // handler never throws.
                MessageBox.Show(Loc.Current.Get("Error_Unexpected"), "Brinoto",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            catch (Exception)
            {
            }
        }
    }
}
