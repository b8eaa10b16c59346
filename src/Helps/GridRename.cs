using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;

namespace GalvoFen.Helps
{
    /// <summary>
    /// Attached property for enabling "F2" rename shortcut via keyboard in DataGrid.
    /// When set to a valid column index on a DataGrid, pressing F2
    /// puts the current row into edit mode focused on that column.
    ///
    /// Usage:
    ///   &lt;DataGrid Helps.GridRename.Column="1" ... /&gt;
    /// </summary>
    public static class GridRename
    {
        public static readonly DependencyProperty ColumnProperty =
            DependencyProperty.RegisterAttached(
                "Column",
                typeof(int),
                typeof(GridRename),
                new PropertyMetadata(-1, new PropertyChangedCallback(OnColumnChanged)));

        public static int GetColumn(DependencyObject d) => (int)d.GetValue(ColumnProperty);
        public static void SetColumn(DependencyObject d, int v) => d.SetValue(ColumnProperty, v);

        private static void OnColumnChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not DataGrid grid) return;

            // Detaching first keeps handlers from stacking when the value changes repeatedly.
            grid.PreviewKeyDown -= OnPreviewKeyDown;
            grid.PreparingCellForEdit -= OnPreparingCellForEdit;

            // Negative values, including the default -1, leave the grid with no handlers.
            if (e.NewValue is int column && column >= 0)
            {
                grid.PreviewKeyDown += OnPreviewKeyDown;
                grid.PreparingCellForEdit += OnPreparingCellForEdit;
            }
        }

        /// <summary>Pressing F2 begins editing of the row's attached column.</summary>
        private static void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Only bare F2 is handled; Shift+F2 and other modified presses pass through.
            if (e.Key != Key.F2 || Keyboard.Modifiers != ModifierKeys.None ||
                sender is not DataGrid grid)
                return;

            // F2 inside an active editor keeps its normal text-box behaviour.
            if (e.OriginalSource is TextBox) return;   // already editing

            if (Begin(grid)) e.Handled = true;
        }

        /// <summary>Focuses and selects the editor the moment any edit begins.</summary>
        private static void OnPreparingCellForEdit(object sender, DataGridPreparingCellForEditEventArgs e)
        {
            if (sender is not DataGrid grid) return;

            var column = GetColumn(grid);
            // Runs for every cell edit, but only the attached column's editor is focused.
            if (column < 0 || column >= grid.Columns.Count ||
                e.Column != grid.Columns[column])
                return;

            if (e.EditingElement is TextBox tb)
            {
                // Deferred so focus and selection apply after the editor is loaded; doing it
                // immediately can be overridden.
                tb.Dispatcher.BeginInvoke(new Action(() =>
                {
                    tb.Focus();
                    tb.SelectAll();
                }));
            }
        }

        /// <summary>
        /// Begin editing the attached <see cref="ColumnProperty"/> on the grid's selected
        /// row. Returns false when there is nothing editable under the selection — no
        /// valid column, a read-only grid, an empty grid, or the add-new placeholder row.
        /// The row keeps any earlier edits in memory (CommitEdit on the current row,
        /// not database commit). Safe to call from any "edit current cell" gesture.
        /// </summary>
        public static bool Begin(DataGrid g)
        {
            if (g is null || g.IsReadOnly) return false;

            var column = GetColumn(g);
            if (column < 0 || column >= g.Columns.Count) return false;

            var target = g.Columns[column];
            if (target.IsReadOnly) return false;

            // The selected item wins over the current item when both are set.
            var item = g.SelectedItem ?? g.CurrentItem;
            if (item is null || ReferenceEquals(item, CollectionView.NewItemPlaceholder)) return false;

            try
            {
                // The pending row edit is committed before moving, so BeginEdit targets the new
                // cell.
                g.CommitEdit(DataGridEditingUnit.Row, true);
                g.ScrollIntoView(item, target);
                g.Focus();
                // The current cell must be set before BeginEdit, which edits the current cell.
                g.CurrentCell = new DataGridCellInfo(item, target);
                return g.BeginEdit();
            }
            catch { return false; }
        }
    }
}
