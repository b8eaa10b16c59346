/*
 * Builds the report tables shown with an estimate: the total-investment table I.1 from
 * ReportTotals, a detailed unit-price table for each work item, and material, labor and machine
 * aggregates from ResourceAggregateBuilder. The export and PDF-settings commands only raise events
 * for the view to handle, and each does nothing while no project is loaded. Cell-level undo/redo
 * also lives here. BeginCellEdit captures a cell's old value, FlushPendingCellEdit turns a real
 * change into a CellEditUndoCommand, and Undo/Redo move commands between two stacks while
 * _isApplyingUndoRedo stops the replay from being recorded again. After each rebuild, bound totals
 * are refreshed through OnPropertyChanged.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using GalvoFen.Commands;
using GalvoFen.Models;
using GalvoFen.ViewModels;

namespace GalvoFen.Estimate;

public partial class EstimateVM : BaseViewModel, IDisposable
{
    /// <summary>
    /// Each command is created on first read through ??= and cached in its backing field, so every
    /// later read returns the same instance.
    /// </summary>
    public ICommand ExportTotalInvestmentCommand => _exportTotalInvestmentCommand ??= new RelayCommand(_ => ExportTotalInvestment());
    public ICommand ExportTotalInvestmentPdfCommand =>
        _exportTotalInvestmentPdfCommand ??= new RelayCommand(_ => ExportTotalInvestmentPdf());

    public ICommand EditTotalInvestmentPdfSettingsCommand =>
        _editTotalInvestmentPdfSettingsCommand ??= new RelayCommand(_ => EditTotalInvestmentPdfSettings());

    public string TotalInvestmentProjectName => _project?.Name ?? "(chưa có dự án)";

    /// <summary>
    /// Once RebuildTotalInvestment has run, the value cached from the table wins, so the header
    /// always matches the grand-total row. Before that it falls back to the project's stored
    /// TotalInvestmentCost rounded by ReportMoney.R. With no project it is 0.
    /// </summary>
    public double TotalInvestmentGrandTotal =>
        _project != null ? _totalInvestmentTableTotal ?? ReportMoney.R(_project.TotalInvestmentCost) : 0;

    /// <summary>
    /// Same pattern as the grand total, but for the construction estimate cached from
    /// ReportTotals.ConstructionEstimate.
    /// </summary>
    public double TotalInvestmentGxdct =>
        _project != null ? _totalInvestmentTableGxdct ?? ReportMoney.R(_project.ConstructionEstimateCost) : 0;

    /// <summary>Dựng bảng I.1 từ ĐÚNG nguồn công thức (<see cref="ReportTotals"/>); không tự cộng lại.</summary>
    public void RebuildTotalInvestment()
    {
        // Rows are cleared before the null check, so a missing project leaves an empty table. The
        // project name is notified at once because it changes even when the method returns early.
        TotalInvestmentRows.Clear();
        OnPropertyChanged(nameof(TotalInvestmentProjectName));
        EstimateProject? project = _project;
        if (project == null)
        {
            // The cached values are reset so that a project set later cannot show another
            // project's totals through the getters before the next rebuild.
            _totalInvestmentTableTotal = null;
            _totalInvestmentTableGxdct = null;
            OnPropertyChanged(nameof(TotalInvestmentGrandTotal));
            OnPropertyChanged(nameof(TotalInvestmentGxdct));
            return;
        }

        // Every row value comes from this one ReportTotals snapshot and nothing is summed here, so
        // items, subtotals and the grand total cannot drift apart.
        ReportTotals t = ReportTotals.From(project);
        double total = t.TotalInvestment;
        _totalInvestmentTableTotal = total;
        _totalInvestmentTableGxdct = t.ConstructionEstimate;

        // Gives each row's fraction of the total investment. For example, construction 600 on a
        // total of 1,000 gives 0.6. A zero total yields 0 instead of a division by zero.
        double Share(double value) => total != 0 ? value / total : 0;

        AddRow("1", "Chi phí bồi thường, hỗ trợ và tái định cư", "Theo phương án GPMB", t.Compensation, Share(t.Compensation), SummaryRowStyle.Item);
        AddRow("2", "Chi phí xây dựng", "Theo TH dự toán hạng mục (đã gồm thuế + nhà tạm)", t.Construction, Share(t.Construction),
            SummaryRowStyle.Item);
        AddRow("3", "Chi phí thiết bị", "Theo dự toán gói thầu thiết bị", t.Equipment, Share(t.Equipment), SummaryRowStyle.Item);
        // The description depends on whether project management carries VAT. Only in that case are
        // the two detail rows below added, splitting the amount into before-tax and VAT.
        AddRow("4", "Chi phí quản lý dự án",
            t.ProjectMgmtHasVat ? "Theo định mức tỉ lệ %, cộng thuế GTGT (thuê tư vấn QLDA)" : "Theo định mức tỉ lệ % (TT 12/2021)",
            t.ProjectMgmt, Share(t.ProjectMgmt), SummaryRowStyle.Item);
        if (t.ProjectMgmtHasVat)
        {
            AddRow("", "- Trước thuế", "N_QLDA × k × (G_XD + G_TB) trước thuế", t.ProjectMgmtBeforeVat,
                Share(t.ProjectMgmtBeforeVat), SummaryRowStyle.Detail);
            // The VAT rate is formatted with P0, so a rate of 0.1 shows as a whole percentage,
            // 10%.
            AddRow("", "- Thuế GTGT", $"× {project.ProjectMgmtVatRate:P0}", t.ProjectMgmtVat, Share(t.ProjectMgmtVat), SummaryRowStyle.Detail);
        }

        // Consulting always gets its before-tax and VAT detail rows, unlike project management,
        // whose split is conditional.
        AddRow("5", "Chi phí tư vấn đầu tư xây dựng", "Σ các đầu mục tư vấn (đã gồm thuế GTGT)", t.Consulting, Share(t.Consulting),
            SummaryRowStyle.Item);
        AddRow("", "- Trước thuế", "Σ các đầu mục trước thuế", t.ConsultingBeforeVat, Share(t.ConsultingBeforeVat), SummaryRowStyle.Detail);
        AddRow("", "- Thuế GTGT", "Σ thuế GTGT từng đầu mục", t.ConsultingVat, Share(t.ConsultingVat), SummaryRowStyle.Detail);
        AddRow("6", "Chi phí khác", "Σ các khoản chi phí khác", t.Other, Share(t.Other), SummaryRowStyle.Item);
        // The pre-contingency subtotal is read from ReportTotals rather than added from the rows
        // above, in keeping with the no-re-summing rule.
        double beforeC = t.InvestmentBeforeContingency;
        AddRow("", "Cộng (chưa gồm dự phòng)", "G_BT + G_XD + G_TB + G_QLDA + G_TV + G_K", beforeC, Share(beforeC), SummaryRowStyle.Total);
        AddRow("7", "Chi phí dự phòng", "G_DP1 + G_DP2", t.Contingency, Share(t.Contingency), SummaryRowStyle.Item);
        // The base symbols and the rate both come from ReportTotals. The rate uses one decimal
        // place, so 0.05 shows as 5.0%.
        AddRow("", "- Dự phòng khối lượng phát sinh", $"({t.ContingencyBaseSymbols}) × {t.QuantityContingencyRate:P1}", t.QuantityContingency, Share(t.QuantityContingency),
            SummaryRowStyle.Detail);
        AddRow("", "- Dự phòng trượt giá", "Σ theo năm (xem bảng Dự phòng trượt giá)", t.PriceContingency, Share(t.PriceContingency),
            SummaryRowStyle.Detail);

        // The share is fixed at 1 instead of Share(total), so the grand-total row shows 100% even
        // when the total is 0.
        AddRow("", "TỔNG MỨC ĐẦU TƯ", "G_BT + G_XD + G_TB + G_QLDA + G_TV + G_K + G_DP", total, 1, SummaryRowStyle.GrandTotal);

        // Notified only after the cache fields are set, so bindings read the new table values.
        OnPropertyChanged(nameof(TotalInvestmentGrandTotal));
        OnPropertyChanged(nameof(TotalInvestmentGxdct));
    }

    /// <summary>View lắng nghe để chọn nơi lưu CSV I.1 (giữ VM WPF-free).</summary>
    public event EventHandler? TotalInvestmentExportRequested;

    /// <summary>
    /// No event is raised without a project. Choosing the file and writing it belong to the view's
    /// handler.
    /// </summary>
    private void ExportTotalInvestment()
    {
        if (_project == null) return;
        TotalInvestmentExportRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>View lắng nghe để chọn nơi lưu PDF tổng mức (giữ VM WPF-free).</summary>
    public event EventHandler? TotalInvestmentPdfExportRequested;

    private void ExportTotalInvestmentPdf()
    {
        if (_project == null) return;
        TotalInvestmentPdfExportRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Mở dialog chỉnh giấy in + lưu bản snapshot của riêng dự án (giữ VM WPF-free).</summary>
    public event EventHandler? TotalInvestmentPdfSettingsRequested;

    private void EditTotalInvestmentPdfSettings()
    {
        if (_project == null) return;
        TotalInvestmentPdfSettingsRequested?.Invoke(this, EventArgs.Empty);
    }

    public ICommand ExportUnitPriceDetailCommand =>
        _exportUnitPriceDetailCommand ??= new RelayCommand(_ => ExportUnitPriceDetail());

    public ICommand ExportUnitPriceDetailPdfCommand =>
        _exportUnitPriceDetailPdfCommand ??= new RelayCommand(_ => ExportUnitPriceDetailPdf());

    public ICommand EditUnitPricePdfSettingsCommand =>
        _editUnitPricePdfSettingsCommand ??= new RelayCommand(_ => EditUnitPricePdfSettings());

    /// <summary>
    /// Counts the items of the active version, or 0 if the project, version or item list is null.
    /// </summary>
    public int UnitPriceDetailWorkCount => _project?.ActiveVersion?.Items?.Count ?? 0;

    public string UnitPriceDetailProjectName => _project?.Name ?? "(chưa có dự án)";

    /// <summary>Dựng bảng đơn giá chi tiết TT 13/2021 từ định mức dự toán (chi phí trực tiếp).</summary>
    public void RebuildUnitPriceDetail()
    {
        // Cleared and notified before the null check, so a missing project or version leaves an
        // empty table and a count of 0.
        UnitPriceDetailRows.Clear();
        OnPropertyChanged(nameof(UnitPriceDetailWorkCount));
        OnPropertyChanged(nameof(UnitPriceDetailProjectName));
        ObservableCollection<EstimateItem>? items = _project?.ActiveVersion?.Items;
        if (items == null) return;

        // This local wrapper around Row is passed as a delegate to the static AddGroup and
        // AddFactorRow. That lets them append rows without touching the collection directly.
        void Add(string code, string name, string unit, double consumption, double price, double amount, string source,
            UnitPriceRowKind kind, string technicalTooltip, string priceTooltip) =>
            UnitPriceDetailRows.Add(Row(code, name, unit, consumption, price, amount, source, kind, technicalTooltip, priceTooltip));

        foreach (EstimateItem it in items)
        {
            // LineAmounts gives each resource's amount. GroupAdjustments then applies the group
            // factors on top of those amounts. The code reads adj[0], adj[1] and adj[2] as
            // material, labor and machine.
            var amounts = UnitPriceRounding.LineAmounts(it);
            // Làm tròn VL/NC/MTC độc lập: một nguồn dùng chung cho dòng hệ số & tổng đơn giá.
            var adj = UnitPriceRounding.GroupAdjustments(it, amounts);
            // The work's unit price is the sum of the adjusted group totals. The same figure
            // appears on the opening work row and on the closing total row.
            double total = 0;
            foreach (var g in adj) total += g.Adjusted;

            // On the work row only the amount column is meaningful. Consumption and price are
            // passed as 0.
            Add(it.NormCode, it.Name, it.Unit, 0, 0, total, "", UnitPriceRowKind.Work, "", "");

            // The groups are emitted in a fixed order: material, labor, then machine. Each group
            // is followed by its own adjustment-factor row.
            AddGroup(amounts, ResourceType.Material, "Vật liệu", Add);
            AddFactorRow(it, adj[0], "vật liệu", Add);
            AddGroup(amounts, ResourceType.Labor, "Nhân công", Add);
            AddFactorRow(it, adj[1], "nhân công", Add);
            AddGroup(amounts, ResourceType.Machine, "Máy thi công", Add);
            AddFactorRow(it, adj[2], "máy thi công", Add);

            Add("", "Cộng đơn giá: " + it.NormCode, it.Unit, 0, 0, total, "", UnitPriceRowKind.WorkTotal, "", "");
        }

        OnPropertyChanged(nameof(UnitPriceDetailWorkCount));
    }

    /// <summary>Dòng hệ số điều chỉnh Σ(VL)×… trong đơn giá TT 13/2021 (chỉ VL/NC/MTC, chỉ khi hệ số khác 1).</summary>
    private static void AddFactorRow(EstimateItem it, UnitPriceRounding.GroupAdjust g, string groupName,
        Action<string, string, string, double, double, double, string, UnitPriceRowKind, string, string> add)
    {
        // Nothing is written when the group has no factor or its base is effectively zero (|Base|
        // < 1e-9). Otherwise the consumption column holds Factor − 1 and the price column holds
        // Base. For example, factor 1.2 on a base of 1,000 shows 0.2 against 1,000, with Delta as
        // the amount.
        if (!g.HasFactor || Math.Abs(g.Base) < 1e-9) return;
        add("", $"Hệ số điều chỉnh {groupName} x {g.Factor:0.###}", "", g.Factor - 1, g.Base, g.Delta, it.FactorNote ?? "",
            UnitPriceRowKind.Resource, "", "");
    }

    /// <summary>Một nhóm hao phí theo loại (giữ thứ tự trong định mức).</summary>
    private static void AddGroup(List<(ResourceSnapshot snap, double amount)> amounts, ResourceType type, string groupName,
        Action<string, string, string, double, double, double, string, UnitPriceRowKind, string, string> add)
    {
        // The group heading is written lazily, just before the first resource of that type. A type
        // with no resources therefore produces no heading at all. Resources keep the order of the
        // amounts list.
        bool any = false;
        foreach ((ResourceSnapshot snap, double amount) in amounts)
        {
            if (snap.Type != type) continue;
            if (!any)
            {
                add("", groupName, "", 0, 0, 0, "", UnitPriceRowKind.ResourceGroup, "", "");
                any = true;
            }

            // Tooltip đôi: kỹ thuật trên cột Hao phí, giá trên cột Giá công bố —
            // code-behind ráp vào hover từng cell.
            add(snap.ResourceId, snap.Name, snap.Unit, snap.Consumption, snap.UnitPriceSnapshot, amount, snap.SourceDocument, UnitPriceRowKind.Resource,
                snap.TechnicalTooltip, snap.PriceTooltip);
        }
    }

    /// <summary>Event cho View lắng nghe để chọn nơi lưu CSV và xuất.</summary>
    public event EventHandler? UnitPriceDetailExportRequested;

    private void ExportUnitPriceDetail()
    {
        if (_project == null) return;
        UnitPriceDetailExportRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Event cho View lắng nghe để lên SaveFileDialog và xuất PDF.</summary>
    public event EventHandler? UnitPriceDetailPdfExportRequested;

    private void ExportUnitPriceDetailPdf()
    {
        if (_project == null) return;
        UnitPriceDetailPdfExportRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Mở dialog chỉnh giấy in + lưu bản snapshot của riêng dự án.</summary>
    public event EventHandler? UnitPricePdfSettingsRequested;

    private void EditUnitPricePdfSettings()
    {
        if (_project == null) return;
        UnitPricePdfSettingsRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Only work-item rows are summed, which keeps resource detail rows from being counted twice. A
    /// null amount counts as 0.
    /// </summary>
    public double MaterialBreakdownTotal => MaterialBreakdownRows.Where(r => r.IsWorkItem).Sum(r => r.Amount ?? 0);

    public double MaterialSummaryBaseTotal => MaterialSummaryRows.Sum(r => r.BaseAmount);
    public double MaterialSummaryAnnouncedTotal => MaterialSummaryRows.Sum(r => r.AnnouncedAmount);
    public double MaterialSummaryDiffTotal => MaterialSummaryRows.Sum(r => r.TotalDiff);

    public double LaborSummaryBaseTotal => LaborSummaryRows.Sum(r => r.BaseAmount);
    public double LaborSummaryAnnouncedTotal => LaborSummaryRows.Sum(r => r.AnnouncedAmount);
    public double LaborSummaryDiffTotal => LaborSummaryRows.Sum(r => r.TotalDiff);

    public double MachineSummaryBaseTotal => MachineSummaryRows.Sum(r => r.BaseAmount);
    public double MachineSummaryAnnouncedTotal => MachineSummaryRows.Sum(r => r.AnnouncedAmount);
    public double MachineSummaryDiffTotal => MachineSummaryRows.Sum(r => r.TotalDiff);

    /// <summary>
    /// The overall price difference is the sum of the three per-type difference totals. It is
    /// recomputed on every read.
    /// </summary>
    public double GrandPriceDiffTotal => MaterialSummaryDiffTotal + LaborSummaryDiffTotal + MachineSummaryDiffTotal;

    /// <summary>Danh mục nguồn kiểm chứng pháp lý hiển thị kèm.</summary>
    public ObservableCollection<LegalReference> LegalReferences => LegalReferenceCatalog.All;

    public ICommand ShowLegalRefCommand =>
        _showLegalRefCommand ??= new RelayCommand(_ => ShowLegalReferences());

    /// <summary>Mở dialog nguồn kiểm chứng pháp lý.</summary>
    private void ShowLegalReferences()
    {
        // The dialog is modal and owned by the main window when one exists. This is the one method
        // in this part that opens WPF UI directly instead of raising an event.
        var dlg = new LegalReferenceDialog
        {
            Owner = System.Windows.Application.Current?.MainWindow,
        };
        dlg.ShowDialog();
    }

    private static string PriceKey(ResourceType t, string code) => ResourceAggregateBuilder.PriceKey(t, code);

    /// <summary>
    /// Percent rows are ignored. The announced price is stored under the key built from resource
    /// type and code, so every row with that key picks it up at the next aggregate rebuild. Only
    /// the totals are re-notified here; the rows themselves are not rebuilt.
    /// </summary>
    public void RememberAnnouncedPrice(PriceCompareRow row)
    {
        if (row == null || _project == null || row.IsPercentRow) return;
        _project.SetAnnouncedPrice(PriceKey(row.Type, row.Code), row.AnnouncedPrice);
        DebounceSave();
        NotifySummaryTotals();
    }

    /// <summary>Dựng lại bảng phân tích và tổng hợp vật liệu/nhân công/máy từ phiên bản dự toán đang dùng.</summary>
    public void RebuildResourceAggregates()
    {
        // While _suspendAggregateRebuild is set the whole rebuild is skipped and the previous rows
        // stay on screen.
        if (_suspendAggregateRebuild) return;
        MaterialBreakdownRows.Clear();
        MaterialSummaryRows.Clear();
        LaborSummaryRows.Clear();
        MachineSummaryRows.Clear();

        // The item list may be null. The lookup returns a stored announced price, or null when
        // there is no project or no entry for that key.
        ResourceAggregateResult result = ResourceAggregateBuilder.Build(
            _project?.ActiveVersion?.Items,
            key => _project != null && _project.TryGetAnnouncedPrice(key, out double p) ? p : null);

        foreach (var r in result.Breakdown)
            MaterialBreakdownRows.Add(r);
        foreach (var r in result.Material)
            MaterialSummaryRows.Add(r);
        foreach (var r in result.Labor)
            LaborSummaryRows.Add(r);
        foreach (var r in result.Machine)
            MachineSummaryRows.Add(r);

        NotifyAggregateProps();
    }

    /// <summary>
    /// Notifies the breakdown total, then every summary total, which in turn triggers
    /// RebuildMucSummary.
    /// </summary>
    private void NotifyAggregateProps()
    {
        OnPropertyChanged(nameof(MaterialBreakdownTotal));
        NotifySummaryTotals();
    }

    private void NotifySummaryTotals()
    {
        OnPropertyChanged(nameof(MaterialSummaryBaseTotal));
        OnPropertyChanged(nameof(MaterialSummaryAnnouncedTotal));
        OnPropertyChanged(nameof(MaterialSummaryDiffTotal));
        OnPropertyChanged(nameof(LaborSummaryBaseTotal));
        OnPropertyChanged(nameof(LaborSummaryAnnouncedTotal));
        OnPropertyChanged(nameof(LaborSummaryDiffTotal));
        OnPropertyChanged(nameof(MachineSummaryBaseTotal));
        OnPropertyChanged(nameof(MachineSummaryAnnouncedTotal));
        OnPropertyChanged(nameof(MachineSummaryDiffTotal));
        OnPropertyChanged(nameof(GrandPriceDiffTotal));
        // RebuildMucSummary runs after the totals have been notified, each time summary totals
        // change, including after a single announced-price edit.
        RebuildMucSummary();
    }

    /// <summary>Còn bước trong lịch sử sửa dùng được (hoàn tác).</summary>
    public bool CanUndo => _undoStack.Count > 0;

    /// <summary>Còn bước đã hoàn tác có thể làm lại (redo).</summary>
    public bool CanRedo => _redoStack.Count > 0;

    /// <summary>Đẩy một lần sửa vào lịch sử hoàn tác; mỗi lần sửa mới xoá lịch sử làm lại.</summary>
    private void PushUndoCommand(IEstimateUndoCommand cmd)
    {
        // Edits made while replaying undo or redo are not recorded, otherwise a replay would push
        // itself back onto the stack. The stack is capped at MaxUndoDepth by dropping the oldest
        // entry at index 0, and any new edit clears the redo history.
        if (_isApplyingUndoRedo) return;
        _undoStack.Add(cmd);
        if (_undoStack.Count > MaxUndoDepth) _undoStack.RemoveAt(0);
        _redoStack.Clear();
        NotifyUndoRedoChanged();
    }

    /// <summary>Hoàn tác một bước.</summary>
    private void UndoOnce()
    {
        // Expects a non-empty stack; the public Undo checks this. The flag is reset in finally, so
        // recording resumes even if cmd.Undo throws.
        var cmd = _undoStack[^1];
        _undoStack.RemoveAt(_undoStack.Count - 1);
        _isApplyingUndoRedo = true;
        try { cmd.Undo(); } finally { _isApplyingUndoRedo = false; }
        _redoStack.Add(cmd);
        NotifyUndoRedoChanged();
        StatusMessage = $"Đã hoàn tác: {cmd.Description}";
    }

    /// <summary>Làm lại một bước.</summary>
    private void RedoOnce()
    {
        var cmd = _redoStack[^1];
        _redoStack.RemoveAt(_redoStack.Count - 1);
        _isApplyingUndoRedo = true;
        try { cmd.Redo(); } finally { _isApplyingUndoRedo = false; }
        _undoStack.Add(cmd);
        NotifyUndoRedoChanged();
        StatusMessage = $"Đã làm lại: {cmd.Description}";
    }

    /// <summary>Lệnh hoàn tác — no-op khi lịch sử rỗng.</summary>
    public void Undo()
    {
        // A cell edit still in progress is flushed first, so it becomes its own step and is the
        // step this call undoes.
        FlushPendingCellEdit();
        if (_undoStack.Count == 0) return;
        UndoOnce();
    }

    /// <summary>Lệnh làm lại — no-op khi không còn bước để redo.</summary>
    public void Redo()
    {
        // Redo flushes in the same way. If the flush records a new step, it clears the redo stack,
        // and the count check below then makes this a no-op.
        FlushPendingCellEdit();
        if (_redoStack.Count == 0) return;
        RedoOnce();
    }

    /// <summary>
    /// After a replay, project totals are recomputed and notified, and the consulting-rate update
    /// and the save are scheduled through their debounced helpers.
    /// </summary>
    private void AfterUndoRedoStructureChanged()
    {
        _project?.RecomputeTotals();
        NotifyAllTotalsChanged();
        DebounceUpdateConsultingRates();
        DebounceSave();
    }

    private void AfterUndoRedoItemChanged(EstimateItem item)
    {
        _project?.RecomputeTotals();
        NotifyAllTotalsChanged();
        DebounceUpdateConsultingRates();
        DebounceSave();
    }

    /// <summary>
    /// Selects the item now sitting at the removed index, or the last item if the removed one was
    /// last. For example, removing index 3 from 4 items leaves 3, so index 2 is selected. An empty
    /// list clears the selection.
    /// </summary>
    private void SelectAfterRemoval(ObservableCollection<EstimateItem> list, int removedIndex)
    {
        if (list.Count == 0)
            SelectedItem = null;
        else
            SelectedItem = list[Math.Min(removedIndex, list.Count - 1)];
    }

    /// <summary>
    /// Builds a new ResourceSnapshot and assigns each listed property from r.
    /// </summary>
    private static ResourceSnapshot CloneResourceSnapshot(ResourceSnapshot r) => new()
    {
        Type = r.Type,
        ResourceId = r.ResourceId,
        Name = r.Name,
        Unit = r.Unit,
        OriginalConsumption = r.OriginalConsumption,
        Consumption = r.Consumption,
        UnitPriceSnapshot = r.UnitPriceSnapshot,
        PriceEntryId = r.PriceEntryId,
        SourceDocument = r.SourceDocument,
        LaborGrade = r.LaborGrade,
        AliasId = r.AliasId,
        PriceTooltip = r.PriceTooltip,
        PriceSourceLocation = r.PriceSourceLocation,
        IsAdded = r.IsAdded,
        MixDesignCode = r.MixDesignCode,
        IsPercentOfGroup = r.IsPercentOfGroup,
        GroupPercent = r.GroupPercent,
    };

    /// <summary>
    /// Clears both stacks and any pending cell capture, so a capture taken before the reset can
    /// never become an undo step afterwards.
    /// </summary>
    private void ResetUndoRedoStacks()
    {
        _undoStack.Clear();
        _redoStack.Clear();
        _pendingCellItem = null;
        _pendingCellProperty = null;
        _pendingCellOldValue = null;
        NotifyUndoRedoChanged();
    }

    /// <summary>Chụp giá trị ô khi bắt đầu sửa.</summary>
    public void BeginCellEdit(EstimateItem item, string propertyName)
    {
        // Captures are ignored during replay. Any earlier capture is flushed first, so moving to
        // another cell without EndCellEdit still records that edit.
        if (_isApplyingUndoRedo) return;
        FlushPendingCellEdit();
        _pendingCellItem = item;
        _pendingCellProperty = propertyName;
        _pendingCellOldValue = ReadCellProperty(item, propertyName);
    }

    public void EndCellEdit(EstimateItem item, string propertyName)
    {
        if (_isApplyingUndoRedo) return;
        // Only an end that matches the pending item (by reference) and the pending property
        // flushes. A mismatched end is ignored and the capture stays pending.
        if (!ReferenceEquals(_pendingCellItem, item) || _pendingCellProperty != propertyName) return;
        FlushPendingCellEdit();
    }

    private void FlushPendingCellEdit()
    {
        // The pending fields are cleared before the comparison, so each capture is used at most
        // once, even when nothing changed.
        if (_pendingCellItem == null || _pendingCellProperty == null) return;
        var item = _pendingCellItem;
        var prop = _pendingCellProperty;
        var oldVal = _pendingCellOldValue;
        _pendingCellItem = null;
        _pendingCellProperty = null;
        _pendingCellOldValue = null;
        var newVal = ReadCellProperty(item, prop);
        // Equals compares boxed values by value, so an edit that ends at the same quantity, such
        // as 5.0 to 5.0, records no step. A property without a setter also records nothing.
        if (Equals(oldVal, newVal)) return;
        var (setter, label) = GetCellPropertyAccessor(prop);
        if (setter == null) return;
        PushUndoCommand(new CellEditUndoCommand(this, item, label, setter, oldVal, newVal));
    }

    /// <summary>
    /// Only these seven properties are tracked. Any other name reads as null and later gets no
    /// setter.
    /// </summary>
    private static object? ReadCellProperty(EstimateItem item, string propertyName) => propertyName switch
    {
        nameof(EstimateItem.Quantity) => item.Quantity,
        nameof(EstimateItem.Name) => item.Name,
        nameof(EstimateItem.MaterialFactor) => item.MaterialFactor,
        nameof(EstimateItem.LaborFactor) => item.LaborFactor,
        nameof(EstimateItem.MachineFactor) => item.MachineFactor,
        nameof(EstimateItem.FactorNote) => item.FactorNote,
        nameof(EstimateItem.Notes) => item.Notes,
        _ => null,
    };

    /// <summary>
    /// Setters convert the stored object back to the property type. A null value restores 0 for
    /// quantity, 1 for the three factors and an empty string for text. The label names the step in
    /// undo descriptions.
    /// </summary>
    private static (Action<EstimateItem, object?>? Setter, string Label) GetCellPropertyAccessor(string propertyName) =>
        propertyName switch
        {
            nameof(EstimateItem.Quantity) => ((it, v) => it.Quantity = Convert.ToDouble(v ?? 0d), "Khối lượng"),
            nameof(EstimateItem.Name) => ((it, v) => it.Name = (string?)v ?? "", "Tên công tác"),
            nameof(EstimateItem.MaterialFactor) => ((it, v) => it.MaterialFactor = Convert.ToDouble(v ?? 1d), "Hệ số VL"),
            nameof(EstimateItem.LaborFactor) => ((it, v) => it.LaborFactor = Convert.ToDouble(v ?? 1d), "Hệ số NC"),
            nameof(EstimateItem.MachineFactor) => ((it, v) => it.MachineFactor = Convert.ToDouble(v ?? 1d), "Hệ số MTC"),
            nameof(EstimateItem.FactorNote) => ((it, v) => it.FactorNote = (string?)v ?? "", "Căn cứ hệ số"),
            nameof(EstimateItem.Notes) => ((it, v) => it.Notes = (string?)v ?? "", "Ghi chú"),
            _ => (null, ""),
        };

    /// <summary>Danh sách bước có thể hoàn tác, mới nhất trước.</summary>
    public IReadOnlyList<UndoHistoryEntry> BuildUndoOnlyHistoryEntries()
    {
        // Newest first. Steps is the number of undos needed to reach an entry, so the top of a
        // three-command stack gets 1 and the oldest gets 3.
        var list = new List<UndoHistoryEntry>();
        for (int i = 0; i < _undoStack.Count; i++)
        {
            var cmd = _undoStack[_undoStack.Count - 1 - i];
            list.Add(new UndoHistoryEntry { Steps = i + 1, IsRedo = false, Label = cmd.Description });
        }
        return list;
    }
}
