/*
 * A message window that closes when its MessageVM raises CloseRequested, and turns Enter and
 * Escape into that view model's default and cancel answers.
 */
using System.Windows;
using System.Windows.Input;

namespace GalvoFen;

/// <summary>The application's message box; BTMessage builds it with a configured MessageVM.</summary>
public partial class MessageWIN : Window
{
    public MessageWIN()
    {
        InitializeComponent();
        // The handler moves from the old view model to the new one, so a replaced view model can
        // no longer close this window.
        DataContextChanged += (_, e) =>
        {
            if (e.OldValue is MessageVM o) o.CloseRequested -= Close;
            if (e.NewValue is MessageVM n) n.CloseRequested += Close;
        };
    }

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        if (DataContext is not MessageVM vm) return;
        if (e.Key == Key.Enter) { vm.Answer(vm.DefaultResult); e.Handled = true; }
        else if (e.Key == Key.Escape) { vm.Answer(vm.CancelResult); e.Handled = true; }
    }
}
