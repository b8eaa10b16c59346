/*
 * Shows the property panel for the current selection and switches between a view-properties panel
 * and an element-properties panel, driven by a PropertyVM that is set as DataContext. The
 * constructor attaches the phase and mark sections to ElemProps once and makes one filter text box
 * feed both lists. Each DataContext change goes through HookVm, which moves the PropertyChanged
 * subscription to the new view model. OnVmChanged brings row and type changes onto the UI thread.
 * SyncPanels then decides what is visible, preferring editable rows over read-only ones.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using GalvoFen.Marks;
using GalvoFen.Phasing;
using GalvoFen.ViewProps;
using GalvoFen.Types;

namespace GalvoFen;

public partial class PropertyUC : UserControl
{
    /// <summary>
    /// Kept so HookVm can unsubscribe the previous view model before subscribing the next one.
    /// </summary>
    private PropertyVM? _vm;

    // Mục gắn vào bảng element: nhóm Giai đoạn (PhasePropsUC) và số hiệu trong Identity (MarkPropsUC).
    private readonly PhasePropsUC _phase = new();
    private readonly MarkPropsUC _mark = new();

    public PropertyUC()
    {
        InitializeComponent();
        _phase.VisibilityHost = this;
        ElemProps.AttachSection("Identity", _mark,
            new[] { "Số hiệu", "Mark", "Type Mark", "Mã đặt hàng", "Đánh lại số" }, new[] { "Mark", "Type Mark" });
        ElemProps.AttachSection("Giai đoạn", _phase,
            new[] { "Giai đoạn tạo", "Giai đoạn phá", "Giai đoạn đào", "Giai đoạn lấp",
                    "Gán theo", "Đồng bộ TimeLiner", "Tiến độ" }, null);
        // SyncPanels reads ViewProps.Showing, so every toggle of that panel has to resynchronise
        // the visibility of the others.
        ViewProps.ShowingChanged += _ => SyncPanels();
        tbFilter.TextChanged += (_, _) =>
        {
            // Một bộ lọc cho cả hai danh sách.
            ViewProps.SetFilter(tbFilter.Text);
            ElemProps.SetFilter(tbFilter.Text);
        };
        // Escape is consumed only when there is text to clear; with an empty box the key is left
        // unhandled and travels on.
        tbFilter.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape && tbFilter.Text.Length > 0)
            {
                tbFilter.Clear();
                e.Handled = true;
            }
        };
        // SetViewModel ends up here too; a DataContext that is not a PropertyVM becomes null,
        // which unhooks the old view model and shows empty rows.
        DataContextChanged += (_, e) => HookVm(e.NewValue as PropertyVM);
    }

    public void SetViewModel(PropertyVM vm) => DataContext = vm;

    private void HookVm(PropertyVM? vm)
    {
        // Returning on the same instance stops the handler from being subscribed twice.
        if (ReferenceEquals(vm, _vm)) return;
        if (_vm != null) _vm.PropertyChanged -= OnVmChanged;
        _vm = vm;
        if (_vm != null) _vm.PropertyChanged += OnVmChanged;
        // Syncing at once makes the panels reflect the new view model, or its absence, without
        // waiting for a change notification.
        SyncPanels();
    }

    /// <summary>
    /// A shared empty list, so ElemProps.Show gets a non-null list when there is no view model or
    /// ReadRows is null.
    /// </summary>
    private static readonly List<ViewPropRow> NoRows = new();

    private void OnVmChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only these three properties change what SyncPanels shows; other notifications, such as
        // SelectionName, are ignored.
        if (e.PropertyName is not (nameof(PropertyVM.EditRows)
                           or nameof(PropertyVM.ReadRows)
                           or nameof(PropertyVM.TypeSel))) return;
        // PropertyChanged may be raised off the UI thread; in that case SyncPanels is queued
        // asynchronously instead of touching controls directly.
        if (Dispatcher.CheckAccess()) SyncPanels();
        else Dispatcher.BeginInvoke(new System.Action(SyncPanels));
    }

    // Hai chế độ hiển thị: chế độ View ẩn ElemProps và gridCount; chế độ chọn element
    // hiện ElemProps với hàng sửa (EditRows) hoặc hàng chỉ-đọc (ReadRows).
    private void SyncPanels()
    {
        bool viewMode = ViewProps.Showing;
        // Collapsed removes ElemProps from layout, while gridCount only turns Hidden and so keeps
        // its space.
        ElemProps.Visibility = viewMode ? Visibility.Collapsed : Visibility.Visible;
        gridCount.Visibility = viewMode ? Visibility.Hidden : Visibility.Visible;
        if (!viewMode)
        {
            var rows = _vm?.EditRows;
            // EditRows win when present and use the view model's EditScope; otherwise ReadRows are
            // shown with scope "ifc". With no view model, the empty NoRows list is shown with that
            // same scope.
            if (rows != null) ElemProps.Show(rows, _vm!.EditScope);
            else ElemProps.Show(_vm?.ReadRows ?? NoRows, "ifc");
        }
        // The type selector is given null in view mode, and also when there is no view model or no
        // TypeSel.
        TypeSelector.Show(viewMode ? null : _vm?.TypeSel);
    }

}
