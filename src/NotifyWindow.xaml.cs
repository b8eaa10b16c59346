using System;
using System.Windows;
using GalvoFen.Services;

namespace GalvoFen;

/// <summary>The bell's window: pending price-package updates and the program update, with a manual update check.</summary>
public partial class NotifyWindow : Window
{
    public NotifyWindow()
    {
        InitializeComponent();
        var pending = PriceUpdateService.PendingUpdates;
        TxtPrice.Text = pending == null || pending.Count == 0
            ? "Các gói đơn giá đã cài là bản mới nhất."
            : $"Có {pending.Count} gói đơn giá mới: {PriceUpdateService.DescribePending()}. Mở Dự toán > Quản lý gói giá để cập nhật.";
        TxtApp.Text = NotificationCenterService.HasAppUpdate
            ? "Đã tải xong bản mới của GalvoFen: khởi động lại để cài."
            : "Chưa có bản mới nào được tải về.";
    }

    private async void BtnCheckUpdate_Click(object sender, RoutedEventArgs e)
    {
        BtnCheckUpdate.IsEnabled = false;
        TxtApp.Text = "Đang kiểm tra...";
        try { TxtApp.Text = await UpdateService.CheckForUpdatesManuallyAsync(); }
        catch (Exception ex) { TxtApp.Text = "Không kiểm tra được: " + ex.Message; }
        finally { BtnCheckUpdate.IsEnabled = true; }
    }
}
