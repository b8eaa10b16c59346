using GalvoFen.Models;
using GalvoFen.Services;
using GalvoFen.Services.Estimates;
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace GalvoFen.Estimate;

public partial class ResourceEditorPanel : UserControl
{
    private ItemResourceService? _itemResourceService;
    private ResourceMasterService? _resourceMasterService;
    private Action? _onAfterEdit;
    private Action? _onRequestFullRefresh;

    // ─── Culture VI-VN cho parse / display số ───
    // Dùng VI-VN cho cả display lẫn parse, deterministic.
    private static readonly CultureInfo _viVN = new CultureInfo("vi-VN");

    private bool _isInitialized = false;
    private EstimateItem? _currentItem;

    public EstimateItem? CurrentItem => _currentItem;

    public event EventHandler? CloseRequested;

    public ResourceEditorPanel()
    {
        InitializeComponent();

        // Chặn ký tự "." thủ công: VI-VN dùng "." làm phân nhóm nghìn,
        // nên gõ "." sẽ nhầm với dấu phân cách nghìn. Tag DataGrid với PreviewTextInput
        // để thay thế "." bằng "," trước khi ký tự vào TextBox.
        DgResources.AddHandler(
            UIElement.PreviewTextInputEvent,
            new TextCompositionEventHandler(DgResources_CellPreviewTextInput),
            handledEventsToo: true);

        // Khi ô hao phí mất focus bàn phím → ghi giá trị vừa gõ vào snapshot.
        DgResources.AddHandler(
            UIElement.LostKeyboardFocusEvent,
            new KeyboardFocusChangedEventHandler(DgResources_CellLostFocus),
            handledEventsToo: true);
    }

    /// <summary>
    /// Khi gõ phím "." (đặc biệt NumpadDecimal trên bàn phím số):
    /// intercept, set text mới bằng "," và đặt caret.
    /// </summary>
    private void DgResources_CellPreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        // Only a lone "." is rewritten; vi-VN uses "." as the thousands separator, so a typed dot
        // must become the "," decimal mark before it reaches the cell. Pasted text and
        // multi-character input pass through untouched.
        if (e.Text != ".") return;

        // Tìm TextBox thực sự đang gõ (OriginalSource)
        if (!(e.OriginalSource is TextBox tb) || tb.IsReadOnly) return;
        // Limited to cells bound to a ResourceSnapshot, so other text boxes in the grid keep their
        // normal dot handling.
        if (!(tb.DataContext is ResourceSnapshot)) return;

        // Chèn "," tại vị trí caret
        int pos = tb.SelectionStart;
        // Setting SelectedText replaces any selected range, so typing "." over a selection behaves
        // like typing "," over it.
        tb.SelectedText = ",";
        tb.SelectionLength = 0;
        // The caret goes one past the old selection start, right after the inserted comma.
        tb.CaretIndex = pos + 1;
        // Without this the original "." would also be inserted after the comma.
        e.Handled = true; // ngăn ký tự "." gốc vào TextBox
    }

    /// <summary>
    /// Khi TextBox hao phí mất focus: nếu text khác giá trị đang hiển thị thì parse
    /// và ghi thẳng vào snapshot, sau đó tính lại tổng.
    /// </summary>
    private void DgResources_CellLostFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        // The handler is attached in the constructor, before Initialize has supplied services and
        // callbacks, so focus changes before then are ignored.
        if (!_isInitialized) return;

        if (!(e.OriginalSource is TextBox tb) || tb.IsReadOnly) return;
        if (!(tb.DataContext is ResourceSnapshot snap)) return;

        // A binding validation error means the text did not reach the source; the text may then
        // look unchanged and still need handling.
        bool hasError = Validation.GetHasError(tb);

        // Text vẫn đúng như giá trị hiện tại → không cần làm gì
        if (!hasError && tb.Text == snap.Consumption.ToString("N3", _viVN)) return;

        // Negative and unparsable values are rejected. The snapshot keeps its old value, and an
        // errored box is re-read from the source so it shows that value again.
        if (!TryParseConsumption(tb.Text, out double newVal) || newVal < 0)
        {
            // Giá trị không hợp lệ → trả lại text theo giá trị gốc
            if (hasError)
                tb.GetBindingExpression(TextBox.TextProperty)?.UpdateTarget();
            return;
        }

        // Changes under 1e-9 count as no edit. This avoids marking the row dirty and firing a
        // recompute when only the formatting differs, e.g. "0,85" against the displayed "0,850".
        if (Math.Abs(newVal - snap.Consumption) < 1e-9 && !hasError) return;

        // The value is written straight to the snapshot instead of through the binding, so it
        // lands even when the grid never commits the cell edit (for example, focus leaves the
        // panel).
        snap.Consumption = newVal;
        // Re-reads the text from the source so the box shows the N3 vi-VN form of the stored
        // value.
        tb.GetBindingExpression(TextBox.TextProperty)?.UpdateTarget();

        if (_currentItem != null)
        {
            // NotifyComputedChanged must run before the totals are read, so that Amount and the
            // item totals reflect the new consumption.
            _currentItem.NotifyComputedChanged();
            UpdateTotals();
            UpdateDirtyIndicator();
            UpdateCounter();
            _onAfterEdit?.Invoke();
        }
    }

    /// <summary>
    /// Must be called before the panel responds to edits or buttons; every handler checks
    /// _isInitialized. Both services are required, and both callbacks are optional.
    /// </summary>
    public void Initialize(
        ItemResourceService itemResourceService,
        ResourceMasterService resourceMasterService,
        Action? onAfterEdit = null,
        Action? onRequestFullRefresh = null)
    {
        _itemResourceService = itemResourceService ?? throw new ArgumentNullException(nameof(itemResourceService));
        _resourceMasterService = resourceMasterService ?? throw new ArgumentNullException(nameof(resourceMasterService));
        _onAfterEdit = onAfterEdit;
        _onRequestFullRefresh = onRequestFullRefresh;

        _isInitialized = true;

        // ─── 5D Integration: subscribe to Hub events ───
        _hub = Bim5dIntegrationHub.Instance;
        // Initialize may be called more than once; the flag stops the hub handlers from being
        // attached twice. The handlers stay attached until Cleanup.
        if (!_hubEventsAttached)
        {
            _hub.GanttProjectChanged += OnHubGanttChanged;
            _hub.LinkChanged += OnHubLinkChanged;
            _hub.CostsRecomputed += OnHubCostsRecomputed;
            _hubEventsAttached = true;
        }

        // Refresh Tab 4 when Initialize() completes (if item already selected)
        UpdateLinkTab();
    }

    /// <summary>
    /// Handlers on the old item and its resources are removed before switching, so edits to an item
    /// that is no longer shown cannot update this panel. Passing null shows the empty state.
    /// </summary>
    public void SetSelectedItem(EstimateItem? item)
    {
        // Detach handlers cũ
        if (_currentItem != null)
        {
            _currentItem.PropertyChanged -= OnItemPropertyChanged;
            _currentItem.Resources.CollectionChanged -= OnResourcesCollectionChanged;
            // Per-resource listeners are attached one by one, so they must be detached one by one.
            // Detaching only the collection listener would leave the old snapshots calling into
            // this panel.
            DetachResourceListeners(_currentItem);
        }

        _currentItem = item;
        // The DataContext drives the header name binding and the factor box bindings in the
        // footer.
        DataContext = item;

        if (_currentItem != null)
        {
            _currentItem.PropertyChanged += OnItemPropertyChanged;
            _currentItem.Resources.CollectionChanged += OnResourcesCollectionChanged;
            AttachResourceListeners(_currentItem);
        }

        UpdateView();

        // ─── 5D: update Tab 4 link info ───
        UpdateLinkTab();
    }

    private void UpdateView()
    {
        bool hasItem = _currentItem != null;

        // Toggle visibility giữa empty state và selected state
        TxtEmptyHeader.Visibility = hasItem ? Visibility.Collapsed : Visibility.Visible;
        // The empty state and the selected state share the same grid cells, so exactly one of each
        // pair is visible.
        PanelSelectedHeader.Visibility = hasItem ? Visibility.Visible : Visibility.Collapsed;
        PanelEmpty.Visibility = hasItem ? Visibility.Collapsed : Visibility.Visible;
        DgResources.Visibility = hasItem ? Visibility.Visible : Visibility.Collapsed;

        // Disable toolbar khi không có item
        PanelToolbar.IsEnabled = hasItem;
        PanelFooter.IsEnabled = hasItem;

        if (!hasItem)
        {
            // Clearing ItemsSource stops the grid from showing the previous item's resources.
            DgResources.ItemsSource = null;
            TxtCounter.Text = "";
            TxtMaterialPerUnit.Text = "0";
            TxtLaborPerUnit.Text = "0";
            TxtMachinePerUnit.Text = "0";
            TxtTotalPerUnit.Text = "0";
            TxtFactorReview.Visibility = System.Windows.Visibility.Collapsed;
            DotDirty.Visibility = Visibility.Collapsed;
            return;
        }

        // Grouping theo Type
        var view = System.Windows.Data.CollectionViewSource.GetDefaultView(_currentItem!.Resources);
        // GetDefaultView returns the shared view for this collection, so old group descriptions
        // are cleared first to avoid nested duplicate Type groups when an item is selected again.
        view.GroupDescriptions.Clear();
        view.GroupDescriptions.Add(new System.Windows.Data.PropertyGroupDescription("Type"));
        DgResources.ItemsSource = view;

        UpdateCounter();
        UpdateTotals();
        UpdateDirtyIndicator();
    }

    private void UpdateCounter()
    {
        if (_currentItem == null)
        {
            TxtCounter.Text = "";
            return;
        }

        // nv, nc and mtc count materials, labour and machines, matching the VL / NC / MTC labels.
        int nv = _currentItem.Resources.Count(r => r.Type == ResourceType.Material);
        int nc = _currentItem.Resources.Count(r => r.Type == ResourceType.Labor);
        int mtc = _currentItem.Resources.Count(r => r.Type == ResourceType.Machine);
        int modified = _currentItem.Resources.Count(r => r.IsModified);
        int added = _currentItem.Resources.Count(r => r.IsAdded);

        string baseText = $"{nv} VL · {nc} NC · {mtc} MTC";
        if (modified > 0 || added > 0)
        {
            baseText += $"  |  ";
            if (added > 0) baseText += $"➕{added} ";
            if (modified > 0) baseText += $"✏{modified}";
        }

        TxtCounter.Text = baseText;
        // Reset all is enabled only when at least one resource is added or modified, the same
        // condition that BtnResetAll_Click checks.
        BtnResetAll.IsEnabled = (modified > 0 || added > 0);
    }

    private void UpdateTotals()
    {
        if (_currentItem == null) return;

        // The per-type totals are raw Amount sums. Resource types other than these three are not
        // included in any total.
        double matRaw = 0, laborRaw = 0, machRaw = 0;
        foreach (var r in _currentItem.Resources)
        {
            double amt = r.Amount;
            switch (r.Type)
            {
                case ResourceType.Material: matRaw += amt; break;
                case ResourceType.Labor:    laborRaw += amt; break;
                case ResourceType.Machine:  machRaw += amt; break;
            }
        }

        TxtMaterialPerUnit.Text = matRaw.ToString("N0");
        TxtLaborPerUnit.Text    = laborRaw.ToString("N0");
        TxtMachinePerUnit.Text  = machRaw.ToString("N0");

        // ─── Đơn giá tổng = Σ(raw × hệ số tương ứng) ───
        var item      = _currentItem;
        // Each factor applies only to its own group. For example, material 1,000,000 × 1.1 +
        // labour 500,000 × 1.2 + machine 0 gives 1,700,000.
        double total  = matRaw  * item.MaterialFactor
                      + laborRaw * item.LaborFactor
                      + machRaw  * item.MachineFactor;

        TxtTotalPerUnit.Text  = total.ToString("N0");
        // When factors apply, the tooltip also shows the unfactored sum so the two can be
        // compared.
        TxtTotalPerUnit.ToolTip = item.HasFactor
            ? $"Đã nhân hệ số điều chỉnh. Chưa nhân hệ số: {matRaw + laborRaw + machRaw:N0}"
            : "Đơn giá tổng VL + NC + MTC";

        // Cờ hệ số cần xem lại
        TxtFactorReview.Visibility = item.FactorNeedsReview
            ? System.Windows.Visibility.Visible
            : System.Windows.Visibility.Collapsed;
    }

    // ─── Factor editing — mở khoá edit trong lúc user gõ số ───
    private EstimateVM? FindEstimateVM()
    {
        // The walk uses the visual parent when there is one and falls back to the logical parent.
        // This lets it reach an EstimateVM DataContext even from elements outside the visual tree.
        DependencyObject? cur = this;
        while (cur != null)
        {
            if (cur is FrameworkElement fe && fe.DataContext is EstimateVM vm)
                return vm;
            DependencyObject? parent = (cur is System.Windows.Media.Visual || cur is System.Windows.Media.Media3D.Visual3D)
                ? System.Windows.Media.VisualTreeHelper.GetParent(cur)
                : null;
            if (parent is null) parent = System.Windows.LogicalTreeHelper.GetParent(cur);
            cur = parent;
        }
        return null;
    }

    private void FactorBox_GotFocus(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement fe || fe.Tag is not string tag) return;
        if (_currentItem is null) return;
        // While a factor box has focus, the view model is told this item and field are being
        // edited. Tag names the field, e.g. "MaterialFactor".
        FindEstimateVM()?.BeginCellEdit(_currentItem, tag);
    }

    private void FactorBox_LostFocus(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement fe || fe.Tag is not string tag) return;
        if (_currentItem is null) return;

        if (sender is TextBox tb)
        {
            // The binding is pushed to the source before EndCellEdit, so the view model sees the
            // typed value when the edit ends.
            tb.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
        }

        FindEstimateVM()?.EndCellEdit(_currentItem, tag);
    }

    private void UpdateDirtyIndicator()
    {
        if (_currentItem == null)
        {
            DotDirty.Visibility = Visibility.Collapsed;
            return;
        }

        bool anyDirty = _currentItem.Resources.Any(r => r.IsModified || r.IsAdded);
        DotDirty.Visibility = anyDirty ? Visibility.Visible : Visibility.Collapsed;
    }

    // ─── Event handlers ───
    private void OnItemPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only cost, factor and review-flag changes affect the footer. Other item properties do
        // not trigger a recompute.
        if (e.PropertyName is "MaterialCost" or "LaborCost" or "MachineCost" or "LaborFactor"
                          or "DirectCost" or "MaterialFactor" or "MachineFactor" or "FactorNeedsReview")
        {
            UpdateTotals();
        }
    }

    private void OnResourcesCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (e.NewItems != null)
        {
            // Resources added or removed while the item is selected get their listeners added or
            // removed here. Listeners for resources present at selection are handled by
            // Attach/DetachResourceListeners.
            foreach (ResourceSnapshot r in e.NewItems)
                r.PropertyChanged += OnResourcePropertyChanged;
        }
        if (e.OldItems != null)
        {
            foreach (ResourceSnapshot r in e.OldItems)
                r.PropertyChanged -= OnResourcePropertyChanged;
        }

        UpdateCounter();
        UpdateTotals();
        UpdateDirtyIndicator();
    }

    private void OnResourcePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(ResourceSnapshot.IsModified)
            || e.PropertyName == nameof(ResourceSnapshot.IsAdded)
            || e.PropertyName == nameof(ResourceSnapshot.Consumption))
        {
            // Only a consumption change alters Amount, so only it needs the item's computed values
            // refreshed.
            if (e.PropertyName == nameof(ResourceSnapshot.Consumption))
                _currentItem?.NotifyComputedChanged();
            UpdateCounter();
            UpdateTotals();
            UpdateDirtyIndicator();
        }
    }

    private void AttachResourceListeners(EstimateItem item)
    {
        foreach (var r in item.Resources)
            r.PropertyChanged += OnResourcePropertyChanged;
    }

    private void DetachResourceListeners(EstimateItem item)
    {
        foreach (var r in item.Resources)
            r.PropertyChanged -= OnResourcePropertyChanged;
    }

    // ─── Button handlers ───
    private void BtnAddResource_Click(object sender, RoutedEventArgs e)
    {
        if (!_isInitialized) return;
        if (_currentItem == null) return;
        if (_resourceMasterService == null || _itemResourceService == null) return;

        // Mở dialog chọn hao phí từ master
        var dlg = new ResourceBrowserDialog(_resourceMasterService, pickerMode: true)
        {
            Owner = Window.GetWindow(this)
        };

        // Cancelling the dialog or picking nothing leaves the item unchanged.
        if (dlg.ShowDialog() != true) return;
        var picked = dlg.SelectedResource;
        if (picked == null) return;

        // Vị trí giá địa phương, chỉ dùng khi dự án bật tự áp giá địa phương.
        var project = _hub?.ActiveEstimateProject;
        // The local price location is passed only when the project has auto local pricing switched
        // on; otherwise the default location is used.
        PricingLocation picLoc = (project?.AutoApplyLocalPrice == true)
            ? PricingLocation.From(project) : default;

        // Add hao phí với consumption=0 (clean, không Norm)
        var snapshot = _itemResourceService.AddResource(_currentItem, picked, initialConsumption: 0,
            loc: picLoc);
        // A null snapshot means the resource is already on this line, so it is not added a second
        // time.
        if (snapshot == null)
        {
            BTMessage.Show($"Hao phí \"{picked.Name}\" đã có trong dòng dự toán này.",
                "Trùng lặp", MessageButtons.OK, MessageInfo.Information);
            return;
        }

        _onAfterEdit?.Invoke();

        // Auto-select consumption cell để user gõ ngay
        Dispatcher.BeginInvoke(new Action(() =>
        {
            try
            {
                DgResources.SelectedItem = snapshot;
                DgResources.UpdateLayout();
                DgResources.ScrollIntoView(snapshot);
                // Cột 5 = HaoPhi (0-indexed: STT=0, Code=1, Name=2, Unit=3, UnitPriceDisplay=4, HaoPhi=5)
                DgResources.CurrentCell = new DataGridCellInfo(snapshot, DgResources.Columns[5]);
                DgResources.Focus();
                DgResources.BeginEdit();
            }
            catch { /* tolerant — nếu lỗi vẫn user thấy dòng mới */ }
        }), System.Windows.Threading.DispatcherPriority.Background);
    }

    private void BtnAddMixDesign_Click(object sender, RoutedEventArgs e)
    {
        if (!_isInitialized) return;
        if (_currentItem == null) return;

        var ctx = GalvoFen.Services.EstimateContext.Instance;
        var priceSvc = ctx.PriceService;
        var masterDb = ctx.MasterDb;
        if (masterDb is null)
        {
            BTMessage.Show("Chưa sẵn sàng master DB để đọc cấp phối.",
                "Cấp phối", MessageButtons.OK, MessageInfo.Warning);
            return;
        }

        var mixSvc = new GalvoFen.Services.MixDesignService(masterDb);

        // Pre-select mác tương ứng đơn vị: item M3 → concrete.
        GalvoFen.Models.MixDesignType? preferredType = null;
        // Units such as "M3" or "m³" preselect concrete after lower-casing.
        var unit = (_currentItem.Unit ?? "").ToLowerInvariant();
        if (unit.Contains("m3") || unit.Contains("m³"))
            preferredType = GalvoFen.Models.MixDesignType.Concrete;
        // m2 cố tình KHÔNG preselect vì m2 vừa có thể gắn vữa vừa giàn giáo (khác loại).

        var picker = new MixDesignPickerDialog(mixSvc, preferredType, 0, null, null, null, null)
        {
            Owner = Window.GetWindow(this)
        };

        if (picker.ShowDialog() != true) return;

        var mix = picker.SelectedMix;
        if (mix is null) return;

        var pricing = _currentItem.PricingDate;
        var newSnaps = GalvoFen.Services.EstimateService.Instance
            .ExplodeMixDesign(mix, picker.FactorVua, pricing, priceSvc);

        // An empty explosion leaves the item untouched, so a replace never deletes old ingredients
        // with nothing to put in their place.
        if (newSnaps is null || newSnaps.Count == 0)
        {
            BTMessage.Show($"Cấp phối {mix.ShortCode} không nổ ra vật liệu nào (kiểm tra thành phần).",
                "Cấp phối", MessageButtons.OK, MessageInfo.Information);
            return;
        }

        // Chọn REPLACE hay MERGE. Nếu row đã có vật liệu thuộc vữa (do cấp phối gắn lần trước
        // hoặc nhận diện theo tên) → hỏi người dùng. Yes = REPLACE (xoá nhóm vữa cũ trước khi nổ);
        // No = MERGE (giữ row cũ + cộng dồn consumption/original).
        var existingMat = _currentItem.Resources
            .Where(r => r.Type == ResourceType.Material && (r.IsFromMixDesign || IsConcreteIngredient(r.Name)))
            .ToList();
        bool doReplace = false;
        if (existingMat.Count > 0)
        {
            var ans = BTMessage.Show(
                $"Dòng dự toán đang có {existingMat.Count} vật liệu thuộc nhóm vữa bê tông " +
                $"(xi măng, cát, đá, nước, phụ gia...).\n\n" +
                $"• [Có] THAY THẾ: xoá nhóm vữa cũ, dùng cấp phối {mix.ShortCode} (giữ nguyên nhân công + máy).\n" +
                $"• [Không] CHỈ THÊM: giữ nhóm cũ và cộng thêm cấp phối mới.\n" +
                $"• [Hủy] Không làm gì.",
                "Gắn cấp phối - Thay thế hay Thêm?",
                MessageButtons.YesNoCancel, MessageInfo.Question);
            if (ans == MessageResult.Cancel) return;
            doReplace = (ans == MessageResult.Yes);
        }

        // With no existing mix rows, the user is not asked and the new snapshots are simply
        // merged.
        if (doReplace)
        {
            foreach (var old in existingMat)
                _currentItem.Resources.Remove(old);
        }

        // Merge new snapshots vào item
        int added = 0, merged = 0;
        foreach (var snap in newSnaps)
        {
            // Every exploded snapshot is marked as added. That makes it count as dirty and lets
            // reset remove it, even when it is later merged into an existing row.
            snap.IsAdded = true; // user-added để có thể revert (dùng cho cả replace & merge từng snap mới)

            // Rows are merged only when both ResourceId and Type match. Snapshots with an empty id
            // are always added as new rows.
            var existing = _currentItem.Resources.FirstOrDefault(r =>
                !string.IsNullOrEmpty(r.ResourceId) && r.ResourceId == snap.ResourceId &&
                r.Type == snap.Type);

            if (existing != null)
            {
                // Consumption and original consumption are both summed, so a later reset of this
                // row returns to the combined baseline rather than the old one.
                existing.Consumption += snap.Consumption;
                existing.OriginalConsumption += snap.OriginalConsumption;
                // The first mix code on a merged row is kept; a second mix does not overwrite it.
                if (string.IsNullOrEmpty(existing.MixDesignCode))
                    existing.MixDesignCode = snap.MixDesignCode;
                merged++;
            }
            else
            {
                _currentItem.Resources.Add(snap);
                added++;
            }
        }

        _currentItem.NotifyComputedChanged();
        _onAfterEdit?.Invoke();

        // Gắn đặc tả cấp phối vào tên dòng dự toán để user thấy ngay trên grid dự toán.
        AppendMixDescriptionToName(_currentItem, mix);

        // Thông báo lại các giá trị tính toán sau khi đổi tên.
        _currentItem.NotifyComputedChanged();

        var actionWord = doReplace ? "Đã thay thế bằng" : "Đã gắn";
        BTMessage.Show(
            $"{actionWord} cấp phối {mix.ShortCode} ({mix.Name}).\n" +
            $"Thêm mới {added} vật liệu" + (merged > 0 ? $", cộng dồn {merged} vật liệu" : "") +
            (doReplace ? $", đã xoá {existingMat.Count} vật liệu vữa cũ." : "."),
            "Nổ cấp phối thành công",
            MessageButtons.OK, MessageInfo.Success);
    }

    /// <summary>
    /// Append [loại xi măng, sụt, đá, mã cấp phối] vào Name của dòng dự toán
    /// (VD: "BÊ TÔNG lót móng" → "BÊ TÔNG lót móng [..., sụt ..., đá ..., mã CP]").
    /// Nếu tên đã có dấu '[' thì phần từ '[' cuối cùng trở đi được thay bằng khối mới.
    /// </summary>
    private static void AppendMixDescriptionToName(EstimateItem item, MixDesign mix)
    {
        // Each run replaces the bracketed block instead of stacking a new one. For example, "BÊ
        // TÔNG lót móng [A, mã1]" with a new mix becomes "BÊ TÔNG lót móng [B, mã2]".
        if (item == null || mix == null) return;

        // Xây chuỗi mô tả ngắn
        var parts = new System.Collections.Generic.List<string>();
        if (!string.IsNullOrWhiteSpace(mix.CementType))
            parts.Add(mix.CementType);
        // Slump and aggregate size are added only for concrete mixes; other mix types show only
        // cement type and code.
        if (mix.Type == MixDesignType.Concrete)
        {
            if (!string.IsNullOrWhiteSpace(mix.Slump))
                parts.Add("sụt " + mix.Slump);
            if (!string.IsNullOrWhiteSpace(mix.AggregateSize))
                parts.Add("đá " + mix.AggregateSize);
        }
        parts.Add(mix.ShortCode);

        string suffix = "[" + string.Join(", ", parts) + "]";

        // Bỏ phần từ '[' cuối cùng trở đi trước khi gắn khối mới
        string baseName = item.Name ?? "";
        // Only text from the last '[' onward is replaced. An earlier bracket in the user's own
        // name text is kept.
        int lastOpen = baseName.LastIndexOf('[');
        if (lastOpen >= 0)
        {
            baseName = baseName.Substring(0, lastOpen).TrimEnd();
        }
        item.Name = (baseName + " " + suffix).Trim();
    }

    /// <summary>
    /// Heuristic nhận diện NL vữa (xi măng/cát/đá/nước/phụ gia) cho dialog thay thế/thêm.
    /// KHÔNG match thép, ván khuôn, đinh...
    /// </summary>
    private static bool IsConcreteIngredient(string? name)
    {
        // Names are matched both with and without Vietnamese diacritics. Exclusions are checked
        // first, so a name such as "đinh" cannot count as stone through its "đ" spelling.
        if (string.IsNullOrWhiteSpace(name)) return false;
        string n = name.ToLowerInvariant();

        // Explicit exclude (steel rebar, cốp pha, đinh, dây, que hàn...)
        if (n.Contains("thép") || n.Contains("thep")) return false;
        if (n.Contains("cốp pha") || n.Contains("cop pha")) return false;
        if (n.Contains("ván khuôn") || n.Contains("van khuon")) return false;
        if (n.Contains("đinh") || n.Contains("que hàn") || n.Contains("que han")) return false;

        return n.Contains("xi măng") || n.Contains("xi mang")
            || n.Contains("cát") || n.Contains("cat ") || n == "cát"
            || n.Contains("đá") || n.Contains("da dam") || n.Contains("đá dăm")
            || n.Contains("sỏi") || n.Contains("soi")
            || n.Contains("nước") || n.Contains("nuoc")
            || n.Contains("phụ gia") || n.Contains("phu gia")
            || n.Contains("xỉ") || n.Contains("vôi") || n.Contains("voi");
    }

    private void BtnResetAll_Click(object sender, RoutedEventArgs e)
    {
        if (!_isInitialized) return;

        if (_currentItem == null || _itemResourceService == null) return;

        int modified = _currentItem.Resources.Count(r => r.IsModified);
        int added = _currentItem.Resources.Count(r => r.IsAdded);
        // With nothing added or modified, reset does nothing and no confirmation is shown.
        if (modified == 0 && added == 0) return;

        var msg = $"Khôi phục toàn bộ hao phí về định mức gốc?\n\n" +
                  $"  • {added} hao phí đã thêm sẽ bị XÓA\n" +
                  $"  • {modified} hao phí đã sửa sẽ revert về giá trị gốc\n\n" +
                  $"Hành động này không thể hoàn tác.";

        var res = BTMessage.Show(msg, "Xác nhận Reset toàn bộ",
            MessageButtons.YesNo, MessageInfo.Warning, MessageResult.No);
        if (res != MessageResult.Yes) return;

        _itemResourceService.ResetAll(_currentItem);
        _onAfterEdit?.Invoke();
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e)
    {
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    private void BtnResetRow_Click(object sender, RoutedEventArgs e)
    {
        if (!_isInitialized) return;

        if (_currentItem == null || _itemResourceService == null) return;
        if (sender is FrameworkElement fe && fe.Tag is ResourceSnapshot snapshot)
        {
            _itemResourceService.ResetResource(_currentItem, snapshot);
            _onAfterEdit?.Invoke();
        }
    }

    private void BtnRemoveRow_Click(object sender, RoutedEventArgs e)
    {
        if (!_isInitialized) return;

        if (_currentItem == null || _itemResourceService == null) return;
        if (sender is FrameworkElement fe && fe.Tag is ResourceSnapshot snapshot)
        {
            var res = BTMessage.Show(
                $"Xóa hao phí \"{snapshot.Name}\" khỏi dòng dự toán này?",
                "Xác nhận xóa",
                MessageButtons.YesNo, MessageInfo.Question, MessageResult.No);
            if (res != MessageResult.Yes) return;

            _itemResourceService.RemoveResource(_currentItem, snapshot);
            _onAfterEdit?.Invoke();
        }
    }

    /// <summary>
    /// Choose the supplier for ONE estimate-row resource (snapshot) that has an AliasId,
    /// via AliasSupplierDialog; when the choice changed, reprices the whole active estimate.
    /// </summary>
    private void BtnAliasSupplierRow_Click(object sender, RoutedEventArgs e)
    {
        if (!_isInitialized) return;
        if (_currentItem == null) return;
        if (sender is not FrameworkElement fe || fe.Tag is not ResourceSnapshot snapshot) return;

        // Without an AliasId there is nothing to choose suppliers for, so the dialog is never
        // opened.
        if (string.IsNullOrEmpty(snapshot.AliasId))
        {
            BTMessage.Show(
                $"Hao phí \"{snapshot.Name}\" chưa gắn AliasId nên chưa thể chọn nhà cung cấp.\n\n" +
                "Hãy khớp AliasId cho vật liệu này trước (xem chức năng Khớp AliasId).",
                "Chưa gắn AliasId", MessageButtons.OK, MessageInfo.Information);
            return;
        }

        var project = _hub?.ActiveEstimateProject;
        var priceSvc = GalvoFen.Services.EstimateContext.Instance.PriceService;
        if (project == null || priceSvc == null)
        {
            BTMessage.Show("Chưa sẵn sàng dữ liệu dự án hoặc bảng giá để chọn nhà cung cấp.",
                "Chọn nhà cung cấp", MessageButtons.OK, MessageInfo.Warning);
            return;
        }

        var dlg = new AliasSupplierDialog(project, _currentItem, snapshot, priceSvc)
        {
            Owner = Window.GetWindow(this)
        };
        // Repricing runs only when the dialog was confirmed and reports an actual change.
        if (dlg.ShowDialog() != true || !dlg.Changed) return;

        // Reprice the whole estimate so all sums stay coherent.
        if (project.ActiveVersion != null)
        {
            PricingLocation picLoc = project.AutoApplyLocalPrice
                ? PricingLocation.From(project) : default;
            // Every item in the active version is repriced, not just this one, because a supplier
            // choice can change prices shared across rows. Totals are recomputed after all items.
            foreach (var it in project.ActiveVersion.Items)
                GalvoFen.Services.EstimateService.Instance
                    .RePriceItem(it, it.PricingDate, priceSvc, picLoc);
            project.RecomputeTotals();
            // The full refresh runs only when the project has an active version; the after-edit
            // callback always runs.
            _onRequestFullRefresh?.Invoke();
        }
        _onAfterEdit?.Invoke();
    }

    // ════════════════════════════════════════════════════════════════════
    //   Tab 3 — Định Mức Vật Tư (Resources)
    // ════════════════════════════════════════════════════════════════════

    private void DgResources_BeginningEdit(object sender, DataGridBeginningEditEventArgs e)
    {
        // Cell editing is blocked until Initialize, matching the guards in the button handlers.
        if (!_isInitialized) { e.Cancel = true; return; }
    }

    /// <summary>
    /// Parse giá trị cột Hao phí.
    ///   - Tối đa 1 dấu ("." hoặc ","): dấu đó là decimal separator.
    ///       "0.85" → 0.85, "0,85" → 0.85
    ///   - Từ 2 dấu trở lên ("1,234.567", "1.234,567"): giao cho VndNumberParser.
    /// </summary>
    private static bool TryParseConsumption(string text, out double value)
    {
        value = 0;
        if (string.IsNullOrWhiteSpace(text)) return false;

        // Loại bỏ khoảng trắng
        string clean = new string(text.Where(c => !char.IsWhiteSpace(c)).ToArray());

        // Đếm số dấu "." và ","
        int sepCount = clean.Count(c => c == '.' || c == ',');

        // With zero or one separator, that separator is the decimal point. "0,85" and "0.85" both
        // give 0.85, and "1,234" gives 1.234, not 1234.
        if (sepCount <= 1) {
            // Chỉ có 1 dấu (hoặc không có) → coi là decimal, parse Invariant
            return double.TryParse(clean.Replace(',', '.'),
                NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        // Nhiều dấu → dùng VndNumberParser
        return VndNumberParser.TryParse(clean, out value);
    }

    private void DgResources_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
    {
        if (!_isInitialized) return;
        if (e.EditAction != DataGridEditAction.Commit) return;

        if (e.EditingElement is TextBox tb && e.Row.Item is ResourceSnapshot snap)
        {
            if (!TryParseConsumption(tb.Text, out double newVal) || newVal < 0)
            {
                e.Cancel = true;
                // On failure the editor text is set back to the current value and the commit is
                // cancelled, so the cell stays in edit mode.
                tb.Text = snap.Consumption.ToString("0.######", _viVN);
                BTMessage.Show("Hao phí phải là số không âm.", "Giá trị không hợp lệ",
                    MessageButtons.OK, MessageInfo.Warning);
                return;
            }
            // Force re-format với VN culture (deterministic, dấu phẩy)
            tb.Text = newVal.ToString("R", _viVN);
        }
        // Recompute UI sau khi commit, đợi dispatcher để lấy giá trị đã commit.
        if (_currentItem != null && e.Row.Item is ResourceSnapshot)
        {
            // The binding writes the value back after CellEditEnding returns, so the recompute is
            // queued to run after the commit.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                _currentItem?.NotifyComputedChanged();   // PHẢI gọi TRƯỚC refresh số — bump Amount/Total
                UpdateTotals();
                UpdateDirtyIndicator();
                UpdateCounter();
                _onAfterEdit?.Invoke();
            }), System.Windows.Threading.DispatcherPriority.Background);
        }
    }

    // ════════════════════════════════════════════════════════════════════
    //   5D Tab 4 — Tiến Độ (Link to Gantt)
    // ════════════════════════════════════════════════════════════════════

    private Bim5dIntegrationHub? _hub;
    private bool _hubEventsAttached = false;
    private bool _isLoadingLinkTab = false;

    /// <summary>
    /// Internal record so the combo always shows a readable label while
    /// still keeping the original GanttTask id for linking.
    /// </summary>
    private class TaskListItem
    {
        public string Id { get; set; } = "";
        public string Display { get; set; } = "";
        public GalvoFen.Models.GanttTask? Task { get; set; }
    }

    private void OnHubGanttChanged(object? sender, GalvoFen.Models.GanttProject? p)
    {
        // Hub events may arrive from other threads, so the UI updates are marshalled through the
        // Dispatcher.
        Dispatcher.BeginInvoke(new Action(UpdateLinkTab));
    }

    private void OnHubCostsRecomputed(object? sender, EventArgs e)
    {
        Dispatcher.BeginInvoke(new Action(UpdateLinkTab));
    }

    private void OnHubLinkChanged(object? sender, GalvoFen.Services.LinkChangedEventArgs e)
    {
        // Link changes for other items do not affect this tab and are ignored.
        if (_currentItem != null && e.ItemId == _currentItem.Id)
            Dispatcher.BeginInvoke(new Action(UpdateLinkTab));
    }

    private void UpdateLinkTab()
    {
        if (_hub == null) return;

        // While the flag is set, CmbLinkTask_SelectionChanged ignores the selection changes that
        // repopulating the combo causes, so they are not taken as the user linking or unlinking.
        _isLoadingLinkTab = true;
        try { UpdateLinkTabCore(); }
        finally { _isLoadingLinkTab = false; }
    }

    private void UpdateLinkTabCore()
    {
        if (_currentItem == null)
        {
            LinkPanelEmpty.Visibility = Visibility.Visible;
            LinkPanelNoGantt.Visibility = Visibility.Collapsed;
            LinkPanelContent.Visibility = Visibility.Collapsed;
            return;
        }

        var ganttProject = _hub!.GetOrLoadGanttProject();
        if (ganttProject == null || ganttProject.Tasks.Count == 0)
        {
            LinkPanelEmpty.Visibility = Visibility.Collapsed;
            LinkPanelNoGantt.Visibility = Visibility.Visible;
            LinkPanelContent.Visibility = Visibility.Collapsed;
            return;
        }

        LinkPanelEmpty.Visibility = Visibility.Collapsed;
        LinkPanelNoGantt.Visibility = Visibility.Collapsed;
        LinkPanelContent.Visibility = Visibility.Visible;

        // Populate task combo — ALWAYS use display strings, never GanttTask object
        var items = new System.Collections.Generic.List<TaskListItem>();
        // The "" entry stands for no link and matches a null or empty LinkedTaskId, so unlinked
        // items select it.
        items.Add(new TaskListItem { Id = "", Display = "- Không liên kết -" });
        foreach (var task in ganttProject.Tasks)
        {
            items.Add(new TaskListItem
            {
                Id = task.Id,
                Display = $"{task.Name}  ({task.Start:dd/MM} → {task.Finish:dd/MM}, {task.Duration} ngày)",
                Task = task
            });
        }

        CmbLinkTask.ItemsSource = items;
        CmbLinkTask.DisplayMemberPath = "Display";
        CmbLinkTask.SelectedValuePath = "Id";
        CmbLinkTask.SelectedValue = _currentItem.LinkedTaskId ?? "";

        // Info panel
        UpdateLinkInfoPanel(ganttProject);
    }

    private void UpdateLinkInfoPanel(GalvoFen.Models.GanttProject ganttProject)
    {
        if (_currentItem == null)
        {
            LinkInfoPanel.Visibility = Visibility.Collapsed;
            return;
        }

        if (string.IsNullOrEmpty(_currentItem.LinkedTaskId))
        {
            LinkInfoPanel.Visibility = Visibility.Collapsed;
            TxtLinkStatus.Text = "Chưa liên kết với task nào.";
            TxtLinkStatus.Foreground = System.Windows.Media.Brushes.Gray;
            return;
        }

        // Find linked task
        GalvoFen.Models.GanttTask? task = null;
        foreach (var t in ganttProject.Tasks)
            if (t.Id == _currentItem.LinkedTaskId) { task = t; break; }
        if (task == null)
        {
            LinkInfoPanel.Visibility = Visibility.Collapsed;
            TxtLinkStatus.Text = "⚠ Đã liên kết nhưng task không tồn tại (có thể đã bị xóa)";
            TxtLinkStatus.Foreground = System.Windows.Media.Brushes.OrangeRed;
            return;
        }

        // Found task
        LinkInfoPanel.Visibility = Visibility.Visible;
        TxtLinkStatus.Text = "✓ Đã liên kết";
        TxtLinkStatus.Foreground = System.Windows.Media.Brushes.Green;

        TxtTaskName.Text = task.Name;
        TxtTaskTimeline.Text = $"{task.Start:dd/MM/yyyy} → {task.Finish:dd/MM/yyyy}";
        TxtTaskDuration.Text = $"{task.Duration} ngày";

        // Cashflow contribution
        var directCost = _currentItem.AdjustedDirectCost;
        // A task with zero or negative duration shows 0 instead of dividing by it. For example,
        // 30,000,000 over 10 days shows 3,000,000 VND per day.
        var dailyRate = task.Duration > 0 ? directCost / task.Duration : 0;
        TxtCashflowContribution.Text = $"{dailyRate:N0} VND/ngày";

        // Siblings
        int siblings = task.LinkedEstimateItemIds.Count - 1;
        if (siblings > 0)
            TxtSiblingsInfo.Text = $"📌 Task này còn có {siblings} dòng dự toán khác linked.";
        else
            TxtSiblingsInfo.Text = string.Empty;
    }

    private void CmbLinkTask_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (!_isInitialized) return;
        if (_isLoadingLinkTab) return; // skip during programmatic populate
        if (_currentItem == null || _hub == null) return;

        var selectedId = CmbLinkTask.SelectedValue as string;
        // A null value comes only from an empty or cleared combo; "" is the explicit unlink
        // choice.
        if (selectedId == null) return; // no selection (combo empty)

        string current = _currentItem.LinkedTaskId ?? "";
        // Reselecting the current link does nothing, so the hub and the after-edit callback are
        // not called.
        if (selectedId == current) return; // no change

        if (string.IsNullOrEmpty(selectedId))
            _hub.UnlinkItem(_currentItem.Id);
        else
            _hub.LinkItemToTask(_currentItem.Id, selectedId);

        _onAfterEdit?.Invoke();
        UpdateLinkTab();
    }

    private void BtnOpenTimeLiner_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        OpenTimeLinerRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Raised when user clicks "Mở TimeLiner" from Tab 5D.
    /// </summary>
    public event EventHandler? OpenTimeLinerRequested;

    // ─── Cleanup ───
    /// <summary>
    /// Detach Hub event handlers. Call when ResourceEditorPanel is being removed
    /// from the visual tree permanently (e.g., parent window closed).
    /// Safe to call multiple times.
    /// </summary>
    public void Cleanup()
    {
        // The flag makes repeated calls do nothing. It is also reset, so a later Initialize
        // attaches the handlers again.
        if (_hub != null && _hubEventsAttached)
        {
            _hub.GanttProjectChanged -= OnHubGanttChanged;
            _hub.LinkChanged -= OnHubLinkChanged;
            _hub.CostsRecomputed -= OnHubCostsRecomputed;
            _hubEventsAttached = false;
        }
    }
}
