/*
 * Drives the scene editor: it loads the scene list and tracks the selected scene, the selected
 * object and the time cursor. The pose table shows values evaluated at the current time and writes
 * them back as keys. Document edits go through MarkDirty, which marks the scene dirty, records a
 * JSON snapshot for undo, can rebuild the timeline and raises DocChanged; it does nothing while
 * Loading is set. Selecting a scene rebuilds paths, objects, site days, the pose and level
 * choices, and selecting an object rebuilds follow, attach and pose rows and the arm flags. Pose
 * rows use Revit axes via AnimCoords, while keys store viewer axes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Windows.Threading;
using GalvoFen.Models;
using GalvoFen.Services;
using GalvoFen.ViewModels;

namespace GalvoFen.Anim4D
{
    /// <summary>
    /// ViewModel của cửa sổ Anim4D: danh sách cảnh và danh sách đối tượng (đưa trong cảnh),
    /// khung hình, camera, đường đi, gắn vật và tầng neo.
    /// </summary>
    public sealed partial class AnimSceneVM : BaseViewModel
    {
        /// <summary>Định dạng số hiện trên giao diện theo tiếng Việt.</summary>
        public static readonly CultureInfo Vn = CultureInfo.GetCultureInfo("vi-VN");

        public bool Loading { get; private set; }

        public const int MaxUndo = 100;
        /// <summary>Số phần tử tối đa của một đối tượng cấu kiện.</summary>
        public const int ElemMax = 2000;
        /// <summary>
        /// The timeline row id used for the camera track.
        /// </summary>
        public const string CameraRowId = "@camera";
        public const double DigAttitude = -10;
        public const string HoistToText = "Lồng tới điểm";

        public ObservableCollection<AnimSceneItem> Scenes { get; } = new();
        public ObservableCollection<AnimObjectRow> Objects { get; } = new();
        public ObservableCollection<AnimPoseRow> PoseRows { get; } = new();
        /// <summary>Dòng thời gian: khung hình, chặng đi và đoạn gắn của từng đối tượng.</summary>
        public List<AnimTimelineRow> TimelineRows { get; private set; } = new();

        public event Action DocChanged;
        public event Action LivePoseChanged;
        public event Action TimeChanged;
        public event Action TimelineChanged;
        public event Action<AnimObjectRow> PlaceChanged;
        public event Action PathSelected;

        private AnimObjectRow _selectedObject;
        private double _time;
        private bool _isPlaying;
        private bool _poseDirty;
        private bool _poseShow = true;
        private string _ease = "inOutSine";
        private DateTime? _siteDay;
        private bool _siteDaysRefreshing;
        private IReadOnlyList<AnimChoice> _siteDayChoices = new[] { new AnimChoice("", "Tư thế đặt (không theo ngày)") };
        private bool _cameraRowActive;
        private bool _cameraFollow;

        /// <summary>
        /// Negative zero compares equal to 0 and so comes back as positive 0. Example: Nz(-0.0)
        /// returns 0.0, which prints as "0" instead of "-0".
        /// </summary>
        public static double Nz(double v) => v != 0 ? v : 0;

        internal void OnPlaceChanged(AnimObjectRow row)
        {
            PlaceChanged?.Invoke(row);
            OnPropertyChanged(nameof(CanFollow));
            OnPropertyChanged(nameof(FollowHint));
            if (row == _selectedObject) RebuildPoseRows();
            RebuildTimeline();
        }

        /// <summary>
        /// The key includes the element list, for example "o3|5,7,9", so a design cached for one
        /// element set is not reused after the set changes.
        /// </summary>
        private static string ElemKey(AnimSceneObject o) =>
            o.Id + "|" + string.Join(",", o.Elem ?? new List<int>());

        public double[] ElemDesign(AnimSceneObject o) =>
            o.IsElem && _elemDesign.TryGetValue(ElemKey(o), out var d) ? d : null;

        public void SetElemDesign(string objId, double[] design)
        {
            // At least three finite values are needed, and only a copy of the first three is
            // stored.
            if (design == null || design.Length < 3 || !design.Take(3).All(double.IsFinite)) return;
            var r = Objects.FirstOrDefault(r => r.Id == objId);
            if (r == null || !r.IsElem) return;
            _elemDesign[ElemKey(r.Obj)] = new[] { design[0], design[1], design[2] };
            r.RaiseDesign();
        }

        private readonly Dictionary<string, double[]> _elemDesign = new();
        public DateTime? SiteDay => _siteDay;
        public event System.Action SiteDayChanged;

        public bool HasSiteObjects => Objects.Any(o => o.IsSite);
        public IReadOnlyList<AnimChoice> SiteDayChoices => _siteDayChoices;

        /// <summary>Tư thế đặt của thiết bị Site theo ngày đang xem.</summary>
        public Dictionary<string, double> SiteBasePose(AnimObjectRow row)
        {
            var site = row?.SiteRef;
            if (site == null) return new Dictionary<string, double>();
            // The layout state at the viewed day. A null day takes whatever StateAt returns for no
            // day.
            return site.StateAt(_siteDay).Pose;
        }

        public double DefaultJoint(AnimObjectRow row, string id)
        {
            // Site objects read their layout pose first, then the rig part's Init value, then 0.
            if (row.IsSite && SiteBasePose(row).TryGetValue(id, out var v)) return v;
            return row.Rig?.Parts.FirstOrDefault(p => p.Id == id)?.Init ?? 0;
        }

        public void OnSiteChanged()
        {
            foreach (var r in Objects)
                if (r.IsSite) r.RaiseSite();
            // The pose is refreshed only when no unsaved edit is open, so an edit in progress is
            // not discarded.
            if (_selectedObject?.IsSite == true && !_poseDirty) RefreshPose();
        }

        public string SiteDayCode
        {
            get => _siteDay?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "";
            set
            {
                // While the choice list is being replaced, writes from the binding are ignored.
                if (_siteDaysRefreshing) return;
                // Only the exact yyyy-MM-dd form is parsed; any other text means no day.
                DateTime? d = DateTime.TryParseExact(value ?? "", "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var p) ? p.Date : null;
                if (d == _siteDay) return;
                _siteDay = d;
                OnPropertyChanged(nameof(SiteDayCode)); OnPropertyChanged(nameof(SiteDay)); OnPropertyChanged(nameof(SelectedSiteDay));
                foreach (var r in Objects)
                    if (r.IsSite) r.RaiseSite();
                RefreshPose();
                SiteDayChanged?.Invoke();
            }
        }

        public AnimChoice SelectedSiteDay
        {
            get => _siteDayChoices.FirstOrDefault(c => c.Code == SiteDayCode);
            set { if (value != null && !_siteDaysRefreshing) SiteDayCode = value.Code; }
        }

        /// <summary>Lần đầu mở cảnh có ngày tiến độ thì tự chọn ngày sớm nhất.</summary>
        private bool _siteDayAuto = true;

        public void RefreshSiteDays()
        {
            // Auto-pick runs on a scene's first refresh, or when no day is set and only the
            // default entry existed.
            var first = _siteDayAuto || (_siteDay == null && _siteDayChoices.Count <= 1);
            _siteDayAuto = false;
            var list = new List<AnimChoice> { new("", "Tư thế đặt (không theo ngày)") };
            var days = new List<(DateTime Day, string Text)>();
            if (_selectedScene != null)
            {
                try
                {
                    // Any failure reading the days leaves just the default entry.
                    days = AnimSceneSiteDays.InsertDays(_selectedScene.Id);
                }
                catch (Exception) { }
            }
            // Days are grouped and sorted. Each label joins that day's distinct texts.
            foreach (var g in days.GroupBy(x => x.Day).OrderBy(x => x.Key))
                list.Add(new AnimChoice(g.Key.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                    g.Key.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) + ": " + string.Join("; ", g.Select(x => x.Text).Distinct())));
            // The current day stays in the list even when the data no longer lists it.
            if (_siteDay is DateTime cur && !list.Any(c => c.Code == SiteDayCode))
                list.Add(new AnimChoice(SiteDayCode, cur.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture)));
            // On auto-pick, the earliest day is chosen, or no day when none exist.
            var code = first ? (list.Count > 1 ? list[1].Code : "") : SiteDayCode;
            // The list is replaced only when a code or label differs.
            if (list.Count != _siteDayChoices.Count || !list.Select((c, i) => c.Code == _siteDayChoices[i].Code && c.Label == _siteDayChoices[i].Label).All(x => x))
            {
                _siteDayChoices = list;
                _siteDaysRefreshing = true;
                try { OnPropertyChanged(nameof(SiteDayChoices)); }
                finally { _siteDaysRefreshing = false; }
                // SelectedSiteDay is raised again later on the dispatcher at Background priority,
                // after the items change has been handled.
                System.Windows.Application.Current?.Dispatcher.BeginInvoke(
                    new Action(() => OnPropertyChanged(nameof(SelectedSiteDay))), DispatcherPriority.Background);
            }
            OnPropertyChanged(nameof(SelectedSiteDay));
            // Setting the code refreshes site rows and the pose. Otherwise only the code and the
            // event are raised.
            if (code != SiteDayCode) SiteDayCode = code;
            else
            {
                OnPropertyChanged(nameof(SiteDayCode));
                SiteDayChanged?.Invoke();
            }
        }

        /// <summary>Nạp lại danh sách cảnh.</summary>
        public void LoadScenes(string selectId = null)
        {
            // Loading keeps MarkDirty from recording anything while the selection chain runs.
            Loading = true;
            try
            {
                Scenes.Clear();
                foreach (var e in AnimSceneStore.LoadScenes()) Scenes.Add(new AnimSceneItem(e));
                // The scene with the given id is selected, otherwise the first scene.
                SelectedScene = Scenes.FirstOrDefault(s => s.Id == selectId) ?? Scenes.FirstOrDefault();
            }
            finally { Loading = false; }
        }

        public AnimSceneItem AddScene(string name, AnimSceneDoc doc = null)
        {
            var item = new AnimSceneItem(new Bim4dAnimSceneEntity
            {
                Id = AnimSceneStore.NewSceneId(), Name = name, TimeLinerId = "",
            })
            { IsNew = true };
            // The scene starts as new and dirty, so it counts toward AnyDirty until saved.
            if (doc != null) item.Doc = doc;
            item.IsDirty = true;
            Scenes.Add(item);
            SelectedScene = item;
            return item;
        }

        public bool AnyDirty => Scenes.Any(s => s.IsDirty);

        public string UniqueSceneName(string baseName)
        {
            var n = baseName;
            for (int i = 2; Scenes.Any(s => s.Name == n); i++) n = baseName + " " + i;
            return n;
        }

        // ---------------- chọn cảnh, đổi tên, xoá ----------------

        public AnimSceneItem SelectedScene
        {
            get => _selectedScene;
            set
            {
                // Order matters: paths and objects are rebuilt before site days and the pose,
                // which read the new objects.
                if (!SetProperty(ref _selectedScene, value)) return;
                OnPropertyChanged(nameof(HasScene));
                OnPropertyChanged(nameof(Duration));
                OnPropertyChanged(nameof(DurationText));
                OnPropertyChanged(nameof(DurationHint));
                _cameraRowActive = false; // bảng đối tượng không giữ dòng camera của cảnh khác
                OnPropertyChanged(nameof(CameraRowActive));
                _viewerLengths.Clear(); // số đo của cảnh trước không áp được cho cảnh này
                RebuildPaths();
                RebuildObjects();
                // The time goes back to 0 through the field; RefreshPose below evaluates at that
                // time.
                _time = 0;
                OnPropertyChanged(nameof(Time));
                OnPropertyChanged(nameof(TimeText));
                OnPropertyChanged(nameof(HasCameraKeyAtTime));
                _siteDayAuto = true; // cảnh khác: ngày tiến độ tự chọn lại
                RefreshSiteDays();
                RefreshPose();
                RaiseUndo();
                RefreshLevelChoices();
                DocChanged?.Invoke();
            }
        }

        private AnimSceneItem _selectedScene;

        public bool HasScene => _selectedScene != null;

        public double Duration
        {
            // Without a scene, 20 is reported.
            get => _selectedScene?.Doc.Duration ?? 20;
            set
            {
                if (_selectedScene == null || !double.IsFinite(value)) return;
                // Rounded to 0.01 and clamped to 0.5 to 3600. For example, 0.1 becomes 0.5 and
                // 5000 becomes 3600.
                value = Math.Clamp(Math.Round(value, 2), 0.5, 3600);
                if (_selectedScene.Doc.Duration == value) return;
                _selectedScene.Doc.Duration = value;
                OnPropertyChanged(nameof(Duration));
                OnPropertyChanged(nameof(DurationText));
                OnPropertyChanged(nameof(TimeText));
                // The cursor is pulled back inside a shortened scene.
                if (_time > value) Time = value;
                MarkDirty(true);
            }
        }

        public string DurationText => Duration.ToString("0.#", Vn) + " giây";

        /// <summary>Báo khung hình, chặng, đoạn gắn nằm sau giây cuối của cảnh.</summary>
        public string DurationHint
        {
            get
            {
                var doc = _selectedScene?.Doc;
                if (doc == null) return "";
                var end = doc.Duration + 0.005;
                // Keys and spans starting more than 0.005 s after the end are counted, the camera
                // track included.
                var keys = doc.Objects.Sum(o => o.Keys.Count(k => k.T > end)) + (doc.Camera?.Keys.Count(k => k.T > end) ?? 0);
                var spans = doc.Objects.Sum(o => (o.Follow?.Count(f => f.T0 > end) ?? 0) + (o.Attach?.Count(a => a.T0 > end) ?? 0));
                if (keys + spans == 0) return "";
                var parts = new List<string>();
                if (keys > 0) parts.Add($"{keys} khung hình");
                if (spans > 0) parts.Add($"{spans} chặng, đoạn gắp");
                return "Có " + string.Join(" và ", parts) + " nằm sau giây cuối, không thấy trên dòng thời gian: tăng Thời lượng để thấy lại, sửa hoặc xoá.";
            }
        }

        public void MarkDirty(bool rebuildTimeline = false)
        {
            // Nothing is recorded while Loading or without a scene.
            if (Loading || _selectedScene == null) return;
            _selectedScene.IsDirty = true;
            _selectedScene.Touch();
            RecordUndo(_selectedScene);
            OnPropertyChanged(nameof(DurationHint));
            if (rebuildTimeline) RebuildTimeline();
            DocChanged?.Invoke();
        }

        // ---------------- hoàn tác ----------------

        public bool CanUndo => _selectedScene?.UndoStack.Count > 0;
        public bool CanRedo => _selectedScene?.RedoStack.Count > 0;

        private void RaiseUndo()
        {
            OnPropertyChanged(nameof(CanUndo));
            OnPropertyChanged(nameof(CanRedo));
        }

        private void RecordUndo(AnimSceneItem it)
        {
            // Snapshot holds the last recorded JSON. Unchanged JSON records nothing. The first
            // call only sets the baseline. After that, the previous snapshot is pushed to undo,
            // the oldest entry is dropped past 100, and redo is cleared.
            var json = it.Doc.ToJson();
            if (json == it.Snapshot) return;
            if (it.Snapshot != null)
            {
                it.UndoStack.Add(it.Snapshot);
                if (it.UndoStack.Count > MaxUndo) it.UndoStack.RemoveAt(0);
            }
            it.RedoStack.Clear();
            it.Snapshot = json;
            RaiseUndo();
        }

        public bool Undo() => Step(true);
        public bool Redo() => Step(false);

        private bool Step(bool fromUndo)
        {
            var it = _selectedScene;
            if (it == null) return false;
            var from = fromUndo ? it.UndoStack : it.RedoStack;
            var to = fromUndo ? it.RedoStack : it.UndoStack;
            if (from.Count == 0) return false;
            // Example: undo [A, B] with snapshot C gives redo [C] and undo [A], and the document
            // is rebuilt from B.
            to.Add(it.Snapshot ?? it.Doc.ToJson());
            var json = from[^1];
            from.RemoveAt(from.Count - 1);
            // The document is replaced by a newly parsed instance, so every row collection is
            // rebuilt from it below.
            it.Doc = AnimSceneDoc.Parse(json);
            it.RecheckDirty();
            it.Touch();
            OnPropertyChanged(nameof(Duration));
            OnPropertyChanged(nameof(DurationText));
            OnPropertyChanged(nameof(DurationHint));
            // The field is clamped directly, and RefreshPose below evaluates at the clamped time.
            if (_time > Duration) _time = Duration;
            OnPropertyChanged(nameof(Time));
            OnPropertyChanged(nameof(TimeText));
            RebuildPaths();
            RebuildObjects();
            RefreshPose();
            OnPropertyChanged(nameof(HasCameraKeyAtTime));
            RaiseUndo();
            RefreshLevelChoices();
            DocChanged?.Invoke();
            return true;
        }

        // ---------------- đối tượng ----------------

        public AnimObjectRow SelectedObject
        {
            get => _selectedObject;
            set
            {
                if (!SetProperty(ref _selectedObject, value)) return;
                OnPropertyChanged(nameof(HasObject));
                // Picking an object leaves the camera row. Clearing to null keeps it.
                if (value != null && _cameraRowActive)
                {
                    _cameraRowActive = false;
                    OnPropertyChanged(nameof(CameraRowActive));
                }
                // Follow, attach and pose rows are rebuilt for the new object, then RaiseArm,
                // where Arm turns null unless it was measured for this id.
                RebuildFollowRows();
                RebuildAttachRows();
                RebuildPoseRows();
                RaiseArm();
                TimelineChanged?.Invoke();
            }
        }

        public bool HasObject => _selectedObject != null;

        private void RebuildObjects()
        {
            var keep = _selectedObject?.Id;
            Objects.Clear();
            if (_selectedScene != null)
                foreach (var o in _selectedScene.Doc.Objects) Objects.Add(new AnimObjectRow(this, o));
            OnPropertyChanged(nameof(HasSiteObjects));
            // The field is cleared so the setter compares against null and runs its rebuilds for
            // whichever row is found.
            _selectedObject = null;
            SelectedObject = Objects.FirstOrDefault(o => o.Id == keep) ?? Objects.FirstOrDefault();
            RebuildTimeline();
        }

        public AnimObjectRow AddObject(AnimLibraryItem lib)
        {
            if (_selectedScene == null || lib == null) return null;
            var doc = _selectedScene.Doc;
            var baseName = string.IsNullOrWhiteSpace(lib.Name) ? lib.Id : lib.Name;
            var name = baseName;
            // A name already in the scene gets a number suffix, such as "Name 2".
            for (int i = 2; doc.Objects.Any(o => o.Name == name); i++) name = baseName + " " + i;
            var obj = new AnimSceneObject
            {
                Id = doc.NewObjectId(), Name = name, Lib = lib.Id,
                Place = lib.Rig.Kind == "cluster" ? "model" : "free",
                Pos = new double[3],
            };
            doc.Objects.Add(obj);
            var row = new AnimObjectRow(this, obj);
            if (!row.IsCluster && row.HasDriveParts) obj.Drive = "auto";
            var joints = new Dictionary<string, double>();
            // The first key at 0 holds every movable joint at its Init value, visible, with zero
            // move.
            foreach (var part in row.MovableParts()) joints[part.Id] = part.Init;
            obj.Keys.Add(new AnimKey { T = 0, Show = true, Move = new double[4], J = joints });
            Objects.Add(row);
            SelectedObject = row;
            MarkDirty(true);
            return row;
        }

        public AnimObjectRow AddSiteObject(SiteItem it)
        {
            if (_selectedScene == null || it == null || string.IsNullOrWhiteSpace(it.Lib)) return null;
            var doc = _selectedScene.Doc;
            // A site item already in the scene is selected instead of being added twice.
            var existing = Objects.FirstOrDefault(o => o.Obj.Site == it.Id);
            if (existing != null)
            {
                SelectedObject = existing;
                return existing;
            }
            var baseName = string.IsNullOrWhiteSpace(it.Name) ? it.Lib : it.Name;
            var name = baseName;
            for (int i = 2; doc.Objects.Any(o => o.Name == name); i++) name = baseName + " " + i;
            var obj = new AnimSceneObject
            {
                Id = doc.NewObjectId(), Name = name, Lib = it.Lib, Place = "free", Site = it.Id,
                Pos = new[] { it.Pos[0], it.Pos[1], it.Pos[2] },
                Yaw = it.Yaw,
            };
            obj.Keys.Add(new AnimKey { T = 0, Show = true, J = new Dictionary<string, double>() });
            obj.Normalize();
            doc.Objects.Add(obj);
            var row = new AnimObjectRow(this, obj);
            Objects.Add(row);
            OnPropertyChanged(nameof(HasSiteObjects));
            SelectedObject = row;
            MarkDirty(true);
            return row;
        }

        public AnimObjectRow AddElemObject(IReadOnlyCollection<int> ids, string baseName)
        {
            if (_selectedScene == null || ids == null || ids.Count == 0) return null;
            var doc = _selectedScene.Doc;
            baseName = string.IsNullOrWhiteSpace(baseName) ? "Cấu kiện" : baseName.Trim();
            var name = baseName;
            for (int i = 2; doc.Objects.Any(o => o.Name == name); i++) name = baseName + " " + i;
            var obj = new AnimSceneObject
            {
                Id = doc.NewObjectId(), Name = name, Lib = "", Place = "free",
                Pos = new double[3],
                Elem = ids.Where(x => x >= 0).Distinct().OrderBy(x => x).Take(ElemMax).ToList(),
            };
            obj.Keys.Add(new AnimKey { T = 0, Show = true, Move = new double[4], J = new Dictionary<string, double>() });
            obj.Normalize();
            doc.Objects.Add(obj);
            var row = new AnimObjectRow(this, obj);
            Objects.Add(row);
            SelectedObject = row;
            MarkDirty(true);
            return row;
        }

        public void RemoveSelectedObject()
        {
            var row = _selectedObject;
            if (row == null || _selectedScene == null) return;
            _selectedScene.Doc.Objects.Remove(row.Obj);
            // Attach spans on other objects that point at the removed object are dropped, and
            // lists left empty become null.
            foreach (var o in _selectedScene.Doc.Objects)
                if (o.Attach != null)
                {
                    o.Attach.RemoveAll(a => a.To == row.Id);
                    if (o.Attach.Count == 0) o.Attach = null;
                }
            var pos = Objects.IndexOf(row);
            Objects.Remove(row);
            OnPropertyChanged(nameof(HasSiteObjects));
            // The row at the old index is selected, clamped to the end.
            SelectedObject = Objects.Count == 0 ? null : Objects[Math.Clamp(pos, 0, Objects.Count - 1)];
            MarkDirty(true);
            foreach (var p in Paths) p.Raise();
        }

        public void OnObjectChanged(AnimObjectRow row, bool rebuildTimeline = false)
        {
            // Objects with effects rebuild the timeline even when no rebuild is asked for.
            MarkDirty(rebuildTimeline || row.HasFx);
            if (!rebuildTimeline && row.HasFx) TimelineChanged?.Invoke();
        }

        public void OnDriveChanged(AnimObjectRow row)
        {
            MarkDirty(false);
            if (row == _selectedObject) RebuildPoseRows();
        }

        // ---------------- thời gian, tư thế ----------------

        public double Time
        {
            get => _time;
            set
            {
                if (!double.IsFinite(value)) return;
                // Non-finite values are ignored. Values are clamped to the scene, and differences
                // below 1e-9 change nothing.
                value = Math.Clamp(value, 0, Duration);
                if (Math.Abs(_time - value) < 1e-9) return;
                _time = value;
                OnPropertyChanged(nameof(Time));
                OnPropertyChanged(nameof(TimeText));
                OnPropertyChanged(nameof(HasKeyAtTime));
                OnPropertyChanged(nameof(HasCameraKeyAtTime));
                RefreshPose();
                TimeChanged?.Invoke();
                TimelineChanged?.Invoke();
            }
        }

        public string TimeText => _time.ToString("0.00", Vn) + " / " + Duration.ToString("0.#", Vn) + " giây";

        public bool IsPlaying
        {
            get => _isPlaying;
            set { if (SetProperty(ref _isPlaying, value)) OnPropertyChanged(nameof(PlayText)); }
        }

        public string PlayText => _isPlaying ? "Dừng" : "Phát";

        public bool PoseShow
        {
            get => _poseShow;
            // While Loading is set, such as during RefreshPose, a changed flag does not count as
            // an edit.
            set { if (SetProperty(ref _poseShow, value) && !Loading) OnPoseEdited(); }
        }

        public bool PoseDirty
        {
            get => _poseDirty;
            private set { if (SetProperty(ref _poseDirty, value)) OnPropertyChanged(nameof(PoseHint)); }
        }

        public string PoseHint
        {
            get
            {
                // The state text is followed by a note for path-driven objects and a note for site
                // keys that carry a target.
                var state = _poseDirty ? "Đang sửa: vùng 3D đã hiện tư thế mới, bấm \"Ghi khung\" để lưu vào thời điểm này."
                    : HasKeyAtTime ? "Đang đứng tại 1 khung hình." : "Giữa 2 khung hình: số là giá trị nội suy.";
                var follow = _selectedObject?.HasFollow == true ? " Xe đi theo đường: vị trí, hướng lấy từ các chặng, khung hình chỉ lo hiện/ẩn và khớp." : "";
                var o = _selectedObject;
                var tgt = o == null || !o.IsSite || AnimEval.KeyAt(o.Obj, _time)?.Tgt == null ? ""
                    : " Khung có điểm đích: vùng 3D tính lại mâm, xe con, móc (lồng) theo Ngày Site; số trong bảng là lúc ghi.";
                return state + follow + tgt;
            }
        }

        public bool HasKeyAtTime => _selectedObject != null && AnimEval.KeyAt(_selectedObject.Obj, _time) != null;

        public string SelectedEase
        {
            get => _ease;
            set { if (value != null) SetProperty(ref _ease, value); }
        }

        public static IReadOnlyList<AnimChoice> EaseChoices => AnimEase.Choices;

        private void RebuildPoseRows()
        {
            Loading = true;
            try
            {
                PoseRows.Clear();
                var o = _selectedObject;
                // Objects following a path, and site objects, get no move rows because their
                // position comes from elsewhere.
                if (o != null && !o.HasFollow && !o.IsSite)
                {
                    PoseRows.Add(new AnimPoseRow(this, "@x", "Dời X", "m", -20, 20, 1, "N2") { ToolTipText = "Dời theo trục X (m) so với vị trí đặt" });
                    PoseRows.Add(new AnimPoseRow(this, "@y", "Dời Y", "m", -20, 20, 1, "N2") { ToolTipText = "Dời theo trục Y (m) so với vị trí đặt" });
                    PoseRows.Add(new AnimPoseRow(this, "@z", "Dời Z (cao độ)", "m", -10, 30, 1, "N2") { ToolTipText = "Nâng, hạ (m) so với vị trí đặt" });
                    PoseRows.Add(new AnimPoseRow(this, "@yaw", "Quay thêm", "°", -360, 360, 1, "N1") { ToolTipText = "Quay quanh trục đứng qua gốc thiết bị (độ, dương = ngược chiều kim đồng hồ)" });
                }
                if (o != null)
                    foreach (var part in o.MovableParts())
                    {
                        var row = AnimPoseRow.ForPart(this, o, part);
                        // Site mast, jib and height joints are read-only; their values come from
                        // the layout's day.
                        if (o.IsSite && (part.Joint == "mast" || part.Joint == "jib" || part.Joint == "height"))
                        {
                            row.ReadOnly = true;
                            row.ToolTipText += ". Theo Bố trí mặt bằng ở ngày đang xem (ô Ngày Site): sửa ở cửa sổ Site, tab Theo tiến độ.";
                        }
                        PoseRows.Add(row);
                    }
            }
            finally { Loading = false; }
            RefreshPose();
        }

        public void RefreshPose()
        {
            Loading = true;
            try
            {
                var o = _selectedObject;
                if (o != null)
                {
                    var pose = AnimEval.Evaluate(o.Obj, _time);
                    var (x, y, z) = AnimCoords.ToRevit(pose.Move[0], pose.Move[1], pose.Move[2]);
                    foreach (var row in PoseRows)
                    {
                        // Read-only rows show the default (layout) value, not the key value. Joint
                        // values are divided by Factor, the inverse of CurrentPose.
                        var v = row.Key switch
                        {
                            "@x" => x,
                            "@y" => y,
                            "@z" => z,
                            "@yaw" => pose.Move[3],
                            _ => !row.ReadOnly && pose.J.TryGetValue(row.Key, out var j) ? j / row.Factor : DefaultJoint(o, row.Key) / row.Factor,
                        };
                        row.SetSilently(Math.Round(v, 6));
                    }
                    _poseShow = pose.Show;
                    OnPropertyChanged(nameof(PoseShow));
                }
            }
            finally { Loading = false; }
            // Any unsaved edit is discarded here, since the rows now show the evaluated pose.
            PoseDirty = false;
            OnPropertyChanged(nameof(PoseHint));
            OnPropertyChanged(nameof(HasKeyAtTime));
        }

        public void ReclampDependents(string key)
        {
            foreach (var row in PoseRows)
                if (row.DependsOn == key) row.ReclampSilently();
        }

        public void OnPoseEdited()
        {
            if (_selectedObject == null) return;
            CameraRowActive = false;
            PoseDirty = true;
            LivePoseChanged?.Invoke();
        }

        public AnimPose CurrentPose()
        {
            var pose = new AnimPose { Show = _poseShow };
            double x = 0, y = 0, z = 0, yaw = 0;
            foreach (var row in PoseRows)
                switch (row.Key)
                {
                    case "@x": x = row.Value; break;
                    case "@y": y = row.Value; break;
                    case "@z": z = row.Value; break;
                    case "@yaw": yaw = row.Value; break;
                    default:
                        // Read-only rows are left out, so their values never enter keys. Missing
                        // move rows leave the move at 0.
                        if (!row.ReadOnly) pose.J[row.Key] = row.Value * row.Factor;
                        break;
                }
            var (vx, vy, vz) = AnimCoords.ToViewer(x, y, z);
            pose.Move = new[] { vx, vy, vz, yaw };
            return pose;
        }

        /// <summary>Tư thế đang sửa chưa ghi khung, để vùng 3D xem sống; null khi không có gì đang sửa.</summary>
        public string LivePoseJson()
        {
            // Returns null unless an edit is open.
            if (!_poseDirty || _selectedObject == null) return null;
            var pose = CurrentPose();
            var map = new Dictionary<string, object>
            {
                [_selectedObject.Id] = new Dictionary<string, object> { ["show"] = pose.Show, ["move"] = pose.Move, ["j"] = pose.J },
            };
            return JsonSerializer.Serialize(map);
        }

        public void CaptureKey()
        {
            var row = _selectedObject;
            if (row == null) return;
            CameraRowActive = false;
            // The key time is rounded to 0.01 s, and the cursor snaps to it below.
            var t = Math.Round(_time, 2);
            var old = AnimEval.KeyAt(row.Obj, t);
            var key = CurrentPose().ToKey(t, SelectedEase);
            // Path-driven and site objects keep the old key's Move, or none when there was no old
            // key.
            if (row.HasFollow || row.IsSite) key.Move = old?.Move;
            // The old target survives only when KeepsTarget finds its joints unchanged. Extra data
            // is carried over.
            if (old?.Tgt != null && KeepsTarget(old, key)) key.Tgt = old.Tgt;
            if (old != null)
            {
                key.Extra = old.Extra;
                row.Obj.Keys.Remove(old);
            }
            row.Obj.Keys.Add(key);
            row.Obj.Normalize();
            _time = t;
            OnPropertyChanged(nameof(Time));
            OnPropertyChanged(nameof(TimeText));
            MarkDirty(true);
            RefreshPose();
        }

        /// <summary>Điểm đích cũ còn đúng khi các khớp nó lo vẫn giữ nguyên số.</summary>
        private static bool KeepsTarget(AnimKey old, AnimKey key)
        {
            if (old.Tgt == null || old.J == null || old.J.Count == 0 || key.J == null) return false;
            // A hoist target with a cage compares only that cage's joint; other targets compare
            // every old joint. At least one compared joint must exist and match within 0.0005.
            // Example: old {a:1.0}, new {a:1.0004} keeps the target; a:1.001 drops it.
            IEnumerable<string> ids = old.Tgt.Kind == "hoist" && !string.IsNullOrEmpty(old.Tgt.Cage)
                ? new[] { old.Tgt.Cage } : old.J.Keys.ToList();
            var any = false;
            foreach (var id in ids)
                if (old.J.TryGetValue(id, out var a))
                {
                    if (!key.J.TryGetValue(id, out var b) || !double.IsFinite(b) || Math.Abs(a - b) > 0.0005) return false;
                    any = true;
                }
            return any;
        }

        public bool DeleteKeyAtTime()
        {
            var row = _selectedObject;
            // The key is looked up at the unrounded cursor time.
            var key = row == null ? null : AnimEval.KeyAt(row.Obj, _time);
            if (row == null || key == null) return false;
            row.Obj.Keys.Remove(key);
            MarkDirty(true);
            RefreshPose();
            return true;
        }

        public bool MoveKey(string objId, double oldT, double newT)
        {
            var row = Objects.FirstOrDefault(o => o.Id == objId);
            var key = row == null ? null : AnimEval.KeyAt(row.Obj, oldT);
            if (row == null || key == null) return false;
            // The new time is clamped to the scene, and a key already in the same 0.01 s slot is
            // overwritten. The return value tells the caller that such a key was dropped.
            newT = Math.Round(Math.Clamp(newT, 0, Duration), 2);
            var clash = row.Obj.Keys.FirstOrDefault(x => x != key && Math.Abs(x.T - newT) < 0.005);
            if (clash != null) row.Obj.Keys.Remove(clash);
            key.T = newT;
            row.Obj.Normalize();
            MarkDirty(true);
            // The moved key's object becomes selected and the cursor follows it.
            SelectedObject = row;
            Time = newT;
            RefreshPose();
            return clash != null;
        }

        public void ApplyEaseToKeyAtTime()
        {
            // With the camera row active, the ease goes to the camera key instead of the object's
            // key.
            if (_cameraRowActive)
            {
                var ck = _selectedScene?.Doc.Camera?.KeyAt(_time);
                if (ck == null || ck.Ease == SelectedEase) return;
                ck.Ease = SelectedEase;
                MarkDirty(false);
                return;
            }
            var row = _selectedObject;
            var key = row == null ? null : AnimEval.KeyAt(row.Obj, _time);
            if (key == null || key.Ease == SelectedEase) return;
            key.Ease = SelectedEase;
            MarkDirty(false);
        }

        // ---------------- tầng neo ----------------

        /// <summary>Tầng làm mốc toạ độ khi chèn cảnh.</summary>
        public IReadOnlyList<AnimChoice> LevelChoices => _levelChoices;
        private IReadOnlyList<AnimChoice> _levelChoices = System.Array.Empty<AnimChoice>();
        private bool _levelRefreshing;

        public void RefreshLevelChoices()
        {
            var cur = BaseLevel;
            // The empty code means not anchored to a level.
            var list = new List<AnimChoice> { new("", "(Không neo tầng)") };
            try
            {
                foreach (var l in AnimLevelService.GetLevels())
                    list.Add(new AnimChoice(l.Name, l.Display));
            }
            catch (Exception) { } // mô hình không đọc được tầng: chỉ còn "Không neo tầng"
            // A stored level missing from the model stays listed with a note, so the choice still
            // matches.
            if (cur.Length > 0 && !list.Any(c => c.Code == cur))
                list.Add(new AnimChoice(cur, cur + "   (chưa thấy trong mô hình)"));
            // The list is replaced only when it differs. While the flag is set, the BaseLevel
            // setter returns early, so writes arriving during the items change leave the
            // document's level as it is.
            if (list.Count != _levelChoices.Count || !list.Zip(_levelChoices).All(p => p.First.Code == p.Second.Code && p.First.Label == p.Second.Label))
            {
                _levelRefreshing = true;
                try { _levelChoices = list; OnPropertyChanged(nameof(LevelChoices)); }
                finally { _levelRefreshing = false; }
                OnPropertyChanged(nameof(BaseLevel));
                OnPropertyChanged(nameof(BaseLevelHint));
                return;
            }
            OnPropertyChanged(nameof(BaseLevel));
            OnPropertyChanged(nameof(BaseLevelHint));
        }

        public string BaseLevel
        {
            get => _selectedScene?.Doc.BaseLevel ?? "";
            set
            {
                if (_levelRefreshing || _selectedScene == null) return;
                // Blank text is stored as null and the rest is trimmed.
                var t = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
                if (_selectedScene.Doc.BaseLevel == t) return;
                _selectedScene.Doc.BaseLevel = t;
                OnPropertyChanged(nameof(BaseLevel));
                OnPropertyChanged(nameof(BaseLevelHint));
                MarkDirty(false);
            }
        }

        public string BaseLevelHint
        {
            get
            {
                if (_selectedScene == null) return "";
                var level = BaseLevel;
                if (level.Length == 0)
                    return "Không neo tầng: chèn vào công tác nào cảnh cũng ở đúng toạ độ đã soạn (chỉ cộng Dời X, Y, Z).";
                // A null elevation means the level name is not found in the open model.
                var elev = AnimLevelService.ElevationOf(level);
                if (elev == null)
                    return "Chưa thấy \"" + level + "\" trong mô hình đang mở: điểm chèn theo tầng tạm dùng Dời Z.";
                return $"Cảnh dựng ở \"{level}\" ({AnimLevelService.FormatElevation(elev.Value)}). Điểm chèn \"Theo tầng\" nâng cảnh lên tầng của công tác.";
            }
        }

        // ---------------- dòng thời gian, camera ----------------

        public void RebuildTimeline()
        {
            // The camera row always comes first, then one row per object in Objects order. Effect
            // ranges are ordered min to max, and an open attach end becomes infinity.
            var rows = new List<AnimTimelineRow>();
            if (_selectedScene != null)
            {
                var cam = _selectedScene.Doc.Camera;
                rows.Add(new AnimTimelineRow
                {
                    Id = CameraRowId,
                    Name = cam == null || cam.Keys.Count == 0 ? "Camera (chưa có)" : "Camera cảnh",
                    Keys = cam == null ? Array.Empty<double>() : cam.Keys.Select(k => k.T).ToList(),
                    IsCamera = true,
                });
                foreach (var o in Objects)
                {
                    var fx = o.Obj.Stagger;
                    rows.Add(new AnimTimelineRow
                    {
                        Id = o.Id, Name = o.Name, Keys = o.Obj.Keys.Select(k => k.T).ToList(),
                        Fx = fx == null ? null : (Math.Min(fx.T0, fx.T1), Math.Max(fx.T0, fx.T1)),
                        Spans = o.HasFollow ? o.Obj.Follow.Select(f => (f.T0, f.T1, f.Reverse)).ToList() : null,
                        Attaches = o.Obj.HasAttach ? o.Obj.Attach.Select(a => (a.T0, a.T1 ?? double.PositiveInfinity)).ToList() : null,
                    });
                }
            }
            TimelineRows = rows;
            TimelineChanged?.Invoke();
        }

        /// <summary>Chọn dòng camera trên dòng thời gian.</summary>
        public bool CameraRowActive
        {
            get => _cameraRowActive;
            set { if (SetProperty(ref _cameraRowActive, value)) TimelineChanged?.Invoke(); }
        }

        public bool HasCameraKeyAtTime => _selectedScene?.Doc.Camera?.KeyAt(_time) != null;

        public int CameraKeyCount => _selectedScene?.Doc.Camera?.Keys.Count ?? 0;

        public bool CameraFollow
        {
            get => _cameraFollow;
            set => SetProperty(ref _cameraFollow, value);
        }

        public void CaptureCameraKey(AnimCamKey state)
        {
            var doc = _selectedScene?.Doc;
            if (doc == null || state == null) return;
            // The time is rounded to 0.01 s, and position and target to 0.001. Fov is rounded to
            // 0.01, and a non-finite Fov becomes null.
            var t = Math.Round(_time, 2);
            doc.Camera ??= new AnimCameraTrack();
            var old = doc.Camera.KeyAt(t);
            var key = new AnimCamKey
            {
                T = t, Ease = SelectedEase,
                P = state.P.Take(3).Select(v => Math.Round(v, 3)).ToArray(),
                Tgt = state.Tgt.Take(3).Select(v => Math.Round(v, 3)).ToArray(),
                Fov = state.Fov is double fov && double.IsFinite(fov) ? Math.Round(fov, 2) : null,
            };
            // An existing key at that time is replaced, keeping its Extra data.
            if (old != null)
            {
                key.Extra = old.Extra;
                doc.Camera.Keys.Remove(old);
            }
            doc.Camera.Keys.Add(key);
            doc.Camera.Normalize();
            _time = t;
            OnPropertyChanged(nameof(Time));
            OnPropertyChanged(nameof(TimeText));
            // Capturing a camera key makes the camera row active.
            _cameraRowActive = true;
            OnPropertyChanged(nameof(CameraRowActive));
            MarkDirty(true);
            OnPropertyChanged(nameof(HasCameraKeyAtTime));
            OnPropertyChanged(nameof(CameraKeyCount));
        }

        public bool DeleteCameraKeyAtTime()
        {
            var cam = _selectedScene?.Doc.Camera;
            var key = cam?.KeyAt(_time);
            if (cam == null || key == null) return false;
            cam.Keys.Remove(key);
            // The track is dropped once it has no keys and no extra data.
            if (cam.Keys.Count == 0 && cam.Extra == null) _selectedScene.Doc.Camera = null;
            MarkDirty(true);
            OnPropertyChanged(nameof(HasCameraKeyAtTime));
            OnPropertyChanged(nameof(CameraKeyCount));
            return true;
        }

        public bool MoveCameraKey(double oldT, double newT)
        {
            var cam = _selectedScene?.Doc.Camera;
            var key = cam?.KeyAt(oldT);
            if (cam == null || key == null) return false;
            // Same rules as MoveKey: the time is clamped and rounded, a key in the same slot is
            // overwritten, and the return value reports that.
            newT = Math.Round(Math.Clamp(newT, 0, Duration), 2);
            var clash = cam.Keys.FirstOrDefault(x => x != key && Math.Abs(x.T - newT) < 0.005);
            if (clash != null) cam.Keys.Remove(clash);
            key.T = newT;
            cam.Normalize();
            _cameraRowActive = true;
            OnPropertyChanged(nameof(CameraRowActive));
            MarkDirty(true);
            Time = newT;
            OnPropertyChanged(nameof(HasCameraKeyAtTime));
            return clash != null;
        }

        public string GizmoMode
        {
            get => _gizmoMode;
            set => SetProperty(ref _gizmoMode, value ?? "");
        }

        /// <summary>Gizmo trong vùng 3D đã dời/quay đối tượng đang chọn: đưa số vào bảng tư thế.</summary>
        public void ApplyGizmo(string objId, double[] move, bool end)
        {
            var row = _selectedObject;
            // Updates arrive only for the selected object, with at least four finite values.
            if (row == null || row.Id != objId || move == null || move.Length < 4 || !move.All(double.IsFinite)) return;
            var (x, y, z) = AnimCoords.ToRevit(move[0], move[1], move[2]);
            Loading = true;
            try
            {
                foreach (var r in PoseRows)
                    switch (r.Key)
                    {
                        case "@x": r.SetSilently(Math.Round(x, 6)); break;
                        case "@y": r.SetSilently(Math.Round(y, 6)); break;
                        case "@z": r.SetSilently(Math.Round(z, 6)); break;
                        case "@yaw": r.SetSilently(Math.Round(move[3], 6)); break;
                    }
            }
            finally { Loading = false; }
            CameraRowActive = false;
            PoseDirty = true;
            // Rows are updated on every call, but the live pose event fires only when the drag
            // ends.
            if (end) LivePoseChanged?.Invoke();
        }

        /// <summary>Tua theo đồng hồ xem: hiện ngay.</summary>
        public void SetTimeFromPlayback(double t)
        {
            // Unlike the Time setter, equal values are not skipped and TimeChanged is not raised.
            t = Math.Clamp(t, 0, Duration);
            _time = t;
            OnPropertyChanged(nameof(Time));
            OnPropertyChanged(nameof(TimeText));
            OnPropertyChanged(nameof(HasKeyAtTime));
            OnPropertyChanged(nameof(HasCameraKeyAtTime));
            RefreshPose();
            TimelineChanged?.Invoke();
        }

        public AnimPathRow SelectedPath
        {
            get => _selectedPath;
            // PathSelected fires only on an actual change of selection.
            set { if (SetProperty(ref _selectedPath, value)) { OnPropertyChanged(nameof(HasPath)); PathSelected?.Invoke(); } }
        }
        private AnimPathRow _selectedPath;
    }
}
