/*
 * Holds the site layout document for the editor and mirrors it into observable row collections
 * that the view binds to. Loading goes through SetDoc, which swaps the document and rebuilds the
 * item, route, road and plan-stage rows, keeping selections by id. While it runs, Loading is set
 * so that edits raised by the rebinding are ignored. Each edit goes through Edit, which pushes a
 * JSON snapshot of the whole document onto the undo list before the change runs. Undo moves
 * snapshots between the undo and redo lists and reloads through SetDoc. Plan stages use generated
 * defaults until the first stage edit copies them into the document.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows.Data;
using GalvoFen.Services;
using GalvoFen.Types;
using GalvoFen.ViewModels;

namespace GalvoFen.Anim4D
{
    /// <summary>
    /// Model (MVVM) của trình bố trí Site Layout. Dữ liệu là <see cref="SiteLayoutDoc"/> (giống
    /// web: thư viện dùng chung + item trên site + ánh sáng); code-behind chỉ giữ phần 3D/nhập liệu.
    /// </summary>
    public sealed partial class SiteLayoutVM : BaseViewModel
    {
        /// <summary>
        /// SetDoc replaces this reference, so anything still holding an earlier Doc sees a detached
        /// document after a load or undo.
        /// </summary>
        public SiteLayoutDoc Doc => _doc;
        private SiteLayoutDoc _doc = new SiteLayoutDoc();

        public ObservableCollection<SiteLibRow> Libs { get; } = new ObservableCollection<SiteLibRow>();
        public ObservableCollection<SiteItemRow> Items { get; } = new ObservableCollection<SiteItemRow>();
        public ObservableCollection<SitePoseRow> PoseRows { get; } = new ObservableCollection<SitePoseRow>();
        public ObservableCollection<SiteWarningRow> Warnings { get; } = new ObservableCollection<SiteWarningRow>();
        public ObservableCollection<SiteLibRow> PlantSpecies { get; } = new ObservableCollection<SiteLibRow>();
        public ObservableCollection<SiteTbChoice> TitleBlockChoices { get; } = new ObservableCollection<SiteTbChoice>();

        public bool Loading { get; private set; }
        public event Action DocChanged;

        /// <summary>
        /// Each entry is a full-document JSON string, oldest first; the last element is the next
        /// one restored, and trimming to MaxUndo drops from the front.
        /// </summary>
        private readonly List<string> _undo = new List<string>();
        private readonly List<string> _redo = new List<string>();

        private string _lineStatus = "";
        private string _sheetStatus = "";
        private string _plantKind = "";
        private string _plantStatus = "";
        private string _measureText = "";
        private List<SiteTitleBlock> _tbLib = new List<SiteTitleBlock>();
        /// <summary>
        /// One draft parameter document per kind listed in PpKinds, each created by
        /// SiteParamDoc.Default for that kind.
        /// </summary>
        private readonly Dictionary<string, SiteParamDoc> _ppDraft = SiteParamDoc.PpKinds.ToDictionary(k => k, SiteParamDoc.Default);
        private string _ppNewKind = "person";
        private int _libSig = -1;

        // filter thư viện
        private string _libFilter = "";
        public ICollectionView LibView { get; }

        public SiteLayoutVM()
        {
            // GetDefaultView returns the shared default view of Libs, so the filter, grouping and
            // sorting set here apply to every binding that uses Libs through its default view.
            LibView = CollectionViewSource.GetDefaultView(Libs);
            // The lambda reads _libFilter at evaluation time, so a new filter only takes effect
            // after Refresh, which the LibFilter setter calls.
            LibView.Filter = o => o is SiteLibRow r && r.Match(_libFilter);
            LibView.GroupDescriptions.Add(new PropertyGroupDescription("Group"));
            LibView.GroupDescriptions.Add(new PropertyGroupDescription("SubGroup"));
            // Sorts apply in the order added: group order, group name, subgroup order, subgroup
            // name, kind order, then name, which keeps group headers in a stable order.
            LibView.SortDescriptions.Add(new SortDescription("GroupOrder", ListSortDirection.Ascending));
            LibView.SortDescriptions.Add(new SortDescription("Group", ListSortDirection.Ascending));
            LibView.SortDescriptions.Add(new SortDescription("SubGroupOrder", ListSortDirection.Ascending));
            LibView.SortDescriptions.Add(new SortDescription("SubGroup", ListSortDirection.Ascending));
            LibView.SortDescriptions.Add(new SortDescription("KindOrder", ListSortDirection.Ascending));
            LibView.SortDescriptions.Add(new SortDescription("Name", ListSortDirection.Ascending));
        }

        #region Filter/sort thư viện
        public string LibFilter
        {
            get => _libFilter;
            set
            {
                // Null becomes empty so the filter never receives null, and an unchanged value
                // returns before the comparatively costly Refresh.
                if (value == null) value = "";
                if (_libFilter == value) return;
                _libFilter = value;
                OnPropertyChanged(nameof(LibFilter));
                LibView.Refresh();
            }
        }
        public SiteLibRow SelectedLib
        {
            get => _selectedLib;
            set { if (_selectedLib == value) return; _selectedLib = value; OnPropertyChanged(nameof(SelectedLib)); OnPropertyChanged(nameof(HasLib)); }
        }
        /// <summary>
        /// False both when nothing is selected and when the selected row reports errors.
        /// </summary>
        public bool HasLib => _selectedLib != null && !_selectedLib.HasErrors;

        public void LoadLibs()
        {
            // The id is captured before Clear because the rebuilt rows are new objects and can
            // only be matched back by id.
            var keep = _selectedLib?.Id;
            Libs.Clear();
            List<AnimLibraryItem> list;
            // A failing service yields an empty library instead of an exception, and the rest of
            // the method runs with no rows.
            try { list = AnimLibraryService.ListItems(); }
            catch (Exception) { list = new List<AnimLibraryItem>(); }
            // Items whose rig kind is "cluster" sort after all others; within each part, names
            // compare case-insensitively in the current culture.
            foreach (var it in list.OrderBy(i => i.Rig.Kind == "cluster" ? 1 : 0).ThenBy(i => i.Name, StringComparer.CurrentCultureIgnoreCase))
                Libs.Add(new SiteLibRow(it));
            // Refreshed before the fallback choice so LibView already reflects the new rows under
            // the current filter and sort.
            LibView.Refresh();
            // Selection order: the row with the previous id, else the first error-free row in the
            // filtered, sorted view, else the first error-free row in Libs even if the filter
            // hides it, else null.
            var sel = Libs.FirstOrDefault(l => l.Id == keep)
                      ?? LibView.Cast<SiteLibRow>().FirstOrDefault(l => !l.HasErrors)
                      ?? Libs.FirstOrDefault(l => !l.HasErrors);
            SelectedLib = sel;
            // Placed item rows are refreshed against the rebuilt library, and stages are rebuilt
            // keeping the current stage.
            foreach (var it in Items) it.RefreshLib();
            RebuildStages(_selectedStage?.S);
        }
        #endregion

        /// <summary>Rig (cấu kiện in-memory) cho đối tượng trên site — lấy qua thư viện dùng chung.</summary>
        public RigDocument RigOf(string lib)
        {
            // Prefers the rig held by the loaded library row and falls back to
            // AnimSceneStore.LoadRig when the id is not in Libs or that row's rig is null.
            var row = Libs.FirstOrDefault(x => x.Id == lib);
            return row?.Item.Rig ?? AnimSceneStore.LoadRig(lib);
        }

        #region Đối tượng trên site (layoutItems)
        public ObservableCollection<SiteStageRow> Stages { get; } = new ObservableCollection<SiteStageRow>();
        public SiteItemRow SelectedItem
        {
            get => _selectedItem;
            // Order matters: the selection is notified first, then dependent flags, pose rows and
            // stages are rebuilt for the new item, with no stage kept.
            set
            {
                if (_selectedItem == value) return;
                _selectedItem = value;
                OnPropertyChanged(nameof(SelectedItem));
                RaiseSelection();
                RebuildPoseRows();
                RebuildStages(null);
            }
        }
        /// <summary>Hàng trên site theo mã cấu kiện (dùng khi chọn trên 3D).</summary>
        public SiteItemRow FindRow(string id) => id == null ? null : Items.FirstOrDefault(r => r.Id == id);
        public bool HasItem => _selectedItem != null;
        /// <summary>
        /// False when nothing is selected or the selected item is locked.
        /// </summary>
        public bool CanMove => _selectedItem != null && !_selectedItem.Locked;
        internal void RaiseSelection()
        {
            OnPropertyChanged(nameof(HasItem)); OnPropertyChanged(nameof(CanMove)); OnPropertyChanged(nameof(TechText));
            RaiseGroup(); RaiseAd(); RaisePp();
        }

        public string ItemsSummary
        {
            get
            {
                // Example: 5 items, 1 hidden, none locked gives "5 thiết bị, 1 đang ẩn.".
                int n = Items.Count;
                if (n == 0) return "Chưa đặt thiết bị nào.";
                int hid = Items.Count(i => i.Hidden), lk = Items.Count(i => i.Locked);
                string s = $"{n} thiết bị";
                if (hid > 0) s += $", {hid} đang ẩn";
                if (lk > 0) s += $", {lk} đang khoá";
                return s + ".";
            }
        }
        #endregion

        #region Tải dữ liệu
        public void LoadFromService(bool clearHistory)
        {
            // Works on Clone() of the service document and keeps the selected item by id.
            SetDoc(SiteLayoutService.Instance.Doc.Clone(), _selectedItem?.Id);
            // With clearHistory, both lists are emptied and undo is seeded from
            // TakeExternalHistory, dropping the oldest entries beyond MaxUndo; without it, the
            // existing history stays.
            if (clearHistory) { _undo.Clear(); _redo.Clear(); _undo.AddRange(SiteLayoutService.Instance.TakeExternalHistory()); while (_undo.Count > MaxUndo) _undo.RemoveAt(0); RaiseUndo(); }
        }

        private void SetDoc(SiteLayoutDoc doc, string keepSel)
        {
            // Route, road and stage ids are captured first because the Load*Rows calls below
            // rebuild those rows and reset their selections.
            string keepRoute = _selectedRoute?.Id;
            string keepRoad = _selectedRoad?.Id;
            string keepStage = _selectedPlanStage?.S.Id;
            // Loading makes Edit return immediately for changes fired while rows are built, so a
            // reload never pushes undo snapshots; finally clears it even if a rebuild throws.
            Loading = true;
            try
            {
                _doc = doc;
                Items.Clear();
                foreach (var s in _doc.Items) Items.Add(new SiteItemRow(this, s));
                // The stale row is dropped directly; if keepSel has no match, the setter then
                // compares null with null and raises nothing.
                _selectedItem = null;
                SelectedItem = Items.FirstOrDefault(r => r.Id == keepSel);
                // These properties read from _doc, so they are re-raised after the document is
                // replaced.
                OnPropertyChanged(nameof(GridStep)); OnPropertyChanged(nameof(AngleStep)); OnPropertyChanged(nameof(Ground)); OnPropertyChanged(nameof(Rings));
                OnPropertyChanged(nameof(ItemsSummary)); OnPropertyChanged(nameof(LightSummary));
                LoadRouteRows(keepRoute);
                LoadRoadRows(keepRoad);
                LoadPlanStageRows(keepStage);
                RaiseSheetInfo();
            }
            finally { Loading = false; }
        }
        #endregion

        #region Sửa + undo
        public void Edit(string key, Action change)
        {
            // During Loading the change itself is skipped, not only the snapshot.
            if (Loading) return;
            var now = DateTime.UtcNow;
            // Same key within 1.5 s merges: two "move" edits 0.8 s apart push one snapshot, and
            // undo returns to before the first. _lastUndoAt is updated each call, so same-key
            // edits under 1.5 s apart keep merging indefinitely.
            bool merge = key == _lastUndoKey && (now - _lastUndoAt).TotalSeconds < 1.5;
            // The snapshot is the state before the change; redo is cleared because a new edit
            // starts a new branch.
            if (!merge) { _undo.Add(_doc.ToJson()); if (_undo.Count > MaxUndo) _undo.RemoveAt(0); _redo.Clear(); RaiseUndo(); }
            _lastUndoKey = key; _lastUndoAt = now;
            // The snapshot is already pushed when change runs; if change throws, DocChanged is not
            // raised.
            change();
            OnPropertyChanged(nameof(ItemsSummary)); OnPropertyChanged(nameof(LightSummary));
            DocChanged?.Invoke();
        }

        /// <summary>
        /// Forces the next Edit with a non-null key to take its own snapshot, even inside the merge
        /// window.
        /// </summary>
        public void BreakUndoGroup() => _lastUndoKey = null;

        public bool CanUndo => _undo.Count > 0;
        public bool CanRedo => _redo.Count > 0;
        private void RaiseUndo() { OnPropertyChanged(nameof(CanUndo)); OnPropertyChanged(nameof(CanRedo)); }

        /// <summary>Undo/Redo. Trả false nếu không còn gì.</summary>
        public bool Undo(bool redo)
        {
            // One method for both directions: redo=true pops from _redo and saves the current
            // state to _undo, otherwise the reverse.
            var stack = redo ? _redo : _undo;
            var other = redo ? _undo : _redo;
            if (stack.Count == 0) return false;
            // The current state goes to the opposite list first so this step can itself be
            // reversed; this list is not trimmed to MaxUndo.
            other.Add(_doc.ToJson());
            string restore = stack[stack.Count - 1]; stack.RemoveAt(stack.Count - 1);
            // Clearing the merge key makes the first edit after an undo or redo take a fresh
            // snapshot.
            _lastUndoKey = null;
            // The restored JSON is parsed and loaded through SetDoc, keeping the selected item by
            // id.
            SetDoc(SiteLayoutDoc.Parse(restore), _selectedItem?.Id);
            RaiseUndo(); DocChanged?.Invoke(); return true;
        }
        #endregion

        #region Đối tượng — duplicate
        public string UniqueName(string baseName)
        {
            baseName = string.IsNullOrWhiteSpace(baseName) ? "Thiết bị" : baseName.Trim();
            // tên cụm kèm hậu tố: "Cụm view Trước 4D-01" → "Cụm view Trước 4D-02"
            var m = System.Text.RegularExpressions.Regex.Match(baseName, @"^(.*\S-)(\d+)$");
            // For names ending in "-digits" after a non-space, the name is returned as is if free;
            // otherwise the number counts up from 1 at the original width. Example: "X-01" and
            // "X-02" taken gives "X-03". If all numbers up to 99999 are taken, the space-suffix
            // rule below runs.
            if (m.Success)
            {
                var taken = new HashSet<string>(_doc.Items.Select(i => i.Name), StringComparer.CurrentCultureIgnoreCase);
                if (!taken.Contains(baseName)) return baseName;
                // The zero string is a custom numeric format: "00" turns 3 into "03" and still
                // prints 123 in full.
                var pre = m.Groups[1].Value; var pad = new string('0', m.Groups[2].Value.Length);
                for (int k = 1; k < 100000; k++) { var cand = pre + k.ToString(pad, CultureInfo.InvariantCulture); if (!taken.Contains(cand)) return cand; }
            }
            // A trailing space-separated integer is removed, so "Pump 3" becomes "Pump"; a
            // single-word name is never stripped. Then "Pump" is returned if free, else "Pump 2",
            // "Pump 3" and so on, compared case-insensitively in the current culture.
            var parts = baseName.Split(' ');
            if (parts.Length > 1 && int.TryParse(parts[parts.Length - 1], out _)) baseName = string.Join(" ", parts[..^1]);
            var takenA = new HashSet<string>(_doc.Items.Select(i => i.Name), StringComparer.CurrentCultureIgnoreCase);
            if (!takenA.Contains(baseName)) return baseName;
            for (int k = 2; ; k++) { var cand = baseName + " " + k.ToString(CultureInfo.InvariantCulture); if (!takenA.Contains(cand)) return cand; }
        }
        #endregion

        #region Tuyến đường + khoá đường
        public ObservableCollection<SiteRouteRow> Routes { get; } = new ObservableCollection<SiteRouteRow>();
        public ObservableCollection<SiteGateRow> Gates { get; } = new ObservableCollection<SiteGateRow>();
        public ObservableCollection<SiteBandRow> Bands { get; } = new ObservableCollection<SiteBandRow>();
        public ObservableCollection<SiteDecalRow> Decals { get; } = new ObservableCollection<SiteDecalRow>();
        public ObservableCollection<SiteRoadRow> Roads { get; } = new ObservableCollection<SiteRoadRow>();
        public ObservableCollection<SiteRoadLayerRow> RoadLayers { get; } = new ObservableCollection<SiteRoadLayerRow>();

        private Dictionary<string, SiteRoadBase> _roadBase = new Dictionary<string, SiteRoadBase>();
        private string _roadNodesText = "";

        /// <summary>Khoá đang được chọn để thêm mới (nhớ giữa các lần).</summary>
        public static string NewRouteKeyNow => NewRouteKey(_newRouteType);
        /// <summary>Khoá đang được chọn để thêm mới (nhớ giữa các lần).</summary>
        public static string NewRoadKeyNow => NewRoadKey(_newRoadType);
        /// <summary>
        /// Keys starting with "t:" are accepted only if RouteTypeOfKey resolves them; other keys
        /// must equal an Id in SiteRouteTypes.All. A rejected key keeps the previous static choice,
        /// which is shared by every instance.
        /// </summary>
        public static bool PresetNewRoute(string key)
        {
            if (string.IsNullOrEmpty(key)) return false;
            if (key.StartsWith("t:", StringComparison.Ordinal))
            {
                if (RouteTypeOfKey(key) == null) return false;
                _newRouteType = key;
                return true;
            }
            var lt = SiteRouteTypes.All.FirstOrDefault(x => x.Id == key);
            if (lt == null) return false;
            _newRouteType = lt.Id;
            return true;
        }
        /// <summary>
        /// Roads accept only "t:" keys that resolve to a road type.
        /// </summary>
        public static bool PresetNewRoad(string key)
        {
            if (string.IsNullOrEmpty(key) || !key.StartsWith("t:", StringComparison.Ordinal) || TypeOfKey(key, "road") == null) return false;
            _newRoadType = key;
            return true;
        }
        /// <summary>Loại mới theo dropdown: kiểu người dùng nếu chọn kiểu, ngược lại là loại hệ;
        /// kèm tên + chiều cao hiện tại để người dùng biết sắp thêm gì.</summary>
        public static (SiteRouteType Kind, double Height, string Name) NewRouteInfo()
        {
            // With a user type, the kind comes from RouteKindOfType. Without one, the stored
            // choice is used if it is a known route family id. Both paths default to "ton".
            var ty = RouteTypeOfKey(NewRouteKey(_newRouteType));
            string kind = ty == null
                ? (SiteFamilies.RouteFamilyId(_newRouteType) != null ? _newRouteType : "ton")
                : SiteFamilies.RouteKindOfType(ty) ?? "ton";
            var geo = SiteRouteTypes.Get(kind);
            double h = geo.H;
            // Family and type are applied to a throwaway route only to read its height; only a
            // finite positive height replaces the geometry height, and any exception keeps the
            // geometry height.
            if (ty != null) { var fm = SiteFamilies.Get(ty.Family); if (fm != null) try { var tmp = new SiteRoute { Type = geo.Id, H = geo.H, S = geo.S }; TypeCore.ApplyTo(new SiteRouteHost(tmp), fm, ty); if (double.IsFinite(tmp.H) && tmp.H > 0) h = tmp.H; } catch (Exception) { } }
            // Buried kinds always report 0.3, overriding any type height.
            if (geo.IsBuried) h = 0.3;
            return (geo, h, ty?.Name ?? geo.Name);
        }
        /// <summary>Khoá mới theo dropdown: kiểu người dùng nếu chọn kiểu, ngược lại là loại hệ;
        /// trả bề rộng + tên để hiện trong gợi ý.</summary>
        public static (double Width, string Name) NewRoadInfo()
        {
            var ty = TypeOfKey(NewRoadKey(_newRoadType), "road");
            // The road kind is the type's "kind" value when it is a string, otherwise "exist";
            // one-way kinds report W1, others W2.
            string lt = ty == null ? "exist" : ty.Value("kind") as string ?? "exist";
            var rlt = SiteRoadTypes.Get(lt);
            return (rlt.OneWay ? rlt.W1 : rlt.W2, ty?.Name ?? rlt.Name);
        }

        public void RaiseNewTypes()
        {
            OnPropertyChanged(nameof(NewRouteType)); OnPropertyChanged(nameof(NewRouteHint));
            OnPropertyChanged(nameof(NewRoadType)); OnPropertyChanged(nameof(NewRoadHint));
        }
        #endregion

        #region Quảng cáo
        private readonly Dictionary<string, SiteParamDoc> _adDraft = SiteParamDoc.AdKinds.ToDictionary(k => k, SiteParamDoc.Default);
        private string _adNewKind = "text3d";
        /// <summary>
        /// Keys compare ordinally, so kinds differing only in case are distinct.
        /// </summary>
        private readonly Dictionary<string, string> _adNewType = new Dictionary<string, string>(StringComparer.Ordinal);
        private List<TypeDef> _adTypes = new List<TypeDef>();
        private string _adTypesSig = "";
        #endregion

        #region Mặt bằng bàn giao
        /// <summary>Các hàng thống kê — nguồn dạng bảng cho biểu đồ trong panel.</summary>
        public ObservableCollection<SitePlanStatRow> PlanStats { get; } = new ObservableCollection<SitePlanStatRow>();
        private string _planStatsText = "";
        public ObservableCollection<SitePlanStageRow> PlanStageRows { get; } = new ObservableCollection<SitePlanStageRow>();
        public ObservableCollection<SiteCutChoice> CutChoices { get; } = new ObservableCollection<SiteCutChoice>();

        /// <summary>Tuỳ chọn bản vẽ của một giai đoạn: tiêu đề, số tờ, ngày, mốc cắt + khung tên.</summary>
        public Dictionary<string, object> StageSheetOptions(SitePlanStage st, int no, int n, DateTime? day)
        {
            // Starts from BaseSheetOptions and overrides the stage-specific entries.
            var o = BaseSheetOptions();
            o["title"] = StageTitle(st);
            o["stage"] = st.Name;
            o["code"] = st.Code ?? "";
            // Example: sheet 2 of 5 gives "2/5", culture-invariant.
            o["sheetNo"] = no.ToString(CultureInfo.InvariantCulture) + "/" + n.ToString(CultureInfo.InvariantCulture);
            // The day text is empty for an "all" stage or when no date is given; "all" also sets
            // noDay.
            o["dayText"] = st.Day != "all" && day.HasValue ? day.Value.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) : "";
            if (st.Day == "all") o["noDay"] = true;
            // A level cut needs Cut "level", a CutLevel and an elevation from AnimLevelService;
            // otherwise only a "z" cut with a value adds a cut, and no cut entry is written at all
            // otherwise.
            double? elev = st.Cut == "level" && st.CutLevel != null ? AnimLevelService.ElevationOf(st.CutLevel) : null;
            if (elev.HasValue)
            {
                o["cut"] = new Dictionary<string, object> { ["elev"] = elev.Value, ["off"] = st.CutOffset };
                // Example: level "L2" with offset -0.5 gives "L2 - " + F(0.5) + " m"; an offset
                // within 1e-6 of zero gives just "L2".
                o["cutText"] = st.CutLevel + (Math.Abs(st.CutOffset) > 1e-6 ? (st.CutOffset > 0 ? " + " : " - ") + F(Math.Abs(st.CutOffset)) + " m" : "");
            }
            else if (st.Cut == "z" && st.CutZ.HasValue)
                o["cut"] = new Dictionary<string, object> { ["y"] = st.CutZ.Value };
            // Expects BaseSheetOptions to have stored a string under "dateText"; the indexer
            // throws if that key is missing.
            AddTitleBlock(o, new SiteTbCtx((string)o["title"], st.Code ?? "", st.Name, (string)o["dateText"], (string)o["dayText"], (string)o["sheetNo"]));
            return o;
        }

        /// <summary>
        /// Uses the document's list when present; otherwise defaults built from the ground level
        /// are cached and are not part of the document until EditStageList copies them in.
        /// </summary>
        private List<SitePlanStage> StageList => _doc.PlanStages ?? (_stageDefaults ??= SitePlanStage.Defaults(GroundLevelName()));
        private static string GroundLevelName()
        {
            // Picks the level with an elevation closest to zero, ignoring levels without one.
            // Example: -3.2, 0.05 and 3.6 give the 0.05 level. Returns null when there is no such
            // level or the service throws.
            try { return AnimLevelService.GetLevels().Where(l => l.Elevation != null).OrderBy(l => Math.Abs(l.Elevation.Value)).FirstOrDefault()?.Name; }
            catch { return null; }
        }
        /// <summary>Sửa danh mục giai đoạn: mặc định ngầm → chép vào doc trước khi sửa.</summary>
        internal void EditStageList(string key, Action change) { if (Loading) return; Edit(key, () => { _doc.PlanStages ??= StageList; change(); }); }

        /// <summary>Giai đoạn đang chọn trong panel (null nếu danh mục trống).</summary>
        public SitePlanStageRow SelectedPlanStage
        {
            get => _selectedPlanStage;
            set { if (_selectedPlanStage == value) return; _selectedPlanStage = value; OnPropertyChanged(nameof(SelectedPlanStage)); OnPropertyChanged(nameof(HasPlanStage)); }
        }
        public bool HasPlanStage => _selectedPlanStage != null;

        private void LoadPlanStageRows(string keep)
        {
            _stageDefaults = null;   // tiến độ có thể đổi sau mỗi lần đọc mô hình
            // Cut choices are rebuilt before the rows so rows created below can resolve their
            // current cut.
            RefreshCutChoices();
            PlanStageRows.Clear();
            foreach (var s in StageList) PlanStageRows.Add(new SitePlanStageRow(this, s));
            // Falls back to the first row when the kept id is gone, and to null for an empty list.
            _selectedPlanStage = null;
            SelectedPlanStage = PlanStageRows.FirstOrDefault(r => r.S.Id == keep) ?? PlanStageRows.FirstOrDefault();
        }

        /// <summary>Giai đoạn nào áp mốc cắt nào: mặt bằng (Trên mái + từng tầng trong mô hình) + ghi riêng.</summary>
        public void RefreshCutChoices()
        {
            // The empty id is the whole-roof choice; seen prevents duplicate ids.
            var fresh = new List<SiteCutChoice> { new SiteCutChoice("", "Trên mái (toàn bộ)") };
            var seen = new HashSet<string> { "" };
            try
            {
                // Model levels get the id "level:" plus the name; if the service throws, the list
                // continues with the roof choice and the entries below.
                foreach (var l in AnimLevelService.GetLevels()) { var id = "level:" + l.Name; if (seen.Add(id)) fresh.Add(new SiteCutChoice(id, "Tầng " + l.Display)); }
            }
            catch { }
            // Levels used by stages but missing from the model are still listed so those stages'
            // choices remain displayable.
            foreach (var s in _doc.PlanStages ?? new List<SitePlanStage>())
                if (s.Cut == "level" && s.CutLevel != null && seen.Add("level:" + s.CutLevel))
                    fresh.Add(new SiteCutChoice("level:" + s.CutLevel, "Tầng " + s.CutLevel + " (chưa có trong mô hình)"));
            fresh.Add(new SiteCutChoice("z", "Cao độ nhập (Z)"));
            // Returns early when the choices are unchanged, unless the defaults are still live and
            // their first stage has no cut, in which case it continues so that stage can be
            // attached to the ground level.
            if (fresh.SequenceEqual(CutChoices) && !(_doc.PlanStages == null && _stageDefaults is [{ Cut: "" }, ..]))
                return;
            CutChoices.Clear();
            foreach (var c in fresh) CutChoices.Add(c);
            // chưa sửa gì: mặc định sống theo mô hình từng lần đọc — mốc đầu bám tầng có cao độ gần 0 nhất
            if (_doc.PlanStages == null && _stageDefaults is [{ Cut: "" }, ..])
            {
                var ln = GroundLevelName();
                // Only the cached default list is changed, not the document, and only its first
                // stage.
                if (ln != null) { _stageDefaults[0].Cut = "level"; _stageDefaults[0].CutLevel = ln; }
            }
            // Each row re-raises its properties so bound cut pickers re-read the new choices.
            foreach (var r in PlanStageRows) r.RaiseAll();
        }

        /// <summary>Thêm giai đoạn mới.</summary>
        public SitePlanStageRow AddPlanStage()
        {
            // Numbering uses count + 1 with no uniqueness check: 3 existing stages give "Giai đoạn
            // 4" and "TMB-04", and after a removal a number can repeat.
            int n = StageList.Count + 1;
            var st = new SitePlanStage { Name = "Giai đoạn " + n.ToString(CultureInfo.InvariantCulture), Code = "TMB-" + n.ToString("00", CultureInfo.InvariantCulture) };
            st.Normalize();
            SitePlanStageRow row = null;
            // Breaking the group before and after keeps the add as its own undo step, never merged
            // with neighbouring edits.
            BreakUndoGroup();
            // EditStageList copies the defaults into the document first, so PlanStages is non-null
            // inside; during Loading nothing runs and row stays null.
            EditStageList("stage-add", () => { _doc.PlanStages.Add(st); row = new SitePlanStageRow(this, st); PlanStageRows.Add(row); });
            BreakUndoGroup();
            SelectedPlanStage = row;
            return row;
        }

        public bool RemoveSelectedPlanStage()
        {
            var row = _selectedPlanStage;
            if (row == null) return false;
            int index = PlanStageRows.IndexOf(row);
            BreakUndoGroup();
            // The stage object and its row are removed together inside one undo step.
            EditStageList("stage-remove", () => { _doc.PlanStages.Remove(row.S); PlanStageRows.Remove(row); });
            BreakUndoGroup();
            // Selection moves to the row now at the removed index, clamped: removing index 2 of 3
            // selects index 1.
            SelectedPlanStage = PlanStageRows.Count == 0 ? null : PlanStageRows[Math.Clamp(index, 0, PlanStageRows.Count - 1)];
            return true;
        }

        /// <summary>Gán task tiến độ cho giai đoạn đang chọn (ngày thả theo ngày task).</summary>
        public void LinkSelectedPlanStage(SitePickedTask t)
        {
            var row = _selectedPlanStage;
            if (row == null) return;
            BreakUndoGroup();
            // Linking switches the stage to date mode, using the date part of the task's date.
            EditStageList("stage-task", () => { row.S.Day = "date"; row.S.DateValue = t.Date.Date; row.S.TaskName = t.TaskName; row.S.TaskRef = t.TaskRef; });
            BreakUndoGroup();
            row.RaiseAll();
        }

        /// <summary>
        /// Works on StageList, so enabled default stages count even before any edit.
        /// </summary>
        public List<SitePlanStage> CheckedStages() => StageList.Where(s => s.On).ToList();
        #endregion
    }
}
