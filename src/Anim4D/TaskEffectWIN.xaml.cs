using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using GalvoFen.Models;
using GalvoFen.TimeLiner;

namespace GalvoFen.Anim4D
{
    /// <summary>
    /// Đặt/sửa/bỏ hiệu ứng cấu kiện của một HOẶC nhiều công tác Gantt. Có
    /// nút "Áp cho mọi công tác cùng tên" để một thao tác đụng đủ đợt lặp. Lưu qua
    /// <see cref="TaskEffectService.Save"/>.
    /// </summary>
    public partial class TaskEffectWIN : Window
    {
        private readonly TaskEffectVM _vm = new TaskEffectVM();
        private readonly TimeLinerVM _tl;

        /// <summary>Công tác được chọn.</summary>
        private readonly List<GanttTask> _tasks;
        /// <summary>Mọi công tác (trừ công tác tổng hợp) khớp tên với <see cref="_tasks"/>.
        /// Tính một lần lúc mở.</summary>
        private readonly List<GanttTask> _sameName;

        /// <summary>Lối vào: nhiều công tác đã chọn trong thanh tiến độ.</summary>
        public static bool ShowFor(Window owner, TimeLinerVM tl, List<GanttTask> tasks)
        {
            var win = new TaskEffectWIN(tl, tasks);
            if (owner != null && owner.IsVisible) win.Owner = owner;
            else win.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            return win.ShowDialog() == true;
        }

        private TaskEffectWIN(TimeLinerVM tl, List<GanttTask> tasks)
        {
            InitializeComponent();
            _tl = tl;
            _tasks = tasks;

            // Names are trimmed and compared case-insensitively in the current culture, with null
            // treated as "". For example, " Đổ bê tông " and "đổ bê tông" count as one name.
            // Summary tasks never join the same-name group.
            var names = new HashSet<string>(tasks.Select(t => (t.Name ?? "").Trim()), StringComparer.CurrentCultureIgnoreCase);
            _sameName = tl.Project.Tasks.Where(t => t.TaskType != TaskType.Summary
                && names.Contains((t.Name ?? "").Trim())).ToList();

            var map = TaskEffectService.GetMap(tl.DefinitionId);
            // The defs list keeps one slot per selected task, in selection order. A task with no
            // saved effect gives null, so the count here always equals tasks.Count.
            var defs = tasks.Select(t => map.TryGetValue(t.Id, out var d) ? d : null).ToList();
            var first = defs.FirstOrDefault(d => d != null);

            _vm.HasExisting = defs.Any(d => d != null);
            // The form starts from the first existing effect. It loads a clone so edits stay off
            // the stored map until saved. If no task has an effect, null is loaded.
            _vm.Load(first?.Clone());

            var vi = System.Globalization.CultureInfo.GetCultureInfo("vi-VN");
            _vm.TasksTitle = tasks.Count == 1
                ? $"{tasks[0].WbsCode}  {tasks[0].Name}"
                : $"{tasks.Count} công tác: {string.Join(", ", tasks.Take(3).Select(t => t.Name))}{(tasks.Count > 3 ? ", ..." : "")}";
            var totalLinked = tasks.Sum(t => t.LinkedIfcIds.Count);
            var noLinked = tasks.Count(t => t.LinkedIfcIds.Count == 0);
            _vm.TasksInfo = tasks.Count == 1
                ? $"{tasks[0].Start:dd/MM/yyyy} đến {tasks[0].Finish:dd/MM/yyyy}, {totalLinked.ToString("N0", vi)} cấu kiện đã gắn."
                : totalLinked.ToString("N0", vi) + " cấu kiện đã gắn."
                + (defs.Where(d => d != null).Select(d => d.ToJson()).Distinct().Count() > 1
                    ? " Các công tác đang có hiệu ứng khác nhau, Lưu sẽ đặt chung 1 hiệu ứng." : "");

            // This counts same-name tasks outside the selection. If the selection is a, b and
            // another task c shares a name, extra is 1, and the checkbox shows only when extra >
            // 0.
            var extra = _sameName.Count(t => !tasks.Contains(t));
            _vm.HasSameName = extra > 0;
            _vm.SameNameText = $"Áp cho mọi công tác cùng tên ({_sameName.Count} công tác, thêm {extra} công tác chưa chọn)";

            // Cảnh báo đặt sai: công tác chưa gắn cấu kiện, hoặc 4D Type không ẩn trước khi bắt đầu.
            var baseWarn = new List<string>();
            if (noLinked > 0)
                baseWarn.Add(noLinked == tasks.Count
                    ? "Công tác chưa gắn cấu kiện (Attach) nên chưa thấy hiệu ứng."
                    : $"{noLinked} công tác chưa gắn cấu kiện (Attach).");
            var profiles = AppearanceProfileService.Current;
            // The warning is raised when any task's 4D Type profile does not hide elements before
            // start.
            if (tasks.Any(t => profiles.For(t.Sim4DType).Before.Look != Sim4DLook.Hide))
                baseWarn.Add("Hiệu ứng \"vào\" hợp với công tác có 4D Type Thi công hoặc Tạm thời "
                           + "(trước khi bắt đầu thì ẩn); công tác Phá dỡ, Bảo trì sẽ trông lạ.");
            _vm.BaseWarn = string.Join(" ", baseWarn);

            TxtStatus.Text = _vm.HasExisting ? "Đang có: " + first.Describe() : "Chưa có hiệu ứng";
            DataContext = _vm;
        }

        /// <summary>
        /// Distinct guards against a task repeated in the selection, so each id is saved once.
        /// </summary>
        private List<string> TargetIds()
            => (_vm.SameNameAll ? _sameName : _tasks).Select(t => t.Id).Distinct().ToList();

        /// <summary>
        /// Unfinished numeric edits are pushed to the view model before Build, because a TextBox
        /// normally updates its source only on focus loss. Without that push, validation and save
        /// would see the old value.
        /// </summary>
        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            // Ô số đang gõ dở mà bấm Lưu thì TextBox mới chi cập nhật nguồn lúc mất focus nên
            // Build đúng lúc kiểm lỗi đọc giá trị CŨ, báo sai rồi Lưu xong gọi là thành công. Đẩy ngay:
            if (Keyboard.FocusedElement is TextBox tb)
                tb.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
            SaveDef(_vm.Build());
        }

        /// <summary>
        /// Saving a null definition removes the effect from every target.
        /// </summary>
        private void BtnRemove_Click(object sender, RoutedEventArgs e) => SaveDef(null);

        private void SaveDef(TaskEffectDef def)
        {
            try
            {
                // Animation effects are invalidated only after a successful save. On an exception
                // the dialog stays open and shows the error.
                TaskEffectService.Save(_tl.DefinitionId, TargetIds(), def);
                AnimationService.Instance.InvalidateFx();
                DialogResult = true;
            }
            catch (Exception ex)
            {
                BTMessage.ShowError("Không lưu được hiệu ứng cấu kiện.\n\n" + ex.Message,
                    ex, "Hiệu ứng cấu kiện", this);
            }
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

        // Enter trong ô đang gõ không làm gì; Enter ở chỗ khác thì đóng cửa sổ như Hủy.
        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter inside a TextBox is left alone, so typing a number never closes the dialog.
            if (e.Key == Key.Enter && !(Keyboard.FocusedElement is TextBox))
            { e.Handled = true; DialogResult = false; }
        }
    }
}
