/*
 * Drives a per-tab Undo/Redo/Refresh/Dim toolbar. UndoOf maps tab content to an ITabUndo in one of
 * three ways. Content that implements it is used directly, the 3D viewer panel maps to the Undo3D
 * singleton, and any other content gets a CommandUndo adapter built by reflection over its
 * DataContext. BuildBar creates buttons that look up the target tab at click time, and Apply
 * resets their enabled state and tooltips whenever Changed fires. RaiseChanged merges
 * notifications from the 3D undo stack, CommandManager requery and button clicks into one delayed
 * Changed event on the UI thread.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using GalvoFen.Services;

namespace GalvoFen
{
    /// <summary>
    /// Undo / Redo cho TỪNG TAB (mỗi tab một lịch sử riêng, không dùng chung).
    /// Tab gốc 3D: Bim3dUndoService. Tab mặt bằng / chi tiết (MVVM): lệnh có sẵn UndoCommand / RedoCommand.
    /// </summary>
    internal sealed class CommandUndo : ITabUndo
    {
        // Một tab = một ViewModel, CommandUndo bọc chính ViewModel đó; tab đóng thì ViewModel bị hủy và
        // mục trong bảng tự bỏ, nên không giữ tham chiếu -> không rò bộ nhớ.
        private static readonly ConditionalWeakTable<object, CommandUndo> Cache =
            new ConditionalWeakTable<object, CommandUndo>();
        /// <summary>
        /// The wrapped DataContext is kept because History reflects over it again on each call.
        /// </summary>
        private readonly object _dc;
        private readonly ICommand _u, _r;
        private CommandUndo(object dc, ICommand u, ICommand r) { _dc = dc; _u = u; _r = r; }
        /// <summary>
        /// Returns the cached adapter for a DataContext when one exists. Otherwise it needs both
        /// UndoCommand and RedoCommand properties holding ICommand values. A null result is not
        /// cached, so reflection is retried on the next call.
        /// </summary>
        public static CommandUndo For(object dc)
        {
            if (Cache.TryGetValue(dc, out var hit)) return hit;
            try
            {
                var t = dc.GetType();
                var u = t.GetProperty("UndoCommand")?.GetValue(dc) as ICommand;
                if (u == null) return null;
                var r = t.GetProperty("RedoCommand")?.GetValue(dc) as ICommand;
                if (r == null) return null;
                var made = new CommandUndo(dc, u, r);
                Cache.AddOrUpdate(dc, made);
                return made;
            }
            catch (Exception) { }
            return null;
        }
        /// <summary>
        /// An exception from CanExecute counts as false, so a faulty command disables its button
        /// instead of crashing the toolbar refresh.
        /// </summary>
        private static bool Can(ICommand c, object p = null)
            { try { return c.CanExecute(p); } catch { return false; } }
        public bool CanUndo { get { return Can(_u); } }
        public bool CanRedo { get { return Can(_r); } }
        // Lệnh hoàn tác của ứng dụng này không có tên từng bước, nên để câu mặc định của nút.
        public string UndoTip { get { return null; } }
        public string RedoTip { get { return null; } }
        /// <summary>
        /// CanExecute is checked again at execution time because state may have changed since the
        /// buttons were last refreshed.
        /// </summary>
        public void Undo() { if (Can(_u)) _u.Execute(null); }
        public void Redo() { if (Can(_r)) _r.Execute(null); }
        /// <summary>
        /// Finds a parameterless history-builder method and a jump command, preferring
        /// JumpToUndoHistoryCommand over JumpToHistoryCommand. Any missing piece or error yields
        /// null, which ShowHistory reports as having no per-step history. Each entry's Label
        /// property supplies the text, or an empty string when absent.
        /// </summary>
        public IReadOnlyList<(string, Action)> History(bool undo)
        {
            try
            {
                var t = _dc.GetType();
                var mi = t.GetMethod(undo ? "BuildUndoOnlyHistoryEntries" : "BuildRedoOnlyHistoryEntries",
                                     Type.EmptyTypes);
                var jump = (t.GetProperty("JumpToUndoHistoryCommand")
                            ?? t.GetProperty("JumpToHistoryCommand"))?.GetValue(_dc) as ICommand;
                if (mi == null || jump == null) return null;
                if (!(mi.Invoke(_dc, null) is System.Collections.IEnumerable en)) return null;
                var list = new List<(string, Action)>();
                foreach (var e in en)
                {
                    if (e == null) continue;
                    object item = e;
                    var label = item.GetType().GetProperty("Label")?.GetValue(item) as string ?? "";
                    // Each action passes its own entry as the jump command's parameter and
                    // rechecks CanExecute with that entry at click time.
                    list.Add((label, () => { if (Can(jump, item)) jump.Execute(item); }));
                }
                return list;
            }
            catch (Exception) { return null; }
        }
    }

    internal static class TabCommands
    {
        internal const string TileGeo = "F0 M21.75,2.25 2.25,2.25 2.25,21.75 21.75,21.75ZM15.6,8.4 15.6,3.75 20.25,3.75 20.25,8.4ZM9.6,8.4 9.6,3.75 14.4,3.75 14.4,8.4ZM8.4,8.4 3.75,8.4 3.75,3.75 8.4,3.75ZM8.4,9.6 8.4,14.4 3.75,14.4 3.75,9.6ZM8.4,20.25 3.75,20.25 3.75,15.6 8.4,15.6ZM9.6,15.6 14.4,15.6 14.4,20.25 9.6,20.25ZM9.6,9.6 14.4,9.6 14.4,14.4 9.6,14.4ZM20.25,9.6 20.25,14.4 15.6,14.4 15.6,9.6ZM15.6,20.25 15.6,15.6 20.25,15.6 20.25,20.25Z";
        internal const string RefreshTip = "Refresh: dựng lại mặt bằng, mặt cắt, chi tiết theo mô hình 3D hiện tại (nét cắt, nét bên dưới, hình chiếu).";
        internal const string DimTip = "Dim (DI): kích thước thẳng, xiên ở mặt bằng, mặt cắt, chi tiết. Loại kích thước khác: nút kích thước ở nhóm Annotate.";
        internal const string TileTip = "Tile (WT): xếp 3D View và các mặt bằng, bản vẽ đang mở cạnh nhau. Khung đang làm việc là khung thật, khung khác là ảnh tự cập nhật. Bấm lại để thôi xếp.";
        /// <summary>
        /// Raised once after a burst of RaiseChanged calls; each visible button bar subscribes
        /// while loaded.
        /// </summary>
        public static event Action Changed;

        /// <summary>Báo các nút Undo/Redo tính lại trạng thái.</summary>
        public static void RaiseChanged()
        {
            try
            {
                var d = Application.Current?.Dispatcher;
                if (d == null) return;
                // Calls from other threads are re-posted to the UI thread, because the timer and
                // buttons belong to the dispatcher.
                if (!d.CheckAccess()) { d.BeginInvoke(new Action(RaiseChanged)); return; }
                // The first call also wires up the change sources.
                Hook();
                // Nhiều tab đổi cùng lúc (khi mở, dựng, sửa) thì chỉ trả lời một lần ~60 ms sau cùng,
                // nút Undo không bị bật tắt liên tiếp.
                if (_timer == null)
                {
                    _timer = new System.Windows.Threading.DispatcherTimer(
                        System.Windows.Threading.DispatcherPriority.Background)
                    { Interval = TimeSpan.FromMilliseconds(60) };
                    // The tick stops the timer so Changed fires once per burst, and subscriber
                    // exceptions are swallowed.
                    _timer.Tick += (_, __) => { _timer.Stop(); try { Changed?.Invoke(); } catch (Exception) { } };
                }
                // Restarting resets the 60 ms window: calls at 0, 30 and 50 ms produce a single
                // Changed at about 110 ms.
                _timer.Stop(); _timer.Start();
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Kept in a static field because CommandManager.RequerySuggested holds its handlers only
        /// weakly, and an unreferenced lambda could be collected.
        /// </summary>
        private static readonly EventHandler Requery = (_, __) => RaiseChanged();
        private static System.Windows.Threading.DispatcherTimer _timer;
        private static bool _hooked;
        /// <summary>
        /// Runs once. The flag is set before subscribing, so a failed subscription is not retried,
        /// and the handlers are never removed.
        /// </summary>
        internal static void Hook()
        {
            if (_hooked) return;
            _hooked = true;
            try { Bim3dUndoService.Instance.StackChanged += RaiseChanged; } catch { }
            try { CommandManager.RequerySuggested += Requery; } catch { }
        }
        /// <summary>
        /// Order matters: an own ITabUndo implementation is checked first, then the 3D panel, then
        /// the DataContext commands. Null means the tab has no undo.
        /// </summary>
        public static ITabUndo UndoOf(object content)
        {
            if (content is ITabUndo t) return t;
            if (content is GalvoFen.Views.IfcViewerPanel) return Undo3D.Instance;
            if (content is FrameworkElement fe && fe.DataContext != null) return CommandUndo.For(fe.DataContext);
            return null;
        }
        public static ITabViewCmds CmdsOf(object content)
        {
            return content as ITabViewCmds;
        }

        /// <summary>Hình từ chuỗi mô tả, trả null khi lỗi.</summary>
        internal static Geometry Geo(string path)
        {
            // The parsed geometry is frozen when possible. Invalid markup returns null, leaving
            // the button's Tag empty.
            try { var g = Geometry.Parse(path); if (g.CanFreeze) g.Freeze(); return g; }
            catch (Exception) { return null; }
        }
        /// <summary>
        /// Caps the number of steps listed in the history menu.
        /// </summary>
        private const int HistMax = 40;

        /// <summary>
        /// Any button argument may be null; Refresh and Dim are null when the bar was built without
        /// view commands.
        /// </summary>
        internal static void Apply(Button undo, Button undoHist, Button redo, Button redoHist,
                                   Button refresh, Button dim, object c)
        {
            var t = UndoOf(c);
            // The tab's own tip is preferred. When no tab undo exists, the tooltip adds a line
            // saying so, which disabled buttons still show.
            if (undo != null) { undo.IsEnabled = t != null && t.CanUndo; undo.ToolTip = (t != null ? (t.UndoTip ?? "Hoàn tác (Ctrl+Z)") : "Hoàn tác (Ctrl+Z)\n\nTab đang mở không có hoàn tác."); }
            if (redo != null) { redo.IsEnabled = t != null && t.CanRedo; redo.ToolTip = (t != null ? (t.RedoTip ?? "Làm lại (Ctrl+Y)") : "Làm lại (Ctrl+Y)\n\nTab đang mở không có làm lại."); }
            if (undoHist != null) undoHist.IsEnabled = t != null && t.CanUndo;
            if (redoHist != null) redoHist.IsEnabled = t != null && t.CanRedo;
            var cm = CmdsOf(c);
            if (refresh != null)
            { refresh.IsEnabled = cm != null && cm.CanRefresh;
              // The extra line tells apart a tab that has no such command from one where the
              // command exists but cannot run yet.
              refresh.ToolTip = RefreshTip + (cm == null ? "\n\nDùng ở mặt bằng, mặt cắt, chi tiết, bản vẽ." : cm.CanRefresh ? "" : "\n\nChưa dùng được lúc này."); }
            if (dim != null)
            { dim.IsEnabled = cm != null && cm.CanDim;
              dim.ToolTip = DimTip + (cm == null ? "\n\nDùng ở mặt bằng, mặt cắt, chi tiết." : cm.CanDim ? "" : "\n\nChưa dùng được lúc này."); }
        }
        /// <summary>
        /// Builds a fresh menu on every open, and uses disabled items as plain notes.
        /// </summary>
        internal static void ShowHistory(FrameworkElement anchor, object c, bool undo)
        {
            var menu = new ContextMenu { PlacementTarget = anchor, Placement = PlacementMode.Bottom };
            // Dùng kiểu menu chung BeltarixContextMenu nếu tìm thấy.
            object cmRes = anchor.TryFindResource("BeltarixContextMenu");
            if (cmRes == null) cmRes = Application.Current?.TryFindResource("BeltarixContextMenu");
            if (cmRes is Style cmStyle) menu.Style = cmStyle;
            void Note(string t) { menu.Items.Add(new MenuItem { Header = t, IsEnabled = false }); }
            var ut = UndoOf(c);
            IReadOnlyList<(string Text, Action Jump)> entries = null;
            // An exception from History is treated like a null result, meaning no per-step
            // history.
            try { entries = ut?.History(undo); } catch (Exception) { }
            // One note is chosen from three cases: no undo provider at all, a provider without
            // step history, or an empty history.
            if (ut == null) Note("Tab đang mở không có hoàn tác.");
            else if (entries == null) Note("Tab đang mở chưa có lịch sử từng bước: bấm " + (undo ? "Undo" : "Redo") + " nhiều lần.");
            else if (entries.Count == 0) Note(undo ? "Chưa có thao tác nào để hoàn tác." : "Chưa có thao tác nào để làm lại.");
            else
            {
                Note(undo ? "HOÀN TÁC TỚI BƯỚC (mới nhất trên cùng)" : "LÀM LẠI TỚI BƯỚC (gần nhất trên cùng)");
                // For example, 55 entries show as 40 numbered items, followed by a note about 15
                // older steps.
                int shown = Math.Min(HistMax, entries.Count);
                for (int i = 0; i < shown; i++)
                {
                    var (text, jump) = entries[i];
                    var mi = new MenuItem
                    {
                        Header = (i + 1) + ". " + (string.IsNullOrWhiteSpace(text) ? "Bước sửa" : text),
                    };
                    // After jumping, RaiseChanged refreshes every bar, because the undo state has
                    // changed.
                    mi.Click += (_, __) => { try { jump(); } catch (Exception) { } RaiseChanged(); };
                    menu.Items.Add(mi);
                }
                if (entries.Count > shown) Note("Còn " + (entries.Count - shown) + " bước cũ hơn.");
            }
            // Opened directly under the anchor button, with no right-click needed.
            menu.IsOpen = true;
        }
        /// <summary>Hàng nút Undo/Redo (và Refresh/Dim) cho MỘT tab. target trả về tab đang hiện ở cùng cột, để nhiều tab dùng chung hàng nút mà lệnh vẫn đúng tab đang mở.</summary>
        internal static FrameworkElement BuildBar(Func<object> target, bool viewCmds = true)
        {
            var sp = new StackPanel { Orientation = Orientation.Horizontal };

            // Each click calls target() again, so a bar shared by several tabs acts on whichever
            // tab is showing. The geometry is stored in Tag. Narrow buttons (under 20) get smaller
            // padding and font.
            Button Btn(Geometry g, double w, Action<object, Button> run)
            {
                var b = new Button { Width = w, Tag = g };
                if (Application.Current?.TryFindResource("BeltarixButton") is Style s) b.Style = s;
                if (w < 20) { b.Padding = new Thickness(3, 9, 0, 0); b.FontSize = 9; }
                // Nút bị tắt vẫn hiện tooltip.
                ToolTipService.SetShowOnDisabled(b, true);
                // Buttons are refreshed after every click, even when the action threw.
                b.Click += (_, __) => { try { run(target(), b); } catch (Exception) { } RaiseChanged(); };
                sp.Children.Add(b);
                return b;
            }
            var bu = Btn(ResGeo("GeoBackward"), 30, (c, _) => UndoOf(c)?.Undo());
            var buh = Btn(ResGeo("GeoDown"), 15, (c, b) => ShowHistory(b, c, true));
            var br = Btn(ResGeo("GeoForward"), 30, (c, _) => UndoOf(c)?.Redo());
            var brh = Btn(ResGeo("GeoDown"), 15, (c, b) => ShowHistory(b, c, false));
            buh.ToolTip = "Lịch sử hoàn tác: bấm 1 bước để hoàn tác tới đó";
            brh.ToolTip = "Lịch sử làm lại: bấm 1 bước để làm lại tới đó";
            // Hai lệnh riêng cho mặt bằng / mặt cắt / chi tiết / bản vẽ, chỉ thêm khi viewCmds = true.
            Button bf = null, bd = null;
            if (viewCmds)
            {
                bf = Btn(ResGeo("GeoRefresh"), 30, (c, _) => CmdsOf(c)?.RunRefresh());
                bd = Btn(Geo("F1 M10.03,4.5 9.85,4.8 10.15,4.73 10.48,6.17 10.18,6.24 19.31,11.94 20.05,10.76 21.16,11.46 20.98,11.75 21.27,11.68 21.61,13.12 21.23,13.21 20.56,14.27 19.73,13.75 16.38,19.11 15.27,18.41 18.06,13.94 17.76,14.01 17.43,12.57 17.73,12.5 8.6,6.8 5.25,12.15 4.14,11.46 6.94,6.99 6.64,7.06 6.31,5.62 6.69,5.53 7.35,4.47 8.18,4.99 8.92,3.81ZM14.91,21.77 2.4,13.94 3.44,12.27 15.96,20.1Z"),
                         30, (c, _) => CmdsOf(c)?.RunDim());
            }
            // Tính lại trạng thái nút mỗi khi có báo đổi, chỉ trong lúc hàng nút đang hiện.
            Action h = () => { try { Apply(bu, buh, br, brh, bf, bd, target()); } catch (Exception) { } };
            // The handler is removed before it is added, so repeated Loaded events do not
            // subscribe twice. Calling h right away gives correct state without waiting for a
            // change.
            sp.Loaded += (_, __) => { Changed -= h; Changed += h; Hook(); h(); };
            // Detaching on Unloaded stops the static event from keeping a hidden bar alive and
            // updating it.
            sp.Unloaded += (_, __) => { Changed -= h; };

            var border = new Border { Child = sp, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 0, 0) };
            if (Application.Current?.TryFindResource("BeltarixBorderTool") is Style sBorder) border.Style = sBorder;
            return border;
        }
        /// <summary>Geometry từ app.xaml, cùng kiểu với các nút toolbar khác.</summary>
        internal static Geometry ResGeo(string key) => Application.Current?.TryFindResource(key) as Geometry;
    }
}
