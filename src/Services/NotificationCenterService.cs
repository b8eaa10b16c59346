namespace GalvoFen.Services;

/// <summary>
/// What the top-bar bell and the app menu report: a downloaded app update (UpdateService) and
/// price packages with newer data (PriceUpdateService). Any change raises NotificationChanged.
/// </summary>
public static class NotificationCenterService
{
    private static bool _wired;

    public static event Action NotificationChanged;

    public static bool HasAppUpdate { get; private set; }

    public static int PriceUpdateCount { get; private set; }

    public static bool HasNotification => HasAppUpdate || PriceUpdateCount > 0;

    /// <summary>Subscribes to the update service once (a downloaded update also shows its toast); later calls do nothing.</summary>
    public static void EnsureWired()
    {
        if (_wired) return;
        _wired = true;
        UpdateService.UpdateReady += (mgr, info) =>
        {
            UpdateReadyToast.ShowFor(mgr, info);
            HasAppUpdate = true;
            NotificationChanged?.Invoke();
        };
    }

    public static void SetPriceUpdates(int count, string summary)
    {
        count = Math.Max(0, count);
        if (count == PriceUpdateCount) return;
        PriceUpdateCount = count;
        NotificationChanged?.Invoke();
    }
}
