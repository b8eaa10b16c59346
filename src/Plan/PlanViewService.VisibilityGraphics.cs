using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using GalvoFen.ViewModels;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace GalvoFen.Plan
{
    /// <summary>
    /// Điểm lắp cho chế độ Mặt bằng/Plan, chạy trên khung 3D chung.
    /// </summary>
    public static partial class PlanViewService
    {
        /// <summary>Mở hộp Visibility/Graphics trên khung 3D (view null: view hiện tại).</summary>
        public static async void OpenVisibilityGraphics(string view)
        {
            try
            {
                EnsureWatching();
                var core = Core;
                if (core == null)
                {
                    BTMessage.Show("Vùng 3D chưa sẵn sàng. Mở tab 3D View rồi thử lại.", MessageInfo.Information, MessageButtons.OK, "Visibility/Graphics", null, MessageResult.None);
                    return;
                }
                // Message handlers are hooked before running the script so replies sent by the
                // panel are not missed.
                HookMessages();
                // The script returns an empty string on success and a message otherwise, so the C#
                // side treats any non-empty result as an error to show.
                string js = "(function(){ var v = window.bim4d && window.bim4d.vg; if (!v) return 'Vùng 3D chưa sẵn sàng, thử lại sau giây lát.'; v.project("
                          + JsonSerializer.Serialize(ProjectKey()) + "); var r = v.open("
                          + (view == null ? "null" : JsonSerializer.Serialize(view))
                          + "); return r && r.ok ? '' : ((r && r.reason) || 'Không mở được.'); })()";
                string raw = await core.ExecuteScriptAsync(js);
                string err = null;
                // ExecuteScriptAsync returns the script result as JSON text; deserializing unwraps
                // the string. A non-string result (such as null) leaves err null and counts as
                // success.
                try { err = JsonSerializer.Deserialize<string>(raw); } catch { err = null; }
                if (!string.IsNullOrEmpty(err))
                    BTMessage.Show(err, MessageInfo.Information, MessageButtons.OK, "Visibility/Graphics", null, MessageResult.None);
                else
                {
                    try { Viewer?.Focus(); } catch { }
                }
            }
            catch (Exception ex)
            {
                // This is async void, so any exception must be caught here; otherwise it would go
                // to the dispatcher unhandled.
                Trace("Mở VG lỗi: " + ex);
            }
        }

        /// <summary>Gửi yêu cầu tường (wallReq) tới tab mặt bằng đang mở (hoặc mặt bằng mặc định): mở
        /// tab, chờ tab sẵn sàng tối đa ~25 s rồi gửi lệnh.</summary>
        public static async System.Threading.Tasks.Task<(bool ok, string reason)> OpenAsync(
            string fam, string wallId, bool edit)
        {
            // Target plan order: the holder's plan first, then the first showing tab with a plan,
            // then the default plan.
            PlanViewDef def = null;
            if (_holder?.Def != null) def = _holder.Def;
            else def = _tabs.Values.FirstOrDefault(u => u.Def != null && u.IsShowing)?.Def;
            if (def == null) def = DefaultPlan();
            try { System.Windows.Application.Current?.MainWindow?.Activate(); } catch { }
            var r = await OpenAsync(def, false, false);
            if (!r.ok) return (false, r.why);
            // OpenAsync can succeed while the tab is missing or already closed, so the tab is
            // looked up again before waiting on it.
            if (!_tabs.TryGetValue(def.Key, out var tab) || tab.IsClosed)
                return (false, "Không mở được mặt bằng.");
            // Polls every 200 ms up to 125 times, about 25 s in all; stops early if the tab closes
            // or becomes ready for commands.
            for (int i = 0; i < 125 && !tab.IsClosed && !tab.IsReadyForCmd; i++)
                await System.Threading.Tasks.Task.Delay(200);
            if (tab.IsClosed) return (false, "Mặt bằng đã đóng.");
            if (!tab.IsReadyForCmd)
                return (false, "Mặt bằng mở quá lâu. Khi mặt bằng hiện xong, bấm nút Retaining ở nhóm Create.");
            tab.SendPlanCommand("wallReq", new { fam, wallId, edit });
            return (true, null);
        }

        // ===== Chú thích (legend) / Bảng (table) =====

        /// <summary>Kiểm tra trang 3D đã sẵn sàng và dự án đã lưu (chú thích, bảng tự tạo lưu trong dự án);
        /// nếu show thì hiện tab trước, rồi gắn nhận tin và chuẩn bị kho dữ liệu dự án.</summary>
        static async System.Threading.Tasks.Task<(Microsoft.Web.WebView2.Core.CoreWebView2 core, string pk, string err)>
            SchedReadyAsync(bool show)
        {
            var core = Core;
            if (core == null)
                return (null, "", "Trang 3D chưa sẵn sàng. Mở dự án, đợi khung 3D hiện rồi thử lại.");
            string pk = ProjectKey();
            // An empty project key means the project has not been saved, and legends and tables
            // are stored in the project file.
            if (pk.Length == 0)
                return (null, "", "Lưu dự án trước (chú thích, bảng tự tạo lưu trong file dự án).");
            if (show)
            {
                try
                {
                    if (_holder != null) ShowTab(_holder);
                    else MainVM.Instance?.RequestShowViewerTab();
                }
                catch (Exception) { }
            }
            HookMessages();
            // Store preparation errors are swallowed so a failed store setup does not block
            // opening the editor.
            try { await PlanStore.EnsureAsync(core, pk); } catch (Exception) { }
            return (core, pk, null);
        }

        /// <summary>Tạo/sửa chú thích (create:"legend") hoặc bảng thống kê (create:"table") tự nhập: mở
        /// hộp soạn trong trang kiến trúc; nếu hộp soạn không hiện bên WPF thì hiện tab chứa khung 3D.</summary>
        public static async System.Threading.Tasks.Task<(bool ok, string err)> CreateLegendOrTableAsync(
            string create, string kind = null)
        {
            var (core, pk, err) = await SchedReadyAsync(false);
            if (core == null) return (false, err);
            var creq = new Dictionary<string, object> { ["pk"] = pk };
            // Only "legend" and "table" are sent as create; any other value sends kind instead,
            // with null turned into an empty string.
            if (create == "legend" || create == "table") creq["create"] = create;
            else creq["kind"] = kind ?? "";
            string js = "window.bim4d && window.bim4d.planMode && window.bim4d.planMode.schedEdit ? "
                      + "window.bim4d.planMode.schedEdit(" + JsonSerializer.Serialize(creq) + ") : null";
            var v = Result(await CallAsync(js, 20000));
            var (ok, reason, _) = SchedResult(v, "Chưa mở được hộp soạn chú thích, bảng thống kê.");
            // wpf is true only when the result is an object whose "wpf" property is literally
            // true; any other shape means the editor was not shown on the WPF side.
            bool wpf = v.HasValue && v.Value.ValueKind == System.Text.Json.JsonValueKind.Object
                && v.Value.TryGetProperty("wpf", out var wp) && wp.ValueKind == System.Text.Json.JsonValueKind.True;
            // The tab holding the 3D frame is brought forward only on success without a WPF
            // editor, so the editor shown inside the page becomes visible.
            if (ok && !wpf)
            {
                try { if (_holder != null) ShowTab(_holder); else MainVM.Instance?.RequestShowViewerTab(); } catch (Exception) { }
            }
            if (!ok) Trace("Soạn chú thích, bảng: " + reason);
            return (ok, reason);
        }

        /// <summary>Thêm bảng chú thích (legendTab) hoặc bảng thống kê (scheduleTab) vào tờ của tab bản
        /// vẽ: gửi JS tới cầu nối (planMode.sheetAddTab).</summary>
        public static async System.Threading.Tasks.Task<(bool ok, string reason)> SheetAddTabAsync(string kind)
        {
            // Tables can only be added to a sheet tab; any other open tab is rejected before the
            // script runs.
            if (_holder == null || !_holder.Def.IsSheet)
                return (false, "Mở 1 bản vẽ (tab bản vẽ) trước, rồi nhấp đúp bảng hoặc kéo bảng từ Browser thả vào tờ.");
            string js = "window.bim4d && window.bim4d.planMode && window.bim4d.planMode.sheetAddTab ? "
                      + "window.bim4d.planMode.sheetAddTab(" + System.Text.Json.JsonSerializer.Serialize(kind) + ") : null";
            var v = Result(await CallAsync(js, 20000));
            if (v.HasValue && v.Value.ValueKind == System.Text.Json.JsonValueKind.Object)
            {
                bool ok = v.Value.TryGetProperty("ok", out var o) && o.ValueKind == System.Text.Json.JsonValueKind.True;
                string reason = v.Value.TryGetProperty("reason", out var r) && r.ValueKind == System.Text.Json.JsonValueKind.String ? r.GetString() : null;
                // A failed result without a reason string falls back to the same hint as the
                // non-object case.
                return (ok, ok ? null : (reason ?? "Mở 1 bản vẽ (tab bản vẽ) trước, rồi nhấp đúp bảng hoặc kéo bảng từ Browser thả vào tờ."));
            }
            return (false, "Mở 1 bản vẽ (tab bản vẽ) trước, rồi nhấp đúp bảng hoặc kéo bảng từ Browser thả vào tờ.");
        }

    }
}
