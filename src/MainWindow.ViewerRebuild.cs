using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using GalvoFen.ViewModels;
using GalvoFen.Services;
namespace GalvoFen;

public partial class MainWindow : Window
{
    // ── Nút thanh truy cập nhanh thuộc vùng 3D ──────────────────────
    private static readonly HashSet<string> QatViewportButtons = new(StringComparer.Ordinal)
    {
        "btSection", "btCamera", "btSky", "btFind", "btHide", "btUnhide",
        "BtnFitAll", "BtnShaded", "BtnRealistic", "BtnTimeLiner", "btMaterial"
    };

    // ── Lệnh viewer làm reset trạng thái hiển thị ──────────────────
    private static readonly HashSet<string> VisibilityResettingCommands = new()
    {
        "resetColors", "isolateIds", "clashFocusPair", "apply4DState"
    };

    /// <summary>
    /// Upper bound on how long to wait for the viewer the first time.
    /// </summary>
    private static readonly TimeSpan InitialViewerWaitTimeout = TimeSpan.FromSeconds(90);

    // ── Các bước convert IFC → .frag (tên bước, % bắt đầu, % kết thúc) ──
    private static readonly (string Name, double From, double To)[] ConvertSteps =
    {
        ("Đọc file IFC", 0, 5),
        ("Đọc thuộc tính cấu kiện (Psets)", 5, 45),
        ("Dựng hình học 3D (.frag)", 45, 95),
        ("Ghi file .frag + .psets.json", 95, 100),
    };

    /// <summary>
    /// Matches lines of the form "[step/total] text", capturing the step, the total and the
    /// trailing text.
    /// </summary>
    private static readonly Regex ConvertStepRx = new(@"^\[(\d+)/(\d+)\]\s*(.*)$");
    /// <summary>
    /// Matches a "done/total (" prefix, capturing both numbers.
    /// </summary>
    private static readonly Regex ConvertRelRx = new(@"^(\d+)/(\d+)\s*\(");
    /// <summary>
    /// Captures the integer percent from a line starting with "Progress:".
    /// </summary>
    private static readonly Regex ConvertPctRx = new(@"^Progress:\s*(\d+)%");

    /// <summary>Huỷ các tác vụ Task chờ (đang await) để tránh treo thread khi dispose.</summary>
    private void CancelPendingTasks()
    {
        // Pending model-op waiters
        foreach (var (Corr, Tcs) in _modelOpWaiters.Values.ToList())
            Tcs.TrySetResult((Ok: false, Msg: "Dự án đã thay đổi"));
    }

    private CoreWebView2? CoreWeb
                => WebViewer?.CoreWebView2;

    /// <summary>
    /// Diệt một process (cả cây con) bằng `taskkill /T /F` — đồng bộ, chờ tối đa 3 giây.
    /// Không dùng Process.Kill trên đối tượng Process có thể đã bị Dispose (sẽ ném
    /// ObjectDisposedException); mọi lỗi khi chạy taskkill đều bị bỏ qua.
    /// </summary>
    internal static void EnsureProcessDead(int pid)
    {
        try
        {
            var psi = new System.Diagnostics.ProcessStartInfo
            {
                FileName = "taskkill",
                Arguments = $"/PID {pid} /T /F",
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            // Process.Start can return null, hence the null-conditional call on the next line.
            using var tk = System.Diagnostics.Process.Start(psi);
            // Waits at most 3 s; if taskkill takes longer, the method returns anyway and never
            // confirms the process is gone.
            tk?.WaitForExit(3000);
        }
        catch (Exception) { /* taskkill không chạy được — bỏ qua */ }
    }

    /// <summary>
    /// Đọc `HasExited` an toàn: nếu process đã bị Dispose (lệnh đọc ném lỗi) thì trả `true`
    /// (coi như đã thoát) thay vì ném.
    /// </summary>
    internal static bool SafeHasExited(System.Diagnostics.Process p)
    {
        // Any exception, not just a dispose error, is treated as the process having exited.
        try { return p.HasExited; }
        catch { return true; }
    }

    /// <summary>
    /// Dựng lại vùng 3D: trả khung 3D đang cho tab mặt bằng mượn, nạp lại cây/model của dự án
    /// hiện tại, phát lại bố trí mặt bằng, địa hình, lưới trục, rồi cho tab mượn lại khung.
    /// </summary>
    private async Task RebuildViewerAsync(string reason)
    {
        // ── Chống vòng dựng lại liên tục ──────────────────────────────
        // Giới hạn tối đa 3 lần dựng lại trong 10 phút; vượt ngưỡng thì DỪNG (hiện vùng 3D
        // trống) và báo người dùng một lần.
        if (_viewerRebuilding) return;
        // The rebuild budget resets once the current ten-minute window has expired, so the limit
        // counts rebuilds per window rather than across the whole session.
        if ((DateTime.UtcNow - _viewerRebuildWindow).TotalMinutes > 10)
        {
            _viewerRebuildWindow = DateTime.UtcNow;
            _viewerRebuildCount = 0;
        }
        // With three rebuilds already counted in this window, any further request clears the
        // loading banner and returns, leaving the 3D area empty instead of looping through
        // rebuilds.
        if (_viewerRebuildCount >= 3)
        {
            RecoveryLog($"Không dựng lại nữa (đã dựng lại {_viewerRebuildCount} lần trong 10 phút)");
            try { _editorPanel?.ViewerPanel?.NotifyModelLoading(""); } catch { }
            // The warning is shown at most once, because nothing in this method ever sets the flag
            // back to false.
            if (!_viewerRebuildWarned)
            {
                _viewerRebuildWarned = true;
                try
                {
                    BTMessage.Show(
                        $"Vùng 3D gặp sự cố nhiều lần liền ({reason}).\n\nHãy lưu dự án rồi mở lại GalvoFen. " +
                        "Nếu vẫn lặp lại: đóng bớt tab mặt bằng, hoặc giảm số khung riêng ở cửa sổ Sức mạnh máy tính (menu ứng dụng), mục Thiết lập.",
                        "GalvoFen - Bộ xem 3D", MessageButtons.OK, MessageInfo.Warning);
                }
                catch { }
            }
            return;
        }
        // The count goes up before the rebuild runs, so a rebuild that throws still uses up one of
        // the three attempts.
        _viewerRebuildCount++;
        // This guard is cleared in the finally block, so an exception can never leave the viewer
        // unable to rebuild again.
        _viewerRebuilding = true;
        try
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            RecoveryLog($"Dựng lại vùng 3D (lần {_viewerRebuildCount}): {reason}");
            // Giữ tham chiếu tab đang mượn khung 3D → cho mượn lại sau khi dựng xong.
            var loanedPlanTab = GalvoFen.Plan.PlanViewService.Holder;
            // Trả khung 3D đang mượn TRƯỚC khi dựng lại.
            try { GalvoFen.Plan.PlanViewService.ReturnViewer(); }
            catch (Exception planEx) { RecoveryLog($"Trả khung 3D lỗi: {planEx.Message}"); }

            // Nạp lại cây rồi phát lại IFC/frag (hoặc khung toạ độ nếu dự án chưa có IFC).
            try { _editorPanel?.ViewerPanel?.NotifyModelLoading(
                    (reason + ". Đang dựng lại vùng 3D...")); } catch { }
            await ReloadViewerAsync();
            // With no IFC stored, the project gets only the coordinate frame, and the loading
            // banner has to be cleared by hand further down.
            bool ifcExists = Services.IfcStorageService.HasIfc();
            if (ifcExists)
                await RestoreCurrentProjectModelsAsync();
            else
                await SendCoordFrameAsync();
            // Each overlay has its own try block, so a failure in site layout, terrain or grid is
            // logged and the remaining overlays are still restored.
            try { GalvoFen.Anim4D.SiteLayoutService.Instance.OnProjectOpened(ifcExists); }
            catch (Exception ex) { RecoveryLog($"Gửi bố trí mặt bằng lỗi: {ex.Message}"); }
            // Mặt địa hình cũng lưu theo dự án như 4D → dựng lại cùng vùng 3D.
            try { GalvoFen.Terrain.TerrainService.Instance.OnProjectOpened(); }
            catch (Exception ex) { RecoveryLog($"Gửi địa hình lỗi: {ex.Message}"); }
            // Lưới trục xây dựng cũng đi theo dự án → dựng lại cùng vùng 3D.
            try { GalvoFen.Building.BuildingService.Instance.OnProjectOpened(); }
            catch (Exception ex) { RecoveryLog($"Gửi lưới trục lỗi: {ex.Message}"); }

            if (!ifcExists)
            {
                // Không có IFC để tải → tự gỡ trạng thái "đang tải".
                try { _editorPanel?.ViewerPanel?.NotifyModelLoading(""); } catch { }
            }

            // Cho tab mặt bằng mượn lại khung 3D sau khi thiết lập 3D đã xong.
            if (loanedPlanTab != null && !loanedPlanTab.IsClosed && loanedPlanTab.IsVisible)
            {
                // The plan tab may close, be hidden, or another tab may take the viewer during
                // this delay, so every condition is checked again before the viewer is lent back.
                await Task.Delay(1200);
                if (!loanedPlanTab.IsClosed && loanedPlanTab.IsVisible
                    && GalvoFen.Plan.PlanViewService.Holder == null)
                    GalvoFen.Plan.PlanViewService.BorrowViewer(loanedPlanTab);
            }
            RecoveryLog($"Dựng lại vùng 3D xong sau {sw.ElapsedMilliseconds} ms");
        }
        catch (Exception ex)
        {
            RecoveryLog($"Dựng lại vùng 3D lỗi: {ex.Message}");
            try { App.WriteErrorLog("MainWindow.RebuildViewerAsync", ex); } catch { }
        }
        finally { _viewerRebuilding = false; }
    }
}
