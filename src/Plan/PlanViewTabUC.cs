/*
 * Builds the Create group of the plan tab's ribbon from the command categories that have at least
 * one drawing command usable on the open view. BuildCreate is the entry point: it clears the
 * buttons and layout it made before, works out which tabs the usable categories fall into, and
 * then lays them out in one of two ways. In compact mode each category gets one button. Otherwise
 * a row of tab chips forms the header and a panel of big, stacked small and split cells shows the
 * selected tab. Tool commands register their button and its host border under their argument key,
 * and new buttons start enabled only when _ready is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace GalvoFen.Plan;

/// <summary>
/// Thanh tác vụ và khung xem của tab mặt bằng.
/// </summary>
public partial class PlanViewTabUC : UserControl, IEditorTabHeaderProvider, ILiveTab, IQuickAccessHost, ITabUndo, ITabViewCmds
{
    /// <summary>
    /// True when at least one category is usable; together with _shoreOn it decides whether the
    /// Create column and group are shown.
    /// </summary>
    private bool _createOn;
    private string? _createLast;
    private bool _createCompact;
    /// <summary>
    /// Widest measured tab width, or 0 when measuring was skipped or threw; compact layout is
    /// chosen only when this is above 0.
    /// </summary>
    private double _createNeed;
    private double _createDelta;
    /// <summary>
    /// Key of the tab whose panel is on screen; it is null in compact mode, where no tab is
    /// selected.
    /// </summary>
    private string? _createShown;
    private bool _placingHooked;
    private bool _fitPending;
    private bool _layoutHooked;
    private JsonElement _ctxLast;
    private bool _ctxHas;
    private bool _phaseBarSync;
    private bool _viewPhaseOn;
    private bool _viewPhaseHooked;
    private bool _sheetPhaseSynced;
    private Brush? _wakeBrush;
    private bool _sleepThumb;
    private readonly DispatcherTimer _closeCheck;
    private readonly DispatcherTimer _sizeSettle;
    private Size _pendingSize;
    private bool _sizedOnce;
    private bool _syncing;
    private WebView2? _viewer;
    private Window? _hostWindow;
    private LiveViewHost? _live;
    private const string NoticeShow = "Bấm vào đây để xem mặt bằng.";
    private LiveLoadingOverlay? _overlay;
    private const string NoticeThumb = "Bấm để làm việc trên khung này";
    private ImageSource? _thumb;
    private bool _entered;
    private bool _shoreOn;
    private GridLength _wDraw;
    private GridLength _wModify;
    private GridLength _wAnno;
    private GridLength _wMode;
    private Dictionary<string, Border> _shoreBorders;
    private string? _lastState;
    private bool _ready;
    private string? _frTy;
    private bool _canUndo;
    private bool _canRedo;
    private string? _lastStep;
    private string? _lastOff;
    private string? _lastDepth;
    private const string CustomScaleItem = "Tùy chỉnh...";
    private int _scale;
    private bool _dragSnap;

    private static bool PlanLike(PlanViewDef d) => !d.IsSectionLike;

    /// <summary>
    /// The second tooltip line for a tab chip; any tab key not listed gives an empty string.
    /// </summary>
    private static string CreateTabTip(string tab) => tab switch
    {
        "building" => "Cột, dầm, móng, sàn, tường, cửa đi, cửa sổ, lỗ mở, lưới trục.",
        "site" => "Thiết bị, lán trại, cây xanh, hàng rào, cổng, đường, điện nước, bảng LED, chữ 3D, người.",
        "retain" => "Cừ Larsen, tường cọc tròn, tường vây vẽ độc lập.",
        _ => "",
    };

    /// <summary>Lệnh dùng được trên bản vẽ đang mở (mặt bằng). Trang in không chỗ sửa hình học.</summary>
    private bool CreateUsable(CreateCmd c) => !Def.IsSheet && (c.When == null || c.When(Def));

    /// <summary>
    /// Categories that share a Tab value are merged into one tab; a category with a null Tab forms
    /// its own tab named by its Key.
    /// </summary>
    private static string TabOf(CreateCat c) => c.Tab ?? c.Key;

    /// <summary>Nút trên panel Create (bỏ lệnh quản lý <see cref="CreateCmd.Manage"/>).</summary>
    private static bool IsDrawCmd(CreateCmd c) => !c.Manage && (c.Cmd != null || c.Draw);

    /// <summary>
    /// A category that holds only manage commands, or only commands unusable on this view, is
    /// dropped entirely.
    /// </summary>
    private List<CreateCat> UsableCats() =>
        CreateCats.Where(c => c.Items.Any(i => IsDrawCmd(i) && CreateUsable(i))).ToList();

    private void BuildCreate()
    {
        try
        {
            EnsureBuildingGeo();
            CreateHost.Children.Clear();
            CreateHost.ColumnDefinitions.Clear();
            _createButtons.Clear();
            _createBtnCmd.Clear();
            _bldCells.Clear();
            // Dọn khóa lưới trục/cao độ cũ để khỏi trùng.
            _toolBorders.Remove("axis"); _toolBorders.Remove("level");
            _toolButtons.Remove("axis");  _toolButtons.Remove("level");
            var cats = UsableCats();
            var tabs = cats.Select(TabOf).Distinct().ToList();
            // Tab widths are measured only when there are two or more tabs, so with a single tab
            // _createNeed stays 0 and the tabbed layout is always used.
            _createOn = cats.Count > 0;
            _createNeed = 0;
            _createTabW.Clear();
            // Đo độ rộng từng tab.
            if (_createOn && tabs.Count >= 2) try
            {
                // If any measurement throws, the catch resets the widths and _createNeed to 0,
                // which also forces the tabbed layout.
                foreach (var tab in tabs) _createTabW[tab] = MeasureTab(cats, tabs, tab);
                _createNeed = _createTabW.Values.Max();
            }
            catch { _createNeed = 0; _createTabW.Clear(); }
            if (_createOn)
            {
                // Compact mode needs both the _createCompact flag and a measured width.
                if (_createCompact && _createNeed > 0) BuildCreateCompact(cats);
                else BuildCreateTabs(cats, tabs);
            }
            _wCreate = GridLength.Auto;
            // The column collapses to width 0 when nothing is usable or while _shoreOn is set.
            ColCreate.Width = _createOn && !_shoreOn ? _wCreate : new GridLength(0);
            GbCreate.Visibility = _createOn && !_shoreOn ? Visibility.Visible : Visibility.Collapsed;
            // Hooks and the fit run after the rebuild so that they act on the new buttons.
            HookPlacing();
            HookRibbonLayout();
            RefreshPlacing();
            FitCreateSoon();
        }
        catch { }
    }

    /// <summary>
    /// Category i goes into grid column i, and each button sits inside a rounded Border host.
    /// </summary>
    private void BuildCreateCompact(List<CreateCat> cats)
    {
        GbCreate.Header = "Create";
        _createShown = null;
        for (int i = 0; i < cats.Count; i++)
        {
            var c = cats[i];
            var due = c.Items.Where(CreateUsable).ToList();
            // due filters only on CreateUsable, so manage items count too. When exactly one
            // command is usable, the button takes that command's short label, tip and geometry.
            // Otherwise it shows the category's label and tip.
            var tab = due.Count == 1 ? due[0] : null;
            CreateHost.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var bt = new Button
            {
                Content = (tab != null && tab.Short.Length > 0) ? tab.Short : c.Label,
                Name = "BtCreate_" + c.Key,
                ToolTip = tab != null ? tab.Tip : c.Tip,
                IsEnabled = _ready,
            };
            if (TryFindResource("BeltarixButton") is Style btStyle) bt.Style = btStyle;
            if (TryFindResource(tab != null ? tab.Geo : c.Geo) is Geometry btGeo) bt.Tag = btGeo;
            BigBtnW(bt);
            ToolTipService.SetShowOnDisabled(bt, true);
            // The click passes both the category and the button itself to CreateClick.
            bt.Click += (_, _) => CreateClick(c, bt);
            var host = new Border { CornerRadius = new CornerRadius(5) };
            host.Child = bt;
            Grid.SetColumn(host, i);
            CreateHost.Children.Add(host);
            _createButtons.Add(bt);
            // Only a single-command category whose command is "tool" with a string Arg is
            // registered for later lookup by that Arg.
            if (tab != null && tab.Cmd == "tool" && tab.Arg is string dispKey) { _toolBorders[dispKey] = host; _toolButtons[dispKey] = bt; }
        }
    }

    private void BuildCreateTabs(List<CreateCat> cats, List<string> tabs)
    {
        // The remembered _createTab is kept only if it still exists. For example, "retain" with
        // tabs ["building","site"] falls back to "building".
        var current = tabs.Contains(_createTab) ? _createTab! : tabs[0];
        _createShown = current;
        _createTabsShown = tabs;
        GbCreate.Header = CreateHeader(cats, tabs, current, live: true);
        CreateHost.Children.Add(BuildTabPanel(cats, current, live: true));
    }

    /// <summary>
    /// With fewer than two tabs the header is plain "Create" text; otherwise each tab gets a chip,
    /// and the current chip is semibold and blue. With live false no click handlers are attached.
    /// </summary>
    private object CreateHeader(List<CreateCat> cats, List<string> tabs, string tab, bool live)
    {
        var head = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        if (tabs.Count < 2) head.Children.Add(new TextBlock { Text = "Create", VerticalAlignment = VerticalAlignment.Center });
        else
        {
            var chipStyle = TryFindResource("PlanTabChip") as Style;
            foreach (var t in tabs)
            {
                // The chip's label comes from the first category that maps to that tab.
                var c = cats.First(c => TabOf(c) == t);
                var btn = new Button { Content = c.Label, Name = "BtCreate_" + SafeName(t), ToolTip = c.Label + "\n" + CreateTabTip(t) };
                if (chipStyle != null) btn.Style = chipStyle;
                if (t == tab) { btn.FontWeight = FontWeights.SemiBold; if (TryFindResource("BeltarixBlueBrush") is Brush b) btn.Foreground = b; }
                System.Windows.Automation.AutomationProperties.SetName(btn, c.Label);
                var tag = t;
                if (live) btn.Click += (_, _) => SwitchCreateTab(tag);
                head.Children.Add(btn);
            }
        }
        // Lệnh quản lý của tab đang chọn — nút nhỏ trên tiêu đề.
        var manage = cats.Where(c => TabOf(c) == tab).SelectMany(c => c.Items).FirstOrDefault(i => i.Manage && CreateUsable(i));
        // Only the first usable manage command of the current tab gets a header button. Trailing
        // dots are trimmed from its name, so "Manage..." becomes "Manage".
        if (manage != null)
        {
            var name = manage.Name.TrimEnd('.');
            var mark = new Button { Tag = TryFindResource(manage.Geo), Name = "BtCreate_manage", ToolTip = name + "\n" + manage.Tip, Margin = new Thickness(2, 0, 0, 0) };
            if (TryFindResource("PlanHeadBtn") is Style manageStyle) mark.Style = manageStyle;
            System.Windows.Automation.AutomationProperties.SetName(mark, name);
            var tag = manage;
            if (live) mark.Click += (_, _) => RunCreate(tag);
            head.Children.Add(mark);
        }
        return head;
    }

    /// <summary>
    /// A separator goes before each category after the first and before any item marked SepBefore.
    /// Small items stack two per grid, while split and big cells close the open grid.
    /// </summary>
    private FrameworkElement BuildTabPanel(List<CreateCat> cats, string tab, bool live)
    {
        var band = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        bool first = true;
        Grid? grid = null; int gk = 0;
        foreach (var c in cats.Where(c => TabOf(c) == tab))
        {
            bool catFirst = true;
            var items = c.Items.Where(i => IsDrawCmd(i) && CreateUsable(i)).ToList();
            foreach (var it in items)
            {
                // When a category has only one usable item, the button is named after the category
                // key instead of the item key.
                var nk = items.Count == 1 ? c.Key : it.Key;
                // Resetting grid after a separator makes the next small item start a fresh stack
                // rather than filling a slot across the separator.
                if (!first) { if (catFirst || it.SepBefore) { band.Children.Add(SubSep()); grid = null; } }
                if (it.Small)
                {
                    // A new grid opens when none is open or two rows are filled. Three small items
                    // in a row give one full grid plus a second grid holding the third.
                    if (grid == null || gk >= 2) { grid = new Grid(); grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }); grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }); gk = 0; band.Children.Add(grid); }
                    var cell = SmallCell(it, nk, live); Grid.SetRow(cell, gk++); grid.Children.Add(cell);
                }
                else if (it.Subs != null) { grid = null; band.Children.Add(SplitCell(it, nk, live)); }
                else          { grid = null; band.Children.Add(BigCell(it, nk, live)); }
                first = false; catFirst = false;
            }
        }
        return band;
    }

    /// <summary>Đường kẻ phân cách mảnh giữa các nhóm nút.</summary>
    private Border SubSep()
    {
        var b = new Border { Width = 1, Margin = new Thickness(3, 4, 3, 4) };
        b.SnapsToDevicePixels = true;
        // If the brush resource is missing, a fixed light grey-blue colour is used.
        b.Background = (TryFindResource("BeltarixBoderBrush") as Brush) ?? new SolidColorBrush(Color.FromRgb(214, 221, 229));
        return b;
    }

    /// <summary>
    /// Every character that is not an ASCII letter, digit or underscore becomes '_', so "cửa đi"
    /// becomes "c_a__i".
    /// </summary>
    private static string SafeName(string s) => new(s.Select(ch => (char.IsLetterOrDigit(ch) || ch == '_') && ch < 128 ? ch : '_').ToArray());

    private static string Tip2(CreateCmd it) => it.Name + "\n" + it.Tip;

    private void Track(Button b, CreateCmd it, bool menu)
    {
        // A button made before the view is ready stays disabled, and its tooltip still shows while
        // it is disabled.
        b.IsEnabled = _ready;
        ToolTipService.SetShowOnDisabled(b, true);
        _createButtons.Add(b);
        // Records the command and whether it came from a menu, keyed by button, for later lookup.
        _createBtnCmd[b] = (it, menu);
    }

    private FrameworkElement BigCell(CreateCmd it, string nk, bool live)
    {
        var bt = new Button
        {
            Content = it.Short.Length > 0 ? it.Short : it.Name,
            Name = "BtCreate_" + SafeName(nk),
            ToolTip = Tip2(it),
        };
        if (TryFindResource("BeltarixButton") is Style btStyle) bt.Style = btStyle;
        if (TryFindResource(it.Geo) is Geometry btGeo) bt.Tag = btGeo;
        BigBtnW(bt);
        System.Windows.Automation.AutomationProperties.SetName(bt, it.Name);
        var host = new Border { CornerRadius = new CornerRadius(5) };
        host.Child = bt;
        // Cells built with live false get no tracking, click handler or tool registration, so they
        // stay inert.
        if (live)
        {
            Track(bt, it, false);
            bt.Click += (_, _) => RunCreate(it);
            // A tool command registers both its host border and its button under its Arg key,
            // overwriting any earlier entry with that key.
            if (it.Cmd == "tool" && it.Arg is string sk) _toolBorders[sk] = host;
            if (it.Cmd == "tool" && it.Arg is string st) _toolButtons[st] = bt;
        }
        return host;
    }
}
