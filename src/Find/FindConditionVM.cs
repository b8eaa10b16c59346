using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using GalvoFen.Commands;
using GalvoFen.ViewModels;

namespace GalvoFen.Find
{
    /// <summary>Một hàng điều kiện trong danh sách. Chọn danh mục để danh sách thuộc tính chỉ gồm
    /// những thuộc tính của danh mục đó — không để người dùng bịa ra cặp (danh mục, thuộc tính).
    /// Khi đổi danh mục, thuộc tính đang chọn được giữ nếu cặp đó vẫn hợp lệ; nếu không thì lấy thuộc
    /// tính đầu tiên của danh mục mới.</summary>
    public class FindConditionVM : BaseViewModel
    {
        /// <summary>
        /// Owning find view model; removal, catalog lookups, the catalog-swap flag and change
        /// notification all go through it.
        /// </summary>
        private readonly FindVM _owner;
        /// <summary>
        /// While true, setters only store state: no default property pick, no owner notification
        /// and no suggestion reload. Load and RebindCatalog set it, and both restore it in finally.
        /// </summary>
        private bool _loading;
        /// <summary>
        /// Set only inside BindNames so that a null pushed back by the ComboBox while the bindings
        /// refresh cannot wipe the category or property being restored.
        /// </summary>
        private bool _ignoreNull;
        private int _index;
        private FindLogic _logic;
        private FindCategoryInfo? _category;
        private FindPropertyInfo? _property;
        private FindOperator _operator;
        /// <summary>
        /// Saved names kept when the catalog cannot resolve them. CategoryName and PropertyName
        /// fall back to these, so ToModel still writes the old names. A user selection clears them.
        /// </summary>
        private string? _pendingCategory;
        private string? _pendingProperty;
        /// <summary>
        /// Incremented on every suggestion load. A load that finishes while this no longer matches
        /// its own number drops its result.
        /// </summary>
        private int _suggestSeq;
        private bool _isEnabled = true;
        private IReadOnlyList<FindPropertyInfo> _propertiesView = Array.Empty<FindPropertyInfo>();
        private string _value = "";

        /// <summary>Đề xuất giá trị lấy từ chính mô hình — phủ mọi property mà người dùng đã thêm,
        /// không chỉ một danh sách cố định trong catalog.</summary>
        public ObservableCollection<string> ValueSuggestions { get; } = new();

        public FindConditionVM(FindVM owner)
        {
            _owner = owner;
            RemoveCommand    = new RelayCommand(() => _owner.RemoveCondition(this));
            ToggleLogicCommand = new RelayCommand(() => Logic = Logic == FindLogic.And ? FindLogic.Or : FindLogic.And);
        }

        public ICommand RemoveCommand { get; }
        public ICommand ToggleLogicCommand { get; }

        public int Index
        {
            get => _index;
            set { if (SetProperty(ref _index, value)) { OnPropertyChanged(nameof(IsFirst)); OnPropertyChanged(nameof(Title)); } }
        }
        public bool IsFirst => _index == 0;
        public string Title => $"Điều kiện {_index + 1}";

        public FindLogic Logic
        {
            get => _logic;
            set { if (SetProperty(ref _logic, value)) { OnPropertyChanged(nameof(LogicText)); OnPropertyChanged(nameof(IsOr)); Changed(); } }
        }
        public string LogicText => _logic == FindLogic.Or ? "HOẶC" : "VÀ";
        public bool IsOr => _logic == FindLogic.Or;

        /// <summary>Bỏ tick thì điều kiện vẫn lưu (có thể bật lại) nhưng không tham gia lọc.</summary>
        public bool IsEnabled
        {
            get => _isEnabled;
            set { if (SetProperty(ref _isEnabled, value)) Changed(); }
        }

        public IReadOnlyList<FindCategoryInfo> Categories => _owner.Categories;

        /// <summary>Danh mục đang chọn. Một <see cref="ComboBox"/> WPF trả <c>null</c> rất dễ —
        /// bind được tắt thì mất <c>SelectedItem</c>, rồi <c>IsEditable="True"</c> lại reset text về ""
        /// (mục đã dựng sẵn không có "" nên không còn mục nào khớp) — độc lập với mọi giá trị
        /// người dùng đang thấy. Khi đang mở/dựng lại ở bản cũ (tên không còn trong catalog mới), trả
        /// về giá trị trống để giao diện có chỗ hiện tên cũ; không nhận setter một giá trị rỗng làm
        /// trạng thái hợp lệ.</summary>
        public FindCategoryInfo? SelectedCategory
        {
            get => _category;
            set
            {
                // Reference comparison, so selecting an equal but distinct instance from a rebuilt
                // catalog still counts as a change.
                if (ReferenceEquals(_category, value)) return;
                // A null here comes from the ComboBox during a rebind or catalog swap, not from
                // the user, so it is ignored. A null outside those windows still clears the
                // category.
                if (value == null && (_ignoreNull || _owner.IsSwappingCatalog)) return;
                _category = value;
                _pendingCategory = null;
                RebuildPropertiesView();
                OnPropertyChanged(nameof(SelectedCategory));
                OnPropertyChanged(nameof(Properties));
                OnPropertyChanged(nameof(CategoryHint));
                if (!_loading)
                {
                    // A null category gives an empty list, so the property selection below becomes
                    // null.
                    var props = value?.Properties ?? new();
                    // Prefers the first concrete property over the "*" entry. "*" is chosen only
                    // when it is the only entry or the list has nothing else.
                    SelectedProperty = props.FirstOrDefault(p => p.Name != "*") ?? props.FirstOrDefault();
                    Changed();
                }
            }
        }

        public string CategoryName => _category?.Name ?? _pendingCategory ?? "";
        public string CategoryHint => _category?.Hint ?? "";

        /// <summary>Danh sách thuộc tính hiển thị — mọi property người dùng đã thêm cho
        /// danh mục này cũng hiện cùng lúc, dùng chung một vịnh Properties.</summary>
        public IReadOnlyList<FindPropertyInfo> Properties => _propertiesView;

        /// <summary>Tính lại <see cref="Properties"/>. Dựng một <c>List&lt;T&gt;</c> cấp thứ hai mỗi lần
        /// hỏi thuộc tính sẽ phá vỡ bí tên ngữ nghĩa (giá trị cũ vẫn chọn đúng sau phản khởi).</summary>
        private void RebuildPropertiesView()
        {
            // Makes a fresh snapshot list, so the view keeps its contents if the category's list
            // is changed later, until the next rebuild.
            IReadOnlyList<FindPropertyInfo>? list = _category?.Properties.ToList();
            _propertiesView = list ?? Array.Empty<FindPropertyInfo>();
        }

        /// <summary>Như <see cref="SelectedCategory"/>: <c>null</c> do ComboBox reset lúc nó bị ngắt
        /// Text-reset, không phải do người dùng dọn thuộc tính — giữ nguyên thay vì dội cả điều kiện.
        /// <c>SelectedIndex = -1</c> (Kiểm tra chéo dọn một tổ hợp không tồn tại ở catalog mới) vẫn
        /// dọn. Khi đang <see cref="BindNames"/>/<see cref="SelectedCategory"/> chưa bind xong,
        /// giá trị trống để giữ lại bản dựng/mở ở bản cũ (xem ghi chú trên <see cref="SelectedCategory"/>).</summary>
        public FindPropertyInfo? SelectedProperty
        {
            get => _property;
            set
            {
                if (ReferenceEquals(_property, value)) return;
                // Same guard as the category setter: a binding-induced null during a rebind or
                // catalog swap keeps the current property.
                if (value == null && (_ignoreNull || _owner.IsSwappingCatalog)) return;
                _property = value;
                _pendingProperty = null;
                OnPropertyChanged(nameof(SelectedProperty));
                OnPropertyChanged(nameof(PropertyHint));
                if (!_loading)
                {
                    Changed();
                    // Fire-and-forget. Exceptions are swallowed inside, and stale results are
                    // dropped by sequence number.
                    LoadSuggestionsAsync();
                }
            }
        }

        public string PropertyName => _property?.Name ?? _pendingProperty ?? "";
        /// <summary>
        /// Falls back to the display text when the hint is null or empty.
        /// </summary>
        public string PropertyHint => !string.IsNullOrEmpty(_property?.Hint) ? _property!.Hint : _property?.Display ?? "";

        public IReadOnlyList<FindOption<FindOperator>> Operators => FindOperators.Options;

        public FindOperator Operator
        {
            get => _operator;
            set { if (SetProperty(ref _operator, value)) { OnPropertyChanged(nameof(NeedsValue)); Changed(); } }
        }
        public bool NeedsValue => FindOperators.NeedsValue(_operator);

        /// <summary>Giá trị được giữ nguyên như người dùng gõ — <see cref="ToModel"/> mới cắt khoảng
        /// trắng, nên việc sửa tay không bị chặn.</summary>
        public string Value
        {
            get => _value;
            set { if (SetProperty(ref _value, value ?? "")) Changed(); }
        }

        /// <summary>Điều kiện đã khai báo và có thể hiểu được.</summary>
        public bool IsComplete => ToModel().IsComplete;

        private void Changed()
        {
            OnPropertyChanged(nameof(IsComplete));
            // Owner notifications are suppressed during loading. Load sends one after all fields
            // are set, so FindVM never sees a half-loaded condition.
            if (!_loading) _owner.OnConditionChanged();
        }

        /// <summary>Nạp điều kiện đã lưu. Một cặp (danh mục, thuộc tính) ở bản cũ có thể đổi tên hoặc
        /// bỏ ở bản mới — khi đó dòng giữ lại tên đã lưu để người dùng thấy chữ cũ thay vì trắng màn hình.</summary>
        public void Load(FindCondition? m)
        {
            if (m == null) return;
            _loading = true;
            try
            {
                Logic    = m.Logic;
                IsEnabled = m.Enabled;
                Operator = m.Operator;
                Value    = m.Value ?? "";
                BindNames(m.Category, m.Property);
            }
            finally { _loading = false; }
            // Sent after _loading is cleared, because Changed() skipped the owner while loading.
            OnPropertyChanged(nameof(IsComplete));
            _owner.OnConditionChanged();
            // Called explicitly because the property setter's own reload was skipped under
            // _loading.
            LoadSuggestionsAsync();
        }

        /// <summary>Tải lại danh sách từ catalog mới, giữ nguyên danh mục/thuộc tính đã chọn.</summary>
        internal void RebindCatalog(string? category, string? property)
        {
            _loading = true;
            try
            {
                OnPropertyChanged(nameof(Categories));
                BindNames(category, property);
            }
            finally { _loading = false; }
        }

        /// <summary>Chỉ xác lập trạng thái, không mở lại <see cref="SelectedCategory"/>/<see cref="SelectedProperty"/>
        /// setter (vốn định dọn dẹp khi đổi danh mục thủ công). Đổi bản catalog vừa tháo control khỏi giao
        /// diện, khiến DataContext/SelectedItem bị thả — <paramref name="category"/>/<paramref name="property"/>
        /// giữ lại tên đã lưu làm đích thay vì xoá.</summary>
        private void BindNames(string? category, string? property)
        {
            _pendingCategory = category;
            _pendingProperty = property;
            // Restores the previous flag instead of false, so a call made while the flag is
            // already set cannot turn it off early.
            var wasIgnoringNull = _ignoreNull;
            _ignoreNull = true;
            try
            {
                // Assigns the fields directly, bypassing the setters, so no default property is
                // auto-selected and no Changed() is raised.
                var info = _owner.ResolveCategory(category);
                FindPropertyInfo? prop = null;
                if (info != null && !string.IsNullOrEmpty(property))
                {
                    prop = info.FindProperty(property);
                    // Cấu hình đã lưu trỏ tới thuộc tính không còn trong catalog — tạo một mục tạm ngay trong danh sách thuộc tính của danh mục để bind được, thay vì mất SelectedProperty và tên thuộc tính đã lưu.
                    if (prop == null)
                    {
                        prop = new FindPropertyInfo { Name = property!, Display = property + " (không có trong mô hình hiện tại)", IsMissing = true };
                        // Changes the shared category's property list, so the placeholder is
                        // visible to every condition using this category. A later BindNames with
                        // the same name finds this entry through FindProperty instead of adding
                        // another.
                        info.Properties.Add(prop);
                    }
                }
                _category = info;
                _property = prop;
                RebuildPropertiesView();
                OnPropertyChanged(nameof(Categories));
                OnPropertyChanged(nameof(SelectedCategory));
                OnPropertyChanged(nameof(Properties));
                OnPropertyChanged(nameof(SelectedProperty));
                OnPropertyChanged(nameof(CategoryHint));
                OnPropertyChanged(nameof(PropertyHint));
            }
            finally { _ignoreNull = wasIgnoringNull; }
        }

        /// <summary>Dựng điều kiện từ trạng thái hiện tại; giá trị được cắt khoảng trắng.</summary>
        public FindCondition ToModel() => new()
        {
            Logic    = _logic,
            Category = CategoryName,
            Property = PropertyName,
            Operator = _operator,
            Value    = (_value ?? "").Trim(),
            Enabled  = _isEnabled,
        };

        /// <summary>Tải giá trị duy nhất của thuộc tính không đồng bộ; bỏ qua kết quả đến muộn khi người
        /// dùng đã đổi thuộc tính bởi <see cref="_suggestSeq"/> tăng sau mỗi lần gọi.</summary>
        private async Task LoadSuggestionsAsync()
        {
            var seq = ++_suggestSeq;
            var cat = CategoryName;
            var prop = PropertyName;
            try
            {
                // Runs on the thread pool. At most 400 values are requested, to keep the
                // suggestion list bounded.
                var values = await Task.Run(() => FindEngine.GetDistinctValues(cat, prop, 400));
                // A newer request was started after this one, so this result belongs to an older
                // category/property and is dropped.
                if (seq != _suggestSeq) return;
                var current = _value;
                var wasLoading = _loading;
                // Suppresses owner notifications while the collection is refilled.
                _loading = true;
                try
                {
                    ValueSuggestions.Clear();
                    foreach (var v in values) ValueSuggestions.Add(v);
                }
                finally { _loading = wasLoading; }
                // Nạp lại gợi ý có thể làm ô nhập đổi giá trị; khôi phục lại bản gốc.
                if (_value != current) { _value = current; OnPropertyChanged(nameof(Value)); }
            }
            catch
            {
                // mất gợi ý không phải lý do chặn việc chọn giá trị tự do trên đó
            }
        }
    }
}
