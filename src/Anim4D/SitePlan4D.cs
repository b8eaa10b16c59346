using System;
using System.Threading.Tasks;
using System.Windows;
using GalvoFen.Phasing;
using GalvoFen.Services;
using GalvoFen.Sets;
using GalvoFen.TimeLiner;
using GalvoFen.Views;

namespace GalvoFen.Anim4D;

/// <summary>
/// Đặt trạng thái 4D hoặc giai đoạn cho cảnh 3D khi xuất bộ bản vẽ, rồi trả lại
/// trạng thái lúc bắt đầu. Tiến độ được đặt qua TimeLinerVM.SimDate.
/// </summary>
internal sealed class SitePlan4D
{
    public string? Problem { get; private set; }
    /// <summary>Gọi trước lần cap đầu: nhớ trạng thái và chỉ điểm phải đợi tiến độ.</summary>
    public async Task<bool> BeginAsync(bool needDate)
    {
        // Records the phase and filter before anything is touched, so EndAsync can put them back
        // even if the first phase apply below fails.
        var pv = PhaseView3D.Instance;
        _prevPhase = pv.PhaseId;
        _prevFilter = pv.FilterId;
        if (pv.IsActive)
        {
            _phaseTouched = true;
            // Phase filtering is switched off for the whole run, and _phaseTouched makes EndAsync
            // reapply the saved phase and filter.
            await pv.ApplyForAsync("", null);        // tạm tắt, trả lại trong EndAsync
        }
        var pnl = IfcViewerPanel.Current;
        if (pnl == null)
            return true;

        // Whether the 4D panel was visible at start decides how RestoreAsync undoes a date: reset
        // the SimDate, or clear the 4D colours.
        _hadPanel = PanelOpen(pnl);
        string? defId = null;
        // A failing schedule service counts the same as a project with no schedule.
        try { defId = TimeLinerService.Instance.PrimaryDefinition?.Id; }
        catch { defId = null; }
        if (defId != null && _hadPanel)
            _vm = TimeLinerVM.TryGetLive(defId);

        // A playing simulation would keep moving the date under each capture, so the export is
        // refused instead of being corrected.
        if (_vm != null && _vm.IsSimPlaying)
        {
            Problem = "Đang phát mô phỏng 4D: bấm Dừng rồi xuất bộ bản vẽ.";
            return false;
        }
        if (_vm != null)
            _saved = _vm.SimDate;
        if (!needDate)
            return true;                  // không cần tiến độ

        // The cases that return true with Problem set are warnings: the export goes on at the date
        // currently shown.
        if (defId == null)
        {
            Problem = "Dự án chưa có tiến độ (tab 4D) nên giai đoạn theo ngày dùng "
                    + "ngày đang xem.";
            return true;
        }
        if (_vm == null)
        {
            // mở tab 4D rồi đợi tiến độ sẵn sàng
            pnl.Open4DPanel(defId);
            // The panel is closed in EndAsync only when this run opened it.
            _openedPanel = !_hadPanel;
            // Polls up to 50 × 100 ms, about 5 s, for the live view model after opening the panel.
            for (int i = 0; i < 50; i++)
            {
                if ((_vm = TimeLinerVM.TryGetLive(defId)) != null)
                    break;
                await Task.Delay(100);
            }
            await Task.Delay(600);                // cho phần gắn PresentationLayers chạy hết
        }
        if (_vm == null)
        {
            Problem = "Không mở được tiến độ để đặt ngày 4D: giai đoạn theo ngày "
                    + "dùng ngày đang xem.";
            return true;
        }
        // Checked again because the view model may only have been found during the polling loop
        // above.
        if (_vm.IsSimPlaying)
        {
            Problem = "Đang phát mô phỏng 4D: bấm Dừng rồi xuất bộ bản vẽ.";
            return false;
        }
        _saved = _vm.SimDate;
        return true;
    }

    static bool PanelOpen(IfcViewerPanel p)
    {
        if (p.FindName("Panel4D") is not FrameworkElement el)
            return false;
        return el.Visibility == Visibility.Visible;
    }

    /// <summary>mode: current / date / all</summary>
    public async Task ApplyAsync(string mode, DateTime? date)
    {
        // A phase filter from an earlier capture is cleared first, so date and "all" captures show
        // the whole model.
        if (_phaseOn)
        {
            _phaseOn = false;
            await PhaseView3D.Instance.ApplyForAsync("", null);
        }
        if (mode == "date" && date.HasValue && _vm != null)
        {
            // Only the day part is set, so a time of day in the date never shifts which tasks are
            // shown.
            _vm.SimDate = date.Value.Date;
            _changed = true;
            await SettleAsync();
        }
        else if (mode == "all")
        {
            // không ngày trên lịch là dựng XONG mọi chi tiết, không còn màu 4D
            var mw = MainWindow.Instance;
            if (mw != null)
                await mw.SendToViewerPublic("resetColors", new { });
            _changed = true;
            await SettleAsync();
        }
        else if (_changed)
            await RestoreAsync();
    }

    /// <summary>Lọc cảnh theo giai đoạn; phaseId "" bỏ lọc. Khay giai đoạn lúc mở
    /// được trả lại trong EndAsync.</summary>
    public async Task ApplyPhaseAsync(string phaseId)
    {
        _phaseTouched = true;
        _phaseOn = true;
        _changed = true;
        // An empty phaseId clears the phase but keeps the filter captured at start; an empty
        // filter is passed as null.
        await PhaseView3D.Instance.ApplyForAsync(phaseId ?? "",
            _prevFilter.Length > 0 ? _prevFilter : null);
        await SettleAsync();
    }

    public async Task EndAsync()
    {
        // Failures are swallowed so that cleanup never breaks the export that calls it; each later
        // step is skipped once one throws.
        try
        {
            // Order matters: the capture phase is cleared and the date restored before the saved
            // phase and filter are reapplied, so the reapplied phase is not cleared again.
            if (_phaseOn)
            {
                _phaseOn = false;
                await PhaseView3D.Instance.ApplyForAsync("", null);
            }
            if (_changed)
                await RestoreAsync();
            if (_phaseTouched)
            {
                _phaseTouched = false;
                await PhaseView3D.Instance.ApplyForAsync(_prevPhase, _prevFilter);
            }
            if (_openedPanel)
                IfcViewerPanel.Current?.Close4DPanel();
        }
        catch
        {
        }
    }

    private async Task RestoreAsync()
    {
        // The flag is cleared first, so a second restore does nothing.
        _changed = false;
        if (_hadPanel && _vm != null)
            _vm.SimDate = _saved;          // trả lại ngày lúc bắt đầu
        else
        {
            // panel 4D không mở lúc bắt đầu: gỡ màu 4D khỏi cảnh
            var mw = MainWindow.Instance;
            if (mw != null)
                await mw.SendToViewerPublic("resetColors", new { });
        }
        await SettleAsync();
    }

    private static async Task SettleAsync()
    {
        // The first pause gives the viewer time to start its update before being asked whether it
        // is busy.
        await Task.Delay(250);

        var cam = CameraAnimationService.Instance;
        DateTime t0 = DateTime.UtcNow;
        // Waits at most 8 s; an error while asking counts as not busy, so a broken viewer never
        // stalls the loop.
        while ((DateTime.UtcNow - t0).TotalMilliseconds < 8000)
        {
            bool busy;
            try { busy = await cam.IsViewer4DBusyAsync(); }
            catch { busy = false; }
            if (!busy)
                break;
            await Task.Delay(80);
        }
        await Task.Delay(300);             // đệm cho phần cập nhật cảnh ở client
    }

    TimeLinerVM? _vm;
    bool _hadPanel;
    bool _openedPanel;
    bool _changed;
    DateTime _saved;
    string _prevPhase = "";
    string _prevFilter = "";
    bool _phaseTouched;
    bool _phaseOn;
}
