/*
 * Shows a read-only summary of the license and the saved contact details, all filled by LoadInfo
 * from the shared LicenseService. LoadInfo runs again after the contact dialog saves. Changing the
 * license closes this window and opens the activation dialog under the same owner.
 */
using System.Windows;
using System.Windows.Media;

namespace GalvoFen.License
{
    public partial class LicenseInfoWindow : Window
    {
        /// <summary>
        /// These support contacts are shown in the footer text at the end of LoadInfo.
        /// </summary>
        private const string SupportPhone = "0900000000";
        private const string SupportEmail = "support@vendor.example";

        public LicenseInfoWindow()
        {
            InitializeComponent();
            LoadInfo();
        }

        private void LoadInfo()
        {
            var license = LicenseService.Current;
            var contactInfo = license.LoadSavedContactInfo();
            // When no contact name is saved, or it is blank, the greeting uses the operating
            // system user name.
            var name = !string.IsNullOrWhiteSpace(contactInfo?.ContactName) ? contactInfo!.ContactName : System.Environment.UserName;

            TxtGreeting.Text = $"Xin chào, {name}!";

            TxtCompany.Text = !string.IsNullOrWhiteSpace(contactInfo?.CompanyName) ? contactInfo!.CompanyName : "(chưa cập nhật)";
            TxtEmail.Text = !string.IsNullOrWhiteSpace(contactInfo?.Email) ? contactInfo!.Email : "(chưa cập nhật)";
            TxtPhone.Text = !string.IsNullOrWhiteSpace(contactInfo?.Phone) ? contactInfo!.Phone : "(chưa cập nhật)";

            var roleLabel = license.IsInternal ? "Nội bộ (team phát triển)" : "Khách hàng";
            var tier = license.IsInternal ? "" : " - Gói " + (license.Tier == "full" ? "Full" : "Trial");
            TxtLicenseType.Text = roleLabel + tier;

            if (license.LicenseExpiresUtc.HasValue)
            {
                // The days left are rounded up, so 2.1 days shows as 3 and 0.5 shows as 1. A
                // license that expired 0.3 days ago gives a ceiling of 0 and is shown as expired.
                var daysRemaining = (license.LicenseExpiresUtc.Value - System.DateTime.UtcNow).TotalDays;
                var daysText = (int)System.Math.Ceiling(daysRemaining);
                if (daysText <= 0)
                {
                    TxtDaysLeft.Text = "Đã hết hạn";
                    TxtDaysLeft.Foreground = System.Windows.Media.Brushes.OrangeRed;
                }
                else
                {
                    TxtDaysLeft.Text = $"{daysText} ngày";
                    // Seven days or fewer is shown as a warning in orange-red; more than that is
                    // shown in green.
                    TxtDaysLeft.Foreground = daysText <= 7 ? System.Windows.Media.Brushes.OrangeRed : System.Windows.Media.Brushes.MediumSeaGreen;
                }
                TxtDetail.Text = $"License hết hạn: {license.LicenseExpiresUtc.Value.ToLocalTime():dd/MM/yyyy}";
            }
            else
            {
                TxtDaysLeft.Text = "Không giới hạn";
                TxtDaysLeft.Foreground = System.Windows.Media.Brushes.MediumSeaGreen;
                TxtDetail.Text = "License này không có ngày hết hạn.";
            }

            if (license.CacheValidUntilUtc.HasValue)
            {
                // The cache validity line is appended after the expiry line set above, so both
                // appear in the detail text.
                TxtDetail.Text += $"\nLần xác thực gần nhất còn hiệu lực tới: {license.CacheValidUntilUtc.Value.ToLocalTime():dd/MM/yyyy}";
            }

            TxtSupport.Text = $"Hotline {SupportPhone} hoặc email {SupportEmail} - chúng tôi luôn sẵn sàng hỗ trợ bạn.";
        }

        private void BtnEditContact_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new ContactInfoDialog { Owner = this };
            if (dialog.ShowDialog() == true)
            {
                // The window reloads only when the contact dialog reports a save.
                LoadInfo();
            }
        }

        private void BtnChangeLicense_Click(object sender, RoutedEventArgs e)
        {
            // The owner is read before Close so the activation dialog can be parented to this
            // window's owner. That dialog is then shown modally after this window has closed.
            var owner = Owner;
            Close();
            new ActivationDialog { Owner = owner }.ShowDialog();
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
