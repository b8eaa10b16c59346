using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using GalvoFen.Anim4D;
using GalvoFen.Models;

namespace GalvoFen.Phasing
{
    /// <summary>
    /// Áp Phase@Filter cho các View 2D và tờ vẽ: phát gói phaseViews vào viewer và mọi bản vẽ đang mở.
    /// </summary>
    public static class PhaseViews2D
    {
        private static DispatcherTimer? _timer;

        private static bool _hooked;

        /// <summary>Khoá ghim soi của một HỒ SƠ TRÊN BẢN VẼ: viewKey mang tiền tố này.</summary>
        public const string SheetPrefix = "sheet:";

        /// <summary>Fire (UI thread) mỗi lần bưu kiện Phase@Filter vừa phát — cả khi rỗng.</summary>
        public static event Action? Pushed;

        /// <summary>Hồ sơ của một viewKey. Tờ vẽ: hồ sơ riêng của tờ, không có thì hồ sơ của view trên tờ.</summary>
        public static PhaseViewSetting? Get(string viewKey)
        {
            try
            {
                var svc = PhaseService.Instance;
                if (!svc.HasProject) return null;
                // A null key is treated as "" and finds nothing, rather than throwing.
                var viewKeyS = viewKey ?? "";
                if (viewKeyS.StartsWith(SheetPrefix, StringComparison.Ordinal))
                {
                    // For sheets, the fallback goes to the first view on the sheet that has its
                    // own setting.
                    return SheetOf(svc.Store.Settings, viewKeyS.Substring(SheetPrefix.Length));
                }
                // An entry with an empty PhaseId counts as absent.
                return svc.Store.Settings.Views.TryGetValue(viewKeyS, out var o) && !string.IsNullOrEmpty(o.PhaseId) ? o : null;
            }
            catch { return null; }
        }

        /// <summary>Chỉ hồ sơ riêng của viewKey, không kế thừa.</summary>
        public static PhaseViewSetting? GetOwn(string viewKey)
        {
            try
            {
                var svc = PhaseService.Instance;
                if (!svc.HasProject) return null;
                var vk2S = viewKey ?? "";
                var st2 = svc.Store.Settings;
                if (vk2S.StartsWith(SheetPrefix, StringComparison.Ordinal))
                    return st2.Sheets.TryGetValue(vk2S.Substring(SheetPrefix.Length), out var sh) && !string.IsNullOrEmpty(sh.PhaseId) ? sh : null;
                return st2.Views.TryGetValue(vk2S, out var o) && !string.IsNullOrEmpty(o.PhaseId) ? o : null;
            }
            catch { return null; }
        }

        private static PhaseViewSetting? SheetOf(PhaseSettings st, string sheetId)
        {
            if (st.Sheets.TryGetValue(sheetId, out var own) && !string.IsNullOrEmpty(own.PhaseId)) return own;
            foreach (var k in GalvoFen.Plan.PlanViewService.SheetViewKeys(sheetId))
                if (st.Views.TryGetValue(k, out var pv) && !string.IsNullOrEmpty(pv.PhaseId)) return pv;
            return null;
        }

        /// <summary>Gán (hoặc xoá khi phaseId rỗng) hồ sơ của viewKey, lưu rồi phát lại.</summary>
        public static void Set(string viewKey, string phaseId, string filterId)
        {
            var svc = PhaseService.Instance;
            if (!svc.HasProject || string.IsNullOrEmpty(viewKey)) return;
            var onSheet = viewKey.StartsWith(SheetPrefix, StringComparison.Ordinal);
            var d = onSheet ? svc.Store.Settings.Sheets : svc.Store.Settings.Views;
            if (onSheet) viewKey = viewKey.Substring(SheetPrefix.Length);
            // An empty phaseId deletes the entry, so Get then falls back to inheritance for
            // sheets.
            if (string.IsNullOrEmpty(phaseId)) d.Remove(viewKey);
            else d[viewKey] = new PhaseViewSetting { PhaseId = phaseId, FilterId = PhaseFilters.Get(svc.Store, filterId).Id };
            try { svc.Save(); } catch (Exception) { }
            RequestPush();
        }

        public static void EnsureHooked()
        {
            // Hooks are added only once; calling again would double every push.
            if (_hooked) return;
            _hooked = true;
            PhaseService.Instance.Changed += RequestPush;
            // đổi project: quên gói cũ để lần phát kế luôn đi.
            Services.ProjectContext.CurrentChanged += (_, _) => { _lastJson = ""; RequestPush(); };
        }

        /// <summary>Gom rồi phát lại (mọi View 2D + ghim soi).</summary>
        public static void RequestPush()
        {
            var d = System.Windows.Application.Current?.Dispatcher;
            if (d == null) return;
            // The call is re-queued onto the UI thread, because DispatcherTimer must be used on
            // its own thread.
            if (!d.CheckAccess()) { d.BeginInvoke((Action)RequestPush); return; }
            if (_timer == null)
            {
                _timer = new DispatcherTimer(DispatcherPriority.Background, d) { Interval = TimeSpan.FromMilliseconds(400) };
                _timer.Tick += (_, _) => { _timer.Stop(); _ = PushAsync(false); };
            }
            _timer.Stop();
            _timer.Start();
        }

        private static string _lastJson = "";

        public static async Task PushAsync(bool force)
        {
            string json;
            try { json = BuildJson(); }
            catch (Exception) { json = "{\"views\":{}}"; }
            // Identical JSON is not sent again unless forced. The cache holds the last text that
            // was sent.
            if (!force && json == _lastJson) return;
            // Gói rỗng khi chưa phát gì thì bỏ qua.
            if (json == "{\"views\":{}}" && _lastJson.Length == 0 && !force) return;
            _lastJson = json;
            // The JSON is embedded as a JavaScript object literal, and each call is guarded so
            // that a page without bim4d or beltarixPlan does not throw.
            var js = "(function(){ if (window.bim4d) window.bim4d.phaseViews = " + json + "; " +
                     "try { if (window.beltarixPlan && window.beltarixPlan.cmd) window.beltarixPlan.cmd('phaseSync'); } catch (e) { } return true; })()";
            try { await Anim4D.SiteBridge.EvalAsync(js); }
            catch (Exception) { }
            // cùng 1 gói lên mọi bản vẽ đang mở sống.
            try { foreach (var h in Plan.LiveViewService.Hosts) if (h.Ready) await h.EvalAsync(js); } catch (Exception) { }
            // Báo cả khi gói rỗng.
            try { Pushed?.Invoke(); } catch (Exception) { }
        }

        private static string BuildJson()
        {
            var views = new Dictionary<string, object?>(StringComparer.Ordinal);
            var svc = PhaseService.Instance;
            // Only Views are built here. Sheet entries reach the viewers through their view keys,
            // not through this package.
            if (svc.HasProject && svc.Store.Settings.Views.Count > 0)
            {
                var master = svc.MasterProject(out var vm) ?? new GanttProject();
                var wins = svc.Windows(master);
                var idx = svc.BuildIndex(master, vm);
                var pal = PhaseFilters.Palette(svc.Store);
                foreach (var kv in svc.Store.Settings.Views)
                {
                    var win = wins.FirstOrDefault(x => x.Id == kv.Value.PhaseId);
                    if (win == null) continue;
                    var c = PhaseFilters.Classify(svc.Statuses(idx, win), PhaseFilters.Get(svc.Store, kv.Value.FilterId), svc.UnlinkedStatus(wins, win), pal);
                    // When unattached items are hidden, cs4 lists every classified id: shown,
                    // tinted and hidden. Otherwise the list is empty.
                    var shown = c.HideUnattached ? c.Shown.Concat(c.Tinted.Select(t => t.I)).Concat(c.Hidden).ToList()
                                                 : new List<int>();
                    // Tints are grouped by colour key, e.g. "1,0.5,0,0.8", formatted invariantly
                    // so that the keys do not depend on locale.
                    var tint = c.Tinted.GroupBy(t => string.Join(",", new[] { t.C.R, t.C.G, t.C.B, t.C.A }.Select(x => x.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture))))
                                       .ToDictionary(g => g.Key, g => g.Select(t => t.I).ToList());
                    views[kv.Key] = new { hide = c.Hidden, cs = c.HideUnattached, cs4 = shown, tint, label = win.Name };
                }
            }
            return JsonSerializer.Serialize(new { views });
        }
    }
}
