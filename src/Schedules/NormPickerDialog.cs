/*
 * Hosts a NormPickerVM and turns user actions into a single chosen norm. Clicking a recent item,
 * double-clicking a result, pressing OK or pressing Enter all go through ConfirmAndClose, which
 * records the choice in the view model, copies it into SelectedNorm and sets DialogResult to true.
 * Clicking a chapter only fills the search text. Arrow keys move focus between the search box and
 * the result list.
 */
using System.Windows;
using System.Windows.Input;
using GalvoFen.Models;
using GalvoFen.Services;

namespace GalvoFen.Schedules;

public partial class NormPickerDialog : Window
{
    private readonly NormPickerVM _vm;
    public NormItem? SelectedNorm { get; private set; }

    public NormPickerDialog()
    {
        InitializeComponent();
        _vm = new NormPickerVM();
        DataContext = _vm;

        // Focus vào ô tìm khi mở
        Loaded += (_, _) =>
        {
            SearchBox.Focus();
            Keyboard.Focus(SearchBox);
        };
    }

    /// <summary>
    /// A non-blank code is placed in the search text, so the view model's debounced search runs on
    /// it as soon as the dialog opens.
    /// </summary>
    public NormPickerDialog(string currentCode) : this()
    {
        if (!string.IsNullOrWhiteSpace(currentCode))
            _vm.SearchText = currentCode;
    }

    private void RecentItem_Click(object sender, RoutedEventArgs e)
    {
        if (sender is System.Windows.Controls.Button btn &&
            btn.Tag is NormItem norm)
        {
            _vm.SelectedNorm = norm;
            ConfirmAndClose();
        }
    }

    /// <summary>Click 1 chương/nhóm → lọc theo mã chương đó (nhập vào ô tìm).</summary>
    private void ChapterItem_Click(object sender, RoutedEventArgs e)
    {
        if (sender is System.Windows.Controls.Button btn && btn.Tag is NormChapterOption opt)
        {
            _vm.SearchText = opt.Code;
            SearchBox.Focus();
            Keyboard.Focus(SearchBox);
            // The caret is moved to the end so further typing extends the chapter code instead of
            // overwriting it.
            SearchBox.CaretIndex = SearchBox.Text?.Length ?? 0;
        }
    }

    private void ResultsList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (_vm.SelectedNorm != null) ConfirmAndClose();
    }

    private void OkButton_Click(object sender, RoutedEventArgs e)
    {
        if (_vm.SelectedNorm == null) return;
        ConfirmAndClose();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }

    private void SearchBox_KeyDown(object sender, KeyEventArgs e)
    {
        // Mũi tên xuống từ ô tìm → focus vào ListView
        if (e.Key == Key.Down)
        {
            // With no results there is nothing to focus, so the key is left to the text box.
            if (ResultsList.Items.Count == 0) return;
            ResultsList.SelectedIndex = 0;
            (ResultsList.ItemContainerGenerator.ContainerFromIndex(0) as System.Windows.Controls.ListViewItem)?.Focus();
            e.Handled = true;
        }
        // Enter với 1 kết quả duy nhất → auto chọn
        else if (e.Key == Key.Enter && ResultsList.Items.Count == 1)
        {
            ResultsList.SelectedIndex = 0;
            // Changing the list selection is expected to update the view model; this check
            // confirms a norm is actually held before closing.
            if (_vm.SelectedNorm != null)
            {
                ConfirmAndClose();
                e.Handled = true;
            }
        }
    }

    private void ResultsList_KeyDown(object sender, KeyEventArgs e)
    {
        // Up arrow on the first row returns focus to the search box; on other rows the list
        // handles it.
        if (e.Key == Key.Up && ResultsList.SelectedIndex == 0)
        {
            SearchBox.Focus();
            Keyboard.Focus(SearchBox);
            SearchBox.CaretIndex = SearchBox.Text?.Length ?? 0;
            e.Handled = true;
        }
        else if (e.Key == Key.Enter && _vm.SelectedNorm != null)
        {
            ConfirmAndClose();
            e.Handled = true;
        }
    }

    private void ConfirmAndClose()
    {
        if (_vm.SelectedNorm == null) return;
        // CommitSelection runs before the property is copied, so the choice is stored in the
        // recent list even though the caller reads SelectedNorm afterwards.
        _vm.CommitSelection();
        SelectedNorm = _vm.SelectedNorm;
        DialogResult = true;
    }
}
