using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using GalvoFen.ViewProps;

namespace GalvoFen.Marks;

/// <summary>
/// Mục "Số hiệu" gắn vào nhóm Identity của bảng Thuộc tính: Type Mark và Mark của cấu kiện đang chọn,
/// đọc từ hàng của PropertyVM (bảng chung bỏ hai hàng này để khỏi hiện hai lần).
/// </summary>
public sealed class MarkPropsUC : UserControl
{
    private readonly TextBlock _typeMark = new() { Margin = new Thickness(12, 2, 4, 2) };
    private readonly TextBlock _mark = new() { Margin = new Thickness(12, 2, 4, 2), FontWeight = FontWeights.SemiBold };
    private PropertyVM? _vm;

    public MarkPropsUC()
    {
        var panel = new StackPanel();
        panel.Children.Add(_typeMark);
        panel.Children.Add(_mark);
        Content = panel;
        DataContextChanged += (_, e) => Hook(e.NewValue as PropertyVM);
    }

    private void Hook(PropertyVM? vm)
    {
        if (ReferenceEquals(vm, _vm)) return;
        if (_vm != null) _vm.PropertyChanged -= OnVmChanged;
        _vm = vm;
        if (_vm != null) _vm.PropertyChanged += OnVmChanged;
        Refresh();
    }

    private void OnVmChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(PropertyVM.EditRows) or nameof(PropertyVM.ReadRows))
            Dispatcher.BeginInvoke(new Action(Refresh));
    }

    private void Refresh()
    {
        var rows = _vm?.EditRows ?? _vm?.ReadRows ?? new List<ViewPropRow>();
        string Val(string name) => rows.FirstOrDefault(r => r.Name == name)?.Display ?? "";
        string tm = Val("Type Mark"), m = Val("Mark");
        _typeMark.Text = "Type Mark: " + (tm.Length > 0 ? tm : "—");
        _mark.Text = "Mark: " + (m.Length > 0 ? m : "—");
        Visibility = tm.Length > 0 || m.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    }
}
