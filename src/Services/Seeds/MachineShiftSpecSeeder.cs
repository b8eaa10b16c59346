using System.IO;
using GalvoFen.Models;

namespace GalvoFen.Services.Seeds;

/// <summary>
/// Báo cáo seed NĐ hiệu MTC — TỔNG TẤT CẢ file seed tìm thấy trong thư mục (mỗi file là một
/// quy định riêng).
/// </summary>
public sealed class MachineShiftSpecSeedBatchReport
{
    /// <summary>Chi tiết từng file đã đọc.</summary>
    public List<MachineShiftSpecSeedReport> Files { get; } = new();

    /// <summary>
    /// Sums only the per-file Count, so a file that failed before import adds zero because Count
    /// keeps its default.
    /// </summary>
    public int TotalCount => Files.Sum(f => f.Count);
    public int FilesOk => Files.Count(f => f.Success);
    public int FilesFailed => Files.Count(f => !f.Success);

    /// <summary>
    /// With no files at all, a summary like "0/0 file OK" would be meaningless, so a fixed message
    /// is returned instead.
    /// </summary>
    public string Summary => Files.Count == 0
        ? "Không tìm thấy file *_MachineShiftSpec.json nào."
        : $"{FilesOk}/{Files.Count} file OK, {TotalCount} máy.";

    public override string ToString() => Summary;
}

/// <summary>
/// Seed quy tắc NĐ hiệu MTC: mọi file "*_MachineShiftSpec.json" trong
/// <see cref="RegulationSeedManifest.DefaultSeedsDirectory"/> được import khi DB rỗng.
/// </summary>
public sealed class MachineShiftSpecSeeder
{
    private const string Suffix = "_MachineShiftSpec";

    private readonly MachineShiftSpecCatalog _catalog;

    public MachineShiftSpecSeeder(MachineShiftSpecCatalog catalog)
    {
        _catalog = catalog ?? throw new ArgumentNullException(nameof(catalog));
    }

    /// <summary>
    /// Import TẤT CẢ file seed NĐ hiệu MTC nếu DB rỗng; trả về báo cáo, hoặc null nếu
    /// không seed (DB đã có dữ liệu — không đụng vào data người dùng nhập tay).
    /// </summary>
    public MachineShiftSpecSeedBatchReport? SeedIfEmpty(string? directory = null)
    {
        // Any existing row at all stops seeding, so data entered by hand is never overwritten; an
        // empty table is the only trigger.
        if (_catalog.Count() > 0) return null;
        return ImportAllFromDirectory(directory);
    }

    /// <summary>
    /// Ép import lại TẤT CẢ file seed NĐ hiệu MTC, bỏ qua việc DB đã có dữ liệu hay chưa.
    /// </summary>
    public MachineShiftSpecSeedBatchReport ForceImportAll(string? directory = null)
        => ImportAllFromDirectory(directory);

    /// <summary>
    /// Quét mọi file "*_MachineShiftSpec.json" trong thư mục và import tất cả. Trả về báo cáo gộp.
    /// </summary>
    public MachineShiftSpecSeedBatchReport ImportAllFromDirectory(string? directory = null)
    {
        var batch = new MachineShiftSpecSeedBatchReport();
        string dir = directory ?? RegulationSeedManifest.DefaultSeedsDirectory;

        // A missing folder is reported as one failed file entry, with the folder path as its name,
        // so FilesFailed becomes 1 rather than the batch looking empty.
        if (!Directory.Exists(dir))
        {
            batch.Files.Add(new MachineShiftSpecSeedReport { FileName = dir, Error = "Thư mục seed không tồn tại: " + dir });
            return batch;
        }

        foreach (var path in Directory.EnumerateFiles(dir, "*.json"))
        {
            string name = Path.GetFileNameWithoutExtension(path);
            if (string.IsNullOrEmpty(name)) continue;
            // Skips files whose name begins with "~$", so an Office-style lock or temp file next
            // to the seeds is not imported.
            if (name.StartsWith("~$", StringComparison.Ordinal)) continue;
            // The suffix check ignores case, so "TT13_machineshiftspec.json" also matches; other
            // JSON files in the same folder are skipped.
            if (!name.EndsWith(Suffix, StringComparison.OrdinalIgnoreCase)) continue;

            batch.Files.Add(ImportFile(path));
        }

        return batch;
    }

    /// <summary>Đọc một file seed cụ thể và import nó.</summary>
    public MachineShiftSpecSeedReport ImportFile(string path)
    {
        var fileReport = new MachineShiftSpecSeedReport { FileName = Path.GetFileName(path) };
        try
        {
            var json = File.ReadAllText(path);
            // A literal "null" document deserializes to null and is turned into an exception, so
            // it lands in the per-file error instead of crashing the batch.
            var doc = System.Text.Json.JsonSerializer.Deserialize<MachineShiftSpecJsonDoc>(json, JsonOpts)
                ?? throw new Exception("JSON rỗng/không hợp lệ.");

            // A blank regulation code falls back to a fixed default, so every file without a code
            // replaces the same regulation's rows.
            string regCode = string.IsNullOrWhiteSpace(doc.RegulationCode) ? "TT13/2021" : doc.RegulationCode;
            fileReport.RegulationCode = regCode;

            // The date is parsed with the current culture, and text that cannot be parsed silently
            // takes the fixed fallback date.
            DateTime effDate = DateTime.TryParse(doc.EffectiveDate, out var parsedDate)
                ? parsedDate : new DateTime(2021, 10, 15);

            var entities = doc.Machines.Select(m => new MachineShiftSpecEntity
            {
                Code = m.Code,
                Name = m.Name,
                GroupName = m.GroupName,
                FullName = m.FullName,
                Chapter = m.Chapter,
                Nca = m.Nca,
                Dkh = m.Dkh,
                Dsc = m.Dsc,
                Gk = m.Gk,
                G = m.G,
                FuelsJson = MachineShiftSpecEntity.SerializeFuels(m.Fuels),
                OperatorsJson = MachineShiftSpecEntity.SerializeOperators(m.Operators),
                EffectiveDate = effDate,
            }).ToList();

            // The whole regulation is replaced with this file's machines, so two files with the
            // same code overwrite each other and the last one read wins.
            fileReport.Count = _catalog.ReplaceRegulation(regCode, entities);
            fileReport.Success = true;
        }
        catch (Exception ex)
        {
            fileReport.Success = false;
            fileReport.Error = ex.Message;
        }
        return fileReport;
    }

    /// <summary>
    /// Case-insensitive names, comments and trailing commas let hand-edited seed files load without
    /// strict JSON.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions JsonOpts = new()
    {
        PropertyNameCaseInsensitive = true,
        ReadCommentHandling = System.Text.Json.JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
    };
}
