using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using GalvoFen.Anim4D;
using GalvoFen.Browsers;
using GalvoFen.Panels;
using GalvoFen.Services;

namespace GalvoFen.Types;

/// <summary>
/// Bộ Loại hiện trong Panel Thuộc tính: mỗi loại một ô (nửa trên mở bộ chọn,
/// nút "Chỉnh sửa..." mở bộ thông số), bên dưới là nhãn thông số mờ và ghi chú.
/// Bấm nửa trên thì Popup ngay dưới ô có ô TÌM + danh sách: ảnh, cột tên + thông số,
/// dòng đang gán chữ đậm, bấm là đổi ngay. Chuột phải: Sửa / Đổi tên / Nhân bản / Xoá.
/// </summary>
public partial class TypeSelectorUC : UserControl
{
    public sealed class TypeItem
    {
        public string Id { get; init; } = "";
        public string Name { get; init; } = "";
        public string Summary { get; init; } = "";
        public string Tip { get; init; } = "";
        public System.Windows.Media.ImageSource? Image { get; init; }
        public FontWeight Weight { get; init; } = FontWeights.Normal;
        public bool Free { get; init; }                 // gói thư viện chưa dùng trong dự án
        /// <summary>
        /// Library packages not yet used in the project are shown at 60% opacity.
        /// </summary>
        public double Fade => Free ? 0.6 : 1;
        public string Group { get; init; } = "";
    }

    /// <summary>Khung ô loại: họ + loại + ảnh + ghi chú.</summary>
    public sealed class SlotView
    {
        public SlotView(TypeSlot s) => S = s;
        public TypeSlot S { get; }
        public string FamilyName => S.FamilyName;
        public string TypeName => S.TypeName;
        public System.Windows.Media.ImageSource? Image => S.Image;
        public string Footer => S.Footer;
        public string Note => S.Note;
        /// <summary>
        /// With only a note, the tooltip is the note. With both a tip and a note, it is the tip, a
        /// blank line, then the note. Otherwise it is the tip alone.
        /// </summary>
        public string Tip => S.Note.Length > 0 ? S.Tip.Length > 0 ? S.Tip + "\n\n" + S.Note : S.Note : S.Tip;
        public string FooterTip => S.Note.Length > 0 ? S.Footer + "\n" + S.Note : S.Footer;
        public string EditTip => S.EditTip;
        public bool CanEdit => S.CanEdit;
        // Tên tự động cho trình đọc màn hình: họ + loại.
        public string AutoName => "Loại: " + S.FamilyName + ", " + S.TypeName;
        public System.Windows.Visibility NoteVis => S.Note.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        public System.Windows.Visibility ArrowVis => S.CanChange ? Visibility.Visible : Visibility.Collapsed;
        public System.Windows.Input.Cursor Cur => S.CanChange ? Cursors.Hand : Cursors.Arrow;
    }

    private TypeSel? _sel;
    private SlotView? _pop;                 // nửa trên đang có bộ chọn đổi loại
    private const string LibRo = "Gói thư viện là loại có sẵn, chỉ xem ở đây: đổi tên, sửa gói ở thư viện Anim.";
    private const string LibFree = "Gói thư viện chưa dùng trong dự án: chọn thì đổi sang gói này, " +
                                   "loại mang tên gói tự có. Đổi tên, xoá ở loại đó.";
    private string? _closedFam;                           // ô vừa đóng bộ chọn: bấm lại ngay là bỏ
    private DateTime _closedAt = DateTime.MinValue;       // (Popup Closed rồi mới Click — StaysOpen=false)

    public TypeSelectorUC()
    {
        InitializeComponent();
        Loaded += (_, _) =>
        {
            // Unsubscribing first keeps a single handler when Loaded fires more than once, for
            // example on tab switches, because Unloaded and Loaded can alternate.
            TypeService.Instance.Changed -= OnTypes;
            TypeService.Instance.Changed += OnTypes;
        };
        // Rời ngăn thuộc tính (chuyển sang tab khác) thì Popup bám tab cũ phải đóng
        Unloaded += (_, _) =>
        {
            TypeService.Instance.Changed -= OnTypes;
            // A popup left open would stay anchored to a tab that is no longer shown.
            Pop.IsOpen = false;
        };
        // F2 đổi tên loại của ô đang có tiêu điểm
        PreviewKeyDown += OnPreviewKey;
    }

    /// <summary>Hiện bộ loại; null hoặc rỗng thì ẩn.</summary>
    public void Show(TypeSel? sel)
    {
        _sel = sel;
        // A null selection or one with no slots also closes the picker and clears the list, so
        // that no stale cell stays bound.
        if (sel == null || sel.Slots.Count == 0) { Pop.IsOpen = false; SlotList.ItemsSource = null; Visibility = Visibility.Collapsed; return; }
        var vms = sel.Slots.Select(s => new SlotView(s)).ToList();
        SlotList.ItemsSource = vms;
        Visibility = Visibility.Visible;
        // Bộ dựng lại: bám lại ô đang mở bộ chọn, không còn thì đóng.
        if (Pop.IsOpen && _pop != null
            && vms.FirstOrDefault(v => v.S.Family == _pop.S.Family && v.S.CanChange) is { } p) { _pop = p; FillList(); }
        else if (Pop.IsOpen && _pop != null) Pop.IsOpen = false;
    }

    private void OnTypes(TypeChange c)
    {
        // Change notifications may arrive on any thread. They are re-posted to the UI thread
        // before the control is touched.
        if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(() => OnTypes(c)); return; }
        if (!TypeSelBuilder.FollowsTypes(_sel)) return;
        // Bảng loại đổi: dựng lại bộ để ô hiện loại mới nhất.
        try
        {
            // Exceptions from the rebuild are swallowed so that a failed refresh leaves the old
            // cells on screen.
            if (DataContext is PropertyVM vm) vm.RefreshTypeSel();  // Panel vẫn là nguồn sự thật
            else Show(TypeSelBuilder.Rebuild(_sel));                  // dùng ngoài Panel
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Falls back to the main window when the control is not inside a window.
    /// </summary>
    private Window? Owner => Window.GetWindow(this) ?? Application.Current?.MainWindow;
    private void Warn(string text)
    {
        try { BTMessage.Show(Owner, text, "Loại", MessageButtons.OK, MessageInfo.Warning, MessageResult.None); } catch (Exception) { }
    }

    // ---------------- Bộ chọn (Popup dưới ô) ----------------

    private void Box_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not SlotView sv || !sv.S.CanChange) return;
        // Bấm ô để đóng Popup: Closed chạy trước Click → cùng ô trong 300 ms là bỏ;
        // bấm ô khác thì mở tiếp.
        if (_closedFam == sv.S.Family && (DateTime.UtcNow - _closedAt).TotalMilliseconds < 300) return;
        // Clicking a cell to close its picker reaches here after Pop_Closed has already run,
        // because StaysOpen is false. The 300 ms check above drops that click so the picker does
        // not reopen. A click on a different cell still opens it.
        OpenFor(sv, (FrameworkElement)sender);
    }

    private void OpenFor(SlotView sv, FrameworkElement target)
    {
        _pop = sv;
        Pop.PlacementTarget = target;          // ngay dưới ô
        // The popup is at least 250 wide, otherwise the cell width plus 8. A 300-wide cell gives
        // 308; a 200-wide cell gives 250.
        PopBox.Width = Math.Max(250, target.ActualWidth + 8);
        TbFind.Text = "";
        FillList();
        Pop.IsOpen = true;
        // Focus is deferred at Input priority so the popup's content is in the visual tree before
        // the search box takes the keyboard. Focusing it synchronously right after IsOpen can
        // miss.
        Dispatcher.BeginInvoke(new Action(() => { TbFind.Focus(); Keyboard.Focus(TbFind); }),
                               System.Windows.Threading.DispatcherPriority.Input);
    }

    /// <summary>
    /// Records when and for which family the picker closed, so Box_Click can tell a "click to
    /// close" apart from a real reopen. _pop is kept, because Show and the menu actions still need
    /// the last cell.
    /// </summary>
    private void Pop_Closed(object? sender, EventArgs e) { _closedAt = DateTime.UtcNow; _closedFam = _pop?.S.Family; }

    private void FillList()
    {
        if (_pop == null) return;
        if (_pop.S.IsLib) { FillLibList(_pop.S); return; }
        var fam = RetainingFamilies.Get(_pop.S.Family); if (fam == null) return;
        string q = ProjectBrowserLogic.Fold(TbFind.Text);
        var cur = _pop.S.TypeId;
        var items = new List<TypeItem>();
        foreach (var t in TypeService.Instance.Of(fam.Id))
        {
            string summary = fam.Summary(fam.Canon(t.Values));
            // The query and the searched text are both folded by ProjectBrowserLogic.Fold and
            // compared ordinally. The searched text joins the name, the parameter summary and the
            // type mark. An empty query keeps every type.
            if (q.Length > 0 && !ProjectBrowserLogic.Fold(t.Name + " " + summary + " " + t.TypeMark).Contains(q, StringComparison.Ordinal)) continue;
            items.Add(new TypeItem
            {
                Id = t.Id,
                Name = t.Name,
                Summary = summary,
                Image = TypePreview.Icon(fam.Id, t.Values),
                Tip = TypeSelBuilder.TypeTip(fam, t, TypeService.Instance.Uses,
                    "Bấm để gán loại này cho đối tượng đang chọn. Chuột phải: Sửa loại, Đổi tên (F2), Nhân bản, Xoá (Delete)."),
                Weight = t.Id == cur ? FontWeights.Bold : FontWeights.Normal,
            });
        }
        LstTypes.ItemsSource = items;
        // The selection starts on the assigned type, otherwise on the first row. With no rows
        // nothing is selected and nothing is scrolled.
        var sel = items.FirstOrDefault(i => i.Id == cur) ?? items.FirstOrDefault();
        LstTypes.SelectedItem = sel;
        if (sel != null) LstTypes.ScrollIntoView(sel);
    }

    /// <summary>Danh sách mẫu thư viện cho ô Mẫu; mẫu chưa dùng trong dự án thì mờ.</summary>
    private void FillLibList(TypeSlot s)
    {
        string q = ProjectBrowserLogic.Fold(TbFind.Text);
        var cur = s.TypeId;
        var items = new List<TypeItem>();
        if (LibTypeSource.IsOn)
        {
            // Thư viện theo dự án: nhóm theo gói nguồn
            foreach (var r in LibTypeSource.Instance.Choices(s.LibGroup))
            {
                if (q.Length > 0 && !ProjectBrowserLogic.Fold(r.Name + " " + r.Header + " " + r.Summary).Contains(q, StringComparison.Ordinal)) continue;
                items.Add(new TypeItem
                {
                    Id = r.Id, Name = r.Name, Summary = r.Summary, Group = r.Header,
                    Free = r.IsFree, Tip = r.Tip,
                    Image = TypeSelBuilder.LibThumb(r.Lib) ?? TypePreview.Simple("site"),
                    Weight = r.Id == cur ? FontWeights.Bold : FontWeights.Normal,
                });
            }
            ShowLib(items, cur);
            return;
        }
        foreach (var c in TypeSelBuilder.LibChoices(s.LibGroup))
        {
            string hdr = TypeSelBuilder.LibHeader(c, s.LibGroup);
            if (q.Length > 0 && !ProjectBrowserLogic.Fold(c.Name + " " + hdr + " " + c.Tip).Contains(q, StringComparison.Ordinal)) continue;
            items.Add(new TypeItem
            {
                Id = c.Id,
                Name = c.Name,
                Summary = c.Tip,
                Image = TypeSelBuilder.LibThumb(c.Id) ?? TypePreview.Simple("site"),
                Tip = c.Name + (c.Tip.Length > 0 ? "\n" + c.Tip : "")
                    + "\n" + (c.Id == cur ? "Mẫu đang dùng." : "Bấm để đổi đối tượng đang chọn sang mẫu này (giữ vị trí, góc xoay, tiến độ)."),
                Weight = c.Id == cur ? FontWeights.Bold : FontWeights.Normal,
                Group = hdr,
            });
        }
        ShowLib(items, cur);
    }

    /// <summary>Mẫu hiện trong ListBox — nhiều gói thì nhóm theo gói, một gói thì danh sách phẳng</summary>
    private void ShowLib(List<TypeItem> items, string? cur)
    {
        // Groups are shown only when there is more than one distinct Group. If every item shares
        // one header, including "", the list stays flat.
        if (items.Select(i => i.Group).Distinct().Count() > 1)
        {
            // Nhóm theo gói nguồn
            var view = new System.Windows.Data.ListCollectionView(items);
            view.GroupDescriptions.Add(new System.Windows.Data.PropertyGroupDescription(nameof(TypeItem.Group)));
            LstTypes.ItemsSource = view;
        }
        else LstTypes.ItemsSource = items;

        var sel = items.FirstOrDefault(i => i.Id == cur) ?? items.FirstOrDefault();
        LstTypes.SelectedItem = sel;
        if (sel != null) LstTypes.ScrollIntoView(sel);
    }

    /// <summary>Bộ đang mở là thư viện (ô Mẫu)</summary>
    private bool LibPop => _pop?.S.IsLib == true;
    private static bool LibRoItem(string? id) => !LibTypeSource.IsOn || id == null || id.StartsWith("@pack:", StringComparison.Ordinal);
    private static void LibNote() { try { Bim3dUndoService.Report(LibTypeSource.IsOn ? LibFree : LibRo); } catch (Exception) { } }

    /// <summary>
    /// Refills only while the picker is open. OpenFor clears the text before opening, which fires
    /// this with the popup closed, and then OpenFor calls FillList itself, so the list is built
    /// once rather than twice.
    /// </summary>
    private void TbFind_TextChanged(object sender, TextChangedEventArgs e) { if (Pop.IsOpen) FillList(); }

    private void Move(int d)
    {
        int n = LstTypes.Items.Count; if (n == 0) return;
        // The new index is clamped to the list. With 10 rows and index 8, PageDown (+6) gives 9.
        // With nothing selected (-1), Down gives 0 and Up gives 0.
        int i = Math.Max(0, Math.Min(n - 1, LstTypes.SelectedIndex + d));
        LstTypes.SelectedIndex = i;
        LstTypes.ScrollIntoView(LstTypes.SelectedItem);
    }
    private TypeItem? Current => LstTypes.SelectedItem as TypeItem;

    private void TbFind_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Down:   e.Handled = true; Move(1); break;
            case Key.Up:     e.Handled = true; Move(-1); break;
            case Key.PageDown: e.Handled = true; Move(6); break;
            case Key.PageUp:   e.Handled = true; Move(-6); break;
            case Key.Enter:  e.Handled = true; if (Current is { } c) Choose(c.Id); break;
            case Key.Escape: e.Handled = true; ClosePop(); break;
            case Key.F2: e.Handled = true;
                if (LibPop && LibRoItem(Current?.Id)) { LibNote(); break; }
                if (Current is { } r) Later(() => DoRename(r.Id)); break;
        }
    }

    private void Lst_KeyDown(object sender, KeyEventArgs e)
    {
        var it = Current;
        switch (e.Key)
        {
            case Key.Enter: e.Handled = true; if (it != null) Choose(it.Id); break;
            case Key.Escape: e.Handled = true; ClosePop(); break;
            case Key.F2: e.Handled = true;
                if (LibPop && LibRoItem(it?.Id)) { LibNote(); break; }
                if (it != null) Later(() => DoRename(it.Id)); break;
            case Key.Delete: e.Handled = true;
                if (LibPop && LibRoItem(it?.Id)) { LibNote(); break; }
                if (it != null) Later(() => DoDelete(it.Id)); break;
        }
    }

    private void Item_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is TypeItem it) { e.Handled = true; Choose(it.Id); }
    }

    private void ClosePop()
    {
        Pop.IsOpen = false;
        try { Pop.PlacementTarget?.Focus(); } catch { }
    }

    /// <summary>Đóng bộ chọn rồi chạy việc sau trên Dispatcher.</summary>
    private void Later(Action a)
    {
        // The popup is closed first and the action runs later at Background priority, so dialogs
        // and warnings open after the picker has gone. Any exception from the action is swallowed
        // so it cannot escape the dispatcher.
        Pop.IsOpen = false;
        Dispatcher.BeginInvoke(new Action(() => { try { a(); } catch (Exception) { } }),
                               System.Windows.Threading.DispatcherPriority.Background);
    }

    private void Choose(string id)
    {
        // The cell is captured before closing. Picking the type already assigned does nothing.
        var sv = _pop;
        ClosePop();
        if (sv == null || sv.S.TypeId == id) return;
        // The warning is also deferred so it appears after the picker and its focus handling have
        // finished.
        if (Assign(sv.S, id) is { } err) Later(() => Warn(err));   // Cảnh báo sau khi khép lại
    }

    // Gán loại cho host của ô; với thư viện thì đổi gói / mẫu.
    private static string? Assign(TypeSlot s, string id)
    {
        if (!s.IsLib) return TypeService.Instance.Assign(s.Family, s.Hosts, id);
        // Thư viện không theo dự án: đổi gói. Theo dự án: "@pack:" là gói, còn lại là mẫu.
        if (!LibTypeSource.IsOn)
            return SiteProps.SwapLib(s.Hosts, id);
        // "@pack:" is 6 characters, so id[6..] passes only the package key. For example,
        // "@pack:road" becomes "road".
        return id.StartsWith("@pack:", StringComparison.Ordinal)
            ? SiteProps.SwapLib(s.Hosts, id[6..]) : SiteProps.SwapType(s.Hosts, id);
    }

    // ---------------- Menu: Sửa / Đổi tên / Nhân bản / Xoá ----------------
    // Menu hẳn, style như mọi right-click khác.

    private MenuItem Mi(string header, Action run, bool bold = false, bool enabled = true, string? tip = null)
    {
        var it = new MenuItem { Header = header, IsEnabled = enabled };
        if (tip != null)
        { it.ToolTip = tip; ToolTipService.SetShowOnDisabled(it, true); }
        if (TryFindResource("BeltarixMenuItem") is Style style) it.Style = style;
        if (bold) it.FontWeight = FontWeights.Bold;
        it.Click += (_, _) => Later(run);
        return it;
    }
    private ContextMenu Menu(IEnumerable<MenuItem> items)
    {
        var m = new ContextMenu();
        if (TryFindResource("BeltarixContextMenu") is Style style) m.Style = style;
        foreach (var it in items) m.Items.Add(it);
        return m;
    }

    private void Lst_RightDown(object sender, MouseButtonEventArgs e)
    {
        // The row is resolved from the element actually clicked. A click outside any row, or with
        // no picker open, is left to WPF.
        var cont = ItemsControl.ContainerFromElement(LstTypes, (DependencyObject)e.OriginalSource) as ListBoxItem;
        if (cont?.DataContext is not TypeItem it || _pop == null) return;
        e.Handled = true;
        cont.IsSelected = true;
        var sv = _pop;
        var def = TypeService.Instance.Get(it.Id);
        ContextMenu menu;
        if (!sv.S.IsLib || !LibTypeSource.IsOn || LibRoItem(it.Id))
        {
            // Loại thường: Sửa / Đổi tên / Nhân bản / Xoá; mẫu thư viện chỉ xem:
            // chọn mẫu + mở thư viện.
            menu = sv.S.IsLib
                ? Menu(new MenuItem[]
                {
                    Mi("Chọn mẫu này (Enter)", () => { _pop = sv; ChooseFor(sv, it.Id); }, bold: true, enabled: sv.S.TypeId != it.Id),
                    Mi("Đổi tên (F2)", () => { }, enabled: false, tip: LibTypeSource.IsOn ? LibFree : LibRo),
                    Mi("Xoá (Delete)", () => { }, enabled: false, tip: LibTypeSource.IsOn ? LibFree : LibRo),
                    Mi("Mở thư viện (Bố trí mặt bằng)", () => SiteLayoutWIN.ShowFor(Owner)),
                })
                : Menu(new MenuItem[]
                {
                    Mi("Chọn loại này (Enter)", () => { _pop = sv; ChooseFor(sv, it.Id); }, bold: true, enabled: sv.S.TypeId != it.Id),
                    Mi("Sửa loại...", () => EditType(sv.S, it.Id)),
                    Mi("Đổi tên (F2)", () => DoRename(it.Id)),
                    Mi("Nhân bản...", () => DoDuplicate(it.Id)),
                    Mi("Xoá (Delete)", () => DoDelete(it.Id), enabled: def != null && !def.IsSystem),
                });
        }
        else menu = Menu(new MenuItem[]
        {
            Mi("Chọn loại này (Enter)", () => { _pop = sv; ChooseFor(sv, it.Id); }, bold: true, enabled: sv.S.TypeId != it.Id),
            Mi("Sửa loại...", () => EditType(sv.S, it.Id)),
            Mi("Đổi tên (F2)", () => DoRename(it.Id)),
            Mi("Nhân bản...", () => DoDuplicate(it.Id)),
            Mi("Xoá (Delete)", () => DoDelete(it.Id), enabled: def != null && !def.IsSystem),
            Mi("Mở thư viện (Bố trí mặt bằng)", () => SiteLayoutWIN.ShowFor(Owner)),
        });
        // While the context menu is open, the picker must not close on the outside click.
        // Menu.Closed restores StaysOpen=false and gives focus back to the list if the picker is
        // still open.
        Pop.StaysOpen = true;   // thao tác menu thì chỉ menu đóng, bộ chọn còn đó
        menu.Closed += (_, _) =>
        {
            Pop.StaysOpen = false;
            if (Pop.IsOpen) LstTypes.Focus();
        };
        menu.PlacementTarget = cont;
        menu.IsOpen = true;
    }
    /// <summary>
    /// Warns directly rather than through Later, because menu actions already run through Later
    /// after the picker has closed.
    /// </summary>
    private void ChooseFor(SlotView sv, string id) { if (sv.S.TypeId != id && Assign(sv.S, id) is { } err) Warn(err); }

    private void Box_RightUp(object sender, MouseButtonEventArgs e)
    {
        object? dc = (sender as FrameworkElement)?.DataContext;
        if (dc is not SlotView sv) return;
        if (sv.S.IsLib && LibTypeSource.IsOn && sv.S.TypeId != null && sv.S.CanEdit)
        {
            // Thư viện theo dự án: mẫu theo dự án sửa được tại ô loại —
            // cùng bộ ba + đổi loại + mở thư viện.
            e.Handled = true;
            var el = (FrameworkElement)sender;
            string tid = sv.S.TypeId;
            var m = Menu(new MenuItem[]
            {
                Mi("Sửa loại...", () => EditType(sv.S, tid), bold: true),
                Mi("Đổi tên loại (F2)", () => DoRename(tid)),
                Mi("Nhân bản loại...", () => DoDuplicate(tid)),
                Mi("Đổi loại...", () => OpenFor(sv, el)),
                Mi("Mở thư viện (Bố trí mặt bằng)", () => SiteLayoutWIN.ShowFor(Owner)),
            });
            m.PlacementTarget = el; m.IsOpen = true;
            return;
        }
        if (sv.S.IsLib)
        {
            e.Handled = true;
            var el = (FrameworkElement)sender;
            var m = Menu(new MenuItem[]
            {
                Mi("Đổi mẫu thư viện...", () => OpenFor(sv, el), bold: true),
                Mi("Mở thư viện (Bố trí mặt bằng)", () => SiteLayoutWIN.ShowFor(Owner)),
            });
            m.PlacementTarget = el; m.IsOpen = true;
            return;
        }
        // A cell with no assigned type, or one that cannot be edited, gets no menu and the
        // right-click passes through.
        if (sv.S.TypeId == null || !sv.S.CanEdit) return;
        e.Handled = true;
        string id = sv.S.TypeId;
        _ = TypeService.Instance.Get(id);
        var menu = Menu(new MenuItem[]
        {
            Mi("Sửa loại...", () => EditType(sv.S, id), bold: true),
            Mi("Đổi tên loại (F2)", () => DoRename(id)),
            Mi("Nhân bản loại...", () => DoDuplicate(id)),
        });
        menu.PlacementTarget = (FrameworkElement)sender;
        menu.IsOpen = true;
    }

    private void OnPreviewKey(object sender, KeyEventArgs e)
    {
        // F2 is left alone while the picker is open, because the picker's own key handlers deal
        // with it. It is also left alone while a TextBox has focus, so renaming text there still
        // works.
        if (Pop.IsOpen || e.Key != Key.F2 || Keyboard.FocusedElement is TextBox) return;
        if ((Keyboard.FocusedElement as FrameworkElement)?.DataContext is not SlotView sv
            || sv.S.TypeId is not { } id || !sv.S.CanEdit) return;
        e.Handled = true;
        Later(() => DoRename(id));
    }

    /// <summary>Nút "Sửa loại" ở ô (đổi thông số loại của đối tượng đang chọn).</summary>
    private void Edit_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not SlotView sv || !sv.S.CanEdit || sv.S.TypeId == null) return;
        EditType(sv.S, sv.S.TypeId);
    }

    /// <summary>
    /// Sửa loại: mở bộ thông số của loại đang gán. OK thì gán loại trả về cho
    /// đối tượng đang chọn; Cancel hoặc cùng loại thì không đổi gì.
    /// </summary>
    private void EditType(TypeSlot s, string typeId)
    {
        // The prompt names the count only when there are several objects. For example, Count 3
        // gives "3 đối tượng đang chọn".
        string who = s.Count == 1 ? "đối tượng đang chọn" : s.Count + " đối tượng đang chọn";
        string? nid = TypePropertiesWIN.ShowFor(Owner, s.Family, typeId,
            "Bấm OK: " + who + " dùng loại đang hiện ở ô Loại.");
        // A null result means the dialog was cancelled. An unchanged id means the same type was
        // kept, so nothing is reassigned.
        if (nid == null || nid == s.TypeId) return;
        if (Assign(s, nid) is { } err) Warn(err);
    }

    private string? AskName(string title, string def)
    {
        var dlg = new SimpleTextInputDialog(title, "Tên loại:", def) { Owner = Owner };
        // The name is trimmed. Cancel returns null, which is different from an empty name.
        return dlg.ShowDialog() == true ? (dlg.InputText ?? "").Trim() : null;
    }

    private void DoRename(string id)
    {
        var t = TypeService.Instance.Get(id); if (t == null) return;
        // Keeping the same name skips the service call.
        var ans = AskName("Đổi tên loại", t.Name); if (ans == null || ans == t.Name) return;
        if (TypeService.Instance.Rename(id, ans) is { } err) Warn(err);
    }

    private void DoDuplicate(string id)
    {
        var t = TypeService.Instance.Get(id); if (t == null) return;
        // The suggested name is made unique within the family so the default answer does not
        // collide.
        var ans = AskName("Nhân bản loại", TypeCore.UniqueName(TypeService.Instance.All, t.Family, t.Name, null));
        if (ans == null) return;
        if (TypeService.Instance.Duplicate(id, ans, out _) is { } err) Warn(err);
    }

    private void DoDelete(string id)
    {
        var t = TypeService.Instance.Get(id); if (t == null) return;
        // Checks run in this order: system types are refused, types in use are refused with their
        // usage, and only then is the user asked to confirm.
        if (t.IsSystem) { Warn("Loại có sẵn \"" + t.Name + "\" không xoá được (sửa rồi muốn trả lại thì dùng Khôi phục mặc định ở Sửa loại)."); return; }
        var u = TypeService.Instance.Uses(id);
        if (u.Total > 0) { Warn("Loại \"" + t.Name + "\" đang dùng cho " + u.Text + ". Gán loại khác cho các đối tượng đó trước khi xoá."); return; }
        if (!BTMessage.Confirm("Xoá loại \"" + t.Name + "\"?", "Loại", Owner, MessageInfo.Warning, true)) return;
        if (TypeService.Instance.Delete(id) is { } err) Warn(err);
    }
}
