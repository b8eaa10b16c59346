using System.Windows;
using System.Windows.Controls;
using GalvoFen.Plan;
using GalvoFen.ViewModels;
using GalvoFen.Views;

namespace GalvoFen.ViewProps
{
    /// <summary>
    /// Danh sách hàng thuộc tính theo nhóm (Expander), dựng bằng PropRowUI, có lọc theo tên.
    /// Chung cho bảng element (ElemPropsUC) và bảng khung nhìn (ViewPropsUC).
    /// </summary>
    public abstract class PropRowsPanel : UserControl
    {
        private static readonly HashSet<string> Collapsed = new(StringComparer.Ordinal);
        private readonly StackPanel _host = new();
        protected readonly ScrollViewer Scroll;
        private List<ViewPropRow> _rows = new();
        private readonly Dictionary<ViewPropRow, FrameworkElement> _rowEls = new();
        private string _filter = "";
        private string _scope = "";
        private bool _applying;

        protected PropRowsPanel()
        {
            Scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = _host };
            Content = Scroll;
        }

        /// <summary>Lọc hàng theo tên (không phân biệt hoa thường); rỗng là hiện tất cả.</summary>
        public void SetFilter(string? text)
        {
            _filter = (text ?? "").Trim();
            foreach (var (row, el) in _rowEls)
                el.Visibility = Matches(row) ? Visibility.Visible : Visibility.Collapsed;
        }

        private bool Matches(ViewPropRow r) =>
            _filter.Length == 0 || r.Name.Contains(_filter, StringComparison.CurrentCultureIgnoreCase)
                                || r.Group.Contains(_filter, StringComparison.CurrentCultureIgnoreCase);

        /// <summary>Hiện hàng; cùng cấu trúc thì chỉ cập nhật giá trị (không dựng lại, không giật ô đang gõ).</summary>
        protected void ShowRows(List<ViewPropRow> rows, string scope)
        {
            rows = Filtered(rows);
            bool same = scope == _scope && rows.Count == _rows.Count
                        && rows.Select(x => x.Sig).SequenceEqual(_rows.Select(x => x.Sig));
            if (same)
            {
                _applying = true;
                try
                {
                    for (int i = 0; i < _rows.Count; i++)
                    {
                        var cur = _rows[i];
                        cur.Commit = rows[i].Commit;
                        bool typing = _rowEls.TryGetValue(cur, out var el) && el.IsKeyboardFocusWithin
                                      && cur.Kind is "num" or "txt" or "str";
                        if (!typing) cur.TakeValue(rows[i]);
                    }
                }
                finally { _applying = false; }
                return;
            }
            double off = Scroll.VerticalOffset;
            _rows = rows; _scope = scope;
            Build();
            Scroll.ScrollToVerticalOffset(off);
        }

        /// <summary>Hàng mà lớp con tự trình bày (qua mục gắn) thì bỏ khỏi danh sách chung.</summary>
        protected virtual List<ViewPropRow> Filtered(List<ViewPropRow> rows) => rows;

        /// <summary>Mục gắn thêm vào đầu nhóm <paramref name="group"/> (nếu có).</summary>
        protected virtual IEnumerable<UIElement> SectionsOf(string group) => Array.Empty<UIElement>();

        /// <summary>Các nhóm có mục gắn nhưng không có hàng nào.</summary>
        protected virtual IEnumerable<string> SectionGroups => Array.Empty<string>();

        private void Build()
        {
            _applying = true;
            try
            {
                _host.Children.Clear(); _rowEls.Clear();
                var groups = _rows.GroupBy(x => x.Group).Select(g => (g.Key, Rows: g.ToList())).ToList();
                foreach (var extra in SectionGroups.Where(s => groups.All(g => g.Key != s)))
                    groups.Add((extra, new List<ViewPropRow>()));
                foreach (var (group, rows) in groups)
                {
                    var panel = new StackPanel();
                    foreach (var sec in SectionsOf(group))
                    {
                        (LogicalTreeHelper.GetParent(sec) as Panel)?.Children.Remove(sec);
                        panel.Children.Add(sec);
                    }
                    foreach (var row in rows)
                    {
                        var el = PropRowUI.MakeRow(this, row, () => _applying, CommitAsync);
                        el.Visibility = Matches(row) ? Visibility.Visible : Visibility.Collapsed;
                        _rowEls[row] = el;
                        panel.Children.Add(el);
                    }
                    string ck = GetType().Name + "|" + group;
                    var ex = new Expander
                    {
                        Header = new TextBlock { Text = group, Style = (Style?)TryFindResource("PnlGroupText") },
                        Content = panel,
                        IsExpanded = !Collapsed.Contains(ck),
                    };
                    if (TryFindResource("PnlGroupExpander") is Style st) ex.Style = st;
                    ex.Expanded += (_, _) => Collapsed.Remove(ck);
                    ex.Collapsed += (_, _) => Collapsed.Add(ck);
                    _host.Children.Add(ex);
                }
            }
            finally { _applying = false; }
        }

        private async Task CommitAsync(ViewPropRow row, object? value)
        {
            if (_applying || row.Commit == null) return;
            try { await row.Commit(row, value); }
            catch (Exception ex) { App.WriteErrorLog(GetType().Name + ".Commit " + row.Key, ex); }
            await AfterCommitAsync(row);
        }

        /// <summary>Sau khi ghi một hàng: lớp con đọc lại nguồn nếu cần.</summary>
        protected virtual Task AfterCommitAsync(ViewPropRow row) => Task.CompletedTask;
    }

    /// <summary>Thuộc tính của element đang chọn, với các mục gắn (Số hiệu, Giai đoạn) vào nhóm của chúng.</summary>
    public sealed class ElemPropsUC : PropRowsPanel
    {
        private readonly List<(string Group, UIElement Section, HashSet<string> Hidden)> _sections = new();

        /// <summary>
        /// Gắn <paramref name="section"/> vào nhóm <paramref name="group"/>. Hàng có tên trong
        /// <paramref name="hide"/> (null → cả <paramref name="names"/>) do mục gắn trình bày, nên bỏ khỏi danh sách chung.
        /// </summary>
        public void AttachSection(string group, UIElement section, string[] names, string[]? hide)
            => _sections.Add((group, section, new HashSet<string>(hide ?? names, StringComparer.Ordinal)));

        /// <summary>Hiện hàng element với phạm vi ghi <paramref name="scope"/>.</summary>
        public void Show(List<ViewPropRow> rows, string scope) => ShowRows(rows, scope);

        protected override List<ViewPropRow> Filtered(List<ViewPropRow> rows) =>
            rows.Where(r => !_sections.Any(s => s.Group == r.Group && s.Hidden.Contains(r.Name))).ToList();

        protected override IEnumerable<UIElement> SectionsOf(string group) =>
            _sections.Where(s => s.Group == group).Select(s => s.Section);

        protected override IEnumerable<string> SectionGroups => _sections.Select(s => s.Group).Distinct();
    }

    /// <summary>
    /// Thuộc tính của khung nhìn đang mở (3D, mặt bằng/mặt cắt/tờ, phối cảnh): hiện khi viewer báo
    /// đổi khung nhìn (PropsBridge.ViewHint), nhường chỗ khi chọn element (PropsBridge.SelectionHint).
    /// </summary>
    public sealed class ViewPropsUC : PropRowsPanel
    {
        private readonly TextBlock _title = new() { FontWeight = FontWeights.SemiBold, Margin = new Thickness(4, 2, 4, 2) };
        private readonly TextBlock _note = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4, 0, 4, 2) };
        private int _seq;

        /// <summary>true khi bảng đang hiện thuộc tính khung nhìn (chứ không phải element).</summary>
        public bool Showing { get; private set; }

        public event Action<bool>? ShowingChanged;

        public ViewPropsUC()
        {
            var root = new DockPanel();
            DockPanel.SetDock(_title, Dock.Top);
            DockPanel.SetDock(_note, Dock.Top);
            Content = null;
            root.Children.Add(_title);
            root.Children.Add(_note);
            root.Children.Add(Scroll);
            Content = root;
            Visibility = Visibility.Collapsed;
            PropsBridge.ViewHint += () => _ = LoadAsync();
            PropsBridge.SelectionHint += () => SetShowing(false);
        }

        private void SetShowing(bool on)
        {
            Visibility = on ? Visibility.Visible : Visibility.Collapsed;
            if (Showing == on) return;
            Showing = on;
            ShowingChanged?.Invoke(on);
        }

        /// <summary>Đọc thuộc tính của tab đang mở; cuộc gọi chậm hơn cuộc sau thì bỏ.</summary>
        private async Task LoadAsync()
        {
            int seq = ++_seq;
            try
            {
                var r = MainVM.Instance?.ActiveTab?.CustomContent switch
                {
                    PlanViewTabUC plan => await ViewPropsSource.ForPlanAsync(plan),
                    Persp3DTabUC persp => await ViewPropsSource.ForPerspAsync(persp),
                    _ => await ViewPropsSource.For3DAsync(IfcViewerPanel.Current),
                };
                if (seq != _seq) return;
                _title.Text = r.Kind + (string.IsNullOrEmpty(r.Name) ? "" : ": " + r.Name);
                _note.Text = r.Note;
                _note.Visibility = r.Note.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
                ShowRows(r.Rows, r.Scope);
                SetShowing(true);
            }
            catch (Exception ex) { App.WriteErrorLog("ViewPropsUC.Load", ex); }
        }

        protected override async Task AfterCommitAsync(ViewPropRow row)
        {
            await Task.Delay(row.Kind == "btn" ? 400 : 120);
            if (Showing) await LoadAsync();
        }
    }
}
