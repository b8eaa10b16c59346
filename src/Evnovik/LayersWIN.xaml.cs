/*
 * Runs a modal WPF dialog that edits a layered build-up for a floor, ceiling or wall. The layers
 * appear as a grid of LayerRow items beside a scaled preview drawn on a Canvas. Edit parses the
 * current value into an EvnovikLayerSet, opens the dialog in wall, ceiling ("up") or floor mode,
 * and returns either the JSON string or a ParamEdit that also carries a new core-thickness
 * parameter. Row edits, selection, reference changes and resizes all funnel into Redraw, which
 * re-collects rows through Collect, shows the first error in the status line and rebuilds the
 * Canvas. The _filling flag mutes those redraws while the constructor fills the grid. On OK,
 * Collect must pass, a changed core thickness becomes a parameter value, and each unlocked row's
 * material name is resolved to a project material id before serialising.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using GalvoFen.Coord;
using GalvoFen.Types;

namespace GalvoFen.Evnovik
{
    /// <summary>Hộp thoại cấu tạo theo lớp (DataGrid + hình xem trước trên Canvas). Tường: dòng đầu là lớp phía
    /// NGOÀI, dòng cuối là phía trong. Sàn/trần: dòng trên là lớp trên, mặt tham chiếu chọn ở CbRef.
    /// Dòng lõi kết cấu là thân của thư viện: không xoá, không di chuyển; bề dày lõi sửa ở bảng khi lõi có
    /// tham số bề dày.</summary>
    public partial class LayersWIN : Window
    {
        /// <summary>Kết quả: cấu tạo lớp dạng JSON.
        ///  CoreKey/CoreValue: tham số và giá trị mới khi bề dày lõi được sửa.</summary>
        public string? Result { get; private set; }
        public string? CoreKey { get; private set; }
        public double CoreValue { get; private set; }

        /// <summary>
        /// True only for non-wall templates whose BodyUp is set; it switches to ceiling wording,
        /// uses a 9 mm placeholder core in the preview, and puts the level label below the
        /// reference line instead of above it.
        /// </summary>
        private bool _up;
        private readonly bool _wall;
        /// <summary>
        /// Core thickness computed from the family when the dialog opened, or null when it could
        /// not be computed; it is the fallback for the preview and the "old" value OK compares
        /// against.
        /// </summary>
        private readonly double? _coreMm;
        /// <summary>
        /// Set while the constructor fills the grid and the reference combo, so row Changed,
        /// selection and CbRef events do not redraw before the window is loaded.
        /// </summary>
        private bool _filling;
        private EvnovikFamily? _fam;
        private IReadOnlyDictionary<string, object>? _values;
        /// <summary>
        /// True only when the caller asked for core editing and a core thickness is known; then the
        /// core row exposes its thickness in the editable Thick cell.
        /// </summary>
        private bool _coreEdit;
        /// <summary>
        /// Number of project materials at the head of _mats after LoadProjectMatsAsync; the
        /// material drop-down puts a separator at this index, and stays without one while it is 0.
        /// </summary>
        private int _projectN;

        /// <summary>
        /// Built once from EvnovikLayerSet.Functions; Label is what the grid shows through
        /// Opt.ToString.
        /// </summary>
        public static IReadOnlyList<Opt> FnOptions { get; } = EvnovikLayerSet.Functions
            .Select(f => new Opt { Value = f.Id, Label = f.Name }).ToList();

        /// <summary>
        /// Suggested floor materials; the constructor adds exactly one of these three lists to
        /// _mats, chosen by wall, ceiling or floor mode.
        /// </summary>
        private static readonly string[] Common = { "Gạch ceramic", "Gạch granite", "Đá granite tự nhiên", "Gỗ công nghiệp", "Vữa xi măng M75", "Vữa xi măng M50", "Vữa tạo dốc", "Bê tông lót M100", "Màng chống thấm", "Sơn chống thấm", "Vữa trát trần", "Sơn nước", "Thạch cao", "Tấm cách nhiệt XPS" };
        private static readonly string[] CommonCeil = { "Tấm thạch cao", "Tấm thạch cao chống ẩm", "Bả matit", "Sơn lót kháng kiềm", "Sơn phủ nội thất", "Sơn nước trong nhà", "Vữa trát trần", "Khung xương trần chìm", "Khung xương trần nổi", "Bông thủy tinh", "Tấm cách nhiệt XPS", "Tấm nhôm", "Tấm PVC", "Gỗ ốp trần" };
        private static readonly string[] CommonWall = { "Vữa trát xi măng M75", "Vữa trát xi măng M50", "Bả matit", "Sơn nước ngoài trời", "Sơn nước trong nhà", "Sơn chống thấm", "Gạch ốp ceramic", "Đá ốp granite", "Tấm ốp nhôm", "Màng chống thấm", "Tấm cách nhiệt XPS", "Bông khoáng", "Tấm thạch cao", "Gỗ ốp tường" };

        /// <summary>
        /// Fill colour per layer function id; both previews fall back to the "finish" colour for
        /// any id not listed here.
        /// </summary>
        private static readonly Dictionary<string, Color> FnColor = new Dictionary<string, Color>
        {
            ["finish"] = Color.FromRgb(226, 220, 207),
            ["substrate"] = Color.FromRgb(201, 192, 174),
            ["membrane"] = Color.FromRgb(63, 111, 143),
            ["thermal"] = Color.FromRgb(239, 223, 140),
            ["coat"] = Color.FromRgb(243, 241, 236),
            ["frame"] = Color.FromRgb(158, 167, 173),
        };
        /// <summary>
        /// Shared brushes are frozen so every redraw can reuse them.
        /// </summary>
        private static readonly Brush CoreBrush = Freeze(new SolidColorBrush(Color.FromRgb(185, 181, 173)));
        private static readonly Brush EdgeBrush = Freeze(new SolidColorBrush(Color.FromRgb(55, 71, 79)));
        private static readonly Brush LevelBrush = Freeze(new SolidColorBrush(Color.FromRgb(198, 40, 40)));
        private static readonly Brush SelBrush = Freeze(new SolidColorBrush(Color.FromRgb(30, 136, 229)));

        public sealed class Opt
        {
            public string Value { get; init; } = "";
            public string Label { get; init; } = "";
            public override string ToString() => Label;
        }

        /// <summary>
        /// Reference-surface choices for CbRef; floor and ceiling templates replace them with their
        /// own options in the constructor.
        /// </summary>
        private List<Opt> _refOptions = EvnovikLayerSet.Refs.Select(f => new Opt { Value = f.Id, Label = f.Name }).ToList();
        private string _coreName = "Lõi kết cấu";
        private string _offName = "Dời mặt trên";
        private readonly ObservableCollection<LayerRow> _rows = new ObservableCollection<LayerRow>();
        /// <summary>
        /// Material suggestions as name/id pairs, unique by name ignoring case; id is empty for
        /// built-in names that are not project materials yet.
        /// </summary>
        private readonly List<(string Name, string Id)> _mats = new List<(string Name, string Id)>();

        private LayersWIN(string title, EvnovikLayerSet set, double? coreMm, string coreMat, IEnumerable<string> used,
            bool wall = false, bool coreLocked = false, bool coreEdit = false) : this(title, set, coreMm, coreMat, used, wall, coreLocked, coreEdit, null) { }

        private LayersWIN(string title, EvnovikLayerSet set, double? coreMm, string coreMat, IEnumerable<string> used,
            bool wall, bool coreLocked, bool coreEdit, EvnovikTemplate? tpl)
        {
            InitializeComponent();
            _coreMm = coreMm;
            // Core editing needs a known thickness, otherwise there is no value to show or
            // compare.
            _coreEdit = coreEdit && coreMm.HasValue;
            _wall = wall;
            _up = !wall && (tpl?.BodyUp ?? false);
            // For floor and ceiling templates the reference options and the core and offset labels
            // come from the template; walls keep the defaults.
            if (tpl != null && !wall) { _refOptions = EvnovikLayerSet.RefsFor(tpl).Select(f => new Opt { Value = f.Id, Label = f.Name }).ToList(); _coreName = tpl.LayerCoreName; _offName = tpl.OffsetName; }
            TxtTitle.Text = title;
            // Mode setup runs before filling so headers, tooltips and note text already carry wall
            // or ceiling wording.
            if (wall) WallMode(); else if (_up) UpMode();

            _filling = true;
            CbRef.ItemsSource = _refOptions;
            // If the stored Ref is not among the options, the first option is selected, or "top"
            // when the list is empty.
            CbRef.SelectedValue = _refOptions.Any(o => o.Value == set.Ref) ? set.Ref : (_refOptions.FirstOrDefault()?.Value ?? "top");
            // Resolve a stored material reference to an id and a display name; an unknown
            // reference gives an empty id and whatever name ProjectMats.NameOf returns.
            static string MatIdOf(string j) => ProjectMats.Find(j)?.Id ?? "";
            static string MatName(string k) => ProjectMats.Find(k)?.Name ?? ProjectMats.NameOf(k);
            // The core row shows its material unless coreLocked blanks and locks it, shows the
            // thickness text or "?" when unknown, and fills Thick only when core editing is on;
            // other rows copy function, material, Mm-formatted thickness and Var.
            foreach (var l in set.Rows)
                _rows.Add(l.Core
                    ? new LayerRow { Core = true, Mat = coreLocked ? "" : MatName(l.Mat), MatId = coreLocked ? "" : MatIdOf(l.Mat), MatLocked = coreLocked, CoreMat = coreMat.Length > 0 ? coreMat : "Theo Vật liệu kết cấu", CoreThick = coreMm.HasValue ? Mm(coreMm.Value) : "?", CoreEdit = _coreEdit, Thick = _coreEdit ? Mm(coreMm!.Value) : "", CoreName = _coreName }
                    : new LayerRow { Fn = l.Fn, Mat = MatName(l.Mat), MatId = MatIdOf(l.Mat), Thick = Mm(l.T), Var = l.Var });
            // InsertAt and BtnDelete_Click keep this subscription in step for rows added or
            // removed later.
            foreach (var r in _rows) r.Changed += OnRowChanged;
            Renumber();
            GridLayers.ItemsSource = _rows;
            _filling = false;

            // Built-in suggestions go in first; LoadProjectMatsAsync later reorders _mats so
            // project materials come ahead of them.
            foreach (var m in wall ? CommonWall : _up ? CommonCeil : Common) AddMat(m);
            // Drawing waits for Loaded because the Canvas has no size before that; project
            // materials then load without delaying the first draw.
            Loaded += async (_, _) => {
                Redraw();
                UpdateButtons();
                await LoadProjectMatsAsync();
            };
        }

        // ====== Edit ==========================================
        public static (bool Ok, object? New) Edit(Window? owner, EvnovikFamily fam,
            IReadOnlyDictionary<string, object> values, object? cur)
        {
            // cur is whatever the parameter currently holds; Parse turns it into a layer set.
            var set = EvnovikLayerSet.Parse(cur);
            // Any exception while computing the core thickness counts as unknown, which shows "?"
            // and a placeholder size in the preview.
            double? core; try { core = fam.CoreThicknessMm(values); } catch { core = null; }
            bool coreLocked = false; string coreMat = "";
            var used = new List<string>();
            // For floor and ceiling templates the stored Ref is normalised through the template
            // before the dialog selects it.
            if (fam.Template != null && !fam.Template.WallLayers) set.Ref = EvnovikLayerSet.RefFor(fam.Template, set.Ref);
            // Core editing is requested only when the family has a core parameter key; the
            // constructor also requires a known thickness.
            var w = new LayersWIN(("Cấu tạo lớp: " + fam.Row.Name), set, core, coreMat, used, wall: fam.Template?.WallLayers == true, coreLocked: coreLocked, coreEdit: fam.CoreParamKey != null, tpl: fam.Template)
            {
                _fam = fam, _values = values
            };
            var issue = fam.CoreIssue;
            // A family core issue is appended to whatever note the mode set, so it does not
            // replace the mode explanation.
            if (!string.IsNullOrEmpty(issue)) w.TxtNote.Text = (w.TxtNote.Text + " Lưu ý: " + issue + ".").Trim();
            // The owner is set only when the owner window is visible; otherwise the dialog centres
            // on screen.
            if (owner != null && owner.IsVisible) w.Owner = owner; else w.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            // Cancel, Escape or closing the window give (false, null).
            if (w.ShowDialog() != true) return (false, null);
            // When the core thickness changed, the result bundles the layer JSON with the one
            // parameter value to write; otherwise it is just the JSON string.
            if (w.CoreKey != null)
                return (true, new GalvoFen.Types.ParamEdit(w.Result ?? "", new Dictionary<string, object?>(StringComparer.Ordinal) { [w.CoreKey] = w.CoreValue }));
            return (true, w.Result ?? "");
        }

        // ====== số ==============================================
        private static readonly CultureInfo Vn = CultureInfo.GetCultureInfo("vi-VN");
        /// <summary>
        /// Rounds to 3 decimals and prints with vi-VN formatting, so 12.5 becomes "12,5" and 10.0
        /// becomes "10".
        /// </summary>
        private static string Mm(double v) => Math.Round(v, 3).ToString("0.###", Vn);
        /// <summary>
        /// Walls have no reference choice (Collect fixes Ref to "core"), so the combo is hidden and
        /// the total spans its columns; the variable column hides and insert and move wording
        /// becomes outside and inside.
        /// </summary>
        private void WallMode()
        {
            LblRef.Visibility = Visibility.Collapsed;
            CbRef.Visibility = Visibility.Collapsed;
            Grid.SetColumn(TxtTotal, 0); Grid.SetColumnSpan(TxtTotal, 3);
            TxtTotal.Margin = new Thickness(0);
            ColVar.Visibility = Visibility.Collapsed;
            MiInsAbove.Header = "Chèn lớp phía ngoài (Insert)"; MiInsBelow.Header = "Chèn lớp phía trong";
            MiUp.Header = "Ra phía ngoài (Ctrl+Mũi tên lên)"; MiDown.Header = "Vào phía trong (Ctrl+Mũi tên xuống)";
            BtnInsert.ToolTip = "Chèn 1 lớp phía ngoài dòng đang chọn (Insert)";
            BtnUp.ToolTip = "Đưa lớp đang chọn ra phía ngoài 1 dòng (Ctrl+Mũi tên lên); qua được lõi kết cấu";
            BtnDown.ToolTip = "Đưa lớp đang chọn vào phía trong 1 dòng (Ctrl+Mũi tên xuống); qua được lõi kết cấu";
            CnvPreview.ToolTip = "Mặt cắt ngang tường: phía ngoài bên trái, phía trong bên phải (bề dày theo tỉ lệ, lớp mỏng vẽ dày hơn để thấy)";
            TxtNote.Text = "Dòng đầu là phía ngoài (như Revit: bên trái khi vẽ từ đầu A tới đầu B, tường lật thì bên phải), dòng cuối là phía trong. Lõi kết cấu là thân của thư viện: bề dày, vật liệu lõi sửa ở bảng này; Bề dày tường của loại là tổng các lớp. Thể tích bê tông, ván khuôn, nối giao tính theo lõi; lớp ngoài lõi có diện tích, thể tích riêng ở Properties và bảng thống kê.";
        }
        /// <summary>
        /// Ceiling mode keeps the reference combo but hides the variable column; tooltips and the
        /// note use the template's core name.
        /// </summary>
        private void UpMode()
        {
            ColVar.Visibility = Visibility.Collapsed;
            var c = _coreName.ToLowerInvariant();
            BtnUp.ToolTip = "Đưa lớp đang chọn lên trên 1 dòng (Ctrl+Mũi tên lên); qua được " + c;
            BtnDown.ToolTip = "Đưa lớp đang chọn xuống dưới 1 dòng (Ctrl+Mũi tên xuống); qua được " + c;
            TxtNote.Text = "Dòng " + _coreName + " là thân của thư viện: bề dày, vật liệu sửa ở bảng này; Bề dày của loại là tổng các lớp. " +
                "Lớp dưới " + c + " (bả, sơn lót, sơn phủ) và trên " + c + " (khung xương, cách nhiệt) có diện tích riêng ở Properties và bảng thống kê. " +
                "Lớp Sơn bả, Khung xương để 0 mm thì chỉ tính diện tích, không vẽ khối.";
        }

        // Vật liệu dự án lên trước, mẫu phổ biến xuống sau, bỏ trùng.
        private void AddMat(string name, string id = "")
        {
            // Names are trimmed and duplicates ignored case-insensitively, so the first entry
            // wins; a project material added first keeps its id even when a suggestion has the
            // same name. Empty names are dropped.
            var m = (name ?? "").Trim();
            if (m.Length > 0 && !_mats.Any(x => string.Equals(x.Name, m, StringComparison.OrdinalIgnoreCase))) _mats.Add((m, id ?? ""));
        }

        /// <summary>
        /// Rebuilds _mats with project materials first, then the earlier suggestions minus any name
        /// already present; e.g. suggestions [X, Y] and project [Y, Z] give [Y, Z, X], _projectN =
        /// 2, and Y keeps its project id.
        /// </summary>
        private async Task LoadProjectMatsAsync()
        {
            try
            {
                var (mats, _) = await ProjectMats.LoadAsync();
                var built = _mats.ToList();
                _mats.Clear();
                foreach (var x in mats) AddMat(x.Name, x.Id);
                _projectN = _mats.Count;
                foreach (var x in built) AddMat(x.Name, x.Id);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// No is the 1-based row position; it must be refreshed after every insert, delete or move
        /// because error messages and picker titles quote it.
        /// </summary>
        private void Renumber() { for (int i = 0; i < _rows.Count; i++) _rows[i].No = i + 1; }
        /// <summary>
        /// A cell edit redraws the preview and its total, except while the constructor is filling
        /// rows.
        /// </summary>
        private void OnRowChanged() { if (_filling) return; Redraw(); }

        private LayerRow? Cur => GridLayers.SelectedItem as LayerRow;
        /// <summary>
        /// The preview highlights the selected layer, so selection changes redraw, except while
        /// filling.
        /// </summary>
        private void GridLayers_SelectionChanged(object sender, SelectionChangedEventArgs e) { UpdateButtons(); if (!_filling) Redraw(); }
        // Focus vào một ô của dòng khác thì chọn luôn dòng đó.
        private void GridLayers_PreviewGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // Walks up the visual tree from the newly focused element to its DataGridRow, so
            // typing in a cell also makes that row current for the buttons and the highlight.
            DependencyObject? v = e.NewFocus as DependencyObject;
            while (v != null && v is not DataGridRow) v = VisualTreeHelper.GetParent(v);
            if (v is DataGridRow gr && gr.Item is LayerRow lr && !ReferenceEquals(GridLayers.SelectedItem, lr)) GridLayers.SelectedItem = lr;
        }

        private void UpdateButtons()
        {
            // Delete and move work only on a selected non-core row; up needs a row above and down
            // a row below. The core cannot move, but other layers can move past it.
            var r = Cur;
            int i = r is null ? -1 : _rows.IndexOf(r);
            bool ok = r is { Core: false };
            BtnDelete.IsEnabled = ok;
            BtnUp.IsEnabled = ok && i > 0;
            BtnDown.IsEnabled = ok && i >= 0 && i < _rows.Count - 1;
            foreach (var c in new Control[] { BtnDelete, BtnUp, BtnDown }) c.Opacity = c.IsEnabled ? 1.0 : 0.45;  // dễ thấy cái nào bấm được
        }
        private void Menu_Opened(object sender, RoutedEventArgs e)
        {
            // Same rules as UpdateButtons, plus the material item is enabled for any selected row
            // whose material is not locked, the core included.
            var r = Cur;
            int i = r is null ? -1 : _rows.IndexOf(r);
            bool ok = r is { Core: false };
            MiDel.IsEnabled = ok;
            MiMat.IsEnabled = r is { MatLocked: false };
            MiUp.IsEnabled = ok && i > 0;
            MiDown.IsEnabled = ok && i >= 0 && i < _rows.Count - 1;
        }

        private void InsertAt(int at)
        {
            // Clamps into 0..Count so callers can pass Count to append.
            at = Math.Max(0, Math.Min(_rows.Count, at));
            // New rows start as a 10 mm finish layer with no material.
            var row = new LayerRow { Fn = "finish", Mat = "", Thick = "10" };
            row.Changed += OnRowChanged;
            _rows.Insert(at, row);
            Renumber();
            GridLayers.SelectedItem = row;
            GridLayers.ScrollIntoView(row);
            Redraw();
            UpdateButtons();
            // Focus is deferred to Background priority so the new row's cells exist before
            // FocusMat searches them for a TextBox.
            Dispatcher.BeginInvoke(new Action(() => FocusMat(row)), System.Windows.Threading.DispatcherPriority.Background);
        }
        /// <summary>
        /// Inserts above the current row, or at the top when nothing is selected.
        /// </summary>
        private void BtnInsert_Click(object? sender, RoutedEventArgs e) { var c = Cur; InsertAt(c is not null ? _rows.IndexOf(c) : 0); }
        /// <summary>
        /// Inserts after the current row, or appends when nothing is selected.
        /// </summary>
        private void MiInsBelow_Click(object? sender, RoutedEventArgs e) { var c = Cur; InsertAt(c is not null ? _rows.IndexOf(c) + 1 : _rows.Count); }
        private void BtnDelete_Click(object? sender, RoutedEventArgs e)
        {
            var r = Cur;
            // The core row and an empty selection only report the message.
            if (r is null || r.Core) { Status(_coreName + " là thân của thư viện, không xoá được."); return; }
            int i = _rows.IndexOf(r);
            // Unsubscribing keeps the removed row from triggering redraws.
            r.Changed -= OnRowChanged;
            _rows.Remove(r);
            Renumber();
            // Selects the row now at the same index, or the new last row when the last row was
            // deleted.
            if (_rows.Count > 0) GridLayers.SelectedItem = _rows[Math.Min(i, _rows.Count - 1)];
            Redraw();
            UpdateButtons();
        }
        /// <summary>
        /// d is -1 or +1; targets outside the list are ignored. Swapping with the core row moves a
        /// layer from one side of the core to the other.
        /// </summary>
        private void Move(int d)
        {
            var r = Cur;
            if (r is null || r.Core) return;
            int i = _rows.IndexOf(r), j = i + d;
            if (j < 0 || j >= _rows.Count) return;
            _rows.Move(i, j);
            Renumber();
            GridLayers.SelectedItem = r;
            GridLayers.ScrollIntoView(r);
            Redraw();
            UpdateButtons();
        }
        private void BtnUp_Click(object? sender, RoutedEventArgs e) => Move(-1);
        private void BtnDown_Click(object? sender, RoutedEventArgs e) => Move(+1);
        private void MiMat_Click(object? sender, RoutedEventArgs e) { var r = Cur; if (r is { MatLocked: false }) FocusMat(r); }
        private void FocusMat(LayerRow r)
        {
            // UpdateLayout makes sure row containers exist; the material TextBox is looked for in
            // column 2, and the method returns quietly if none is found.
            GridLayers.UpdateLayout();
            var col = GridLayers.Columns.Count > 2 ? GridLayers.Columns[2] : null;        // 0=No,1=Ký hiệu,2=Vật liệu
            var cell = col?.GetCellContent(r);
            var tb = cell != null ? FindChild<TextBox>(cell) : null;
            if (tb is null) return;
            tb.Focus(); tb.SelectAll();
        }
        /// <summary>
        /// Depth-first search that returns the first T in child order, or null when the subtree has
        /// none.
        /// </summary>
        private static T? FindChild<T>(DependencyObject d) where T : DependencyObject
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(d); i++)
            {
                var c = VisualTreeHelper.GetChild(d, i);
                if (c is T t) return t;
                var deep = FindChild<T>(c);
                if (deep is not null) return deep;
            }
            return null;
        }

        private void BtnMatPick_Click(object? sender, RoutedEventArgs e)
        {
            // Builds a fresh drop-down each time from _mats: project materials, a separator at
            // _projectN, then built-in names.
            if (sender is not FrameworkElement b || b.DataContext is not LayerRow r) return;
            GridLayers.SelectedItem = r;
            var menu = new ContextMenu { PlacementTarget = b, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
            if (TryFindResource("BeltarixContextMenu") is Style st) menu.Style = st;
            for (int i = 0; i < _mats.Count; i++)
            {
                if (i == _projectN && _projectN > 0) menu.Items.Add(new Separator());
                var (name, id) = _mats[i];
                // Checks an item by id when both sides have one, otherwise by case-insensitive
                // match with the row's trimmed name.
                bool sel = id.Length > 0 && r.MatId.Length > 0 ? id == r.MatId : string.Equals(name, (r.Mat ?? "").Trim(), StringComparison.OrdinalIgnoreCase);
                var it = new MenuItem { Header = name, IsChecked = sel, ToolTip = id.Length == 0 ? "Chưa có trong vật liệu dự án: OK thì thêm vào" : null };
                // Picking sets both name and id; a built-in name has an empty id, which OK later
                // resolves or adds to the project.
                it.Click += (_, _) => { r.Mat = name; r.MatId = id; };
                menu.Items.Add(it);
            }
            // An empty list still shows a disabled placeholder so the menu is not blank.
            if (menu.Items.Count == 0) menu.Items.Add(new MenuItem { Header = "Chưa có vật liệu", IsEnabled = false });
            menu.Items.Add(new Separator());
            var more = new MenuItem { Header = "Chọn trong bảng vật liệu..." };
            more.Click += (_, _) => {
                var title = r.Core ? _coreName : ("Lớp " + r.No);
                // Passes the id only while its project name still matches the row's text;
                // otherwise the typed name, so a renamed row is looked up by its new name.
                var cur = r.MatId.Length > 0 && MatJs.Norm(ProjectMats.NameOf(r.MatId)) == MatJs.Norm(r.Mat) ? r.MatId : r.Mat;
                // Only suggestions without an id are offered as extras; the core asks for
                // structural materials and layers are filtered by their function.
                var id2 = MatPickWIN.Pick(this, "Vật liệu: " + title, cur, _mats.Where(x => x.Id.Length == 0).Select(x => x.Name), r.Core ? MatUse.Structure : MatUse.Layer, r.Core ? null : r.Fn);
                if (id2 != null) { r.MatId = id2; r.Mat = ProjectMats.NameOf(id2); }
            };
            menu.Items.Add(more);
            // Only the core row can be cleared to no material.
            if (r.Core)
            {
                var none = new MenuItem { Header = "Không gán", IsEnabled = r.Mat.Length > 0 };
                none.Click += (_, _) => { r.Mat = ""; r.MatId = ""; };
                menu.Items.Add(none);
            }
            menu.IsOpen = true;
        }
        private void CbRef_SelectionChanged(object sender, SelectionChangedEventArgs e) { if (!_filling) Redraw(); }

        /// <summary>Bề dày đã nhập của một dòng (mm): ô trống là 0, không phải số thì null.</summary>
        private static double? ThickOf(LayerRow r)
        {
            var s = (r.Thick ?? "").Trim();
            if (s.Length == 0) return 0;
            // NaN and infinities are rejected along with text CoordText.TryNum cannot parse.
            if (!CoordText.TryNum(s, out var v) || !double.IsFinite(v)) return null;
            return v;
        }

        /// <summary>Gom các dòng trong bảng thành bộ lớp; lỗi đầu tiên trả về ở err.</summary>
        private EvnovikLayerSet Collect(out string? err)
        {
            err = null;
            var set = new EvnovikLayerSet();
            // Walls always measure from the core; otherwise "core" and "bottom" are kept as picked
            // and anything else becomes the first option's value, or "top".
            if (_wall) set.Ref = "core";
            else
            {
                var sv = CbRef.SelectedValue as string;
                set.Ref = sv == "core" || sv == "bottom" ? sv : (_refOptions.FirstOrDefault()?.Value ?? "top");
            }
            foreach (var r in _rows)
            {
                if (r.Core)
                {
                    // The core layer carries no thickness in the set; its thickness lives in the
                    // family parameter.
                    set.Rows.Add(new EvnovikLayer { Core = true, Fn = "", Mat = r.MatLocked ? "" : (r.Mat ?? "").Trim() });
                    // err ??= keeps only the first message, so the status line points at the
                    // topmost bad row.
                    if (r.CoreEdit && !(ThickOf(r) is double v && v > 0))
                        err ??= _coreName + ": bề dày phải là số lớn hơn 0 (mm).";
                }
                else
                {
                    var t = ThickOf(r);
                    if (t == null)
                    {
                        err ??= "Lớp " + r.No + ": bề dày phải là số (mm).";
                        // A bad thickness counts as 0 so the preview can still draw the rest.
                        t = 0;
                    }
                    // Var is kept only for floors, matching the column hidden in wall and ceiling
                    // mode.
                    set.Rows.Add(new EvnovikLayer { Fn = r.Fn, Mat = (r.Mat ?? "").Trim(), T = t.Value, Var = r.Var && !_wall && !_up });
                }
            }
            // Set-level validation is reported only when no row error was found.
            err ??= set.Validate();
            return set;
        }

        /// <summary>Bề dày lõi đang nhập (dòng lõi có nút sửa), không hợp lệ thì giá trị cũ.</summary>
        private double? CoreNowMm()
        {
            // Lets the preview and total follow the thickness being typed: opened at 200 with 250
            // typed gives 250, while 0 or non-numeric text falls back to 200.
            var c = _rows.FirstOrDefault(x => x.Core);
            if (c is { CoreEdit: true } && ThickOf(c) is double v and > 0) return v;
            return _coreMm;
        }

        // Brush tạo lúc chạy thì Freeze.
        private static Brush Freeze(SolidColorBrush b) { b.Freeze(); return b; }

        private void CnvPreview_SizeChanged(object sender, SizeChangedEventArgs e) => Redraw();
        /// <summary>Sàn/trần: khung lớp bên trái, tên + mm bên phải, đường cao độ tầng ở mặt tham chiếu.</summary>
        private void Redraw()
        {
            // Skips drawing before load while the canvas has no width.
            if (!IsLoaded && CnvPreview.ActualWidth <= 0) return;
            if (_wall) { RedrawWall(); return; }       // tường/tấm: mặt cắt ngang, phía ngoài bên trái
            var set = Collect(out var err);
            var coreMm = CoreNowMm();
            // An unknown core draws with a placeholder of 9 mm for ceilings or 120 mm for floors
            // so the stack still has a body.
            var rows = set.Rows.Select(r => (r, val: r.Core ? (double)(coreMm ?? (_up ? 9 : 120)) : r.T)).ToList();
            double total = rows.Sum(x => x.val);
            string side = _up ? "tấm" : "lõi";
            // The total uses the set's AboveMm and BelowMm plus the real core only, so an unknown
            // core adds 0 and shows "?".
            TxtTotal.Text = $"Tổng bề dày {Mm(set.AboveMm + set.BelowMm + (coreMm ?? 0))} mm ({side} {(coreMm.HasValue ? Mm(coreMm.Value) : "?")} mm, trên {side} {Mm(set.AboveMm)} mm, dưới {side} {Mm(set.BelowMm)} mm)";
            Status(err ?? "", err != null);

            var c = CnvPreview;
            c.Children.Clear();
            double w = c.ActualWidth, h = c.ActualHeight;
            // A canvas under 40 px either way keeps only the cleared canvas and the texts.
            if (w < 40 || h < 40) return;
            // Vẽ vừa khung theo chiều cao; tỉ lệ chỉ để đọc cấu tạo.
            double pad = 34;
            double boxH = h - 60;
            // k is pixels per mm; a 300 px box and a 150 mm stack give 2 px/mm.
            double k = total > 1e-9 ? boxH / total : 1;
            // Mỗi lớp tối thiểu 4 px để thấy; vượt khung thì co tỉ lệ lại.
            for (int guard = 0; guard < 4; guard++)
            {
                double need = rows.Sum(x => Math.Max(4, x.val * k));
                if (need <= boxH + 1e-6) break;
                k *= boxH / need;
            }

            double layerX = 14;                                  // layer box ở bên trái
            double txtX = layerX + 80 + 14, txtW = Math.Max(20, w - layerX - 80 - 20);   // text ở bên phải
            double y = pad;
            // Top and bottom y of the core row; both stay at pad when there is no core row.
            double outerY = pad, innerY = pad;                   // đỉnh và đáy của lớp lõi
            var labels = new List<(TextBlock tb, double ay)>();
            for (int i = 0; i < rows.Count; i++)
            {
                var (r, val) = rows[i];
                double hh = Math.Max(4, val * k);
                // Non-core layers get a new frozen brush of their function colour.
                var fill = r.Core ? CoreBrush : Freeze(new SolidColorBrush(FnColor.TryGetValue(r.Fn, out var col) ? col : FnColor["finish"]));
                // Preview rows match grid rows by index because Collect emits one layer per row in
                // order.
                bool sel = _rows.Count > i && ReferenceEquals(_rows[i], Cur);
                var box = new Rectangle { Width = 80, Height = hh, Fill = fill, Stroke = sel ? SelBrush : EdgeBrush, StrokeThickness = sel ? 2 : 0.8 };
                Canvas.SetLeft(box, layerX); Canvas.SetTop(box, y);
                c.Children.Add(box);
                // Tên + mm trên một dòng, quá dài thì ellipsis
                string name = r.Core ? _coreName + (r.Mat.Length > 0 ? ": " + r.Mat : "")
                                     : EvnovikLayerSet.FnText(r.Fn) + (r.Mat.Length > 0 ? ": " + r.Mat : "");
                var tb = new TextBlock { Text = $"{name}  {Mm(val)} mm", FontSize = 11, Foreground = sel ? SelBrush : EdgeBrush, TextTrimming = TextTrimming.CharacterEllipsis, Width = txtW };
                // Each label is anchored at its layer's vertical centre for the leader line.
                labels.Add((tb, y + hh / 2));
                if (r.Core) outerY = y;
                y += hh;
                if (r.Core) innerY = y;
            }
            // Nhãn bám tâm lớp, giãn dọc để không đè nhau
            var ys = labels.Select(p => p.ay - 8).ToList();
            // Labels are pushed down to keep 15 px spacing; e.g. centres 40, 42, 44 give tops 32,
            // 47, 62. If the last would pass h - 18 it is pinned there and earlier labels are
            // pushed up.
            for (int i = 1; i < ys.Count; i++) ys[i] = Math.Max(ys[i], ys[i - 1] + 15);
            if (ys.Count > 0 && ys[^1] > h - 18) { ys[^1] = h - 18; for (int i = ys.Count - 2; i >= 0; i--) ys[i] = Math.Min(ys[i], ys[i + 1] - 15); }
            for (int i = 0; i < labels.Count; i++)
            {
                var (tb, ay) = labels[i];
                double tx = txtX;
                Canvas.SetLeft(tb, tx); Canvas.SetTop(tb, ys[i]);
                c.Children.Add(tb);
                // Leader line from the box's right edge to the label's middle.
                c.Children.Add(new Line { X1 = layerX + 80, Y1 = ay, X2 = tx - 2, Y2 = ys[i] + 8, Stroke = EdgeBrush, StrokeThickness = 0.6 });
            }
            // Đường cao độ tầng ở mặt tham chiếu chọn trong CbRef, mặc định mặt trên
            double lineY = set.Ref == "bottom" ? y : (set.Ref == "core" ? _up ? innerY : outerY : pad);
            var lvl = new Line { X1 = 4, X2 = layerX + 86, Y1 = lineY, Y2 = lineY, Stroke = LevelBrush, StrokeThickness = 1.2, StrokeDashArray = new DoubleCollection { 6, 3 } };
            c.Children.Add(lvl);
            var nm = new TextBlock { Text = "Cao độ tầng (+ " + _offName + ")", FontSize = 11, Foreground = LevelBrush };
            // Ceiling labels sit below the line and floor labels above it, clamped inside the
            // canvas.
            Canvas.SetLeft(nm, 4); Canvas.SetTop(nm, _up ? Math.Min(h - 16, lineY + 3) : Math.Max(2, lineY - 18));
            c.Children.Add(nm);
        }

        /// <summary>Tường/tấm: mặt cắt ngang theo bề dày, phía ngoài bên trái. Lớp được đánh số trên dải,
        /// danh sách tên + mm ở dưới.</summary>
        private void RedrawWall()
        {
            var set = Collect(out var err);
            var coreMm = CoreNowMm();
            // An unknown core draws as 200 mm so the strip has a body; the total text still adds 0
            // for it.
            double core = coreMm ?? 200;
            var rows = set.Rows.Select(r => (r, val: r.Core ? core : r.T)).ToList();
            double total = rows.Sum(x => x.val);
            // In wall mode AboveMm is reported as outside and BelowMm as inside.
            TxtTotal.Text = $"Tổng bề dày {Mm(set.AboveMm + set.BelowMm + (coreMm ?? 0))} mm (lõi {(coreMm.HasValue ? Mm(coreMm.Value) : "?")} mm, phía ngoài {Mm(set.AboveMm)} mm, phía trong {Mm(set.BelowMm)} mm)";
            Status(err ?? "", err != null);
            var c = CnvPreview;
            c.Children.Clear();
            double w = c.ActualWidth, h = c.ActualHeight;
            // Walls need at least 60 px of height for the strip and the list below.
            if (w < 40 || h < 60) return;
            double pad = 12, mw = w - 2 * pad;
            double top = 2 * pad;
            // Strip height is 42% of the canvas height, clamped to 40..150 px; a 200 px canvas
            // gives 84 px.
            double th = Math.Max(40, Math.Min(150, h * 0.42));   // chiều cao dải theo khung
            // Horizontal px per mm across the padded width, with the same 4 px minimum and shrink
            // passes as the floor preview.
            double k = total > 1e-9 ? mw / total : 1;
            for (int guard = 0; guard < 4; guard++)
            {
                double need = rows.Sum(x => Math.Max(4, x.val * k));
                if (need <= mw + 1e-6) break;
                k *= mw / need;
            }
            // Nhãn phía ngoài bên trái, phía trong bên phải
            AddText("Phía ngoài", 4, 4, EdgeBrush); var tin = new TextBlock { Text = "Phía trong", FontSize = 11, Foreground = EdgeBrush }; tin.Measure(new(double.PositiveInfinity, double.PositiveInfinity)); Canvas.SetLeft(tin, Math.Max(4, w - tin.DesiredSize.Width - 4)); Canvas.SetTop(tin, 4); c.Children.Add(tin);
            // The numbered list starts 10 px below the strip; each entry takes 16 px.
            double x = pad, ly = top + th + 10;
            for (int i = 0; i < rows.Count; i++)
            {
                var (r, val) = rows[i];
                double ww = Math.Max(4, val * k);
                var fill = r.Core ? CoreBrush : Freeze(new SolidColorBrush(FnColor.TryGetValue(r.Fn, out var col) ? col : FnColor["finish"]));
                bool sel = _rows.Count > i && ReferenceEquals(_rows[i], Cur);
                var box = new Rectangle { Width = ww, Height = th, Fill = fill, Stroke = sel ? SelBrush : EdgeBrush, StrokeThickness = sel ? 2 : 0.8 };
                Canvas.SetLeft(box, x); Canvas.SetTop(box, top);
                c.Children.Add(box);
                // Numbers are drawn inside layers at least 12 px wide; the list below carries the
                // same number.
                if (ww >= 12) AddText((i + 1).ToString(Vn), x + ww / 2 - 4, top + th / 2 - 8, sel ? SelBrush : EdgeBrush);
                string nm = (i + 1).ToString(Vn) + ". " + (r.Core ? "Lõi kết cấu" + (r.Mat.Length > 0 ? ": " + r.Mat : "") : EvnovikLayerSet.FnText(r.Fn) + (r.Mat.Length > 0 ? ": " + r.Mat : "")) + "  " + Mm(val) + " mm";
                // Entries that would pass the canvas bottom are not drawn, while ly still
                // advances.
                if (ly + 16 <= h) AddText(nm, 6, ly, sel ? SelBrush : EdgeBrush, 11, Math.Max(20, w - 12)); ly += 16;
                x += ww;
            }

        }

        private void AddText(string t, double x, double y, Brush b, double size = 11, double w = 0)
        {
            var tb = new TextBlock { Text = t, FontSize = size, Foreground = b, TextTrimming = TextTrimming.CharacterEllipsis };
            // Width is set only when given, so trimming with an ellipsis applies; otherwise the
            // text sizes to its content.
            if (w > 0) tb.Width = w;
            Canvas.SetLeft(tb, x); Canvas.SetTop(tb, y);
            CnvPreview.Children.Add(tb);
        }
        private Brush? _statusBrush;
        private void Status(string text, bool err = false)
        {
            // Remembers the foreground from the XAML on first use, so error text turns red and
            // later normal messages revert.
            _statusBrush ??= TxtStatus.Foreground;
            TxtStatus.Text = text;
            TxtStatus.Foreground = err ? LevelBrush : _statusBrush;
        }

        private void BtnOk_Click(object? sender, RoutedEventArgs e)
        {
            // OK lấy chữ đang gõ trong ô đang focus
            if (System.Windows.Input.Keyboard.FocusedElement is TextBox fe) fe.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
            var set = Collect(out var err);
            // Any row or set error keeps the dialog open with the message in red.
            if (err != null) { Status(err, true); return; }
            CoreKey = null;
            var coreRow = _rows.FirstOrDefault(x => x.Core);
            // Asks the family for a parameter change only when core editing is on and the typed
            // thickness differs from the opening value by more than 1e-6 mm.
            if (_coreEdit && _fam != null && _values != null && coreRow != null && ThickOf(coreRow) is double v && _coreMm is double old && Math.Abs(v - old) > 1e-6)
            {
                var (key, cval, why) = _fam.CoreThicknessEdit(_values, v);
                // If the family gives a reason or no key, the reason is shown and the dialog stays
                // open.
                if (why != null || key == null) { Status(why ?? "Không đổi được bề dày lõi.", true); return; }
                CoreKey = key; CoreValue = cval;
            }
            // Rewrites each unlocked row's material as an id: an empty name stays empty; the
            // existing id is kept if that material still exists and its normalised name matches;
            // otherwise RefOf resolves or adds the name for structural (core) or layer use with
            // the row's function.
            for (int i = 0; i < _rows.Count && i < set.Rows.Count; i++)
            {
                var row = _rows[i];
                if (row.MatLocked) continue;
                var nm = (row.Mat ?? "").Trim();
                var id = nm.Length == 0 ? ""
                    : row.MatId.Length > 0 && ProjectMats.Get(row.MatId) != null && MatJs.Norm(ProjectMats.NameOf(row.MatId)) == MatJs.Norm(nm) ? row.MatId
                    : ProjectMats.RefOf(nm, row.Core ? MatUse.Structure : MatUse.Layer, row.Core ? null : row.Fn);
                // A name that cannot be turned into a project material stops OK, with the last
                // project-material error appended when there is one.
                if (id == null) { Status("Chưa thêm được vật liệu \"" + nm + "\" vào vật liệu dự án" + (ProjectMats.LastError is { Length: > 0 } ? ": " + ProjectMats.LastError : "."), true); return; }
                row.MatId = id;
                set.Rows[i].Mat = id;
            }
            // Marks the stored format as version 2 before serialising, since Mat now holds ids.
            set.V = 2;
            Result = set.ToJson();
            DialogResult = true;
        }

        private void BtnCancel_Click(object? sender, RoutedEventArgs e) => DialogResult = false;

        private void Window_PreviewKeyDown(object? sender, KeyEventArgs e)
        {
            // Escape always cancels; Enter confirms unless a TextBox has focus. All other
            // shortcuts are ignored while typing, so Delete and the arrow keys keep editing the
            // text.
            bool inText = System.Windows.Input.Keyboard.FocusedElement is TextBox;
            if (e.Key == Key.Escape) { e.Handled = true; DialogResult = false; return; }
            if (e.Key == Key.Enter && !inText) { e.Handled = true; BtnOk_Click(sender, e); return; }
            if (inText) return;
            bool ctrl = (System.Windows.Input.Keyboard.Modifiers & ModifierKeys.Control) != 0;
            if (e.Key == Key.Delete) { e.Handled = true; BtnDelete_Click(sender, e); return; }
            if (e.Key == Key.Insert) { e.Handled = true; BtnInsert_Click(sender, e); return; }
            if (e.Key == Key.F2) { e.Handled = true; var r = Cur; if (r is { MatLocked: false }) FocusMat(r); return; }
            if (ctrl && e.Key == Key.Up) { e.Handled = true; Move(-1); return; }
            if (ctrl && e.Key == Key.Down) { e.Handled = true; Move(1); }
        }
    }
}
