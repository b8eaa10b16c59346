/*
 * Suggests the periods when one site item is present, using the machine usage in the project
 * estimate. The constructor loads the estimate and the schedule task definitions, then selects a
 * default definition, which runs CbbDef_SelectionChanged. That handler loads the machines used by
 * estimate tasks linked to the definition, ticks them by name and calls Recompute. Recompute also
 * runs on each tick or gap edit, merging the usage into periods in Result and enabling OK only
 * when there is at least one period. The caller reads Result, Replace and DefId after a true
 * DialogResult.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using GalvoFen.Models;

namespace GalvoFen.Anim4D
{
    /// <summary>
    /// Gợi ý các đợt có mặt của thiết bị từ dự toán (5D): chọn công tác tiến độ,
    /// tick các loại máy DỰ TOÁN ứng với thiết bị này, các đợt tính tự động lại
    /// (đợt cách nhau không quá số ngày đã nhập thì gộp thành 1 đợt).
    /// </summary>
    public partial class SitePresence5DWIN : Window
    {
        private readonly string _siteName, _libName;
        /// <summary>
        /// Keeps the handlers from acting while controls are being set up; it is set true before
        /// the selection below, so setting SelectedItem triggers the first load.
        /// </summary>
        private bool _ready;

        /// <summary>Đợt, mỗi đợt = 1 hàng mốc Vào-Rút.</summary>
        public List<SitePresenceSuggestion> Result { get; private set; }
        /// <summary>Thay mốc Vào-Rút cũ của thiết bị này?</summary>
        public bool Replace => ChkReplace.IsChecked == true;
        /// <summary>Công tác tiến độ đang chọn, để nhớ cho lần sau.</summary>
        public string DefId => (CbbDef.SelectedItem as SiteTaskDef)?.Id;

        /// <summary>
        /// Starts empty so Recompute can filter it before any definition has been loaded.
        /// </summary>
        private List<SiteMachineUse> _machines = new List<SiteMachineUse>();

        public SitePresence5DWIN(string siteName, string libName, string preferDefId)
        {
            InitializeComponent();
            _siteName = siteName ?? "";
            _libName = libName ?? "";
            // Shows the library name only when it is present and differs, e.g. "Crane 1 (Tower
            // crane)".
            TxtItem.Text = string.IsNullOrWhiteSpace(_libName) || _libName == _siteName
                ? _siteName : _siteName + " (" + _libName + ")";

            var est = SitePresence5D.Estimate();
            var defs = SiteTasks.Definitions();
            CbbDef.ItemsSource = defs;
            _ready = true;

            if (est == null)
            {
                TxtStatus.Text = "Dự án chưa có dự toán (tab 5D, Estimate): lập dự toán, gắn công tác dự toán với " +
                                 "tiến độ rồi bấm Gợi ý từ 5D lại.";
                // With no selection possible, the selection handler and Recompute never run, so
                // Result stays null.
                CbbDef.IsEnabled = false;
                return;
            }
            if (defs.Count == 0) { TxtStatus.Text = "Dự án chưa có tiến độ (tab 4D, TimeLiner)."; return; }

            string best = SitePresence5D.BestDefinition(est, preferDefId);
            // Falls back to the first definition when the suggested id is not in the list.
            CbbDef.SelectedItem = defs.FirstOrDefault(d => d.Id == best) ?? defs[0];
        }

        private void CbbDef_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (!_ready || CbbDef.SelectedItem is not SiteTaskDef def) return;
            var est = SitePresence5D.Estimate();
            if (est == null) return;

            // The linked and otherTasks counts are used only to word the hint below.
            _machines = SitePresence5D.Machines(est, def.Id, out int linked, out int otherTasks);
            foreach (var m in _machines) m.Selected = SitePresence5D.Suggest(m, _siteName, _libName);
            GridMachines.ItemsSource = _machines;

            TxtHint.Text = _machines.Count == 0
                ? (linked == 0
                    ? "Dự toán chưa có công tác nào gắn với công tác của tiến độ này" +
                      (otherTasks > 0 ? $" ({otherTasks} công tác dự toán gắn tiến độ khác)" : "") +
                      ". Gắn công tác dự toán với tiến độ ở tab 5D (cột Tiến độ) rồi bấm lại."
                    : "Các công tác dự toán đã gắn tiến độ không có hao phí máy thi công.")
                : $"{linked} công tác dự toán gắn với tiến độ này dùng {_machines.Count} loại máy. " +
                  "Tick máy ứng với thiết bị này (đã tự tick theo tên); thiết bị có mặt trong thời gian các công tác dùng máy đó.";
            Recompute();
        }

        /// <summary>
        /// Queues Recompute on the dispatcher so it runs after the click has been handled, not
        /// inside it.
        /// </summary>
        private void ChkMachine_Click(object sender, RoutedEventArgs e) =>
            Dispatcher.BeginInvoke(new Action(Recompute));

        private void TxtGap_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            if (_ready) Recompute();
        }

        /// <summary>
        /// Rounds the typed number and limits it to 0–365, so "10.6" gives 11 and "500" gives 365;
        /// text that cannot be parsed gives 7.
        /// </summary>
        private int Gap => AnimNumConverter.TryParse(TxtGap?.Text, out var v) ? (int)Math.Clamp(Math.Round(v), 0, 365) : 7;

        private void Recompute()
        {
            if (!_ready || CbbDef.SelectedItem is not SiteTaskDef def) return;
            var picked = _machines.Where(m => m.Selected).ToList();
            Result = picked.Count == 0
                ? new List<SitePresenceSuggestion>()
                : SitePresence5D.Periods(picked, def.Id, Gap);
            GridPeriods.ItemsSource = Result;
            BtnOk.IsEnabled = Result.Count > 0;
            // When there are no machines, the message already shown is kept instead of being
            // replaced.
            TxtStatus.Text = picked.Count == 0 ? (_machines.Count == 0 ? TxtStatus.Text : "Chưa tick máy nào.")
                : Result.Count == 0 ? "Các công tác dùng máy đã tick không có ngày."
                : $"{Result.Count} đợt có mặt, tổng {Result.Sum(p => p.Days)} ngày " +
                  "(mỗi đợt thành 1 mốc Vào, 1 mốc Rút, tự cập nhật khi tiến độ đổi).";
        }

        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            // Checked again because the Enter key path calls this method directly.
            if (Result == null || Result.Count == 0) return;
            DialogResult = true;
        }

        /// <summary>
        /// Clears Result so a cancelled dialog hands back null.
        /// </summary>
        private void BtnCancel_Click(object sender, RoutedEventArgs e) { Result = null; DialogResult = false; }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Leaves the keys to the combo box while its list is open or an item has focus.
            if (Keyboard.FocusedElement is System.Windows.Controls.ComboBoxItem
                || (Keyboard.FocusedElement as System.Windows.Controls.ComboBox)?.IsDropDownOpen == true) return;
            // Enter does not confirm from a text box, so typing a gap value cannot close the
            // dialog.
            if (e.Key == Key.Escape) { e.Handled = true; BtnCancel_Click(this, new RoutedEventArgs()); }
            else if (e.Key == Key.Enter && BtnOk.IsEnabled && Keyboard.FocusedElement is not System.Windows.Controls.TextBox)
            { e.Handled = true; BtnOk_Click(this, new RoutedEventArgs()); }
        }
    }
}
