/*
 * Modal window that shows a task's name and date span and hosts a LaborEditControl loaded with
 * that task. Save runs Validate and, on failure, shows the first error and stays open; on success
 * it writes the rows into the task and closes with DialogResult true. Cancel, the close button and
 * Escape all close with false and leave the task's labor list as it was.
 */
using System.Windows;
using System.Windows.Input;
using GalvoFen.Models;

namespace GalvoFen.Controls
{
    public partial class LaborInputPopup : Window
    {
        private readonly GanttTask _task;

        /// <summary>1 = Lưu (DialogResult = true), 0 = Hủy</summary>
        public int Result { get; private set; } = 0;

        public LaborInputPopup(GanttTask task, System.Collections.Generic.List<string> allRoles)
        {
            InitializeComponent();

            _task = task;

            // Header
            TxtTaskName.Text = task.Name;
            TxtTaskDate.Text = $"{task.Start:dd/MM/yyyy} → {task.Finish:dd/MM/yyyy}  " +
                               $"({(task.Finish - task.Start).Days} ngày)";

            // Load vào LaborEditControl
            LaborEditArea.LoadFromTask(task, allRoles);

            // Drag để di chuyển cửa sổ
            MouseLeftButtonDown += (_, e) =>
            {
                if (e.ButtonState == MouseButtonState.Pressed) DragMove();
            };

            // Esc để đóng (Hủy). Enter không tự Save.
            PreviewKeyDown += (_, e) =>
            {
                // The key hook is PreviewKeyDown, so Escape is caught before a focused child
                // control can handle it.
                if (e.Key == Key.Escape)
                {
                    BtnCancel_Click(this, new RoutedEventArgs());
                    e.Handled = true;
                }
            };
        }

        // ---- BUTTONS ----

        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            if (!LaborEditArea.Validate(out string err))
            {
                BTMessage.Message(err, MessageInfo.Warning);
                return;
            }
            LaborEditArea.SaveToTask();
            // Result mirrors DialogResult as 1 or 0 for callers that read the number.
            Result = 1;
            DialogResult = true;
            Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            Result = 0;
            DialogResult = false;
            Close();
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            BtnCancel_Click(sender, e);
        }
    }
}
