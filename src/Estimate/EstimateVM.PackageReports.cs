/*
 * Builds the summary tables behind several report tabs of an estimate and passes export and
 * PDF-settings requests on to the view. The construction and equipment package tables share one
 * allocation scheme. Each takes its figures from ReportTotals.From and computes a ratio k of its
 * own base cost over the five pre-contingency totals. It then allocates that share of project
 * management, consulting, other and contingency costs. The estimate summary and the item summary
 * lay out totals computed elsewhere, while the escalation section edits the project's yearly rows
 * and then recomputes, notifies and requests a save.
 */
using System;
using System.Linq;
using GalvoFen.Commands;
using GalvoFen.Models;
using GalvoFen.ViewModels;

namespace GalvoFen.Estimate;

public partial class EstimateVM : BaseViewModel, IDisposable
{
    /// <summary>
    /// Does nothing without a project; otherwise it only raises the event, and the subscribing view
    /// does the export.
    /// </summary>
    private void ExportBidTable()
    {
        if (_project == null) return;
        BidTableExportRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Yêu cầu view export bảng đấu thầu ra PDF.</summary>
    public event EventHandler? BidTablePdfExportRequested;
    /// <summary>
    /// Same guard-then-raise pattern: with no project the request is dropped silently.
    /// </summary>
    private void ExportBidTablePdf()
    {
        if (_project == null) return;
        BidTablePdfExportRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Yêu cầu view mở cửa sổ tuỳ biến cài đặt PDF.</summary>
    public event EventHandler? BidTablePdfSettingsRequested;
    /// <summary>
    /// The view opens the settings window in response to this event; nothing here reads or stores
    /// settings.
    /// </summary>
    private void EditBidTablePdfSettings()
    {
        if (_project == null) return;
        BidTablePdfSettingsRequested?.Invoke(this, EventArgs.Empty);
    }

    // ===== Đóng gói xây dựng (tab Đơn giá + auto hệ số phân bổ) =====

    public System.Windows.Input.ICommand ExportConstructionPackageCommand =>
        _exportConstructionPackageCommand ??= new RelayCommand(_ => ExportConstructionPackage());

    /// <summary>
    /// Each command is created on first read and cached in its backing field, so bindings always
    /// get the same instance. None of these three passes a CanExecute predicate, so the
    /// null-project check lives inside the called method.
    /// </summary>
    public System.Windows.Input.ICommand ExportConstructionPackagePdfCommand =>
        _exportConstructionPackagePdfCommand ??= new RelayCommand(_ => ExportConstructionPackagePdf());

    public System.Windows.Input.ICommand EditConstructionPackagePdfSettingsCommand =>
        _editConstructionPackagePdfSettingsCommand ??= new RelayCommand(_ => EditConstructionPackagePdfSettings());

    /// <summary>Tên dự án (binding cho header bảng).</summary>
    public string ConstructionPackageProjectName => _project?.Name ?? "(chưa có dự án)";

    /// <summary>Giá dự toán gói thầu XD — tổng dòng cuối bảng.</summary>
    public double ConstructionPackageGrandTotal => _project is null
        ? 0d
        : CalcConstructionPackage(_project).GrandTotal;

    /// <summary>Tỉ lệ phân bổ k = G_XD / Σ chắc chắn.</summary>
    public double ConstructionPackageRatio => _project is null
        ? 0d
        : CalcConstructionPackage(_project).Ratio;

    /// <summary>
    /// k = G_XD / (G_XD + G_TB + G_QLDA + G_TV + G_K). Each of G_QLDA, G_TV, G_K and contingency
    /// G_DP is multiplied by k and passed through ReportMoney.R, and the grand total adds G_XD
    /// unchanged to those four results. Example: 600, 200, 50, 100 and 50 sum to 1000, so k = 0.6.
    /// With G_DP = 100 the allocated parts are 30, 60, 30 and 60, and the total is 780.
    /// </summary>
    private static PkgCalc CalcConstructionPackage(EstimateProject p)
    {
        // ReportTotals.From runs on every call, and both the grand-total and ratio properties call
        // this method, so reading both computes the totals twice.
        var t = ReportTotals.From(p);
        var gXD = t.Construction;          // 100% G_XD gốc
        var gTB = t.Equipment;
        var gQLDA = t.ProjectMgmt;
        var gTV = t.Consulting;
        var gK = t.Other;
        var gDP = t.GxdctContingency;

        // Contingency is left out of this denominator but is still allocated by the same k below.
        var sumUncertain = gXD + gTB + gQLDA + gTV + gK; // Σ chắc chắn chưa gồm dự phòng
        // When the sum is zero or below the threshold, k falls to 0 instead of dividing. Every
        // allocated share is then R(0), and the grand total reduces to G_XD.
        var k = sumUncertain > 1e-9 ? gXD / sumUncertain : 0d;

        var gQLDApb = ReportMoney.R(gQLDA * k);
        var gTVpb = ReportMoney.R(gTV * k);
        var gKpb = ReportMoney.R(gK * k);
        var gDPpb = ReportMoney.R(gDP * k);

        // The unallocated source amounts are returned alongside the allocated ones so the table
        // can print formulas showing both the amount and k.
        return new PkgCalc
        {
            Gxd = gXD, Gqlda = gQLDA, Gtv = gTV, Gk = gK, Gdp = gDP,
            GqldaPb = gQLDApb, GtvPb = gTVpb, GkPb = gKpb, GdpPb = gDPpb,
            Ratio = k,
            GrandTotal = gXD + gQLDApb + gTVpb + gKpb + gDPpb,
        };
    }

    /// <summary>Dựng lại bảng "Tổng hợp chi phí đóng gói thầu xây dựng".</summary>
    public void RebuildConstructionPackage()
    {
        // Rows are cleared and the name is raised before the null check, so unloading the project
        // leaves an empty table with the fallback name.
        ConstructionPackageRows.Clear();
        OnPropertyChanged(nameof(ConstructionPackageProjectName));

        var p = _project;
        if (p == null)
        {
            // With no project both properties read 0; raising them here stops the header from
            // keeping the previous project's figures.
            OnPropertyChanged(nameof(ConstructionPackageGrandTotal));
            OnPropertyChanged(nameof(ConstructionPackageRatio));
            return;
        }
        // Every row below reads from this one calculation, so the rows and the bound total agree.
        // The ratio row that follows passes 0 as its value and puts k, formatted as a percent, in
        // the symbol column instead.
        var c = CalcConstructionPackage(p);

        // Dòng phụ: tỉ lệ k
        AddCpkRow("", "Tỉ lệ phân bổ (G_XD / Σ chắc chắn)",
            "G_XD / (G_XD + G_TB + G_QLDA + G_TV + G_K)", 0, $"{c.Ratio:P2}", SummaryRowStyle.Section);
        AddCpkRow("1", "Chi phí xây dựng", "Lấy 100% G_XD công trình", c.Gxd, "G_XD", SummaryRowStyle.Item);
        // The formula text shows the unallocated amount with thousands grouping and k as a percent
        // with two decimals; the amount column holds the allocated value.
        AddCpkRow("2", "Chi phí quản lý dự án phân bổ",
            $"G_QLDA × k = {c.Gqlda:N0} × {c.Ratio:P2}", c.GqldaPb, "G_QLDA_pb", SummaryRowStyle.Item);
        AddCpkRow("3", "Chi phí tư vấn ĐTXD phân bổ",
            $"G_TV × k = {c.Gtv:N0} × {c.Ratio:P2}", c.GtvPb, "G_TV_pb", SummaryRowStyle.Item);
        AddCpkRow("4", "Chi phí khác phân bổ",
            $"G_K × k = {c.Gk:N0} × {c.Ratio:P2}", c.GkPb, "G_K_pb", SummaryRowStyle.Item);
        // The subtotal is summed from the allocated values, so it equals GrandTotal minus GdpPb;
        // in the example 600 + 30 + 60 + 30 = 720.
        var sumBefore = c.Gxd + c.GqldaPb + c.GtvPb + c.GkPb;
        AddCpkRow("", "Cộng (chưa gồm dự phòng)", "G_XD + (G_QLDA + G_TV + G_K) × k",
            sumBefore, "ΣI", SummaryRowStyle.Total);
        AddCpkRow("5", "Chi phí dự phòng phân bổ",
            $"G_DP × k = {c.Gdp:N0} × {c.Ratio:P2}", c.GdpPb, "G_DP_pb", SummaryRowStyle.Item);
        // The last row takes GrandTotal from the calculation rather than adding sumBefore and
        // GdpPb here; both cover the same terms.
        AddCpkRow("", "GIÁ DỰ TOÁN GÓI THẦU XÂY DỰNG",
            "G_XD + (G_QLDA + G_TV + G_K + G_DP) × k", c.GrandTotal, "G_GTXD", SummaryRowStyle.GrandTotal);

        // Raised after the rows are added, so the bindings rerun CalcConstructionPackage against
        // the current project.
        OnPropertyChanged(nameof(ConstructionPackageGrandTotal));
        OnPropertyChanged(nameof(ConstructionPackageRatio));
    }

    public event EventHandler? ConstructionPackageExportRequested;
    /// <summary>
    /// Guard then raise; the view performs the spreadsheet export.
    /// </summary>
    private void ExportConstructionPackage()
    {
        if (_project == null) return;
        ConstructionPackageExportRequested?.Invoke(this, EventArgs.Empty);
    }

    public event EventHandler? ConstructionPackagePdfExportRequested;
    /// <summary>
    /// Guard then raise; the view performs the PDF export.
    /// </summary>
    private void ExportConstructionPackagePdf()
    {
        if (_project == null) return;
        ConstructionPackagePdfExportRequested?.Invoke(this, EventArgs.Empty);
    }

    public event EventHandler? ConstructionPackagePdfSettingsRequested;
    private void EditConstructionPackagePdfSettings()
    {
        if (_project == null) return;
        ConstructionPackagePdfSettingsRequested?.Invoke(this, EventArgs.Empty);
    }

    // ===== Tổng hợp theo bảng tính dự toán CTXD (tab Đơn giá + 5 phần + dự phòng) =====

    public System.Windows.Input.ICommand ExportCtSummaryCommand =>
        _exportCtSummaryCommand ??= new RelayCommand(_ => ExportCtSummary());

    /// <summary>
    /// Cached like the other commands, with no CanExecute predicate; the target methods check for a
    /// project.
    /// </summary>
    public System.Windows.Input.ICommand ExportCtSummaryPdfCommand =>
        _exportCtSummaryPdfCommand ??= new RelayCommand(_ => ExportCtSummaryPdf());

    public System.Windows.Input.ICommand EditCtEstimatePdfSettingsCommand =>
        _editCtEstimatePdfSettingsCommand ??= new RelayCommand(_ => EditCtEstimatePdfSettings());

    /// <summary>Tổng dòng cuối bảng; khi bảng chưa dựng thì lấy chi phí dự toán của dự án.</summary>
    public double CtSummaryGrandTotal =>
        _project is null ? 0d : (_ctSummaryTableTotal ?? ReportMoney.R(_project.ConstructionEstimateCost));

    /// <summary>Dựng tên dự án (binding cho header bảng).</summary>
    public string CtSummaryProjectName => _project?.Name ?? "(chưa có dự án)";

    /// <summary>Dựng lại <see cref="CtSummaryRows"/> từ <see cref="GalvoFen.Models.ReportTotals.From"/>.</summary>
    public void RebuildCtSummary()
    {
        // The cached table total is reset first. While the table is empty, CtSummaryGrandTotal
        // falls back to ConstructionEstimateCost passed through ReportMoney.R, and with no project
        // it reads 0.
        CtSummaryRows.Clear();
        _ctSummaryTableTotal = null;
        OnPropertyChanged(nameof(CtSummaryGrandTotal));
        OnPropertyChanged(nameof(CtSummaryProjectName));

        var p = _project;
        // Returning here leaves the cache null and the table empty; both header values were
        // already raised above.
        if (p == null) return;

        // All rows come from one ReportTotals snapshot. The rows are display only, and the table
        // total is not added up from them.
        var t = ReportTotals.From(p);

        // I. CHI PHÍ XÂY DỰNG — bung chi tiết: VAT/TT/TL/LT HIỂN thị dưới dòng G_XD
        AddCtsRow("1", "Chi phí xây dựng", "Theo bảng TH dự toán hạng mục",
            t.Construction, "G_XD", SummaryRowStyle.Item);
        // Both branches add the same three detail rows, and the G_XD row carries t.Construction
        // either way. The flag only changes labels and formula text. When separate, temporary
        // works appear as an amount with VAT on top; otherwise they appear as a share of T already
        // counted inside G.
        if (t.TempWorksSeparate)
        {
            AddCtsRow("", "- Chi phí xây dựng trước thuế", "T + C + TT + TL", t.ConstructionBeforeVat, "G", SummaryRowStyle.Detail);
            AddCtsRow("", "- Thuế GTGT xây dựng", $"G × {p.VatRate:P0}", t.ConstructionVat, "GTGT", SummaryRowStyle.Detail);
            AddCtsRow("", "- Chi phí nhà tạm để ở và điều hành thi công",
                $"G × {p.TempWorksRate:P2} × (1 + {p.VatRate:P0})", t.TempWorks, "LT", SummaryRowStyle.Detail);
        }
        else
        {
            // LT nằm trong G — chỉ hiển thị, không cộng thêm
            AddCtsRow("", "- Chi phí xây dựng trước thuế", "T + C + LT + TT + TL", t.ConstructionBeforeVat, "G", SummaryRowStyle.Detail);
            AddCtsRow("", "- Thuế GTGT xây dựng", $"G × {p.VatRate:P0}", t.ConstructionVat, "GTGT", SummaryRowStyle.Detail);
            // This row is informational; its amount is already part of G and is not added again
            // anywhere.
            AddCtsRow("", "  (trong G: nhà tạm tại hiện trường)", $"T × {p.TempWorksRate:P2}", t.TempWorks, "LT", SummaryRowStyle.Detail);
        }

        // II. CHI PHÍ THIẾT BỊ
        AddCtsRow("2", "Chi phí thiết bị", "Theo bảng dự toán gói thầu thiết bị",
            t.Equipment, "G_TB", SummaryRowStyle.Item);

        // III. CHI PHÍ QUẢN LÝ DỰ ÁN — có thuế GTGT thì bung trước thuế + thuế GTGT dưới dòng G_QLDA.
        AddCtsRow("3", "Chi phí quản lý dự án",
            t.ProjectMgmtHasVat
                ? "Theo định mức tỉ lệ %, cộng thuế GTGT (thuê tư vấn QLDA)"
                : "Theo định mức tỉ lệ % (TT 12/2021)",
            t.ProjectMgmt, "G_QLDA", SummaryRowStyle.Item);
        // The before-tax and VAT rows appear only when project management carries VAT; the item
        // row's formula text switches on the same flag.
        if (t.ProjectMgmtHasVat)
        {
            AddCtsRow("", "- Trước thuế", "N_QLDA × k × (G_XD + G_TB) trước thuế",
                t.ProjectMgmtBeforeVat, "", SummaryRowStyle.Detail);
            AddCtsRow("", "- Thuế GTGT", $"× {p.ProjectMgmtVatRate:P0}", t.ProjectMgmtVat,
                "", SummaryRowStyle.Detail);
        }

        // IV. TƯ VẤN (đã gồm VAT trên từng đầu mục)
        AddCtsRow("4", "Chi phí tư vấn đầu tư xây dựng", "Σ các đầu mục tư vấn (đã gồm thuế GTGT)",
            t.Consulting, "G_TV", SummaryRowStyle.Item);
        // Consulting always shows its before-tax and VAT split, whatever the VAT flags elsewhere.
        AddCtsRow("", "- Trước thuế", "Σ các đầu mục trước thuế",
            t.ConsultingBeforeVat, "", SummaryRowStyle.Detail);
        AddCtsRow("", "- Thuế GTGT", "Σ thuế GTGT từng đầu mục",
            t.ConsultingVat, "", SummaryRowStyle.Detail);

        // V. CHI PHÍ KHÁC
        AddCtsRow("5", "Chi phí khác", "Σ các khoản chi phí khác",
            t.Other, "G_K", SummaryRowStyle.Item);

        // The subtotal comes straight from ReportTotals rather than from adding the rows above.
        var sumBefore = t.EstimateBeforeContingency; // G_XD + G_TB + G_QLDA + G_TV + G_K
        AddCtsRow("", "Cộng (chưa gồm dự phòng)", "G_XD + G_TB + G_QLDA + G_TV + G_K",
            sumBefore, "ΣI", SummaryRowStyle.Total);

        // VI. DỰ PHÒNG
        AddCtsRow("6", "Chi phí dự phòng", "G_DP1 + G_DP2",
            t.GxdctContingency, "G_DP", SummaryRowStyle.Item);
        // The formula lists the base symbols reported by ReportTotals and shows the quantity
        // contingency rate with one decimal.
        AddCtsRow("", "- Dự phòng khối lượng phát sinh",
            $"({t.GxdctContingencyBaseSymbols}) × {t.QuantityContingencyRate:P1}",
            t.GxdctQuantityContingency, "G_DP1", SummaryRowStyle.Detail);
        AddCtsRow("", "- Dự phòng trượt giá", "Theo bảng dự phòng trượt giá (Σ theo năm)",
            t.PriceContingency, "G_DP2", SummaryRowStyle.Detail);

        // TỔNG DỰ TOÁN — lấy thẳng tổng dự toán, không cộng lại các khoản
        var gDT = t.ConstructionEstimate;
        // Cached so CtSummaryGrandTotal matches the final row. It keeps this value until the next
        // call to this method resets it.
        _ctSummaryTableTotal = gDT;
        AddCtsRow("", "CHI PHÍ DỰ TOÁN XÂY DỰNG CÔNG TRÌNH",
            "G_XD + G_TB + G_QLDA + G_TV + G_K + G_DP", gDT, "Gxdct", SummaryRowStyle.GrandTotal);

        // Only the total is raised here; the project name was raised at the start.
        OnPropertyChanged(nameof(CtSummaryGrandTotal));
    }

    public event EventHandler? CtSummaryExportRequested;
    /// <summary>
    /// Guard then raise; the view performs the spreadsheet export.
    /// </summary>
    private void ExportCtSummary()
    {
        if (_project == null) return;
        CtSummaryExportRequested?.Invoke(this, EventArgs.Empty);
    }

    public event EventHandler? CtSummaryPdfExportRequested;
    /// <summary>
    /// Guard then raise; the view performs the PDF export.
    /// </summary>
    private void ExportCtSummaryPdf()
    {
        if (_project == null) return;
        CtSummaryPdfExportRequested?.Invoke(this, EventArgs.Empty);
    }

    public event EventHandler? CtEstimatePdfSettingsRequested;
    private void EditCtEstimatePdfSettings()
    {
        if (_project == null) return;
        CtEstimatePdfSettingsRequested?.Invoke(this, EventArgs.Empty);
    }

    // ===== Đóng gói thiết bị (tab Đơn giá + auto hệ số phân bổ, mirror construction) =====

    public System.Windows.Input.ICommand ExportEquipmentPackageCommand =>
        _exportEquipmentPackageCommand ??= new RelayCommand(_ => ExportEquipmentPackage());

    /// <summary>
    /// Cached on first read; the null-project check is inside the target method.
    /// </summary>
    public System.Windows.Input.ICommand ExportEquipmentPackagePdfCommand =>
        _exportEquipmentPackagePdfCommand ??= new RelayCommand(_ => ExportEquipmentPackagePdf());

    public System.Windows.Input.ICommand EditEquipmentPackagePdfSettingsCommand =>
        _editEquipmentPackagePdfSettingsCommand ??= new RelayCommand(_ => EditEquipmentPackagePdfSettings());

    public string EquipmentPackageProjectName => _project?.Name ?? "(chưa có dự án)";

    /// <summary>
    /// Each read recomputes the whole equipment calculation.
    /// </summary>
    public double EquipmentPackageGrandTotal => _project is null
        ? 0d
        : CalcEquipmentPackage(_project).GrandTotal;

    public double EquipmentPackageRatio => _project is null
        ? 0d
        : CalcEquipmentPackage(_project).Ratio;

    /// <summary>
    /// Mirrors CalcConstructionPackage with G_TB in the numerator and as the base: k = G_TB / (G_XD
    /// + G_TB + G_QLDA + G_TV + G_K). With the earlier figures, 200 over 1000 gives k = 0.2. The
    /// allocated parts of 50, 100, 50 and 100 are then 10, 20, 10 and 20, for a total of 260.
    /// </summary>
    private static EqPkgCalc CalcEquipmentPackage(EstimateProject p)
    {
        var t = ReportTotals.From(p);
        var gXD = t.Construction;
        var gTB = t.Equipment;
        var gQLDA = t.ProjectMgmt;
        var gTV = t.Consulting;
        var gK = t.Other;
        var gDP = t.GxdctContingency;

        // sumUncertain Σ đủ 5 khoản, k = G_TB / sumUncertain.
        var sumUncertain = gXD + gTB + gQLDA + gTV + gK;
        // Same zero guard as the construction side; with k = 0 the total equals G_TB.
        var k = sumUncertain > 1e-9 ? gTB / sumUncertain : 0d;

        var gQLDApb = ReportMoney.R(gQLDA * k);
        var gTVpb = ReportMoney.R(gTV * k);
        var gKpb = ReportMoney.R(gK * k);
        var gDPpb = ReportMoney.R(gDP * k);

        // G_XD is not stored in the result because the equipment table never prints it.
        return new EqPkgCalc
        {
            Gtb = gTB, Gqlda = gQLDA, Gtv = gTV, Gk = gK, Gdp = gDP,
            GqldaPb = gQLDApb, GtvPb = gTVpb, GkPb = gKpb, GdpPb = gDPpb,
            Ratio = k,
            GrandTotal = gTB + gQLDApb + gTVpb + gKpb + gDPpb,
        };
    }

    public void RebuildEquipmentPackage()
    {
        // Cleared and the name raised before the null check, as in RebuildConstructionPackage.
        EquipmentPackageRows.Clear();
        OnPropertyChanged(nameof(EquipmentPackageProjectName));

        var p = _project;
        if (p == null)
        {
            OnPropertyChanged(nameof(EquipmentPackageGrandTotal));
            OnPropertyChanged(nameof(EquipmentPackageRatio));
            return;
        }
        var c = CalcEquipmentPackage(p);

        // The ratio row again carries 0 as its value and the formatted k in the symbol column.
        AddEqRow("", "Tỉ lệ phân bổ (G_TB / Σ chắc chắn)",
            "G_TB / (G_XD + G_TB + G_QLDA + G_TV + G_K)", 0, $"{c.Ratio:P2}", SummaryRowStyle.Section);
        AddEqRow("1", "Chi phí thiết bị", "Lấy 100% G_TB công trình", c.Gtb, "G_TB", SummaryRowStyle.Item);
        AddEqRow("2", "Chi phí quản lý dự án phân bổ",
            $"G_QLDA × k = {c.Gqlda:N0} × {c.Ratio:P2}", c.GqldaPb, "G_QLDA_pb", SummaryRowStyle.Item);
        AddEqRow("3", "Chi phí tư vấn ĐTXD phân bổ",
            $"G_TV × k = {c.Gtv:N0} × {c.Ratio:P2}", c.GtvPb, "G_TV_pb", SummaryRowStyle.Item);
        AddEqRow("4", "Chi phí khác phân bổ",
            $"G_K × k = {c.Gk:N0} × {c.Ratio:P2}", c.GkPb, "G_K_pb", SummaryRowStyle.Item);
        // The subtotal from the allocated values equals GrandTotal minus GdpPb: 200 + 10 + 20 + 10
        // = 240 in the example.
        var sumBefore = c.Gtb + c.GqldaPb + c.GtvPb + c.GkPb;
        AddEqRow("", "Cộng (chưa gồm dự phòng)", "G_TB + (G_QLDA + G_TV + G_K) × k",
            sumBefore, "ΣI", SummaryRowStyle.Total);
        AddEqRow("5", "Chi phí dự phòng phân bổ",
            $"G_DP × k = {c.Gdp:N0} × {c.Ratio:P2}", c.GdpPb, "G_DP_pb", SummaryRowStyle.Item);
        AddEqRow("", "GIÁ DỰ TOÁN GÓI THẦU THIẾT BỊ",
            "G_TB + (G_QLDA + G_TV + G_K + G_DP) × k", c.GrandTotal, "G_GTTB", SummaryRowStyle.GrandTotal);

        // Raised last so the bound values are recomputed after the rows are rebuilt.
        OnPropertyChanged(nameof(EquipmentPackageGrandTotal));
        OnPropertyChanged(nameof(EquipmentPackageRatio));
    }

    public event EventHandler? EquipmentPackageExportRequested;
    /// <summary>
    /// Guard then raise; the view performs the spreadsheet export.
    /// </summary>
    private void ExportEquipmentPackage()
    {
        if (_project == null) return;
        EquipmentPackageExportRequested?.Invoke(this, EventArgs.Empty);
    }

    public event EventHandler? EquipmentPackagePdfExportRequested;
    /// <summary>
    /// Guard then raise; the view performs the PDF export.
    /// </summary>
    private void ExportEquipmentPackagePdf()
    {
        if (_project == null) return;
        EquipmentPackagePdfExportRequested?.Invoke(this, EventArgs.Empty);
    }

    public event EventHandler? EquipmentPackagePdfSettingsRequested;
    private void EditEquipmentPackagePdfSettings()
    {
        if (_project == null) return;
        EquipmentPackagePdfSettingsRequested?.Invoke(this, EventArgs.Empty);
    }

    // ===== Trượt giá dự phòng theo năm (YearlyEscalation) =====

    public System.Windows.Input.ICommand AddEscalationYearCommand =>
        _addEscalationYearCommand ??= new RelayCommand(_ => AddEscalationYear(), _ => _project != null);

    /// <summary>
    /// Enabled only when the parameter is a YearlyEscalation and a project is loaded. For anything
    /// else the as-cast would give null, which RemoveEscalationYear also rejects.
    /// </summary>
    public System.Windows.Input.ICommand RemoveEscalationYearCommand =>
        _removeEscalationYearCommand ??= new RelayCommand(esc => RemoveEscalationYear(esc as YearlyEscalation),
            esc => esc is YearlyEscalation && _project != null);

    /// <summary>
    /// Enabled only while the project has no escalation rows, matching the guard inside
    /// SeedDefaultYears.
    /// </summary>
    public System.Windows.Input.ICommand SeedDefaultYearsCommand =>
        _seedDefaultYearsCommand ??= new RelayCommand(_ => SeedDefaultYears(), _ => _project != null && _project.YearlyEscalations.Count == 0);

    public System.Windows.Input.ICommand ExportEscalationCommand =>
        _exportEscalationCommand ??= new RelayCommand(_ => ExportEscalation());

    public System.Windows.Input.ICommand ExportEscalationPdfCommand =>
        _exportEscalationPdfCommand ??= new RelayCommand(_ => ExportEscalationPdf());

    public System.Windows.Input.ICommand EditEscalationPdfSettingsCommand =>
        _editEscalationPdfSettingsCommand ??= new RelayCommand(_ => EditEscalationPdfSettings());

    /// <summary>Tên dự án (header bảng tab Trượt giá).</summary>
    public string EscalationProjectName => _project?.Name ?? "(chưa có dự án)";

    /// <summary>Số dòng trong bảng trượt giá.</summary>
    public int EscalationYearCount => _project?.YearlyEscalations.Count ?? 0;

    /// <summary>Tổng vốn giải ngân = Σ CapitalDisbursement. Hiển thị đáy bảng tab Trượt giá.</summary>
    public double EscalationTotalCapital
    {
        // Summed on every read, so it always reflects the current rows; an empty list gives 0.
        get
        {
            if (_project == null) return 0d;
            double sum = 0;
            foreach (var y in _project.YearlyEscalations) sum += y.CapitalDisbursement;
            return sum;
        }
    }

    /// <summary>Tổng dự phòng trượt giá = PriceContingency của dự án.</summary>
    public double EscalationTotalAmount => _project?.PriceContingency ?? 0d;

    /// <summary>
    /// The new row follows the highest existing year, not the last row in the list, so it never
    /// repeats an existing year. For example, rows for Y and Y+2 get Y+3, and the gap is not
    /// filled. An empty list starts at the current calendar year.
    /// </summary>
    private void AddEscalationYear()
    {
        if (_project == null) return;
        // Default year = max + 1, hoặc thisYear nếu list rỗng.
        var nextYear = _project.YearlyEscalations.Count == 0
            ? DateTime.Now.Year
            : _project.YearlyEscalations.Max(e => e.Year) + 1;
        // New rows start with zero disbursement, a 0.04 rate and the forecast flag, so they add
        // nothing to the capital sum until edited.
        _project.YearlyEscalations.Add(new YearlyEscalation
        {
            Year = nextYear,
            CapitalDisbursement = 0d,
            EscalationRate = 0.04, // giá trị khởi đầu — user có thể sửa inline
            Source = "Dự báo",
            IsForecasted = true,
        });
        // Needed after every add or remove so the recomputed totals, bound counts and saved
        // project stay in step.
        OnEscalationCollectionChanged();
    }

    private void RemoveEscalationYear(YearlyEscalation? esc)
    {
        if (esc == null || _project == null) return;
        // If the row is not in the collection nothing is removed, but the recompute, notifications
        // and save still run.
        _project.YearlyEscalations.Remove(esc);
        OnEscalationCollectionChanged();
    }

    /// <summary>Seed 5 năm = current year … current+4.</summary>
    private void SeedDefaultYears()
    {
        if (_project == null) return;
        if (_project.YearlyEscalations.Count > 0) return; // chỉ seed khi bảng rỗng — không ghi đè user data
        // Adds five rows, from the current year through four years later, each with the same
        // defaults as AddEscalationYear.
        var baseYear = DateTime.Now.Year;
        for (int i = 0; i < 5; i++)
        {
            _project.YearlyEscalations.Add(new YearlyEscalation
            {
                Year = baseYear + i,
                CapitalDisbursement = 0d,
                EscalationRate = 0.04,
                Source = "Dự báo",
                IsForecasted = true,
            });
        }
        // Called once after the loop, so the recompute and save happen a single time rather than
        // once per row.
        OnEscalationCollectionChanged();
    }

    /// <summary>Đồng bộ sau mỗi mutation collection: RecomputeTotals, summary notify, save.</summary>
    private void OnEscalationCollectionChanged()
    {
        // The recompute runs before any notification, so bound properties re-read project values
        // after it. A null project skips the recompute, but the notifications and save request
        // still run.
        _project?.RecomputeTotals();
        OnPropertyChanged(nameof(EscalationYearCount));
        OnPropertyChanged(nameof(EscalationTotalCapital));
        OnPropertyChanged(nameof(EscalationTotalAmount));
        // After the escalation values, the wider totals are raised, and the save is requested last
        // so it follows the recompute.
        NotifyAllTotalsChanged();
        RequestSave();
    }

    /// <summary>Public handler — call sau khi user edit cell trong bảng trượt giá.</summary>
    public void OnEscalationCellEdited()
    {
        // Same sequence as OnEscalationCollectionChanged except the row count, which a cell edit
        // does not change.
        _project?.RecomputeTotals();
        OnPropertyChanged(nameof(EscalationTotalCapital));
        OnPropertyChanged(nameof(EscalationTotalAmount));
        NotifyAllTotalsChanged();
        RequestSave();
    }

    public event EventHandler? EscalationExportRequested;
    /// <summary>
    /// Guard then raise; the view performs the spreadsheet export.
    /// </summary>
    private void ExportEscalation()
    {
        if (_project == null) return;
        EscalationExportRequested?.Invoke(this, EventArgs.Empty);
    }

    public event EventHandler? EscalationPdfExportRequested;
    /// <summary>
    /// Guard then raise; the view performs the PDF export.
    /// </summary>
    private void ExportEscalationPdf()
    {
        if (_project == null) return;
        EscalationPdfExportRequested?.Invoke(this, EventArgs.Empty);
    }

    public event EventHandler? EscalationPdfSettingsRequested;
    private void EditEscalationPdfSettings()
    {
        if (_project == null) return;
        EscalationPdfSettingsRequested?.Invoke(this, EventArgs.Empty);
    }

    // ===== Tổng hợp dự toán theo vụ việc =====

    public System.Windows.Input.ICommand ExportMucSummaryCommand =>
        _exportMucSummaryCommand ??= new RelayCommand(_ => ExportMucSummary());

    /// <summary>
    /// Cached on first read; the null-project check is inside the target method.
    /// </summary>
    public System.Windows.Input.ICommand ExportMucSummaryPdfCommand =>
        _exportMucSummaryPdfCommand ??= new RelayCommand(_ => ExportMucSummaryPdf());

    public System.Windows.Input.ICommand EditMucSummaryPdfSettingsCommand =>
        _editMucSummaryPdfSettingsCommand ??= new RelayCommand(_ => EditMucSummaryPdfSettings());

    /// <summary>Tổng cuối bảng = G_XD (100% construction cost).</summary>
    public double MucSummaryGrandTotal => _project is null
        ? 0d
        : ReportTotals.From(_project).Construction;

    /// <summary>Tên dự án → tiêu đề bảng.</summary>
    public string MucSummaryProjectName => _project?.Name ?? "(chưa có dự án)";

    /// <summary>Dựng lại bảng MucSummaryRows.</summary>
    public void RebuildMucSummary()
    {
        // MucSummaryGrandTotal reads ReportTotals directly rather than the rows, so raising it
        // here before the rebuild is harmless.
        MucSummaryRows.Clear();
        OnPropertyChanged(nameof(MucSummaryGrandTotal));
        OnPropertyChanged(nameof(MucSummaryProjectName));

        var p = _project;
        if (p == null) return;

        // Chênh lệch giá vật liệu / nhân công / máy.
        var diffVL = MaterialSummaryDiffTotal;
        var diffNC = LaborSummaryDiffTotal;
        var diffM = MachineSummaryDiffTotal;

        // Đơn giá gốc vật liệu / nhân công / máy.
        var baseVL = MaterialSummaryBaseTotal;
        // The base and difference totals are read from summary properties of this view model, not
        // from ReportTotals.
        var baseNC = LaborSummaryBaseTotal;
        var baseM = MachineSummaryBaseTotal;

        // Round mọi giá trị về VND đồng trước khi cộng.
        baseVL = RoundVND(baseVL);
        // Each part is rounded on its own, so an item row shows RoundVND(base) + RoundVND(diff),
        // not the rounded sum of the raw values.
        baseNC = RoundVND(baseNC);
        baseM  = RoundVND(baseM);
        diffVL = RoundVND(diffVL);
        diffNC = RoundVND(diffNC);
        diffM  = RoundVND(diffM);

        // Read after the item figures. The direct-cost row below takes t.DirectCost from these
        // totals and is not added up from the three item rows.
        var t = ReportTotals.From(p);

        // I. CHI PHÍ TRỰC TIẾP
        AddMucSummaryRow("I", "CHI PHÍ TRỰC TIẾP", "", 0, "", SummaryRowStyle.Section);
        // Each item value is base plus difference as rounded above; the two detail rows under it
        // show those parts separately.
        AddMucSummaryRow("1", "Chi phí vật liệu", "(VLG + CLVL)", baseVL + diffVL, "VL", SummaryRowStyle.Item);
        AddMucSummaryRow("", "- Đơn giá vật liệu gốc", "Theo bảng tính toán, đo bóc khối lượng", baseVL, "VLG", SummaryRowStyle.Detail);
        AddMucSummaryRow("", "- Chênh lệch giá vật liệu", "Theo bảng tổng hợp vật liệu và chênh lệch giá", diffVL, "CLVL", SummaryRowStyle.Detail);
        AddMucSummaryRow("2", "Chi phí nhân công", "(NCG + CLNC) × HS", baseNC + diffNC, "NC", SummaryRowStyle.Item);
        AddMucSummaryRow("", "- Đơn giá nhân công gốc", "Theo bảng tính toán, đo bóc khối lượng", baseNC, "NCG", SummaryRowStyle.Detail);
        AddMucSummaryRow("", "- Chênh lệch giá nhân công", "Theo bảng tổng hợp nhân công và chênh lệch giá", diffNC, "CLNC", SummaryRowStyle.Detail);
        AddMucSummaryRow("3", "Chi phí máy thi công", "(MG + CLM) × HS", baseM + diffM, "M", SummaryRowStyle.Item);
        AddMucSummaryRow("", "- Đơn giá máy thi công gốc", "Theo bảng tính toán, đo bóc khối lượng", baseM, "MG", SummaryRowStyle.Detail);
        AddMucSummaryRow("", "- Chênh lệch giá máy thi công", "Theo bảng tổng hợp máy thi công và chênh lệch giá", diffM, "CLM", SummaryRowStyle.Detail);
        AddMucSummaryRow("", "Chi phí trực tiếp", "VL + NC + M",
            t.DirectCost, "T", SummaryRowStyle.Total);

        // §GIÁN TIẾP / TH1 / VAT / II→IX / GXDCT — engine ConstructionSummaryLines.IndirectToTotal
        foreach (var line in GalvoFen.Models.ConstructionSummaryLines.IndirectToTotal(p, t))
        {
            // Remaining rows come from ConstructionSummaryLines.IndirectToTotal in the order it
            // yields them. A null Value is shown as 0, and any kind other than Section, Total or
            // GrandTotal is drawn as an Item.
            AddMucSummaryRow(line.Stt, line.Content, line.Formula, line.Value ?? 0, line.Symbol,
                line.Kind switch
                {
                    GalvoFen.Models.ConstructionLineKind.Section    => SummaryRowStyle.Section,
                    GalvoFen.Models.ConstructionLineKind.Total      => SummaryRowStyle.Total,
                    GalvoFen.Models.ConstructionLineKind.GrandTotal => SummaryRowStyle.GrandTotal,
                    _                                               => SummaryRowStyle.Item,
                });
        }

        // Raised again after the rows so the bound total matches the current ReportTotals.
        OnPropertyChanged(nameof(MucSummaryGrandTotal));
    }

    public event EventHandler? MucSummaryExportRequested;
    /// <summary>
    /// Guard then raise; the view performs the spreadsheet export.
    /// </summary>
    private void ExportMucSummary()
    {
        if (_project == null) return;
        MucSummaryExportRequested?.Invoke(this, EventArgs.Empty);
    }

    public event EventHandler? MucSummaryPdfExportRequested;
    /// <summary>
    /// Guard then raise; the view performs the PDF export.
    /// </summary>
    private void ExportMucSummaryPdf()
    {
        if (_project == null) return;
        MucSummaryPdfExportRequested?.Invoke(this, EventArgs.Empty);
    }

    public event EventHandler? MucSummaryPdfSettingsRequested;
    /// <summary>
    /// Guard then raise; the view opens the PDF settings window.
    /// </summary>
    private void EditMucSummaryPdfSettings()
    {
        if (_project == null) return;
        MucSummaryPdfSettingsRequested?.Invoke(this, EventArgs.Empty);
    }
}
