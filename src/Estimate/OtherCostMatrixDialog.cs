using System.Windows;
using GalvoFen.Services;

namespace GalvoFen.Estimate
{
    // Hiển thị bảng ma trận định mức theo mã nhóm dự án.
    // Chỉ để TRA CỨU, read-only.
    public partial class OtherCostMatrixDialog : Window
    {
        /// <summary>
        /// The view model owns all the data; this dialog only binds it and closes.
        /// </summary>
        private readonly OtherCostMatrixVM _vm;

        public OtherCostMatrixDialog(OtherCostFeeService service, string projectWorkGroupCode)
        {
            InitializeComponent();
            _vm = new OtherCostMatrixVM(service, projectWorkGroupCode);
            DataContext = _vm;
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            // Always returns true, because there is nothing to apply or cancel in a read-only
            // lookup.
            DialogResult = true;
            Close();
        }
    }
}
