/*
 * Hosts a TaskEditVM as the data context and wires the window's controls to it. The VM gets a
 * callback that asks the labour editor to validate its rows, so bad rows block the VM's own
 * commit. Each time the labour rows change, the handler pushes the detailed man-day total and the
 * weighted skill level into the VM. Cost boxes show vi-VN formatted text when idle and raw numbers
 * while focused. ShowDialog checks the labour rows again after the base dialog closes and then
 * saves them to the task.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using GalvoFen.Models;
using GalvoFen.TimeLiner;

namespace GalvoFen.TimeLiner
{
    public partial class TaskEditWindow : Window
    {
        private readonly TaskEditVM _vm;
        private readonly GanttTask _task;

        public TaskEditWindow(GanttTask task, TimeLinerVM parentVm)
        {
            InitializeComponent();
            _task = task;
            _vm = new TaskEditVM(task, parentVm);
            // Returns null when the labour rows validate, else their error text, matching the VM's
            // Func<string?> contract.
            _vm.LaborError = () => LaborEditArea.Validate(out var err) ? null : err;
            DataContext = _vm;
            Loaded += OnLoaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Load chi phí thực + dự toán và format VNĐ
            TxtMaterial.Text = TaskEditVM.FormatVnd(_vm.MaterialCost);
            TxtLabor.Text = TaskEditVM.FormatVnd(_vm.LaborCost);
            TxtMachine.Text = TaskEditVM.FormatVnd(_vm.MachineCost);
            TxtSub.Text = TaskEditVM.FormatVnd(_vm.SubCost);
            TxtActualCost.Text = TaskEditVM.FormatVnd(_vm.ActualCost);

            // LaborEdit initialize
            var roles = LaborRoleRegistry.DefaultRoles;
            LaborEditArea.LoadFromTask(_task, roles);
            LaborEditArea.WorkingChanged += OnLaborWorkingChanged;
            // Run once by hand so the VM's detailed sum is right before the user edits any row.
            OnLaborWorkingChanged();
        }

        private void OnLaborWorkingChanged()
        {
            if (_vm == null || LaborEditArea == null) return;
            var totalCount = LaborEditArea.TotalPeople;
            var dur = Math.Max(1, _vm.Duration);
            // Man-days are people times working days, e.g. 3 people over 4 days gives 12, which
            // the VM compares with TotalManDays.
            _vm.DetailedSumManDays = totalCount * dur;

            // Auto-update AvgSkill khi detailed mode
            if (_vm.IsLaborDetailed)
            {
                var avg = LaborEditArea.WeightedAvgSkill;
                // A zero average is skipped, so an empty list does not overwrite the skill level.
                if (avg > 0) _vm.AvgSkillLevel = avg;
            }
        }

        // Ô chi phí: không focus thì hiện định dạng VNĐ, focus thì hiện số thô để nhập,
        // LostFocus thì parse lại (không hợp lệ → giữ giá trị cũ).

        private void CostBox_GotFocus(object sender, RoutedEventArgs e)
        {
            if (sender is not TextBox tb) return;
            var val = TaskEditVM.ParseVnd(tb.Text);
            // Zero or unreadable text shows as an empty box instead of "0".
            tb.Text = val > 0 ? TaskEditVM.FormatVndPlain(val) : "";
            tb.SelectAll();
        }

        private void CostBox_LostFocus(object sender, RoutedEventArgs e)
        {
            if (sender is not TextBox tb) return;
            double v;
            // Blank text means zero; unreadable text falls back to the VM's current value for that
            // box, chosen by control name.
            if (string.IsNullOrWhiteSpace(tb.Text))
                v = 0;
            else if (!TaskEditVM.TryParseVnd(tb.Text, out v))
                v = tb.Name switch
                {
                    "TxtMaterial" => _vm.MaterialCost,
                    "TxtLabor" => _vm.LaborCost,
                    "TxtMachine" => _vm.MachineCost,
                    "TxtSub" => _vm.SubCost,
                    "TxtActualCost" => _vm.ActualCost,
                    _ => 0
                };
            switch (tb.Name)
            {
                case "TxtMaterial": _vm.MaterialCost = v; break;
                case "TxtLabor": _vm.LaborCost = v; break;
                case "TxtMachine": _vm.MachineCost = v; break;
                case "TxtSub": _vm.SubCost = v; break;
                case "TxtActualCost": _vm.ActualCost = v; break;
            }
            tb.Text = TaskEditVM.FormatVnd(v);
        }

        public new bool? ShowDialog()
        {
            // Labour rows are validated with the other fields before OK or Apply commits; this
            // check only catches rows made invalid after an Apply.
            base.ShowDialog();
            // Labour rows are rechecked and saved only when Result is 1 or 2; any other result
            // returns false.
            if (_vm.Result == 1 || _vm.Result == 2)
            {
                // Validate Labor edit nếu detailed
                if (_vm.IsLaborDetailed)
                {
                    if (!LaborEditArea.Validate(out var laborErr))
                    {
                        BTMessage.Message("Nhân công: " + laborErr, MessageInfo.Warning);
                        return false;
                    }
                    LaborEditArea.SaveToTask();
                }
            }
            return _vm.Result == 1 || _vm.Result == 2;
        }

        private void ResetPeoplePerDay_Click(object sender, RoutedEventArgs e)
        {
            // With the override cleared, PeoplePerDay falls back to TotalManDays divided by
            // duration.
            _vm.PeoplePerDayOverride = null; // clear override → revert to auto
        }
    }
}
