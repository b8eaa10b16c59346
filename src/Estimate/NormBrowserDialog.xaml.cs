using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using GalvoFen.Models;
using GalvoFen.Services;

namespace GalvoFen.Estimate;

public partial class NormBrowserDialog : Window
{
    /// <summary>
    /// Null means no norm library is loaded; every handler checks it and shows a message or an
    /// empty grid instead of throwing.
    /// </summary>
    private readonly NormLibraryService? _normLibrary;
    private readonly ObservableCollection<NormItem> _filteredNorms = new();
    private readonly DispatcherTimer _searchDebounce;
    /// <summary>
    /// Empty string means "all chapters"; otherwise it is a code prefix matched against norm codes.
    /// </summary>
    private string _currentChapterFilter = "";
    // Debounce khi gõ search: tránh lọc lại mỗi keystroke.

    public NormItem? SelectedNorm { get; private set; }

    public NormBrowserDialog(NormLibraryService? normLibrary)
    {
        InitializeComponent();
        _normLibrary = normLibrary;
        DgNorms.ItemsSource = _filteredNorms;
        // Each keystroke restarts the 200 ms timer, so filtering runs once typing pauses for that
        // long.
        _searchDebounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
        _searchDebounce.Tick += (_, _) => { _searchDebounce.Stop(); ApplyFilters(); };

        LoadChapters();
        ApplyFilters();
    }

    /// <summary>
    /// Cây chương hiển thị dùng <see cref="NormLibraryService.GetChaptersMerged"/> —
    /// danh sách hợp nhất cả định mức gốc lẫn định mức người dùng tự thêm,
    /// để người dùng chọn được bất kỳ bộ nào.
    /// </summary>
    private void LoadChapters()
    {
        if (_normLibrary == null)
        {
            TxtStats.Text = "(Chưa load thư viện định mức)";
            return;
        }

        // Captured before the tree is rebuilt so the same chapter or sub-chapter can be reselected
        // afterwards.
        string prevChapter = _currentChapterFilter;

        TvChapters.Items.Clear();
        var rootAll = new TreeViewItem
        {
            Header = $"📚 Tất cả ({_normLibrary.MasterCount + _normLibrary.OverrideCount})",
            Tag = "",
            IsExpanded = true
        };
        TvChapters.Items.Add(rootAll);

        foreach (var chapter in _normLibrary.GetChaptersMerged().ToList())
        {
            var chapterVm = new TreeViewItem
            {
                Header = $"📁 {chapter} ({_normLibrary.CountInChapter(chapter):N0})",
                Tag = chapter,
                // Đóng sẵn để không tự mở rộng cả cây
                IsExpanded = false
            };
            rootAll.Items.Add(chapterVm);

            foreach (var subChap in _normLibrary.GetSubChaptersForChapter(chapter).ToList())
            {
                // A sub-chapter equal to its chapter is skipped so the tree does not show the same
                // node twice.
                if (string.Equals(subChap, chapter, StringComparison.OrdinalIgnoreCase)) continue;
                var subVm = new TreeViewItem
                {
                    Header = $"📂 {subChap} ({_normLibrary.CountInSubChapter(subChap):N0})",
                    Tag = subChap
                };
                chapterVm.Items.Add(subVm);
            }
        }

        TxtStats.Text = $"Master: {_normLibrary.MasterCount:N0} | " +
                        $"Override: {_normLibrary.OverrideCount:N0}";

        // Selecting a node raises SelectedItemChanged, which sets the filter and calls
        // ApplyFilters; the root's empty tag clears the chapter filter.
        if (!RestoreSelection(prevChapter) && TvChapters.Items.Count > 0)
            rootAll.IsSelected = true;
    }

    /// <summary>
    /// Re-load tất cả chương rồi apply lại filter hiện tại.
    /// </summary>
    public void RefreshChapters()
    {
        LoadChapters();
        ApplyFilters();
    }

    /// <summary>
    /// Khôi phục vị trí chọn cây theo tag cũ — sau LoadChapters cây được tạo lại,
    /// giữ tag để user không mất context thay vì reset về "Tất cả".
    /// </summary>
    private bool RestoreSelection(string tag)
    {
        // An empty tag is the root "all" node, which the caller selects itself.
        if (string.IsNullOrEmpty(tag)) return false;
        foreach (var item in TvChapters.Items)
        {
            if (item is not TreeViewItem root) continue;
            foreach (var child in root.Items)
            {
                if (child is not TreeViewItem chVm) continue;
                // Tags are compared ordinally and case-sensitively here, unlike the
                // case-insensitive prefix filter.
                if ((chVm.Tag as string) == tag)
                {
                    root.IsExpanded = true;
                    chVm.IsSelected = true;
                    return true;
                }
                foreach (var grandchild in chVm.Items)
                {
                    if (grandchild is not TreeViewItem subVm) continue;
                    if ((subVm.Tag as string) == tag)
                    {
                        root.IsExpanded = true;
                        chVm.IsExpanded = true;
                        subVm.IsSelected = true;
                        return true;
                    }
                }
            }
        }
        return false;
    }

    private void TvChapters_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        if (e.NewValue is TreeViewItem item)
        {
            var chapter = item.Tag as string;
            // Only nodes carrying a string tag change the filter; the root's tag is the empty
            // string, which still counts.
            if (chapter is not null)
            {
                _currentChapterFilter = chapter;
                ApplyFilters();
            }
        }
    }

    private void TxtSearch_TextChanged(object sender, TextChangedEventArgs e)
    {
        _searchDebounce.Stop();
        _searchDebounce.Start();
    }

    private void BtnClearSearch_Click(object sender, RoutedEventArgs e)
    {
        // Setting the text also starts the debounce timer; filtering immediately avoids the 200 ms
        // lag, and the later tick filters again with the same result.
        TxtSearch.Text = "";
        ApplyFilters();
    }

    private void ApplyFilters()
    {
        _filteredNorms.Clear();
        if (_normLibrary == null) return;

        // When a query is present, the chapter filter is applied before the 200-result cap.
        string query = (TxtSearch.Text ?? "").Trim();

        IEnumerable<NormItem> candidates;

        if (!string.IsNullOrEmpty(query))
        {
            // Combine search + chapter filter
            candidates = _normLibrary.SearchByName(query,
                string.IsNullOrEmpty(_currentChapterFilter) ? 200 : int.MaxValue);
            if (!string.IsNullOrEmpty(_currentChapterFilter))
            {
                candidates = candidates.Where(n => (n.Code ?? "").StartsWith(
                    _currentChapterFilter, StringComparison.OrdinalIgnoreCase)).Take(200);
            }
        }
        else
        {
            // Có chương: lấy tối đa 500 mã theo prefix; không có chương thì
            // chỉ lấy 200 mã đầu để khỏi lag UI.
            if (!string.IsNullOrEmpty(_currentChapterFilter))
            {
                candidates = _normLibrary.ResolveByPrefix(_currentChapterFilter).Take(500);
            }
            else
            {
                candidates = _normLibrary.SearchByName("", 200);
            }
        }

        // Results are sorted by code with the default string comparer before being shown.
        foreach (var n in candidates.OrderBy(n => n.Code))
            _filteredNorms.Add(n);

        TxtStats.Text = $"Hiển thị: {_filteredNorms.Count:N0} mã hiệu";
    }

    private void DgNorms_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (DgNorms.SelectedItem is not NormItem norm)
        {
            DgResources.ItemsSource = null;
            TxtSelected.Text = "";
            BtnSelect.IsEnabled = false;
            return;
        }

        // The consumption grid auto-generates columns from whatever type norm.Resources holds.
        DgResources.ItemsSource = norm.Resources;
        TxtSelected.Text = $"Đã chọn: {norm.Code} - {norm.Name} ({norm.Unit}) | " +
                           $"{norm.Resources.Count} hao phí";
        BtnSelect.IsEnabled = true;
    }

    private void DgNorms_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (DgNorms.SelectedItem is NormItem) AcceptSelection();
    }

    private void BtnSelect_Click(object sender, RoutedEventArgs e) => AcceptSelection();

    private void AcceptSelection()
    {
        SelectedNorm = DgNorms.SelectedItem as NormItem;
        if (SelectedNorm != null)
        {
            DialogResult = true;
            Close();
        }
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    /// <summary>
    /// Mở <see cref="CreateWorkItemDialog"/> cho phép tạo mã hiệu mới từ mẫu công tác.
    /// Mã mới được insert qua <see cref="NormLibraryService.AddOverride"/> nếu dialog chưa lưu,
    /// refresh tree + chọn tự động dòng mới, user double-click để chấp nhận vào dự toán.
    /// </summary>
    private void BtnCreateWork_Click(object sender, RoutedEventArgs e)
    {
        if (_normLibrary == null)
        {
            BTMessage.Show("Chưa load thư viện định mức.", "Tạo công tác",
                MessageButtons.OK, MessageInfo.Information);
            return;
        }

        // Templates are loaded on each click; an empty template set stops here before the create
        // dialog opens.
        var templateService = new NormTemplateService(null);
        templateService.Load(forceReload: false);
        if (templateService.Count == 0)
        {
            BTMessage.Show(
        "Chưa có mẫu công tác trong thư mục Seeds.\n\n" +
        "Kiểm tra Resources/Seeds/*_NormTemplates*.json (vd TT12-2021_NormTemplates*.json, TT09-2024_NormTemplates.json).",
        "Tạo công tác", MessageButtons.OK, MessageInfo.Warning);
            return;
        }

        var dlg = new CreateWorkItemDialog(templateService, _normLibrary) { Owner = this };
        if (dlg.ShowDialog() != true || dlg.ResultNorm == null) return;

        var norm = dlg.ResultNorm;
        // If the create dialog already saved the norm, adding it again is skipped; an
        // InvalidOperationException from a duplicate code is ignored so navigation to the norm
        // still happens.
        if (!dlg.SavedToLibrary)
        {
            try { _normLibrary.AddOverride(norm); }
            catch (InvalidOperationException) { /* trùng mã — bỏ qua */ }
        }

        // Navigate tree selection sang chương mới tạo → DataGrid hiện norm fresh
        _currentChapterFilter = NormCodeParser.ParseSubChapter(norm.Code);
        RefreshChapters();

        // Chọn tự động dòng mới trong DataGrid
        var added = _filteredNorms.FirstOrDefault(n =>
            string.Equals(n.Code, norm.Code, StringComparison.OrdinalIgnoreCase));
        if (added != null)
        {
            DgNorms.SelectedItem = added;
            DgNorms.ScrollIntoView(added);
        }
        TxtStats.Text = $"Đã tạo công tác {norm.Code} - {norm.Name}";
    }

    /// <summary>
    /// Xóa công tác do user tự thêm khỏi thư viện ngay trong picker.
    /// Định mức gốc nhà nước không xóa được (hiện thông báo,
    /// <see cref="NormLibraryService.DeleteNorm"/> trả NotFound).
    /// </summary>
    private void BtnDeleteWork_Click(object sender, RoutedEventArgs e)
    {
        if (_normLibrary == null)
        {
            BTMessage.Show("Chưa load thư viện định mức.", "Xóa công tác",
                MessageButtons.OK, MessageInfo.Information);
            return;
        }

        if (DgNorms.SelectedItem is not NormItem selected)
        {
            BTMessage.Show("Vui lòng chọn một công tác trong danh sách để xóa.", "Xóa công tác",
                MessageButtons.OK, MessageInfo.Information);
            return;
        }

        var ok = BTMessage.Show(
            $"Xóa công tác sau khỏi thư viện?\n\n" +
            $"Mã hiệu: {selected.Code}\n" +
            $"Tên: {selected.Name}\n" +
            $"Đơn vị: {selected.Unit}\n\n" +
            $"⚠ Thao tác này không thể hoàn tác. Các dự toán đã dùng " +
            $"mã này (đã lưu) không bị ảnh hưởng vì giữ bản sao riêng.",
            "Xác nhận xóa công tác", MessageButtons.YesNo, MessageInfo.Warning, MessageResult.No);
        if (ok != MessageResult.Yes) return;

        string code = selected.Code;
        DeleteNormResult result;
        try
        {
            // Exceptions are shown and stop here; outcomes that are not exceptions are reported
            // through the result value.
            result = _normLibrary.DeleteNorm(code);
        }
        catch (Exception ex)
        {
            BTMessage.ShowError($"Lỗi khi xóa công tác:\n\n{ex.Message}", ex, "Xóa công tác");
            return;
        }

        switch (result)
        {
            case DeleteNormResult.Deleted:
                // The tree is rebuilt and filters reapplied so the deleted row disappears and
                // chapter counts update.
                RefreshChapters();
                // DataGrid detail cũ giữ snapshot norm cũ — clear cho user thấy đã xóa rõ.
                DgResources.ItemsSource = null;
                BtnSelect.IsEnabled = false;
                TxtStats.Text = $"Đã xóa công tác {code}";
                break;

            // Read-only base norms and codes already removed both come back as NotFound, so one
            // message covers both.
            case DeleteNormResult.NotFound:
                BTMessage.Show(
                    $"Không xóa được mã {code}.\n\n" +
                    $"Mã này thuộc định mức gốc nhà nước (chỉ đọc) hoặc " +
                    $"đã được xóa trước đó. Chỉ có thể xóa các công tác " +
                    $"do bạn tự thêm vào thư viện.",
                    "Xóa công tác", MessageButtons.OK, MessageInfo.Information);
                break;

            case DeleteNormResult.NotAttached:
                BTMessage.Show("Chưa kết nối cơ sở dữ liệu thư viện (master.db).\nKhông thể xóa lúc này.",
                     "Xóa công tác", MessageButtons.OK, MessageInfo.Warning);
                break;
        }
    }
}
