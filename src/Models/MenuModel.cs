/*
 * Menu or tree item with a Header, an icon, a command and nested SubItems. It also holds
 * inline-rename state. StartRename saves the current Header and turns on edit mode, and the view
 * is expected to change Header while editing. CommitRename only leaves edit mode and keeps
 * whatever Header now holds. CancelRename restores the saved text, so StartRename must come first.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using GalvoFen.Commands;
using GalvoFen.ViewModels;

namespace GalvoFen.Models;

public class MenuModel : BaseViewModel
{
    private string _Header;
    public string Header { get => _Header; set { _Header = value; OnPropertyChanged(nameof(Header)); } }
    public ICommand Command { get; set; }
    public string InputGestureText { get; set; }

    private object _Icon;
    public object Icon { get => _Icon; set { _Icon = value; OnPropertyChanged(nameof(Icon)); } }

    private ObservableCollection<MenuModel> _subItems;
    public ObservableCollection<MenuModel> SubItems
    {
        get
        {
            // Created on first read, so SubItems never returns null, even after null was assigned
            // through the setter.
            if (_subItems == null)
                _subItems = new ObservableCollection<MenuModel>();
            return _subItems;
        }
        set { _subItems = value; OnPropertyChanged(nameof(SubItems)); }
    }

    public MenuModel(string header, object icon)
    {
        Header = header;
        Icon = icon;
        // Assigning SubItems here raises a change notification, although the lazy getter would
        // already supply an empty list.
        SubItems = new ObservableCollection<MenuModel>();

        // v3.2.52 — inline-rename commands (cho user/manager tự đổi tên CSDL trong cây)
        StartRenameCommand = new RelayCommand(StartRename);
        CommitRenameCommand = new RelayCommand(CommitRename);
        CancelRenameCommand = new RelayCommand(CancelRename);
    }

    // ── Inline rename (v3.2.52) ──
    private bool _isInEditMode;
    public bool IsInEditMode
    {
        get => _isInEditMode;
        set { _isInEditMode = value; OnPropertyChanged(nameof(IsInEditMode)); }
    }

    public ICommand StartRenameCommand { get; }
    public ICommand CommitRenameCommand { get; }
    public ICommand CancelRenameCommand { get; }

    private string _originalHeader;

    private void StartRename()
    {
        // Saves the header at the moment editing starts; CancelRename reads it back.
        _originalHeader = Header;
        IsInEditMode = true;
    }

    private void CommitRename()
    {
        // Commit keeps the edited Header as it is; _originalHeader is not cleared and is only
        // replaced by the next StartRename.
        IsInEditMode = false;
    }

    private void CancelRename()
    {
        // If CancelRename runs before any StartRename, _originalHeader is still null, so Header
        // becomes null.
        Header = _originalHeader;
        IsInEditMode = false;
    }
}
