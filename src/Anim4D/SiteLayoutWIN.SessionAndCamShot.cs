/*
 * Starts the site-layout window's editing session, begins road drawing, renders a camera view in
 * the 3D viewer and returns it as JPEG bytes, and defines a light record shared with that viewer.
 * Road drawing and camera shots send script calls with JSON arguments through SiteBridge.CallAsync
 * and read the string reply, where a null reply means the viewer did not answer. After each await
 * the window code checks _closed, so a window closed mid-call does no further UI work. RenderAsync
 * must run start, status polling, chunk fetches and clear in that order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace GalvoFen.Anim4D
{
    public partial class SiteLayoutWIN : Window
    {
        /// <summary>
        /// Ordinal comparison means a mode must match exactly, so "Route" is not a member while the
        /// "route" set by road drawing is.
        /// </summary>
        private static readonly HashSet<string> TuckModes = new(StringComparer.Ordinal) { "place", "route", "plant", "gate" };
        /// <summary>
        /// Does nothing once the window is closed; otherwise writes the text to the view model's
        /// sheet status and to the status bar as a non-error.
        /// </summary>
        private void SetSheet(string t) { if (!_closed) { _vm.SheetStatus = t; SetStatus(t, false); } }
        private void SetPlanStatus(string t) { if (!_closed) { _vm.SheetStatus = t; SetStatus(t, false); } }
        /// <summary>Tọa độ Y-up của cấu kiện nhìn từ phía trước: X phải, Y sâu, Z cao.</summary>
        internal static string Pos(double[] p) => p == null ? "" : $"X {F(p[0])}, Y {F(-p[2])}, Z {F(p[1])}";

        /// <summary>
        /// A null redraw starts a new road and a non-null one redraws that row; grid adds the view
        /// model's grid counts and spacings so the viewer lays out a road grid instead of a single
        /// centreline.
        /// </summary>
        private async Task StartRoadDrawAsync(SiteRoadRow redraw, bool grid)
        {
            ShowRoadTab();
            CommitFocusedTextBox();
            SetGizmo("");
            var type = SiteRoadTypes.Get(_vm.NewRoadType);
            // A new road takes W1 when its type is one-way and W2 otherwise, while a redraw keeps
            // the row's own width.
            double width = redraw == null ? (type.OneWay ? type.W1 : type.W2) : redraw.W;
            // For a new road the id is null and is serialized as JSON null.
            var args = new Dictionary<string, object> { ["id"] = redraw?.Id, ["w"] = width };
            if (grid)
                args["grid"] = new Dictionary<string, object> { ["nx"] = _vm.GridNxI, ["dx"] = _vm.GridDx, ["nz"] = _vm.GridNzI, ["dz"] = _vm.GridDz };
            // The fallback message is the reason given when the viewer cannot be reached.
            var (ok, reason) = OkOf(await SiteBridge.CallAsync("roadDraw(" + JsonSerializer.Serialize(args) + ")"),
                "Vùng 3D chưa sẵn sàng (mở tab 3D View) hoặc bản GalvoFen chưa có phần vẽ đường.");
            if (_closed) return;
            if (!ok) { SetStatus(reason ?? "Không bắt đầu vẽ đường được.", true); return; }
            // The mode switches to "route" only after the viewer has accepted the draw call.
            _mode = "route";
            if (grid)
                SetStatus($"Đặt lưới {type.Name.ToLower(SiteLayoutVM.Vn)} {_vm.GridNxI} x {_vm.GridNzI} ô, cách {F(_vm.GridDx)} x {F(_vm.GridDz)} m: bấm gốc lưới (giao 2 tim đường ở góc) rồi bấm 1 điểm theo hướng trục thứ nhất. Lưới mở về bên phải hướng đó. Esc huỷ.", false);
            else
                SetStatus((redraw != null ? "Vẽ lại tim \"" + redraw.Name + "\": " : "Vẽ tim " + type.Name.ToLower(SiteLayoutVM.Vn) + ": ")
                    + "bấm các điểm theo tim đường trong vùng 3D hoặc trên mặt bằng 2D. Đường gặp đường khác tự thành ngã ba, ngã tư; đỉnh gấp khúc tự bo cua. Enter hoặc bấm đúp để xong; bấm lại điểm đầu để thành vòng kín; Backspace bỏ điểm; Esc huỷ.", false);
        }

        /// <summary>
        /// Hooks service, scene, library and coordinate events before loading the view model, so
        /// changes raised during the load reach the handlers.
        /// </summary>
        private async void LoadSession()
        {
            var svc = SiteLayoutService.Instance;
            svc.EnsureProject();
            AnimDirectKeys.EnsureHooked();
            AnimationService.Instance.SceneMessage += OnSceneMessage;
            svc.ProjectChanged += OnProjectChanged;
            svc.Pushed += OnPushed;
            Activated += Window_Activated;
            AnimLibraryService.LibraryChanged += OnLibraryChanged;
            GalvoFen.Coord.CoordFrameService.Instance.ProjChanged += OnProjChanged;
            // The library stamp is recorded before the libraries load.
            _libStamp = LibStamp();
            _vm.LoadLibs();
            _vm.LoadFromService(true);
            if (svc.LoadFailed)
                SetStatus("Dữ liệu mặt bằng đã lưu trong dự án bị hỏng nên không đọc được. Sửa mặt bằng sẽ ghi đè dữ liệu hỏng.", true);
            else
                SetStatus(_vm.Items.Count == 0
                    ? "Chọn 1 mục thư viện bên trái rồi bấm Đặt (P) hoặc bấm đúp, sau đó bấm vào vùng 3D để đặt."
                    : "Bấm vào thiết bị trong vùng 3D để chọn, rồi dùng phím ngay trong vùng 3D: M dời, R xoay, mũi tên nhích, B dời bám mặt, E canh theo cạnh, Esc thôi. D đo.", false);
            // If the viewer is not ready, a warning is shown but the session still goes on to
            // enable editing and snapping.
            if (!await SiteBridge.IsReadyAsync())
            {
                if (_closed) return;
                SetStatus("Vùng 3D chưa sẵn sàng: mở tab 3D View, mô hình nạp xong thì thiết bị tự hiện.", true);
            }
            if (_closed) return;
            await SiteBridge.EditAsync(true);
            await SiteBridge.SnapAsync(_vm.GridStep, _vm.AngleStep);
            // The pending selection is cleared before it is applied, so it is used only once.
            if (_pendingSelect != null)
            {
                var id = _pendingSelect;
                _pendingSelect = null;
                SelectFromViewer(id);
            }
            svc.Kick();
            // Any exception from the stage-date refresh is swallowed; a status is shown only if
            // something changed or failed, flagged as an error when anything failed.
            try
            {
                var (changed, failed) = _vm.RefreshStageDates();
                if (changed > 0 || failed > 0) SetStatus(StageRefreshText(changed, failed), failed > 0);
            }
            catch (Exception) { }
        }
    }
    /// <summary>Ảnh góc nhìn vẽ trong vùng 3D, JPEG lấy về từng đoạn.</summary>
    public static class SiteCamShot
    {
        /// <summary>
        /// Mirrors the JSON returned by camShotStatus and is read with SiteLayoutDoc.JsonOpts.
        /// </summary>
        private sealed class Status { public bool Busy { get; set; } public bool Done { get; set; } public string Error { get; set; } public int Length { get; set; } }

        /// <summary>Vẽ một góc nhìn và trả nội dung JPEG. Lỗi trả lý do.</summary>
        public static async Task<(byte[] jpg, string error)> RenderAsync(SiteDecorCam cam, bool envShot, int w, int h, Action<string> progress)
        {
            // Size is clamped to 64..4096, so w 10000 becomes 4096 and w 20 becomes 64; the
            // environment is sent only when envShot is set and the camera has a non-blank Env,
            // otherwise "".
            var req = new System.Text.Json.Nodes.JsonObject
            {
                ["view"] = cam.ToView(),
                ["env"] = envShot && !string.IsNullOrWhiteSpace(cam.Env) ? cam.Env : "",
                ["w"] = Math.Clamp(w, 64, 4096),
                ["h"] = Math.Clamp(h, 64, 4096),
            };
            var begin = await SiteBridge.CallAsync("camShotStart(" + req.ToJsonString() + ")");
            if (begin == null) return (null, "Vùng 3D chưa sẵn sàng (mở tab 3D View) hoặc bản GalvoFen chưa có phần chụp góc nhìn.");
            // A reply that fails to parse is ignored and polling goes ahead; only an explicit
            // "ok": false stops here, using "reason" when present.
            try
            {
                using var d0 = JsonDocument.Parse(begin);
                var r = d0.RootElement;
                if (r.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.False)
                    return (null, r.TryGetProperty("reason", out var why) ? why.GetString() : "Không chụp được góc nhìn.");
            }
            catch { }
            var t0 = DateTime.Now;
            Status st;
            // Polls every 250 ms; progress is reported from 2 seconds on, and the shot is
            // abandoned once more than 120 seconds have passed since polling began.
            while (true)
            {
                await Task.Delay(250);
                var status = await SiteBridge.CallAsync("camShotStatus()");
                if (status == null) return (null, "Vùng 3D không trả lời.");
                try { st = JsonSerializer.Deserialize<Status>(status, SiteLayoutDoc.JsonOpts); }
                catch { st = null; }
                if (st == null) return (null, "Không đọc được trạng thái chụp ảnh.");
                // A finished shot with an error or a zero or negative length fails; otherwise the
                // loop ends and st holds the final length.
                if (st.Done) { if (!string.IsNullOrEmpty(st.Error)) return (null, st.Error); if (st.Length <= 0) return (null, "Ảnh rỗng."); break; }
                var secs = (int)(DateTime.Now - t0).TotalSeconds;
                if (secs >= 2) progress?.Invoke($"Đang vẽ góc nhìn \"{cam.Name}\" ({secs} giây)...");
                if (secs > 120) return (null, "Vẽ góc nhìn quá lâu, thử độ nét thấp hơn.");
            }
            // Chunks are 1,048,576 characters and their count rounds up, so a length of 2,500,000
            // gives 3 requests with indices 0 to 2; each reply is a JSON string literal appended
            // in order.
            const int chunk = 1 << 20;
            var sb = new System.Text.StringBuilder(st.Length);
            var chunks = (st.Length + chunk - 1) / chunk;
            for (int i = 0; i < chunks; i++)
            {
                var got = await SiteBridge.CallAsync($"camShotChunk({i},{chunk})");
                if (got == null) return (null, "Lấy ảnh bị ngắt.");
                try { sb.Append(JsonSerializer.Deserialize<string>(got)); }
                catch (Exception e) { return (null, "Ảnh hỏng: " + e.Message); }
            }
            // The clear call is not awaited and is reached only after every chunk has arrived.
            _ = SiteBridge.CallAsync("camShotClear()");
            // The joined text is base64, so a bad character fails the decode and returns the
            // exception message.
            try { return (Convert.FromBase64String(sb.ToString()), null); }
            catch (Exception e) { return (null, "Ảnh hỏng: " + e.Message); }
        }
    }
    /// <summary>Nguồn sáng, định dạng dùng chung với vùng 3D.</summary>
    public sealed class SiteLight
    {
        public const string RoleSite = "site";
        public const string RoleExisting = "existing";
        public string Role { get; set; }
        /// <summary>
        /// Nullable members mean "not set"; ToViewerJson omits them.
        /// </summary>
        public bool? Off { get; set; }
        public double? W { get; set; }
        public double? Lm { get; set; }
        public double? BeamH { get; set; }
        public double? BeamV { get; set; }
        public double? Tilt { get; set; }
        public string Model { get; set; }
        public bool? Prio { get; set; }
        /// <summary>
        /// Keeps JSON properties with no matching member, so deserializing and serializing again
        /// preserves them.
        /// </summary>
        [System.Text.Json.Serialization.JsonExtensionData] public Dictionary<string, JsonElement> Extra { get; set; }
        /// <summary>
        /// True when no member carries a value; Off and Prio count as empty when false as well as
        /// when null.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public bool IsEmpty => Role == null && Off != true && W == null && Lm == null && BeamH == null && BeamV == null && Tilt == null &&
                               string.IsNullOrWhiteSpace(Model)
            && Prio != true && (Extra == null || Extra.Count == 0);
        /// <summary>
        /// Unknown roles become null, false flags become null, Model is trimmed or nulled when
        /// blank, and numbers are clamped; for example W 6000 becomes 5000, BeamH 1 becomes 2, and
        /// a NaN Tilt becomes null.
        /// </summary>
        public void Normalize()
        {
            Role = Role == RoleSite || Role == RoleExisting ? Role : null;
            if (Off == false) Off = null;
            if (Prio == false) Prio = null;
            W = Clamp(W, 0, 5000);
            Lm = Clamp(Lm, 0, 300000);
            BeamH = Clamp(BeamH, 2, 170);
            BeamV = Clamp(BeamV, 2, 170);
            Tilt = Clamp(Tilt, 0, 89);
            Model = string.IsNullOrWhiteSpace(Model) ? null : Model.Trim();
        }
        /// <summary>
        /// Null, NaN and infinite inputs give null; any other value is limited to a..b.
        /// </summary>
        private static double? Clamp(double? v, double a, double b) => v is not { } x || !double.IsFinite(x) ? null : Math.Clamp(x, a, b);
        /// <summary>
        /// Writes only members that are set, under camelCase keys; Extra is not written here.
        /// </summary>
        public System.Text.Json.Nodes.JsonObject ToViewerJson()
        {
            var j = new System.Text.Json.Nodes.JsonObject();
            if (Role != null) j["role"] = Role;
            if (Off == true) j["off"] = true;
            if (W is { } w) j["w"] = w;
            if (Lm is { } lm) j["lm"] = lm;
            if (BeamH is { } bh) j["beamH"] = bh;
            if (BeamV is { } bv) j["beamV"] = bv;
            if (Tilt is { } tl) j["tilt"] = tl;
            if (Model != null) j["model"] = Model;
            if (Prio == true) j["prio"] = true;
            return j;
        }
    }
}
