/*
 * Keeps one shared map of TimeLiner column names to on/off flags, read from TimeLiner_Columns.json
 * in the TimeLiner folder. The map is loaded when the singleton is built and again whenever the
 * current project changes. Save replaces the map, writes it back as indented camel-case JSON and
 * marks the current project dirty.
 */
using System.IO;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using GalvoFen.Models;


namespace GalvoFen.Services
{
    public class TimeLinerColumnService
    {
        public static TimeLinerColumnService Instance { get; } = new TimeLinerColumnService();

        private TimeLinerColumnService()
        {
            Load();
            // Reload empties the map before loading, so switching to a project without the file
            // drops the previous project's flags.
            ProjectContext.CurrentChanged += (_, _) => Reload();
        }

        private static readonly JsonSerializerOptions _opts = new()
        {
            WriteIndented = true,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        };

        private Dictionary<string, bool> _columns = new();

        public IReadOnlyDictionary<string, bool> Columns => _columns;

        private static string FilePathColumns =>
            Path.Combine(FilePath.TimeLiner, "TimeLiner_Columns.json");

        private void Reload()
        {
            _columns = new Dictionary<string, bool>();
            Load();
        }

        private void Load()
        {
            string path = FilePathColumns;
            // A missing, blank, unreadable or null file leaves the map unchanged, and read errors
            // are swallowed.
            if (!File.Exists(path)) return;

            try
            {
                string json = File.ReadAllText(path);
                if (string.IsNullOrWhiteSpace(json)) return;

                var loaded = JsonSerializer.Deserialize<Dictionary<string, bool>>(json, _opts);
                if (loaded != null)
                    _columns = loaded;
            }
            catch { }
        }

        public void Save(Dictionary<string, bool> columns)
        {
            try
            {
                // The map is replaced before writing, so if the write fails the new flags still
                // apply in memory.
                _columns = columns;
                string path = FilePathColumns;
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                string json = JsonSerializer.Serialize(_columns, _opts);
                File.WriteAllText(path, json);
                ProjectContext.Current?.MarkDirty();
            }
            catch (Exception ex)
            {
                BTMessage.ShowError(
                    $"Không lưu được cấu hình cột TimeLiner:\n{ex.Message}", ex);
            }
        }

        /// <summary>
        /// A column with no saved entry gets defaultValue, so an unsaved column shows unless the
        /// caller passes false.
        /// </summary>
        public bool GetColumn(string colName, bool defaultValue = true)
            => _columns.TryGetValue(colName, out bool v) ? v : defaultValue;
    }
}
