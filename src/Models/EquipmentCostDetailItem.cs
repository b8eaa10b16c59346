/*
 * Holds one cost sub-item line (name, unit, quantity, unit price, notes) and raises
 * PropertyChanged so bound views refresh. Every setter goes through Set, which stores the value
 * and raises the event only when it differs. The quantity and price setters also raise Amount,
 * because Amount is derived from them and has no setter of its own.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace GalvoFen.Models;

/// <summary>Sub-item of a device's Chi phí Chung.</summary>
public class EquipmentCostDetailItem : INotifyPropertyChanged
{
    public string Id { get; set; } = Guid.NewGuid().ToString();

    private string _name = string.Empty;
    public string Name
    {
        get => _name;
        set => Set(ref _name, value ?? string.Empty);
    }

    private string _unit = string.Empty;
    public string Unit
    {
        get => _unit;
        set => Set(ref _unit, value ?? string.Empty);
    }

    private double _quantity = 1.0;
    public double Quantity
    {
        get => _quantity;
        set
        {
            // Negative input is clamped first, so setting -3 stores 0 and Amount becomes 0. Amount
            // is announced only when Set reports a real change.
            if (Set(ref _quantity, Math.Max(0, value)))
                OnPropertyChanged(nameof(Amount));
        }
    }

    private double _unitPrice;
    public double UnitPrice
    {
        get => _unitPrice;
        set
        {
            if (Set(ref _unitPrice, Math.Max(0, value)))
                OnPropertyChanged(nameof(Amount));
        }
    }

    private string _notes = string.Empty;
    public string Notes
    {
        get => _notes;
        set => Set(ref _notes, value ?? string.Empty);
    }

    /// <summary>Computed, read-only amount = Quantity × UnitPrice.</summary>
    public double Amount => _quantity * _unitPrice;

    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    protected bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        // Uses object.Equals, so repeating the current value returns false and also suppresses the
        // caller's Amount notification.
        if (Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(name);
        return true;
    }
}
