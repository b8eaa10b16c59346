/*
 * Shows a dialog listing norm items sorted by code, lets the user narrow them with a search box
 * and tick rows, and on OK hands back the ticked norms. Each norm is wrapped in a PickRow whose
 * IsSelected setter calls UpdateFooter, so the footer count follows both single ticks and bulk
 * selection. Typing restarts a 180 ms timer, and only when it fires is the view refreshed, which
 * re-runs RowFilter against the current search text.
 */
using System.Windows;
using System.Windows.Controls;
using GalvoFen.Models;

namespace GalvoFen.Estimate;

public partial class CompanyNormPickerDialog : Window
{
    private readonly System.Collections.ObjectModel.ObservableCollection<PickRow> _rows = new();
    private System.ComponentModel.ICollectionView _view;
    private readonly System.Windows.Threading.DispatcherTimer _debounce;

    /// <summary>Bộ định mức mà người dùng chọn (theo thứ tự hiển thị).</summary>
    public List<NormItem> Selected { get; private set; } = new();

    public CompanyNormPickerDialog(IEnumerable<NormItem> norms)
    {
        InitializeComponent();

        // The sort compares case-insensitively, character by character, so codes "b2", "A10", "a2"
        // come out as A10, a2, b2, because '1' sorts before '2'.
        foreach (var n in norms.OrderBy(n => n.Code, StringComparer.OrdinalIgnoreCase))
            _rows.Add(new PickRow { Norm = n, OnChanged = UpdateFooter });

        // The grid binds to this view rather than to _rows, so filtering hides rows in the grid
        // while _rows still holds every norm.
        _view = System.Windows.Data.CollectionViewSource.GetDefaultView(_rows);
        _view.Filter = RowFilter;
        DgNorms.ItemsSource = _view;

        _debounce = new System.Windows.Threading.DispatcherTimer
            { Interval = TimeSpan.FromMilliseconds(180) };
        // Stopping inside Tick makes each start fire only once.
        _debounce.Tick += (_, _) => { _debounce.Stop(); _view?.Refresh(); };

        UpdateFooter();
    }

    private void TxtSearch_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Restarting the interval on every keystroke means a burst of typing causes one refresh,
        // 180 ms after the last key.
        _debounce.Stop();
        _debounce.Start();
    }

    private bool RowFilter(object obj)
    {
        // An empty or whitespace-only query shows every row. Otherwise a row matches when its code
        // or name contains the query, ignoring case, and a null code or name counts as no match.
        var q = TxtSearch.Text?.Trim();
        if (string.IsNullOrEmpty(q)) return true;
        if (obj is not PickRow r) return true;
        return (r.Code?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false)
            || (r.Name?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false);
    }

    private void BtnSelectAll_Click(object sender, RoutedEventArgs e) => SetAllVisible(true);
    private void BtnSelectNone_Click(object sender, RoutedEventArgs e) => SetAllVisible(false);

    /// <summary>Đặt IsSelected cho các dòng đang hiển thị (đã lọc), để không chọn nhầm hàng bị ẩn.</summary>
    private void SetAllVisible(bool value)
    {
        if (_view == null) return;
        // The view yields only rows that pass the filter. Each row that actually changes also
        // calls UpdateFooter through OnChanged.
        foreach (PickRow row in _view.Cast<PickRow>())
            row.IsSelected = value;
        UpdateFooter();
    }

    /// <summary>Đếm trên toàn bộ danh sách (không chỉ dòng đang lọc).</summary>
    private void UpdateFooter()
    {
        int count = _rows.Count(r => r.IsSelected);
        if (TxtFooter != null) TxtFooter.Text = $"Đang chọn {count}/{_rows.Count} công tác.";
    }

    private void BtnOk_Click(object sender, RoutedEventArgs e)
    {
        Selected = _rows.Where(r => r.IsSelected).Select(r => r.Norm).ToList();
        // With nothing ticked, the dialog stays open and DialogResult is left unset.
        if (Selected.Count == 0)
        {
            BTMessage.Show("Chưa tích công tác nào.", "Chọn công tác",
                MessageButtons.OK, MessageInfo.Information);
            return;
        }
        DialogResult = true;
        Close();
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    /// <summary>
    /// Một hàng trong danh sách chọn. INotifyPropertyChanged để ô tích trên DataGrid
    /// cập nhật khi chọn/bỏ chọn hàng loạt.
    /// </summary>
    private sealed class PickRow : System.ComponentModel.INotifyPropertyChanged
    {
        public NormItem Norm { get; set; }
        public System.Action OnChanged;

        private bool _isSelected;
        public bool IsSelected
        {
            get => _isSelected;
            // Only a real change raises PropertyChanged and calls OnChanged, so setting the same
            // value again does nothing.
            set { if (_isSelected != value) { _isSelected = value; OnPropertyChanged(); OnChanged?.Invoke(); } }
        }

        public string Code => Norm.Code;
        public string Name => Norm.Name;
        public string Unit => Norm.Unit;

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string n = null)
            => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(n));
    }
}
