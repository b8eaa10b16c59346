/*
 * A WPF window for editing one clash test definition: its name, clash type, tolerance and two
 * element selections, A and B. The constructor fills the combo boxes from the definition. The
 * mode, scope and value handlers then run the same chain for the changed side: rebuild the value
 * list, show or hide rows, and re-resolve the live element count. The definition object passed in
 * is edited in place, and OK writes the validated values back to it and exposes it as Result.
 * Callers that host the window modelessly must open it through ShowModeless, so that closing uses
 * Close() instead of DialogResult.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using GalvoFen.Models;
using GalvoFen.Services;

namespace GalvoFen.Clash
{
    public partial class ClashTestDialog : Window
    {
        /// <summary>
        /// The object being edited; OK writes the validated fields into this same instance and
        /// returns it as Result.
        /// </summary>
        private readonly ClashTestDefinition _def;
        /// <summary>
        /// Names of the other tests, trimmed and compared ignoring case, so "Test 1 " here blocks a
        /// new name "test 1".
        /// </summary>
        private readonly HashSet<string> _otherTestNames;
        /// <summary>
        /// Hard upper limit in metres; OkButton_Click rejects a tolerance of 12 outright.
        /// </summary>
        private const double MaxTolerance = 10d;
        /// <summary>
        /// Above this many metres OK asks for confirmation instead of rejecting, e.g. 1.5 prompts
        /// and 0.5 passes silently.
        /// </summary>
        private const double WarnTolerance = 1d;
        /// <summary>
        /// Null after Cancel, the edited definition after a successful OK; in modeless use this is
        /// the only outcome signal, since CloseWith ignores its flag there.
        /// </summary>
        public ClashTestDefinition Result { get; private set; }

        // True when shown modeless (CLASH tab right panel) - OK/Cancel then closes
        // instead of just setting DialogResult (which requires a modal window).
        private bool _modeless;

        /// <summary>
        /// Must be used instead of Show() for panel hosting; otherwise CloseWith would set
        /// DialogResult on a non-modal window.
        /// </summary>
        public void ShowModeless()
        {
            _modeless = true;
            Show();
        }

        private void CloseWith(bool ok)
        {
            if (_modeless)
            {
                Close();
                return;
            }
            // On a modal window, setting DialogResult also closes it and makes ShowDialog return
            // this value.
            DialogResult = ok;
        }

        /// <summary>
        /// With no other names given, the duplicate-name set is empty and any non-empty name passes
        /// that check.
        /// </summary>
        public ClashTestDialog(ClashTestDefinition def) : this(def, null) { }

        public ClashTestDialog(ClashTestDefinition def, IEnumerable<string> otherTestNames)
        {
            InitializeComponent();
            _otherTestNames = new HashSet<string>(
                (otherTestNames ?? Enumerable.Empty<string>()).Select(n => (n ?? "").Trim()),
                StringComparer.OrdinalIgnoreCase);
            // A null argument yields a fresh definition, so every later step can read _def without
            // null checks.
            _def = def ?? new ClashTestDefinition();
            // 'Manual' mode nay la nut A_Current/B_Current (GlobalIds) - cac lua chon dat coi.
            if (_def.SelectionA.Mode == ClashSelectionMode.Manual)
                _def.SelectionA.Mode = ClashSelectionMode.Model;
            if (_def.SelectionB.Mode == ClashSelectionMode.Manual)
                _def.SelectionB.Mode = ClashSelectionMode.Model;

            TbName.Text = _def.Name;
            // Shown with up to three decimals in invariant culture, e.g. 0.05 stays "0.05" and
            // 0.12345 becomes "0.123".
            TbTolerance.Text = _def.Tolerance.ToString("0.###", CultureInfo.InvariantCulture);

            // The items are boxed ClashType values, so SelectedItem can be cast straight back to
            // ClashType.
            CbType.ItemsSource = Enum.GetValues(typeof(ClashType));
            CbType.SelectedItem = _def.Type;
            UpdateTypeHint(_def.Type);

            // Mode lists
            CbA_Mode.ItemsSource = ModeOptions;
            CbA_Mode.DisplayMemberPath = "Value";
            CbA_Mode.SelectedValuePath = "Key";
            CbB_Mode.ItemsSource = ModeOptions;
            CbB_Mode.DisplayMemberPath = "Value";
            CbB_Mode.SelectedValuePath = "Key";

            // Model scope + initial selections
            LoadModelScopeOptions(CbA_ModelScope, includeAll: true);
            LoadModelScopeOptions(CbB_ModelScope, includeAll: true);
            // Mode and scope are set after the lists exist; a null ModelId maps to "", which
            // matches the "all models" entry added by LoadModelScopeOptions.
            CbA_Mode.SelectedValue = _def.SelectionA.Mode;
            CbB_Mode.SelectedValue = _def.SelectionB.Mode;
            CbA_ModelScope.SelectedValue = _def.SelectionA.ModelId ?? "";
            CbB_ModelScope.SelectedValue = _def.SelectionB.ModelId ?? "";

            // Value lists must be rebuilt for the final mode and scope before the stored value is
            // selected, or SelectedValue would find no matching item.
            RefreshValueOptions(true);
            RefreshValueOptions(false);
            CbA_Value.SelectedValue = InitialValueOf(_def.SelectionA);
            CbB_Value.SelectedValue = InitialValueOf(_def.SelectionB);
            UpdateSideVisibility(true);
            UpdateSideVisibility(false);
            RefreshCount(true);
            RefreshCount(false);

            // Focus waits for Loaded because the text box cannot take focus before the window is
            // shown.
            Loaded += (_, _) => TbName.Focus();
        }

        /// <summary>
        /// Every mode other than Level and Set falls to Category; for Model and CurrentSelection
        /// the value list is empty, so nothing gets selected.
        /// </summary>
        private static string InitialValueOf(ClashSelectionSpec spec) => spec.Mode switch
        {
            ClashSelectionMode.Level => spec.LevelName,
            ClashSelectionMode.Set => spec.SetId,
            _ => spec.Category
        };

        /// <summary>
        /// Manual is not offered here, which is why the constructor remaps it to Model before these
        /// options are bound.
        /// </summary>
        private static readonly List<KeyValuePair<ClashSelectionMode, string>> ModeOptions = new()
        {
            new(ClashSelectionMode.Model, "Theo Model"),
            new(ClashSelectionMode.Level, "Theo Level"),
            new(ClashSelectionMode.Category, "Theo Category (IFC Type)"),
            new(ClashSelectionMode.CurrentSelection, "Lựa chọn 3D hiện tại"),
            new(ClashSelectionMode.Set, "Theo Set (Search/Select ở panel Set)")
        };

        // Dropdown Model chỉ lấy từ registry (RegisterIfcModel) - đúng tên file đang mở.
        private static void LoadModelScopeOptions(ComboBox cb, bool includeAll)
        {
            // The "" key stands for all models; readers of the scope combo turn it back into a
            // null ModelId.
            var opts = new List<KeyValuePair<string, string>>();
            if (includeAll) opts.Add(new KeyValuePair<string, string>("", "Tất cả model"));
            foreach (var (id, name) in PsetsDataService.Instance.GetLoadedModels())
                opts.Add(new KeyValuePair<string, string>(id, name));
            cb.ItemsSource = opts;
            cb.DisplayMemberPath = "Value";
            cb.SelectedValuePath = "Key";
        }

        // ---- Mode/Model changed: re-list Level/Category/Set options ------------

        private void RefreshValueOptions(bool isSideA)
        {
            // Level and Category lists come from the resolver filtered by the chosen model; Set
            // lists are not filtered by model.
            var mode = (ClashSelectionMode)(isSideA ? CbA_Mode : CbB_Mode).SelectedValue;
            var scopeCb = isSideA ? CbA_ModelScope : CbB_ModelScope;
            var valueCb = isSideA ? CbA_Value : CbB_Value;
            var modelId = (string)scopeCb.SelectedValue;
            // An empty key (the all-models entry) becomes null, so the resolver lists values
            // across every loaded model.
            if (string.IsNullOrEmpty(modelId)) modelId = null;

            if (mode == ClashSelectionMode.Set)
            {
                // Reset ItemsSource truoc: set 2 lan lien tiep se destructively clear
                // SelectedValuePath neu cung gia tri tren item.
                valueCb.ItemsSource = null;
                valueCb.DisplayMemberPath = "Value";
                valueCb.SelectedValuePath = "Key";
                valueCb.ItemsSource = ClashSelectionResolver.GetAvailableSets();
                return;
            }

            // Model and CurrentSelection get an empty list, which leaves the value combo blank
            // while its row is hidden.
            var items = mode == ClashSelectionMode.Level
                ? ClashSelectionResolver.GetAvailableLevels(modelId)
                : mode == ClashSelectionMode.Category
                    ? ClashSelectionResolver.GetAvailableCategories(modelId)
                    : new List<string>();
            // Plain strings need empty paths, so SelectedValue is the string itself and matches
            // LevelName or Category directly.
            valueCb.ItemsSource = null;
            valueCb.DisplayMemberPath = "";
            valueCb.SelectedValuePath = "";
            valueCb.ItemsSource = items;
        }

        private void UpdateSideVisibility(bool isSideA)
        {
            // A null mode is treated as Model, which shows only the scope row.
            var mode = (ClashSelectionMode)((isSideA ? CbA_Mode : CbB_Mode).SelectedValue ?? ClashSelectionMode.Model);
            var rowScope = isSideA ? RowA_ModelScope : RowB_ModelScope;
            var lblScope = isSideA ? LblA_ModelScope : LblB_ModelScope;
            var rowValue = isSideA ? RowA_Value : RowB_Value;
            var lblValue = isSideA ? LblA_Value : LblB_Value;
            var rowCurrent = isSideA ? RowA_Current : RowB_Current;

            // CurrentSelection and Set do not use a model scope, so that row is hidden; for Set
            // the value row still shows the set list.
            var usesCurrent = mode is ClashSelectionMode.CurrentSelection or ClashSelectionMode.Set;
            rowScope.Visibility = usesCurrent ? Visibility.Collapsed : Visibility.Visible;
            lblScope.Text = mode == ClashSelectionMode.Model ? "Model" : "Model (tùy chọn)";
            rowValue.Visibility = mode is ClashSelectionMode.Level or ClashSelectionMode.Category or ClashSelectionMode.Set
                ? Visibility.Visible : Visibility.Collapsed;
            lblValue.Text = mode switch
            {
                ClashSelectionMode.Level => "Level",
                ClashSelectionMode.Set => "Set",
                _ => "Category (IFC Type)"
            };
            // The pick-from-3D button row appears only for CurrentSelection; for example, Level
            // shows scope "Model (tùy chọn)" plus a "Level" value row.
            rowCurrent.Visibility = mode == ClashSelectionMode.CurrentSelection ? Visibility.Visible : Visibility.Collapsed;
        }

        private void RefreshCount(bool isSideA)
        {
            // Counts are resolved from the live UI state, not from _def, so they reflect unsaved
            // choices.
            var spec = BuildSpecFromUi(isSideA);
            var ids = ClashSelectionResolver.Resolve(spec);
            (isSideA ? TbA_Count : TbB_Count).Text = $"{ids.Count} elements";
        }

        private ClashSelectionSpec BuildSpecFromUi(bool isSideA)
        {
            var modeCb = isSideA ? CbA_Mode : CbB_Mode;
            var scopeCb = isSideA ? CbA_ModelScope : CbB_ModelScope;
            var valueCb = isSideA ? CbA_Value : CbB_Value;
            // Only CurrentSelection and Set read from the stored side, to get the GlobalIds picked
            // by the buttons and a fallback set name.
            var curSpec = isSideA ? _def.SelectionA : _def.SelectionB;
            var mode = (ClashSelectionMode)(modeCb.SelectedValue ?? ClashSelectionMode.Model);
            // An "as" cast plus the empty check means a missing selection and the all-models entry
            // both give null.
            string modelId = scopeCb.SelectedValue as string;
            if (string.IsNullOrEmpty(modelId)) modelId = null;

            var spec = new ClashSelectionSpec { Mode = mode };
            switch (mode)
            {
                case ClashSelectionMode.Model:
                    spec.ModelId = modelId;
                    break;
                case ClashSelectionMode.Level:
                    spec.ModelId = modelId;
                    spec.LevelName = valueCb.SelectedValue as string;
                    break;
                case ClashSelectionMode.Category:
                    spec.ModelId = modelId;
                    spec.Category = valueCb.SelectedValue as string;
                    break;
                case ClashSelectionMode.CurrentSelection:
                    // A new list is made, so a later button click that replaces _def's list cannot
                    // change a spec already built.
                    spec.GlobalIds = new List<int>(curSpec.GlobalIds);
                    break;
                case ClashSelectionMode.Set:
                    spec.SetId = valueCb.SelectedValue as string;
                    // If the selected item is not a key/value pair, the previously stored SetName
                    // is kept.
                    spec.SetName = (valueCb.SelectedItem is KeyValuePair<string, string> kv) ? StripSetIcon(kv.Value) : curSpec.SetName;
                    break;
            }
            return spec;
        }

        // ComboBox value = "🙋 Tên Set" (icon + space, xem SetPanel.DomainIcon).
        // Lưu thêm SetName (không kèm icon) để resolver khỏi cần lookup lần 2; chỉ cắt
        // khi khoảng trắng đầu tiên nằm trong 3 ký tự đầu (icon + space).
        private static string StripSetIcon(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            int sep = text.IndexOf(' ');
            // Cuts only when the first space is at index 1 to 3: an emoji (two UTF-16 chars) plus
            // a space gives index 2, so "🙋 Tên Set" becomes "Tên Set", while "Level 12" (space at
            // 5) and "Pipes" (no space) are returned unchanged.
            if (sep <= 0 || sep > 3) return text;
            return text.Substring(sep + 1);
        }

        private void CbType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Guards against the event firing during InitializeComponent before the hint text
            // block is assigned.
            if (TbTypeHint == null) return;
            var type = (ClashType)(CbType.SelectedItem ?? ClashType.Hard);
            UpdateTypeHint(type);

            // Doi sang Clearance ma Tolerance van la gia tri xuyen nho -> it hinh nhu
            // khong co clash. Goi y nhe doi sang 0.05 (5cm).
            if (type == ClashType.Clearance && e.RemovedItems.Count > 0
                && TbTolerance != null)
            {
                double tol;
                // RemovedItems is empty when the constructor sets the first selection, so a stored
                // tolerance is never rewritten on load; only a real switch does that, e.g. 0.01
                // becomes 0.05 while 0.02 is kept.
                if (double.TryParse(TbTolerance.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out tol) && tol <= 0.01)
                    TbTolerance.Text = "0.05";
            }
        }

        private void UpdateTypeHint(ClashType type)
        {
            if (TbTypeHint == null) return;
            TbTypeHint.Text = type switch
            {
                ClashType.Hard => "Hard: 2 cấu kiện XUYÊN vào nhau (hoặc cấu kiện này nằm trọn trong cấu kiện kia). Chỉ chạm mặt (tường đặt trên sàn, dầm tựa cột...) KHÔNG tính. Tolerance = độ xuyên tối thiểu mới báo (m); 0,01 = bỏ qua chỗ xuyên dưới 1 cm; nhập 0 để báo mọi chỗ xuyên.",
                ClashType.Clearance => "Clearance: báo mọi cặp có khoảng cách ≤ Tolerance (m), KỂ CẢ cặp đang chạm/giao nhau (khoảng cách = 0) - giống Navisworks. Vd ống cần cách tường tối thiểu 5 cm → Tolerance = 0,05.",
                ClashType.Duplicate => "Duplicate: 2 cấu kiện trùng lặp (cùng vị trí/kích thước). Tolerance = sai số tâm khối cho phép khi so trùng lặp (m).",
                _ => ""
            };
        }

        // ---- Events: Mode/Model/Value changed -> refresh counts & lists ------

        private void CbA_Mode_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged can fire while XAML is still loading, before the value combo field
            // exists; the refresh chain needs it.
            if (CbA_Value == null) return;
            RefreshValueOptions(true);
            UpdateSideVisibility(true);
            RefreshCount(true);
        }
        private void CbB_Mode_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (CbB_Value == null) return;
            RefreshValueOptions(false);
            UpdateSideVisibility(false);
            RefreshCount(false);
        }
        private void CbA_ModelScope_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (CbA_Value == null) return;
            RefreshValueOptions(true);
            RefreshCount(true);
        }
        private void CbB_ModelScope_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (CbB_Value == null) return;
            RefreshValueOptions(false);
            RefreshCount(false);
        }
        /// <summary>
        /// Changing only the value keeps the option lists as they are and just re-counts.
        /// </summary>
        private void CbA_Value_SelectionChanged(object sender, SelectionChangedEventArgs e) => RefreshCount(true);
        private void CbB_Value_SelectionChanged(object sender, SelectionChangedEventArgs e) => RefreshCount(false);

        // ---- Current Selection button (CurrentSelection mode only) -----------

        private void BtA_Current_Click(object sender, RoutedEventArgs e)
        {
            // The picked IDs are stored on _def's side, where BuildSpecFromUi copies them for
            // counting and for OK; no window instance gives an empty list.
            _def.SelectionA.GlobalIds = MainWindow.Instance?.GetCurrentSelectionGlobalIds() ?? new List<int>();
            RefreshCount(true);
            WarnIfEmptySelection();
        }

        private void BtB_Current_Click(object sender, RoutedEventArgs e)
        {
            _def.SelectionB.GlobalIds = MainWindow.Instance?.GetCurrentSelectionGlobalIds() ?? new List<int>();
            RefreshCount(false);
            WarnIfEmptySelection();
        }

        // Ghi chú validation cho trạng thái đang nhập (chưa bấm OK) - không chặn đóng dialog,
        // chỉ cảnh báo để người dùng biết phải quay lại panel 3D chọn thêm trước khi bấm nút.
        private void WarnIfEmptySelection()
        {
            // The selection is queried again for the warning; an empty pick only sets a message
            // and does not block anything.
            var sel = MainWindow.Instance?.GetCurrentSelectionGlobalIds();
            TbValidation.Text = (sel == null || sel.Count == 0)
                ? "Chưa có cấu kiện nào đang chọn trong 3D - click chọn (Ctrl+click để chọn nhiều) rồi bấm lại."
                : "";
        }

        // ---- Actions ----------------------------------------------------------

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            // Checks run in order and each failure returns early with one message, leaving _def
            // untouched until every check passes.
            var name = TbName.Text?.Trim();
            if (string.IsNullOrEmpty(name))
            {
                TbValidation.Text = "Vui lòng nhập tên Test.";
                return;
            }
            if (_otherTestNames.Contains(name))
            {
                TbValidation.Text = "Đã có Test tên \"" + name + "\" - đặt tên khác (vd thêm loại hoặc ngày).";
                return;
            }

            double tol;
            // A comma is turned into a dot before invariant parsing, so "0,05" reads as 0.05;
            // negative, NaN and infinite values are rejected.
            if (!double.TryParse((TbTolerance.Text ?? "").Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out tol) || tol < 0 || double.IsNaN(tol) || double.IsInfinity(tol))
            {
                TbValidation.Text = "Tolerance phải là số ≥ 0.";
                return;
            }

            // A null type counts as Hard, matching the default used by the type-change handler.
            var type = (ClashType)(CbType.SelectedItem ?? ClashType.Hard);
            if (type == ClashType.Clearance && tol <= 0)
            {
                TbValidation.Text = "Clearance cần Tolerance > 0 (khoảng hở tối thiểu, vd 0.05).";
                return;
            }
            // Clearance needs a positive distance, but 0 is valid for Hard (report every
            // penetration) and Duplicate.
            if (tol > MaxTolerance)
            {
                TbValidation.Text = "Tolerance tối đa " + MaxTolerance.ToString("0") + " m (đơn vị là mét, vd 0.05 = 5 cm).";
                return;
            }
            // > 1 m rất khó là cố ý (người dùng hay nhập nhầm mm: 50 mm != 50 m). Hỏi
            // xác nhận thay vì chặn luôn - có trường hợp thực sự cần Clearance lớn.
            if (tol > WarnTolerance
                && BTMessage.Show(this,
                       "Tolerance " + tol.ToString("0.###", CultureInfo.InvariantCulture)
                       + " m là rất lớn (thường dùng 0 đến 0,1 m). Tolerance tính bằng MÉT, không phải mm.\n\nVẫn dùng giá trị này?",
                       "Kiểm tra Tolerance", MessageButtons.YesNo, MessageInfo.Warning, MessageResult.No) != MessageResult.Yes)
                return;

            // Both sides are resolved now, so an empty set or a mode with no value chosen is
            // caught before the test is saved.
            var specA = BuildSpecFromUi(true);
            var specB = BuildSpecFromUi(false);
            var resA = ClashSelectionResolver.Resolve(specA);
            var resB = ClashSelectionResolver.Resolve(specB);
            if (resA.Count == 0 || resB.Count == 0)
            {
                TbValidation.Text = "Selection A và B đều phải có ít nhất 1 element.";
                return;
            }
            // One identical element on both sides is rejected, e.g. A = [42] and B = [42]; A =
            // [42, 43] with B = [42] is allowed.
            if (resA.Count == 1 && resB.Count == 1 && resA[0] == resB[0])
            {
                TbValidation.Text = "A và B đang là CÙNG 1 cấu kiện - chọn cấu kiện khác cho B.";
                return;
            }

            // The name is saved trimmed, the same form that the duplicate check compared.
            _def.Name = name;
            _def.SelectionA = specA;
            _def.SelectionB = specB;
            _def.Type = type;
            _def.Tolerance = tol;
            Result = _def;
            CloseWith(true);
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Clearing Result is what tells a modeless caller the edit was cancelled.
            Result = null;
            CloseWith(false);
        }
    }
}
