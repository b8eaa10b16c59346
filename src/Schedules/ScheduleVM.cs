using GalvoFen.Services;
using GalvoFen.Commands;
using GalvoFen.ViewModels;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;

namespace GalvoFen.Schedules
{
    public class ScheduleVM : BaseViewModel
    {
        private static readonly string[] DefaultCategories = new[]
        {
            // Kết cấu
            "IfcBeam", "IfcColumn", "IfcFooting", "IfcFoundation", "IfcMember",
            "IfcPile", "IfcPlate", "IfcRamp", "IfcRampFlight", "IfcRoof", "IfcSlab",
            "IfcStair", "IfcStairFlight", "IfcWall", "IfcWallStandardCase",
            // Kiến trúc
            "IfcCovering", "IfcCurtainWall", "IfcDoor", "IfcRailing", "IfcWindow",
            // Không gian
            "IfcSpace", "IfcZone",
            // MEP
            "IfcAirTerminal", "IfcBoiler", "IfcChiller", "IfcCoil", "IfcCompressor",
            "IfcDuctFitting", "IfcDuctSegment", "IfcElectricDistributionBoard",
            "IfcFan", "IfcFilter", "IfcFlowTerminal", "IfcLamp", "IfcLightFixture",
            "IfcPipeFitting", "IfcPipeSegment", "IfcPump", "IfcSanitaryTerminal",
            "IfcSensor", "IfcValve",
            // Khác
            "IfcBuildingElementProxy", "IfcFurnishingElement", "IfcFurniture",
            "IfcSystemFurnitureElement"
        };

        private string _ScheduleTitle;
        public string ScheduleTitle { get => _ScheduleTitle; set { _ScheduleTitle = value; OnPropertyChanged(nameof(ScheduleTitle)); } }

        private string _scheduleName = "Schedule 1";
        private string _lastAutoName = "Schedule 1";

        private string _selectedCategory = "";

        private Brush _ForegroundColor;
        public Brush ForegroundColor
        {
            get => _ForegroundColor;
            set
            {
                _ForegroundColor = value;
                // The colour is pushed into the selected column's format as a hex string. With no
                // column selected, only the picker value changes.
                if (SelectedChosen is not null)
                {

                    SelectedChosen.ForeColor = GetHexFromBrush(_ForegroundColor);
                }
                OnPropertyChanged(nameof(ForegroundColor));
            }
        }

        public string ScheduleName
        {
            get => _scheduleName;
            set { _scheduleName = value; OnPropertyChanged(nameof(ScheduleName)); }
        }

        public string SelectedCategory
        {
            get => _selectedCategory;
            set
            {
                // Empty values and re-selecting the same category are ignored. This keeps a
                // redundant reload and rename from happening when the UI echoes the current value.
                if (string.IsNullOrEmpty(value) || value == _selectedCategory) return;
                if (IsEditMode) return; // category không đổi khi sửa
                SetProperty(ref _selectedCategory, value);
                OnPropertyChanged(nameof(IsMultiCategory));

                // Tự đặt tên theo category nếu người dùng chưa tự đổi tên.
                var autoName = IsMultiCategory ? "Multi-Category Schedule" : $"{QtoCommonFields.StripIfcPrefix(_selectedCategory)} Schedule";
                // Auto-naming only replaces a name the user has not edited: a blank name, or one
                // equal to the last generated name. _lastAutoName is updated in every case, so the
                // next switch compares against the current auto name.
                if (string.IsNullOrWhiteSpace(_scheduleName) || _scheduleName.Trim() == _lastAutoName)
                    ScheduleName = autoName;
                _lastAutoName = autoName;

                // Multi: dựng sẵn danh sách Category choices (tick mặc định theo QtoCommonFields)
                if (IsMultiCategory)
                    BuildCategoryChoices(null);

                // Fire-and-forget. Exceptions from discovery are not observed here, and ordering
                // is handled by the version check inside.
                LoadFieldsAsync(); // Async — không block UI
            }
        }

        // === Multi-category: chọn nhiều mã IFC để gộp field chung (vd Price Data) ===
        public bool IsMultiCategory => QtoCommonFields.IsMultiCategory(_selectedCategory);

        /// <summary>Khi sửa lịch: không cho đổi category (trộn row khác category) ⇒ khóa lựa chọn & row qty.</summary>
        public bool IsCategoryEditable => !IsEditMode;

        public ObservableCollection<string> Categories { get; } = new();

        /// <summary>Danh sách mã Category kèm checkbox khi đang ở chế độ Multi-Category.</summary>
        public ObservableCollection<CategoryChoice> CategoryChoices { get; } = new();

        /// <summary>Nhãn nút chọn category: "3/6 Category" hoặc "Chọn Category..." (chế độ Multi).</summary>
        public string CategoryChoicesText
        {
            get
            {
                var n = CategoryChoices.Count(c => c.IsChecked);
                return n == 0 ? "Chọn Category..." : $"{n}/{CategoryChoices.Count} Category";
            }
        }

        private ObservableCollection<ScheduleField> _availableFields = new();
        public ObservableCollection<ScheduleField> AvailableFields
        {
            get => _availableFields;
            set { _availableFields = value; OnPropertyChanged(nameof(AvailableFields)); }
        }

        public ObservableCollection<ScheduleField> SelectedFields { get; } = new();

        private ScheduleField _selectedAvailable;
        public ScheduleField SelectedAvailable
        {
            get => _selectedAvailable;
            set { SetProperty(ref _selectedAvailable, value); AddFieldCommand.RaiseCanExecuteChanged(); }
        }

        private ScheduleField _selectedChosen;
        public ScheduleField SelectedChosen
        {
            get => _selectedChosen;
            set
            {
                SetProperty(ref _selectedChosen, value);
                OnPropertyChanged(nameof(HasSelectedChosen));

                RemoveFieldCommand.RaiseCanExecuteChanged();
                MoveUpCommand.RaiseCanExecuteChanged();
                MoveDownCommand.RaiseCanExecuteChanged();
            }
        }

        public bool HasSelectedChosen => _selectedChosen is not null;

        private bool _isLoadingFields;
        public bool IsLoadingFields
        {
            get => _isLoadingFields;
            set { SetProperty(ref _isLoadingFields, value); }
        }

        /// <summary>True khi đang sửa một schedule có sẵn: không thể đổi category.</summary>
        public bool IsEditMode { get; private set; }

        private string _editingId;

        // ── Commands ──
        public RelayCommand AddFieldCommand { get; private set; }
        public RelayCommand RemoveFieldCommand { get; private set; }
        public RelayCommand MoveUpCommand { get; private set; }
        public RelayCommand MoveDownCommand { get; private set; }
        public RelayCommand AddAllCommand { get; private set; }
        public RelayCommand RemoveAllCommand { get; private set; }
        public RelayCommand RemoveFormulaCommand { get; private set; }
        public RelayCommand AddParameterCommand { get; private set; }
        public RelayCommand FunctionCommand { get; private set; }
        public RelayCommand CombineCommand { get; private set; }
        public RelayCommand HelpCommand { get; private set; }
        public RelayCommand<Window> CloseCommand { get; set; }

        // ── Custom Parameters (for fx formula) ──
        // Formula Fields (fx expressions)
        public ObservableCollection<FormulaFieldItem> FormulaFields { get; set; } = new();

        // Combine Fields
        public ObservableCollection<CombineFieldItem> CombineFields { get; set; } = new();

        public ObservableCollection<CustomParameterItem> CustomParameters { get; set; } = new();

        // ── Qto chung field map ──
        public RelayCommand OpenQtoMapCommand { get; private set; }

        public ScheduleVM()
        {
            InitCommands();
            QtoCommonFields.ReloadUserMap();
        }

        /// <summary>
        /// Tạo VM ở chế độ SỬA một schedule đã lưu: nạp lại category, custom params,
        /// formulas, combine fields; field đã có sẵn được chọn lại theo thứ tự đã lưu
        /// (kèm định dạng).
        /// </summary>
        public ScheduleVM(QuantityScheduleDefinition existing)
        {
            IsEditMode = true;
            _editingId = existing.Id;
            _scheduleName = existing.Name;
            // Any stored multi-category string is shown as the single "<Multi-Category>" entry.
            // The included codes are parsed back from existing.Category just below.
            _selectedCategory = QtoCommonFields.IsMultiCategory(existing.Category)
                ? "<Multi-Category>" : existing.Category;
            InitCommands();
            QtoCommonFields.ReloadUserMap();

            // The constructor fills categories directly rather than through LoadCategoriesAsync.
            // The saved category is appended if the index no longer has it, so the combo can still
            // show the selection.
            FillCategories(PsetsDataService.Instance.GetCategories());
            if (!string.IsNullOrEmpty(_selectedCategory) && !Categories.Contains(_selectedCategory))
                Categories.Add(_selectedCategory);

            if (IsMultiCategory)
                BuildCategoryChoices(QtoCommonFields.ParseIncludedCategories(existing.Category));

            // Formats of formula, combine and custom columns are stored under the prefixes "fx_",
            // "cb_" and "cp_". These must match the keys written in BuildDefinition, or the
            // formats will not round-trip.
            FormulaFields.Clear();
            foreach (var f in existing.FormulaFields)
            {
                var item = new FormulaFieldItem { Name = f.Name, Expression = f.Expression };
                if (existing.ColumnFormats.TryGetValue("fx_" + f.Name, out var fmt))
                    item.LoadFromFormat(fmt);
                FormulaFields.Add(item);
            }
            foreach (var cf in existing.CombineFields)
            {
                var item = new CombineFieldItem { Name = cf.Name };
                foreach (var seg in cf.Segments)
                    item.Segments.Add(new CombineSegment { Type = seg.Type, Value = seg.Value, Before = seg.Before, After = seg.After });
                if (existing.ColumnFormats.TryGetValue("cb_" + cf.Name, out var fmt))
                    item.LoadFromFormat(fmt);
                CombineFields.Add(item);
            }
            // Khôi phục các cột tự tạo (không nằm trong danh sách field khả dụng)
            foreach (var c in existing.CustomParameters)
            {
                var item = new CustomParameterItem
                {
                    Name = c.Name, DefaultValue = c.DefaultValue, Description = c.Description,
                    Type = c.Type, QuantityField = c.QuantityField, Multiplier = c.Multiplier
                };
                if (existing.ColumnFormats.TryGetValue("cp_" + c.Name, out var fmt))
                    item.LoadFromFormat(fmt);
                CustomParameters.Add(item);
            }

            // Discard: loading continues after construction, and the lists start empty until it
            // completes.
            _ = LoadFieldsForEditAsync(existing.Columns, existing.ColumnFormats);
        }

        /// <summary>
        /// Nạp trường cho chế độ sửa: cột đã lưu (bất kể còn/không còn trong index) được
        /// đưa vào Selected theo đúng thứ tự lưu; phần còn lại đưa vào Available.
        /// </summary>
        private async Task LoadFieldsForEditAsync(List<string> savedColumns, Dictionary<string, ColumnFormat> savedFormats = null)
        {
            // The whole reload runs on the UI thread because it clears and refills bound
            // collections. Discovery itself goes to Task.Run, and the await resumes on the
            // dispatcher before the lists are touched.
            await Application.Current.Dispatcher.InvokeAsync(async () =>
            {
                IsLoadingFields = true;
                AvailableFields.Clear();
                SelectedFields.Clear();

                var cats = GetDiscoverCategories();
                var multi = IsMultiCategory;
                var all = await Task.Run(() => DiscoverFields(cats, multi));

                // Trường gốc không cho trùng tên — lấy một bản duy nhất mỗi tên
                var byName = all.GroupBy(f => f.Name).ToDictionary(g => g.Key, g => g.First());

                // Saved column order is kept exactly. A column no longer found in the data still
                // gets a placeholder field, so saving again does not silently drop it.
                foreach (var colName in savedColumns)
                {
                    if (byName.TryGetValue(colName, out var found))
                    {
                        // Áp định dạng đã lưu SAU KHI xác định đúng trường gốc (theo
                        // tên + nguồn), tránh gán nhầm giữa các trường cùng tên
                        if (savedFormats != null && savedFormats.TryGetValue(colName, out var fmt))
                            found.LoadFromFormat(fmt);
                        SelectedFields.Add(found);
                    }
                    else
                    {
                        // Placeholder display names drop the "Prop_" (5 chars) or "Qty_" (4 chars)
                        // prefix. For example, "Qty_NetVolume" is shown as "NetVolume". Source
                        // "Saved" marks it as not discovered.
                        var sf = new ScheduleField
                        {
                            Name = colName,
                            DisplayName = colName.StartsWith("Prop_") ? colName.Substring(5)
                                        : colName.StartsWith("Qty_") ? colName.Substring(4)
                                        : colName,
                            Source = "Saved"
                        };
                        if (savedFormats != null && savedFormats.TryGetValue(colName, out var fmt))
                            sf.LoadFromFormat(fmt);
                        SelectedFields.Add(sf);
                    }
                }

                // Available is filled from the discovered list minus every saved column name, so a
                // field never shows in both lists.
                var chosenSet = new HashSet<string>(savedColumns);
                var rest = new ObservableCollection<ScheduleField>();
                foreach (var f in all)
                    if (!chosenSet.Contains(f.Name)) rest.Add(f);

                AvailableFields = new ObservableCollection<ScheduleField>(SortFields(rest));
                IsLoadingFields = false;
                AddAllCommand.RaiseCanExecuteChanged();
                RemoveAllCommand.RaiseCanExecuteChanged();
            });
        }

        private void InitCommands()
        {
            CloseCommand = new RelayCommand<Window>(p => p?.Close());
            HelpCommand = new RelayCommand(p => Process.Start(new ProcessStartInfo(HelpURL.HelpSchedule) { UseShellExecute = true }));

            AddFieldCommand = new RelayCommand(AddField, () => SelectedAvailable != null);
            RemoveFieldCommand = new RelayCommand(RemoveField, () => SelectedChosen != null);
            MoveUpCommand = new RelayCommand(MoveUp, () => SelectedChosen != null && SelectedFields.IndexOf(SelectedChosen) > 0);
            MoveDownCommand = new RelayCommand(MoveDown, () => SelectedChosen != null && SelectedFields.IndexOf(SelectedChosen) < SelectedFields.Count - 1);

            AddAllCommand = new RelayCommand(AddAll, () => AvailableFields.Count > 0);
            RemoveAllCommand = new RelayCommand(RemoveAll, () => SelectedFields.Count > 0);
            AddParameterCommand = new RelayCommand(AddParameter);
            FunctionCommand = new RelayCommand(AddFunction);
            CombineCommand = new RelayCommand(AddCombine);
            OpenQtoMapCommand = new RelayCommand(OpenQtoMap);
        }

        private int _loadFieldsVersion;

        private async Task LoadFieldsAsync()
        {
            if (string.IsNullOrEmpty(_selectedCategory)) return;
            // Each call takes a new version number, so a slower, older discovery finishing after a
            // newer one is dropped and cannot overwrite AvailableFields. Only the latest request
            // clears IsLoadingFields; an abandoned one leaves it as is.
            var version = ++_loadFieldsVersion;

            IsLoadingFields = true;

            var ListProperties = new ObservableCollection<ScheduleField>();

            var cats = GetDiscoverCategories();
            var multi = IsMultiCategory;
            var list = await Task.Run(() => DiscoverFields(cats, multi));

            // Bỏ qua kết quả cũ nếu người dùng đã chọn category khác
            if (version != _loadFieldsVersion) return;

            foreach (var f in list)
            {
                // Fields already in SelectedFields are left out, so switching category or ticking
                // choices never puts a selected field in both lists. Matching is by Name only.
                bool alreadySelected = SelectedFields.Any(s => s.Name == f.Name);
                if (!alreadySelected)
                    ListProperties.Add(f);
            }


            AvailableFields = new ObservableCollection<ScheduleField>(SortFields(ListProperties));

            IsLoadingFields = false;
            AddAllCommand.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Sắp field: nhóm Qto chung theo thứ tự định sẵn;
        /// còn lại theo tên hiển thị.
        /// </summary>
        private static IEnumerable<ScheduleField> SortFields(IEnumerable<ScheduleField> fields)
            => fields
                .OrderBy(f =>
                {
                    // Fields not in the common Qto list sort after all of them (int.MaxValue).
                    // They are then ordered by display name.
                    var i = QtoCommonFields.IndexOf(f.Name);
                    return i < 0 ? int.MaxValue : i;
                })
                .ThenBy(f => f.DisplayName);

        /// <summary>Danh sách Category để index (1 phần tử ở chế độ đơn, nhiều ở chế độ Multi).</summary>
        private List<string> GetDiscoverCategories()
        {
            // In single mode an empty category gives an empty list. In multi mode only ticked
            // choices are used, so with none ticked discovery sees no categories.
            if (!IsMultiCategory)
                return string.IsNullOrEmpty(_selectedCategory) ? new List<string>() : new List<string> { _selectedCategory };
            return CategoryChoices.Where(c => c.IsChecked).Select(c => c.Name).ToList();
        }

        /// <summary>
        /// Tập field: Qto chung (khởi điểm) + các field tìm thấy trong dữ liệu;
        /// field trùng tên Qto chung bị bỏ qua.
        /// Dùng chung cho pha tìm field (LoadFieldsAsync) và pha nạp lại để sửa
        /// (LoadFieldsForEditAsync) — đều qua GetDiscoverCategories nên tự lấy đúng
        /// category đang chọn.
        /// </summary>
        private static List<ScheduleField> DiscoverFields(IReadOnlyList<string> categories, bool multi)
        {
            var svc = PsetsDataService.Instance;
            var result = BuildCommonQtoFields();

            // Without any loaded data, only the common Qto fields plus four basic attributes are
            // offered.
            if (!svc.IsLoaded && !svc.HasBeltarixData)
            {
                result.AddRange(new List<ScheduleField>
                {
                    new() { Name = "EntityLabel", DisplayName = "ID", Source = "Attribute", Group = "Identity" },
                    new() { Name = "Name", DisplayName = "Name", Source = "Attribute", Group = "Identity" },
                    new() { Name = "ExpressType", DisplayName = "IFC Type", Source = "Attribute", Group = "Identity" },
                    new() { Name = "Level", DisplayName = "Level / Tầng", Source = "Attribute", Group = "Identity" },
                });
                return result;
            }

            // Tuple order is name, display name, group, source. The numeric arguments (100 single,
            // 60 multi) are passed to the service as given.
            List<(string n, string d, string g, string s)> list;
            if (!multi)
                list = svc.DiscoverFields(categories.FirstOrDefault() ?? "", 100);
            else
                list = svc.DiscoverFieldsMulti(categories, 60);

            // Qto chung đi trước; field riêng trùng tên bị bỏ qua.
            var seen = new HashSet<string>(result.Select(f => f.Name));
            foreach (var (n, d, g, s) in list)
            {
                if (seen.Add(n))
                    result.Add(new ScheduleField { Name = n, DisplayName = d, Group = g, Source = s });
            }
            return result;
        }

        /// <summary>
        /// Khởi điểm schedule: các field Qto chung.
        /// </summary>
        private static List<ScheduleField> BuildCommonQtoFields()
            => QtoCommonFields.All
                .Select(a => new ScheduleField
                {
                    Name = a.Item1,
                    DisplayName = a.Item1,
                    Group = "Qto chung",
                    Source = $"Qto chung · {a.Item2}"
                })
                .ToList();

        public async Task LoadCategoriesAsync()
        {
            await Task.Run(() =>
            {
                var svc = PsetsDataService.Instance;
                var categories = svc.GetCategories();
                Application.Current.Dispatcher.Invoke(() => FillCategories(categories));
            });
        }

        private void FillCategories(IReadOnlyCollection<string> categories)
        {
            Categories.Clear();
            // Mục Multi-Category luôn nằm đầu danh sách.
            Categories.Add("<Multi-Category>");
            // An empty index falls back to DefaultCategories. The "<Multi-Category>" entry is
            // still first in both cases.
            if (categories.Count == 0)
            {
                // Không có category → fallback danh sách Category phổ biến
                foreach (var c in DefaultCategories) Categories.Add(c);
                return;
            }
            foreach (var c in categories) Categories.Add(c);
        }

        /// <summary>
        /// Dựng danh sách Category kèm checkbox khi chọn Multi-Category.
        /// <paramref name="preselected"/> != null (đang sửa schedule) ⇒ tick đúng danh sách đã lưu;
        /// mặc định ⇒ tick theo QtoCommonFields.IsIncludedByDefault.
        /// </summary>
        private void BuildCategoryChoices(IReadOnlyCollection<string> preselected)
        {
            // Handlers are detached before clearing, so old choices stop triggering field reloads
            // once they are replaced.
            foreach (var c in CategoryChoices)
                c.PropertyChanged -= CategoryChoice_PropertyChanged;
            CategoryChoices.Clear();

            var names = PsetsDataService.Instance.GetCategories();
            if (names.Count == 0)
                names = DefaultCategories.ToList();

            // An empty preselected list is treated like null, and the default ticks apply.
            var useSaved = preselected != null && preselected.Count > 0;
            foreach (var n in names)
            {
                var check = useSaved
                    ? preselected.Contains(n, StringComparer.OrdinalIgnoreCase)
                    : QtoCommonFields.IsIncludedByDefault(n);
                AddCategoryChoice(n, check);
            }
            // Category đã lưu nhưng hiện không còn trong index → vẫn hiển thị (để tick đúng)
            if (useSaved)
            {
                // Saved categories missing from the index are added as ticked, so they still count
                // toward the saved selection. Comparison ignores case.
                foreach (var cat in preselected)
                    if (!CategoryChoices.Any(c => string.Equals(c.Name, cat, StringComparison.OrdinalIgnoreCase)))
                        AddCategoryChoice(cat, true);
            }

            OnPropertyChanged(nameof(CategoryChoicesText));
        }

        private void AddCategoryChoice(string name, bool isChecked)
        {
            var c = new CategoryChoice { Name = name, IsChecked = isChecked };
            c.PropertyChanged += CategoryChoice_PropertyChanged;
            CategoryChoices.Add(c);
        }

        /// <summary>Tick/bỏ category ⇒ cập nhật nhãn và nạp lại danh sách field.</summary>
        private void CategoryChoice_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Each tick change reloads fields. Rapid toggles rely on the version check in
            // LoadFieldsAsync so that only the last result applies.
            if (e.PropertyName != nameof(CategoryChoice.IsChecked)) return;
            OnPropertyChanged(nameof(CategoryChoicesText));
            LoadFieldsAsync();
        }

        public void RefreshCategoryChoicesText() => OnPropertyChanged(nameof(CategoryChoicesText));

        /// <summary>Multi-Category: bắt phải chọn ít nhất một Category để nạp trường (hỗ trợ thông báo ở UI).</summary>
        public bool HasValidCategorySelection =>
            !IsMultiCategory || CategoryChoices.Any(c => c.IsChecked);

        private void OpenQtoMap()
        {
            // Category đang chọn (chế độ đơn) → tự tick Category đó ở cửa sổ ánh xạ
            var focus = IsMultiCategory ? null : _selectedCategory;
            try
            {
                var wnd = new QtoFieldMapWIN(focus);
                // Owner is the active window when there is one, so the dialog stays on top of it.
                // Without an active window it opens unowned.
                var owner = Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive);
                if (owner is not null && !ReferenceEquals(owner, wnd))
                    wnd.Owner = owner;
                wnd.ShowDialog();
            }
            catch (Exception ex)
            {
                BTMessage.ShowError("Không mở được cửa sổ ánh xạ biến Qto chung.", ex);
            }
        }

        // ── Các phương thức xử lý ──
        private void AddField()
        {
            // The guard repeats the CanExecute condition, because commands can be executed while
            // it is stale.
            if (SelectedAvailable == null) return;
            var f = SelectedAvailable;
            AvailableFields.Remove(f);
            SelectedFields.Add(f);
            SelectedChosen = f;
            AddAllCommand.RaiseCanExecuteChanged();
            RemoveAllCommand.RaiseCanExecuteChanged();
        }

        private void RemoveField()
        {
            if (SelectedChosen == null) return;
            var f = SelectedChosen;
            SelectedFields.Remove(f);
            AvailableFields.Add(f);
            // Selecting the returned field in Available lets the user add it back right away. It
            // is appended at the end rather than re-sorted.
            SelectedAvailable = f;
            AddAllCommand.RaiseCanExecuteChanged();
            RemoveAllCommand.RaiseCanExecuteChanged();
        }

        private void AddAll()
        {
            // ToList snapshots the items before Clear, keeping the current order.
            foreach (var f in AvailableFields.ToList()) SelectedFields.Add(f);
            AvailableFields.Clear();
            AddAllCommand.RaiseCanExecuteChanged();
            RemoveAllCommand.RaiseCanExecuteChanged();
        }

        private void RemoveAll()
        {
            foreach (var f in SelectedFields.ToList()) AvailableFields.Add(f);
            SelectedFields.Clear();
            AddAllCommand.RaiseCanExecuteChanged();
            RemoveAllCommand.RaiseCanExecuteChanged();
        }

        private void MoveUp()
        {
            if (SelectedChosen == null) return;
            var i = SelectedFields.IndexOf(SelectedChosen);
            if (i > 0)
            {
                // Move raises a single Move notification, so the selected item stays selected in
                // the bound list.
                SelectedFields.Move(i, i - 1);
                MoveUpCommand.RaiseCanExecuteChanged();
                MoveDownCommand.RaiseCanExecuteChanged();
            }
        }

        private void MoveDown()
        {
            if (SelectedChosen == null) return;
            var i = SelectedFields.IndexOf(SelectedChosen);
            if (i < SelectedFields.Count - 1)
            {
                SelectedFields.Move(i, i + 1);
                MoveUpCommand.RaiseCanExecuteChanged();
                MoveDownCommand.RaiseCanExecuteChanged();
            }
        }

        private void AddParameter()
        {
            new ScheduleAddVM(this);
            var wnd = new ScheduleAddWIN(this);
            wnd.ShowDialog();
        }

        private void AddFunction()
        {
            new ScheduleFunVM(this);
            var wnd = new ScheduleFunWIN(this);
            wnd.ShowDialog();
        }

        private void AddCombine()
        {
            var vm = new ScheduleComVM(this);
            var wnd = new ScheduleComWIN { DataContext = vm };
            wnd.ShowDialog();
        }

        // ── Xây dựng model để lưu ──
        public QuantityScheduleDefinition BuildDefinition()
        {
            // Editing keeps the original Id, so saving replaces the same definition. A new
            // schedule gets a fresh GUID.
            var def = new QuantityScheduleDefinition
            {
                Id = _editingId ?? Guid.NewGuid().ToString(),
                Name = _scheduleName.Trim(),
                Category = IsMultiCategory
                    ? QtoCommonFields.BuildMultiCategory(CategoryChoices.Where(c => c.IsChecked).Select(c => c.Name))
                    : _selectedCategory,
                Columns = SelectedFields.Select(f => f.Name).ToList()
            };

            // Lưu cấu hình định dạng từng cột
            foreach (var c in SelectedFields)
                def.ColumnFormats[c.Name] = c.ToColumnFormat();
            // QTO field CUSTOM không nằm trong danh sách trường gốc → lưu riêng
            def.CustomParameters = CustomParameters
                .Where(p => !string.IsNullOrWhiteSpace(p.Name))
                .Select(p => new CustomParameter
                {
                    Name = p.Name,
                    DefaultValue = p.DefaultValue,
                    Description = p.Description,
                    Type = p.Type,
                    QuantityField = p.QuantityField,
                    Multiplier = p.Multiplier
                })
                .ToList();
            // Định dạng của cột tự tạo (dùng khóa tiền tố như preview)
            foreach (var p in CustomParameters.Where(p => !string.IsNullOrWhiteSpace(p.Name)))
                def.ColumnFormats["cp_" + p.Name] = p.ToColumnFormat();

            // FormulaFields (VM → Model)
            def.FormulaFields = FormulaFields
                .Where(f => !string.IsNullOrWhiteSpace(f.Name) && !string.IsNullOrWhiteSpace(f.Expression))
                .Select(f => f.ToModel())
                .ToList();
            // The format is written for any named formula, even one skipped above for an empty
            // expression.
            foreach (var f in FormulaFields.Where(f => !string.IsNullOrWhiteSpace(f.Name)))
                def.ColumnFormats["fx_" + f.Name] = f.ToColumnFormat();

            def.CombineFields = CombineFields
                .Where(f => !string.IsNullOrWhiteSpace(f.Name) && f.Segments.Count > 0)
                .Select(f => f.ToModel())
                .ToList();
            // Unlike the other lists, combine formats are written for every item, including
            // unnamed ones, whose key is just "cb_".
            foreach (var f in CombineFields)
                def.ColumnFormats["cb_" + f.Name] = f.ToColumnFormat();

            return def;
        }
        /// <summary>
        /// Only SolidColorBrush has a single colour; any other brush yields transparent black. The
        /// format is #AARRGGBB, for example opaque red gives "#FFFF0000".
        /// </summary>
        public string GetHexFromBrush(System.Windows.Media.Brush brush)
        {
            if (brush is System.Windows.Media.SolidColorBrush solidBrush)
            {
                System.Windows.Media.Color color = solidBrush.Color;
                return $"#{color.A:X2}{color.R:X2}{color.G:X2}{color.B:X2}";
            }

            return "#00000000"; // Trả về nếu Brush không phải là SolidColorBrush
        }
    }
}
