using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using GalvoFen.Anim4D;
using GalvoFen.Services;
using GalvoFen.Views;

namespace GalvoFen.Coord
{
    /// <summary>
    /// Process-wide singleton that mirrors the open project's coordinate frame. Every public read
    /// goes through EnsureProject, so switching projects reloads the document before any caller
    /// sees it.
    /// </summary>
    public sealed class CoordFrameService
    {
        private static readonly Lazy<CoordFrameService> _instance = new(() => new CoordFrameService());
        public static CoordFrameService Instance => _instance.Value;

        private CoordFrameService() {}

        public event Action? Changed;
        /// <summary>Vừa chọn một điểm trong 3D View.</summary>
        public event Action<CoordPick>? Picked;
        /// <summary>tag (""=chưa chọn) và có bị huỷ giữa chừng không.</summary>
        public event Action<string, bool>? PickEnded;

        private EstimateDbContext? _db;
        private CoordFrameDoc _doc     = new();
        private bool _loadFailed;
        private readonly Queue<FarAsk> _askQueue = new();
        private bool _asking;

        public CoordFrameDoc Doc { get { EnsureProject(); return _doc; } }

        /// <summary>Gọi trước mỗi lần đọc: nếu dự án mở đổi thì nạp lại. Trả true khi vừa đổi.</summary>
        public bool EnsureProject()
        {
            var db = AnimSceneStore.TryGetDb();
            // The open project is identified by the reference of its database context, so a new
            // context object counts as a project switch even when it points at the same project.
            if (ReferenceEquals(db, _db)) return false;
            _db = db;
            _loadFailed = false;
            // When the load fails, _loadFailed is set and SaveQuiet stops writing. An explicit
            // Commit still writes and clears the flag.
            _doc = db == null ? new CoordFrameDoc() : CoordFrameStore.Load(db, out _loadFailed);
            // Queued far-model questions carry model ids of the old project, so answering them
            // after a switch would write placements into the wrong project.
            _askQueue.Clear();      // hàng đợi hỏi là của dự án cũ — không được sang dự án mới
            RaiseChanged();
            return true;
        }

        private void RaiseChanged()
        {
            // Subscribers are windows, and an exception in one must not stop a save or a viewer
            // message from finishing.
            try { Changed?.Invoke(); } catch {}
        }

        /// <summary>Payload gửi viewer cho coordFrame.</summary>
        public object ViewerPayload()
        {
            EnsureProject();
            return new { json = _doc.ToJson() };
        }

        /// <summary>Đẩy hệ toạ độ mới nhất xuống viewer.</summary>
        public async Task PushAsync()
        {
            var win = MainWindow.Instance;
            if (win == null) return;
            try { await win.SendToViewerPublic("coordFrame", ViewerPayload()); } catch {}
        }

        // ═══════════════════════════════ Ghi ═══════════════════════════════

        /// <summary>
        /// Ghi hệ toạ độ của dự án rồi đẩy xuống viewer.
        /// Trả false kèm thông báo nếu không ghi được.
        /// </summary>
        public bool Commit(CoordFrameDoc doc, bool markDirty, out string? error)
        {
            error = null;
            EnsureProject();
            if (_db == null) { error = "Chưa mở dự án."; return false; }
            // Normalize runs before Save so that the stored JSON and the reloaded copy both hold
            // the normalized form.
            doc.Normalize();
            try
            {
                CoordFrameStore.Save(_db, doc, markDirty);
                _loadFailed = false;
            }
            catch (Exception ex) { error = "Không ghi được hệ toạ độ vào dự án: " + ex.Message; return false; }
            // The cache is rebuilt by a JSON round trip, so the caller's doc instance is never
            // shared with _doc and later edits to it do not leak in.
            _doc = CoordFrameDoc.Parse(doc.ToJson());
            RaiseChanged();
            // Fire-and-forget push. A failure to reach the viewer is swallowed inside PushAsync
            // and never turns a successful save into false.
            _ = PushAsync();
            return true;
        }

        /// <summary>Ghi thầm — dùng khi đồng bộ tự động từ viewer, không phải thao tác của người dùng.</summary>
        private void SaveQuiet()
        {
            // If the stored frame could not be read, an automatic save would overwrite the unread
            // data with defaults. Only a user Commit may replace it.
            if (_db == null || _loadFailed) return;     // file dự án đọc dở → không ghi đè
            try { CoordFrameStore.Save(_db, _doc, dirtyGeneral: false); }
            catch {}
        }

        // ═══════════════════════════ Tin từ viewer ═══════════════════════════

        /// <summary>Tin viewer gửi lên; xử lý trên Dispatcher của UI.</summary>
        public void OnViewerMessage(string type, JsonElement msg)
        {
            // The JsonElement belongs to a document that the caller may dispose once this returns.
            // The clone keeps it valid until the queued dispatcher work runs.
            var copy = msg.Clone();   // JsonElement phải clone trước khi ra khỏi handler
            var d = Application.Current?.Dispatcher;
            if (d == null) return;
            // Handling is always deferred to the UI thread at Background priority, so every
            // handler below runs on the UI thread and none of them run concurrently.
            _ = d.BeginInvoke(new Action(() =>
            {
                try { Handle(type, copy); } catch (Exception) {}
            }), DispatcherPriority.Background);
        }

        private void Handle(string type, JsonElement msg)
        {
            EnsureProject();
            switch (type)
            {
                case "coordFrameInit":
                {
                    var o = ReadVec(msg, "origin");
                    if (o == null) break;
                    // The origin already stored in the project wins over the one the viewer
                    // computed. The viewer is re-synced instead of the stored value being
                    // replaced.
                    if (_doc.HasOrigin)
                    {
                        // Cùng gốc đã lưu nhưng chưa ghi nguồn → bổ sung nguồn; khác → đẩy gốc đã lưu xuống viewer
                        var r = ReadStr(msg, "ref");
                        // Only the missing source is filled in, and only when the origins agree
                        // within 1e-6 on every axis. An existing Ref is never overwritten.
                        if (_doc.Ref == null && !string.IsNullOrEmpty(r) && SameVec(_doc.Origin, o))
                        {
                            _doc.Ref = r;
                            SaveQuiet();
                            RaiseChanged();
                        }
                        else _ = PushAsync();
                        break;
                    }
                    _doc.Origin = o;
                    _doc.Ref ??= ReadStr(msg, "ref");
                    SaveQuiet();          // ghi ngay, không phải đợi ai mở cửa sổ
                    RaiseChanged();
                    break;
                }
                case "coordGeoInit":
                {
                    // Hệ toạ độ quốc gia của dự án do viewer suy ra.
                    if (_doc.Geo != null || _doc.NoAutoGeo) break;     // đã có hoặc đã tắt tự nhận
                    if (!msg.TryGetProperty("geo", out var g) || g.ValueKind != JsonValueKind.Object) break;
                    var geo = JsonSerializer.Deserialize<CoordGeo>(g.GetRawText(), CoordFrameDoc.JsonOpts);
                    if (geo == null) break;
                    _doc.Geo = geo;
                    _doc.Normalize();
                    SaveQuiet();
                    RaiseChanged();
                    break;
                }
                case "coordModelPlaced":
                {
                    // Vị trí dựng mặc định của một mô hình vừa nạp. Không sửa mô hình đã có.
                    var id = ReadStr(msg, "modelId");
                    var p = ReadPlacement(msg);
                    if (string.IsNullOrEmpty(id) || p == null) break;
                    // The first placement recorded for a model wins. Later reloads of the same
                    // model never move it.
                    if (_doc.Models.ContainsKey(id)) break;
                    _doc.Models[id] = p;
                    SaveQuiet();
                    RaiseChanged();
                    break;
                }
                case "coordModelFar":
                {
                    // Mô hình xa gốc: xếp hàng để hỏi người dùng lần lượt.
                    var id2 = ReadStr(msg, "modelId");
                    // This uses return, not break, but nothing follows the switch, so the two
                    // behave the same here.
                    if (string.IsNullOrEmpty(id2)) return;
                    _askQueue.Enqueue(new FarAsk
                    {
                        ModelId   = id2,
                        Name      = ReadStr(msg, "name") ?? id2,
                        Gap       = ReadNum(msg, "gap") ?? 0,
                        VsSite    = ReadBool(msg, "vsSite"),
                        CanCenter = ReadBool(msg, "canCenter"),
                        HasCrs    = ReadBool(msg, "hasCrs"),
                        HasGeo    = ReadBool(msg, "hasGeo"),
                        SameCrs   = ReadBool(msg, "sameCrs"),
                        GridNational = ReadBool(msg, "gridNational"),
                        CanPbp    = ReadBool(msg, "canPbp"),
                        PbpAxes   = ReadStr(msg, "pbpAxes"),
                        Placement = ReadPlacement(msg) ?? new CoordPlacement(),
                    });
                    // At most one question loop runs. A model that arrives while a dialog is open
                    // is picked up by the running loop's while check.
                    if (_asking) break;     // vòng hỏi đang chạy sẽ xử lý tiếp
                    _ = ProcessAsksAsync();
                    break;
                }
                // Chọn điểm trực tiếp trên 3D View.
                case "coordPicked":
                {
                    var p = CoordPick.From(msg);
                    if (p == null) break;
                    try { Picked?.Invoke(p); } catch {}
                    break;
                }
                case "coordPickEnd":
                    try { PickEnded?.Invoke(ReadStr(msg, "tag") ?? "", ReadBool(msg, "cancelled")); }
                    catch {}
                    break;
                case "coordNorthInit": HandleNorthInit(msg); break;
                case "coordNorthSet":  HandleNorthSet(msg);  break;
                case "coordGeoRotSet": HandleGeoRotSet(msg); break;
                case "coordPointSet":  HandlePointSet(msg);  break;
                case "coordNorthFrame": HandleNorthFrame(msg); break;
                case "coordOpenNorth": CoordFrameWIN.ShowNorth(OwnerWindow()); break;
            }
        }

        /// <summary>
        /// Xử lý lần lượt hàng chờ mô hình xa gốc.
        /// </summary>
        private async Task ProcessAsksAsync()
        {
            // _asking is set before the first await and cleared in finally, so an exception inside
            // the loop cannot block later questions.
            _asking = true;
            try
            {
                while (_askQueue.Count > 0)
                {
                    var a = _askQueue.Dequeue();
                    // A model may already have been placed while its question waited in the queue,
                    // for example by coordModelPlaced or an earlier answer. Such a model is
                    // skipped without asking.
                    if (_doc.Models.ContainsKey(a.ModelId)) continue;
                    {

                        var owner = OwnerWindow();
                        // Toạ độ lưới quốc gia nhưng mô hình không ghi tên hệ
                        bool nationalNoCrs = !a.HasCrs && a.GridNational;
                        var ask = new CoordModelAskWIN(a.Name, a.Gap, a.VsSite, a.CanCenter,
                            a.HasGeo && (a.HasCrs || nationalNoCrs),
                            nationalNoCrs,
                            a.CanPbp ? (string.IsNullOrWhiteSpace(a.PbpAxes) ? "1 x A" : a.PbpAxes) : null);
                        if (owner != null && owner.IsVisible)
                            ask.Owner = owner;
                        // Không có owner → hiện giữa màn hình
                        else ask.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                        // The dialog is modal. The loop and the UI dispatcher block here, and
                        // later viewer messages queue behind it.
                        ask.ShowDialog();
                        var choice = ask.Choice;

                        var p   = a.Placement.Clone();
                        if (choice == CoordAskChoice.Center || choice == CoordAskChoice.Map
                                                            || choice == CoordAskChoice.Pbp)
                        {
                            var kind = choice == CoordAskChoice.Center ? "center"
                                    : choice == CoordAskChoice.Pbp    ? "pbp" : "map";
                            var r = await CoordBridge.SuggestAsync(a.ModelId, kind);
                            // If the viewer cannot suggest a placement, the file placement from
                            // the message is kept and saved, and the reason is only shown as a
                            // warning.
                            if (r.Placement != null) p = r.Placement;
                            else if (!string.IsNullOrEmpty(r.Reason))
                                BTMessage.Show(owner, r.Reason, "Hệ toạ độ",
                                    MessageButtons.OK, MessageInfo.Warning);
                        }
                        else
                        {
                            // Giữ nguyên vị trí theo file
                            p.Mode = string.IsNullOrEmpty(p.Mode) ? "file" : p.Mode;
                        }

                        // The doc is cloned only after the dialog and the suggestion, so changes
                        // committed while either was pending are not lost.
                        var doc = Doc.Clone();
                        doc.Models[a.ModelId] = p;
                        // A failed commit is reported but the loop continues. With _doc unchanged,
                        // the model will be asked about again on its next far message.
                        if (!Commit(doc, markDirty: true, out var err))
                        {
                            if (err != null)
                                BTMessage.Show(owner, err, "Hệ toạ độ",
                                    MessageButtons.OK, MessageInfo.Warning);
                        }

                        // Chọn đặt tay → mở cửa sổ hệ toạ độ cho mô hình này
                        if (choice == CoordAskChoice.Manual)
                            CoordFrameWIN.ShowFor(owner, a.ModelId);
                    }
                }
            }
            finally { _asking = false; }
        }

        private static Window? OwnerWindow()
        {
            // The viewer panel's window is preferred as owner. Window.GetWindow can throw for a
            // detached element, and then the main window is used.
            try { return IfcViewerPanel.Current != null ? Window.GetWindow(IfcViewerPanel.Current) : Application.Current?.MainWindow; }
            catch { return Application.Current?.MainWindow; }
        }

        /// <summary>Chuỗi từ JSON; null nếu thiếu hoặc không phải chuỗi.</summary>
        internal static string? ReadStr(JsonElement m, string name) =>
            m.ValueKind == JsonValueKind.Object && m.TryGetProperty(name, out var v)
            && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        /// <summary>
        /// NaN and infinities are rejected, so every number accepted from the viewer is finite.
        /// </summary>
        internal static double? ReadNum(JsonElement m, string name)
        {
            if (m.ValueKind != JsonValueKind.Object || !m.TryGetProperty(name, out var v)
                || v.ValueKind != JsonValueKind.Number || !v.TryGetDouble(out var d)
                || !double.IsFinite(d)) return null;
            return d;
        }
        internal static bool ReadBool(JsonElement m, string name) =>
            m.ValueKind == JsonValueKind.Object && m.TryGetProperty(name, out var v)
            && v.ValueKind == JsonValueKind.True;

        /// <summary>
        /// A tolerance of 1e-6 absorbs float noise after the JSON round trip. Vectors shorter than
        /// 3 never match.
        /// </summary>
        private static bool SameVec(double[] a, double[] b) =>
            a.Length >= 3 && b.Length >= 3
            && System.Math.Abs(a[0] - b[0]) < 1e-6 && System.Math.Abs(a[1] - b[1]) < 1e-6
            && System.Math.Abs(a[2] - b[2]) < 1e-6;
        /// <summary>
        /// A single non-numeric or non-finite entry rejects the whole vector. Entries after the
        /// third are dropped, so [1,2,3,4] gives [1,2,3] and [1,2] gives null.
        /// </summary>
        internal static double[]? ReadVec(JsonElement m, string name)
        {
            if (m.ValueKind != JsonValueKind.Object || !m.TryGetProperty(name, out var a)
                || a.ValueKind != JsonValueKind.Array) return null;
            var list = new List<double>();
            foreach (var v in a.EnumerateArray())
            {
                if (v.ValueKind != JsonValueKind.Number || !v.TryGetDouble(out var d)
                    || !double.IsFinite(d)) return null;
                list.Add(d);
            }
            return list.Count < 3 ? null : list.GetRange(0, 3).ToArray();
        }
        internal static CoordPlacement? ReadPlacement(JsonElement m, string name = "placement")
        {
            if (m.ValueKind != JsonValueKind.Object || !m.TryGetProperty(name, out var p)
                || p.ValueKind != JsonValueKind.Object) return null;
            try
            {
                var pl = JsonSerializer.Deserialize<CoordPlacement>(p.GetRawText(), CoordFrameDoc.JsonOpts);
                if (pl == null) return null;
                if (!double.IsFinite(pl.Dx) || !double.IsFinite(pl.Dy)
                    || !double.IsFinite(pl.Dz) || !double.IsFinite(pl.Rot)) return null;
                // A placement without a mode is treated as "manual". Note that the "file" default
                // is applied only in the far-model flow.
                if (string.IsNullOrEmpty(pl.Mode)) pl.Mode = "manual";
                return pl;
            }
            catch { return null; }
        }


        /// <summary>
        /// Viewer vừa đo được hướng Bắc của dự án.
        /// </summary>
        private void HandleNorthInit(JsonElement msg)
        {
            var pn = ReadNum(msg, "pn");
            if (pn == null) return;

            var n = _doc.North;
            // Người dùng đã nhập tay → giữ nguyên
            if (n?.Pn != null && !n.PnAuto) return;

            var src    = ReadStr(msg, "pnSource");
            var model  = ReadStr(msg, "pnModel");
            // The check skips the save when value, source and model all match. That stops a viewer
            // reload from rewriting the project every time.
            if (n?.Pn is double cur && n.PnAuto && n.PnSource == src && n.PnModel == model
                && System.Math.Abs(cur - pn.Value) < 1e-9) return;     // giống hệt → khỏi ghi lại

            var nn = n?.Clone() ?? new CoordNorth();
            nn.Pn       = pn;
            nn.PnSource = src;
            nn.PnModel  = model;
            nn.PnAuto   = true;
            _doc.North = nn;
            _doc.Normalize();
            SaveQuiet();
            RaiseChanged();
        }

        /// <summary>
        /// Payload cho coordNorth.
        /// </summary>
        public object NorthPayload()
        {
            EnsureProject();
            // A missing north is sent as the JSON literal null, so the viewer can clear its north
            // rather than keep the previous one.
            return new { json = _doc.North == null ? "null"
                : JsonSerializer.Serialize(_doc.North, CoordFrameDoc.JsonOpts) };
        }

        /// <summary>
        /// Đẩy hướng Bắc mới nhất xuống viewer.
        /// </summary>
        public async Task PushNorthAsync()
        {
            var win = MainWindow.Instance;
            if (win == null) return;
            try { await win.SendToViewerPublic("coordNorth", NorthPayload()); } catch {}
        }

        /// <summary>
        /// Ghi hướng Bắc — cửa sổ và tin từ viewer đều đi qua đây.
        /// </summary>
        public bool CommitNorth(CoordNorth? north, out string? error)
        {
            error = null;
            EnsureProject();
            if (_db == null) { error = "Chưa mở dự án."; return false; }
            var doc = _doc.Clone();
            // The input is cloned, so the caller's object can be changed afterwards without
            // affecting the cache.
            doc.North = north?.Clone();          // null = bỏ hướng Bắc
            doc.Normalize();
            try { CoordFrameStore.Save(_db, doc, dirtyGeneral: true); _loadFailed = false; }
            catch (Exception ex) { error = "Không ghi được hướng Bắc vào dự án: " + ex.Message; return false; }
            _doc = CoordFrameDoc.Parse(doc.ToJson());
            _ = PushNorthAsync();
            RaiseChanged();
            return true;
        }

        /// <summary>
        /// Viewer gửi hướng Bắc đặt tay.
        /// </summary>
        private void HandleNorthSet(JsonElement msg)
        {
            var pn = ReadNum(msg, "pn");
            // pn is already finite from ReadNum. The _db check stops a viewer message from trying
            // a save when no project is open.
            if (pn == null || !double.IsFinite(pn.Value) || _db == null) return;
            var old = _doc.North;
            var src = ReadStr(msg, "pnSource");
            var model = ReadStr(msg, "pnModel");
            var nn = old?.Clone() ?? new CoordNorth();
            nn.Pn       = pn;
            nn.PnSource = string.IsNullOrEmpty(src) ? "user" : src;
            nn.PnAuto   = ReadBool(msg, "pnAuto");
            nn.PnModel  = string.IsNullOrEmpty(model) ? null : model;
            nn.Normalize();
            // An unchanged north is not committed, which avoids marking the project dirty and
            // pushing an echo back to the viewer.
            if (old?.Pn is double o && nn.Pn is double n2 && System.Math.Abs(o - n2) < 1e-9
                && old.PnSource == nn.PnSource && old.PnAuto == nn.PnAuto
                && old.PnModel == nn.PnModel) return;            // giống hệt → khỏi ghi lại
            CommitNorth(nn, out var _);
        }

        /// <summary>
        /// Viewer đổi góc xoay của hệ quốc gia — chỉ nhận khi hệ đặt tay hoặc theo điểm.
        /// </summary>
        private void HandleGeoRotSet(JsonElement msg)
        {
            var rot = ReadNum(msg, "rot");
            if (rot == null || !double.IsFinite(rot.Value) || _db == null) return;
            var g = _doc.Geo;
            // Rotation is accepted only for a grid placed by hand or by points. A CRS-derived grid
            // keeps its own rotation.
            if (g == null || (g.Source != "manual" && g.Source != "point"))
                return;
            // Chuẩn hoá vào (-180,180] trước khi so
            double u = rot.Value % 360.0;
            if (u > 180.0) u -= 360.0;
            if (u <= -180.0) u += 360.0;
            if (System.Math.Abs(u - g.Rot) < 1e-9) return;       // không đổi → khỏi ghi
            var doc = _doc.Clone();
            doc.Geo = g.Clone();
            doc.Geo.Rot = u;
            doc.Normalize();
            try { CoordFrameStore.Save(_db, doc, dirtyGeneral: true); _loadFailed = false; }
            catch { return; }
            _doc = CoordFrameDoc.Parse(doc.ToJson());
            _ = PushGeoAsync();
            RaiseChanged();
        }

        /// <summary>
        /// Viewer đặt hoặc xoá một trong hai điểm chuẩn (pbp / sp).
        /// </summary>
        private void HandlePointSet(JsonElement msg)
        {
            if (_db == null) return;
            var id = ReadStr(msg, "id");
            // Only the two known points are accepted. Any other id is ignored.
            if (id != "pbp" && id != "sp") return;
            var s = ReadVec(msg, "s");                        // null = xoá
            var src = ReadStr(msg, "src");
            List<string>? axes = null;
            if (msg.TryGetProperty("axes", out var a) && a.ValueKind == JsonValueKind.Array)
            {
                axes = a.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String)
                    .Select(x => x.GetString() ?? "").ToList();
                // Axes are used only when exactly two string names arrive. Otherwise they are
                // stored as null.
                if (axes.Count != 2) axes = null;
            }
            var old = _doc.North;
            var nn = old?.Clone() ?? new CoordNorth();
            if (id == "pbp")
            {
                nn.Pbp       = s;
                nn.PbpSource = s == null ? null : (string.IsNullOrEmpty(src) ? "user" : src);
                nn.PbpAxes   = s == null ? null : axes;
            }
            else
            {
                nn.Sp       = s;
                nn.SpSource = s == null ? null : (string.IsNullOrEmpty(src) ? "user" : src);
            }
            nn.Normalize();
            // Comparing the serialized forms catches changes in any field, including arrays, which
            // reference equality would miss.
            if (old != null && JsonSerializer.Serialize(old, CoordFrameDoc.JsonOpts)
                            == JsonSerializer.Serialize(nn, CoordFrameDoc.JsonOpts)) return;
            CommitNorth(nn, out _);
        }

        /// <summary>
        /// Ghi hệ toạ độ quốc gia của dự án → đẩy coordGeo xuống viewer.
        /// Trả false kèm thông báo nếu không ghi được.
        /// </summary>
        public bool CommitGeo(CoordGeo geo, out string? error)
        {
            error = null;
            EnsureProject();
            if (_db == null) { error = "Chưa mở dự án."; return false; }
            var doc = _doc.Clone();
            doc.Geo = geo.Clone();
            // A grid saved from this path without a source counts as "point". That keeps it
            // editable through HandleGeoRotSet.
            if (string.IsNullOrEmpty(doc.Geo.Source)) doc.Geo.Source = "point";
            doc.Normalize();
            try { CoordFrameStore.Save(_db, doc, dirtyGeneral: true); _loadFailed = false; }
            catch (Exception ex) { error = "Không ghi được hệ toạ độ quốc gia vào dự án: " + ex.Message; return false; }
            _doc = CoordFrameDoc.Parse(doc.ToJson());
            _ = PushGeoAsync();
            RaiseChanged();
            return true;
        }

        /// <summary>
        /// Bật/tắt tạm việc hiện các gốc trên viewer.
        /// </summary>
        public async Task OriginsTempAsync(bool on)
        {
            var win = MainWindow.Instance;
            if (win == null) return;
            try { await win.SendToViewerPublic("coordOriginsTemp", new { on }); } catch {}
        }

        /// <summary>
        /// Payload cho lệnh `coordGeo`.
        /// </summary>
        public object GeoPayload()
        {
            EnsureProject();
            return new { json = _doc.Geo == null ? "null"
                : JsonSerializer.Serialize(_doc.Geo, CoordFrameDoc.JsonOpts) };
        }

        /// <summary>
        /// Đẩy hệ toạ độ quốc gia mới nhất xuống viewer.
        /// </summary>
        public async Task PushGeoAsync()
        {
            var win = MainWindow.Instance;
            if (win == null) return;
            try { await win.SendToViewerPublic("coordGeo", GeoPayload()); } catch {}
        }

        // ═══════════════════════════ Khung dự án ═══════════════════════════

        /// <summary>
        /// Khung dự án do viewer gửi vừa đổi.
        /// </summary>
        public event Action? ProjChanged;
        private CoordProjFrame? _projLive;
        public CoordProjFrame ProjFrame
        {
            get
            {
                // The live frame from the viewer takes priority. The saved base point is used only
                // until the first coordNorthFrame arrives.
                if (_projLive != null) return _projLive;
                // Chưa có khung từ viewer → dựng từ điểm gốc dự án đã lưu
                var n = Doc.North;
                var pbp = n?.Pbp;
                // With no live frame, the base point doubles as the internal origin, and a missing
                // north angle counts as 0.
                if (pbp is { Length: >= 3 })
                    return new CoordProjFrame { Pn = n!.Pn ?? 0,
                        PbpX = pbp[0], PbpY = pbp[1], PbpZ = pbp[2],
                        IoX  = pbp[0], IoY  = pbp[1], IoZ  = pbp[2] };
                return CoordProjFrame.None;
            }
        }

        private void HandleNorthFrame(JsonElement msg)
        {
            var pn = ReadNum(msg, "pn"); var pbp = ReadVec(msg, "pbp");
            if (pn == null || !double.IsFinite(pn.Value) || pbp == null) return;
            // A missing io vector falls back to the base point, the same as the stored-frame
            // fallback above.
            var io = ReadVec(msg, "io") ?? pbp;
            var fr = new CoordProjFrame { Pn = pn.Value,
                PbpX = pbp[0], PbpY = pbp[1], PbpZ = pbp[2],
                IoX  = io[0], IoY  = io[1], IoZ  = io[2], Live = true };
            // The frame's own Same check stops repeated identical frames from triggering events
            // and selection refreshes.
            if (_projLive != null && _projLive.Same(fr)) return;       // không đổi → không báo lại
            _projLive = fr;
            try { ProjChanged?.Invoke(); } catch {}
            try { SiteProps.RefreshSelection(); } catch {}
        }

        private sealed class FarAsk
        {
            public double Gap;
            public bool VsSite;
            public bool CanCenter;
            public bool HasCrs;
            public bool HasGeo;
            public bool SameCrs;
            public bool GridNational;
            public bool CanPbp;
            public string? PbpAxes;
            public string ModelId = "";
            public string Name = "";
            public CoordPlacement Placement = new CoordPlacement();
        }
    }

    // ═══════════════════════════ Chọn điểm ═══════════════════════════

    /// <summary>Điểm vừa chọn trên viewer — hệ chung, hệ dự án và hệ quốc gia.</summary>
    public sealed class CoordPick
    {
        public string Label { get; init; } = "";                 // nhãn người đọc, vd "A/2"
        public string Tag   { get; init; } = "";                 // tag của lần gọi pick()
        public double[] Shared { get; init; } = new double[3];   // hệ chung, mét
        public double[]? Pbp   { get; init; }                    // hệ dự án; null nếu không dựng được
        public double? N { get; init; }                          // hệ quốc gia, mét
        public double? E { get; init; }
        public double? H { get; init; }
        public string? ModelId { get; init; }
        public bool Snapped { get; init; }                       // đã hút về đường/điểm
        public bool Plane   { get; init; }                       // suy ra từ một mặt phẳng

        public static CoordPick? From(System.Text.Json.JsonElement m)
        {
            // A pick without a valid shared point is dropped. The project and national coordinates
            // are optional.
            var shared = CoordFrameService.ReadVec(m, "shared"); if (shared == null) return null;
            double? n = null, e = null, h = null;
            // National coordinates are read one by one, so any of N, E or H can be null on its
            // own.
            if (m.TryGetProperty("geo", out var g) && g.ValueKind == System.Text.Json.JsonValueKind.Object)
            { n = CoordFrameService.ReadNum(g, "n"); e = CoordFrameService.ReadNum(g, "e"); h = CoordFrameService.ReadNum(g, "h"); }
            return new CoordPick
            {
                Label    = CoordFrameService.ReadStr(m, "label") ?? "",
                Tag      = CoordFrameService.ReadStr(m, "tag") ?? "",
                Shared   = shared,
                Pbp      = CoordFrameService.ReadVec(m, "pbp"),
                N = n, E = e, H = h,
                ModelId  = CoordFrameService.ReadStr(m, "modelId"),
                Snapped  = CoordFrameService.ReadBool(m, "snapped"),
                Plane    = CoordFrameService.ReadBool(m, "plane"),
            };
        }

        /// <summary>Chuỗi mô tả toạ độ của điểm.</summary>
        public string Describe()
        {
            static string Xyz(double[] p) => $"X {CoordText.F(p[0], 3)}   Y {CoordText.F(p[1], 3)}   Z {CoordText.F(p[2], 3)}";
            // The project point is shown when present, otherwise the shared one. The file point is
            // added only when its text differs at 3 decimals.
            var s = "Dự án " + Xyz(Pbp ?? Shared);
            if (N.HasValue && E.HasValue)
                s += $"   |   N {CoordText.F(N.Value, 3)}   E {CoordText.F(E.Value, 3)}   H {CoordText.F(H ?? 0, 3)}";
            if (Pbp != null && Xyz(Pbp) != Xyz(Shared))
                s += "   |   Hệ file " + Xyz(Shared);
            return s;
        }
    }

    // ═════════════════════ Chỉ số lưới (từ viewer) ═════════════════════

    /// <summary>
    /// Thông tin lưới toạ độ ghi trong file mô hình (từ viewer).
    /// </summary>
    public sealed class CoordGridInfo
    {
        public string Kind { get; set; } = "";               // "vn2000" | "far" | "swapped" | "none"
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
        public bool IsVn2000   => Kind == "vn2000";
        /// <summary>
        /// Both "vn2000" and "far" count as national-grid coordinates. "swapped" does not.
        /// </summary>
        public bool IsNational => Kind == "vn2000" || Kind == "far";

        /// <summary>Mô tả ngắn kiểu toạ độ trong file.</summary>
        public string ShortText => Kind switch
        {
            "vn2000"  => "toạ độ trong file dạng VN-2000",
            "far"     => "toạ độ trong file xa gốc",
            "swapped" => "toạ độ ghi ngược Bắc, Đông",
            _         => "không ghi hệ quốc gia",
        };
    }

}
