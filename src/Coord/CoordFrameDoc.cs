using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalvoFen.Coord
{
    /// <summary>Hệ toạ độ của dự án (lưu JSON trong file dự án): gốc, mô hình chuẩn, hệ quốc gia, vị trí từng mô hình, hướng Bắc.</summary>
    public sealed class CoordFrameDoc
    {
        public static readonly JsonSerializerOptions JsonOpts = new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            NumberHandling = JsonNumberHandling.AllowReadingFromString,
        };

        /// <summary>Gốc hệ chung (x, y, z) do viewer dựng theo mô hình chuẩn; null khi chưa có.</summary>
        public double[]? Origin { get; set; }
        /// <summary>Id mô hình chuẩn.</summary>
        public string? Ref { get; set; }
        public CoordGeo? Geo { get; set; }
        /// <summary>Người dùng đã bỏ hệ quốc gia: không tự nhận lại từ mô hình.</summary>
        public bool NoAutoGeo { get; set; }
        public Dictionary<string, CoordPlacement> Models { get; set; } = new();
        public CoordNorth? North { get; set; }
        /// <summary>Hai trục định Project Base Point.</summary>
        public List<string>? PbpAxes { get; set; }

        [JsonIgnore] public bool HasOrigin => Origin is { Length: >= 3 };

        public string ToJson() => JsonSerializer.Serialize(this, JsonOpts);

        public CoordFrameDoc Clone() => Parse(ToJson());

        /// <summary>Rỗng hoặc hỏng → tài liệu trống.</summary>
        public static CoordFrameDoc Parse(string? json) => Parse(json, out _);

        public static CoordFrameDoc Parse(string? json, out bool failed)
        {
            failed = false;
            if (string.IsNullOrWhiteSpace(json)) return new CoordFrameDoc();
            try
            {
                var d = JsonSerializer.Deserialize<CoordFrameDoc>(json, JsonOpts) ?? new CoordFrameDoc();
                d.Normalize();
                return d;
            }
            catch (Exception) { failed = true; return new CoordFrameDoc(); }
        }

        /// <summary>Bỏ giá trị hỏng: gốc/vị trí không hữu hạn, hệ quốc gia sai, hướng Bắc trống.</summary>
        public void Normalize()
        {
            if (Origin == null || Origin.Length < 3 || Origin.Take(3).Any(v => !double.IsFinite(v))) Origin = null;
            else Origin = Origin.Take(3).ToArray();
            if (string.IsNullOrEmpty(Ref)) Ref = null;
            if (Geo != null && !Geo.Normalize()) Geo = null;
            Models = (Models ?? new()).Where(kv => !string.IsNullOrEmpty(kv.Key) && kv.Value != null && kv.Value.Valid)
                .ToDictionary(kv => kv.Key, kv => kv.Value);
            foreach (var p in Models.Values) if (string.IsNullOrEmpty(p.Mode)) p.Mode = "manual";
            North?.Normalize();
            if (North is { IsEmpty: true }) North = null;
            if (PbpAxes != null)
            {
                var a = PbpAxes.Take(2).Select(s => (s ?? "").Trim()).ToList();
                PbpAxes = a.Count == 2 && a[0] != "" && a[1] != "" ? a : null;
            }
        }
    }

    /// <summary>Hệ toạ độ quốc gia: toạ độ N, E, H của gốc hệ chung, góc lưới và hệ số tỉ lệ.</summary>
    public sealed class CoordGeo
    {
        public string? Name { get; set; }
        public double N { get; set; }
        public double E { get; set; }
        public double H { get; set; }
        /// <summary>Góc xoay lưới, độ, (-180, 180].</summary>
        public double Rot { get; set; }
        public double Scale { get; set; } = 1;
        /// <summary>ifc | pset | file | wcs | point | points | manual.</summary>
        public string? Source { get; set; }
        public string? SourceModel { get; set; }

        public CoordGeo Clone() => (CoordGeo)MemberwiseClone();

        /// <summary>False khi toạ độ không hữu hạn; góc về (-180, 180], tỉ lệ không dương → 1.</summary>
        internal bool Normalize()
        {
            if (!double.IsFinite(N) || !double.IsFinite(E) || !double.IsFinite(H) || !double.IsFinite(Rot)) return false;
            double r = Rot % 360;
            if (r > 180) r -= 360;
            if (r <= -180) r += 360;
            Rot = Math.Abs(r) < 1e-12 ? 0 : r;
            if (!double.IsFinite(Scale) || Scale <= 0) Scale = 1;
            if (string.IsNullOrEmpty(Name)) Name = null;
            return true;
        }
    }

    /// <summary>Vị trí một mô hình trong hệ chung: dời dx, dy, dz (m) và xoay (độ) quanh trục đứng.</summary>
    public sealed class CoordPlacement
    {
        /// <summary>file | manual | map | center | pbp | model.</summary>
        public string? Mode { get; set; }
        public double Dx { get; set; }
        public double Dy { get; set; }
        public double Dz { get; set; }
        public double Rot { get; set; }

        [JsonIgnore] public bool IsIdentity =>
            Math.Abs(Dx) < 1e-9 && Math.Abs(Dy) < 1e-9 && Math.Abs(Dz) < 1e-9 && Math.Abs(Rot) < 1e-9;

        [JsonIgnore] internal bool Valid =>
            double.IsFinite(Dx) && double.IsFinite(Dy) && double.IsFinite(Dz) && double.IsFinite(Rot);

        public CoordPlacement Clone() => (CoordPlacement)MemberwiseClone();

        public static string ModeText(string? mode) => mode switch
        {
            "file"   => "Theo file",
            "manual" => "Nhập tay",
            "map"    => "Theo hệ quốc gia",
            "center" => "Trùng tâm",
            "pbp"    => "PBP to PBP",
            "model"  => "Khớp 2 điểm",
            null or "" => "",
            _        => mode,
        };
    }

    /// <summary>Lựa chọn ở hộp hỏi mô hình xa gốc.</summary>
    public enum CoordAskChoice { Keep, Map, Center, Pbp, Manual }
}
