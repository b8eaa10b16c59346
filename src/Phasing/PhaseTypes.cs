#nullable enable
using System;
using System.Collections.Generic;
using System.Globalization;
using GalvoFen.TimeLiner;

namespace GalvoFen.Phasing
{
    /// <summary>Cách hiển thị một trạng thái trong bộ lọc (lưu dạng int 0..3).</summary>
    public enum PhaseShow { AsIs = 0, Override = 1, Halftone = 2, Hide = 3 }

    /// <summary>Cấu kiện chưa liên kết tiến độ: như hiện trạng, như giai đoạn cuối, hoặc ẩn.</summary>
    public enum UnlinkedRule { Existing = 0, LastPhase = 1, Hidden = 2 }

    /// <summary>Màu RGBA, các kênh 0..1.</summary>
    public sealed class PhaseColor
    {
        public double R { get; init; }
        public double G { get; init; }
        public double B { get; init; }
        public double A { get; init; } = 1;

        /// <summary>"#RRGGBB" (hoặc "#RGB") và độ đục 0..1; chuỗi hỏng cho màu xám.</summary>
        public static PhaseColor Hex(string? hex, double alpha)
        {
            var s = (hex ?? "").Trim().TrimStart('#');
            if (s.Length == 3) s = string.Concat(s[0], s[0], s[1], s[1], s[2], s[2]);
            if (s.Length != 6 || !int.TryParse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var v))
                v = 0x9E9E9E;
            return new PhaseColor
            {
                R = ((v >> 16) & 0xFF) / 255.0, G = ((v >> 8) & 0xFF) / 255.0, B = (v & 0xFF) / 255.0,
                A = Math.Clamp(alpha, 0, 1),
            };
        }

        public string ToHex() => "#" + Byte(R) + Byte(G) + Byte(B);

        private static string Byte(double c) => ((int)Math.Round(Math.Clamp(c, 0, 1) * 255)).ToString("X2", CultureInfo.InvariantCulture);
    }

    /// <summary>Màu của từng trạng thái và màu nửa-mờ; trạng thái chưa đặt dùng màu mặc định.</summary>
    public sealed class PhasePalette
    {
        public Dictionary<PhaseStatus, PhaseColor> Colors { get; } = new();
        public PhaseColor Halftone { get; set; } = PhaseFilters.DefaultHalftone;
        public PhaseColor ColorOf(PhaseStatus s) => Colors.TryGetValue(s, out var c) ? c : PhaseFilters.DefaultColor(s);
    }

    /// <summary>Một bộ lọc giai đoạn: cách hiển thị của từng trạng thái.</summary>
    public sealed class PhaseFilterDef
    {
        public string Id { get; init; } = "";
        public string Name { get; init; } = "";
        public Dictionary<PhaseStatus, PhaseShow> Show { get; init; } = new();
        public PhaseShow ShowOf(PhaseStatus s) => Show.TryGetValue(s, out var v) ? v : PhaseShow.AsIs;
    }

    /// <summary>Kết quả phân loại phần tử theo một bộ lọc (gửi cho khung nhìn).</summary>
    public sealed class PhaseClassified
    {
        public List<int> Hidden { get; } = new();
        public List<int> Shown { get; } = new();
        public List<(int I, PhaseColor C)> Tinted { get; } = new();
        public List<string> BeltarixHidden { get; } = new();
        public List<string> BeltarixShown { get; } = new();
        public Dictionary<string, PhaseColor> BeltarixTinted { get; } = new(StringComparer.Ordinal);
        public bool HideUnattached { get; set; }
        public PhaseColor? TintUnattached { get; set; }
    }

    /// <summary>Một dòng của bảng giai đoạn; sửa Code/Name/Lệch/Ngày ghi thẳng vào giai đoạn.</summary>
    public sealed class PhaseRow
    {
        public PhaseRow(PhaseWindow window, int? count, bool collapsed)
        {
            Window = window;
            Count = count;
            IsCollapsed = collapsed;
        }

        public PhaseWindow Window { get; }
        public ProjectPhase? Phase => Window.Phase;
        public int? Count { get; }
        public string Id => Window.Id;
        public bool IsExisting => Window.IsExisting;
        public bool IsParent => Window.IsParent;
        public bool IsCollapsed { get; }
        public string ManualText { get; set; } = "";
        public string CostText { get; set; } = "";

        public string Code
        {
            get => Window.Code;
            set { if (Phase != null) Phase.Code = (value ?? "").Trim(); }
        }

        public string Name
        {
            get => Window.Name;
            set { if (Phase != null) Phase.Name = (value ?? "").Trim(); }
        }

        public int OffsetDays
        {
            get => Phase?.OffsetDays ?? 0;
            set { if (Phase != null) Phase.OffsetDays = value; }
        }

        /// <summary>Đặt ngày cố định thay cho mốc neo.</summary>
        public DateTime? FixedDate
        {
            get => Phase?.FixedDate;
            set { if (Phase != null) Phase.FixedDate = value?.Date; }
        }
    }
}
