using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace GalvoFen.Services;

/// <summary>
/// Di trú timeline từ file JSON cũ (FormatVersion &lt; 3) sang SQLite.
///
/// Chiến lược:
/// 1. Đọc file JSON timeliner hiện tại (nếu tồn tại).
/// 2. Phát hiện có dữ liệu timeliner trong file đó không:
///    - Nếu CÓ: lưu từng tiến độ vào SQLite, sau đó RENAME file JSON sang
///      suffix ".migrated" để lưu trữ backup (không xóa).
///    - Nếu KHÔNG CÓ (rỗng/trống) hoặc DB đã có dữ liệu: chỉ rename file + đổi FormatVersion.
/// 3. Đổi <c>ProjectManifest.FormatVersion = 3</c> để lần mở tiếp theo không migrate lại.
///
/// Phép di trú trả về true nếu có tiến độ đã được đưa lên DB, false nếu
/// không có gì để di trú (lập dự án mới hoặc đã migrate).
/// </summary>
public static class Bim4dJsonMigrator
{
    public const int TargetFormatVersion = 3;

    /// <summary>
    /// Hậu tố backup cho file JSON cũ sau khi migrate. File gốc KHÔNG bị xoá để người dùng
    /// có thể phục hồi thủ công nếu DB có vấn đề.
    /// </summary>
    private const string MigratedSuffix = ".migrated";

    private static readonly JsonSerializerOptions _jsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// Gọi khi mở dự án, sau khi manifest + SQLite context sẵn sàng.
    /// </summary>
    public static bool MigrateIfNeeded(ProjectContext ctx)
    {
        if (ctx is null) return false;
        try
        {
            // 1. Chỉ migrate khi manifest còn ở FormatVersion < 3.
            if (ctx.Manifest.FormatVersion >= TargetFormatVersion) return false;

            // 2. Đảm bảo có file JSON + SQLite đã init trước khi đụng đến DB.
            var jsonPath = ctx.TimeLinerJsonPath;
            // If there is no JSON file there is nothing to migrate, so the version is raised
            // straight away and this check is skipped on later opens.
            if (!File.Exists(jsonPath)) { BumpFormatVersion(ctx); return false; }
            // The version is not raised here, so the migration is tried again on the next open
            // once the DB is ready.
            if (!EstimateContext.Instance.IsInitialized) return false;
            if (EstimateContext.Instance.Db is null) return false;

            // 3. Nếu SQLite ĐÃ có dữ liệu timeliner → tránh double-import.
            var repo = new Bim4dRepository(EstimateContext.Instance.Db);
            // If the DB already holds timeliner data, the file is only archived and never
            // imported, so rows cannot be imported twice.
            if (repo.HasAnyTimeLiner())
            {
                RenameJsonAsMigrated(jsonPath);
                BumpFormatVersion(ctx);
                return false;
            }

            // 4. Đọc legacy JSON.
            var defs = LoadFromJson(jsonPath);
            // An unreadable or empty file is archived and marked as migrated, and is never
            // retried.
            if (defs == null || defs.Count == 0)
            {
                RenameJsonAsMigrated(jsonPath);
                BumpFormatVersion(ctx);
                return false;
            }

            // 5. Đưa lên DB -
            int imported = 0;
            bool failed = false;
            foreach (var d in defs)
            {
                try
                {
                    // Blank ids get the first 8 hex characters of a new Guid.
                    if (string.IsNullOrEmpty(d.Id)) d.Id = Guid.NewGuid().ToString("N")[..8];
                    repo.SaveDefinition(d);
                    imported++;
                }
                catch (Exception)
                {
                    failed = true;
                }
            }

            if (failed)
            {
                if (imported > 0) TimeLinerService.Instance.Reload();
                return imported > 0;
            }

            // 6. Rename JSON legacy + bump version.
            RenameJsonAsMigrated(jsonPath);
            // The version is raised only when every definition was saved; after a failed save
            // the file stays in place and the next open imports it again if the DB still holds
            // no timeliner.
            BumpFormatVersion(ctx);

            // 7. Reload service để đọc lại dữ liệu từ DB.
            TimeLinerService.Instance.Reload();

            return imported > 0;
        }
        catch (Exception)
        {
            // Lỗi di trú không chặn mở dự án; lần mở sau vẫn thử migrate lại.
            return false;
        }
    }

    /// <summary>
    /// Đọc file JSON cũ: nếu là mảng TimeLinerDefinition thì giải mã trực tiếp,
    /// ngược lại bọc toàn bộ nội dung thành một tiến độ duy nhất.
    /// </summary>
    private static List<TimeLinerDefinition>? LoadFromJson(string path)
    {
        try
        {
            var json = File.ReadAllText(path);
            if (string.IsNullOrWhiteSpace(json)) return null;
            var trimmed = json.TrimStart();
            // A top-level array is read as a list of definitions; any other content, such as an
            // object, is stored whole as ProjectJson in one definition.
            if (trimmed.StartsWith("["))
            {
                return JsonSerializer.Deserialize<List<TimeLinerDefinition>>(json, _jsonOpts);
            }
            return new List<TimeLinerDefinition>
            {
                new TimeLinerDefinition
                {
                    Name = "Tiến độ dự án",
                    ProjectJson = json,
                    CreatedAt = DateTime.Now,
                    UpdatedAt = DateTime.Now,
                },
            };
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Đổi tên file JSON đã migrate sang hậu tố <c>.migrated</c> (backup tiện debug,
    /// không ghi đè nếu backup cũ vẫn còn).
    /// </summary>
    private static void RenameJsonAsMigrated(string jsonPath)
    {
        try
        {
            if (!File.Exists(jsonPath)) return;
            var target = jsonPath + MigratedSuffix;
            // If an earlier backup already exists, a timestamp is added so the new backup does not
            // replace it, e.g. "x.json.20240101-120000.migrated".
            if (File.Exists(target))
            {
                var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
                target = jsonPath + "." + stamp + MigratedSuffix;
            }
            File.Move(jsonPath, target);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>Viết FormatVersion mới vào manifest và lưu.</summary>
    private static void BumpFormatVersion(ProjectContext ctx)
    {
        try
        {
            ctx.Manifest.FormatVersion = TargetFormatVersion;
            ctx.SaveManifest();
        }
        catch (Exception)
        { }
    }
}
