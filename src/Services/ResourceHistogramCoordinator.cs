using System;
using System.Windows.Threading;
using GalvoFen.Estimate.Charts;
using GalvoFen.Models;

namespace GalvoFen.Services;

/// <summary>
/// Coordinator giữa <see cref="ResourceHistogramRenderer"/> và data từHub.
/// 
/// Trách nhiệm:
///  - Subscribe Hub.GanttProjectChanged / LinkChanged / CostsRecomputed.
///  - Khi có thay đổi → schedule redraw qua DispatcherTimer debounce 500ms
///    (mặc định) để tránh redraw giật giật khi user gõ liên tục.
///  - Gọi <see cref="ResourceHistogramDataService.Compute"/> rồi
///    <see cref="ResourceHistogramRenderer.SetData"/> + Render.
/// </summary>
public class ResourceHistogramCoordinator : IDisposable
{
    private readonly ResourceHistogramRenderer _renderer;
    private readonly Bim5dIntegrationHub _hub;
    /// <summary>
    /// A single timer collapses bursts of changes. Every schedule call restarts it, so only the
    /// last change within the interval triggers work.
    /// </summary>
    private readonly DispatcherTimer _debounceTimer;
    private bool _hubAttached;
    private bool _isDisposed;

    /// <summary>
    /// Override cho trục thời gian của histogram. Khi cả hai != null và
    /// histogram dùng <see cref="UnitInterval.Custom"/>, dataset sẽ tile từ
    /// Start đến End theo interval đã chọn.
    /// </summary>
    private DateTime? _startDateOverride;
    private DateTime? _endDateOverride;

    /// <summary>Event raised sau mỗi lần render hoàn thành.</summary>
    public event EventHandler<ResourceHistogramData>? DataUpdated;

    /// <summary>Bật/tắt phản ứng với hub. Mặc định true.</summary>
    private bool _isRealtimeEnabled = true;
    public bool IsRealtimeEnabled
    {
        get => _isRealtimeEnabled;
        set
        {
            if (_isRealtimeEnabled == value) return;
            _isRealtimeEnabled = value;
            // Re-enabling schedules a redraw to pick up any changes made while hub events were
            // being ignored.
            if (value) ScheduleRedraw();
        }
    }

    /// <summary>Dataset gần nhất đã compute. Read-only.</summary>
    public ResourceHistogramData CurrentData => _renderer.Data;

    /// <summary>Options hiện tại.</summary>
    public ResourceHistogramOptions CurrentOptions => _renderer.Options;

    /// <param name="renderer">Renderer đã khởi tạo.</param>
    /// <param name="debounceMs">
    /// Thời gian debounce sau cùng user event trước khi redraw thực tế
    /// (mặc định 500ms).
    /// </param>
    public ResourceHistogramCoordinator(ResourceHistogramRenderer renderer, int debounceMs = 500)
    {
        _renderer = renderer ?? throw new ArgumentNullException(nameof(renderer));
        // Subscribes to the hub singleton. Dispose must run to detach, or the hub keeps this
        // instance alive.
        _hub = Bim5dIntegrationHub.Instance;

        // The DispatcherTimer ticks on the dispatcher of the creating thread, so the coordinator
        // should be created on the UI thread.
        _debounceTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(debounceMs)
        };
        _debounceTimer.Tick += OnDebounceTick;

        AttachHubEvents();
    }

    // ─────────────────────────────────────────────────────────────
    // Public API
    // ─────────────────────────────────────────────────────────────

    /// <summary>Force redraw ngay, không debounce. Dùng cho 1st-time / save-event.</summary>
    public void RefreshNow()
    {
        // Stopping the timer first prevents a pending debounced tick from recomputing the same
        // data again.
        _debounceTimer.Stop();
        ComputeAndRender();
    }

    /// <summary>Schedule redraw qua debounce (dùng cho userinput).</summary>
    public void ScheduleRedraw()
    {
        // When realtime is off, scheduled redraws are dropped rather than queued. RefreshNow and
        // ApplyOptions still render.
        if (!_isRealtimeEnabled) return;
        // Stop before Start restarts the countdown from zero, which is what makes this a debounce
        // and not a throttle.
        _debounceTimer.Stop();
        _debounceTimer.Start();
    }

    /// <summary>Redraw canvas từ data hiện có — không recompute. Dùng cho resize.</summary>
    public void RedrawOnly()
    {
        _renderer.Render();
    }

    /// <summary>
    /// Áp Options mới, recompute & redraw.
    /// Không debounce — 1 thao tác sidebar = 1 redraw.
    /// </summary>
    public void ApplyOptions(ResourceHistogramOptions newOptions)
    {
        if (newOptions == null) return;
        _renderer.SetOptions(newOptions);
        RefreshNow();
    }

    /// <summary>
    /// Override time range cho histogram. Dùng khi user chọn Start/End
    /// trên panel hoặc khi DC cuộn qua vùng chữ nhật bao bọc time range.
    /// </summary>
    public void SetTimeRangeOverride(DateTime? startDate, DateTime? endDate)
    {
        // Bỏ qua khi không thay đổi để tránh render thừa.
        if (Nullable.Equals(_startDateOverride, startDate)
            && Nullable.Equals(_endDateOverride, endDate))
            return;

        _startDateOverride = startDate;
        _endDateOverride   = endDate;
        RefreshNow();
    }

    // ─────────────────────────────────────────────────────────────
    // Hub event handling
    // ─────────────────────────────────────────────────────────────

    private void AttachHubEvents()
    {
        // The flag makes attaching idempotent, so handlers are never added twice.
        if (_hubAttached) return;
        _hub.GanttProjectChanged      += OnGanttProjectChanged;
        _hub.EstimateProjectChanged   += OnEstimateProjectChanged;
        _hub.LinkChanged              += OnLinkChanged;
        _hub.CostsRecomputed          += OnCostsRecomputed;
        _hubAttached = true;
    }

    private void DetachHubEvents()
    {
        if (!_hubAttached) return;
        _hub.GanttProjectChanged      -= OnGanttProjectChanged;
        _hub.EstimateProjectChanged   -= OnEstimateProjectChanged;
        _hub.LinkChanged              -= OnLinkChanged;
        _hub.CostsRecomputed          -= OnCostsRecomputed;
        _hubAttached = false;
    }

    private void OnGanttProjectChanged(object? sender, GanttProject p)
    {
        // Khi schedule đổi → time range override không còn hợp lệ; clear và
        // để service tự auto-derive time range từ gantt mới.
        InvalidateTimeRangeOverride();
        ScheduleRedraw();
    }

    private void OnEstimateProjectChanged(object? sender, EstimateProject p)
        => ScheduleRedraw();

    private void OnLinkChanged(object? sender, LinkChangedEventArgs e)
        => ScheduleRedraw();

    private void OnCostsRecomputed(object? sender, EventArgs e)
    {
        // A cost recompute keeps the manual time range, as the S-curve does.
        ScheduleRedraw();
    }

    private void InvalidateTimeRangeOverride()
    {
        // Only clears the override. It does not redraw itself; the callers schedule that.
        if (_startDateOverride == null && _endDateOverride == null) return;
        _startDateOverride = null;
        _endDateOverride = null;
    }

    // ─────────────────────────────────────────────────────────────
    // Debounce + actual compute/render
    // ─────────────────────────────────────────────────────────────

    private void OnDebounceTick(object? sender, EventArgs e)
    {
        // Stopping makes the timer one-shot, so it will not tick again until the next schedule
        // call.
        _debounceTimer.Stop();
        ComputeAndRender();
    }

    private void ComputeAndRender()
    {
        try
        {
            // Reads the hub's current active projects at tick time, not the ones passed with the
            // event. The redraw therefore always reflects the latest state.
            var data = ResourceHistogramDataService.Instance.Compute(
                _hub.ActiveEstimateProject,
                _hub.ActiveGanttProject,
                _renderer.Options,
                _startDateOverride,
                _endDateOverride);

            _renderer.SetData(data);
            _renderer.Render();

            // DataUpdated is raised only after a successful compute and render. If either throws,
            // no event fires and the previous data stays on screen.
            DataUpdated?.Invoke(this, data);
        }
        catch (Exception)
        {
            // Swallow để không crash UI.
        }
    }

    // ─────────────────────────────────────────────────────────────
    // Dispose
    // ─────────────────────────────────────────────────────────────

    public void Dispose()
    {
        if (_isDisposed) return;
        _isDisposed = true;
        // Detaching before stopping the timer means no hub event can restart it after it stops.
        DetachHubEvents();
        _debounceTimer.Stop();
        _debounceTimer.Tick -= OnDebounceTick;
    }
}
