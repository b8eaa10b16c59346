/*
 * Edits a year-by-year escalation table for contingency costs on copies of the source rows, so the
 * source collection is never modified here. The footer total sums each row's EscalationAmount. It
 * is recomputed on collection changes and, through per-row handlers, on any row property change.
 * OK rejects non-positive or repeated years, then exposes a new year-sorted collection in Result
 * with DialogResult true. Cancel, the close button and Escape set DialogResult false and leave
 * Result null, so callers should read Result only after true.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using GalvoFen.Models;

namespace GalvoFen.Estimate
{
    /// <summary>
    /// Dialog nhập bảng CSXĐ (trượt giá) theo năm cho chi phí Dự phòng.
    /// </summary>
    public partial class ContingencyEscalationDialog : Window
    {
        /// <summary>Kết quả khi user bấm Áp dụng (DialogResult=true).</summary>
        public ObservableCollection<YearlyEscalation> Result { get; private set; }

        /// <summary>
        /// Holds copies only; discarding the dialog drops every edit made here.
        /// </summary>
        private readonly ObservableCollection<YearlyEscalation> _working = new ObservableCollection<YearlyEscalation>();

        public ContingencyEscalationDialog(ObservableCollection<YearlyEscalation> source)
        {
            InitializeComponent();

            // Snapshot — edit local, chỉ commit khi OK.
            if (source != null)
            {
                // Rows are copied in year order so the grid opens sorted.
                foreach (var e in source.OrderBy(x => x.Year))
                {
                    // Only these five values are carried into the copy.
                    var copy = new YearlyEscalation
                    {
                        Year               = e.Year,
                        CapitalDisbursement = e.CapitalDisbursement,
                        EscalationRate     = e.EscalationRate,
                        Source             = e.Source,
                        IsForecasted       = e.IsForecasted
                    };
                    // Hooked before adding, so the collection-change refresh already sees a row
                    // that will report its edits.
                    HookRow(copy);
                    _working.Add(copy);
                }
            }
            DgEscalations.ItemsSource = _working;

            // Covers add, delete and clear; edits inside a row arrive through OnRowChanged
            // instead.
            _working.CollectionChanged += (_, _) => RefreshSummary();
            RefreshSummary();

            // Focus DataGrid khi mở để user làm việc NGAY không cần click thêm.
            Loaded += (_, _) =>
            {
                DgEscalations.Focus();
            };
        }

        // ============================================================
        // Event subscribe/unsubscribe per row để refresh tổng CSXĐ khi user gõ
        // ============================================================
        private void HookRow(YearlyEscalation row)
        {
            // Removing first guarantees a single subscription even if a row is hooked twice.
            row.PropertyChanged -= OnRowChanged;
            row.PropertyChanged += OnRowChanged;
        }
        private void UnhookRow(YearlyEscalation row)
        {
            row.PropertyChanged -= OnRowChanged;
        }
        /// <summary>
        /// Any property change triggers a refresh, including ones that cannot change the total.
        /// </summary>
        private void OnRowChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
            => RefreshSummary();

        /// <summary>Refresh Tổng cộng CSXĐ + số năm trong footer readonly.</summary>
        private void RefreshSummary()
        {
            // For example, rows with EscalationAmount 120000 and 80500 give "200,500" and "2 năm".
            double total = 0;
            foreach (var r in _working) total += r.EscalationAmount;
            TxtTotal.Text = total.ToString("N0");
            TxtCount.Text = $"{_working.Count} năm";
        }

        // ============================================================
        // Buttons trong dialog (KHÔNG có công thức — chỉ thêm/xóa dòng)
        // ============================================================
        private void BtnAdd_Click(object sender, RoutedEventArgs e)
        {
            // Default Year = max + 1, hoặc năm hiện tại nếu danh sách rỗng.
            int nextYear = _working.Count > 0 ? _working.Max(x => x.Year) + 1 : DateTime.Today.Year;
            // The year is the largest existing year plus one, so gaps are not filled: rows for Y
            // and Y+2 make the new row Y+3. An empty list starts from the current system year.
            var newRow = new YearlyEscalation
            {
                Year               = nextYear,
                CapitalDisbursement = 0,
                EscalationRate     = 0.04,  // default 4% /năm
                Source             = "Dự báo BXD",
                IsForecasted       = true
            };
            HookRow(newRow);
            _working.Add(newRow);
            DgEscalations.SelectedItem = newRow;
            DgEscalations.ScrollIntoView(newRow);
        }

        private void BtnDelete_Click(object sender, RoutedEventArgs e)
        {
            // A message is shown instead of deleting when no row is selected.
            if (DgEscalations.SelectedItem is not YearlyEscalation row)
            {
                BTMessage.Show("Chọn 1 dòng năm để xóa.", "Chưa chọn",
                    MessageButtons.OK, MessageInfo.Information);
                return;
            }
            // Unhooking before removal stops a deleted row from refreshing the footer.
            UnhookRow(row);
            _working.Remove(row);
        }

        private void BtnClearAll_Click(object sender, RoutedEventArgs e)
        {
            if (_working.Count == 0) return;
            var r = BTMessage.Show(
                $"Xóa toàn bộ {_working.Count} dòng trượt giá?",
                "Xác nhận", MessageButtons.YesNo, MessageInfo.Question);
            if (r != MessageResult.Yes) return;
            // Clear raises a reset without listing the removed rows, so each one is unhooked
            // first.
            foreach (var row in _working) UnhookRow(row);
            _working.Clear();
        }

        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            // Commit pending DataGrid edit.
            DgEscalations.CommitEdit(DataGridEditingUnit.Row, true);

            // Validate: Year > 0, không trùng lặp.
            var years = _working.Select(x => x.Year).ToList();
            // One bad row blocks the whole commit, and the dialog stays open for correction.
            if (years.Any(y => y <= 0))
            {
                BTMessage.Show("Có dòng năm <= 0. Kiểm tra lại cột Năm.", "Dữ liệu chưa hợp lệ",
                    MessageButtons.OK, MessageInfo.Warning);
                return;
            }
            // Duplicates are found by count: years Y, Y+1, Y give 3 entries but only 2 distinct,
            // so the table is rejected.
            if (years.Count != years.Distinct().Count())
            {
                BTMessage.Show("Có năm bị trùng. Mỗi năm chỉ 1 dòng.", "Dữ liệu chưa hợp lệ",
                    MessageButtons.OK, MessageInfo.Warning);
                return;
            }

            // Sort theo Year tăng dần và set Result.
            var sorted = new ObservableCollection<YearlyEscalation>(_working.OrderBy(x => x.Year));
            // Result holds the working copies in a new sorted collection; the caller decides
            // whether to replace its source with it.
            Result = sorted;
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// Cancel leaves Result null.
        /// </summary>
        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Behaves the same as Cancel.
        /// </summary>
        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        // ESC = Hủy toàn bộ không lưu.
        protected override void OnPreviewKeyDown(System.Windows.Input.KeyEventArgs e)
        {
            // This runs on the tunnelling preview, so Escape closes the dialog before the grid
            // sees it, even during a cell edit.
            base.OnPreviewKeyDown(e);
            if (e.Key == System.Windows.Input.Key.Escape)
            {
                DialogResult = false;
                Close();
            }
        }
    }
}
