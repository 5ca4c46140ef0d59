using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;

namespace Brinoto.App.Localization
{
    /// <summary>
    /// The window's words. Each language is a table of keys; a key the current language lacks is
    /// taken from English, and a key English lacks shows as itself, so a gap is visible but never
    /// blank. Numbers and dates in formatted text follow the current language.
    ///
    /// <para>The indexer lets markup bind a label as <c>{Binding [Key], Source={x:Static l:Loc.Current}}</c>;
    /// switching the language re-reads every such label.</para>
    /// </summary>
    public sealed class Loc : INotifyPropertyChanged
    {
        public const string English = "en-US";

        private const string ResourcePrefix = "Brinoto.App.Localization.";
        private const string ResourceSuffix = ".txt";

        private static readonly Loc Shared = new Loc(LoadEmbedded());

        private readonly Dictionary<string, IDictionary<string, string>> _tables;
        private readonly IDictionary<string, string> _fallback;
        private IDictionary<string, string> _active;
        private CultureInfo _culture;

        /// <summary>Takes the tables by culture name; the English table is the fallback.</summary>
        public Loc(IDictionary<string, IDictionary<string, string>> tables)
        {
            if (tables == null) { throw new ArgumentNullException("tables"); }
            _tables = new Dictionary<string, IDictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<string, IDictionary<string, string>> pair in tables)
            {
                _tables[pair.Key] = pair.Value;
            }
            IDictionary<string, string> english;
            _fallback = _tables.TryGetValue(English, out english)
                ? english
                : new Dictionary<string, string>(StringComparer.Ordinal);
            _active = _fallback;
            _culture = CultureInfo.GetCultureInfo(English);
        }

        /// <summary>The one the whole window uses.</summary>
        public static Loc Current
        {
            get { return Shared; }
        }

        public event EventHandler LanguageChanged;

        public event PropertyChangedEventHandler PropertyChanged;

        public CultureInfo Culture
        {
            get { return _culture; }
        }

        public bool IsRightToLeft
        {
            get { return _culture.TextInfo.IsRightToLeft; }
        }

        public string this[string key]
        {
            get { return Get(key); }
        }

        /// <summary>Switches the language. Null or a language without a table gives English.</summary>
        public void Use(string culture)
        {
            string chosen = !string.IsNullOrEmpty(culture) && _tables.ContainsKey(culture) ? culture : English;
            if (string.Equals(chosen, _culture.Name, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            _culture = CultureInfo.GetCultureInfo(chosen);
            _active = TableFor(chosen);

            PropertyChangedEventHandler changed = PropertyChanged;
            if (changed != null)
            {
                changed(this, new PropertyChangedEventArgs("Item[]"));
                changed(this, new PropertyChangedEventArgs("IsRightToLeft"));
            }
            EventHandler handler = LanguageChanged;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        /// <summary>Whether the current language itself has the key; English does not count.</summary>
        public bool Has(string key)
        {
            return key != null && _active.ContainsKey(key);
        }

        public string Get(string key)
        {
            if (key == null)
            {
                return string.Empty;
            }
            return Lookup(key) ?? key;
        }

        /// <summary>
        /// Looks up <paramref name="key"/>, then <paramref name="fallbackKey"/>. An empty fallback key
        /// means no text at all.
        /// </summary>
        public string Get(string key, string fallbackKey)
        {
            string text = Lookup(key);
            if (text != null)
            {
                return text;
            }
            if (fallbackKey == null)
            {
                return key ?? string.Empty;
            }
            if (fallbackKey.Length == 0)
            {
                return string.Empty;
            }
            return Lookup(fallbackKey) ?? fallbackKey;
        }

        /// <summary>Fills the text's placeholders with the current language's number formats.</summary>
        public string Format(string key, params object[] args)
        {
            string pattern = Get(key);
            try
            {
                return string.Format(_culture, pattern, args ?? new object[0]);
            }
            catch (FormatException)
            {
                // A translation with a broken placeholder still says something.
                return pattern;
            }
        }

        private string Lookup(string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                return null;
            }
            string text;
            if (_active.TryGetValue(key, out text))
            {
                return text;
            }
            return _fallback.TryGetValue(key, out text) ? text : null;
        }

        private IDictionary<string, string> TableFor(string culture)
        {
            IDictionary<string, string> table;
            return _tables.TryGetValue(culture, out table) ? table : _fallback;
        }

        /// <summary>
        /// Reads the tables shipped in the assembly, one per language, named
        /// <c>Brinoto.App.Localization.&lt;culture&gt;.txt</c>.
        /// </summary>
        private static IDictionary<string, IDictionary<string, string>> LoadEmbedded()
        {
            var tables = new Dictionary<string, IDictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            Assembly assembly = typeof(Loc).Assembly;
            foreach (string name in assembly.GetManifestResourceNames())
            {
                if (!name.StartsWith(ResourcePrefix, StringComparison.Ordinal)
                    || !name.EndsWith(ResourceSuffix, StringComparison.Ordinal))
                {
                    continue;
                }
                string culture = name.Substring(ResourcePrefix.Length,
                    name.Length - ResourcePrefix.Length - ResourceSuffix.Length);
                using (Stream stream = assembly.GetManifestResourceStream(name))
                using (var reader = new StreamReader(stream, Encoding.UTF8))
                {
                    tables[culture] = Parse(reader);
                }
            }
            return tables;
        }

        /// <summary>
        /// One <c>Key=Text</c> a line. Blank lines and lines starting with <c>#</c> are skipped;
        /// <c>\n</c> in a text is a line break.
        /// </summary>
        private static IDictionary<string, string> Parse(TextReader reader)
        {
            var table = new Dictionary<string, string>(StringComparer.Ordinal);
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                if (line.Length == 0 || line[0] == '#')
                {
                    continue;
                }
                int split = line.IndexOf('=');
                if (split <= 0)
                {
                    continue;
                }
                string key = line.Substring(0, split).Trim();
                string text = line.Substring(split + 1).Replace("\\n", "\n");
                table[key] = text;
            }
            return table;
        }
    }
}
