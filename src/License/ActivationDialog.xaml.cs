/*
 * Collects contact details and a license key, checks them, and activates the machine through the
 * shared LicenseService.Current, then shows its activation state. RefreshStatus reads that shared
 * service and runs at startup, after each activation attempt and after the cache is cleared, so
 * the status text and the clear-cache button follow the service. SetBusy locks the inputs while
 * ActivateAsync is awaited and unlocks them in a finally block. When the dialog closes,
 * DialogResult tells the caller whether the license can be used.
 */
using System.Windows;

namespace GalvoFen.License
{
    public partial class ActivationDialog : Window
    {
        /// <summary>
        /// This reads the service on every access, so it reflects activations or cache clears made
        /// while the dialog is open.
        /// </summary>
        public bool LicenseReady => !LicenseService.Current.NeedsActivation;

        public ActivationDialog()
        {
            InitializeComponent();
            RefreshStatus();
            // The fields are filled only when saved contact info exists; otherwise they stay as
            // the XAML left them.
            PrefillContactInfo();
        }

        private void RefreshStatus()
        {
            var license = LicenseService.Current;
            // While activation is needed, the service's LastError is shown if there is one, and
            // the clear-cache button is hidden.
            if (license.NeedsActivation)
            {
                TxtStatus.Text = string.IsNullOrEmpty(license.LastError)
                    ? "Chưa kích hoạt trên máy này."
                    : license.LastError;
                BtnClearCache.Visibility = Visibility.Collapsed;
                return;
            }

            var roleLabel = license.IsInternal ? "Nội bộ (team phát triển)" : "Khách hàng";
            // Internal licenses show no tier. The comparison is exact and case-sensitive, so any
            // Tier other than "full" (for example "Full") is shown as Trial.
            var tier = license.IsInternal ? "" : " - Gói: " + (license.Tier == "full" ? "Full" : "Trial");
            // Each date line is added only when that value exists, and is shown in local time as
            // dd/MM/yyyy.
            var validText = license.CacheValidUntilUtc.HasValue
                ? $"\nHiệu lực tới: {license.CacheValidUntilUtc.Value.ToLocalTime():dd/MM/yyyy}"
                : "";
            var expiresText = license.LicenseExpiresUtc.HasValue
                ? $"\nLicense hết hạn: {license.LicenseExpiresUtc.Value.ToLocalTime():dd/MM/yyyy}"
                : "";
            TxtStatus.Text = $"Đã kích hoạt - {roleLabel}{tier}{validText}{expiresText}";
            BtnClearCache.Visibility = Visibility.Visible;
        }

        private void PrefillContactInfo()
        {
            var saved = LicenseService.Current.LoadSavedContactInfo();
            if (saved == null)
            {
                return;
            }

            TxtCompany.Text = saved.CompanyName;
            TxtCustomerName.Text = saved.ContactName;
            TxtEmail.Text = saved.Email;
            TxtPhone.Text = saved.Phone;
        }

        private async void BtnActivate_Click(object sender, RoutedEventArgs e)
        {
            // A null Text becomes empty and the value is trimmed, so a field holding only spaces
            // counts as empty.
            var company = TxtCompany.Text?.Trim() ?? "";
            var customer = TxtCustomerName.Text?.Trim() ?? "";
            var email = TxtEmail.Text?.Trim() ?? "";
            var phone = TxtPhone.Text?.Trim() ?? "";
            var key = TxtLicenseKey.Text?.Trim() ?? "";

            // The checks run in a fixed order: the four contact fields, then the email format,
            // then the phone digit count, then the key. Only the first failure is reported before
            // returning.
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
            if (string.IsNullOrEmpty(key))
            {
                BTMessage.Show(this, "Vui lòng nhập license key.",
                    "GalvoFen", MessageButtons.OK, MessageInfo.Warning);
                return;
            }

            var contactInfo = new LicenseContactInfo
            {
                CompanyName = company,
                ContactName = customer,
                Email = email,
                Phone = phone,
            };

            // The inputs are locked before the await so a second activation cannot start while one
            // is pending. The finally block unlocks them even if ActivateAsync throws.
            SetBusy(true);
            try
            {
                var result = await LicenseService.Current.ActivateAsync(key, contactInfo);
                // The status is refreshed before the result is checked, so a failed attempt's
                // LastError also appears in the status text.
                RefreshStatus();
                if (result.Success)
                {
                    BTMessage.Show(this, "Kích hoạt thành công!",
                        "GalvoFen", MessageButtons.OK, MessageInfo.Information);
                    DialogResult = true;
                    Close();
                }
                else
                {
                    BTMessage.Show(this, result.ErrorMessage ?? "Kích hoạt thất bại.",
                        "GalvoFen", MessageButtons.OK, MessageInfo.Error);
                }
            }
            finally
            {
                SetBusy(false);
            }
        }

        private void BtnClearCache_Click(object sender, RoutedEventArgs e)
        {
            // Clearing goes ahead only on an explicit Yes. Any other answer leaves the cache
            // untouched.
            var confirm = BTMessage.Show(this,
                "Máy này sẽ cần activate lại bằng license key mới. Tiếp tục?",
                "GalvoFen", MessageButtons.YesNo, MessageInfo.Question);
            if (confirm != MessageResult.Yes)
            {
                return;
            }

            LicenseService.Current.ClearCache();
            // The key box is emptied because the confirmation tells the user that a new key will
            // be needed.
            TxtLicenseKey.Text = "";
            RefreshStatus();
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            // Closing returns the current activation state, so the caller gets true if the machine
            // was already activated, even if nothing was done in this session.
            DialogResult = LicenseReady;
            Close();
        }

        private void SetBusy(bool busy)
        {
            BtnActivate.IsEnabled = !busy;
            BtnClearCache.IsEnabled = !busy;
            TxtCompany.IsEnabled = !busy;
            TxtCustomerName.IsEnabled = !busy;
            TxtEmail.IsEnabled = !busy;
            TxtPhone.IsEnabled = !busy;
            TxtLicenseKey.IsEnabled = !busy;
            TxtBusy.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        }
    }
}
