using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;

namespace GalvoFen.Schedules
{
    /// <summary>
    /// Một hàng: Dictionary cột → giá trị hiển thị. Cột cố định (Id, Label,
    /// Category) + cột động theo trường lập lịch.
    /// </summary>
    public class QuantityRow
    {
        private readonly Dictionary<string, string> _data = new();
        // Giá trị THÔ (số, m²/m³…) — chỉ lưu khi khác chuỗi hiển thị, KHÔNG parse
        // ngược "X unit" từ chuỗi hiển thị.
        private Dictionary<string, string>? _raw;
        public string EntityLabel { get; set; } = "";
        public string Category { get; set; } = "";
        public string SpatialLevel { get; set; } = "";

        // Chuỗi tìm kiếm: mọi giá trị hiển thị + giá trị đối chứng + loại, đã chuẩn hóa.
        public string SearchText => _searchText ??= ScheduleViewSettings.NormalizeText(AllValues + " " + (_legacy != null ? string.Join(" ", _legacy.Values) : "") + " " + Category);
        private string? _searchText;
        private Dictionary<string, string>? _legacy;  // đối chứng khi tính toán sửa đổi
        private Dictionary<string, string>? _units;

        public void SetUnit(string key, string unit)
        {
            // An empty unit removes the entry rather than storing an empty string.
            if (string.IsNullOrEmpty(unit)) { _units?.Remove(key); return; }
            (_units ??= new())[key] = unit;
        }

        public string GetUnit(string key) =>
            _units != null && _units.TryGetValue(key, out var u) ? u : "";

        public string this[string key]
        {
            // Missing columns show "-", while TryGetValue reports them as absent.
            get => _data.TryGetValue(key, out var v) ? v : "-";
            // A plain display write drops stale raw and legacy values so they cannot disagree with
            // the new display.
            set { _data[key] = value; _raw?.Remove(key); _legacy?.Remove(key); _searchText = null; }
        }

        public void Set(string key, string? display, string? raw, string? legacy = null)
        {
            _data[key] = display ?? "";
            // Raw and legacy are kept only when they differ from the display; equal values are
            // removed and read back through the display instead.
            if (raw != null && raw != display) (_raw ??= new())[key] = raw;
            else _raw?.Remove(key);
            if (legacy != null && legacy != display) (_legacy ??= new())[key] = legacy;
            else _legacy?.Remove(key);
            _searchText = null;
        }

        public bool TryGetLegacy(string key, out string value)
        {
            if (_legacy != null && _legacy.TryGetValue(key, out var v)) { value = v; return true; }
            value = ""; return false;
        }

        public bool TryGetValue(string key, out string value)
        {
            if (_data.TryGetValue(key, out var v)) { value = v; return true; }
            value = ""; return false;
        }

        /// <summary>Số THÔ để so/tô đỏ; thiếu → display.</summary>
        public bool TryGetRaw(string key, out string value)
        {
            if (_raw != null && _raw.TryGetValue(key, out var r)) { value = r; return true; }
            // Without a stored raw value the display string is returned as the raw value.
            return TryGetValue(key, out value);
        }

        public string GetRaw(string key) => TryGetRaw(key, out var v) ? v : "";
        public string AllValues => string.Join(" ", _data.Values);
    }

    public sealed class ScheduleGroupDescription : GroupDescription
    {
        public ScheduleGroupDescription(string field) => Field = field;

        public string Field { get; }

        public override object GroupNameFromItem(object item, int level, CultureInfo culture)
        {
            // Non-row items and empty display values share one "(trống)" group.
            if (item is not QuantityRow row) return "(trống)";
            string value = ScheduleViewSettings.GetDisplayValue(row, Field);
            return ScheduleViewSettings.IsEmptyValue(value) ? "(trống)" : value;
        }
    }
}
