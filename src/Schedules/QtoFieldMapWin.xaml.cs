using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using GalvoFen;

namespace GalvoFen.Schedules
{
    public partial class QtoFieldMapWIN : Window
    {
        private readonly QtoFieldMapVM _vm;
        private bool _closeWithoutAsking;

        public QtoFieldMapWIN(string initialCategory = null)
        {
            InitializeComponent();
            _vm = new QtoFieldMapVM(initialCategory);
            DataContext = _vm;

            // Cửa sổ tham khảo: mở gọn theo màn hình, nội dung bên trong vẫn cuộn.
            var wa = SystemParameters.WorkArea;
            // Clamp to the work area minus a margin, but never below the XAML minimum size.
            Width = Math.Max(MinWidth, Math.Min(Width, wa.Width - 20));
            Height = Math.Max(MinHeight, Math.Min(Height, wa.Height - 20));

            // Loading waits until the window is shown, so the constructor returns at once and
            // bindings fill in as data arrives.
            Loaded += async (_, _) => await _vm.LoadAsync();
        }

        /// <summary>
        /// Nhấp đúp tên trong bảng thông số = Gán tên đó vào biến đang chọn.
        /// </summary>
        private void GridParams_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Double-clicks on headers or blank grid space have no DataGridRow ancestor and must
            // not assign.
            var row = FindAncestor<DataGridRow>(e.OriginalSource as DependencyObject);
            if (row == null) return;                      // double-click ra ngoài dòng → bỏ qua
            if (_vm.AssignCommand.CanExecute(null))
            {
                _vm.AssignCommand.Execute(null);
                e.Handled = true;
            }
        }

        private static T FindAncestor<T>(DependencyObject d) where T : DependencyObject
        {
            while (d != null)
            {
                if (d is T hit) return hit;
                // Content elements such as Run are not Visuals, so VisualTreeHelper.GetParent
                // would throw on them; the logical tree is used for those.
                d = d is System.Windows.Media.Visual || d is System.Windows.Media.Media3D.Visual3D
                    ? System.Windows.Media.VisualTreeHelper.GetParent(d)
                    : System.Windows.LogicalTreeHelper.GetParent(d);
            }
            return null;
        }

        /// <summary>Phím Enter trong ô tên = Gán (khỏi rê sang nút + bấm).</summary>
        private void TxtManual_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter) return;
            if (_vm.AddManualCommand.CanExecute(null)) _vm.AddManualCommand.Execute(null);
            // Enter is marked handled even when Add cannot run, so it never reaches other handlers
            // as OK.
            e.Handled = true;
        }

        /// <summary>Enter trong cửa sổ = OK (Enter bên ô gõ tên vẫn là Thêm).</summary>
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // The preview handler runs before TxtManual_KeyDown, so the manual-name box has to be
            // excluded here or Enter there would close the window.
            if (e.Key != Key.Enter || e.OriginalSource == TxtManual) return;
            e.Handled = true; // nuốt Enter
            // Close goes through Window_Closing, which asks to save unsaved changes.
            Close();          // Closing sẽ hỏi lưu nếu có thay đổi
        }

        /// <summary>Delete trong khung chuỗi ứng viên = bỏ tên đang chọn.</summary>
        private void LstChain_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Delete) return;
            if (_vm.RemoveCommand.CanExecute(null)) _vm.RemoveCommand.Execute(null);
            e.Handled = true;
        }

        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            // A failed save keeps the window open and leaves the edits in place.
            if (!_vm.Save()) return;
            // Set before DialogResult, because setting it closes the window and triggers Closing.
            _closeWithoutAsking = true;
            DialogResult = true;
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e) => Close();

        private void BtnOpenJson_Click(object sender, RoutedEventArgs e)
        {
            // Save first so the file opened in the editor already holds the latest edits; on
            // failure the window stays open.
            if (_vm.HasChanges && !_vm.Save()) return; // đừng để mất tên vừa gõ trước khi đi sửa tay
            string path = QtoCommonFields.EnsureUserMapFile();
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("notepad.exe", "\"" + path + "\"")
                {
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                BTMessage.Message("Không mở được file ánh xạ Qto:\n" + path + "\n\n" + ex.Message, MessageInfo.Warning);
                return;
            }
            // Rời khỏi cửa sổ khi bạn đang mở file để sửa — nhắc "có thay đổi chưa lưu" là vô nghĩa.
            _closeWithoutAsking = true;
            DialogResult = true;
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (_closeWithoutAsking || !_vm.HasChanges) return;

            var ans = BTMessage.Show(this, "Bạn có thay đổi chưa lưu. Lưu trước khi đóng?",
                "Ánh xạ biến Qto chung", MessageButtons.YesNoCancel, MessageInfo.Question);
            // Yes with a failed save cancels the close; Cancel or a dismissed dialog (any answer
            // other than No) also cancels.
            if (ans == MessageResult.Yes) { if (!_vm.Save()) e.Cancel = true; }
            else if (ans != MessageResult.No) e.Cancel = true;
        }
    }
}
