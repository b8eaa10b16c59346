/*
 * Builds the earthwork, shoring and retaining-wall lines of an estimate from the volumes of the
 * project terrain and lets the user pick which lines to apply. On load it fetches the volumes
 * asynchronously. Each rebuild then combines the terrain document, those volumes, the current
 * combo-box options and freshly reloaded norm templates, and compares the result against the
 * existing estimate items. Checking a line only recounts the status text. OK hands the chosen
 * lines back through Result and stores the options in a static shared by every instance, so the
 * next dialog restores them.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using GalvoFen.Models;
using GalvoFen.Services;

namespace GalvoFen.Terrain;

/// <summary>Hộp thoại tính dự toán từ khối lượng địa hình.</summary>
public partial class TerrainEstimateWIN : Window
{
    // Nhớ lựa chọn trong phiên làm việc.
    private static readonly TerrainEstOptions _last = new();

    /// <summary>
    /// Reloaded on every rebuild, so template edits made while the dialog is open are picked up.
    /// </summary>
    private readonly NormTemplateService _templates;
    /// <summary>
    /// Snapshot taken once at construction; every rebuild compares against this same list.
    /// </summary>
    private readonly List<EstimateItem> _items;

    /// <summary>Các dòng được chọn đưa vào dự toán (dòng có mã định mức hoặc dòng cần xoá).</summary>
    public List<TerrainEstLine> Result { get; private set; } = new();

    /// <summary>
    /// Stays null until a successful volume calculation, and Rebuild and Option_Changed do nothing
    /// while it is null.
    /// </summary>
    private TerrainVolumeResult _vol;
    private List<TerrainEstLine> _lines = new();
    /// <summary>
    /// False while the constructor restores saved selections, so any SelectionChanged raised then
    /// is ignored and no rebuild runs before volumes exist.
    /// </summary>
    private bool _ready;

    public TerrainEstimateWIN(NormTemplateService templates, IEnumerable<EstimateItem> items)
    {
        InitializeComponent();
        _templates = templates;
        _items = items.ToList();

        // Khôi phục lựa chọn lần trước.
        CbbPit.SelectedValue = _last.PitTemplate;
        CbbPitBucket.SelectedValue = _last.PitMachine;
        CbbBackfill.SelectedValue = _last.BackfillTemplate;
        CbbGradeCut.SelectedValue = _last.GradeCutTemplate;
        CbbGradeBucket.SelectedValue = _last.GradeMachine;
        CbbGradeFill.SelectedValue = _last.GradeFillTemplate;
        CbbShoreInstall.SelectedValue = _last.ShoreInstallTemplate;
        CbbRentRound.SelectedValue = _last.RentRound;
        CbbKpMode.SelectedValue = _last.KpMode;
        CbbDwConc.SelectedValue = _last.DwConcrete;
        CbbDwSlurry.SelectedValue = _last.DwSlurry;
        CbbDwSteel.SelectedValue = _last.DwSteel;
        CbbSheetMethod.SelectedValue = _last.SheetMethod;
        CbbSheetMode.SelectedValue = _last.SheetMode;
        _ready = true;
    }

    /// <summary>
    /// The volume task can fail, return null or return a result with Ok false, and each case leaves
    /// its own message without setting _vol.
    /// </summary>
    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        var doc = TerrainService.Instance.Doc;
        if (doc.Ground == null)
        { TxtStatus.Text = "Dự án chưa có địa hình (nút Terrain ở 3D View)."; return; }
        if (doc.Pits.Count == 0 && doc.Areas.Count == 0 && doc.Walls.Count == 0)
        { TxtStatus.Text = "Địa hình chưa có hố đào, san nền, tường chắn."; return; }

        TxtStatus.Text = "Đang tính khối lượng địa hình...";
        TerrainVolumeResult vol = null;
        try { vol = await TerrainBridge.VolumesAsync(); }
        catch (Exception ex) { TxtStatus.Text = "Không tính được khối lượng: " + ex.Message; return; }
        // The window may have been closed during the await; in that case stop before touching the
        // controls.
        if (!IsLoaded) return;
        // A null result means the 3D view could not answer, which is reported differently from a
        // calculation that ran and failed.
        if (vol == null)
        { TxtStatus.Text = "3D View chưa sẵn sàng: mở tab 3D View (dựng địa hình) rồi bấm lại."; return; }
        if (!vol.Ok)
        { TxtStatus.Text = vol.Reason ?? "Không tính được khối lượng."; return; }

        _vol = vol;
        Rebuild();
    }

    /// <summary>Đọc các ComboBox thành TerrainEstOptions.</summary>
    private TerrainEstOptions Options() => new()
    {
        PitTemplate = CbbPit.SelectedValue as string ?? "auto",
        PitMachine = CbbPitBucket.SelectedValue as string ?? "mmyo08m3",
        BackfillTemplate = CbbBackfill.SelectedValue as string ?? "DAP_DAT_DAMCAMTAY70",
        GradeCutTemplate = CbbGradeCut.SelectedValue as string ?? "DAO_SAN_MD",
        GradeMachine = CbbGradeBucket.SelectedValue as string ?? "mmyo125m3",
        GradeFillTemplate = CbbGradeFill.SelectedValue as string ?? "SANDAM_DAT_LUBANHTHEP16",
        ShoreInstallTemplate = CbbShoreInstall.SelectedValue as string ?? "LD_KHUNGDAN_SANDAO",
        RentRound = CbbRentRound.SelectedValue as string ?? "day",
        KpMode = CbbKpMode.SelectedValue as string ?? "rent",
        DwConcrete = CbbDwConc.SelectedValue as string ?? "pump",
        DwSlurry = CbbDwSlurry.SelectedValue as string ?? "bentonite",
        DwSteel = CbbDwSteel.SelectedValue as string ?? "150|0.75",
        SheetMethod = CbbSheetMethod.SelectedValue as string ?? "ep",
        SheetMode = CbbSheetMode.SelectedValue as string ?? "rent"
    };

    private void Option_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (!_ready || _vol == null) return;
        Rebuild();
    }

    /// <summary>Xây lại bảng dòng dự toán theo lựa chọn hiện tại.</summary>
    private void Rebuild()
    {
        if (_vol == null) return;   // khối lượng chưa tính xong: Window_Loaded sẽ gọi lại
        // Build appends its warnings here; an exception message is added too, and all of them are
        // shown together below.
        var warn = new List<string>();
        try
        {
            // Nạp lại mẫu định mức (có thể đã sửa ở tab Định mức từ lúc mở cửa sổ).
            _templates.Load(false);
            _lines = TerrainEstimate.Build(TerrainService.Instance.Doc, _vol, Options(), _templates, warn,
                TerrainService.Instance.LastBuild);
            // Tình trạng liên kết tính MỘT lần; bấm chọn dòng chỉ cập nhật ô trạng thái.
            TerrainEstimate.Compare(_lines, _items);
        }
        catch (Exception ex)
        { _lines = new List<TerrainEstLine>(); warn.Add("Không dựng được dòng dự toán: " + ex.Message); }
        // On failure an empty list is bound, so the grid, warning box and status still refresh
        // instead of showing stale lines.
        GridLines.ItemsSource = _lines;
        TxtWarn.Text = string.Join("\n", warn);
        TxtWarn.Visibility = warn.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        UpdateStatus();
    }

    private void ChkLine_Click(object sender, RoutedEventArgs e) => UpdateStatus();

    /// <summary>Cập nhật dòng trạng thái theo số dòng đang chọn (Add/Update/Remove).</summary>
    private void UpdateStatus()
    {
        // A line can be applied only if it is checked and either has a norm or is a removal, so a
        // checked "add" without a norm is not counted. BtnOk_Click uses the same filter.
        var st = _lines.Where(l => l.Include && (l.Norm != null || l.Action == "remove")).ToList();
        BtnOk.IsEnabled = st.Count > 0;
        // OK is disabled before this early return, so an empty table always leaves it disabled.
        if (_lines.Count == 0) { TxtStatus.Text = "Không có khối lượng đất, hệ chống, tường chắn nào để đưa vào dự toán."; return; }
        int add = st.Count(l => l.Action == "add");
        // Quantity changes and norm changes both count as updates.
        int upd = st.Count(l => l.Action is "qty" or "norm");
        int rem = st.Count(l => l.Action == "remove");
        // Unchanged lines are counted over all lines, checked or not.
        int same = _lines.Count(l => l.Action == "same");
        var parts = new List<string>();
        if (add > 0) parts.Add("thêm " + add);
        if (upd > 0) parts.Add("cập nhật " + upd);
        if (rem > 0) parts.Add("xoá " + rem);
        // For example, 2 adds, 1 update and 3 unchanged lines give "Sẽ thêm 2, cập nhật 1 dòng dự
        // toán. 3 dòng không đổi."
        TxtStatus.Text = (parts.Count > 0 ? "Sẽ " + string.Join(", ", parts) + " dòng dự toán." : "Chưa chọn dòng nào.")
            + (same > 0 ? " " + same + " dòng không đổi." : "");
    }

    private void BtnOk_Click(object sender, RoutedEventArgs e)
    {
        // Must match the filter in UpdateStatus so the applied lines equal the counts the user
        // saw.
        var res = _lines.Where(l => l.Include && (l.Norm != null || l.Action == "remove")).ToList();
        if (res.Count == 0) return;
        var o = Options();
        // Options are remembered only on OK; cancelling keeps the previously saved choices.
        _last.PitTemplate = o.PitTemplate; _last.PitMachine = o.PitMachine; _last.BackfillTemplate = o.BackfillTemplate;
        _last.GradeCutTemplate = o.GradeCutTemplate; _last.GradeMachine = o.GradeMachine;
        _last.GradeFillTemplate = o.GradeFillTemplate; _last.ShoreInstallTemplate = o.ShoreInstallTemplate;
        _last.RentRound = o.RentRound; _last.KpMode = o.KpMode; _last.DwConcrete = o.DwConcrete;
        _last.DwSlurry = o.DwSlurry; _last.DwSteel = o.DwSteel;
        _last.SheetMethod = o.SheetMethod; _last.SheetMode = o.SheetMode;
        Result = res;
        // Setting DialogResult closes the window when it was opened with ShowDialog.
        DialogResult = true;
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    // Enter (khi không đang chọn trong ComboBox) = Huỷ.
    private void Window_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // While focus is on a combo item or an open drop-down, Enter is left to the combo box to
        // confirm the selection.
        if (Keyboard.FocusedElement is ComboBoxItem or ComboBox { IsDropDownOpen: true }) return;
        // Outside a combo box, Enter cancels the dialog instead of accepting it.
        if (e.Key == System.Windows.Input.Key.Enter) { e.Handled = true; DialogResult = false; }
    }
}
