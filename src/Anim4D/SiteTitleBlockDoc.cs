using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace GalvoFen.Anim4D
{
    /// <summary>
    /// Khung tên dựng từ bản vẽ DWG/DXF (SiteTitleBlockReader): khổ giấy W x H (mm), nét, vùng tô,
    /// ảnh, chữ; chữ có Key là ô trường GalvoFen điền khi in tờ. Toạ độ mm, y tính từ đỉnh.
    /// </summary>
    public sealed class SiteTitleBlock
    {
        public const string Schema = "innotb/1";

        public string V { get; set; } = Schema;
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string Source { get; set; } = "";
        /// <summary>Tên khổ ISO (A1, A3...), rỗng = khổ riêng.</summary>
        public string PaperName { get; set; } = "";
        public double W { get; set; }
        public double H { get; set; }
        /// <summary>Vùng vẽ {x, y, w, h} mm.</summary>
        public double[] Area { get; set; } = new double[4];
        /// <summary>Hộp khung tên {x, y, w, h} mm; null = không tách được.</summary>
        public double[]? Box { get; set; }
        /// <summary>Nét {x0, y0, x1, y1, bề dày mm}.</summary>
        public List<double[]> Lines { get; set; } = new();
        /// <summary>Đa giác tô đặc {x0, y0, x1, y1, ...}.</summary>
        public List<double[]> Fills { get; set; } = new();
        public List<SiteTbImage> Images { get; set; } = new();
        public List<SiteTbText> Texts { get; set; } = new();
        /// <summary>Ghi chú lúc nạp (không lưu).</summary>
        [JsonIgnore] public List<string> Notes { get; set; } = new();

        [JsonExtensionData]
        public Dictionary<string, JsonElement>? Extra { get; set; }

        [JsonIgnore]
        public string PaperText => (PaperName.Length > 0 ? PaperName + " " : "")
            + W.ToString("0.#", CultureInfo.InvariantCulture) + " x " + H.ToString("0.#", CultureInfo.InvariantCulture) + " mm";
        /// <summary>Số ô trường (chữ có Key).</summary>
        [JsonIgnore] public int FieldCount => Texts.Count(t => t.Key.Length > 0);
        /// <summary>Mã trường tự đặt ("u:..."), không trùng.</summary>
        [JsonIgnore] public IEnumerable<string> CustomKeys => Texts.Select(t => t.Key).Where(SiteTbKeys.IsCustom).Distinct();

        private static readonly JsonSerializerOptions Opts = new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        };

        public string ToJson() => JsonSerializer.Serialize(this, Opts);

        /// <summary>Đọc JSON khung tên; sai dạng, khác phiên bản hoặc khổ không dương → null.</summary>
        public static SiteTitleBlock? FromJson(string? json)
        {
            if (string.IsNullOrWhiteSpace(json)) return null;
            try
            {
                var t = JsonSerializer.Deserialize<SiteTitleBlock>(json, Opts);
                if (t == null || t.V != Schema || !(t.W > 0) || !(t.H > 0)) return null;
                t.Normalize();
                return t;
            }
            catch (Exception) { return null; }
        }

        public SiteTitleBlock Clone() => JsonSerializer.Deserialize<SiteTitleBlock>(ToJson(), Opts)!;

        /// <summary>Nhãn chữ trong bản vẽ thành tên trường: bỏ ':' cuối, gộp khoảng trắng, chữ hoa toàn bộ về dạng câu.</summary>
        public static string Pretty(string? s)
        {
            var t = Regex.Replace(s ?? "", @"\s+", " ").Trim().TrimEnd(':', ' ', '.');
            if (t.Length == 0) return t;
            if (t.Any(char.IsLetter) && !t.Any(char.IsLower)) t = t.ToLower(SiteRouteTypes.Vn);
            return char.ToUpper(t[0], SiteRouteTypes.Vn) + t[1..];
        }

        public void Normalize()
        {
            Id = (Id ?? "").Trim();
            Name = string.IsNullOrWhiteSpace(Name) ? "Khung tên" : Name.Trim();
            Source ??= "";
            PaperName ??= "";
            if (Area is not { Length: 4 }) Area = new[] { 0, 0, W, H };
            if (Box is { Length: not 4 }) Box = null;
            Lines = (Lines ?? new()).Where(l => l is { Length: >= 4 } && l.All(double.IsFinite)).ToList();
            Fills = (Fills ?? new()).Where(f => f is { Length: >= 6 } && f.All(double.IsFinite)).ToList();
            Images = (Images ?? new()).Where(i => i != null).ToList();
            Texts = (Texts ?? new()).Where(t => t != null).ToList();
            var ids = new HashSet<string>(StringComparer.Ordinal);
            int n = 0;
            foreach (var t in Texts)
            {
                t.Normalize();
                while (t.Id.Length == 0 || !ids.Add(t.Id)) t.Id = "t" + (++n).ToString(CultureInfo.InvariantCulture);
            }
        }
    }

    /// <summary>Một chữ trong khung tên: nội dung S, hộp (X, Y mép trên, W, H cỡ chữ mm), kiểu chữ, căn lề; Key = mã trường.</summary>
    public sealed class SiteTbText
    {
        public string Id { get; set; } = "";
        public string S { get; set; } = "";
        public double X { get; set; }
        public double Y { get; set; }
        public double W { get; set; }
        public double H { get; set; } = 2.5;
        public bool Bold { get; set; }
        /// <summary>Hệ số co ngang (WidthFactor).</summary>
        public double Wf { get; set; } = 1;
        public string Font { get; set; } = "Arial";
        /// <summary>Góc quay (độ).</summary>
        public double Rot { get; set; }
        public string Layer { get; set; } = "";
        /// <summary>"l" | "c" | "r".</summary>
        public string Al { get; set; } = "l";
        /// <summary>Nhãn của ô (chữ đứng trước dấu ':').</summary>
        public string? Label { get; set; }
        /// <summary>Mã trường; rỗng = chữ tĩnh.</summary>
        public string Key { get; set; } = "";
        /// <summary>Ô chứa chữ {trái, phải} mm.</summary>
        public double[]? Cell { get; set; }
        /// <summary>Bước dòng (mm), 0 = theo cỡ chữ.</summary>
        public double Lp { get; set; }
        public int Lines { get; set; } = 1;

        public void Normalize()
        {
            Id = (Id ?? "").Trim();
            S ??= "";
            Font = string.IsNullOrWhiteSpace(Font) ? "Arial" : Font.Trim();
            Layer ??= "";
            Al = Al is "c" or "r" ? Al : "l";
            Key = SiteTbKeys.IsKey(Key) ? Key ?? "" : "";
            if (string.IsNullOrWhiteSpace(Label)) Label = null;
            if (Cell is { Length: not 2 }) Cell = null;
            if (!(H > 0) || !double.IsFinite(H)) H = 2.5;
            if (!double.IsFinite(Wf) || Wf <= 0) Wf = 1;
            Lines = Math.Clamp(Lines, 1, 3);
            if (!double.IsFinite(Lp) || Lp < 0) Lp = 0;
        }
    }

    /// <summary>Ảnh trong khung tên: hộp mm, tên file gốc, data URL PNG.</summary>
    public sealed class SiteTbImage
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double W { get; set; }
        public double H { get; set; }
        public string File { get; set; } = "";
        public string Src { get; set; } = "";
    }
}
