/*
 * Builds a fence and temporary railing quantity worksheet in an Excel workbook, drives the
 * plan-stage table buttons, and exports a one-PDF sheet set. The export takes each checked stage
 * in turn: it sets the 3D view to the stage's date, phase or the current time, then renders a
 * page. When all pages render, they are written together. Static entry points let other windows
 * start drawing, planting or type refreshes on the open window through OpenWin. The code shares
 * _vm, _mode, _closed and _lastDefId, and most handlers call CommitFocusedTextBox before touching
 * the view model so a pending text edit is not lost.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;

namespace GalvoFen.Anim4D;

/// <summary>
/// Cửa sổ VẼ TỔNG MẶT BẰNG THI CÔNG: bảng giai đoạn, xuất bộ bản vẽ theo giai đoạn,
/// bảng khối lượng hàng rào, lan can tạm.
/// </summary>
public partial class SiteLayoutWIN : Window
{
    /// <summary>
    /// Adds the utility quantity sheet first, then a sheet for every route whose kind is not a
    /// utility, with a totals row and, when any route has paint, a paint-by-colour table below.
    /// </summary>
    private void AddRouteQtySheet(ClosedXML.Excel.XLWorkbook wb)
    {
        AddUtilQtySheet(wb);
        // A null Routes list gives null here, which is handled the same as an empty list.
        var qs = _vm.Doc.Routes?.Where(x => !x.Kind.IsUtil).ToList();
        // With no non-utility routes the fence sheet is skipped, but the utility sheet added above
        // stays in the workbook.
        if (qs == null || qs.Count == 0) return;
        var wq = wb.Worksheets.Add("Khoi luong hang rao");
        wq.Cell(1, 1).Value = "KHỐI LƯỢNG HÀNG RÀO, LAN CAN TẠM";
        wq.Cell(1, 1).Style.Font.Bold = true; wq.Cell(1, 1).Style.Font.FontSize = 14;
        wq.Cell(2, 1).Value = "Chiều dài theo mặt bằng. Rào = chiều dài tuyến trừ cổng, khoảng hở. Diện tích tấm = chiều dài rào x chiều cao tấm (lan can có lưới chắn: cao lưới). Sơn tính 1 mặt ngoài.";
        wq.Cell(2, 1).Style.Font.Italic = true;
        // The 24 headers fix the column numbers used below; inserting a header shifts every later
        // Cell index, the SUM column list and the format ranges.
        string[] h = { "STT", "Tuyến", "Kiểu", "Cao (m)", "Nhịp trụ, khung (m)", "Dài tuyến (m)", "Dài rào (m)",
            "Tấm", "Số tấm tôn đứng", "Diện tích tấm (m²)", "Số trụ, khung đỡ", "Trụ, khung cổng",
            "Cổng (cái)", "Rộng cổng (m)", "Khoảng hở (cái)", "Số thanh ngang", "Thanh ngang (m)",
            "Ván chặn chân (m)", "Móng trụ (cái)", "BT móng trụ (m³)", "Sơn mặt ngoài (m²)",
            "Sơn theo màu", "Có mặt", "Ghi chú" };
        for (int i = 0; i < h.Length; i++) wq.Cell(4, i + 1).Value = h[i];
        var hr = wq.Range(4, 1, 4, h.Length);
        hr.Style.Font.Bold = true; hr.Style.Fill.BackgroundColor = ClosedXML.Excel.XLColor.FromHtml("#FFF2CC");
        hr.Style.Alignment.Horizontal = ClosedXML.Excel.XLAlignmentHorizontalValues.Center; hr.Style.Alignment.WrapText = true;
        // Data rows start at 5, under the header on row 4, leaving row 3 blank.
        int r = 5, stt = 1;
        // Collects every route's paint entries so they can be regrouped by colour across routes
        // after the main table.
        var allPaint = new List<(string Name, string Color, double Area, string Route)>();
        foreach (var x in qs)
        {
            var v = SiteRouteQty.Of(x);
            var k = x.Kind;
            wq.Cell(r, 1).Value = stt++; wq.Cell(r, 2).Value = x.Name; wq.Cell(r, 3).Value = k.Name;
            wq.Cell(r, 4).Value = x.H; wq.Cell(r, 5).Value = x.S;
            wq.Cell(r, 6).Value = v.Len; wq.Cell(r, 7).Value = v.Fence;
            // Vertical panel kinds append the sheet width with two decimals, for example 0.9
            // becomes "0.90"; kinds without a panel show the net name instead.
            wq.Cell(r, 8).Value = k.HasPanel ? (k.Vertical ? k.PanelName + " rộng " + v.SheetW.ToString("0.00", SiteLayoutVM.Vn) + " m" : k.PanelName) : v.NetName;
            // Zero-valued optional quantities leave the cell blank rather than writing 0; SUM
            // treats blanks as zero.
            if (v.Sheets > 0) wq.Cell(r, 9).Value = v.Sheets;
            if (k.HasPanel || v.NetArea > 0) wq.Cell(r, 10).Value = v.Area;
            wq.Cell(r, 11).Value = v.Posts; wq.Cell(r, 12).Value = v.GatePosts; wq.Cell(r, 13).Value = v.Gates;
            if (v.Gates > 0) wq.Cell(r, 14).Value = v.GateW;
            wq.Cell(r, 15).Value = v.Gaps;
            if (v.RailN > 0) { wq.Cell(r, 16).Value = v.RailN; wq.Cell(r, 17).Value = v.RailLen; }
            if (v.Kick > 0) wq.Cell(r, 18).Value = v.Kick;
            if (v.Footings > 0) { wq.Cell(r, 19).Value = v.Footings; wq.Cell(r, 20).Value = v.FootingVol; }
            if (v.Paint.Count > 0)
            {
                wq.Cell(r, 21).Value = v.PaintArea;
                wq.Cell(r, 22).Value = string.Join("; ", v.Paint.Select(p => p.Name + " " + p.Area.ToString("N2", SiteLayoutVM.Vn) + " m²"));
                foreach (var p in v.Paint) allPaint.Add((p.Name, p.Color, p.Area, x.Name));
            }
            // Hidden routes are still listed and counted, only marked as hidden in the presence
            // column.
            wq.Cell(r, 23).Value = x.Hidden ? "Đang ẩn" : x.PresenceText;
            string rn = k.Vertical ? k.RailTemplate.Name : string.Join(", ", k.Rails.Select(z => z.Name));
            // For vertical kinds the note lists brace length times post count and the resulting
            // total, plus base plates when there are any.
            string col = k.Vertical ? (v.FrameName + ": ống chống " + v.BraceLen.ToString("N2", SiteLayoutVM.Vn) + " m x " + v.Posts + " = " + v.BraceTotal.ToString("N1", SiteLayoutVM.Vn) + " m"
                + (v.Plates > 0 ? ", " + v.Plates + " bản mã" : "")) : "";
            string dec = v.DecalImages <= 0 ? "" : "Ảnh decal " + v.DecalImages + " lần dán, " + v.DecalArea.ToString("N2", SiteLayoutVM.Vn) + " m²";
            // Blank or whitespace parts are dropped so the note has no empty "; " separators.
            wq.Cell(r, 24).Value = string.Join("; ", new[] { k.PostName, col, rn, dec, x.Note ?? "" }.Where(z => !string.IsNullOrWhiteSpace(z)));
            r++;
        }
        // r now points one row below the last route, so the totals row follows the data directly.
        wq.Cell(r, 2).Value = "Tổng"; wq.Cell(r, 2).Style.Font.Bold = true;
        // Columns 1 to 5, 8, 16 and 22 to 24 are not summed.
        foreach (int c in new[] { 6, 7, 9, 10, 11, 12, 13, 14, 15, 17, 18, 19, 20, 21 })
        {
            string L = ClosedXML.Excel.XLHelper.GetColumnLetterFromNumber(c);
            // With three routes in rows 5 to 7, r is 8 and column F gets SUM(F5:F7).
            wq.Cell(r, c).FormulaA1 = $"SUM({L}5:{L}{r - 1})"; wq.Cell(r, c).Style.Font.Bold = true;
        }
        var all = wq.Range(4, 1, r, h.Length); all.Style.Border.OutsideBorder = all.Style.Border.InsideBorder = ClosedXML.Excel.XLBorderStyleValues.Thin;
        // Format ranges end at r, so the totals row gets the same number format as the data.
        wq.Range(5, 4, r, 7).Style.NumberFormat.Format = "#,##0.00";
        wq.Range(5, 10, r, 10).Style.NumberFormat.Format = "#,##0.00";
        wq.Range(5, 14, r, 14).Style.NumberFormat.Format = "#,##0.00";
        wq.Range(5, 17, r, 18).Style.NumberFormat.Format = "#,##0.00";
        wq.Range(5, 20, r, 20).Style.NumberFormat.Format = "#,##0.000";
        wq.Range(5, 21, r, 21).Style.NumberFormat.Format = "#,##0.00";
        // Remembers the totals row so auto-fit below measures only the main table, not the paint
        // table.
        int last = r;
        // bảng sơn theo màu
        if (allPaint.Count > 0)
        {
            // Leaves one empty row between the main table and the paint table.
            r += 2;
            wq.Cell(r, 2).Value = "SƠN MẶT NGOÀI THEO MÀU"; wq.Cell(r, 2).Style.Font.Bold = true; r++;
            int hs = r;
            string[] ps = { "STT", "Màu", "Mã màu", "Diện tích (m²)", "Tuyến" };
            for (int i = 0; i < ps.Length; i++) wq.Cell(hs, i + 1).Value = ps[i];
            var phr = wq.Range(hs, 1, hs, ps.Length);
            phr.Style.Font.Bold = true; phr.Style.Fill.BackgroundColor = ClosedXML.Excel.XLColor.FromHtml("#FFF2CC");
            phr.Style.Alignment.Horizontal = ClosedXML.Excel.XLAlignmentHorizontalValues.Center;
            r++;
            int ps2 = 1;
            // Groups by paint name and lower-cased colour code, so codes differing only in letter
            // case merge; groups with the largest total area come first.
            foreach (var g in allPaint.GroupBy(p => (p.Name, p.Color.ToLowerInvariant())).OrderByDescending(g => g.Sum(p => p.Area)))
            {
                wq.Cell(r, 1).Value = ps2++; wq.Cell(r, 2).Value = g.Key.Name;
                // The lower-cased code from the group key is what gets written.
                wq.Cell(r, 3).Value = g.Key.Item2;
                // If the code cannot be parsed as a colour, the exception is swallowed and the
                // cell keeps its default fill.
                try { wq.Cell(r, 3).Style.Fill.BackgroundColor = ClosedXML.Excel.XLColor.FromHtml(g.Key.Item2); } catch { }
                // The area is rounded to three decimals, while the format below shows two.
                wq.Cell(r, 4).Value = System.Math.Round(g.Sum(p => p.Area), 3);
                // A route that contributes several entries of the same colour is named once.
                wq.Cell(r, 5).Value = string.Join(", ", g.Select(p => p.Route).Distinct());
                r++;
            }
            wq.Cell(r, 2).Value = "Tổng"; wq.Cell(r, 2).Style.Font.Bold = true;
            // Sums from the row after the paint header to the last colour row.
            wq.Cell(r, 4).FormulaA1 = $"SUM(D{hs + 1}:D{r - 1})"; wq.Cell(r, 4).Style.Font.Bold = true;
            var pall = wq.Range(hs, 1, r, ps.Length); pall.Style.Border.OutsideBorder = pall.Style.Border.InsideBorder = ClosedXML.Excel.XLBorderStyleValues.Thin;
            wq.Range(hs + 1, 4, r, 4).Style.NumberFormat.Format = "#,##0.00";
        }
        // Auto-fits columns on rows 4 to last only, so long paint-table text does not widen them.
        wq.Columns(1, h.Length).AdjustToContents(4, last);
        wq.Column(2).Width = System.Math.Max(wq.Column(2).Width, 20);
        // Columns 22 and 24 hold long joined text, so their width is held between 30 and 80.
        wq.Column(22).Width = System.Math.Min(System.Math.Max(wq.Column(22).Width, 30), 80);
        wq.Column(24).Width = System.Math.Min(System.Math.Max(wq.Column(24).Width, 30), 80);
        // Freezing four rows keeps the title, note and header visible while scrolling.
        wq.Row(4).Height = 30; wq.SheetView.FreezeRows(4);
    }

    private void BtnPlanStageAdd_Click(object sender, RoutedEventArgs e)
    {
        // Pushes a pending edit in a focused text box into the view model before the stage list
        // changes.
        CommitFocusedTextBox();
        var added = _vm.AddPlanStage();
        // The grid scrolls only when the view model actually returned a new stage.
        if (added != null) GridPlanStages.ScrollIntoView(added);
    }

    private void BtnPlanStageDel_Click(object sender, RoutedEventArgs e)
    {
        CommitFocusedTextBox();
        // The name is read before removal because the selection changes afterwards.
        var name = _vm.SelectedPlanStage?.Name;
        if (_vm.RemoveSelectedPlanStage())
            SetStatus("Đã xoá giai đoạn \"" + name + "\" (Ctrl+Z để hoàn tác).");
    }

    /// <summary>Chọn công tác trong tiến độ gán vào giai đoạn đang chọn: giai đoạn vẽ theo
    /// ngày của công tác đó.</summary>
    private void BtnPlanStageTask_Click(object sender, RoutedEventArgs e)
    {
        // Without a selected stage there is nothing to link, so the picker is not opened.
        if (_vm.SelectedPlanStage == null) { SetStatus("Chọn 1 giai đoạn trong bảng trước.", true); return; }
        CommitFocusedTextBox();
        // With no task definitions in the project, no task date could be picked, so the user is
        // told to set up a schedule first.
        if (SiteTasks.Definitions().Count == 0)
        { SetStatus("Dự án chưa có tiến độ (tab 4D, TimeLiner) nên chưa lấy ngày từ công tác được.", true); return; }
        var dlg = new SiteTaskPickWIN(_lastDefId) { Owner = this };
        if (dlg.ShowDialog() != true || dlg.Result == null) return;
        // The part of TaskRef before the first '|' is kept and passed to the next picker so it
        // opens on the same definition.
        _lastDefId = dlg.Result.TaskRef.Split('|')[0];
        _vm.LinkSelectedPlanStage(dlg.Result);
        // The stage name is read after linking, from the still-selected stage.
        SetStatus($"Giai đoạn \"{_vm.SelectedPlanStage?.Name}\" vẽ theo ngày {dlg.Result.Date:dd/MM/yyyy} của \"{dlg.Result.TaskName}\" (tự cập nhật khi tiến độ đổi).");
    }

    /// <summary>Ngày kết thúc của một giai đoạn (phase); null nếu không đọc được.</summary>
    private static System.DateTime? PhaseEnd(string phaseId)
    {
        // Empty or null ids return null without touching the phase service; any exception in the
        // lookup also gives null.
        if (string.IsNullOrEmpty(phaseId)) return null;
        try { var ps = Phasing.PhaseService.Instance; TimeLiner.TimeLinerVM t;
              // Takes the EndDate of the window whose Id matches; no match gives null.
              return ps.Windows(ps.MasterProject(out t)).FirstOrDefault(w => w.Id == phaseId)?.EndDate; }
        catch { return null; }
    }

    /// <summary>Ngày một giai đoạn: ngày công tác liên kết hoặc ngày nhập trực tiếp;
    /// null nếu không có.</summary>
    private static System.DateTime? StageDate(SitePlanStage st)
    {
        // A linked task wins; the directly entered date is used when there is no link, the link
        // does not resolve, or resolving throws.
        if (st.TaskRef != null)
            try { var ok = SiteTasks.Resolve(st.TaskRef); if (ok != null) return ok.Value.Item1.Date; }
            catch { }
        return st.DateValue;
    }

    /// <summary>Xuất cả bộ bản vẽ: một PDF, mỗi giai đoạn được tick một tờ (đặt vùng 3D
    /// theo ngày hoặc phase của giai đoạn rồi dựng tờ). Lỗi thì báo trên bảng, không quăng
    /// ra ngoài.</summary>
    private async void BtnSheetSet_Click(object sender, RoutedEventArgs e)
    {
        ShowPlanTab();
        CommitFocusedTextBox();
        // Guards against starting a second export while one is running.
        if (_vm.SheetBusy) return;
        // An unfinished 3D operation in _mode would conflict with moving the view between stages.
        if (_mode != null) { SetStatus("Đang có thao tác dở trong vùng 3D: xong hoặc Esc rồi xuất bản vẽ.", true); return; }
        var stages = _vm.CheckedStages();
        if (stages.Count == 0) { SetStatus("Tick ô In ở ít nhất 1 giai đoạn.", true); return; }
        // Pages are rendered from the 3D view, so it must be visible.
        if (!TimeLiner.Video4DExportService.IsViewerShown())
        { SetStatus("Mở tab 3D View (vùng 3D đang bị che) rồi xuất bộ bản vẽ.", true); return; }
        var dlg = new SaveFileDialog
        {
            Title = "Xuất bộ bản vẽ tổng mặt bằng thi công",
            Filter = "PDF (*.pdf)|*.pdf",
            DefaultExt = ".pdf",
            AddExtension = true,
            FileName = "TongMatBang_" + stages.Count + "GiaiDoan_" + _vm.SheetPaperName + "_" + DateTime.Now.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + ".pdf",
        };
        bool? picked;
        // A failure to open the dialog is reported in the status bar instead of propagating out of
        // the async void handler.
        try { picked = dlg.ShowDialog(); }
        catch (System.Exception ex) { SetStatus("Không mở được hộp chọn nơi lưu: " + ex.Message, true); return; }
        if (picked != true) { SetStatus("Đã huỷ xuất bộ bản vẽ."); return; }
        string path = dlg.FileName;
        // Set only after a path is chosen; the finally block clears it on every exit from the try,
        // including early returns.
        _vm.SheetBusy = true;
        var s4d = new SitePlan4D();
        var pages = new List<(byte[] Png, string Paper)>();
        var notes = new List<string>();
        try
        {
            // True when at least one stage draws by date and actually has one; this is passed to
            // BeginAsync.
            bool haveDates = stages.Any(x => x.Day == "date" && StageDate(x) != null);
            // A false result aborts the whole export with the reported problem; a problem returned
            // with success is kept as a note instead.
            if (!await s4d.BeginAsync(haveDates))
            { _vm.SheetStatus = s4d.Problem ?? "Không đặt được ngày tiến độ."; SetStatus(_vm.SheetStatus, true); return; }
            if (s4d.Problem != null) notes.Add(s4d.Problem);
            for (int i = 0; i < stages.Count; i++)
            {
                // _closed is checked after each await; returning here still runs the finally block
                // that ends the 4D session.
                if (_closed) return;
                var st = stages[i];
                // "date" uses StageDate, "phase" uses the phase end date, and any other mode has
                // no date.
                DateTime? day = st.Day == "date" ? StageDate(st) : st.Day == "phase" ? PhaseEnd(st.PhaseId) : (DateTime?)null;
                // Không có ngày công tác hoặc chưa chọn phase: vẽ theo hiện giờ.
                string mode = st.Day == "date" && day == null ? "now" : (st.Day == "phase" && string.IsNullOrEmpty(st.PhaseId) ? "now" : st.Day);
                SetPlanStatus($"Tờ {i + 1}/{stages.Count} \"{st.Name}\": đặt vùng 3D theo giai đoạn...");
                // Phase stages are applied by phase id; every other mode, including the fallback
                // "now", is applied with mode and day.
                if (mode == "phase") await s4d.ApplyPhaseAsync(st.PhaseId);
                else await s4d.ApplyAsync(mode, day);
                if (_closed) return;
                // A missing cut level does not stop the page; it is recorded as a note and the
                // page is still rendered.
                if (st.Cut == "level" && (st.CutLevel == null || AnimLevelService.ElevationOf(st.CutLevel) == null))
                    notes.Add($"\"{st.Name}\": không tìm thấy cao độ tầng {st.CutLevel}, vẽ từ trên mái");
                // The date printed on the sheet is passed only for date and phase modes, so stages
                // that fell back to "now" print none.
                var (png, info, err) = await SitePlanSheet.RenderAsync(
                    _vm.StageSheetOptions(st, i + 1, stages.Count, (mode == "date" || mode == "phase") ? day : null),
                    t => SetPlanStatus($"Tờ {i + 1}/{stages.Count} \"{st.Name}\": {t.TrimEnd('.').ToLower(SiteLayoutVM.Vn)}..."));
                if (_closed) return;
                // One failed page aborts the whole set, and no PDF is written.
                if (err != null || png == null)
                { _vm.SheetStatus = "Tờ \"" + st.Name + "\" không dựng được: " + (err ?? "lỗi không rõ"); SetStatus(_vm.SheetStatus, true); return; }
                // Uses the paper reported by the render, falling back to the selected paper name.
                pages.Add((png, info?.Paper ?? _vm.SheetPaperName));
            }
        }
        catch (System.Exception ex) { _vm.SheetStatus = "Xuất bộ bản vẽ lỗi: " + ex.Message; SetStatus(_vm.SheetStatus, true); return; }
        finally { await s4d.EndAsync(); _vm.SheetBusy = false; }
        // The PDF is written only after every checked stage has rendered.
        try { SitePlanSheet.WritePdf(pages, path, "Tổng mặt bằng thi công"); }
        catch (System.Exception ex) { _vm.SheetStatus = "Không ghi được file (file đang mở ở phần mềm khác?): " + ex.Message; SetStatus(_vm.SheetStatus, true); return; }
        _vm.SheetStatus = $"Đã xuất {Path.GetFileName(path)}: {pages.Count} tờ ("
            + string.Join(", ", stages.Select(x => x.Name)) + ")"
            + (notes.Count > 0 ? ". Lưu ý: " + string.Join("; ", notes) : "") + ".";
        // The status is flagged as a warning when any notes were collected.
        SetStatus(_vm.SheetStatus, notes.Count > 0);
        if (BTMessage.Show(this, _vm.SheetStatus + "\n\nMở file ngay?", "Bộ bản vẽ tổng mặt bằng",
                MessageButtons.YesNo, MessageInfo.Question) == MessageResult.Yes)
            try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); }
            catch (System.Exception ex) { SetStatus("Không mở được file: " + ex.Message, true); }
    }

    /// <summary>Bắt đầu vẽ tuyến mới hoặc đường mới từ ngoài cửa sổ; false nếu cửa sổ
    /// chưa mở.</summary>
    internal static async System.Threading.Tasks.Task<bool> StartNewFromOutsideAsync(string what)
    {
        // OpenWin is null when no window is open, and the caller gets false.
        var w = OpenWin;
        if (w == null) return false;
        // Refreshes the type lists before drawing starts.
        w._vm.RaiseNewTypes();
        // "road" starts a road; any other value starts a route with a null argument.
        if (what == "road") await w.StartRoadAsync();
        else await w.StartRouteAsync(null);
        return true;
    }

    /// <summary>Bắt đầu trồng cây (hoặc hàng cây) theo mẫu thư viện từ ngoài cửa sổ; false
    /// nếu cửa sổ chưa mở hoặc không tìm thấy mẫu hợp lệ.</summary>
    internal static async System.Threading.Tasks.Task<bool> StartPlantFromOutsideAsync(string kind, string libId)
    {
        var w = OpenWin;
        if (w == null) return false;
        // Only a library row with the given id and no validation errors is accepted.
        var row = w._vm.Libs.FirstOrDefault(r => r.Id == libId && !r.HasErrors);
        if (row == null) return false;
        w._vm.SetPlantSpecies(new[] { row });
        // "line" starts a row of plants; any other kind is passed through to StartPlantAsync.
        if (kind == "line") await w.StartLineAsync();
        else await w.StartPlantAsync(kind);
        return true;
    }

    /// <summary>Làm mới danh sách kiểu trong cửa sổ đang mở; chưa mở thì bỏ qua.</summary>
    internal static void RaiseNewTypesOpen() =>
        OpenWin?._vm.RaiseNewTypes();

    /// <summary>Viewmodel của cửa sổ đang mở; null nếu chưa mở.</summary>
    internal static SiteLayoutVM OpenVm => OpenWin?._vm;

    /// <summary>Làm mới danh sách khung tên; lỗi thì bỏ qua.</summary>
    private void HookTitleBlocks()
    {
        // Any exception from the refresh is swallowed.
        try { _vm.RefreshTitleBlocks(); } catch { }
    }
}
