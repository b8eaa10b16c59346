using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using GalvoFen.ViewProps;

namespace GalvoFen.Plan;

/// <summary>
/// Snaps / Mặt cắt và hiển thị — mở không modal, dùng chung cho cả dự án.
/// Mỗi dòng ghi ngay khi đổi; bảng tổng hợp lại sau mỗi thao tác và khi màn vẽ đổi,
/// để mọi dòng phản ánh đúng thật dự án.
/// </summary>
public partial class PlanManageWIN : Window
{
    /// <summary>
    /// One open window per kind, shared across all tabs; the Closed handler removes the entry only
    /// if it still points to that window.
    /// </summary>
    private static readonly Dictionary<string, PlanManageWIN> _open = new();
    /// <summary>
    /// Collapsed groups keyed by "kind|group", kept for the whole process so reopening or
    /// rebuilding keeps groups folded.
    /// </summary>
    private static readonly HashSet<string> Collapsed = new(StringComparer.Ordinal);

    private readonly PlanViewTabUC _uc;
    private readonly string _kind;
    private readonly string _intro;
    private readonly DispatcherTimer _timer;
    private bool _loading;
    private bool _applying;
    private int _seq;                                       // chống load KÉP (auto-refresh đè nhau)
    private string _sig = "";                               // chữ ký nội dung → dựng lại hay chỉ cập nhật giá trị
    private List<ViewPropRow> _rows = new();
    private readonly Dictionary<ViewPropRow, FrameworkElement> _rowEls = new(); // dòng → control đang hiện (để bỏ qua dòng đang gõ)

    /// <summary>Chỉ 1 cửa sổ/loại (bấm nút lại = nâng lên); tab khác của cùng loại → đóng cửa sổ cũ, mở cho tab này.</summary>
    public static void Open(PlanViewTabUC uc, string kind)
    {
        try
        {
        if (_open.TryGetValue(kind, out var prev))
        {
                if (ReferenceEquals(prev._uc, uc))
                {
                    if (prev.WindowState == WindowState.Minimized) prev.WindowState = WindowState.Normal;
                    prev.Activate();
                    return;
                }
                prev.Close();                               // tab khác của CÙNG loại → đổi sang tab này
            }
            var win = new PlanManageWIN(uc, kind);
            // Owner falls back to the main window when the tab has no window; a failure to set it
            // is ignored, so the window just opens without an owner.
            try { win.Owner = Window.GetWindow(uc) ?? Application.Current?.MainWindow; } catch { }
            _open[kind] = win;
            win.Show();
        }
        catch (Exception ex)
        {
            // Lỗi trong lúc MỞ cửa sổ là lỗi main thread không ai bắt: ghi lỗi lại, không để app văng.
            try { App.WriteErrorLog("PlanManageWIN.Open", ex); } catch { }
        }
    }

    private PlanManageWIN(PlanViewTabUC uc, string kind)
    {
        _uc = uc; _kind = kind;
        InitializeComponent();
        Title = kind == "style" ? "Mặt cắt và hiển thị: vật liệu mặt cắt, lớp hiển thị" : "Snaps: bắt điểm, lưới, chuột";
        TxtTitle.Text = Title;
        _intro = kind == "style"
            ? "Dùng chung cho mọi mặt bằng, mặt cắt, chi tiết của dự án. Màu, bề dày, mẫu nét theo loại cấu kiện: nút Styles. Muốn đổi riêng 1 khung nhìn: Visibility/Graphics."
            : "Dùng chung cho mọi khung nhìn mặt bằng.";
        TxtNote.Text = _intro;
        // Bursts of plan events within 140 ms are merged into one reload, because each Tick stops
        // the timer before loading.
        _timer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(140) };
        _timer.Tick += (_, _) => { _timer.Stop(); LoadAsync(); };
        Loaded += (_, _) =>
        {
            _uc.PlanStateChanged += OnPlanState;
            LoadAsync();
        };
        Closed += (_, _) => { _uc.PlanStateChanged -= OnPlanState; _timer.Stop(); if (_open.TryGetValue(_kind, out var x) && ReferenceEquals(x, this)) _open.Remove(_kind); };
    }

    /// <summary>Màn vẽ đổi (mặt bằng mở/đóng, tạo xong…) → tự làm mới, gộp qua bộ hẹn giờ.</summary>
    private void OnPlanState()
    {
        // The event may come from another thread; the timer is only restarted on the UI thread.
        Dispatcher.BeginInvoke(new Action(() => { _timer.Stop(); _timer.Start(); }));
    }

    // ---------------------------------------------------------------
    // Tổng hợp
    // ---------------------------------------------------------------
    private async Task LoadAsync()
    {
        // Once the tab is closed the window has nothing to show and closes itself.
        if (_uc.IsClosed) { Close(); return; }
        // A reload asked for while one is running is put off through the timer rather than run at
        // the same time.
        if (_loading) { _timer.Stop(); _timer.Start(); return; }
        int seq = ++_seq;
        _loading = true;
        try
        {
            var res = await ViewPropsSource.ForManageAsync(_uc, _kind);
            // A result that was overtaken by a later load is dropped, so older data never
            // overwrites newer.
            if (seq != _seq) return;                        // có lần làm mới MỚI hơn đang chạy → bỏ kết quả cũ
            Show(res);
        }
        catch (Exception) { }
        finally { _loading = false; }
    }

    private void Show(ViewPropsSource.Result r)
    {
        TxtNote.Text = r.Note.Length > 0 ? r.Note : _intro;
        string sig = string.Join("\n", r.Rows.Select(x => x.Sig));
        // A signature equal to the current one with the same row count means the same rows in the
        // same order, so they can be matched by index.
        if (sig == _sig && _rows.Count == r.Rows.Count)
        {
            // Cấu trúc y nguyên → CHỈ cập nhật giá trị + Commit MỚI vào các dòng ĐANG CÓ
            // (dropdown không bị đóng giữa chừng; dòng ĐANG HỨNG GÕ bỏ qua — không giật ô,
            //  không ghi đè lúc mình đang gõ; dòng tiếp theo sẽ vào ngay lần sau)
            _applying = true;
            try
            {
                for (int i = 0; i < _rows.Count; i++)
                {
                    var cur = _rows[i];
                    // Commit is always replaced, even on a row being typed in, so a later write
                    // uses the current handler.
                    cur.Commit = r.Rows[i].Commit;
                    bool typing = _rowEls.TryGetValue(cur, out var el) && el.IsKeyboardFocusWithin
                                  && cur.Kind is "num" or "txt" or "str";
                    if (!typing) cur.TakeValue(r.Rows[i]);
                }
            }
            finally { _applying = false; }
        }
        else
        {
            double off = Scroll.VerticalOffset;             // dựng lại vẫn giữ vị trí cuộn
            _sig = sig; _rows = r.Rows;
            Build();
            Scroll.ScrollToVerticalOffset(off);
        }
    }

    private void Build()
    {
        // Raised while controls are created, so setting their first values does not trigger
        // CommitAsync.
        _applying = true;
        try
        {
            Host.Children.Clear(); _rowEls.Clear();
            foreach (var grp in _rows.GroupBy(x => x.Group))
            {
                var rowsPanel = new StackPanel();
                foreach (var row in grp)
                {
                    var rowEl = PropRowUI.MakeRow(this, row, () => _applying, CommitAsync);
                    _rowEls[row] = rowEl;
                    rowsPanel.Children.Add(rowEl);
                }
                string ck = _kind + "|" + grp.Key;
                var ex = new Expander
                {
                    Header = new TextBlock { Text = grp.Key, Style = (Style?)TryFindResource("PnlGroupText") ?? (Style)FindResource("BeltarixTextBlockWhiteLeft") },
                    Content = rowsPanel,
                    IsExpanded = !Collapsed.Contains(ck),                   // nhớ trạng thái gập (refresh KHÔNG làm bung lại)
                    Margin = new Thickness(0)
                };
                if (TryFindResource("SOLVERIAGroupExpander") is Style eStyle) ex.Style = eStyle;
                ex.Expanded += (_, _) => { Collapsed.Remove(ck); };
                ex.Collapsed += (_, _) => { Collapsed.Add(ck); };
                Host.Children.Add(ex);
            }
        }
        finally { _applying = false; }
    }

    /// <summary>Ghi 1 dòng → chờ chút → TỔNG HỢP LẠI ngay → MỌI dòng khớp đúng thật.</summary>
    private async Task CommitAsync(ViewPropRow row, object? value)
    {
        // Changes made by code during Build or a value update are ignored, and so are rows that
        // cannot be written.
        if (_applying || row.Commit == null) return;
        try { await row.Commit(row, value); }
        catch (Exception ex) { try { App.WriteErrorLog("PlanManageWIN.Commit " + row.Key, ex); } catch { } }
        if (row.Key is "gridPick" or "gridAlign")           // pick điểm trên khung nhìn: kích hoạt lại cửa sổ chứa khung nhìn
            try { Window.GetWindow(_uc)?.Activate(); } catch { }
        // Chờ chút rồi tổng hợp lại; chữ ký không đổi thì chỉ cập nhật giá trị, không dựng lại.
        await Task.Delay(row.Kind == "btn" ? 400 : 120);
        await LoadAsync();
    }

    // ---------------------------------------------------------------
    // Cửa sổ
    // ---------------------------------------------------------------
    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape) return;
        // Đang gõ dở trong ô chữ hoặc đang mở combo → Esc không đóng cửa sổ.
        if (Keyboard.FocusedElement is TextBox tb && tb.DataContext is ViewPropRow && tb.Text != (((ViewPropRow)tb.DataContext).Text)) return;
        if (Keyboard.FocusedElement is ComboBoxItem || (Keyboard.FocusedElement is ComboBox cb && cb.IsDropDownOpen)) return;
        e.Handled = true;
        Close();
    }
}
