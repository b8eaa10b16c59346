using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using GalvoFen.Behaviors;
using GalvoFen.Commands;
using GalvoFen.Find;
using GalvoFen.Services;
using GalvoFen.ViewModels;

namespace GalvoFen.Sets
{
    /// <summary>
    /// ViewModel panel Sets: bộ hiển thị 3D (Search, Select, Folder), góc nhìn camera và diễn hoạt.
    /// Cây Sets lưu cùng dự án đang mở (bảng <c>bim3d_set_items</c> qua SetsRepository); khi đổi dự án
    /// thì tải lại cây của dự án mới, và khi dự án được lưu thì ghi cây xuống ngay.
    ///
    /// Ba loại Set:
    ///   • Search — lưu điều kiện tìm kiếm của panel Find; mỗi lần dùng sẽ tìm lại theo mô hình hiện tại.
    ///   • Select — lưu danh sách cấu kiện đang chọn trong 3D.
    ///   • Folder — thư mục chứa Set, kéo-thả để sắp xếp lại.
    /// </summary>
    public class SetVM : BaseViewModel
    {
        // ==================================================================================
        // DATA
        // ==================================================================================

        static SetVM()
        {
            // These static handlers are attached once per process, not per instance. The tree,
            // timer and save state are static too, so every SetVM shares them.
            SetItem.RenameCommitted += OnSetItemRenamed;
            SetItem.TreeChanged += _ => ScheduleSave();
            try
            {
                // Khi dự án được lưu: ghi cây Sets ngay (trên luồng UI).
                ProjectFileService.Instance.ProjectSaving += (_, _) =>
                {
                    var d = Application.Current?.Dispatcher;
                    // FlushSave touches the dispatcher timer and the tree collection, so it must
                    // run on the UI thread. It is marshalled there synchronously, so the tree is
                    // written before the project save goes on.
                    if (d == null || d.CheckAccess())
                    {
                        FlushSave();
                        return;
                    }
                    d.Invoke(new Action(FlushSave));
                };
            }
            catch { }
        }

        /// <summary>Cây bộ hiển thị hiện tại của dự án đang mở.</summary>
        public ObservableCollection<SetItem> SetItemsSource
        {
            get { return _SetItemsSource; }
            set { _SetItemsSource = value; OnPropertyChanged("SetItemsSource"); }
        }
        private static ObservableCollection<SetItem> _SetItemsSource;

        /// <summary>Lệnh kéo-thả để di chuyển một mục trong cây.</summary>
        public ICommand MoveItemCommand
        {
            get
            {
                if (_MoveItemCommand == null)
                    _MoveItemCommand = new RelayCommand(ExecuteMoveItem, null);
                return _MoveItemCommand;
            }
        }
        private RelayCommand _MoveItemCommand;

        /// <summary>Mục đang chọn trong cây; đổi chọn sẽ tự áp dụng Set/góc nhìn đó.</summary>
        public SetItem SetIsSelected
        {
            get { return _SetIsSelected; }
            set
            {
                if (_SetIsSelected == value) return;
                _SetIsSelected = value;
                OnPropertyChanged("SetIsSelected");
                OnPropertyChanged("SelectedItem");
                OnPropertyChanged("SelectedAnimation");
                OnPropertyChanged("HasSelectedAnimation");
                OnSelectedItemChanged(value);
            }
        }
        private SetItem _SetIsSelected;

        public SetItem SelectedItem
        {
            get { return SetIsSelected; }
            set { SetIsSelected = value; }
        }

        /// <summary>Diễn hoạt đang chọn (hoặc diễn hoạt chứa khung hình đang chọn).</summary>
        public SetItem SelectedAnimation
        {
            get
            {
                var sel = _SetIsSelected;
                if (sel == null) return null;
                if (sel.Type == SetType.Animation) return sel;
                if (sel.Type == SetType.Keyframe)
                {
                    var parent = sel.Parent ?? FindParentStatic(_SetItemsSource, sel);
                    if (parent?.Type == SetType.Animation) return parent;
                }
                return null;
            }
        }

        public bool HasSelectedAnimation => SelectedAnimation != null;

        public CameraAnimationService Camera => CameraAnimationService.Instance;

        /// <summary>Thể hiện SetVM hiện tại để Find và các panel khác dùng chung.</summary>
        public static SetVM Current => MainVM.Instance?.setVM ?? _current;
        private static SetVM _current;

        /// <summary>Phát ra khi điều kiện của một Search Set được cập nhật (kể cả Undo/Redo).</summary>
        public static event System.Action<SetItem> SearchSetUpdated;

        private bool _suppressAutoAction;

        // ==================================================================================
        // MENU COMMANDS
        // ==================================================================================
        public SetVM()
        {
            // The root collection is created only once for the process. Later SetVM instances bind
            // to the same collection and do not add the CollectionChanged handler again.
            if (_SetItemsSource == null)
            {
                _SetItemsSource = new ObservableCollection<SetItem>();
                _SetItemsSource.CollectionChanged += OnRootCollectionChanged;
            }
            SetItemsSource = _SetItemsSource;
            // _current is what static Report and Current fall back to. The newest instance wins.
            _current = this;
            // A handler is added on the singleton service for each instance created, and it is
            // never removed.
            CameraAnimationService.Instance.StatusChanged += msg => StatusText = msg;
            HelpCommand = new RelayCommand<object>((p) => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(HelpURL.HelpSet) { UseShellExecute = true }));
            SetSelectedItemChange = new RelayCommand<TreeView>((p) => { if (p != null) SelectedItem = p.SelectedItem as SetItem; });
            NewFolderCommand = new RelayCommand<TreeView>(p =>
            {
                EnsureLoaded();
                // The folder icon is taken from the geometry resource that was resolved when the
                // instance was built.
                string geoString = geoFolder.ToString(System.Globalization.CultureInfo.InvariantCulture);
                var scope = ResolveFolderOwner();
                var item = new SetItem
                {
                    Type = SetType.Folder,
                    Data = geoString,
                    Name = "New Folder",
                };
                AddWithUndo(scope, item);
                RevealAndSelect(item);
            });
            // Both command properties point to the same command object, so menu bindings and
            // toolbar bindings behave the same.
            NewFolderMenuCommand = NewFolderCommand;   // Keep the old name in the menu
            SaveSelectCommand = new RelayCommand<TreeView>((p) => SaveSelection());
            SaveSelectMenuCommand = SaveSelectCommand;
            SaveSearchCommand = new RelayCommand<TreeView>(p => SaveSearchFromFind());
            SaveSearchMenuCommand = SaveSearchCommand;
            ApplySetCommand = new RelayCommand<object>(async p => await ApplySelectedSetAsync(),
                p => SelectedItem != null && SelectedItem.IsQuerySet);
            EditInFindCommand = new RelayCommand<object>(p => EditSelectedInFind(),
                p => SelectedItem?.Type == SetType.Search);
            UpdateFromFindCommand = new RelayCommand<object>(p => UpdateSelectedFromFind(),
                p => SelectedItem?.Type == SetType.Search && FindVM.Current != null);
            DelectItemCommand = new RelayCommand<object>(p => DeleteSelected(),
                p => SelectedItem != null && SelectedItem.Type != SetType.CameraFolder);
            ReplaceSelectCommand = new RelayCommand<object>(p => EditSelectSet(SelectEdit.Replace),
                p => SelectedItem?.Type == SetType.Select);
            AddToSelectCommand = new RelayCommand<object>(p => EditSelectSet(SelectEdit.Add),
                p => SelectedItem?.Type == SetType.Select);
            RemoveFromSelectCommand = new RelayCommand<object>(p => EditSelectSet(SelectEdit.Remove),
                p => SelectedItem?.Type == SetType.Select);
            SortItemAZCommand = new RelayCommand<object>(p => SortAZ());

            // Bộ chụp/diễn hoạt camera
            SaveViewpointCommand = new RelayCommand<object>(async p => await SaveViewpointAsync());
            RenameCommand = new RelayCommand<object>(_ => SelectedItem?.StartRenameCommand.Execute(null),
                _ => SelectedItem != null && !SelectedItem.IsFixed);
            UpdateCameraMenuCommand = new RelayCommand<object>(async p => await UpdateSelectedViewAsync(),
                p => SelectedItem != null && (SelectedItem.Type == SetType.Viewpoint || SelectedItem.Type == SetType.Keyframe));
            GoToViewpointCommand = new RelayCommand<object>(async p => await GoToSelectedAsync(),
                p => SelectedItem?.View != null);
            ApplyViewEnvCommand = new RelayCommand<object>(async p => await ApplySelectedEnvAsync(),
                p => SelectedItem?.HasEnv == true);
            NewAnimationCommand = new RelayCommand<object>(p => NewAnimationFromViewpoints());
            AddKeyframeCommand = new RelayCommand<object>(async p => await AddKeyframeAsync(),
                p => SelectedAnimation != null);
            PlayPauseCommand = new RelayCommand<object>(async p => await PlayPauseAsync(),
                p => SelectedAnimation != null && !Camera.IsRecordBusy);
            // Stop is disabled while recording, so a capture cannot be cut off from here.
            // StopRecordCommand handles that case.
            StopCommand = new RelayCommand<object>(async p => await Camera.StopAsync(true),
                p => SelectedAnimation != null && !Camera.IsRecording);
            ExportVideoCommand = new RelayCommand<object>(async p => await ExportVideoAsync(),
                p => SelectedAnimation != null && Camera.IsRecordIdle && !Camera.IsImageBusy);
            ExportImageCommand = new RelayCommand<object>(async p =>
            {
                var set = SelectedItem;
                if (set != null) await Camera.ExportImageAsync(set);
            }, p => SelectedItem?.View != null && Camera.IsRecordIdle && !Camera.IsImageBusy);
            Record4DCommand = new RelayCommand<object>(async p => await Camera.ToggleRecord4DAsync(),
                p => Camera.RecordState != CameraRecordState.Saving &&
                     (!Camera.IsRecording || Camera.RecordMode == CameraRecordMode.FourD));
            StopRecordCommand = new RelayCommand<object>(async p => await Camera.StopRecordingAsync(),
                p => Camera.IsRecording || Camera.IsArmed4D);
            ApplyTransitionAllCommand = new RelayCommand<object>(p => ApplyTransitionToAll(),
                p => SelectedAnimation != null);
            UseSimDateCommand = new RelayCommand<object>(p =>
            {
                if (SelectedItem?.Type == SetType.Keyframe && Camera.LastSimDate.HasValue)
                    SelectedItem.AnchorDate = Camera.LastSimDate.Value;
            }, p => SelectedItem?.Type == SetType.Keyframe && Camera.HasSimDate);
            ClearAnchorDateCommand = new RelayCommand<object>(p =>
            {
                if (SelectedItem != null) SelectedItem.AnchorDate = null;
            }, p => SelectedItem?.AnchorDate != null);
            CaptureEnvCommand = new RelayCommand<object>(async p => await CaptureSelectedEnvAsync(),
                p => SelectedItem?.View != null &&
                     (SelectedItem.Type == SetType.Viewpoint || SelectedItem.Type == SetType.Keyframe));
            ClearEnvCommand = new RelayCommand<object>(p => ClearSelectedEnv(),
                p => SelectedItem?.Type == SetType.Keyframe && SelectedItem.HasEnv);

            EnsureLoaded();
        }

        public ICommand HelpCommand { get; set; }
        public ICommand SetSelectedItemChange { get; set; }
        public ICommand NewFolderMenuCommand { get; set; }
        public ICommand NewFolderCommand { get; set; }
        public ICommand SaveSelectCommand { get; set; }
        public ICommand SaveSelectMenuCommand { get; set; }
        public ICommand SaveSearchCommand { get; set; }
        public ICommand SaveSearchMenuCommand { get; set; }
        public ICommand ApplySetCommand { get; set; }
        public ICommand EditInFindCommand { get; set; }
        public ICommand UpdateFromFindCommand { get; set; }
        public ICommand DelectItemCommand { get; set; }
        public ICommand ReplaceSelectCommand { get; set; }
        public ICommand AddToSelectCommand { get; set; }
        public ICommand RemoveFromSelectCommand { get; set; }
        public ICommand UpdateCameraMenuCommand { get; set; }
        public ICommand SortItemAZCommand { get; set; }

        public ICommand SaveViewpointCommand { get; set; }
        public ICommand GoToViewpointCommand { get; set; }
        public ICommand ApplyViewEnvCommand { get; set; }
        public ICommand NewAnimationCommand { get; set; }
        public ICommand AddKeyframeCommand { get; set; }
        public ICommand PlayPauseCommand { get; set; }
        public ICommand StopCommand { get; set; }
        public ICommand ExportVideoCommand { get; set; }
        public ICommand ExportImageCommand { get; set; }
        public ICommand Record4DCommand { get; set; }
        public ICommand StopRecordCommand { get; set; }
        public ICommand ApplyTransitionAllCommand { get; set; }
        public ICommand UseSimDateCommand { get; set; }
        public ICommand ClearAnchorDateCommand { get; set; }
        public ICommand CaptureEnvCommand { get; set; }
        public ICommand ClearEnvCommand { get; set; }
        public ICommand RenameCommand { get; set; }

        // ==================================================================================
        // MENU ACTIONS
        // ==================================================================================

        /// <summary>Tải cây Sets của dự án đang mở. Bỏ qua nếu cây của cùng DB đã được tải.</summary>
        public void EnsureLoaded()
        {
            EnsureLoadedStatic(false);
        }

        /// <summary>Xoá trạng thái UI rồi tải lại cây Sets của dự án hiện tại (dùng khi đổi dự án).</summary>
        public void Reset()
        {
            try { CameraAnimationService.Instance.ResetForProjectChange(); } catch { }
            SelectedItem = null;
            StatusText = "";
            EnsureLoadedStatic(true);
        }

        private static object _loadedDbToken;  // DB whose tree is currently loaded
        private static bool _loadedOnce;
        private static bool _suppressSave;         // True while the tree is being loaded
        private static bool _savePending;
        private static System.Windows.Threading.DispatcherTimer _saveTimer;
        private static readonly System.Text.Json.JsonSerializerOptions JsonOpts = new System.Text.Json.JsonSerializerOptions()

        {
            PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = true,
            DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
            Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() }
        };

        /// <summary>Tải cây Sets từ DB hiện tại (hoặc tải lại khi <paramref name="force"/>).</summary>
        private static void EnsureLoadedStatic(bool force)
        {
            var db = EstimateContext.Instance.Db;
            // Loading is skipped only when the same context object is still current. A different
            // Db instance counts as a different project, even for the same file, and causes a
            // reload.
            if (!force && _loadedOnce && (object)db == _loadedDbToken)
                return;

            // A pending save of the old tree is cancelled before the collection is cleared.
            // Otherwise the timer could write the cleared or new tree into the wrong project.
            _saveTimer?.Stop();
            _savePending = false;
            // New load ⇒ cancel any pending save of the old tree

            _suppressSave = true;
            try
            {
                _SetItemsSource.Clear();
                if (db != null)
                {
                    try
                    {
                        foreach (var it in BuildTree(new SetsRepository(db).LoadAll()))
                            _SetItemsSource.Add(it);
                    }
                    catch (System.Exception ex)
                    {
                        // DB hỏng không làm sập bộ Sets.
                        Report("Không đọc được cây Sets của dự án: " + ex.Message);
                    }
                }
                // This runs even when the DB is null or unreadable, so the tree always has a
                // Camera root after a load.
                EnsureCameraRoot();
            }
            finally { _suppressSave = false; }

            // The token is set only after the load. FlushSave compares against it so that a tree
            // loaded from one DB is never written into another.
            _loadedDbToken = db;
            _loadedOnce = true;
        }

        /// <summary>Mục thêm vào gốc cây không có Parent; sau đó đặt lịch lưu.</summary>
        private static void OnRootCollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (e.NewItems != null)
                foreach (SetItem it in e.NewItems) it.Parent = null;
            ScheduleSave();
        }

        /// <summary>Cây thay đổi → đánh dấu dự án chưa lưu và ghi cây xuống DB sau 0.5 giây
        /// (gộp các thay đổi liên tiếp).</summary>
        private static void ScheduleSave()
        {
            // No save is scheduled while loading or before the first load. Tree events fired
            // during construction therefore never write anything.
            if (_suppressSave || !_loadedOnce) return;
            _savePending = true;
            try { ProjectContext.Current?.MarkDirty(); } catch { }
            if (_saveTimer == null)
            {
                var dispatcher = Application.Current?.Dispatcher
                                 ?? System.Windows.Threading.Dispatcher.CurrentDispatcher;
                // The timer runs at Background priority on the UI dispatcher, so the save runs
                // after pending UI work.
                _saveTimer = new System.Windows.Threading.DispatcherTimer(
                    System.Windows.Threading.DispatcherPriority.Background, dispatcher)
                { Interval = System.TimeSpan.FromMilliseconds(500) };
                _saveTimer.Tick += (_, _) => FlushSave();
            }
            // Stop followed by Start restarts the 500 ms window. For example, three edits 200 ms
            // apart give a single save 500 ms after the last one.
            _saveTimer.Stop();   // restart ⇒ consecutive modifications are merged.
            _saveTimer.Start();
        }

        /// <summary>Ghi ngay cây Sets đang chờ lưu xuống DB của dự án.</summary>
        public static void FlushSave()
        {
            _saveTimer?.Stop();
            // _savePending is cleared before the write. A failed write is reported once and not
            // retried until the next change.
            if (!_savePending) return;
            _savePending = false;
            var db = EstimateContext.Instance.Db;
            // The pending flag has already been cleared, so a tree that belongs to another DB is
            // dropped rather than kept for later.
            if (db == null || (object)db != _loadedDbToken) return;   // A different project is open: this tree no longer belongs to it.
            try { new SetsRepository(db).SaveAll(Flatten()); }
            catch (System.Exception ex) { Report("Không lưu được cây Sets: " + ex.Message); }
        }

        /// <summary>
        /// Đảm bảo có đúng một gốc Camera (nhận diện theo type CameraFolder): thiếu thì tạo,
        /// thừa thì các gốc sau chuyển thành thư mục thường; gốc giữ tên "Camera".
        /// </summary>
        private static void EnsureCameraRoot()
        {
            var roots = _SetItemsSource.Where(x => x.Type == SetType.CameraFolder).ToList();
            if (roots.Count == 0)
                _SetItemsSource.Insert(0, new SetItem { Type = SetType.CameraFolder, Name = "Camera", IsExpanded = true });
            else
            {
                // Extra Camera roots become plain folders in place, with their contents kept. Only
                // the first one in root order stays the Camera root.
                foreach (var extra in roots.Skip(1)) extra.Type = SetType.Folder;  // Eliminate duplicate roots (if any)
                // The name is reset on every load, so a renamed Camera root comes back as
                // "Camera".
                roots[0].Name = "Camera";   // restore the standard name
            }
        }

        /// <summary>Build the tree from the flat list of rows.</summary>
        private static IEnumerable<SetItem> BuildTree(List<Models.Bim3dSetItemEntity> rows)
        {
            var items = new Dictionary<string, SetItem>();
            var children = new Dictionary<string, List<Models.Bim3dSetItemEntity>>();
            var roots = new List<Models.Bim3dSetItemEntity>();

            foreach (var r in rows)
                if (!string.IsNullOrEmpty(r.Id) && !items.ContainsKey(r.Id))
                    items[r.Id] = FromEntity(r);

            foreach (var r in rows)
            {
                if (string.IsNullOrEmpty(r.Id) || !items.ContainsKey(r.Id)) continue;
                // A row becomes a root when its ParentId is empty, names no loaded row, or names
                // the row itself. A dangling parent therefore puts the item at the top level
                // rather than dropping it.
                if (!string.IsNullOrEmpty(r.ParentId)
                    && items.ContainsKey(r.ParentId) && r.ParentId != r.Id)
                {
                    if (!children.TryGetValue(r.ParentId, out var list))
                        children[r.ParentId] = list = new List<Models.Bim3dSetItemEntity>();
                    list.Add(r);
                }
                else roots.Add(r);
            }

            // Each Id is attached at most once. This stops a parent cycle from recursing without
            // end, and it stops a child listed under two parents from appearing twice.
            var attached = new HashSet<string>();
            void Attach(SetItem parent)
            {
                if (!children.TryGetValue(parent.Id, out var list)) return;
                // Siblings are ordered by the saved OrderIndex. Flatten writes that index as the
                // position in the parent collection, so a save and then a load keep the order.
                foreach (var r in list.OrderBy(x => x.OrderIndex))
                {
                    if (!attached.Add(r.Id)) continue;
                    var child = items[r.Id];
                    parent.Sets.Add(child);
                    Attach(child);
                }
            }
            var result = new List<SetItem>();
            foreach (var r in roots.OrderBy(x => x.OrderIndex))
            {
                if (!attached.Add(r.Id)) continue;
                var it = items[r.Id];
                result.Add(it);
                Attach(it);
            }
            // Defensive: items caught in a parent cycle are not lost.
            foreach (var kv in items)
                if (!attached.Contains(kv.Key)) { attached.Add(kv.Key); result.Add(kv.Value); Attach(kv.Value); }
            return result;
        }

        /// <summary>Dòng DB → SetItem.</summary>
        private static SetItem FromEntity(Models.Bim3dSetItemEntity r)
        {
            // An unknown stored type number falls back to Folder. The row and its children still
            // load instead of failing.
            var type = Enum.IsDefined(typeof(SetType), r.ItemType)
                ? (SetType)r.ItemType : SetType.Folder;
            var it = new SetItem
            {
                Id = r.Id,
                Type = type,
                Name = r.Name ?? "",
                Thumbnail = r.Thumbnail,
                TransitionSec = r.TransitionSec,
                HoldSec = r.HoldSec,
                CreatedAt = r.CreatedAt ?? "",
            };
            // The icon is always chosen from the type. Any icon value stored in the row is not
            // used.
            it.Data = IconFor(type);
            if (!string.IsNullOrEmpty(r.CameraJson))
                try { it.View = System.Text.Json.JsonSerializer.Deserialize<CameraView>(r.CameraJson, JsonOpts); } catch { }
            // Both formats written by ToEntity are accepted: date only when the time is midnight,
            // otherwise minutes. Seconds are never stored. For example, 2024-05-01 08:30
            // round-trips, but 08:30:45 comes back as 08:30.
            if (!string.IsNullOrEmpty(r.AnchorDate)
                && System.DateTime.TryParseExact(r.AnchorDate,
                        new[] { "yyyy-MM-dd HH:mm", "yyyy-MM-dd" },
                        System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.None, out var anchor))
                it.AnchorDate = anchor;
            if (!string.IsNullOrEmpty(r.SettingsJson))
                try
                {
                    var s = System.Text.Json.JsonSerializer.Deserialize<SetSettings>(r.SettingsJson, JsonOpts);
                    if (s != null)
                    {
                        // Only settings present in the JSON override the SetItem defaults. Null
                        // values are left out on write by WhenWritingNull.
                        if (s.Loop.HasValue) it.Loop = s.Loop.Value;
                        if (s.Smooth.HasValue) it.Smooth = s.Smooth.Value;
                        if (s.Sync4D.HasValue) it.Sync4D = s.Sync4D.Value;
                        if (s.EnvAnim.HasValue) it.EnvAnim = s.EnvAnim.Value;
                        if (s.SunBy4D.HasValue) it.SunBy4D = s.SunBy4D.Value;
                        if (s.GlobalIds != null) it.GlobalIds = s.GlobalIds;
                        if (s.Search != null) it.Query = s.Search;
                        if (s.LastCount != null) it.LastCount = s.LastCount;
                    }
                }
                catch { }
            if (type == SetType.CameraFolder) it.IsExpanded = true;
            return it;
        }

        /// <summary>SetItem → mảng dòng DB (duyệt cây).</summary>
        private static List<Models.Bim3dSetItemEntity> Flatten()
        {
            var rows = new List<Models.Bim3dSetItemEntity>();
            var seen = new HashSet<string>();
            void Walk(IList<SetItem> coll, string parentId)
            {
                for (int i = 0; i < coll.Count; i++)
                {
                    var it = coll[i];
                    // Items with an empty or repeated Id get a fresh Id before the write. This
                    // keeps the Ids unique within one save, and the new Id is written back onto
                    // the item so the next save uses it.
                    if (string.IsNullOrEmpty(it.Id) || !seen.Add(it.Id))
                    { it.Id = SetItem.NewId(); seen.Add(it.Id); }
                    rows.Add(ToEntity(it, parentId, i));
                    // Children are written after their parent, with the parent's Id as their
                    // ParentId. A repeated Id was replaced above, so the children point to the
                    // replacement.
                    Walk(it.Sets, it.Id);
                }
            }
            Walk(_SetItemsSource, null);
            return rows;
        }

        /// <summary>SetItem → dòng DB.</summary>
        private static Models.Bim3dSetItemEntity ToEntity(SetItem it, string parentId, int order)
        {
            string settings = null;
            // Only Animation, Select and Search rows get a settings JSON. For every other type
            // SettingsJson is null, so their Loop, GlobalIds and Query are not kept.
            switch (it.Type)
            {
                case SetType.Animation:
                    settings = System.Text.Json.JsonSerializer.Serialize(new SetSettings
                    {
                        Loop = it.Loop,
                        Smooth = it.Smooth,
                        Sync4D = it.Sync4D,
                        EnvAnim = it.EnvAnim,
                        SunBy4D = it.SunBy4D,
                    }, JsonOpts);
                    break;
                case SetType.Select:
                    // An empty selection list is not written. On load GlobalIds then keeps the
                    // SetItem default.
                    if (it.GlobalIds != null && it.GlobalIds.Count > 0)
                        settings = System.Text.Json.JsonSerializer.Serialize(
                            new SetSettings { GlobalIds = it.GlobalIds }, JsonOpts);
                    break;
                case SetType.Search:
                    if (it.Query != null || it.LastCount != null)
                        settings = System.Text.Json.JsonSerializer.Serialize(
                            new SetSettings { Search = it.Query, LastCount = it.LastCount }, JsonOpts);
                    break;
            }
            return new Models.Bim3dSetItemEntity
            {
                Id = it.Id,
                ParentId = parentId,
                OrderIndex = order,
                ItemType = (int)it.Type,
                Name = it.Name ?? "",
                CameraJson = it.View != null
                    ? System.Text.Json.JsonSerializer.Serialize(it.View, JsonOpts) : null,
                Thumbnail = it.Thumbnail,
                TransitionSec = it.TransitionSec,
                HoldSec = it.HoldSec,
                AnchorDate = it.AnchorDate?.ToString(
                    it.AnchorDate.Value.TimeOfDay == System.TimeSpan.Zero ? "yyyy-MM-dd" : "yyyy-MM-dd HH:mm",
                    System.Globalization.CultureInfo.InvariantCulture),
                SettingsJson = settings,
                CreatedAt = string.IsNullOrEmpty(it.CreatedAt)
                    ? it.CreatedAt = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss",
                          System.Globalization.CultureInfo.InvariantCulture)
                    : it.CreatedAt,
            };
        }

        /// <summary>Icon geometry string for the Data property of each item type.</summary>
        private static string IconFor(SetType type)
        {
            string key;
            switch (type)
            {
                case SetType.Folder: key = "GeoNewFolder"; break;
                case SetType.Search: key = "GeoFind"; break;
                case SetType.Select: key = "GeoSelectHand"; break;
                case SetType.CameraFolder: key = "GeoCamera"; break;
                case SetType.Viewpoint: key = "GeoPhoto"; break;
                case SetType.Animation: key = "GeoForwardPlay"; break;
                case SetType.Keyframe: key = "GeoImage"; break;
                default: key = "GeoNewFolder"; break;
            }
            try
            {
                var geo = Application.Current?.TryFindResource(key) as Geometry;
                if (geo != null) return geo.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
            catch { }
            return null;
        }
        // ==================================================================================
        // HELPER (project tree, camera)
        // ==================================================================================
        /// <summary>Report a message to the current SetVM instance (if any) and to the undo service.</summary>
        private static void Report(string message)
        {
            if (_current != null) _current.StatusText = message;
            Bim3dUndoService.Report(message);
        }

        private void Status(string message) => Report(message);

        /// <summary>The Camera root of the tree (created again if missing; null before the tree exists).</summary>
        public static SetItem CameraRoot
        {
            get
            {
                var it = _SetItemsSource?.FirstOrDefault(x => x.Type == SetType.CameraFolder);
                if (it == null && _SetItemsSource != null)
                {
                    // A missing root is recreated when it is read. This happens outside the load's
                    // save suppression, so the insert schedules a save.
                    EnsureCameraRoot();     // Self-heal
                    it = _SetItemsSource.FirstOrDefault(x => x.Type == SetType.CameraFolder);
                }
                return it;
            }
        }

        /// <summary>Lists the saved viewpoints and keyframes under the Camera root, with group path and thumbnail.</summary>
        public static List<Dictionary<string, object>> SheetViews(int max = 300)
        {
            var list = new List<Dictionary<string, object>>();
            // Any load failure is swallowed here. The listing then works on whatever tree is
            // already in memory.
            try { EnsureLoadedStatic(false); } catch (System.Exception ex) { Debug.Assert(ex != null); }
            var root = CameraRoot;
            void Walk(SetItem s, string group, int depth)
            {
                // There is a depth cap of 12 and an overall cap of max entries. Deeper items and
                // items past max are left out without notice.
                if (s == null || depth > 12 || list.Count >= max) return;
                if (s.Type == SetType.Viewpoint || s.Type == SetType.Keyframe)
                {
                    if (s.View != null && s.View.IsValid)
                    {
                        var v = s.View;
                        list.Add(new Dictionary<string, object>
                        {
                            ["id"] = s.Id ?? "",
                            ["name"] = s.Name ?? "",
                            ["group"] = group,
                            ["view"] = new Dictionary<string, double>
                            {
                                ["px"] = v.Px, ["py"] = v.Py, ["pz"] = v.Pz,
                                ["tx"] = v.Tx, ["ty"] = v.Ty, ["tz"] = v.Tz, ["fov"] = v.Fov,
                            },
                            ["env"] = v.Env ?? "",
                            ["thumb"] = ThumbDataUrl(s.Thumbnail),
                        });
                        // A viewpoint or keyframe with a valid view is a leaf here. Any children
                        // it has are not listed.
                        return;
                    }
                }
                if (s.Sets == null) return;
                // The group path is built as names joined with " / ". For example, Camera / Tầng 1
                // / Diễn hoạt 1 gives the group of a keyframe inside an animation.
                string g = s == root ? (s.Name ?? "Camera")
                    : group + " / " + (s.Type == SetType.Animation ? (s.Name ?? "Diễn hoạt") : s.Name);
                foreach (var c in s.Sets.ToList()) Walk(c, g, depth + 1);
            }
            if (root == null) return list;
            Walk(root, root.Name ?? "Camera", 0);
            return list;
        }

        /// <summary>Thumbnail bytes → base64 data URL (png or jpeg).</summary>
        private static string ThumbDataUrl(byte[] b) =>
            (b != null && b.Length >= 8)
                ? "data:image/" + (b[0] == 137 && b[1] == 80 ? "png" : "jpeg") + ";base64," + Convert.ToBase64String(b)
                : "";

        /// <summary>The animation with Sync4D turned on (at most one), driving the camera during 4D playback.</summary>
        public static SetItem FindSync4DAnimation()
        {
            if (_SetItemsSource == null) return null;
            // The search is depth-first in tree order, and the first animation with Sync4D on is
            // returned. OnSync4DTurnedOn keeps it to at most one.
            foreach (var s in Descendants(_SetItemsSource))
                if (s.Type == SetType.Animation && s.Sync4D) return s;
            return null;
        }

        private static IEnumerable<SetItem> Descendants(IEnumerable<SetItem> coll)
        {
            foreach (var it in coll)
            {
                yield return it;
                foreach (var c in Descendants(it.Sets)) yield return c;
            }
        }

        /// <summary>Search for an item's parent by walking the tree.</summary>
        private static SetItem FindParentStatic(ObservableCollection<SetItem> collection, SetItem child)
        {
            if (collection == null || child == null) return null;
            foreach (var it in collection)
            {
                if (it.Sets.Contains(child)) return it;
                var found = FindParentStatic(it.Sets, child);
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>Search for an item's parent by walking the tree.</summary>
        private SetItem FindParent(ObservableCollection<SetItem> collection, SetItem child)
            => FindParentStatic(collection, child);

        /// <summary>The parent collection of an item (root collection if no parent).</summary>
        private ObservableCollection<SetItem> OwnerCollectionOf(SetItem item)
            => FindParent(SetItemsSource, item)?.Sets ?? SetItemsSource;

        /// <summary>Is this item inside the Camera branch?</summary>
        public bool IsInCameraBranch(SetItem item)
        {
            var it = item;
            int depth = 0;
            // The loop stops after 256 steps, so a broken parent chain cannot hang it. Each step
            // searches the whole tree.
            while (it != null && depth++ < 256)
            {
                if (it.Type == SetType.CameraFolder) return true;
                it = FindParent(SetItemsSource, it);
            }
            return false;
        }

        /// <summary>
        /// Nơi đặt "Thư mục mới": trong thư mục đang chọn (kể cả gốc Camera); khi đang chọn diễn hoạt/khung hình thì ở gốc Camera;
        /// còn lại thì cạnh mục đang chọn.
        /// </summary>
        private ObservableCollection<SetItem> ResolveFolderOwner()
        {
            var sel = SelectedItem;
            if (sel == null) return SetItemsSource;
            if (sel.Type == SetType.Folder || sel.Type == SetType.CameraFolder) return sel.Sets;
            // animation (and its frames): put the new folder directly in the camera root.
            if (sel.Type == SetType.Animation || sel.Type == SetType.Keyframe) return CameraRoot.Sets;
            return OwnerCollectionOf(sel);
        }

        /// <summary>
        /// Nơi lưu Search/Select mới: không bao giờ trong nhánh Camera (khi đang chọn trong Camera thì lưu ở gốc cây);
        /// trong thư mục đang chọn, hoặc cạnh mục đang chọn.
        /// </summary>
        private ObservableCollection<SetItem> ResolveGeneralOwner()
        {
            var sel = SelectedItem;
            // Search and Select sets are never placed in the Camera branch. If the selection is
            // there, the new set goes to the tree root.
            if (sel == null || IsInCameraBranch(sel)) return SetItemsSource;
            if (sel.Type == SetType.Folder) return sel.Sets;
            return OwnerCollectionOf(sel);
        }

        /// <summary>
        /// Thư mục nhận góc nhìn mới: thư mục đang chọn trong Camera (hoặc thư mục chứa góc nhìn đang chọn); còn lại là gốc Camera.
        /// </summary>
        private SetItem ResolveViewpointFolder()
        {
            var sel = SelectedItem;
            if (sel != null && IsInCameraBranch(sel))
            {
                if (sel.Type == SetType.CameraFolder || sel.Type == SetType.Folder) return sel;
                if (sel.Type == SetType.Viewpoint)
                {
                    var parent = FindParent(SetItemsSource, sel);
                    if (parent != null && (parent.Type == SetType.Folder || parent.Type == SetType.CameraFolder)) return parent;
                }
            }
            return CameraRoot;
        }

        /// <summary>Next numbered name in a scope ("Góc nhìn 2" existing → "Góc nhìn 3").</summary>
        private static string NextName(IEnumerable<SetItem> scope, string prefix)
        {
            int max = 0;
            foreach (var it in scope)
            {
                var name = it.Name ?? "";
                // A name counts only when it is the prefix, a space, then a whole number, compared
                // without case. For example, "Góc nhìn 2" and "góc nhìn 7" give "Góc nhìn 8", and
                // "Góc nhìn A" is ignored.
                if (name.StartsWith(prefix + " ", StringComparison.OrdinalIgnoreCase) &&
                    int.TryParse(name.Substring(prefix.Length + 1).Trim(), out int n) && n > max)
                    max = n;
            }
            return $"{prefix} {max + 1}";
        }

        private void RevealAndSelect(SetItem item, bool suppressGoTo = true)
        {
            // Expand all ancestors so new items are visible in the tree.
            var parent = FindParent(SetItemsSource, item);
            int guard = 0;
            while (parent != null && guard++ < 256)
            {
                parent.IsExpanded = true;
                parent = FindParent(SetItemsSource, parent);
            }
            // The flag stops OnSelectedItemChanged from applying the new item. It is cleared in
            // finally even if selection throws.
            _suppressAutoAction = suppressGoTo;
            try
            {
                // Deselect the previous item, then select this one.
                if (_SetIsSelected != null && _SetIsSelected != item) _SetIsSelected.IsSelected = false;
                item.IsSelected = true;
                SelectedItem = item;
            }
            finally { _suppressAutoAction = false; }
        }

        /// <summary>Create a keyframe from a view (used when creating the animation / adding each viewpoint).</summary>
        private static SetItem MakeKeyframe(CameraView view, byte[] thumb, string name, double transition) => new SetItem
        {
            Type = SetType.Keyframe,
            Name = name,
            Data = IconFor(SetType.Keyframe),
            View = view?.Clone(),
            Thumbnail = thumb,
            TransitionSec = transition,
            HoldSec = 0,
        };

        /// <summary>
        /// Act on the item selected in the tree:
        /// • Viewpoint/Keyframe → go to that angle;
        /// • Animation → prepare the first frame;
        /// • Search/Select → apply the elements (highlight 3D + Browser selection).
        /// </summary>
        private async void OnSelectedItemChanged(SetItem item)
        {
            if (item == null || _suppressAutoAction) return;
            try
            {
                switch (item.Type)
                {
                    case SetType.Viewpoint:
                    case SetType.Keyframe:
                        // Going to a view is skipped while recording, so clicking in the tree does
                        // not move the captured camera.
                        if (item.View == null || Camera.IsRecording) break;
                        await Camera.GoToAsync(item.View, true);
                        // A viewpoint may carry a phase and phase filter: apply them together with the angle.
                        if (item.Type == SetType.Viewpoint && !string.IsNullOrEmpty(item.View.PhaseId))
                        {
                            try
                            {
                                // The filter is set before the phase, in this order.
                                Phasing.PhaseView3D.Instance.SetFilter(item.View.PhaseFilterId);
                                Phasing.PhaseView3D.Instance.SetPhase(item.View.PhaseId);
                            }
                            catch (System.Exception ex) { Debug.Assert(ex != null); }
                        }
                        break;
                    case SetType.Animation:
                        if (!Camera.IsRecording && CameraAnimationService.GetKeyframes(item).Count > 0)
                            await Camera.PrepareAsync(item, null);
                        break;
                    case SetType.Select:
                        await ApplySelectionSetAsync(item);
                        break;
                    case SetType.Search:
                        await ApplySearchSetAsync(item);
                        break;
                }
            }
            catch (System.Exception ex) { Debug.Assert(ex != null); }
        }

        // ==================================================================================
        // SELECT SET — saved selection of elements
        // ==================================================================================

        private void SaveSelection()
        {
            EnsureLoaded();
            var ids = MainWindow.Instance?.GetCurrentSelectionGlobalIds() ?? new List<int>();
            // Duplicate element ids are removed before the count check, so an empty or repeated
            // selection never makes an empty set.
            ids = ((System.Collections.Generic.IEnumerable<int>)ids).Distinct().ToList();
            if (ids.Count == 0)
            {
                Status("Chưa chọn cấu kiện nào trong 3D (click / Ctrl+click trong vùng 3D hoặc chọn ở Browser). Chưa lưu Select.");
                return;
            }
            SaveSelectionIds(ids, null);
        }

        /// <summary>
        /// Lưu trực tiếp một danh sách Global Id thành Select Set (tên cho trước hoặc tự đánh số), có Undo.
        /// Trả về Set vừa tạo (null nếu danh sách rỗng).
        /// </summary>
        public SetItem SaveSelectionIds(List<int> ids, string name)
        {
            // A null list is treated as empty. Duplicates are removed, and nothing is created when
            // the list is empty.
            ids = ids?.Distinct().ToList() ?? new List<int>();
            if (ids.Count == 0) { Status("Không có cấu kiện nào để lưu thành Select."); return null; }
            EnsureLoaded();
            var dest = ResolveGeneralOwner();
            var all = Descendants(SetItemsSource).ToList();
            string baseName = string.IsNullOrWhiteSpace(name)
                ? NextName(all.Where(x => x.Type == SetType.Select), "Select")
                : UniqueName(all, name.Trim());
            var item = new SetItem
            {
                Type = SetType.Select,
                Data = geoSelect.ToString(System.Globalization.CultureInfo.InvariantCulture),
                Name = baseName,
                GlobalIds = ids,
            };
            AddWithUndo(dest, item);
            RevealAndSelect(item);
            Status($"Đã lưu \"{item.Name}\" ({ids.Count:N0} cấu kiện, tĩnh).");
            return item;
        }

        /// <summary>Apply a Select set: reselect its elements in 3D and in the Browser, and highlight them.</summary>
        private static async System.Threading.Tasks.Task ApplySelectionSetAsync(SetItem item)
        {
            var mw = MainWindow.Instance;
            if (mw == null || item.GlobalIds == null || item.GlobalIds.Count == 0) return;
            mw.SetSelectedElementsFromGlobalIds(item.GlobalIds);
            MainVM.Instance?.browserVM?.SetSelectedElements(item.GlobalIds.ToList());
            await mw.SendIdsToViewerPublic("highlightIds", item.GlobalIds);
        }

        // ==================================================================================
        // SEARCH SET — saved Find conditions, evaluated again against the current model
        // ==================================================================================

        /// <summary>Save the current conditions of the Find panel as a Search set.</summary>
        private void SaveSearchFromFind()
        {
            EnsureLoaded();
            var fx = FindVM.Current;
            var q = fx?.BuildQuery();
            if (q == null || q.IsEmpty)
            {
                Status("Chưa có điều kiện tìm kiếm. Mở panel Find, đặt điều kiện (hoặc gõ Tìm nhanh) rồi bấm Save Search, hoặc bấm \"Lưu Search\" ngay trong Find.");
                MainWindow.Instance?.ShowDockPanelPublic("find");
                return;
            }
            // The count is kept only if Find's result is current. A stale or missing result stores
            // null.
            int? count = fx.HasResult && !fx.IsResultStale ? fx.ResultCount : (int?)null;
            SaveSearchQuery(q, q.SuggestName(), count);
        }

        /// <summary>
        /// Lưu trực tiếp một bộ điều kiện thành Search Set (có Undo và báo trạng thái).
        /// Trả về Set vừa tạo (null nếu điều kiện trống).
        /// </summary>
        public SetItem SaveSearchQuery(FindQuery q, string name, int? count)
        {
            if (q == null || q.IsEmpty) return null;
            EnsureLoaded();
            var dest = ResolveGeneralOwner();
            string baseName = string.IsNullOrWhiteSpace(name) ? "Search" : name.Trim();
            var item = new SetItem
            {
                Type = SetType.Search,
                Data = geoSearch.ToString(System.Globalization.CultureInfo.InvariantCulture),
                Name = UniqueName(Descendants(SetItemsSource), baseName),
                Query = q.Clone(),
                LastCount = count,
            };
            AddWithUndo(dest, item);
            RevealAndSelect(item);
            Status($"Đã lưu Search \"{item.Name}\" (động, tự tìm lại theo mô hình mỗi lần dùng).");
            return item;
        }

        /// <summary>Thay điều kiện của một Search Set (có Undo; không chạy tìm kiếm).</summary>
        public void UpdateSearchSet(SetItem set, FindQuery q, int? count)
        {
            if (set == null || q == null || set.Type != SetType.Search) return;
            var oldQuery = set.Query;
            var oldCount = set.LastCount;
            // A clone is stored, so later edits in the Find panel do not change the saved set
            // until it is updated again.
            var newQuery = q.Clone();
            set.Query = newQuery;
            set.LastCount = count;
            // Undo and redo restore both query and count together and raise SearchSetUpdated, so
            // listeners stay in sync.
            Bim3dUndoService.Instance.Push($"Sets: cập nhật điều kiện \"{set.Name}\"",
                () => { set.Query = oldQuery; set.LastCount = oldCount; RaiseSearchSetUpdated(set); },
                () => { set.Query = newQuery; set.LastCount = count; RaiseSearchSetUpdated(set); });
            RaiseSearchSetUpdated(set);
            Status($"Đã cập nhật điều kiện của Search \"{set.Name}\".");
        }

        /// <summary>Raise SearchSetUpdated, ignoring subscriber errors.</summary>
        private static void RaiseSearchSetUpdated(SetItem set)
        {
            try { SearchSetUpdated?.Invoke(set); }
            catch (System.Exception ex) { Debug.Assert(ex != null); }
        }

        /// <summary>
        /// Apply a Search set: evaluate its stored conditions against the current model and select the result.
        /// </summary>
        private async System.Threading.Tasks.Task ApplySearchSetAsync(SetItem item)
        {
            if (item.Query == null || item.Query.IsEmpty)
            { Status($"Search \"{item.Name}\" chưa có điều kiện (tạo từ bản cũ). Đặt điều kiện ở panel Find rồi chuột phải Set này → \"Cập nhật theo Find hiện tại\"."); return; }
            if (!FindEngine.HasModelData) { Status("Dự án chưa có mô hình nào, chưa tìm được cấu kiện cho Search này."); return; }
            var res = await FindEngine.EvaluateAsync(item.Query);
            if (res.Error != null) { Status(res.Error); return; }
            // LastCount is updated even when the user has since moved to another set. Only the
            // selection step below is skipped.
            item.LastCount = res.Hits.Count;     // Chỉ cập nhật số đếm, không đụng vào cây/Undo.
            // The search is awaited, so the selection can change meanwhile. A result that arrives
            // late must not override the newer choice.
            if (SelectedItem != item) return;    // User selected another Set while searching: do not apply this result.
            await FindVM.SelectIdsAsync(res.Ids, false);
            Status(res.Hits.Count == 0
                ? $"Search \"{item.Name}\": không có cấu kiện nào khớp với mô hình hiện tại."
                : $"Search \"{item.Name}\": {res.Hits.Count:N0} cấu kiện (tìm lại theo mô hình hiện tại, {res.ElapsedMs:N0} ms).");
        }

        /// <summary>Apply the selected set from the toolbar/menu (Search or Select type).</summary>
        private async System.Threading.Tasks.Task ApplySelectedSetAsync()
        {
            var set = SelectedItem;
            if (set == null) return;
            if (set.Type == SetType.Search) await ApplySearchSetAsync(set);
            else if (set.Type == SetType.Select) await ApplySelectionSetAsync(set);
        }

        /// <summary>Open the Search Set conditions in the Find panel (not automatically saved).</summary>
        private void EditSelectedInFind()
        {
            var set = SelectedItem;
            var fx = FindVM.Current;
            if (set == null || set.Type != SetType.Search || fx == null) return;
            fx.LoadQuery(set.Query, set);
            MainWindow.Instance?.ShowDockPanelPublic("find");
            Status($"Đang sửa \"{set.Name}\" ở panel Find. Sửa xong bấm \"Lưu vào Set\".");
        }

        /// <summary>Only update the conditions of the selected Search set from the Find panel (Undo is available). No search is run.</summary>
        private void UpdateSelectedFromFind()
        {
            var set = SelectedItem;
            var fx = FindVM.Current;
            if (set == null || set.Type != SetType.Search || fx == null) return;
            var q = fx.BuildQuery();
            // Unlike UpdateSearchSet, an empty query here is refused with a status message rather
            // than ignored silently.
            if (q.IsEmpty) { Status("Panel Find chưa có điều kiện nào, không cập nhật."); return; }
            UpdateSearchSet(set, q, fx.HasResult && !fx.IsResultStale ? fx.ResultCount : (int?)null);
        }

        /// <summary>
        /// Gom toàn bộ Search và Select trong cây (và các thư mục có chứa chúng, nếu <paramref name="includeFolders"/>).
        /// Camera &amp; diễn hoạt không có.
        /// </summary>
        public static List<SetItem> GetQuerySets(bool includeFolders = true)
        {
            var result = new List<SetItem>();
            void Walk(IEnumerable<SetItem> coll)
            {
                foreach (var it in coll)
                    switch (it.Type)
                    {
                        case SetType.Search:
                        case SetType.Select:
                            result.Add(it);
                            break;
                        case SetType.Folder:
                            if (includeFolders)
                            {
                                // A folder is added once, and only if some set below it at any
                                // depth is a Search or Select. Recursion then still collects its
                                // inner sets.
                                foreach (var c in Descendants(it.Sets))
                                    if (c.Type == SetType.Search || c.Type == SetType.Select) { result.Add(it); break; }
                            }
                            Walk(it.Sets);
                            break;
                        default:
                            break;
                    }
            }
            if (_SetItemsSource == null) return result;
            EnsureLoadedStatic(false);
            Walk(_SetItemsSource);
            return result;
        }

        /// <summary>Find a set by its Id.</summary>
        public static SetItem FindSetById(string id)
        {
            if (string.IsNullOrEmpty(id) || _SetItemsSource == null) return null;
            EnsureLoadedStatic(false);
            return Descendants(_SetItemsSource).FirstOrDefault(x => x.Id == id);
        }

        /// <summary>Đường dẫn đầy đủ của một Set: "Camera › Thư mục A › Tên".</summary>
        public static string GetSetPath(SetItem set)
        {
            if (set == null) return "";
            var parts = new List<string>();
            var it = set;
            int guard = 0;
            while (it != null && guard++ < 64)
            {
                parts.Insert(0, it.Name ?? "");
                // The stored Parent is used first, with a tree search as the fallback. The guard
                // of 64 levels stops a cycle from looping forever.
                it = it.Parent ?? FindParentStatic(_SetItemsSource, it);
            }
            return string.Join(" › ", parts);
        }

        /// <summary>
        /// Tập cấu kiện của <b>một Set</b>: Select → danh sách đã lưu; Search → tìm lại theo mô hình hiện tại;
        /// Folder → hợp của các Set bên trong. Trả null khi Search lỗi.
        /// </summary>
        public static async System.Threading.Tasks.Task<List<int>> ResolveSetIdsAsync(SetItem set)
        {
            if (set == null) return null;
            switch (set.Type)
            {
                case SetType.Select:
                    return set.GlobalIds?.Distinct().ToList() ?? new List<int>();
                case SetType.Search:
                    {
                        if (set.Query == null || set.Query.IsEmpty) return new List<int>();
                        var res = await FindEngine.EvaluateAsync(set.Query);
                        // Null means failure, as distinct from an empty list. A folder passes null
                        // upward so callers can tell a failed search from no matches.
                        if (res.Error != null) return null;
                        set.LastCount = res.Hits.Count;
                        return res.Ids;
                    }
                case SetType.Folder:
                    var union = new HashSet<int>();
                    // The descendant sets are copied to a list first, because the awaits in
                    // between could otherwise see the tree change during the loop.
                    foreach (var c in Descendants(set.Sets).Where(x => x.Type == SetType.Search || x.Type == SetType.Select).ToList())
                    {
                        var sub = await ResolveSetIdsAsync(c);
                        if (sub == null) return null;   // Một Search trong thư mục lỗi.
                        union.UnionWith(sub);
                    }
                    return union.ToList();
                default:
                    return new List<int>();   // Camera / diễn hoạt không có cấu kiện.
            }
        }

        /// <summary>Đổi Id Set → tập cấu kiện ngay bây giờ (đồng bộ).</summary>
        public static List<int> ResolveSetIds(string setId)
        {
            var set = FindSetById(setId);
            return set == null ? new List<int>() : ResolveSetIdsSync(set);
        }

        private static List<int> ResolveSetIdsSync(SetItem set)
        {
            switch (set.Type)
            {
                case SetType.Select:
                    return set.GlobalIds?.Distinct().ToList() ?? new List<int>();
                case SetType.Search:
                    {
                        if (set.Query == null || set.Query.IsEmpty) return new List<int>();
                        var res = FindEngine.Evaluate(set.Query);
                        // The synchronous path does not use null for errors. It returns res.Ids
                        // even when an error occurred and only skips the count update.
                        if (res.Error == null) set.LastCount = res.Hits.Count;
                        return res.Ids;
                    }
                case SetType.Folder:
                    var union = new HashSet<int>();
                    foreach (var c in Descendants(set.Sets).Where(x => x.Type == SetType.Search || x.Type == SetType.Select).ToList())
                        union.UnionWith(ResolveSetIdsSync(c));
                    return union.ToList();
                default:
                    return new List<int>();
            }
        }

        /// <summary>A unique name based on the base name in the scope (conflict → add "(2)", "(3)" suffix...).</summary>
        private static string UniqueName(IEnumerable<SetItem> scope, string baseName)
        {
            var used = new HashSet<string>(scope.Select(x => x.Name ?? ""), StringComparer.OrdinalIgnoreCase);
            if (!used.Contains(baseName)) return baseName;
            // Suffixes start at " (2)". After 9999 taken names the base name is returned
            // unchanged, so it may be a duplicate.
            for (int i = 2; i < 10000; i++)
            {
                var candidate = $"{baseName} ({i})";
                if (!used.Contains(candidate)) return candidate;
            }
            // Every suffix from 2 to 9999 is taken, so the base name is returned as it is.
            return baseName;
        }

        // ==================================================================================
        // CAMERA — viewpoints & animations
        // ==================================================================================

        /// <summary>Save the current angle as a viewpoint with a thumbnail (in the preferred folder).</summary>
        public async System.Threading.Tasks.Task<SetItem> SaveViewpointAsync()
        {
            EnsureLoaded();
            var view = await Camera.GetCameraAsync();
            if (view == null) { Status("3D Viewer chưa sẵn sàng, chưa lưu được góc nhìn."); return null; }
            var thumb = await Camera.CaptureThumbnailAsync();
            var folder = ResolveViewpointFolder();
            // Numbering counts every viewpoint under the Camera root, not only those in the target
            // folder. Names therefore stay unique across folders.
            var name = NextName(Descendants(CameraRoot.Sets).Where(x => x.Type == SetType.Viewpoint), "Góc nhìn");
            var item = new SetItem
            {
                Type = SetType.Viewpoint,
                Name = name,
                Data = IconFor(SetType.Viewpoint),
                View = view,
                Thumbnail = thumb,
            };
            AddWithUndo(folder.Sets, item);
            RevealAndSelect(item);
            Status($"Đã lưu góc nhìn \"{name}\" vào thư mục {folder.Name}.");
            return item;
        }

        /// <summary>Go to the angle of the selected item.</summary>
        private async System.Threading.Tasks.Task GoToSelectedAsync()
        {
            var set = SelectedItem;
            if (set?.View == null) return;
            await Camera.GoToAsync(set.View, true);
        }

        /// <summary>Apply the environment (date/time, weather) saved with the selected viewpoint/keyframe (Undo available).</summary>
        private async System.Threading.Tasks.Task ApplySelectedEnvAsync()
        {
            var set = SelectedItem;
            string env = set?.View?.Env;
            if (set == null || string.IsNullOrWhiteSpace(env))
            { Status("Góc nhìn này chưa lưu ngày giờ, thời tiết. Bấm Cập nhật để lưu."); return; }
            // The previous environment string comes back from the call. Null means the viewer did
            // not respond, and then no undo step is pushed.
            var old = await Camera.ApplyEnvAsync(env);
            if (old == null) { Status("3D Viewer chưa sẵn sàng."); return; }
            string oldEnv = old, newEnv = env;
            Bim3dUndoService.Instance.Push($"Môi trường theo \"{set.Name}\"",
                () => { _ = Camera.ApplyEnvAsync(oldEnv); },
                () => { _ = Camera.ApplyEnvAsync(newEnv); });
            Status($"Khung 3D đã theo ngày giờ, thời tiết của \"{set.Name}\" (Ctrl+Z để trả lại).");
        }

        /// <summary>Capture the current environment into the selected viewpoint/keyframe (the angle is kept).</summary>
        private async System.Threading.Tasks.Task CaptureSelectedEnvAsync()
        {
            var set = SelectedItem;
            if (set?.View == null) return;
            var env = await Camera.GetEnvSnapshotAsync();
            if (string.IsNullOrWhiteSpace(env)) { Status("3D Viewer chưa sẵn sàng."); return; }
            var oldView = set.View;
            // The View is replaced by a modified clone rather than changed in place. Undo can then
            // swap the old and new objects back.
            var newView = oldView.Clone();
            newView.Env = env;
            set.View = newView;
            Bim3dUndoService.Instance.Push($"Camera: ghi môi trường cho \"{set.Name}\"",
                () => set.View = oldView, () => set.View = newView);
            Status($"Đã lưu ngày giờ, thời tiết đang đặt cho \"{set.Name}\" (góc nhìn giữ nguyên).");
        }

        /// <summary>Remove the keyframe's own environment (Undo available).</summary>
        private void ClearSelectedEnv()
        {
            var set = SelectedItem;
            if (set?.View == null) return;
            if (set.Type != SetType.Keyframe || !set.HasEnv) return;
            var oldView = set.View;
            var newView = oldView.Clone();
            newView.Env = null;
            set.View = newView;
            Bim3dUndoService.Instance.Push($"Camera: bỏ môi trường riêng của \"{set.Name}\"",
                () => set.View = oldView, () => set.View = newView);
            Status($"\"{set.Name}\" không còn môi trường riêng, khi chạy sẽ chuyển dần theo các khung bên cạnh.");
        }

        /// <summary>Update the selected viewpoint/keyframe with the current camera and thumbnail (Undo available).</summary>
        private async System.Threading.Tasks.Task UpdateSelectedViewAsync()
        {
            var set = SelectedItem;
            if (set == null || (set.Type != SetType.Viewpoint && set.Type != SetType.Keyframe)) return;
            var view = await Camera.GetCameraAsync();
            if (view == null) { Status("3D Viewer chưa sẵn sàng."); return; }
            var thumb = await Camera.CaptureThumbnailAsync();
            var oldView = set.View;
            var oldThumb = set.Thumbnail;
            set.View = view;
            // If no new thumbnail could be captured, the old one is kept and not cleared.
            set.Thumbnail = thumb ?? oldThumb;
            var newThumb = set.Thumbnail;
            Bim3dUndoService.Instance.Push($"Camera: cập nhật \"{set.Name}\"",
                () => { set.View = oldView; set.Thumbnail = oldThumb; },
                () => { set.View = view; set.Thumbnail = newThumb; });
            Status($"Đã cập nhật \"{set.Name}\" theo camera hiện tại.");
        }

        /// <summary>
        /// "Tạo diễn hoạt": tạo diễn hoạt mới trong thư mục góc nhìn hiện tại, mỗi góc nhìn trong thư mục thành một khung hình
        /// (theo thứ tự trong thư mục).
        /// </summary>
        private void NewAnimationFromViewpoints()
        {
            EnsureLoaded();
            var folder = ResolveViewpointFolder();
            var viewpoints = folder.Sets.Where(x => x.Type == SetType.Viewpoint && x.View != null).ToList();
            var name = NextName(Descendants(CameraRoot.Sets).Where(x => x.Type == SetType.Animation), "Diễn hoạt");
            var anim = new SetItem
            {
                Type = SetType.Animation,
                Name = name,
                Data = IconFor(SetType.Animation),
                Loop = false,
                Smooth = true,
            };
            foreach (var vp in viewpoints)
                anim.Sets.Add(MakeKeyframe(vp.View, vp.Thumbnail, vp.Name, DefaultTransition));
            AddWithUndo(folder.Sets, anim);
            // The animation is expanded only for 1 to 12 frames, so a large one does not fill the
            // tree.
            anim.IsExpanded = viewpoints.Count > 0 && viewpoints.Count <= 12;
            // Here the automatic action is allowed on select, so the first frame is prepared right
            // away.
            RevealAndSelect(anim, suppressGoTo: false);
            Status(viewpoints.Count > 0
                ? $"Đã tạo \"{name}\" từ {viewpoints.Count} góc nhìn. Bấm ▶ để chạy."
                : $"Đã tạo \"{name}\" (trống). Bấm ➕ để thêm góc nhìn hiện tại, hoặc kéo góc nhìn thả vào.");
        }

        /// <summary>Add the current angle as a keyframe of the selected animation.</summary>
        private async System.Threading.Tasks.Task AddKeyframeAsync()
        {
            var anim = SelectedAnimation;
            if (anim == null) { Status("Chọn 1 diễn hoạt trước."); return; }
            var view = await Camera.GetCameraAsync();
            if (view == null) { Status("3D Viewer chưa sẵn sàng."); return; }
            var thumb = await Camera.CaptureThumbnailAsync();
            // Insert right after current selection frame (if any), otherwise add to the end.
            int index = (SelectedItem?.Type == SetType.Keyframe)
                ? anim.Sets.IndexOf(SelectedItem) + 1 : anim.Sets.Count;
            index = Math.Clamp(index, 0, anim.Sets.Count);
            var kf = MakeKeyframe(view, thumb, NextName(anim.Sets, "Khung"), DefaultTransition);
            InsertWithUndo(anim.Sets, index, kf);
            anim.IsExpanded = true;
            RevealAndSelect(kf);
            Status($"Đã thêm \"{kf.Name}\" vào \"{anim.Name}\".");
        }

        /// <summary>Play the selected animation, or pause it if it is the one playing.</summary>
        private async System.Threading.Tasks.Task PlayPauseAsync()
        {
            var anim = SelectedAnimation;
            if (anim == null) return;
            // Pause happens only when this same animation is the one playing. Any other case
            // starts playing it from the start.
            if (Camera.IsPlaying && Camera.LoadedAnimation == anim) { await Camera.PauseAsync(); return; }
            await Camera.PlayAsync(anim, false);
        }

        /// <summary>Export the selected animation as a video; pending changes to the tree are saved first.</summary>
        private async System.Threading.Tasks.Task ExportVideoAsync()
        {
            var anim = SelectedAnimation;
            if (anim == null) return;
            // The tree is written before export starts, so the export reads the latest keyframes
            // from the project.
            FlushSave();
            await Camera.ExportAnimationAsync(anim);
        }

        /// <summary>Apply the default transition time to all keyframes of the animation (Undo).</summary>
        private void ApplyTransitionToAll()
        {
            var anim = SelectedAnimation;
            if (anim == null) return;
            var kfs = anim.Sets.Where(k => k.Type == SetType.Keyframe).ToList();
            if (kfs.Count == 0) return;
            // The old values are kept by position in the keyframe list. Undo restores each frame's
            // own transition.
            var old = kfs.Select(k => k.TransitionSec).ToList();
            double v = DefaultTransition;
            foreach (var k in kfs) k.TransitionSec = v;
            Bim3dUndoService.Instance.Push($"Camera: đặt chuyển cảnh {v:0.##}s cho \"{anim.Name}\"",
                () => { for (int i = 0; i < kfs.Count; i++) kfs[i].TransitionSec = old[i]; },
                () => { foreach (var k in kfs) k.TransitionSec = v; });
            Status($"Đã đặt chuyển cảnh {v:0.##} giây cho {kfs.Count} khung hình.");
        }

        /// <summary>Một diễn hoạt vừa bật đồng bộ 4D: tắt đồng bộ 4D ở mọi diễn hoạt khác trong cây và báo trạng thái.</summary>
        internal static void OnSync4DTurnedOn(SetItem anim)
        {
            if (_SetItemsSource == null) return;
            foreach (var other in Descendants(_SetItemsSource))
                if (other != anim && other.Type == SetType.Animation && other.Sync4D) other.Sync4D = false;
            // During a load, turning off the other animations still happens, but no message is
            // shown.
            if (!_suppressSave)
                Report($"\"{anim.Name}\" sẽ điều khiển camera khi Play mô phỏng 4D (TimeLiner).");
        }

        /// <summary>
        /// Delete the selected item from the tree (Ctrl+Z restores it). The Camera root cannot be deleted.
        /// </summary>
        private void DeleteSelected()
        {
            var item = SelectedItem;
            if (item == null || item.Type == SetType.CameraFolder) return;
            var parent = FindParent(SetItemsSource, item);
            var owner = parent != null ? parent.Sets : SetItemsSource;
            int index = owner.IndexOf(item);
            if (index < 0) return;
            // Nếu xoá diễn hoạt: bỏ khỏi bộ điều khiển camera.
            foreach (var s in Descendants(new[] { item }).Where(x => x.Type == SetType.Animation))
                Camera.ForgetAnimation(s);
            owner.RemoveAt(index);
            SelectedItem = null;
            Bim3dUndoService.Instance.Push($"Sets: xoá \"{item.Name}\"",
                () => owner.Insert(Math.Min(index, owner.Count), item),
                () => owner.Remove(item));
        }

        private enum SelectEdit { Replace, Add, Remove }

        /// <summary>Replace, extend or reduce the selected Select set with the elements currently selected in 3D/Browser (Undo available).</summary>
        private void EditSelectSet(SelectEdit mode)
        {
            var set = SelectedItem;
            if (set == null || set.Type != SetType.Select) return;
            var sel = MainWindow.Instance?.GetCurrentSelectionGlobalIds()
                      ?.Distinct().ToList() ?? new List<int>();
            if (sel.Count == 0)
            { Status("Chưa chọn cấu kiện nào trong 3D (nhấp, Ctrl+nhấp trong vùng 3D hoặc chọn ở Browser)."); return; }

            var old = set.GlobalIds?.ToList() ?? new List<int>();
            List<int> next;
            switch (mode)
            {
                case SelectEdit.Add:
                    next = old.Concat(sel).Distinct().ToList();
                    break;
                case SelectEdit.Remove:
                    var rm = new HashSet<int>(sel);
                    next = old.Where(id => !rm.Contains(id)).ToList();
                    break;
                default:
                    next = sel;
                    break;
            }
            // Changes are counted as set differences. For example, old [1,2,3] and next [2,3,4]
            // give 1 added and 1 removed.
            int addedCount = next.Except(old).Count(), removedCount = old.Except(next).Count();
            if (addedCount == 0 && removedCount == 0)
            {
                Status(mode == SelectEdit.Remove ? $"Các cấu kiện đang chọn không nằm trong \"{set.Name}\", bộ không đổi."
                                                 : $"\"{set.Name}\" không đổi (đã có đủ các cấu kiện đang chọn).");
                return;
            }
            // An edit that would leave no elements is refused. Deletion is a separate action.
            if (next.Count == 0) { Status($"Bớt hết thì \"{set.Name}\" không còn cấu kiện nào. Muốn bỏ cả bộ thì bấm Xoá (phím Delete)."); return; }

            set.GlobalIds = next;
            Bim3dUndoService.Instance.Push($"Sets: sửa \"{set.Name}\"",
                () => set.GlobalIds = old, () => set.GlobalIds = next);
            Status($"\"{set.Name}\": còn {next.Count:N0} cấu kiện"
                   + (addedCount > 0 ? $", thêm {addedCount:N0}" : "")
                   + (removedCount > 0 ? $", bỏ {removedCount:N0}" : "")
                   + " (Ctrl+Z để hoàn tác).");
        }

        // ==================================================================================
        // SORT & REORDER
        // ==================================================================================

        /// <summary>Sort A-Z in the chosen branch (or the root): Camera root first, then folders, then the rest (Undo).</summary>
        private void SortAZ()
        {
            ObservableCollection<SetItem> coll;
            var sel = SelectedItem;
            if (sel == null) coll = SetItemsSource;
            else if (sel.Type == SetType.Folder || sel.Type == SetType.CameraFolder) coll = sel.Sets;
            else coll = OwnerCollectionOf(sel);
            // A collection that holds keyframes is never sorted, because frame order is play
            // order.
            if (coll.Any(x => x.Type == SetType.Keyframe))
            { Status("Không sắp xếp khung hình của diễn hoạt (thứ tự khung = thứ tự chạy). Kéo-thả để đổi thứ tự."); return; }

            var before = coll.ToList();
            // Names are compared with Vietnamese culture rules, ignoring case. The Camera root
            // stays first and folders come before other items.
            var comparer = StringComparer.Create(System.Globalization.CultureInfo.GetCultureInfo("vi-VN"), ignoreCase: true);
            var after = before.OrderBy(x => x.Type == SetType.CameraFolder ? 0 : (x.Type == SetType.Folder ? 1 : 2))
                              .ThenBy(x => x.Name ?? "", comparer)
                              .ToList();
            if (before.SequenceEqual(after)) return;
            // Items are moved one by one into their target positions. Reusing the same routine for
            // undo restores the order saved in before.
            Action<List<SetItem>> apply = order =>
            {
                for (int i = 0; i < order.Count; i++)
                {
                    int cur = coll.IndexOf(order[i]);
                    if (cur >= 0 && cur != i) coll.Move(cur, i);
                }
            };
            apply(after);
            Bim3dUndoService.Instance.Push("Sets: sắp xếp A→Z",
                () => apply(before), () => apply(after));
        }

        // ==================================================================================
        // Drag-drop Reposition
        // ==================================================================================

        public bool CanMove(SetItem dragged, SetItem target, DropPosition pos)
        {
            if (dragged == null || target == null || dragged == target) return false;
            // The Camera root can never be dragged.
            if (dragged.Type == SetType.CameraFolder) return false;   // Root camera luôn ở top-level.
            // Dropping onto the item's own descendant is refused, because it would make a cycle.
            if (IsDescendantOf(target, dragged)) return false;   // Move to descendants → cycle.

            // Viewpoint thả vào diễn hoạt/khung hình = thêm khung hình mới vào diễn hoạt.
            if (dragged.Type == SetType.Viewpoint
                && ((target.Type == SetType.Animation && pos == DropPosition.Inside)
                    || target.Type == SetType.Keyframe))
                return dragged.View != null;

            SetItem newParent;
            if (pos == DropPosition.Inside)
            {
                bool ok = target.Type == SetType.Folder || target.Type == SetType.CameraFolder
                          || (target.Type == SetType.Animation && dragged.Type == SetType.Keyframe);
                if (!ok) return false;
                newParent = target;
            }
            else
            {
                newParent = FindParent(SetItemsSource, target);
                // Beside the Camera root (at root level) only folders and Search/Select sets are allowed.
                if (target.Type == SetType.CameraFolder && dragged.Type != SetType.Folder
                    && dragged.Type != SetType.Search && dragged.Type != SetType.Select) return false;
            }
            // Keyframes are only valid within an animation.
            if (dragged.Type == SetType.Keyframe) return newParent?.Type == SetType.Animation;
            // Nothing else may be placed inside an animation.
            if (newParent?.Type == SetType.Animation) return false;
            // The Camera branch and the other branches are not mixed.
            bool inCam = IsInCameraBranch(dragged);
            bool parentInCam = newParent != null && IsInCameraBranch(newParent);
            // An item may only move within its own branch, Camera or non-Camera. A root-level
            // destination counts as non-Camera.
            return inCam == parentInCam;
        }

        public bool CanMove(object parameter)
        {
            if (!(parameter is DragDropParameter args)) return false;
            return CanMove(args.DraggedItem, args.TargetItem, args.DropPosition);
        }

        private void ExecuteMoveItem(object parameter)
        {
            if (!(parameter is DragDropParameter args)) return;
            var dragged = args.DraggedItem;
            if (dragged == null) return;
            var target = args.TargetItem;
            if (target == null || dragged == target) return;
            if (!CanMove(dragged, target, args.DropPosition)) return;   // Defense: the UI may allow other drops.

            // Viewpoint thả trên diễn hoạt/khung hình = chèn khung hình mới vào đúng vị trí đó.
            if (dragged.Type == SetType.Viewpoint
                && ((target.Type == SetType.Animation && args.DropPosition == DropPosition.Inside)
                    || target.Type == SetType.Keyframe))
            {
                // The same kind of drop as in CanMove. The position is worked out from the target
                // keyframe: Before puts the frame at its index, and any other drop puts it right
                // after.
                var anim = target.Type == SetType.Animation ? target : FindParent(SetItemsSource, target);
                if (anim == null) return;
                int at = anim.Sets.Count;
                if (target.Type == SetType.Keyframe)
                {
                    at = anim.Sets.IndexOf(target);
                    if (args.DropPosition != DropPosition.Before) at++;
                }
                at = Math.Clamp(at, 0, anim.Sets.Count);
                var kf = MakeKeyframe(dragged.View, dragged.Thumbnail, dragged.Name, DefaultTransition);
                InsertWithUndo(anim.Sets, at, kf);
                anim.IsExpanded = true;
                Status($"Đã thêm \"{dragged.Name}\" vào \"{anim.Name}\" (khung {at + 1}).");
                return;
            }

            if (IsDescendantOf(target, dragged)) return;  // Ngăn vòng lặp

            ObservableCollection<SetItem> oldCollection = null;
            int oldIndex = -1;
            // Remove from the old location
            var oldParent = FindParent(SetItemsSource, dragged);
            if (oldParent != null)
            {
                oldCollection = oldParent.Sets;
                oldIndex = oldCollection.IndexOf(dragged);
                // The item is removed before the new index is worked out. Dropping later in the
                // same collection then uses the index after removal.
                oldParent.Sets.Remove(dragged);
            }
            else if (SetItemsSource.Contains(dragged))
            {
                oldCollection = SetItemsSource;
                oldIndex = oldCollection.IndexOf(dragged);
                SetItemsSource.Remove(dragged);
            }

            ObservableCollection<SetItem> newCollection;
            int newIndex;
            if (args.DropPosition == DropPosition.Inside)
            {
                target.Sets.Add(dragged);
                newCollection = target.Sets;
                newIndex = target.Sets.Count - 1;
                target.IsExpanded = true;
            }
            else
            {
                var parent = FindParent(SetItemsSource, target);
                var collection = parent?.Sets ?? SetItemsSource;
                int index = collection.IndexOf(target);
                if (args.DropPosition == DropPosition.After) index += 1;
                index = Math.Max(0, Math.Min(index, collection.Count));
                collection.Insert(index, dragged);
                newCollection = collection;
                newIndex = index;
            }

            // An item that was found in no collection is still inserted, but without an undo step.
            if (oldCollection != null)
            {
                var from = oldCollection;
                var fromIndex = oldIndex;
                Bim3dUndoService.Instance.Push($"Sets: di chuyển \"{dragged.Name}\"",
                    () =>
                    {
                        newCollection.Remove(dragged);
                        // Each index is clamped against the current count, so undo and redo still
                        // insert after other edits have shortened the collection.
                        from.Insert(Math.Max(0, Math.Min(fromIndex, from.Count)), dragged);
                    },
                    () =>
                    {
                        from.Remove(dragged);
                        newCollection.Insert(Math.Max(0, Math.Min(newIndex, newCollection.Count)), dragged);
                    });
            }
        }

        private static bool IsDescendantOf(SetItem candidate, SetItem ancestor)
        {
            foreach (var c in ancestor.Sets)
            {
                if (c == candidate) return true;
                if (IsDescendantOf(candidate, c)) return true;
            }
            return false;
        }

        private static void AddWithUndo(ObservableCollection<SetItem> owner, SetItem item)
        {
            owner.Add(item);
            // The index is remembered so redo puts the item back where it was, or at the end if
            // the collection has since become shorter.
            int index = owner.Count - 1;
            Bim3dUndoService.Instance.Push($"Sets: thêm \"{item.Name}\"",
                () => owner.Remove(item),
                () => owner.Insert(Math.Min(index, owner.Count), item));
        }

        private static void InsertWithUndo(ObservableCollection<SetItem> owner, int index, SetItem item)
        {
            // A requested index outside 0..Count is clamped, so callers may pass Count or any
            // stale value.
            index = Math.Clamp(index, 0, owner.Count);
            owner.Insert(index, item);
            Bim3dUndoService.Instance.Push($"Sets: thêm \"{item.Name}\"",
                () => owner.Remove(item),
                () => owner.Insert(Math.Min(index, owner.Count), item));
        }

        /// <summary>Undo/Redo for a committed rename.</summary>
        private static void OnSetItemRenamed(SetItem item, string oldName, string newName)
        {
            Bim3dUndoService.Instance.Push($"Sets: đổi tên \"{oldName}\" → \"{newName}\"",
                () => item.Name = oldName, () => item.Name = newName);
        }

        /// <summary>Animation/Select/Search settings stored as JSON in each row.</summary>
        private sealed class SetSettings
        {
            public bool? Loop { get; set; }
            public bool? Smooth { get; set; }
            public bool? Sync4D { get; set; }
            public bool? EnvAnim { get; set; }
            public bool? SunBy4D { get; set; }
            public List<int> GlobalIds { get; set; }
            public FindQuery Search { get; set; }
            public int? LastCount { get; set; }
        }

        private System.Windows.Media.Geometry geoFolder = (System.Windows.Media.Geometry)Application.Current.FindResource("GeoNewFolder");
        private System.Windows.Media.Geometry geoSelect = (System.Windows.Media.Geometry)Application.Current.FindResource("GeoSelectHand");
        private System.Windows.Media.Geometry geoSearch = (System.Windows.Media.Geometry)Application.Current.FindResource("GeoFind");

        private string _statusText = "";
        /// <summary>Status message shown in the panel.</summary>
        public string StatusText { get => _statusText; set => SetProperty(ref _statusText, value); }

        /// <summary>Transition time (seconds) between frames for new keyframes and for "apply to all" (0–600).</summary>
        public double DefaultTransition
        {
            get => _defaultTransition;
            // Values that are not finite fall back to 3 seconds, and the result is clamped to
            // 0–600. For example, NaN becomes 3 and 900 becomes 600.
            set => SetProperty(ref _defaultTransition, Math.Clamp(double.IsFinite(value) ? value : 3, 0, 600));
        }
        private double _defaultTransition = 3;
    }
}
