/*
 * Turns drawings from the 3D view, task picks, phase edits and wizard clicks into changes on the
 * selected pit's dig stages, then shows the resulting excavation plan. Most edits end in
 * ApplyDigNow with a status text and the stage id, which rebuilds the plan. The plan that comes
 * back feeds a list of playback steps whose keys encode stage, lane and fill, and the chosen step
 * is sent to the 3D view. The _digFilling flag makes selection and edit handlers ignore events
 * while lists are rebuilt, and _digSelSync stops the two stage grids from echoing each other's
 * selection.
 */
using System.Globalization;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using GalvoFen.Coord;

namespace GalvoFen.Terrain;

public partial class TerrainWIN : Window {
  // Dựng ngay từ dấu vẽ ở 3D View; không tạo undo (việc sửa là khi chỉnh kích thước ở panel).
  private void OnDigDrawn(TerrainDrawnPit d) {
    // The tag has the form kind:pitId or kind:pitId:stageId; a tag with fewer than two parts is
    // dropped without a message.
    var parts = d.Tag.Split(':');
    if (parts.Length < 2) { return; }
    var row = _digPits.FirstOrDefault(x => x.Pit.Id == parts[1]);
    if (row == null) { Status("Hố không còn trong dự án.", true); return; }
    // The drawn pit becomes the selected row, so the rebuild that follows works on the pit the
    // drawing belongs to.
    if (!ReferenceEquals(SelectedDig, row)) { GridDig.SelectedItem = row; }
    // Only the first two coordinates of each vertex are kept, each rounded to 3 decimals.
    var poly = d.Poly.Select(q => new[] { Math.Round(q[0], 3), Math.Round(q[1], 3) }).ToList();
    if (parts[0] == "dir") {
      if (poly.Count < 2) { Status("Hướng đào cần 2 điểm.", true); return; }
      var dx = poly[1][0] - poly[0][0];
      var dy = poly[1][1] - poly[0][1];
      if (Math.Sqrt(dx * dx + dy * dy) < 0.2) { Status("2 điểm quá gần nhau.", true); return; }
      // Atan2 gives degrees in (-180, 180]; adding 360 and taking the remainder maps this to [0,
      // 360), e.g. dx=0, dy=-1 gives -90, then 270.
      TxtDigDir.Text = NumShort(Math.Round((Math.Atan2(dy, dx) * 180 / Math.PI + 360) % 360, 2));
      ApplyDigNow("Hướng đào " + TxtDigDir.Text + "° (theo 2 điểm vừa bấm). Đang dựng lại...", null);
      return;
    }
    // Every kind except dir needs a stage id as its third part.
    if (parts.Length < 3) { return; }
    var st = _digStages.FirstOrDefault(x => x.Id == parts[2]);
    if (st == null) { Status("Đợt không còn trong bảng.", true); return; }
    if (poly.Count < 3) { Status("Cần ít nhất 3 đỉnh.", true); return; }
    // A dig drawing replaces the stage's zone; any other kind appends one lane, so the lanes keep
    // the order they were drawn in.
    if (parts[0] == "dig") {
      st.Stage.Poly = poly;
      st.Refresh();
      ApplyDigNow("Đợt \"" + st.Name + "\" chỉ đào trong vùng vừa vẽ. Đang dựng lại...", st.Id);
    } else {
      // The lane list is created on the first drawn lane.
      st.Stage.Lanes ??= new List<TerrainDigLane>();
      st.Stage.Lanes.Add(new TerrainDigLane { Poly = poly });
      st.Refresh();
      ApplyDigNow("Đợt \"" + st.Name + "\" có " + st.Stage.Lanes.Count + " luống vẽ tay (đào theo thứ tự vẽ). Vẽ luống tiếp hoặc Tự chia luống để bỏ. Đang dựng lại...", st.Id);
    }
  }

  // Hẹn theo công tác ở đợt đào đang chọn (bước 4): đợt đào đi theo tiến độ, bỏ ngày-nguyên-nhân nhập tay.
  private void BtnDigTask_Click(object sender, RoutedEventArgs e) {
    var st = SelectedStage(true);
    if (st == null) { return; }
    // A null pick leaves the stage's task binding as it was.
    var pick = PickTask("Đào " + st.Name + " theo công tác", "Đào từ", st.Stage.TaskRef);
    if (pick == null) { return; }
    st.Stage.TaskRef = pick.Ref;
    st.Stage.TaskName = pick.Name;
    st.Stage.TaskStart = pick.Start;
    st.Stage.TaskFinish = pick.Finish;
    st.Refresh();
    ApplyDigNow("Đợt \"" + st.Name + "\" đào theo \"" + pick.Name + "\": mô phỏng 4D (tab 4D) để xem đào lần lượt từng luống, hệ chống lắp tới đâu theo phần đã đào.", st.Id);
  }

  private void BtnDigTaskOff_Click(object sender, RoutedEventArgs e) {
    var st = SelectedStage(true);
    // Nothing happens when the stage has no dig task bound.
    if (st == null || st.Stage.TaskRef == null) { return; }
    st.Stage.TaskRef = null;
    st.Stage.TaskName = null;
    st.Stage.TaskStart = null;
    st.Stage.TaskFinish = null;
    st.Refresh();
    ApplyDigNow("Bỏ gắn công tác đợt \"" + st.Name + "\": đợt này chia theo công tác đào của hố (hoặc làm ngay sau đợt trước).", st.Id);
  }

  private void BtnDigFillTask_Click(object sender, RoutedEventArgs e) {
    var st = SelectedStage(true);
    if (st == null) { return; }
    // A fill task can only be bound once the stage has a fill Z typed in its grid row.
    if (string.IsNullOrWhiteSpace(st.FillText)) {
      Status("Nhập cao độ Lấp tới Z cho đợt này ở bảng các đợt (bước 4) trước.", true);
      return;
    }
    var pick = PickTask("Lấp đất " + st.Name + " theo công tác", "Lấp từ", st.Stage.FillTaskRef);
    if (pick == null) { return; }
    st.Stage.FillTaskRef = pick.Ref;
    st.Stage.FillTaskName = pick.Name;
    st.Stage.FillStart = pick.Start;
    st.Stage.FillFinish = pick.Finish;
    st.Refresh();
    // The note appears only when both dates exist and the fill starts no later than the dig
    // finishes, e.g. dig finish 10 and fill start 10 gives the note.
    var early = st.Stage.TaskFinish is double tf && pick.Start is double fs && fs <= tf;
    ApplyDigNow("Lấp đất đợt \"" + st.Name + "\" theo \"" + pick.Name + "\"." + (early ? " Lưu ý: công tác lấp bắt đầu trước khi đào xong đợt." : ""), st.Id);
  }

  private void BtnDigFillTaskOff_Click(object sender, RoutedEventArgs e) {
    var st = SelectedStage(true);
    if (st == null || st.Stage.FillTaskRef == null) { return; }
    st.Stage.FillTaskRef = null;
    st.Stage.FillTaskName = null;
    st.Stage.FillStart = null;
    st.Stage.FillFinish = null;
    st.Refresh();
    ApplyDigNow("Bỏ gắn công tác lấp đất đợt \"" + st.Name + "\".", st.Id);
  }

  // Ô Giai đoạn (thi công) ở bảng đợt đào: gắn đợt vào giai đoạn ở tab Giai đoạn. Từ 3D View,
  // mặt bằng hoặc 4D đổi được luôn (bộ lọc Biện pháp thi công, Phá dỡ mới thấy khối này màu Phá dỡ).
  private void OnDigPhaseEdited(TerrainDigStageRow r, bool fill) {
    // Edits raised while rows are being refilled, or for a row no longer in the stage list, are
    // ignored.
    if (_digFilling || !_digStages.Contains(r)) { return; }
    // Only the latest row and flag are kept, so several edits before the queued call runs collapse
    // into one apply for the last edited row.
    _digPhaseRow = r;
    _digPhaseFill = fill;
    if (_digPhaseQueued) { return; }
    _digPhaseQueued = true;
    // Xếp vào cuối luồng nhắn khi ô combobox đã khựng hẳn: đổi luôn trong SelectionChanged là
    // vẽ lại unloaded control ("dcompConnect_ == nullptr") và sập cả phần mềm.
    Dispatcher.BeginInvoke(new Action(ApplyDigPhase), System.Windows.Threading.DispatcherPriority.Background);
  }

  private void ApplyDigPhase() {
    // The flag is cleared first so that an edit made during this apply queues a new call.
    _digPhaseQueued = false;
    var r = _digPhaseRow;
    var fill = _digPhaseFill;
    _digPhaseRow = null;
    // The checks run again because the window may have unloaded, or the stage list may have been
    // rebuilt, between queueing and running.
    if (r == null || !IsLoaded || _digFilling || !_digStages.Contains(r)) { return; }
    // A null phase id means the stage was unlinked from its phase, which picks the unlink message.
    var ph = fill ? r.Stage.FillPhaseId : r.Stage.PhaseId;
    var pn = TerrainDigStageRow.PhaseName(ph);
    var msg = ph == null
      ? (fill ? "Đợt \"" + r.Name + "\" thôi lấp lại theo giai đoạn." : "Đợt \"" + r.Name + "\" thôi đào theo giai đoạn: chia theo công tác, giai đoạn của hố (hoặc ngay sau đợt trước).")
      : (fill ? "Đợt \"" + r.Name + "\" lấp đất lại trong giai đoạn " + pn + "." : "Khối đất đợt \"" + r.Name + "\" phá (đào) trong giai đoạn " + pn + ". Bộ lọc Biện pháp thi công, Phá dỡ tô khối đất này màu Phá dỡ.") + " Xem ở 3D View, mặt bằng hoặc mô phỏng 4D.";
    ApplyDigNow(msg, r.Id);
  }

  private void CbbDigPhase_DropDownOpened(object sender, EventArgs e) {
    // When RefreshPhaseOpts returns false, the rows are not asked to reload their options.
    if (!TerrainDigStageRow.RefreshPhaseOpts()) { return; }
    // Đã có tên giai đoạn lấy ở 3D View (mở tab Giai đoạn/So sánh): ô đang hiện mã cũ → nạp lại cho đúng tên.
    foreach (var x in _digStages) { x.RaisePhaseOpts(); }
  }

  // Đúp vào ô Vùng của đợt đào ở bảng bước 4: xem ở "Xem triển khai".
  private void GridDigStages_MouseDoubleClick(object sender, MouseButtonEventArgs e) {
    // Only a double-click in a column whose header starts with Vùng jumps the playback list.
    var col = GridDigStages.CurrentColumn; if (col == null) { return; }
    if (GridDigStages.SelectedItem is not TerrainDigStageRow row) { return; }
    if ((col.Header as string ?? "").StartsWith("Vùng", StringComparison.Ordinal)) {
      // Đợt không có luống đào nên không có mục "xong luống" ở combobox.
      var i = _digStages.IndexOf(row);
      // The row's position in _digStages is used as the stage index of the keys from
      // BuildDigSteps; s{i}:0 exists only for stages with two or more lanes, so the code falls
      // back to the stage-done key s{i}:.
      var opt = _digSteps.FirstOrDefault(o => o.Key == "s" + i + ":0") ?? _digSteps.FirstOrDefault(o => o.Key == "s" + i + ":");
      if (opt != null) { CbbDigStep.SelectedItem = opt; }
    }
  }

  // Các bước xem triển khai: trước khi đào, xong từng luống, xong từng đợt và lấp đất của đợt.
  private void BuildDigSteps(TerrainDigInfo? info) {
    // The selected key is remembered so the same step stays selected after the list is rebuilt, if
    // it still exists.
    var keep = (CbbDigStep.SelectedItem as TerrainOption)?.Key;
    // Raising _digFilling keeps SelectionChanged from showing each step while the list is cleared
    // and refilled; the previous value is restored in finally so nested calls keep their own
    // state.
    bool was = _digFilling; _digFilling = true;
    try {
      _digSteps.Clear();
      // The empty key means the whole pit is shown as finished.
      _digSteps.Add(new TerrainOption("", "Hiện đủ (hố hoàn thành)"));
      if (info != null && info.Stages.Count > 0) {
        _digSteps.Add(new TerrainOption("s-1:", "Trước khi đào"));
        for (var i = 0; i < info.Stages.Count; i++) {
          var st = info.Stages[i];
          // A stage with 3 lanes gets steps for lanes 1/3 and 2/3 only, because finishing the last
          // lane is the stage-done step; a stage with 0 or 1 lane gets none.
          for (var j = 0; j + 1 < st.Lanes; j++) {
            _digSteps.Add(new TerrainOption("s" + i + ":" + j, st.Name + ": xong luống " + (j + 1) + "/" + st.Lanes));
          }
          _digSteps.Add(new TerrainOption("s" + i + ":", st.Name + ": xong"));
          if (st.Fill != null) {
            // A fill step is listed only for stages that have a fill level.
            _digSteps.Add(new TerrainOption("s" + i + ":f", st.Name + ": lấp đất xong (tới Z " + CoordText.F(st.Fill.Value, 3) + ")"));
          }
        }
      }
      // If the remembered key is gone, the list falls back to the first entry, the full view.
      CbbDigStep.SelectedItem = _digSteps.FirstOrDefault(o => o.Key == keep) ?? _digSteps[0];
    } finally { _digFilling = was; }
  }

  private async void CbbDigStep_SelectionChanged(object sender, SelectionChangedEventArgs e) {
    if (_digFilling) { return; }
    await ShowDigStepAsync();
  }

  private async Task ShowDigStepAsync() {
    var row = SelectedDig;
    var opt = CbbDigStep.SelectedItem as TerrainOption;
    if (row == null || opt == null) { return; }
    // When the 3D view is not ready, nothing is sent and the selection stays where it is.
    if (!await TerrainBridge.IsReadyAsync()) { Status("3D View chưa sẵn sàng, mở tab 3D rồi thử lại.", true); return; }
    if (string.IsNullOrEmpty(opt.Key)) {
      await TerrainBridge.DigViewAsync(null, null, null, false);
      _digViewOn = false;
      Status("Hiện đủ hố \"" + row.Pit.Name + "\".", false);
      return;
    }
    // The leading s is dropped before splitting: s-1: gives s=-1 with no lane or fill; s2:1 gives
    // s=2, l=1; s2:f gives s=2 with f true; s2: gives s=2 with l null, meaning the whole stage is
    // done.
    var key = opt.Key.Substring(1).Split(':');
    var s = int.Parse(key[0], CultureInfo.InvariantCulture);
    int? l = key.Length > 1 && int.TryParse(key[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var li) ? li : null;
    var f = key.Length > 1 && key[1] == "f";
    await TerrainBridge.DigViewAsync(row.Pit.Id, s, l, f);
    _digViewOn = true;
    Status("Đang xem: " + opt.Text + ". Hệ chống chỉ hiện các thanh đã đào tới. Chọn Hiện đủ để thôi xem.", false);
  }

  /// <summary>
  /// Changing SelectedIndex raises SelectionChanged, which shows the new step; both buttons stay
  /// within the list bounds.
  /// </summary>
  private void BtnDigPrev_Click(object sender, RoutedEventArgs e) { var i = CbbDigStep.SelectedIndex; if (i > 0) { CbbDigStep.SelectedIndex = i - 1; } }
  private void BtnDigNext_Click(object sender, RoutedEventArgs e) { var i = CbbDigStep.SelectedIndex; if (i >= 0 && i + 1 < _digSteps.Count) { CbbDigStep.SelectedIndex = i + 1; } }

  // Chọn bước của tab Hố đào.
  private StackPanel[] DigStepPanels => new[] { DigStep1, DigStep2, DigStep3, DigStep4, DigStep5, DigStep6 };
  /// <summary>
  /// Both arrays are built again on each access, in step order, so index n-1 belongs to step n.
  /// </summary>
  private RadioButton[] DigStepTabs => new[] { RbDigStep1, RbDigStep2, RbDigStep3, RbDigStep4, RbDigStep5, RbDigStep6 };

  private void ShowDigStep(int n) {
    // Clamping keeps back and next at the ends inside steps 1 to 6.
    n = Math.Clamp(n, 1, 6);
    _digStep = n;
    var panels = DigStepPanels;
    var tabs = DigStepTabs;
    for (var i = 0; i < 6; i++) {
      panels[i].Visibility = i == n - 1 ? Visibility.Visible : Visibility.Collapsed;
      tabs[i].IsChecked = i == n - 1;
    }
    TxtDigStepTitle.Text = DigStepTitles[n - 1];
    TxtDigStepHint.Text = DigStepHints[n - 1];
    BtnDigStepBack.IsEnabled = n > 1;
    BtnDigStepNext.IsEnabled = n < 6;
    // DigStepShort[n-2] is the short name of the previous step, and DigStepShort[n] that of the
    // next.
    BtnDigStepBack.ToolTip = n > 1 ? "Về bước " + (n - 1) + ": " + DigStepShort[n - 2] : null;
    BtnDigStepNext.ToolTip = n < 6 ? "Sang bước " + (n + 1) + ": " + DigStepShort[n] : null;
    ScrollDig.ScrollToTop();
    // Step 5 starts loading volumes each time it is shown.
    if (n == 5) { LoadDigVolsAsync(); }
  }

  private void DigStep_Click(object sender, RoutedEventArgs e) {
    // The step number comes from the radio button's CommandParameter string; anything that is not
    // an integer is ignored.
    if (sender is RadioButton rb && int.TryParse(rb.CommandParameter as string, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n)) {
      FlushEdits();
      ShowDigStep(n);
    }
  }

  private void BtnDigStepBack_Click(object sender, RoutedEventArgs e) { FlushEdits(); ShowDigStep(_digStep - 1); }
  private void BtnDigStepNext_Click(object sender, RoutedEventArgs e) { FlushEdits(); ShowDigStep(_digStep + 1); }

  // Chấm "bước đã có nội dung" (✓) + chân trỏ lỗi tổng của hố đang chọn.
  private void UpdateDigSteps() {
    var row = SelectedDig;
    var d = row == null ? null : row.Pit.Dig;
    var inf = row?.Info;
    var din = inf?.Dig;
    var on = d != null && d.On;
    var ok = on && din != null && din.Ok;
    // din! holds because ok needs din to be non-null; the warning conditions match the ones
    // UpdateDigInfoCore lists in step 5.
    var warned = ok && (din!.Stages.Any(s => s.Along > 0 && s.Kind == "level")
                        || inf!.Warnings.Any(w => w.StartsWith("Kế hoạch đào", StringComparison.Ordinal)));
    // Entry i is the tick of step i+1: steps 1 to 3 need dig-by-stage on, step 4 needs stages,
    // step 5 needs a plan without warnings, step 6 needs a stage bound to a task.
    var done = new[] {
      on,
      on,
      on,
      on && d!.Stages.Count > 0,
      ok && !warned,
      on && d!.Stages.Any(s => s.TaskRef != null)
    };
    var tabs = DigStepTabs;
    // A finished step shows ✓ in its tab, any other shows its number.
    for (var i = 0; i < 6; i++) { tabs[i].Tag = done[i] ? "✓" : (i + 1).ToString(CultureInfo.InvariantCulture); }
    // The footer is chosen in order: no pit selected, dig-by-stage off, no plan yet, plan failed,
    // otherwise a summary of stages, lanes and the first stage's direction.
    TxtDigFoot.Text = row == null
      ? (_digPits.Count == 0 ? "Chưa có hố đào (tạo ở tab Hố đào)." : "Chọn 1 hố ở danh sách bên trái.")
      : !on ? (d == null ? "Hố đào như cũ: đánh dấu Đào theo đợt ở bước 1, bấm Gợi ý ở bước 4." : "Đang tắt đào theo đợt cho hố này (giữ các đợt đã nhập).")
      : din == null ? "Đang dựng hoặc chưa dựng được kế hoạch đào (xem lưu ý ở tab Hố đào)."
      : !ok ? "Chưa dựng được kế hoạch đào, xem lưu ý ở bước 5."
      : din!.Stages.Count + " đợt, " + din.Stages.Sum(x => x.Lanes) + " luống"
        + (din.Stages.FirstOrDefault() is { } f0 ? ", hướng đào " + CoordText.F(f0.Ang, 1) + "°" : "")
        + (warned ? ". Còn chỗ cần xem lại (bước 5)." : ".");
  }

  // Đồng bộ dòng đợt đào chọn giữa bảng bước 4 và bảng "Xem triển khai" (bước 6).
  private void GridDigStageSel_Changed(object sender, SelectionChangedEventArgs e) {
    // Events bubbled up from controls inside the cells, and selections this handler itself
    // mirrors, are ignored.
    if (_digSelSync || !ReferenceEquals(e.OriginalSource, sender)) { return; }
    if (sender is not DataGrid src) { return; }
    var other = ReferenceEquals(src, GridDigStages) ? GridDigTime : GridDigStages;
    // Both grids are checked for the same row object, so setting it again is skipped.
    if (ReferenceEquals(other.SelectedItem, src.SelectedItem)) { return; }
    _digSelSync = true;
    try { other.SelectedItem = src.SelectedItem; } finally { _digSelSync = false; }
  }

  private void GridDigTime_MouseDoubleClick(object sender, MouseButtonEventArgs e) {
    var col = GridDigTime.CurrentColumn; if (col == null) { return; }
    if (GridDigTime.SelectedItem is not TerrainDigStageRow row) { return; }
    // Phase columns are edited through their combobox, so a double-click there does nothing.
    if ((col.Header as string ?? "").StartsWith("Giai đoạn", StringComparison.Ordinal)) { return; } // chọn sẵn ở combobox
    // Columns whose header starts with Lấp open the fill task picker; every other column opens the
    // dig task picker.
    if ((col.Header as string ?? "").StartsWith("Lấp", StringComparison.Ordinal)) { BtnDigFillTask_Click(sender, e); } else { BtnDigTask_Click(sender, e); }
  }

  /// <summary>
  /// Texts and the playback list are refreshed first, then the step ticks and footer.
  /// </summary>
  private void UpdateDigInfo() { UpdateDigInfoCore(); UpdateDigSteps(); }

  private void UpdateDigInfoCore() {
    var row = SelectedDig;
    // All texts are cleared first so nothing from the previously selected pit is left on an early
    // return.
    TxtDigInfo.Text = ""; TxtDigWarn.Text = ""; TxtDigDirNote.Text = ""; TxtDigShoreNote.Text = ""; TxtDigLocalInfo.Text = "";
    if (row == null) { BuildDigSteps(null); return; }
    var pinfo = row.Info; var info = pinfo?.Dig;
    foreach (var r in _digStages) {
      // Each stage row gets the computed stage with its id, or null when the plan has no such
      // stage.
      r.Apply(info?.Stages.FirstOrDefault(x => x.Id == r.Id));
    }
    // Local pits drawn but not yet applied take precedence over those saved on the pit.
    var locals = _digLocalsNew ?? row.Pit.Dig?.Locals ?? new List<TerrainDigLocal>();
    // A lean local no more than 0.155 thick counts as a liner, e.g. Top 0.10 and Bottom -0.05 give
    // 0.15; a null Top makes the comparison false, so that local counts as a pit.
    var liners = locals.Count(q => q.Lean && (q.Top == null ? (double?)null : q.Top.Value - q.Bottom) <= 0.155);
    var pits = locals.Count - liners;
    // Min is only reached when the list is non-empty.
    TxtDigLocalInfo.Text = locals.Count > 0 ? pits + " đài, hố thang" + (liners > 0 ? ", " + liners + " lớp lót đã vẽ" : "") + "; đáy sâu nhất " + CoordText.F(locals.Min(q => q.Bottom), 3) + (_digLocalsNew != null ? " (chưa áp dụng)" : "")
      : "Chưa có (đợt cục bộ chỉ đào các mảnh sâu của hố theo kết cấu ngầm)";
    var shoreLv = pinfo?.Shoring?.Levels;
    TxtDigShoreNote.Text = shoreLv != null && shoreLv.Count > 0
      ? string.Join("; ", shoreLv.Select((l, i) => "tầng " + (i + 1) + ": tim " + CoordText.F(l.Z, 3) + (l.Sec != null ? " " + l.Sec : "")))
      : (row.Pit.CanShore ? "Hố chưa dựng hệ chống (tab Hệ chống)" : "Hố không có hệ chống");
    if (info == null) {
      TxtDigInfo.Text = row.Pit.Dig != null && row.Pit.Dig.On ? "Đang dựng hoặc chưa dựng được kế hoạch đào (xem lưu ý ở tab Hố đào)." : "Hố đào như cũ (tab Hố đào). Đánh dấu Đào theo đợt ở bước 1, bấm Gợi ý ở bước 4 để lập biện pháp đào.";
      BuildDigSteps(null);
      return;
    }
    var f0 = info.Stages.FirstOrDefault();
    if (f0 != null) {
      // Unknown or missing source codes are described as following the pit's long edge.
      var srcTxt = f0.Src switch { "gate" => "từ cổng chính tới cổng phụ", "angle" => "theo góc nhập", "stage" => "theo đợt", "shore" => "vuông góc các thanh chống", _ => "theo cạnh dài của hố" };
      TxtDigDirNote.Text = "Hướng đào " + CoordText.F(f0.Ang, 1) + "° (" + srcTxt + "), luống rộng " + CoordText.F(f0.W, 2) + " m.";
    }
    TxtDigInfo.Text = "Đáy tầng hầm (đáy chính) " + CoordText.F(info.Main, 3) + ", đáy sâu nhất " + CoordText.F(info.Deepest, 3) + (info.Locals > 0 ? ", " + info.Locals + " hố đài móng" : "") + (info.Ramps > 0 ? ", " + info.Ramps + " dốc xuống hố (chân dốc hạ theo đợt đào)" : "") + ". "
      + string.Join("; ", info.Stages.Select((s, i) => (i + 1) + ". " + s.Lanes + " luống" + (s.Manual ? " vẽ tay" : "")));
    var warns = new List<string>();
    foreach (var s in info.Stages) {
      // The warning covers only level stages with struts running along the dig direction, the same
      // test that clears the step 5 tick.
      if (s.Along > 0 && s.Kind == "level") {
        warns.Add(s.Name + ": " + s.Along + "/" + s.Axes + " thanh chống chạy dọc hướng đào, chỉ lắp được khi đào xong cả đợt (nên đổi hướng đào vuông góc thanh chống)");
      }
    }
    if (pinfo != null) {
      foreach (var w in pinfo.Warnings.Where(w => w.StartsWith("Kế hoạch đào", StringComparison.Ordinal))) { warns.Add(w); }
    }
    TxtDigWarn.Text = string.Join("\n", warns);
    // Every path ends in BuildDigSteps, with the plan or null, so the playback list always matches
    // the shown plan.
    BuildDigSteps(info);
  }
}
