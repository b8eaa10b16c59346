using System.IO;
using GalvoFen.Models;

namespace GalvoFen.Services.Seeds;

/// <summary>Kết quả seed một file cấp phối.</summary>
public sealed class MixDesignSeedFileReport
{
    public string FileName { get; init; } = "";
    public string RegulationCode { get; set; } = "";
    public bool Success { get; set; }
    public int Upserted { get; set; }
    public string Error { get; set; } = "";
    public List<string> Warnings { get; init; } = new();

    public override string ToString() => Success
        ? $"✓ {FileName}: {Upserted} cấp phối"
        : "✗ " + FileName + ": " + Error;
}

/// <summary>
/// Báo cáo seed cấp phối TỔNG HỢP — TẤT CẢ file seed tìm thấy trong thư mục (mỗi file là
/// một quy định riêng: TT08, TT12...).
/// </summary>
public sealed class MixDesignSeedReport
{
    /// <summary>Chi tiết từng file đã đọc.</summary>
    public List<MixDesignSeedFileReport> Files { get; } = new();
    public List<string> GlobalWarnings { get; } = new();

    public int TotalUpserted => Files.Sum(f => f.Upserted);
    public int FilesOk => Files.Count(f => f.Success);
    public int FilesFailed => Files.Count(f => !f.Success);

    public string Summary => Files.Count == 0
        ? "Không tìm thấy file cấp phối nào."
        : $"{FilesOk}/{Files.Count} file OK, {TotalUpserted} cấp phối.";
}

/// <summary>
/// Bộ điều phối seed cấp phối — tương tự <see cref="MachineShiftSpecSeeder"/>: TỰ ĐỘNG phát hiện
/// mọi file "*_MixDesign.xlsx" trong thư mục seed (xem <see cref="RegulationSeedManifest"/>).
/// Mỗi file tương ứng một quy định, suy ra từ phần tên trước hậu tố "_MixDesign".
/// <see cref="MixDesignSeedImporter"/> resolve từng vật liệu thành một ResourceMaster trong catalog.
/// </summary>
public sealed class MixDesignSeedCoordinator
{
    private readonly MixDesignService _mixService;
    private readonly ResolveResourceDelegate _resolveResource;
    private readonly ResolveByVCodeDelegate _resolveByVCode;
    private readonly RenameResourceDelegate? _renameResource;

    private const string Suffix = "_MixDesign";

    public MixDesignSeedCoordinator(
        MixDesignService mixService,
        ResolveResourceDelegate resolveResource,
        ResolveByVCodeDelegate resolveByVCode,
        RenameResourceDelegate? renameResource = null)
    {
        _mixService = mixService ?? throw new ArgumentNullException(nameof(mixService));
        _resolveResource = resolveResource ?? throw new ArgumentNullException(nameof(resolveResource));
        _resolveByVCode = resolveByVCode ?? throw new ArgumentNullException(nameof(resolveByVCode));
        _renameResource = renameResource;
    }

    /// <summary>
    /// Seed TẤT CẢ file cấp phối nếu DB rỗng; trả về báo cáo, hoặc null nếu không seed.
    /// </summary>
    public MixDesignSeedReport? SeedIfEmpty(string? directory = null)
    {
        if (_mixService.Count() > 0) return null;
        return ImportAllFromDirectory(directory);
    }

    /// <summary>
    /// Ép seed lại TẤT CẢ file cấp phối (UPSERT), bỏ qua kiểm tra DB rỗng.
    /// </summary>
    public MixDesignSeedReport ForceImportAll(string? directory = null)
        => ImportAllFromDirectory(directory);

    /// <summary>
    /// Quét mọi file "*_MixDesign.xlsx" trong thư mục và import tất cả, UPSERT theo quy định/mã.
    /// </summary>
    public MixDesignSeedReport ImportAllFromDirectory(string? directory = null)
    {
        var batch = new MixDesignSeedReport();
        string dir = directory ?? RegulationSeedManifest.DefaultSeedsDirectory;

        if (!Directory.Exists(dir))
        {
            // Unlike the machine seeder, a missing folder leaves Files empty and is reported only
            // in GlobalWarnings.
            batch.GlobalWarnings.Add("Thư mục seed không tồn tại: " + dir);
            return batch;
        }

        // One reader and one importer are shared by every file in the loop.
        var reader = new MixDesignSeedReader();
        var importer = new MixDesignSeedImporter(_mixService, _resolveResource, _resolveByVCode, _renameResource);

        foreach (var path in Directory.EnumerateFiles(dir, "*.xlsx"))
        {
            string name = Path.GetFileNameWithoutExtension(path);
            if (string.IsNullOrEmpty(name)) continue;
            if (name.StartsWith("~$", StringComparison.Ordinal)) continue;
            if (!name.EndsWith(Suffix, StringComparison.OrdinalIgnoreCase)) continue;

            var fileReport = new MixDesignSeedFileReport
            {
                FileName = Path.GetFileName(path),
                RegulationCode = name[..^Suffix.Length],
            };
            try
            {
                var doc = reader.Read(path);
                var result = importer.Import(doc);
                // Row errors do not throw, so the file is marked failed through HasErrors even
                // when some designs were still upserted.
                fileReport.Success = !result.HasErrors;
                fileReport.Upserted = result.MixDesignsUpserted;
                fileReport.Warnings.AddRange(result.Warnings);
                if (result.HasErrors)
                    fileReport.Error = string.Join("; ", result.Errors.Take(5));
            }
            catch (Exception ex)
            {
                fileReport.Success = false;
                fileReport.Error = ex.Message;
            }
            batch.Files.Add(fileReport);
        }
        return batch;
    }
}
