using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace GalvoFen.Services
{
    /// <summary>
    /// Mẫu dự án GalvoFen: tệp .int gồm mẫu của GalvoFen, mẫu công ty và các mẫu đã chọn bên ngoài được ghi nhớ.
    /// </summary>
    public static class InbTemplates
    {
        public const string Extension = ".int";

        /// <summary>Tối đa số mẫu .int chọn bên ngoài ghi nhớ.</summary>
        public const int MaxBrowsed = 10;

        /// <summary>
        /// When set, replaces the per-user settings file; meant for pointing the settings at
        /// another location, such as in tests.
        /// </summary>
        public static string SettingsPathOverride { get; set; }
        private static string SettingsPath =>
            SettingsPathOverride ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalvoFen", "new-project.json");

        public static bool IsTemplatePath(string path) =>
            path != null && path.EndsWith(Extension, StringComparison.OrdinalIgnoreCase);

        /// <summary>Thứ tự: mẫu của GalvoFen (Kết cấu, Kiến trúc), mẫu của GalvoFen khác, mẫu công ty, đã chọn, cuối cùng "Không dùng mẫu".</summary>
        public static List<InbTemplateItem> List()
        {
            // Synced before listing so the bundled template folder is populated before it is
            // scanned.
            InbSystemContent.EnsureSynced();
            var list = new List<InbTemplateItem>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Dedupe on the normalised full path: the first source to add a file wins, so a
            // bundled file keeps its friendly name and is not listed again alphabetically or as
            // browsed.
            void Add(InbTemplateItem it) { if (it.Path != null && seen.Add(Full(it.Path))) list.Add(it); }

            var sys = Files(InbSystemContent.TemplateRoot);
            foreach (var (file, name, info) in SystemNames)
            {
                var p = sys.FirstOrDefault(f => Path.GetFileNameWithoutExtension(f).Equals(file, StringComparison.OrdinalIgnoreCase));
                if (p != null) Add(new InbTemplateItem { Name = name, Path = p, Source = "GalvoFen", Info = info, IsSystem = true });
            }
            foreach (var f in sys.OrderBy(f => f, StringComparer.CurrentCultureIgnoreCase))
                Add(new InbTemplateItem { Name = Stem(f), Path = f, Source = "GalvoFen", Info = "Mẫu của GalvoFen.", IsSystem = true });

            foreach (var f in Files(InbSystemContent.UserTemplateRoot).OrderBy(f => f, StringComparer.CurrentCultureIgnoreCase))
                Add(new InbTemplateItem { Name = Stem(f), Path = f, Source = "Công ty", Info = f });

            // Browsed entries whose file has vanished are hidden but stay in the settings until
            // pushed out by newer picks.
            foreach (var f in Load().Browsed.Where(File.Exists))
                Add(new InbTemplateItem { Name = Stem(f), Path = f, Source = "Đã chọn", Info = f, IsSystem = InbSystemContent.IsSystemPath(f) });

            // None is always last; the dialog relies on this to insert browsed picks just before
            // it and to select it with Last().
            list.Add(None);
            return list;
        }

        public static InbTemplateItem None { get; } =
            new InbTemplateItem { Name = "Không dùng mẫu", Source = "", Info = "Dự án trống: chưa có thư viện, loại nào." };

        public static InbTemplateItem ItemFor(string path) =>
            List().FirstOrDefault(i => i.Path != null && Full(i.Path) == Full(path))
            ?? new InbTemplateItem { Name = Stem(path), Path = path, Source = "Đã chọn", Info = path, IsSystem = InbSystemContent.IsSystemPath(path) };

        /// <summary>Mặc định: lựa chọn lần trước (rỗng = không dùng mẫu); không có thì mẫu đầu tiên của GalvoFen, cuối cùng "Không dùng mẫu".</summary>
        public static InbTemplateItem Default()
        {
            var list = List();
            var s = Load();
            if (s.Last != null)
            {
                // An empty stored value means the user last chose no template, which differs from
                // null (never chosen).
                if (s.Last.Length == 0) return None;
                var last = list.FirstOrDefault(i => i.Path != null && Full(i.Path) == Full(s.Last));
                if (last != null) return last;
            }
            // A remembered template that no longer lists falls back to the first bundled one.
            return list.FirstOrDefault(i => i.IsSystem) ?? None;
        }

        /// <summary>Ghi nhớ lựa chọn; mẫu nằm ngoài thư mục mẫu của GalvoFen và công ty được đưa vào danh sách đã chọn.</summary>
        public static void Remember(string path)
        {
            var s = Load();
            // Null is stored as an empty string so Default can tell "no template" apart from
            // "nothing remembered".
            s.Last = path ?? "";
            if (path != null && !InbSystemContent.IsSystemPath(path) && !Under(path, InbSystemContent.UserTemplateRoot))
            {
                s.Browsed.RemoveAll(p => Full(p) == Full(path));
                s.Browsed.Insert(0, path);
                // Most recent first, capped at MaxBrowsed; with 10 kept, picking an eleventh drops
                // the oldest.
                if (s.Browsed.Count > MaxBrowsed) s.Browsed.RemoveRange(MaxBrowsed, s.Browsed.Count - MaxBrowsed);
            }
            Save(s);
        }

        /// <summary>Tạo (nếu chưa có) thư mục mẫu công ty và trả về đường dẫn. Null khi không tạo được.</summary>
        public static string EnsureUserFolder()
        {
            try { Directory.CreateDirectory(InbSystemContent.UserTemplateRoot); return InbSystemContent.UserTemplateRoot; }
            catch (Exception) { return null; }
        }

        // ---- lưu ghi nhớ ----
        private sealed class Settings
        {
            public string Last { get; set; }
            public List<string> Browsed { get; set; } = new();
        }

        // ---- tiện ích ----
        private static readonly (string File, string Name, string Info)[] SystemNames =
        {
            ("KetCau", "Kết cấu", "Mẫu của GalvoFen: cột, dầm, móng đơn, sàn, tường bê tông chịu lực (2 loại mỗi thư viện)."),
            ("KienTruc", "Kiến trúc", "Mẫu của GalvoFen: tường gạch, tường và sàn bê tông không chịu lực, cửa đi, cửa sổ."),
        };

        private static string Stem(string p) => Path.GetFileNameWithoutExtension(p);
        /// <summary>
        /// Uppercased and stripped of trailing separators so paths compare equal regardless of case
        /// or a trailing slash; on a malformed path it falls back to the raw text.
        /// </summary>
        private static string Full(string p) { try { return Path.GetFullPath(p).TrimEnd('\\', '/').ToUpperInvariant(); } catch { return p.ToUpperInvariant(); } }

        private static bool Under(string path, string dir)
        {
            var f = Full(path);
            var d = Full(dir);
            // The separator is appended so a sibling folder sharing a name prefix does not count
            // as inside.
            return f.StartsWith(d + "\\", StringComparison.Ordinal) || f.StartsWith(d + "/", StringComparison.Ordinal);
        }

        private static List<string> Files(string dir)
        {
            try { return Directory.Exists(dir) ? Directory.GetFiles(dir, "*" + Extension, SearchOption.TopDirectoryOnly).ToList() : new List<string>(); }
            catch { return new List<string>(); }
        }

        private static Settings Load()
        {
            // A missing, unreadable or malformed settings file yields empty settings rather than
            // an error.
            try { if (File.Exists(SettingsPath)) return JsonSerializer.Deserialize<Settings>(File.ReadAllText(SettingsPath)) ?? new Settings(); }
            catch (Exception) { }
            return new Settings();
        }

        private static void Save(Settings s)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath));
                File.WriteAllText(SettingsPath, JsonSerializer.Serialize(s, new JsonSerializerOptions { WriteIndented = true }));
            }
            catch (Exception) { }
        }
    }
}
