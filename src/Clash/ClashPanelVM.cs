using System.Collections.ObjectModel;
using System.Text.Json;
using GalvoFen.Models;
using GalvoFen.Services;
using GalvoFen.ViewModels;

namespace GalvoFen.Clash;

/// <summary>State cho panel Clash Detection: danh sách Test -> màn kết quả 2 cột (nhóm cặp model -> cặp xung đột), kèm
/// trạng thái review (status/gán/ghi chú) và ảnh/góc nhìn chụp từ viewer lưu vào DB.</summary>
public class ClashPanelVM : BaseViewModel
{
    public ObservableCollection<ClashTestDefinition> Tests { get; } = new();
    public ObservableCollection<ClashResultGroup> ResultGroups { get; } = new();
    public ObservableCollection<ClashItem> SelectedGroupItems { get; } = new();

    private ClashTestDefinition? _selectedTest;
    public ClashTestDefinition? SelectedTest
    {
        get => _selectedTest;
        set
        {
            // Dependent flags are raised only when the value really changed.
            if (!SetProperty(ref _selectedTest, value)) return;
            OnPropertyChanged(nameof(HasSelectedTest));
            OnPropertyChanged(nameof(CanRun));
            OnPropertyChanged(nameof(CanModifyTest));
        }
    }
    public bool HasSelectedTest => _selectedTest != null;
    /// <summary>Đang chạy thì khoá cả Run lẫn Edit/Delete: chỉ cho đúng 1 phiên clash cùng lúc - phải chờ xong hoặc bấm
    /// "Dừng" trước rồi mới chạy được cái khác.</summary>
    public bool CanRun => _selectedTest != null && !_isRunning;
    public bool CanModifyTest => _selectedTest != null && !_isRunning;

    private ClashPanelScreen _screen = ClashPanelScreen.TestList;
    public ClashPanelScreen Screen
    {
        get => _screen;
        set { if (SetProperty(ref _screen, value)) { OnPropertyChanged(nameof(IsTestListScreen)); OnPropertyChanged(nameof(IsResultsScreen)); } }
    }
    public bool IsTestListScreen => Screen == ClashPanelScreen.TestList;
    public bool IsResultsScreen => Screen == ClashPanelScreen.Results;

    private ClashResultGroup? _selectedGroup;
    public ClashResultGroup? SelectedGroup
    {
        get => _selectedGroup;
        set
        {
            if (!SetProperty(ref _selectedGroup, value)) return;
            // The item list is rebuilt from the new group, and the item selection is cleared so it
            // never points into a previous group.
            SelectedGroupItems.Clear();
            if (value != null) foreach (var it in value.Items) SelectedGroupItems.Add(it);
            SelectedItem = null;
        }
    }

    private ClashItem? _selectedItem;
    public ClashItem? SelectedItem
    {
        get => _selectedItem;
        set => SetProperty(ref _selectedItem, value);
    }

    public IEnumerable<ClashStatus> AllStatuses => Enum.GetValues<ClashStatus>();

    private bool _autoCapture = true;
    public bool AutoCapture
    {
        get => _autoCapture;
        set => SetProperty(ref _autoCapture, value);
    }

    private bool _isRunning;
    public bool IsRunning
    {
        get => _isRunning;
        set
        {
            if (!SetProperty(ref _isRunning, value)) return;
            OnPropertyChanged(nameof(CanRun));
            OnPropertyChanged(nameof(CanModifyTest));
        }
    }

    private int _runProgress;
    /// <summary>Tiến độ tính clash - cập nhật realtime để người dùng biết lần bấm Run không bị treo.</summary>
    public int RunProgress
    {
        get => _runProgress;
        set => SetProperty(ref _runProgress, value);
    }

    private string _statusText = "Chưa có Clash Test nào.";
    public string StatusText
    {
        get => _statusText;
        set => SetProperty(ref _statusText, value);
    }

    private string _runningTestName = "";
    private readonly System.Diagnostics.Stopwatch _runWatch = new();
    private string? _runningTestId;
    private object? _runningDbToken;
    private bool _isSaving;
    private bool _guidRefreshBusy;

    /// <summary>Token định danh dự án đang mở (Db của EstimateContext) để bỏ kết quả trả về muộn sau khi đổi dự án.</summary>
    public object? CurrentDbToken => EstimateContext.Instance.Db;

    public event Action<ClashTestDefinition>? EditTestRequested;

    public void RequestNewTest() => EditTestRequested?.Invoke(new ClashTestDefinition());
    public void RequestEditTest(ClashTestDefinition def) => EditTestRequested?.Invoke(def.Clone());

    private static ClashRepository? Repo =>
        EstimateContext.Instance.Db == null ? null : new ClashRepository(EstimateContext.Instance.Db);

    private static void MarkProjectDirty() => ProjectContext.Current?.MarkDirty();

    /// <summary>Dự án đã được đổi (mở/tạo mới): xoá cờ chạy/kết quả giữ từ dự án trước rồi nạp lại danh sách từ DB của
    /// dự án đang mở.</summary>
    public void ReloadForProjectChange()
    {
        // Cancels the JS computation still running for the old project so its result does not
        // arrive into the new one.
        if (IsRunning && _runningTestId != null)
            MainWindow.Instance?.SendToViewerPublic("clashCancel", new { testId = _runningTestId });
        _runningTestId = null;
        _runningDbToken = null;
        _runWatch.Reset();
        IsRunning = false;
        RunProgress = 0;
        SelectedGroup = null;
        SelectedGroupItems.Clear();
        SelectedItem = null;
        ResultGroups.Clear();
        SelectedTest = null;
        Screen = ClashPanelScreen.TestList;
        // Review snapshots belong to the previous project's items. Kept, they would produce wrong
        // undo baselines.
        _itemReviewSnap.Clear();
        _groupStatusSnap.Clear();
        Refresh();
    }

    public void Refresh()
    {
        var repo = Repo;
        var keepSelectedId = SelectedTest?.Id;
        Tests.Clear();
        if (repo != null)
        {
            try
            {
                foreach (var d in repo.LoadAllDefinitions()) Tests.Add(d);
            }
            catch (Exception ex)
            {
                StatusText = "Lỗi tải Clash Test: " + ex.Message;
                return;
            }
        }
        StatusText = Tests.Count == 0 ? "Chưa có Clash Test nào." : $"{Tests.Count} clash test";
        // Keeps the previous selection by Id across the reload. If that test is gone the selection
        // becomes null; the first test is chosen only when nothing was selected.
        SelectedTest = keepSelectedId != null ? Tests.FirstOrDefault(t => t.Id == keepSelectedId) : Tests.FirstOrDefault();
    }

    public void SaveTest(ClashTestDefinition def)
    {
        if (def == null) return;
        // A clone taken before saving serves as the undo baseline. Null means the test is new, so
        // undo deletes it.
        var before = Tests.FirstOrDefault(t => t.Id == def.Id)?.Clone();   // null = test mới (chưa có trong DB)
        // Read before saving. Without an open project nothing is persisted, so no undo step is
        // pushed either.
        var undoTracked = Repo != null;
        PrepareSpecGuids(def.SelectionA, before?.SelectionA);
        PrepareSpecGuids(def.SelectionB, before?.SelectionB);
        Repo?.SaveDefinition(def);
        MarkProjectDirty();
        Refresh();
        SelectedTest = Tests.FirstOrDefault(t => t.Id == def.Id);
        if (undoTracked)
            PushSaveTestUndo(before, def.Clone());
        // Fire and forget: the call returns right away. Any failure is swallowed inside, and Run
        // looks the GUIDs up again.
        _ = FillSpecGuidsAfterSaveAsync(def.Id);    // chọn tay: dò GlobalId IFC nền (thiếu thì tra lúc Run)
    }

    public void DeleteTest(ClashTestDefinition def)
    {
        if (def == null) return;
        // Snapshot kết quả TRƯỚC khi xoá: bấm Ctrl+Z là khôi phục đủ test + lần chạy + review/ảnh chụp.
        ClashTestDefinition? full = null;
        // Loads the full test (runs, review, screenshots) before deleting so that undo can restore
        // everything. If the load fails, only the definition clone is kept.
        try { full = Repo?.LoadDefinition(def.Id); } catch (Exception) { }
        var undoTracked = Repo != null;
        Repo?.DeleteDefinition(def.Id);
        MarkProjectDirty();
        Refresh();
        if (!undoTracked) return;
        var snapshot = full ?? def.Clone();
        var testId = def.Id;
        Undo3D.Push($"Clash: xoá test \"{def.Name}\"",
            undo: () => RestoreFullTest(snapshot),
            redo: () => DeleteTestCore(testId));
    }

    // === Chạy phép đo (tính toán trên JS, .NET chỉ đọc kết quả trả về) ===

    public object? BuildRunPayload(ClashTestDefinition def)
    {
        var ids = ClashSelectionResolver.Resolve(def.SelectionA);
        var idsB = ClashSelectionResolver.Resolve(def.SelectionB);
        // Either side being empty stops the run. A clash test needs at least one element in A and
        // one in B.
        if (ids.Count == 0 || idsB.Count == 0) return null;   // Selection rỗng - chặn, không chạy rác
        var groupsA = ClashJsBridge.BuildGroupsPayload(ids);
        var groupsB = ClashJsBridge.BuildGroupsPayload(idsB);
        return new { testId = def.Id, groupsA, groupsB, type = def.Type.ToString(), tolerance = def.Tolerance };
    }

    /// <summary>Validate + dò lại GUID IFC cho Selection chọn tay + khởi động chạy clash. Trả null nếu đã gửi xong cho
    /// viewer, hoặc chuỗi lý do không chạy được.</summary>
    public async Task<string?> TryStartRunAsync(ClashTestDefinition def)
    {
        if (def == null) return null;
        // While a run is active, TryStartRun returns its "already running" message, so there is a
        // single source for that text.
        if (IsRunning) return TryStartRun(def);   // TryStartRun giữ riêng thông điệp "đang chạy"
        // Manual GUID refresh is not re-entrant. A Run during a background refresh after Save is
        // refused instead of racing it.
        if (_guidRefreshBusy) return "Đang dò lại cấu kiện chọn tay theo GlobalId IFC - chờ vài giây rồi bấm Run lại.";
        string? guidNote = null;
        var runAtToken = CurrentDbToken;
        if (IsPickedSpec(def.SelectionA) || IsPickedSpec(def.SelectionB))
        {
            var statusBefore = StatusText;
            _guidRefreshBusy = true;
            try
            {
                StatusText = "Đang dò lại cấu kiện chọn tay theo GlobalId IFC...";
                guidNote = await RefreshManualSelectionsAsync(def);
            }
            catch (Exception) { /* lỗi giữa chừng: chạy bằng GUID hiện có */ }
            finally { _guidRefreshBusy = false; StatusText = statusBefore; }
            // The await above can cross a project switch or a test deletion, so both are checked
            // before the run starts.
            if (runAtToken != CurrentDbToken)
                return "Dự án đã thay đổi trong lúc chuẩn bị chạy Clash Test - bấm Run lại.";
            // Test có thể đã bị xoá trong lúc chờ: chạy tiếp sẽ lưu kết quả cho test không còn tồn tại.
            var live = Tests.FirstOrDefault(t => t.Id == def.Id);
            if (live == null) return "Clash Test đã bị xoá.";
            // Runs the live instance from Tests, because RefreshManualSelectionsAsync may have
            // saved updated selections that def does not hold.
            def = live;
        }
        var err = TryStartRun(def);
        if (err == null && !string.IsNullOrEmpty(guidNote))
        {
            try { Bim3dUndoService.Report("Clash: " + guidNote); } catch { }
            StatusText = guidNote + " " + StatusText;
        }
        return err;
    }

    /// <summary>Gửi payload clash sang JS để tính. Trả null nếu đã gửi xong cho viewer, hoặc chuỗi lý do không chạy được
    /// (Selection rỗng / đang chạy rồi).</summary>
    public string? TryStartRun(ClashTestDefinition def)
    {
        if (def == null) return null;
        if (IsRunning) return "Đang kiểm tra xung đột - chờ xong hoặc bấm \"Dừng\" trước khi chạy Test khác.";
        var mw = MainWindow.Instance;
        if (mw is null) return "Chưa mở được khung 3D - không thể kiểm tra xung đột.";
        var countA = ClashSelectionResolver.Resolve(def.SelectionA).Count;
        var countB = ClashSelectionResolver.Resolve(def.SelectionB).Count;
        // BuildRunPayload resolves both selections again; the counts above are only for the
        // message.
        if (BuildRunPayload(def) is not { } payload)
            return $"Selection A ({countA} cấu kiện) hoặc Selection B ({countB} cấu kiện) đang rỗng - không có gì để kiểm tra.\n" +
                   $"(Model/Level/Category đã chọn có thể không còn trong các mô hình đang mở - bấm Edit để chọn lại.)";
        _runningTestName = def.Name;
        StartRun(def.Id);
        StatusText = $"Đang kiểm tra xung đột \"{def.Name}\" - A: {countA:N0} cấu kiện, B: {countB:N0} cấu kiện...";
        mw.SendToViewerPublic("clashRunTest", payload);
        return null;
    }

    /// <summary>Bắt đầu nhận kết quả cho <paramref name="testId"/> (ghi nhận test + dự án đang chạy, reset tiến độ).</summary>
    public void StartRun(string testId)
    {
        _runningTestId = testId;
        _runningDbToken = CurrentDbToken;
        _isSaving = false;
        _runWatch.Restart();
        IsRunning = true;
        RunProgress = 0;
        StatusText = "Đang kiểm tra xung đột...";
    }

    /// <summary>Dừng phép đo đang chạy: gửi lệnh hủy sang JS và bỏ kết quả tính dở. Bấm Run lần nữa để chạy lại.</summary>
    public void CancelRun()
    {
        // Cancel is ignored once saving has started. The result is then already committed.
        if (!IsRunning || _isSaving) return;
        var cancelId = _runningTestId;
        // Clears the running Id first so that any result or progress already on its way for this
        // run is dropped.
        _runningTestId = null;
        _runningDbToken = null;
        _runWatch.Reset();
        IsRunning = false;
        RunProgress = 0;
        StatusText = "Đã dừng kiểm tra xung đột (kết quả lần chạy trước của Test vẫn giữ nguyên).";
        MainWindow.Instance?.SendToViewerPublic("clashCancel", new { testId = cancelId });
    }

    public void OnClashProgress(string testId, int percent)
    {
        // Progress from another test, from a cancelled run, or arriving during save is ignored so
        // it cannot overwrite the status.
        if (_runningTestId != testId || _isSaving) return;   // hết run hoặc đã hủy: bỏ qua
        RunProgress = Math.Clamp(percent, 0, 100);
        StatusText = $"Đang kiểm tra xung đột \"{_runningTestName}\"... {RunProgress}%  ({_runWatch.Elapsed.TotalSeconds:0} giây)";
    }

    private sealed class ClashRunMeta
    {
        public string Type = "";
        public double Tolerance;
        public int CountA, CountB, GeomA, GeomB, Candidates, Tested, NoGeometry, Clashes;
        public bool Truncated, Cancelled;
        public string? Error;
        public double Ms;
    }

    private static ClashRunMeta ParseMeta(JsonElement m)
    {
        return new ClashRunMeta
        {
            Type = Str("type") ?? "",
            Tolerance = Num("tolerance"),
            CountA = Int("countA"),
            CountB = Int("countB"),
            GeomA = Int("geomA"),
            GeomB = Int("geomB"),
            Candidates = Int("candidates"),
            Tested = Int("tested"),
            NoGeometry = Int("noGeometry"),
            Clashes = Int("clashes"),
            Truncated = Flag("truncated"),
            Cancelled = Flag("cancelled"),
            Error = Str("error"),
            Ms = Num("ms")
        };

        // Missing, non-numeric or out-of-range values read as 0. A malformed meta never throws
        // here.
        int Int(string name) =>
            m.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n) ? n : 0;
        double Num(string name) =>
            m.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : 0;
        bool Flag(string name) =>
            m.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;
        string? Str(string name) =>
            m.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    }

    private static string DescribeRun(ClashRunMeta? m, int clashCount, double elapsedSec)
    {
        if (m == null) return $"Xong: {clashCount:N0} xung đột ({elapsedSec:0.0} giây).";
        var head = $"{m.Type} (Tolerance {m.Tolerance:0.###} m): {clashCount:N0} xung đột";
        var tail = $"A: {m.GeomA:N0}/{m.CountA:N0} cấu kiện có hình học · B: {m.GeomB:N0}/{m.CountB:N0} · " +
                   $"{m.Tested:N0}/{m.Candidates:N0} cặp gần nhau đã kiểm tra · {m.Ms / 1000:0.0} giây";
        // A truncated run means the viewer hit its result limit, so clashCount is the cap and not
        // the true total.
        if (m.Truncated)
            return $"{head} - DỪNG ở giới hạn {clashCount:N0} kết quả, hãy thu hẹp Selection A/B. {tail}";
        if (clashCount > 0) return $"{head}. {tail}";
        string why;
        // With no clashes, the reason is picked in order: one side has no geometry, then there are
        // no nearby pairs, then every pair was tested clean.
        if (m.GeomA == 0 || m.GeomB == 0)
            why = $"Selection {(m.GeomA == 0 ? "A" : "B")} không có cấu kiện nào hiển thị trong khung 3D " +
                  $"(model chưa mở, hoặc chỉ gồm đối tượng không có hình học).";
        else if (m.Candidates == 0)
            why = m.Type == "Hard"
                ? "Không có cặp cấu kiện nào chồng lấn nhau đủ sâu (chỉ chạm mặt thì Hard không tính)."
                : "Không có cặp cấu kiện nào đủ gần nhau.";
        else
            why = "Đã kiểm tra hết các cặp gần nhau - không có xung đột.";
        return $"{head}. {why} {tail}";
    }

    public async Task OnClashResult(string testId, JsonElement itemsElement)
    {
        // Any exception resets the run flags. Otherwise IsRunning would stay true and Run and Edit
        // would stay locked for the rest of the session.
        try { await OnClashResultCore(testId, itemsElement); }
        catch (Exception ex)
        {
            _isSaving = false;
            _runningTestId = null;
            IsRunning = false;   // lỗi giữa chừng: đừng để nút Run bị khoá mãi
            StatusText = "Lỗi xử lý kết quả Clash: " + ex.Message;
        }
    }

    /// <summary>Xử lý kết quả clash từ JS: phần tử có "meta" là tham số lần chạy (truncated/timing/lỗi), còn lại là từng
    /// cặp xung đột. Dựng nhóm kết quả theo cặp model, tra GUID IFC rồi lưu DB (xem ClashRepository.SaveResults).</summary>
    private async Task OnClashResultCore(string testId, JsonElement itemsElement)
    {
        // testId must match the run in progress, and a run already being saved is skipped. A late
        // result after Cancel, or a second delivery of the same result, is dropped here.
        if (string.IsNullOrEmpty(testId) || testId != _runningTestId || _isSaving) return;   // hủy/nhận trùng: bỏ qua
        var groupsByModelPair = new Dictionary<(string, string), ClashResultGroup>();
        ClashRunMeta? meta = null;
        int clashCount = 0;
        if (itemsElement.ValueKind == JsonValueKind.Array)
        {
            foreach (var el in itemsElement.EnumerateArray())
            {
                try
                {
                    // The element holding "meta" carries the run parameters and is not a clash
                    // pair. It can appear anywhere in the array, and if several appear the last
                    // one wins.
                    if (el.ValueKind == JsonValueKind.Object && el.TryGetProperty("meta", out var metaEl) && metaEl.ValueKind == JsonValueKind.Object)
                    {
                        meta = ParseMeta(metaEl);
                        continue;
                    }
                    var modelIdA = el.GetProperty("modelIdA").GetString() ?? "";
                    var gidA = el.GetProperty("idA").GetInt32();
                    var modelIdB = el.GetProperty("modelIdB").GetString() ?? "";
                    var gidB = el.GetProperty("idB").GetInt32();
                    double px = 0, py = 0, pz = 0;
                    if (el.TryGetProperty("point", out var p))
                    {
                        px = p.TryGetProperty("x", out var x) ? x.GetDouble() : 0;
                        py = p.TryGetProperty("y", out var y) ? y.GetDouble() : 0;
                        pz = p.TryGetProperty("z", out var z) ? z.GetDouble() : 0;
                    }
                    var dist = el.TryGetProperty("distance", out var d) ? d.GetDouble() : 0;
                    var giA = PsetsDataService.Instance.EncodeGlobalId(modelIdA, gidA);
                    var giB = PsetsDataService.Instance.EncodeGlobalId(modelIdB, gidB);
                    // Khoá nhóm chuẩn hoá theo thứ tự modelId: viewer không đảm bảo modelA luôn thuộc Selection A, nên
                    // cùng một cặp model chỉ ra một nhóm.
                    var key = string.CompareOrdinal(modelIdA, modelIdB) <= 0 ? (modelIdA, modelIdB) : (modelIdB, modelIdA);
                    if (!groupsByModelPair.TryGetValue(key, out var group))
                    {
                        group = new ClashResultGroup
                        {
                            TestId = testId,
                            ModelPairLabel = ClashJsBridge.BuildModelPairLabel(key.Item1, key.Item2),
                            Status = ClashStatus.New
                        };
                        groupsByModelPair[key] = group;
                    }
                    group.Items.Add(new ClashItem
                    {
                        GlobalIdA = giA,
                        GlobalIdB = giB,
                        PointX = px,
                        PointY = py,
                        PointZ = pz,
                        Distance = double.IsFinite(dist) ? Math.Max(dist, 0) : 0
                    });
                    clashCount++;
                }
                catch { /* bỏ qua phần tử lỗi format */ }
            }
        }
        var elapsedSec = _runWatch.Elapsed.TotalSeconds;
        // Run bị hủy/lỗi bên JS: không lưu rác, bỏ progress.
        if (meta != null && (meta.Cancelled || !string.IsNullOrEmpty(meta.Error)))
        {
            _runningTestId = null;
            _runWatch.Reset();
            IsRunning = false;
            RunProgress = 0;
            StatusText = meta.Cancelled
                ? "Đã dừng kiểm tra xung đột (kết quả lần chạy trước của Test vẫn giữ nguyên)."
                : "Lỗi kiểm tra xung đột: " + meta.Error;
            return;
        }
        // Drops the result if the project was switched or the test was deleted while JS was
        // computing, so results are never saved into the wrong DB or against a missing test.
        if (_runningDbToken != CurrentDbToken || Tests.All(t => t.Id != testId))
        {
            _runningTestId = null;
            _runWatch.Reset();
            IsRunning = false;
            RunProgress = 0;
            StatusText = "Đã bỏ kết quả Clash vì dự án hoặc Test đã thay đổi trong lúc chạy.";
            return;
        }
        // From here on Cancel is ignored (CancelRun checks _isSaving), so a half-finished save
        // cannot be abandoned.
        _isSaving = true;
        RunProgress = 100;   // JS đã tính xong: phần còn lại chỉ là tra GUID + lưu DB
        StatusText = $"Đang lưu {clashCount:N0} xung đột...";
        // Nhường UI một nhịp để lệnh "Dừng" đang chờ được xử lý trước khi lưu; sau đó bấm Dừng bị bỏ qua (_isSaving).
        await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.Background);
        // Checked again after the yield, because a Cancel or project change may have run while the
        // UI had control.
        if (testId != _runningTestId || _runningDbToken != CurrentDbToken)
        {
            _isSaving = false;
            return;   // trong lúc nhường UI đã bấm Dừng/đổi dự án: bỏ lưu kết quả vừa tính
        }
        var groups = groupsByModelPair.Values.ToList();
        // Tra GUID IFC của các cặp xung đột trên viewer (1 lần cho mọi nhóm) để lưu kèm kết quả.
        if (clashCount > 0)
        {
            StatusText = $"Đang tra GlobalId IFC cho {clashCount:N0} xung đột...";
            await FillItemIfcGuidsAsync(groups);
            // The GUID lookup awaits for up to 30 seconds, so the run and project are checked
            // again before saving.
            if (testId != _runningTestId || _runningDbToken != CurrentDbToken)
            {
                _isSaving = false;
                return;
            }
            StatusText = $"Đang lưu {clashCount:N0} xung đột...";
        }
        try
        {
            Repo?.SaveResults(testId, groups);
            MarkProjectDirty();
        }
        catch (Exception ex)
        {
            _isSaving = false;
            _runningTestId = null;
            _runWatch.Reset();
            IsRunning = false;
            StatusText = "Lỗi lưu kết quả Clash: " + ex.Message;
            return;
        }
        _isSaving = false;
        _runningTestId = null;
        _runWatch.Reset();
        IsRunning = false;
        // Removes the review undo steps tagged to this test. Their item Ids belonged to the
        // previous result set, which SaveResults has replaced.
        Undo3D.RemoveByTag(ResultsTag(testId));   // kết quả mới thay hoàn toàn: undo review cũ không còn trỏ đúng đối tượng
        Refresh();
        var def = Tests.FirstOrDefault(t => t.Id == testId);
        if (def != null)
        {
            // With clashes the results screen opens directly. With zero clashes the panel stays on
            // the list with the test selected.
            if (clashCount > 0) OpenResults(def);
            else SelectedTest = def;
        }
        StatusText = DescribeRun(meta, clashCount, elapsedSec);
    }

    // === Màn kết quả ===

    public void OpenResults(ClashTestDefinition def)
    {
        // Nạp lại tươi từ DB lúc mở màn kết quả: lần chạy gần nhất + review/ảnh đã lưu.
        var full = Repo?.LoadDefinition(def.Id);
        ResultGroups.Clear();
        if (full != null) foreach (var g in full.ResultGroups) ResultGroups.Add(g);
        SelectedTest = full ?? def;
        SelectedGroup = ResultGroups.FirstOrDefault();
        Screen = ClashPanelScreen.Results;
        SnapshotReviewState();
        // Bổ sung ID/tên cấu kiện còn thiếu ở nền.
        _ = FillElementInfoAsync(SelectedTest);
    }

    public void BackToTestList()
    {
        Screen = ClashPanelScreen.TestList;
        Refresh();
    }

    public bool ViewerTouched { get; set; }

    /// <summary>Đưa hiển thị viewer về trạng thái gốc nếu panel đã thay đổi nó.</summary>
    public void ResetViewerIfTouched()
    {
        if (!ViewerTouched) return;
        ViewerTouched = false;
        MainWindow.Instance?.SendToViewerPublic("resetColors", new { });
    }

    // === Review + ảnh chụp (lưu vào DB) ===

    public void UpdateGroupStatus(ClashResultGroup group)
    {
        if (group == null) return;
        try { Repo?.UpdateGroupStatus(group); MarkProjectDirty(); }
        catch (Exception ex) { StatusText = "Lỗi lưu trạng thái nhóm: " + ex.Message; return; }
        var newStatus = group.Status;
        // Undo is pushed only when a baseline exists and differs. The first change to a group
        // outside a snapshot only records the baseline.
        if (_groupStatusSnap.TryGetValue(group.Id, out var oldStatus) && oldStatus != newStatus)
        {
            var groupId = group.Id;
            // The undo keeps the group instance as a fallback, used when the group is no longer in
            // ResultGroups (for example, after leaving the results screen).
            var fallback = group;
            Undo3D.Push($"Clash: nhóm \"{group.ModelPairLabel}\" {oldStatus} → {newStatus}",
                undo: () => SetGroupStatusCore(groupId, fallback, oldStatus),
                redo: () => SetGroupStatusCore(groupId, fallback, newStatus),
                tag: ResultsTag(SelectedTest?.Id ?? group.TestId));
        }
        _groupStatusSnap[group.Id] = newStatus;
    }

    /// <summary>Áp trạng thái của nhóm xuống MỌI cặp xung đột của nhóm; DB cập nhật hàng loạt một lần.</summary>
    public void ApplyGroupStatusToItems(ClashResultGroup group)
    {
        if (group == null || group.Items.Count == 0) return;
        // The old statuses are captured per item so undo restores each item's own status, not the
        // group's.
        var before = group.Items.Select(i => (i.Id, i.Status)).ToList();
        foreach (var it in group.Items) it.Status = group.Status;
        try { Repo?.UpdateItemsStatus(group.Items.Select(i => i.Id), group.Status); MarkProjectDirty(); StatusText = $"Đã đặt {group.Items.Count} cặp xung đột thành \"{group.Status}\"."; }
        catch (Exception ex) { StatusText = "Lỗi lưu trạng thái hàng loạt: " + ex.Message; return; }
        foreach (var it in group.Items) UpdateItemSnapshot(it);
        var newStatus = group.Status;
        // No undo step is pushed when every item already had the new status.
        if (before.Any(b => b.Status != newStatus))
        {
            var after = before.Select(b => (b.Id, Status: newStatus)).ToList();
            Undo3D.Push($"Clash: áp \"{newStatus}\" cho {before.Count} cặp - nhóm \"{group.ModelPairLabel}\"",
                undo: () => SetItemStatusesCore(before),
                redo: () => SetItemStatusesCore(after),
                tag: ResultsTag(SelectedTest?.Id ?? group.TestId));
        }
    }

    public void UpdateItemReview(ClashItem item)
    {
        if (item == null) return;
        try { Repo?.UpdateItemReview(item); MarkProjectDirty(); }
        catch (Exception ex) { StatusText = "Lỗi lưu review: " + ex.Message; return; }
        var now = new ReviewSnap(item.Status, item.AssignedTo, item.Notes);
        // Compares with SameReview, which treats null and empty text as equal, so clearing an
        // empty note makes no undo step.
        if (_itemReviewSnap.TryGetValue(item.Id, out var old) && !SameReview(old, now))
        {
            var itemId = item.Id;
            Undo3D.Push(DescribeReviewChange(old, now),
                undo: () => SetItemReviewCore(itemId, old),
                redo: () => SetItemReviewCore(itemId, now),
                tag: ResultsTag(SelectedTest?.Id));
        }
        _itemReviewSnap[item.Id] = now;
    }

    /// <summary>Chụp ảnh viewer cho cặp xung đột (ghi đè ảnh cũ nếu có). <paramref name="saveViewpoint"/> = false: chỉ
    /// chụp ảnh, KHÔNG ghi đè góc nhìn đã lưu và không ghi undo. Trả false nếu viewer chưa sẵn sàng/lỗi.</summary>
    public async Task<bool> CaptureScreenshotForItemAsync(ClashItem item, bool saveViewpoint = true)
    {
        if (item == null) return false;
        var mw = MainWindow.Instance;
        if (mw is null) return false;
        var oldShot = item.Screenshot;
        var oldViewpoint = item.ViewpointJson;
        StatusText = "Đang chụp ảnh...";
        try
        {
            // Góc nhìn = trạng thái camera đang hiện, lấy TRƯỚC khi chụp.
            string? viewpoint = saveViewpoint ? await mw.GetViewerCameraStateJsonAsync() : null;
            var shot = await mw.CaptureViewerScreenshotPublicAsync();
            // An empty or null screenshot aborts before anything is changed, so the old image and
            // viewpoint stay.
            if (shot == null || shot.Length == 0)
            {
                StatusText = "Chụp ảnh thất bại (viewer chưa sẵn sàng?).";
                return false;
            }
            // Nén ảnh trước khi lưu: tối đa 1280px, chất lượng 85.
            item.Screenshot = ClashImageUtil.CompressForStorage(shot, maxEdge: 1280, jpegQuality: 85);
            if (saveViewpoint && viewpoint != null) item.ViewpointJson = viewpoint;
            Repo?.UpdateItemCapture(item);
            MarkProjectDirty();
            if (saveViewpoint)
            {
                // Chỉ ghi undo khi chụp kèm góc nhìn; lần tự chụp (saveViewpoint=false) không vào lịch sử.
                var itemId = item.Id;
                var newShot = item.Screenshot;
                var newViewpoint = item.ViewpointJson;
                Undo3D.Push(oldShot == null ? "Clash: chụp ảnh cặp xung đột" : "Clash: chụp lại ảnh cặp xung đột",
                    undo: () => SetItemCaptureCore(itemId, oldShot, oldViewpoint),
                    redo: () => SetItemCaptureCore(itemId, newShot, newViewpoint),
                    tag: ResultsTag(SelectedTest?.Id));
            }
            var kb = (item.Screenshot?.Length ?? 0) / 1024;
            StatusText = saveViewpoint ? $"Đã cập nhật ảnh xung đột + lưu góc nhìn ({kb} KB)." : $"Đã tự chụp ảnh xung đột ({kb} KB).";
            return true;
        }
        catch (Exception ex)
        {
            StatusText = "Chụp ảnh thất bại: " + ex.Message;
            return false;
        }
    }

    public void ClearCapture(ClashItem item)
    {
        if (item == null) return;
        var oldShot = item.Screenshot;
        var oldViewpoint = item.ViewpointJson;
        item.Screenshot = null;
        item.ViewpointJson = null;
        try { Repo?.UpdateItemCapture(item); MarkProjectDirty(); StatusText = "Đã xoá ảnh + góc nhìn của cặp xung đột."; }
        catch (Exception ex) { StatusText = "Lỗi xoá ảnh: " + ex.Message; return; }
        // No undo step when there was nothing to clear, but the DB write above still happens.
        if (oldShot == null && oldViewpoint == null) return;   // đã không có gì thì không ghi undo
        var itemId = item.Id;
        Undo3D.Push("Clash: xoá ảnh cặp xung đột",
            undo: () => SetItemCaptureCore(itemId, oldShot, oldViewpoint),
            redo: () => SetItemCaptureCore(itemId, null, null),
            tag: ResultsTag(SelectedTest?.Id));
    }

    /// <summary>Tra GUID IFC + ID/tên cấu kiện cho mỗi xung đột của <paramref name="groups"/> - 1 round trip tới viewer.
    /// Lỗi thì chỉ thiếu thông tin hiển thị.</summary>
    private static async Task FillItemIfcGuidsAsync(List<ClashResultGroup> groups)
    {
        var mw = MainWindow.Instance;
        if (mw is null) return;
        // Labels are de-duplicated across all groups so the viewer is queried once for the whole
        // result set.
        var labels = new HashSet<int>();
        foreach (var g in groups)
            foreach (var it in g.Items) { labels.Add(it.GlobalIdA); labels.Add(it.GlobalIdB); }
        if (labels.Count == 0) return;
        try
        {
            var res = await mw.LookupIfcGuidsAsync(labels, null, TimeSpan.FromSeconds(30), true);
            if (res == null) return;
            foreach (var g in groups)
                foreach (var it in g.Items)
                {
                    if (res.GuidByLabel.TryGetValue(it.GlobalIdA, out var ga)) it.IfcGuidA = ga;
                    if (res.GuidByLabel.TryGetValue(it.GlobalIdB, out var gb)) it.IfcGuidB = gb;
                    if (InfoOf(res, it.GlobalIdA) is var iaA && iaA != null) { it.RevitIdA = iaA.Value.r; it.NameA = iaA.Value.n; }
                    if (InfoOf(res, it.GlobalIdB) is var iaB && iaB != null) { it.RevitIdB = iaB.Value.r; it.NameB = iaB.Value.n; }
                }
        }
        catch (Exception) { /* viewer/bridge lỗi: chỉ thiếu ID hiển thị */ }
    }

    /// <summary>RevitId (<see cref="ClashItem.RevitIdFrom(string,string)"/>) + tên từ kết quả tra viewer - null khi
    /// viewer không có thông tin cho label.</summary>
    private static (string r, string n)? InfoOf(IfcGuidLookupResult res, int label) =>
        res.InfoByLabel.TryGetValue(label, out var v) ? (ClashItem.RevitIdFrom(v.Item1, v.Item2), (v.Item2 ?? "").Trim()) : null;

    /// <summary>Bổ sung ID Revit + tên cho item đã lưu DB còn thiếu. Label đã lưu được xác minh bằng GUID IFC trước khi
    /// ghi nhãn. Trả số cặp còn thiếu ID.</summary>
    public async Task<int> FillElementInfoAsync(ClashTestDefinition? def)
    {
        if (def == null) return 0;
        var need = def.ResultGroups.SelectMany(g => g.Items)
            .Where(i => i.NameA == null || i.NameB == null).ToList();
        var mw = MainWindow.Instance;
        if (need.Count > 0 && mw is not null)
        {
            try
            {
                var targetLabels = new HashSet<int>();
                foreach (var it in need) { targetLabels.Add(it.GlobalIdA); targetLabels.Add(it.GlobalIdB); }
                // GUID đã lưu: viewer trả kèm label hiện tại của chúng để xác minh label đã lưu còn trỏ đúng cấu kiện.
                var guidsToCheck = need.SelectMany(i => new[] { i.IfcGuidA, i.IfcGuidB })
                    .Where(g => !string.IsNullOrEmpty(g)).Select(g => g!).Distinct().ToList();
                var res = await mw.LookupIfcGuidsAsync(targetLabels, guidsToCheck, TimeSpan.FromSeconds(30), true);
                if (res != null)
                {
                    var confirmed = need.Select(it => (it, ca: CheckConfirmedLabel(it.GlobalIdA, it.IfcGuidA), cb: CheckConfirmedLabel(it.GlobalIdB, it.IfcGuidB))).ToList();
                    // Label đã xác minh mà lần tra đầu chưa có thông tin: tra thêm một lần.
                    var missing = confirmed.SelectMany(x => new[] { x.ca, x.cb })
                        .Where(l => l != int.MinValue && !res.InfoByLabel.ContainsKey(l)).Distinct().ToList();
                    if (missing.Count > 0)
                    {
                        var res2 = await mw.LookupIfcGuidsAsync(missing, null, TimeSpan.FromSeconds(30), true);
                        // Merges the second lookup into the first result so the assignment loop
                        // below reads from a single table.
                        if (res2 != null) foreach (var kv in res2.InfoByLabel) res.InfoByLabel[kv.Key] = kv.Value;
                    }
                    foreach (var (it, ca, cb) in confirmed)
                    {
                        // A missing GUID is filled from the stored label itself. Name and Revit ID
                        // only use the confirmed label (ca/cb).
                        if (string.IsNullOrEmpty(it.IfcGuidA) && res.GuidByLabel.TryGetValue(it.GlobalIdA, out var ga2)) it.IfcGuidA = ga2;
                        if (string.IsNullOrEmpty(it.IfcGuidB) && res.GuidByLabel.TryGetValue(it.GlobalIdB, out var gb2)) it.IfcGuidB = gb2;
                        if (ca != int.MinValue && InfoOf(res, ca) is { } ia) { it.RevitIdA = ia.r; it.NameA = ia.n; }
                        if (cb != int.MinValue && InfoOf(res, cb) is { } ib) { it.RevitIdB = ib.r; it.NameB = ib.n; }
                    }

                    /// <summary>Chưa có GUID hoặc GUID khớp label lưu → label đó; lệch nhưng tìm được GUID → label hiện tại
                    /// của GUID; không thấy GUID → <see cref="int.MinValue"/> (bỏ qua, KHÔNG ghi nhãn sai).</summary>
                    int CheckConfirmedLabel(int label, string? guid)
                    {
                        if (string.IsNullOrEmpty(guid)) return label;
                        if (res.GuidByLabel.TryGetValue(label, out var cur) && cur == guid) return label;
                        return res.LabelByGuid.TryGetValue(guid, out var b) ? b : int.MinValue;
                    }
                }
            }
            catch (Exception) { /* viewer/bridge lỗi: chỉ thiếu nhãn */ }
        }
        // Counts pairs still missing either Revit ID, including pairs that needed no lookup. It
        // returns 0 only when every item has both IDs.
        return def.ResultGroups.SelectMany(g => g.Items).Count(i => string.IsNullOrEmpty(i.RevitIdA) || string.IsNullOrEmpty(i.RevitIdB));
    }

    /// <summary>Undo/redo của panel; thẻ <see cref="ResultsTag"/> gắn các bước review với test đang xem.</summary>
    private static Bim3dUndoService Undo3D => Bim3dUndoService.Instance;
    /// <summary>
    /// Null without a test Id, so those undo steps carry no results tag.
    /// </summary>
    private static string? ResultsTag(string? testId) => string.IsNullOrEmpty(testId) ? null : "clash-results:" + testId!;
    private static ClashRepository RequireRepo() => Repo ?? throw new InvalidOperationException("Chưa có dự án đang mở.");

    private readonly record struct ReviewSnap(ClashStatus Status, string? AssignedTo, string? Notes);

    private readonly Dictionary<string, ReviewSnap> _itemReviewSnap = new();
    private readonly Dictionary<string, ClashStatus> _groupStatusSnap = new();

    /// <summary>Chụp trạng thái review hiện có (mở màn kết quả) làm mốc so sánh cho undo.</summary>
    private void SnapshotReviewState()
    {
        _itemReviewSnap.Clear();
        _groupStatusSnap.Clear();
        foreach (var g in ResultGroups)
        {
            _groupStatusSnap[g.Id] = g.Status;
            foreach (var it in g.Items) UpdateItemSnapshot(it);
        }
    }

    private void UpdateItemSnapshot(ClashItem it) => _itemReviewSnap[it.Id] = new ReviewSnap(it.Status, it.AssignedTo, it.Notes);

    private static bool SameText(string? a, string? b) => string.IsNullOrEmpty(a) ? string.IsNullOrEmpty(b) : a == b;
    private static bool SameReview(ReviewSnap a, ReviewSnap b) => a.Status == b.Status && SameText(a.AssignedTo, b.AssignedTo) && SameText(a.Notes, b.Notes);

    /// <summary>Nhãn Ctrl+Z mô tả đúng trường đã thay đổi: trạng thái, phụ trách hoặc ghi chú.</summary>
    private static string DescribeReviewChange(ReviewSnap oldV, ReviewSnap newV)
    {
        if (oldV.Status != newV.Status) return $"Clash: trạng thái cặp xung đột {oldV.Status} → {newV.Status}";
        if (!SameText(oldV.AssignedTo, newV.AssignedTo)) return $"Clash: phụ trách \"{oldV.AssignedTo}\" → \"{newV.AssignedTo}\"";
        return "Clash: sửa ghi chú cặp xung đột";
    }

    /// <summary>Item đang hiển thị trong ResultGroups (instance trong undo có thể đã cũ → tra theo Id).</summary>
    private ClashItem? FindLiveItem(string itemId)
    {
        foreach (var g in ResultGroups)
            foreach (var it in g.Items)
                if (it.Id == itemId) return it;
        return null;
    }

    private void SetItemReviewCore(string itemId, ReviewSnap review)
    {
        // Exceptions are not caught here, so a failed undo or redo surfaces instead of desyncing
        // the DB and the UI.
        RequireRepo().UpdateItemReview(new ClashItem { Id = itemId, Status = review.Status, AssignedTo = review.AssignedTo, Notes = review.Notes });   // lỗi DB không nuốt
        if (FindLiveItem(itemId) is { } live) { live.Status = review.Status; live.AssignedTo = review.AssignedTo; live.Notes = review.Notes; }
        _itemReviewSnap[itemId] = review;
        MarkProjectDirty();
        if (IsTestListScreen) Refresh();
    }

    private void SetItemStatusesCore(List<(string Id, ClashStatus Status)> statuses)
    {
        var repo = RequireRepo();
        foreach (var byStatus in statuses.GroupBy(x => x.Status))
            repo.UpdateItemsStatus(byStatus.Select(x => x.Id), byStatus.Key);
        foreach (var (itemId, status) in statuses)
        {
            if (FindLiveItem(itemId) is { } live)
            {
                live.Status = status;
                UpdateItemSnapshot(live);
            }
        }
        MarkProjectDirty();
        if (IsTestListScreen) Refresh();
    }

    private void SetGroupStatusCore(string groupId, ClashResultGroup fallback, ClashStatus status)
    {
        // Looks the group up by Id first, since a reload may have replaced the instance the undo
        // captured.
        var group = ResultGroups.FirstOrDefault(g => g.Id == groupId) ?? fallback;
        var old = group.Status;
        group.Status = status;   // lỗi DB thì khôi phục giá trị cũ
        try { RequireRepo().UpdateGroupStatus(group); }
        catch { group.Status = old; throw; }
        _groupStatusSnap[groupId] = status;
        MarkProjectDirty();
    }

    private void SetItemCaptureCore(string itemId, byte[]? screenshot, string? viewpointJson)
    {
        RequireRepo().UpdateItemCapture(new ClashItem { Id = itemId, Screenshot = screenshot, ViewpointJson = viewpointJson });
        if (FindLiveItem(itemId) is { } live) { live.Screenshot = screenshot; live.ViewpointJson = viewpointJson; }
        MarkProjectDirty();
    }

    private void SaveTestMetaCore(ClashTestDefinition meta)
    {
        RequireRepo().SaveDefinition(meta.Clone());
        MarkProjectDirty();
        RefreshAfterTestUndo(meta.Id, deleted: false);
    }

    private void DeleteTestCore(string testId)
    {
        RequireRepo().DeleteDefinition(testId);
        MarkProjectDirty();
        RefreshAfterTestUndo(testId, deleted: true);
    }

    /// <summary>Khôi phục đủ (definition + lần chạy + trạng thái + review + ảnh) như lúc xoá.</summary>
    private void RestoreFullTest(ClashTestDefinition full)
    {
        var repo = RequireRepo();
        repo.SaveDefinition(full);
        // Restore order matters. SaveResults recreates the items first, and only then are
        // non-default statuses, reviews and captures written back onto them. Items left at New,
        // with empty review and no capture, need no extra write.
        if (full.ResultGroups.Count > 0)
        {
            repo.SaveResults(full.Id, full.ResultGroups);
            var items = full.ResultGroups.SelectMany(g => g.Items).ToList();
            foreach (var byStatus in items.Where(i => i.Status != ClashStatus.New).GroupBy(i => i.Status))
                repo.UpdateItemsStatus(byStatus.Select(i => i.Id), byStatus.Key);
            foreach (var it in items.Where(i => !string.IsNullOrEmpty(i.AssignedTo) || !string.IsNullOrEmpty(i.Notes)))
                repo.UpdateItemReview(it);
            foreach (var it in items.Where(i => i.HasScreenshot || i.HasViewpoint))
                repo.UpdateItemCapture(it);
        }
        MarkProjectDirty();
        RefreshAfterTestUndo(full.Id, deleted: false);
    }

    /// <summary>Sau undo/redo test: test đang mở xem → về/đổi màn kết quả cho khớp DB; test khác → chỉ reload danh
    /// sách, giữ nguyên màn đang xem.</summary>
    private void RefreshAfterTestUndo(string testId, bool deleted)
    {
        if (!IsResultsScreen)
        {
            Refresh();
            if (!deleted) SelectedTest = Tests.FirstOrDefault(t => t.Id == testId) ?? SelectedTest;
            return;
        }
        var current = SelectedTest;
        if (current != null && current.Id == testId)
        {
            if (deleted)
            {
                SelectedGroup = null;
                SelectedGroupItems.Clear();
                SelectedItem = null;
                ResultGroups.Clear();
                Screen = ClashPanelScreen.TestList;
                Refresh();
                ViewerTouched = false;
                MainWindow.Instance?.SendToViewerPublic("resetColors", new { });
            }
            else
            {
                Refresh();
                var def = Tests.FirstOrDefault(t => t.Id == testId);
                if (def != null) OpenResults(def);
            }
        }
        else
        {
            Refresh();
            // Puts back the exact instance the user had selected, since Refresh may select another
            // or the first test.
            if (current != null) SelectedTest = current;   // Refresh() chọn lại theo Id cũ: giữ đúng test như trước undo
        }
    }

    private void PushSaveTestUndo(ClashTestDefinition? before, ClashTestDefinition after)
    {
        if (before == null)   // test mới: undo xoá đi, redo tạo lại
        {
            // Captured at undo time, not at save time, so a redo restores results and reviews
            // added after the test was created.
            ClashTestDefinition? fullAtUndo = null;   // nạp lại lúc undo (gồm kết quả/review đã có)
            Undo3D.Push("Clash: tạo test \"" + after.Name + "\"",
                undo: () => { fullAtUndo = RequireRepo().LoadDefinition(after.Id); DeleteTestCore(after.Id); },
                redo: () => RestoreFullTest(fullAtUndo ?? after));
            return;
        }
        // Saving with unchanged settings adds no undo step. Selections are compared through their
        // JSON serialization.
        if (SameTestSettings(before, after)) return;   // Lưu trùng nguyên giá trị: không tạo nấc rỗng
        Undo3D.Push("Clash: sửa test \"" + after.Name + "\"",
            undo: () => SaveTestMetaCore(before),
            redo: () => SaveTestMetaCore(after));
    }

    /// <summary>true nếu tên, loại, tolerance và cả hai Selection giống nhau.</summary>
    private static bool SameTestSettings(ClashTestDefinition a, ClashTestDefinition b) =>
        a.Name == b.Name && a.Type == b.Type && a.Tolerance.Equals(b.Tolerance)
        && JsonSerializer.Serialize(a.SelectionA) == JsonSerializer.Serialize(b.SelectionA)
        && JsonSerializer.Serialize(b.SelectionB) is var sb && JsonSerializer.Serialize(a.SelectionB) == sb;

    private static bool IsPickedSpec(ClashSelectionSpec s) =>
        s is { Mode: ClashSelectionMode.Manual or ClashSelectionMode.CurrentSelection };

    /// <summary>Save: cấu kiện chọn tay đi kèm GUID IFC - không đổi Selection thì giữ GUID cũ; đổi cấu kiện thì để trống
    /// rồi tra lại sau Save (nền) hoặc lúc Run.</summary>
    private static void PrepareSpecGuids(ClashSelectionSpec? spec, ClashSelectionSpec? before)
    {
        if (spec == null) return;
        spec.IfcGuids ??= new();
        spec.MissingIfcGuids ??= new();
        // Only Manual or CurrentSelection specs keep IfcGuids; any other mode clears both lists.
        if (!IsPickedSpec(spec)) { spec.IfcGuids.Clear(); spec.MissingIfcGuids.Clear(); return; }
        // The same mode and the same labels in the same order keep the old GUID lists, copied so
        // the two definitions do not share them.
        if (before != null && before.Mode == spec.Mode && before.GlobalIds.SequenceEqual(spec.GlobalIds))
        {
            spec.IfcGuids = new List<string>(before.IfcGuids ?? new());
            spec.MissingIfcGuids = new List<string>(before.MissingIfcGuids ?? new());
            return;
        }
        spec.IfcGuids.Clear();
        spec.MissingIfcGuids.Clear();
    }

    /// <summary>Tra GUID Selection chọn tay ở nền sau Save. Đang chạy hoặc đang tra thì bỏ qua - Run sẽ tự tra.</summary>
    private async Task FillSpecGuidsAfterSaveAsync(string testId)
    {
        try
        {
            var def = Tests.FirstOrDefault(t => t.Id == testId);
            if (def == null || (!IsPickedSpec(def.SelectionA) && !IsPickedSpec(def.SelectionB))) return;
            // Skipped while a run or another refresh is active; Run looks the GUIDs up again
            // itself.
            if (IsRunning || _guidRefreshBusy) return;
            _guidRefreshBusy = true;
            try { await RefreshManualSelectionsAsync(def); }
            finally { _guidRefreshBusy = false; }
        }
        catch (Exception) { /* GUID rỗng: tra lại lúc Run */ }
    }

    /// <summary>Dò lại cấu kiện chọn tay theo GUID IFC đã lưu: GUID còn thấy nhưng label đổi → cập nhật label; label đang
    /// trỏ vào cấu kiện khác → đưa GUID vào MissingIfcGuids và bỏ khỏi Selection; GUID từng thiếu nay thấy lại → gắn lại.
    /// Có thay đổi thì lưu DB. Trả 1 dòng tóm tắt, hoặc null nếu không đổi gì.</summary>
    private async Task<string?> RefreshManualSelectionsAsync(ClashTestDefinition def)
    {
        var specs = new[] { def.SelectionA, def.SelectionB }
            .Where(s => IsPickedSpec(s) && (s.GlobalIds.Count > 0 || (s.MissingIfcGuids?.Count ?? 0) > 0)).ToList();
        if (specs.Count == 0) return null;
        var mw = MainWindow.Instance;
        if (mw is null) return null;
        var runAtToken = CurrentDbToken;
        var allLabels = new HashSet<int>();
        var guids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var s in specs)
        {
            s.IfcGuids ??= new List<string>();
            s.MissingIfcGuids ??= new List<string>();
            while (s.IfcGuids.Count < s.GlobalIds.Count) s.IfcGuids.Add("");
            if (s.IfcGuids.Count > s.GlobalIds.Count) s.IfcGuids.RemoveRange(s.GlobalIds.Count, s.IfcGuids.Count - s.GlobalIds.Count);
            foreach (var l in s.GlobalIds) allLabels.Add(l);
            foreach (var g in s.IfcGuids) if (!string.IsNullOrEmpty(g)) guids.Add(g);
            foreach (var g in s.MissingIfcGuids) if (!string.IsNullOrEmpty(g)) guids.Add(g);
        }
        // null (lỗi/timeout) = giữ GUID cũ.
        var res = await mw.LookupIfcGuidsAsync(allLabels, guids, TimeSpan.FromSeconds(30), false);
        // A null result means error or timeout, and the saved GUIDs are kept as they were. A
        // changed project token means a different project opened during the await, so nothing may
        // be written to it.
        if (res == null || runAtToken != CurrentDbToken) return null;
        // Test đã bị xoá/thay trong lúc await: không lưu vào dự án.
        if (Tests.FirstOrDefault(t => t.Id == def.Id) != def) return null;

        var changed = false;
        int repinned = 0, retyped = 0, goneCount = 0;
        foreach (var s in specs)
        {
            var pick = new List<int>(); var picked = new List<string>();
            var missing = new List<string>();
            for (int i = 0; i < s.GlobalIds.Count; i++)
            {
                var label = s.GlobalIds[i];
                var savedGuid = s.IfcGuids[i] ?? "";
                var hasCurrent = res.GuidByLabel.TryGetValue(label, out var currentGuid);
                // No saved GUID yet. The label is kept as is, and it takes the viewer's current
                // GUID when there is one. An empty string stays in its slot so the two lists keep
                // the same length.
                if (savedGuid.Length == 0)
                {
                    // Chưa có GUID lưu: nhận GUID hiện tại của label nếu có.
                    if (!string.IsNullOrEmpty(currentGuid)) { savedGuid = currentGuid; changed = true; }
                    pick.Add(label); picked.Add(savedGuid); continue;
                }
                if (hasCurrent && string.Equals(currentGuid, savedGuid, StringComparison.Ordinal))
                { pick.Add(label); picked.Add(savedGuid); continue; }   // label còn đúng cấu kiện
                // The saved GUID no longer matches this label. If the viewer still knows the GUID,
                // follow it to its current label. Example: label 57 saved with GUID G, the viewer
                // now reports G at label 63, so 63 is kept and retyped counts 1.
                if (res.LabelByGuid.TryGetValue(savedGuid, out var label2))
                {
                    pick.Add(label2); picked.Add(savedGuid);
                    if (label2 != label) { retyped++; changed = true; }
                }
                else if (hasCurrent) { missing.Add(savedGuid); goneCount++; changed = true; }   // label đang trỏ vào cấu kiện KHÁC
                else { pick.Add(label); picked.Add(savedGuid); }   // viewer không có thông tin: giữ pick
            }
            // GUID từng thiếu mà nay thấy lại thì gắn lại vào Selection.
            var seenMissing = new HashSet<string>(picked.Where(x => x.Length > 0), StringComparer.Ordinal);
            seenMissing.UnionWith(missing);
            foreach (var g in s.MissingIfcGuids)
                if (!string.IsNullOrEmpty(g) && seenMissing.Add(g))
                {
                    if (res.LabelByGuid.TryGetValue(g, out var label2)) { pick.Add(label2); picked.Add(g); repinned++; changed = true; }
                    else missing.Add(g);
                }
            // Rebuilt in the loop's order, so GlobalIds and IfcGuids stay index-aligned: entry i
            // of one always pairs with entry i of the other. A label found under a moved GUID
            // replaces the old label at the same position; an entry whose label now points at a
            // different element drops out of both lists and its GUID moves to MissingIfcGuids.
            s.GlobalIds = pick;
            s.IfcGuids = picked;
            s.MissingIfcGuids = missing;
        }
        if (changed)
        {
            try { Repo?.SaveDefinition(def); MarkProjectDirty(); }
            catch (Exception) { }
        }
        // Only counted changes produce a note. A change that only filled empty GUIDs is saved but
        // returns null, so the Run status text stays unchanged.
        if (repinned + retyped + goneCount == 0) return null;
        var parts = new List<string>();
        if (retyped > 0) parts.Add($"{retyped:N0} cấu kiện chọn tay đổi số hiệu theo GlobalId");
        if (goneCount > 0) parts.Add($"{goneCount:N0} cấu kiện chọn tay không còn trong mô hình (đã bỏ khỏi Selection)");
        if (repinned > 0) parts.Add($"{repinned:N0} cấu kiện chọn tay đã gắn lại");
        return string.Join("; ", parts) + ".";
    }
}

/// <summary>Màn hình của panel va chạm: danh sách phép kiểm tra, hoặc kết quả.</summary>
public enum ClashPanelScreen { TestList, Results }
