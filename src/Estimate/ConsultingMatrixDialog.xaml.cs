/*
 * Hosts the consulting fee matrix editor: builds its view model from the service and the project's
 * work group code, and upserts a definition each time a grid edit is committed.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using GalvoFen.Commands;
using GalvoFen.Models;
using GalvoFen.Services;
using GalvoFen.ViewModels;

namespace GalvoFen.Estimate;

public partial class ConsultingMatrixDialog : Window
{
    private readonly ConsultingMatrixVM _vm;

    public ConsultingMatrixDialog(ConsultingFeeService service, string projectWorkGroupCode)
    {
        InitializeComponent();
        _vm = new ConsultingMatrixVM(service, projectWorkGroupCode);
        DataContext = _vm;
    }

    private void DefGrid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
    {
        // Cancelled edits are ignored; only a commit persists the row's definition.
        if (e.EditAction != DataGridEditAction.Commit) return;

        // Lấy định nghĩa đang bị edit
        var item = e.Row?.Item as ConsultingFeeDefinition;
        if (item != null)
        {
            // Dispatcher delay 1 frame để binding kịp ghi giá trị mới vào model
            Dispatcher.BeginInvoke(new Action(() => _vm.PersistDefinition(item)));
        }
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e)
    {
        // Closing always reports a true dialog result.
        DialogResult = true;
        Close();
    }
}
