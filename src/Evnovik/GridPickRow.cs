using System.ComponentModel;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using GalvoFen.Models;
using GalvoFen.Services;
using Microsoft.Win32;

namespace GalvoFen.Evnovik;

/// <summary>Một mã trong danh mục mẫu — một dòng trong danh sách chọn mẫu.</summary>
public sealed class GridPickRow : INotifyPropertyChanged
{
    /// <summary>
    /// Id, Name and Tip are init-only; only Pick raises PropertyChanged, so a bound grid refreshes
    /// the tick box and nothing else.
    /// </summary>
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public string Tip { get; init; } = "";
    private bool _pick;

    /// <summary>Được chọn để nạp — tích trong bảng.</summary>
    public bool Pick { get => _pick; set { if (_pick != value) { _pick = value; On(); } } }

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// CallerMemberName fills n with the calling property's name, so Pick's setter reports "Pick"
    /// without a string literal.
    /// </summary>
    private void On([System.Runtime.CompilerServices.CallerMemberName] string? n = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
}
