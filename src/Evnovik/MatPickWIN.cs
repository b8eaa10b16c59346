/*
 * A modal WPF picker that returns a project material Id for an annotation. Once the window loads,
 * it fetches project materials and library entries from ProjectMats. It then adds a suggestion row
 * for each common name that no loaded row already carries, and groups the list by Section. Typing
 * runs Filter. The _typing flag stops code-driven text writes from re-filtering, and the list
 * selection and text box mirror each other. Every pick goes through ChooseAsync and then Done.
 * These seed or insert a material when the row has no Id, and close the dialog only once a
 * non-empty Id comes back.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using SolidColorBrush = System.Windows.Media.SolidColorBrush;
using SWMedia = System.Windows.Media;

namespace GalvoFen.Evnovik;

/// <summary>One row in the picker: a project library entry (Id is what gets assigned), a library catalogue
/// entry still to be seeded (LibKey; picking it inserts first), or a suggestion not in the project (Id and
/// LibKey both empty; picking it inserts a project material under that name).</summary>
public sealed class MatPickRow
{
    /// <summary>
    /// A non-empty Id means the row is already a project material; ChooseAsync relies on that to
    /// skip any insertion.
    /// </summary>
    public string Id { get; init; } = ""; public string Name { get; init; } = "";
    public string Group { get; init; } = ""; public string Section { get; init; } = "";
    public string LibKey { get; init; } = "";
    public Brush Swatch { get; init; } = Brushes.Transparent;
    public string Tip { get; init; } = "";
}

public partial class MatPickWIN : Window
{
    public string? Result { get; private set; }
    /// <summary>
    /// _all keeps every row in load order (project, library, suggestions); _shown is the filtered
    /// subset bound to the list and is rebuilt from _all on each Filter.
    /// </summary>
    readonly List<MatPickRow> _all = new();
    readonly System.Collections.ObjectModel.ObservableCollection<MatPickRow> _shown = new();
    readonly IReadOnlyList<string> _common;
    readonly string _currentId;
    readonly MatUse _use; readonly string? _fn;
    /// <summary>
    /// Set around code-driven writes to TxtName so TxtName_TextChanged does not re-run Filter and
    /// its auto-selection.
    /// </summary>
    bool _typing;
    Brush? _statusBrush;

    MatPickWIN(string title, string current, IEnumerable<string>? common, MatUse use, string? fn)
    {
        InitializeComponent();
        TxtTitle.Text = title;
        Title = title;
        _use = use; _fn = fn;
        // Blank names are dropped and the rest trimmed and deduplicated ignoring case, so " Brick"
        // and "brick" give one suggestion, the first kept.
        _common = (common ?? Array.Empty<string>()).Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // Stays "" when current resolves to no project material; LoadAsync then skips the Id-based
        // preselection.
        _currentId = ProjectMats.Find(current)?.Id ?? "";
        // Grouping is set on the default view of _shown, so section headers follow whatever Filter
        // puts into the collection.
        var cv = System.Windows.Data.CollectionViewSource.GetDefaultView(_shown);
        cv.GroupDescriptions.Add(new System.Windows.Data.PropertyGroupDescription("Section"));
        LstMats.ItemsSource = cv;
        _typing = true;
        TxtName.Text = ProjectMats.NameOf(current);
        _typing = false;
        Status("Đang đọc vật liệu dự án...");
        Loaded += async (_, _) => { TxtName.Focus(); TxtName.SelectAll(); await LoadAsync(); };
    }

    /// <summary>Opens the picker modally. Returns the chosen PROJECT MATERIAL Id to write into the
    /// annotation (layer.mat, element/site mat, partition.cfg.mat), or null when the user cancels.
    /// "" is a real answer: the body is being set to 'no assigned material'.</summary>
    public static string? Pick(Window? owner, string title, string current, IEnumerable<string>? common = null,
        MatUse use = MatUse.Body, string? fn = null)
    {
        var win = new MatPickWIN(title, current ?? "", common, use, fn);
        // The picker is owned only by a visible window; otherwise it opens centred on screen.
        if (owner is not null && owner.IsVisible) win.Owner = owner; else win.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // ShowDialog returns true only after Done or BtnNone_Click set Result; Escape, Cancel or
        // closing the window yield null.
        return win.ShowDialog() == true ? win.Result : null;
    }

    static Brush BrushOf(string hex)
    {
        try
        {
            if (hex.Length > 0)
            {
                // An invalid colour string throws and falls to the transparent swatch; freezing
                // makes the brush read-only so rows can share it.
                var b = new SWMedia.SolidColorBrush((Color)SWMedia.ColorConverter.ConvertFromString(hex));
                b.Freeze();
                return b;
            }
        }
        catch { /* mã màu hỏng thì để vệt trong suốt */ }
        return Brushes.Transparent;
    }

    async Task LoadAsync()
    {
        var (own, lib) = await ProjectMats.LoadAsync();
        foreach (var m in own)
            _all.Add(new MatPickRow
            {
                Id = m.Id, Name = m.Name, Group = m.Group, Section = "Vật liệu dự án",
                Swatch = BrushOf(m.Color), Tip = m.Name + (m.Group.Length > 0 ? " (" + m.Group + ")" : ""),
            });
        // library rows are seeded into the project on pick
        foreach (var m in lib)
            _all.Add(new MatPickRow
            {
                Name = m.Name, Group = m.Group, Section = "Thư viện GalvoFen", LibKey = m.LibKey,
                Swatch = BrushOf(m.Color), Tip = m.Name + ": chọn thì thêm vào vật liệu dự án",
            });
        // A suggestion is skipped when any project or library row already has that name ignoring
        // case, e.g. common "brick" with a library "Brick" adds nothing.
        foreach (string n in _common)
            if (!_all.Any(r => string.Equals(r.Name, n, StringComparison.OrdinalIgnoreCase)))
                _all.Add(new MatPickRow { Name = n, Section = "Hay dùng", Tip = n + ": chưa có trong vật liệu dự án, chọn thì thêm vào" });
        // The no-project message shows only when there is no doc and no project rows were read.
        Status(ProjectMats.Doc() is null && own.Count == 0
            ? "Chưa mở dự án: chưa thêm được vật liệu."
            : own.Count + " vật liệu dự án, " + lib.Count + " mục thư viện.");
        // Filter selects the first row whose name equals the initial text; the Id match below then
        // overrides it, since a library or suggestion row can share a project material's name.
        Filter(autoSelect: true);
        if (_currentId.Length > 0 && _shown.FirstOrDefault(r => r.Id == _currentId) is { } hit)
        {
            LstMats.SelectedItem = hit;
            LstMats.ScrollIntoView(hit);
        }
    }

    /// <summary>Rebuilds _shown for what is typed: every row when nothing or an exact name is typed, else the
    /// substring matches (own then library then suggestions, order kept); typing an exact name selects it,
    /// else the selection is kept.</summary>
    void Filter(bool autoSelect)
    {
        string q = (TxtName.Text ?? "").Trim();
        var prev = LstMats.SelectedItem as MatPickRow;
        _shown.Clear();
        // An exact name match keeps the full list, so opening with the current name shows
        // everything; typing "Bri" instead keeps only rows whose name or group contains it.
        bool exact = _all.Any(r => string.Equals(r.Name, q, StringComparison.OrdinalIgnoreCase));
        foreach (var r in _all)
            if (q.Length == 0 || exact || r.Name.Contains(q, StringComparison.CurrentCultureIgnoreCase)
                || r.Group.Contains(q, StringComparison.CurrentCultureIgnoreCase))
                _shown.Add(r);
        // The exact-name hit is taken in _shown order, so a project row wins over a library row of
        // the same name; failing that, the previous selection is kept if still shown.
        var hit = autoSelect ? _shown.FirstOrDefault(r => string.Equals(r.Name, q, StringComparison.OrdinalIgnoreCase)) : null;
        hit ??= prev is not null && _shown.Contains(prev) ? prev : null;
        if (hit is not null) { LstMats.SelectedItem = hit; LstMats.ScrollIntoView(hit); }
    }

    private void TxtName_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_typing || !IsLoaded) return;
        Filter(autoSelect: true);
    }

    private void TxtName_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Down moves focus from the text box into the list, selecting the first row when none is
        // selected, and copies that row's name into the box under _typing.
        if (e.Key == Key.Down && _shown.Count > 0)
        {
            e.Handled = true;
            if (LstMats.SelectedIndex < 0) LstMats.SelectedIndex = 0;
            (LstMats.ItemContainerGenerator.ContainerFromItem(LstMats.SelectedItem) as ListBoxItem)?.Focus();
            if (LstMats.SelectedItem is MatPickRow sel) { _typing = true; TxtName.Text = sel.Name; _typing = false; }
        }
    }

    private void LstMats_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // While the text box has keyboard focus the user is typing, so selection changes must not
        // overwrite their text.
        if (LstMats.SelectedItem is not MatPickRow r || TxtName.IsKeyboardFocusWithin) return;
        _typing = true;
        TxtName.Text = r.Name;
        _typing = false;
    }

    private async void LstMats_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Resolving the ListBoxItem under the click means double-clicks on empty space or group
        // headers choose nothing.
        if (e.OriginalSource is DependencyObject d
            && ItemsControl.ContainerFromElement(LstMats, d) is ListBoxItem { DataContext: MatPickRow r })
            await ChooseAsync(r);
    }

    private void Menu_Opened(object sender, RoutedEventArgs e)
    {
        bool has = LstMats.SelectedItem is MatPickRow;
        MiPick.IsEnabled = has;
        MiCopy.IsEnabled = has;
    }

    private async void MiPick_Click(object sender, RoutedEventArgs e)
    {
        if (LstMats.SelectedItem is MatPickRow r) await ChooseAsync(r);
    }

    private void MiCopy_Click(object sender, RoutedEventArgs e) => CopyName();

    void CopyName()
    {
        if (LstMats.SelectedItem is not MatPickRow r) return;
        try { Clipboard.SetText(r.Name); Status("Đã sao chép \"" + r.Name + "\"."); } catch (Exception) { }
    }

    /// <summary>Chosen row → outcome: a project material passes through; a library entry is seeded into the
    /// doc first and assigns the new project-material Id; a suggestion is inserted as a project material
    /// under its name.</summary>
    Task ChooseAsync(MatPickRow r)
    {
        string id = r.Id;
        if (id.Length == 0)
        {
            Status("Đang thêm \"" + r.Name + "\" vào vật liệu dự án...");
            // Library rows are seeded by key and suggestions inserted through RefOf with the
            // picker's use and fn; either may return "" on failure, which Done reports.
            id = r.LibKey.Length > 0 ? ProjectMats.EnsureLib(r.LibKey) : ProjectMats.RefOf(r.Name, _use, _fn);
        }
        Done(id, r.Name);
        return Task.CompletedTask;
    }

    void Done(string id, string name)
    {
        // An empty Id keeps the dialog open with an error, appending ProjectMats.LastError when it
        // has text; the deliberate "" answer comes only from BtnNone_Click.
        if (string.IsNullOrEmpty(id))
        {
            Status("Chưa thêm được \"" + name + "\" vào vật liệu dự án" + (ProjectMats.LastError is { Length: > 0 } e ? ": " + e : "."), err: true);
            return;
        }
        Result = id;
        DialogResult = true;
    }

    private async void BtnOk_Click(object sender, RoutedEventArgs e)
    {
        string q = (TxtName.Text ?? "").Trim();
        // OK resolves in order: the selected row if its name equals the text, else the first row
        // in _all with that name, else rejects empty text, else creates a material named by the
        // text.
        if (LstMats.SelectedItem is MatPickRow sel && string.Equals(sel.Name, q, StringComparison.OrdinalIgnoreCase))
        {
            await ChooseAsync(sel); return;
        }
        if (_all.FirstOrDefault(r => string.Equals(r.Name, q, StringComparison.OrdinalIgnoreCase)) is { } hit)
        {
            await ChooseAsync(hit); return;
        }
        if (q.Length == 0) { Status("Gõ tên hoặc chọn 1 vật liệu; muốn bỏ vật liệu thì bấm Không gán.", err: true); return; }
        Done(ProjectMats.RefOf(q, _use, _fn), q);
    }

    private void BtnNone_Click(object sender, RoutedEventArgs e)
    {
        // "" tells the caller the body gets no assigned material, distinct from the null of a
        // cancel.
        Result = "";
        DialogResult = true;
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape) { e.Handled = true; DialogResult = false; return; }
        // Enter anywhere in the window commits through the same path as the OK button.
        if (e.Key == Key.Return) { e.Handled = true; BtnOk_Click(sender, e); return; }
        if (e.Key == Key.C && (Keyboard.Modifiers & ModifierKeys.Control) != 0 && LstMats.IsKeyboardFocusWithin) { e.Handled = true; CopyName(); }
    }

    void Status(string text, bool err = false)
    {
        // The default foreground is captured on first use so a later non-error status restores it
        // after an error turned the text red.
        _statusBrush ??= TxtStatus.Foreground;
        TxtStatus.Text = text;
        TxtStatus.ToolTip = text;
        TxtStatus.Foreground = err ? new SolidColorBrush(Color.FromRgb(198, 40, 40)) : _statusBrush;
    }
}
