/*
 * Edits the saved contact details without activating anything. It prefills the fields from
 * LicenseService, checks them with the same rules as the activation dialog, and saves them through
 * UpdateContactInfo. DialogResult is true only after a successful save, which the caller uses to
 * decide whether to reload.
 */
using System.Windows;

namespace GalvoFen.License
{
    public partial class ContactInfoDialog : Window
    {
        public ContactInfoDialog()
        {
            InitializeComponent();
            // The fields are filled only when saved info exists, so a first-time user starts with
            // empty fields.
            var saved = LicenseService.Current.LoadSavedContactInfo();
            if (saved != null)
            {
                TxtCompany.Text = saved.CompanyName;
                TxtCustomerName.Text = saved.ContactName;
                TxtEmail.Text = saved.Email;
                TxtPhone.Text = saved.Phone;
            }
        }

        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            var company = TxtCompany.Text?.Trim() ?? "";
            var customer = TxtCustomerName.Text?.Trim() ?? "";
            var email = TxtEmail.Text?.Trim() ?? "";
            var phone = TxtPhone.Text?.Trim() ?? "";

            // A phone number passes when it has 9 to 11 digits after all non-digits are removed.
            // For example, "(012) 345 678" has 9 digits and is accepted.
            if (string.IsNullOrEmpty(company) || string.IsNullOrEmpty(customer) || string.IsNullOrEmpty(email) || string.IsNullOrEmpty(phone))
            {
                BTMessage.Show(this, "Vui lòng nhập đầy đủ Công ty, Tên, Email và Số điện thoại.",
                    "GalvoFen", MessageButtons.OK, MessageInfo.Warning);
                return;
            }
            if (!ContactInfoValidator.IsValidEmail(email))
            {
                BTMessage.Show(this, "Email không hợp lệ - vui lòng kiểm tra lại.",
                    "GalvoFen", MessageButtons.OK, MessageInfo.Warning);
                return;
            }
            if (!ContactInfoValidator.IsValidPhone(phone))
            {
                BTMessage.Show(this, "Số điện thoại không hợp lệ - vui lòng kiểm tra lại.",
                    "GalvoFen", MessageButtons.OK, MessageInfo.Warning);
                return;
            }

            LicenseService.Current.UpdateContactInfo(new LicenseContactInfo
            {
                CompanyName = company,
                ContactName = customer,
                Email = email,
                Phone = phone,
            });
            // A true result makes the caller reload its display. Cancel returns false, and the
            // caller then skips the reload.
            DialogResult = true;
            Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
