using System.Diagnostics;
using GalvoFen.Commands;
using GalvoFen.Anim4D;
using GalvoFen.Models;
using GalvoFen.Sets;
using GalvoFen.Services;
using GalvoFen.ViewModels;
using GalvoFen.Views;
using Microsoft.Web.WebView2.Wpf;

namespace GalvoFen.TimeLiner;

/// <summary>
/// Xuất video mô phỏng tiến độ 3D → 4D qua một lượt ghi hình của
/// CameraAnimationService: chạy ngày bắt đầu → ngày kết thúc, model 3D đổi hình theo
/// từng ngày.
/// </summary>
public sealed class Video4DExportService : BaseViewModel
{
    private static readonly Lazy<Video4DExportService> _instance = new(() => new Video4DExportService());
    public static Video4DExportService Instance => _instance.Value;

    private Video4DExportService() { }

    /// <summary>
    /// Nhịp bước ngày mô phỏng: mỗi bước ứng với 100ms thời gian phim.
    /// </summary>
    private const int StepMs = 100;
    /// <summary>Hết giờ chờ model vẽ xong: cấu kiện không bao giờ xuất hiện thì vẫn đi tiếp.</summary>
    private const int MaxBusyWaitMs = 8000;
    private const string MsgTitle = "Xuất video 4D";

    Video4DExportPhase _phase = Video4DExportPhase.Idle;
    public Video4DExportPhase Phase
    {
        get => _phase;
        private set
        {
            // The dependent flags and command states are refreshed only when the phase actually
            // changes.
            if (!SetProperty(ref _phase, value)) return;
            OnPropertyChanged(nameof(IsBusy));
            OnPropertyChanged(nameof(IsIdle));
            OnPropertyChanged(nameof(CanStop));
            // Refreshing commands may throw when this runs off the UI thread; errors are ignored
            // because only the buttons' enabled state depends on it.
            try { System.Windows.Input.CommandManager.InvalidateRequerySuggested(); } catch { }
        }
    }

    /// <summary>đang xuất 1 video (Preparing/Recording/Saving) — chặn chạy đè 2 lượt.</summary>
    public bool IsBusy => Phase != Video4DExportPhase.Idle;
    public bool IsIdle => Phase == Video4DExportPhase.Idle;
    /// <summary>Có thể "Dừng & lưu" (ghi hình đang chạy). Đang Saving thì đã dừng rồi.</summary>
    public bool CanStop => Phase is Video4DExportPhase.Preparing or Video4DExportPhase.Recording;

    string _statusText = "";
    public string StatusText { get => _statusText; private set => SetProperty(ref _statusText, value); }

    double _progress;
    /// <summary>Tiến độ tổng (0..100) — khoảng ngày xuất.</summary>
    public double Progress { get => _progress; private set => SetProperty(ref _progress, value); }

    /// <summary>Timeline đang xuất video (để nút Xuất đổi nhãn theo timeline đang chọn).</summary>
    public string? ActiveDefinitionId { get; private set; }

    /// <summary>Kết thúc sớm: dừng ghi hình và lưu video đã có.</summary>
    public void RequestStop()
    {
        // Stop and cancel are ignored unless the export is in the Preparing or Recording phase.
        if (!CanStop) return;
        _stopRequested = true;
        StatusText = "Đang dừng và lưu video...";
    }

    /// <summary>Huỷ: đóng lượt ghi không lưu file.</summary>
    public void RequestCancel()
    {
        if (!CanStop) return;
        _cancelRequested = true;
        StatusText = "Đang huỷ...";
    }

    bool _stopRequested, _cancelRequested;
    /// <summary>Đồng hồ phim ghi hình đang dẫn animation (vẽ dòng sim-time lên khung hình).</summary>
    CameraRecClock? _clock;

    // ================= xuất =================

    /// <summary>Vùng 3D đang hiện và đủ lớn để ghi hình.</summary>
    public static bool IsViewerShown()
    {
        var panel = IfcViewerPanel.Current;
        return panel != null && IsViewerShown(panel);
    }

    static bool IsViewerShown(IfcViewerPanel p)
    {
        try
        {
            var w = p.Viewer;
            // A viewer smaller than 40 px on either side is treated as not shown, because it is
            // too small to record.
            return p.IsVisible && w != null && w.IsVisible
                && w.ActualWidth >= 40 && w.ActualHeight >= 40;
        }
        catch { return false; }
    }

    /// <summary>Trạng thái view cần khôi phục khi xuất xong.</summary>
    sealed class ViewRestore
    {
        public bool WasTimeLinerMode;
        public bool Opened4DPanel;
        public bool PanelWasOpen;
        public string? PrevPanelDefId;
    }

    /// <summary>
    /// Bảo đảm vùng 3D đang hiện để ghi hình: chuyển sang tab 3D View và mở panel 4D
    /// của timeline đang xuất.
    /// Trả về trạng thái cần khôi phục khi xuất xong (null nếu không cần đổi gì).
    /// </summary>
    async Task<ViewRestore?> EnsureViewerShownAsync(string? definitionId)
    {
        var panel = IfcViewerPanel.Current;
        if (panel == null || IsViewerShown(panel)) return null;

        var r = new ViewRestore();
        StatusText = "Chuyển sang tab 3D View để ghi hình...";

        // đang ở chế độ timeline → thoát trước
        var mvm = MainVM.Instance;
        if (mvm != null)
        {
            r.WasTimeLinerMode = mvm.IsMode;
            mvm.ExitMode();
        }

        // ghi lại trạng thái panel 4D rồi mở panel cho timeline đang xuất
        var prev = panel.FindName("Panel4D") as System.Windows.FrameworkElement;
        var cbb = panel.FindName("CbbTimeLiner") as System.Windows.Controls.ComboBox;
        r.PanelWasOpen = prev?.Visibility == System.Windows.Visibility.Visible;
        r.PrevPanelDefId = (cbb as System.Windows.Controls.Primitives.Selector)?.SelectedValue as string;
        // The 4D panel is opened only when a definition is given and the panel is closed or
        // showing a different timeline. Opened4DPanel records whether restoring the panel is
        // needed.
        if (!string.IsNullOrEmpty(definitionId) && (!r.PanelWasOpen || r.PrevPanelDefId != definitionId))
        {
            panel.Open4DPanel(definitionId);
            r.Opened4DPanel = true;
        }

        var cam = CameraAnimationService.Instance;
        // Waits up to 50 × 100 ms (about 5 s) for the viewer to appear. The loop also ends early
        // once the viewer reports itself hidden, since that will not change without the user; the
        // caller then shows a message about it.
        for (int i = 0; i < 50; i++)
        {
            await Task.Delay(StepMs);
            if (IsViewerShown(panel)) break;
            var info = await cam.GetViewerInfoAsync();
            if (info != null && !info.Visible) break;
        }
        await Task.Delay(300);
        return r;
    }

    /// <summary>Khôi phục panel & chế độ người dùng đang xem trước khi xuất video.</summary>
    static void RestoreView(ViewRestore? r, string? definitionId)
    {
        if (r == null) return;
        try
        {
            // timeline đang xuất bị xoá giữa chừng thì không tạo lại panel cho nó
            if (string.IsNullOrEmpty(definitionId)
                || !TimeLinerService.Instance.Definitions.Any(d => d.Id == definitionId)) return;

            var panel = IfcViewerPanel.Current;
            if (r.Opened4DPanel && panel != null)
            {
                if (!r.PanelWasOpen) panel.Close4DPanel();
                else if (!string.IsNullOrEmpty(r.PrevPanelDefId)) panel.Open4DPanel(r.PrevPanelDefId);
            }
            if (r.WasTimeLinerMode)
            {
                var cmd = MainVM.Instance?.TimeLinerCommand;
                if (cmd != null && cmd.CanExecute(null)) cmd.Execute(null);
            }
        }
        catch (Exception)
        {
        }
    }

    static string DefinitionName(TimeLinerVM vm)
    {
        try
        {
            var name = TimeLinerService.Instance.Definitions.FirstOrDefault(d => d.Id == vm.DefinitionId)?.Name;
            if (!string.IsNullOrWhiteSpace(name)) return name!.Trim();
        }
        catch { }
        return "Tiến độ";
    }

    static bool IsOurRecording(CameraAnimationService cam) =>
        cam.IsRecording && cam.RecordMode == CameraRecordMode.Export4D;

    /// <summary>Đặt ngày mô phỏng + cho camera bám sim-time (nếu bật).</summary>
    static void SetSimDate(TimeLinerVM vm, DateTime date, Video4DExportOptions opt)
    {
        vm.SimDate = date;
        if (opt.UseCameraSync)
        {
            try { CameraAnimationService.Instance.OnSimTime(date, vm.Project.ProjectStart, vm.Project.ProjectEnd, true); }
            catch { }
        }
    }

    /// <summary>Đẩy đồng hồ animation (Anim4D) tới ngày.</summary>
    static void AnimClock(TimeLinerVM vm, DateTime date, Video4DExportOptions opt, bool playing)
    {
        try { AnimationService.Instance.OnSimClock(date, Math.Max(0.01, opt.DaysPerSecond), playing, true, vm); }
        catch { }
    }

    /// <summary>Chờ cho tới khi viewer 4D hết vẽ lại (edits còn hàng đợi trả busy).</summary>
    async Task WaitViewerIdleAsync(int timeoutMs)
    {
        var cam = CameraAnimationService.Instance;
        var sw = Stopwatch.StartNew();
        // After an edit is sent, the busy flag may take a moment to show, so checking right away
        // could report idle too early.
        await Task.Delay(60);   // edit vừa bắn đã vào hàng đợi → cửa sổ busy có độ trễ
        // A cancel request stops the wait, but a stop request does not, so a stopped export still
        // finishes drawing the current day.
        while (sw.ElapsedMilliseconds < timeoutMs && !_cancelRequested)
        {
            if (!await cam.IsViewer4DBusyAsync()) return;
            await Task.Delay(40);
        }
    }

    /// <summary>Đứng yên tại ngày hiện tại trong số giây cho trước (giữ hình model).
    /// Đếm theo Vt của đồng hồ phim nếu đang ghi, không thì theo giờ thực; tối đa 3 phút.</summary>
    async Task HoldAsync(double seconds, Stopwatch recClock, DateTime date, DateTime from, DateTime to)
    {
        var cam = CameraAnimationService.Instance;
        var c0 = await cam.GetRecClockAsync();
        var sw = Stopwatch.StartNew();
        // The hold ends at a Vt value in film milliseconds. Without a running film clock, the hold
        // is measured in wall-clock seconds instead.
        double end = (c0?.Vt ?? 0) + seconds * 1000;
        while (!_stopRequested && !_cancelRequested && IsOurRecording(cam))
        {
            if (c0 != null && c0.Rec)
            {
                var c = await cam.GetRecClockAsync();
                if (c == null || !c.Rec || c.Vt >= end) break;
                // When the film clock stops advancing, this 3-minute limit still ends the hold.
                if (sw.Elapsed.TotalMinutes > 3) break;
                _clock = c;
            }
            else if (sw.Elapsed.TotalSeconds >= seconds) break;
            UpdateStatus(recClock, date, from, to, waiting: false);
            await Task.Delay(50);
        }
    }

    void UpdateStatus(Stopwatch recClock, DateTime date, DateTime from, DateTime to, bool waiting)
    {
        // The span has a floor so that a zero-length range cannot cause a division by zero.
        double span = Math.Max(1e-6, (to - from).TotalDays);
        Progress = Math.Clamp((date - from).TotalDays / span * 100.0, 0, 100);
        // đồng hồ lấy từ phim nếu đang ghi, không thì theo giờ thực
        var vt = _clock is { Rec: true } c ? TimeSpan.FromMilliseconds(Math.Max(0, c.Vt)) : recClock.Elapsed;
        var k = _clock is { FrameByFrame: true } sc ? "  ·  ghi từng khung, chậm x" + sc.K.ToString("0.#", System.Globalization.CultureInfo.GetCultureInfo("vi-VN")) : "";
        StatusText = $"Đang xuất video 4D  {(int)vt.TotalMinutes:00}:{vt.Seconds:00}  ·  {Progress:0}%  ·  {date:dd/MM/yyyy}{k}"
                     + (waiting ? "  (chờ mô hình vẽ...)" : "");
    }

    /// <summary>
    /// Xuất video: đưa mô hình về ngày bắt đầu, bắt đầu ghi hình rồi tiến từng bước
    /// 100ms theo đồng hồ phim (hoặc giờ thực nếu không có), chờ mô hình vẽ xong ở mỗi
    /// bước nếu được chọn, chèn các cảnh trình diễn animation, cuối cùng dừng và lưu video.
    /// </summary>
    public async Task ExportAsync(TimeLinerVM? vm, Video4DExportOptions? opt)
    {
        if (vm is null || opt is null) return;
        if (IsBusy)
        {
            BTMessage.Show("Đang xuất 1 video 4D khác. Hãy chờ xong hoặc bấm Huỷ trước.",
                MessageInfo.Warning, MessageButtons.OK, MsgTitle);
            return;
        }
        var cam = CameraAnimationService.Instance;
        if (!cam.IsRecordIdle)
        {
            BTMessage.Show("Đang ghi 1 video khác (panel Sets). Hãy dừng lượt ghi đó trước.",
                MessageInfo.Warning, MessageButtons.OK, MsgTitle);
            return;
        }
        var ps = vm.Project.ProjectStart;
        var pe = vm.Project.ProjectEnd;
        if ((pe - ps).TotalDays <= 0)
        {
            BTMessage.Show("Tiến độ chưa có công tác nào nên chưa có gì để mô phỏng.",
                MessageInfo.Warning, MessageButtons.OK, MsgTitle);
            return;
        }
        // The requested range is clamped to the project span, from ps to pe. After clamping, the
        // range must still be at least one day long.
        var from = opt.From < ps ? ps : (opt.From > pe ? pe : opt.From);
        var to = opt.To > pe ? pe : (opt.To < ps ? ps : opt.To);
        if ((to - from).TotalDays < 1)
        {
            BTMessage.Show("Khoảng ngày xuất video phải dài ít nhất 1 ngày (\"Đến ngày\" sau \"Từ ngày\").",
                MessageInfo.Warning, MessageButtons.OK, MsgTitle);
            return;
        }
        if (!vm.Project.Tasks.Any(t => t.LinkedIfcIds.Count > 0)
            && !BTMessage.Confirm("Chưa có công tác nào được gắn cấu kiện 3D (Attach), "
                + "nên mô hình sẽ không thay đổi theo ngày, video chỉ có thẻ ngày.\n\nVẫn xuất video?",
                MsgTitle))
            return;

        _stopRequested = false;
        _cancelRequested = false;
        Progress = 0;
        ActiveDefinitionId = vm.DefinitionId;
        Phase = Video4DExportPhase.Preparing;
        StatusText = "Chuẩn bị xuất video 4D...";

        ViewRestore? restore = null;
        // started is set only after recording begins. The finally block waits for the save only in
        // that case.
        bool started = false;
        try
        {
            // không để phát mô phỏng tranh quyền với đồng hồ ghi hình
            if (vm.IsSimPlaying) vm.IsSimPlaying = false;

            // 1) chọn đường dẫn file video
            var path = await cam.PrepareExport4DAsync($"Video 4D - {DefinitionName(vm)} {DateTime.Now:yyyy-MM-dd HHmm}");
            // Returns here (no path chosen, or an early stop or cancel) still go through the
            // finally block, which resets the phase to Idle and restores the view.
            if (path is null || _cancelRequested || _stopRequested)
                return;

            // ghi hình chỉ lấy vùng 3D: bảo đảm nó đang hiện
            restore = await EnsureViewerShownAsync(vm.DefinitionId);
            if (_cancelRequested || _stopRequested) return;
            var preInfo = await cam.GetViewerInfoAsync();
            if (preInfo is { Visible: false })
            {
                BTMessage.Show("Vùng 3D đang bị che hoặc thu nhỏ nên không ghi được hình.\n\n"
                    + "Hãy mở tab 3D View (hoặc hiện cửa sổ 3D đang kéo ra màn hình phụ) rồi bấm Xuất video lại.",
                    MessageInfo.Warning, MessageButtons.OK, MsgTitle);
                return;
            }
            if (preInfo is { Models: 0 })
            {
                BTMessage.Show("Chưa có mô hình 3D nào đang mở. Hãy mở mô hình IFC trước khi xuất video 4D.",
                    MessageInfo.Warning, MessageButtons.OK, MsgTitle);
                return;
            }

            // 2) đưa mô hình về ngày bắt đầu
            StatusText = "Đưa mô hình về ngày bắt đầu...";
            SetSimDate(vm, from, opt);
            // 2a) đặt lại lần nữa sau một nhịp rồi chờ mô hình vẽ xong
            await Task.Delay(130);
            SetSimDate(vm, from, opt);
            await WaitViewerIdleAsync(20000);
            await Task.Delay(300);
            if (_cancelRequested || _stopRequested) return;

            // 3) bắt đầu lượt ghi hình tại ngày bắt đầu đang hiển thị
            if (!await cam.StartExport4DAsync(path, opt.Width, opt.Height, opt.Fps, opt.ShowHud,
                    string.IsNullOrWhiteSpace(opt.Caption) ? null : opt.Caption.Trim(),
                    opt.FrameByFrame))
                return;
            started = true;
            Phase = Video4DExportPhase.Recording;
            var recClock = Stopwatch.StartNew();
            _clock = null;

            // 4) tiến từng bước 100ms; mỗi ngày mới chờ mô hình vẽ xong (nếu bật).
            DateTime date = from;
            await HoldAsync(1.0, recClock, date, from, to);
            // Days advanced per 100 ms step. For example, 5 days per second gives 0.5 days per
            // step. The lower limit of 0.01 keeps the date moving when the rate is zero or
            // negative, so the loop always ends.
            double stepDays = Math.Max(0.01, opt.DaysPerSecond * StepMs / 1000.0);
            var sinceStep = Stopwatch.StartNew();
            var busyClock = new Stopwatch();
            // có đồng hồ phim thì bước theo Vt của phim thay vì giờ thực
            var c0 = await cam.GetRecClockAsync();
            bool clocked = c0 is { Rec: true };
            double nextVt = (c0?.Vt ?? 0) + StepMs;
            _clock = c0;
            bool firstStep = true;
            while (date < to)
            {
                // The loop ends on stop, on cancel, or when the engine no longer holds an Export4D
                // recording.
                if (_stopRequested || _cancelRequested || !IsOurRecording(cam)) break;
                if (clocked)
                {
                    var c = await cam.GetRecClockAsync();
                    if (c == null || !c.Rec) break;          // phim hết ghi (engine huỷ)
                    _clock = c;
                    // bước chỉ nhảy khi mô hình đã vẽ xong (hoặc hết giờ chờ) và Vt tới
                    // mốc 100ms tiếp theo của phim
                    if (opt.WaitForModel && c.Busy)
                    {
                        if (!busyClock.IsRunning)
                        {
                            busyClock.Restart();
                            var ahead = date.AddDays(stepDays);
                            // While the model is busy, the animation clock is moved to the next
                            // step's date, clamped to the end date, and kept paused, so animations
                            // are ready for that day without playing ahead of the frames.
                            AnimClock(vm, ahead > to ? to : ahead, opt, playing: false);
                        }
                        // The busy wait is counted in real time but the film runs K times slower
                        // in frame-by-frame mode, so the 8 s limit is stretched by K to give the
                        // same amount of film time. For example, with K = 4 the wait lasts up to
                        // 32 s of real time.
                        if (busyClock.ElapsedMilliseconds < MaxBusyWaitMs * Math.Max(1, c.K))
                        {
                            if (busyClock.ElapsedMilliseconds > 400) UpdateStatus(recClock, date, from, to, waiting: true);
                            await Task.Delay(20);
                            continue;
                        }
                    }
                    busyClock.Reset();
                    if (c.Vt < nextVt)
                    {
                        // The sleep is the remaining film time multiplied by K, clamped to 8–60
                        // ms. For example, 30 ms of Vt left with K = 2 gives a 60 ms sleep, while
                        // 2 ms left with K = 1 still sleeps 8 ms so the loop does not spin.
                        await Task.Delay(Math.Clamp((int)((nextVt - c.Vt) * Math.Max(1, c.K)), 8, 60));
                        continue;
                    }
                    // phim đã vượt xa mốc → đặt lại mốc thay vì đuổi cho đủ
                    nextVt = c.Vt > nextVt + 200 ? c.Vt + StepMs : nextVt + StepMs;
                }
                else
                {
                    int gap = StepMs - (int)sinceStep.ElapsedMilliseconds;
                    if (gap > 0) { await Task.Delay(gap); continue; }
                    if (opt.WaitForModel && await cam.IsViewer4DBusyAsync())
                    {
                        if (!busyClock.IsRunning)
                        {
                            busyClock.Restart();
                            var ahead = date.AddDays(stepDays);
                            AnimClock(vm, ahead > to ? to : ahead, opt, playing: false);
                        }
                        if (busyClock.ElapsedMilliseconds < MaxBusyWaitMs)
                        {
                            if (busyClock.ElapsedMilliseconds > 400) UpdateStatus(recClock, date, from, to, waiting: true);
                            await Task.Delay(25);
                            continue;
                        }
                    }
                    busyClock.Reset();
                }
                // cảnh trình diễn animation trong khoảng ngày của bước này: nhảy tới ngày
                // của cảnh, chạy cảnh rồi tiếp tục nhịp bước
                var date2 = date.AddDays(stepDays);
                if (date2 > to) date2 = to;
                // A showcase found inside this step's date range replaces the normal step. The
                // date jumps to the scene's date instead of date2, so scenes are never skipped
                // over. firstStep is passed only on the first pass, so a scene at the start date
                // can be included once.
                var showcase = AnimShowcaseController.Instance.FindNext(vm, date, date2, firstStep);
                firstStep = false;
                if (showcase != null)
                {
                    date = showcase.At;
                    SetSimDate(vm, date, opt);
                    await WaitViewerIdleAsync(5000);
                    StatusText = $"Đang xuất video 4D  ·  trình diễn: {showcase.SceneName} ({showcase.TaskName})";
                    await AnimShowcaseController.Instance.RunAsync(vm, showcase, () => _stopRequested || _cancelRequested || !IsOurRecording(cam));
                    // đặt lại mốc bước theo phim sau cảnh trình diễn
                    sinceStep.Restart();
                    if (clocked)
                    {
                        var c = await cam.GetRecClockAsync();
                        if (c is { Rec: true }) nextVt = c.Vt + StepMs;
                    }
                    UpdateStatus(recClock, date, from, to, waiting: false);
                    continue;
                }
                date = date2;
                SetSimDate(vm, date, opt);
                // On the last step, date equals to and the animation clock is not started in play
                // mode; the final hold sets the last day instead.
                if (date < to) AnimClock(vm, date, opt, playing: true);
                sinceStep.Restart();
                UpdateStatus(recClock, date, from, to, waiting: false);
            }

            // Cancel discards the recording; stop falls through to saving what has been recorded.
            if (_cancelRequested)
            {
                if (IsOurRecording(cam)) await cam.CancelRecordingAsync();
                StatusText = "Đã huỷ xuất video 4D.";
                return;
            }

            // lượt ghi đã bị engine dừng trước: không còn gì để lưu
            if (!IsOurRecording(cam)) return;

            // 5) ngày cuối: chờ model vẽ xong rồi giữ thêm ~1,5 giây
            if (!_stopRequested)
            {
                await Task.Delay(130);
                SetSimDate(vm, date, opt);
                await WaitViewerIdleAsync(20000);
                await HoldAsync(1.5, recClock, date, from, to);
            }

            if (_cancelRequested)
            {
                if (IsOurRecording(cam)) await cam.CancelRecordingAsync();
                return;
            }
            if (IsOurRecording(cam))
            {
                Phase = Video4DExportPhase.Saving;
                StatusText = "Đang lưu video...";
                await cam.StopRecordingAsync();
            }
        }
        catch (Exception ex)
        {
            // lỗi giữa chừng: không để lại lượt ghi đang mở
            try { if (IsOurRecording(cam)) await cam.CancelRecordingAsync(); } catch { }
            BTMessage.ShowError("Không xuất được video 4D.\n\n" + ex.Message, ex, MsgTitle);
        }
        finally
        {
            if (started)
            {
                // chờ engine lưu xong video (tối đa 2 phút)
                var busyClock = Stopwatch.StartNew();
                // StopRecordingAsync may return before the file is written. Waiting up to 120 s
                // here keeps the phase at Saving, which blocks a new export from starting during
                // the save.
                while (cam.RecordState == CameraRecordState.Saving && busyClock.ElapsedMilliseconds < 120000)
                    await Task.Delay(200);
            }
            // trả lại trạng thái mô phỏng người dùng đang xem (animation + viewer 3D)
            try { AnimationService.Instance.OnSimClock(vm.SimDate, vm.SimSpeed, vm.IsSimPlaying, true, vm); }
            catch { }
            // ActiveDefinitionId is read here before it is cleared on the next line.
            RestoreView(restore, ActiveDefinitionId);
            ActiveDefinitionId = null;
            Progress = 0;
            StatusText = "";
            // Phase is set last, so IsBusy stays true until all cleanup above has finished.
            Phase = Video4DExportPhase.Idle;
        }
    }
}
