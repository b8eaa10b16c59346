/*
 * Code-behind for the site layout window. It writes a fence decal cutting list to an Excel
 * workbook, and drives the flow for spreading items along a route: start, pick points, finish,
 * preview, then place. It also adds a plan statistics sheet to a workbook and exports the site
 * plan drawing. Window state is shared through `_mode`, `_closed` and the view model's Plant*
 * flags. `_mode` is set to "plant" while a route is being drawn, and a non-null value blocks the
 * drawing export. Every await re-checks `_closed` before it touches the UI.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using GalvoFen;
using GalvoFen.Controls;
using GalvoFen.TimeLiner;

namespace GalvoFen.Anim4D
{
    public partial class SiteLayoutWIN : Window
    {
        /// <summary>
        /// Builds a workbook with two sheets. The first has one row per entry in `pieces`; each
        /// tuple carries the decal, whether it goes on the inner face, and the cut piece. The
        /// second has one row per decal in `r.Decals`. The workbook is saved to `path` and disposed
        /// when the using block ends.
        /// </summary>
        private static void ExportDecalExcel(string path, SiteRoute r, List<(SiteRouteDecal d, bool inner, SiteDecalPiece p)> pieces)
        {
            using (var wb = new ClosedXML.Excel.XLWorkbook())
            {
                var ws = wb.Worksheets.Add("Bang in decal");
                ws.Style.Font.FontName = "Arial";
                ws.Style.Font.FontSize = 10;
                ws.Cell(1, 1).Value = "BẢNG KÍCH THƯỚC IN DECAL HÀNG RÀO";
                // The title is merged across 13 columns, which matches the number of column
                // headers written below.
                ws.Range(1, 1, 1, 13).Merge()
                  .Style.Font.SetBold().Font.SetFontSize(13)
                  .Alignment.SetHorizontal(ClosedXML.Excel.XLAlignmentHorizontalValues.Center);
                // Counts distinct files, so several pastes of the same image count once. For
                // example, 3 decals that use 2 files read as 3 pastes from 2 images.
                var nImages = pieces.Select(x => x.d.File).Distinct().Count();
                var info = new (string, string)[]
                {
                    ("Tuyến rào", r.Name + " (" + r.Label + ")"),
                    ("Ảnh", r.Decals.Count + " lần dán từ " + nImages + " ảnh"),
                    ("Cách chia miếng", r.Kind.Vertical
                        ? "theo khổ in, cắt đúng mép tấm tôn đứng rộng " + N(r.SheetWidth, 2) + " m, không vắt qua góc"
                        : "theo nhịp trụ"),
                    ("Mặt dán", "Mặt ngoài: phía tấm tôn quay ra ngoài; mặt trong: phía khung đỡ, xà gồ. "
                        + "Cột cắt ảnh tính từ mép trái ảnh khi đứng phía mặt dán nhìn vào."),
                    ("Lề cắt", "cộng " + N(2, 0) + " cm mỗi bên vào kích thước in (cột Rộng in, Cao in)")
                };
                // Info rows start at row 3, leaving row 2 blank. The label goes in column 1 and
                // the value in column 3.
                var i = 3;
                foreach (var (k, v) in info)
                {
                    ws.Cell(i, 1).Value = k;
                    ws.Cell(i, 1).Style.Font.SetBold();
                    ws.Cell(i, 3).Value = v;
                    i++;
                }
                // Skips one blank row before the header. With the 5 info rows, i ends at 8 after
                // the loop, so the header lands on row 9 and pieces start at row 10.
                i++;
                var head = new[] { "Miếng", "Ảnh", "Mặt", "Từ trạm (m)", "Đến trạm (m)",
                    "Rộng dán (m)", "Cao dán (m)", "Rộng in (m)", "Cao in (m)",
                    "Lần ảnh", "Cắt ảnh từ cột (px)", "Đến cột (px)", "Diện tích (m²)" };
                for (var j = 0; j < head.Length; j++) ws.Cell(i, j + 1).Value = head[j];
                ws.Range(i, 1, i, head.Length).Style.Font.SetBold().Font.SetFontColor(ClosedXML.Excel.XLColor.White)
                    .Fill.SetBackgroundColor(ClosedXML.Excel.XLColor.FromHtml("#1F4E78"))
                    .Alignment.SetWrapText(true)
                    .Alignment.SetHorizontal(ClosedXML.Excel.XLAlignmentHorizontalValues.Center)
                    .Alignment.SetVertical(ClosedXML.Excel.XLAlignmentVerticalValues.Center);
                ws.Row(i).Height = 30;
                // This first data row anchors the SUM ranges, number formats, borders, frozen
                // panes and autofilter below.
                var firstPieceRow = i + 1;
                var stt = 0;
                foreach (var (d, inner, p) in pieces)
                {
                    i++;
                    // The piece number counts from 1 on its own, separate from the sheet row.
                    ws.Cell(i, 1).Value = ++stt;
                    ws.Cell(i, 2).Value = d.Name ?? d.File;
                    ws.Cell(i, 3).Value = inner ? "Trong" : "Ngoài";
                    ws.Cell(i, 4).Value = p.T0;
                    ws.Cell(i, 5).Value = p.T1;
                    ws.Cell(i, 6).Value = p.W;
                    ws.Cell(i, 7).Value = p.H;
                    // Print size is the pasted size plus 0.04 m, which is the 2 cm margin on each
                    // side named in the info rows. For example, W = 1.2 prints as 1.24.
                    ws.Cell(i, 8).Value = Math.Round(p.W + 0.04, 3);
                    ws.Cell(i, 9).Value = Math.Round(p.H + 0.04, 3);
                    ws.Cell(i, 10).Value = p.Copy;
                    ws.Cell(i, 11).Value = p.PxFrom;
                    ws.Cell(i, 12).Value = p.PxTo;
                    // Area is a live formula on the pasted width and height (F×G), not the print
                    // size. On row 10 it reads F10*G10.
                    ws.Cell(i, 13).FormulaA1 = "F" + i + "*G" + i;
                }
                // The total row goes right after the last piece. If pieces are on rows 10 to 14,
                // the totals are SUM(F10:F14) and SUM(M10:M14).
                i++;
                ws.Cell(i, 1).Value = "Tổng";
                ws.Cell(i, 1).Style.Font.SetBold();
                ws.Cell(i, 6).FormulaA1 = "SUM(F" + firstPieceRow + ":F" + (i - 1) + ")";
                ws.Cell(i, 13).FormulaA1 = "SUM(M" + firstPieceRow + ":M" + (i - 1) + ")";
                ws.Range(i, 1, i, head.Length).Style.Font.SetBold()
                    .Fill.SetBackgroundColor(ClosedXML.Excel.XLColor.FromHtml("#DDEBF7"));
                // Columns D through I, total row included, show three decimals. Area shows two.
                ws.Range(firstPieceRow, 4, i, 9).Style.NumberFormat.Format = "#,##0.000";
                ws.Range(firstPieceRow, 13, i, 13).Style.NumberFormat.Format = "#,##0.00";
                // The grid border runs from the header row down to the total row.
                ws.Range(firstPieceRow - 1, 1, i, head.Length)
                    .Style.Border.SetOutsideBorder(ClosedXML.Excel.XLBorderStyleValues.Thin)
                    .Border.SetInsideBorder(ClosedXML.Excel.XLBorderStyleValues.Thin);
                ws.Column(1).Width = 8;
                ws.Column(2).Width = 28;
                ws.Column(3).Width = 8;
                for (var j = 4; j <= head.Length; j++) ws.Column(j).Width = 13;
                // Freezes every row down to and including the header, so the column titles stay
                // visible while scrolling.
                ws.SheetView.FreezeRows(firstPieceRow - 1);
                // The filter range stops at i - 1, so sorting or filtering never moves the total
                // row.
                ws.Range(firstPieceRow - 1, 1, i - 1, head.Length).SetAutoFilter();
                var wi = wb.Worksheets.Add("Anh");
                wi.Style.Font.FontName = "Arial";
                wi.Style.Font.FontSize = 10;
                var hi = new[] { "STT", "Ảnh", "Điểm ảnh", "Mặt", "Bắt đầu (m)",
                    "Dài 1 lần ảnh (m)", "Đáy dải (m)", "Đỉnh dải (m)", "Lặp hết tuyến", "In (điểm ảnh mỗi inch)" };
                for (var j = 0; j < hi.Length; j++) wi.Cell(1, j + 1).Value = hi[j];
                wi.Range(1, 1, 1, hi.Length).Style.Font.SetBold()
                    .Fill.SetBackgroundColor(ClosedXML.Excel.XLColor.FromHtml("#DDEBF7"))
                    .Alignment.SetWrapText(true);
                // Data rows begin at row 2 under the header, so each row is ii + 1. After the
                // loop, ii equals the decal count plus 1, which is the last written row.
                var ii = 1;
                foreach (var d in r.Decals)
                {
                    var row = ii + 1;
                    wi.Cell(row, 1).Value = ii++;
                    wi.Cell(row, 2).Value = d.Name ?? d.File;
                    wi.Cell(row, 3).Value = d.Px + " x " + d.Py;
                    wi.Cell(row, 4).Value = SiteRouteDecal.FaceName(d.FaceEff);
                    wi.Cell(row, 5).Value = d.Start;
                    // Image length, band bottom, band top and DPI are computed against the route
                    // `r`, then rounded for display.
                    wi.Cell(row, 6).Value = Math.Round(d.ImgW(r), 3);
                    wi.Cell(row, 7).Value = Math.Round(d.BandB(r), 3);
                    wi.Cell(row, 8).Value = Math.Round(d.BandT(r), 3);
                    wi.Cell(row, 9).Value = d.Repeat ? "Có" : "Không";
                    wi.Cell(row, 10).Value = Math.Round(d.Dpi(r), 0);
                }
                // Borders run from row 1 to ii, which covers the header and every decal row.
                wi.Range(1, 1, ii, hi.Length)
                    .Style.Border.SetOutsideBorder(ClosedXML.Excel.XLBorderStyleValues.Thin)
                    .Border.SetInsideBorder(ClosedXML.Excel.XLBorderStyleValues.Thin);
                wi.Column(2).Width = 30;
                for (var j = 3; j <= hi.Length; j++) wi.Column(j).Width = 14;
                wb.SaveAs(path);
            }
        }

        /// <summary>
        /// Formats a number with d decimals through the "N" format and the SiteLayoutVM.Vn format
        /// provider. d is turned to text with the invariant culture so the format string is always
        /// like "N2". For example, N(2, 0) gives "2".
        /// </summary>
        private static string N(double v, int d = 2)
        {
            return v.ToString("N" + d.ToString(System.Globalization.CultureInfo.InvariantCulture),
                SiteLayoutVM.Vn);
        }

        // Hướng dẫn ở khung trên 3D cần thấy mà cột phải đang mở tab kiểm tra
        // thì tự trả tab Mặt bằng, không bắt người thao tác quay lại.
        private void ShowPlanTab()
        {
            // Only sets the selection when it actually changes. A real change raises
            // TabRight_SelectionChanged, which refreshes the plan statistics.
            if (!ReferenceEquals(TabRight.SelectedItem, TabPlan))
                TabRight.SelectedItem = TabPlan;
        }

        // Sang tab Mặt bằng (bấm tay) thì đếm lại kẻo số liệu cũ.
        private void TabRight_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged is a routed event that also bubbles up from selectors nested inside
            // the tabs. Only changes whose original source is the tab control itself are handled.
            if (!ReferenceEquals(e.OriginalSource, TabRight)) return;
            if (ReferenceEquals(TabRight.SelectedItem, TabPlan)) _vm.RefreshPlanStats();
        }

        // Trạng thái của cột đang chọn (tuyến / hàng rào / cây): hiện ngay ở cột
        // ấy lẫn ở thanh trạng thái, chữ cảnh báo hiện đỏ.
        private void SetLineStatus(string text, bool warn)
        {
            // The text goes both to the view model, for the panel of the current tab, and to the
            // shared status bar.
            _vm.LineStatus = text;
            SetStatus(text, warn);
        }

        // ========= Rải hàng rào/cây theo tuyến: Bắt đầu -> bấm điểm (bám đất,
        // công trình) -> Hoàn thành mới tính -> xem trước -> Đặt (1 lần Ctrl+Z).

        private void BtnLine_Click(object sender, RoutedEventArgs e)
        {
            // The task is discarded. StartLineAsync reports every outcome through SetLineStatus
            // instead of returning a result.
            _ = StartLineAsync();
        }

        /// <summary>
        /// Checks that a library item is chosen and has a module size before it asks the 3D view to
        /// enter planting with LineOptions(true). Window mode and flags are set only after the
        /// bridge answers ok.
        /// </summary>
        private async Task StartLineAsync()
        {
            ShowPlanTab();
            if (!_vm.HasLineLib)
            {
                SetLineStatus("Chọn 1 mục ở cột Thư viện trước (vd Hàng rào tôn, "
                    + "Rào chắn cảnh báo, Container văn phòng).", true);
                return;
            }
            if (_vm.LineModule(_vm.LineLib.Item.Rig) == null)
            {
                SetLineStatus("\"" + _vm.LineLib.Name + "\" chưa có kích thước trong "
                    + "thư viện nên không rải theo tuyến được.", true);
                return;
            }
            SetGizmo("");
            var (ok, err) = await SiteBridge.PlantAsync(_vm.LineOptions(true));
            // The window may have closed during the await. In that case nothing more is touched.
            if (_closed) return;
            if (!ok)
            {
                SetLineStatus(err ?? "Không bắt đầu rải theo tuyến được.", true);
                return;
            }
            // "plant" stays set until placement is applied or the 3D view sends animSitePlantEnd.
            // OnPlanPlantApply requires this mode, and BtnSheet_Click refuses to export while it
            // is set.
            _mode = "plant";
            _vm.PlantDone = false;
            _vm.PlantPreviewCount = 0;
            _vm.PlantKind = "line";
            SetLineStatus("Bấm các điểm dọc tuyến trong vùng 3D (bám mặt đất, "
                + "công trình). Enter hoặc bấm đúp ở điểm cuối để xong, Backspace "
                + "bỏ điểm vừa bấm, Esc huỷ.", false);
        }

        /// <summary>
        /// Only failure is handled here. A successful finish shows up later as animSitePlantBusy
        /// and animSitePlantPreview messages in OnLineMessage. The fallback text says a route needs
        /// at least 2 points.
        /// </summary>
        private async void BtnLineFinish_Click(object sender, RoutedEventArgs e)
        {
            var (ok, err) = await SiteBridge.PlantFinishAsync();
            if (_closed) return;
            if (!ok) SetLineStatus(err ?? "Tuyến cần ít nhất 2 điểm.", true);
        }

        private async void BtnLineApply_Click(object sender, RoutedEventArgs e)
        {
            // Pushes text still being typed in a focused box into its binding before the commit
            // reads the options.
            CommitFocusedTextBox();
            var r = await SiteBridge.PlantCommitAsync();
            if (_closed) return;
            // A null result means the 3D view did not answer. A result with Ok false carries its
            // own Reason.
            if (r == null) { SetLineStatus("Vùng 3D chưa sẵn sàng.", true); return; }
            if (!r.Ok) { SetLineStatus(r.Reason ?? "Chưa có mục nào để đặt.", true); return; }
            // Mode and plant flags are cleared before the batch is added under a fresh "line"
            // group name. CommitNow and the stats refresh then follow the added items.
            _mode = null;
            var name = _vm.NewGroupName("line");
            _vm.PlantKind = "";
            _vm.PlantDone = false;
            var n = _vm.AddPlantBatch(r.Items, name, r.Src);
            CommitNow();
            _vm.RefreshPlanStats();
            // A batch that placed nothing is shown as a warning.
            SetLineStatus(n > 0
                ? "Đã đặt " + n + " mục (đợt \"" + name + "\"). Ctrl+Z để hoàn tác cả "
                    + "đợt; tab Thuộc tính có nút Xoá đợt."
                : "Không có mục nào được đặt.", n == 0);
        }

        // Lệnh Đặt từ vùng 3D (nguồn "plan"): bấm đúng nút của bảng đang có xem
        // trước thật (CanLineApply/CanPlantApply) -> 1 chỗ duy nhất gọi lõi Đặt.
        private void OnPlanPlantApply(JsonElement msg)
        {
            // Reacts only to requests from the "plan" source while planting is active. It then
            // routes by PlantKind to the line or the tree apply handler, so each kind has a single
            // commit path.
            if (Str(msg, "from") != "plan") return;
            if (_mode != "plant") return;
            if (_vm.PlantKind == "line")
            {
                // When apply is not yet possible, the message depends on PlantBusy: either wait
                // for the calculation, or draw and finish first.
                if (_vm.CanLineApply) BtnLineApply_Click(this, new RoutedEventArgs());
                else SetLineStatus(_vm.PlantBusy
                    ? "Đang tính chỗ đặt, chờ 1 chút rồi bấm Đặt."
                    : "Chưa có xem trước để đặt: vẽ tuyến rồi Hoàn thành.", true);
                return;
            }
            if (_vm.PlantKind == "row" || _vm.PlantKind == "area")
            {
                if (_vm.CanPlantApply) BtnPlantApply_Click(this, new RoutedEventArgs());
                else SetPlantStatus(_vm.PlantBusy
                    ? "Đang tính vị trí cây, chờ 1 chút rồi bấm Trồng."
                    : "Chưa có xem trước để trồng: vẽ hàng, vùng rồi Hoàn thành.", true);
            }
        }

        private void BtnLineCancel_Click(object sender, RoutedEventArgs e)
        {
            // Reuses the tree planting cancel, then replaces its status with the route-specific
            // text.
            BtnPlantCancel_Click(sender, e);
            SetLineStatus("Đã huỷ rải theo tuyến.", false);
        }

        /// <summary>
        /// Handles four message types from the 3D view during route placement. Any other type falls
        /// through with no effect.
        /// </summary>
        private void OnLineMessage(string type, JsonElement msg)
        {
            switch (type)
            {
                case "animSitePlantStep":
                {
                    // A warning takes over the status and skips the point count.
                    var warn = Str(msg, "warn");
                    if (warn != null) { SetLineStatus(warn, true); return; }
                    int n = (int)Num(msg, "n");
                    // A zero point count leaves the status as it is. With 3 points it shows 3 and
                    // the route length.
                    if (n != 0) SetLineStatus("Tuyến: " + n + " điểm, dài "
                        + F(Num(msg, "len")) + " m. Bấm tiếp, Enter hoặc bấm đúp để xong.", false);
                    return;
                }
                case "animSitePlantBusy":
                    _vm.PlantBusy = Bool(msg, "busy");
                    // Busy marks the route as done so the panel treats drawing as finished while
                    // positions are computed. A busy value of false only clears the flag.
                    if (_vm.PlantBusy) { _vm.PlantDone = true; SetLineStatus("Đang tính chỗ đặt...", false); }
                    return;
                case "animSitePlantPreview":
                {
                    // Done is set even on error. The error then resets the preview count to 0 so
                    // there is nothing to place.
                    _vm.PlantDone = true;
                    var err = Str(msg, "error");
                    if (err != null) { _vm.PlantPreviewCount = 0; SetLineStatus("Không tính được chỗ đặt: " + err, true); return; }
                    int n = (int)Num(msg, "n");
                    _vm.PlantPreviewCount = n;
                    var core = n == 0
                        ? "Tuyến quá ngắn, không đặt được mục nào"
                        : "Xem trước " + n + " mục (mỗi mục dài " + F(Num(msg, "module")) + " m) dọc tuyến dài "
                            + F(Num(msg, "len")) + " m";
                    // A preview with no items is reported as a warning. Otherwise the text tells
                    // the user that edits recompute the preview.
                    SetLineStatus(core + (n > 0
                        ? ". Sửa khe, lệch, xoay thì xem trước tự tính lại; bấm Đặt để thêm vào mặt bằng."
                        : "."), n == 0);
                    return;
                }
                case "animSitePlantEnd":
                    // Any end of planting resets the mode and kind. The cancel text appears only
                    // when the message says it was cancelled.
                    _mode = null;
                    _vm.PlantKind = "";
                    _vm.PlantDone = false;
                    if (Bool(msg, "cancelled")) SetLineStatus("Đã huỷ rải theo tuyến.", false);
                    return;
            }
        }

        // Gõ số ở tab Mặt bằng: Enter ghi ô sửa ngay, không cần rời ô.
        private void PlanNum_KeyDown(object sender, KeyEventArgs e)
        {
            // Acts only on Enter pressed in a TextBox. Marking the event handled stops it from
            // routing further once the binding is pushed.
            if (e.Key != Key.Enter || !(sender is TextBox tb)) return;
            tb.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
            e.Handled = true;
        }

        // ========= Tab Mặt bằng: thống kê và PDF bản vẽ tổng thể mặt bằng.

        private void BtnPlanStats_Click(object sender, RoutedEventArgs e)
        {
            // The explicit refresh makes the recount happen even when the plan tab was already
            // selected.
            ShowPlanTab();
            _vm.RefreshPlanStats();
            SetStatus("Đã đếm lại: " + _vm.PlanStatsText, false);
        }

        private async void BtnPlanCheck_Click(object sender, RoutedEventArgs e)
        {
            await CheckAndReportAsync();
        }

        /// <summary>
        /// Tờ "Thong ke binh do": cùng số như khung thống kê trong tab để khi
        /// in bản vẽ kèm tờ này thì số hai bên khớp nhau.
        /// </summary>
        private void AddPlanStatsSheet(ClosedXML.Excel.XLWorkbook wb)
        {
            // Refreshes first, so the sheet carries the same numbers the tab currently shows.
            _vm.RefreshPlanStats();
            var ws = wb.Worksheets.Add("Thong ke binh do");
            ws.Cell(1, 1).Value = "THỐNG KÊ BÌNH ĐỒ CÔNG TRƯỜNG";
            ws.Cell(1, 1).Style.Font.Bold = true;
            ws.Cell(1, 1).Style.Font.FontSize = 14;
            ws.Cell(2, 1).Value = _vm.PlanStatsText
                + " Hàng rào: chiều dài khoảng = số tấm × chiều dài 1 tấm.";
            ws.Cell(2, 1).Style.Font.Italic = true;
            var head = new[] { "STT", "Tên", "Nhóm", "Số lượng", "Chiều dài (m)", "Ghi chú" };
            for (var j = 0; j < head.Length; j++) ws.Cell(4, j + 1).Value = head[j];
            var hr = ws.Range(4, 1, 4, head.Length);
            hr.Style.Font.Bold = true;
            hr.Style.Fill.BackgroundColor = ClosedXML.Excel.XLColor.FromHtml("#E2EFDA");
            hr.Style.Alignment.Horizontal = ClosedXML.Excel.XLAlignmentHorizontalValues.Center;
            // Data rows follow the header, which sits on row 4.
            var r = 5;
            foreach (var row in _vm.PlanStats)
            {
                ws.Cell(r, 1).Value = row.No;
                ws.Cell(r, 2).Value = row.Name;
                ws.Cell(r, 3).Value = row.CategoryText;
                ws.Cell(r, 4).Value = row.Count;
                // The length cell is left empty for rows whose length is not positive.
                if (row.Length > 0) ws.Cell(r, 5).Value = row.Length;
                ws.Cell(r, 6).Value = row.NoteText;
                r++;
            }
            // Math.Max keeps the ranges valid when there are no statistics rows. With r still at
            // 5, the border covers only header row 4 and the format covers only row 5.
            var data = ws.Range(4, 1, Math.Max(4, r - 1), head.Length);
            data.Style.Border.OutsideBorder = ClosedXML.Excel.XLBorderStyleValues.Thin;
            data.Style.Border.InsideBorder = ClosedXML.Excel.XLBorderStyleValues.Thin;
            ws.Range(5, 5, Math.Max(5, r - 1), 5).Style.NumberFormat.Format = "#,##0.0";
            // Column widths fit rows 4 to r, then column 2 is widened to at least 28.
            ws.Columns(1, head.Length).AdjustToContents(4, r);
            ws.Column(2).Width = Math.Max(ws.Column(2).Width, 28);
            ws.SheetView.FreezeRows(4);
        }

        private async void BtnSheet_Click(object sender, RoutedEventArgs e)
        {
            ShowPlanTab();
            CommitFocusedTextBox();  // chữ đang gõ ở ô Mặt bằng (tiêu đề, banner...) vào
            // SheetBusy blocks a second export while one is running. It is checked after the text
            // commit.
            if (_vm.SheetBusy) return;
            // Exporting waits until any open 3D operation (`_mode` not null) is finished or
            // cancelled.
            if (_mode != null) { SetStatus("Đang có thao tác dở trong vùng 3D: xong hoặc "
                + "Esc rồi xuất bản vẽ.", true); return; }
            // Export is refused while the 3D view is hidden; the message asks the user to open the
            // 3D View tab.
            if (!Video4DExportService.IsViewerShown()) { SetStatus("Mở tab 3D View (vùng "
                + "3D đang bị che) rồi xuất bản vẽ.", true); return; }
            // The default name joins the paper name and today's date as yyyyMMdd. The filter also
            // offers PNG.
            var dialog = new SaveFileDialog
            {
                Title = "Xuất bản vẽ tổng mặt bằng thi công",
                Filter = "PDF (*.pdf)|*.pdf|Ảnh PNG (*.png)|*.png",
                DefaultExt = ".pdf",
                AddExtension = true,
                FileName = "TongMatBang_" + _vm.SheetPaperName + "_"
                    + DateTime.Now.ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture) + ".pdf"
            };
            bool? picked;
            // A failure to open the dialog is reported in the status bar instead of being thrown.
            try
            {
                picked = dialog.ShowDialog();
            }
            catch (Exception ex)
            {
                SetStatus("Không mở được hộp chọn nơi lưu: " + ex.Message, true);
                return;
            }
            if (picked != true) { SetStatus("Đã huỷ xuất bản vẽ.", false); return; }
            var path = dialog.FileName;
            // Busy is set before the try, and the finally resets it on every exit, including the
            // early return after close.
            _vm.SheetBusy = true;
            try
            {
                SetSheet("Đang dựng bản vẽ mặt bằng...");
                // SetSheet is passed as the progress callback, so export steps update the sheet
                // status while it runs.
                var (info, err) = await SitePlanSheet.ExportAsync(
                    _vm.SheetOptions(), path, SetSheet);
                if (_closed) return;
                // A returned error or a missing info result both count as failure. An unknown
                // error gets a fallback text.
                if (err != null || info == null)
                {
                    _vm.SheetStatus = "Không xuất được bản vẽ: " + (err ?? "lỗi không rõ");
                    SetStatus(_vm.SheetStatus, true);
                    return;
                }
                _vm.SheetStatus = "Đã xuất " + System.IO.Path.GetFileName(path)
                    + ": khổ " + info.Paper + ", tỉ lệ 1:" + info.Scale + ", " + info.Items
                    + " mục, " + info.Rows + " loại trong chú giải"
                    + (info.Warnings > 0 ? ", " + info.Warnings + " cảnh báo" : "") + ".";
                SetStatus(_vm.SheetStatus, false);
                if (BTMessage.Show(this, _vm.SheetStatus + "\n\nMở file ngay?",
                    "Bản vẽ tổng mặt bằng", MessageButtons.YesNo, MessageInfo.Question) == MessageResult.Yes)
                {
                    // UseShellExecute opens the file with the application associated with its
                    // extension. A failure is only reported.
                    try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); }
                    catch (Exception ex) { SetStatus("Không mở được file: " + ex.Message, true); }
                }
            }
            catch (Exception ex)
            {
                _vm.SheetStatus = "Xuất bản vẽ lỗi: " + ex.Message;
                SetStatus(_vm.SheetStatus, true);
            }
            finally
            {
                _vm.SheetBusy = false;
            }
        }
    }
}
