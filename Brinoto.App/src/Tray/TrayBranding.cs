using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;

namespace Brinoto.App.Tray
{
    /// <summary>
    /// Loads and caches the tray icons.
    ///
    /// <para>The artwork ships as two ICO files embedded in the assembly, one per connection state.</para>
    /// </summary>
    public sealed class TrayBranding : IDisposable
    {
        /// <summary>The tray shows this when the tunnel is up.</summary>
        public const string ConnectedResource = "Brinoto.App.Assets.brinoto-tray-connected.ico";

        /// <summary>And this otherwise.</summary>
        public const string IdleResource = "Brinoto.App.Assets.brinoto-tray-idle.ico";

        /// <summary>
        /// Keyed by the resource name, so each icon is read once and the same instance is returned
        /// to every caller until Dispose.
        /// </summary>
        private readonly Dictionary<string, Icon> _cache = new Dictionary<string, Icon>(StringComparer.Ordinal);
        private readonly object _gate = new object();
        private bool _disposed;

        /// <summary>The icon to show for the given state.</summary>
        public Icon For(bool connected)
        {
            return Load(connected ? ConnectedResource : IdleResource);
        }

        /// <summary>Loads one of the shipped icons, reusing the copy already in hand.</summary>
        public Icon Load(string resource)
        {
            if (string.IsNullOrEmpty(resource))
            {
                throw new ArgumentException("A resource name is required.", "resource");
            }

            // The disposed check and the cache lookup share one lock, so no icon can be added
            // after Dispose has emptied the cache.
            lock (_gate)
            {
                if (_disposed)
                {
                    throw new ObjectDisposedException("TrayBranding");
                }

                Icon icon;
                if (_cache.TryGetValue(resource, out icon))
                {
                    return icon;
                }

                icon = Read(resource);
                _cache[resource] = icon;
                return icon;
            }
        }

        /// <summary>How many icons have been loaded.</summary>
        public int Created
        {
            get
            {
                lock (_gate)
                {
                    return _cache.Count;
                }
            }
        }

        /// <summary>True once the owner has disposed the cache.</summary>
        public bool IsDisposed
        {
            get
            {
                lock (_gate)
                {
                    return _disposed;
                }
            }
        }

        private static Icon Read(string resource)
        {
            // Icon is built from the stream inside the using block; a missing resource fails
            // loudly rather than leaving the tray without an icon.
            using (Stream stream = typeof(TrayBranding).Assembly.GetManifestResourceStream(resource))
            {
                if (stream == null)
                {
                    throw new InvalidOperationException("The branding resource '" + resource + "' is not in this build.");
                }

                return new Icon(stream);
            }
        }

        /// <summary>Releases every loaded icon. Safe to call more than once.</summary>
        public void Dispose()
        {
            lock (_gate)
            {
                if (_disposed)
                {
                    return;
                }

                _disposed = true;
                // The cache owns these icons, so callers must not dispose what Load returned, and
                // must not use it after this point.
                foreach (KeyValuePair<string, Icon> entry in _cache)
                {
                    entry.Value.Dispose();
                }

                _cache.Clear();
            }
        }
    }
}
