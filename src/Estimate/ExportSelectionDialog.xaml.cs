/*
 * Modal window that turns a list of ExportItem entries into checkboxes grouped under bold headers,
 * with each checkbox tagged with its item's Id. Select all and select none act on every checkbox.
 * On OK the ticked Ids are gathered into SelectedIds, the open-after choice is read and
 * DialogResult is set, so the caller can read both properties once ShowDialog returns.
 * DefaultCatalog supplies a standard list in which only the two S-Curve entries start unticked.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace GalvoFen.Estimate
{
    /// <summary>
    /// Dialog cho phép người dùng tự chọn những báo cáo muốn export ra file Excel.
    /// Mỗi phần tử hiển thị theo nhóm (header group + danh sách checkbox).
    /// </summary>
    public partial class ExportSelectionDialog : Window
    {
        /// <summary>Các phần tử được chọn sau khi user nhấn "Xuất Excel".</summary>
        public HashSet<string> SelectedIds { get; } = new();

        /// <summary>User có tick "Mở file sau khi xuất" hay không.</summary>
        public bool OpenAfter { get; private set; } = true;

        /// <summary>
        /// A list copy of the constructor argument, so grouping never re-enumerates the caller's
        /// sequence.
        /// </summary>
        private readonly List<ExportItem> _items;
        /// <summary>
        /// Holds exactly the checkboxes added to ItemHost. The select and OK handlers reach them
        /// here without walking the panel's children, which also include the group headers.
        /// </summary>
        private readonly List<CheckBox> _checkBoxes = new();

        public ExportSelectionDialog(IEnumerable<ExportItem> items)
        {
            InitializeComponent();
            // A null argument becomes an empty list, which gives a dialog with no checkboxes. In
            // that case OK always reports that nothing is selected.
            _items = items?.ToList() ?? new List<ExportItem>();
            BuildItemList();
        }

        // ── Catalog mặc định (có thể tùy biến từ bên ngoài) ─────────────
        public static List<ExportItem> DefaultCatalog() => new()
        {
            // Tab Phân tích chi phí
            new("duToan",         "Dự toán & Hao phí",   "📋  Bảng dự toán chi tiết"),
            new("haoPhi",         "Dự toán & Hao phí",   "🧱  Hao phí vật tư (cây)"),
            new("vatLieu",        "Dự toán & Hao phí",   "🧱  Tổng hợp Vật liệu"),
            new("nhanCong",       "Dự toán & Hao phí",   "👷  Tổng hợp Nhân công"),
            new("may",            "Dự toán & Hao phí",   "🚜  Tổng hợp Máy thi công"),
            new("phanTichVatTu",  "Dự toán & Hao phí",   "📦  Phân tích vật tư (TT11)"),

            // Tab Tổng hợp & Báo cáo
            new("muc",            "Tổng hợp & Báo cáo",  "📋  TH dự toán hạng mục"),
            new("ct",             "Tổng hợp & Báo cáo",  "🏢  TH dự toán công trình"),
            new("dgct",           "Tổng hợp & Báo cáo",  "💲  Đơn giá chi tiết"),
            new("duthau",         "Tổng hợp & Báo cáo",  "📝  Dự thầu"),
            new("thduthau",       "Tổng hợp & Báo cáo",  "📊  TH giá dự thầu"),
            new("truotgia",       "Tổng hợp & Báo cáo",  "📈  Dự phòng trượt giá"),
            new("goithauxd",      "Tổng hợp & Báo cáo",  "🏗\uFE0F  Dự toán gói thầu xây dựng"),
            new("goithautb",      "Tổng hợp & Báo cáo",  "🔧  Dự toán gói thầu thiết bị"),
            new("tmdt",           "Tổng hợp & Báo cáo",  "💰  Tổng mức đầu tư"),

            // Các phần bổ sung
            new("scurve",         "S-Curve & Tài nguyên","📈  S-Curve Cashflow",        defaultChecked: false),
            new("histogram",      "S-Curve & Tài nguyên","📊  Biểu đồ Tài nguyên",      defaultChecked: false),
        };

        /// <summary>
        /// Clears and rebuilds the panel. GroupBy keeps groups in the order of each group's first
        /// item, and items in their original order within a group. With DefaultCatalog this gives
        /// three headers, each followed by its items in catalog order. Items of one group that are
        /// not adjacent still end up under a single header.
        /// </summary>
        private void BuildItemList()
        {
            ItemHost.Children.Clear();
            _checkBoxes.Clear();

            var groups = _items.GroupBy(i => i.Group);
            foreach (var group in groups)
            {
                var header = new TextBlock
                {
                    Text = group.Key,
                    FontWeight = FontWeights.Bold,
                    Foreground = new SolidColorBrush(Color.FromRgb(44, 110, 155)),
                    Margin = new Thickness(0, 8, 0, 4)
                };
                ItemHost.Children.Add(header);

                foreach (var item in group)
                {
                    // The Id goes in Tag so that BtnOk_Click can map a ticked checkbox back to its
                    // item without a separate lookup.
                    var cb = new CheckBox
                    {
                        Content = item.Label,
                        IsChecked = item.DefaultChecked,
                        Margin = new Thickness(12, 2, 0, 2),
                        Tag = item.Id
                    };
                    _checkBoxes.Add(cb);
                    ItemHost.Children.Add(cb);
                }
            }
        }

        private void BtnSelectAll_Click(object sender, RoutedEventArgs e)
        {
            foreach (var cb in _checkBoxes) cb.IsChecked = true;
        }

        private void BtnSelectNone_Click(object sender, RoutedEventArgs e)
        {
            foreach (var cb in _checkBoxes) cb.IsChecked = false;
        }

        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            // Cleared first so that an earlier OK attempt leaves no old Ids behind. Because it is
            // a set, two items sharing an Id give one entry.
            SelectedIds.Clear();
            foreach (var cb in _checkBoxes)
                if (cb.IsChecked == true && cb.Tag is string id) SelectedIds.Add(id);

            // With nothing ticked the dialog stays open, and neither OpenAfter nor DialogResult
            // changes.
            if (SelectedIds.Count == 0)
            {
                BTMessage.Show("Vui lòng chọn ít nhất một mục để xuất.", "Thông báo",
                    MessageButtons.OK, MessageInfo.Information);
                return;
            }
            OpenAfter = ChkOpenAfter.IsChecked == true;
            // Setting DialogResult on a window opened with ShowDialog closes it and makes
            // ShowDialog return true.
            DialogResult = true;
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            // Makes ShowDialog return false. SelectedIds is left as it was.
            DialogResult = false;
            Close();
        }

        /// <summary>Một phần tử trong dialog, mỗi phần tử ánh xạ 1 sheet cần export.</summary>
        public sealed class ExportItem
        {
            public string Id { get; }
            public string Group { get; }
            public string Label { get; }
            public bool DefaultChecked { get; }

            /// <summary>
            /// defaultChecked is true unless given, which is why only the catalog entries passing
            /// false start unticked.
            /// </summary>
            public ExportItem(string id, string group, string label, bool defaultChecked = true)
            {
                Id = id; Group = group; Label = label; DefaultChecked = defaultChecked;
            }
        }
    }
}
