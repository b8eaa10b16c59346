using System.Windows;
using GalvoFen.Models;
using GalvoFen.Services;
using GalvoFen.ViewModels;

namespace GalvoFen.Schedules;

public class NormMappingVM : BaseViewModel
{
    private string _normCode = "";
    private string _taskName = "";
    private string _quantitySource = "{Volume}";
    private double _multiplier = 1.0;
    private bool _autoUnit;
    private string? _notes;

    public string Id { get; }

    /// <summary>Tra cứu tên định mức theo mã — lazy, invalidate khi NormCode hoặc TaskName đổi.</summary>
    private string? _cachedNormName;

    public string NormCode
    {
        get => _normCode;
        set
        {
            // The early return keeps the cached name when the same code is set again; any real
            // change clears the cache and notifies every property derived from the code.
            if (_normCode == value) return;
            SetProperty(ref _normCode, value);
            _cachedNormName = null;
            OnPropertyChanged(nameof(NormName));
            OnPropertyChanged(nameof(NormCodeWithName));
            OnPropertyChanged(nameof(NormUnit));
            OnPropertyChanged(nameof(UnitNote));
        }
    }

    public string TaskName
    {
        get => _taskName;
        set
        {
            if (_taskName == value) return;
            SetProperty(ref _taskName, value);
            // TaskName is the fallback name when the library has no match, so a change must also
            // drop the cached name.
            _cachedNormName = null;
            OnPropertyChanged(nameof(NormName));
            OnPropertyChanged(nameof(NormCodeWithName));
        }
    }
    public string QuantitySource
    {
        get => _quantitySource;
        set { if (SetProperty(ref _quantitySource, value)) OnPropertyChanged(nameof(UnitNote)); }
    }

    /// <summary>Quy đổi đơn vị tự động theo đơn vị định mức.</summary>
    public bool AutoUnit
    {
        get => _autoUnit;
        set { if (SetProperty(ref _autoUnit, value)) OnPropertyChanged(nameof(UnitNote)); }
    }

    /// <summary>Ghi chú diễn giải đơn vị: ghi rõ quy đổi tự động hay lý do không thể.</summary>
    public string UnitNote
    {
        get
        {
            var n = NormUnitScale.Note(NormUnit, _quantitySource);
            if (n.Length == 0) return "";
            // When AutoUnit is off the note is reworded as a hint: its first letter is lowercased
            // after the prefix, and the note says the Multiplier is used instead.
            return _autoUnit ? n : $"Bật để {char.ToLowerInvariant(n[0])}{n.Substring(1)} (đang dùng Hệ số nhân)";
        }
    }

    public double Multiplier
    {
        get => _multiplier;
        set => SetProperty(ref _multiplier, value);
    }

    // Ghi chú tùy chỉnh, người dùng sửa được.
    public string? Notes { get => _notes; set => SetProperty(ref _notes, value); }

    /// <summary>Tên định mức từ mã: "BÊ TÔNG TƯỜNG, HÀO (CỌC BARRETTE)"</summary>
    public string NormName
    {
        get
        {
            // The cache holds fallback texts too, so a failed lookup is not retried until NormCode
            // or TaskName changes.
            if (_cachedNormName != null) return _cachedNormName;
            if (string.IsNullOrWhiteSpace(_normCode))
            {
                _cachedNormName = "(chưa có mã)";
                return _cachedNormName;
            }
            try
            {
                var lib = EstimateContext.Instance?.NormLibrary;
                var item = lib?.Resolve(_normCode);
                // Order of fallback: library name, then the user's TaskName, then a placeholder
                // text.
                _cachedNormName = item?.Name ?? (string.IsNullOrWhiteSpace(_taskName) ? "(không tìm thấy)" : _taskName);
            }
            catch { _cachedNormName = string.IsNullOrWhiteSpace(_taskName) ? "(lỗi)" : _taskName; }
            return _cachedNormName;
        }
    }

    /// <summary>Mã + tên: "HA.01134 - BÊ TÔNG TƯỜNG, HÀO (CỌC BARRETTE)" — hiển thị ở tiêu đề.</summary>
    public string NormCodeWithName => string.IsNullOrWhiteSpace(_normCode) ? "(chưa có mã)" : $"{_normCode} - {NormName}";

    /// <summary>Đơn vị tính của định mức — VD "m³", "100m²".</summary>
    public string NormUnit
    {
        get
        {
            if (string.IsNullOrWhiteSpace(_normCode)) return "";
            // Looked up on every read, not cached; any lookup failure yields an empty unit, which
            // makes UnitNote empty too.
            try { return EstimateContext.Instance?.NormLibrary?.Resolve(_normCode)?.Unit ?? ""; }
            catch { return ""; }
        }
    }

    public NormMappingVM()
    {
        Id = Guid.NewGuid().ToString("N").Substring(0, 8);
    }

    /// <summary>
    /// Fields are set directly so loading a model raises no change notifications.
    /// </summary>
    public NormMappingVM(NormMapping model)
    {
        Id = model.Id;
        _normCode = model.NormCode;
        _taskName = model.TaskName;
        _quantitySource = model.QuantitySource;
        _multiplier = model.Multiplier;
        _autoUnit = model.AutoUnit;
        _notes = model.Notes;
    }

    /// <summary>Tạo VM mới từ định mức được chọn theo đơn vị định mức.</summary>
    public NormMappingVM(NormItem norm)
    {
        Id = Guid.NewGuid().ToString("N").Substring(0, 8);
        _normCode = norm.Code;
        _taskName = norm.Name;
        // A freshly picked norm starts with AutoUnit on and Multiplier 1, so quantities follow the
        // norm's unit.
        _quantitySource = SuggestQuantitySource(norm.Unit);
        _multiplier = 1.0;
        _autoUnit = true;
        _notes = null;
    }

    /// <summary>Gợi ý QuantitySource mặc định dựa trên đơn vị định mức.</summary>
    private static string SuggestQuantitySource(string? unit)
    {
        if (string.IsNullOrWhiteSpace(unit)) return "{Volume}";
        // Matching is case-insensitive on the unit without its leading scale, so "100m3" and
        // "1.000 m" match too; both "m3" and "m³" spellings are accepted, and any unknown unit
        // falls back to volume.
        var u = NormUnitScale.Core(unit);
        return u switch
        {
            "m3" or "m³" => "{Volume}",
            "m2" or "m²" => "{fx:fx_LateralArea}",  // Diện tích bao ngoài (ván khuôn, trát, lắp dựng...)
            "md" or "ml" or "m" => "{fx:fx_Perimeter}",
            "kg" or "tấn" or "t" => "{Pset:Reinforcement.Steel.Mass}",
            "bộ" or "cái" or "viên" => "{Count}",
            _ => "{Volume}"
        };
    }

    public NormMapping ToModel() => new()
    {
        Id = Id,
        NormCode = _normCode,
        TaskName = _taskName,
        QuantitySource = _quantitySource,
        Multiplier = _multiplier,
        Notes = _notes,
        AutoUnit = _autoUnit
    };
}
