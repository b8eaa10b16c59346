using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using GalvoFen.Anim4D;
using GalvoFen.Services;

namespace GalvoFen.Terrain
{
    /// <summary>
    /// Địa hình của dự án đang mở: đọc/ghi b3d_Terrain, đẩy xuống 3D View (load), nhận kết quả dựng
    /// và các nét vẽ từ viewer, undo hệ chống và thay đổi cấu kiện.
    /// Tin viewer → host: terrainBuilt {result}, terrainPitDrawn {tag, zMin, zMax, gMin, gMax, poly},
    /// terrainPolyEdited {tag, poly}, terrainDrawEnd {tag, cancelled},
    /// terrainShoreEdit {pit, lock, mode, hist}, terrainShoreDesign {pit, convert, man, back, backMode, hist}.
    /// </summary>
    public sealed class TerrainService
    {
        private static readonly Lazy<TerrainService> _instance = new(() => new TerrainService());
        public static TerrainService Instance => _instance.Value;

        private TerrainService() { }

        private EstimateDbContext? _db;
        private TerrainDoc _doc = new();
        private bool _loadFailed;
        private int _kickGen;

        public TerrainDoc Doc { get { EnsureProject(); return _doc; } }

        /// <summary>Kết quả dựng gần nhất từ 3D View; null khi chưa dựng.</summary>
        public TerrainBuildResult? LastBuild { get; private set; }

        public event Action<TerrainBuildResult>? Built;
        public event Action<TerrainDrawnPit>? PitDrawn;
        public event Action<string, List<double[]>>? PolyEdited;
        public event Action<string, bool>? DrawEnded;
        public event Action? ProjectChanged;

        /// <summary>Dự án đổi (context khác) → nạp lại tài liệu. Trả true khi vừa đổi.</summary>
        private bool EnsureProject()
        {
            var db = AnimSceneStore.TryGetDb();
            if (ReferenceEquals(db, _db)) return false;
            _db = db;
            _loadFailed = false;
            _doc = db == null ? new TerrainDoc() : TerrainStore.Load(db, out _loadFailed);
            LastBuild = null;
            Raise(ProjectChanged);
            return true;
        }

        /// <summary>Vừa mở (hoặc mở lại) dự án: nạp lại rồi dựng trong 3D View.</summary>
        public void OnProjectOpened()
        {
            _db = null;
            EnsureProject();
            Kick();
        }

        /// <summary>JSON cho viewer: tài liệu kèm ngày đào/lấp suy từ phân đợt.</summary>
        public string ViewerJson() => TerrainPhaseDates.ViewerJson(Doc);

        /// <summary>Đẩy địa hình xuống 3D View; kết quả dựng về qua Built. Lần đẩy sau thay lần trước.</summary>
        public void Kick() => _ = KickAsync();

        private async Task KickAsync()
        {
            int gen = ++_kickGen;
            string json;
            try { json = ViewerJson(); } catch (Exception) { return; }
            TerrainBuildResult? r = null;
            try { r = await TerrainBridge.LoadAsync(json); } catch (Exception) { }
            if (r != null && gen == _kickGen) SetBuilt(r);
        }

        private void SetBuilt(TerrainBuildResult r)
        {
            LastBuild = r;
            try { Built?.Invoke(r); } catch (Exception) { }
        }

        /// <summary>
        /// Ghi tài liệu vào dự án rồi dựng lại. <paramref name="shoreUndo"/> khác null: thêm 1 bước
        /// undo hệ chống với tên đó.
        /// </summary>
        public bool Commit(TerrainDoc doc, out string? err, string? shoreUndo = null)
        {
            var before = _doc;
            if (!Save(doc, out err)) return false;
            if (shoreUndo != null) PushUndo(new ShoreUndoCmd(shoreUndo, ShoreSnap(before), ShoreSnap(_doc)));
            Kick();
            return true;
        }

        /// <summary>Ghi liên kết công việc (undo được như thay đổi cấu kiện); focus = hố/tường vừa gắn.</summary>
        public bool CommitLinks(TerrainDoc doc, string? focus, out string? error)
        {
            var before = _doc;
            if (!Save(doc, out error)) return false;
            var host = focus == null ? null : _doc.SheetHost(focus);
            PushUndo(new TerrainObjUndoCmd("Gắn công tác" + (host is TerrainPit p ? " hố \"" + p.Name + "\"" : host is TerrainWall w ? " tường \"" + w.Name + "\"" : ""),
                ObjSnap(before), ObjSnap(_doc)));
            Kick();
            return true;
        }

        private bool Save(TerrainDoc doc, out string? err)
        {
            err = null;
            EnsureProject();
            if (_db == null) { err = "Chưa mở dự án."; return false; }
            doc.Normalize();
            try { TerrainStore.Save(_db, doc); _loadFailed = false; }
            catch (Exception ex) { err = "Không ghi được địa hình vào dự án: " + ex.Message; return false; }
            _doc = TerrainDoc.Parse(doc.ToJson());
            return true;
        }

        /// <summary>Cập nhật tên, ngày của công tác đã gắn theo tiến độ; có đổi thì ghi lặng rồi dựng lại.</summary>
        public void EnsureTaskDates()
        {
            EnsureProject();
            if (_db == null || _loadFailed) return;
            var d = _doc.Clone();
            if (!TerrainTasks.Refresh(d)) return;
            if (Save(d, out _)) Kick();
        }

        // ═══ Undo ═══

        private static void PushUndo(IBim3dUndoCommand c)
        {
            var u = Bim3dUndoService.Instance;
            if (u.IsApplying) return;
            if (c is ShoreUndoCmd s && (s.Before.Count == 0 || SameSnap(s.Before, s.After))) return;
            if (c is TerrainObjUndoCmd o && SameSnap(o.Before, o.After)) return;
            u.Push(c);
        }

        private static bool SameSnap(Dictionary<string, string> a, Dictionary<string, string> b)
            => a.Count == b.Count && a.All(kv => b.TryGetValue(kv.Key, out var v) && v == kv.Value);

        /// <summary>Hệ chống từng hố: id hố → JSON hệ chống ("" khi không có).</summary>
        private static Dictionary<string, string> ShoreSnap(TerrainDoc d) =>
            d.Pits.ToDictionary(p => p.Id, p => p.Shoring == null ? "" : JsonSerializer.Serialize(p.Shoring, TerrainDoc.JsonOpts));

        /// <summary>Hố và tường: "pit:id" / "wall:id" → JSON.</summary>
        private static Dictionary<string, string> ObjSnap(TerrainDoc d) =>
            d.Pits.Select(p => ("pit:" + p.Id, JsonSerializer.Serialize(p, TerrainDoc.JsonOpts)))
             .Concat(d.Walls.Select(w => ("wall:" + w.Id, JsonSerializer.Serialize(w, TerrainDoc.JsonOpts))))
             .ToDictionary(x => x.Item1, x => x.Item2);

        /// <summary>Trả hệ chống các hố về ảnh chụp (undo/redo).</summary>
        public void ApplyShoreSnap(Dictionary<string, string> snap)
        {
            var d = Doc.Clone();
            foreach (var p in d.Pits)
                if (snap.TryGetValue(p.Id, out var js))
                    p.Shoring = js == "" ? null : JsonSerializer.Deserialize<TerrainShoring>(js, TerrainDoc.JsonOpts);
            if (!Commit(d, out var err)) throw new InvalidOperationException(err ?? "Không ghi được địa hình.");
        }

        /// <summary>Trả hố, tường về ảnh chụp (undo/redo); hố, tường không có trong ảnh bị bỏ.</summary>
        public void ApplyObjSnap(Dictionary<string, string> snap)
        {
            var d = Doc.Clone();
            d.Pits = snap.Where(kv => kv.Key.StartsWith("pit:", StringComparison.Ordinal))
                .Select(kv => JsonSerializer.Deserialize<TerrainPit>(kv.Value, TerrainDoc.JsonOpts)!).ToList();
            d.Walls = snap.Where(kv => kv.Key.StartsWith("wall:", StringComparison.Ordinal))
                .Select(kv => JsonSerializer.Deserialize<TerrainWall>(kv.Value, TerrainDoc.JsonOpts)!).ToList();
            if (!Commit(d, out var err)) throw new InvalidOperationException(err ?? "Không ghi được địa hình.");
        }

        // ═══ Hệ chống từ mặt bằng / mô hình ═══

        private TerrainDoc? ShorePit(string id, out TerrainPit? pit, out string? err)
        {
            var d = Doc.Clone();
            pit = d.Pits.FirstOrDefault(p => p.Id == id);
            err = pit == null ? "Hố không còn trong dự án."
                : pit.Shoring == null ? "Hố \"" + pit.Name + "\" chưa dựng hệ chống." : null;
            return err == null ? d : null;
        }

        /// <summary>Khoá trục hệ chống sửa trên mặt bằng. Trả null khi đã ghi, ngược lại lý do.</summary>
        public string? ApplyPlanShore(string id, TerrainShoreLock? lk, string? mode, string? hist)
        {
            var d = ShorePit(id, out var pit, out var err);
            if (d == null) return err;
            pit!.Shoring!.Lock = lk;
            if (!string.IsNullOrEmpty(mode)) pit.Shoring.Mode = mode;
            return Commit(d, out err, hist ?? "Sửa trục hệ chống") ? null : err;
        }

        /// <summary>
        /// Ghi hệ chống sửa tay; <paramref name="man"/> null = bỏ sửa tay, về bố trí tự động
        /// (khoá trục <paramref name="back"/> và phương án <paramref name="backMode"/> nếu có).
        /// </summary>
        public string? ApplyPlanShoreManual(string id, TerrainShoreManual? man, TerrainShoreLock? back = null,
            string? backMode = null, string? hist = null, string? label = null)
        {
            var d = ShorePit(id, out var pit, out var err);
            if (d == null) return err;
            var sh = pit!.Shoring!;
            if (man != null) man.From ??= sh.Manual?.From ?? sh.Mode;
            else
            {
                if (back != null) sh.Lock = back;
                if (!string.IsNullOrEmpty(backMode)) sh.Mode = backMode;
            }
            sh.Manual = man;
            return Commit(d, out err, label ?? hist ?? (man == null ? "Bỏ hệ chống sửa tay" : "Sửa tay hệ chống")) ? null : err;
        }

        /// <summary>Lấy bố trí đang dựng trong 3D View làm hệ chống sửa tay.</summary>
        public async Task<string?> ConvertShoreToManualAsync(string id, string? hist = null)
        {
            if (ShorePit(id, out _, out var err) == null) return err;
            var man = await TerrainBridge.ShoreToManualAsync(id);
            if (man == null || man.Members.Count == 0)
                return "Chưa có bố trí đang dựng: mở tab 3D View, chờ dựng xong rồi thử lại.";
            return ApplyPlanShoreManual(id, man, null, null, hist, "Chuyển hệ chống sang sửa tay");
        }

        /// <summary>Thay hệ chống của hố bằng các thanh nhận từ mô hình (và tầng chống khi ReplaceLevels).</summary>
        public string? ApplyShoreFromModel(string id, TerrainShoreModelSel sel)
        {
            if (sel.Manual == null) return "Không nhận được hệ chống từ mô hình.";
            var d = ShorePit(id, out var pit, out var err);
            if (d == null) return err;
            var sh = pit!.Shoring!;
            if (sel.ReplaceLevels && sel.Levels is { Count: > 0 } lv) sh.Levels = lv;
            sel.Manual.From ??= "model";
            sh.Manual = sel.Manual;
            return Commit(d, out err, "Nhận hệ chống từ mô hình") ? null : err;
        }

        // ═══ Tin từ viewer ═══

        /// <summary>Tin terrain* từ viewer; xử lý trên luồng UI.</summary>
        public void OnViewerMessage(string type, JsonElement msg)
        {
            var copy = msg.Clone();
            var disp = Application.Current?.Dispatcher;
            if (disp == null) return;
            _ = disp.BeginInvoke(new Action(() =>
            {
                try { Handle(type, copy); } catch (Exception) { }
            }), DispatcherPriority.Background);
        }

        private static T? Read<T>(JsonElement m, string name) where T : class
            => m.ValueKind == JsonValueKind.Object && m.TryGetProperty(name, out var v) && v.ValueKind != JsonValueKind.Null
                ? v.Deserialize<T>(TerrainDoc.JsonOpts) : null;

        private static string? Str(JsonElement m, string name)
            => m.ValueKind == JsonValueKind.Object && m.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

        private void Handle(string type, JsonElement m)
        {
            switch (type)
            {
                case "terrainBuilt":
                    if (Read<TerrainBuildResult>(m, "result") is { } r) SetBuilt(r);
                    break;
                case "terrainPitDrawn":
                    if (m.Deserialize<TerrainDrawnPit>(TerrainDoc.JsonOpts) is { } dp) PitDrawn?.Invoke(dp);
                    break;
                case "terrainPolyEdited":
                    PolyEdited?.Invoke(Str(m, "tag") ?? "", Read<List<double[]>>(m, "poly") ?? new());
                    break;
                case "terrainDrawEnd":
                    DrawEnded?.Invoke(Str(m, "tag") ?? "", m.TryGetProperty("cancelled", out var c) && c.ValueKind == JsonValueKind.True);
                    break;
                case "terrainShoreEdit":
                {
                    var id = Str(m, "pit");
                    if (id != null) Report(ApplyPlanShore(id, Read<TerrainShoreLock>(m, "lock"), Str(m, "mode"), Str(m, "hist")));
                    break;
                }
                case "terrainShoreDesign":
                {
                    var id = Str(m, "pit");
                    if (id == null) break;
                    if (m.TryGetProperty("convert", out var cv) && cv.ValueKind == JsonValueKind.True)
                        _ = ConvertShoreToManualAsync(id, Str(m, "hist")).ContinueWith(t => Report(t.Result),
                            TaskScheduler.FromCurrentSynchronizationContext());
                    // Only a message that carries "man" writes manual shoring; a state message {pit, name, state} does not.
                    else if (m.TryGetProperty("man", out _))
                        Report(ApplyPlanShoreManual(id, Read<TerrainShoreManual>(m, "man"), Read<TerrainShoreLock>(m, "back"),
                            Str(m, "backMode"), Str(m, "hist")));
                    break;
                }
                case "terrainPitMarksFill":
                    // Marks the page gave pits without one in the mark book ({marks: {pitId: mark}}).
                    if (Read<Dictionary<string, string>>(m, "marks") is { } marks)
                        Marks.MarkService.Instance.FillMissing(marks.ToDictionary(kv => "pit:" + kv.Key, kv => kv.Value));
                    break;
            }
        }

        private static void Report(string? err)
        {
            if (err == null) return;
            var owner = Application.Current?.MainWindow;
            BTMessage.Show(owner, err, "Địa hình", MessageButtons.OK, MessageInfo.Warning);
        }

        private static void Raise(Action? a)
        {
            try { a?.Invoke(); } catch (Exception) { }
        }
    }
}
