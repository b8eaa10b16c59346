using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using GalvoFen.Models;

namespace GalvoFen.Estimate
{
    /// <summary>
    /// Dialog modal bung chi tiết giá 1 thiết bị: Giá gốc × hệ số × quy đổi vùng = giá cuối.
    /// </summary>
    public partial class EquipmentPriceBreakdownDialog : Window
    {
        public EquipmentPriceBreakdownDialog(EquipmentSubItem? item)
        {
            InitializeComponent();
            // Binding works straight on the passed item, so edits in the dialog change it in
            // place. With null, the name line keeps its XAML text.
            DataContext = item;
            if (item != null)
            {
                TxtItemName.Text = "Thiết bị: " + item.Name
                                  + (string.IsNullOrWhiteSpace(item.ModelCode)
                                       ? string.Empty
                                       : "  ·  Model: " + item.ModelCode);
            }
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            // Đẩy nội dung text box đang focus xuống binding trước khi đóng
            if (FocusManager.GetFocusedElement(this) is System.Windows.Controls.TextBox tb)
            {
                var be = tb.GetBindingExpression(System.Windows.Controls.TextBox.TextProperty);
                be?.UpdateSource();
            }
            Close();
        }
    }
}
