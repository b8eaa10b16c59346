using System.Threading.Tasks;
using Microsoft.Web.WebView2.Wpf;

namespace GalvoFen.Plan;

/// <summary>
/// A tab (plan, sheet, perspective) that borrows a live viewer frame from LiveViewService:
/// the service lends the WebView2, reports loading steps and takes the frame back.
/// </summary>
public interface ILiveTab
{
    bool IsVisible { get; }
    bool IsClosed { get; }
    string LiveKey { get; }
    string LiveTitle { get; }
    string LiveFirstStep { get; }
    void HostLiveViewer(WebView2 v);
    void ReleaseLiveViewer(WebView2 v);
    void OnLiveLoading();
    void OnLiveProgress(string step, double? frac);
    void DetachLive();
    void ShowNotice(string text);
    Task BeginDragSnapshotAsync();
    void EndDragSnapshot();
}
