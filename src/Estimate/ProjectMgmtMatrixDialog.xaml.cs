using System.Windows;
using GalvoFen.Models;
using GalvoFen.Services;

namespace GalvoFen.Estimate
{
    /// <summary>
    /// Popup quản lý ma trận tỉ lệ chi phí QLDA: [Thông tư] × [Nhóm công trình]
    /// với bảng mốc tăng dần cho mỗi ô. View chỉ bind, không có logic nghiệp vụ.
    /// </summary>
    public partial class ProjectMgmtMatrixDialog : Window
    {
        private readonly ProjectMgmtMatrixVM _vm;

        /// <summary>
        /// projectWorkGroupCode is the group the project has saved; the view model uses it to
        /// preselect and lock the category combo box.
        /// </summary>
        public ProjectMgmtMatrixDialog(ProjectMgmtFeeService service, string projectWorkGroupCode)
        {
            InitializeComponent();
            _vm = new ProjectMgmtMatrixVM(service, projectWorkGroupCode);
            DataContext = _vm;
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            // Edits are already saved cell by cell, so closing always reports true rather than
            // signalling pending changes.
            DialogResult = true;
            Close();
        }
    }
}
