/*
 * WPF dialog code-behind that gathers settings for a 4D simulation video export and returns them
 * through Options when the dialog closes with DialogResult true. The constructor seeds the
 * controls from the project date span, the view-model speed and static fields remembered from the
 * previous export in this session. It then wires handlers so that choosing a non-zero quality,
 * grade or blur, or a 2560/3840 resolution, ticks frame-by-frame, and unticking frame-by-frame
 * resets those combos to index 0. The speed slider and text box mirror each other under the
 * _syncing guard, and every input change recomputes the duration estimate and enables or disables
 * Export.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using GalvoFen.Services;
using GalvoFen.Sets;

namespace GalvoFen.TimeLiner;

/// <summary>
/// Hộp thoại "Xuất video mô phỏng 4D": khoảng ngày cần quay, tốc độ mô phỏng, độ phân giải/chất lượng,
/// HUD và tiêu đề, camera có bay theo diễn hoạt hay đứng yên, và cờ chờ model tải xong.
/// Kết quả trả ngoài qua <see cref="Options"/>.
/// </summary>
public partial class Video4DExportWIN : Window
{
    private readonly TimeLinerVM _vm;
    private readonly DateTime _pStart;   // ngày bắt đầu dự án (chặn dải ngày)
    private readonly DateTime _pEnd;     // ngày kết thúc dự án

    /// <summary>
    /// Set to true around programmatic writes so the slider, text and date handlers do not re-enter
    /// each other, and UpdateEstimate runs once when the write is done.
    /// </summary>
    private bool _syncing;               // khoá đồng bộ ô số ↔ slider, và lúc dựng UI ban đầu
    // Tuỳ chọn lần xuất trước: mỗi lần mở hộp thoại giữ nguyên các lựa chọn đã chọn trước đó.
    private static double? _lastSpeed;
    /// <summary>
    /// Reapplied through Math.Clamp against the combo's item count, so a stored index beyond the
    /// list falls back to the last item.
    /// </summary>
    private static int _lastResolutionIndex;
    private static bool _lastHud = true, _lastCaption = true;
    private static bool _lastCamera = true, _lastWait = true, _lastFrames = true;

    /// <summary>
    /// Assigned only in Export_Click, so it stays null unless the dialog closed with DialogResult
    /// true.
    /// </summary>
    public Video4DExportOptions Options { get; private set; } = null!;

    private static readonly CultureInfo Vi = new("vi-VN");

    public Video4DExportWIN(TimeLinerVM vm, bool viewerShown)
    {
        InitializeComponent();
        _vm = vm ?? throw new ArgumentNullException(nameof(vm));

        _pStart = vm.Project.ProjectStart.Date;
        _pEnd = vm.Project.ProjectEnd.Date;

        string? defName = GalvoFen.Services.TimeLinerService.Instance.Definitions.FirstOrDefault(d => d.Id == vm.DefinitionId)?.Name?.Trim();
        if (string.IsNullOrEmpty(defName)) defName = "Tiến độ";
        TxtDefName.Text = $"Tiến độ: {defName}";
        TxtDefName.ToolTip = defName;
        // The day count is the rounded difference of the two dates, e.g. 01/01 → 31/01 shows 30
        // ngày.
        TxtProjectSpan.Text = $"{_pStart:dd/MM/yyyy} → {_pEnd:dd/MM/yyyy}  ({(int)Math.Round((_pEnd - _pStart).TotalDays):N0} ngày)";

        _syncing = true;
        // The calendar limits are set only when the end date is not before the start date, but the
        // two selections are set either way.
        if (_pEnd >= _pStart) { DpFrom.DisplayDateStart = DpTo.DisplayDateStart = _pStart; DpFrom.DisplayDateEnd = DpTo.DisplayDateEnd = _pEnd; }
        DpFrom.SelectedDate = _pStart;
        DpTo.SelectedDate = _pEnd;

        // Uses the previous export's speed, otherwise the view-model speed, rounded and clamped to
        // 1..60. For example, a stored 0.5 rounds to even as 0 and is then raised to 1.
        double initSpeed = Math.Clamp(Math.Round(_lastSpeed ?? vm.SimSpeed), 1, 60);
        SldSpeed.Value = initSpeed;
        TxtSpeed.Text = initSpeed.ToString("0", Vi);
        CbbResolution.SelectedIndex = Math.Clamp(_lastResolutionIndex, 0, CbbResolution.Items.Count - 1);
        ChkHud.IsChecked = _lastHud;
        ChkCaption.IsChecked = _lastCaption;
        TxtCaption.Text = defName;
        TxtCaption.IsEnabled = _lastCaption;
        ChkWait.IsChecked = _lastWait;
        ChkFrames.IsChecked = _lastFrames;
        CbbQuality.ItemsSource = CameraAnimationService.ExportQualities.Select(q => q.Label).ToList();
        CbbQuality.SelectedIndex = CameraAnimationService.CurrentExportQuality;
        // Each of the three effect combos gets a matching pair of handlers: a non-zero choice
        // forces frame-by-frame on, and unticking frame-by-frame sets that combo back to 0.
        CbbQuality.SelectionChanged += (_, _) => { if (CbbQuality.SelectedIndex > 0) ChkFrames.IsChecked = true; };
        ChkFrames.Unchecked += (_, _) => { if (CbbQuality.SelectedIndex > 0) CbbQuality.SelectedIndex = 0; };
        CbbGrade.ItemsSource = CameraAnimationService.ExportGrades.Select(g => g.Label).ToList();
        CbbGrade.SelectedIndex = CameraAnimationService.CurrentExportGrade;
        CbbGrade.SelectionChanged += (_, _) => { if (CbbGrade.SelectedIndex > 0) ChkFrames.IsChecked = true; };
        ChkFrames.Unchecked += (_, _) => { if (CbbGrade.SelectedIndex > 0) CbbGrade.SelectedIndex = 0; };
        CbbBlur.ItemsSource = CameraAnimationService.ExportBlurs.Select(b => b.Label).ToList();
        CbbBlur.SelectedIndex = CameraAnimationService.CurrentExportBlur;
        CbbBlur.SelectionChanged += (_, _) => { if (CbbBlur.SelectedIndex > 0) ChkFrames.IsChecked = true; };
        ChkFrames.Unchecked += (_, _) => { if (CbbBlur.SelectedIndex > 0) CbbBlur.SelectedIndex = 0; };
        CbbResolution.SelectionChanged += (_, _) =>
        {
            // The resolution is read from the selected item's string Tag. Only tags that start
            // with 2560 or 3840 force frame-by-frame.
            if (CbbResolution.SelectedItem is System.Windows.Controls.ComboBoxItem { Tag: string tag } &&
                (tag.StartsWith("2560") || tag.StartsWith("3840")))
                ChkFrames.IsChecked = true;
        };

        // Camera bay theo diễn hoạt có bật "Đồng bộ mô phỏng 4D":
        // hiện tên diễn hoạt để người dùng biết sẽ bám theo cái nào; không có thì tắt hẳn tuỳ chọn camera.
        var sync = SetVM.FindSync4DAnimation();
        // Camera sync is offered only when an animation marked for 4D sync exists and has at least
        // one keyframe. Otherwise the box is unticked and disabled.
        if (sync != null && CameraAnimationService.GetKeyframes(sync).Count > 0)
        {
            ChkCamera.Content = $"Camera bay theo diễn hoạt \"{sync.Name}\" (Đồng bộ 4D)";
            ChkCamera.IsChecked = _lastCamera;
            ChkCamera.IsEnabled = true;
            TxtCameraHint.Text = "Bỏ tick: camera đứng yên ở góc nhìn hiện tại (vẫn xoay/zoom tay được trong lúc ghi).";
        }
        else
        {
            ChkCamera.Content = "Camera bay theo diễn hoạt \"Đồng bộ 4D\"";
            ChkCamera.IsChecked = false;
            ChkCamera.IsEnabled = false;
            TxtCameraHint.Text = "Chưa có diễn hoạt nào bật \"Đồng bộ mô phỏng 4D\" (panel Sets, Camera): camera sẽ đứng yên ở góc nhìn hiện tại, vẫn xoay/zoom tay được trong lúc ghi.";
        }

        // The hint shows only when the viewer was not visible when the dialog opened.
        TxtHiddenNote.Visibility = viewerShown ? Visibility.Collapsed : Visibility.Visible;

        // The guard is cleared first so the estimate and Export state reflect the seeded values.
        _syncing = false;
        UpdateEstimate();

        // Focus vào nút Xuất ngay khi mở hộp thoại.
        Loaded += (_, _) => BtnExport.Focus();
    }

    #region Tốc độ ↔ ước tính thời lượng

    private void SldSpeed_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_syncing || TxtSpeed == null) return;           // TxtSpeed còn null khi Slider đặt Value trong InitializeComponent
        _syncing = true;
        // The text shows the slider value rounded to a whole number.
        TxtSpeed.Text = Math.Round(e.NewValue).ToString("0", Vi);
        _syncing = false;
        UpdateEstimate();
    }

    private void TxtSpeed_LostFocus(object sender, RoutedEventArgs e) => CommitSpeedText();
    private void TxtSpeed_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) { CommitSpeedText(); e.Handled = true; }
    }

    private void CommitSpeedText()
    {
        if (_syncing) return;
        // Accepts either a comma or a dot as the decimal mark. Text that cannot be parsed, or is
        // not finite, falls back to the current slider value.
        if (!double.TryParse((TxtSpeed.Text ?? "").Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double v) || !double.IsFinite(v))
            v = SldSpeed.Value;
        v = Math.Clamp(v, 0.5, 365);
        _syncing = true;
        // The text keeps the 0.5..365 value, while the slider is clamped to its own
        // Minimum/Maximum, so the two can differ for values outside the slider's range.
        SldSpeed.Value = Math.Clamp(v, SldSpeed.Minimum, SldSpeed.Maximum);
        // Whole numbers print with no decimals and fractions with one, e.g. 2.5 shows as "2,5" in
        // vi-VN.
        TxtSpeed.Text = v.ToString(v % 1 == 0 ? "0" : "0.#", Vi);
        _syncing = false;
        UpdateEstimate();
    }

    /// <summary>Tốc độ hiện hành (ngày/giây) đọc từ ô số để ước tính chính xác incl. giá trị người dùng vừa gõ.</summary>
    private double CurrentSpeed()
    {
        // Prefers the typed value so the estimate and export follow text that has not yet been
        // committed. A non-positive or unreadable value falls back to the slider, with a minimum
        // of 1.
        if (double.TryParse((TxtSpeed.Text ?? "").Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double v) && double.IsFinite(v) && v > 0)
            return Math.Clamp(v, 0.5, 365);
        return Math.Max(1, SldSpeed.Value);
    }

    private void Input_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_syncing) return;
        UpdateEstimate();
    }

    private void BtnWholeProject_Click(object sender, RoutedEventArgs e)
    {
        _syncing = true;
        DpFrom.SelectedDate = _pStart;
        DpTo.SelectedDate = _pEnd;
        _syncing = false;
        UpdateEstimate();
    }

    /// <summary>
    /// An empty picker falls back to the project bound. Only the lower bound of "from" and the
    /// upper bound of "to" are clamped, so "from" can still lie after "to"; callers check this.
    /// </summary>
    private (DateTime from, DateTime to) CurrentRange()
    {
        DateTime from = DpFrom.SelectedDate?.Date ?? _pStart;
        DateTime to = DpTo.SelectedDate?.Date ?? _pEnd;
        if (from < _pStart) from = _pStart;
        if (to > _pEnd) to = _pEnd;
        return (from, to);
    }

    private void UpdateEstimate()
    {
        if (TxtEstimate == null || BtnExport == null) return;
        var (from, to) = CurrentRange();
        // A span under one day, including from equal to to or reversed dates, shows a warning and
        // disables Export.
        if ((to - from).TotalDays < 1) { TxtEstimate.Text = "\"Đến ngày\" phải sau \"Từ ngày\""; BtnExport.IsEnabled = false; return; }
        BtnExport.IsEnabled = true;
        var est = TimeSpan.FromSeconds(Math.Round(Video4DExportOptions.EstimateSeconds(from, to, CurrentSpeed())));
        // For example, 125 s gives "2 phút 05 giây", and 45 s gives "45 giây".
        string t = est.TotalMinutes >= 1 ? $"{(int)est.TotalMinutes} phút {est.Seconds:00} giây" : $"{est.Seconds} giây";
        TxtEstimate.Text = $"≈ {t}  ({(to - from).TotalDays:N0} ngày tiến độ)";
    }

    #endregion

    private void ChkCaption_Changed(object sender, RoutedEventArgs e)
    {
        // Null-checked because the checkbox can raise this event during InitializeComponent,
        // before TxtCaption is assigned.
        if (TxtCaption != null) TxtCaption.IsEnabled = ChkCaption.IsChecked == true;
    }

    private void Export_Click(object sender, RoutedEventArgs e)
    {
        CommitSpeedText();   // chốt giá trị đang gõ dở (nút Xuất đã focus nên LostFocus chưa bắn)
        var (from, to) = CurrentRange();
        // Checked again here because Enter or a direct click can reach Export with a range that
        // UpdateEstimate has not yet re-evaluated.
        if ((to - from).TotalDays < 1)
        {
            BTMessage.Show("\"Đến ngày\" phải sau \"Từ ngày\" ít nhất 1 ngày.", MessageInfo.Warning, MessageButtons.OK, "Xuất video 4D", this);
            return;
        }
        int w = 1920, h = 1080;
        // A tag such as "2560x1440" splits into width and height. A missing or malformed tag keeps
        // 1920x1080.
        if (CbbResolution.SelectedItem is System.Windows.Controls.ComboBoxItem { Tag: string tag } && tag.Split('x') is { Length: 2 } wh
            && int.TryParse(wh[0], out int pw) && int.TryParse(wh[1], out int ph)) { w = pw; h = ph; }

        // From uses the project's full ProjectStart timestamp when the range starts at the first
        // day. To is the day after the chosen end date, capped at ProjectEnd, so the last selected
        // day is included; e.g. an end of 10/03 becomes 11/03 00:00.
        Options = new Video4DExportOptions
        {
            From = from <= _pStart ? _vm.Project.ProjectStart : from,
            To = to.AddDays(1) > _vm.Project.ProjectEnd ? _vm.Project.ProjectEnd : to.AddDays(1),
            DaysPerSecond = CurrentSpeed(),
            Width = w, Height = h, Fps = 30,
            ShowHud = ChkHud.IsChecked == true,
            Caption = ChkCaption.IsChecked == true ? TxtCaption.Text?.Trim() : null,
            UseCameraSync = ChkCamera.IsEnabled && ChkCamera.IsChecked == true,
            WaitForModel = ChkWait.IsChecked == true,
            FrameByFrame = ChkFrames.IsChecked == true,
        };

        // Ghi nhớ cho lần mở tiếp theo của session (xem [static] _last*).
        _lastSpeed = Options.DaysPerSecond;
        _lastResolutionIndex = CbbResolution.SelectedIndex;
        _lastHud = Options.ShowHud;
        _lastCaption = ChkCaption.IsChecked == true;
        // The camera choice is remembered only while the box was enabled, so an export without a
        // sync animation keeps the earlier preference.
        if (ChkCamera.IsEnabled) _lastCamera = ChkCamera.IsChecked == true;
        _lastWait = Options.WaitForModel;
        _lastFrames = Options.FrameByFrame;
        // Effect selections are stored only for frame-by-frame exports; otherwise they reset to 0.
        // Math.Max turns a -1 "no selection" into 0.
        CameraAnimationService.CurrentExportQuality = Options.FrameByFrame ? Math.Max(0, CbbQuality.SelectedIndex) : 0;
        CameraAnimationService.CurrentExportGrade = Options.FrameByFrame ? Math.Max(0, CbbGrade.SelectedIndex) : 0;
        CameraAnimationService.CurrentExportBlur = Options.FrameByFrame ? Math.Max(0, CbbBlur.SelectedIndex) : 0;

        // Setting DialogResult closes the modal dialog, which tells the caller that Options is
        // filled.
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Escape closes the dialog as a cancel, the same as the Cancel button, and leaves Options
        // unset.
        if (e.Key == Key.Escape) { DialogResult = false; e.Handled = true; }
    }
}
