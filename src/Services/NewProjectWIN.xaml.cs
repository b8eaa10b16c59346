using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;

namespace GalvoFen.Services
{
    /// <summary>Kết quả hộp chọn mẫu dự án khi tạo dự án mới.</summary>
    public sealed class NewProjectChoice
    {
        /// <summary>Đường dẫn tệp mẫu .int; null khi không dùng mẫu.</summary>
        public string TemplatePath { get; init; }

        /// <summary>true: tạo mẫu dự án mới chưa lưu; false: tạo dự án mới chưa lưu.</summary>
        public bool AsTemplate { get; init; }

        /// <summary>Tên mẫu để hiện ở tiêu đề khi tạo mẫu.</summary>
        public string TemplateName { get; init; } = "";
    }

    /// <summary>
    /// Hộp tạo dự án mới: chọn một mẫu .int (hoặc không dùng mẫu) rồi tạo dự án hoặc mẫu dự án mới.
    /// </summary>
    public partial class NewProjectWIN : Window
    {
        public NewProjectChoice Result { get; private set; }

        /// <summary>Mở hộp dạng modal trên cửa sổ chủ (nếu đang hiện), giữa màn hình nếu không; null khi hủy.</summary>
        public static NewProjectChoice ShowFor(Window owner)
        {
            var w = new NewProjectWIN();
            if (owner != null && owner.IsVisible) w.Owner = owner;
            else w.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            w.ShowDialog();
            return w.Result;
        }

        private List<InbTemplateItem> _items = new();

        public NewProjectWIN()
        {
            InitializeComponent();
            // Fill runs before UpdateKind so the OK tooltip reflects the default selection.
            Fill(InbTemplates.Default());
            UpdateKind();
        }

        private void Fill(InbTemplateItem select)
        {
            _items = InbTemplates.List();
            // Mẫu vừa chọn bên ngoài (hộp duyệt) chưa có trong danh sách: chèn trước "Không dùng mẫu" để chọn được.
            if (select?.Path != null && _items.All(i => i.Path == null || !SamePath(i.Path, select.Path)))
                _items.Insert(_items.Count - 1, select);
            CbTemplate.ItemsSource = _items;
            CbTemplate.SelectedItem = select != null && !select.IsNone
                ? _items.FirstOrDefault(i => i.Path != null && SamePath(i.Path, select.Path)) ?? _items.First()
                : _items.Last();
            // A count of one means only None is present.
            if (_items.Count == 1)
                TxtStatus.Text = "Chưa có mẫu dự án nào: tạo dự án trống, hoặc Duyệt... để chọn tệp .int.";
        }

        private static bool SamePath(string a, string b)
        {
            try { return string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase); }
            catch { return string.Equals(a, b, StringComparison.OrdinalIgnoreCase); }
        }
        public InbTemplateItem Selected => CbTemplate.SelectedItem as InbTemplateItem;
        public bool SelectByName(string name)
        {
            var it = _items.FirstOrDefault(i => i.Name == name);
            if (it == null) return false;
            CbTemplate.SelectedItem = it;
            return true;
        }
        public bool AsTemplate { get => RbTemplate.IsChecked == true; set { if (value) RbTemplate.IsChecked = true; else RbProject.IsChecked = true; } }

        private void CbTemplate_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var it = Selected;
            TxtInfo.Text = it?.Info ?? "";
            TxtInfo.ToolTip = it?.Path;
            CbTemplate.ToolTip = it?.Path ?? "Mẫu dự án: thư viện, loại, tầng... có sẵn khi tạo dự án mới";
            UpdateKind();
        }

        private void Kind_Checked(object sender, RoutedEventArgs e) => UpdateKind();

        /// <summary>Nói rõ sắp tạo dự án hay mẫu dự án mới (một hộp, hai đầu ra như Revit).</summary>
        private void UpdateKind()
        {
            // Checked events fire during InitializeComponent, before these named controls are
            // assigned.
            if (TxtKind == null || BtnOk == null) return;
            bool tpl = AsTemplate;
            TxtKind.Text = tpl
                ? "Mẫu dự án mới chưa lưu: soạn thư viện, loại, tầng... theo chuẩn công ty rồi Lưu thành tệp .int."
                : "Dự án mới chưa lưu: Lưu (Ctrl+S) thì chọn chỗ lưu tệp .inb.";
            BtnOk.ToolTip = (tpl ? "Tạo mẫu dự án mới" : "Tạo dự án mới")
                + (Selected?.IsNone == false ? " từ mẫu " + Selected.Name : " trống") + " (Enter)";
        }

        private void BtnBrowse_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Title = "Chọn mẫu dự án",
                Filter = "Mẫu dự án GalvoFen (*.int)|*.int",
                CheckFileExists = true,
            };
            // Thư mục ngay cạnh nếu đã chọn, còn không thì thư mục mẫu thường dùng.
            string cur = Selected?.Path;
            // With no template or None selected, the company folder is created so the file dialog
            // has a folder to open in.
            string dir = cur != null ? Path.GetDirectoryName(cur) : InbTemplates.EnsureUserFolder();
            if (dir != null && Directory.Exists(dir)) dlg.InitialDirectory = dir;
            if (dlg.ShowDialog(this) != true) return;
            Fill(InbTemplates.ItemFor(dlg.FileName));
            TxtStatus.Text = "Đã chọn " + Path.GetFileName(dlg.FileName) + ".";
        }

        private void BtnOk_Click(object sender, RoutedEventArgs e) => Accept();

        /// <summary>Chốt lựa chọn hiện tại (cũng dùng được khi hộp không hiện). false khi mẫu đã chọn không còn tệp: báo ngay trên hộp.</summary>
        public bool Accept()
        {
            var it = Selected ?? InbTemplates.None;
            // A listed or remembered file can be deleted while the dialog is open; the dialog
            // stays open so another can be picked.
            if (it.Path != null && !File.Exists(it.Path))
            {
                TxtStatus.Text = "Không còn tệp mẫu: " + it.Path;
                return false;
            }
            // Remembered only after the file check, so a missing file never becomes the next
            // default.
            InbTemplates.Remember(it.Path);
            Result = new NewProjectChoice { TemplatePath = it.Path, AsTemplate = AsTemplate, TemplateName = it.IsNone ? "" : it.Name };
            // Hộp không mở bằng ShowDialog thì không gán được DialogResult: đóng thẳng.
            if (IsVisible)
            {
                // Setting DialogResult throws when the window was shown non-modally; the window is
                // then closed directly.
                try { DialogResult = true; }
                catch (InvalidOperationException) { Close(); }
            }
            return true;
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e) { Result = null; Close(); }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                // Returning without Handled lets the combo box consume Esc to close its drop-down
                // instead of the window.
                if (CbTemplate.IsDropDownOpen) return;   // Esc đóng danh sách mẫu trước
                e.Handled = true;
                Result = null;
                Close();
            }
        }
    }
}
