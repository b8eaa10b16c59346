/*
 * Exports a sheet tab to PDF, tiles plan views beside the 3D view, refreshes tab thumbnails, and
 * manages elevation and section views. Nearly every path calls window.bim4d.planMode functions in
 * the shared 3D page through CallAsync and reads the JSON envelope that Result returns. The PDF
 * export has the page draw the paper frame, can set a 4D schedule date first, prints with WebView2
 * PrintToPdfAsync, and then restores the page. Thumbnail requests go through one DispatcherTimer
 * and the _thumbBusy/_thumbAgain flags, so only one refresh batch runs at a time. Static flags
 * such as _printing, _tileHooked, _dockHooked, _elevAutoDone and _elevAutoBusy coordinate these
 * paths, and thumbnails are skipped while _printing is set.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading.Tasks;
using System.Security.Cryptography;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using GalvoFen.Icons;
using GalvoFen.Panels;
using GalvoFen.ViewModels;
using GalvoFen.Views;
using GalvoFen.Anim4D;

namespace GalvoFen.Plan
{
    public static partial class PlanViewService
    {
        // ================================================================
        // PDF từ TAB bản vẽ (một thao tác)
        // Tờ giấy dựng ngay trong trang 3D rồi PrintToPdfAsync xuất thẳng tờ.
        // ================================================================
        internal static async Task ExportSheetPdfAsync(PlanViewTabUC uc)
        {
            // Returns early while an export is already running, so two exports never share the 3D
            // page at once.
            if (uc == null || !uc.Def.IsSheet || _printing) return;
            // Chỉ xuất từ tab bản vẽ đang giữ khung 3D.
            if (!ReferenceEquals(_holder, uc))
            {
                // The sheet frame is built inside the page the holder tab shows, so only the tab
                // that currently holds the 3D viewer can export.
                BTMessage.Show("Mở tab bản vẽ này rồi xuất PDF.", MessageInfo.Information, MessageButtons.OK, "Bản vẽ");
                return;
            }
            var core = Core;
            if (core == null) return;

            // Each invalid file-name character becomes '_' and the result is trimmed, so "A/B "
            // becomes "A_B". A null Display or an empty result falls back to "BanVe".
            var safe = new string((uc.Def.Display ?? "BanVe").Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray()).Trim();
            var dlg = new SaveFileDialog
            {
                Filter = "PDF (*.pdf)|*.pdf",
                FileName = (safe.Length > 0 ? safe : "BanVe") + ".pdf",
                Title = "Xuất bản vẽ ra PDF"
            };
            // A cancelled or closed dialog (false or null) leaves before any state is touched.
            if (dlg.ShowDialog(Window.GetWindow(uc)) != true) return;

            // Set before the first await so that RefreshThumbsAsync and a second export see it.
            // The finally block clears it on every exit path.
            _printing = true;
            // Holds a 4D session that finally must end. It stays null when no sheet date applies,
            // and it is set back to null when BeginAsync fails, so finally never ends a session
            // that never began.
            Anim4D.SitePlan4D phase = null; // tiến độ 4D đặt tạm, phục hồi khi xong
            try
            {
                uc.ShowBusy("Đang dựng bản vẽ để xuất PDF...");
                // Tờ theo giai đoạn: áp giai đoạn trước khi dựng khung giấy. Lỗi thì vẫn xuất tiếp.
                bool phased = false;
                // A failed phase preparation is only traced. The export goes on with phased false
                // and then asks sheetSite for the sheet's date.
                try { phased = await PrepareSheetPhaseForPrintAsync(uc); }
                catch (Exception phex) { Trace("Áp giai đoạn của tờ trước khi xuất PDF lỗi: " + phex.Message); }

                // Ngày tiến độ của tờ (nếu có).
                var env = phased ? null
                    : Result(await CallAsync("window.bim4d.planMode.sheetSite("
                        + JsonSerializer.Serialize(ProjectKey())
                        + "," + JsonSerializer.Serialize(uc.Def.SheetId) + ")", 20000));
                // day is read only from an object envelope with a string "day" property. In every
                // other case, including phased (env null), it is "", the parse below fails and the
                // 4D step is skipped.
                var day = env is { ValueKind: JsonValueKind.Object } e && e.TryGetProperty("day", out var d)
                          && d.ValueKind == JsonValueKind.String ? d.GetString() ?? "" : "";
                // Only the exact yyyy-MM-dd form is parsed, with the invariant culture.
                if (DateTime.TryParseExact(day, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.None, out var sheetDay))
                {
                    uc.ShowBusy("Đang đặt tiến độ 4D ngày " + sheetDay.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture) + "...");
                    phase = new SitePlan4D();
                    // If BeginAsync fails, its Problem text is shown and the method returns.
                    // finally still hides the busy overlay and calls sheetPrintDone.
                    if (!await phase.BeginAsync(true))
                    {
                        BTMessage.Show(phase.Problem ?? "Không đặt được ngày tiến độ của bản vẽ.", MessageInfo.Information, MessageButtons.OK, "Bản vẽ");
                        phase = null;
                        return;
                    }
                    // The date is applied first and sheetRefresh runs after it, so the page has
                    // redrawn with the schedule state before sheetPrint builds the frame.
                    await phase.ApplyAsync("date", sheetDay);
                    await CallAsync("window.bim4d.planMode.sheetRefresh()", 20000); // vẽ lại theo ngày của tiến độ
                    uc.ShowBusy("Đang dựng bản vẽ để xuất PDF...");
                }
                // Dựng khung giấy trong trang 3D chính — chỉ hiện tờ.
                var spec = Result(await CallAsync("window.bim4d.planMode.sheetPrint("
                    + JsonSerializer.Serialize(uc.Def.SheetId) + ")", 300000));
                // Anything other than an object with "ok" set to JSON true aborts. The page's
                // "reason" is shown when present, otherwise a default message.
                if (spec is null || !spec.Value.TryGetProperty("ok", out var ok) || ok.ValueKind != JsonValueKind.True)
                {
                    var reason = spec is { } s && s.TryGetProperty("reason", out var rr) ? rr.GetString() : "Trang chưa dựng được bản vẽ.";
                    BTMessage.Show("Không xuất được PDF.\n" + reason, MessageInfo.Information, MessageButtons.OK, "Bản vẽ");
                    return;
                }

                // Khung giấy khớp đúng kích thước tờ (milimet) — xuất thẳng, không ép tỉ lệ.
                double paperW = spec.Value.TryGetProperty("w", out var wv) ? wv.GetDouble() : 420;
                // Paper size is in millimetres from the spec. It defaults to 420 × 297 when "w" or
                // "h" is missing.
                double paperH = spec.Value.TryGetProperty("h", out var hv) ? hv.GetDouble() : 297;

                var ps = core.Environment.CreatePrintSettings();
                // Portrait is fixed because width and height already carry the orientation. A
                // landscape sheet arrives with w greater than h.
                ps.Orientation = CoreWebView2PrintOrientation.Portrait; // khung đã gồm cả trang, không để Chromium lật
                // WebView2 page sizes are in inches, hence mm / 25.4. For example, 420 mm gives
                // about 16.54 in and 297 mm about 11.69 in.
                ps.PageWidth = paperW / 25.4;
                ps.PageHeight = paperH / 25.4;
                // Zero margins and, below, a scale of 1.0 make the frame map one-to-one onto the
                // PDF page.
                ps.MarginTop = ps.MarginBottom = ps.MarginLeft = ps.MarginRight = 0;
                ps.ShouldPrintBackgrounds = true;
                ps.ShouldPrintHeaderAndFooter = false;
                ps.ScaleFactor = 1.0;

                // A false result means the file could not be written. Exceptions go to the catch
                // below.
                bool ok2 = await core.PrintToPdfAsync(dlg.FileName, ps);
                if (ok2)
                {
                    if (BTMessage.Confirm("Đã xuất PDF:\n" + dlg.FileName + "\n\nMở file?", "Bản vẽ", type: MessageInfo.Information))
                    {
                        // Opens the PDF through the shell. A failure to launch is ignored.
                        try { Process.Start(new ProcessStartInfo(dlg.FileName) { UseShellExecute = true }); } catch { }
                    }
                }
                else BTMessage.Show("Không ghi được file PDF (file đang mở ở chương trình khác?).", MessageInfo.Information, MessageButtons.OK, "Bản vẽ");
            }
            catch (Exception ex)
            {
                // The logging call is wrapped so that a failing log cannot hide the message to the
                // user.
                try { App.WriteErrorLog("PlanViewService.ExportSheetPdfAsync", ex); } catch { }
                BTMessage.Show("Xuất PDF lỗi: " + ex.Message, MessageInfo.Information, MessageButtons.OK, "Bản vẽ");
            }
            finally
            {
                // Runs after every return inside try, including the early ones. It clears the
                // flag, hides the overlay, has the page drop the frame without awaiting, and then
                // ends any 4D session.
                _printing = false;
                uc.ShowBusy(null);
                // Not awaited, so the export finishes without waiting for the page to clear the
                // frame.
                _ = CallAsync("window.bim4d.planMode.sheetPrintDone()", 20000);
                if (phase != null)
                {
                    try
                    {
                        // EndAsync ends the temporary 4D session and the page is redrawn after it.
                        // Exceptions are swallowed so finally always completes.
                        await phase.EndAsync();
                        _ = CallAsync("window.bim4d.planMode.sheetRefresh()", 20000); // vẽ lại
                    }
                    catch (Exception) { }
                }
            }
        }

        // ---------------- Xếp khung plan ⇄ 3D ----------------

        internal static void ToggleTile()
        {
            // Does nothing when there is no editor panel.
            var ep = Editor(); if (ep == null) return;
            // Hooks the panel once so that later tile changes also schedule a thumbnail refresh.
            HookTile(ep);
            // The tiled state is captured before toggling, so the trace can tell turning off apart
            // from failing to turn on.
            bool wasTiled = ep.IsTiled;
            bool on = ep.ToggleTile();
            Trace("Xếp khung " + (wasTiled ? "tắt" : on ? "bật" : "không được") + " | " + ep.TileInfo);
            // A message appears only when tiling was requested and did not happen. It says no plan
            // or sheet tab is open when no editor tab holds a PlanViewTabUC, and otherwise says
            // the tabs must sit in the main window.
            if (!wasTiled && !on)
                BTMessage.Show((MainVM.Instance?.EditorTabs.Count(t => t.CustomContent is PlanViewTabUC) ?? 0) == 0
                    ? "Mở ít nhất 1 mặt bằng hoặc bản vẽ để xếp cạnh 3D View."
                    : "Chưa xếp được khung. Các tab 3D View, mặt bằng, bản vẽ cần nằm trong cửa sổ chính (không ở cửa sổ nổi).",
                    MessageInfo.Information, MessageButtons.OK, "Xếp khung");
            // Thumbnails are refreshed after the layout changes.
            ScheduleThumbs(400);
        }

        private static void HookTile(EditorPanel ep)
        {
            // Guarded by _tileHooked, so the handler is attached only to the first EditorPanel
            // passed in.
            if (_tileHooked) return;
            _tileHooked = true;
            ep.TileChanged += _ => ScheduleThumbs(500);
        }

        // Gom nhiều yêu cầu chụp lại ảnh thu nhỏ thành một đợt (khi kéo đổi cỡ khung).
        internal static void ScheduleThumbs(int ms) // gom: nhiều yêu cầu -> 1 đợt
        {
            try
            {
                // The timer is created once, lazily, at Background priority. Its Tick stops it
                // first, so each schedule fires at most once.
                if (_thumbTimer == null)
                {
                    _thumbTimer = new DispatcherTimer(DispatcherPriority.Background);
                    _thumbTimer.Tick += async (_, __) => { _thumbTimer.Stop(); await RefreshThumbsAsync(); };
                }
                // Restarting the timer pushes the deadline back. Calls at 0, 100 and 200 ms with
                // 400 ms give one refresh at about 600 ms. The interval is never below 50 ms.
                _thumbTimer.Stop();
                _thumbTimer.Interval = TimeSpan.FromMilliseconds(Math.Max(50, ms));
                _thumbTimer.Start();
            }
            catch { }
        }

        private static async Task RefreshThumbsAsync()
        {
            // If a batch is running, the request is only recorded, and finally schedules a new
            // batch 400 ms later.
            if (_thumbBusy) { _thumbAgain = true; return; } // đợt đang chạy -> đợt mới theo ngay sau khi xong
            // Skipped without a core or while printing, because the page is then showing the sheet
            // frame.
            if (Core == null || _printing) return;
            _thumbBusy = true;
            try
            {
                // ToList copies the tabs, so tabs closing during the awaits cannot break the loop.
                foreach (var uc in _tabs.Values.ToList())
                {
                    // Tờ giấy không chụp ảnh thu nhỏ.
                    if (uc.IsClosed || uc.HoldsViewer || !uc.IsShowing || uc.Def.IsSheet) continue;
                    var sz = uc.ThumbSize;
                    // After the await the tab is checked again, because it may have closed or
                    // taken the viewer in the meantime.
                    var img = await ThumbAsync(uc.Def.Key, sz);
                    if (img != null && !uc.IsClosed && !uc.HoldsViewer) uc.SetThumb(img);
                }
                // Khung 3D đang cho mượn màn hình.
                var p = IfcViewerPanel.Current;
                // When the 3D viewer is lent to another host, its panel gets a thumbnail rendered
                // under the key "3d".
                if (p != null && p.IsViewerLent && p.IsVisible)
                {
                    var img = await ThumbAsync("3d", p.LentSize);
                    if (img != null && p.IsViewerLent) p.SetLentThumb(img);
                }
            }
            catch (Exception) { }
            finally
            {
                // Always reset, even after an exception. One pending request then triggers exactly
                // one follow-up batch.
                _thumbBusy = false;
                if (_thumbAgain) { _thumbAgain = false; ScheduleThumbs(400); }
            }
        }

        private static async Task<ImageSource> ThumbAsync(string key, Size size)
        {
            // vẽ trang ở đúng kích thước khung, trần 2000×1400
            int w = (int)Math.Clamp(size.Width, 40, 2000), hgt = (int)Math.Clamp(size.Height, 40, 1400);
            // Frames under 20 px in either direction get no image. Sizes from 20 to 40 are sent as
            // 40.
            if (size.Width < 20 || size.Height < 20) return null;
            var env = Result(await CallAsync("window.bim4d.planMode.thumb("
                + JsonSerializer.Serialize(key) + "," + w + "," + hgt + "," + JsonSerializer.Serialize(ProjectKey()) + ")", 60000));
            // Only a string reply is treated as an image data URL. Anything else yields null.
            if (env is { ValueKind: JsonValueKind.String } e) return DataUrlToImage(e.GetString());
            return null;
        }

        private static ImageSource DataUrlToImage(string url)
        {
            if (string.IsNullOrEmpty(url)) return null;
            // The base64 payload is the text after the first comma. Without a comma there is no
            // image.
            var i = url.IndexOf(",", StringComparison.Ordinal);
            if (i < 0) return null;
            // Bad base64 or undecodable image bytes yield null instead of throwing.
            try { return BytesToImage(Convert.FromBase64String(url.Substring(i + 1))); }
            catch { return null; }
        }

        private static ImageSource BytesToImage(byte[] bytes)
        {
            using var ms = new MemoryStream(bytes);
            var bi = new BitmapImage();
            bi.BeginInit();
            // OnLoad reads the whole stream during EndInit, so disposing the stream at the end of
            // the method is fine. Freeze lets the image cross threads.
            bi.CacheOption = BitmapCacheOption.OnLoad;
            bi.StreamSource = ms;
            bi.EndInit();
            bi.Freeze();
            return bi;
        }

        // Chụp khung 3D (khi đang xếp khung) làm ảnh nền cho tab; không chờ kết quả.
        private static void CaptureInto(PlanViewTabUC h)
        {
            var viewer = Viewer;
            // Capturing only makes sense while the panes are tiled, because only then is the 3D
            // viewer on screen next to the tab.
            if (Editor()?.IsTiled != true) return;
            // Needs a ready, visible viewer at least 20 px wide.
            if (viewer?.CoreWebView2 == null || viewer.ActualWidth < 20
                || viewer.Visibility != Visibility.Visible || !viewer.IsVisible) return;
            var core = viewer.CoreWebView2;
            // Not in a using block: the stream must outlive this method until the capture
            // completes, and the continuation disposes it.
            var ms = new MemoryStream();
            // The continuation runs on the caller's synchronization context. A faulted capture is
            // dropped silently.
            _ = core.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Jpeg, ms).ContinueWith(t =>
            {
                try
                {
                    if (t.IsFaulted) return;
                    var img = BytesToImage(ms.ToArray());
                    Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        // Checked again on the dispatcher, since the tab may have closed or taken
                        // the viewer before the image arrived.
                        if (!h.IsClosed && !h.HoldsViewer && img != null) h.SetThumb(img);
                    }));
                }
                catch { }
                finally { ms.Dispose(); }
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        // ---------------- Kéo khung dock: chụp ảnh tạm trong lúc kéo ----------------

        private static void HookDock()
        {
            // Runs once. _dockHooked is also set when no dock manager or matching events are
            // found, so the reflection lookup is not retried.
            if (_dockHooked) return;
            try
            {
                var mw = MainWindow.Instance;
                if (mw == null) return;
                // Reads MainWindow's private _dockManager field by reflection. Handlers are added
                // only when both DragStarted and DragEnded are of type Action.
                var fld = typeof(MainWindow).GetField("_dockManager", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                var dm = fld?.GetValue(mw);
                if (dm == null) return;
                var evStart = dm.GetType().GetEvent("DragStarted");
                var evEnd = dm.GetType().GetEvent("DragEnded");
                if (evStart?.EventHandlerType == typeof(Action) && evEnd?.EventHandlerType == typeof(Action))
                {
                    evStart.AddEventHandler(dm, new Action(() =>
                    {
                        // On drag start, the viewer holder and every visible live-view tab other
                        // than it begin a snapshot.
                        var h = _holder;
                        if (h != null && h.IsVisible) h.BeginDragSnapshotAsync();
                        foreach (var lv in LiveViewService.Hosts)
                            if (lv.Tab.IsVisible && !ReferenceEquals(lv.Tab, h)) lv.Tab.BeginDragSnapshotAsync();
                    }));
                    evEnd.AddEventHandler(dm, new Action(() =>
                    {
                        // On drag end, every live-view tab ends its snapshot, whether it is
                        // visible or not.
                        _holder?.EndDragSnapshot();
                        foreach (var lv in LiveViewService.Hosts) lv.Tab.EndDragSnapshot();
                    }));
                }
                _dockHooked = true;
            }
            catch (Exception) { _dockHooked = true; /* không có: cứ thôi */ }
        }

        /// <summary>
        /// True only for a non-empty key that is in the elevation key set.
        /// </summary>
        internal static bool IsElevKey(string key) => !string.IsNullOrEmpty(key) && _elevKeys.Contains(key);

        // Tra view mặt cắt hoặc mặt đứng theo key (mặt cắt trước).
        internal static PlanViewDef SecOrElev(string key) =>
            Sections.FirstOrDefault(p => p.Key == key) ?? Elevations.FirstOrDefault(p => p.Key == key);

        // Xoá danh sách mặt đứng; lần tự tạo sẽ chạy lại.
        private static void ResetElevations()
        {
            Elevations.Clear();
            _elevKeys.Clear();
            _elevSig = "\u0001";
            // Clearing the done flag lets ElevAutoTick try automatic creation again.
            _elevAutoDone = false;
        }

        /// <summary>
        /// async void, so every exception is caught inside. It runs only once sections are loaded,
        /// no other run is active and no run has finished yet.
        /// </summary>
        private static async void ElevAutoTick()
        {
            if (_elevAutoDone || _elevAutoBusy || !_sectionsLoaded || Core == null) return;
            _elevAutoBusy = true;
            // The project key is captured before the await, so a reply that arrives after a
            // project switch is discarded.
            var pk = ProjectKey();
            try
            {
                // Evaluates to null when elevAuto is absent. That reply is not an object, so the
                // tick returns with done still false and a later tick retries.
                var r = Result(await CallAsync("window.bim4d && window.bim4d.planMode && window.bim4d.planMode.elevAuto ? "
                    + "window.bim4d.planMode.elevAuto(" + JsonSerializer.Serialize(pk) + ", false) : null", 90000));
                if (pk != ProjectKey() || _elevAutoDone) return; // dự án đã đổi / đã xong do nguồn khác
                if (r is not { ValueKind: JsonValueKind.Object } d) return;
                // An error string ends automatic creation for good (done true) and is traced.
                if (d.TryGetProperty("err", out var er) && er.ValueKind == JsonValueKind.String)
                {
                    _elevAutoDone = true;
                    Trace("Mặt đứng tự tạo: " + er.GetString());
                    return;
                }
                // A reply without done true, such as a wait, leaves done false for a later tick.
                if (!d.TryGetProperty("done", out var dn) || dn.ValueKind != JsonValueKind.True) return; // wait: chờ vòng sau
                _elevAutoDone = true;
                if (d.TryGetProperty("list", out var lst) && lst.ValueKind == JsonValueKind.Array) ApplySectionList(lst);
                int made = d.TryGetProperty("made", out var mk) && mk.ValueKind == JsonValueKind.Number ? mk.GetInt32() : 0;
                if (made > 0) Trace("Mặt đứng: tự tạo " + made + " mặt đứng theo Bắc dự án");
            }
            catch (Exception) { }
            finally { _elevAutoBusy = false; }
        }

        // Dựng lại toàn bộ mặt đứng tự tạo theo yêu cầu người dùng.
        public static async Task<(int made, int moved, string error)> RecreateElevationsAsync()
        {
            // Unlike the tick, this passes true as elevAuto's second argument and reports each
            // failure back to the caller as text.
            EnsureWatching();
            if (Core == null) return (0, 0, "Vùng 3D chưa sẵn sàng. Mở tab 3D View rồi thử lại.");
            HookMessages();
            var r = Result(await CallAsync("window.bim4d && window.bim4d.planMode && window.bim4d.planMode.elevAuto ? "
                + "window.bim4d.planMode.elevAuto(" + JsonSerializer.Serialize(ProjectKey()) + ", true) : null", 90000));
            if (r is not { ValueKind: JsonValueKind.Object } d)
                return (0, 0, "Không tạo được mặt đứng. Hãy đợi mô hình nạp xong rồi thử lại.");
            if (d.TryGetProperty("err", out var er) && er.ValueKind == JsonValueKind.String)
                return (0, 0, er.GetString());
            // A "busy" wait and any other wait produce different user messages. Neither marks
            // elevations as done.
            if (d.TryGetProperty("wait", out var wt) && wt.ValueKind == JsonValueKind.String)
                return (0, 0, wt.GetString() == "busy" ? "Đang tạo mặt đứng, thử lại sau giây lát."
                    : "Mô hình chưa nạp xong. Đợi mô hình hiện đủ trong 3D View rồi thử lại.");
            // Marks automatic creation done, so later ticks do not call elevAuto again.
            _elevAutoDone = true;
            if (d.TryGetProperty("list", out var lst) && lst.ValueKind == JsonValueKind.Array) ApplySectionList(lst);
            int made = d.TryGetProperty("made", out var mk) && mk.ValueKind == JsonValueKind.Number ? mk.GetInt32() : 0;
            int moved = d.TryGetProperty("moved", out var mv) && mv.ValueKind == JsonValueKind.Number ? mv.GetInt32() : 0;
            Trace("Mặt đứng: tạo lại (tạo " + made + ", đặt lại " + moved + ")");
            // The sheets are reloaded after elevations change.
            _sheetsSig = "\u0001"; // buộc nạp lại danh mục tờ
            await RefreshSheetsAsync();
            return (made, moved, null);
        }

        // Xóa mặt cắt cùng các view con và callout của nó.
        public static async Task<(bool moved, string note)> DeleteSectionAsync(PlanViewDef def)
        {
            // Non-section views are rejected with no message.
            if (def == null || !def.IsSection) return (false, null);
            if (Core == null) return (false, "Vùng 3D chưa sẵn sàng. Mở tab 3D View rồi thử lại.");
            HookMessages();
            // Xóa = mặt cắt + view con + callout; đóng các tab đang mở của chúng.
            var group = new HashSet<string>(StringComparer.Ordinal) { def.Key };
            // The group is the section key, every child view whose root is it, and every callout
            // whose parent's root is it.
            foreach (var c in Children) if (RootOf(c.Key) == def.Key) group.Add(c.Key);
            foreach (var co in Callouts) if (RootOf(co.Parent) == def.Key) group.Add(co.Key);
            // Open tabs in the group are closed before the page call. ToList lets CloseTab change
            // _tabs during the loop.
            foreach (var kv in _tabs.ToList()) if (group.Contains(kv.Key) && !kv.Value.IsClosed) CloseTab(kv.Value);
            // Cuts the "sec_" prefix off the key. A key shorter than four characters would make
            // Substring throw.
            var r = Result(await CallAsync("window.bim4d && window.bim4d.planMode && window.bim4d.planMode.sectionDelete ? "
                + "window.bim4d.planMode.sectionDelete(" + JsonSerializer.Serialize(ProjectKey()) + ","
                + JsonSerializer.Serialize(def.Key.Substring("sec_".Length)) + ") : null", 20000));
            // The lists are reloaded whatever the page answered, so the tree follows the page even
            // when the delete failed.
            await RefreshSectionsAsync(); await RefreshCalloutsAsync(); await RefreshChildrenAsync();
            _sheetsSig = "\u0001"; // buộc nạp lại danh mục tờ
            await RefreshSheetsAsync();
            // Failure is reported only after the refresh, because the tabs were already closed.
            if (r is not { ValueKind: JsonValueKind.Object } d)
                return (false, "Không xóa được. View này không còn trong dự án, hoặc mô hình chưa nạp xong.");
            Trace("Xóa " + (def.IsElevation ? "mặt đứng " : "mặt cắt ") + def.Key + " ở cây Views");
            return (true, null);
        }

        // Đặt tên mặt đứng theo các trục nhìn thấy.
        public static async Task<(bool ok, string error)> NameElevationByAxesAsync(PlanViewDef def)
        {
            // Works only on elevation views and returns no message otherwise.
            if (def == null || !def.IsElevation) return (false, null);
            EnsureWatching();
            if (Core == null) return (false, "Vùng 3D chưa sẵn sàng. Mở tab 3D View rồi thử lại.");
            HookMessages();
            var r = Result(await CallAsync("window.bim4d && window.bim4d.planMode && window.bim4d.planMode.elevAxesName ? "
                + "window.bim4d.planMode.elevAxesName(" + JsonSerializer.Serialize(ProjectKey()) + ","
                + JsonSerializer.Serialize(def.Key.Substring(4)) + ") : null", 20000));
            if (r is not { ValueKind: JsonValueKind.Object } d)
                return (false, "Không đặt được tên. Hãy đợi mô hình nạp xong rồi thử lại.");
            if (d.TryGetProperty("err", out var er) && er.ValueKind == JsonValueKind.String)
                return (false, er.GetString());
            // A missing, non-string, empty or whitespace name counts as failure.
            string nm = d.TryGetProperty("name", out var nv) && nv.ValueKind == JsonValueKind.String ? nv.GetString() ?? "" : "";
            if (nm.Trim().Length == 0) return (false, "Không đặt được tên.");
            Trace("Mặt đứng " + def.Key + ": đặt tên theo trục \"" + nm + "\"");
            // The new name is applied through RenameViewAsync, and its result is returned as this
            // method's result.
            return await RenameViewAsync(def, nm);
        }

        /// <summary>
        /// Returns "" for a non-object, a missing key or a non-string value, so callers can test
        /// Length alone.
        /// </summary>
        private static string JStr(JsonElement r, string k) => r.ValueKind == JsonValueKind.Object && r.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

        // Tờ theo giai đoạn: dựng sẵn phối cảnh 3D của tờ vừa báo, rồi các tờ khác còn thiếu.
        internal static void OnSheetPhase3D(JsonElement r)
        {
            var pk = JStr(r, "key");
            var sheet = JStr(r, "sheet");
            var name = JStr(r, "name");
            // Ignored without a sheet id, or when a project key is given and differs from the
            // current one. An empty key is accepted.
            if (sheet.Length == 0 || (pk.Length > 0 && pk != ProjectKey())) return;
            // The work is posted to the UI dispatcher. The async lambda is an Action, so its own
            // try/catch is the only thing catching its exceptions.
            Application.Current?.Dispatcher.BeginInvoke(new Action(async () =>
            {
                try
                {
                    // One camera cache is shared by the reported sheet and every other sheet built
                    // after it.
                    var cam = new CamCache();
                    await EnsurePhase3DAsync(sheet, name, cam);
                    // dựng tiếp các tờ khác còn thiếu phối cảnh
                    var nr = Result(await CallAsync("window.bim4d && window.bim4d.planMode && window.bim4d.planMode.sheetPhaseNeed ? "
                        + "window.bim4d.planMode.sheetPhaseNeed(" + JsonSerializer.Serialize(ProjectKey()) + ") : []", 15000));
                    // The expression falls back to [] when sheetPhaseNeed is absent. Entries with
                    // an empty id or the already-built sheet id are skipped.
                    if (nr is { ValueKind: JsonValueKind.Array } arr)
                    {
                        foreach (var it in arr.EnumerateArray())
                        {
                            var id = JStr(it, "id");
                            if (id.Length > 0 && id != sheet) await EnsurePhase3DAsync(id, JStr(it, "name"), cam);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Trace("Phối cảnh của tờ theo giai đoạn lỗi: " + ex.Message);
                    try { App.WriteErrorLog("PlanViewService.EnsurePhase3DAsync", ex); } catch { }
                }
            }));
        }
    }
}
