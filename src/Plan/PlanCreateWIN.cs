using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace GalvoFen.Plan;

/// <summary>
/// Tạo mặt bằng theo tầng: KẾT CẤU / KIẾN TRÚC / TRẦN.
///
/// • KẾT CẤU — mặt bằng gốc của mỗi tầng có sẵn, hộp chỉ mở mặt bằng của tầng đầu tiên được chọn.
/// • KIẾN TRÚC / TRẦN — tạo mặt bằng mới cho các tầng được chọn rồi mở mặt bằng đầu tiên.
/// </summary>
public partial class PlanCreateWIN : Window
{
    private readonly ObservableCollection<PlanLevelPick> _levels = new();
    private bool _busy;
    private string _vt = "ar";

    public PlanCreateWIN(string vt)
    {
        InitializeComponent();
        ListLevels.ItemsSource = _levels;
        PlanViewService.EnsureWatching();
        PlanViewService.RefreshPlans();                     // mặt bằng gốc (có tầng, không phải mặt bằng con)
        // Only root plans whose key starts with "lv:" count as levels; the name is the key with
        // those three characters cut off, e.g. "lv:Level 1" gives "Level 1".
        foreach (var lvl in PlanViewService.Plans.Where(p => !p.IsChild && p.Key.StartsWith("lv:", StringComparison.Ordinal)).ToList())
            _levels.Add(new PlanLevelPick { Key = lvl.Key, Name = lvl.Key[3..], Elevation = lvl.Elevation, On = lvl.IsGround });
        // If no level is ground, the first one is ticked so the window never opens with an empty
        // pick.
        if (_levels.Count > 0 && !_levels.Any(x => x.On)) _levels[0].On = true; // mặc định ≥1 tầng
        // Mặc định của hộp = loại đang lật
        if (vt == "rc") RbCeil.IsChecked = true;
        else if (vt == "st") RbStr.IsChecked = true;
        else RbArch.IsChecked = true;
        // Child plans are loaded after the window shows, so opening is not held up; if loading
        // fails, counts are still drawn from whatever children are already known.
        Loaded += async (_, _) =>
        {
            try { await PlanViewService.RefreshChildrenAsync(); } catch { }
            UpdateState();
        };
    }

    /// <summary>Mở hộp không modal; gắn Owner khi cửa sổ cha đang hiện.</summary>
    public static void ShowFor(Window owner, string vt)
    {
        var win = new PlanCreateWIN(vt);
        // An owner is set only while it is visible; a hidden owner would keep this window hidden
        // or tie it to a closed window.
        if (owner is { IsVisible: true }) win.Owner = owner;
        win.Show();
        win.Activate();
    }

    // ---------------------------------------------------------------
    // Loại → trạng thái hộp
    // ---------------------------------------------------------------
    private void Type_Checked(object sender, RoutedEventArgs e)
    {
        _vt = RbCeil.IsChecked == true ? "rc" : RbStr.IsChecked == true ? "st" : "ar";
        UpdateState();
    }

    private void UpdateState()
    {
        // Radio buttons fire Checked during InitializeComponent, before these named controls
        // exist, so the early call must do nothing.
        if (BtnOk == null || ChkSkip == null || TxtNote == null) return;
        bool struc = _vt == "st";
        BtnOk.Content = struc ? "Mở" : "Tạo và mở";
        ChkSkip.Visibility = struc ? Visibility.Collapsed : Visibility.Visible;
        foreach (var l in _levels)                          // đã có X mặt bằng — cũng là CẢNH BÁO
        {
            // Structural plans always exist, one per level, so no count is made for them; for the
            // other kinds only independent children of this kind under this level are counted.
            int have = struc ? 1 : PlanViewService.Children.Count(c => c.Independent && c.ViewType == _vt && c.Parent == l.Key);
            // A count of 1 shows "đã có", 0 shows nothing, and any other n shows "đã có n", e.g.
            // "đã có 3".
            l.StateText = struc ? "" : have switch { 1 => "đã có", 0 => "", var n => "đã có " + n };
        }
        TxtNote.Text = struc
            ? "Mặt bằng kết cấu của mỗi tầng có sẵn trong Browser (nhánh Mặt bằng kết cấu). Chọn tầng rồi bấm Mở."
            : (_vt == "rc"
                ? "Mặt bằng trần mới nằm ở nhánh Mặt bằng trần của Browser, lấy tên tầng và có ký hiệu CEIL (đổi tên bằng F2 hoặc chuột phải). "
                  + "Sửa Cut ở thanh tuỳ chọn của mặt bằng."
                : "Mặt bằng kiến trúc mới nằm ở nhánh Mặt bằng kiến trúc của Browser, lấy tên tầng và có ký hiệu ARC (đổi tên bằng F2 hoặc chuột phải).")
              + " Mở mặt bằng đầu tiên sau khi tạo.";
    }

    private void BtnAll_Click(object sender, RoutedEventArgs e) { foreach (var l in _levels) l.On = true; }
    private void BtnNone_Click(object sender, RoutedEventArgs e) { foreach (var l in _levels) l.On = false; }

    /// <summary>Nhấp đúp 1 tầng = tạo mặt bằng cho riêng tầng đó và đóng hộp.</summary>
    private void ListLevels_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (ListLevels.SelectedItem is not PlanLevelPick item) return;
        // Leaves exactly the double-clicked level ticked, so the create step works on that one
        // level alone.
        foreach (var l in _levels) l.On = ReferenceEquals(l, item);
        BtnOk_Click(sender, e);
    }

    // ---------------------------------------------------------------
    // Tạo
    // ---------------------------------------------------------------
    private async void BtnOk_Click(object sender, RoutedEventArgs e)
    {
        // Blocks a second run from a double-click or Enter while the first await is still pending.
        if (_busy) return;
        var pick = _levels.Where(l => l.On).ToList();
        if (pick.Count == 0) { TxtNote.Text = "Chọn ít nhất 1 tầng."; return; }
        _busy = true; BtnOk.IsEnabled = false;
        try
        {
            if (_vt == "st")                               // KẾT CẤU: không tạo gì — chỉ mở mặt bằng gốc của tầng đầu trong danh sách
            {
                // Only the first ticked level is opened, even when several are ticked.
                var first = PlanViewService.Plans.FirstOrDefault(p => p.Key == pick[0].Key);
                Close();
                if (first != null)
                {
                    var (ok, why) = await PlanViewService.OpenAsync(first);
                    if (!ok) BTMessage.Show(why ?? "Không mở được mặt bằng.", MessageInfo.Information, MessageButtons.OK, "Tạo mặt bằng", owner: null);
                }
                return;
            }
            TxtNote.Text = "Đang tạo mặt bằng...";
            var (made, skipped, badge) = await PlanViewService.CreateTypedPlansAsync(_vt, pick.Select(p => p.Key), ChkSkip.IsChecked == true);
            // When every pick was skipped, the first already existing plan is opened instead, so
            // the button still opens something.
            var first2 = made.FirstOrDefault() ?? skipped.FirstOrDefault();
            // The window stays open with the reason shown so the user can change the pick.
            if (first2 == null) { TxtNote.Text = badge ?? "Không tạo được mặt bằng."; return; }
            // After Close the window is gone, so later messages pass no owner and appear centred
            // on screen.
            Close();                                       // đóng hộp trước khi mở mặt bằng
            var (ok2, why2) = await PlanViewService.OpenAsync(first2);   // mở cái đầu tiên ngay
            if (!ok2) BTMessage.Show(why2 ?? "Không mở được mặt bằng.", MessageInfo.Information, MessageButtons.OK, "Tạo mặt bằng", owner: null);   // cửa sổ đã đóng → box giữa màn hình
            else if (badge != null) BTMessage.Show(badge, MessageInfo.Information, MessageButtons.OK, "Tạo mặt bằng", owner: null);                  // bỏ qua/1 tầng → box giữa màn hình
        }
        catch (Exception ex)
        {
            BTMessage.ShowError("Không tạo được mặt bằng.\n\n" + ex.Message, ex, "GalvoFen", null);   // đóng hộp rồi → hiện GIỮA MÀN HÌNH, không theo MainWindow
        }
        finally
        {
            _busy = false;
            // The window may already be closed here; any error from touching the button is
            // ignored.
            try { BtnOk.IsEnabled = true; } catch { }
        }
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e) => Close();
    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    { if (e.Key == Key.Escape) { e.Handled = true; Close(); } }
}
