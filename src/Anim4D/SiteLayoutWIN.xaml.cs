/*
 * Handlers for the advertising tab of the site layout window, covering ad items, gate-sign logos,
 * images pasted on fence routes, a decal print-size workbook, picture frames drawn on walls and
 * images rendered from camera sets. Most image paths follow the same flow: a file dialog or camera
 * render, then SiteDecalStore.Import or ImportBytes to get an id and pixel size, then a view-model
 * setter, then a status line. After each await, _closed is checked so a window closed mid-call
 * does nothing more. Drawing a wall frame is a two-part exchange: BtnAdDecorDraw_Click sets _mode
 * to "wallrect", and OnWallMessage clears it when the bridge reports a finished rectangle.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Threading;

namespace GalvoFen.Anim4D
{
    public partial class SiteLayoutWIN : Window
    {
        /// <summary>
        /// Re-entry guard for ShootDecorAsync. While a render is running, another shoot request
        /// returns at once. The finally block resets the flag.
        /// </summary>
        private bool _shooting;
        private bool _roadFromViewer;
        private bool _routeFromViewer;
        private Point _libDragStart;
        private SiteLibRow? _libDragRow;
        private bool _libDragging;
        private ListCollectionView? _siteSheets;
        private bool _tucked;
        private bool _tuckBusy;
        private int _tuckIdle;
        private DispatcherTimer? _tuckTimer;
        private bool _typesHooked;
        private static SiteLayoutWIN? _open;
        private readonly DispatcherTimer _commitTimer;
        private readonly DispatcherTimer _checkTimer;
        /// <summary>
        /// Tested after every await in these handlers so that a window closed during a call touches
        /// neither the status line nor the view model.
        /// </summary>
        private bool _closed;
        private string? _modeV;
        private string? _pendingSelect;
        private static Rect? _lastBounds;
        private bool _selFromViewer;
        private int _libStamp;
        private readonly DispatcherTimer _plantTimer;
        private int _plantStampCount;
        private string? _lastDefId;

        // ===================== QUẢNG CÁO =====================

        private void BtnAdRibbon_Click(object sender, RoutedEventArgs e)
        {
            TabRight.SelectedItem = TabAd;
            SetStatus("Chọn loại (chữ 3D, cổng, bảng LED), chỉnh thông số rồi bấm Đặt vào 3D. Chọn 1 cái đã đặt để sửa.", false);
        }

        private async void BtnAdPlace_Click(object sender, RoutedEventArgs e)
        {
            var (ad, placeKind, placeLabel) = _vm.AdForPlace();
            // For 3D text, the outline is built with the same text, font, bold, italic and height
            // that will be placed. Zero contours means the font cannot draw that text, so
            // placement is refused before the 3D placement mode starts.
            if (ad.Kind == "text3d" && ad.Text != null && SiteTextOutline.Get(ad.Text.Text, ad.Text.Font, ad.Text.Bold, ad.Text.Italic, ad.Text.H).Contours.Count == 0)
            {
                SetStatus($"Phông \"{ad.Text.Font}\" không dựng được chữ \"{ad.Text.Text}\". Chọn phông khác.", true);
                return;
            }
            await StartPlaceAsync(placeKind, 0d, null, placeLabel, null);
        }

        /// <summary>
        /// Returns the chosen path, or null on cancel or when the dialog fails to open. A failure
        /// to open is also reported on the status line.
        /// </summary>
        private string? PickImage(string title)
        {
            var dlg = new OpenFileDialog
            {
                Title = title,
                Filter = "Ảnh (*.png;*.jpg;*.jpeg;*.webp;*.bmp)|*.png;*.jpg;*.jpeg;*.webp;*.bmp"
            };
            bool? ok;
            // ShowDialog with an owner can throw. Catching here keeps the exception inside the
            // click handler.
            try { ok = dlg.ShowDialog(this); }
            catch (Exception ex) { SetStatus("Không mở được hộp chọn ảnh: " + ex.Message, true); return null; }
            // The result is a bool?, so both false and null count as cancel.
            if (ok != true) return null;
            return dlg.FileName;
        }

        private void BtnAdLogo_Click(object sender, RoutedEventArgs e)
        {
            // Both logo buttons share this handler. Any sender other than BtnAdLogoL is treated as
            // the right slot.
            bool left = sender == BtnAdLogoL;
            string? path = PickImage(left ? "Chọn logo ô trái của biển cổng" : "Chọn logo ô phải của biển cổng");
            if (path == null) return;
            var (id, w, h, err) = SiteDecalStore.Import(path);
            // Import signals failure with a null id. Its err text is optional, hence the fallback
            // message.
            if (id == null) { SetStatus(err ?? "Không đọc được ảnh logo.", true); return; }
            _vm.AdSetLogo(left, id, Path.GetFileName(path), w, h);
            SetStatus($"Đã đặt logo \"{Path.GetFileName(path)}\" vào ô {(left ? "trái" : "phải")} của biển cổng (ảnh chép vào dự án).", false);
        }

        private void BtnAdLogoRemove_Click(object sender, RoutedEventArgs e)
        {
            // Passes true for the left remove button and false for any other sender.
            _vm.AdRemoveLogo(sender == BtnAdLogoLRemove);
        }

        private void BtnAdGatePose_Click(object sender, RoutedEventArgs e)
        {
            // The button Tag holds "x,y" in invariant culture, so "0.5,1" gives x 0.5 and y 1.
            // Tags without exactly two parts, or with an unparseable number, are ignored silently.
            if (sender is not FrameworkElement { Tag: string tag }) return;
            string[] parts = tag.Split(',');
            if (parts.Length != 2
                || !double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double x)
                || !double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double y)) return;
            _vm.AdGatePose(x, y);
        }

        // ===================== ẢNH DÁN LÊN RÀO =====================

        private void BtnDecalPick_Click(object sender, RoutedEventArgs e)
        {
            var route = _vm.SelectedRoute;
            // Two preconditions: a fence route must be selected, and its type must have panels to
            // paste on.
            if (route == null) { SetStatus("Chọn 1 tuyến rào trước.", true); return; }
            if (!route.HasPanel) { SetStatus("Kiểu rào này không có tấm để dán ảnh.", true); return; }
            var dlg = new OpenFileDialog
            {
                Title = "Chọn ảnh quảng cáo, ảnh phối cảnh dự án (chọn được nhiều ảnh)",
                Filter = "Ảnh (*.png;*.jpg;*.jpeg;*.webp;*.bmp)|*.png;*.jpg;*.jpeg;*.webp;*.bmp",
                Multiselect = true
            };
            bool? ok;
            try { ok = dlg.ShowDialog(this); }
            catch (Exception ex) { SetStatus("Không mở được hộp chọn ảnh: " + ex.Message, true); return; }
            if (ok != true || dlg.FileNames.Length == 0) return;

            // Each successful import becomes a tuple of id, file name, width and height. Failures
            // are collected instead of aborting, so one unreadable file does not block the rest.
            var imported = new List<(string, string, int, int)>();
            var failed = new List<string>();
            foreach (string file in dlg.FileNames)
            {
                var (id, w, h, err) = SiteDecalStore.Import(file);
                if (id == null) failed.Add(Path.GetFileName(file) + ": " + (err ?? "không đọc được"));
                else imported.Add((id, Path.GetFileName(file), w, h));
            }
            // When nothing imported, only the first failure reason is shown.
            if (imported.Count == 0) { SetStatus(failed.Count > 0 ? failed[0] : "Không dán được ảnh.", true); return; }

            // AddDecals reports how many placements fit and how many images did not. Zero placed
            // means no fence segment was long enough for any image.
            var (placed, unplaced) = _vm.AddDecals(imported);
            if (placed == 0)
            {
                SetStatus("Không còn đoạn rào đủ dài cho ảnh (ảnh dài hơn đoạn giữa 2 cổng, 2 góc). Hạ đỉnh dải hoặc dùng ảnh hẹp hơn.", true);
                return;
            }
            string msg = $"Đã dán {placed} lần ảnh lên \"{route.Name}\"";
            if (unplaced > 0) msg += $", {unplaced} ảnh chưa xếp được (hết đoạn rào đủ dài)";
            if (failed.Count > 0) msg += $", {failed.Count} file không đọc được";
            // Shown as a warning whenever something was left out. For example, 3 files with 1
            // unreadable and 2 placed builds a message with the unreadable count and flags it.
            SetStatus(msg + ". Sửa mặt dán, chỗ bắt đầu, dải từng ảnh trong bảng.", unplaced > 0 || failed.Count > 0);
        }

        private void BtnDecalDelete_Click(object sender, RoutedEventArgs e)
        {
            // The delete button's DataContext is the decal row. The status changes only when
            // RemoveDecal returns true.
            if (sender is FrameworkElement { DataContext: SiteDecalRow row } && _vm.RemoveDecal(row))
                SetStatus("Đã xoá 1 ảnh (Ctrl+Z để hoàn tác).", false);
        }

        private void BtnDecalRemove_Click(object sender, RoutedEventArgs e)
        {
            var route = _vm.SelectedRoute;
            // Does nothing silently when no route is selected or the route has no images.
            if (route == null || !route.HasDecal) return;
            _vm.RemoveAllDecals();
            SetStatus("Đã bỏ mọi ảnh của \"" + route.Name + "\" (Ctrl+Z để hoàn tác).", false);
        }

        private void BtnDecalExcel_Click(object sender, RoutedEventArgs e)
        {
            // Works on the underlying SiteRoute (R) rather than the row wrapper.
            SiteRoute? route = _vm.SelectedRoute?.R;
            if (route?.Decals == null || route.Decals.Count == 0) { SetStatus("Tuyến đang chọn chưa dán ảnh.", true); return; }
            var pieces = SiteDecalPrint.AllPieces(route);
            // Images exist but none lands on a fence segment, so there is nothing to print.
            if (pieces.Count == 0) { SetStatus("Không ảnh nào nằm trên đoạn rào (xem cột Bắt đầu).", true); return; }

            var dlg = new SaveFileDialog
            {
                Title = "Xuất bảng kích thước in decal",
                Filter = "Excel (*.xlsx)|*.xlsx",
                DefaultExt = ".xlsx",
                AddExtension = true,
                FileName = "BangInDecal_" + AnimLibraryService.ToId(route.Name) + "_" + DateTime.Now.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + ".xlsx"
            };
            bool? ok;
            try { ok = dlg.ShowDialog(this); }
            catch (Exception ex) { SetStatus("Không mở được hộp chọn nơi lưu: " + ex.Message, true); return; }
            if (ok != true) return;

            try
            {
                ExportDecalExcel(dlg.FileName, route, pieces);
            }
            catch (IOException ex)
            {
                BTMessage.Show(this, "Không ghi được file (file đang mở trong Excel?).\n\n" + ex.Message, "Bảng in decal", MessageButtons.OK, MessageInfo.Warning, MessageResult.None);
                return;
            }
            catch (Exception ex)
            {
                BTMessage.Show(this, "Xuất bảng in decal lỗi.\n\n" + ex.Message, "Bảng in decal", MessageButtons.OK, MessageInfo.Error, MessageResult.None);
                return;
            }
            SetStatus("Đã xuất " + dlg.FileName, false);
            if (BTMessage.Show(this, "Đã xuất bảng kích thước in decal. Mở file ngay?", "Bảng in decal", MessageButtons.YesNo, MessageInfo.Question, MessageResult.None) == MessageResult.Yes)
            {
                // Shell execute opens the workbook in its associated application. A failure here
                // is ignored because the file is already written.
                try { Process.Start(new ProcessStartInfo(dlg.FileName) { UseShellExecute = true }); }
                catch { }
            }
        }

        // ===================== KHUNG ẢNH TRÊN TƯỜNG =====================

        private async void BtnAdDecorDraw_Click(object sender, RoutedEventArgs e)
        {
            // Called before view-model values are read.
            CommitFocusedTextBox();
            SetGizmo("");
            // An id is sent only when an existing decor frame is being edited. Null asks for a new
            // frame.
            string? id = _vm.AdRow != null && _vm.AdIsDecor ? _vm.AdRow.Id : null;
            // Serializes to {"id":null} or {"id":"…"} as the argument of the wallRect script call.
            string args = JsonSerializer.Serialize(new Dictionary<string, object?> { ["id"] = id });
            // OkOf turns the bridge reply into a success flag and error text, falling back to the
            // given message.
            var (ok, err) = OkOf(await SiteBridge.CallAsync("wallRect(" + args + ")"), "Vùng 3D chưa sẵn sàng (mở tab 3D View) hoặc bản GalvoFen chưa có phần vẽ khung ảnh.");
            if (_closed) return;
            if (!ok) { SetStatus(err ?? "Không bắt đầu vẽ khung được.", true); return; }
            // Marks wall drawing as in progress until OnWallMessage receives the finished
            // rectangle.
            _mode = "wallrect";
            SetStatus((id != null ? "Vẽ lại khung \"" + _vm.AdRow!.Name + "\": " : "Vẽ khung ảnh: ")
                + "bấm góc thứ nhất trên mặt rào (tường) trong vùng 3D, rồi bấm góc chéo đối diện. Ảnh quay ra phía mình đang nhìn. Esc huỷ.", false);
        }

        /// <summary>
        /// An "animSiteWallStep" message only updates the hint, or shows its warning, and leaves
        /// drawing mode on. Any other message type ends drawing mode first, even when it carries no
        /// position, in which case nothing is placed.
        /// </summary>
        private void OnWallMessage(string type, JsonElement msg)
        {
            if (type == "animSiteWallStep")
            {
                string? warn = Str(msg, "warn");
                if (warn != null) { SetStatus(warn, true); return; }
                SetStatus("Đã bấm góc thứ nhất" + (Str(msg, "route") != null ? " trên mặt rào" : "") + ". Rê chuột tới góc chéo đối diện rồi bấm (số đo hiện trên khung). Esc huỷ.", false);
                return;
            }
            _mode = null!;
            double[]? pos = Arr(msg, "pos");
            if (pos == null) return;
            string? id = Str(msg, "id");
            double w = Num(msg, "w");
            double h = Num(msg, "h");
            double elev = Num(msg, "elev");
            // A non-null id redraws that existing frame. Otherwise a new decor item is built from
            // pos, yaw, width, height and bottom elevation.
            var item = _vm.AdDecorFromRect(id, pos, Num(msg, "yaw"), w, h, elev);
            // Committed before the null check, so the commit also runs when no item was produced.
            CommitNow();
            if (item == null) { SetStatus("Không đặt được ảnh.", true); return; }
            TabRight.SelectedItem = TabAd;
            SetStatus((id != null ? "Đã vẽ lại khung \"" + item.Name + "\": " : "Đã đặt \"" + item.Name + "\": ")
                + $"{F(w)} x {F(h)} m, đáy cao {F(elev)} m. "
                + (_vm.AdDecorHasImg ? "Sửa cỡ, đèn ở tab Quảng cáo, Ctrl+Z để hoàn tác." : "Bấm Chọn ảnh hoặc Từ camera Sets để dán ảnh lên khung."), false);
        }

        private void BtnAdDecorImg_Click(object sender, RoutedEventArgs e)
        {
            string? path = PickImage("Chọn ảnh phối cảnh, ảnh render dán lên hàng rào");
            if (path == null) return;
            var (id, w, h, err) = SiteDecalStore.Import(path);
            if (id == null) { SetStatus(err ?? "Không đọc được ảnh.", true); return; }
            // A null camera marks the image as file-based, which makes reshooting report that no
            // camera is attached.
            _vm.AdSetDecorImage(id, Path.GetFileName(path), w, h, null);
            SetStatus($"Đã dán ảnh \"{Path.GetFileName(path)}\" ({w} x {h} điểm ảnh)"
                + (_vm.AdEditingItem ? "." : " vào mẫu đặt mới: bấm Vẽ khung trên rào."), false);
        }

        private void BtnAdDecorImgRemove_Click(object sender, RoutedEventArgs e)
        {
            _vm.AdRemoveDecorImage();
        }

        // ===================== CHỤP ẢNH TỪ CAMERA SETS =====================

        private async void BtnAdDecorCam_Click(object sender, RoutedEventArgs e)
        {
            CommitFocusedTextBox();
            // Opened with the frame's width and height and owned by this window, so it stays modal
            // over it.
            var pick = new SiteCamPickWIN(_vm.AdDecorW, _vm.AdDecorH) { Owner = this };
            bool? ok;
            try { ok = pick.ShowDialog(); }
            catch (Exception ex) { SetStatus("Không mở được hộp chọn góc nhìn: " + ex.Message, true); return; }
            if (ok != true || pick.Result == null) return;
            await ShootDecorAsync(pick.Result, pick.LongPx, pick.EnvShot);
        }

        private async void BtnAdDecorReshoot_Click(object sender, RoutedEventArgs e)
        {
            CommitFocusedTextBox();
            var cam = _vm.AdDecorCam;
            if (cam == null) { SetStatus("Ảnh này không chụp từ camera Sets.", true); return; }
            // Reshoots at a fixed 2400 px long side. The environment is reused only if the stored
            // camera kept one.
            await ShootDecorAsync(cam, 2400, cam.Env != null);
        }

        /// <summary>
        /// Renders the camera view at the frame's aspect, stores the result as a project image and
        /// attaches it together with a camera copy to the frame.
        /// </summary>
        private async Task ShootDecorAsync(SiteDecorCam cam, int longPx, bool envShot)
        {
            if (_shooting) return;
            _shooting = true;
            try
            {
                double aspect = _vm.AdDecorAspect;
                // The aspect is width over height, and the long side gets longPx. With 1.5 and
                // 2400 the size is 2400 x 1600. With 0.5 it is 1200 x 2400.
                int w = aspect >= 1d ? longPx : (int)Math.Round(longPx * aspect);
                int h = aspect >= 1d ? (int)Math.Round(longPx / aspect) : longPx;
                SetStatus($"Đang chụp góc nhìn \"{cam.Name}\" ({w} x {h} điểm ảnh)...", false);
                // Progress text from the render goes straight to the status line.
                var (png, err) = await SiteCamShot.RenderAsync(cam, envShot, w, h, t => SetStatus(t, false));
                if (_closed) return;
                if (png == null) { SetStatus(err ?? "Không chụp được góc nhìn.", true); return; }
                var (id, iw, ih, ierr) = SiteDecalStore.ImportBytes(png, ".jpg");
                if (id == null) { SetStatus(ierr ?? "Không lưu được ảnh vào dự án.", true); return; }
                // Copies position, target and field of view. Env is kept only for environment
                // shots, which is what the reshoot handler later tests to repeat the same choice.
                var shot = new SiteDecorCam
                {
                    Name = cam.Name,
                    Px = cam.Px, Py = cam.Py, Pz = cam.Pz,
                    Tx = cam.Tx, Ty = cam.Ty, Tz = cam.Tz,
                    Fov = cam.Fov,
                    Env = envShot ? cam.Env : null
                };
                _vm.AdSetDecorImage(id, "Camera: " + cam.Name, iw, ih, shot);
                SetStatus($"Đã chụp \"{cam.Name}\" ({iw} x {ih} điểm ảnh) dán lên khung"
                    + (_vm.AdEditingItem ? "." : " của mẫu đặt mới: bấm Vẽ khung trên rào."), false);
            }
            finally
            {
                // Reached on every early return and on exceptions, so a failed shot never locks
                // out later ones.
                _shooting = false;
            }
        }
    }
}
