using GalvoFen.Models;

namespace GalvoFen.Services.Seeds;

/// <summary>
/// Đăng ký VẬT LIỆU/NC/MTC xuất hiện trong bộ mẫu định mức vào danh mục tài
/// nguyên để tra giá.
///
/// - Bỏ dòng đơn vị %, "Vật liệu khác"/"Máy khác", bán thành phẩm vữa/bê tông,
///   trùng (type, normalize(tên)).
/// - Đăng ký theo mã <c>GenerateResourceCode(name, type)</c>.
///
/// Không đụng UI — việc tạo/tra tài nguyên do delegate của caller thực hiện.
/// </summary>
public sealed class NormResourceRegistrar
{
    private readonly NormTemplateService _templates;
    private readonly ResolveResourceDelegate _resolve;

    public NormResourceRegistrar(NormTemplateService templates, ResolveResourceDelegate resolve)
    {
        _templates = templates ?? throw new ArgumentNullException(nameof(templates));
        _resolve = resolve ?? throw new ArgumentNullException(nameof(resolve));
    }

    public RegisterReport RegisterAll()
    {
        var report = new RegisterReport();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var template in _templates.All)
        {
            report.TemplatesScanned++;
            foreach (var variant in template.Variants)
            foreach (var resLine in variant.Resources)
            {
                report.ResourcesSeen++;
                var rawName = (resLine.Name ?? "").Trim();
                // Lines with unit "%" are skipped without being counted in any report field.
                if (string.IsNullOrEmpty(rawName) || resLine.Unit == "%") continue;
                if (rawName.Equals("Vật liệu khác", StringComparison.OrdinalIgnoreCase)) continue;
                if (rawName.Equals("Máy khác", StringComparison.OrdinalIgnoreCase)) continue;
                // The semi-finished check applies only to Material lines; a labour or machine line
                // with the same name is still registered.
                if (resLine.Type == ResourceType.Material && IsSemiFinishedMortarConcrete(rawName))
                {
                    report.SkippedSemiFinished++;
                    continue;
                }

                var rt = resLine.Type.ToString();
                var seenKey = $"{rt}|{Normalize(rawName)}";
                // Dedupe uses the type plus the lower-cased name with collapsed whitespace, so
                // "Cát  vàng" and "cát vàng" register once per type.
                if (!seen.Add(seenKey)) continue;
                // The code is hashed from the trimmed raw name, not the normalised one, so the
                // first spelling seen decides the code.
                var dmCode = GenerateResourceCode(rawName, resLine.Type);
                var unit = string.IsNullOrWhiteSpace(resLine.Unit) ? "" : resLine.Unit.Trim();
                try
                {
                    _resolve(dmCode, rawName, unit, resLine.Type, template.SourceDocument);
                    report.DistinctRegistered++;
                }
                catch (Exception)
                {
                    // lỗi từng dòng được bỏ qua, tiếp tục dòng sau
                }
            }
        }
        return report;
    }

    /// <summary>
    /// Bán thành phẩm cần thiết kế cấp phối riêng (Vữa/Bê tông). Trừ vữa khô
    /// và bê tông nhựa — vẫn đăng ký như vật liệu thường.
    /// </summary>
    private static bool IsSemiFinishedMortarConcrete(string name)
    {
        var n = name.Trim().ToLowerInvariant();
        // These exceptions must be checked before the general "vữa"/"bê tông" prefixes, or dry
        // mortar and asphalt concrete would be skipped.
        if (n.StartsWith("vữa khô")) return false;
        if (n.StartsWith("bê tông nhựa")) return false;
        return n.StartsWith("vữa") || n.StartsWith("bê tông") || n.StartsWith("be tong");
    }

    /// <summary>
    /// Mã VL/NC/MTC: FNV-1a 32-bit từ tên gốc → 10 chữ số cố định, ổn định giữa
    /// các lần chạy, không dùng GUID.
    /// </summary>
    private static string GenerateResourceCode(string name, ResourceType type)
    {
        var prefix = type switch
        {
            ResourceType.Material => "VL",
            ResourceType.Labor => "NC",
            ResourceType.Machine => "MTC",
            _ => "X",
        };
        // These are the FNV-1a 32-bit offset basis and prime. Each UTF-16 char is XORed in as one
        // value.
        uint hash = 2166136261u;
        foreach (var c in name)
        {
            hash ^= c;
            hash *= 16777619u;
        }
        // The whole 32-bit hash is kept as ten digits, so distinct names practically never share
        // a code.
        return $"{prefix}-{hash:D10}";
    }

    /// <summary>Key normalize tên: lower + bỏ khoảng trống thừa.</summary>
    private static string Normalize(string s)
    {
        s = (s ?? "").Trim().ToLowerInvariant();
        return string.Join(" ", s.Split(new[] { ' ', '\t', '\r', '\n' },
            StringSplitOptions.RemoveEmptyEntries));
    }

    public sealed class RegisterReport
    {
        public int TemplatesScanned { get; set; }
        public int ResourcesSeen { get; set; }
        public int DistinctRegistered { get; set; }
        public int SkippedSemiFinished { get; set; }

        public override string ToString() =>
            $"{TemplatesScanned} mẫu · {DistinctRegistered} VL/NC/MTC vào danh mục " +
            $"(bỏ {SkippedSemiFinished} bán thành phẩm vữa/bê tông).";
    }
}
