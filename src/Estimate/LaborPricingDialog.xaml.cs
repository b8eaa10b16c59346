using System.Windows;
using GalvoFen.Services;

namespace GalvoFen.Estimate
{
    /// <summary>
    /// Dialog Labor Pricing — hiển thị giá lao động qua <see cref="LaborPricingVM"/>.
    /// </summary>
    public partial class LaborPricingDialog : Window
    {
        private readonly LaborPricingVM _vm;

        public LaborPricingDialog(LaborPricingCatalog? catalog = null)
        {
            InitializeComponent();
            // The catalog may be null here; the view model receives it as it is.
            _vm = new LaborPricingVM(catalog);
            DataContext = _vm;
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            // Closing reports true, as this dialog has nothing to cancel.
            DialogResult = true;
            Close();
        }
    }
}
