/*
 * Edits the saved phase filters and the colour of each phase status in two grids, then writes them
 * back to the shared phase store. The constructor builds one combo column per editable status,
 * then Load fills the filter rows and graphic rows from the store. The buttons work on the
 * window's own row lists, and most of them first commit any pending cell edit. OK tidies names and
 * IDs, replaces the store's Filters and Graphics and saves; Cancel, Escape and the close box end
 * with DialogResult false.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using GalvoFen.Helps;
using GalvoFen.TimeLiner;

namespace GalvoFen.Phasing
{
    public partial class PhaseFilterWIN : Window
    {
        /// <summary>
        /// Each access returns the PhaseService singleton; its Store is read when loading and
        /// overwritten by OK.
        /// </summary>
        private static PhaseService Svc => PhaseService.Instance;

        public PhaseFilterWIN()
        {
            InitializeComponent();
            // Columns are added only here, so Load can run again on a reset without adding
            // duplicate columns.
            BuildColumns();
            Load(Svc.Store);
        }

        /// <summary>Cột động: mỗi trạng thái sửa được một cột, mỗi cột một combo.</summary>
        private void BuildColumns()
        {
            foreach (PhaseStatus s in PhaseFilters.Editable)
            {
                var combo = new FrameworkElementFactory(typeof(ComboBox));
                combo.SetValue(ItemsControl.ItemsSourceProperty, PhaseFilterRow.Choices);
                combo.SetValue(ItemsControl.DisplayMemberPathProperty, "Label");
                combo.SetValue(Selector.SelectedValuePathProperty, "Value");
                combo.SetValue(FrameworkElement.MarginProperty, new Thickness(2, 1, 2, 1));
                combo.SetValue(Control.FontSizeProperty, 11.0);
                // The path "[n]" binds to the row indexer with the status number, e.g. status 2
                // gives "[2]" and reads _show[2]; TwoWay with PropertyChanged writes each combo
                // pick into the row at once.
                combo.SetBinding(Selector.SelectedValueProperty,
                    new Binding("[" + ((int)s).ToString(CultureInfo.InvariantCulture) + "]")
                    {
                        Mode = BindingMode.TwoWay,
                        UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged,
                    });
                GridFilters.Columns.Add(new DataGridTemplateColumn
                {
                    Header = PhaseFilters.StatusName(s),
                    Width = new DataGridLength(1, DataGridLengthUnitType.Star),
                    CellTemplate = new DataTemplate { VisualTree = combo },
                });
            }
        }

        /// <summary>
        /// _filters is observable, so Insert, Move and Remove show in the grid without resetting
        /// ItemsSource; _graphics is a plain list and is rebound in Load.
        /// </summary>
        private readonly ObservableCollection<PhaseFilterRow> _filters = new();
        private readonly List<PhaseGraphicRow> _graphics = new();

        private void Load(PhaseStore store)
        {
            _filters.Clear();
            foreach (var f in PhaseFilters.All(store)) _filters.Add(PhaseFilterRow.From(f));
            GridFilters.ItemsSource     = _filters;
            // Selects the first row when there is one, so Delete and the move buttons have a
            // target.
            if (_filters.Count > 0) GridFilters.SelectedIndex = 0;

            var pal = PhaseFilters.Palette(store);
            _graphics.Clear();
            foreach (PhaseStatus s in PhaseFilters.Editable)
                _graphics.Add(new PhaseGraphicRow((int)s, PhaseFilters.StatusName(s),
                                                   pal.ColorOf(s), Note(s)));
            // A last extra row with status -1 carries the shared halftone colour used when a
            // filter picks the halftone option.
            _graphics.Add(new PhaseGraphicRow(-1, "Bóng mờ (mọi trạng thái)",
                                               pal.Halftone, "Dùng khi bộ lọc chọn Bóng mờ"));
            // Clearing ItemsSource first makes the grid re-read the same non-observable list after
            // it was refilled.
            GridGraphics.ItemsSource     = null;
            GridGraphics.ItemsSource     = _graphics;
            TxtStatus.Text = $"{_filters.Count} bộ lọc. Khung nhìn 3D chọn bộ lọc ở ô Bộ lọc trên thanh công cụ.";
        }

        private static string Note(PhaseStatus s) => s switch
        {
            PhaseStatus.ExistingBase => "Có trước khởi công, cấu kiện chưa gắn tiến độ (nếu coi là hiện trạng)",
            PhaseStatus.Existing     => "Xong trước đầu giai đoạn",
            PhaseStatus.New          => "Xong trong giai đoạn",
            PhaseStatus.InProgress   => "Đã bắt đầu, chưa xong ở cuối giai đoạn",
            PhaseStatus.Temporary    => "Công trình tạm có mặt trong giai đoạn",
            PhaseStatus.Demolished   => "Phá dỡ trong giai đoạn",
            PhaseStatus.Future       => "Bắt đầu sau cuối giai đoạn",
            _                        => "",
        };

        // ------------------------------------------------------------------ bộ lọc

        private void EndEdit()
        {
            // Commits a pending row edit so typed names and combo picks reach the row before a
            // button reads it; any failure is ignored.
            try { GridFilters.CommitEdit(DataGridEditingUnit.Row, true); } catch { }
        }

        private PhaseFilterRow Selected() => GridFilters.SelectedItem as PhaseFilterRow;

        /// <summary>NHÂN BẢN dòng chọn (không chọn thì dòng đầu), bản sao đứng ngay sau.</summary>
        private void BtnDuplicate_Click(object sender, RoutedEventArgs e)
        {
            EndEdit();
            var src = Selected() ?? _filters.FirstOrDefault();
            if (src == null) return;

            // Names are compared ignoring case. Example: "Mới" with "Mới (2)" already present
            // tries " (2)", finds it used, then settles on "Mới (3)".
            var used = new HashSet<string>(_filters.Select(f => f.Name), StringComparer.CurrentCultureIgnoreCase);
            string name = src.Name + " (2)";
            for (int i = 3; used.Contains(name); i++)
                name = src.Name + " (" + i.ToString(CultureInfo.InvariantCulture) + ")";

            // The new Id is "f" plus the first 8 hex digits of a new Guid; Clone copies every show
            // value of the source.
            var copy = src.Clone("f" + Guid.NewGuid().ToString("N")[..8], name);
            int at = _filters.IndexOf(src) + 1;
            _filters.Insert(at, copy);
            GridFilters.SelectedItem = copy;
            GridFilters.ScrollIntoView(copy);
            TxtStatus.Text = "Đã thêm \"" + name + "\". Nhấp đúp ô tên để đổi tên.";
        }

        private void BtnDelete_Click(object sender, RoutedEventArgs e)
        {
            EndEdit();
            var cur = Selected();
            if (cur == null) return;
            // Deleting the only remaining filter is refused, so at least one row always stays.
            if (_filters.Count <= 1)
            {
                BTMessage.Show("Cần giữ ít nhất 1 bộ lọc.", MessageInfo.Information, MessageButtons.OK,
                               "Bộ lọc giai đoạn", null, MessageResult.None);
                return;
            }
            int i = _filters.IndexOf(cur);
            _filters.Remove(cur);
            // Selects the row that moved into the deleted place, or the new last row. Example:
            // deleting index 2 of 3 leaves 2 rows and selects Min(2, 1) = 1.
            GridFilters.SelectedIndex = Math.Min(i, _filters.Count - 1);
        }

        private void BtnUp_Click(object sender, RoutedEventArgs e) => MoveSel(-1);
        private void BtnDown_Click(object sender, RoutedEventArgs e) => MoveSel(+1);

        private void MoveSel(int d)
        {
            EndEdit();
            var cur = Selected();
            if (cur == null) return;
            int i = _filters.IndexOf(cur), j = i + d;
            // A move past the first or last row does nothing.
            if (j < 0 || j >= _filters.Count) return;
            _filters.Move(i, j);
            GridFilters.SelectedItem = cur;
        }

        private void BtnDefault_Click(object sender, RoutedEventArgs e)
        {
            EndEdit();
            if (!BTMessage.Confirm(
                    "Đặt lại 5 bộ lọc mẫu và màu mặc định? Bộ lọc tự tạo sẽ mất khi bấm Đồng ý.",
                    "Bộ lọc giai đoạn", this, MessageInfo.Question, true))
                return;
            // Rows are rebuilt from a fresh store, not from the service store, so nothing is kept
            // until OK saves.
            Load(new PhaseStore());
            TxtStatus.Text = "Đã đặt lại mặc định. Bấm Đồng ý để lưu.";
        }

        // ------------------------------------------------------------------ đồ họa

        /// <summary>Bảng chọn màu (bấm ô màu).</summary>
        private void Swatch_Click(object sender, RoutedEventArgs e)
        {
            // Each swatch's DataContext is its graphic row; clicks from anything else are ignored.
            var row = (sender as FrameworkElement)?.DataContext as PhaseGraphicRow;
            if (row == null) return;
            try
            {
                var dlg = new AdvancedColorDialog(row.MediaColor) { Owner = this };
                if (dlg.ShowDialog() == true)
                {
                    var c = dlg.SelectedColor;
                    // Only R, G and B are written as #RRGGBB; the alpha chosen in the dialog is
                    // dropped, because opacity lives in Percent. An exception from the dialog
                    // leaves the row unchanged.
                    row.Hex = "#" + c.R.ToString("X2", CultureInfo.InvariantCulture)
                                  + c.G.ToString("X2", CultureInfo.InvariantCulture)
                                  + c.B.ToString("X2", CultureInfo.InvariantCulture);
                }
            }
            catch (Exception) { }
        }

        // ------------------------------------------------------------------ đồng ý / huỷ

        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            EndEdit();
            // auto counts rows from 1 by position, so an empty name on the third row becomes "Bộ
            // lọc 3" whatever the other rows are named.
            int auto = 1;
            foreach (var f in _filters)
            {
                f.Name = (f.Name ?? "").Trim();
                if (f.Name.Length == 0) f.Name = "Bộ lọc " + auto.ToString(CultureInfo.InvariantCulture);
                if (string.IsNullOrEmpty(f.Id)) f.Id = "f" + Guid.NewGuid().ToString("N")[..8];
                auto++;
            }
            var store = Svc.Store;
            // The store's lists are replaced before Save runs, so if Save throws the store already
            // holds the edited lists while the window stays open.
            store.Filters  = _filters.Select(f => f.ToData()).ToList();
            store.Graphics = _graphics.Select(g => g.ToData()).ToList();
            try
            {
                Svc.Save();
                // The window closes with true only after Save returns without an exception.
                DialogResult = true;
            }
            catch (Exception ex)
            {
                BTMessage.ShowError("Không ghi được bộ lọc vào dự án.\n\n" + ex.Message, ex,
                                    "Bộ lọc giai đoạn", this);
            }
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

        private void MnuRename_Click(object sender, RoutedEventArgs e)
        {
            GalvoFen.Helps.GridRename.Begin(GridFilters);
        }

        /// <summary>ESC = HUỶ. Khi đang gõ trong ô tên hoặc đang chọn giá trị trong combo thì
        /// phím được để lại cho ô đó.</summary>
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Escape) return;

            // Escape stays with a text box being edited or a combo being chosen from, and does not
            // close the window.
            if (Keyboard.FocusedElement is TextBox) return;
            if (Keyboard.FocusedElement is ComboBox cb && cb.IsDropDownOpen) return;
            if (Keyboard.FocusedElement is ComboBoxItem) return;

            e.Handled = true;
            DialogResult = false;   // Đóng = HUỶ, giống nút Huỷ và chữ thập trên cửa sổ.
        }
    }
}
