/*
 * Lets the user edit the sub-item rows of one consulting fee item. The grid is bound straight to
 * the item's live SubItems collection, so edits change the item at once and there is no snapshot
 * to cancel. The dialog computes nothing itself. Its footer reads SubEstimateTotal, Amount and
 * AdjustmentFactor from the item and refreshes whenever rows are added or removed, a row's amount
 * inputs change, or those item properties change. With a null item, only a placeholder name is
 * shown and every button does nothing.
 */
using System.Windows;
using System.Windows.Controls;
using GalvoFen.Models;

namespace GalvoFen.Estimate
{
    /// <summary>
    /// Dialog lập "Dự toán chi tiết" cho 1 đầu mục phí Tư vấn
    /// (Khảo sát TV.04..06 và một số đầu mục đặc thù).
    ///
    /// Tổng dự toán = ∑ sub-item × HS điều chỉnh.
    /// </summary>
    public partial class ConsultingSubEstimateDialog : Window
    {
        /// <summary>
        /// May be null; every handler checks it before touching the model.
        /// </summary>
        private readonly ConsultingFeeItem _item;

        public ConsultingSubEstimateDialog(ConsultingFeeItem item)
        {
            InitializeComponent();
            _item = item;

            TxtItemName.Text = item != null ? $"{item.Code} - {item.Name}" : "(không rõ)";

            if (_item != null)
            {
                // Binding the item's own collection means adds, deletes and cell edits are kept
                // however the dialog closes.
                DgSub.ItemsSource = _item.SubItems;
                ChkShowInReport.IsChecked = _item.ShowSubItemsInReport;
                // Rows are re-hooked on every collection change so that newly added or duplicated
                // rows also refresh the footer.
                _item.SubItems.CollectionChanged += (_, _) => { HookSubItemEvents(); RefreshFooter(); };
                HookSubItemEvents();
                _item.PropertyChanged += OnItemPropertyChanged;
            }

            RefreshFooter();
        }

        private void HookSubItemEvents()
        {
            if (_item == null) return;
            foreach (var s in _item.SubItems)
            {
                // Removing before adding keeps each row subscribed exactly once, even though this
                // loop runs over every row on every collection change.
                s.PropertyChanged -= OnSubChanged;
                s.PropertyChanged += OnSubChanged;
            }
        }

        private void OnSubChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only these three properties can move the totals; edits to names, units or notes do
            // not refresh the footer.
            if (e.PropertyName == nameof(ConsultingSubItem.Amount)
                || e.PropertyName == nameof(ConsultingSubItem.Quantity)
                || e.PropertyName == nameof(ConsultingSubItem.UnitPrice))
            {
                RefreshFooter();
            }
        }

        private void OnItemPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(ConsultingFeeItem.AdjustmentFactor)
                || e.PropertyName == nameof(ConsultingFeeItem.Amount)
                || e.PropertyName == nameof(ConsultingFeeItem.SubEstimateTotal))
            {
                RefreshFooter();
            }
        }

        private void RefreshFooter()
        {
            if (_item == null) return;
            // Both totals come from the model. For example, with a subtotal of 1250000 and a
            // factor of 1.1, the footer shows "1,250,000" and "× HS 1.100" (separators depend on
            // culture).
            var subTotal = _item.SubEstimateTotal;
            var n = _item.Amount;
            TxtSubTotal.Text = subTotal.ToString("N0");
            TxtAmount.Text = n.ToString("N0");
            TxtAdjustNote.Text = $"× HS {_item.AdjustmentFactor:N3}";
            TxtCount.Text = $"{_item.SubItems.Count} dòng";
        }

        // Allow the caller to see which fee code this dialog edited (back-reference)
        public string ParentFeeCode => _item?.Code ?? "";

        private void BtnAdd_Click(object sender, RoutedEventArgs e)
        {
            if (_item == null) return;
            // A new row has zero quantity and price, so it adds nothing to the totals until
            // edited.
            var newRow = new ConsultingSubItem
            {
                WorkName = "Công tác mới",
                Unit = "",
                Quantity = 0,
                UnitPrice = 0
            };
            _item.SubItems.Add(newRow);
            // Selecting and scrolling to the new row lets the user start typing in it right away.
            DgSub.SelectedItem = newRow;
            DgSub.ScrollIntoView(newRow);
        }

        private void BtnDuplicate_Click(object sender, RoutedEventArgs e)
        {
            if (_item == null) return;
            if (DgSub.SelectedItem is not ConsultingSubItem sel) return;
            // A new object is built so that later edits to the copy leave the selected row
            // unchanged.
            var clone = new ConsultingSubItem
            {
                WorkName = sel.WorkName + " (sao chép)",
                Unit = sel.Unit,
                Quantity = sel.Quantity,
                UnitPrice = sel.UnitPrice,
                Notes = sel.Notes
            };
            _item.SubItems.Add(clone);
            DgSub.SelectedItem = clone;
            DgSub.ScrollIntoView(clone);
        }

        private void BtnDelete_Click(object sender, RoutedEventArgs e)
        {
            if (_item == null) return;
            if (DgSub.SelectedItem is not ConsultingSubItem sel) return;
            // The row is removed only on Yes.
            var r = BTMessage.Show(
                $"Xóa dòng \"{sel.WorkName}\"?",
                "Xác nhận",
                MessageButtons.YesNo,
                MessageInfo.Question);
            if (r == MessageResult.Yes)
            {
                _item.SubItems.Remove(sel);
            }
        }

        private void ChkShowInReport_Click(object sender, RoutedEventArgs e)
        {
            if (_item == null) return;
            // IsChecked is a nullable bool; only true counts as checked.
            _item.ShowSubItemsInReport = ChkShowInReport.IsChecked == true;
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            // Commits a cell still in edit so its value reaches the model before the window
            // closes.
            DgSub.CommitEdit(DataGridEditingUnit.Row, true);
            // Detaches the handler so later changes to the item no longer refresh this closed
            // window.
            if (_item != null) _item.PropertyChanged -= OnItemPropertyChanged;
            DialogResult = true;
            Close();
        }
    }
}
