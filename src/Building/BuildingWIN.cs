/*
 * Manages one project's grid axes, storey levels and component library in a single window, plus a
 * ribbon of per-template library buttons. A static `_open` keeps at most one instance alive, and
 * its bounds are remembered across closes. Every table edit follows one path: clone
 * `BuildingService.Instance.Doc`, change the clone, then `Commit`, which stores it and rebuilds
 * the rows through `Fill`. That rebuild is postponed through `_pendingFill` while a cell text box
 * in either table has focus. Library rows are rebuilt from the change events of `EvnovikLibrary`,
 * `ElementService` and `TypeService`, coalesced onto the dispatcher. Coordinates are shown
 * relative to the project frame: endpoints go through `ToPbp` for display and `FromPbp` on write,
 * and elevations are offset by `PbpZ`.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using GalvoFen.Anim4D;
using GalvoFen.Coord;
using GalvoFen.Helps;
using GalvoFen.Evnovik;
using GalvoFen.Plan;
using GalvoFen.Types;
using static GalvoFen.Building.BuildingText;

namespace GalvoFen.Building
{
    /// <summary>Bàn Lưới trục, cao độ tầng (mét lưu, hiển thị mm, gõ mm) và thư viện cấu kiện của dự án; chỉ 1 bàn mở cùng lúc. Toạ độ hiển thị theo Pbp qua CoordFrameService.</summary>
    public partial class BuildingWIN : Window
    {
        private static readonly CultureInfo Vn = CultureInfo.GetCultureInfo("vi-VN");

        /// <summary>
        /// Rows bound to `GridLibs`. `FillLibs` replaces them wholesale, but only when the wanted
        /// list differs from the current one.
        /// </summary>
        private readonly ObservableCollection<BuildingLibRow> _libs = new ObservableCollection<BuildingLibRow>();

        /// <summary>
        /// Group boxes this window inserted into `RibbonPanel`, kept so that a rebuild can remove
        /// exactly these and leave the fixed ribbon groups alone.
        /// </summary>
        private readonly List<GroupBox> _catGroups = new List<GroupBox>();
        private ContextMenu _catMenu;
        /// <summary>
        /// True while a library rebuild is posted but has not run yet, so a burst of change events
        /// produces a single `FillLibs`.
        /// </summary>
        private bool _libQueued;

        /// <summary>
        /// Level rows bound to `GridLevels` in the constructor; `Fill` clears and repopulates them
        /// on every rebuild.
        /// </summary>
        private readonly ObservableCollection<BuildingLevelRow> _levels = new ObservableCollection<BuildingLevelRow>();
        /// <summary>
        /// Axis rows bound to `GridAxes`; they are rebuilt by `Fill` in the same pass as the level
        /// rows.
        /// </summary>
        private readonly ObservableCollection<BuildingGridRow> _grids = new ObservableCollection<BuildingGridRow>();
        /// <summary>
        /// The single live instance. `ShowFor` reuses it instead of creating a second window, and
        /// `Window_Closed` clears it.
        /// </summary>
        private static BuildingWIN _open;
        /// <summary>
        /// Static so it outlives the window: written on close unless minimized, and applied by
        /// `ShowFor` to the next instance.
        /// </summary>
        private static Rect? _lastBounds;
        /// <summary>
        /// True while `Fill` rebuilds the tables, so the edit and 3D-checkbox handlers ignore
        /// anything raised during the rebuild.
        /// </summary>
        private bool _filling;
        /// <summary>
        /// Set first thing on close; every deferred dispatcher callback checks it, because work
        /// queued before closing still runs afterwards.
        /// </summary>
        private bool _closed;
        /// <summary>
        /// A rebuild was requested while the user was typing in a cell. It runs once focus leaves
        /// both tables, and `Fill` resets the flag.
        /// </summary>
        private bool _pendingFill;
        /// <summary>
        /// Grid axes read from the IFC model. It stays null until `LoadIfcGridsAsync` finishes, or
        /// when reading failed, and `Fill` uses it for the axis tracking column.
        /// </summary>
        private List<IfcGridInfo> _ifcGrids;

        /// <summary>
        /// Private: instances come only from `ShowFor`, which is what keeps the window single.
        /// </summary>
        private BuildingWIN()
        {
            InitializeComponent();
            GridLevels.ItemsSource = _levels;
            GridAxes.ItemsSource = _grids;
            // Only the library binding and ribbon groups are set up here; the event subscriptions
            // wait for `Loaded` so they pair with the unsubscriptions on close.
            InitLibrary();
        }

        /// <summary>Mở bàn rồi chuyển sang tab Thư viện, chọn thư viện <paramref name="familyId"/> nếu có.</summary>
        public static void ShowLibrary(Window owner, string familyId = null)
        {
            ShowFor(owner);
            // `ShowFor` can refuse to open when no project is loaded, leaving `_open` null, so
            // nothing more is done in that case.
            if (_open == null) return;
            _open.Tabs.SelectedItem = _open.TabLibs;
            // The family is selected only if it is among the rows `FillLibs` has already built.
            if (familyId != null) _open.SelectLib(familyId);
        }

        #region Thư viện (tab Thư viện, cấu kiện đặt trong 3D View)

        /// <summary>Gắn bảng thư viện và dựng các nhóm thư viện trên ribbon.</summary>
        private void InitLibrary()
        {
            GridLibs.ItemsSource = _libs;
            BuildCategoryRibbon();
        }

        /// <summary>Mở bàn: đăng ký sự kiện nguồn thư viện, dựng bảng, cập nhật nút.</summary>
        private void LibLoaded()
        {
            // All three sources route into `OnLibChanged`; `LibClosed` removes the same three
            // handlers so the singleton services stop referencing a closed window.
            EvnovikLibrary.Instance.Changed += OnLibChanged;
            ElementService.Instance.Changed += OnLibChanged;
            TypeService.Instance.Changed += OnTypeChanged;
            FillLibs();
            UpdateLibButtons();
        }

        /// <summary>Đóng bàn: gỡ sự kiện.</summary>
        private void LibClosed()
        {
            EvnovikLibrary.Instance.Changed -= OnLibChanged;
            ElementService.Instance.Changed -= OnLibChanged;
            TypeService.Instance.Changed -= OnTypeChanged;
        }

        /// <summary>Loại đổi: dựng lại bảng thư viện.</summary>
        private void OnTypeChanged(TypeChange _) => OnLibChanged();

        /// <summary>Thư viện hoặc cấu kiện đổi: dồn các lần đổi, dựng lại bảng sau khi nguồn ổn định.</summary>
        private void OnLibChanged()
        {
            // Ignores events after closing, and events that arrive while a rebuild is already
            // queued.
            if (_closed || _libQueued) return;
            _libQueued = true;
            // Background priority runs after pending input and rendering, so several `Changed`
            // events raised by one operation lead to one table rebuild.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // The flag is cleared before rebuilding, so a change raised during `FillLibs`
                // queues one further pass instead of being lost.
                _libQueued = false;
                if (_closed) return;
                FillLibs();
                UpdateLibButtons();
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>Dựng các nhóm nút thư viện trên ribbon theo nhóm ribbon của mẫu, chèn trước nhóm Sửa.</summary>
        private void BuildCategoryRibbon()
        {
            // Removes only the groups this method added last time, then forgets them.
            foreach (GroupBox g in _catGroups) RibbonPanel.Children.Remove(g);
            _catGroups.Clear();
            IReadOnlyList<EvnovikTemplate> tpls;
            // If the template list cannot be read, the ribbon is left with no category groups,
            // since the old ones were already removed.
            try { tpls = EvnovikTemplates.All; }
            catch (Exception) { return; }
            // Templates with an empty `RibbonGroup` get no button. Groups are ordered by their
            // smallest `RibbonOrder`, then by name; a group whose lowest order is 1 comes before
            // one whose lowest is 5.
            var coll = tpls.Where(t => t.RibbonGroup.Length > 0).GroupBy(t => t.RibbonGroup)
                .OrderBy(g => g.Min(t => t.RibbonOrder)).ThenBy(g => g.Key, StringComparer.CurrentCulture);
            // New groups are inserted at the current index of `GrpEdit`. Incrementing `at` keeps
            // them in sorted order, all ahead of the edit group.
            int at = RibbonPanel.Children.IndexOf(GrpEdit);
            foreach (IGrouping<string, EvnovikTemplate> cat in coll)
            {
                var box = new Grid();
                int col = 0;
                foreach (EvnovikTemplate t in cat.OrderBy(t => t.RibbonOrder).ThenBy(t => t.CategoryName, StringComparer.CurrentCulture))
                {
                    Button b = CategoryButton(t);
                    // The button's computed width becomes a fixed column width; the button is then
                    // set to auto width so it fills exactly that column.
                    box.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(b.Width) });
                    b.Width = double.NaN; Grid.SetColumn(b, col++);
                    box.Children.Add(b);
                }
                var g = new GroupBox { Header = cat.Key, Content = box };
                if (TryFindResource("GroupBoxStyle2") is Style st2) g.Style = st2;
                RibbonPanel.Children.Insert(at++, g);
                _catGroups.Add(g);
            }
        }

        /// <summary>1 nút mẫu: bấm mở menu loại. Nút rộng theo chữ; rộng từ 80 thì ép hướng dọc.</summary>
        private Button CategoryButton(EvnovikTemplate t)
        {
            // Falls back to the template `Name` when it has no category name.
            string word = t.CategoryName.Length > 0 ? t.CategoryName : t.Name;
            var b = new Button { Content = word + " ▾", Tag = RibbonGeo(t.RibbonIcon), ToolTip = CategoryTip(t) };
            if (TryFindResource("BeltarixButton") is Style st) b.Style = st;
            // The width is 1.1 × the measured text width + 4 + the left and right margins, floored
            // at 60, then passed to `Fit369.Pick`. For example, text of 50 px with margins of 2
            // and 2 gives 55 + 4 + 4 = 63 before `Pick`.
            double wtot = Fit369.Pick(Math.Max(1.1 * Fit369.TextWidth(b, (string)b.Content) + 4 + b.Margin.Left + b.Margin.Right, 60));
            // The vertical layout threshold is tested on the width after `Pick`, not on the raw
            // text width.
            if (wtot >= 80) ButtonLayoutHelper.SetForceOrientation(b, Orientation.Vertical);
            b.Width = wtot;
            // The menu is built anew on each click, so it reflects the families, types and
            // selection current at that moment.
            b.Click += (_, __) => OpenCategoryMenu(b, t);
            return b;
        }

        /// <summary>Chú thích nút thư viện của mẫu.</summary>
        private static string CategoryTip(EvnovikTemplate t) => "Thư viện " + t.Word + " của dự án: bấm 1 loại để đặt vào 3D View, chuột phải loại để mở Thuộc tính loại; đặt tại giao trục"
            + "; nạp thư viện " + t.Word + " từ tệp .evnovik.";

        /// <summary>Biểu tượng ribbon của mẫu từ chuỗi hình học WPF, đóng băng. Trống hoặc lỗi thì biểu tượng chung.</summary>
        private Geometry RibbonGeo(string data)
        {
            // An empty or whitespace string, or one `Geometry.Parse` rejects, falls through to the
            // shared `BldGeoCategory` resource.
            if (!string.IsNullOrWhiteSpace(data))
            {
                try
                {
                    Geometry g = Geometry.Parse(data);
                    // Freezing makes the parsed geometry read-only, which lets WPF share it
                    // without change tracking.
                    if (g.CanFreeze) g.Freeze();
                    return g;
                }
                catch (Exception) { }
            }
            return (Geometry)FindResource("BldGeoCategory");
        }

        /// <summary>Menu thả từ nút mẫu: các thư viện của mẫu (mỗi thư viện 1 menu con các loại; bấm để đặt, chuột phải mở Thuộc tính loại), rồi các lệnh đặt theo lưới, vẽ lỗ, đặt dưới cột, nạp tệp, thư viện mới, quản lý thư viện.</summary>
        private void OpenCategoryMenu(Button b, EvnovikTemplate t)
        {
            // Opens directly below the template button that was clicked.
            var menu = new ContextMenu { PlacementTarget = b, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
            if (TryFindResource("BeltarixContextMenu") is Style st) menu.Style = st;
            // Only families built from this template, sorted by display name using the current
            // culture.
            List<EvnovikFamily> fams = EvnovikLibrary.Instance.OfTemplate(t.Id).OrderBy(f => f.Row.Name, StringComparer.CurrentCulture).ToList();
            // A disabled placeholder when the project has no family of this template yet.
            if (fams.Count == 0) menu.Items.Add(Item("Dự án chưa có thư viện " + t.Word, null, false));
            foreach (EvnovikFamily fam in fams)
            {
                List<TypeDef> types = TypeService.Instance.Of(fam.FamilyId);
                // One submenu per family; its header shows the type count, and its tooltip shows
                // the template name and the family's usage.
                var sub = Item(fam.Row.Name + "  (" + types.Count + " loại)", null, true, "Mẫu " + (fam.Template?.Name ?? fam.Row.Tpl) + ". " + EvnovikUi.UsesText(fam) + ".");
                foreach (TypeDef ty in types)
                {
                    // The ids are copied into locals captured by the click and right-click
                    // handlers of this type's item.
                    string tid = ty.Id; string fid = fam.FamilyId;
                    // The tooltip follows the template's `Placement`: `sketch` means drawing a
                    // closed outline, `line` means two ends A and B, and anything else means
                    // clicking grid intersections.
                    var mi = Item(ty.Name, () => PlaceAsync(fid, tid, t.Word), true, t.Placement == "sketch"
                        ? "Bấm: đặt " + t.Word + " loại này vào 3D View (bấm các đỉnh, bấm lại đỉnh đầu hoặc Enter để đóng, Esc bỏ đỉnh cuối). Chuột phải: Thuộc tính loại."
                        : t.Placement == "line"
                            ? "Bấm: đặt " + t.Word + " loại này vào 3D View (bấm đầu A rồi đầu B, Esc kết thúc). Chuột phải: Thuộc tính loại."
                            : "Bấm: đặt " + t.Word + " loại này vào 3D View (bấm vào giao trục, Space xoay 90°, Esc kết thúc). Chuột phải: Thuộc tính loại.");
                    // Right-click is marked handled and the menu is closed before the type
                    // properties open, so the menu does not stay over the dialog.
                    mi.PreviewMouseRightButtonUp += (_, e) => { e.Handled = true; menu.IsOpen = false; RunSafe(() => EvnovikUi.TypeProperties(this, fid, tid)); };
                    // The family's default type is shown semibold.
                    if (ty.Id == fam.Def.DefaultTypeId) mi.FontWeight = FontWeights.SemiBold;
                    sub.Items.Add(mi);
                }
                if (types.Count == 0) sub.Items.Add(Item("Chưa có loại", null, false));
                menu.Items.Add(sub);
            }
            menu.Items.Add(new Separator());
            // `hole` marks line-placed templates. `segs` marks stretched templates that are not
            // line-placed; these run between a base level and a top level, so they need two
            // levels.
            BuildingDoc m = BuildingService.Instance.Doc; bool hole = t.Placement == "line"; bool segs = t.Stretch && !hole;
            // Placing on the grid needs a family, at least two axes and enough levels. For
            // example, a stretched template with 3 axes and 1 level gives `canAt` = false.
            bool canAt = fams.Count > 0 && m.Grids.Count >= 2 && m.Levels.Count >= (segs ? 2 : 1);
            string tid0 = t.Id;
            if (t.Placement == "sketch")
            {
                menu.Items.Add(Item("Đặt theo ô lưới...", () => Report(ElementGridPlaceWIN.ShowFor(this, tid0)), canAt,
                    canAt ? "Đặt 1 " + t.Word + " ở mỗi ô giữa 2 trục liền nhau của 2 phương trong các trục chọn"
                        : "Cần thư viện " + t.Word + ", 1 tầng và ít nhất 2 trục mỗi phương"));
                // Selected ids are resolved in the element document; unknown ids and elements that
                // are not sketches of this template are dropped.
                var sel = ElementView.Instance.Selected.Select(i => ElementService.Instance.Doc.Get(i)).Where(e => e != null && e.IsSketch && e.Tpl == tid0).Select(e => e).ToList();
                // Requires both the filtered list and the whole selection to hold exactly one
                // item, so a mixed selection disables redraw and hole drawing.
                bool one = sel.Count == 1 && ElementView.Instance.Selected.Count == 1;
                // Counts every sketch entry after the first of each element as a hole. A slab
                // whose `Sketch` has 3 entries contributes 2.
                int holes = sel.Sum(e => e.Sketch.Count - 1);
                // The task is discarded because `HoleAsync` reports its own exceptions on the
                // status line.
                menu.Items.Add(Item("Vẽ lại biên dạng " + t.Word + " đang chọn", () => _ = HoleAsync(t.Word, true), one,
                    one ? "Bấm các đỉnh mới của " + t.Word + " trong 3D View; lỗ giữ nguyên chỗ, Esc thôi" : "Chọn đúng 1 " + t.Word + " trong 3D View trước"));
                menu.Items.Add(Item("Vẽ lỗ cho " + t.Word + " đang chọn", () => _ = HoleAsync(t.Word), one,
                    one ? "Bấm các đỉnh của lỗ trong 3D View như vẽ " + t.Word + "; mỗi lần đóng là 1 lỗ, Esc kết thúc" : "Chọn đúng 1 " + t.Word + " trong 3D View trước"));
                // The ids are taken when the menu opens, so hole removal acts on the selection as
                // it was at that moment.
                var ids = sel.Select(e => e.Id).ToList();
                menu.Items.Add(Item("Xoá lỗ của " + t.Word + " đang chọn", () => { ElementEdit.Result r = ElementEdit.RemoveHoles(ids); Status(r.Error ?? r.Report, r.Error != null); }, holes > 0,
                    holes > 0 ? "Bỏ " + holes + " lỗ của " + sel.Count + " " + t.Word + " đang chọn (Ctrl+Z để hoàn tác)" : "Chọn " + t.Word + " có lỗ trong 3D View trước"));
            }
            else if (hole)
            {
                menu.Items.Add(Item("Đặt theo nhịp trục...", () => Report(ElementGridPlaceWIN.ShowFor(this, tid0)), canAt,
                    canAt ? "Đặt 1 " + t.Word + " ở mỗi nhịp giữa 2 giao trục liền nhau trên các trục chọn" : "Cần thư viện " + t.Word + ", ít nhất 2 trục và 1 tầng"));
            }
            else if (t.Placement != "hosted")
            {
                menu.Items.Add(Item("Đặt tại giao trục...", () => Report(ElementGridPlaceWIN.ShowFor(this, tid0)), canAt,
                    canAt ? "Đặt " + t.Word + " tại mọi giao của các trục chọn" + (segs ? ", từ tầng chân tới tầng đỉnh (chia theo tầng được)" : "") : "Cần thư viện " + t.Word + ", ít nhất 2 trục và " + (segs ? "2 tầng" : "1 tầng")));
            }
            // Only footing templates get the "place under selected columns" entry.
            if (ElementEdit.IsFootingTpl(t)) menu.Items.Add(AtColumnsItem(t, fams));
            menu.Items.Add(Item("Nạp thư viện " + t.Word + "...", () => Report(EvnovikUi.LoadNew(this, "Nạp thư viện " + t.Word, t.Id)), true, "Chọn tệp .evnovik (chọn nhiều được) để nạp vào dự án"));
            menu.Items.Add(Item("Thư viện " + t.Word + " mới...", () => FamilyEditWIN.ShowNew(this, tid0), true, "Soạn thư viện mới từ mẫu " + t.Name + ": 1 khối chữ nhật, 1 loại; sửa rồi lưu ra tệp hoặc nạp vào dự án"));
            // The library tab opens with the template's first family selected, if there is one.
            string first = fams.FirstOrDefault()?.FamilyId;
            menu.Items.Add(Item("Quản lý thư viện " + t.Word, () => { Tabs.SelectedItem = TabLibs; if (first != null) SelectLib(first); }, true, "Tab Thư viện: nạp lại, đổi tên, gỡ"));
            _catMenu = menu;
            // Opened programmatically, because the menu is attached to no control and only
            // positioned by `PlacementTarget`.
            menu.IsOpen = true;
        }

        /// <summary>Bắt đầu đặt loại đã chọn trong 3D View. Chuỗi trả về là thông báo lỗi.</summary>
        private async Task PlaceAsync(string fid, string tid, string word)
        {
            try
            {
                // `StartPlaceAsync` returns a message when placement cannot start, and null on
                // success.
                string msg = await ElementView.Instance.StartPlaceAsync(fid, tid);
                if (msg != null) { Status(msg, true); return; }
                // The hint is chosen from the family's template placement, looked up again by
                // family id.
                Status(EvnovikLibrary.Instance.Get(fid)?.Template?.Placement == "sketch"
                    ? "Đang đặt " + word + " trong 3D View: bấm các đỉnh, bấm lại đỉnh đầu hoặc Enter để đóng, Esc bỏ đỉnh cuối."
                    : "Đang đặt " + word + " trong 3D View: bấm vào giao trục để đặt, Esc kết thúc.", false);
                // Focus moves to the 3D viewer after the hint is shown, so the keys named in the
                // hint go there rather than to this window.
                EvnovikUi.FocusViewer();
            }
            catch (Exception ex) { Status("Không bắt đầu đặt được: " + ex.Message, true); }
        }

        /// <summary>Vẽ lại biên dạng (<paramref name="redo"/>) hoặc vẽ lỗ cho cấu kiện đang chọn trong 3D View. Chuỗi trả về là thông báo lỗi.</summary>
        private async Task HoleAsync(string word, bool redo = false)
        {
            try
            {
                // Redraw and hole drawing differ only in which viewer mode starts; both share the
                // error and status handling below.
                string msg = await (redo ? ElementView.Instance.StartRedoAsync() : ElementView.Instance.StartHoleAsync());
                if (msg != null) { Status(msg, true); return; }
                Status(redo ? "Đang vẽ lại biên dạng " + word + " trong 3D View: bấm các đỉnh mới, bấm lại đỉnh đầu hoặc Enter để đóng, Esc thôi."
                    : "Đang vẽ lỗ " + word + " trong 3D View: bấm các đỉnh của lỗ, bấm lại đỉnh đầu hoặc Enter để đóng, Esc bỏ đỉnh cuối hoặc kết thúc.", false);
                EvnovikUi.FocusViewer();
            }
            catch (Exception ex) { Status("Không bắt đầu vẽ lỗ được: " + ex.Message, true); }
        }

        /// <summary>Mục Đặt dưới cột đang chọn: menu con các loại của từng thư viện, mỗi loại đặt dưới mọi cột đang chọn. Không dùng được thì tắt kèm lý do.</summary>
        private MenuItem AtColumnsItem(EvnovikTemplate t, IReadOnlyList<EvnovikFamily> fams)
        {
            // Three disabled cases, checked in order: no family of this template, no columns found
            // from the selection, and no types in any family.
            if (fams.Count == 0) return Item("Đặt dưới cột đang chọn", null, false, "Cần thư viện " + t.Word + ": nạp thư viện trước");
            // The columns are computed from the current 3D selection when the menu is built; the
            // count shown in the labels comes from here.
            List<BimElement> cols = ElementEdit.ColumnsUnder(ElementService.Instance.Doc, ElementView.Instance.Selected);
            if (cols.Count == 0) return Item("Đặt dưới cột đang chọn", null, false, "Chọn cột trong 3D View hoặc trên mặt bằng trước, rồi chọn loại " + t.Word + " ở đây");
            var sel = Item("Đặt dưới cột đang chọn (" + cols.Count + " cột)", null, true, "Mỗi cột 1 " + t.Word + ", mặt trên " + t.Word + " ở chân cột (như At Columns của Revit)");
            foreach (EvnovikFamily fam in fams)
                foreach (TypeDef ty in TypeService.Instance.Of(fam.FamilyId))
                {
                    string fid = fam.FamilyId; string tid = ty.Id;
                    // The family name prefixes the type only when there is more than one family,
                    // so identical type names stay distinguishable.
                    sel.Items.Add(Item(fams.Count > 1 ? fam.Row.Name + ": " + ty.Name : ty.Name,
                        () => { ElementEdit.Result r = ElementEdit.AtColumns(fid, tid, ElementView.Instance.Selected.ToList()); Status(r.Error ?? r.Report, r.Error != null); }, true,
                        "Đặt " + t.Word + " loại này dưới " + cols.Count + " cột đang chọn, cùng góc xoay, đi theo trục như cột"));
                }
            if (sel.Items.Count == 0) return Item("Đặt dưới cột đang chọn", null, false, "Thư viện " + t.Word + " chưa có loại nào");
            return sel;
        }

        /// <summary>1 mục menu: <paramref name="run"/> null thì chỉ hiện; tắt thì mờ và vẫn hiện chú thích.</summary>
        private static MenuItem Item(string text, Action run, bool enabled, string tip = null)
        {
            var mi = new MenuItem { Header = text, IsEnabled = enabled };
            // Besides `IsEnabled`, disabled items are dimmed to 0.45 opacity.
            if (!enabled) mi.Opacity = 0.45;
            // `ShowOnDisabled` keeps the tooltip visible on disabled items, where it explains what
            // is missing.
            if (!string.IsNullOrEmpty(tip)) { mi.ToolTip = tip; ToolTipService.SetShowOnDisabled(mi, true); }
            // The routed `Click` is marked handled so it does not bubble to the parent menu items.
            if (run != null) mi.Click += (_, e) => { e.Handled = true; RunSafe(run); };
            return mi;
        }

        /// <summary>Chạy lệnh, lỗi thì hiện hộp thoại.</summary>
        private static void RunSafe(Action run)
        {
            // Only exceptions the action throws synchronously land here; `PlaceAsync` and
            // `HoleAsync` catch their own.
            try { run(); }
            catch (Exception ex) { BTMessage.Show("Lệnh không chạy được: " + ex.Message, MessageInfo.Error, MessageButtons.OK, "Thư viện"); }
        }

        private void BtnRibGrid_Click(object sender, RoutedEventArgs e) => Tabs.SelectedItem = TabGrids;

        /// <summary>Nút Giao 3D: mở bàn giao cấu kiện, kết quả báo ở dòng trạng thái.</summary>
        private void BtnRibJoin_Click(object sender, RoutedEventArgs e) => ElementJoinUi.OpenAsync(BtnRibJoin, (t, warn) => { if (!_closed) Status(t, warn); });
        private void BtnRibLevel_Click(object sender, RoutedEventArgs e) => Tabs.SelectedItem = TabLevels;

        private void BtnRibManage_Click(object sender, RoutedEventArgs e) { Tabs.SelectedItem = TabLibs; GridLibs.Focus(); }

        /// <summary>Dòng thư viện đang chọn.</summary>
        private BuildingLibRow SelLib => GridLibs.SelectedItem as BuildingLibRow;

        /// <summary>Dựng bảng thư viện dự án theo nhóm rồi tên; chỉ thay khi danh sách đổi, giữ dòng đang chọn.</summary>
        private void FillLibs()
        {
            // The selected family id is remembered so the same family can be reselected after a
            // rebuild.
            string sel = SelLib?.FamilyId;
            IReadOnlyList<EvnovikFamily> fams;
            try { fams = EvnovikLibrary.Instance.Families; }
            catch (Exception) { fams = Array.Empty<EvnovikFamily>(); }
            var want = fams.Select(BuildingLibRow.Of).OrderBy(r => r.Category, StringComparer.CurrentCulture)
                .ThenBy(r => r.Name, StringComparer.CurrentCulture).ToList();
            // Compares pairwise with `SameAs`. When nothing changed, the rows stay in place, which
            // keeps the selection and scroll position.
            bool same = want.Count == _libs.Count && want.Zip(_libs).All(p => p.Item1.SameAs(p.Item2));
            if (!same)
            {
                _libs.Clear();
                foreach (BuildingLibRow r in want) _libs.Add(r);
            }
            TxtLibEmpty.Visibility = _libs.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            // The tab header carries the count, e.g. "▤ Thư viện (4)" for four families.
            TabLibs.Header = _libs.Count == 0 ? "▤ Thư viện" : "▤ Thư viện (" + _libs.Count + ")";
            // Reselects only after a replacement, because clearing the collection drops the
            // selection.
            if (sel != null && !same) SelectLib(sel);
        }

        /// <summary>Chọn hàng theo FamilyId, cuộn vào tầm nhìn.</summary>
        private void SelectLib(string familyId)
        {
            // An unknown id leaves the current selection unchanged.
            BuildingLibRow row = _libs.FirstOrDefault(x => x.FamilyId == familyId);
            if (row == null) return;
            GridLibs.SelectedItem = row;
            GridLibs.ScrollIntoView(row);
        }

        /// <summary>Bật tắt nút theo hàng chọn (Nạp lại, Đổi tên, Gỡ, Thuộc tính loại).</summary>
        private void UpdateLibButtons()
        {
            BuildingLibRow row = SelLib;
            // All four row commands share one condition: a selected row.
            BtnLibTypes.IsEnabled = BtnLibUnload.IsEnabled = BtnLibRename.IsEnabled = BtnLibReload.IsEnabled = row != null;
        }

        private void GridLibs_SelectionChanged(object sender, SelectionChangedEventArgs e) => UpdateLibButtons();

        /// <summary>Báo kết quả lệnh thư viện: dựng lại bảng, chọn hàng đổi hoặc nạp mới, báo text nếu có.</summary>
        private void Report(string text, string familyId = null)
        {
            // Rebuilds immediately instead of waiting for the queued change event, so the row to
            // select exists now.
            FillLibs(); UpdateLibButtons();
            // Given an id, that family is selected after the rebuild, e.g. the one just reloaded
            // or renamed.
            if (familyId != null) SelectLib(familyId);
            if (!string.IsNullOrEmpty(text)) Status(text, false);
        }

        private void BtnLibLoad_Click(object sender, RoutedEventArgs e) => RunSafe(() => Report(EvnovikUi.LoadNew(this)));
        private void BtnLibReload_Click(object sender, RoutedEventArgs e) => LibReload();
        private void BtnLibRename_Click(object sender, RoutedEventArgs e) => LibRename();
        private void BtnLibUnload_Click(object sender, RoutedEventArgs e) => LibUnload();
        private void BtnLibTypes_Click(object sender, RoutedEventArgs e) => LibTypes();

        /// <summary>Nạp lại thư viện của dòng chọn.</summary>
        private void LibReload()
        {
            BuildingLibRow row = SelLib;
            // The family id is passed back so the row stays selected after the rebuild.
            if (row != null) RunSafe(() => Report(EvnovikUi.Reload(this, row.FamilyId), row.FamilyId));
        }

        /// <summary>Nạp lại thư viện của dòng chọn từ tệp khác.</summary>
        private void LibReloadFrom()
        {
            BuildingLibRow row = SelLib;
            if (row != null) RunSafe(() => Report(EvnovikUi.ReloadFrom(this, row.FamilyId), row.FamilyId));
        }

        /// <summary>Đổi tên thư viện của dòng chọn.</summary>
        private void LibRename()
        {
            BuildingLibRow row = SelLib;
            if (row != null) RunSafe(() => Report(EvnovikUi.Rename(this, row.FamilyId), row.FamilyId));
        }

        /// <summary>Gỡ thư viện của dòng chọn khỏi dự án.</summary>
        private void LibUnload()
        {
            BuildingLibRow row = SelLib;
            // No id is passed, since the unloaded family's row disappears.
            if (row != null) RunSafe(() => Report(EvnovikUi.Unload(this, row.FamilyId)));
        }

        /// <summary>Mở Thuộc tính loại của thư viện dòng chọn.</summary>
        private void LibTypes()
        {
            BuildingLibRow row = SelLib;
            if (row != null) RunSafe(() => EvnovikUi.TypeProperties(this, row.FamilyId));
        }

        /// <summary>Soạn thư viện của dòng chọn.</summary>
        private void LibEdit()
        {
            BuildingLibRow row = SelLib;
            if (row != null) RunSafe(() => FamilyEditWIN.ShowForLibrary(this, row.FamilyId));
        }

        /// <summary>Mở thư mục tệp .evnovik gốc; không còn tệp thì báo.</summary>
        private void LibShowFile()
        {
            BuildingLibRow row = SelLib;
            if (row == null) return;
            // When the source file is gone, the path is added to the warning only if the row has
            // one.
            if (!EvnovikUi.ShowFile(row.SrcPath)) Status("Không còn tệp gốc" + (row.SrcPath.Length > 0 ? ": " + row.SrcPath : "") + ".", true);
        }

        /// <summary>Phím tắt trên bảng thư viện: Delete gỡ khỏi dự án, F2 đổi tên, Enter Thuộc tính loại.</summary>
        private void GridLibs_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Keys typed inside a text box stay with the editor.
            if (System.Windows.Input.Keyboard.FocusedElement is System.Windows.Controls.TextBox) return;
            switch (e.Key)
            {
                case Key.Delete: e.Handled = true; LibUnload(); break;
                case Key.F2: e.Handled = true; LibRename(); break;
                case Key.Enter: e.Handled = true; LibTypes(); break;
            }
        }

        /// <summary>Bấm đúp vào dòng: mở Thuộc tính loại.</summary>
        private void GridLibs_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Acts only when the double-click landed inside a row, not on a header or an empty
            // area.
            if (RowAt(e.OriginalSource as DependencyObject) != null) LibTypes();
        }

        /// <summary>Chuột phải: chọn dòng dưới con trỏ trước khi menu mở.</summary>
        private void GridLibs_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            DataGridRow row = RowAt(e.OriginalSource as DependencyObject);
            // Selecting and focusing the row first makes the context menu, which reads `SelLib`,
            // act on the row under the cursor.
            if (row != null) { GridLibs.SelectedItem = row.Item; row.Focus(); }
        }

        /// <summary>
        /// Walks up from the hit element, using the visual parent for visuals and the logical
        /// parent otherwise, because content such as text runs is not in the visual tree.
        /// </summary>
        private static DataGridRow RowAt(DependencyObject d) { for (; d != null; d = d is System.Windows.Media.Visual || d is System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d)) if (d is DataGridRow r) return r; return null; }

        /// <summary>Menu bảng thư viện: có dòng chọn thì các lệnh của dòng; luôn kèm Nạp thư viện, Soạn thư viện từ tệp, Thư viện mới từ mẫu.</summary>
        private void GridLibs_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            // The menu is rebuilt on every opening from the current selection.
            ContextMenu cm = GridLibs.ContextMenu;
            if (cm == null) return;
            cm.Items.Clear();
            BuildingLibRow row = SelLib;
            // With no row selected, only the commands that need no family are offered.
            if (row == null)
            {
                cm.Items.Add(Item("Nạp thư viện...", () => Report(EvnovikUi.LoadNew(this)), true, "Chọn tệp .evnovik để nạp vào dự án"));
                cm.Items.Add(Item("Soạn thư viện từ tệp...", () => RunSafe(() => FamilyEditWIN.ShowForFile(this)), true, "Mở 1 tệp .evnovik để sửa tham số, loại, quy tắc, mặt tham chiếu, khối"));
                cm.Items.Add(NewLibMenu());
                return;
            }
            var def = Item("Thuộc tính loại... (Enter)", LibTypes, true, "Mở Thuộc tính loại, loại mặc định của thư viện");
            def.FontWeight = FontWeights.SemiBold;
            cm.Items.Add(def);
            cm.Items.Add(Item("Soạn thư viện...", LibEdit, true, "Sửa tham số, loại, quy tắc, mặt tham chiếu, khối của thư viện; lưu ra tệp hoặc nạp lại vào dự án"));
            cm.Items.Add(new Separator());
            // For a row whose source file is gone, the tooltip says a file will be asked for.
            cm.Items.Add(Item("Nạp lại", LibReload, true, row.Warn ? "Không còn tệp gốc: hỏi chọn tệp" : "Nạp lại từ " + row.SrcPath));
            cm.Items.Add(Item("Nạp lại từ tệp khác...", LibReloadFrom, true, "Chọn tệp .evnovik khác của cùng thư viện để nạp lại"));
            cm.Items.Add(Item("Đổi tên (F2)", LibRename, true));
            // Unloading stays enabled; when the family is still in use, the tooltip names the
            // usage.
            var uns = Item("Gỡ khỏi dự án (Delete)", LibUnload, true, row.Uses > 0 ? "Còn " + row.UsesText + " dùng thư viện này: xoá các đối tượng trước" : null);
            uns.Foreground = new SolidColorBrush(Color.FromRgb(0xC6, 0x28, 0x28));
            cm.Items.Add(uns);
            cm.Items.Add(new Separator());
            // Disabled when the source file no longer exists.
            cm.Items.Add(Item("Mở thư mục tệp gốc", LibShowFile, !row.Warn, row.Warn ? "Không còn tệp gốc" : row.SrcPath));
            cm.Items.Add(Item("Nạp thư viện...", () => Report(EvnovikUi.LoadNew(this)), true, "Chọn tệp .evnovik để nạp vào dự án"));
            cm.Items.Add(Item("Soạn thư viện từ tệp...", () => RunSafe(() => FamilyEditWIN.ShowForFile(this)), true, "Mở 1 tệp .evnovik để sửa tham số, loại, quy tắc, mặt tham chiếu, khối"));
            cm.Items.Add(NewLibMenu());
        }

        /// <summary>Menu "Thư viện mới từ mẫu": mỗi mẫu 1 mục mở Soạn thư viện mới.</summary>
        private MenuItem NewLibMenu()
        {
            var sub = Item("Thư viện mới từ mẫu", null, true, "Soạn thư viện mới: 1 khối chữ nhật, 1 loại theo mẫu chọn");
            IReadOnlyList<EvnovikTemplate> tpls;
            try { tpls = EvnovikTemplates.All; } catch { tpls = Array.Empty<EvnovikTemplate>(); }
            foreach (EvnovikTemplate t in tpls.OrderBy(x => x.RibbonOrder).ThenBy(x => x.CategoryName, StringComparer.CurrentCulture))
            { string tid = t.Id; sub.Items.Add(Item(t.CategoryName.Length > 0 ? t.CategoryName + "..." : t.Name + "...", () => FamilyEditWIN.ShowNew(this, tid), true, "Mẫu " + t.Name)); }
            if (sub.Items.Count == 0) sub.Items.Add(Item("Chưa có mẫu", null, false));
            return sub;
        }

        /// <summary>Các tệp .evnovik trong lần kéo thả (khác đuôi bỏ qua).</summary>
        private static string[] DroppedEvnovik(DragEventArgs e)
            => e.Data.GetDataPresent(DataFormats.FileDrop) && e.Data.GetData(DataFormats.FileDrop) is string[] all
                ? all.Where(EvnovikUi.IsEvnovikPath).ToArray() : Array.Empty<string>();

        /// <summary>Kéo tệp .evnovik vào cửa sổ: cho phép chép; thả xuống thì nạp vào dự án, báo ở tab Thư viện.</summary>
        private void Window_DragOver(object sender, DragEventArgs e)
        {
            // Only a drag that carries at least one .evnovik file shows the copy cursor. Everything
            // else shows no drop.
            e.Effects = DroppedEvnovik(e).Length > 0 ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        }

        /// <summary>
        /// Handles a drop by loading the dropped library files; other files only produce a warning.
        /// </summary>
        private void Window_Drop(object sender, DragEventArgs e)
        {
            string[] files = DroppedEvnovik(e);
            // Marked handled before any early return, so the drop never reaches other handlers.
            e.Handled = true;
            if (files.Length == 0) { Status("Chỉ nạp được tệp thư viện .evnovik.", true); return; }
            // The window is brought forward and switched to the library tab, so the load result
            // shows where the new rows appear.
            Activate();
            Tabs.SelectedItem = TabLibs;
            Dispatcher.BeginInvoke(new Action(() => RunSafe(() => Report(EvnovikUi.LoadFiles(this, files)))), Array.Empty<object>()); // nạp sau khi kéo thả kết thúc
        }

        #endregion

        /// <summary>
        /// Read on every use, so each handler works with the frame current at that moment.
        /// </summary>
        private static CoordProjFrame Pf => CoordFrameService.Instance.ProjFrame;

        /// <summary>Mở bàn Lưới trục, cao độ tầng; đã mở thì kích hoạt. Có dự án mới mở được; nhớ vị trí, kích thước lần đóng trước.</summary>
        public static void ShowFor(Window owner)
        {
            // An existing window is shown, restored from minimized and activated instead of
            // opening a second one.
            if (_open != null)
            {
                if (!_open.IsVisible) _open.Show();
                if (_open.WindowState == WindowState.Minimized) _open.WindowState = WindowState.Normal;
                _open.Activate();
                return;
            }
            // Opening requires a loaded project database.
            if (AnimSceneStore.TryGetDb() == null) { BTMessage.Show("Chưa mở dự án. Mở hoặc tạo dự án trước.", MessageInfo.Information, MessageButtons.OK, "Công trình"); return; }
            var win = new BuildingWIN();
            // The owner is set only when it is visible; otherwise the window starts centred on the
            // screen.
            if (owner != null && owner.IsVisible) win.Owner = owner; else win.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            if (_lastBounds is Rect r) // vị trí, kích thước lần đóng trước
            {
                win.WindowStartupLocation = WindowStartupLocation.Manual;
                win.Left = r.Left; win.Top = r.Top;
                // The position is always restored, but a remembered size is used only if it is not
                // below the window's minimum.
                if (r.Width >= win.MinWidth) win.Width = r.Width;
                if (r.Height >= win.MinHeight) win.Height = r.Height;
            }
            // Assigned before `Show`, so a repeat call during showing finds this instance.
            _open = win;
            win.Show();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            BuildingService svc = BuildingService.Instance;
            // The subscriptions are made before `EnsureProject` and the first `Fill`.
            svc.Changed += OnChanged;
            CoordFrameService.Instance.ProjChanged += OnChanged;
            svc.EnsureProject();
            Fill();
            // A corrupt store is reported as a warning. Otherwise, if the project has no levels of
            // its own but the IFC has some, a hint points to copying them.
            if (svc.LoadFailed) Status("Dữ liệu lưới trục, cao độ tầng của dự án bị hỏng, đã mở trống. Sửa lại sẽ ghi đè.", true);
            else if (svc.Doc.Levels.Count == 0 && BuildingService.IfcLevels().Count > 0)
                Status("Dự án chưa có cao độ tầng riêng: bấm Chép từ IFC để lấy các tầng của mô hình.", false);
            // IFC grid reading runs in the background: the first `Fill` sees `_ifcGrids` as null,
            // and `Refill` runs when the read completes.
            _ = LoadIfcGridsAsync();
            LibLoaded();
        }

        /// <summary>Đọc lưới trục trong IFC rồi dựng lại bảng.</summary>
        private async Task LoadIfcGridsAsync()
        {
            // A failed read is treated like no data, so the tracking column shows no IFC match.
            try { _ifcGrids = await BuildingService.IfcGridsAsync(); } catch (Exception) { _ifcGrids = null; }
            if (!_closed) Refill();
        }

        /// <summary>Đóng bàn: nhớ vị trí, kích thước, ngắt sự kiện.</summary>
        private void Window_Closed(object sender, EventArgs e)
        {
            _closed = true;
            // Skipped when minimized, so the bounds saved by an earlier close remain.
            if (WindowState != WindowState.Minimized) _lastBounds = new Rect(Left, Top, ActualWidth, ActualHeight); // nhớ để lần mở sau
            BuildingService.Instance.Changed -= OnChanged;
            CoordFrameService.Instance.ProjChanged -= OnChanged;
            LibClosed();
            // Cleared only if this window is the tracked instance.
            if (_open == this) _open = null;
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

        /// <summary>Esc ngoài ô nhập thì đóng bàn.</summary>
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Esc inside a text box is left to the editor.
            if (e.Key == Key.Escape && !(Keyboard.FocusedElement is TextBox))
            { e.Handled = true; Close(); }
        }

        /// <summary>Dữ liệu hoặc khung toạ độ đổi: dựng lại bảng; đang gõ thì để lúc rời ô; dự án đã đóng thì đóng bàn.</summary>
        private void OnChanged()
        {
            if (_closed) return;
            // Posted to the dispatcher, so the rebuild runs on the UI thread after the current
            // handler returns.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (_closed) return;
                // When the project is closed, the window closes instead of rebuilding.
                if (AnimSceneStore.TryGetDb() == null) { Close(); return; }
                if (TypingInGrid()) { _pendingFill = true; return; } // dựng lại lúc rời ô
                Fill();
            }));
        }

        /// <summary>Phần tử thuộc bảng <paramref name="grid"/> (theo cây hiển thị).</summary>
        private static bool IsInGrid(DependencyObject d, DependencyObject grid)
        {
            // Follows the visual tree only.
            for (; d != null; d = VisualTreeHelper.GetParent(d)) if (d == grid) return true;
            return false;
        }

        /// <summary>Dựng lại 2 bảng từ dữ liệu dự án, giữ hàng đang chọn; báo số tầng, trục lệch so với IFC.</summary>
        private void Fill()
        {
            // The try/finally guarantees `_filling` and `_pendingFill` are reset even if building
            // a row throws.
            _filling = true;
            try
            {
                BuildingDoc doc = BuildingService.Instance.Doc;
                CoordProjFrame pf = Pf;
                ChkShow3D.IsChecked = doc.Show3D;
                List<AnimLevel> ifc = BuildingService.IfcLevels();
                // Selection is kept by index, so after a reorder the same position may hold a
                // different row.
                int selLevel = GridLevels.SelectedIndex, selGrid = GridAxes.SelectedIndex;
                // The old rows are unsubscribed before clearing, so discarded rows no longer raise
                // edits.
                foreach (BuildingLevelRow r in _levels) r.Edited -= OnLevelEdited;
                foreach (BuildingGridRow r in _grids) r.Edited -= OnGridEdited;
                _levels.Clear();
                _grids.Clear();
                // Sorted by elevation. Each row's height is the gap to the next level up, and the
                // top level gets a blank height; levels at 0 and 3.6 show `Mm(3.6)` and "".
                List<BuildingLevel> lvs = doc.Levels.OrderBy(l => l.Elev).ToList();
                for (int i = 0; i < lvs.Count; i++)
                {
                    BuildingLevel lv = lvs[i];
                    // `MonitorText` returns null for a level not linked to IFC, empty for a match,
                    // and a mismatch text otherwise. When no IFC levels were read, a linked level
                    // shows as only "tracking".
                    string mon = BuildingService.MonitorText(lv, ifc);
                    var row = new BuildingLevelRow
                    {
                        Id = lv.Id, Ifc = lv.Ifc, IfcElev = lv.IfcElev, Elev = lv.Elev,
                        HeightText = i + 1 < lvs.Count ? Mm(lvs[i + 1].Elev - lv.Elev) : "",
                        MonitorText = mon == null ? "" : ifc.Count == 0 ? "Theo dõi tầng IFC \"" + lv.Ifc + "\"" : mon.Length == 0 ? "Khớp tầng IFC \"" + lv.Ifc + "\"" : mon,
                        MonitorTip = mon == null ? "Tầng tạo trong GalvoFen" : "Theo dõi tầng IFC \"" + lv.Ifc + "\"",
                        Warn = !string.IsNullOrEmpty(mon)
                    };
                    // The elevation is shown relative to `PbpZ`: with `PbpZ` = 1.2 and `Elev` =
                    // 4.8, the cell shows `Mm(3.6)`.
                    row.Init(lv.Name, Mm(lv.Elev - pf.PbpZ));
                    row.Edited += OnLevelEdited;
                    _levels.Add(row);
                }
                foreach (BuildingGrid g in doc.Grids)
                {
                    // Same null, empty and mismatch convention as for levels, checked against the
                    // IFC axes read so far.
                    string mon = BuildingService.GridMonitorText(g, _ifcGrids);
                    var row = new BuildingGridRow
                    {
                        Id = g.Id, LenText = Mm(g.Length),
                        MonitorText = mon == null ? "" : mon.Length == 0 ? (_ifcGrids == null || _ifcGrids.Count == 0 ? "Theo dõi trục IFC \"" + g.Ifc + "\"" : "Khớp trục IFC \"" + g.Ifc + "\"") : mon,
                        MonitorTip = mon == null ? "Trục tạo trong GalvoFen" : "Theo dõi trục IFC \"" + g.Ifc + "\"",
                        Warn = !string.IsNullOrEmpty(mon)
                    };
                    (double x1, double y1) = pf.ToPbp(g.X1, g.Y1);
                    (double x2, double y2) = pf.ToPbp(g.X2, g.Y2);
                    // The stored world endpoints are converted into the project frame for display.
                    row.Init(g.Name, Mm(x1), Mm(y1), Mm(x2), Mm(y2));
                    row.Edited += OnGridEdited;
                    _grids.Add(row);
                }
                if (selLevel >= 0 && selLevel < _levels.Count) GridLevels.SelectedIndex = selLevel;
                if (selGrid >= 0 && selGrid < _grids.Count) GridAxes.SelectedIndex = selGrid;
                int levelWarn = _levels.Count(r => r.Warn);
                int gridWarn = _grids.Count(r => r.Warn);
                // Each sync button is enabled only while that table has rows that differ from IFC.
                BtnLevelSync.IsEnabled = levelWarn > 0;
                BtnGridSync.IsEnabled = gridWarn > 0;
                // A level mismatch takes the status line; the grid mismatch message shows only
                // when no level differs.
                if (levelWarn > 0) { Status(levelWarn + " tầng lệch so với IFC (cột Theo dõi IFC). Bấm Cập nhật theo IFC để lấy cao độ mới.", true); return; }
                if (gridWarn > 0) Status(gridWarn + " trục lệch so với IFC (tab Lưới trục, cột Theo dõi IFC). Bấm Cập nhật theo IFC để đưa về đúng trục IFC.", true);
            }
            finally
            {
                _filling = false;
                // A completed rebuild satisfies any deferred request.
                _pendingFill = false;
            }
        }

        /// <summary>Enter trong ô nhập của bảng: ghi giá trị, rời ô.</summary>
        private void Cell_KeyDown(object sender, KeyEventArgs e)
        {
            // Only Enter in a cell text box is handled.
            if (e.Key != Key.Enter || !(sender is TextBox box)) return;
            e.Handled = true;
            // Pushes the typed text to the row before focus leaves, so the row sees the value even
            // if its binding updates only on lost focus.
            box.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
            // Clearing focus ends typing, which also lets a deferred rebuild run in
            // `Grid_LostKeyboardFocus`.
            Keyboard.ClearFocus();
        }

        /// <summary>Ô trong bảng nhận tiêu điểm: chọn dòng chứa ô.</summary>
        private void Grid_PreviewGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            var d = e.NewFocus as DependencyObject;
            while (d != null && !(d is DataGridRow)) d = d is System.Windows.Media.Visual || d is System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d);
            // Selects the row whose cell received focus, so the table's delete button acts on the
            // row being edited.
            if (d is DataGridRow row && !row.IsSelected) row.IsSelected = true;
        }

        /// <summary>Tiêu điểm rời cả 2 bảng: dựng lại bảng nếu lúc gõ dữ liệu đã đổi.</summary>
        private void Grid_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // Nothing to do unless a rebuild was deferred.
            if (!_pendingFill || !(sender is DependencyObject)) return;
            // Background priority lets focus settle on its new element before the check below.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (_closed || !_pendingFill) return;
                // Focus moved to another cell of either table, so the rebuild waits again.
                if (Keyboard.FocusedElement is DependencyObject focus && (IsInGrid(focus, GridLevels) || IsInGrid(focus, GridAxes))) return;
                Fill();
            }), System.Windows.Threading.DispatcherPriority.Background, Array.Empty<object>());
        }

        /// <summary>Dựng lại bảng; đang gõ trong bảng thì để lúc rời ô.</summary>
        private void Refill()
        {
            // Used after rejected edits and IFC reads, so a rebuild never replaces a cell while
            // the user is typing in it.
            if (TypingInGrid()) { _pendingFill = true; return; }
            Fill();
        }

        /// <summary>Ô nhập trong 1 trong 2 bảng đang giữ tiêu điểm.</summary>
        private bool TypingInGrid()
        {
            // False when focus is outside this window or not in a text box.
            if (!IsKeyboardFocusWithin || !(Keyboard.FocusedElement is TextBox box)) return false;
            return IsInGrid(box, GridLevels) || IsInGrid(box, GridAxes);
        }

        /// <summary>Ghi dữ liệu rồi dựng lại bảng; lỗi thì báo lỗi, thành công thì báo <paramref name="ok"/>.</summary>
        private bool Commit(BuildingDoc d, string ok)
        {
            // A failed commit still triggers a rebuild (or defers one), which puts the rows back
            // to the stored values.
            if (!BuildingService.Instance.Commit(d, out string err)) { Status(err ?? "Không ghi được.", true); if (TypingInGrid()) _pendingFill = true; else Fill(); return false; }
            // On success the rebuild is deferred only while the user is still typing in a cell.
            if (TypingInGrid()) _pendingFill = true; else Fill();
            if (ok != null) Status(ok, false);
            return true;
        }

        #region Bảng tầng

        /// <summary>Hàng tầng sửa xong: xử lý sau lượt hiện tại (Background).</summary>
        private void OnLevelEdited(BuildingLevelRow row)
        {
            // Edits raised while `Fill` builds rows are ignored.
            if (_filling) return;
            // Deferred to Background priority so the binding update and focus change of the edit
            // finish before it is validated.
            Dispatcher.BeginInvoke(new Action(() => LevelEditedNow(row)), System.Windows.Threading.DispatcherPriority.Background);
        }

        private void OnGridEdited(BuildingGridRow row)
        {
            if (_filling) return;
            Dispatcher.BeginInvoke(new Action(() => GridEditedNow(row)), System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>Ghi tên, cao độ của hàng tầng; tên trống hoặc trùng, cao độ sai hoặc trùng tầng khác thì báo.</summary>
        private void LevelEditedNow(BuildingLevelRow row)
        {
            if (_closed) return;
            // Works on a clone, so a rejected edit leaves the service document untouched; `Commit`
            // stores the clone.
            BuildingDoc d = BuildingService.Instance.Doc.Clone();
            BuildingLevel lv = d.Levels.FirstOrDefault(x => x.Id == row.Id);
            // If the row's level no longer exists, the tables are rebuilt from the current data.
            if (lv == null) { Fill(); return; }
            string name = (row.Name ?? "").Trim();
            if (name.Length == 0) { Status("Tên tầng không được để trống.", true); Refill(); return; }
            // Names are compared trimmed and case-insensitively against the other levels.
            if (d.Levels.Any(x => x.Id != lv.Id && string.Equals(x.Name.Trim(), name, StringComparison.CurrentCultureIgnoreCase))) { Status("Đã có tầng tên \"" + name + "\".", true); Refill(); return; }
            // `ParseMm` yields a value on the same scale as stored elevations, since it is
            // compared and added to them directly below.
            if (ParseMm(row.ElevText) is not double mm) { Status("Cao độ không hợp lệ: " + row.ElevText, true); Refill(); return; }
            double pbpZ = Pf.PbpZ;
            // An unchanged value keeps the exact stored elevation instead of the one rebuilt from
            // display text. With `PbpZ` = 0, typing 4.2 over 3.6 gives 4.2; typing 3.6 over 3.6
            // keeps the stored 3.6.
            double nh = Math.Abs(mm - (lv.Elev - pbpZ)) < 0.00005 ? lv.Elev : mm + pbpZ; // chưa đổi thì giữ giá trị cũ
            // Two levels closer than 0.0005 count as the same elevation.
            if (d.Levels.Any(x => x.Id != lv.Id && Math.Abs(x.Elev - nh) < 0.0005)) { Status("Đã có tầng ở cao độ " + Mm(nh - pbpZ) + " mm.", true); Refill(); return; }
            lv.Name = name; lv.Elev = nh;
            Commit(d, "Đã ghi " + name + ".");
        }

        /// <summary>Ghi tên, toạ độ của hàng trục; đầu trục không đổi thì giữ giá trị cũ; trục dưới 300 mm thì báo.</summary>
        private void GridEditedNow(BuildingGridRow row)
        {
            if (_closed) return;
            BuildingDoc d = BuildingService.Instance.Doc.Clone();
            BuildingGrid g = d.Grids.FirstOrDefault(x => x.Id == row.Id);
            if (g == null) { Fill(); return; }
            string name = (row.Name ?? "").Trim();
            if (name.Length == 0) { Status("Tên trục không được để trống.", true); Refill(); return; }
            if (d.Grids.Any(x => x.Id != g.Id && string.Equals(x.Name.Trim(), name, StringComparison.CurrentCultureIgnoreCase))) { Status("Đã có trục tên \"" + name + "\".", true); Refill(); return; }
            // All four coordinates must parse; a single bad value rejects the whole row.
            double?[] vals = { ParseMm(row.X1Text), ParseMm(row.Y1Text), ParseMm(row.X2Text), ParseMm(row.Y2Text) };
            if (vals.Any(v => v == null)) { Status("Toạ độ trục không hợp lệ.", true); Refill(); return; }
            CoordProjFrame pf = Pf;
            (double ox, double oy) = pf.ToPbp(g.X1, g.Y1);
            (double px, double py) = pf.ToPbp(g.X2, g.Y2);
            g.Name = name;
            // Each end is rewritten only if one of its coordinates moved by more than 0.00005, so
            // an untouched end keeps its exact world coordinates.
            if (Math.Abs(vals[0].Value - ox) > 0.00005 || Math.Abs(vals[1].Value - oy) > 0.00005) { (g.X1, g.Y1) = pf.FromPbp(vals[0].Value, vals[1].Value); }
            if (Math.Abs(vals[2].Value - px) > 0.00005 || Math.Abs(vals[3].Value - py) > 0.00005) { (g.X2, g.Y2) = pf.FromPbp(vals[2].Value, vals[3].Value); }
            // The length is checked after the ends were updated; below 0.3 the edit is refused and
            // nothing is stored.
            if (g.Length < 0.3) { Status("Trục quá ngắn (dưới 300 mm).", true); Refill(); return; }
            Commit(d, "Đã ghi trục " + name + ".");
        }

        /// <summary>Hiện hoặc ẩn lưới trục, cao độ tầng trong 3D View.</summary>
        private void ChkShow3D_Click(object sender, RoutedEventArgs e)
        {
            // Skips clicks raised while `Fill` sets the checkbox.
            if (_filling) return;
            BuildingDoc d = BuildingService.Instance.Doc.Clone();
            d.Show3D = ChkShow3D.IsChecked == true;
            Commit(d, d.Show3D ? "Đã hiện lưới trục, cao độ tầng trong 3D." : "Đã ẩn lưới trục, cao độ tầng trong 3D.");
        }

        /// <summary>Thêm tầng trên tầng cao nhất, cách bằng khoảng giữa 2 tầng trên cùng (mặc định 3,6 m).</summary>
        private void BtnLevelAdd_Click(object sender, RoutedEventArgs e)
        {
            BuildingDoc d = BuildingService.Instance.Doc.Clone();
            var lvs = d.Levels.OrderBy(l => l.Elev).ToList();
            // The step is the gap between the two highest levels, or 3.6 with fewer than two
            // levels. Levels at 0, 3.3 and 6.6 give a new level at 9.9; a single level at 2.0
            // gives 5.6.
            double step = lvs.Count >= 2 ? lvs[lvs.Count - 1].Elev - lvs[lvs.Count - 2].Elev : 3.6;
            // A gap under 0.3 falls back to 3.6.
            if (step < 0.3) step = 3.6;
            double pbpZ = Pf.PbpZ;
            // The first level is placed at `PbpZ`, which shows as 0 in the table.
            double elev = lvs.Count > 0 ? lvs[lvs.Count - 1].Elev + step : pbpZ;
            string name = BuildingDoc.NextLevelName(lvs, elev);
            d.Levels.Add(new BuildingLevel { Id = BuildingDoc.NewLevelId(), Name = name, Elev = elev });
            // The new level is selected by name after the commit has rebuilt the rows.
            if (Commit(d, "Đã thêm " + name + " ở cao độ " + Mm(elev - pbpZ) + " mm.")) SelectLevel(name);
        }

        /// <summary>Xoá tầng đang chọn.</summary>
        private void BtnLevelDel_Click(object sender, RoutedEventArgs e)
        {
            // Deleting needs a selected level row; otherwise only a warning is shown.
            if (GridLevels.SelectedItem is not BuildingLevelRow row) { Status("Chọn 1 tầng trong bảng trước.", true); return; }
            BuildingDoc d = BuildingService.Instance.Doc.Clone();
            // Removes by id, so levels that share a name are not affected.
            d.Levels.RemoveAll(x => x.Id == row.Id);
            Commit(d, "Đã xoá " + row.Name + ".");
        }

        private void BtnLevelCopyIfc_Click(object sender, RoutedEventArgs e)
        {
            List<AnimLevel> ifc = BuildingService.IfcLevels();
            // An empty list means the model's levels cannot be read yet, or the model has none.
            if (ifc.Count == 0) { Status("Chưa đọc được tầng IFC (mô hình chưa nạp xong hoặc IFC không có cao độ tầng).", true); return; }
            BuildingDoc d = BuildingService.Instance.Doc.Clone();
            int added = 0;
            foreach (AnimLevel l in ifc)
                if (!d.Levels.Any(x => x.Ifc == l.Name || string.Equals(x.Name, l.Name, StringComparison.CurrentCultureIgnoreCase)))
                { d.Levels.Add(new BuildingLevel { Id = BuildingDoc.NewLevelId(), Name = l.Name, Elev = l.Elevation.Value, Ifc = l.Name, IfcElev = l.Elevation }); added++; }
            if (added == 0) { Status("Các tầng IFC đã có đủ trong bảng.", false); return; }
            Commit(d, "Đã chép " + added + " tầng từ IFC (theo dõi thay đổi ở cột Theo dõi IFC).");
        }

        /// <summary>Cập nhật theo IFC: tầng theo dõi tầng IFC thì lấy cao độ hiện tại trong IFC.</summary>
        private void BtnLevelSync_Click(object sender, RoutedEventArgs e)
        {
            List<AnimLevel> ifc = BuildingService.IfcLevels();
            BuildingDoc d = BuildingService.Instance.Doc.Clone();
            int n = 0;
            foreach (BuildingLevel l in d.Levels)
                if (!string.IsNullOrEmpty(l.Ifc) && ifc.FirstOrDefault(x => x.Name == l.Ifc)?.Elevation is double el && Math.Abs(el - l.Elev) >= 0.0005)
                { l.Elev = el; l.IfcElev = el; n++; }
            if (n == 0) { Status("Không có tầng nào lệch so với IFC.", false); return; }
            Commit(d, "Đã cập nhật " + n + " tầng theo cao độ IFC.");
        }

        private void SelectLevel(string name)
        {
            // Finds the row by exact name among the rebuilt rows.
            BuildingLevelRow row = _levels.FirstOrDefault(x => x.Name == name);
            if (row != null) { GridLevels.SelectedItem = row; GridLevels.ScrollIntoView(row); }
        }

        #endregion

        #region Bảng trục

        /// <summary>Tạo lưới trục theo khoảng nhịp 2 phương, gốc, góc xoay, độ vươn hai đầu; thay hoặc thêm vào lưới đang có.</summary>
        private void BtnGridMake_Click(object sender, RoutedEventArgs e)
        {
            // `ParseSpans` reports a bad entry through its out text; a null list without an error
            // means that direction was left empty, as the next checks treat it.
            List<double> spX = ParseSpans(TxtSpanX.Text, out string eX);
            if (eX != null) { Status("Khoảng trục đứng không hợp lệ: " + eX, true); return; }
            List<double> spY = ParseSpans(TxtSpanY.Text, out string eY);
            if (eY != null) { Status("Khoảng trục ngang không hợp lệ: " + eY, true); return; }
            // At least one direction must have spans.
            if (spX == null && spY == null) { Status("Nhập khoảng cách trục đứng hoặc trục ngang.", true); return; }
            if (ParseMm(TxtOx.Text) is not double ox || ParseMm(TxtOy.Text) is not double oy) { Status("Gốc X, Y không hợp lệ.", true); return; }
            // The angle is a plain number in degrees; origin and extension use the same unit
            // parsing as other lengths.
            if (ParseNum(TxtAngle.Text) is not double ang) { Status("Góc xoay không hợp lệ.", true); return; }
            if (ParseMm(TxtExt.Text) is not double ext || ext < 0) { Status("Độ vươn không hợp lệ.", true); return; }
            BuildingDoc d = BuildingService.Instance.Doc.Clone();
            bool rep = ChkReplace.IsChecked == true;
            // Confirmation is asked only when grids would be replaced; answering no cancels
            // without changes.
            if (rep && d.Grids.Count > 0 && !BTMessage.Confirm("Thay " + d.Grids.Count + " trục đang có bằng lưới mới?", "Lưới trục", this, MessageInfo.Question, false)) return;
            if (rep) d.Grids.Clear();
            // `Positions` turns the spans into offsets along each direction; the last offset
            // serves below as that direction's full extent.
            List<double> sx = Positions(spX), sy = Positions(spY);
            // With X offsets ending at 12 and Y ending at 8, vertical axes run from -ext to 8 +
            // ext, and horizontal axes from -ext to 12 + ext.
            double len = sx.Count > 0 ? sx[sx.Count - 1] : 0, hg = sy.Count > 0 ? sy[sy.Count - 1] : 0; // bề dài trục đứng = mốc cuối phương ngang, và ngược lại
            // With only one direction given, the missing extent is the other's, but at least 6.
            if (sx.Count == 0) len = Math.Max(hg, 6); // chỉ có 1 phương: bề dài mặc định tối thiểu 6 m
            if (sy.Count == 0) hg = Math.Max(len, 6);
            // Rotation by the angle about the origin: at 90°, `ca` = 0 and `sa` = 1, so local (u,
            // v) maps to (ox - v, oy + u) before `FromPbp`.
            double a = ang * Math.PI / 180, ca = Math.Cos(a), sa = Math.Sin(a); CoordProjFrame pf = Pf; // khung và góc chụp 1 lần cho cả loạt
            (double, double) ToWorld(double u, double v) => pf.FromPbp(ox + u * ca - v * sa, oy + u * sa + v * ca);
            // Every name taken so far, including new ones, so `UniqueName` avoids clashes within
            // the batch.
            var used = d.Grids.Select(g => g.Name).ToList();
            string nx = (TxtNameX.Text ?? "").Trim(), ny = (TxtNameY.Text ?? "").Trim();
            int made = 0;
            for (int i = 0; i < sx.Count; i++) // trục đứng: 1, 2,...
            {
                // When replacing or starting empty, names follow the series from the X prefix
                // (default "1"); otherwise they continue after the existing names.
                string nm = UniqueName(rep || used.Count == 0 ? BuildingDoc.SeriesName(nx.Length > 0 ? nx : "1", i) : BuildingDoc.NextGridName(used, false), used);
                (double x1, double y1) = ToWorld(sx[i], -ext);
                (double x2, double y2) = ToWorld(sx[i], hg + ext);
                d.Grids.Add(new BuildingGrid { Id = BuildingDoc.NewGridId(), Name = nm, X1 = x1, Y1 = y1, X2 = x2, Y2 = y2 });
                used.Add(nm); made++;
            }
            for (int j = 0; j < sy.Count; j++) // trục ngang: A, B,...; thêm vào lưới có tên chữ thì nối tiếp vần
            {
                // Adding to a grid that has letter-only names continues the letter sequence;
                // otherwise names follow the series from the Y prefix (default "A").
                string nm = UniqueName(!rep && used.Any(s => Regex.IsMatch(s ?? "", "^[A-Za-z]+$")) ? BuildingDoc.NextGridName(used, true) : BuildingDoc.SeriesName(ny.Length > 0 ? ny : "A", j), used);
                (double x1, double y1) = ToWorld(-ext, sy[j]);
                (double x2, double y2) = ToWorld(len + ext, sy[j]);
                d.Grids.Add(new BuildingGrid { Id = BuildingDoc.NewGridId(), Name = nm, X1 = x1, Y1 = y1, X2 = x2, Y2 = y2 });
                used.Add(nm); made++;
            }
            // Counts per direction are reported only when both directions were made.
            Commit(d, "Đã tạo " + made + " trục" + (sx.Count > 0 && sy.Count > 0 ? " (" + sx.Count + " trục đứng, " + sy.Count + " trục ngang)." : "."));
        }

        /// <summary>
        /// Adds one axis parallel to the selected axis, or to the last one, at a fixed offset.
        /// </summary>
        private void BtnAxisAdd_Click(object sender, RoutedEventArgs e)
        {
            BuildingDoc d = BuildingService.Instance.Doc.Clone();
            BuildingGrid g;
            if (GridAxes.SelectedItem is BuildingGridRow row) g = d.Grids.FirstOrDefault(x => x.Id == row.Id);
            else g = d.Grids.LastOrDefault();
            // With no axis at all, a default axis "1" is made at x = 0 of the project frame, from
            // y = -3 to y = 15.
            if (g == null) { (double fx, double fy) = Pf.FromPbp(0, -3); (double tx, double ty) = Pf.FromPbp(0, 15); g = new BuildingGrid { Id = BuildingDoc.NewGridId(), Name = "1", X1 = fx, Y1 = fy, X2 = tx, Y2 = ty }; }
            else
            {
                (double ox, double oy) = Pf.ToPbp(g.X1, g.Y1);
                (double px, double py) = Pf.ToPbp(g.X2, g.Y2);
                // The unit normal is (dy, -dx) / length of the reference axis, computed in the
                // project frame.
                double dx = px - ox, dy = py - oy, len = Math.Sqrt(dx * dx + dy * dy); double nx = dy / len, ny = -dx / len; // pháp tuyến, hướng về phía dương
                // The normal is flipped so its dominant component is positive. An axis from (0, 0)
                // to (0, 10) gives (1, 0), so the new axis lies at x = 6.
                if (Math.Abs(nx) >= Math.Abs(ny) ? nx < 0 : ny < 0) { nx = -nx; ny = -ny; }
                // The flag is true for letter-only names and goes to `NextGridName` as its
                // letter-series switch.
                bool num = Regex.IsMatch(g.Name ?? "", @"^[A-Za-z]+$"); // tên chữ thì tiếp nối vần
                (double x1, double y1) = Pf.FromPbp(ox + nx * 6, oy + ny * 6);
                (double x2, double y2) = Pf.FromPbp(px + nx * 6, py + ny * 6);
                g = new BuildingGrid { Id = BuildingDoc.NewGridId(), Name = BuildingDoc.NextGridName(d.Grids.Select(x => x.Name), num), X1 = x1, Y1 = y1, X2 = x2, Y2 = y2 };
            }
            d.Grids.Add(g);
            // Selects the new row by id once the rebuilt rows exist.
            if (Commit(d, "Đã thêm trục " + g.Name + ".")) { var r = _grids.FirstOrDefault(x => x.Id == g.Id); if (r != null) { GridAxes.SelectedItem = r; GridAxes.ScrollIntoView(r); } }
        }

        private void BtnAxisDel_Click(object sender, RoutedEventArgs e)
        {
            // Deleting needs a selected axis row; otherwise only a warning is shown.
            if (GridAxes.SelectedItem is not BuildingGridRow row) { Status("Chọn 1 trục trong bảng trước.", true); return; }
            BuildingDoc d = BuildingService.Instance.Doc.Clone();
            d.Grids.RemoveAll(x => x.Id == row.Id);
            Commit(d, "Đã xoá trục " + row.Name + ".");
        }

        /// <summary>
        /// Reads the model's grid axes and copies the ones not yet in the table into the project.
        /// </summary>
        private async void BtnGridCopyIfc_Click(object sender, RoutedEventArgs e)
        {
            // The button is disabled during the asynchronous read so repeated clicks cannot start
            // overlapping copies; the finally block re-enables it.
            if (sender is Button btn) btn.IsEnabled = false;
            try
            {
                List<IfcGridInfo> fresh = await BuildingService.IfcGridsAsync();
                // If the window closed during the read, nothing is applied.
                if (_closed) return;
                _ifcGrids = fresh;
                // Null means the 3D area could not be read at all, unlike an empty list, which
                // means the model has no grid.
                if (fresh == null) { Status("Vùng 3D chưa sẵn sàng, thử lại sau giây lát.", true); return; }
                if (fresh.Count == 0) { Status("Không thấy lưới trục trong IFC. Mô hình mở trước bản này cần mở lại file IFC (app tự convert lại để đọc lưới trục); hoặc file IFC xuất không kèm Grid.", true); Refill(); return; }
                BuildingDoc d = BuildingService.Instance.Doc.Clone();
                int added = 0, skipped = 0;
                foreach (IfcGridInfo g in fresh)
                {
                    // IFC axes already tracked are skipped silently.
                    if (d.Grids.Any(x => x.Ifc == g.Name)) continue;
                    // An untracked axis with the same name blocks the copy and is counted as
                    // skipped.
                    if (d.Grids.Any(x => string.Equals(x.Name, g.Name, StringComparison.CurrentCultureIgnoreCase))) { skipped++; continue; }
                    d.Grids.Add(new BuildingGrid { Id = BuildingDoc.NewGridId(), Name = g.Name, X1 = g.X1, Y1 = g.Y1, X2 = g.X2, Y2 = g.Y2, Ifc = g.Name });
                    added++;
                }
                // Refills so the tracking column reflects the freshly read axes even though
                // nothing was added.
                if (added == 0) { Status(skipped > 0 ? "Các trục IFC đã có (hoặc trùng tên với trục đang có: " + skipped + " trục, đổi tên trục đó rồi chép lại)." : "Các trục IFC đã có đủ trong bảng.", false); Refill(); return; }
                Commit(d, "Đã chép " + added + " trục từ IFC (theo dõi thay đổi ở cột Theo dõi IFC)" + (skipped > 0 ? ", bỏ qua " + skipped + " trục trùng tên." : "."));
            }
            finally { if (sender is Button b) b.IsEnabled = true; }
        }

        /// <summary>
        /// Moves every tracked axis that differs from its IFC axis back onto it.
        /// </summary>
        private async void BtnGridSync_Click(object sender, RoutedEventArgs e)
        {
            List<IfcGridInfo> fresh = await BuildingService.IfcGridsAsync();
            if (_closed) return;
            // The fresh read replaces the cached axes used by the tracking column.
            _ifcGrids = fresh;
            if (fresh == null || fresh.Count == 0) { Status("Chưa đọc được lưới trục IFC.", true); Refill(); return; }
            BuildingDoc d = BuildingService.Instance.Doc.Clone();
            int n = 0;
            foreach (BuildingGrid g in d.Grids)
            {
                IfcGridInfo ifc = string.IsNullOrEmpty(g.Ifc) ? null : fresh.FirstOrDefault(x => x.Name == g.Ifc);
                // Only axes linked to an IFC axis that still exists, and whose tracking text
                // reports a mismatch, are moved.
                if (ifc == null || string.IsNullOrEmpty(BuildingService.GridMonitorText(g, fresh))) continue;
                BuildingService.SnapGridToIfc(g, ifc);
                n++;
            }
            // Refills so the tracking column reflects the fresh read even when nothing moved.
            if (n == 0) { Status("Không có trục nào lệch so với IFC.", false); Refill(); return; }
            Commit(d, "Đã cập nhật " + n + " trục theo IFC.");
        }

        /// <summary>
        /// Deletes every axis after a confirmation.
        /// </summary>
        private void BtnAxisClear_Click(object sender, RoutedEventArgs e)
        {
            BuildingDoc d = BuildingService.Instance.Doc.Clone();
            // Nothing to confirm when there are no axes.
            if (d.Grids.Count == 0) return;
            if (!BTMessage.Confirm("Xoá toàn bộ " + d.Grids.Count + " trục?", "Lưới trục", this, MessageInfo.Warning, true)) return;
            d.Grids.Clear();
            Commit(d, "Đã xoá toàn bộ lưới trục.");
        }

        #endregion

        /// <summary>Mở mặt bằng 2D.</summary>
        private async void BtnPlan2D_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                (bool ok, string err) = await PlanViewService.OpenAsync();
                // A failure without its own message gets a generic one.
                if (!ok) Status(err ?? "Không mở được mặt bằng.", true);
            }
            catch (Exception ex) { Status("Không mở được mặt bằng: " + ex.Message, true); }
        }

        #region Trợ tá

        /// <summary>Dòng trạng thái ở dưới; cảnh báo thì màu đỏ.</summary>
        private void Status(string text, bool warn = false)
        {
            TxtStatus.Text = text;
            // Warnings are drawn in firebrick; other messages use the `BeltarixDarkBlueBrush`
            // resource.
            TxtStatus.Foreground = warn ? Brushes.Firebrick : (Brush)FindResource("BeltarixDarkBlueBrush");
        }

        #endregion
    }
}
