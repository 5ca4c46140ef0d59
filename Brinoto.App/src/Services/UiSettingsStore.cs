using System;
using System.IO;
using System.Text;
using Newtonsoft.Json;

namespace Brinoto.App.Services
{
    /// <summary>
    /// Keeps the preferences as JSON in <c>%LOCALAPPDATA%\Brinoto\ui-settings.json</c>. A file that
    /// is missing or does not read gives the defaults; a save writes a new file beside the old one
    /// and swaps it in, so a crash mid-write never leaves half a file.
    /// </summary>
    public sealed class UiSettingsStore : IUiSettingsStore
    {
        public const string FileName = "ui-settings.json";

        private static readonly JsonSerializerSettings Json = new JsonSerializerSettings { Formatting = Formatting.Indented };

        private readonly string _path;

        public UiSettingsStore()
            : this(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Brinoto", FileName))
        {
        }

        public UiSettingsStore(string path)
        {
            if (string.IsNullOrEmpty(path)) { throw new ArgumentNullException("path"); }
            _path = path;
        }

        public UiSettings Load()
        {
            try
            {
                if (!File.Exists(_path))
                {
                    return new UiSettings();
                }
                string text = File.ReadAllText(_path, Encoding.UTF8);
                return JsonConvert.DeserializeObject<UiSettings>(text, Json) ?? new UiSettings();
            }
            catch (JsonException)
            {
                return new UiSettings();
            }
            catch (IOException)
            {
                return new UiSettings();
            }
            catch (UnauthorizedAccessException)
            {
                return new UiSettings();
            }
        }

        /// <summary>A save that cannot be written is dropped; the window keeps working with what it holds.</summary>
        public void Save(UiSettings settings)
        {
            if (settings == null) { throw new ArgumentNullException("settings"); }
            string temporary = _path + ".tmp";
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_path));
                File.WriteAllText(temporary, JsonConvert.SerializeObject(settings, Json), new UTF8Encoding(false));
                if (File.Exists(_path))
                {
                    File.Replace(temporary, _path, null);
                }
                else
                {
                    File.Move(temporary, _path);
                }
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }
}
