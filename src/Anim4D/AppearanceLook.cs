using System;
using System.Globalization;
using System.Text.Json.Serialization;
using GalvoFen.Models;

namespace GalvoFen.Anim4D
{
    /// <summary>Pha của một công tác so với ngày mô phỏng.</summary>
    public enum Sim4DPhase { Before, During, After }

    /// <summary>Kiểu hiển thị của một pha: giữ nguyên, ẩn, tô màu.</summary>
    public enum Sim4DLook { Original, Hide, Color }

    /// <summary>
    /// Trạng thái hiển thị của một pha trong hồ sơ (AppearanceProfile): kiểu, màu và độ mờ
    /// (Opacity lúc đầu pha, OpacityEnd lúc cuối pha; null = không đổi).
    /// </summary>
    public sealed class AppearanceLook
    {
        public Sim4DLook Look { get; set; }
        /// <summary>"#RRGGBB"; rỗng = màu của công tác (BimColor).</summary>
        public string? Color { get; set; }
        public double Opacity { get; set; } = 1.0;
        public double? OpacityEnd { get; set; }

        public static AppearanceLook Original() => new() { Look = Sim4DLook.Original };
        public static AppearanceLook Hidden() => new() { Look = Sim4DLook.Hide };
        public static AppearanceLook Colored(string hex, double opacity, double? opacityEnd) =>
            new() { Look = Sim4DLook.Color, Color = hex, Opacity = opacity, OpacityEnd = opacityEnd };

        /// <summary>Độ mờ tại vị trí tRel (0..1) trong pha: nội suy Opacity → OpacityEnd.</summary>
        public float OpacityAt(float tRel)
        {
            var t = Math.Clamp(tRel, 0f, 1f);
            var end = OpacityEnd ?? Opacity;
            return (float)(Opacity + (end - Opacity) * t);
        }

        /// <summary>Màu RGB 0..1 — màu của hồ sơ, hoặc màu BIM của công tác khi hồ sơ để trống.</summary>
        public (float r, float g, float b) ResolveColor(GanttTask? task)
        {
            var hex = string.IsNullOrWhiteSpace(Color) ? task?.BimColor : Color;
            return Rgb(hex) ?? Rgb("#4FC3F7")!.Value;
        }

        private static (float, float, float)? Rgb(string? hex)
        {
            hex = (hex ?? "").Trim().TrimStart('#');
            if (hex.Length != 6 || !int.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var v)) return null;
            return (((v >> 16) & 255) / 255f, ((v >> 8) & 255) / 255f, (v & 255) / 255f);
        }

        /// <summary>Chuẩn hoá sau khi đọc JSON: độ mờ trong 0..1, màu chỉ giữ cho kiểu tô màu.</summary>
        internal void Prepare()
        {
            Opacity = double.IsFinite(Opacity) ? Math.Clamp(Opacity, 0, 1) : 1;
            if (OpacityEnd is double e) OpacityEnd = double.IsFinite(e) ? Math.Clamp(e, 0, 1) : null;
            if (Look != Sim4DLook.Color) Color = null;
        }

        public AppearanceLook Clone() => (AppearanceLook)MemberwiseClone();
    }
}
