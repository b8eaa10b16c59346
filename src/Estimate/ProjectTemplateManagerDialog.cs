/*
 * Lets the user edit project templates in a window. All edits go to the in-memory _working list
 * that the store loads, and reach disk only through SaveAll, either from Save or from Close when
 * the user answers Yes. The selected template is shown in text fields and a grid of RowVM rows.
 * CommitCurrent writes those controls back into _current, and it runs before the selection
 * changes, before templates are added or duplicated, and before save, export, import or close.
 * _suppress hides programmatic fills from the change handlers, and _dirty drives the footer and
 * the prompt on close. Export writes .inbtpl packages, and import merges them into _working by
 * template ID.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using GalvoFen.Models;
using GalvoFen.Services;

// Trình quản lý bộ công tác: tạo / sửa / xóa các bộ, danh sách công tác trong từng bộ,
// và xuất / nhập (file .inbtpl) để đồng bộ giữa nhiều máy.

namespace GalvoFen.Estimate;

public partial class ProjectTemplateManagerDialog : Window
{
    /// <summary>
    /// Never null after construction, because the constructor falls back to a store built with
    /// null.
    /// </summary>
    private readonly ProjectTemplateStore _store;
    /// <summary>
    /// Optional. When it is null, the company-norm picker finds an empty pool and only shows a
    /// message.
    /// </summary>
    private readonly NormLibraryService? _library;

    /// <summary>Danh sách đang chỉnh (bản sao của store, sửa xong mới lưu).</summary>
    private readonly List<ProjectTemplate> _working;
    /// <summary>Bộ đang chọn.</summary>
    private ProjectTemplate? _current;

    /// <summary>
    /// Bound to the grid as the editable items of _current. They reach _current.Items only when
    /// CommitCurrent runs.
    /// </summary>
    private readonly ObservableCollection<RowVM> _rows = new();

    /// <summary>
    /// True while LoadIntoUi fills the controls, so Field_Changed and cell-edit events raised by
    /// that fill do not mark the dialog dirty.
    /// </summary>
    private bool _suppress;
    /// <summary>
    /// Set by any edit, add, delete or import, and cleared only by a successful Save. The footer
    /// and BtnClose_Click read it.
    /// </summary>
    private bool _dirty;

    public ProjectTemplateManagerDialog(ProjectTemplateStore store, NormLibraryService? library)
    {
        InitializeComponent();

        _store = store ?? new ProjectTemplateStore(null);
        _library = library;
        _working = _store.LoadAll();

        // Gợi ý cho loại / cấp công trình (ô combo vẫn cho nhập khác)
        CmbProjectType.ItemsSource = new[]
        { "Dân dụng", "Giao thông", "Công nghiệp", "Hạ tầng kỹ thuật", "Nông nghiệp & PTNT", "Khác" };
        CmbProjectClass.ItemsSource = new[] { "Cấp đặc biệt", "Cấp I", "Cấp II", "Cấp III", "Cấp IV" };

        DgRows.ItemsSource = _rows;

        // Setting index 0 raises SelectionChanged, which loads the first template. With no
        // templates, LoadIntoUi(null) disables the detail panel.
        RefreshTemplateList(selectFirst: true);
    }

    // ====== Danh sách bộ ======

    private void RefreshTemplateList(bool selectFirst = false, string? selectId = null)
    {
        // Each TemplateRow wraps the same ProjectTemplate object that sits in _working, so the
        // selected row leads straight back to the template being edited.
        var rows = _working
            .OrderBy(t => t.ProjectType)
            .ThenBy(t => t.Name)
            .Select(t => new TemplateRow(t))
            .ToList();

        // Replacing ItemsSource clears the selection. Detaching the handler first keeps that
        // passing change from committing or reloading.
        LstTemplates.SelectionChanged -= LstTemplates_SelectionChanged;
        LstTemplates.ItemsSource = rows;
        LstTemplates.SelectionChanged += LstTemplates_SelectionChanged;

        if (selectId != null)
        {
            // The ID match ignores case. Assigning SelectedItem once the handler is attached again
            // raises SelectionChanged, which commits and then loads the template.
            var row = rows.FirstOrDefault(r => string.Equals(r.Template.TemplateId, selectId, StringComparison.OrdinalIgnoreCase));
            LstTemplates.SelectedItem = row;
        }
        else if (selectFirst && rows.Count > 0)
        {
            LstTemplates.SelectedIndex = 0;
        }
        else
        {
            LoadIntoUi(null);
        }

        UpdateFooter();
    }

    private void LstTemplates_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ghi lại bộ hiện tại trước khi đổi
        CommitCurrent();

        var row = LstTemplates.SelectedItem as TemplateRow;
        LoadIntoUi(row?.Template);
    }

    // ====== Nạp/ghi giao diện ======

    private void LoadIntoUi(ProjectTemplate? tpl)
    {
        _current = tpl;
        // Kept true until every control and row is filled. The null branch below clears it before
        // its early return.
        _suppress = true;

        if (tpl == null)
        {
            PanelDetail.IsEnabled = false;
            TxtName.Text = "";
            CmbProjectType.Text = "";
            CmbProjectClass.Text = "";
            TxtAuthor.Text = "";
            TxtDescription.Text = "";
            _rows.Clear();
            _suppress = false;
            return;
        }

        PanelDetail.IsEnabled = true;
        TxtName.Text = tpl.Name;
        CmbProjectType.Text = tpl.ProjectType;
        CmbProjectClass.Text = tpl.ProjectClass;
        TxtAuthor.Text = tpl.Author;
        TxtDescription.Text = tpl.Description;

        _rows.Clear();
        foreach (var it in tpl.Items)
            _rows.Add(RowVM.From(it));

        _suppress = false;
    }

    /// <summary>Ghi các ô trên giao diện vào bộ đang chọn (chưa lưu xuống đĩa).</summary>
    private void CommitCurrent()
    {
        // With no template selected there is nothing to write to, so whatever the controls hold is
        // ignored.
        if (_current == null) return;

        _current.Name = TxtName.Text?.Trim() ?? "";
        _current.ProjectType = CmbProjectType.Text?.Trim() ?? "";
        _current.ProjectClass = CmbProjectClass.Text?.Trim() ?? "";
        _current.Author = TxtAuthor.Text?.Trim() ?? "";
        _current.Description = TxtDescription.Text?.Trim() ?? "";
        // Rows with a blank NormCode are dropped. For example, three grid rows with one empty code
        // give two items. The list is rebuilt from new objects on every commit.
        _current.Items = _rows.Where(r => !string.IsNullOrWhiteSpace(r.NormCode)).Select(r => r.ToModel()).ToList();
        _current.UpdatedAtUtc = DateTime.UtcNow;
    }

    /// <summary>
    /// Only marks the dialog dirty. The footer is not refreshed here, so the "(chưa lưu)" marker
    /// appears on the next UpdateFooter call.
    /// </summary>
    private void Field_Changed(object sender, RoutedEventArgs e)
    {
        if (_suppress) return;
        _dirty = true;
    }

    private void DgRows_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
    {
        if (_suppress) return;
        _dirty = true;
        UpdateFooter();
    }

    // ====== Thao tác bộ ======

    private void BtnAddTemplate_Click(object sender, RoutedEventArgs e)
    {
        // Commits first so the edits to the template selected now are kept before the new one is
        // selected.
        CommitCurrent();
        var tpl = new ProjectTemplate
        {
            Name = "Bộ công tác mới",
            ProjectType = "Dân dụng",
            Author = Environment.UserName,
        };
        _working.Add(tpl);
        _dirty = true;
        RefreshTemplateList(selectId: tpl.TemplateId);
    }

    private void BtnDuplicateTemplate_Click(object sender, RoutedEventArgs e)
    {
        CommitCurrent();
        if (_current == null)
        {
            BTMessage.Show("Chọn 1 bộ để nhân bản.", "Quản lý bộ");
            return;
        }

        // Copies each item into a new object, so editing the copy leaves the source's items
        // unchanged. TemplateId and UpdatedAtUtc are not copied.
        var copy = new ProjectTemplate
        {
            Name = _current.Name + " (bản sao)",
            ProjectType = _current.ProjectType,
            ProjectClass = _current.ProjectClass,
            Author = _current.Author,
            Description = _current.Description,
            Items = _current.Items.Select(it => new ProjectTemplateItem
            {
                NormCode = it.NormCode,
                DisplayName = it.DisplayName,
                Unit = it.Unit,
                DefaultQuantity = it.DefaultQuantity,
                Group = it.Group,
                Notes = it.Notes,
                SelectedByDefault = it.SelectedByDefault,
            }).ToList(),
        };
        _working.Add(copy);
        _dirty = true;
        RefreshTemplateList(selectId: copy.TemplateId);
    }

    private void BtnDeleteTemplate_Click(object sender, RoutedEventArgs e)
    {
        if (_current == null)
        {
            BTMessage.Show("Chọn 1 bộ để xóa.", "Quản lý bộ");
            return;
        }
        if (BTMessage.Show($"Xóa bộ \"{_current.Name}\"?\n(Chỉ áp dụng sau khi bấm Lưu.)",
                "Xóa bộ", MessageButtons.OKCancel, MessageInfo.Warning) != MessageResult.OK)
            return;

        // Removes the template only from _working. The file on disk keeps it until Save writes the
        // list.
        _working.Remove(_current);
        // Cleared before the refresh, so the selection change that follows does not commit the
        // controls into the removed template.
        _current = null;
        _dirty = true;
        RefreshTemplateList(selectFirst: true);
    }

    // ====== Thao tác công tác trong bộ ======

    private void BtnAddRow_Click(object sender, RoutedEventArgs e)
    {
        // Rows can only be added while a template is selected, because they belong to _current.
        if (_current == null) return;
        _rows.Add(new RowVM());
        _dirty = true;
        UpdateFooter();
    }

    private void BtnDeleteRow_Click(object sender, RoutedEventArgs e)
    {
        if (DgRows.SelectedItems.Count == 0)
        {
            BTMessage.Show("Chọn (các) dòng để xóa.", "Xóa dòng");
            return;
        }
        // Takes a snapshot first, because removing rows from _rows changes SelectedItems while it
        // is being enumerated.
        foreach (var r in DgRows.SelectedItems.Cast<RowVM>().ToList())
            _rows.Remove(r);
        _dirty = true;
        UpdateFooter();
    }

    private void BtnPickCompany_Click(object sender, RoutedEventArgs e)
    {
        if (_current == null) return;

        var pool = _library?.ProjectNorms() ?? new List<NormItem>();
        if (pool.Count == 0)
        {
            BTMessage.Show(
                "Chưa có công tác doanh nghiệp nào.\n\nHãy dùng \"Tạo công tác\" (tích Lưu vào thư viện) để tạo trước, hoặc \"Nhập CT\" từ máy khác.",
                "Chọn từ CT doanh nghiệp");
            return;
        }

        var dlg = new CompanyNormPickerDialog(pool) { Owner = this };
        if (dlg.ShowDialog() != true) return;

        // Existing codes are trimmed and compared without regard to case. For example, a row
        // "ab01" blocks a picked norm "AB01". Picked codes are checked as they come, untrimmed.
        var existing = new HashSet<string>(_rows.Select(r => (r.NormCode ?? "").Trim()), StringComparer.OrdinalIgnoreCase);
        int added = 0;
        foreach (var n in dlg.Selected)
        {
            if (existing.Contains(n.Code)) continue;
            _rows.Add(new RowVM { NormCode = n.Code, DisplayName = n.Name, Unit = n.Unit });
            existing.Add(n.Code);
            added++;
        }

        // Marks the dialog dirty even when every picked norm was already present and nothing was
        // added.
        _dirty = true;
        UpdateFooter();

        if (added == 0)
            BTMessage.Show("Các công tác đã chọn đều có sẵn trong bảng.", "Chọn từ CT doanh nghiệp");
    }

    // ====== Lưu / Xuất / Nhập ======

    /// <summary>Ghi toàn bộ bộ hiện có xuống file tùy chỉnh.</summary>
    private void BtnSave_Click(object sender, RoutedEventArgs e)
    {
        CommitCurrent();

        // Kiểm tra tên bộ trống
        var unnamed = _working.FirstOrDefault(t => string.IsNullOrWhiteSpace(t.Name));
        // Save is refused as a whole if any template, not just the selected one, has a blank name.
        if (unnamed != null)
        {
            BTMessage.Show("Có bộ chưa đặt tên. Hãy nhập 'Tên bộ' trước khi lưu.", "Lưu", MessageButtons.OK, MessageInfo.Warning);
            return;
        }

        try
        {
            // The machine name is handed to the store together with the full working list.
            _store.SaveAll(_working, Environment.MachineName);
            _dirty = false;
            var selId = _current?.TemplateId;
            // Reselects the template that was being edited, matched by ID. The first template is
            // selected only when none was selected before.
            RefreshTemplateList(selectFirst: selId == null, selectId: selId);
            UpdateFooter();
            BTMessage.Show($"Đã lưu {_working.Count} bộ công tác.", "Lưu");
        }
        catch (Exception ex)
        {
            BTMessage.ShowError($"Lỗi khi lưu: {ex.Message}", ex, "Lưu");
        }
    }

    /// <summary>Xuất các bộ ra file gói để chuyển sang máy khác.</summary>
    private void BtnExport_Click(object sender, RoutedEventArgs e)
    {
        CommitCurrent();

        if (_working.Count == 0)
        {
            BTMessage.Show("Chưa có bộ nào để xuất.", "Xuất bộ");
            return;
        }

        // Hỏi phạm vi: chỉ bộ đang chọn hay tất cả
        var ans = BTMessage.Show(
            "Xuất CHỈ bộ đang chọn?\n\n• Có     = chỉ bộ đang chọn\n• Không  = xuất TẤT CẢ bộ\n• Hủy    = không xuất",
            "Xuất bộ", MessageButtons.YesNoCancel, MessageInfo.Question);
        if (ans == MessageResult.Cancel) return;
        // Answering Yes with no template selected falls through to exporting all templates.
        IEnumerable<ProjectTemplate> toExport = ans == MessageResult.Yes && _current != null
            ? new[] { _current }
            : _working;
        var list = toExport.ToList();

        var start = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "GalvoFen_CongTac");
        // CreateDirectory does nothing when the folder already exists, so the dialog always has a
        // real starting folder.
        System.IO.Directory.CreateDirectory(start);

        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Xuất bộ công tác",
            Filter = "Gói bộ template GalvoFen (*.inbtpl)|*.inbtpl",
            FileName = $"BoCongTac_{DateTime.Now:yyyyMMdd_HHmm}.inbtpl",
            InitialDirectory = start,
        };
        if (dlg.ShowDialog() != true) return;

        try
        {
            ProjectTemplateStore.ExportPackage(dlg.FileName, list, Environment.MachineName);
            BTMessage.Show(
                $"Đã xuất {list.Count} bộ ra:\n{dlg.FileName}\n\n" +
                "Copy file này sang máy khác và bấm \"Nhập bộ\" để đồng bộ.",
                "Xuất bộ");
        }
        catch (Exception ex)
        {
            BTMessage.ShowError($"Lỗi khi xuất: {ex.Message}", ex, "Xuất bộ");
        }
    }

    /// <summary>Nhập bộ từ file gói (đồng bộ từ máy khác). Trùng Id thì ghi đè.</summary>
    private void BtnImport_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Nhập bộ công tác",
            Filter = "Gói bộ template GalvoFen (*.inbtpl)|*.inbtpl|Tất cả file (*.*)|*.*",
            CheckFileExists = true,
        };
        if (dlg.ShowDialog() != true) return;

        // Read failures come back through Ok and Error rather than as exceptions, so no try block
        // is needed here.
        var res = ProjectTemplateStore.ReadPackage(dlg.FileName);
        if (!res.Ok)
        {
            BTMessage.Show($"Không đọc được gói:\n{res.Error}", "Nhập bộ", MessageButtons.OK, MessageInfo.Error);
            return;
        }
        if (res.Templates.Count == 0)
        {
            BTMessage.Show("Gói không chứa bộ nào.", "Nhập bộ");
            return;
        }

        // Runs only after the package is known to be usable, and before any entry in _working may
        // be replaced.
        CommitCurrent();

        int added = 0, updated = 0;
        foreach (var tpl in res.Templates)
        {
            // A blank ID gets a new GUID in "N" format (32 hex digits), so that template is always
            // added rather than matched.
            if (string.IsNullOrWhiteSpace(tpl.TemplateId))
                tpl.TemplateId = Guid.NewGuid().ToString("N");

            int idx = _working.FindIndex(t => string.Equals(t.TemplateId, tpl.TemplateId, StringComparison.OrdinalIgnoreCase));
            if (idx >= 0)
            {
                // The existing entry is replaced as a whole, with no field merge. If the package
                // holds two templates with the same ID, the first is added and the second replaces
                // it.
                _working[idx] = tpl;
                updated++;
            }
            else
            {
                _working.Add(tpl);
                added++;
            }
        }

        _dirty = true;
        RefreshTemplateList(selectFirst: true);
        BTMessage.Show(
            $"Đã nhập: {added} bộ mới, {updated} bộ cập nhật.\n\n" +
            "Bấm \"Lưu\" để ghi xuống máy này.",
            "Nhập bộ");
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e)
    {
        CommitCurrent();
        // Cancel keeps the dialog open. No closes without saving. A failed save also keeps the
        // dialog open, so the edits are not lost.
        if (_dirty)
        {
            var ans = BTMessage.Show("Có thay đổi chưa lưu. Lưu trước khi đóng?",
                "Đóng", MessageButtons.YesNoCancel, MessageInfo.Question);
            if (ans == MessageResult.Cancel) return;
            if (ans == MessageResult.Yes)
            {
                try { _store.SaveAll(_working, Environment.MachineName); }
                catch (Exception ex)
                {
                    BTMessage.ShowError($"Lỗi khi lưu: {ex.Message}", ex, "Lưu");
                    return;
                }
            }
        }
        // Set to true on every path that reaches this line, including when the user declined to
        // save.
        DialogResult = true;
        Close();
    }

    // ====== Tiện ích ======

    private void UpdateFooter()
    {
        // Uses the same non-blank NormCode filter as CommitCurrent, so the count matches what
        // would be stored.
        int itemCount = _current != null ? _rows.Count(r => !string.IsNullOrWhiteSpace(r.NormCode)) : 0;
        TxtFooter.Text = $"{_working.Count} bộ" + (_current != null ? $"  |  bộ hiện tại: {itemCount} công tác" : "")
            + (_dirty ? "  •  (chưa lưu)" : "");
    }

    // ====== ViewModel ======

    private sealed class TemplateRow
    {
        /// <summary>
        /// Wraps a template for the list. SubInfo reads ItemCount from the model, so it reflects
        /// committed items, not rows still being edited in the grid.
        /// </summary>
        public ProjectTemplate Template { get; }
        public TemplateRow(ProjectTemplate t) => Template = t;

        public string DisplayTitle => Template.DisplayTitle;
        public string SubInfo => $"{Template.ItemCount} công tác";
    }

    /// <summary>Định dạng số kiểu dấu phẩy thập phân, dấu chấm phân nhóm.</summary>
    private static readonly NumberFormatInfo NfVn = new()
    { NumberDecimalSeparator = ",", NumberGroupSeparator = "." };

    /// <summary>
    /// Only Quantity and QuantityText raise change notifications. The other properties are plain
    /// and are read by the grid binding.
    /// </summary>
    private sealed class RowVM : INotifyPropertyChanged
    {
        public string NormCode { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public string Unit { get; set; } = "";
        public string Group { get; set; } = "";
        public string Notes { get; set; } = "";

        private double _quantity;
        public double Quantity
        {
            get => _quantity;
            set
            {
                // Negative values clamp to 0, and both properties are notified so the grid cell
                // updates.
                _quantity = value < 0 ? 0 : value;
                OnPropertyChanged(nameof(Quantity));
                OnPropertyChanged(nameof(QuantityText));
            }
        }

        public string QuantityText
        {
            // Zero shows as an empty cell. Other values use a comma as the decimal mark with at
            // most four decimals, for example 2.5 shows as "2,5" and 1234.56789 as "1234,5679".
            get => _quantity == 0 ? "" : _quantity.ToString("0.####", NfVn);
            set
            {
                // Dots become commas, so "1.5" and "1,5" both parse to 1.5. Text that still fails
                // to parse, such as "1.234,5", which becomes "1,234,5", leaves Quantity unchanged.
                string s = (value ?? "").Trim().Replace(".", ",");
                if (string.IsNullOrEmpty(s)) { Quantity = 0; return; }
                if (double.TryParse(s, NumberStyles.Any, NfVn, out var d)) Quantity = d;
            }
        }

        /// <summary>
        /// Quantity is set through its setter, so a negative stored default is loaded as 0.
        /// </summary>
        public static RowVM From(ProjectTemplateItem it) => new()
        {
            NormCode = it.NormCode,
            DisplayName = it.DisplayName,
            Unit = it.Unit,
            Group = it.Group,
            Notes = it.Notes,
            Quantity = it.DefaultQuantity,
        };

        /// <summary>
        /// Every field is trimmed. SelectedByDefault is always true, so committing a template
        /// resets that flag on all of its items.
        /// </summary>
        public ProjectTemplateItem ToModel() => new()
        {
            NormCode = (NormCode ?? "").Trim(),
            DisplayName = (DisplayName ?? "").Trim(),
            Unit = (Unit ?? "").Trim(),
            Group = (Group ?? "").Trim(),
            Notes = (Notes ?? "").Trim(),
            DefaultQuantity = Quantity,
            SelectedByDefault = true,
        };

        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// The caller's member name is used when no name is passed. The Quantity setter passes both
        /// names explicitly.
        /// </summary>
        private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? n = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }
}
