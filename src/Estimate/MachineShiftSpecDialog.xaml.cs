/*
 * Dialog window whose logic lives in MachineShiftSpecVM. The constructor builds that view model
 * from an optional catalog, rate service and starting regulation and makes it the DataContext. The
 * close button ends the dialog with a true result.
 */
using System.Windows;

namespace GalvoFen.Estimate
{
    /// <summary>
    /// Tra cứu định mức ca máy — code-behind thuần, logic ở MachineShiftSpecVM.
    /// </summary>
    public partial class MachineShiftSpecDialog : Window
    {
        private readonly MachineShiftSpecVM _vm;

        public MachineShiftSpecDialog(Services.MachineShiftSpecCatalog catalog = null,
                                      Services.MachineShiftRateService rates = null,
                                      string initialRegulation = null)
        {
            InitializeComponent();
            _vm = new MachineShiftSpecVM(catalog, rates, initialRegulation);
            DataContext = _vm;
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }
    }
}
