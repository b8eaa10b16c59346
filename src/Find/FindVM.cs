/*
 * Backs the search panel: it keeps the user's query (quick text, match options, a list of
 * condition view models and a scope), turns it into a FindQuery, runs it through
 * FindEngine.EvaluateAsync, and holds the FindResult for grouping, stepping and bulk actions in
 * the 3D view. FindEngine.DataChanged and panel show/hide events drive rebuilding of the scopes
 * and the property catalog, and a catalog version number decides when a rescan is needed. Any edit
 * goes through MarkQueryChanged, which marks an existing result stale instead of discarding it.
 * Bulk loads set _suppressChange so those edits do not each mark the result stale. Saving hands
 * the query or the IFC ids to SetVM.Current, and a loaded EditingSet can be written back.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using GalvoFen.Commands;
using GalvoFen.Services;
using GalvoFen.ViewModels;

namespace GalvoFen.Find
{
    /// <summary>
    /// ViewModel của panel Find/Search.
    /// Chỉ nói chuyện với mô hình qua FindEngine + BeltarixModelService.
    /// </summary>
    public class FindVM : BaseViewModel
    {
        // ──────── Điều kiện + danh mục ────────

        public ObservableCollection<FindConditionVM> Conditions { get; } = new ObservableCollection<FindConditionVM>();
        /// <summary>
        /// Raised from the Conditions CollectionChanged handler, because the getter has no
        /// notification of its own.
        /// </summary>
        public bool HasConditions => Conditions.Count > 0;

        /// <summary>
        /// Never null: the setter replaces null with an empty array, so lookups and Count checks
        /// elsewhere need no null guard.
        /// </summary>
        private IReadOnlyList<FindCategoryInfo> _categories = Array.Empty<FindCategoryInfo>();
        public IReadOnlyList<FindCategoryInfo> Categories { get => _categories; private set { _categories = value ?? Array.Empty<FindCategoryInfo>(); OnPropertyChanged(nameof(Categories)); } }
        public IReadOnlyList<FindOption<FindOperator>> Operators => FindOperators.Options;

        /// <summary>
        /// Holds the FindEngine.DataVersion the catalog was last read for. -1 means never read, so
        /// the next version comparison always asks for a rescan.
        /// </summary>
        private int _catalogVersion = -1;
        /// <summary>
        /// True only while ReplaceCatalog rebinds conditions to a new catalog. Code that reacts to
        /// category or property changes can check it during that swap.
        /// </summary>
        internal bool IsSwappingCatalog { get; private set; }

        /// <summary>
        /// Starts from the given saved condition, or from the default Item / IFC Class / Equals
        /// with an empty value. Adding to Conditions fires CollectionChanged, which reindexes,
        /// updates HasConditions and marks the query changed.
        /// </summary>
        public FindConditionVM AddCondition(FindCondition model = null)
        {
            var c = new FindConditionVM(this);
            if (model != null) c.Load(model);
            else c.Load(new FindCondition { Category = "Item", Property = "IFC Class", Operator = FindOperator.Equals, Value = "" });
            Conditions.Add(c);
            return c;
        }

        /// <summary>
        /// Removing the last condition adds a fresh default one, so the panel always shows at least
        /// one row.
        /// </summary>
        internal void RemoveCondition(FindConditionVM c)
        {
            if (c == null) return;
            Conditions.Remove(c);
            if (Conditions.Count == 0) AddCondition();
        }

        /// <summary>
        /// Keeps each condition's Index equal to its position. It runs on every collection change,
        /// so removals in the middle renumber the rows after them.
        /// </summary>
        private void Reindex() { for (int i = 0; i < Conditions.Count; i++) Conditions[i].Index = i; }

        /// <summary>
        /// Called by a condition row when its fields change, so row edits mark results stale the
        /// same way panel edits do.
        /// </summary>
        internal void OnConditionChanged() => MarkQueryChanged();

        /// <summary>Thay danh mục (đọc lại mô hình) mà không huỷ các lựa chọn đang chọn.</summary>
        private void ReplaceCatalog(List<FindCategoryInfo> fresh)
        {
            // Captures each condition's category and property names before the catalog is
            // replaced. They are needed to find the matching entries in the new list.
            var remembered = Conditions.Select(c => (c, c.CategoryName, c.PropertyName)).ToList();
            // The finally clears the flag even if a rebind throws, so conditions are not left
            // believing a swap is still under way.
            IsSwappingCatalog = true;
            try
            {
                Categories = fresh;
                foreach (var (c, cat, prop) in remembered) c.RebindCatalog(cat, prop);
            }
            finally { IsSwappingCatalog = false; }
        }

        /// <summary>Tìm (hoặc tạo tạm) một mục danh mục theo tên — dùng khi load điều kiện cũ.</summary>
        internal FindCategoryInfo ResolveCategory(string name)
        {
            // A null or empty name resolves to null rather than a placeholder.
            if (string.IsNullOrEmpty(name)) return null;
            var found = _categories.FirstOrDefault(c => c.Name == name);
            if (found != null) return found;
            // The placeholder is flagged IsMissing and has a single wildcard property "*". For
            // example, a saved condition on a group the open model lacks still loads and shows a
            // "not in current model" label.
            var fake = new FindCategoryInfo
            {
                Name = name,
                Display = name + " (không có trong mô hình hiện tại)",
                Hint = "Nhóm này có trong điều kiện đã lưu nhưng không gặp trong mô hình đang mở",
                IsMissing = true,
                Properties = new List<FindPropertyInfo> { new FindPropertyInfo { Name = "*", Display = "★ Mọi thuộc tính" } }
            };
            // Appends to a new list so the Categories setter runs and raises change notification.
            // Later calls with the same name find this placeholder, so it is not added twice.
            var list = _categories.ToList(); list.Add(fake); Categories = list;
            return fake;
        }

        // ──────── Trạng thái chung ────────

        private bool _isCatalogLoading;
        /// <summary>
        /// Re-queries command CanExecute on change, because RefreshCatalogCommand is disabled while
        /// loading.
        /// </summary>
        public bool IsCatalogLoading { get => _isCatalogLoading; private set { if (SetProperty(ref _isCatalogLoading, value)) CommandManager.InvalidateRequerySuggested(); } }

        /// <summary>
        /// Prefers the instance held by MainVM and falls back to the most recently constructed
        /// FindVM.
        /// </summary>
        public static FindVM Current => MainVM.Instance?.findVM ?? _last;
        private static FindVM _last;

        private bool _panelActive;

        public FindVM()
        {
            // Recorded first so Current can reach this instance even before MainVM holds it.
            _last = this;
            Categories = FindEngine.BuildBuiltInCatalog();
            // Every add, remove or clear renumbers rows, refreshes HasConditions and marks the
            // query changed. LoadQuery and ClearAll suppress only the last effect.
            Conditions.CollectionChanged += (_, __) => { Reindex(); OnPropertyChanged(nameof(HasConditions)); MarkQueryChanged(); };
            // The option values 0, 1 and 2 match the cases RebuildGroups switches on: IFC class,
            // level and model name.
            GroupByOptions = new List<FindOption<int>>
            {
                new FindOption<int>(0, "Loại IFC", ""),
                new FindOption<int>(1, "Tầng", ""),
                new FindOption<int>(2, "Mô hình", "")
            };

            HelpCommand = new RelayCommand(OpenHelp);
            // Search and stepping are disabled while IsBusy. The IsBusy setter re-queries
            // CanExecute so buttons re-enable when a search ends.
            FindAllCommand = new RelayCommand(async () => await FindAllAsync(AutoSelect), () => !IsBusy);
            FindNextCommand = new RelayCommand(async () => await StepAsync(+1), () => !IsBusy);
            FindPrevCommand = new RelayCommand(async () => await StepAsync(-1), () => !IsBusy);
            AddConditionCommand = new RelayCommand(() => AddCondition());
            AddFromSelectionCommand = new RelayCommand(async () => await AddConditionFromSelection());
            ClearCommand = new RelayCommand(ClearAll);
            RefreshCatalogCommand = new RelayCommand(async () => await RefreshCatalogAsync(force: true), () => !IsCatalogLoading);
            RefreshScopeSelectionCommand = new RelayCommand(RefreshScopeSelection);
            // The result actions are enabled only while the current result has at least one hit.
            SelectResultsCommand = new RelayCommand(async () => await RunOnResults(ids => SelectIdsAsync(ids, zoom: false), "Đã chọn"), () => HasHits);
            ZoomResultsCommand = new RelayCommand(async () => await RunOnResults(ids => SelectIdsAsync(ids, zoom: true), "Đã zoom tới"), () => HasHits);
            IsolateResultsCommand = new RelayCommand(async () => await IsolateResultsAsync(), () => HasHits);
            HideResultsCommand = new RelayCommand(async () => await RunOnResults(HideAsync, null), () => HasHits);
            HideOthersCommand = new RelayCommand(async () => await RunOnResults(HideOthersAsync, null), () => HasHits);
            ShowAllCommand = new RelayCommand(async () => await ShowAllAsync());
            SelectGroupCommand = new RelayCommand<FindGroupRow>(async g => await SelectGroupAsync(g));
            SaveSearchCommand = new RelayCommand(SaveAsSearchSet, () => !IsBusy);
            SaveSelectCommand = new RelayCommand(async () => await SaveAsSelectSetAsync(), () => !IsBusy);
            UpdateEditingSetCommand = new RelayCommand(UpdateEditingSet, () => EditingSet != null);
            StopEditingSetCommand = new RelayCommand(() => EditingSet = null, () => EditingSet != null);

            // Scopes are built before the first condition is added, so the query preview raised by
            // that add already sees a selected scope.
            RebuildScopes();

            AddCondition();

            // Model changes from FindEngine reach OnModelDataChanged for the life of this
            // instance.
            FindEngine.DataChanged += OnModelDataChanged;

            try
            {
                // Wiring is deferred to Background priority on the UI dispatcher. Construction
                // does not wait for it, and any failure to schedule is ignored.
                System.Windows.Application.Current?.Dispatcher.BeginInvoke(
                    new Action(FindEngine.EnsureWired), System.Windows.Threading.DispatcherPriority.Background);
            }
            catch { }
        }

        // ──────── Kết quả mới nhất ────────

        public List<int> LastResultIds => _result?.Ids?.ToList() ?? new List<int>();
        /// <summary>
        /// Counts only hits whose id PsetsDataService.IsBeltarixId rejects, and is 0 when there is
        /// no result. Set saves use this as the cached hit count.
        /// </summary>
        private int IfcResultCount => _result?.Hits.Count(h => !GalvoFen.Services.PsetsDataService.IsBeltarixId(h.Id)) ?? 0;

        // ──────── Panel lifecycle ────────

        public void OnPanelShown()
        {
            // Lets OnModelDataChanged know it may rescan the catalog right away instead of waiting
            // for the next show.
            _panelActive = true;
            FindEngine.EnsureWired();
            _ = BeltarixModelService.Instance.EnsureFreshAsync();
            // Scopes are rebuilt on every show because loaded models may have changed while the
            // panel was hidden.
            RebuildScopes();
            // Danh mục là của mô hình hiện tại: cấu hình sẵn rồi mà mở về đúng mô hình đó thì thôi không kéo lại.
            if (_catalogVersion != FindEngine.DataVersion || _categories.Count <= 3) _ = RefreshCatalogAsync(force: false);
        }

        /// <summary>
        /// While hidden, model changes only mark results stale. The catalog is checked again on the
        /// next show.
        /// </summary>
        public void OnPanelHidden() => _panelActive = false;

        /// <summary>
        /// Đọc lại danh mục thuộc tính từ mô hình đang nạp (quét toàn bộ cấu kiện). Là async: việc quét
        /// chạy ngoài luồng UI, rồi mới đổ kết quả lên.
        /// </summary>
        public async Task RefreshCatalogAsync(bool force)
        {
            // A scan already running wins, so a second request is dropped rather than queued.
            if (IsCatalogLoading) return;
            // Without force, the rescan is skipped when the catalog matches the current data
            // version and has more than three entries. Three or fewer is treated as not yet read
            // from a model.
            if (!force && _catalogVersion == FindEngine.DataVersion && _categories.Count > 3) return;

            IsCatalogLoading = true;
            // The version is captured before the scan. If data changes during the scan, the stored
            // version is older than the new one and the next check rescans.
            int version = FindEngine.DataVersion;
            try
            {
                // The scan runs on a pool thread. The await returns here before ReplaceCatalog
                // touches bound collections.
                var fresh = await Task.Run(FindEngine.BuildCatalog);
                ReplaceCatalog(fresh);
                _catalogVersion = version;
                // Entries past the first three are reported as model groups. For example, 10
                // entries report 7, and fewer than three never goes below 0.
                int modelLike = Math.Max(0, fresh.Count - 3);
                // Only a forced refresh writes a success message. An automatic one keeps the
                // current status text.
                StatusText = force
                    ? (FindEngine.HasModelData || FindEngine.HasGalvoFenData ? $"Đã đọc lại danh mục: {modelLike:N0} nhóm thuộc tính." : "Chưa có mô hình nào trong dự án.")
                    : StatusText;
            }
            catch (Exception ex) { StatusText = "Không đọc được danh mục thuộc tính: " + ex.Message; }
            finally { IsCatalogLoading = false; }
        }

        /// <summary>
        /// Runs whenever FindEngine raises DataChanged. The old result is kept but flagged stale
        /// rather than cleared.
        /// </summary>
        private void OnModelDataChanged()
        {
            RebuildScopes();
            // Mô hình vừa đổi: danh mục và kết quả cũ có thể đã lệch.
            if (HasResult) { IsResultStale = true; StatusText = "Mô hình vừa thay đổi, bấm Tìm để cập nhật kết quả."; }
            // A hidden panel skips the rescan. OnPanelShown will see the version mismatch later.
            if (_panelActive) _ = RefreshCatalogAsync(force: false);
        }

        // ──────── Ô tìm nhanh + tuỳ chọn ────────

        public string QuickText { get => _quickText; set { if (SetProperty(ref _quickText, value ?? "")) MarkQueryChanged(); } }
        private string _quickText = "";

        public bool MatchCase { get => _matchCase; set { if (SetProperty(ref _matchCase, value)) MarkQueryChanged(); } }
        private bool _matchCase;

        public bool IgnoreDiacritics { get => _ignoreDiacritics; set { if (SetProperty(ref _ignoreDiacritics, value)) MarkQueryChanged(); } }
        /// <summary>
        /// Diacritic-insensitive matching is on by default.
        /// </summary>
        private bool _ignoreDiacritics = true;

        /// <summary>
        /// AutoSelect and ShowOptions do not call MarkQueryChanged, because neither is part of the
        /// built query.
        /// </summary>
        public bool AutoSelect { get => _autoSelect; set => SetProperty(ref _autoSelect, value); }
        private bool _autoSelect = true;

        public bool ShowOptions { get => _showOptions; set => SetProperty(ref _showOptions, value); }
        private bool _showOptions;

        // ──────── Phạm vi ────────

        public ObservableCollection<FindScopeOption> Scopes { get; } = new ObservableCollection<FindScopeOption>();

        /// <summary>
        /// A null arriving during a rebuild is ignored so the earlier choice survives. Switching to
        /// the selection scope captures the current 3D selection, except during a rebuild where the
        /// ids are restored instead.
        /// </summary>
        public FindScopeOption SelectedScope { get => _selectedScope; set { if (value == null && _rebuildingScopes) return; if (_selectedScope == value) return; _selectedScope = value; if (value?.Kind == FindScopeKind.Ids && !_rebuildingScopes) CaptureSelectionScope(value); OnPropertyChanged(); OnPropertyChanged(nameof(IsSelectionScope)); MarkQueryChanged(); } }
        private FindScopeOption _selectedScope;
        public bool IsSelectionScope => _selectedScope?.Kind == FindScopeKind.Ids;
        /// <summary>
        /// Set while scopes are rebuilt or restored. It stops SelectedScope from dropping to null
        /// or recapturing the selection.
        /// </summary>
        private bool _rebuildingScopes;

        private void RebuildScopes()
        {
            // The previous kind, model id and id list are saved so the same choice can be restored
            // in the freshly built list.
            var prevKind = _selectedScope?.Kind ?? FindScopeKind.AllModels;
            var keepModel = _selectedScope?.ModelId;
            var keepIds = _selectedScope?.Ids;

            _rebuildingScopes = true;
            try
            {
                Scopes.Clear();
                Scopes.Add(new FindScopeOption(FindScopeKind.AllModels, null, "Tất cả mô hình"));
                try
                {
                    // Each loaded model becomes a scope, labelled with FindEngine's model name or
                    // the service's label when that name is empty. Any error from the service
                    // leaves just the fixed entries.
                    foreach (var (id, label) in PsetsDataService.Instance.GetLoadedModels())
                    {
                        string name = FindEngine.GetModelName(id);
                        Scopes.Add(new FindScopeOption(FindScopeKind.Model, id, "Mô hình: " + (string.IsNullOrEmpty(name) ? label : name)));
                    }
                }
                catch { }
                // The extra scope with the fixed model id "__galvofen__" appears only while
                // FindEngine reports that data.
                if (FindEngine.HasGalvoFenData)
                    Scopes.Add(new FindScopeOption(FindScopeKind.Model, "__galvofen__", "Đối tượng GalvoFen"));
                var sel = new FindScopeOption(FindScopeKind.Ids, null, "Trong lựa chọn hiện tại");
                // Kept ids are restored only when the selection scope was active before, so a
                // rebuild does not recapture the 3D selection.
                if (prevKind == FindScopeKind.Ids && keepIds != null) sel.SetIds(keepIds);
                Scopes.Add(sel);

                // A model scope whose model is no longer loaded falls back to the first entry,
                // "all models".
                _selectedScope = prevKind switch
                {
                    FindScopeKind.Model => Scopes.FirstOrDefault(s => s.Kind == FindScopeKind.Model && s.ModelId == keepModel) ?? Scopes[0],
                    FindScopeKind.Ids => sel,
                    _ => Scopes[0]
                };
            }
            finally { _rebuildingScopes = false; }
            // The field was set directly to bypass the setter, so both notifications are raised by
            // hand.
            OnPropertyChanged(nameof(SelectedScope)); OnPropertyChanged(nameof(IsSelectionScope));
        }

        private void CaptureSelectionScope(FindScopeOption opt)
        {
            var mw = MainWindow.Instance;
            // No main window or no selection gives an empty list, and the status then tells the
            // user how to pick elements.
            var ids = mw?.GetCurrentSelectionGlobalIds() ?? new List<int>();
            opt.SetIds(ids.Distinct().ToList());
            StatusText = ids.Count == 0
                ? "Chưa chọn cấu kiện nào trong 3D. Chọn (Ctrl+click chọn nhiều) rồi bấm ↻ cạnh ô Phạm vi."
                : $"Phạm vi: {opt.Ids.Count:N0} cấu kiện đang chọn.";
            // Not awaited. Ids from the second model service are merged in when they arrive.
            _ = AddBeltarixSelectionAsync(opt);
        }

        private async Task AddBeltarixSelectionAsync(FindScopeOption opt)
        {
            List<int> beltarix;
            // Any failure leaves the scope with only the main window's ids.
            try { beltarix = await BeltarixModelService.Instance.SelectedGlobalIdsAsync(); }
            catch { return; }
            if (beltarix.Count == 0) return;
            // Skips the merge if the user switched scope while the call was pending, or if the
            // scope has no id list.
            if (opt != _selectedScope || opt.Ids == null) return;
            // Appends and removes duplicates. For example, [1, 2, 3] plus [3, 9] becomes [1, 2, 3,
            // 9].
            opt.SetIds(opt.Ids.Concat(beltarix).Distinct().ToList());
            StatusText = $"Phạm vi: {opt.Ids.Count:N0} cấu kiện đang chọn.";
            MarkQueryChanged();
        }

        private void RefreshScopeSelection()
        {
            // Only the selection scope has anything to refresh.
            if (_selectedScope?.Kind != FindScopeKind.Ids) return;
            CaptureSelectionScope(_selectedScope);
            MarkQueryChanged();
        }

        // ──────── Query hiện tại ────────

        public FindQuery BuildQuery()
        {
            // Whitespace-only quick text becomes null, and other text is trimmed.
            var q = new FindQuery
            {
                QuickText = string.IsNullOrWhiteSpace(QuickText) ? null : QuickText.Trim(),
                MatchCase = MatchCase,
                IgnoreDiacritics = IgnoreDiacritics
            };
            // Every condition row is converted, disabled or incomplete ones included. Deciding
            // which ones count is left to the query model.
            foreach (var c in Conditions) q.Conditions.Add(c.ToModel());

            // The all-models scope, or no scope, leaves the query's default scope fields
            // untouched.
            var scope = _selectedScope;
            if (scope != null)
            {
                switch (scope.Kind)
                {
                    case FindScopeKind.Model:
                        q.Scope = FindScopeKind.Model;
                        q.ScopeModelId = scope.ModelId;
                        q.ScopeLabel = FindEngine.GetModelName(scope.ModelId);
                        break;
                    case FindScopeKind.Ids:
                        q.Scope = FindScopeKind.Ids;
                        // The ids are copied, so a later recapture of the scope cannot change a
                        // query already built. A scope with no ids gives an empty list.
                        q.ScopeIds = new List<int>(scope.Ids ?? new List<int>());
                        q.ScopeLabel = $"{q.ScopeIds.Count:N0} cấu kiện đã chọn";
                        break;
                }
            }
            return q;
        }

        /// <summary>
        /// Nạp lại điều kiện đã lưu vào panel. <paramref name="editingSet"/> khác null = đang sửa đúng
        /// Search đó: mọi thay đổi được đẩy ngược về Set khi bấm Cập nhật.
        /// </summary>
        public void LoadQuery(FindQuery q, GalvoFen.Sets.SetItem editingSet = null)
        {
            // Null loads an empty query, which resets the panel to one default condition and the
            // all-models scope.
            if (q == null) q = new FindQuery();
            // Suppresses stale-marking while many fields change at once. The result is cleared
            // after the load anyway.
            _suppressChange = true;
            try
            {
                QuickText = q.QuickText ?? "";
                MatchCase = q.MatchCase;
                IgnoreDiacritics = q.IgnoreDiacritics;
                Conditions.Clear();
                foreach (var c in q.Conditions) AddCondition(c);
                // A query with no conditions still leaves one default row.
                if (Conditions.Count == 0) AddCondition();

                RebuildScopes();
                var scope = Scopes[0];
                if (q.Scope == FindScopeKind.Model)
                    scope = Scopes.FirstOrDefault(s => s.Kind == FindScopeKind.Model && s.ModelId == q.ScopeModelId) ?? Scopes[0];
                else if (q.Scope == FindScopeKind.Ids)
                {
                    // RebuildScopes always appends a selection scope, so this lookup has a match.
                    // The saved ids replace whatever it held.
                    scope = Scopes.First(s => s.Kind == FindScopeKind.Ids);
                    scope.SetIds(q.ScopeIds ?? new List<int>());
                }
                // With the flag set, selecting the Ids scope does not overwrite the saved ids with
                // the live 3D selection. The setter may return early if the same scope is already
                // selected, which is why notifications are raised explicitly afterwards.
                _rebuildingScopes = true;
                try { SelectedScope = scope; } finally { _rebuildingScopes = false; }
                OnPropertyChanged(nameof(SelectedScope)); OnPropertyChanged(nameof(IsSelectionScope));
            }
            finally { _suppressChange = false; }
            // Set after the load, so the button state and the message refer to the set being
            // edited.
            EditingSet = editingSet;
            ClearResult();
            StatusText = editingSet != null
                ? "Đang sửa Search \"" + editingSet.Name + "\": sửa điều kiện, bấm Tìm để thử, rồi \"Lưu vào Set\"."
                : "Đã nạp điều kiện.";
        }

        /// <summary>Có kết quả cũ thì đánh dấu lỗi thời (để người dùng biết bấm Tìm lại).</summary>
        private bool _suppressChange;
        /// <summary>
        /// A result becomes stale only once, so IsResultStale notifies a single time. The preview
        /// is refreshed on every change.
        /// </summary>
        private void MarkQueryChanged()
        {
            if (_suppressChange) return;
            if (HasResult && !IsResultStale) IsResultStale = true;
            OnPropertyChanged(nameof(QueryPreview));
        }

        /// <summary>
        /// Rebuilds the query on every read, and any exception there shows as an empty preview
        /// instead of breaking the binding.
        /// </summary>
        public string QueryPreview { get { try { return BuildQuery().Describe(); } catch { return ""; } } }

        // ──────── Đang sửa một Search trong Set ────────

        /// <summary>Search đang được nạp lại vào panel (null = đang lập điều kiện mới).</summary>
        public GalvoFen.Sets.SetItem EditingSet
        {
            get => _editingSet;
            set
            {
                // When the value changes, the flag and label are re-raised and CanExecute is
                // re-queried, because the update and stop-editing commands depend on it.
                if (SetProperty(ref _editingSet, value))
                {
                    OnPropertyChanged(nameof(IsEditingSet));
                    OnPropertyChanged(nameof(EditingSetText));
                    CommandManager.InvalidateRequerySuggested();
                }
            }
        }
        private GalvoFen.Sets.SetItem _editingSet;
        public bool IsEditingSet => _editingSet != null;
        public string EditingSetText => _editingSet != null ? "Đang sửa Search: " + _editingSet.Name : "";

        /// <summary>
        /// Writes the panel's query back into the set being edited. An empty query is refused with
        /// a message, and nothing happens without a set view model.
        /// </summary>
        private void UpdateEditingSet()
        {
            var set = EditingSet;
            if (set == null) return;
            var q = BuildQuery();
            if (q.IsEmpty)
            {
                StatusText = "Chưa có điều kiện nào, không lưu được vào Search.";
                return;
            }
            var vm = GalvoFen.Sets.SetVM.Current;
            if (vm == null) return;
            // The IFC hit count is passed only for a fresh result. A stale or missing result
            // passes null.
            vm.UpdateSearchSet(set, q, (HasResult && !IsResultStale) ? (int?)IfcResultCount : null);
            StatusText = "Đã lưu điều kiện vào Search \"" + set.Name +
                         "\". TimeLiner/Clash đang dùng Set này sẽ tự lấy theo điều kiện mới.";
            // Editing ends after a successful write, so later edits in the panel do not go to that
            // set.
            EditingSet = null;
        }

        // ──────── Kết quả + điều hướng ────────

        private FindResult _result;

        private bool _isBusy;
        /// <summary>
        /// Commands gated on IsBusy re-evaluate whenever it flips.
        /// </summary>
        public bool IsBusy { get => _isBusy; private set { if (SetProperty(ref _isBusy, value)) CommandManager.InvalidateRequerySuggested(); } }

        public bool HasResult => _result != null;
        /// <summary>
        /// False when there is no result as well as when there are no hits.
        /// </summary>
        public bool HasHits => _result?.Hits.Count > 0;
        public int ResultCount => _result?.Hits.Count ?? 0;

        private bool _isResultStale;
        /// <summary>
        /// The subtitle shows the stale warning, so it is re-raised with the flag.
        /// </summary>
        public bool IsResultStale { get => _isResultStale; private set { if (SetProperty(ref _isResultStale, value)) OnPropertyChanged(nameof(ResultSubtitle)); } }

        public string ResultTitle
        {
            get
            {
                // The checks run in order: no result, no model, error, then the hit count.
                if (_result == null) return "";
                if (_result.NoModel) return "Chưa có mô hình";
                if (_result.Error != null) return "Chưa tìm được";
                return _result.Hits.Count == 0
                    ? "Không tìm thấy cấu kiện nào"
                    : $"{_result.Hits.Count:N0} cấu kiện";
            }
        }

        public string ResultSubtitle
        {
            get
            {
                if (_result == null) return "";
                // The stale warning overrides error and timing text.
                if (IsResultStale) return "⚠ Điều kiện hoặc mô hình đã đổi, bấm Tìm để cập nhật";
                if (_result.NoModel) return "Append / mở dự án có mô hình IFC rồi tìm lại.";
                if (_result.Error != null) return _result.Error;
                return $"Đã quét {_result.Scanned:N0} cấu kiện trong {_result.ElapsedMs:N0} ms";
            }
        }

        /// <summary>
        /// Before any step it shows just the total. After stepping it shows position and total, for
        /// example "3 / 12".
        /// </summary>
        public string NavText => HasHits
            ? (_navIndex < 0 ? $"{ResultCount:N0}" : $"{_navIndex + 1:N0} / {ResultCount:N0}")
            : "";

        public IReadOnlyList<FindOption<int>> GroupByOptions { get; }
        /// <summary>
        /// Changing the grouping regroups the current result without searching again.
        /// </summary>
        public int GroupBy { get => _groupBy; set { if (SetProperty(ref _groupBy, value)) RebuildGroups(); } }
        private int _groupBy;

        /// <summary>
        /// Resets the navigation position as well, so the next step starts from an end again.
        /// </summary>
        private void ClearResult()
        {
            _result = null;
            _navIndex = -1;
            ResultGroups.Clear();
            IsResultStale = false;
            RaiseResultChanged();
        }

        private void RaiseResultChanged()
        {
            OnPropertyChanged(nameof(HasResult)); OnPropertyChanged(nameof(HasHits)); OnPropertyChanged(nameof(ResultCount));
            OnPropertyChanged(nameof(ResultTitle)); OnPropertyChanged(nameof(ResultSubtitle)); OnPropertyChanged(nameof(NavText));
            CommandManager.InvalidateRequerySuggested();
        }

        private void RebuildGroups()
        {
            ResultGroups.Clear();
            if (_result == null || _result.Hits.Count == 0) return;
            // Values 1 and 2 group by level and model name. Any other value groups by IFC class.
            Func<FindHit, string> key = _groupBy switch
            {
                1 => h => h.Level,
                2 => h => h.ModelName,
                _ => h => h.IfcClass
            };
            int total = _result.Hits.Count;
            // Null keys join the empty-key group. Groups are ordered by size, largest first, and
            // ties are ordered by key using NaturalComparer.
            foreach (var g in _result.Hits.GroupBy(h => key(h) ?? "")
                                          .Select(g => new { Key = g.Key, Ids = g.Select(h => h.Id).ToList() })
                                          .OrderByDescending(g => g.Ids.Count).ThenBy(g => g.Key, NaturalComparer.Instance)
                                          .ToList())
            {
                // The empty key is shown as "unknown", and only IFC-class grouping has its display
                // text passed through StripIfc.
                string display = string.IsNullOrEmpty(g.Key) ? "(không rõ)" : g.Key;
                if (_groupBy == 0) display = FindEngine.StripIfc(display);
                ResultGroups.Add(new FindGroupRow(g.Key, display, g.Ids, total));
            }
        }

        // ──────── Hành động: tìm ────────

        public async Task<FindResult> FindAllAsync(bool selectAll)
        {
            // A search already running returns the current result instead of starting another.
            if (IsBusy) return _result;
            var q = BuildQuery();
            if (q.IsEmpty)
            {
                // The message distinguishes enabled but incomplete conditions from nothing entered
                // at all.
                StatusText = Conditions.Any(c => c.IsEnabled && !c.IsComplete)
                    ? "Điều kiện chưa đủ: chọn Nhóm, Thuộc tính và nhập Giá trị (hoặc gõ vào ô Tìm nhanh)."
                    : "Gõ từ khoá vào ô Tìm nhanh hoặc thêm điều kiện rồi bấm Tìm.";
                return null;
            }
            IsBusy = true;
            StatusText = "Đang tìm...";
            try
            {
                // Searches from the panel always include GalvoFen objects, and the second model
                // service is refreshed first so its data is current.
                q.IncludeGalvoFen = true;
                // The service is brought up to date before evaluation, so its objects are matched
                // on current data.
                await BeltarixModelService.Instance.EnsureFreshAsync();
                var res = await FindEngine.EvaluateAsync(q);
                _result = res;
                // A new result restarts navigation and clears the stale flag before groups and
                // bindings are rebuilt.
                _navIndex = -1;
                IsResultStale = false;
                RebuildGroups();
                RaiseResultChanged();

                if (res.NoModel) StatusText = "Dự án chưa có mô hình nào.";
                else if (res.Error != null) StatusText = res.Error;
                else if (res.Hits.Count == 0) StatusText = "Không tìm thấy cấu kiện nào khớp điều kiện.";
                else StatusText = $"Tìm thấy {res.Hits.Count:N0} cấu kiện. Bấm ▶ (F3) để đi lần lượt từng cấu kiện.";

                // Auto-selection is skipped when there was no model or an error. An empty hit list
                // still runs it, which clears the 3D selection.
                if (selectAll && res.Error == null && !res.NoModel)
                    await SelectIdsAsync(res.Ids, zoom: false);

                return res;
            }
            catch (Exception ex) { StatusText = "Lỗi khi tìm: " + ex.Message; return null; }
            finally { IsBusy = false; }
        }

        /// <summary>Đi tới cấu kiện kế tiếp (dir=+1) / trước đó (dir=-1) trong danh sách kết quả.</summary>
        private async Task StepAsync(int dir)
        {
            // With no result or a stale one, it searches again first without auto-select, and a
            // failed or empty query aborts the step.
            if (_result == null || IsResultStale)
            {
                var fresh = await FindAllAsync(false);
                if (fresh == null) return;
            }
            if (_result == null || _result.Hits.Count == 0) return;

            int n = _result.Hits.Count;
            // The first step goes to the first hit going forward or the last going back. Later
            // steps wrap: with 5 hits at index 0, -1 gives ((0 - 1) % 5 + 5) % 5 = 4.
            if (_navIndex < 0) _navIndex = dir > 0 ? 0 : n - 1;
            else _navIndex = ((_navIndex + dir) % n + n) % n;
            OnPropertyChanged(nameof(NavText));
            var hit = _result.Hits[_navIndex];

            var mw = MainWindow.Instance;
            if (mw == null) return;
            try
            {
                var one = new List<int> { hit.Id };
                // Ids accepted by IsBeltarixId go through SelectIdsAsync. Other ids clear that
                // service's selection, then get selected, highlighted, zoomed and shown in
                // properties.
                if (PsetsDataService.IsBeltarixId(hit.Id))
                {
                    await SelectIdsAsync(one, zoom: true);
                }
                else
                {
                    await BeltarixModelService.Instance.ClearSelectionAsync();
                    mw.SetSelectedElementsFromGlobalIds(one);
                    GalvoFen.ViewModels.MainVM.Instance?.browserVM?.SetSelectedElements(one);
                    await mw.SendIdsToViewerPublic("highlightIds", one);
                    await mw.ZoomToGlobalIdsPublic(one);
                    await mw.ShowElementPropertiesPublic(hit.Id);
                }
                StatusText = $"{_navIndex + 1:N0}/{n:N0}: {FindEngine.StripIfc(hit.IfcClass)} · {hit.Level} · {hit.ModelName}";
            }
            catch { }
        }

        /// <summary>
        /// Works on a copy of the result ids. A null verb means the action sets no status of its
        /// own.
        /// </summary>
        private async Task RunOnResults(Func<List<int>, Task> action, string verb)
        {
            if (_result == null || _result.Hits.Count == 0) return;
            try
            {
                var ids = _result.Ids.ToList();
                await action(ids);
                if (verb != null) StatusText = $"{verb} {ids.Count:N0} cấu kiện.";
            }
            catch { }
        }

        /// <summary>Chọn 3D + cây duyệt + highlight.</summary>
        internal static async Task SelectIdsAsync(List<int> ids, bool zoom)
        {
            // Without a main window nothing happens, not even clearing selections.
            var mw = MainWindow.Instance;
            if (mw == null) return;
            ids ??= new List<int>();
            var beltarix = ids.Where(PsetsDataService.IsBeltarixId).ToList();
            // When no id is accepted by IsBeltarixId, the input list is reused as is rather than
            // filtered into a new one.
            var ifc = beltarix.Count == 0 ? ids : ids.Where(id => !PsetsDataService.IsBeltarixId(id)).ToList();
            var beltarixSvc = BeltarixModelService.Instance;
            // The second service's selection is always cleared first, so only the current ids end
            // up selected there.
            await beltarixSvc.ClearSelectionAsync();
            mw.SetSelectedElementsFromGlobalIds(ifc);
            GalvoFen.ViewModels.MainVM.Instance?.browserVM?.SetSelectedElements(ifc);
            if (ifc.Count == 0)
            {
                // An empty highlight list is sent so an earlier highlight is cleared.
                await mw.SendToViewerPublic("highlightIds", new { ids = Array.Empty<int>() });
            }
            else
            {
                await mw.SendIdsToViewerPublic("highlightIds", ifc);
            }
            if (beltarix.Count > 0)
            {
                // Ids with no key from KeyOf are dropped before selecting.
                var keys = beltarix.Select(beltarixSvc.KeyOf).Where(k => k != null).Select(k => k).ToList();
                await beltarixSvc.SelectKeysAsync(keys);
                // Zoom goes to that service only when there are no IFC ids. Otherwise the IFC zoom
                // below covers the view.
                if (zoom && ifc.Count == 0) await beltarixSvc.ZoomAsync();
            }
            if (zoom && ifc.Count > 0) await mw.ZoomToGlobalIdsPublic(ifc);
        }

        private async Task IsolateResultsAsync()
        {
            if (_result == null || _result.Hits.Count == 0) return;
            // Only ids rejected by IsBeltarixId are isolated.
            var ifc = _result.Ids.Where(id => !PsetsDataService.IsBeltarixId(id)).ToList();
            // Isolation and static sets take only IFC ids; a result with only GalvoFen objects
            // reports this and does nothing.
            if (ifc.Count == 0) { StatusText = "Cô lập chỉ dùng cho cấu kiện IFC."; return; }

            try
            {
                await IsolateAsync(ifc);
                StatusText = $"Đã cô lập {ifc.Count:N0} cấu kiện.";
            }
            catch { }
        }

        private static async Task IsolateAsync(List<int> ids)
        {
            var mw = MainWindow.Instance;
            if (mw == null) return;
            // Selects the ids before isolating, so the selection matches what stays visible.
            mw.SetSelectedElementsFromGlobalIds(ids);
            await mw.IsolateGlobalIdsPublic(ids);
        }

        private static async Task HideAsync(List<int> ids)
        {
            var mw = MainWindow.Instance;
            if (mw == null) return;
            // The text passed along with the ids includes the count.
            await mw.HideGlobalIdsPublic(ids, $"Find: ẩn {ids.Count:N0} cấu kiện");
        }

        private static async Task HideOthersAsync(List<int> ids)
        {
            var mw = MainWindow.Instance;
            if (mw == null) return;
            await mw.HideAllExceptPublic(ids, "Find: chỉ hiện kết quả tìm");
        }

        private async Task ShowAllAsync()
        {
            var mw = MainWindow.Instance;
            if (mw == null) return;
            // Any viewer failure is swallowed and leaves the status unchanged.
            try { await mw.ShowAllAndResetColorsPublic(); StatusText = "Đã hiện tất cả cấu kiện và đặt lại màu."; }
            catch { }
        }

        private async Task SelectGroupAsync(FindGroupRow g)
        {
            // A null group or one with no ids does nothing.
            if (g == null || g.Ids.Count == 0) return;
            try
            {
                // Passes a copy of the group's ids and always zooms.
                await SelectIdsAsync(g.Ids.ToList(), zoom: true);
                StatusText = $"Đã chọn nhóm \"{g.Display}\": {g.Count:N0} cấu kiện.";
            }
            catch { }
        }

        // ──────── Hành động: lưu ────────

        private void SaveAsSearchSet()
        {
            var q = BuildQuery();
            if (q.IsEmpty) { StatusText = "Chưa có điều kiện nào để lưu. Nhập Tìm nhanh hoặc thêm điều kiện trước."; return; }
            var vm = GalvoFen.Sets.SetVM.Current;
            if (vm == null) return;
            // The hit count is cached only for a fresh result with no error. Otherwise null is
            // passed.
            int? cached = (HasResult && !IsResultStale && _result?.Error == null) ? IfcResultCount : (int?)null;
            // The name comes from the query itself. A null return from the set view model stops
            // here without a message.
            var set = vm.SaveSearchQuery(q, q.SuggestName(), cached);
            if (set == null) return;
            // Shows the set panel so the new dynamic search is visible.
            MainWindow.Instance?.ShowDockPanelPublic("set");
            StatusText = $"Đã lưu Search \"{set.Name}\" (động) vào panel Set (F2 để đổi tên).";
        }

        private async Task SaveAsSelectSetAsync()
        {
            if (_result == null || IsResultStale)
            {
                // Saving needs current ids, so a missing or stale result is searched again,
                // auto-selecting when AutoSelect is on.
                if (await FindAllAsync(AutoSelect) == null) return;
            }

            // Only ids rejected by IsBeltarixId can go into a static selection set.
            var ids = _result?.Ids.Where(id => !PsetsDataService.IsBeltarixId(id)).ToList() ?? new List<int>();
            if (_result == null || ids.Count == 0)
            {
                // Tells apart a result whose hits were all filtered out from one with no hits at
                // all.
                StatusText = _result != null && _result.Hits.Count > 0
                    ? "Set chỉ lưu cấu kiện IFC, kết quả này chỉ có đối tượng GalvoFen."
                    : "Không có cấu kiện nào để lưu thành Select.";
                return;
            }

            var vm = GalvoFen.Sets.SetVM.Current;
            if (vm == null) return;
            // The query is built again only to suggest a name. The stored set holds the fixed id
            // list.
            var set = vm.SaveSelectionIds(ids, BuildQuery().SuggestName());
            if (set == null) return;
            MainWindow.Instance?.ShowDockPanelPublic("set");
            StatusText = $"Đã lưu Select \"{set.Name}\" ({ids.Count:N0} cấu kiện, tĩnh) vào panel Set.";
        }

        /// <summary>Thêm điều kiện Loại IFC theo cấu kiện đang chọn trong 3D.</summary>
        private async Task AddConditionFromSelection()
        {
            // The main window's selection is used first. The second service is asked only when
            // that is empty, and its errors are ignored.
            var ids = MainWindow.Instance?.GetCurrentSelectionGlobalIds() ?? new List<int>();
            if (ids.Count == 0)
            {
                try { ids = await BeltarixModelService.Instance.SelectedGlobalIdsAsync(); } catch { }
            }
            if (ids.Count == 0)
            {
                StatusText = "Chưa chọn cấu kiện nào trong 3D. Click chọn 1 cấu kiện mẫu rồi bấm lại.";
                return;
            }

            // Only the first selected element is described, so a multi-selection adds one
            // condition based on its first id.
            var info = FindEngine.DescribeElement(ids[0]);
            if (info == null) { StatusText = "Không đọc được thông tin cấu kiện đang chọn."; return; }

            // The first incomplete row is filled in place of appending, so the blank default row
            // gets used.
            var blank = Conditions.FirstOrDefault(c => !c.IsComplete);
            var model = new FindCondition { Category = "Item", Property = "IFC Class", Operator = FindOperator.Equals, Value = info.IfcClass };
            if (blank != null) blank.Load(model);
            else AddCondition(model);
            StatusText = $"Đã thêm điều kiện Loại IFC = {info.IfcClass} (từ cấu kiện đang chọn, tầng {info.Level}).";
        }

        private void ClearAll()
        {
            // Suppressed so clearing does not mark the result stale. The result is cleared anyway
            // below.
            _suppressChange = true;
            try
            {
                QuickText = "";
                Conditions.Clear();
                AddCondition();
            }
            finally { _suppressChange = false; }
            EditingSet = null;
            ClearResult();
            // Raised explicitly because suppression blocked the preview update during the clear.
            OnPropertyChanged(nameof(QueryPreview));
            StatusText = "Đã xoá điều kiện.";
        }

        private static void OpenHelp()
        {
            // The help address opens through the shell. A failure to start it is ignored.
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(HelpURL.HelpSearch) { UseShellExecute = true }); }
            catch { }
        }

        /// <summary>Đóng dự án: không giữ lại kết quả tìm cũ hay phạm vi của mô hình đã đóng.</summary>
        public void Reset()
        {
            EditingSet = null;
            ClearResult();
            RebuildScopes();
            // -1 forces the next non-forced refresh to rescan once a project is open again.
            _catalogVersion = -1;
            // Goes through ReplaceCatalog, so existing conditions keep their category and property
            // names against the built-in catalog.
            ReplaceCatalog(FindEngine.BuildBuiltInCatalog());
            StatusText = "";
        }

        // ──────── Commands / text lặt vặt ────────

        public ICommand HelpCommand { get; }
        public ICommand FindAllCommand { get; }
        public ICommand FindNextCommand { get; }
        public ICommand FindPrevCommand { get; }
        public ICommand AddConditionCommand { get; }
        public ICommand AddFromSelectionCommand { get; }
        public ICommand ClearCommand { get; }
        public ICommand RefreshCatalogCommand { get; }
        public ICommand RefreshScopeSelectionCommand { get; }
        public ICommand SelectResultsCommand { get; }
        public ICommand ZoomResultsCommand { get; }
        public ICommand IsolateResultsCommand { get; }
        public ICommand HideResultsCommand { get; }
        public ICommand HideOthersCommand { get; }
        public ICommand ShowAllCommand { get; }
        public ICommand SelectGroupCommand { get; }
        public ICommand SaveSearchCommand { get; }
        public ICommand SaveSelectCommand { get; }
        public ICommand UpdateEditingSetCommand { get; }
        public ICommand StopEditingSetCommand { get; }

        /// <summary>
        /// Null is stored as an empty string.
        /// </summary>
        public string StatusText { get => _statusText; set => SetProperty(ref _statusText, value ?? ""); }
        private string _statusText = "";

        public ObservableCollection<FindGroupRow> ResultGroups { get; } = new ObservableCollection<FindGroupRow>();
        /// <summary>
        /// -1 means no hit has been stepped to since the last search or clear.
        /// </summary>
        private int _navIndex = -1;
    }
}
