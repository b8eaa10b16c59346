/*
 * Runs several parts of the family editing window: a timed flex test, a six-step checklist,
 * idle-time thumbnails, a debounced auto-check, view switching, and the plane, dimension, solid
 * and vertex grids. The flex test sweeps each target parameter through one sine period and records
 * the first failure per parameter. Grid selection handlers write the _sel* fields and redraw the
 * preview. Edits made in a grid go through Later, so the document change runs after the grid
 * finishes handling the click. The _filling flag stops handlers from reacting while grids are
 * refilled from code. _doc.ContentSig() serves as the stamp that tells whether stored flex and
 * check results still match the current content.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using GalvoFen.Helps;

namespace GalvoFen.Evnovik;

/// <summary>
/// Cửa sổ sửa họ: các bước dựng, thử co giãn, góc nhìn và các lưới hình.
/// </summary>
public partial class FamilyEditWIN
{
    // ---- Thử co giãn ----

    /// <summary>Một khung của thử co giãn: tham số đang thử đi theo hình sin giữa Lo và Hi.</summary>
    public bool FlexTick()
    {
        // Returning false means no frame was produced; true means a frame was shown and playback
        // continues.
        if (!_flexPlaying) return false;
        // Once every target has been swept, playback finishes with done = true so the result is
        // reported and recorded.
        if (_flexI >= _flexTargets.Count)
        {
            EndFlexPlay(true);
            return false;
        }
        var t = _flexTargets[_flexI];
        // One full sine period spans FlexFrames steps. At step 0 the wave is 0, at FlexFrames/4 it
        // is 1, and at 3·FlexFrames/4 it is -1, so each parameter starts and ends at its current
        // value.
        var wave = Math.Sin(_flexStep / (double)FlexFrames * 2 * Math.PI);
        // Each half of the wave is scaled separately, so Hi and Lo need not be symmetric. With
        // Value 1000, Hi 1500 and Lo 500, a wave of 0.5 gives 1250 and a wave of -0.5 gives 750,
        // rounded to one decimal.
        var val = Math.Round(wave >= 0 ? t.Value + (t.Hi - t.Value) * wave
            : t.Value + (t.Value - t.Lo) * wave, 1);
        EvnovikShape? shape = null;
        string? err = null;
        // A build exception is kept as a message, so one bad value does not end the sweep.
        try
        {
            shape = _doc.ShapeWith(_type,
                new Dictionary<string, double>(StringComparer.Ordinal) { [t.Key] = val });
        }
        catch (Exception ex) { err = ex.Message; }
        // Errors are taken in priority order: the exception or a null shape, then shape.Error,
        // then the first issue marked IsError. Issue codes starting with "QT" get a prefix saying
        // a rule blocked the value.
        if (shape == null) err ??= "không dựng được hình";
        else if (shape.Error != null) err = shape.Error.Message;
        else
        {
            var issue = shape.Issues.FirstOrDefault(i => i.IsError);
            if (issue != null)
                err = (issue.Code.StartsWith("QT", StringComparison.Ordinal) ? "quy tắc chặn: " : "")
                    + issue.Message;
        }
        // Only the first failure for each key is kept. Entries start with "key = ", so the prefix
        // test finds an earlier one.
        if (err != null && !_flexBad.Any(x => x.StartsWith(t.Key + " = ", StringComparison.Ordinal)))
            _flexBad.Add($"{t.Key} = {FamilyEditDoc.Num(val)} {_doc.LenUnit}: {err}");
        // A shape that built but carries errors is still previewed, so the broken state is
        // visible.
        if (shape != null)
        {
            Cv.SetPreview(shape);
            Sync3D(shape);
        }
        TxtHint.Text = $"Thử co giãn {t.Key} ({t.Name}) = {FamilyEditDoc.Num(val)} {_doc.LenUnit}, "
            + $"tham số {_flexI + 1}/{_flexTargets.Count}. Esc để dừng.";
        // _flexStep runs from 0 to FlexFrames inclusive, so each parameter gets FlexFrames + 1
        // frames before moving to the next.
        if (++_flexStep > FlexFrames)
        {
            _flexStep = 0;
            _flexI++;
        }
        return true;
    }

    /// <summary>
    /// This is the user's stop. It passes done = false, so nothing is reported and _flexOkSig is
    /// left unchanged.
    /// </summary>
    public bool StopFlexPlay()
    {
        if (!_flexPlaying) return false;
        EndFlexPlay(false);
        Status("Đã dừng thử co giãn.", false);
        return true;
    }

    /// <summary>
    /// Shared teardown for both finish and stop: it clears the timer, toggle button, preview, 3D
    /// view and hint.
    /// </summary>
    private void EndFlexPlay(bool done)
    {
        _flexTimer?.Stop();
        _flexTimer = null;
        _flexPlaying = false;
        TgFlexPlay.IsChecked = false;
        TgFlexPlay.Content = "Thử co giãn";
        Cv.SetPreview(null);
        Sync3D(null);
        TxtHint.Text = IdleHint;
        if (!done) return;
        if (_flexBad.Count == 0)
        {
            // The content stamp is saved only on a clean run. FillSteps compares it with the
            // current stamp, so the flex step counts as done only while the content still matches.
            _flexOkSig = _doc.ContentSig();
            Status($"Thử co giãn đạt: {_flexTargets.Count} tham số đi từ nửa tới gấp rưỡi, hình không vỡ.", false);
        }
        else Status($"Thử co giãn: {_flexBad.Count} chỗ cần xem. {_flexBad[0]}", true);
        // Refilling makes the flex step reflect the result that was just recorded.
        FillSteps();
    }

    /// <summary>
    /// Returns an empty list while LstSteps has no List&lt;FamilyEditStep&gt; source, for example
    /// before FillSteps has run.
    /// </summary>
    public IReadOnlyList<FamilyEditStep> Steps =>
        LstSteps.ItemsSource as List<FamilyEditStep> ?? [];

    private void FillSteps()
    {
        // The document counts as derived when PrepareError reports nothing.
        var derived = _doc.PrepareError() == null;
        var dims = _doc.Dims;
        var hasGeo = _doc.Planes.Any(p => !p.Template);
        // The dimension step needs at least one non-template plane, at least one dimension, and a
        // document that prepares without error.
        var step1 = hasGeo && dims.Count > 0 && derived;
        // The label step is done once some non-equality dimension's value refers to at least one
        // identifier that resolves to a parameter.
        var step2 = dims.Any(d => !d.IsEq && FamilyEditDoc.Idents(d.Value)
            .Any(k => _doc.Param(k) != null));
        var step3 = _doc.Solids.Count > 0;
        var sig = _doc.ContentSig();
        var step4 = _flexOkSig == sig;     // thử co giãn: các kích thước đi được một vòng, không vỡ
        // The check step needs stored issues computed for the current content stamp, with none of
        // them marked IsError.
        var step5 = derived && _issues != null && _issuesSig == sig
            && !_issues.Any(i => i.IsError);

        // Each row's Done comes from the flag computed above. The plane row uses hasGeo, and the
        // keys match the cases in DoStep.
        var steps = new List<FamilyEditStep>
        {
            new("plane", 1, "Mặt tham chiếu", hasGeo,
                "Khung xương của hình: thêm các mặt mà cạnh của khối sẽ bám vào. " +
                "Bấm để lấy công cụ Mặt."),
            new("dim", 2, "Kích thước", step1,
                "Mỗi mặt cần kích thước định vị nó. Bấm để lấy công cụ Kích thước."),
            new("label", 3, "Gán tham số", step2,
                "Gán tham số cho kích thước để mỗi loại có số riêng. " +
                "Bấm để tới kích thước còn là số."),
            new("solid", 4, "Khối", step3,
                "Vẽ khối bám vào giao của các mặt. Bấm để lấy công cụ Khối."),
            new("flex", 5, "Thử co giãn", step4,
                "Cho từng tham số chạy từ nửa tới gấp rưỡi xem hình có vỡ không. Bấm để chạy."),
            new("check", 6, "Kiểm tra", step5,
                "Kiểm mọi loại: quy tắc và dựng hình. Bấm để kiểm.")
        };
        // Only the first unfinished step is marked Next. When all are done, none is marked.
        var next = steps.FirstOrDefault(s => !s.Done);
        if (next != null) next.Next = true;
        LstSteps.ItemsSource = steps;
        var done = steps.Count(s => s.Done);
        // Shows for example "4/6" while steps remain, and the full-completion text when all six
        // are done.
        TxtStepsHead.Text = done == steps.Count ? $"xong cả {done} bước"
            : $"{done}/{steps.Count}";
    }

    /// <summary>
    /// Finds the GridParams row with the same Key as the clicked row's DataContext and selects it.
    /// Returns false when the sender has no param row or no grid row matches.
    /// </summary>
    private bool PickParamRow(object sender)
    {
        if ((sender as FrameworkElement)?.DataContext is not FamilyEditParamRow row) return false;
        GridParams.SelectedItem = RowsOf<FamilyEditParamRow>(GridParams)
            .FirstOrDefault(x => x.Key == row.Key);
        return GridParams.SelectedItem != null;
    }

    /// <summary>Mở bảng tham số ở dòng bấm.</summary>
    private void FlexRow_Open(object sender, RoutedEventArgs e)
    {
        if (!PickParamRow(sender)) return;
        // The tables open first, so the selected row is then scrolled into view.
        OpenTables(TabParams);
        GridParams.ScrollIntoView(GridParams.SelectedItem);
    }

    /// <summary>Đổi tên tham số ở dòng bấm.</summary>
    private void FlexRow_Rename(object sender, RoutedEventArgs e)
    {
        // The rename handler runs only when a matching grid row was selected.
        if (PickParamRow(sender)) BtnParamRename_Click(sender, e);
    }

    private void FlexRow_Delete(object sender, RoutedEventArgs e)
    {
        // The delete handler likewise runs only after a matching row was selected.
        if (PickParamRow(sender)) BtnParamDel_Click(sender, e);
    }

    // ---- Các bước ----

    private void Step_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag holds the step key passed to DoStep.
        if ((sender as FrameworkElement)?.Tag is string key) DoStep(key);
    }

    /// <summary>
    /// Làm bước theo khoá: lấy công cụ, tới kích thước còn là số, thử co giãn hoặc kiểm tra.
    /// </summary>
    public void DoStep(string key)
    {
        // A running flex test and an open inline editor are closed first, so the step's action
        // starts from a quiet state.
        if (_flexPlaying) StopFlexPlay();
        if (TxtInline.Visibility == Visibility.Visible) EndInline(false);
        switch (key)
        {
            case "plane":
            case "dim":
            case "solid":
                // The drawing tools need a 2D view, so 3D is swapped for the document's section
                // view.
                if (_view == "3d") SetView(_doc.SectionView());
                Cv.Tool = key == "plane" ? FamilyEditTool.Plane
                    : key == "dim" ? FamilyEditTool.Dim : FamilyEditTool.Solid;
                break;
            case "label":
                // Takes the first non-equality dimension whose value still parses as a plain
                // length, meaning it is not yet tied to a parameter or formula.
                var dim = _doc.Dims.FirstOrDefault(x => !x.IsEq && _doc.TryLen(x.Value, out _));
                if (dim == null)
                {
                    // The message tells apart "all dimensions already follow parameters" from
                    // "there are no dimensions yet".
                    Status(_doc.Dims.Any(x => !x.IsEq)
                        ? "Mọi kích thước đã theo tham số hoặc công thức."
                        : "Chưa có kích thước nào: thêm kích thước trước.", false);
                    break;
                }
                // When the dimension's axis is not one of the current view's two axes, or the view
                // is 3D, the view switches: z dimensions go to front, others to plan.
                var (h, v, _) = FamilyEditView.Axes(_view == "3d" ? "plan" : _view);
                if (_view == "3d" || (dim.Axis != h && dim.Axis != v))
                    SetView(dim.Axis == "z" ? "front" : "plan");
                Cv.Tool = FamilyEditTool.Select;
                SelectItem("dim", dim.Id);
                Status($"Kích thước {dim.Id} đang là số: chọn tham số cho nó ở ô Gán tham số " +
                    "bên phải.", false);
                break;
            // The flex test is started without waiting on its result.
            case "flex": _ = StartFlexPlay(true); break;
            case "check": RunCheck(); break;
        }
    }

    // ---- Lưới chỉ vẽ những ô đang thấy ----

    /// <summary>
    /// Dựng ảnh từng loại lúc nào đang rảnh.
    /// </summary>
    private void QueueThumbs(List<FamilyEditTypeItem> items)
    {
        // Incrementing the run token makes any earlier queued pass stop at its next call.
        // StopTimers uses the same token.
        var run = ++_thumbRun;
        var i = 0;
        // The section view is taken once and used for every item in this pass.
        var view = _doc.SectionView();
        _ = Dispatcher.BeginInvoke(new Action(Do), DispatcherPriority.ApplicationIdle);

        void Do()
        {
            // Stops when a newer run has started or every item has been rendered.
            if (run != _thumbRun || i >= items.Count) return;
            items[i++].Render(view);
            // Items are rendered in batches of eight before control returns to the dispatcher.
            // With 20 items that gives batches of 8, 8 and 4 across three idle callbacks.
            if (i % 8 == 0) _ = Dispatcher.BeginInvoke(new Action(Do), DispatcherPriority.ApplicationIdle);   // các loại cứ sống trong lúc dựng
            else Do();
        }
    }

    /// <summary>
    /// Kiểm lại họ một lúc sau lần sửa cuối. Nếu một lần kiểm chậm hơn 400 ms thì
    /// thôi tự kiểm.
    /// </summary>
    private void QueueAutoCheck()
    {
        // Within this file _autoCheckOff is only ever set to true, so once tripped, auto-checking
        // stays off.
        if (_autoCheckOff) return;
        if (_autoCheck == null)
        {
            // The timer is created once and reused. Its 800 ms interval is the quiet time after
            // the last edit.
            _autoCheck = new DispatcherTimer(DispatcherPriority.ApplicationIdle)
            {
                Interval = TimeSpan.FromMilliseconds(800)
            };
            _autoCheck.Tick += (_, _) =>
            {
                // Stopping first makes each start fire at most once.
                _autoCheck.Stop();
                if (!IsVisible || _flexPlaying || _scrubRow != null) return;   // kéo số chạy hàng nghìn bước
                try
                {
                    // Skips the check when the stored issues already belong to the current content
                    // stamp.
                    if (_issues != null && _issuesSig == _doc.ContentSig()) return;
                    var sw = System.Diagnostics.Stopwatch.StartNew();
                    _issues = _doc.Check();
                    _issuesSig = _doc.ContentSig();
                    // The measured time also covers the ContentSig call after Check.
                    if (sw.ElapsedMilliseconds > 400) _autoCheckOff = true;   // quá chậm cho tự kiểm
                    FillIssues();
                }
                catch (Exception) { }
            };
        }
        // Stopping before starting restarts the interval.
        _autoCheck.Stop();       // mỗi thao tác mới đẩy mốc kiểm dần về sau
        _autoCheck.Start();
    }

    /// <summary>Tắt các phần việc nền.</summary>
    private void StopTimers()
    {
        // Bumping the token makes pending thumbnail callbacks return without rendering.
        _thumbRun++;
        _autoCheck?.Stop();
        _flexTimer?.Stop();
        _flexPlaying = false;
    }

    // ============================================================ Các góc nhìn

    public string CurrentView => _view;

    private void InitViews() => SyncViewButtons();

    /// <summary>Đổi góc nhìn (tên hoặc "3d").</summary>
    public void SetView(string view)
    {
        // Names that are neither "3d" nor the first item of a FamilyEditView.Views entry are
        // ignored without any message.
        if (view != "3d" && !FamilyEditView.Views.Any(v => v.Item1 == view)) return;
        _view = view;
        SyncViewButtons();
        DrawPreview();
    }
    /// <summary>Ảnh wpf của vùng vẽ đang hiện, qua cùng hàm dựng mà màn hình dùng.</summary>
    public System.Windows.Media.Imaging.BitmapSource? ViewBitmap()
    {
        // Any failure while rendering yields null instead of an exception.
        try { return RenderView() as System.Windows.Media.Imaging.BitmapSource; }
        catch (Exception) { return null; }
    }

    // ============================================================ Lựa chọn

    private void TabMain_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores selection events that bubble up from nested selectors and those raised while
        // grids are being filled.
        if (!ReferenceEquals(e.OriginalSource, TabMain) || _filling) return;
        // On the planes tab, "dim" is kept if it was active and still set; otherwise plane is
        // preferred, then dim. The solids and lines tabs use their own selection, and any other
        // tab clears the kind.
        _selKind = TabMain.SelectedItem == TabPlanes
            ? (_selKind == "dim" && _selDim != null ? "dim"
                : _selPlane != null ? "plane" : _selDim != null ? "dim" : "")
            : TabMain.SelectedItem == TabSolids
                ? (_selSolid != null ? "solid" : "")
                : TabMain.SelectedItem == TabLines
                    ? (_selLine != null ? "line" : "") : "";
        FollowLineView();
        ShowProps();
        DrawPreview();
    }

    // ============================================================ Lưới mặt tham chiếu/kích thước

    /// <summary>Ghi chú dưới tên mặt tham chiếu/nguồn gốc/tham chiếu mạnh của mẫu.</summary>
    private static string PlaneNote(FamilyEditPlane p)
    {
        // Non-template planes only get a note when their Ref is "strong". A template origin plane
        // gives for example "Của mẫu, gốc".
        if (!p.Template) return p.Ref == "strong" ? "Tham chiếu mạnh" : "";
        var tags = new List<string> { "Của mẫu" };
        if (p.Origin) tags.Add("gốc");
        if (p.Driven.Length > 0) tags.Add("co giãn theo " + p.Driven);
        return string.Join(", ", tags);
    }

    /// <summary>Giá trị đang giữ phải có trong ô danh sách thả xổ: không thì lần lưu sau rút nó đi.</summary>
    private static List<string> WithValue(List<string> opts, string v)
    {
        // An empty value is never added, so an unset field adds no blank option.
        if (v.Length > 0 && !opts.Contains(v)) opts.Add(v);
        return opts;
    }

    /// <summary>Nạp bảng tham chiếu/kích thước/khối theo hình loại đang sửa.</summary>
    private void FillGeo()
    {
        // The shape is cached in _shape, which RenderView reuses instead of rebuilding it.
        _shape = _doc.Shape(_type);
        var pos = _shape?.Pos;
        // Positions are divided by LenK for display; with at = 1000 and k = 10 the cell shows 100.
        double k = _doc.LenK;

        var planes = _doc.Planes;
        var planeRows = planes.Select(p => new FamilyEditPlaneRow(
            p, p.Id, PlaneNote(p),
            p.Axis, WithValue(_doc.PlaneAxes(), p.Axis),
            p.Ref, p.Template ? new List<string>() : DataDatabase.FamilyRefs.ToList(),
            pos != null && pos.TryGetValue(p.Id, out var at) ? FamilyEditDoc.Num(at / k) : "",
            CommitPlane)).ToList();
        GridPlanes.ItemsSource = planeRows;
        GridPlanes.SelectedItem = planeRows.FirstOrDefault(x => x.Id == _selPlane);
        TxtPlanesHead.Text = $"Mặt tham chiếu ({planes.Count}; vị trí theo loại {_type}, {_doc.LenUnit})";

        var dims = _doc.Dims;
        // Equality dimensions show the measured distance followed by their plane chain, and their
        // value column shows Ref. Other dimensions show Value plus its parsed length when it
        // parses.
        var dimRows = dims.Select(d => new FamilyEditDimRow(d, d.Id,
            d.IsEq ? FamilyEditDoc.Num(_doc.Measure(d.From, d.To, d.Axis) / k)
                + "  ← " + string.Join(" → ", d.Eq) : d.Label,
            d.Axis, FamilyEditView.AxisIndex(d.Axis), d.From, d.To,
            d.IsEq ? FamilyEditDoc.Num(d.Ref) : d.Value,
            !d.IsEq && _doc.TryLen(d.Value, out double v) ? FamilyEditDoc.Num(v) : "",
            d.Label, CommitDim)).ToList();
        GridDims.ItemsSource = dimRows;
        GridDims.SelectedItem = dimRows.FirstOrDefault(x => x.Id == _selDim);
        TxtDimsHead.Text = $"Kích thước ({dims.Count})";

        var solids = _doc.Solids;
        var matOpts = new List<FamilyEditOpt> { new("", "(không)") };
        matOpts.AddRange(_doc.MaterialParams.Select(m => new FamilyEditOpt(m, m)));
        var solidRows = solids.Select(s => new FamilyEditSolidRow(s, s.Id,
            s.Label, s.Axis, s.IsVoid ? "Lỗ" : "Khối", s.Material, matOpts,
            s.Id == _doc.MainSolidId, InMain(s.Id),
            CommitSolid)).ToList();
        // Keeps the selected solid if it still exists, otherwise falls back to the first one, or
        // to null when there are none.
        if (_selSolid == null || !solids.Any(x => x.Id == _selSolid))
            _selSolid = solids.FirstOrDefault()?.Id;
        GridSolids.ItemsSource = solidRows;
        GridSolids.SelectedItem = solidRows.FirstOrDefault(x => x.Id == _selSolid);
        TxtSolidsHead.Text = $"Khối ({solids.Count})";

        // FillLoop relies on _selSolid having been settled above.
        FillLoop();
        FillLines();
    }

    /// <summary>Dựng lưới đỉnh của khối đang chọn.</summary>
    private void FillLoop()
    {
        var s = _selSolid != null ? _doc.Solid(_selSolid) : null;
        if (s == null)
        {
            CmbLoop.ItemsSource = null;
            GridVerts.ItemsSource = null;
            TxtLoopHead.Text = "Biên dạng (chọn 1 khối ở bảng trên)";
            return;
        }
        int loops = _doc.LoopCount(s.Id);
        // A loop index outside the current range, for example after a loop was removed, falls back
        // to the outer loop.
        if (_selLoop < 0 || _selLoop >= loops) _selLoop = 0;
        var loopOpts = Enumerable.Range(0, loops)
            .Select(i => new FamilyEditOpt(i.ToString(), i == 0 ? "Vòng ngoài" : "Lỗ " + i))
            .ToList();
        CmbLoop.DisplayMemberPath = nameof(FamilyEditOpt.Label);
        CmbLoop.SelectedValuePath = nameof(FamilyEditOpt.Value);
        CmbLoop.ItemsSource = loopOpts;
        CmbLoop.SelectedValue = _selLoop.ToString();

        var verts = _doc.Vertices(s.Id, _selLoop);
        // A profile with a single vertex of kind "circle" counts as a circle.
        bool circle = verts.Count == 1 && verts[0].Kind == "circle";
        // The U and V choices are the planes on the solid's U and V axes, plus the vertex's
        // current value.
        var vrows = verts.Select(v => new FamilyEditVertexRow(v,
            WithValue(_doc.PlanesOn(s.U), v.U), WithValue(_doc.PlanesOn(s.V), v.V),
            CommitVertex)).ToList();
        GridVerts.ItemsSource = vrows;
        // The selected vertex index is clamped to the last row. With no rows it becomes -1 and
        // nothing is selected.
        if (_selVert >= vrows.Count) _selVert = vrows.Count - 1;
        GridVerts.SelectedItem = _selVert >= 0 ? vrows[_selVert] : null;

        TxtLoopHead.Text = $"Biên dạng của {s.Id}: đùn theo {FamilyEditDoc.AxisName(s.Axis)}, U là phương "
            + $"{FamilyEditDoc.AxisName(s.U)}, V là phương {FamilyEditDoc.AxisName(s.V)}"
            + (circle ? " (hình tròn)" : $" ({verts.Count} đỉnh)");
        TxtLoopHead.ToolTip = TxtLoopHead.Text;
        BtnCircle.Content = circle ? "Thành đa giác" : "Thành hình tròn";
        Fit369.Apply(BtnCircle);
    }

    /// <summary>Mặt và kích thước đang chọn, để tô màu khung.</summary>
    private HashSet<string> HiPlanes()
    {
        // Collects the ids of planes to highlight according to the active tab.
        var hi = new HashSet<string>(StringComparer.Ordinal);
        if (TabMain.SelectedItem == TabPlanes)
        {
            if (_selPlane != null) hi.Add(_selPlane);
            if (_selDim != null)
            {
                var d = _doc.Dims.FirstOrDefault(d => d.Id == _selDim);
                if (d != null)
                {
                    // An equality dimension highlights every plane in its chain; a plain one
                    // highlights its two end planes.
                    if (d.IsEq) foreach (var x in d.Eq) hi.Add(x);
                    else { hi.Add(d.From); hi.Add(d.To); }
                }
            }
        }
        else if (TabMain.SelectedItem == TabSolids && _selSolid != null)
        {
            var vs = _doc.Vertices(_selSolid, _selLoop);
            // A selected vertex highlights the planes that its U and V coordinates reference.
            if (_selVert >= 0 && _selVert < vs.Count) { hi.Add(vs[_selVert].U); hi.Add(vs[_selVert].V); }
        }
        else if (TabMain.SelectedItem == TabLines) AddLinePlanes(hi);
        return hi;
    }

    private string? HiSolid() =>
        TabMain.SelectedItem == TabSolids ? _selSolid : null;

    /// <summary>Vùng vẽ đang hiện: hình và mặt đang chọn ở góc nhìn hiện tại.</summary>
    private System.Windows.Media.ImageSource RenderView()
    {
        var prepare = _doc.PrepareError();
        // No shape is used when preparation fails. Otherwise the cached shape is reused when
        // present.
        var shape = prepare == null ? (_shape ?? _doc.Shape(_type)) : null;
        string? err = prepare;
        if (err == null)
        {
            // The error shown follows the same order as the flex test: missing shape, shape.Error,
            // then the first issue marked IsError.
            if (shape == null) err = "Chưa dựng được hình.";
            else if (shape.Error != null) err = shape.Error.Message;
            else { var i = shape.Issues.FirstOrDefault(i => i.IsError); if (i != null) err = i.Message; }
        }
        // The 3D view is drawn here through the section view, at a fixed size of 320 by 256.
        return FamilyEditView.Render(shape, _doc.Planes,
            _view == "3d" ? _doc.SectionView() : _view,
            HiPlanes(), HiSolid(), 320, 256, err, false, HiLine());
    }

    // ============================================================ Chọn trong lưới

    /// <summary>
    /// Chọn dòng ở lưới mặt/kích thước thì dòng đó được tô trên hình.
    /// </summary>
    private void GridGeo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Reacts only to the grid's own events, and not during refills.
        if (!ReferenceEquals(e.OriginalSource, sender) || _filling) return;
        if (sender == GridPlanes)
        {
            // Clearing the grid selection keeps the previous plane id, so the highlight does not
            // vanish.
            _selPlane = (GridPlanes.SelectedItem as FamilyEditPlaneRow)?.Id ?? _selPlane;
            if (_selPlane != null) _selKind = "plane";
        }
        else if (sender == GridDims)
        {
            // Clearing the selection likewise keeps the previous dimension id.
            _selDim = (GridDims.SelectedItem as FamilyEditDimRow)?.Id ?? _selDim;
            if (_selDim != null) _selKind = "dim";
        }
        ShowProps();
        DrawPreview();
    }

    private void GridSolids_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!ReferenceEquals(e.OriginalSource, sender) || _filling) return;
        if (GridSolids.SelectedItem is not FamilyEditSolidRow row) return;
        // Switching to another solid resets the loop to the outer one and clears the vertex
        // selection.
        if (row.Id != _selSolid) { _selSolid = row.Id; _selLoop = 0; _selVert = -1; }
        _selKind = "solid";
        // FillLoop resets CmbLoop and GridVerts. With _filling set, their selection handlers
        // ignore those changes.
        _filling = true;
        try { FillLoop(); }
        finally { _filling = false; }
        ShowProps();
        DrawPreview();
    }

    private void GridVerts_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!ReferenceEquals(e.OriginalSource, sender) || _filling) return;
        // Becomes -1 when no vertex row is selected.
        _selVert = (GridVerts.SelectedItem as FamilyEditVertexRow)?.Index ?? -1;
        if (_selSolid != null) _selKind = "solid";
        DrawPreview();
    }

    private void CmbLoop_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!ReferenceEquals(e.OriginalSource, CmbLoop) || _filling) return;
        // Acts only on a parsable loop index that differs from the current one.
        if (CmbLoop.SelectedValue is string s && int.TryParse(s, out int loop) && loop != _selLoop)
        {
            _selLoop = loop; _selVert = -1;
            // The refill is guarded so that the vertex grid's handler ignores it.
            _filling = true;
            try { FillLoop(); }
            finally { _filling = false; }
            DrawPreview();
        }
    }

    // ============================================================ Sửa từ lưới

    public void SelectGeo(string? plane = null, string? solid = null, int loop = 0, int vertex = -1)
    {
        // Both a plane and a solid can be set in one call. The solid is applied second, so the
        // kind ends as "solid".
        if (plane != null) { _selPlane = plane; _selKind = "plane"; }
        if (solid != null) { _selSolid = solid; _selLoop = loop; _selVert = vertex; _selKind = "solid"; }
        // A full refill applies the new selection to all grids.
        Fill();
    }

    /// <summary>Sửa lưới đẩy lại sau khi bấm xong, không đẩy thì lưới không xoá được ô đang nhấn.</summary>
    private void Later(Func<string?> f) => Dispatcher.BeginInvoke(() =>
    {
        // When Run returns false, Fill reloads the grids so they show the document's state again.
        if (!Run(f(), "")) Fill();
    });

    private void CommitPlane(FamilyEditPlaneRow row, string field, string value)
    {
        // Commits raised while grids are being filled are ignored.
        if (!_filling) Later(() => _doc.SetPlane(row.Id, field, value));
    }

    private void CommitDim(FamilyEditDimRow row, string field, string value)
    {
        if (_filling) return;
        // For equality dimensions, an edit to the value column is sent as the "eq" field.
        Later(() => _doc.SetDim(row.Id, field == "value" && row.IsEq ? "eq" : field, value));
    }

    private void CommitSolid(FamilyEditSolidRow row, string field, string value)
    {
        if (_filling) return;
        // The "plan" field toggles whether the solid is in plan, from the string "true". Every
        // other field goes to SetSolid.
        Later(() => field == "plan" ? _doc.SetSolidInPlan(row.Id, value == "true")
            : _doc.SetSolid(row.Id, field, value));
    }

    private void CommitVertex(FamilyEditVertexRow row, string field, string value)
    {
        if (_filling || _selSolid == null) return;
        // The solid and loop are captured now, because the selection can change before the
        // deferred call runs.
        var id = _selSolid;
        var loop = _selLoop;
        Later(() => _doc.SetVertex(id, loop, row.Index, field, value));
    }

    /// <summary>Tên mặt đang chưa dùng.</summary>
    private string FreePlaneId()
    {
        // Tries Mat1 through Mat9999 and returns the first id with no existing plane.
        for (int i = 1; i < 10000; i++)
        {
            var id = "Mat" + i;
            if (_doc.Plane(id) == null) return id;
        }
        // After those, the name uses the first four hex characters of a new Guid.
        return "Mat" + Guid.NewGuid().ToString("N")[..4];
    }
}
