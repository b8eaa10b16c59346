using System;
using System.IO;
using System.Text.Json;

namespace GalvoFen
{
    /// <summary>
    /// Tuỳ chọn của màn hình giới thiệu — lưu ở LocalAppData (không dính roaming).
    /// </summary>
    public sealed class StartScreenSettings
    {
        /// <summary>
        /// Defaults to true, so a missing file, or a JSON object lacking this key, shows the start
        /// screen.
        /// </summary>
        public bool ShowOnStartup { get; set; } = true;

        /// <summary>
        /// Per-machine LocalAppData, so the choice does not roam with the user profile.
        /// </summary>
        private static string FilePath =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                         "GalvoFen", "startscreen.json");

        public static StartScreenSettings Load()
        {
            try
            {
                if (File.Exists(FilePath))
                {
                    var loaded = JsonSerializer.Deserialize<StartScreenSettings>(File.ReadAllText(FilePath));
                    // A "null" JSON literal deserializes to null and falls through to the
                    // defaults, the same as a corrupt file.
                    if (loaded != null) return loaded;
                }
            }
            catch (Exception) { /* hỏng → mặc định */ }
            return new StartScreenSettings();
        }

        public void Save()
        {
            try
            {
                // The folder may not exist on first save. Failures are swallowed, so an unwritable
                // disk only loses the preference.
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
            }
            catch (Exception) { /* không lưu được thì thôi, không phá app */ }
        }
    }
}
