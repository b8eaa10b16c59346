/*
 * Shows and edits the sub-item rows of one OtherCostItem in a grid, changing the item's own
 * SubItems collection in place. The footer total and row count are recomputed when rows are added
 * or removed or when a row's Amount, Quantity or UnitPrice changes. With a null item the grid
 * stays unbound and the buttons do nothing.
 */
using System.Windows;
using System.Windows.Controls;
using GalvoFen.Models;

namespace GalvoFen.Estimate
{
    public partial class OtherCostSubEstimateDialog : Window
    {
        private readonly OtherCostItem? _item;

        public OtherCostSubEstimateDialog(OtherCostItem? item)
        {
            InitializeComponent();
            _item = item;
            TxtItemName.Text = item?.Name ?? "(không rõ)";
            if (_item != null)
            {
                DgSub.ItemsSource = _item.SubItems;
                // Every collection change re-hooks all rows, so newly added ones report their
                // edits too.
                _item.SubItems.CollectionChanged += (_, _) => { HookSubItemEvents(); RefreshFooter(); };
                HookSubItemEvents();
            }
            RefreshFooter();
        }

        private void HookSubItemEvents()
        {
            if (_item == null) return;
            foreach (var s in _item.SubItems)
            {
                // Removing before adding keeps a row that is already hooked from getting the
                // handler twice.
                s.PropertyChanged -= OnSubChanged;
                s.PropertyChanged += OnSubChanged;
            }
        }

        private void OnSubChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(OtherCostSubItem.Amount)
                || e.PropertyName == nameof(OtherCostSubItem.Quantity)
                || e.PropertyName == nameof(OtherCostSubItem.UnitPrice))
                RefreshFooter();
        }

        private void RefreshFooter()
        {
            if (_item == null) return;
            double total = 0;
            // The total is the plain sum of each row's Amount, shown with thousands separators and
            // no decimals.
            foreach (var s in _item.SubItems) total += s.Amount;
            TxtTotal.Text = total.ToString("N0");
            TxtCount.Text = $"{_item.SubItems.Count} dòng";
        }

        private void BtnAdd_Click(object sender, RoutedEventArgs e)
        {
            if (_item == null) return;
            var newRow = new OtherCostSubItem
            {
                WorkName = "Công tác mới",
                Unit = "",
                Quantity = 0,
                UnitPrice = 0
            };
            _item.SubItems.Add(newRow);
            DgSub.SelectedItem = newRow;
            DgSub.ScrollIntoView(newRow);
        }

        private void BtnDuplicate_Click(object sender, RoutedEventArgs e)
        {
            if (_item == null) return;
            if (DgSub.SelectedItem is not OtherCostSubItem src) return;
            // The copy is a separate object with the same values, so later edits to either row
            // leave the other unchanged.
            var copy = new OtherCostSubItem
            {
                WorkName = src.WorkName + " (sao chép)",
                Unit = src.Unit,
                Quantity = src.Quantity,
                UnitPrice = src.UnitPrice,
                Notes = src.Notes
            };
            _item.SubItems.Add(copy);
            DgSub.SelectedItem = copy;
            DgSub.ScrollIntoView(copy);
        }

        private void BtnDelete_Click(object sender, RoutedEventArgs e)
        {
            if (_item == null) return;
            if (DgSub.SelectedItem is not OtherCostSubItem sel) return;
            // The row is removed only after the user answers Yes.
            var ret = BTMessage.Show($"Xóa dòng \"{sel.WorkName}\"?", "Xác nhận",
                MessageButtons.YesNo, MessageInfo.Question);
            if (ret != MessageResult.Yes) return;
            _item.SubItems.Remove(sel);
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            // Committing the row being edited pushes its last typed values into the item before
            // the dialog closes with DialogResult true.
            DgSub.CommitEdit(DataGridEditingUnit.Row, exitEditingMode: true);
            DialogResult = true;
            Close();
        }
    }
}
