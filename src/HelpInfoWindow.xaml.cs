/*
 * Contact and help window whose click handlers either open a link or a mailto target through the
 * shell, or copy the support phone number to the clipboard and briefly swap the clicked text for a
 * confirmation.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace GalvoFen;

public partial class HelpInfoWindow : Window
{
    /// <summary>
    /// Targets for the click handlers; the email gets a mailto: prefix at use.
    /// </summary>
    private const string ZaloGroupUrl = "https://zalo.me/g/support-group-id";
    private const string SupportPhone = "0123456789";
    private const string SupportEmail = "support@vendor.example";
    private const string WebsiteUrl = "https://vendor.example";

    public HelpInfoWindow()
    {
        InitializeComponent();
    }

    private void OpenUrl(string url)
    {
        try
        {
            // UseShellExecute lets the operating system open the URL or mailto target with its
            // default handler; failures show a warning owned by this window.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            BTMessage.Show(this, "Không mở được liên kết:\n" + url + "\n\n" + ex.Message, "GalvoFen", MessageButtons.OK, MessageInfo.Warning);
        }
    }

    private void ShowCopiedFeedback(System.Windows.Controls.TextBlock target, string feedbackText)
    {
        var original = target.Text;
        target.Text = feedbackText;
        // A one-shot timer: after 1.5 seconds the Tick restores the saved text and stops itself.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
        timer.Tick += (_, _) =>
        {
            target.Text = original;
            timer.Stop();
        };
        timer.Start();
    }

    private void LinkZalo_Click(object sender, MouseButtonEventArgs e) => OpenUrl(ZaloGroupUrl);
    /// <summary>
    /// Clipboard.SetText can throw while the clipboard is held elsewhere; that failure is swallowed
    /// and no confirmation text appears.
    /// </summary>
    private void LinkPhone_Click(object sender, MouseButtonEventArgs e)
    {
        // Click: copy + đổi text tạm thời để báo user.
        try { Clipboard.SetText(SupportPhone); ShowCopiedFeedback(LinkPhone, "✓ Đã copy: " + SupportPhone); }
        catch { /* ignore */ }
    }
    private void LinkEmail_Click(object sender, MouseButtonEventArgs e) => OpenUrl("mailto:" + SupportEmail);
    private void LinkWebsite_Click(object sender, MouseButtonEventArgs e) => OpenUrl(WebsiteUrl);
    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();
}
