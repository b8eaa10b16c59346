using System.Collections.ObjectModel;
using System.ComponentModel;

namespace GalvoFen.Browsers;

/// <summary>
/// One node in the project sidebar or Family Browser tree.
/// </summary>
public class BrowserItem : INotifyPropertyChanged
{
    private int? _modelCount;
    private bool _isMultiSelected;
    private bool _isExpanded;
    public BrowserItem()
    {
        Browers = new ObservableCollection<BrowserItem>();
    }

    public Group  Group { get; set; }
    public string Name  { get; set; }
    public string Type  { get; set; }
    public string ModelId { get; set; }

    public ObservableCollection<BrowserItem> Browers { get; set; }
    public List<int> ElementIds { get; set; }

    public int BadgeCount
    {
        get
        {
            switch (Group)
            {
                case Group.Model:
                {
                    // Sum every element across all levels and their families to the total object count.
                    int count = _modelCount ?? CountModelElements();
                    _modelCount = count;
                    return count;
                }

                // A family with no id list falls through to counting its child nodes.
                case Group.Family when ElementIds != null:
                    return ElementIds.Count;

                default:
                    return Browers.Count;
            }
        }
    }

    /// <summary>Deep count of elements under Model → Level → Family. Only
    /// called for the Model badge; the other nodes count their own elements or children.
    /// </summary>
    private int CountModelElements()
    {
        int n = 0;
        foreach (BrowserItem level in Browers)
            foreach (BrowserItem fam in level.Browers)
                // element ids when known, else the child nodes
                n += fam.ElementIds?.Count ?? fam.Browers.Count;

        return n;
    }

    public string Icon
    {
        get
        {
            switch (Group)
            {
                case Group.Model:   return "📦";
                case Group.Level:   return "🏢";
                case Group.Family:  return "🧱";
                case Group.Element: return "🔩";
                default:            return "•";
            }
        }
    }

    public bool HasChildren   => Browers.Count > 0;

    public bool IsMultiSelected
    {
        get => _isMultiSelected;
        set
        {
            // Raising only on a real change avoids redundant notifications when a binding writes
            // back the same value.
            if (_isMultiSelected == value) return;
            _isMultiSelected = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsMultiSelected)));
        }
    }

    /// <summary>
    /// Whether this node is expanded in the tree.
    /// </summary>
    public bool IsExpanded
    {
        get => _isExpanded;
        set
        {
            if (_isExpanded == value) return;
            _isExpanded = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsExpanded)));
        }
    }

    public event PropertyChangedEventHandler PropertyChanged;
}

/// <summary>Cấp của một nút trong cây mô hình: mô hình → tầng → hạng mục/họ → cấu kiện.</summary>
public enum Group { Model, Level, Category, Family, Element }
