/*
 * Shows a dialog for picking one task from a project schedule. The constructor fills the schedule
 * list, preselecting the last used one. Choosing a schedule loads its tasks into the grid, and the
 * filter text narrows them. A double-click or OK turns the selected row and milestone kind into
 * Result, then closes with DialogResult true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace GalvoFen.Anim4D
{
    /// <summary>
    /// Chọn một công tác của tiến độ dự án. taskOnly: chỉ lấy công tác (tham chiếu "span");
    /// không thì chọn thêm mốc lấy ngày (bắt đầu / kết thúc / sau kết thúc).
    /// </summary>
    public partial class SiteTaskPickWIN : Window
    {
        /// <summary>
        /// When true, the milestone panel is hidden and Pick always uses the kind "span".
        /// </summary>
        private readonly bool _taskOnly;
        private List<SiteTaskRow> _rows = new();

        public SiteTaskPickWIN(string? lastDefId, bool taskOnly = false)
        {
            InitializeComponent();
            _taskOnly = taskOnly;
            if (taskOnly) PnlKind.Visibility = Visibility.Collapsed;
            var defs = SiteTasks.Definitions();
            CbbDef.ItemsSource = defs;
            // Falls back to the first schedule when lastDefId is null or matches no Id. With no
            // schedules, nothing is selected.
            CbbDef.SelectedItem = defs.FirstOrDefault(d => d.Id == lastDefId) ?? defs.FirstOrDefault();
            if (defs.Count == 0) TxtStatus.Text = "Dự án chưa có tiến độ (tab 4D, TimeLiner).";
        }

        /// <summary>Công tác đã chọn; null khi huỷ.</summary>
        public SitePickedTask? Result { get; private set; }

        private void CbbDef_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // With no schedule selected, the list is empty, so the grid clears.
            _rows = CbbDef.SelectedItem is SiteTaskDef d ? SiteTasks.Load(d.Id) : new List<SiteTaskRow>();
            Filter();
        }

        private void TxtFilter_TextChanged(object sender, TextChangedEventArgs e) => Filter();

        private void Filter()
        {
            // A blank filter shows every row. Otherwise the match is a case-insensitive substring
            // of Name or Wbs, so "1.2" matches WBS "1.2.3".
            var q = (TxtFilter.Text ?? "").Trim();
            GridTasks.ItemsSource = q.Length == 0 ? _rows
                : _rows.Where(r => r.Name.Contains(q, StringComparison.CurrentCultureIgnoreCase)
                                || r.Wbs.Contains(q, StringComparison.CurrentCultureIgnoreCase)).ToList();
        }

        private void GridTasks_MouseDoubleClick(object sender, MouseButtonEventArgs e) => Pick();
        private void BtnOk_Click(object sender, RoutedEventArgs e) => Pick();

        private void Pick()
        {
            if (CbbDef.SelectedItem is not SiteTaskDef d || GridTasks.SelectedItem is not SiteTaskRow t)
            { TxtStatus.Text = "Chọn một công tác trong bảng."; return; }
            // The selected item's Tag names the kind. "start" is used when nothing is selected or
            // the Tag is not a string.
            var kind = _taskOnly ? "span" : (CbbKind.SelectedItem as ComboBoxItem)?.Tag as string ?? "start";
            Result = new SitePickedTask { Date = SiteTasks.DateOf(t, kind), TaskName = SiteTasks.Label(t, kind), TaskRef = SiteTasks.MakeRef(d.Id, t.Id, kind) };
            // Setting DialogResult closes the dialog. On cancel, Result stays null.
            DialogResult = true;
        }
    }
}
