/*
 * Keeps an S-curve chart in step with the shared integration hub. Each hub change event restarts a
 * dispatcher timer, so a burst of changes leads to a single recompute and redraw once the interval
 * passes with no new event. When the timer ticks, or a refresh is forced, the code aligns task
 * costs through the bridge if both projects are active. It then asks the data service for new
 * curve data using any stored date clip, hands that data to the renderer and raises DataUpdated.
 * Dispose unhooks the hub events and the timer handler.
 */
using System;
using GalvoFen.Estimate.Charts;

namespace GalvoFen.Services
{
    /// <summary>S-Curve 渲染协调器，订阅 Bim5dIntegrationHub 变更事件，500ms 防抖后自动重新计算与重绘。
    /// v7.5.0: 支持实时监听开关、手动刷新、手动重绘。</summary>
    public class SCurveCoordinator : IDisposable
    {
        private readonly SCurveRenderer _renderer;
        private readonly Bim5dIntegrationHub _hub;
        /// <summary>
        /// Every hub event and every realtime switch goes through this one timer, so pending work
        /// never piles up beyond one computation.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer _debounceTimer;
        /// <summary>
        /// Guards attach and detach so the four handlers are never added twice or removed when
        /// absent.
        /// </summary>
        private bool _hubAttached;
        private bool _isDisposed;
        private DateTime? _startDateOverride;
        private DateTime? _endDateOverride;

        /// <summary>当 S-Curve 数据更新并重绘后触发。</summary>
        public event EventHandler<Models.SCurveData>? DataUpdated;

        /// <summary>是否启用实时监听。关闭时不响应 Hub 变更。</summary>
        public bool IsRealtimeEnabled
        {
            get => _isRealtimeEnabled;
            set
            {
                if (_isRealtimeEnabled == value) return;
                _isRealtimeEnabled = value;
                // Switching on schedules one debounced redraw, which picks up changes ignored
                // while it was off. Switching off leaves an already started timer running, so one
                // pending redraw can still fire.
                if (value) ScheduleRedraw();
            }
        }

        private bool _isRealtimeEnabled = true;

        /// <summary>当前已计算的 S-Curve 数据（无数据时为 null）。</summary>
        public Models.SCurveData? CurrentData => _renderer.Data;

        /// <summary>当前 S-Curve 的时间范围覆盖（若无则返回 null）。</summary>
        public (DateTime? Start, DateTime? End) TimeRangeOverride => (_startDateOverride, _endDateOverride);

        public SCurveCoordinator(SCurveRenderer renderer, int debounceMs = 500)
        {
            _renderer = renderer ?? throw new ArgumentNullException(nameof(renderer));
            // The hub is the shared singleton, and its events hold a reference to this object
            // until Dispose detaches them.
            _hub = Bim5dIntegrationHub.Instance;

            // The interval is the quiet time that must pass after the last change before
            // recomputing.
            _debounceTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(debounceMs)
            };
            _debounceTimer.Tick += OnDebounceTick;

            AttachHubEvents();
        }

        /// <summary>立即刷新：重新计算并重绘（无视实时监听开关）。</summary>
        public void RefreshNow()
        {
            // Cancels any pending debounce, so the changes it covered are not computed a second
            // time right after.
            _debounceTimer.Stop();
            ComputeAndRender();
        }

        /// <summary>安排一次防抖重绘（跳过如果实时监听已关闭）。</summary>
        public void ScheduleRedraw()
        {
            if (!_isRealtimeEnabled) return;
            // Stop then Start restarts the full interval. With 500 ms, events at 0, 300 and 600 ms
            // give a single computation at about 1100 ms.
            _debounceTimer.Stop();
            _debounceTimer.Start();
        }

        /// <summary>仅用当前数据重绘 SkiaSharp（不重新计算）。</summary>
        public void RedrawOnly()
        {
            _renderer.Render();
        }

        /// <summary>
        /// v7.15.0: 由外部（SCurveTabView）设置可视化时间范围覆盖。传 null 表示沿用工程默认。
        /// <para>范围外的 daily points 会被裁掉。</para>
        /// </summary>
        public void SetTimeRangeOverride(DateTime? startDate, DateTime? endDate)
        {
            // Both ends are cut to midnight before comparing, so the same days with a different
            // time do nothing. A real change recomputes at once, whatever the realtime switch
            // says.
            var newStart = startDate?.Date;
            var newEnd = endDate?.Date;
            if (_startDateOverride == newStart && _endDateOverride == newEnd) return;
            _startDateOverride = newStart;
            _endDateOverride = newEnd;
            RefreshNow();
        }

        // ===== Hub 事件 =====

        private void AttachHubEvents()
        {
            if (_hubAttached) return;
            _hub.GanttProjectChanged += OnGanttProjectChanged;
            _hub.EstimateProjectChanged += OnEstimateProjectChanged;
            _hub.LinkChanged += OnLinkChanged;
            _hub.CostsRecomputed += OnCostsRecomputed;
            _hubAttached = true;
        }

        private void DetachHubEvents()
        {
            if (!_hubAttached) return;
            _hub.GanttProjectChanged -= OnGanttProjectChanged;
            _hub.EstimateProjectChanged -= OnEstimateProjectChanged;
            _hub.LinkChanged -= OnLinkChanged;
            _hub.CostsRecomputed -= OnCostsRecomputed;
            _hubAttached = false;
        }

        private void OnGanttProjectChanged(object? sender, Models.GanttProject p) => ScheduleRedraw();
        private void OnEstimateProjectChanged(object? sender, Models.EstimateProject p) => ScheduleRedraw();
        private void OnLinkChanged(object? sender, LinkChangedEventArgs e) => ScheduleRedraw();
        private void OnCostsRecomputed(object? sender, EventArgs e) => ScheduleRedraw();

        private void OnDebounceTick(object? sender, EventArgs e)
        {
            // Stopping here makes the timer one-shot; otherwise the computation would repeat every
            // interval.
            _debounceTimer.Stop();
            ComputeAndRender();
        }

        // ===== 计算 + 渲染 =====

        private void ComputeAndRender()
        {
            try
            {
                // v7.15.0: 渲染前先把 EstimateItem.TaskId ↔ GanttTask.Id 对齐一次。
                var bridge = EstimateTimeLinerBridge.Instance;
                // Cost sync needs both projects. If either is missing, Compute returns null and
                // that null reaches the renderer and DataUpdated.
                if (_hub.ActiveGanttProject != null && _hub.ActiveEstimateProject != null)
                {
                    bridge.SyncTaskCosts(_hub.ActiveGanttProject, _hub.ActiveEstimateProject);
                }

                var data = SCurveDataService.Instance.Compute(_hub.ActiveEstimateProject, _hub.ActiveGanttProject,
                    _startDateOverride, _endDateOverride);
                _renderer.SetData(data);
                _renderer.Render();
                // Subscribers get the same object just handed to the renderer, which may be null.
                DataUpdated?.Invoke(this, data!);
            }
            catch (Exception)
            {
                // 静默吞掉异常，避免数据变更时中断用户操作
            }
        }

        /// <summary>
        /// Only the first call does work. After it, hub changes and ticks no longer reach this
        /// object.
        /// </summary>
        public void Dispose()
        {
            if (_isDisposed) return;
            _isDisposed = true;
            DetachHubEvents();
            _debounceTimer.Stop();
            _debounceTimer.Tick -= OnDebounceTick;
        }
    }
}
