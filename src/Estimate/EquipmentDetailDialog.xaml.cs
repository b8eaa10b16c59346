/*
 * Lists equipment sub-items from a caller-owned collection, filters them by category, and shows a
 * count and summed Total for the rows that pass the filter. The grid binds to the collection's
 * default view with a category filter, and the combo box, header texts and footer all follow
 * _currentFilter. Add, duplicate and delete change the shared collection directly, so the caller
 * sees every edit. Items get OnItemPropertyChanged, so edits refresh the footer and, for a
 * category change, the filter. The footer buttons only set DialogResult to true or false and
 * close.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using GalvoFen.Models;

namespace GalvoFen.Estimate
{
    /// <summary>
    /// Dialog hiển thị chi tiết G_TB, G_MS, G_GC, G_LĐ kèm số dòng và tổng tiền.
    /// </summary>
    public partial class EquipmentDetailDialog : Window
    {
        /// <summary>
        /// Items are not copied; the dialog edits the caller's collection in place.
        /// </summary>
        private readonly ObservableCollection<EquipmentSubItem> _allItems;
        private readonly ICollectionView _view;
        /// <summary>
        /// Null means all categories; it drives the filter, the header texts and the footer's count
        /// label.
        /// </summary>
        private EquipmentCategory? _currentFilter;

        public EquipmentDetailDialog(
            ObservableCollection<EquipmentSubItem> allItems,
            EquipmentCategory? initialCategory = null)
        {
            InitializeComponent();
            _allItems = allItems;
            _currentFilter = initialCategory;

            // GetDefaultView returns the collection's shared default view, so any other control
            // bound to the same collection through its default view sees this filter too.
            _view = CollectionViewSource.GetDefaultView(_allItems);
            _view.Filter = FilterByCategory;
            DgItems.ItemsSource = _view;

            UpdateHeader();
            // The tag strings chosen here are parsed back by CmbFilter_SelectionChanged, so the
            // two switches must use the same strings.
            SetInitialFilterSelection();

            // Only items present at construction or added through BtnAdd/BtnDuplicate get
            // OnItemPropertyChanged; items added to the collection elsewhere update the footer
            // only on add or remove.
            _allItems.CollectionChanged += (_, _) => RefreshFooter();
            foreach (var it in _allItems)
                it.PropertyChanged += OnItemPropertyChanged;

            RefreshFooter();
        }

        // ===== View filter =====

        private bool FilterByCategory(object obj)
        {
            // With no filter, every object passes, including any that is not an EquipmentSubItem.
            if (_currentFilter == null) return true;
            if (obj is not EquipmentSubItem item) return false;
            return item.Category == _currentFilter.Value;
        }

        private void SetInitialFilterSelection()
        {
            string wanted = _currentFilter switch
            {
                EquipmentCategory.Purchase     => "Purchase",
                EquipmentCategory.Fabrication  => "Fabrication",
                EquipmentCategory.Installation => "Installation",
                _                              => "All",
            };
            // The cast assumes every combo entry is a ComboBoxItem; when no tag matches, the
            // selection is left as it was.
            foreach (ComboBoxItem ci in CmbFilter.Items)
            {
                if (ci.Tag?.ToString() == wanted)
                {
                    CmbFilter.SelectedItem = ci;
                    return;
                }
            }
        }

        private void CmbFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (CmbFilter.SelectedItem is not ComboBoxItem ci) return;
            // Any other tag, including "All" or a missing tag, clears the filter.
            _currentFilter = ci.Tag?.ToString() switch
            {
                "Purchase"     => EquipmentCategory.Purchase,
                "Fabrication"  => EquipmentCategory.Fabrication,
                "Installation" => EquipmentCategory.Installation,
                _              => null,
            };
            // The view does not observe _currentFilter, so Refresh is what re-runs
            // FilterByCategory over the items.
            _view?.Refresh();
            UpdateHeader();
            RefreshFooter();
        }

        private void UpdateHeader()
        {
            switch (_currentFilter)
            {
                case EquipmentCategory.Purchase:
                    Title = "Mua sắm thiết bị (G_MS)";
                    TxtTitle.Text = "📦 Mua sắm thiết bị (G_MS)";
                    TxtSubtitle.Text = "Danh sách thiết bị mua sắm + báo giá NCC";
                    break;
                case EquipmentCategory.Fabrication:
                    Title = "Gia công, chế tạo thiết bị (G_GC)";
                    TxtTitle.Text = "🛠 Gia công, chế tạo thiết bị (G_GC)";
                    TxtSubtitle.Text = "Thiết bị phi tiêu chuẩn cần gia công";
                    break;
                case EquipmentCategory.Installation:
                    Title = "Lắp đặt, thí nghiệm, hiệu chỉnh (G_LĐ)";
                    TxtTitle.Text = "🔧 Lắp đặt, thí nghiệm, hiệu chỉnh (G_LĐ)";
                    TxtSubtitle.Text = "Chi phí công lắp đặt + thí nghiệm + hiệu chỉnh";
                    break;
                default:
                    Title = "Danh sách thiết bị (G_TB)";
                    TxtTitle.Text = "📋 Danh sách thiết bị (toàn bộ G_TB)";
                    TxtSubtitle.Text = "Quản lý cả Mua sắm + Gia công + Lắp đặt";
                    break;
            }
        }

        // ===== Toolbar =====

        private void BtnAdd_Click(object sender, RoutedEventArgs e)
        {
            // With no filter, new items default to Purchase; Installation items get the unit
            // "công", all others "bộ".
            var category = _currentFilter ?? EquipmentCategory.Purchase;
            var item = new EquipmentSubItem
            {
                Category  = category,
                Name      = category switch
                {
                    EquipmentCategory.Purchase     => "Thiết bị mới",
                    EquipmentCategory.Fabrication  => "Cấu kiện gia công mới",
                    EquipmentCategory.Installation => "Công tác lắp đặt mới",
                    _                              => "Mới",
                },
                Unit      = category == EquipmentCategory.Installation ? "công" : "bộ",
                Quantity  = 1, UnitPrice = 0, LaborUnitPrice = 0,
            };
            item.PropertyChanged += OnItemPropertyChanged;
            // Adding raises CollectionChanged, which refreshes the footer; the new item's category
            // equals the current filter, or Purchase under "All", so it is always visible for the
            // selection below.
            _allItems.Add(item);
            DgItems.SelectedItem = item;
            DgItems.ScrollIntoView(item);
        }

        private void BtnDuplicate_Click(object sender, RoutedEventArgs e)
        {
            if (DgItems.SelectedItem is not EquipmentSubItem src) return;
            // Fields are copied one by one, so any property not listed keeps its default; the
            // unchanged Category keeps the copy inside the current filter.
            var copy = new EquipmentSubItem
            {
                Category         = src.Category,
                Code             = src.Code,
                Name             = (src.Name ?? "") + " (sao chép)",
                Unit             = src.Unit,
                Specification    = src.Specification,
                Manufacturer     = src.Manufacturer,
                CountryOfOrigin  = src.CountryOfOrigin,
                ModelCode        = src.ModelCode,
                Quantity         = src.Quantity,
                UnitPrice        = src.UnitPrice,
                LaborUnitPrice   = src.LaborUnitPrice,
                PriceSource      = src.PriceSource,
                Notes            = src.Notes,
            };
            copy.PropertyChanged += OnItemPropertyChanged;
            _allItems.Add(copy);
            DgItems.SelectedItem = copy;
        }

        private void BtnDelete_Click(object sender, RoutedEventArgs e)
        {
            if (DgItems.SelectedItem is not EquipmentSubItem item) return;
            if (BTMessage.Show($"Xóa \"{item.Name}\"?", "Xác nhận",
                               MessageButtons.YesNo, MessageInfo.Question)
                == MessageResult.Yes)
            {
                // Removal raises CollectionChanged, which refreshes the footer.
                _allItems.Remove(item);
            }
        }

        // ===== Footer =====

        private void BtnMaximize_Click(object sender, RoutedEventArgs e)
        {
            // Returns true to the caller, while BtnClose returns false, so the caller can tell the
            // two buttons apart.
            DialogResult = true;
            Close();
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        // ===== Helpers =====

        private void OnItemPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // A category change can move an item into or out of the filtered view, so the view is
            // refreshed before the footer counts it.
            if (e.PropertyName == nameof(EquipmentSubItem.Category))
                _view?.Refresh();   // re-filter khi category đổi
            RefreshFooter();
        }

        private void RefreshFooter()
        {
            int count = 0;
            double total = 0;
            // Iterating the view counts only rows that pass the filter; for example, with the
            // Fabrication filter and items totalling 1,000 (Purchase) and 2,500 (Fabrication), the
            // footer shows 1 row and 2,500.
            foreach (var obj in _view!)
            {
                if (obj is EquipmentSubItem it)
                {
                    count++;
                    total += it.Total;
                }
            }
            TxtCount.Text = _currentFilter == null
                ? $"{count} dòng (tất cả)"
                : $"{count} dòng";
            // "N0" rounds to a whole number with group separators from the current culture.
            TxtTotal.Text = total.ToString("N0");
        }
    }
}
