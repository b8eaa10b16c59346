/*
 * A WPF window lists resource master records from a ResourceMasterService and narrows them with a
 * category tree and a search box. Both the tree selection and the search text end in ApplyFilters,
 * which refills one observable collection that the grid is bound to. Selecting a grid row fills an
 * editable detail panel, and saving writes the edited values back into that same record object
 * before calling Update. In picker mode a double-click or the select button stores the row in
 * SelectedResource and closes the window with DialogResult true.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using GalvoFen.Models;
using GalvoFen.Services;

namespace GalvoFen.Estimate
{
    /// <summary>
    /// Duyệt + tra cứu Master Resource Database (MỌI category kỹ thuật xây dựng).
    /// Có thể dùng ở chế độ picker (chọn 1 item) hoặc browse.
    /// </summary>
    public partial class ResourceBrowserDialog : Window
    {
        private readonly ResourceMasterService _service;

        /// <summary>Item được chọn khi picker xong (null nếu đóng window bằng Close).</summary>
        public ResourceMaster? SelectedResource { get; private set; }

        /// <summary>True = chế độ chọn (picker).</summary>
        public bool IsPickerMode { get; }

        /// <summary>Filter loại tài nguyên cho dialog (null = tất cả).</summary>
        public ResourceType? TypeFilter { get; }

        private ResourceType? _currentTypeFilter;
        /// <summary>
        /// An empty string means no category filter, because ApplyFilters tests it with
        /// IsNullOrEmpty; the root and type nodes reset it to this value.
        /// </summary>
        private string? _currentCategoryFilter = "";
        /// <summary>
        /// This one instance is bound to the grid in the constructor and is cleared and refilled in
        /// place, so the binding never has to be replaced.
        /// </summary>
        private readonly ObservableCollection<ResourceMaster> _filtered = new();

        // Debounce tìm kiếm — tránh tìm lại toàn bộ resource mỗi phím gõ (lag UI)
        private readonly System.Windows.Threading.DispatcherTimer _searchDebounce;

        public ResourceBrowserDialog(
            ResourceMasterService service,
            bool pickerMode = false,
            ResourceType? typeFilter = null)
        {
            InitializeComponent();
            _service = service ?? throw new ArgumentNullException(nameof(service));
            IsPickerMode = pickerMode;
            TypeFilter = typeFilter;
            _currentTypeFilter = typeFilter;
            DgResources.ItemsSource = _filtered;

            // Debounce 200ms cho ô tìm kiếm — giảm tải khi gõ nhanh
            _searchDebounce = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(200)
            };
            // Stopping the timer inside Tick makes it fire once per pause in typing rather than
            // every 200 ms.
            _searchDebounce.Tick += (_, _) =>
            {
                _searchDebounce.Stop();
                ApplyFilters();
            };

            // In picker mode the select button appears but stays disabled until a row is selected,
            // since SelectionChanged toggles IsEnabled.
            if (pickerMode)
            {
                BtnSelect.Visibility = Visibility.Visible;
                Title = "Chọn Vật liệu / Nhân công / Máy";
            }

            // The order matters: the tree is built first, and it also fills the stats line; then
            // the combo; then the grid. ApplyFilters reads TxtSearch, which InitializeComponent
            // has already created.
            LoadCategories();
            LoadCategoryComboBox();
            ApplyFilters();
        }

        // ═══ TREE: CATEGORIES ═══

        private void LoadCategories()
        {
            TvCategories.Items.Clear();

            // Root "Tất cả"
            var root = new TreeViewItem
            {
                Header = "📚 Tất cả",
                Tag = null,
                IsExpanded = true
            };
            TvCategories.Items.Add(root);

            // With a dialog-level TypeFilter the tree shows only that one type node; otherwise it
            // shows a node for Material, Labor and Machine.
            foreach (var type in TypeFilter is ResourceType rt
                         ? new[] { rt }
                         : new[] { ResourceType.Material, ResourceType.Labor, ResourceType.Machine })
            {
                var typeIcon = type switch
                {
                    ResourceType.Material => "🧱",
                    ResourceType.Labor => "👷",
                    ResourceType.Machine => "🚜",
                    _ => "📦"
                };
                var typeLabel = type switch
                {
                    ResourceType.Material => "Vật liệu",
                    ResourceType.Labor => "Nhân công",
                    ResourceType.Machine => "Máy thi công",
                    _ => type.ToString()
                };

                // The empty category in the tag makes a type node filter by type alone, which
                // falls through to the type-only branch of ApplyFilters.
                var typeNode = new TreeViewItem
                {
                    Header = $"{typeIcon} {typeLabel}",
                    Tag = (type, ""),
                    IsExpanded = true
                };
                root.Items.Add(typeNode);

                foreach (var category in _service.GetAllCategories(type)
                                                    .OrderBy(c => c)
                                                    .ToList())
                {
                    // Each category costs one GetByCategory call just to show its count, so
                    // building the tree queries the service once per category.
                    var count = _service.GetByCategory(category, type).Count();
                    var catNode = new TreeViewItem
                    {
                        Header = $"📁 {category} ({count})",
                        Tag = (type, category)
                    };
                    typeNode.Items.Add(catNode);
                }
            }

            UpdateStats();
        }

        private void UpdateStats()
        {
            TxtStats.Text = $"Tổng: {_service.TotalCount:N0} | " +
                            $"Active: {_service.ActiveCount:N0}";
        }

        private void LoadCategoryComboBox()
        {
            // Merge defaults + catalog
            var defaults = ResourceCategoryRegistry.DefaultCategories.Select(c => c.Item1);
            var catalog = _service.GetAllCategories();
            // Defaults come first, so when spellings differ only in case the default wins; for
            // example "Thép" from defaults and "thép" from the catalog collapse to "Thép".
            var all = defaults.Concat(catalog).Distinct(StringComparer.OrdinalIgnoreCase)
                              .OrderBy(c => c)
                              .ToList();
            CmbCategory.ItemsSource = all;
        }

        private void TvCategories_SelectedItemChanged(object sender,
            RoutedPropertyChangedEventArgs<object> e)
        {
            // NewValue can be null or a non-TreeViewItem when the selection is cleared; the
            // current filters are then left unchanged.
            if (e.NewValue is not TreeViewItem tvi) return;

            // The root node carries a null tag, so selecting it clears the category filter and
            // returns the type filter to the dialog's own.
            if (tvi.Tag is null)
            {
                _currentTypeFilter = TypeFilter;
                _currentCategoryFilter = "";
            }
            else if (tvi.Tag is (ResourceType t, string c))
            {
                _currentTypeFilter = t;
                _currentCategoryFilter = c;
            }

            ApplyFilters();
        }

        // ═══ SEARCH + FILTER ═══

        private void TxtSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Debounce: reset timer mỗi phím gõ, chỉ Apply khi dừng 200ms
            _searchDebounce.Stop();
            // Restarting the timer on every keystroke means ApplyFilters runs only once 200 ms
            // pass without further input.
            _searchDebounce.Start();
        }

        private void BtnClearSearch_Click(object sender, RoutedEventArgs e)
        {
            TxtSearch.Text = "";
            ApplyFilters();  // Clear → apply ngay, không debounce
        }

        private void ApplyFilters()
        {
            _filtered.Clear();
            // Search text takes priority over the category: with category "Cát" selected and "xi"
            // typed, the search runs across the whole current type and ignores the category.
            var query = TxtSearch.Text?.Trim() ?? "";

            IEnumerable<ResourceMaster> result;

            if (!string.IsNullOrEmpty(query))
            {
                result = _service.SearchByName(query, _currentTypeFilter, limit: 200);
            }
            else if (!string.IsNullOrEmpty(_currentCategoryFilter))
            {
                // Category + Type filter
                result = _service.GetByCategory(_currentCategoryFilter, _currentTypeFilter);
            }
            else if (_currentTypeFilter.HasValue)
            {
                // A type-only listing asks for up to 500 rows, while the search and unfiltered
                // branches ask for 200.
                result = _service.SearchByName("", _currentTypeFilter, limit: 500);
            }
            else
            {
                // No filter → show top 200 (proactive limit to avoid heavy UI)
                result = _service.SearchByName("", null, limit: 200);
            }

            foreach (var r in result)
                _filtered.Add(r);
        }

        // ═══ DETAIL PANEL ═══

        private void DgResources_SelectionChanged(object sender,
            SelectionChangedEventArgs e)
        {
            // The as-cast yields null when no row is selected, which blanks and disables the
            // detail panel.
            var selected = DgResources.SelectedItem as ResourceMaster;
            FillDetailPanel(selected);
            BtnSelect.IsEnabled = selected != null;
            TxtSelected.Text = selected != null
                ? "Đã chọn: " + selected.Id + " - " + selected.Name
                : "";
        }

        private void FillDetailPanel(ResourceMaster? rm)
        {
            // Clearing also resets the checkbox to checked and hides both type-specific panels, so
            // no values from the previous record remain visible.
            if (rm is null)
            {
                DetailPanel.IsEnabled = false;
                TxtId.Text = "";
                TxtType.Text = "";
                TxtName.Text = "";
                TxtUnit.Text = "";
                TxtSpecification.Text = "";
                TxtManufacturer.Text = "";
                TxtOrigin.Text = "";
                TxtAlternateNames.Text = "";
                TxtLaborGrade.Text = "";
                TxtMachinePower.Text = "";
                CmbCategory.SelectedItem = null;
                CmbCategory.Text = "";
                ChkIsActive.IsChecked = true;
                LaborPanel.Visibility = Visibility.Collapsed;
                MachinePanel.Visibility = Visibility.Collapsed;
                return;
            }

            DetailPanel.IsEnabled = true;
            TxtId.Text = rm.Id;
            TxtType.Text = rm.Type switch
            {
                ResourceType.Material => "🧱 Vật liệu",
                ResourceType.Labor    => "👷 Nhân công",
                ResourceType.Machine  => "🚜 Máy thi công",
                _                     => rm.Type.ToString()
            };
            TxtName.Text = rm.Name;
            TxtUnit.Text = rm.Unit;
            TxtSpecification.Text = rm.Specification;
            TxtManufacturer.Text = rm.Manufacturer;
            TxtOrigin.Text = rm.Origin;
            // Alternate names are shown one per line; saving splits them on line breaks, which
            // reverses this join.
            TxtAlternateNames.Text = string.Join(Environment.NewLine, rm.AlternateNames);
            TxtLaborGrade.Text = rm.LaborGrade;
            TxtMachinePower.Text = rm.MachinePower;
            // The category is set through Text rather than SelectedItem, so a category that is not
            // in the combo list still appears.
            CmbCategory.Text = rm.Category;
            ChkIsActive.IsChecked = rm.IsActive;

            LaborPanel.Visibility = rm.Type == ResourceType.Labor
                ? Visibility.Visible : Visibility.Collapsed;
            MachinePanel.Visibility = rm.Type == ResourceType.Machine
                ? Visibility.Visible : Visibility.Collapsed;
        }

        private void DgResources_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Double-click trong picker mode = chọn luôn
            if (IsPickerMode && DgResources.SelectedItem is ResourceMaster)
                AcceptSelection();
        }

        private void BtnSaveDetail_Click(object sender, RoutedEventArgs e)
        {
            // Edits are written directly onto the selected record object, so the grid row reflects
            // them even before Update runs.
            if (DgResources.SelectedItem is not ResourceMaster rm) return;

            try
            {
                rm.Name = TxtName.Text.Trim();
                rm.Unit = TxtUnit.Text.Trim();
                rm.Category = CmbCategory.Text?.Trim() ?? "";
                rm.Specification = TxtSpecification.Text.Trim();
                rm.Manufacturer = TxtManufacturer.Text.Trim();
                rm.Origin = TxtOrigin.Text.Trim();
                rm.LaborGrade = TxtLaborGrade.Text.Trim();
                rm.MachinePower = TxtMachinePower.Text.Trim();
                // An unchecked or indeterminate checkbox both save as inactive.
                rm.IsActive = ChkIsActive.IsChecked ?? false;

                // For example, "a\r\n\r\n b \r\na" splits to "a", " b ", "a", trims to "a", "b",
                // "a", and Distinct, which is case-sensitive, leaves "a", "b".
                rm.AlternateNames = TxtAlternateNames.Text
                    .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(s => s.Trim())
                    .Where(s => !string.IsNullOrEmpty(s))
                    .Distinct()
                    .ToList();

                _service.Update(rm);
                UpdateStats();
                BTMessage.Show(
                    $"Đã lưu thay đổi cho {rm.Id}.",
                    "Thành công",
                    MessageButtons.OK,
                    MessageInfo.Success);
            }
            catch (Exception ex)
            {
                // Any exception from reading the fields or from Update is reported here, and the
                // dialog stays open.
                BTMessage.ShowError("Lỗi lưu: " + ex.Message, ex);
            }
        }

        // ═══ NEW RESOURCE ═══

        private void BtnNew_Click(object sender, RoutedEventArgs e)
        {
            // The new-resource dialog starts from the type currently selected in the tree, or from
            // null when no type is selected.
            var dlg = new NewResourceDialog(_service, _currentTypeFilter)
            {
                Owner = this
            };
            if (dlg.ShowDialog() == true && dlg.CreatedResource != null)
            {
                // The tree is rebuilt because the new record may add a category or change a count,
                // and the grid is refilled before the record is looked up.
                LoadCategories();
                ApplyFilters();
                UpdateStats();

                // Auto-select resource vừa tạo để user thấy ngay
                var created = _filtered.FirstOrDefault(r => r.Id == dlg.CreatedResource.Id);
                if (created != null)
                {
                    DgResources.SelectedItem = created;
                    DgResources.ScrollIntoView(created);
                }
            }
        }

        // ═══ SELECT / CLOSE ═══

        private void BtnSelect_Click(object sender, RoutedEventArgs e) => AcceptSelection();

        private void AcceptSelection()
        {
            // SelectedResource is assigned even when it is null; in that case the window stays
            // open and DialogResult is not set.
            SelectedResource = DgResources.SelectedItem as ResourceMaster;
            if (SelectedResource != null)
            {
                // Setting DialogResult to true makes ShowDialog return true to the caller, which
                // then reads SelectedResource.
                DialogResult = true;
                Close();
            }
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            // Closing through this button reports false, leaving SelectedResource as whatever was
            // last accepted, which is null unless a selection was made.
            DialogResult = false;
            Close();
        }
    }
}
