/*
 * Panel that links BoQ quantity sources to the tender estimate. It forwards button clicks,
 * classification-tree selection and Ctrl+Z to a BoqPanelVM, and it answers the view model's
 * request delegates with real dialogs: template picker, source-reference editor, name prompts,
 * confirmation, folder picker and file picker. The constructor makes its own view model.
 * SetViewModel can swap in a shared one and, optionally, attach the dialog handlers to it.
 * Deleting an instance or a classification node asks for confirmation here before the view model
 * is called. The comparison window opens modally for the selected instance and package.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using Path = System.IO.Path;
using GalvoFen.Models;

namespace GalvoFen.Panels
{
    /// <summary>
    /// PANEL HỒ SƠ MỜI THẦU — nối nguồn khối lượng BoQ với bảng dự toán mời thầu.
    /// UI chỉ làm phần UI; điều phối nằm ở BoqPanelVM.
    /// </summary>
    public partial class BoqPanelUC : UserControl
    {
        /// <summary>
        /// Not readonly because SetViewModel replaces it; the handlers read this field when they
        /// run, so they always act on the current view model.
        /// </summary>
        private BoqPanelVM _vm;

        public BoqPanelUC()
        {
            InitializeComponent();
            _vm = new BoqPanelVM();
            DataContext = _vm;
            // The tunnelling preview event lets the panel see Ctrl+Z first. Events that start in a
            // TextBox are skipped so the TextBox's own undo still works. Modifiers must equal
            // Control exactly, so Ctrl+Shift+Z does not trigger it.
            PreviewKeyDown += (_, e) =>
            {
                // Ctrl+Z — hoàn tác xoá nhà thầu lần cuối (khi không đang gõ trong TextBox).
                if (e.Key == Key.Z && Keyboard.Modifiers == ModifierKeys.Control
                    && !(e.OriginalSource is TextBox)
                    && _vm.CanUndoRemoveBidder)
                {
                    _vm.UndoRemoveBidder();
                    e.Handled = true;
                }
            };
        }

        /// <summary>
        /// Thay ViewModel của panel bằng ViewModel dùng chung.
        /// wireDialogEvents=false: không gắn các delegate dialog file-picker/editor vào ViewModel.
        /// </summary>
        public void SetViewModel(BoqPanelVM vm, bool wireDialogEvents = true)
        {
            _vm = vm;
            // Resetting DataContext rebinds every XAML binding in the panel to the new view model.
            DataContext = vm;
            // Pass false when the shared view model should keep whatever dialog handlers it
            // already has.
            if (wireDialogEvents)
                WireDialogEvents();
        }

        /// <summary>
        /// Gắn các dialog file-picker/editor (phần UI) vào ViewModel hiện tại,
        /// sau khi xoá các handler dialog cũ.
        /// </summary>
        private void WireDialogEvents()
        {
            // Clearing first means that calling this again leaves only this panel's dialogs
            // attached.
            _vm.ClearDialogHandlers();

            _vm.TemplatePickRequested += templates =>
            {
                // Each dialog is owned by the panel's window so it stays on top of it; cancelling
                // returns null.
                var drg = new BoqTemplatePickerDialog(templates) { Owner = Window.GetWindow(this) };
                return drg.ShowDialog() == true ? drg.SelectedTemplate : null;
            };
            _vm.SourceRefEditRequested += item =>
            {
                // The editor receives the selected instance's line items, or null when no instance
                // is selected.
                var drg = new BoqSourceRefDialog(item, _vm.SelectedInstance?.LineItems)
                { Owner = Window.GetWindow(this) };
                return drg.ShowDialog() == true ? drg.Result : null;
            };
            _vm.NamePromptRequested += defaultName =>
            {
                var drg = new SimpleTextInputDialog("Đặt tên", "Tên:", defaultName) { Owner = Window.GetWindow(this) };
                // Unlike the bidder prompt, this never returns null: cancelling or entering blank
                // text gives back defaultName.
                return drg.ShowDialog() == true && !string.IsNullOrWhiteSpace(drg.InputText)
                    ? drg.InputText : defaultName;
            };
            _vm.ConfirmRequested += (msg, title) =>
                BTMessage.Show(Window.GetWindow(this), msg, title, MessageButtons.YesNo, MessageInfo.Warning, MessageResult.No) == MessageResult.Yes;
            _vm.BidderNamePromptRequested += defaultName =>
            {
                var drg = new SimpleTextInputDialog("Thêm nhà thầu", "Tên nhà thầu:", defaultName) { Owner = Window.GetWindow(this) };
                // Returns the typed text even when it is blank; null means only that the dialog
                // was cancelled.
                return drg.ShowDialog() == true ? drg.InputText : null;
            };
            _vm.ExportFolderPickRequested += () =>
            {
                var dlg = new OpenFolderDialog { Title = "Chọn thư mục xuất hồ sơ mời thầu" };
                return dlg.ShowDialog() == true ? dlg.FolderName : null;
            };
            _vm.ImportFilePickRequested += () =>
            {
                var dlg = new OpenFileDialog
                {
                    Title = "Chọn file Excel nhà thầu gửi lại",
                    Filter = "Excel files (*.xlsx)|*.xlsx"
                };
                return dlg.ShowDialog() == true ? dlg.FileName : null;
            };
        }

        // ── BoQ instance ──

        private void BtnNewInstance_Click(object sender, RoutedEventArgs e) => _vm.CreateFromTemplate();
        private void BtnSaveInstance_Click(object sender, RoutedEventArgs e) => _vm.SaveSelectedInstance();

        private void BtnDeleteInstance_Click(object sender, RoutedEventArgs e)
        {
            if (_vm.SelectedInstance == null) return;
            // Confirmation happens here, before the view model call; the message warns that line
            // items, packages and imported bids go too, and the default answer is No.
            if (BTMessage.Show($"Xoá BoQ '{_vm.SelectedInstance.Name}'? Toàn bộ dòng khối lượng, gói thầu và báo giá nhà thầu đã import của BoQ này sẽ bị xoá theo. Không thể hoàn tác.",
                "Xác nhận xoá", MessageButtons.YesNo, MessageInfo.Warning, MessageResult.No) != MessageResult.Yes)
                return;
            _vm.DeleteSelectedInstance();
        }

        private async void BtnRecalculate_Click(object sender, RoutedEventArgs e) => await _vm.RecalculateSelectedAsync();

        private async void BtnEditSourceRef_Click(object sender, RoutedEventArgs e)
        {
            // These buttons sit inside row templates, so the row's line item comes from the
            // button's DataContext; any other context is ignored.
            if ((sender as FrameworkElement)?.DataContext is BoqLineItem lineItem)
                await _vm.EditSourceRef(lineItem);
        }

        // ── Gói thầu ──

        private void BtnNewBidPackage_Click(object sender, RoutedEventArgs e) => _vm.CreateBidPackage();
        private void BtnSaveBidPackage_Click(object sender, RoutedEventArgs e) => _vm.SaveSelectedBidPackage();

        private void BtnAddBidder_Click(object sender, RoutedEventArgs e) => _vm.AddBidder();

        private void BtnRemoveBidder_Click(object sender, RoutedEventArgs e)
        {
            // Same row-template pattern as for line items: the bidder comes from the button's
            // DataContext.
            if ((sender as FrameworkElement)?.DataContext is BoqBidder bidder)
                _vm.RemoveBidder(bidder);
        }

        private void BtnUndoRemoveBidder_Click(object sender, RoutedEventArgs e) => _vm.UndoRemoveBidder();

        private void BtnExport_Click(object sender, RoutedEventArgs e) => _vm.ExportSelectedBidPackage();
        private void BtnImport_Click(object sender, RoutedEventArgs e) => _vm.ImportBidSubmission();

        // =====================================================================
        // BẢNG SO SÁNH — mở cửa sổ tính toán + hiển thị bảng so sánh giá dự thầu.
        // =====================================================================
        private void BtnCompare_Click(object sender, RoutedEventArgs e)
        {
            // Both an instance and a bid package must be selected, because the comparison window
            // needs both.
            if (_vm.SelectedInstance == null || _vm.SelectedBidPackage == null)
            {
                BTMessage.Show(Window.GetWindow(this), "Chọn 1 BoQ và 1 gói thầu trước khi mở bảng so sánh.",
                    "So sánh giá", MessageButtons.OK, MessageInfo.Information);
                return;
            }
            var cmp = new BoqComparisonWIN(_vm.SelectedInstance, _vm.SelectedBidPackage)
            {
                Owner = Window.GetWindow(this)
            };
            // ShowDialog blocks until the comparison window is closed.
            cmp.ShowDialog();
        }

        // =====================================================================
        // CÂY PHÂN LOẠI KỸ THUẬT — chọn node = bộ lọc
        // =====================================================================
        private void TreeClassification_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // Selecting nothing, or an item that is not a tree node, gives a null id, which clears
            // the filter just as the clear button does.
            string newFilterId = (e.NewValue as BoqPanelVM.BoqClassificationTreeNodeVM)?.Id;
            _vm.SetClassificationFilter(newFilterId);
        }

        private void BtnClearClassificationFilter_Click(object sender, RoutedEventArgs e)
        {
            _vm.SetClassificationFilter(null);
        }

        private void BtnAddClassificationNode_Click(object sender, RoutedEventArgs e)
        {
            // The dialog starts with empty code, description and unit because this adds a new
            // node.
            var dlg = new BoqClassificationNodeEditDialog("Thêm hạng mục", "", "", "") { Owner = Window.GetWindow(this) };
            if (dlg.ShowDialog() != true) return;
            _vm.AddClassificationNode(dlg.Code, dlg.Description, dlg.Unit);
        }

        private void BtnEditClassificationNode_Click(object sender, RoutedEventArgs e)
        {
            // The id is read once and reused for the edit, so the node that gets changed is the
            // one whose values filled the dialog.
            string selectedNodeId = _vm.SelectedClassificationNodeId;
            var selectedNode = _vm.FindClassificationNode(selectedNodeId);
            if (selectedNode == null)
            {
                BTMessage.Show(Window.GetWindow(this), "Chọn 1 hạng mục trên cây trước.", "Sửa hạng mục", MessageButtons.OK, MessageInfo.Information);
                return;
            }
            // The node's Name fills the dialog's description field, and the dialog's Description
            // is passed back to the view model as the new value.
            var dlg = new BoqClassificationNodeEditDialog("Sửa hạng mục", selectedNode.Code, selectedNode.Name, selectedNode.Unit)
            { Owner = Window.GetWindow(this) };
            if (dlg.ShowDialog() != true) return;
            _vm.EditClassificationNode(selectedNodeId, dlg.Code, dlg.Description, dlg.Unit);
        }

        private void BtnDeleteClassificationNode_Click(object sender, RoutedEventArgs e)
        {
            string selectedNodeId = _vm.SelectedClassificationNodeId;
            if (_vm.FindClassificationNode(selectedNodeId) == null)
            {
                BTMessage.Show(Window.GetWindow(this), "Chọn 1 hạng mục trên cây trước.", "Xoá hạng mục", MessageButtons.OK, MessageInfo.Information);
                return;
            }
            // The message states that child nodes are deleted too, and that line items assigned to
            // them become unclassified instead of being deleted.
            if (BTMessage.Show(Window.GetWindow(this), "Xoá hạng mục này (và các hạng mục con nếu có)? Các dòng khối lượng đang gán vào sẽ chuyển về \"(Chưa phân loại)\", KHÔNG bị xoá.",
                "Xác nhận xoá hạng mục", MessageButtons.YesNo, MessageInfo.Warning) != MessageResult.Yes)
                return;
            _vm.DeleteClassificationNode(selectedNodeId);
        }
    }
}
