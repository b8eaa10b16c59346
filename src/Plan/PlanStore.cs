using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows.Threading;
using GalvoFen.Anim4D;

namespace GalvoFen.Plan;

/// <summary>
/// Kho bản vẽ 2D, tách riêng khỏi <see cref="PlanViewService"/>:
///
///  • Dữ liệu là một từ điển <c>{rel: JSON}</c> ghi ra
///    <c>&lt;thư mục dự án&gt;/bim2d/store.json</c> và gắn cứng vào dự án.
///  • Mỗi ảnh là một file riêng trong <c>bim2d/img</c>, tên file là mã 16 hex.
///  • Thư viện khung tên nạp từ C# (<see cref="SiteTitleBlockStore.List"/>)
///    và mẫu trong <see cref="LibDir"/>.
/// </summary>
internal static class PlanStore
{
    /// <summary>Thư mục con trong dự án giữ kho.</summary>
    private const string Dir = "bim2d";

    /// <summary>Thư mục dùng chung giữa MỌI dự án máy này — nơi đổ khung tên nạp.</summary>
    public static string LibDir =>
        System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
            "GalvoFen", "titleblocks", "beltarix");
    private static string? _folder;          // gắn cứng vào dự án đang mở
    private static readonly object _lock = new();
    private static Dictionary<string, string> _docs = new(StringComparer.Ordinal);

    /// <summary>Có dữ liệu kho hay chưa (đã đọc/đã tạo trong lần mở dự án này).</summary>
    private static bool _has;
    /// <summary>
    /// Tăng khi kho đổi từ phía C# hay dự án đổi. Trang so với giá trị này
    /// để biết có cần nạp lại kho hay không.
    /// </summary>
    private static int _stamp = 1;
    private static bool _dirtyFile;
    private static DispatcherTimer? _writeTimer;
    private static string _libSig = "";
    private static bool _pushing;
    private static bool _savingHooked;

    /// <summary>Nguồn của tin đang xử lý — khi trang tự lưu, biết trả sự kiện về đâu.</summary>
    private static Microsoft.Web.WebView2.Core.CoreWebView2? _from;

    private static bool _importing;

    // ── Tin nhắn từ trang ─────────────────────────────────────────────
    internal static bool Handles(string type) =>
        type == "planStore" || type == "planImg" ||
        type == "planTbImport" || type == "planTbSave" || type == "planTplSave";

    // ── Thư mục làm việc của kho ──────────────────────────────────────

    /// <summary>Thư mục gắn cứng vào dự án đang mở; null nếu chưa có dự án.</summary>
    private static string? WorkingFolder()
    {
        try { return Services.ProjectContext.Current?.WorkingFolder; }
        catch { return null; }
    }

    private static string StorePath(string folder) => Path.Combine(folder, Dir, "store.json");
    private static string ImgDir(string folder) => Path.Combine(folder, Dir, "img");

    /// <summary>
    /// Đổi dự án → bỏ kho cũ khỏi RAM, bắt trang đọc lại.
    /// </summary>
    internal static void Reset()
    {
        FlushNow();                                     // ghi nốt của dự án cũ
        lock (_lock) { _folder = null; _docs = new(StringComparer.Ordinal); _has = false; _stamp++; }
        SiteSchedUser.Refresh();                        // "Mặc định" bám vào dự án mới
        TableSets.Invalidate();                         // bảng thống kê của dự án cũ
        ViewUse.Invalidate();
    }

    /// <summary>Đặt nội dung một trang.</summary>
    internal static void SetDoc(string rel, string json)
    {
        if (EnsureLoaded() == null) return;
        // Keys must be 1 to 300 characters and contain '@'; anything else is ignored. The same
        // rule is checked in SetPageDoc and OnDoc.
        if (string.IsNullOrEmpty(rel) || rel.Length > 300 || rel.IndexOf('@') < 0) return;
        bool changed;
        lock (_lock)
        {
            // A null json removes the page. Setting identical text counts as no change, so no
            // write is scheduled.
            if (json == null) changed = _docs.Remove(rel);
            else { changed = !(_docs.TryGetValue(rel, out string? v) && v == json); _docs[rel] = json; }
            if (changed) _dirtyFile = true;
        }
        if (!changed) return;
        ScheduleWrite();
        try { Services.ProjectContext.Current?.MarkDirty(); } catch { }
    }

    /// <summary>
    /// Đặt nội dung một trang từ phía C#: ghi đĩa (trì hoãn), báo <see cref="DocChanged"/>
    /// và đẩy kho sang trang đang mở. Nội dung y nguyên thì không làm gì.
    /// </summary>
    /// <returns><b>false</b> ⇔ chưa gắn dự án hoặc dữ liệu không hợp lệ.</returns>
    internal static bool SetPageDoc(string rel, string json)
    {
        if (EnsureLoaded() == null || string.IsNullOrEmpty(rel) || rel.Length > 300 || rel.IndexOf('@') < 0 || json == null)
            return false;

        bool changed;
        lock (_lock)
        {
            changed = !(_docs.TryGetValue(rel, out string? v) && v == json);
            _docs[rel] = json;
            // The stamp rises only for edits coming from C#. Edits sent by the page in OnDoc leave
            // it unchanged, because that page already holds the text.
            if (changed) { _dirtyFile = true; _has = true; _stamp++; }
        }
        // Returns true even when nothing changed: the project is bound and the data is valid.
        if (!changed) return true;   // nội dung y nguyên ⇒ thôi, đừng làm gì cả

        void After()
        {
            ScheduleWrite();
            try { Services.ProjectContext.Current?.MarkDirty(); } catch { }

            try { DocChanged?.Invoke(null); } catch (Exception) { }

            // Tin đến từ phía C# ⇒ phải đẩy kho sang trang, nếu không trang không thấy thay đổi.
            try
            {
                if (PlanViewService.Core is { } core) _ = PushToAsync(core, PlanViewService.ProjectKeyPublic());
            }
            catch (Exception) { }
        }

        // The timer, the event handlers and WebView2 calls need the UI thread, so a call from
        // another thread is marshalled there with BeginInvoke.
        var d = System.Windows.Application.Current?.Dispatcher;
        if (d != null && !d.CheckAccess()) d.BeginInvoke(After);
        else After();
        return true;
    }

    /// <summary>Nội dung JSON của một trang; null nếu chưa có.</summary>
    internal static string? Doc(string rel)
    {
        if (EnsureLoaded() == null) return null;
        lock (_lock) return _docs.TryGetValue(rel, out var v) ? v : null;
    }

    // ── Nạp vào trang ─────────────────────────────────────────────────

    /// <summary>
    /// Đảm bảo trang nắm đúng kho mới nhất. Có thể gọi lặp lại (mỗi lần đổi
    /// trang); rẻ khi trang đã đồng bộ (chỉ là vài dòng JS so con số stamp).
    /// </summary>
    /// <returns><b>true</b> ⇔ trang đã trỏ tới kho của dự án này.</returns>
    internal static async Task<bool> EnsureAsync(Microsoft.Web.WebView2.Core.CoreWebView2? core, string key)
    {
        if (core == null || string.IsNullOrEmpty(key)) return false;
        var wf = EnsureLoaded();
        if (wf == null) return false;                              // chưa gắn dự án
        int stamp; lock (_lock) stamp = _stamp;

        var res = await core.ExecuteScriptAsync(
            "(function(){ var s = window.BeltarixStore; return s ? s.need(" + JsonSerializer.Serialize(key) + "," + stamp + ") : null; })()");
        // ExecuteScriptAsync returns the script result as JSON text, so a boolean arrives as the
        // string "true" or "false". A null result means BeltarixStore does not exist yet.
        if (res == "true")
        {
            await PushAsync(core, key, stamp, wf);
            return true;
        }
        // Any result other than "true" or "false" means the page is not ready, and the caller gets
        // false.
        return res == "false";   // "false" ⇔ trang đã đồng bộ; khác ⇔ trang chưa sẵn sàng
    }

    /// <summary>Trả thư mục dự án hiện hành (nạp kho nếu dự án đổi); null nếu chưa có dự án.</summary>
    private static string? EnsureLoaded()
    {
        var folder = WorkingFolder();
        if (string.IsNullOrEmpty(folder)) return null;

        lock (_lock)
        {
            // The folder comparison ignores case, so the same project reached through a path with
            // different letter case does not reload the store.
            if (string.Equals(_folder, folder, StringComparison.OrdinalIgnoreCase))
                return folder;

            // Any pending edits are flushed to the previous project's folder before _folder is
            // replaced; otherwise they would be written into the new project.
            FlushNow();
            _folder = folder;
            _docs = new Dictionary<string, string>(StringComparer.Ordinal);
            _has = false;
            // The stamp is raised so every page that still holds the old project's store reports
            // that it needs a reload.
            _stamp++;
            try
            {
                var p = StorePath(folder);
                if (File.Exists(p))
                {
                    using var doc = JsonDocument.Parse(File.ReadAllText(p, Encoding.UTF8));
                    if (doc.RootElement.TryGetProperty("docs", out var docsEl)
                        && docsEl.ValueKind == JsonValueKind.Object)
                    {
                        foreach (var prop in docsEl.EnumerateObject())
                            if (prop.Value.ValueKind == JsonValueKind.String)
                                _docs[prop.Name] = prop.Value.GetString() ?? "";
                    }
                    // A file that exists but has no "docs" object still counts as loaded, and
                    // yields an empty store.
                    _has = true;
                }
            }
            catch (Exception ex)
            {
                PlanViewService.Trace("Kho bản vẽ đọc lỗi: " + ex.Message);
                // A store that fails to parse is copied aside with a timestamp suffix before the
                // store is emptied, so the next write does not destroy the only copy.
                try { var p = StorePath(folder); File.Copy(p, p + ".loi_" + DateTime.Now.ToString("yyyyMMdd_HHmmss"), true); }
                catch { }
                _docs = new Dictionary<string, string>(StringComparer.Ordinal);
                _has = false;
            }

            // Images are cleaned only after a successful read. An empty or failed store would
            // otherwise match no references and delete every image.
            if (_has) CleanImages(folder);
            return folder;
        }
    }

    /// <summary>Xoá các file ảnh mà không trang nào trong kho còn trỏ tới — chỉ chạy khi mở dự án.</summary>
    private static void CleanImages(string wf)
    {
        try
        {
            var idir = ImgDir(wf);
            if (!Directory.Exists(idir)) return;
            var used = new HashSet<string>(StringComparer.Ordinal);
            // Every "img:" followed by 16 lowercase hex digits anywhere in any document keeps the
            // file with that id. Files whose names are not such ids never match, so they are
            // deleted.
            foreach (var v in _docs.Values)
                foreach (Match m in ImgRef.Matches(v)) used.Add(m.Groups[1].Value);
            foreach (var f in Directory.EnumerateFiles(idir))
            {
                var id = Path.GetFileNameWithoutExtension(f);
                if (!used.Contains(id))
                    try { File.Delete(f); } catch { }
            }
        }
        catch (Exception) { }
    }

    /// <summary>Kho vừa đổi; tham số là trang gửi tin (null nếu đổi từ phía C#).</summary>
    internal static event Action<Microsoft.Web.WebView2.Core.CoreWebView2?>? DocChanged;

    // ── Ghi vào trang ─────────────────────────────────────────────────

    /// <summary>Tin từ một trang cụ thể — nhớ nguồn trong lúc xử lý.</summary>
    internal static void OnMessage(string type, System.Text.Json.JsonElement r,
        Microsoft.Web.WebView2.Core.CoreWebView2 from)
    {
        // _from is set only while this synchronous call runs; DocChanged handlers invoked from
        // OnDoc read it to learn which page sent the message.
        _from = from;
        try { OnMessage(type, r); }
        finally { _from = null; }
    }

    internal static void OnMessage(string type, System.Text.Json.JsonElement r)
    {
        try
        {
            switch (type)
            {
                case "planStore": OnDoc(r); break;
                case "planImg": OnImg(r); break;
                case "planTbImport": _ = ImportDwgAsync(); break;
                case "planTbSave": SaveDwgToLib(r); break;
                case "planTplSave": SaveTplToLib(r); break;
            }
        }
        catch (Exception ex) { PlanViewService.Trace("Kho bản vẽ: tin " + type + " lỗi: " + ex); }
    }

    /// <summary>Nội dung một trang đổi (sửa/thêm/xoá) → ghi đĩa (trì hoãn).</summary>
    private static void OnDoc(System.Text.Json.JsonElement r)
    {
        if (EnsureLoaded() == null) return;
        string? rel = r.TryGetProperty("rel", out var rel0) && rel0.ValueKind == System.Text.Json.JsonValueKind.String ? rel0.GetString() : null;
        if (string.IsNullOrEmpty(rel) || rel.Length > 300 || rel.IndexOf('@') < 0) return;
        string? json = r.TryGetProperty("json", out var j0) && j0.ValueKind == System.Text.Json.JsonValueKind.String ? j0.GetString() : null;
        bool changed;
        lock (_lock)
        {
            if (json == null) changed = _docs.Remove(rel);
            else { changed = !(_docs.TryGetValue(rel, out string? v) && v == json); _docs[rel] = json; }
            // _has is set here so that a project without a store file counts as having a store
            // after its first edit from the page.
            if (changed) { _dirtyFile = true; _has = true; }
        }
        if (!changed) return;
        ScheduleWrite();
        try { Services.ProjectContext.Current?.MarkDirty(); } catch { }

        // These two pages feed other parts of the project, which are told to refresh after the
        // store has changed.
        if (rel == "beltarixSched@")
            SiteSchedUser.Refresh();

        // Trang Vật tư (beltarixMat@) đổi ⇒ báo vật tư của dự án.
        if (rel == "beltarixMat@")
        {
            try { GalvoFen.Evnovik.ProjectMats.PageDocChanged(json); } catch (Exception) { }
        }

        try { DocChanged?.Invoke(_from); } catch (Exception) { }
    }

    /// <summary>
    /// Image ids are exactly 16 lowercase hex digits. SafeId checks the id before it becomes a file
    /// name, so no path separators or ".." can reach Path.Combine.
    /// </summary>
    private static readonly Regex ImgRef = new("img:([0-9a-f]{16})", RegexOptions.Compiled);
    private static readonly Regex SafeId = new("^[0-9a-f]{16}$", RegexOptions.Compiled);

    /// <summary>Ảnh mới → một file riêng. Tên file = mã (đã kiểm tra dạng 16 hex).</summary>
    private static void OnImg(System.Text.Json.JsonElement r)
    {
        var folder = EnsureLoaded();
        if (folder == null) return;
        string? id = r.TryGetProperty("id", out var id0) && id0.ValueKind == System.Text.Json.JsonValueKind.String ? id0.GetString() : null;
        string? data = r.TryGetProperty("data", out var d0) && d0.ValueKind == System.Text.Json.JsonValueKind.String ? d0.GetString() : null;
        if (id == null || data == null || !SafeId.IsMatch(id)) return;

        // Only data URLs with a letters-and-'+' image subtype are accepted. That subtype becomes
        // the file extension, e.g. "image/jpeg" gives ".jpg" and "image/svg+xml" gives ".svg".
        var m = Regex.Match(data, @"^data:image/([a-z+]+);base64,", RegexOptions.IgnoreCase);
        if (!m.Success) return;
        var ext = m.Groups[1].Value.ToLowerInvariant() switch { "jpeg" => "jpg", "svg+xml" => "svg", var e => e };

        var idir = ImgDir(folder);
        Directory.CreateDirectory(idir);
        var fp = Path.Combine(idir, id + "." + ext);
        // An existing file with this id is kept unchanged; the same id is taken to mean the same
        // image.
        if (File.Exists(fp)) return;                       // cùng mã ⇒ cùng ảnh
        // The base64 payload starts after the matched prefix. Invalid base64 throws, and OnMessage
        // catches it.
        File.WriteAllBytes(fp, Convert.FromBase64String(data[m.Length..]));
        try { Services.ProjectContext.Current?.MarkDirty(); } catch { }
    }

    // ── Ghi đĩa (trì hoãn) ────────────────────────────────────────────

    private static void ScheduleWrite()
    {
        HookSaving();
        // One timer is shared by all edits. Stopping and restarting it on every edit makes the
        // write happen 500 ms after the last edit of a burst.
        if (_writeTimer == null)
        {
            _writeTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(500) };
            _writeTimer.Tick += (_, _) => { _writeTimer.Stop(); FlushNow(); };
        }
        _writeTimer.Stop();
        _writeTimer.Start();
    }

    internal static void FlushNow()
    {
        string folder; string json;
        lock (_lock)
        {
            // Nothing to write when no edit happened since the last flush, or when no project
            // folder is bound.
            if (!_dirtyFile || _folder == null) return;
            folder = _folder;
            json = JsonSerializer.Serialize(new Dictionary<string, object?>
            {
                ["v"] = 1,
                ["docs"] = _docs,
            });
            // The flag is cleared inside the lock, together with the snapshot. An edit made while
            // the file is being written sets it again and is written on the next flush.
            _dirtyFile = false;
        }
        try
        {
            var path = StorePath(folder);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, json, new UTF8Encoding(false));
            // Writing to a temporary file and then moving it over store.json means a reader or a
            // crash never finds a half-written store; the move overwrites any existing file.
            File.Move(tmp, path, true);                    // tránh ghi nửa chừng
        }
        catch (Exception ex)
        {
            // A failed write sets the dirty flag again, so the next scheduled write or project
            // save retries with whatever the dictionary holds then.
            lock (_lock) _dirtyFile = true;
            PlanViewService.Trace("Kho bản vẽ ghi lỗi: " + ex.Message);
        }
    }

    /// <summary>
    /// The project-save handler is attached only once. A second subscription would make every save
    /// flush twice.
    /// </summary>
    private static void HookSaving()
    {
        if (_savingHooked) return;
        _savingHooked = true;
        try { Services.ProjectFileService.Instance.ProjectSaving += (_, _) => FlushNow(); }
        catch { }
    }

    // ── Đẩy định kỳ & thư viện khung tên ──────────────────────────────

    /// <summary>
    /// Đẩy kho sang trang — làm NGAY, không chờ trang hỏi.
    /// </summary>
    internal static async Task PushToAsync(Microsoft.Web.WebView2.Core.CoreWebView2 core, string key)
    {
        if (core == null) return;
        var folder = EnsureLoaded();
        if (folder == null) return;
        int stamp; lock (_lock) stamp = _stamp;
        await PushAsync(core, key, stamp, folder);
    }

    internal static async void Tick(Microsoft.Web.WebView2.Core.CoreWebView2 core, string key)
    {
        // _pushing stops a second tick from starting a push while the awaited script calls of the
        // previous one are still running.
        if (core == null || _pushing) return;
        HookSaving();                                      // trước cả việc đẩy lại
        var wf = EnsureLoaded();
        if (wf == null) return;
        _pushing = true;
        try
        {
            int stamp; lock (_lock) stamp = _stamp;
            var res = await core.ExecuteScriptAsync(
                "(function(){ var s = window.BeltarixStore; return s ? s.need(" + JsonSerializer.Serialize(key) + "," + stamp + ") : null; })()");
            if (res == "true") { await PushAsync(core, key, stamp, wf); return; }
            // The library is pushed only when the page is already in sync. After a full push,
            // PushAsync has already forced it.
            if (res == "false") await PushLibAsync(core, force: false);
        }
        catch { /* trang bận/đã rời */ }
        finally { _pushing = false; }
    }

    private static async Task PushAsync(Microsoft.Web.WebView2.Core.CoreWebView2 core, string key, int stamp, string wf)
    {
        // Nội dung JSON: đọc trực tiếp từ dict trong lock.
        string docs; bool has;
        // The documents are serialized inside the lock so the snapshot matches its _has flag.
        // Image files are read outside the lock.
        lock (_lock) { docs = JsonSerializer.Serialize(_docs); has = _has; }

        // Ảnh: đọc file và base64 — ngoài lock để không block I/O.
        var imgs = new Dictionary<string, string>();
        try
        {
            var idir = ImgDir(wf);
            if (Directory.Exists(idir))
            {
                foreach (var f in Directory.EnumerateFiles(idir))
                {
                    var id = Path.GetFileNameWithoutExtension(f);
                    if (!SafeId.IsMatch(id)) continue;
                    var ext = Path.GetExtension(f).TrimStart('.').ToLowerInvariant();
                    // The MIME type comes from the extension, and unknown extensions are sent as
                    // PNG. This is the reverse of the extension mapping in OnImg.
                    var mime = ext switch { "jpg" or "jpeg" => "image/jpeg", "svg" => "image/svg+xml", "gif" => "image/gif", "webp" => "image/webp", "bmp" => "image/bmp", _ => "image/png" };
                    imgs[id] = "data:" + mime + ";base64," + Convert.ToBase64String(await File.ReadAllBytesAsync(f));
                }
            }
        }
        catch (Exception ex) { PlanViewService.Trace("Kho bản vẽ đọc ảnh lỗi: " + ex.Message); }

        var expr = "(function(){ var s = window.BeltarixStore; if (!s) return null; return JSON.stringify(s.load("
            + JsonSerializer.Serialize(key) + "," + docs + "," + JsonSerializer.Serialize(imgs) + "," + (has ? "true" : "false") + "," + stamp + ")); })()";
        var res = await core.ExecuteScriptAsync(expr);
        PlanViewService.Trace("Kho bản vẽ: đẩy sang trang " + (has ? _docs.Count + " mục, " : "(dự án chưa có kho) ")
            + imgs.Count + " ảnh: " + res);

        // Kho đã nạp ⇒ lớp Tiến độ, thư viện khung tên và các trang đi theo.
        SiteSchedUser.Refresh();
        await PushLibAsync(core, force: true);
        try { await PlanViewService.RefreshSheetsAsync(); } catch { }        // cụm Tiến độ chưa gắn
    }

    /// <summary>Thư viện khung tên của máy + mẫu trong <see cref="LibDir"/>, dạng mảng JSON.</summary>
    private static string LibJson()
    {
        var objs = new List<string>();
        try { foreach (var tb in SiteTitleBlockStore.List()) objs.Add(tb.ToJson()); }
        catch { }
        try
        {
            if (System.IO.Directory.Exists(LibDir))
                foreach (var f in System.IO.Directory.EnumerateFiles(LibDir, "*.json"))
                    try
                    {
                        var txt = System.IO.File.ReadAllText(f, Encoding.UTF8);
                        using var doc = JsonDocument.Parse(txt);
                        // Only template files whose "v" is "innotpl/1" are included. Their raw
                        // text goes into the array unchanged.
                        if (doc.RootElement.ValueKind == JsonValueKind.Object
                            && doc.RootElement.TryGetProperty("v", out var vv) && vv.GetString() == "innotpl/1")
                            objs.Add(txt);          // giữ nguyên chữ gốc
                    }
                    catch { }
        }
        catch { }
        return "[" + string.Join(",", objs) + "]";
    }

    /// <summary>Dấu của hai thư mục thư viện (tên + ngày ghi) — đủ để biết có đổi không.</summary>
    private static string LibSig()
    {
        var sb = new StringBuilder();
        // The signature lists every JSON file path with its last-write tick count in both folders.
        // Adding, removing or rewriting any file changes it.
        foreach (var d in new[] { SiteTitleBlockStore.Dir, LibDir })
            try
            {
                if (System.IO.Directory.Exists(d))
                    foreach (var f in System.IO.Directory.EnumerateFiles(d, "*.json"))
                        sb.Append(f).Append('|').Append(System.IO.File.GetLastWriteTimeUtc(f).Ticks).Append(';');
            }
            catch { }
        return sb.ToString();
    }

    private static async Task PushLibAsync(Microsoft.Web.WebView2.Core.CoreWebView2 core, bool force)
    {
        var sig = LibSig();
        // Without force, the library is sent only when the signature changed since the last push.
        if (!force && sig == _libSig) return;
        _libSig = sig;
        await core.ExecuteScriptAsync("(function(){ var s = window.BeltarixStore; if (s) s.setTbLib(" + LibJson() + "); })()");
    }

    // ── DWG → khung tên ───────────────────────────────────────────────

    private static async Task ImportDwgAsync()
    {
        // _importing blocks a second import while one is running. It is cleared in finally, so a
        // failed read does not block later imports.
        if (_importing) return;
        var core = PlanViewService.Core;
        if (core == null) return;

        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Nạp khung tên từ bản vẽ DWG, DXF",
            Filter = "Bản vẽ CAD (*.dwg;*.dxf)|*.dwg;*.dxf|Tất cả (*.*)|*.*",
            CheckFileExists = true,
        };
        bool? ok;
        try { ok = dlg.ShowDialog(System.Windows.Application.Current?.MainWindow); }
        catch (Exception ex)
        {
            BTMessage.Show("Không mở được hộp chọn file: " + ex.Message,
                MessageInfo.Warning, MessageButtons.OK, "Nạp khung tên", null, MessageResult.None);
            return;
        }
        if (ok != true) return;
        var path = dlg.FileName;

        _importing = true;
        SiteTitleBlock? tb = null; string? err = null;
        try
        {
            tb = await Task.Run(() => SiteTitleBlockReader.Read(path, SiteTbPreview.LoadImage));
        }
        catch (Exception ex) { err = ex.Message; PlanViewService.Trace("Nạp khung tên DWG lỗi: " + ex); }
        finally { _importing = false; }

        if (tb == null)
        {
            BTMessage.Show("Không đọc được khung tên từ " + Path.GetFileName(path) + ":\n"
                + (err ?? "lỗi không rõ") + "\n\nKiểm tra: file mở được bằng AutoCAD; "
                + "khung vẽ ở Model hoặc Layout; tham chiếu ngoài (XREF) đã Bind.",
                MessageInfo.Warning, MessageButtons.OK, "Nạp khung tên", null, MessageResult.None);
            return;
        }

        try { SiteTitleBlockStore.Save(tb); }
        catch (Exception ex) { PlanViewService.Trace("Lưu khung tên vào thư viện máy lỗi: " + ex.Message); }

        // Đẩy thư viện (có cả khung vừa nạp) sang trang rồi báo trang khung mới.
        try
        {
            var arr = LibJson();
            // If the machine store did not save the new block, it is appended to the array by hand
            // so the page still receives it. "[]" has length 2, the empty case.
            if (!arr.Contains("\"" + tb.Id + "\""))
                arr = arr.Length > 2 ? arr.TrimEnd(']') + "," + tb.ToJson() + "]" : "[" + tb.ToJson() + "]";
            // The signature is refreshed here so the next tick does not send the same library
            // again.
            _libSig = LibSig();
            await core.ExecuteScriptAsync("(function(){ var s = window.BeltarixStore; if (s) s.setTbLib(" + arr + "); })()");
            await core.ExecuteScriptAsync("(function(){ var p = window.bim4d && window.bim4d.planMode;"
                + " return p && p.sheetDwgImported ? p.sheetDwgImported(" + JsonSerializer.Serialize(tb.Id) + ") : false; })()");
        }
        catch (Exception ex) { PlanViewService.Trace("Báo khung tên DWG cho trang lỗi: " + ex.Message); }
    }

    /// <summary>Trang gửi khung tên đã chỉnh ⇒ lưu vào thư viện máy.</summary>
    private static void SaveDwgToLib(System.Text.Json.JsonElement r)
    {
        if (!r.TryGetProperty("tb", out var t) || t.ValueKind != System.Text.Json.JsonValueKind.Object) return;
        var tb = SiteTitleBlock.FromJson(t.GetRawText());
        if (tb == null || tb.Id.Length == 0) return;
        tb.Normalize();
        SiteTitleBlockStore.Save(tb);
        // Clearing the signature makes the next tick's comparison fail, so the library is pushed
        // again.
        _libSig = "";                                       // đẩy lại ở nhịp sau
    }

    private static void SaveTplToLib(System.Text.Json.JsonElement r)
    {
        if (!r.TryGetProperty("tpl", out var t) || t.ValueKind != System.Text.Json.JsonValueKind.Object) return;
        string id = t.TryGetProperty("id", out var idEl) && idEl.ValueKind == System.Text.Json.JsonValueKind.String
            ? idEl.GetString() ?? "" : "";
        if (id.Length == 0) return;
        System.IO.Directory.CreateDirectory(LibDir);
        // Every character except letters, digits and '_' becomes '_', so the id cannot leave
        // LibDir. Different ids can map to the same file name and overwrite each other.
        var safe = new string(id.Select(c => char.IsLetterOrDigit(c) || c == '_' ? c : '_').ToArray());
        System.IO.File.WriteAllText(System.IO.Path.Combine(LibDir, safe + ".json"), t.GetRawText(), new UTF8Encoding(false));
        _libSig = "";
    }
}
