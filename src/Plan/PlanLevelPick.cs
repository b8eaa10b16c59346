using System.ComponentModel;
using GalvoFen.Anim4D;

namespace GalvoFen.Plan;

/// <summary>Một tầng trong hộp chuẩn: nhớ tên, cao độ."On" = tầng sẽ tạo mặt bằng.</summary>
public sealed class PlanLevelPick : INotifyPropertyChanged
{
    /// <summary>
    /// Identity of the level; matched against plan keys from PlanViewService, so it keeps the full
    /// key form such as "lv:" plus the level name.
    /// </summary>
    public string Key { get; init; } = "";
    public string Name { get; init; } = "";
    public double? Elevation { get; init; }

    /// <summary>"Level 1   (0.00)" trong hộp liệt kê.</summary>
    public string Display
    {
        get
        {
            // A level with no elevation shows its bare name, with no empty brackets.
            if (Elevation is not { } z) return Name;
            return $"{Name}   ({AnimLevelService.FormatElevation(z)})";
        }
    }

    private bool _on;
    /// <summary>Có tạo mặt bằng cho tầng này.</summary>
    public bool On
    {
        get => _on;
        set
        {
            // Setting the same value raises no change event, so select-all or clear-all loops only
            // repaint rows that actually change.
            if (_on == value) return;
            _on = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(On)));
        }
    }

    private string _state = "";
    /// <summary>"" | "đã có" | "đã có n" (số mặt bằng cùng loại đã tạo cho tầng này).</summary>
    public string StateText
    {
        get => _state;
        set
        {
            // Same guard as On: UpdateState rewrites every row on each type switch, and unchanged
            // text raises no event.
            if (_state == value) return;
            _state = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(StateText)));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
