/*
 * Hosts the find panel, forwarding its visibility changes to the FindVM set as DataContext and
 * turning an unmodified F6 into the view model's FindAllCommand. Use SetViewModel to attach a
 * model so a panel that is already visible still gets OnPanelShown.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using GalvoFen.Find;

namespace GalvoFen;
public partial class FindUC : UserControl
{
    public FindUC()
    {
        InitializeComponent();
        IsVisibleChanged += OnIsVisibleChanged;
        PreviewKeyDown += OnPreviewKeyDown;
    }

    /// <summary>Gắn FindVM vào UC (gọi OnPanelShown khi panel đã hiển thị).</summary>
    public void SetViewModel(FindVM? vm)
    {
        DataContext = vm;
        // IsVisibleChanged does not fire for a panel that is already visible, so the shown notice
        // is sent here.
        if (IsVisible)
            vm?.OnPanelShown();
    }

    private void OnIsVisibleChanged(object? sender, DependencyPropertyChangedEventArgs e)
    {
        if (DataContext is not FindVM vm) return;
        if ((bool)e.NewValue)
            vm.OnPanelShown();
        else
            vm.OnPanelHidden();
    }

    private void OnPreviewKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.F6 || Keyboard.Modifiers != ModifierKeys.None)
            return;

        if (DataContext is not FindVM vm)
            return;

        // F6 acts only while focus is in a TextBox or inside a ComboBox whose dropdown is closed;
        // an open dropdown keeps the key.
        var focus = e.OriginalSource as DependencyObject;
        var combo = FindAncestor<ComboBox>(focus);
        if (combo is { IsDropDownOpen: true })
            return;
        if (focus is not TextBox && combo == null)
            return;

        if (vm.FindAllCommand.CanExecute(null))
        {
            vm.FindAllCommand.Execute(null);
            // The key is marked handled only when the command actually ran.
            e.Handled = true;
        }
    }

    private static T? FindAncestor<T>(DependencyObject? d) where T : DependencyObject
    {
        while (d != null)
        {
            if (d is T t) return t;
            // Visual and Visual3D nodes climb the visual tree; other elements such as content
            // elements have no visual parent and climb the logical tree.
            d = d is System.Windows.Media.Visual or System.Windows.Media.Media3D.Visual3D
                ? System.Windows.Media.VisualTreeHelper.GetParent(d)
                : System.Windows.LogicalTreeHelper.GetParent(d);
        }
        return null;
    }
}
