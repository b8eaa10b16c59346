using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using GalvoFen.Services;

namespace GalvoFen.Anim4D;

/// <summary>
/// Thư viện mô phỏng: mỗi mục là một thư mục trong
/// viewer/userlib/&lt;id&gt;/ gồm rig.json + model.glb,
/// đường dẫn ảo https://myapp.local/userlib/&lt;id&gt;/....
///
/// Thư viện hệ thống (IsSystem=true) không xoá được nếu chưa mở khoá quyền nội bộ —
/// nhưng người dùng được CHỈNH thông số; phần chỉnh sửa lưu riêng bên ngoài
/// thư viện, trong AppData\Local\GalvoFen\userlib-user\&lt;id&gt;.json;
/// xoá phần đó = về Mặc định (LoadRig lại trả đúng bản gốc).
/// </summary>
public static class AnimLibraryService
{
    public const string LibFolder = "userlib";
    public const string ImportFolder = "_import";

    public static string LibraryRoot
    {
        get
        {
            var path = Path.Combine(ViewerAssetsService.GetRuntimeViewerDir(), LibFolder);
            Directory.CreateDirectory(path);
            return path;
        }
    }

    public static string ImportRoot => Path.Combine(LibraryRoot, ImportFolder);

    /// <summary>Thư viện mô phỏng vừa đổi (xoá/thêm/lưu chỉnh sửa...) — các nơi
    /// đang hiển thị thư viện nghe sự kiện này để tải lại.</summary>
    public static event Action? LibraryChanged;
    public static void NotifyLibraryChanged()
    {
        // A listener that throws must not break the delete or save that raised the event.
        try { LibraryChanged?.Invoke(); }
        catch (Exception) { }
    }

    public static string ItemDir(string id) => Path.Combine(LibraryRoot, id);

    public static string ToVirtualUrl(string fullPath)
    {
        var rel = Path.GetRelativePath(ViewerAssetsService.GetRuntimeViewerDir(), fullPath)
            .Replace('\\', '/');
        var segs = rel.Split('/');
        // Each path segment is escaped on its own, so the "/" separators stay literal while spaces
        // and non-ASCII letters in names are percent-encoded.
        for (int i = 0; i < segs.Length; i++) segs[i] = Uri.EscapeDataString(segs[i]);
        return "https://myapp.local/" + string.Join("/", segs);
    }

    /// <summary>
    /// An id is 1 to 64 characters: lowercase ASCII, digits and underscore, and it must not start
    /// with an underscore. This keeps it usable both as a folder name and as a URL segment.
    /// </summary>
    private static readonly Regex IdRx = new(@"^[a-z0-9][a-z0-9_]{0,63}$");

    /// <summary>
    /// "_import" is reserved because it is the staging folder inside the library root.
    /// </summary>
    public static bool IsValidId(string? id) =>
        id != null && IdRx.IsMatch(id) && id != ImportFolder;

    /// <summary>Gợi ý mã từ tên: bỏ dấu tiếng Việt, thường hoá, ký tự lạ → "_".</summary>
    public static string ToId(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return "";
        // FormD splits accented letters into a base letter and combining marks. The marks are then
        // skipped, so "Cẩu" becomes "cau". "đ" has no decomposition, so it is mapped by hand.
        var norm = s.Trim().Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder();
        foreach (var ch in norm)
        {
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(ch)
                == System.Globalization.UnicodeCategory.NonSpacingMark) continue;
            var c = ch == 'đ' || ch == 'Đ' ? 'd' : char.ToLowerInvariant(ch);
            if ((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9')) sb.Append(c);
            else if (c == '_' || char.IsWhiteSpace(c) || c == '-' || c == '.' || c == ',') sb.Append('_');
        }
        // Runs of underscores are collapsed and trimmed at the ends. For example, "Máy - Đào"
        // becomes "may_dao". Trimming after the 64-character cut keeps the trailing underscore
        // out.
        var id = Regex.Replace(sb.ToString(), "_+", "_").Trim('_');
        if (id.Length > 64) id = id.Substring(0, 64).TrimEnd('_');
        return id;
    }

    public static List<AnimLibraryItem> ListItems()
    {
        var list = new List<AnimLibraryItem>();
        try
        {
            foreach (var dir in Directory.GetDirectories(LibraryRoot))
            {
                var id = Path.GetFileName(dir);
                // The staging folder and dot-folders are skipped. Folders whose rig cannot be
                // loaded are left out without notice.
                if (id == ImportFolder || id.StartsWith(".")) continue;
                var rigPath = Path.Combine(dir, "rig.json");
                var rig = LoadRig(id);
                if (rig == null) continue;
                list.Add(new AnimLibraryItem
                {
                    Id = id, Dir = dir, Rig = rig,
                    HasUserEdits = rig.IsSystem == true && HasUserEdits(id),
                    Modified = File.GetLastWriteTime(rigPath),
                });
            }
        }
        catch (Exception ex) { App.WriteErrorLog(nameof(AnimLibraryService), ex); }
        return list.OrderBy(i => i.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    public static void DeleteItem(string id)
    {
        if (!IsSafeFolderName(id)) throw new ArgumentException("Mã mục thư viện không hợp lệ: " + id);
        if (IsSystemItem(id) && !CanManageSystem)
            throw new InvalidOperationException(
                "Đây là thư viện hệ thống, không xoá được. Bạn vẫn chỉnh được thông số, hoặc bấm Mặc định để bỏ phần đã chỉnh.");
        var dir = ItemDir(id);
        if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true);
        // Edits stored for the item are also removed, so a new item imported later with the same
        // id does not inherit old overrides.
        ResetUserEdits(id); // bỏ luôn bản người dùng đã chỉnh cho mục này
    }

    private static bool IsSafeFolderName(string id) =>
        !string.IsNullOrWhiteSpace(id)
        && id != ImportFolder
        && id.Trim('.').Length > 0
        && id == Path.GetFileName(id)
        && id.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;

    // ---------- Phân nhóm (loại máy) ----------

    public const char CategorySep = '/';
    public const string CatMachine = "Máy thi công";
    public const string CatCluster = "Cụm chi tiết thi công";
    public const string CatOther = "Khác";
    public const string CatPlant = "Cây xanh";

    /// <summary>Nhóm cấp 1, theo thứ tự hiển thị.</summary>
    public static readonly IReadOnlyList<string> MainGroups = new[]
    {
        "Máy thi công", "Cụm chi tiết thi công", "Văn phòng, lán trại", "Hàng rào, cổng",
        "Kho bãi, vật liệu", "Cây xanh", "An toàn, biển báo", "Điện nước, tiện ích",
        "Giao thông tạm", "Khác",
    };

    /// <summary>Nhóm cấp 2 GỢI Ý cho từng nhóm cấp 1 — KHÔNG chặn,
    /// nhập tay loại phụ nào cũng được; cái nào trùng gợi ý thì thống nhất cách viết.</summary>
    public static readonly IReadOnlyDictionary<string, string[]> SubGroups =
        new Dictionary<string, string[]>(StringComparer.CurrentCultureIgnoreCase)
        {
            ["Máy thi công"] = new[] { "Cẩu, nâng hạ", "Đào đắp, san lấp", "Vận chuyển", "Bê tông", "Cọc, nền móng", "Gia công" },
            ["Cụm chi tiết thi công"] = new[] { "Cốp pha", "Giàn giáo" },
            ["Cây xanh"] = new[] { "Cây bóng mát", "Cây hoa, cây cảnh", "Cây ăn trái", "Cây bụi, hoa cỏ" },
        };

        /// <summary>Nhóm ghi cũ → nhóm chuẩn chung để danh sách nhóm gọn và thống nhất.</summary>
        private static readonly IReadOnlyDictionary<string, string> SubAliases =
            new Dictionary<string, string>(StringComparer.CurrentCultureIgnoreCase)
            {
                ["Cây xanh/Cây bụi, cỏ"] = "Cây bụi, hoa cỏ",
            };

    /// <summary>Các thông số của bộ phận được phép chỉnh và lưu riêng.</summary>
    private static readonly string[] PartKeys =
    {
        "joint", "invert", "min", "max", "limitsAuto", "axis", "axisSource",
        "center", "show", "radius", "steerAxis", "pivot",
    };

    public static string DefaultCategory(string kind) => kind == "cluster" ? CatCluster
        : kind == "plant" ? CatPlant : CatMachine;

    /// <summary>Chuẩn hoá nhóm: khoảng trắng gọn, "/" ngăn cấp nhóm; tên cấp 1
    /// khớp cách viết gần đúng (khác hoa/thường) thì về đúng tên gợi ý.</summary>
    public static string? NormalizeCategory(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        var parts = s.Replace('\\', '/').Split('/')
            .Select(p => Regex.Replace(p.Trim(), @"\s+", " "))
            .Where(p => p.Length > 0).ToList();
        if (parts.Count == 0) return null;
        var main = MainGroups.FirstOrDefault(g => string.Equals(g, parts[0], StringComparison.CurrentCultureIgnoreCase));
        if (main != null) parts[0] = main;
        if (parts.Count == 1) return parts[0];
        // Deeper levels are joined into the second level with " - ", so a category has at most two
        // levels. For example, "A/B/C" becomes "A/B - C".
        var sub = string.Join(" - ", parts.Skip(1));
        if (SubAliases.TryGetValue(parts[0] + "/" + sub, out var canonical)) sub = canonical;
        if (SubGroups.TryGetValue(parts[0], out var subs))
            sub = subs.FirstOrDefault(x => string.Equals(x, sub, StringComparison.CurrentCultureIgnoreCase)) ?? sub;
        return parts[0] + CategorySep + sub;
    }

    public static string CategoryOf(RigDocument rig) => NormalizeCategory(rig.Category) ?? DefaultCategory(rig.Kind);

    /// <summary>Cắt nhóm "Cấp 1/Cấp 2" thành từng phần để hiển thị và lọc.</summary>
    public static (string Group, string Sub) SplitCategory(string category)
    {
        var c = NormalizeCategory(category) ?? CatOther;
        var i = c.IndexOf(CategorySep);
        return i < 0 ? (c, "") : (c[..i], c[(i + 1)..]);
    }

    public static int GroupOrder(string group)
    {
        int primaryIndex = -1;
        for (int i = 0; i < MainGroups.Count; i++)
            if (string.Equals(MainGroups[i], group, StringComparison.CurrentCultureIgnoreCase)) primaryIndex = i;
        // A known group sorts at index×10. An unknown group gets (10−1)×10−5 = 85, which puts it
        // just before "Khác" at 90.
        return primaryIndex >= 0 ? primaryIndex * 10 : (MainGroups.Count - 1) * 10 - 5;
    }

    public static int SubGroupOrder(string group, string sub)
    {
        // A category with no subgroup returns 999, which CategoryChoices maps to −1, so the bare
        // group sorts before its subgroups. Suggested subgroups keep their listed order, and
        // typed-in ones get 500 and come after them.
        if (string.IsNullOrEmpty(sub)) return 999;
        if (SubGroups.TryGetValue(group, out var subs))
            for (int i = 0; i < subs.Length; i++)
                if (string.Equals(subs[i], sub, StringComparison.CurrentCultureIgnoreCase)) return i;
        return 500;
    }

    /// <summary>Danh sách nhóm cho dropdown: mặc định + nhóm đang có.</summary>
    public static List<string> CategoryChoices(IEnumerable<AnimLibraryItem>? items = null)
    {
        var set = new List<string>();
        foreach (var g in MainGroups)
        {
            set.Add(g);
            if (SubGroups.TryGetValue(g, out var subs))
                foreach (var s in subs) set.Add(g + CategorySep + s);
        }
        if (items != null)
            foreach (var c in items.Select(i => i.Category).Distinct())
                if (!set.Contains(c, StringComparer.CurrentCultureIgnoreCase)) set.Add(c);
        return set.OrderBy(c => GroupOrder(SplitCategory(c).Group))
            .ThenBy(c => SplitCategory(c).Group, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(c => SubGroupOrder(SplitCategory(c).Group, SplitCategory(c).Sub) == 999 ? -1 : SubGroupOrder(SplitCategory(c).Group, SplitCategory(c).Sub))
            .ThenBy(c => c, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    // ---------- Chỉnh sửa thư viện hệ thống (lưu riêng, không động gốc) ----------

    /// <summary>Có mở khoá quyền nội bộ hay không — cho phép XOÁ một mục đang mang
    /// nhãn "hệ thống". Lấy từ giấy phép hiện tại; đọc lỗi thì coi như không.</summary>
    public static bool CanManageSystem
    {
        get
        {
            try
            {
                return License.LicenseService.Current.IsInternal;
            }
            catch { return false; }
        }
    }

    /// <summary>Thư mục lưu các bản người dùng đã chỉnh thư viện hệ thống — nằm NGOÀI
    /// viewer/userlib nên mỗi lần cập nhật phần mềm (ghi đè thư mục cài đặt) không
    /// ảnh hưởng, trừ khi người ta tự bấm "Mặc định".</summary>
    public static string UserEditsRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "GalvoFen", "userlib-user");

    public static string UserEditsPath(string id) => Path.Combine(UserEditsRoot, id + ".json");

    public static bool HasUserEdits(string id) => IsSafeFolderName(id) && File.Exists(UserEditsPath(id));

    /// <summary>Thời điểm sửa gần nhất (ticks UTC). 0 = chưa chỉnh gì.</summary>
    public static long UserEditsTicks(string id) =>
        HasUserEdits(id) ? File.GetLastWriteTimeUtc(UserEditsPath(id)).Ticks : 0;

    /// <summary>Đọc thẳng rig.json GỐC, không gộp bản người dùng đã chỉnh.</summary>
    public static RigDocument? LoadBaseRig(string id)
    {
        if (!IsSafeFolderName(id)) return null;
        return RigDocument.Load(Path.Combine(ItemDir(id), "rig.json"));
    }

    public static bool IsSystemItem(string id) => LoadBaseRig(id)?.IsSystem == true;

    /// <summary>Đọc mục thư viện, GỘP thêm thông số mà người dùng đã chỉnh trước
    /// đó (nếu là mục hệ thống có lưu chỉnh sửa).</summary>
    public static RigDocument? LoadRig(string id)
    {
        var rig = LoadBaseRig(id);
        // Overrides are applied only to items marked IsSystem. A non-system item edits its own
        // rig.json, so a leftover edits file for it is ignored.
        if (rig == null || rig.IsSystem != true || !HasUserEdits(id)) return rig;
        try
        {
            var json = File.ReadAllText(UserEditsPath(id));
            var edits = JsonSerializer.Deserialize<RigUserEdits>(json, RigDocument.JsonOpts);
            if (edits != null) ApplyUserEdits(rig, edits);
        }
        catch (Exception) { }
        return rig;
    }

    /// <summary>Gộp bản chỉnh sửa phần: chỉ thay đúng thông số người dùng ghi
    /// thành giá trị mới, phần còn lại giữ nguyên. Ghi đè = null → XOÁ hẳn
    /// thông số đó.</summary>
    public static void ApplyUserEdits(RigDocument rig, RigUserEdits edits)
    {
        if (!string.IsNullOrWhiteSpace(edits.Name)) rig.Name = edits.Name.Trim();
        if (edits.Category != null) rig.Category = NormalizeCategory(edits.Category);
        if (edits.Parts == null) return;

        for (int i = 0; i < rig.Parts.Count; i++)
        {
            // Overrides are matched by part Id; an override for a part that no longer exists in
            // the base rig is ignored.
            if (!edits.Parts.TryGetValue(rig.Parts[i].Id, out var over) || over == null) continue;
            // Each part is merged as JSON: it is serialised, the edited keys are overwritten or
            // removed, then it is deserialised again. A null override removes the key, so it
            // returns to the RigPart default value.
            if (JsonSerializer.SerializeToNode(rig.Parts[i], RigDocument.JsonOpts) is not JsonObject merged) continue;
            foreach (var kv in over)
            {
                // Only the keys in PartKeys are applied, so an edits file cannot change other
                // fields of a part, such as its id.
                if (Array.IndexOf(PartKeys, kv.Key) < 0) continue; // khoá lạ → bỏ
                if (kv.Value == null) merged.Remove(kv.Key); else merged[kv.Key] = kv.Value.DeepClone();
            }
            var p = JsonSerializer.Deserialize<RigPart>(merged, RigDocument.JsonOpts);
            if (p != null) rig.Parts[i] = p;
        }
    }

    /// <summary>Ghi LỚP CHỈNH SỬA (chỉ ghi phần khác bản gốc) — sửa xong giống hệt
    /// gốc = bỏ luôn file. KHÔNG đụng vào viewer/userlib gốc, chỉ ghi vào
    /// UserEditsRoot, nên cập nhật phần mềm (ghi đè thư mục cài) không làm mất.</summary>
    public static bool SaveUserEdits(string id, RigDocument edited)
    {
        var orig = LoadBaseRig(id) ?? throw new InvalidOperationException($"Không đọc được dữ liệu gốc của mục {id}.");
        var edits = new RigUserEdits { Id = id, Updated = DateTime.Now.ToString("s", System.Globalization.CultureInfo.InvariantCulture) };

        var name = (edited.Name ?? "").Trim();
        if (name.Length > 0 && name != (orig.Name ?? "").Trim()) edits.Name = name;
        var cat = CategoryOf(edited);
        // Categories are compared after CategoryOf, so a blank category and the default of the
        // kind count as equal and are not saved.
        if (cat != CategoryOf(orig)) edits.Category = cat;

        var partEdits = new Dictionary<string, JsonObject>();
        foreach (var p in edited.Parts)
        {
            var o = orig.Parts.Find(q => q.Id == p.Id);
            // Parts that are not in the base rig cannot be stored as overrides, so they are
            // dropped from the saved edits.
            if (o == null) continue; // phần không có trong gốc — không lưu dạng chỉnh sửa
            if (JsonSerializer.SerializeToNode(p, RigDocument.JsonOpts) is not JsonObject pNode) continue;
            if (JsonSerializer.SerializeToNode(o, RigDocument.JsonOpts) is not JsonObject oNode) continue;
            var diff = new JsonObject();
            foreach (var key in PartKeys)
            {
                pNode.TryGetPropertyValue(key, out var pv);
                oNode.TryGetPropertyValue(key, out var ov);
                // A key whose value is missing or null in the edited part is saved as an explicit
                // null. ApplyUserEdits treats that null as "remove the key", so clearing min or
                // max survives a reload.
                if (!NodeEquals(pv, ov)) diff[key] = pv?.DeepClone(); // null = xoá khoá (min/max bỏ trống)
            }
            if (diff.Count > 0) partEdits[p.Id] = diff;
        }
        if (partEdits.Count > 0) edits.Parts = partEdits;

        // If nothing differs from the base rig, any old edits file is deleted, so HasUserEdits
        // becomes false again and the item shows no local changes.
        if (edits.Name == null && edits.Category == null && edits.Parts == null)
        {
            ResetUserEdits(id); // gì cũng = gốc → bỏ luôn bản chỉnh sửa cũ (nếu có)
            return false;
        }
        Directory.CreateDirectory(UserEditsRoot);
        var path = UserEditsPath(id);
        // The file is written to a temp file and then moved over the old one, so a crash during
        // the write cannot leave a half-written edits file that LoadRig would then skip.
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(edits, RigDocument.JsonOpts), new UTF8Encoding(false));
        File.Move(tmp, path, overwrite: true);
        return true;
    }

    /// <summary>Bỏ chỉnh sửa mục hệ thống → về đúng bản gốc có sẵn. Chưa chỉnh gì
    /// thì không có gì để xoá, không báo lỗi.</summary>
    public static void ResetUserEdits(string id)
    {
        if (HasUserEdits(id)) File.Delete(UserEditsPath(id));
    }

    /// <summary>Bằng nhau theo giá trị (số so sánh có sai số cho an toàn).</summary>
    private static bool NodeEquals(JsonNode? a, JsonNode? b)
    {
        if (a == null || b == null) return a == null && b == null;
        // Numbers compare with a relative tolerance of 1e-9, with a floor of absolute 1e-9 near
        // zero. For example, 0.1+0.2 equals 0.3 here, so float noise from the editor does not
        // create a spurious override.
        if (a is JsonValue va && b is JsonValue vb && va.TryGetValue<double>(out var da) && vb.TryGetValue<double>(out var db))
            return Math.Abs(da - db) <= 1e-9 * Math.Max(1, Math.Max(Math.Abs(da), Math.Abs(db)));
        if (a is JsonArray aa && b is JsonArray ab)
        {
            if (aa.Count != ab.Count) return false;
            for (int i = 0; i < aa.Count; i++) if (!NodeEquals(aa[i], ab[i])) return false;
            return true;
        }
        if (a is JsonObject oa && b is JsonObject ob)
        {
            // Objects must have the same number of keys and all matching values; key order is
            // ignored.
            if (oa.Count != ob.Count) return false;
            foreach (var kv in oa)
                if (!ob.TryGetPropertyValue(kv.Key, out var w) || !NodeEquals(kv.Value, w)) return false;
            return true;
        }
        return JsonNode.DeepEquals(a, b);
    }

    public static void CleanImportStaging()
    {
        try { if (Directory.Exists(ImportRoot)) Directory.Delete(ImportRoot, recursive: true); }
        catch (Exception) { }
    }

    public static string NewStagingDir()
    {
        var path = Path.Combine(ImportRoot, DateTime.Now.ToString("yyyyMMdd_HHmmss_fff"));
        Directory.CreateDirectory(path);
        return path;
    }

    /// <summary>Đưa thư mục xuất tạm vào userlib/&lt;id&gt;, thay ghi đè mục cũ.
    /// move=true: thử di chuyển trước (nhanh, cùng ổ đĩa), lỗi thì chép.</summary>
    public static string CommitToLibrary(string srcDir, string id, bool move)
    {
        var dst = ItemDir(id);
        // If the staging folder is already the destination, the method returns at once; otherwise
        // the delete below would remove the source.
        if (string.Equals(Path.GetFullPath(srcDir).TrimEnd('\\', '/'),
                          Path.GetFullPath(dst).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase))
            return dst;
        // The old item is deleted before the move because Directory.Move fails when the
        // destination exists.
        if (Directory.Exists(dst)) Directory.Delete(dst, recursive: true);
        if (move)
        {
            // Directory.Move throws IOException across volumes; the code then falls back to
            // copying. The copy takes only top-level files, not subfolders.
            try { Directory.Move(srcDir, dst); return dst; }
            catch (IOException) { /* cross-device → chép thay */ }
        }
        Directory.CreateDirectory(dst);
        foreach (var file in Directory.GetFiles(srcDir))
            File.Copy(file, Path.Combine(dst, Path.GetFileName(file)), overwrite: true);
        if (move)
        {
            try { Directory.Delete(srcDir, recursive: true); } catch { }
        }
        return dst;
    }

    public static string ImporterPath =>
        Path.Combine(AppContext.BaseDirectory, "viewer", "convert_tool", "anim_import.mjs");

    private static string BundledNodeExePath =>
        Path.Combine(AppContext.BaseDirectory, "viewer", "convert_tool", "node", "node.exe");

    public static string? FindNodeExe()
    {
        // The Node bundled with the app is preferred, then standard install folders, and last
        // "node" on PATH, which is accepted only if "node --version" exits with 0 within 3
        // seconds.
        if (File.Exists(BundledNodeExePath)) return BundledNodeExePath;
        string[] candidates =
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "nodejs", "node.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "nodejs", "node.exe"),
        };
        foreach (var candidate in candidates)
            if (File.Exists(candidate)) return candidate;
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = "node", Arguments = "--version", UseShellExecute = false,
                RedirectStandardOutput = true, CreateNoWindow = true,
            };
            using var p = Process.Start(psi);
            p?.WaitForExit(3000);
            if (p?.ExitCode == 0) return "node";
        }
        catch { /* không có */ }
        return null;
    }

    public static async Task<AnimImportResult> RunImportAsync(
        string inputFile, string outDir, string id, string name, string kind,
        Action<string>? onLine, Action<string>? onErrorLine, CancellationToken ct)
        => await RunImportAsync(new[] { inputFile },
            outDir, id, name, kind, onLine, onErrorLine, ct);

    public static async Task<AnimImportResult> RunImportAsync(
        IReadOnlyList<string> inputFiles, string outDir, string id, string name, string kind,
        Action<string>? onLine, Action<string>? onErrorLine, CancellationToken ct)
    {
        var res = new AnimImportResult { OutDir = outDir };
        if (inputFiles.Count == 0)
        {
            res.ErrorSummary = "Chưa chọn file.";
            return res;
        }

        var script = ImporterPath;
        if (!File.Exists(script))
        {
            res.ErrorSummary = "Không tìm thấy công cụ nhập mô hình đi kèm GalvoFen. Cài lại GalvoFen rồi thử lại.";
            res.ErrorDetail = "Thiếu file: " + script;
            return res;
        }
        var node = FindNodeExe();
        if (node == null)
        {
            res.ErrorSummary = "Không tìm thấy node.exe đi kèm GalvoFen (thường do phần mềm diệt virus chặn hoặc xoá).";
            res.ErrorDetail = "Thiếu file: " + BundledNodeExePath;
            return res;
        }

        var errLog = new StringBuilder();
        var tail = new Queue<string>();
        var gate = new object();
        string? resultLine = null;

        var psi = new ProcessStartInfo
        {
            FileName = node,
            WorkingDirectory = Path.GetDirectoryName(script)!,
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
            CreateNoWindow = true,
        };

        // ArgumentList quotes each argument, so file paths and names with spaces or Vietnamese
        // letters reach the script unchanged. The order is script, input files, output folder,
        // then flags.
        psi.ArgumentList.Add(script);
        foreach (var f in inputFiles)
            psi.ArgumentList.Add(f);
        psi.ArgumentList.Add(outDir);
        psi.ArgumentList.Add("--id"); psi.ArgumentList.Add(id);
        psi.ArgumentList.Add("--name"); psi.ArgumentList.Add(name);
        // An empty kind is sent as "auto".
        psi.ArgumentList.Add("--kind"); psi.ArgumentList.Add(string.IsNullOrEmpty(kind) ? "auto" : kind);

        using var proc = new Process { StartInfo = psi };
        proc.OutputDataReceived += (_, e) =>
        {
            if (e.Data == null) return;
            // The output and error handlers run on thread-pool threads, so the shared buffers are
            // guarded by one lock; the callbacks are invoked outside the lock.
            lock (gate)
            {
                tail.Enqueue(e.Data);
                while (tail.Count > 40) tail.Dequeue();
                // Only the last "RESULT " line is kept; the 7 characters removed are the prefix
                // "RESULT " with its space, which leaves the JSON that SummarizeError reads.
                if (e.Data.StartsWith("RESULT ", StringComparison.Ordinal))
                    resultLine = e.Data.Substring(7);
            }
            onLine?.Invoke(e.Data);
        };
        proc.ErrorDataReceived += (_, e) =>
        {
            if (e.Data == null) return;
            // Stderr is capped at about 64000 characters so that a runaway error stream cannot
            // grow memory or the error popup without limit.
            lock (gate) { if (errLog.Length < 64000) errLog.AppendLine(e.Data); }
            onErrorLine?.Invoke(e.Data);
        };

        try
        {
            proc.Start();
            proc.BeginOutputReadLine();
            proc.BeginErrorReadLine();

            using (ct.Register(() =>
            {
                // Kill can race with a natural exit, so errors here are swallowed;
                // entireProcessTree also stops any child processes the Node script started.
                try { if (!proc.HasExited) proc.Kill(entireProcessTree: true); } catch { }
            }))
            {
                // This waits with CancellationToken.None on purpose: cancellation is handled by
                // killing the process tree in the registration above, so the code still waits for
                // the real exit and reads ExitCode instead of throwing OperationCanceledException.
                await proc.WaitForExitAsync(CancellationToken.None);
            }
            // The synchronous WaitForExit() with no timeout waits until the redirected stdout and
            // stderr handlers have drained, so the RESULT line and the tail are complete before
            // they are read below; WaitForExitAsync can return before the last lines arrive.
            proc.WaitForExit(); // flush output handlers (WaitForExitAsync đôi khi sớm hơn RESULT line)

            res.ExitCode = proc.ExitCode;
            // Cancellation is taken from the token, not the exit code, because a killed process
            // exits with a non-zero code that must not be reported as an import error.
            res.Cancelled = ct.IsCancellationRequested;
            // Exit code 0 alone is not enough: the output folder must also hold both rig.json and
            // model.glb, the two files every library item needs.
            res.Ok = !res.Cancelled && proc.ExitCode == 0
                && File.Exists(Path.Combine(outDir, "rig.json"))
                && File.Exists(Path.Combine(outDir, "model.glb"));
            if (!res.Ok && !res.Cancelled)
            {
                string stderr, tailText;
                lock (gate) { stderr = errLog.ToString().Trim(); tailText = string.Join(Environment.NewLine, tail); }
                res.ErrorSummary = SummarizeError(stderr, resultLine);
                res.ErrorDetail =
                    $"File     : {string.Join(" + ", inputFiles)}{Environment.NewLine}" +
                    $"Công cụ  : {node} {script}{Environment.NewLine}" +
                    $"Mã thoát : {proc.ExitCode}{Environment.NewLine}" +
                    (stderr.Length > 0 ? $"{Environment.NewLine}--- Lỗi (stderr) ---{Environment.NewLine}{stderr}{Environment.NewLine}" : "") +
                    $"{Environment.NewLine}--- Các dòng cuối (stdout) ---{Environment.NewLine}{tailText}";
            }
        }
        catch (Exception ex)
        {
            res.Ok = false;
            res.ErrorSummary = "Không chạy được công cụ nhập: " + ex.Message;
            res.ErrorDetail = $"{node} {script}{Environment.NewLine}{ex}";
        }
        return res;
    }

    /// <summary>Chữ hiện ngay trên popup lỗi — 1 câu giải thích thay vì cả đống log
    /// stderr.</summary>
    private static string SummarizeError(string stderr, string? resultJson)
    {
        // Out-of-memory is checked first because Node's crash text for it carries no "ERROR:"
        // line.
        if (stderr.Contains("heap out of memory", StringComparison.OrdinalIgnoreCase) ||
            stderr.Contains("Allocation failed", StringComparison.OrdinalIgnoreCase))
            return "Máy không đủ bộ nhớ (RAM) để đọc file này.";
        foreach (var line in stderr.Split('\n'))
        {
            var l = line.Trim();
            if (l.StartsWith("ERROR:", StringComparison.OrdinalIgnoreCase))
                return Localize(l.Substring(6).Trim());
        }
        if (!string.IsNullOrEmpty(resultJson))
        {
            try
            {
                using var d = JsonDocument.Parse(resultJson);
                if (d.RootElement.TryGetProperty("error", out var e))
                    return Localize(e.GetString() ?? "");
            }
            catch { /* bỏ qua lỗi đọc JSON */ }
        }
        return "Công cụ nhập báo lỗi, xem chi tiết.";
    }

    private static readonly Regex SamePartRx = new(@"^Two files give the same part ""([^""]*)"": (.*)$");

    /// <summary>Tiếng Anh của importer → tiếng Việt (chỉ đổi CÂU CHỮ hiển thị).</summary>
    private static string Localize(string msg)
    {
        if (msg.StartsWith("File not found: ", StringComparison.Ordinal)) return "Không tìm thấy file: " + msg.Substring(16);
        if (msg.StartsWith("Unsupported file type", StringComparison.Ordinal)) return "Chỉ nhận file .ifc, .glb hoặc .fbx (cây xuất từ SpeedTree).";
        if (msg.StartsWith("FBX ASCII is not supported", StringComparison.Ordinal)) return "File FBX dạng chữ (ASCII) chưa đọc được. Xuất lại FBX dạng nhị phân (Binary).";
        if (msg.StartsWith("Not an FBX file", StringComparison.Ordinal)) return "File không phải FBX.";
        if (msg.StartsWith("No geometry in FBX file", StringComparison.Ordinal)) return "File FBX không có hình học nào.";
        if (msg.StartsWith("No usable geometry after removing small details", StringComparison.Ordinal)) return "Cây chỉ có chi tiết quá nhỏ, không còn hình nào để dùng.";
        if (msg.StartsWith("Plant height is too small", StringComparison.Ordinal)) return "Cây thấp dưới 0,1 m. Kiểm tra đơn vị khi xuất FBX (SpeedTree xuất theo cm hoặc m).";
        if (msg.StartsWith("Multi-file import supports .ifc only", StringComparison.Ordinal)) return "Nhập nhiều file cùng lúc chỉ nhận file .ifc (mỗi file 1 bộ phận).";
        if (msg.StartsWith("No geometry in IFC file", StringComparison.Ordinal)) return "File IFC không có hình học nào.";
        if (msg.StartsWith("Unsupported glTF extension", StringComparison.Ordinal))
            return "File glb dùng phần mở rộng GalvoFen chưa đọc được (" + msg.Substring(msg.IndexOf(':') + 1).Trim() + "), thường là nén Draco. Xuất lại glb từ Blender, bỏ tick Compression.";
        var m = SamePartRx.Match(msg);
        if (m.Success) return $"2 file cùng cho bộ phận \"{(m.Groups[1].Value == "_than" ? "thân chính" : m.Groups[1].Value)}\" ({m.Groups[2].Value}). " +
            "Tên bộ phận lấy sau dấu \"-\" cuối của tên file, hãy đổi tên 1 file.";
        return msg;
    }
}
