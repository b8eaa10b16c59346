/*
 * Represents one editable coordinate-list row: X, Y and the vertex flag are fixed, while Z is kept
 * in metres and edited as millimetre text in vi-VN format, with change notifications for binding.
 */
using System;
using System.ComponentModel;

namespace GalvoFen.Evnovik;

/// <summary>Một dòng coordinate-list trong panel tọa độ hình gờ.</summary>
public sealed class ShapePointRow : INotifyPropertyChanged
{
	public double X { get; init; }
    public double Y { get; init; }
    public bool IsVertex { get; init; }

    private double _z;
    /// <summary>
    /// Also notifies ZText, which is derived from Z.
    /// </summary>
    public double Z { get => _z; set { _z = value; On(nameof(Z)); On(nameof(ZText)); } }

    public int No { get; set; }
    public string XText => X.ToString("0.###", Vn);
    public string YText => Y.ToString("0.###", Vn);

    // Cao độ hiển thị theo mm, lưu m.
    public string ZText
    {
        get => (_z * 1000.0).ToString("0.#", Vn);
        set
        {
            // Parsed input within 100000 mm is converted to metres, so 2500 gives Z 2.5; otherwise
            // re-notifying ZText makes bound views re-read the stored value.
            if (SlopeWIN.TryNum(value, out var v) && Math.Abs(v) <= 100000.0) Z = Math.Round(v / 1000.0, 9);
            else On(nameof(ZText));
            // Raised after every edit attempt, including rejected ones.
            Changed?.Invoke(this);
        }
    }

    public event Action<ShapePointRow>? Changed;
    public event PropertyChangedEventHandler? PropertyChanged;
    private void On([System.Runtime.CompilerServices.CallerMemberName] string? n = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));

    /// <summary>Kind display.</summary>
    public string Kind { get; set; } = "";
    private static readonly System.Globalization.CultureInfo Vn = System.Globalization.CultureInfo.GetCultureInfo("vi-VN");
}
