using System;
using System.Drawing;
using System.Windows.Forms;
using Brinoto.App.Localization;

namespace Brinoto.App.Tray
{
    /// <summary>
    /// The tray icon and its menu. The shell calls into this; the menu raises events the shell handles.
    /// The icon is swapped when the connection state changes.
    /// </summary>
    public sealed class TrayIcon : IDisposable
    {
        private readonly NotifyIcon _icon;
        private readonly ToolStripMenuItem _open;
        private readonly ToolStripMenuItem _toggle;
        private readonly ToolStripMenuItem _exit;
        /// <summary>
        /// The branding cache owns the icon handles; the NotifyIcon only borrows them.
        /// </summary>
        private readonly TrayBranding _branding = new TrayBranding();
        private bool _connected;
        private bool _applied;
        private bool _disposed;

        public TrayIcon()
        {
            _open = new ToolStripMenuItem();
            _open.Click += delegate { Raise(OpenRequested); };

            _toggle = new ToolStripMenuItem();
            _toggle.Click += delegate { Raise(ToggleRequested); };

            _exit = new ToolStripMenuItem();
            _exit.Click += delegate { Raise(ExitRequested); };

            var menu = new ContextMenuStrip();
            menu.Items.Add(_open);
            menu.Items.Add(_toggle);
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(_exit);

            _icon = new NotifyIcon();
            _icon.ContextMenuStrip = menu;
            _icon.Visible = true;
            _icon.DoubleClick += delegate { Raise(OpenRequested); };

            // The first Apply always takes effect because _applied starts false, even though the
            // state matches the defaults.
            Apply(false, "Brinoto");
            Relocalize(false);
        }

        /// <summary>Raised when the user wants the window to come to the front.</summary>
        public event EventHandler OpenRequested;

        /// <summary>Raised when the user asks to connect or to disconnect.</summary>
        public event EventHandler ToggleRequested;

        /// <summary>Raised when the user picks Exit.</summary>
        public event EventHandler ExitRequested;

        /// <summary>Swaps the icon and the tooltip. Called only when something the eye can see changed.</summary>
        public void Apply(bool connected, string tooltip)
        {
            if (_disposed)
            {
                return;
            }

            string text = tooltip ?? "Brinoto";

            // Winforms refuses a tooltip of 64 characters and over.
            text = text.Length > 63 ? text.Substring(0, 60) + "…" : text;

            // Skipping unchanged updates avoids resetting the tray image when nothing visible
            // changed.
            if (_applied
                && _connected == connected
                && string.Equals(_icon.Text, text, StringComparison.Ordinal))
            {
                return;
            }

            _connected = connected;
            _applied = true;

            _icon.Icon = _branding.For(connected);
            _icon.Text = text;
        }

        /// <summary>True while the icon shows the connected state.</summary>
        public bool ShowsConnected
        {
            get { return _connected; }
        }

        /// <summary>The text the tooltip is showing.</summary>
        public string Tooltip
        {
            get { return _icon.Text ?? string.Empty; }
        }

        /// <summary>How many icons the tray has loaded.</summary>
        public int IconsCreated
        {
            get { return _branding.Created; }
        }

        /// <summary>Re-reads the menu wording.</summary>
        public void Relocalize(bool connected)
        {
            Loc loc = Loc.Current;
            _open.Text = loc.Get("Action_Open");
            _toggle.Text = loc.Get(connected ? "Action_Disconnect" : "Action_Connect");
            _exit.Text = loc.Get("Action_Exit");
            // Menu direction follows the language, so right-to-left cultures mirror the menu.
            _icon.ContextMenuStrip.RightToLeft = loc.IsRightToLeft ? RightToLeft.Yes : RightToLeft.No;
        }

        /// <summary>Shows a short notice in the tray bubble.</summary>
        public void Notify(string text, bool problem)
        {
            if (_disposed || string.IsNullOrEmpty(text))
            {
                return;
            }

            try
            {
                _icon.ShowBalloonTip(4000, "Brinoto", text,
                    problem ? ToolTipIcon.Warning : ToolTipIcon.Info);
            }
            catch (InvalidOperationException)
            {
                // The bubble is non-essential.
            }
        }

        /// <summary>Removes the icon from the tray.</summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;

            // Hidden before disposal so the icon does not linger in the tray.
            _icon.Visible = false;
            // Detached first, because the branding cache disposes the icon object itself just
            // below.
            _icon.Icon = null;
            _icon.Dispose();
            _branding.Dispose();
        }

        private static void Raise(EventHandler handler)
        {
            if (handler != null)
            {
                // The sender is always null; handlers must not rely on it.
                handler(null, EventArgs.Empty);
            }
        }
    }
}
