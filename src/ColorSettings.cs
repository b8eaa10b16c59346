/*
 * Persists one opaque RGB color in a small JSON file under FilePath.ColorSetting, so that the
 * pickers can start from the last choice. Both methods swallow every exception: a failed save is
 * lost without notice, and a missing, unreadable or invalid file reads as black.
 */
using System.IO;
using System.Text.Json;
using System.Windows.Media;

namespace GalvoFen
{
    public static class ColorSettings
    {
        /// <summary>
        /// Resolved once, when the class is first used.
        /// </summary>
        private static readonly string SettingsPath = Path.Combine(FilePath.ColorSetting, "ColorSettings.json" );

        /// <summary>
        /// Only R, G and B are stored; alpha is dropped on save and comes back as 255 through
        /// FromRgb.
        /// </summary>
        public class ColorPreferences
        {
            public byte R { get; set; }
            public byte G { get; set; }
            public byte B { get; set; }
        }

        public static void SaveLastColor(Color color)
        {
            try
            {
                var prefs = new ColorPreferences
                {
                    R = color.R,
                    G = color.G,
                    B = color.B
                };

                // Tạo thư mục nếu chưa tồn tại
                Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);

                string json = JsonSerializer.Serialize(prefs);
                File.WriteAllText(SettingsPath, json);
            }
            catch { }
        }

        public static Color GetLastColor()
        {
            try
            {
                if (File.Exists(SettingsPath))
                {
                    string json = File.ReadAllText(SettingsPath);
                    var prefs = JsonSerializer.Deserialize<ColorPreferences>(json);
                    // A file holding the JSON literal null deserializes to null and falls through
                    // to black.
                    if (prefs != null)
                    {
                        return Color.FromRgb(prefs.R, prefs.G, prefs.B);
                    }
                }
            }
            catch { }

            return Colors.Black; // Default
        }
    }
}
