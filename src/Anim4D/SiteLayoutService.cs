using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using GalvoFen.Services;
using GalvoFen.Views;
using GalvoFen.Marks;
using GalvoFen.Types;

namespace GalvoFen.Anim4D
{
    /// <summary>
    /// Dịch vụ giữ bản bố trí mặt bằng của dự án đang mở.
    ///
    /// Commit ghi xuống DB rồi đẩy lại xuống viewer.
    /// </summary>
    public sealed class SiteLayoutService
    {
        /// <summary>
        /// Lazy creation makes the constructor, and its event hooks, run once on first use.
        /// </summary>
        private static readonly Lazy<SiteLayoutService> _instance = new(() => new SiteLayoutService());
        public static SiteLayoutService Instance => _instance.Value;

        /// <summary>Dự án đổi (hoặc đóng).</summary>
        public event Action? ProjectChanged;
        /// <summary>Sau mỗi lần PushAsync đẩy thành công xuống viewer.</summary>
        public event Action? Pushed;

        private EstimateDbContext? _db;
        private SiteLayoutDoc _doc = new();
        private string _savedJson = "";
        private bool _loadFailed;

        public SiteLayoutDoc Doc { get { EnsureProject(); return _doc; } }
        public bool LoadFailed => _loadFailed;
        public EstimateDbContext? Db { get { EnsureProject(); return _db; } }

        /// <summary>Khi KHÔNG mở cửa sổ nào: các phương thức sửa từ viewer 3D vẫn áp dụng lên mặt bằng
        /// qua Doc/Commit, nhưng phải dùng bộ hoàn tác RIÊNG (không được đẩy vào undo/redo của cửa sổ
        /// mở SAU): undo của thanh công cụ Animation hay bảng Properties trong 3D gọi thẳng vào đây.
        /// Lịch sử của phiên hiện tại; đổi dự án thì rỗng.</summary>
        private readonly List<string> _extUndo = new(), _extRedo = new();
        private const int MaxExternalUndo = 100;

        /// <summary>Thư viện đang dùng mà lần đẩy gần nhất không dựng được (BuildLibsJson).</summary>
        public List<string> MissingLibs { get; private set; } = new();

        private SiteLayoutService()
        {
            // A replaced viewer starts empty, so the layout is pushed again.
            AnimationService.Instance.ViewerReplaced += () => Kick();
            AnimationService.Instance.SceneMessage += OnSceneMessage;
            AnimDirectKeys.EnsureHooked();   // bàn phím khi KHÔNG mở cửa sổ: xoá/undo/redo chạm vào mặt bằng
        }

        // ---------- thông điệp từ viewer ----------

        /// <summary>Viewer gửi các ký hiệu còn thiếu: điền vào sổ ký hiệu.</summary>
        private void OnMarksFill(JsonElement msg)
        {
            try
            {
                if (msg.ValueKind != JsonValueKind.Object || !msg.TryGetProperty("marks", out var m)
                    || m.ValueKind != JsonValueKind.Object) return;
                var d = new Dictionary<string, string>(StringComparer.Ordinal);
                foreach (var p in m.EnumerateObject())
                    if (p.Value.ValueKind == JsonValueKind.String) d[p.Name] = p.Value.GetString() ?? "";
                if (d.Count > 0) MarkService.Instance.FillMissing(d);
            }
            catch (Exception) { }
        }

        /// <summary>Viewer gửi bản đổi ký hiệu (marks), nhóm giữ lại (keep) và số xung đột:
        /// chuyển ký hiệu kiểu theo đó.</summary>
        private void OnMarksMigrate(JsonElement msg)
        {
            Dictionary<string, string> Read(JsonElement m, string name)
            {
                var d = new Dictionary<string, string>(StringComparer.Ordinal);
                if (m.TryGetProperty(name, out var mo) && mo.ValueKind == JsonValueKind.Object)
                    foreach (var p in mo.EnumerateObject())
                        if (p.Value.ValueKind == JsonValueKind.String) d[p.Name] = p.Value.GetString() ?? "";
                return d;
            }
            try
            {
                if (msg.ValueKind != JsonValueKind.Object) return;
                int nc = msg.TryGetProperty("conflicts", out var cc) && cc.ValueKind == JsonValueKind.Number && cc.TryGetInt32(out var ci) ? ci : 0;
                TypeService.Instance.MigrateTypeMarks(Read(msg, "marks"), Read(msg, "keep"), out _, nc);
            }
            catch (Exception) { }
        }

        private void OnSceneMessage(string type, JsonElement msg)
        {
            if (type == "animSiteMoved") { OnPlanMoved(msg); return; }
            if (type == "animSiteMovedMany") { OnMovedMany(msg); return; }
            if (type == "animSiteKey") { OnExternalKey(msg); return; }
            if (type == "animSiteCopyMany") { OnCopyMany(msg); return; }
            if (type == "animSiteRoadEdit") { OnRoadEdit(msg); return; }
            if (type == "animSiteRouteEdit" || type == "animSitePlantEdit") { OnPathEdit(type, msg); return; }
            if (type == "animSiteMarksFill") { OnMarksFill(msg); return; }
            if (type == "animSiteMarksMigrate") { OnMarksMigrate(msg); return; }
            if (type == "animSiteRename") { SiteProps.OnRenameMessage(msg); return; }
            // Đặt thiết bị / vẽ nét / trồng cây từ viewer 3D khi cửa sổ bố trí đóng.
            if (type == "animSitePlaced") { OnPlacedOutside(msg); return; }
            if (type == "animSiteRouteDrawn" || type == "animSiteRoadDrawn") { OnDrawnOutside(type, msg); return; }
            if (type == "animSitePlantApply") { OnPlantApplyOutside(msg); return; }
            // lệnh chế độ tạo thiết bị từ viewer 3D
            if (type == "animSiteCmdSet") { _ = SiteCreate.OnCmdSetAsync(msg); return; }
            if (type != "animSiteOpen") return;
            try
            {
                string? id = msg.ValueKind == JsonValueKind.Object && msg.TryGetProperty("id", out var s) && s.ValueKind == JsonValueKind.String ? s.GetString() : null;
                if (string.IsNullOrEmpty(id)) return;
                EnsureProject();
                if (_db == null) return;
                Window? owner = null;
                // Getting the viewer's window may throw; the main window is used instead.
                try { owner = IfcViewerPanel.Current != null ? Window.GetWindow(IfcViewerPanel.Current) : null; }
                catch { owner = null; }
                owner ??= Application.Current?.MainWindow;
                SiteLayoutWIN.ShowFor(owner, id);
            }
            catch (Exception) { }
        }

        /// <summary>Kéo/xoay xong một thiết bị trong viewer 3D khi cửa sổ bố trí không mở: ghi vào mặt bằng.</summary>
        private void OnPlanMoved(JsonElement msg)
        {
            try
            {
                if (msg.ValueKind != JsonValueKind.Object) return;
                if (!FromOutside(msg)) return;
                // Only the final "end" message of a drag is stored; intermediate updates are
                // ignored.
                if (!msg.TryGetProperty("end", out var e) || e.ValueKind != JsonValueKind.True) return;
                // The open window handles the same message; handling it here too would apply the
                // move twice.
                if (WindowOpen) return;   // cửa sổ mở tự xử lý
                EnsureProject();
                if (_db == null) return;
                var nd = _doc.Clone();
                // A rejected move re-pushes so the viewer puts the item back.
                if (!ApplyMove(nd, msg)) { Kick(); return; }
                CommitExternal(nd);
            }
            catch (Exception) { }
        }

        /// <summary>Cửa sổ bố trí đang mở (nó tự xử lý, không xử lý đôi).</summary>
        private static bool WindowOpen =>
            Application.Current?.Windows.OfType<SiteLayoutWIN>().Any(w => w.IsLoaded) == true;

        /// <summary>Thông điệp đến từ mặt bằng hoặc viewer 3D (from = 'plan' / '3d').</summary>
        private static bool FromOutside(JsonElement msg)
            => msg.TryGetProperty("from", out var f) && f.ValueKind == JsonValueKind.String
               && f.GetString() is "plan" or "3d";

        // ---------- hoàn tác khi KHÔNG mở cửa sổ (thao tác từ viewer 3D) ----------

        /// <summary>Còn bước hoàn tác/làm lại của bộ nhớ ngoài.</summary>
        public bool CanUndoExternal(bool redo) => (redo ? _extRedo : _extUndo).Count > 0;

        /// <summary>Lấy lịch sử hoàn tác ngoài (rồi xoá cả hai ngăn).</summary>
        public List<string> TakeExternalHistory()
        {
            // Only the undo stack is returned; both stacks are emptied so this history cannot be
            // replayed here as well.
            var copy = _extUndo.ToList();
            _extUndo.Clear();
            _extRedo.Clear();
            return copy;
        }

        private bool CommitExternal(SiteLayoutDoc doc)
        {
            // Snapshot taken before Commit so the undo entry holds the layout as it was; Commit
            // replaces _doc with the normalized copy.
            string before = _doc.ToJson();
            // On a failed save the viewer is re-pushed with the unchanged layout so it drops the
            // edit it already shows.
            if (!Commit(doc, out _)) { Kick(); return false; }
            // Compared after Commit so that an edit which normalizes to the same JSON adds no undo
            // step and leaves the redo stack alone.
            if (_doc.ToJson() != before)
            {
                _extUndo.Add(before);
                // The undo stack is capped at 100 entries; the oldest step is dropped first.
                if (_extUndo.Count > MaxExternalUndo) _extUndo.RemoveAt(0);
                // Any new external change invalidates the redo branch.
                _extRedo.Clear();
                _ = SiteBridge.CallAsync("extMark()");
            }
            return true;
        }

        /// <summary>Ghi thay đổi mặt bằng từ Bảng thuộc tính 3D. Nếu cửa sổ bố trí đang mở
        /// thì nó là bộ nhớ sở hữu (dirty/hoàn tác/lưu riêng của trình soạn).</summary>
        public bool CommitEdit(SiteLayoutDoc doc)
        {
            // An open window owns dirty state and undo, so the edit is refused here.
            if (WindowOpen) return false;
            EnsureProject();
            if (_db == null) return false;
            return CommitExternal(doc);
        }

        internal static void Note(string text) => Toast(text);

        /// <summary>Hoàn tác/làm lại một bước bộ nhớ ngoài. Không còn bước nào thì báo và vẫn trả true.</summary>
        public bool UndoExternal(bool redo)
        {
            // An open layout window owns its own undo history, so external undo steps aside and
            // returns false.
            if (WindowOpen) return false;
            EnsureProject();
            if (_db == null) return false;
            var from = redo ? _extRedo : _extUndo;
            var to   = redo ? _extUndo : _extRedo;
            if (from.Count == 0)
            {
                Toast(redo ? "Không còn bước nào để làm lại." : "Không còn bước nào để hoàn tác.");
                // An empty stack still returns true, because the key press was handled and only a
                // notice is shown.
                return true;
            }
            string before = _doc.ToJson();
            // The last entry is the most recent step; it is popped before the commit, so a failed
            // commit loses that step rather than retrying it.
            string target = from[^1];
            from.RemoveAt(from.Count - 1);
            if (!Commit(SiteLayoutDoc.Parse(target), out _)) { Kick(); return false; }
            // The state being left goes onto the opposite stack, so undo followed by redo returns
            // to the same layout.
            to.Add(before);
            _ = SiteBridge.CallAsync("extMark()");
            Toast(redo ? "Đã làm lại (thiết bị mặt bằng)." : "Đã hoàn tác (thiết bị mặt bằng).");
            return true;
        }

        /// <summary>Xoá thiết bị mặt bằng chọn từ viewer 3D khi cửa sổ bố trí đóng — hoàn tác được bằng Ctrl+Z.
        /// Thiết bị khoá vị trí KHÔNG bị xoá. Trả -1 nếu cửa sổ bố trí đang mở.</summary>
        public int DeleteExternal(IReadOnlyCollection<string> ids)
        {
            // -1 tells the caller the open window handles deletion, which differs from 0 (nothing
            // deleted).
            if (WindowOpen) return -1;
            EnsureProject();
            // An empty id list returns 0 without touching the layout or the undo stack.
            if (_db == null || ids.Count == 0) return 0;
            var nd = _doc.Clone();
            var set = new HashSet<string>(ids);
            // Locked items are counted before removal so the notice can say how many were kept.
            int locked = nd.Items.Count(i => set.Contains(i.Id) && i.Locked);
            // Only unlocked items are removed; locked ones stay even when their id is selected.
            int removed = nd.Items.RemoveAll(i => set.Contains(i.Id) && !i.Locked);
            if (removed == 0)
            {
                if (locked > 0)
                    Toast($"{locked} thiết bị đang khoá vị trí nên không xoá. Bỏ tick Khoá vị trí (bảng Properties hoặc cửa sổ Bố trí mặt bằng) trước.");
                return 0;
            }
            if (!CommitExternal(nd)) return 0;
            Toast($"Đã xoá {removed} thiết bị" + (locked > 0 ? $", {locked} thiết bị khoá vị trí giữ nguyên" : "") + ". Ctrl+Z để hoàn tác.");
            return removed;
        }

        /// <summary>Kéo xong nhiều thiết bị cùng lúc trong viewer 3D khi cửa sổ bố trí không mở.</summary>
        private void OnMovedMany(JsonElement msg)
        {
            try
            {
                if (msg.ValueKind != JsonValueKind.Object || !FromOutside(msg)) return;
                if (!msg.TryGetProperty("end", out var e) || e.ValueKind != JsonValueKind.True) return;
                if (WindowOpen) return;
                if (!msg.TryGetProperty("items", out var arr) || arr.ValueKind != JsonValueKind.Array) return;
                EnsureProject();
                if (_db == null) return;
                var nd = _doc.Clone();
                int n = 0;
                foreach (var a in arr.EnumerateArray())
                    if (ApplyMove(nd, a)) n++;
                if (n == 0) { Kick(); return; }
                CommitExternal(nd);
            }
            catch (Exception) { }
        }

        /// <summary>Một yêu cầu sao chép: thiết bị nguồn, độ dời và góc xoay thêm.</summary>
        public sealed record CopyReq(string Src, double[] D, double Dyaw);

        /// <summary>Đọc danh sách sao chép (items: { src, d, dyaw }) trong thông điệp.</summary>
        public static List<CopyReq> CopyReqsOf(JsonElement msg)
        {
            var reqs = new List<CopyReq>();
            if (msg.ValueKind != JsonValueKind.Object || !msg.TryGetProperty("items", out var arr)
                || arr.ValueKind != JsonValueKind.Array) return reqs;
            foreach (var e in arr.EnumerateArray())
            {
                if (e.ValueKind != JsonValueKind.Object) continue;
                string? src = e.TryGetProperty("src", out var sj) && sj.ValueKind == JsonValueKind.String ? sj.GetString() : null;
                if (string.IsNullOrEmpty(src)) continue;
                var d = new double[3];
                if (e.TryGetProperty("d", out var dj) && dj.ValueKind == JsonValueKind.Array)
                {
                    int k = 0;
                    foreach (var v in dj.EnumerateArray())
                    {
                        // Only the first three values count; missing or non-finite ones stay 0.
                        if (k >= 3) break;
                        d[k++] = v.ValueKind == JsonValueKind.Number && double.IsFinite(v.GetDouble()) ? v.GetDouble() : 0;
                    }
                }
                double dyaw = e.TryGetProperty("dyaw", out var yj) && yj.ValueKind == JsonValueKind.Number && double.IsFinite(yj.GetDouble()) ? yj.GetDouble() : 0;
                reqs.Add(new CopyReq(src, d, dyaw));
            }
            return reqs;
        }

        /// <summary>Tên chưa dùng: "X-01" thì tăng số đuôi giữ độ rộng; còn lại thêm " 2", " 3"...</summary>
        public static string UniqueNameIn(ISet<string> used, string baseName)
        {
            // A blank base name falls back to the default device name.
            string name = string.IsNullOrWhiteSpace(baseName) ? "Thiết bị" : baseName.Trim();
            // Matches a name ending in "-" followed by digits with a non-space before the dash,
            // e.g. "Crane-07": prefix "Crane-", width 2.
            var m = Regex.Match(name, @"^(.*\S-)(\d+)$");
            if (m.Success)
            {
                string prefix = m.Groups[1].Value;
                string fmt = new string('0', m.Groups[2].Value.Length);
                // The first free number from 1 up is used with the original zero padding: if
                // Crane-01 and Crane-02 are taken, the result is "Crane-03". Gaps are filled
                // first.
                for (int n = 1; n < 100000; n++)
                {
                    string cand = prefix + n.ToString(fmt, CultureInfo.InvariantCulture);
                    if (!used.Contains(cand)) return cand;
                }
            }
            // A trailing " N" suffix is removed first, so copying "Pump 2" tries "Pump", then
            // "Pump 2", "Pump 3".
            var parts = name.Split(' ');
            if (parts.Length > 1 && int.TryParse(parts[^1], out _))
                name = string.Join(" ", parts[..^1]);
            if (!used.Contains(name)) return name;
            // Unbounded loop; it ends because a finite set always leaves some suffix free.
            for (int i = 2; ; i++)
            {
                string cand = name + " " + i.ToString(CultureInfo.InvariantCulture);
                if (!used.Contains(cand)) return cand;
            }
        }

        /// <summary>Bản sao của thiết bị, dời d và xoay thêm dyaw (cả các pha).</summary>
        public static SiteItem MakeCopy(SiteItem src, double[] d, double dyaw, string name)
        {
            double dx = d.Length > 0 ? d[0] : 0;
            double dy = d.Length > 1 ? d[1] : 0;
            double dz = d.Length > 2 ? d[2] : 0;
            // A missing or short source position counts as the origin, so the copy sits at the
            // offset itself.
            var p = src.Pos is { Length: >= 3 } ? src.Pos : new double[3];
            var copy = new SiteItem
            {
                Id = SiteLayoutStore.NewItemId(),
                Lib = src.Lib,
                Name = name,
                Pos = new[] { p[0] + dx, p[1] + dy, p[2] + dz },
                Yaw = SiteItem.WrapYaw(src.Yaw + dyaw),
                Pose = src.Pose == null ? null : new Dictionary<string, double>(src.Pose),
                From = src.From,
                To = src.To,
                Note = src.Note,
                TypeId = src.TypeId,
                Stages = src.Stages?.Select(s => new SiteStage
                {
                    Date = s.Date,
                    Pose = s.Pose == null ? null : new Dictionary<string, double>(s.Pose),
                    Dz = s.Dz,
                    Note = s.Note,
                    TaskName = s.TaskName,
                    TaskRef = s.TaskRef,
                    Show = s.Show,
                    Yaw = s.Yaw is double y ? SiteItem.WrapYaw(y + dyaw) : null,
                    Pos = s.Pos == null || s.Pos.Length < 3 ? null : new[] { s.Pos[0] + dx, s.Pos[1] + dy, s.Pos[2] + dz },
                }).ToList(),
                Light = src.Light == null ? null : new SiteLight
                {
                    Role = src.Light.Role,
                    Off = src.Light.Off,
                    W = src.Light.W,
                    Lm = src.Light.Lm,
                    BeamH = src.Light.BeamH,
                    BeamV = src.Light.BeamV,
                    Tilt = src.Light.Tilt,
                    Model = src.Light.Model,
                    Prio = src.Light.Prio,
                },
                Param = src.Param?.Clone(),
                Use = src.Use,
            };
            copy.Normalize();
            return copy;
        }

        /// <summary>Sao chép nhiều thiết bị từ viewer 3D khi cửa sổ bố trí đóng — một bước hoàn tác.</summary>
        private void OnCopyMany(JsonElement msg)
        {
            try
            {
                if (msg.ValueKind != JsonValueKind.Object || !FromOutside(msg) || WindowOpen) return;
                var reqs = CopyReqsOf(msg);
                if (reqs.Count == 0) return;
                EnsureProject();
                if (_db == null) return;
                var nd = _doc.Clone();
                // Names are compared ignoring case under the current culture; each new name goes
                // into the set so copies in one batch get different names.
                var used = new HashSet<string>(nd.Items.Select(i => i.Name), StringComparer.CurrentCultureIgnoreCase);
                var made = new List<SiteItem>();
                foreach (var r in reqs)
                {
                    // Copies read from the cloned doc, so a source id that appears in the batch is
                    // copied from its state before this batch.
                    var src = nd.Items.FirstOrDefault(i => i.Id == r.Src);
                    if (src == null) continue;
                    string name = UniqueNameIn(used, src.Name);
                    used.Add(name);
                    made.Add(MakeCopy(src, r.D, r.Dyaw, name));
                }
                // Nothing copyable: re-push so the viewer drops any preview copies it shows.
                if (made.Count == 0) { Kick(); return; }
                nd.Items.AddRange(made);
                if (CommitExternal(nd))
                    Toast(made.Count == 1 ? "Đã sao chép \"" + made[0].Name + "\". Ctrl+Z để hoàn tác."
                                          : $"Đã sao chép {made.Count} thiết bị. Ctrl+Z để hoàn tác.");
            }
            catch (Exception) { }
        }

        /// <summary>Sửa đường từ viewer 3D khi cửa sổ bố trí đóng.</summary>
        private void OnRoadEdit(JsonElement msg)
        {
            try
            {
                if (msg.ValueKind != JsonValueKind.Object || !FromOutside(msg) || WindowOpen) return;
                EnsureProject();
                if (_db == null) return;
                var nd = _doc.Clone();
                if (SiteRoadEdit.Apply(nd, msg, out string what, out _) == 0) { Kick(); return; }
                if (CommitExternal(nd)) Toast(what + " Ctrl+Z để hoàn tác.");
            }
            catch (Exception) { }
        }

        // ---------- thêm từ viewer khi Bố trí KHÔNG mở ----------

        /// <summary>Vẽ tuyến/đường xong trong 3D (Tạo thiết bị từ Bố trí): thêm thẳng vào mặt bằng, KHÔNG
        /// mở cửa sổ. Dùng đúng xếp lớp/định tuyến/rải tủ của cửa sổ bố trí (SiteLayoutVM) — cùng kết quả,
        /// Ctrl+Z được.</summary>
        private void OnDrawnOutside(string type, JsonElement msg)
        {
            try
            {
                if (msg.ValueKind != JsonValueKind.Object || WindowOpen) return;
                bool isRoad = type == "animSiteRoadDrawn";
                // Grid roads are skipped here; they are drawn only through the layout window.
                if (isRoad && msg.TryGetProperty("grid", out var g) && g.ValueKind == JsonValueKind.Object) return; // lưới → cửa sổ bố trí vẽ
                var pts = DrawnPts(msg);
                if (pts.Count < 2) { Toast(isRoad ? "Đường cần ít nhất 2 điểm." : "Tuyến cần ít nhất 2 điểm."); return; }
                EnsureProject();
                if (_db == null) return;
                bool closed = msg.TryGetProperty("closed", out var cl) && cl.ValueKind == JsonValueKind.True;
                string? editId = msg.TryGetProperty("id", out var ei) && ei.ValueKind == JsonValueKind.String ? ei.GetString() : null;
                // An empty id means a new drawing, the same as a missing one.
                if (string.IsNullOrEmpty(editId)) editId = null;   // "" = vẽ mới
                // A fresh view model loaded from this service runs the window's own routing and
                // placement, so the result matches what the window would produce.
                var vm = new SiteLayoutVM();
                vm.LoadLibs();
                vm.LoadFromService(false);
                string outMsg;
                if (isRoad)
                {
                    var row = editId != null ? vm.RedrawRoad(editId, pts, closed) : vm.AddRoad(pts, closed);
                    if (row == null) { Toast("Không thêm được đường."); return; }
                    outMsg = (editId != null ? "Đã vẽ lại" : "Đã thêm") + " \"" + row.Name + "\"" + (editId == null ? " (" + row.TypeName + ")" : "") + ".";
                }
                else
                {
                    var row = editId != null ? vm.RedrawRoute(editId, pts, closed) : vm.AddRoute(pts, closed);
                    if (row == null) { Toast("Không thêm được tuyến."); return; }
                    outMsg = (editId != null ? "Đã vẽ lại" : "Đã thêm") + " \"" + row.Name + "\": " + row.SubText
                             + (editId == null && row.IsPower && vm.LastBoxes > 0 ? ", rải " + vm.LastBoxes + " tủ điện lên cột của tuyến" : "") + ".";
                }
                // The view model's doc is cloned before commit so the committed layout does not
                // share objects with the view model.
                if (!CommitExternal(vm.Doc.Clone())) return;
                Toast(outMsg + " Ctrl+Z để hoàn tác.");
            }
            catch (Exception) { }
        }

        /// <summary>Các điểm đã vẽ (pts: [[x,y,z], ...]); bỏ điểm không hợp lệ.</summary>
        private static List<double[]> DrawnPts(JsonElement msg)
        {
            var pts = new List<double[]>();
            if (!msg.TryGetProperty("pts", out var arr) || arr.ValueKind != JsonValueKind.Array) return pts;
            foreach (var p in arr.EnumerateArray())
            {
                // Points with fewer than three coordinates or any non-finite value are dropped;
                // the rest keep their order.
                if (p.ValueKind != JsonValueKind.Array || p.GetArrayLength() < 3) continue;
                var v = new double[3];
                bool ok = true;
                for (int k = 0; k < 3; k++)
                {
                    var x = p[k];
                    if (x.ValueKind != JsonValueKind.Number || !double.IsFinite(x.GetDouble())) { ok = false; break; }
                    v[k] = x.GetDouble();
                }
                if (ok) pts.Add(v);
            }
            return pts;
        }

        /// <summary>Đỉnh đường/nét trồng (viewer đã đổi toàn tuyến theo W×L/khoảng cây × N — #12). Cửa sổ Bố trí đang mở tự nhận
        /// (RecPathEdit, cùng lịch sử với Tạo thiết bị); không mở: thêm thẳng vào mặt bằng bằng bộ nhớ ngoài + ghi kể lại.</summary>
        private void OnPathEdit(string type, JsonElement msg)
        {
            try
            {
                if (msg.ValueKind != JsonValueKind.Object || !FromOutside(msg)) return;
                var win = Application.Current?.Windows.OfType<SiteLayoutWIN>().FirstOrDefault(w => w.IsLoaded);
                // An open window gets the path edit so it enters its own history; nothing is
                // applied here then.
                if (win != null) { win.OnPlanPathEdit(type, msg); return; }
                EnsureProject();
                if (_db == null) return;
                var doc = _doc.Clone();
                string what; string? id;
                int n = type == "animSiteRouteEdit"   ? SitePathEdit.ApplyRoute(doc, msg, out what, out id)
                                                      : SitePathEdit.ApplyPlant(doc, msg, null, out what, out _, out id);
                if (n == 0) { Kick(); return; }
                if (CommitExternal(doc)) Toast(what + " Ctrl+Z để hoàn tác.");
            }
            catch (Exception ex) { try { App.WriteErrorLog("SiteLayoutService.OnPathEdit", ex); } catch { } }
        }

        /// <summary>Phím tắt từ viewer 3D khi cửa sổ bố trí đóng: xoá thiết bị đã chọn,
        /// Ctrl+Z/Y hoàn tác bộ nhớ ngoài.</summary>
        private void OnExternalKey(JsonElement msg)
        {
            try
            {
                if (msg.ValueKind != JsonValueKind.Object || !FromOutside(msg) || WindowOpen) return;
                switch (msg.TryGetProperty("key", out var k) && k.ValueKind == JsonValueKind.String ? k.GetString() : null)
                {
                    case "delete": DeleteExternal(IdsOf(msg)); break;
                    case "undo":   UndoExternal(false); break;
                    case "redo":   UndoExternal(true); break;
                }
            }
            catch (Exception) { }
        }

        /// <summary>Danh sách id trong thông điệp (ids; không có thì id).</summary>
        public static List<string> IdsOf(JsonElement msg)
        {
            var ids = new List<string>();
            if (msg.ValueKind != JsonValueKind.Object) return ids;
            if (msg.TryGetProperty("ids", out var a) && a.ValueKind == JsonValueKind.Array)
                foreach (var x in a.EnumerateArray())
                    if (x.ValueKind == JsonValueKind.String && !string.IsNullOrEmpty(x.GetString()) && !ids.Contains(x.GetString()!))
                        ids.Add(x.GetString()!);
            if (ids.Count == 0 && msg.TryGetProperty("id", out var o) && o.ValueKind == JsonValueKind.String
                && !string.IsNullOrEmpty(o.GetString())) ids.Add(o.GetString()!);
            return ids;
        }

        /// <summary>Áp một thông điệp di chuyển lên doc. src chỉ pha nhận vị trí/góc (stage, hoặc
        /// posStage/yawStage); không có thì đổi chính thiết bị. Thiết bị khoá vị trí bị bỏ qua.</summary>
        private static bool ApplyMove(SiteLayoutDoc doc, JsonElement a)
        {
            if (a.ValueKind != JsonValueKind.Object) return false;
            string? id = a.TryGetProperty("id", out var ej) && ej.ValueKind == JsonValueKind.String ? ej.GetString() : null;
            if (string.IsNullOrEmpty(id)
                || !a.TryGetProperty("pos", out var pj) || pj.ValueKind != JsonValueKind.Array) return false;
            // Non-numeric entries become NaN, so they fail the finiteness check below instead of
            // being skipped and shifting the coordinates.
            double[] p = pj.EnumerateArray().Select(x => x.ValueKind == JsonValueKind.Number ? x.GetDouble() : double.NaN).ToArray();
            if (p.Length < 3 || p.Take(3).Any(x => !double.IsFinite(x))) return false;
            // A missing or non-numeric yaw leaves NaN, which means keep the current heading.
            double yaw = a.TryGetProperty("yaw", out var yj) && yj.ValueKind == JsonValueKind.Number ? yj.GetDouble() : double.NaN;
            int? stage = null;
            int posStage = -1, yawStage = -1;
            if (a.TryGetProperty("src", out var sj) && sj.ValueKind == JsonValueKind.Object)
            {
                if (sj.TryGetProperty("stage", out var st) && st.ValueKind == JsonValueKind.Number) stage = st.GetInt32();
                if (sj.TryGetProperty("posStage", out var ps) && ps.ValueKind == JsonValueKind.Number) posStage = ps.GetInt32();
                if (sj.TryGetProperty("yawStage", out var ys) && ys.ValueKind == JsonValueKind.Number) yawStage = ys.GetInt32();
            }
            SiteItem? it = doc.Items.FirstOrDefault(x => x.Id == id);
            // The item may have been deleted since the viewer sent the move; returning false makes
            // the caller re-push.
            if (it == null) return false;                                              // đã bị xoá
            if (it.Locked) return false;                                               // khóa vị trí
            var stages = it.Stages;
            SiteStage? pst = null, yst = null;
            // A valid "stage" sets both position and yaw on that stage; posStage/yawStage are used
            // only when "stage" is absent or out of range.
            if (stage is int si && stages != null && si >= 0 && si < stages.Count) pst = yst = stages[si];
            else
            {
                if (stages != null && posStage >= 0 && posStage < stages.Count) pst = stages[posStage];
                if (stages != null && yawStage >= 0 && yawStage < stages.Count) yst = stages[yawStage];
            }
            // With no valid stage target the move goes to the item's base position.
            if (pst != null) pst.Pos = new[] { p[0], p[1], p[2] };
            else it.Pos = new[] { p[0], p[1], p[2] };
            if (double.IsFinite(yaw))
            {
                if (yst != null) yst.Yaw = SiteItem.WrapYaw(yaw);
                else it.Yaw = SiteItem.WrapYaw(yaw);
            }
            pst?.Normalize(); yst?.Normalize(); it.Normalize();
            return true;
        }

        private static void Toast(string text)
            => SiteBridge.EvalAsync(
                "(window.bim4d && window.bim4d.anim && window.bim4d.anim.direct) ? " +
                $"window.bim4d.anim.direct.toast({SiteBridge.Js(text)}, 3200) : null");

        /// <summary>Nạp lại nếu Project (và DB) đổi. true nếu phiên vừa chuyển sang một dự án KHÁC
        /// với trước.</summary>
        public bool EnsureProject()
        {
            var db = AnimSceneStore.TryGetDb();
            // The context instance identifies the project: the same instance means nothing
            // changed, and any other instance, including null, reloads.
            if (ReferenceEquals(db, _db)) return false;
            _db = db;
            _loadFailed = false;
            // Undo history is for one project only; it is cleared on every switch.
            _extUndo.Clear();
            _extRedo.Clear();
            // With no project the layout is empty and the saved snapshot is "", so the first real
            // commit always writes.
            if (db == null) { _doc = new SiteLayoutDoc(); _savedJson = ""; }
            else
            {
                _doc = SiteLayoutStore.Load(db, out _loadFailed);
                try { TypeService.Instance.AfterSiteLoad(_doc); } catch (Exception) { }
                try { MarkService.Instance.FillSeq(_doc, persist: true); } catch (Exception) { }
                // The saved snapshot is taken after the two fill-ins, so their changes alone do
                // not count as a pending change.
                _savedJson = _doc.ToJson();
            }
            // Subscriber exceptions are swallowed so a faulty handler cannot stop the project
            // switch.
            try { ProjectChanged?.Invoke(); } catch (Exception) { }
            return true;
        }

        /// <summary>Ghi Doc xuống DB (nếu đổi) rồi Kick (đẩy lại xuống viewer). Trả false nếu không lưu được.</summary>
        public bool Commit(SiteLayoutDoc doc, out string? error)
        {
            error = null;
            EnsureProject();
            if (_db == null) { error = "Chưa mở dự án."; return false; }
            // Normalize runs before serialization so the compared JSON and the stored data both
            // use the normalized form.
            doc.Normalize();
            try { TypeService.Instance.BeforeSiteCommit(doc); } catch (Exception) { }
            try { MarkService.Instance.FillSeq(doc, persist: false); } catch (Exception) { }
            string json = doc.ToJson();
            // Saving only when the JSON differs from the last saved text avoids database writes
            // for commits that change nothing.
            try { if (json != _savedJson) { SiteLayoutStore.Save(_db, doc); _savedJson = json; _loadFailed = false; } }
            catch (Exception ex) { error = "Không ghi được mặt bằng vào dự án: " + ex.Message; return false; }
            try { TypeService.Instance.AfterSiteCommit(); } catch (Exception) { }
            // _doc is rebuilt from the JSON instead of keeping the caller's object, so later edits
            // by the caller cannot change the service state.
            _doc = SiteLayoutDoc.Parse(json);   // bản đã Normalize
            Kick();
            return true;
        }

        private int _pushSeq;
        /// <summary>Đẩy dữ liệu xuống viewer không await, chờ viewer sẵn sàng. Chỉ bản đẩy MỚI NHẤT
        /// được gửi: mỗi lần Kick huỷ bản đang chờ.</summary>
        public void Kick()
        {
            _ = PushWhenReadyAsync();
        }

        /// <summary>Hạn để lần đẩy đầu tiên sau khi mở dự án thu khung nhìn vừa mọi thiết bị.</summary>
        private DateTime _fitAfterPushUntil;

        /// <summary>Dự án vừa mở: nạp lại và đẩy mặt bằng xuống viewer. Không có mô hình thì lần đẩy
        /// đầu tiên (trong 60 s) thu khung nhìn vừa mọi thiết bị.</summary>
        public void OnProjectOpened(bool hasModels)
        {
            Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
            {
                // With models loaded the fit deadline is DateTime.MinValue, so no push fits the
                // view; otherwise any push within 60 s does it once.
                try { _fitAfterPushUntil = hasModels ? DateTime.MinValue : DateTime.UtcNow.AddSeconds(60); EnsureProject(); Kick(); }
                catch (Exception) { }
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>Chuỗi JS của lần PushAsync gần nhất.</summary>
        public string? LastLoadCall { get; private set; }

        public async Task<bool> PushAsync()
        {
            EnsureProject();
            // thư viện còn thiếu (BuildLibsJson ghi vào)
            var missing = new List<string>();
            // thư viện kèm: của thiết bị, cây dải phân cách và đèn đường
            string libsJson;
            // Roads with a median add their lamp library, and their tree library only when the
            // median is a planter, so the viewer gets those models too.
            var lampLibs = (_doc.Roads ?? new List<SiteRoad>()).Where(r => r.HasMedian)
                .SelectMany(r => new[] { r.MedianEff == "planter" ? r.TreeLib : null, r.LampLib })
                .Where(x => !string.IsNullOrEmpty(x));
            // If the library build throws, an empty map is sent so the layout itself still loads.
            try { libsJson = AnimSceneStore.BuildLibsJson(_doc.Items.Select(i => i.Lib).Concat(lampLibs!).Distinct(), missing); }
            catch (Exception) { libsJson = "{}"; }
            // MissingLibs is replaced on every push, so it reflects only the latest push.
            MissingLibs = missing;
            string call = "load(" + _doc.ToViewerJson() + "," + libsJson + ")";
            LastLoadCall = call;   // chuỗi đã gửi
            var r = await SiteBridge.CallAsync(call);
            // A null result means the viewer did not take the call: Pushed is not raised and no
            // fit is done.
            if (r == null) return false;
            try { Pushed?.Invoke(); } catch (Exception) { }
            // lần đẩy đầu tiên sau khi mở dự án: thu khung nhìn vừa mọi thiết bị
            if (DateTime.UtcNow < _fitAfterPushUntil)
            {
                // The deadline is cleared before the fit call, so the fit happens at most once per
                // opening.
                _fitAfterPushUntil = DateTime.MinValue;
                if (_doc.Items.Count > 0)
                    await SiteBridge.EvalAsync("window.fitAllWhenReady ? (window.fitAllWhenReady(true), true) : null");
            }
            return true;
        }

        /// <summary>Mô hình nạp xong: đẩy lại mặt bằng để xếp trên mô hình vừa nạp.</summary>
        public void OnModelLoaded()
        {
            // dời ra sau (Background), không đẩy ngay trong biến cố nạp mô hình
            Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
            {
                try { EnsureProject(); Kick(); }
                catch (Exception) { }
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        private async Task PushWhenReadyAsync()
        {
            // mỗi lần Kick mới huỷ bản đang chờ, chỉ bản mới nhất được gửi
            int seq = ++_pushSeq;
            // 60 tries at 250 ms give about 15 s of waiting; after that the push is dropped
            // silently.
            for (int i = 0; i < 60; i++)   // tối đa ~15 s
            {
                if (seq != _pushSeq) return;
                // The sequence is checked again after the await, because a newer Kick may have
                // started while readiness was being checked.
                if (await SiteBridge.IsReadyAsync()) { if (seq != _pushSeq) return; await PushAsync(); return; }
                await Task.Delay(250);
            }
        }

        // ---------- thêm từ viewer khi Bố trí KHÔNG mở (#5) ----------

        /// <summary>Đặt thiết bị từ viewer 3D khi cửa sổ bố trí đóng: thêm vào mặt bằng; có copyOf thì
        /// sao chép thiết bị đó sang vị trí mới.</summary>
        private void OnPlacedOutside(JsonElement msg)
        {
            try
            {
                if (WindowOpen || msg.ValueKind != JsonValueKind.Object) return;
                string lib = msg.TryGetProperty("lib", out var l) && l.ValueKind == JsonValueKind.String ? l.GetString() ?? "" : "";
                if (lib.Length == 0 || !msg.TryGetProperty("pos", out var pj) || pj.ValueKind != JsonValueKind.Array) return;
                var rp = pj.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.Number).Select(x => x.GetDouble()).ToArray();
                if (rp.Length < 3 || rp.Take(3).Any(v => !double.IsFinite(v))) return;
                double yaw = msg.TryGetProperty("yaw", out var yj) && yj.ValueKind == JsonValueKind.Number && double.IsFinite(yj.GetDouble()) ? yj.GetDouble() : 0;
                Dictionary<string, double>? pose = null;
                if (msg.TryGetProperty("pose", out var psj) && psj.ValueKind == JsonValueKind.Object)
                {
                    pose = new Dictionary<string, double>();
                    foreach (var prop in psj.EnumerateObject())
                        if (prop.Value.ValueKind == JsonValueKind.Number && double.IsFinite(prop.Value.GetDouble()))
                            pose[prop.Name] = prop.Value.GetDouble();
                    // An empty pose becomes null, not an empty map.
                    if (pose.Count == 0) pose = null;
                }
                string? name = msg.TryGetProperty("name", out var nj) && nj.ValueKind == JsonValueKind.String ? nj.GetString() : null;
                string? copyOf = msg.TryGetProperty("copyOf", out var cj) && cj.ValueKind == JsonValueKind.String ? cj.GetString() : null;
                EnsureProject();
                if (_db == null) return;
                var nd = _doc.Clone();
                var used = new HashSet<string>(nd.Items.Select(i => i.Name), StringComparer.CurrentCultureIgnoreCase);
                var src = string.IsNullOrEmpty(copyOf) ? null : nd.Items.FirstOrDefault(i => i.Id == copyOf);
                SiteItem item;
                if (src != null)
                {
                    // dán bản sao: dời theo độ lệch từ vị trí thiết bị gốc
                    var sp = src.Pos is { Length: >= 3 } ? src.Pos : new double[3];
                    // The offset is the difference between the drop point and the source position,
                    // so MakeCopy puts the copy exactly at the drop point with its stages shifted
                    // the same way.
                    item = MakeCopy(src, new[] { rp[0] - sp[0], rp[1] - sp[1], rp[2] - sp[2] }, 0,
                        UniqueNameIn(used, string.IsNullOrWhiteSpace(name) ? src.Name : name!));
                    // The dropped yaw replaces the source heading instead of adding to it, because
                    // the delta passed was 0.
                    item.Yaw = SiteItem.WrapYaw(yaw);
                    if (pose != null) item.Pose = pose;
                }
                else
                {
                    var doc = AnimSceneStore.LoadRig(lib);
                    string label = !string.IsNullOrWhiteSpace(name) ? name! : (!string.IsNullOrWhiteSpace(doc?.Name) ? doc!.Name! : lib);
                    item = new SiteItem
                    {
                        Id = SiteLayoutStore.NewItemId(),
                        Lib = lib,
                        Name = UniqueNameIn(used, label),
                        Pos = new[] { rp[0], rp[1], rp[2] },
                        Yaw = yaw,
                        Pose = pose,
                        Param = SiteParamKit.IsParamLib(lib) ? SiteParamKit.TryGet(lib) : null,
                    };
                    item.Normalize();
                }
                nd.Items.Add(item);
                if (!CommitExternal(nd)) return;
                Toast("Đã đặt \"" + item.Name + "\". Ctrl+Z để hoàn tác.");
            }
            catch (Exception) { }
        }

        /// <summary>Hoàn thành trồng cây từ 3D khi cửa sổ bố trí đóng — đặt loạt cả cụm.</summary>
        private async void OnPlantApplyOutside(JsonElement msg)
        {
            try
            {
                if (msg.ValueKind != JsonValueKind.Object || WindowOpen) return;
                // Only messages from the plan are accepted for planting, not "3d".
                if (!msg.TryGetProperty("from", out var f) || f.ValueKind != JsonValueKind.String || f.GetString() != "plan") return;
                var libs = SiteCreate.PlantLibsNow();   // null: chế độ đặt trong viewer không còn là Trồng cây
                // A null species list means planting mode ended before this message; the message
                // is ignored.
                if (libs == null) return;
                EnsureProject();
                if (_db == null) return;
                var r = await SiteBridge.PlantCommitAsync();   // danh sách cây lấy ngay lúc bấm
                if (r == null) { Toast("Vùng 3D chưa sẵn sàng."); return; }
                if (!r.Ok) { Toast(r.Reason ?? "Chưa có gì để trồng: vẽ nét rồi Hoàn thành."); return; }
                // Planting mode ends once the viewer returns a usable result, before the batch is
                // built, even if no tree gets placed after that.
                SiteCreate.EndPlant();
                var vm = new SiteLayoutVM();
                vm.LoadLibs();
                vm.LoadFromService(false);
                vm.SetPlantSpecies(vm.Libs.Where(x => libs.Contains(x.Id)));
                string kind = string.IsNullOrEmpty(r.Kind) ? "row" : r.Kind;
                bool line = kind == "line";
                string gname = vm.NewGroupName(kind);
                int made = vm.AddPlantBatch(r.Items, gname, r.Src);
                if (made == 0) { Toast(line ? "Không có mục nào được đặt." : "Không có cây nào được trồng."); return; }
                // The whole batch is one commit and so one undo step.
                if (!CommitExternal(vm.Doc.Clone())) return;
                Toast((line ? "Đã đặt " + made + " mục" : "Đã trồng " + made + " cây")
                      + " (đợt \"" + gname + "\"). Ctrl+Z để hoàn tác cả đợt.");
            }
            catch (Exception ex)
            {
                try { App.WriteErrorLog("SiteLayoutService.OnPlantApplyOutside", ex); } catch { }
            }
        }
    }
}
