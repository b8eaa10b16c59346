using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace GalvoFen.Services.Seeds
{
    /// <summary>
    /// Một file seed Excel cần import.
    /// </summary>
    public sealed class SeedFile
    {
        /// <summary>Tên file (không có thư mục). VD: "NĐ79_2025_Consulting.Xlsx"</summary>
        public string FileName => Path.GetFileName(FilePath);

        /// <summary>Đường dẫn tuyệt đối.</summary>
        public string FilePath { get; init; } = "";

        /// <summary>RegulationCode rút được từ tên file. VD: "ND79_2025".</summary>
        public string RegulationCodeFromFileName { get; init; } = "";

        /// <summary>Loại bảng (Consulting / ProjectMgmt / OtherCost / Construction).</summary>
        public SeedKind Kind { get; init; }

        /// <summary>
        /// Used in logs and lists, for example "ND79_2025_Consulting.xlsx (Consulting)".
        /// </summary>
        public override string ToString() => $"{FileName} ({Kind})";
    }

    /// <summary>
    /// Quét folder seeds, parse tên file → SeedFile.
    /// </summary>
    public static class RegulationSeedManifest
    {
        /// <summary>
        /// Thư mục seed Excel canonical (con của BaseDirectory khi run app).
        /// </summary>
        public static string DefaultSeedsDirectory =>
            Path.Combine(AppContext.BaseDirectory, "Resources", "Seeds");

        /// <summary>
        /// Quét folder + parse tên file thành danh sách SeedFile. Bỏ qua file
        /// tạm Excel ("~$...") và file không đúng convention tên.
        /// </summary>
        public static List<SeedFile> Scan(string? directory = null)
        {
            var dir = directory ?? DefaultSeedsDirectory;
            var results = new List<SeedFile>();
            // A missing directory gives an empty list rather than an exception, and the importer
            // reports that as a warning.
            if (!Directory.Exists(dir)) return results;

            // The "*.xlsx" pattern is matched by the operating system, which may not compare case
            // the same way on every platform.
            foreach (var path in Directory.EnumerateFiles(dir, "*.xlsx"))
            {
                var nameNoExt = Path.GetFileNameWithoutExtension(path);
                // A file whose name starts with "~$" is an Excel lock file left while a workbook
                // is open, and it would fail to load as a seed.
                if (string.IsNullOrEmpty(nameNoExt) || nameNoExt.StartsWith("~$", StringComparison.Ordinal))
                    continue;
                var parsed = TryParseFileName(nameNoExt);
                if (parsed is null) continue;

                results.Add(new SeedFile
                {
                    FilePath = path,
                    RegulationCodeFromFileName = parsed.Value.regulationCode,
                    Kind = parsed.Value.kind
                });
            }

            // Sorting by the enum value first fixes the import order of the kinds. Within one
            // kind, files follow the default string order of their names.
            return results.OrderBy(f => (int)f.Kind).ThenBy(f => f.FileName).ToList();
        }

        /// <summary>
        /// Tách tên file stem ("ND79_2025_Consulting") thành RegulationCode + SeedKind.
        /// Trả null nếu không khớp convention.
        /// </summary>
        public static (string regulationCode, SeedKind kind)? TryParseFileName(string nameNoExt)
        {
            // Tìm suffix `_<Kind>` ở cuối cùng.
            var lastUnderscore = nameNoExt.LastIndexOf('_');
            // A name is rejected when it has no underscore, starts with one, or ends with one. For
            // "ND79_2025_Consulting" only the last underscore splits it, giving "ND79_2025" and
            // "Consulting".
            if (lastUnderscore <= 0 || lastUnderscore >= nameNoExt.Length - 1) return null;

            var regPart = nameNoExt[..lastUnderscore];
            var kindPart = nameNoExt[(lastUnderscore + 1)..];

            SeedKind kind;
            // The kind suffix is matched without regard to case, so "consulting" also maps to
            // SeedKind.Consulting.
            if (kindPart.Equals("Consulting", StringComparison.OrdinalIgnoreCase))      kind = SeedKind.Consulting;
            else if (kindPart.Equals("ProjectMgmt", StringComparison.OrdinalIgnoreCase)) kind = SeedKind.ProjectMgmt;
            else if (kindPart.Equals("OtherCost", StringComparison.OrdinalIgnoreCase))   kind = SeedKind.OtherCost;
            else if (kindPart.Equals("Construction", StringComparison.OrdinalIgnoreCase)) kind = SeedKind.Construction;
            else return null;

            return (regPart, kind);
        }
    }
}
