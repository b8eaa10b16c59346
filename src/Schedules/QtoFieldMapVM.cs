/*
 * Lets the user choose which model parameter names feed each Qto_* quantity field, either for one
 * category or for all categories ("*"), and previews how many sampled elements each field would
 * resolve on before the edited map is saved. LoadAsync reads and deduplicates the user map
 * entries, builds per-category element samples on a worker thread, fills Categories, then selects
 * the initial field and category; that selection starts RefreshAsync. RefreshAsync computes
 * statistics off the UI thread and ApplyResult pushes them into the Fields rows, the Parameters
 * list and the Chain. The edit commands change the name lists shared through _entries and
 * _entryByKey, then OnEdited flags the change and re-runs the preview, and Save writes _entries
 * out.
 */
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Text;
using System.Windows.Data;
using GalvoFen.Commands;
using GalvoFen.Services;
using GalvoFen.ViewModels;

namespace GalvoFen.Schedules;

/// <summary>
/// Ánh xạ biến Qto_* → tên thông số trong mô hình theo từng loại cấu kiện (Category) hoặc cho mọi loại (*).
/// Tên người dùng gán được ghi vào bảng ánh xạ khi bấm Lưu; danh sách thử gồm tên người dùng gán rồi đến
/// tên mặc định (<see cref="QtoCommonFields.GetCandidateChain"/>). Xem trước số cấu kiện khớp trên mẫu lấy đều.
/// </summary>
public class QtoFieldMapVM : BaseViewModel
{
    /// <summary>
    /// Upper bound on elements sampled per category in BuildSamples; a category with 1000 elements
    /// is read with a stride of 2.5, one with 300 is read whole.
    /// </summary>
    public const int SampleSize = 400;

    /// <summary>
    /// Category requested by the caller; LoadAsync selects the item with the same normalized key,
    /// otherwise the first item, which is the "*" scope.
    /// </summary>
    private readonly string? _initialCategory;
    /// <summary>
    /// Holds the same entry objects as _entryByKey; the list keeps order for saving and category
    /// building, the dictionary serves lookups by normalized key, and both are always updated
    /// together.
    /// </summary>
    private readonly List<QtoUserMapEntry> _entries = [];
    private readonly Dictionary<string, QtoUserMapEntry> _entryByKey = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Built once in LoadAsync; empty when no model is loaded or reading failed, which
    /// BuildCategoryItems and HasModelData treat as "no model".
    /// </summary>
    private List<CategorySample> _samples = [];
    /// <summary>
    /// Incremented by every RefreshAsync call; a refresh whose captured number no longer matches
    /// drops its result, so a slow older computation cannot overwrite a newer one.
    /// </summary>
    private int _refreshVersion;
    /// <summary>
    /// Key of the scope whose parameters are currently listed; RefreshAsync recomputes the
    /// parameter list only when the scope changes or a rebuild is forced.
    /// </summary>
    private string? _paramsScopeKey;
    /// <summary>
    /// Stays false until LoadAsync has built the categories, so selecting a category during loading
    /// does not start a refresh before the samples exist.
    /// </summary>
    private bool _loaded;

    public ObservableCollection<QtoMapCategoryItem> Categories { get; } = [];
    public ObservableCollection<QtoMapFieldRow> Fields { get; } = [];
    public ObservableCollection<QtoMapChainItem> Chain { get; } = [];
    /// <summary>
    /// Replaced wholesale by ApplyResult, which is why both properties have private setters and
    /// raise their own change notifications.
    /// </summary>
    public ObservableCollection<QtoMapParamItem> Parameters { get; private set; } = [];
    public ICollectionView ParametersView { get; private set; } = null!;

    private QtoMapCategoryItem? _selectedCategory;
    public QtoMapCategoryItem? SelectedCategory
    {
        get => _selectedCategory;
        set
        {
            // SetProperty returns false for an unchanged value, so reselecting the same category
            // does no work.
            if (!SetProperty(ref _selectedCategory, value)) return;
            OnPropertyChanged(nameof(ScopeTitle));
            OnPropertyChanged(nameof(ChainTitle));
            OnPropertyChanged(nameof(ParamTitle));
            // Cleared so that RefreshAsync may write the scope summary, which it only does over an
            // empty or loading status.
            StatusText = "";
            // Not awaited: the setter returns at once and the preview is applied when the
            // computation completes.
            if (_loaded) RefreshAsync();
        }
    }

    private QtoMapFieldRow? _selectedField;
    public QtoMapFieldRow? SelectedField
    {
        get => _selectedField;
        set
        {
            if (!SetProperty(ref _selectedField, value)) return;
            OnPropertyChanged(nameof(ChainTitle));
            OnPropertyChanged(nameof(AssignButtonText));
            // Passing null keeps the current chain selection when a candidate with the same name
            // exists for the new field.
            RebuildChain(null);
        }
    }

    private QtoMapChainItem? _selectedChainItem;
    public QtoMapChainItem? SelectedChainItem { get => _selectedChainItem; set => SetProperty(ref _selectedChainItem, value); }

    private QtoMapParamItem? _selectedParameter;
    public QtoMapParamItem? SelectedParameter { get => _selectedParameter; set => SetProperty(ref _selectedParameter, value); }

    private string _searchText = "";
    /// <summary>
    /// Trimmed, folded copy of SearchText used by FilterParameter, so the fold is not redone for
    /// every parameter.
    /// </summary>
    private string _searchFolded = "";
    public string SearchText
    {
        get => _searchText;
        set
        {
            if (!SetProperty(ref _searchText, value ?? "")) return;
            _searchFolded = Fold(_searchText.Trim());
            // Re-runs FilterParameter over every parameter; ParamTitle then recounts what is
            // visible.
            ParametersView.Refresh();
            OnPropertyChanged(nameof(ParamTitle));
        }
    }

    private bool _usePsetPrefix;
    public bool UsePsetPrefix { get => _usePsetPrefix; set => SetProperty(ref _usePsetPrefix, value); }

    private string _manualName = "";
    public string ManualName { get => _manualName; set => SetProperty(ref _manualName, value ?? ""); }

    private string _statusText = "";
    public string StatusText { get => _statusText; set => SetProperty(ref _statusText, value ?? ""); }

    private bool _isBusy;
    public bool IsBusy { get => _isBusy; private set => SetProperty(ref _isBusy, value); }

    private bool _hasChanges;
    public bool HasChanges { get => _hasChanges; private set => SetProperty(ref _hasChanges, value); }

    private string _loadError = "";
    public string LoadError
    {
        get => _loadError;
        // HasLoadError is only notified when LoadError actually changes value.
        private set { if (SetProperty(ref _loadError, value ?? "")) OnPropertyChanged(nameof(HasLoadError)); }
    }
    public bool HasLoadError => _loadError.Length > 0;

    private bool _hasModel;
    public bool HasModel { get => _hasModel; private set => SetProperty(ref _hasModel, value); }

    /// <summary>
    /// The friendly name is appended in parentheses only when it is non-empty; with no category
    /// selected the plain title is shown.
    /// </summary>
    public string ScopeTitle => SelectedCategory is { IsAll: false }
        ? "Biến Qto chung: " + SelectedCategory.Category + (SelectedCategory.FriendlyName.Length > 0 ? " (" + SelectedCategory.FriendlyName + ")" : "")
        : SelectedCategory != null ? "Biến Qto chung: mọi Category" : "Biến Qto chung";

    public string ChainTitle => SelectedField != null && SelectedCategory != null
        ? $"Thứ tự thử cho {SelectedField.Field} ({(SelectedCategory.IsAll ? "mọi Category" : SelectedCategory.Category)}): từ trên xuống, gặp giá trị là dùng"
        : "Thứ tự thử thông số";

    public string ParamTitle
    {
        get
        {
            if (!HasModel) return "Thông số trong mô hình";
            // Counts the items that pass the current filter by enumerating the view; with 12 of
            // 340 visible the title shows "(12/340)", with none filtered out just "(340)".
            var shown = ParametersView.Cast<object>().Count();
            return shown == Parameters.Count ? $"Thông số trong mô hình ({Parameters.Count})" : $"Thông số trong mô hình ({shown}/{Parameters.Count})";
        }
    }

    public string AssignButtonText => SelectedField != null ? "Gán vào " + SelectedField.Field : "Gán";

    public QtoFieldMapVM(string? initialCategory = null)
    {
        _initialCategory = initialCategory;
        // Rows come from the same QtoCommonFields.All list that Compute iterates, so ApplyResult
        // finds each row's statistics by field name.
        foreach (var (field, desc) in QtoCommonFields.All)
            Fields.Add(new QtoMapFieldRow(field, desc));

        // The filter is attached here and again in ApplyResult, because the collection, and with
        // it the default view, is replaced there.
        ParametersView = CollectionViewSource.GetDefaultView(Parameters);
        ParametersView.Filter = FilterParameter;

        AssignCommand = new RelayCommand(AssignSelectedParameter,
            () => SelectedParameter != null && SelectedField != null && SelectedCategory != null);
        AddManualCommand = new RelayCommand(AddManual,
            () => !string.IsNullOrWhiteSpace(ManualName) && SelectedField != null && SelectedCategory != null);
        RemoveCommand = new RelayCommand(RemoveSelected, () => SelectedChainItem?.IsEditable == true);
        MoveUpCommand = new RelayCommand(() => MoveSelected(-1), () => CanMove(-1));
        MoveDownCommand = new RelayCommand(() => MoveSelected(1), () => CanMove(1));
        // Clearing is offered only when the selected scope has at least one assigned name summed
        // over all fields.
        ClearScopeCommand = new RelayCommand(ClearScope,
            () => SelectedCategory != null && ScopeNameCount() > 0);
    }

    public RelayCommand AssignCommand { get; }
    public RelayCommand AddManualCommand { get; }
    public RelayCommand RemoveCommand { get; }
    public RelayCommand MoveUpCommand { get; }
    public RelayCommand MoveDownCommand { get; }
    public RelayCommand ClearScopeCommand { get; }

    /// <summary>
    /// Must run once before any preview: it loads entries and samples, builds categories, and only
    /// then selects a field and category, which triggers the first refresh.
    /// </summary>
    public async Task LoadAsync()
    {
        IsBusy = true;
        StatusText = "Đang đọc mô hình...";

        var entries = QtoCommonFields.ReadUserMapEntries(out var loadError);
        // Trailing dots and spaces are trimmed before the advice sentence is appended, so the
        // message does not end up with doubled punctuation.
        LoadError = loadError.Length == 0
            ? ""
            : loadError.TrimEnd('.', ' ') + ". Bấm Lưu sẽ ghi file mới (bản cũ giữ ở QtoCommonFieldMap.bak.json).";
        foreach (var e in entries)
        {
            // Dọn tên trùng trong từng biến
            foreach (var f in e.Fields.Keys.ToList())
                e.Fields[f] = e.Fields[f].Distinct(StringComparer.Ordinal).ToList();
            // The first entry per normalized key wins; later duplicates are kept out of _entries,
            // which is what Save passes on.
            if (_entryByKey.TryAdd(e.NormalizedKey, e))
                _entries.Add(e);
        }

        var sampleError = "";
        // Sampling runs on the thread pool; if it throws, the samples stay empty and the error is
        // shown once loading ends.
        try { _samples = await Task.Run(BuildSamples); }
        catch (Exception ex) { _samples = []; sampleError = "Không đọc được dữ liệu mô hình: " + ex.Message; }
        // True only when at least one element was actually sampled, which is stricter than
        // HasModelData.
        HasModel = _samples.Any(s => s.Psets.Count > 0);

        BuildCategoryItems();
        // Set after the categories exist, so the SelectedCategory assignment below starts the
        // first refresh.
        _loaded = true;

        if (SelectedField == null)
            SelectedField = Fields.FirstOrDefault(f => f.Field == "Qto_Width") ?? Fields.FirstOrDefault();

        var initialKey = QtoCommonFields.CategoryKey(_initialCategory);
        // The length check keeps an empty initial key from matching any item; the fallback is the
        // "*" item added first.
        SelectedCategory = Categories.FirstOrDefault(c => !c.IsAll && c.Key == initialKey && initialKey.Length > 0)
                           ?? Categories.FirstOrDefault();

        // Assigned after the category is selected because that setter clears StatusText.
        if (sampleError.Length > 0)
            StatusText = sampleError;
    }

    /// <summary>Lấy mẫu đều từng loại bằng bước nhảy, tối đa <see cref="SampleSize"/> cấu kiện mỗi loại.</summary>
    private static List<CategorySample> BuildSamples()
    {
        // Runs on a worker thread and returns an empty list while the parameter data service has
        // not loaded.
        var psets = PsetsDataService.Instance;
        var result = new List<CategorySample>();
        if (!psets.IsLoaded) return result;
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var raw in psets.GetCategories())
        {
            var key = QtoCommonFields.CategoryKey(raw);
            // Raw categories that normalize to the same key are sampled only once, using the first
            // raw name seen.
            if (key.Length == 0 || !seen.Add(key)) continue;
            var ids = psets.GetIdsByCategory(raw);
            var s = new CategorySample { Category = raw, Key = key, Total = ids.Count };
            if (ids.Count > 0)
            {
                // Example: 1000 ids give a stride of 2.5, so indexes 0, 2, 5, 7, 10 and so on are
                // read until 400 elements are collected; for 300 ids the stride is 1 and every
                // element is read.
                var stride = Math.Max(1, ids.Count / (double)SampleSize);
                for (double t = 0; t < ids.Count && s.Psets.Count < SampleSize; t += stride)
                    s.Add(psets.GetPsets(psets.LocalToExpr(ids[(int)t])));
            }
            result.Add(s);
        }
        return result;
    }

    private void BuildCategoryItems()
    {
        Categories.Clear();
        // The "*" scope always comes first; its element count sums only the categories that are
        // included by default.
        Categories.Add(new QtoMapCategoryItem
        {
            Category = "*", Key = "*", DisplayName = "* Mọi Category", FriendlyName = "Áp cho mọi loại cấu kiện",
            ElementCount = _samples.Where(s => QtoCommonFields.IsIncludedByDefault(s.Category)).Sum(s => s.Total),
            InModel = _samples.Count > 0
        });

        // Loại trong mô hình hoặc danh sách chuẩn khi chưa có mô hình
        var inModel = new List<QtoMapCategoryItem>();
        // With model samples, each sampled category is listed; without them, a fixed list of
        // common IFC types lets the user still assign names.
        if (_samples.Count > 0)
        {
            foreach (var s in _samples)
                inModel.Add(new QtoMapCategoryItem
                {
                    Category = s.Category, Key = s.Key, DisplayName = s.Category, FriendlyName = GetFriendlyName(s.Category),
                    ElementCount = s.Total, InModel = true, IsRarelyUsed = !QtoCommonFields.IsIncludedByDefault(s.Category)
                });
        }
        else
        {
            foreach (var category in FallbackCategories)
                inModel.Add(new QtoMapCategoryItem
                {
                    Category = category, Key = QtoCommonFields.CategoryKey(category), DisplayName = category,
                    FriendlyName = GetFriendlyName(category), InModel = false
                });
        }

        // Loại người dùng đã gán nhưng không có trong mô hình đang mở
        foreach (var e in _entries)
        {
            // Entries for categories missing from the list are added so their assigned names can
            // still be edited; the "*" entry is skipped because it already has its own item.
            if (e.NormalizedKey == "*") continue;
            if (inModel.Any(i => i.Key == e.NormalizedKey)) continue;
            var friendly = GetFriendlyName(e.Key);
            inModel.Add(new QtoMapCategoryItem
            {
                Category = e.Key, Key = e.NormalizedKey, DisplayName = e.Key,
                FriendlyName = HasModelData ? (friendly.Length > 0 ? friendly + ", " : "") + "không có trong mô hình" : friendly,
                InModel = false
            });
        }

        // Default-included categories come first and rarely used ones last, each group sorted
        // alphabetically ignoring case, because false sorts before true.
        foreach (var i in inModel.OrderBy(i => i.IsRarelyUsed).ThenBy(i => i.Category, StringComparer.OrdinalIgnoreCase))
            Categories.Add(i);
        // Total count of assigned names across all fields for each category key.
        foreach (var c in Categories) c.UserNameCount = CountNames(c.Key);
    }

    /// <summary>
    /// True when any category was read, even with zero elements; HasModel additionally requires a
    /// sampled element.
    /// </summary>
    private bool HasModelData => _samples.Count > 0;

    // ------------------------------------------------------------------ xem trước / thống kê

    /// <summary>Số mẫu tối đa của mỗi loại khi xem trước cho mọi Category.</summary>
    private const int AllScopeSampleSize = 150;

    /// <summary>
    /// Captures the scope, the lookup and the sample subset on the UI thread, computes statistics
    /// in the background, and applies them only if no newer refresh has started meanwhile.
    /// </summary>
    private async Task RefreshAsync(bool forceParams = false)
    {
        var scope = SelectedCategory;
        if (scope == null) return;
        var version = ++_refreshVersion;
        // Parameter statistics are the costly part, so they are gathered only for a new scope or
        // on request.
        var withParams = forceParams || _paramsScopeKey != scope.Key;
        var lookup = QtoCommonFields.BuildUserLookup(_entries);
        // The "*" scope previews every default-included category, each thinned to 150 elements; a
        // single scope uses its full sample.
        var samples = scope.IsAll
            ? _samples.Where(s => QtoCommonFields.IsIncludedByDefault(s.Category)).Select(Thin).ToList()
            : _samples.Where(s => s.Key == scope.Key).ToList();
        ScopeResult result;
        try
        {
            var task = Task.Run(() => Compute(samples, scope.IsAll, scope.Category, lookup, withParams));
            // The busy flag appears only when the computation takes longer than 150 ms and is
            // still the newest, so quick refreshes do not flicker.
            if (await Task.WhenAny(task, Task.Delay(150)) != task && version == _refreshVersion) IsBusy = true;
            result = await task;
        }
        catch (Exception ex)
        {
            // A failure from an outdated refresh is ignored so it cannot overwrite the state of a
            // newer one.
            if (version != _refreshVersion) return;
            IsBusy = false;
            StatusText = "Lỗi khi xem trước: " + ex.Message;
            return;
        }
        if (version != _refreshVersion) return;
        ApplyResult(scope, result, withParams);
        IsBusy = false;
        // The scope summary replaces only an empty or loading status, so messages written by edits
        // stay visible.
        if (StatusText.Length == 0 || StatusText.StartsWith("Đang đọc", StringComparison.Ordinal))
            StatusText = BuildScopeInfo(scope, result);
    }

    /// <summary>
    /// Reduces one category sample to at most 150 elements with even spacing, reusing the stored
    /// key sets so they are not rebuilt; 400 elements give a stride of about 2.67 and indexes 0, 2,
    /// 5, 8, 10 and so on.
    /// </summary>
    private static CategorySample Thin(CategorySample s)
    {
        if (s.Psets.Count <= AllScopeSampleSize) return s;
        var stride = s.Psets.Count / (double)AllScopeSampleSize;
        var thin = new CategorySample { Category = s.Category, Key = s.Key, Total = s.Total };
        for (double t = 0; t < s.Psets.Count && thin.Psets.Count < AllScopeSampleSize; t += stride)
            thin.Add(s.Psets[(int)t], s.Keys[(int)t]);
        return thin;
    }

    /// <summary>
    /// For every Qto field, counts how many sampled elements match each name in the scope's chain
    /// and which name wins, meaning the first that matches. Example with chain [A, B] and an
    /// element that has only B: B's hit count and Hits each rise by one and B is recorded as the
    /// winner. In the "*" scope the winner comes from each sample category's own chain, while the
    /// hit counts use the generic chain.
    /// </summary>
    private static ScopeResult Compute(List<CategorySample> samples, bool allScope, string category,
        Dictionary<string, Dictionary<string, string[]>> lookup, bool withParams)
    {
        var result = new ScopeResult { SampleCount = samples.Sum(s => s.Psets.Count), TotalCount = samples.Sum(s => s.Total) };
        foreach (var (field, _) in QtoCommonFields.All)
        {
            var stats = new FieldStats();
            var names = QtoCommonFields.GetCandidateChain(field, allScope ? null : category, lookup).Select(c => c.Name).ToArray();
            foreach (var name in names) stats.CandidateHits[name] = 0;
            // Marks single-category fields that have no candidate names at all; the "*" scope
            // never sets it.
            stats.NothingToTry = !allScope && names.Length == 0;
            var hitOne = new bool[names.Length];
            foreach (var sample in samples)
            {
                var cat = allScope
                    ? QtoCommonFields.GetCandidateChain(field, sample.Category, lookup).Select(c => c.Name).ToArray()
                    : names;
                // In the "*" scope, elements of categories with an empty chain are skipped and not
                // counted in Sample, so they do not lower the hit rate.
                if (allScope && cat.Length == 0) continue;
                for (var si = 0; si < sample.Psets.Count; si++)
                {
                    var psets = sample.Psets[si];
                    var keys = sample.Keys[si];
                    stats.Sample++;
                    for (var i = 0; i < names.Length; i++)
                    {
                        hitOne[i] = Match(psets, keys, names[i]);
                        if (hitOne[i]) stats.CandidateHits[names[i]]++;
                    }
                    string? winner = null;
                    if (!allScope)
                    {
                        for (var i = 0; i < names.Length; i++)
                            if (hitOne[i]) { winner = names[i]; break; }
                    }
                    else
                    {
                        foreach (var name in cat)
                            if (Match(psets, keys, name)) { winner = name; break; }
                    }
                    if (winner != null)
                    {
                        stats.Hits++;
                        stats.Winners[winner] = stats.Winners.TryGetValue(winner, out var n) ? n + 1 : 1;
                    }
                }
            }
            result.Fields[field] = stats;
        }

        if (withParams)
        {
            // Tuple keys compare strings ordinally, so a parameter name and set that differ only
            // in case become separate rows.
            var found = new Dictionary<(string Pset, string Name), ParamStat>();
            foreach (var sample in samples)
                foreach (var psets in sample.Psets)
                    foreach (var (pset, props) in psets)
                        foreach (var (name, value) in props)
                        {
                            if (!found.TryGetValue((pset, name), out var stat))
                                found[(pset, name)] = stat = new ParamStat { Pset = pset, Name = name };
                            stat.Count++;
                            // Keeps the first non-blank value as the example, cut to 60 characters
                            // plus "..." when longer.
                            if (stat.SampleValue.Length == 0 && !string.IsNullOrWhiteSpace(value))
                                stat.SampleValue = value.Length > 60 ? value[..60] + "..." : value;
                        }
            result.Params = found.Values.OrderBy(p => p.Pset, StringComparer.OrdinalIgnoreCase)
                .ThenBy(p => p.Name, StringComparer.OrdinalIgnoreCase).ToList();
        }
        return result;
    }

    /// <summary>
    /// Cheaply rejects a candidate whose property name the element does not have before calling the
    /// full matcher. A dotted candidate such as "Pset_X.Width" is checked by the text after the
    /// first dot, here "Width", but only when the dot is neither the first nor the last character.
    /// The key sets ignore case.
    /// </summary>
    private static bool Match(Dictionary<string, Dictionary<string, string>> psets, HashSet<string> keys, string candidate)
    {
        // Loại nhanh khi tên thông số không có trong khóa của mẫu
        if (!keys.Contains(candidate))
        {
            var dot = candidate.IndexOf('.');
            if (dot <= 0 || dot >= candidate.Length - 1 || !keys.Contains(candidate[(dot + 1)..]))
                return false;
        }
        return QtoCommonFields.TryMatchCandidate(psets, candidate, out _);
    }

    private void ApplyResult(QtoMapCategoryItem scope, ScopeResult r, bool withParams)
    {
        foreach (var row in Fields)
        {
            if (!r.Fields.TryGetValue(row.Field, out var stats)) continue;
            var ownNames = ScopeNames(row.Field);
            // A row is flagged as reset when its chain is empty and the scope has no assigned
            // names of its own for that field.
            var willReset = stats.NothingToTry && ownNames.Count == 0;
            row.Apply(stats.Sample, stats.Hits, r.TotalCount, willReset, stats.Winners, stats.CandidateHits,
                string.Join(", ", ownNames));
        }
        if (withParams && r.Params != null)
        {
            // Cleared before the collection is swapped, since the old item is not part of the new
            // list.
            SelectedParameter = null;
            Parameters = new ObservableCollection<QtoMapParamItem>(
                r.Params.Select(p => new QtoMapParamItem(p.Pset, p.Name, p.SampleValue, p.Count, r.SampleCount)));
            ParametersView = CollectionViewSource.GetDefaultView(Parameters);
            ParametersView.Filter = FilterParameter;
            _paramsScopeKey = scope.Key;
            OnPropertyChanged(nameof(Parameters));
            OnPropertyChanged(nameof(ParametersView));
            OnPropertyChanged(nameof(ParamTitle));
        }
        // Rebuilt last so the chain shows the hit counts and sample sizes just passed to the field
        // rows.
        RebuildChain(null);
    }

    private string BuildScopeInfo(QtoMapCategoryItem scope, ScopeResult r)
    {
        if (!HasModel) return "Chưa mở mô hình: vẫn gán được bằng cách gõ tên thông số ở ô bên dưới.";
        if (r.SampleCount == 0) return scope.Category + " không có trong mô hình đang mở: chỉ sửa được tên đã gán.";
        var name = scope.IsAll ? "mọi Category" : scope.Category;
        // When the total does not exceed the sample count every element was examined, so the
        // sampling note is left out; numbers use Vietnamese thousands grouping.
        return r.TotalCount <= r.SampleCount
            ? $"{name}: {r.TotalCount.ToString("N0", Vi)} cấu kiện."
            : $"{name}: {r.TotalCount.ToString("N0", Vi)} cấu kiện, xem trước trên {r.SampleCount.ToString("N0", Vi)} cấu kiện lấy đều.";
    }

    // ------------------------------------------------------------------ chuỗi thử

    private void RebuildChain(string? selectName = null)
    {
        // An explicit name wins; otherwise the current selection's name is restored after the list
        // is rebuilt.
        var keep = selectName ?? SelectedChainItem?.Name;
        Chain.Clear();
        var scope = SelectedCategory;
        var field = SelectedField;
        if (scope == null || field == null) return;

        var lookup = QtoCommonFields.BuildUserLookup(_entries);
        var candidates = QtoCommonFields.GetCandidateChain(field.Field, scope.IsAll ? null : scope.Category, lookup);
        var order = 0;
        var noteAdded = false;
        foreach (var c in candidates)
        {
            // In the "*" scope a note is inserted before the first generic default, or appended at
            // the end when there is none, because per-category names are tried in between.
            if (scope.IsAll && !noteAdded && c.Origin == QtoCandidateOrigin.DefaultGeneric)
            {
                Chain.Add(QtoMapChainItem.Note("Tiếp theo: tên riêng của từng Category (chọn Category bên trái để xem), rồi các tên mặc định chung dưới đây."));
                noteAdded = true;
            }
            // Only names owned by the current scope can be edited: "*"-scope names in the "*"
            // scope, category names in a category scope.
            var editable = scope.IsAll ? c.Origin == QtoCandidateOrigin.UserAll : c.Origin == QtoCandidateOrigin.UserCategory;
            var hits = field.CandidateHits.TryGetValue(c.Name, out var h) ? h : 0;
            // A name missing from the statistics, for example one added after the last preview
            // started, shows -1 instead of a misleading zero.
            var known = field.CandidateHits.ContainsKey(c.Name);
            Chain.Add(new QtoMapChainItem
            {
                Order = ++order, Name = c.Name, Origin = c.Origin, OriginText = OriginText(c, scope),
                IsEditable = editable, Hits = known ? hits : -1, Sample = field.Sample
            });
        }
        if (scope.IsAll && !noteAdded)
            Chain.Add(QtoMapChainItem.Note("Tiếp theo: tên riêng và tên mặc định của từng Category (chọn Category bên trái để xem)."));
        if (candidates.Count == 0 && !scope.IsAll)
            Chain.Add(QtoMapChainItem.Note(QtoCommonFields.IsDefaultEmpty(field.Field, scope.Category)
                ? $"Mặc định để trống: {DisplayOf(scope)} thường không dùng {field.Field}. Gán tên nếu mô hình có thông số tương ứng."
                : "Chưa có tên nào để thử. Nhấp đúp thông số bên phải hoặc gõ tên ở ô bên dưới."));

        // Note rows are never selected, and a name that no longer exists leaves the selection
        // empty.
        SelectedChainItem = keep == null ? null
            : Chain.FirstOrDefault(i => !i.IsNote && i.Name == keep);
        UpdateInChainMarks(candidates.Select(c => c.Name));
    }

    private string OriginText(QtoCandidate c, QtoMapCategoryItem scope) => c.Origin switch
    {
        QtoCandidateOrigin.UserCategory => "Bạn gán",
        QtoCandidateOrigin.UserGroup => _entryByKey.TryGetValue(c.OriginKey, out var e) ? "Bạn gán cho " + e.Key : "Bạn gán cho nhóm",
        QtoCandidateOrigin.UserAll => scope.IsAll ? "Bạn gán" : "Bạn gán cho mọi Category",
        QtoCandidateOrigin.DefaultCategory => "Mặc định",
        _ => "Mặc định chung"
    };

    private static string DisplayOf(QtoMapCategoryItem scope)
        => scope.FriendlyName.Length > 0 && scope.InModel ? scope.FriendlyName : scope.Category;

    private void UpdateInChainMarks(IEnumerable<string> chainNames)
    {
        // Marks a parameter as already in the chain if either its bare or its set-qualified name
        // appears, ignoring case.
        var set = new HashSet<string>(chainNames, StringComparer.OrdinalIgnoreCase);
        foreach (var p in Parameters)
            p.IsInChain = set.Contains(p.Name) || set.Contains(p.QualifiedName);
    }

    /// <summary>Tên người dùng đã gán cho loại đang chọn và biến <paramref name="field"/>; khi <paramref name="create"/> thì tạo mục nếu chưa có.</summary>
    private List<string> ScopeNames(string field, bool create = false)
    {
        // Returns the live list inside the entry, so callers edit the map directly; without create
        // and without an entry, a new empty list unconnected to the map is returned.
        var scope = SelectedCategory;
        if (scope == null) return [];
        if (!_entryByKey.TryGetValue(scope.Key, out var entry))
        {
            if (!create) return [];
            // A new entry goes into both collections so it is saved and found by later lookups;
            // the "*" scope is stored under the key "*".
            entry = new QtoUserMapEntry { Key = scope.IsAll ? "*" : scope.Category };
            _entryByKey[scope.Key] = entry;
            _entries.Add(entry);
        }
        return create ? entry.GetList(field) : entry.Fields.TryGetValue(field, out var l) ? l : [];
    }

    private int CountNames(string key)
    {
        if (!_entryByKey.TryGetValue(key, out var entry)) return 0;
        // Sums the assigned names over all fields of the entry.
        return entry.Fields.Values.Sum(l => l.Count);
    }

    private int ScopeNameCount() => SelectedCategory == null ? 0 : CountNames(SelectedCategory.Key);

    // ------------------------------------------------------------------ thao tác gán/sửa

    private void AssignSelectedParameter()
    {
        var p = SelectedParameter;
        if (p == null) return;
        var name = p.Name;
        // With the set prefix enabled the qualified name is used, unless the set name itself
        // contains a dot; then the bare name is assigned and the reason is reported.
        if (UsePsetPrefix)
        {
            // Tên Pset có dấu chấm bên trong không ghép kèm được với tên thông số
            if (p.PsetForSpec.Contains('.'))
                StatusText = $"Tên Pset \"{p.Pset}\" có dấu chấm nên không ghi kèm được, đã gán tên thông số \"{p.Name}\".";
            else
                name = p.QualifiedName;
        }
        AddName(name);
    }

    private void AddManual()
    {
        // The text box is cleared only when the name was really added.
        if (AddName(ManualName)) ManualName = "";
    }

    private bool AddName(string? raw)
    {
        var field = SelectedField;
        var scope = SelectedCategory;
        var name = (raw ?? "").Trim();
        if (field == null || scope == null || name.Length == 0) return false;
        var names = ScopeNames(field.Field, create: true);
        // Duplicates are detected ignoring case; the existing spelling is then selected in the
        // chain instead of adding a second one.
        if (names.Any(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase)))
        {
            StatusText = $"\"{name}\" đã có trong danh sách của {field.Field}.";
            RebuildChain(names.First(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase)));
            return false;
        }
        // Appended at the end, so a new name is tried after the names already assigned.
        names.Add(name);
        // Called before the status is written, so the refresh started here does not replace the
        // message.
        OnEdited();
        StatusText = $"Đã gán \"{name}\" cho {field.Field} ({(scope.IsAll ? "mọi Category" : scope.Category)}). Bấm Lưu để áp dụng.";
        RebuildChain(name);
        return true;
    }

    private void RemoveSelected()
    {
        var item = SelectedChainItem;
        var field = SelectedField;
        if (item == null || !item.IsEditable || field == null) return;
        var names = ScopeNames(field.Field);
        var at = names.IndexOf(item.Name);
        // Removes every exact match of the name, not only the first.
        names.RemoveAll(n => n == item.Name);
        OnEdited();
        StatusText = $"Đã bỏ \"{item.Name}\" khỏi {field.Field}.";
        // Selects the neighbour at the removed position, clamped to the shortened list: removing
        // index 2 from [a, b, c] leaves [a, b] and selects b.
        RebuildChain(names.Count == 0 ? null : names[Math.Clamp(at, 0, names.Count - 1)]);
    }

    private bool CanMove(int delta)
    {
        var item = SelectedChainItem;
        var field = SelectedField;
        if (item == null || !item.IsEditable || field == null) return false;
        var names = ScopeNames(field.Field);
        var i = names.IndexOf(item.Name);
        // The move is valid only when the item is in the scope's own list and the target index
        // stays within it.
        return i >= 0 && i + delta >= 0 && i + delta < names.Count;
    }

    private void MoveSelected(int delta)
    {
        if (!CanMove(delta)) return;
        var name = SelectedChainItem!.Name;
        var names = ScopeNames(SelectedField!.Field);
        var i = names.IndexOf(name);
        (names[i], names[i + delta]) = (names[i + delta], names[i]);
        OnEdited();
        RebuildChain(name);
    }

    private void ClearScope()
    {
        var scope = SelectedCategory;
        // Nothing happens unless the scope already has an entry, and nothing changes when the
        // confirmation is declined.
        if (scope == null || !_entryByKey.TryGetValue(scope.Key, out var entry)) return;
        var name = scope.IsAll ? "mọi Category (*)" : scope.Category;
        if (!BTMessage.Confirm($"Bỏ toàn bộ tên bạn đã gán cho {name} (mọi biến)?\nTên mặc định vẫn giữ nguyên.", "Xoá tên đã gán",
                null, MessageInfo.Warning, true))
            return;
        // The field lists are emptied but kept, so the entry and its keys stay in the map.
        foreach (var list in entry.Fields.Values) list.Clear();
        OnEdited();
        StatusText = $"Đã bỏ các tên gán cho {name}. Bấm Lưu để áp dụng.";
        RebuildChain(null);
    }

    private void OnEdited()
    {
        // Updates the name count on the matching category item and starts a fresh preview so the
        // statistics follow the edit.
        HasChanges = true;
        var scope = SelectedCategory;
        if (scope != null)
            foreach (var c in Categories.Where(c => c.Key == scope.Key))
                c.UserNameCount = CountNames(scope.Key);
        RefreshAsync();
    }

    // ------------------------------------------------------------------ lưu / bộ lọc / tiện ích

    public bool Save()
    {
        try
        {
            // On success the pending-change and load-error flags are reset; on an exception the
            // error is shown with the map path, and the pending changes stay flagged.
            QtoCommonFields.SaveUserMap(_entries);
            HasChanges = false;
            LoadError = "";
            StatusText = "Đã lưu. Bảng thống kê đang mở: bấm Refresh để cập nhật.";
            return true;
        }
        catch (Exception ex)
        {
            BTMessage.ShowError("Không lưu được bảng ánh xạ:\n" + QtoCommonFields.UserMapPath, ex);
            return false;
        }
    }

    private bool FilterParameter(object o)
    {
        // With an empty search every item is shown; otherwise every space-separated token must
        // occur in the item's SearchKey, so "day tuong" needs both words.
        if (_searchFolded.Length == 0) return true;
        if (o is not QtoMapParamItem p) return false;
        foreach (var t in _searchFolded.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            if (!p.SearchKey.Contains(t, StringComparison.Ordinal)) return false;
        return true;
    }

    /// <summary>Bỏ dấu, đ→d và viết thường để gõ không dấu vẫn thấy tên có dấu.</summary>
    internal static string Fold(string? s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        var sb = new StringBuilder(s.Normalize(NormalizationForm.FormD).Length);
        foreach (var ch in s.Normalize(NormalizationForm.FormD))
        {
            if (CharUnicodeInfo.GetUnicodeCategory(ch) == UnicodeCategory.NonSpacingMark) continue;
            sb.Append(ch is 'đ' or 'Đ' ? 'd' : char.ToLowerInvariant(ch));
        }
        return sb.ToString().Normalize(NormalizationForm.FormC);
    }

    /// <summary>
    /// The N0 format in this culture groups thousands with dots, so 12345 shows as "12.345".
    /// </summary>
    private static readonly CultureInfo Vi = CultureInfo.GetCultureInfo("vi-VN");

    /// <summary>
    /// Used only when no model samples exist, so category scopes can still be chosen and assigned.
    /// </summary>
    private static readonly string[] FallbackCategories =
    [
        "IfcBeam", "IfcColumn", "IfcCovering", "IfcCurtainWall", "IfcDoor", "IfcDuctSegment", "IfcFooting",
        "IfcMember", "IfcPile", "IfcPipeSegment", "IfcRailing", "IfcRoof", "IfcSlab", "IfcStair", "IfcWall", "IfcWindow"
    ];

    /// <summary>
    /// Looked up with the CategoryKey output, ignoring case; a key not listed here yields an empty
    /// friendly name.
    /// </summary>
    private static readonly Dictionary<string, string> _friendly = new(StringComparer.OrdinalIgnoreCase)
    {
        ["wall"] = "Tường", ["wallstandardcase"] = "Tường", ["wallelementedcase"] = "Tường", ["curtainwall"] = "Vách kính",
        ["slab"] = "Sàn", ["slabstandardcase"] = "Sàn", ["slabelementedcase"] = "Sàn", ["roof"] = "Mái", ["covering"] = "Trần, ốp, lát",
        ["beam"] = "Dầm", ["beamstandardcase"] = "Dầm", ["member"] = "Thanh", ["memberstandardcase"] = "Thanh",
        ["column"] = "Cột", ["columnstandardcase"] = "Cột", ["footing"] = "Móng", ["foundation"] = "Móng", ["pile"] = "Cọc",
        ["plate"] = "Tấm", ["platestandardcase"] = "Tấm", ["door"] = "Cửa đi", ["doorstandardcase"] = "Cửa đi",
        ["window"] = "Cửa sổ", ["windowstandardcase"] = "Cửa sổ", ["stair"] = "Cầu thang", ["stairflight"] = "Vế thang",
        ["ramp"] = "Dốc", ["rampflight"] = "Vế dốc", ["railing"] = "Lan can",
        ["pipesegment"] = "Ống", ["pipefitting"] = "Phụ kiện ống", ["ductsegment"] = "Ống gió", ["ductfitting"] = "Phụ kiện ống gió",
        ["cablecarriersegment"] = "Máng cáp", ["cablecarrierfitting"] = "Phụ kiện máng cáp", ["cablesegment"] = "Cáp",
        ["flowsegment"] = "Đoạn ống", ["flowfitting"] = "Phụ kiện ống", ["flowterminal"] = "Thiết bị cuối",
        ["airterminal"] = "Miệng gió", ["sanitaryterminal"] = "Thiết bị vệ sinh", ["lightfixture"] = "Đèn", ["lamp"] = "Đèn",
        ["valve"] = "Van", ["pump"] = "Bơm", ["fan"] = "Quạt",
        ["reinforcingbar"] = "Cốt thép", ["reinforcingmesh"] = "Lưới thép",
        ["buildingelementproxy"] = "Cấu kiện khác", ["furnishingelement"] = "Nội thất", ["furniture"] = "Nội thất",
        ["space"] = "Phòng", ["zone"] = "Vùng", ["openingelement"] = "Lỗ mở", ["openingstandardcase"] = "Lỗ mở",
        ["buildingstorey"] = "Tầng", ["grid"] = "Lưới trục", ["annotation"] = "Ghi chú"
    };

    public static string GetFriendlyName(string? category)
        => _friendly.TryGetValue(QtoCommonFields.CategoryKey(category), out var name) ? name : "";

    /// <summary>
    /// Psets and Keys are parallel lists with one item per sampled element at the same index; Add
    /// builds the property-name set when none is supplied, while Thin passes existing sets through.
    /// </summary>
    private sealed class CategorySample
    {
        public string Category = "";
        public string Key = "";
        public int Total;
        public List<Dictionary<string, Dictionary<string, string>>> Psets = [];
        public List<HashSet<string>> Keys = [];
        public void Add(Dictionary<string, Dictionary<string, string>> psets, HashSet<string>? keys = null)
        {
            if (keys == null)
            {
                keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var (_, props) in psets)
                    foreach (var name in props.Keys) keys.Add(name);
            }
            Psets.Add(psets);
            Keys.Add(keys);
        }
    }

    /// <summary>
    /// Sample counts the elements evaluated, Hits those with a winning name, Winners the elements
    /// won by each name, and CandidateHits every match per chain name.
    /// </summary>
    private sealed class FieldStats
    {
        public int Sample;
        public int Hits;
        public bool NothingToTry;
        public readonly Dictionary<string, int> Winners = new(StringComparer.Ordinal);
        public readonly Dictionary<string, int> CandidateHits = new(StringComparer.Ordinal);
    }

    private sealed class ParamStat
    {
        public string Pset = "";
        public string Name = "";
        public string SampleValue = "";
        public int Count;
    }

    private sealed class ScopeResult
    {
        public int SampleCount;
        public int TotalCount;
        public readonly Dictionary<string, FieldStats> Fields = new(StringComparer.Ordinal);
        /// <summary>
        /// Null when parameters were not requested, which makes ApplyResult keep the current list.
        /// </summary>
        public List<ParamStat>? Params;
    }
}
