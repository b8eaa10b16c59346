/*
 * Runs a modal WPF dialog that turns a norm template into a concrete work item. The user narrows a
 * template list through a chapter/section/group tree and a debounced keyword box, then picks one
 * option per condition axis; each choice is written to `_selector`, and `RefreshCombosFrom`
 * repopulates the axes after it. The resolved variant, plus up to two optional mix designs picked
 * through `MixDesignPickerDialog`, drives a live preview of code, name, unit and resource rows. On
 * OK, every mix field is handed to `NormTemplateService.BuildNormItem`, and the item is exposed
 * through `ResultNorm`, optionally saved to the library first.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using GalvoFen.Models;
using GalvoFen.Services;

namespace GalvoFen.Estimate;

/// <summary>
/// Tạo công tác từ Biểu mẫu đơn giá:
///   khung tìm kiếm (cây phân tách + lọc + chọn) → cấu hình (bộ chọn điều kiện) → xem trước.
/// </summary>
public partial class CreateWorkItemDialog : Window
{
    /// <summary>
    /// Vietnamese-style number format used for every displayed quantity: comma for decimals, dot
    /// for grouping, so 1.025 with "0.###" shows as "1,025".
    /// </summary>
    private static readonly NumberFormatInfo NfVn = new()
    {
        NumberDecimalSeparator = ",",
        NumberGroupSeparator = "."
    };

    /// <summary>
    /// Required template source; `Load` is called in the constructor before `All` or `Count` are
    /// read by the tree and the filter.
    /// </summary>
    private readonly NormTemplateService _templates;
    /// <summary>
    /// May be null; it is only passed through to `SaveToLibrary` when the save checkbox is ticked.
    /// </summary>
    private readonly NormLibraryService? _library;
    /// <summary>
    /// Bound to the template grid; `ApplyFilter` clears and refills it, so the grid always shows
    /// the latest filter result.
    /// </summary>
    private readonly ObservableCollection<TemplateRow> _filteredTemplates = new();

    /// <summary>
    /// Template behind the selected grid row; while null the configuration and preview panels stay
    /// hidden and OK stays disabled.
    /// </summary>
    private NormTemplate? _selectedTemplate;
    /// <summary>
    /// Axis key to its combo box, rebuilt for each template by `BuildAxisCombos` and looked up by
    /// key in `RefreshCombosFrom`.
    /// </summary>
    private readonly Dictionary<string, ComboBox> _axisCombos = new();
    /// <summary>Đang khởi tạo combo (Items/SelectedIndex) — bỏ qua SelectionChanged để
    /// không nạp lại các trục phía sau lồng vào nhau.</summary>
    private bool _suppressCascade;
    /// <summary>
    /// Chosen option key per axis key; earlier axes feed `AvailableOptions` for later ones, and the
    /// whole map feeds `ResolveVariant`.
    /// </summary>
    private readonly Dictionary<string, string> _selector = new();
    /// <summary>
    /// Variant matched by the current selector; a null value means the choices do not resolve, and
    /// the preview then disables OK.
    /// </summary>
    private NormTemplateVariant? _resolvedVariant;
    /// <summary>
    /// Set only by the OK handler; it stays null when the dialog is cancelled.
    /// </summary>
    public NormItem? ResultNorm { get; private set; }
    /// <summary>
    /// Return value of `SaveToLibrary`, assigned only when the save checkbox is checked at OK time.
    /// </summary>
    public bool SavedToLibrary { get; private set; }

    // Cấp phối
    private string? _mixCode;
    private string _mixName = "";
    /// <summary>
    /// Zero means no factor was picked; the preview then falls back to the variant's
    /// `MortarFactor`.
    /// </summary>
    private double _mortarFactor;
    // Cấp phối thứ 2 (công tác có 2 loại vữa bê tông cố định: vữa mặc định từ bộ chọn
    // + vữa cố định ghi trên tên/nội dung công tác).
    private string? _mixCode2;
    private string _mixName2 = "";
    /// <summary>
    /// Same fallback rule as the first factor, against the variant's `MortarFactor2`.
    /// </summary>
    private double _mortarFactor2;
    /// <summary>
    /// Grade digit taken from the picked mix; its first character replaces the last character of
    /// the previewed code.
    /// </summary>
    private string _gradeDigit = "";
    // Thuộc tính cấp phối điền vào tên công tác.
    private string _gradeLabel = "";
    private string _mixCementType = "";
    private string _mixSlump = "";
    private string _mixAggregate = "";
    private string _mixSandKind = "";

    // Debounce tìm kiếm: không lọc lại ngay từng phím gõ.
    private readonly DispatcherTimer _searchDebounce;

    /// <summary>Các <see cref="TemplateRow.DisplayCode"/> mà ít nhất 2 văn bản nguồn KHÁC NHAU
    /// cùng dùng. Với các mã này cột Tên nối thêm nhãn văn bản nguồn để người dùng phân biệt.
    /// Đếm theo văn bản chứ không theo số biểu mẫu.</summary>
    private HashSet<string>? _ambiguousDisplayCodes;

    // ───────────────────────────────────────────── Construct ──

    public CreateWorkItemDialog(NormTemplateService templates, NormLibraryService? library)
    {
        // Must run before any named control is used, because the filter and tree code below read
        // and write those controls.
        InitializeComponent();
        _templates = templates ?? throw new ArgumentNullException(nameof(templates));
        _library = library;

        // Loads the templates before `LoadGroups` and `ApplyFilter` enumerate `All` and read
        // `Count`.
        _templates.Load();
        DgTemplates.ItemsSource = _filteredTemplates;

        // Every keystroke restarts this 200 ms timer, so filtering happens once, 200 ms after the
        // last keystroke. The tick stops the timer so it fires only once per burst.
        _searchDebounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
        _searchDebounce.Tick += (_, _) =>
        {
            _searchDebounce.Stop();
            ApplyFilter();
        };

        // The tree is built before the first filter because `ApplyFilter` reads the selected tree
        // node's Tag. `ApplyFilter` clears before refilling, so running it more than once leaves
        // the same list.
        LoadGroups();
        ApplyFilter();
    }

    #region Khung tìm kiếm

    /// <summary>
    /// Builds a root node for all templates, then chapter, section and group nodes. Each grouping
    /// is case-insensitive and sorted by key. Every non-root node carries a `GroupFilter` in its
    /// Tag for `ApplyFilter`.
    /// </summary>
    private void LoadGroups()
    {
        TvGroups.Items.Clear();

        var all = new TreeViewItem
        {
            Header = $"📚 Tất cả ({_templates.Count})",
            Tag = "",
            IsExpanded = true
        };
        TvGroups.Items.Add(all);

        foreach (var chapterGroup in _templates.All.GroupBy(t => t.Chapter ?? "", StringComparer.OrdinalIgnoreCase)
                                                    .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase))
        {
            var chapter = chapterGroup;
            // A chapter's display name is the first non-blank `ChapterName` among its templates;
            // templates without one do not blank the label.
            var chapterName = chapter.Select(t => t.ChapterName).FirstOrDefault(n => !string.IsNullOrWhiteSpace(n)) ?? "";
            // Example: key "AB" with name "Concrete" gives "AB · Concrete"; a blank name shows
            // just the key, and if the key is blank too it shows "(Khác)".
            var chapterLabel = string.IsNullOrWhiteSpace(chapterName)
                ? (string.IsNullOrWhiteSpace(chapter.Key) ? "(Khác)" : chapter.Key)
                : chapter.Key + " · " + chapterName;
            var chNode = new TreeViewItem
            {
                Header = $"📕 {chapterLabel} ({chapter.Count()})",
                Tag = new GroupFilter { Chapter = chapter.Key },
                IsExpanded = false
            };

            foreach (var secGroup in chapter.GroupBy(t => t.Section ?? "", StringComparer.OrdinalIgnoreCase)
                                             .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase))
            {
                // Section rỗng thì KHÔNG tạo nhánh trung gian — nhóm con gắn thẳng vào chương.
                TreeViewItem sNode = chNode;
                // Only a non-blank section gets its own node; otherwise its groups hang directly
                // under the chapter node.
                if (!string.IsNullOrWhiteSpace(secGroup.Key))
                {
                    var node = new TreeViewItem
                    {
                        Header = $"📂 {secGroup.Key} ({secGroup.Count()})",
                        Tag = new GroupFilter { Chapter = chapter.Key, Section = secGroup.Key },
                        IsExpanded = false
                    };
                    chNode.Items.Add(node);
                    sNode = node;
                }

                var groups = secGroup.GroupBy(t => t.Group ?? "", StringComparer.OrdinalIgnoreCase)
                                      .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
                                      .ToList();
                foreach (var grp in groups)
                {
                    // Templates with a blank group get no group node; they stay reachable through
                    // their section or chapter node.
                    if (string.IsNullOrWhiteSpace(grp.Key)) continue;

                    // Bỏ nhánh chỉ có một nhóm hoặc trùng tên với nhánh cha (mục/chương):
                    // tránh cây lặp hai cấp giống nhau.
                    if (groups.Count == 1
                        || string.Equals(grp.Key, secGroup.Key, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(grp.Key, chapterName, StringComparison.OrdinalIgnoreCase))
                        continue;

                    // When the section is blank, the filter's Section is left null, so
                    // `ApplyFilter` matches this group name in any section of the chapter.
                    sNode.Items.Add(new TreeViewItem
                    {
                        Header = "📁 " + grp.Key,
                        Tag = new GroupFilter { Chapter = chapter.Key, Section = string.IsNullOrWhiteSpace(secGroup.Key) ? null : secGroup.Key, Group = grp.Key }
                    });
                }
            }
            all.Items.Add(chNode);
        }

        // Selecting the root makes the initial filter apply no group restriction, because the
        // root's Tag is a string, not a `GroupFilter`.
        all.IsSelected = true;
    }

    private void TvGroups_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object?> e)
        => ApplyFilter();

    private void TxtSearch_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Debounce: gõ nhanh không lọc ngay từng phím.
        _searchDebounce.Stop();
        // Stopping and restarting resets the interval, which is what delays filtering until typing
        // pauses.
        _searchDebounce.Start();
    }

    /// <summary>
    /// Rebuilds the grid rows from all templates. It applies the selected tree node's filter, then
    /// a case-insensitive substring match on name, code stem, section or group. Rows are sorted by
    /// display code, then by displayed name.
    /// </summary>
    private void ApplyFilter()
    {
        _filteredTemplates.Clear();

        var keyword = TxtSearch.Text?.Trim() ?? "";
        // Null when nothing is selected; for the root node it is the empty string. Neither matches
        // `GroupFilter`, so both show every template.
        var tagged = (TvGroups.SelectedItem as TreeViewItem)?.Tag;
        IEnumerable<NormTemplate> query = _templates.All;

        // Null template fields compare as empty strings, so a filter with Chapter "" matches
        // templates whose chapter is null or empty.
        if (tagged is GroupFilter gf)
            query = query.Where(t =>
                string.Equals(t.Chapter ?? "", gf.Chapter, StringComparison.OrdinalIgnoreCase)
                && (gf.Section == null || string.Equals(t.Section ?? "", gf.Section, StringComparison.OrdinalIgnoreCase))
                && (gf.Group == null || string.Equals(t.Group ?? "", gf.Group, StringComparison.OrdinalIgnoreCase)));

        // The `== true` comparisons treat null template fields as non-matching instead of
        // throwing.
        if (!string.IsNullOrEmpty(keyword))
            query = query.Where(t =>
                t.Name?.Contains(keyword, StringComparison.OrdinalIgnoreCase) == true
                || t.CodeStem?.Contains(keyword, StringComparison.OrdinalIgnoreCase) == true
                || t.Section?.Contains(keyword, StringComparison.OrdinalIgnoreCase) == true
                || t.Group?.Contains(keyword, StringComparison.OrdinalIgnoreCase) == true);

        // The ambiguity set is built from all templates, not the filtered ones, so a source label
        // appears even when the clashing template is filtered out.
        var ambiguous = AmbiguousDisplayCodes();
        foreach (var t in query
                     .Select(t =>
                     {
                         var code = DisplayCodeOf(t);
                         var clash = ambiguous.Contains(code);
                         return new TemplateRow
                         {
                             Template = t,
                             DisplayCode = code,
                             SourceLabel = clash ? FormatRegulationLabel(t.SourceDocument) : ""
                         };
                     })
                     .OrderBy(r => r.DisplayCode, StringComparer.OrdinalIgnoreCase)
                     .ThenBy(r => r.Name, StringComparer.OrdinalIgnoreCase))
            _filteredTemplates.Add(t);
    }

    /// <summary>Mã hiển thị = tiền tố chung dài nhất của các mã đầy đủ (stem + CodeSuffix) của
    /// mọi variant; nếu tiền tố chung không dài hơn stem thì dùng stem.</summary>
    private static string DisplayCodeOf(NormTemplate t)
    {
        // Example: stem "AB.1" with suffixes "110" and "120" gives "AB.1110" and "AB.1120". Their
        // common prefix is "AB.11", longer than the stem, so that is returned. With suffixes "110"
        // and "210" the prefix shrinks to "AB.1", and the stem is returned early.
        var stem = t.CodeStem ?? "";
        var codes = t.Variants.Select(v => stem + v.CodeSuffix).Where(c => c.Length > 0).ToList();
        // No variants, or only empty codes, fall back to the stem; a single variant returns its
        // full code unchanged.
        if (codes.Count == 0) return stem;
        var lcp = codes[0];
        foreach (var c in codes.Skip(1))
        {
            int i = 0, n = Math.Min(lcp.Length, c.Length);
            while (i < n && lcp[i] == c[i]) i++;
            lcp = lcp[..i];
            // Once the prefix is no longer than the stem, further codes can only shorten it, so
            // the loop stops here.
            if (lcp.Length <= stem.Length) return stem;
        }
        return lcp;
    }

    private HashSet<string> AmbiguousDisplayCodes()
    {
        // Computed once and cached for the dialog's lifetime; the template set is loaded only in
        // the constructor.
        if (_ambiguousDisplayCodes != null) return _ambiguousDisplayCodes;
        var byCode = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var t in _templates.All)
        {
            var code = DisplayCodeOf(t);
            // Blank display codes are never marked ambiguous.
            if (string.IsNullOrWhiteSpace(code)) continue;
            if (!byCode.TryGetValue(code, out var docs))
                byCode[code] = docs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Source documents are trimmed and compared case-insensitively; blank ones are not
            // counted. Several templates sharing one document, or having none, therefore never
            // make a code ambiguous.
            var doc = (t.SourceDocument ?? "").Trim();
            if (doc.Length > 0) docs.Add(doc);
        }
        _ambiguousDisplayCodes = new HashSet<string>(
            byCode.Where(kv => kv.Value.Count > 1).Select(kv => kv.Key), StringComparer.OrdinalIgnoreCase);
        return _ambiguousDisplayCodes;
    }

    /// <summary>Nhãn ngắn cho văn bản quy định: ký tự gạch ngang đầu tiên đổi thành "/".
    /// Chỉ dùng cho cột phân biệt biểu mẫu.</summary>
    private static string FormatRegulationLabel(string? sourceDocument)
    {
        var s = (sourceDocument ?? "").Trim();
        if (string.IsNullOrEmpty(s)) return "";
        // Only the first dash changes: "ABC-XY-1" becomes "ABC/XY-1"; text with no dash is
        // returned trimmed but otherwise unchanged.
        var dash = s.IndexOf('-');
        return dash < 0 ? s : s[..dash] + "/" + s[(dash + 1)..];
    }

    /// <summary>Một dòng trong danh sách biểu mẫu; DataGrid bind vào
    /// <c>{Binding DisplayCode}</c>, <c>{Binding Name}</c>.</summary>
    private sealed class TemplateRow
    {
        public NormTemplate Template { get; init; } = null!;
        /// <summary>Mã hiển thị — xem <see cref="DisplayCodeOf"/>.</summary>
        public string DisplayCode { get; init; } = "";
        /// <summary>
        /// Computed on read from the template name, so the grid shows the source label only for
        /// ambiguous codes.
        /// </summary>
        public string Name => string.IsNullOrEmpty(SourceLabel)
            ? Template.Name
            : Template.Name + "  ·  " + SourceLabel;
        /// <summary>Nhãn văn bản gốc (xem <see cref="FormatRegulationLabel"/>) — nối thêm vào
        /// <see cref="Name"/> chỉ khi <see cref="DisplayCode"/> mập mờ, xem
        /// <see cref="_ambiguousDisplayCodes"/>.</summary>
        public string SourceLabel { get; init; } = "";
    }

    /// <summary>Bộ lọc gắn vào từng nút của cây chương/mục/nhóm.</summary>
    private sealed class GroupFilter
    {
        /// <summary>
        /// Chapter is always set on tree nodes; a null Section or Group means that level is not
        /// filtered.
        /// </summary>
        public string Chapter { get; set; } = "";
        public string? Section { get; set; }
        public string? Group { get; set; }
    }

    /// <summary>Mục của combo trục: khóa phương án và nhãn hiển thị.</summary>
    private sealed class OptionItem
    {
        public string Key { get; init; } = "";
        public string Label { get; init; } = "";
        /// <summary>
        /// The combos are filled through ItemsSource with plain objects, so the label shown comes
        /// from this override.
        /// </summary>
        public override string ToString() => Label;
    }

    /// <summary>Một dòng trong bảng xem trước hao phí.</summary>
    private sealed class ResPreviewRow
    {
        /// <summary>
        /// All values are preformatted strings, so the preview grid needs no converters.
        /// </summary>
        public string TypeText { get; init; } = "";
        public string Name { get; init; } = "";
        public string Unit { get; init; } = "";
        public string ConsumptionText { get; init; } = "";
    }

    #endregion

    #region Bộ chọn điều kiện

    private void DgTemplates_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Any selection change discards the previous template's mix choices and axis selections,
        // so nothing carries over between templates.
        _selectedTemplate = (DgTemplates.SelectedItem as TemplateRow)?.Template;
        ResetMixSelection();
        _selector.Clear();
        _resolvedVariant = null;

        if (_selectedTemplate == null)
        {
            ShowConfig(false);
            return;
        }

        // Building the combos cascades through `RefreshCombosFrom(0)` into `ResolveAndPreview`,
        // which fills `_selector` with default options before the panels are shown.
        BuildAxisCombos(_selectedTemplate);
        // `ShowConfig` reads `_selectedTemplate` for the mix panel, so it runs after the
        // assignment above.
        ShowConfig(true);
        UpdatePreview();
    }

    private void ShowConfig(bool show)
    {
        PanelEmpty.Visibility = show ? Visibility.Collapsed : Visibility.Visible;
        PanelConfig.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        DivPreview.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        PanelPreview.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        TxtResLabel.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        DgResPreview.Visibility = show ? Visibility.Visible : Visibility.Collapsed;

        // Templates whose MixType is None show no mix panel, and their axes header is shown
        // without the "1." prefix.
        bool hasMix = _selectedTemplate != null && _selectedTemplate.MixType != MixDesignType.None;
        PanelMix.Visibility = show && hasMix ? Visibility.Visible : Visibility.Collapsed;
        TxtAxesHeader.Text = hasMix ? "1. Điều kiện thi công" : "Điều kiện thi công";
    }

    /// <summary>Dựng ô chọn cho từng trục điều kiện của biểu mẫu (<see cref="NormTemplate.Axes"/>);
    /// danh sách phương án được nạp qua <see cref="RefreshCombosFrom"/>.</summary>
    private void BuildAxisCombos(NormTemplate t)
    {
        PanelAxes.Children.Clear();
        _axisCombos.Clear();
        foreach (var axis in t.Axes)
        {
            var header = new TextBlock
            {
                Text = axis.Label,
                FontSize = 11,
                Foreground = Brushes.DimGray,
                Margin = new Thickness(0, 4, 0, 2)
            };
            var combo = new ComboBox
            {
                Margin = new Thickness(0, 0, 0, 4),
                Padding = new Thickness(6, 3, 6, 3),
                Tag = axis.Key
            };
            // The combo's Tag holds the axis key, which is how the shared handler knows which
            // selector entry to update.
            combo.SelectionChanged += AxisCombo_SelectionChanged;
            PanelAxes.Children.Add(header);
            PanelAxes.Children.Add(combo);
            _axisCombos[axis.Key] = combo;
        }
        RefreshCombosFrom(0);
    }

    /// <summary>Nạp danh sách phương án cho từng combo từ trục <paramref name="axisIndex"/>
    /// trở đi (<see cref="NormTemplate.AvailableOptions"/> theo các trục phía trước đã chọn ở
    /// <see cref="_selector"/>) và chọn sẵn phương án đã chọn trước (nếu còn hợp lệ) hoặc
    /// phương án đầu tiên.</summary>
    private void RefreshCombosFrom(int axisIndex)
    {
        if (_selectedTemplate == null) return;
        // Setting ItemsSource and SelectedIndex raises SelectionChanged. The flag makes the
        // handler ignore those events, so the loop is not re-entered per axis. The finally block
        // clears the flag even if loading fails.
        _suppressCascade = true;
        try
        {
            var axes = _selectedTemplate.Axes;
            for (int i = axisIndex; i < axes.Count; i++)
            {
                var axis = axes[i];
                var combo = _axisCombos[axis.Key];
                // Only axes before the current one, with non-empty choices, constrain its options.
                // Axes are processed in order, so a choice written for one axis is already visible
                // to the next.
                var prior = new Dictionary<string, string>();
                for (int j = 0; j < i; j++)
                {
                    var k = axes[j].Key;
                    if (_selector.TryGetValue(k, out var v) && !string.IsNullOrEmpty(v)) prior[k] = v;
                }

                // Nhãn combo giữ nguyên nhãn của phương án.
                var opts = _selectedTemplate.AvailableOptions(axis, prior)
                    .Select(o => new OptionItem { Key = o.Key, Label = o.Label })
                    .ToList();
                combo.ItemsSource = opts;

                // The previous choice is kept if it is still offered. Example: options change from
                // {a,b} to {b,c}; a current choice of b stays, while a current choice of a falls
                // back to b, the first option.
                var cur = _selector.TryGetValue(axis.Key, out var c) ? c : null;
                var sel = opts.FirstOrDefault(o => string.Equals(o.Key, cur, StringComparison.OrdinalIgnoreCase));
                if (sel != null)
                {
                    combo.SelectedItem = sel;
                    _selector[axis.Key] = sel.Key;
                }
                else if (opts.Count > 0)
                {
                    combo.SelectedIndex = 0;
                    _selector[axis.Key] = opts[0].Key;
                }
                else
                {
                    // With no options the axis is cleared and its key removed, so `ResolveVariant`
                    // sees it as unchosen.
                    combo.SelectedIndex = -1;
                    _selector.Remove(axis.Key);
                }
            }
        }
        finally
        {
            _suppressCascade = false;
        }
        // Resolution runs once, after all affected axes have settled.
        ResolveAndPreview();
    }

    private void AxisCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores events raised while `RefreshCombosFrom` is loading items.
        if (_suppressCascade) return;

        var combo = sender as ComboBox;
        if (_selectedTemplate == null || combo is null) return;
        var axisKey = combo.Tag as string;
        if (string.IsNullOrEmpty(axisKey)) return;

        var sel = combo.SelectedItem as OptionItem;
        // A cleared combo removes its key instead of keeping a stale choice.
        if (sel != null) _selector[axisKey] = sel.Key;
        else _selector.Remove(axisKey);

        // Đổi một trục thì nạp lại các trục phía sau nó.
        int changedIndex = _selectedTemplate.Axes.FindIndex(a => string.Equals(a.Key, axisKey, StringComparison.OrdinalIgnoreCase));
        // Only axes after the changed one are reloaded. For the last axis the loop runs zero
        // times, but resolution and preview still happen.
        if (changedIndex >= 0)
            RefreshCombosFrom(changedIndex + 1);
        else
            ResolveAndPreview();
    }

    private void ResolveAndPreview()
    {
        // A null template yields a null variant, which the preview treats as incomplete.
        _resolvedVariant = _selectedTemplate?.ResolveVariant(_selector);
        // Cấp phối 2 chỉ giữ khi variant mới vẫn có vữa bê tông cố định thứ hai.
        if (_mixCode2 != null && string.IsNullOrWhiteSpace(_resolvedVariant?.FixedMixGrade2))
            ResetMix2();
        UpdatePreview();
    }

    #endregion

    #region Cấp phối

    private void BtnPickMix_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedTemplate == null) return;
        if (_selectedTemplate.MixType == MixDesignType.None) return;
        // The picker needs the variant's factor and fixed grade, aggregate and cement type, so
        // axes must resolve first.
        if (_resolvedVariant == null)
        {
            BTMessage.Show("Hãy chọn đủ điều kiện thi công trước khi gắn cấp phối.", "Cấp phối");
            return;
        }

        var master = EstimateContext.Instance.MasterDb;
        if (master is null)
        {
            BTMessage.Show("Chưa sẵn sàng master DB để đọc cấp phối.", "Cấp phối", MessageButtons.OK, MessageInfo.Warning);
            return;
        }

        // The picker is constrained by the template's mix type and the variant's fixed grade,
        // aggregate size, cement type and the template's fixed mortar type.
        var dlg = new MixDesignPickerDialog(new MixDesignService(master),
                                             _selectedTemplate.MixType,
                                             _resolvedVariant?.MortarFactor ?? 0,
                                             _resolvedVariant?.FixedMixGrade,
                                             _resolvedVariant?.FixedMixAggregateSize,
                                             _resolvedVariant?.PreferredCementType,
                                             _selectedTemplate.FixedMortarType)
        { Owner = this };

        // Cancelling, or confirming with no mix, leaves the current mix selection untouched.
        if (dlg.ShowDialog() != true) return;

        var mix = dlg.SelectedMix;
        if (mix is null) return;

        _mixCode = mix.ShortCode;
        _mixName = mix.Name;
        // Ưu tiên hệ số vữa do hộp chọn cấp phối trả về; không có thì lấy hệ số của variant.
        var fallback = _resolvedVariant?.MortarFactor ?? 1.025;
        // A positive factor from the picker wins; otherwise the variant's factor is used.
        _mortarFactor = dlg.FactorVua > 0 ? dlg.FactorVua : fallback;
        _gradeDigit = NormTemplateService.DeriveGradeDigit(mix);
        _gradeLabel = (mix.Grade ?? "").Trim();
        _mixCementType = (mix.CementType ?? "").Trim();
        _mixSlump = (mix.Slump ?? "").Trim();
        _mixAggregate = (mix.AggregateSize ?? "").Trim();
        _mixSandKind = (mix.SandKind ?? "").Trim();

        // A missing grade digit is flagged except for road mixes; without a digit, the code in the
        // preview keeps its template ending.
        string gradeWarn = string.IsNullOrEmpty(_gradeDigit) && _selectedTemplate.MixType != MixDesignType.Road
            ? "  (⚠ không xác định được chữ số mác)" : "";
        TxtMix.Text = $"{mix.ShortCode} - {mix.Name}  (hệ số {_mortarFactor.ToString("0.###", NfVn)}){gradeWarn}";
        TxtMix.Foreground = Brushes.Black;
        TxtMix.FontStyle = FontStyles.Normal;

        UpdatePreview();
    }

    /// <summary>Chọn cấp phối cho ô thứ 2 (Cấp phối 2) — cho công tác có thêm một loại vữa
    /// bê tông cố định (<see cref="NormTemplateVariant.FixedMixGrade2"/>) hoặc công tác đường.</summary>
    private void BtnPickMix2_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedTemplate == null || _resolvedVariant == null) return;
        // A second mix applies either to road templates or to variants that declare a second fixed
        // grade; otherwise the click does nothing.
        bool roadSecond = _selectedTemplate.MixType == MixDesignType.Road;
        bool needsSecond = !string.IsNullOrWhiteSpace(_resolvedVariant.FixedMixGrade2);
        if (!roadSecond && !needsSecond) return;

        var master = EstimateContext.Instance.MasterDb;
        if (master is null)
        {
            BTMessage.Show("Chưa sẵn sàng master DB để đọc cấp phối.", "Cấp phối", MessageButtons.OK, MessageInfo.Warning);
            return;
        }

        // For road templates the picker is unconstrained: Road type, zero factor, no fixed grade.
        // Otherwise it is a concrete picker bound to the variant's second grade, aggregate and
        // cement type.
        var dlg = new MixDesignPickerDialog(new MixDesignService(master),
                                             roadSecond ? MixDesignType.Road : MixDesignType.Concrete,
                                             roadSecond ? 0 : _resolvedVariant.MortarFactor2,
                                             roadSecond ? null : _resolvedVariant.FixedMixGrade2,
                                             roadSecond ? null : _resolvedVariant.FixedMixAggregateSize2,
                                             roadSecond ? null : _resolvedVariant.PreferredCementType,
                                             null)
        { Owner = this };

        if (dlg.ShowDialog() != true) return;

        var mix = dlg.SelectedMix;
        if (mix is null) return;

        _mixCode2 = mix.ShortCode;
        _mixName2 = mix.Name;
        // The second mix changes neither the grade digit nor the grade label; only the first mix
        // affects the code.
        var fallback = _resolvedVariant!.MortarFactor2;
        _mortarFactor2 = dlg.FactorVua > 0 ? dlg.FactorVua : fallback;

        TxtMix2.Text = $"{mix.ShortCode} - {mix.Name}  (hệ số {_mortarFactor2.ToString("0.###", NfVn)})";
        TxtMix2.Foreground = Brushes.Black;
        TxtMix2.FontStyle = FontStyles.Normal;

        UpdatePreview();
    }

    private void ResetMixSelection()
    {
        _mixCode = null;
        _mixName = "";
        _mortarFactor = 0;
        _gradeDigit = "";
        _gradeLabel = "";
        _mixCementType = "";
        _mixSlump = "";
        _mixAggregate = "";
        _mixSandKind = "";
        if (TxtMix != null)
        {
            TxtMix.Text = "(chưa chọn cấp phối)";
            TxtMix.Foreground = Brushes.Gray;
            TxtMix.FontStyle = FontStyles.Italic;
        }
        // Also clears the second mix and hides its panel; `UpdatePreview` shows the panel again
        // when the variant has a second fixed grade.
        ResetMix2();
        if (PanelMix2 != null) PanelMix2.Visibility = Visibility.Collapsed;
    }

    private void ResetMix2()
    {
        _mixCode2 = null;
        _mixName2 = "";
        _mortarFactor2 = 0;
        if (TxtMix2 != null)
        {
            TxtMix2.Text = "(chưa chọn cấp phối)";
            TxtMix2.Foreground = Brushes.Gray;
            TxtMix2.FontStyle = FontStyles.Italic;
        }
    }

    #endregion

    #region Xem trước

    private void UpdatePreview()
    {
        // An unresolved variant blanks the preview and disables OK, which is the gate
        // `BtnOk_Click` checks again.
        if (_selectedTemplate == null || _resolvedVariant == null)
        {
            if (TxtPvCode != null) TxtPvCode.Text = "(chưa đủ điều kiện)";
            if (TxtPvName != null) TxtPvName.Text = "";
            if (TxtPvUnit != null) TxtPvUnit.Text = "";
            if (DgResPreview != null) DgResPreview.ItemsSource = null;
            if (PanelMix2 != null) PanelMix2.Visibility = Visibility.Collapsed;
            BtnOk.IsEnabled = false;
            return;
        }

        bool hasMix = _selectedTemplate.MixType != MixDesignType.None;
        // Hiện ô "Cấp phối 2" khi công tác chọn rõ có vữa bê tông cố định thứ hai (fixed_mix_grade_2).
        if (PanelMix2 != null)
            PanelMix2.Visibility = !string.IsNullOrWhiteSpace(_resolvedVariant.FixedMixGrade2)
                ? Visibility.Visible : Visibility.Collapsed;

        // Chữ số cuối của mã hiệu thay bằng chữ số mác của cấp phối đã gắn.
        string baseCode = _selectedTemplate.BuildCode(_resolvedVariant);
        if (!string.IsNullOrEmpty(_gradeDigit) && baseCode.Length > 0)
            baseCode = baseCode[..^1] + _gradeDigit.Trim()[0];

        // Name is the template name, then ", mác " plus the grade label if any, then the suffix
        // `BuildMixSuffix` derives from the mix attributes.
        string resolvedName = _selectedTemplate.BuildName(_resolvedVariant);
        if (!string.IsNullOrWhiteSpace(_gradeLabel))
            resolvedName = resolvedName + ", mác " + _gradeLabel;
        resolvedName += NormTemplateService.BuildMixSuffix(_mixCode, _mixCementType, _mixSlump, _mixAggregate, _mixSandKind, _mixCode2);

        TxtPvCode.Text = baseCode;
        TxtPvName.Text = resolvedName;
        // For mix templates with no mix attached, the unit line warns that the code's last digit
        // stays 0.
        TxtPvUnit.Text = "Đơn vị: " + _selectedTemplate.Unit
                         + (!hasMix ? "" : _mixCode != null ? "   •   Cấp phối: " + _mixCode : "   •   Chưa gắn cấp phối (số cuối mã = 0)");
        TxtResLabel.Text = hasMix ? "Hao phí (VL + NC + Máy; vật liệu vữa nổ từ cấp phối):" : "Hao phí (VL + NC + Máy):";

        var previewRows = new List<ResPreviewRow>();
        // Road mixes are measured in tonnes, others in cubic metres; the same unit applies to both
        // mix rows.
        string mixUnit = _selectedTemplate.MixType == MixDesignType.Road ? "tấn" : "m³";
        if (_mixCode != null)
        {
            // The mix row's quantity is the chosen factor, or the variant's factor when none was
            // picked.
            double factor = _mortarFactor > 0 ? _mortarFactor : _resolvedVariant.MortarFactor;
            previewRows.Add(new ResPreviewRow
            {
                TypeText = "VL",
                Name = string.IsNullOrWhiteSpace(_mixName) ? NormTemplateService.DefaultMixName(_selectedTemplate.MixType) : _mixName,
                Unit = mixUnit,
                ConsumptionText = factor.ToString("0.###", NfVn) + " (nổ cấp phối)"
            });
        }
        if (_mixCode2 != null)
        {
            double factor2 = _mortarFactor2 > 0 ? _mortarFactor2 : _resolvedVariant.MortarFactor2;
            previewRows.Add(new ResPreviewRow
            {
                TypeText = "VL",
                Name = _mixName2,
                Unit = mixUnit,
                ConsumptionText = factor2.ToString("0.###", NfVn) + " (nổ cấp phối)"
            });
        }

        // When a first mix is attached, template material rows whose trimmed, lowercased name
        // starts with "vữa" or "bê tông" are dropped, so the mix row replaces them. The second mix
        // alone does not trigger this.
        foreach (var res in _resolvedVariant.Resources)
        {
            // Đã gắn cấp phối thì dòng vữa/bê tông của biểu mẫu được thay bằng dòng cấp phối ở trên.
            if (res.Type == ResourceType.Material && _mixCode != null)
            {
                var lower = (res.Name ?? "").Trim().ToLowerInvariant();
                if (lower.StartsWith("vữa") || lower.StartsWith("bê tông")) continue;
            }
            // Any type other than Labor or Machine is shown as material; consumptions use four
            // decimals, percentages and factors three.
            previewRows.Add(new ResPreviewRow
            {
                TypeText = res.Type == ResourceType.Labor ? "NC" : res.Type == ResourceType.Machine ? "Máy" : "VL",
                Name = res.Name,
                Unit = res.Unit,
                ConsumptionText = res.Consumption.ToString("0.####", NfVn)
            });
        }

        // Percentage rows appear only when the variant's value is positive.
        if (_resolvedVariant.OtherMaterialPercent > 0)
            previewRows.Add(new ResPreviewRow
            {
                TypeText = "VL",
                Name = "Vật liệu khác",
                Unit = "%",
                ConsumptionText = _resolvedVariant.OtherMaterialPercent.ToString("0.###", NfVn)
            });
        if (_resolvedVariant.OtherMachinePercent > 0)
            previewRows.Add(new ResPreviewRow
            {
                TypeText = "Máy",
                Name = "Máy khác",
                Unit = "%",
                ConsumptionText = _resolvedVariant.OtherMachinePercent.ToString("0.###", NfVn)
            });

        DgResPreview.ItemsSource = previewRows;

        // OK is enabled once a variant resolves; mix requirements are checked only when OK is
        // clicked.
        BtnOk.IsEnabled = true;
    }

    #endregion

    #region OK / Cancel

    private void BtnOk_Click(object sender, RoutedEventArgs e)
    {
        // Guards against an OK click before the preview has disabled the button.
        if (_selectedTemplate == null || _resolvedVariant == null)
        {
            BTMessage.Show("Hãy chọn đủ các điều kiện thi công.", "Tạo công tác");
            return;
        }

        // Công tác có cấp phối (trừ công tác đường) bắt buộc gắn cấp phối trước khi tạo.
        if (_selectedTemplate.MixType != MixDesignType.None && _selectedTemplate.MixType != MixDesignType.Road && string.IsNullOrWhiteSpace(_mixCode))
        {
            BTMessage.Show(
                "Công tác này cần GẮN CẤP PHỐI để xác định đơn giá.\n\n"
                + "Cùng một mã hiệu và mác có thể có nhiều cấp phối (loại xi măng, độ sụt, cỡ đá khác nhau) cho đơn giá khác nhau.\n\n"
                + "Hãy bấm \"Gắn cấp phối\" và chọn cấp phối trước khi tạo.",
                "Chưa gắn cấp phối", MessageButtons.OK, MessageInfo.Warning);
            return;
        }

        // Công tác có 2 loại vữa bê tông CỐ ĐỊNH phải gắn đủ cả 2 cấp phối.
        if (!string.IsNullOrWhiteSpace(_resolvedVariant.FixedMixGrade2) && string.IsNullOrWhiteSpace(_mixCode2))
        {
            BTMessage.Show(
                "Công tác này có 2 loại vữa bê tông cố định (khác mác/cỡ đá) cùng lúc.\n\n"
                + "Hãy bấm \"Chọn…\" ở mục Cấp phối 2 trước khi tạo, nếu không đơn giá sẽ thiếu 1 loại vữa.",
                "Chưa gắn đủ cấp phối", MessageButtons.OK, MessageInfo.Warning);
            return;
        }

        // All mix fields, including the empty defaults when no mix was picked, go to the service
        // that builds the item.
        var item = _templates.BuildNormItem(_selectedTemplate, _resolvedVariant, _mixCode, _mixName, _mortarFactor,
                                             _gradeDigit,
                                              _gradeLabel, _mixCementType, _mixSlump, _mixAggregate, _mixSandKind,
                                              _mixCode2, _mixName2, _mortarFactor2);
        ResultNorm = item;

        // Saving is optional; the result is kept as `SavedToLibrary`, and the built item is
        // returned either way.
        if (ChkSaveLibrary.IsChecked == true)
            SavedToLibrary = _templates.SaveToLibrary(_library, item);

        DialogResult = true;
        Close();
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        // Leaves `ResultNorm` null, so callers see no item.
        DialogResult = false;
        Close();
    }

    #endregion
}
