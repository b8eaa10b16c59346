/*
 * Modal name prompt that pre-fills the current name, or the default when the current name is
 * empty, and on OK exposes the trimmed text as NewName.
 */
using System.Windows;
using System.Windows.Input;

namespace GalvoFen.Estimate
{
    public partial class RenameDialog : Window
    {
        public string NewName => TxtName.Text.Trim();

        public RenameDialog(string title, string currentName, string defaultName = "")
        {
            InitializeComponent();
            TxtTitle.Text = title;
            TxtName.Text = string.IsNullOrEmpty(currentName) ? defaultName : currentName;
            // Selecting all the text lets typing replace the pre-filled name.
            TxtName.SelectAll();
            // Focus is deferred to Loaded because the text box cannot take keyboard focus before
            // the window is shown.
            Loaded += (_, _) => TxtName.Focus();
        }

        private void TxtName_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter) BtnOk_Click(sender, e);
            if (e.Key == Key.Escape) BtnCancel_Click(sender, e);
        }

        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            // The check uses the trimmed text, so a spaces-only entry is rejected and the dialog
            // stays open.
            if (string.IsNullOrWhiteSpace(NewName))
            {
                BTMessage.Show("Tên không được rỗng.", "Lỗi", MessageButtons.OK, MessageInfo.Warning);
                return;
            }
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
