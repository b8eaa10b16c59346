using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using GalvoFen.Anim4D;
using GalvoFen.Models;
using GalvoFen.Services;
using GalvoFen.Terrain;
using GalvoFen.TimeLiner;

namespace GalvoFen.Phasing
{
    /// <summary>
    /// Chuyển 3D sang trạng thái theo Phase@Filter. Phát qua cùng kênh 4D giả lập (apply4DState).
    /// Phase = giai đoạn MASTER (đồng bộ Hạng mục ↔ Gantt ↔ Auto4D); không có → giả lập 4D gốc.
    /// </summary>
    public sealed class PhaseView3D
    {
        public static PhaseView3D Instance { get; } = new();
        public event Action? Changed;

        /// <summary>"" = giả lập 4D gốc.</summary>
        public string PhaseId { get; private set; } = "";
        public string FilterId { get; private set; } = "bptc";

        /// <summary>Mục trên ruy-băng. Id "" = giả lập gốc.</summary>
        public sealed class Item
        {
            public string Id { get; init; } = "";
            public string Label { get; init; } = "";
            public Thickness Indent { get; init; } = PhaseView3D.Indent(0);
        }

        public const string SimLabel = "Theo mô phỏng 4D";

        /// <summary>Thụt lề đồng bộ với combo giai đoạn (2/16/30/44).</summary>
        public static Thickness Indent(int level) =>
            new(2 + 14.0 * Math.Max(0, level), 1, 2, 1);

        public static Item SimItem() => new() { Id = "", Label = SimLabel };

        public List<Item> PhaseItems()
        {
            // The simulation entry always comes first, even when there is no project or reading
            // the phases fails.
            var list = new List<Item> { SimItem() };
            try
            {
                var svc = PhaseService.Instance;
                if (!svc.HasProject) return list;
                var master = svc.MasterProject(out _);
                foreach (var w in svc.Windows(master))
                {
                    // Combo trên tiêu đề hiển thị phẳng; ruy-băng này phân cấp theo chiều sâu.
                    // Ngày xếp vào NHÃN, không vào tooltip.
                    var code = string.IsNullOrWhiteSpace(w.Code) ? w.Name : w.Code + " " + w.Name;
                    // When there is no end date, the label carries no date suffix at all.
                    var when = w.EndDate is { } d ? $" ({d:dd/MM/yyyy})" : "";
                    list.Add(new Item { Id = w.Id, Label = code + when, Indent = Indent(w.Level) });
                    // Thụt lề theo cấp — đồng bộ với combo mô phỏng.
                }
            }
            catch (Exception) { }
            return list;
        }

        public static List<Item> FilterItems() =>
            PhaseFilters.All(PhaseService.Instance.Store).Select(f => new Item { Id = f.Id, Label = f.Name }).ToList();

        private PhaseView3D()
        {
            var d = System.Windows.Application.Current?.Dispatcher;
            if (d != null)
            {
                // At Background priority with 250 ms, several quick requests collapse into one
                // apply. There is no timer when no WPF application is running.
                _timer = new DispatcherTimer(DispatcherPriority.Background, d) { Interval = TimeSpan.FromMilliseconds(250) };
                // Stop first so that each burst of requests sends only one apply.
                _timer.Tick += (_, _) => { _timer.Stop(); _ = ApplyNowAsync(); };
            }
            PhaseService.Instance.Changed += OnDataChanged;
            ProjectContext.CurrentChanged += (_, _) => OnUi(OnProjectChanged);
            try { PhaseTaskSync.EnsureWired(); } catch (Exception) { }
            try { SiteLayoutService.Instance.Pushed += () => OnUi(OnViewerPushed); } catch { }
        }

        private static void OnUi(Action a)
        {
            var d = System.Windows.Application.Current?.Dispatcher;
            // Runs inline when already on the UI thread or when there is no dispatcher. Otherwise
            // it is queued and returns at once.
            if (d == null || d.CheckAccess()) { a(); return; }
            d.BeginInvoke(a);
        }

        /// <summary>Chọn Phase. Chính thức rời giả lập 4D → áp dụng ngay.</summary>
        public void SetPhase(string id)
        {
            id ??= "";
            // Passing null and passing "" both mean the simulation, so the two compare equal here.
            if (id == PhaseId)
            {
                // Chọn lại mục đang bật = áp lại.
                if (IsActive) RequestApply();
                return;
            }
            var was = IsActive;
            PhaseId = id;
            Persist();
            Changed?.Invoke();
            if (IsActive)
            {
                // Bấm chọn giai đoạn khi đang phát = cho xem giai đoạn đó → dừng phát.
                PauseSimulation();
                // Any pending debounced apply is cancelled, so it cannot fire a second time after
                // the immediate apply.
                _timer?.Stop();
                _ = ApplyNowAsync();
                return;
            }
            if (was)
            {
                // Rời về giả lập: còn đang mượn hồ sơ thì giữ nguyên, không thì trả về giả lập.
                _timer?.Stop();
                // While a borrowed setting is active, the viewer keeps showing it. Colours are
                // reset only when nothing is borrowed.
                if (_planKey == null) _ = BackToSimAsync();
            }
        }

        // ---- Hồ sơ thiết kế xem trước ("mượn" 3D) ----

        private string? _planNext;
        private DispatcherTimer? _planTimer;

        /// <summary>
        /// The empty PhaseId means the 4D simulation. Any other id means a phase view is active.
        /// </summary>
        public bool IsActive => PhaseId.Length > 0;

        /// <summary>Hồ sơ đang mượn hiển thị; null = dùng PhaseId/Filter.</summary>
        private string? _planKey;
        public string? BorrowedViewKey => _planKey;

        public void SetBorrowedView(string? viewKey)
        {
            OnUi(() =>
            {
                // A key whose setting no longer resolves counts as clearing the borrow.
                _planNext = string.IsNullOrEmpty(viewKey) || PhaseViews2D.Get(viewKey!) == null ? null : viewKey;
                // Borrowing applies at once. Only leaving waits, so a quick re-borrow can cancel
                // it.
                if (_planNext != null) { _planTimer?.Stop(); CommitBorrowed(); return; }
                // Nothing is borrowed and nothing new is requested, so there is nothing to undo.
                if (_planKey == null) { _planTimer?.Stop(); return; }
                if (_planTimer == null)
                {
                    var d = System.Windows.Application.Current?.Dispatcher;
                    // With no dispatcher a timer cannot be made, so the leave is committed
                    // immediately.
                    if (d == null) { CommitBorrowed(); return; }
                    _planTimer = new DispatcherTimer(DispatcherPriority.Background, d) { Interval = TimeSpan.FromMilliseconds(400) };
                    _planTimer.Tick += (_, _) => { _planTimer.Stop(); CommitBorrowed(); };
                }
                // Restarting the timer pushes the leave back by a full 400 ms from the latest
                // request.
                _planTimer.Stop();
                _planTimer.Start();
            });
        }

        /// <summary>
        /// Cưỡi hồ sơ mượn NGAY, không qua timer 400ms.
        /// </summary>
        public async Task ApplyBorrowedNowAsync(string viewKey)
        {
            if (string.IsNullOrEmpty(viewKey) || PhaseViews2D.Get(viewKey) == null) return;
            _planTimer?.Stop();
            // Both fields are set, so a later CommitBorrowed keeps this key instead of clearing
            // it.
            _planNext = _planKey = viewKey;
            _timer?.Stop();
            PauseSimulation();
            await ApplyNowAsync();
        }

        private void CommitBorrowed()
        {
            // _planNext is read at commit time, so only the latest request within the window takes
            // effect.
            var next = _planNext;             // bấm trở lại trong cửa sổ 400ms = huỷ lời rời nhà
            var wasSoiPlan = _planKey != null;
            _planKey = next;
            _timer?.Stop();                   // bưu kiện đang đi về rồi phải tự huỷ chính nó
            if (next != null)
            {
                PauseSimulation();
                _ = ApplyNowAsync();
                return;
            }
            if (wasSoiPlan)
            {
                // When leaving a borrow with a phase still selected, the phase is shown again
                // instead of the simulation.
                if (IsActive) { _ = ApplyNowAsync(); return; }
                _ = BackToSimAsync();
            }
        }
        public async Task ApplyForAsync(string phaseId, string? filterId)
        {
            phaseId ??= "";
            if (filterId is { } f)
            {
                var fd = PhaseFilters.Get(PhaseService.Instance.Store, f);
                // Get may return a different id, such as a fallback, so the resolved id is stored
                // rather than the requested one.
                if (fd.Id != FilterId) FilterId = fd.Id;
            }
            var was = IsActive;
            PhaseId = phaseId;
            // KHÔNG Persist ở đây: tầng này chỉ là "xem trước".
            Changed?.Invoke();
            // Tắt timer chờ: SetPhase cũng Stop() trước khi nhận việc.
            _timer?.Stop();
            // The saved choice is left untouched, so after a project reload the persisted phase is
            // restored rather than this preview.
            if (IsActive)
            {
                PauseSimulation();
                await ApplyNowAsync();
            }
            else if (was)
            {
                // Phần giả lập trả về.
                await BackToSimAsync();
            }
        }

        /// <summary>Filter soi là TRỤC ĐỘC LẬP của Phase (hộp simple "lọc chồng"): đổi filter = apply ngay.</summary>
        public void SetFilter(string id)
        {
            var fd = PhaseFilters.Get(PhaseService.Instance.Store, id);
            // An id that resolves to the current filter is ignored. This includes an unknown id
            // that falls back to the same filter.
            if (fd.Id == FilterId) return;
            FilterId = fd.Id;
            Persist();
            Changed?.Invoke();
            RequestApply();
        }

        /// <summary>
        /// Rời hoàn toàn về giả lập 4D gốc.
        /// </summary>
        public void LeaveForSim()
        {
            // The borrow is always cleared, even when no phase is active. Note that colours are
            // not reset here.
            _planKey = _planNext = null; _planTimer?.Stop();
            if (!IsActive) return;
            _timer?.Stop();
            PhaseId = "";
            Persist();
            Changed?.Invoke();
        }

        public void RequestApply()
        {
            // Requests are dropped when there is nothing to show. Otherwise each request restarts
            // the 250 ms window.
            OnUi(() => { if (!IsActive && _planKey == null) return; _timer?.Stop(); _timer?.Start(); });   // gom
        }

        // ---- nội bộ ----
        private readonly DispatcherTimer? _timer;
        private void OnDataChanged()
        {
            OnUi(() =>
            {
                // Dữ liệu đổi: id filter cũ có thể không còn → filter gốc.
                try { var fd = PhaseFilters.Get(PhaseService.Instance.Store, FilterId); if (fd.Id != FilterId) { FilterId = fd.Id; Changed?.Invoke(); } } catch (Exception) { }
                RequestApply();
            });
        }
        private void Persist()
        {
            try
            {
                var svc = PhaseService.Instance;
                if (!svc.HasProject) return;
                var st = svc.Store.Settings;
                // Skipping an unchanged save avoids a disk write every time the same phase is
                // chosen again.
                if (st.View3dPhaseId == PhaseId && st.View3dFilterId == FilterId) return;  // không rewrite đĩa khi không đổi
                st.View3dPhaseId = PhaseId;
                st.View3dFilterId = FilterId;
                svc.Save();
            }
            catch (Exception) { }
        }

        private async Task ApplyNowAsync()
        {
            // Guarded again here because the state may have changed between the request and this
            // timer tick.
            if (!IsActive && _planKey == null) return;
            var main = MainWindow.Instance;
            if (main == null) return;
            object? payload;
            try { payload = BuildPayload(); }
            catch (Exception) { payload = null; }
            // A borrowed setting whose phase has gone only drops the borrow. The user's own
            // PhaseId is kept.
            if (payload == null && _planKey != null)
            {
                // Hồ sơ mượn không còn: rời mượn, về phase hoặc giả lập.
                _planKey = null;
                // The borrow has been cleared, so this recursion builds from PhaseId and runs at
                // most one level deep.
                if (IsActive) await ApplyNowAsync();
                else await BackToSimAsync();
                return;
            }
            if (payload == null)
            {
                // The selected phase no longer exists, so the view falls back to the simulation
                // without persisting. The stored id is kept for a later restore.
                PhaseId = "";
                Changed?.Invoke();
                await BackToSimAsync();
                return;
            }
            // Called before sending, presumably so the viewer sees task dates that match the
            // payload date.
            try { TerrainService.Instance.EnsureTaskDates(); } catch (Exception) { }
            try { await main.SendToViewerPublic("apply4DState", payload); } catch (Exception) { }
        }

        private object? BuildPayload()
        {
            if (_planKey != null)
            {
                var o = PhaseViews2D.Get(_planKey);
                return o != null ? BuildPayloadFor(o.PhaseId, o.FilterId) : null;
            }
            return BuildPayloadFor(PhaseId, FilterId);
        }

        public object? BuildPayloadFor(string phaseId, string filterId)
        {
            var svc = PhaseService.Instance;
            if (!svc.HasProject) return null;
            // When there is no master, an empty project is used so that Windows returns nothing
            // and the method returns null.
            var master = svc.MasterProject(out var vm) ?? new GanttProject();
            var wins = svc.Windows(master);
            var win = wins.FirstOrDefault(x => x.Id == phaseId);
            if (win == null) return null;
            var idx = svc.BuildIndex(master, vm);
            var fd = PhaseFilters.Get(svc.Store, filterId);
            var pal = PhaseFilters.Palette(svc.Store);
            var c = PhaseFilters.Classify(svc.Statuses(idx, win), fd, svc.UnlinkedStatus(wins, win), pal);
            var soil = PhaseFilters.SoilDemo(win, fd, pal);
            // The date is the day before End, e.g. an End of 10/05 00:00 gives 09/05, the last day
            // inside the phase.
            var date = win.End.AddDays(-1).Date;
            var label = win.EndDate is { } d ? $"Giai đoạn {win.Name}, đến {d:dd/MM/yyyy}" : "Giai đoạn " + win.Name;
            return new
            {
                phase = true,
                hide = c.Hidden,
                ghost = Array.Empty<object>(),
                show = c.Shown,
                tint = c.Tinted.Select(t => new { id = t.I, r = t.C.R, g = t.C.G, b = t.C.B, a = t.C.A }).ToList(),
                label,
                date = date.ToOADate(),
                hideUnattached = c.HideUnattached,
                unattached = Array.Empty<int>(),
                tintUnattached = c.TintUnattached is { } tu ? new { r = tu.R, g = tu.G, b = tu.B, a = tu.A } : null,
                beltarixHide = c.BeltarixHidden,
                beltarixTint = c.BeltarixTinted.ToDictionary(kv => kv.Key, kv => (object)new { r = kv.Value.R, g = kv.Value.G, b = kv.Value.B, a = kv.Value.A }),
                beltarixShow = c.BeltarixShown,
                soil = soil is { } s
                    ? new { amount = s.Item1, show = (int)s.Item2, r = s.Item3.R, g = s.Item3.G, b = s.Item3.B, a = s.Item3.A, label = "Đất đào trong giai đoạn " + win.Name }
                    : null,
                models = Sim4DModels.Payload()
            };
        }

        /// <summary>
        /// Starts as true so the first viewer push after startup restores the saved phase. It is
        /// set again on every project change.
        /// </summary>
        private bool _restorePending = true;
        private void OnViewerPushed()
        {
            // Project mới/viewer lên lại: 3D về giai đoạn ĐÃ LƯU của project đang mở.
            if (_restorePending)
            {
                _restorePending = false;
                try
                {
                    var svc = PhaseService.Instance;
                    if (svc.HasProject)
                    {
                        var st = svc.Store.Settings;
                        var savedId = st.View3dPhaseId ?? "";
                        // A saved phase is restored only if it still exists in the master.
                        // Otherwise the view stays on the simulation.
                        if (savedId.Length > 0 && svc.Windows(svc.MasterProject(out _)).Any(w => w.Id == savedId))
                        {
                            PhaseId = savedId;
                            FilterId = PhaseFilters.Get(svc.Store, st.View3dFilterId).Id;
                            Changed?.Invoke();
                        }
                    }
                }
                catch (Exception) { }
            }
            // Viewer vừa nạp lại: áp lại trạng thái đang chọn.
            if (IsActive || _planKey != null) RequestApply();
        }
        /// <summary>Project đổi: giai đoạn + filter là riêng từng project.</summary>
        private void OnProjectChanged()
        {
            // Borrow and phase belong to the old project. The saved choice of the new project is
            // restored on the next viewer push.
            _restorePending = true;
            _timer?.Stop();
            _planTimer?.Stop();
            _planKey = _planNext = null;
            if (!IsActive) return;
            PhaseId = "";
            Changed?.Invoke();
        }

        /// <summary>Trả viewer về màu gốc rồi để giả lập 4D vẽ lại.</summary>
        private static async Task BackToSimAsync()
        {
            var main = MainWindow.Instance;
            if (main == null) return;
            try { await main.SendToViewerPublic("resetColors", new { all = true }); }
            catch (Exception) { }
            try
            {
                foreach (var id in DefinitionIds())
                {
                    var w = TimeLinerVM.TryGetLive(id);
                    // Only the first live definition is refreshed. The later ones in the list are
                    // skipped.
                    if (w != null) { w.Refresh4dNow(); return; }
                }
            }
            catch (Exception) { }
        }

        /// <summary>Dừng phát 4D giả lập trên mọi định nghĩa đang sống.</summary>
        private static void PauseSimulation()
        {
            try { foreach (var id in DefinitionIds()) { var w = TimeLinerVM.TryGetLive(id); if (w != null && w.IsSimPlaying) w.IsSimPlaying = false; } }
            catch (Exception) { }
        }
        private static List<string> DefinitionIds()
        {
            var ids = new List<string>();
            // The master definition goes first, so BackToSimAsync prefers it. Duplicates are
            // skipped below.
            var m = PhaseService.Instance.MasterDefinitionId();
            if (m != null) ids.Add(m);
            foreach (var d in SiteTasks.Definitions()) { if (!ids.Contains(d.Id)) ids.Add(d.Id); }
            return ids;
        }
    }
}
