using System;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;

namespace GalvoFen.Models;

/// <summary>
/// Per-project configuration for construction insurance premium calculation.
/// </summary>
public class InsuranceConstructionConfig : System.ComponentModel.INotifyPropertyChanged
{
    private double _insuredValue;
    private double _installationValue;
    private bool _overrideShare;
    private InstallationShare _manualShare;
    private string _selectedClassCode = "";
    private double _overrideRatePerMille;

    /// <summary>Giá trị bảo hiểm công trình.</summary>
    public double InsuredValue
    {
        get => _insuredValue;
        // Changes of 0.01 or less are ignored and raise no notification, and IsLargeProject is
        // re-notified because it derives from this value.
        set { if (Math.Abs(_insuredValue - value) > 0.01) { _insuredValue = value; OnPropertyChanged(); OnPropertyChanged(nameof(IsLargeProject)); OnPropertyChanged(nameof(InstallationRatio)); OnPropertyChanged(nameof(AutoShare)); OnPropertyChanged(nameof(EffectiveShare)); } }
    }

    /// <summary>Value of the installation work within the insured value.</summary>
    public double InstallationValue
    {
        get => _installationValue;
        // InstallationRatio and AutoShare derive from this field, so they are re-notified.
        // EffectiveShare is raised here as well, since it follows AutoShare while OverrideShare
        // is false.
        set { if (Math.Abs(_installationValue - value) > 0.01) { _installationValue = value; OnPropertyChanged(); OnPropertyChanged(nameof(InstallationRatio)); OnPropertyChanged(nameof(AutoShare)); OnPropertyChanged(nameof(EffectiveShare)); } }
    }

    /// <summary>Computed from InstallationValue / InsuredValue only when InsuredValue > 0;
    /// otherwise 0 — the ratio is undefined when there is no insured value.</summary>
    [JsonIgnore]
    public double InstallationRatio => _insuredValue > 0d ? _installationValue / _insuredValue : 0d;

    /// <summary>Auto-suggested share based on installation ratio.</summary>
    [JsonIgnore]
    public InstallationShare AutoShare =>
        InstallationRatio >= 0.5 ? InstallationShare.From50 : InstallationShare.Below50;

    /// <summary>True = user manually selected share, bypass auto.</summary>
    public bool OverrideShare
    {
        get => _overrideShare;
        set { if (_overrideShare != value) { _overrideShare = value; OnPropertyChanged(); OnPropertyChanged(nameof(EffectiveShare)); } }
    }

    public InstallationShare ManualShare
    {
        get => _manualShare;
        set { if (_manualShare != value) { _manualShare = value; OnPropertyChanged(); OnPropertyChanged(nameof(EffectiveShare)); } }
    }

    /// <summary>
    /// When OverrideShare is set this uses ManualShare; otherwise it uses AutoShare, for example
    /// 600 / 1000 = 0.6 ≥ 0.5, which gives From50.
    /// </summary>
    [JsonIgnore]
    public InstallationShare EffectiveShare => _overrideShare ? _manualShare : AutoShare;

    /// <summary>Construction class code, e.g. "1.1.1" (dân dụng chung cư cấp III+, không tầng hầm).</summary>
    public string SelectedClassCode
    {
        get => _selectedClassCode;
        set { if (_selectedClassCode != value) { _selectedClassCode = value; OnPropertyChanged(); } }
    }

    /// <summary>
    /// The threshold of 1e-9 is much finer than the 0.01 used for money values because a rate in ‰
    /// such as 1.1 needs decimal precision.
    /// </summary>
    public double OverrideRatePerMille
    {
        get => _overrideRatePerMille;
        set { if (Math.Abs(_overrideRatePerMille - value) > 1e-9) { _overrideRatePerMille = value; OnPropertyChanged(); } }
    }

    /// <summary>True when InsuredValue ≥ 1 trillion.</summary>
    [JsonIgnore]
    public bool IsLargeProject => _insuredValue >= 1_000_000_000_000.0;

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string? n = null) =>
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(n));
}
