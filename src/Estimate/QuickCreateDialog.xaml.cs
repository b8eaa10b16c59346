/*
 * Modal dialog that builds a list of work items from a chosen template. Picking a template loads
 * its items as rows, and each row's norm code is resolved through NormLibraryService. Rows whose
 * code is not found are still shown, but they cannot be selected and are never returned. A
 * debounced search box filters the rows through a collection view, and a footer shows counts.
 * Create gathers the selected, found rows into SelectedItems and closes with DialogResult true.
 * The caller should read SelectedItems only after that.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Threading;
using GalvoFen.Models;
using GalvoFen.Services;

namespace GalvoFen.Estimate
{
    /// <summary>
    /// Dialog tạo nhanh gói công tác: chọn 1 template có sẵn, bấm "Tạo danh sách" là xong.
    /// Chỉ tạo công tác cho mã tìm thấy trong thư viện (đối chiếu qua NormLibraryService.Resolve).
    /// Mã không tìm thấy vẫn hiện trong danh sách nhưng không chọn được và không được tạo.
    /// </summary>
    public partial class QuickCreateDialog : Window
    {
        private readonly List<ProjectTemplate> _templates;
        private readonly NormLibraryService _library;
        private ICollectionView _rowsView;
        private readonly ObservableCollection<ItemRow> _rows = new ObservableCollection<ItemRow>();
        private readonly DispatcherTimer _searchDebounce;

        /// <summary>Các công tác đã chọn - đọc SAU KHI dialog đóng với DialogResult = true.</summary>
        public List<QuickCreatePick> SelectedItems { get; private set; } = new List<QuickCreatePick>();

        public QuickCreateDialog(List<ProjectTemplate> templates, NormLibraryService library)
        {
            InitializeComponent();
            // A null template list becomes an empty list. If the library is null, every Resolve
            // yields null, so all rows show as not found.
            _templates = templates ?? new List<ProjectTemplate>();
            _library = library;

            // Each keystroke restarts the 180 ms timer, so the filter refreshes once after the
            // user pauses typing. The Tick handler stops the timer so it fires only once.
            _searchDebounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(180) };
            _searchDebounce.Tick += delegate { _searchDebounce.Stop(); _rowsView?.Refresh(); };

            // Templates are sorted by ProjectType, then by Name. Selecting index 0 raises
            // SelectionChanged, which loads the first template right away.
            LstTemplates.ItemsSource = _templates.OrderBy(t => t.ProjectType).ThenBy(t => t.Name)
                                                 .Select(t => new TemplateRow(t)).ToList();
            if (LstTemplates.Items.Count > 0) LstTemplates.SelectedIndex = 0;
        }

        // ===================== chọn template → nạp danh sách =====================
        private void LstTemplates_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Clears the previous template's rows and their check states before loading the new
            // ones.
            _rows.Clear();
            var tpl = (LstTemplates.SelectedItem as TemplateRow)?.Template;
            if (tpl == null)
            {
                DgItems.ItemsSource = null;
                TxtTplDesc.Text = "";
                UpdateFooter();
                return;
            }
            TxtTplDesc.Text = string.IsNullOrWhiteSpace(tpl.Description) ? "" : tpl.Description;

            foreach (var it in tpl.Items)
            {
                // Đối chiếu với thư viện: tên/đơn vị lấy từ template, nếu trống thì lấy từ thư viện.
                var norm = _library?.Resolve((it.NormCode ?? "").Trim());
                // Template values take priority, and the library fills a name or unit only when
                // the template leaves it blank. If neither has a name, a placeholder is shown.
                var name = string.IsNullOrWhiteSpace(it.DisplayName) ? (norm?.Name ?? "(không tìm thấy mã trong thư viện)") : it.DisplayName;
                var unit = string.IsNullOrWhiteSpace(it.Unit) ? (norm?.Unit ?? "") : it.Unit;
                _rows.Add(new ItemRow
                {
                    IsSelected = it.SelectedByDefault && norm != null,
                    NormCode = it.NormCode,
                    DisplayName = name,
                    Unit = unit,
                    Group = it.Group,
                    Found = norm != null,
                    Quantity = it.DefaultQuantity,
                    OnChanged = UpdateFooter,
                });
            }
            // GetDefaultView returns the same view for the same collection, so setting Filter
            // again on each template load replaces the filter rather than stacking another one.
            _rowsView = CollectionViewSource.GetDefaultView(_rows);
            _rowsView.Filter = RowFilter;
            DgItems.ItemsSource = _rowsView;
            UpdateFooter();
        }

        // ===================== tìm kiếm trong danh sách đã nạp =====================
        private void TxtSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            _searchDebounce.Stop();
            _searchDebounce.Start();
        }

        /// <summary>
        /// Case-insensitive substring match on code, name or group. An empty or whitespace-only
        /// query shows every row.
        /// </summary>
        private bool RowFilter(object obj)
        {
            var q = TxtSearch.Text?.Trim();
            if (string.IsNullOrEmpty(q)) return true;
            if (!(obj is ItemRow r)) return true;
            return (r.NormCode?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false)
                || (r.DisplayName?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false)
                || (r.Group?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false);
        }

        private void BtnSelectAll_Click(object sender, RoutedEventArgs e) => SetAllVisible(true);
        private void BtnSelectNone_Click(object sender, RoutedEventArgs e) => SetAllVisible(false);
        /// <summary>
        /// Acts only on rows the current filter leaves visible; hidden rows keep their state.
        /// </summary>
        private void SetAllVisible(bool value)
        {
            if (_rowsView == null) return;
            foreach (ItemRow r in _rowsView.Cast<ItemRow>())
                r.IsSelected = value && r.Found; // chỉ chọn được dòng có mã thật
            UpdateFooter();
        }

        /// <summary>
        /// Counts cover all rows, not just the filtered ones. For example, 10 rows with 3 checked
        /// and 2 missing read "Đang chọn 3/10 công tác.  (2 mã thiếu - không thể chọn)".
        /// </summary>
        private void UpdateFooter()
        {
            int sel  = _rows.Count(r => r.IsSelected);
            int miss = _rows.Count(r => !r.Found);
            string s = $"Đang chọn {sel}/{_rows.Count} công tác.";
            if (miss > 0) s += $"  ({miss} mã thiếu - không thể chọn)";
            if (TxtFooter != null) TxtFooter.Text = s;
        }

        // ===================== tạo =====================
        private void BtnCreate_Click(object sender, RoutedEventArgs e)
        {
            // Found is checked again here, so a row can never be returned unless its code
            // resolved.
            var picks = _rows.Where(r => r.IsSelected && r.Found)
                             .Select(r => new QuickCreatePick
                             {
                                 NormCode = r.NormCode,
                                 Quantity = r.Quantity,
                                 DisplayName = r.DisplayName,
                                 Group = r.Group,
                             }).ToList();
            // With nothing picked, the dialog stays open after a message.
            if (picks.Count == 0)
            {
                BTMessage.Show("Chưa chọn công tác nào để tạo.", "Tạo nhanh", MessageButtons.OK, MessageInfo.Information);
                return;
            }
            // SelectedItems is set before DialogResult, so it is already filled when ShowDialog
            // returns true.
            SelectedItems = picks;
            DialogResult = true;
            Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        // ===================== view-models phụ =====================
        private static readonly NumberFormatInfo NfVn = new NumberFormatInfo { NumberDecimalSeparator = ",", NumberGroupSeparator = "." };

        private sealed class ItemRow : INotifyPropertyChanged
        {
            public Action OnChanged;
            private bool _isSelected;
            private double _quantity;

            public bool IsSelected
            {
                get => _isSelected;
                set { if (_isSelected != value) { _isSelected = value; OnPropertyChanged(nameof(IsSelected)); OnChanged?.Invoke(); } }
            }
            public string NormCode { get; set; } = "";
            public string DisplayName { get; set; } = "";
            public string Unit { get; set; } = "";
            public string Group { get; set; } = "";
            public bool Found { get; set; }

            public double Quantity
            {
                get => _quantity;
                // Negative values are clamped to 0. Both Quantity and QuantityText raise change
                // notifications on every set, so the text box updates as well.
                set { _quantity = (value < 0 ? 0 : value); OnPropertyChanged(nameof(Quantity)); OnPropertyChanged(nameof(QuantityText)); }
            }
            // Nhập "47,83" (dấu phẩy VN) hoặc "47.83" đều nhận. Rỗng = 0.
            public string QuantityText
            {
                // Zero shows as empty, and up to four decimals are shown. For example, 47.83
                // displays as "47,83".
                get => _quantity == 0 ? "" : _quantity.ToString("0.####", NfVn);
                // Every dot is turned into a comma before parsing, so "47.83" becomes "47,83" and
                // parses as 47.83. If the text cannot be parsed, Quantity is left unchanged.
                set { var s = (value ?? "").Trim().Replace(".", ","); if (string.IsNullOrEmpty(s)) { Quantity = 0; return; }
                      if (double.TryParse(s, NumberStyles.Any, NfVn, out double v)) Quantity = v; }
            }

            public event PropertyChangedEventHandler PropertyChanged;
            private void OnPropertyChanged([CallerMemberName] string n = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
        }

        /// <summary>
        /// Wraps a ProjectTemplate to give the template list its display title and a line showing
        /// the item count.
        /// </summary>
        private sealed class TemplateRow
        {
            public ProjectTemplate Template { get; }
            public TemplateRow(ProjectTemplate t) { Template = t; }
            public string DisplayTitle => Template.DisplayTitle;
            public string SubInfo      => $"{Template.ItemCount} công tác";
        }
    }
}
