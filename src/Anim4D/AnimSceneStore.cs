using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using GalvoFen.Models;
using GalvoFen.Services;

namespace GalvoFen.Anim4D;

/// <summary>Truy cập cảnh hoạt cảnh trong DB và dựng mô tả thư viện rig cho runtime.</summary>
public static class AnimSceneStore
{
    /// <summary>DB tổng đã mở — null nếu chưa sẵn sàng.</summary>
    public static EstimateDbContext? TryGetDb()
    {
        try
        {
            // Reading the instance may throw while the app is starting up; any failure is treated
            // as the database not being ready.
            var ctx = EstimateContext.Instance;
            return ctx.IsInitialized ? ctx.Db : null;
        }
        catch { return null; }
    }

    public static AnimationRepository? Repo()
    {
        var db = TryGetDb();
        return db == null ? null : new AnimationRepository(db);
    }

    /// <summary>
    /// Ids take 10 hex characters of a new GUID after the prefix, so "sc_" plus 10 makes 13
    /// characters.
    /// </summary>
    public static string NewSceneId() => "sc_" + System.Guid.NewGuid().ToString("N")[..10];
    public static string NewInsertId() => "ai_" + System.Guid.NewGuid().ToString("N")[..10];

    /// <summary>Tất cả cảnh; danh sách rỗng nếu DB chưa sẵn sàng hoặc đọc lỗi.</summary>
    public static List<Bim4dAnimSceneEntity> LoadScenes()
    {
        var repo = Repo();
        if (repo == null) return new List<Bim4dAnimSceneEntity>();
        try { return repo.LoadScenes(null); } catch (System.Exception) { return new List<Bim4dAnimSceneEntity>(); }
    }

    /// <summary>libsJson cho runtime: {libId: {url, name, kind, rig}} — url ảo của model, kèm ?v=ticks
    /// của lần sửa mới nhất (model, rig.json, chỉnh sửa người dùng). Lib thiếu được thêm vào <paramref name="missing"/>.</summary>
    public static string BuildLibsJson(IEnumerable<string> libIds, List<string>? missing = null)
    {
        var sb = new System.Text.StringBuilder("{");
        bool first = true;
        // Empty ids are skipped and duplicates are removed, so no JSON key is written twice.
        foreach (var id in libIds.Where(x => !string.IsNullOrEmpty(x)).Distinct())
        {
            if (SiteParamKit.IsParamLib(id))
            {
                // Tham số hiện trường: JSON lib dựng sẵn; lỗi hoặc không có → coi như thiếu.
                string? xp = null;
                try { xp = SiteParamKit.LibJson(id); } catch (System.Exception) { }
                // Param libs are added as their prebuilt JSON; if building it throws or returns
                // null, the lib is reported as missing.
                if (xp == null) { missing?.Add(id); continue; }
                if (!first) sb.Append(',');
                first = false;
                sb.Append(JsonSerializer.Serialize(id)).Append(':').Append(xp);
                continue;
            }
            var dir = AnimLibraryService.ItemDir(id);
            var rigFile = Path.Combine(dir, "rig.json");
            var rig = AnimLibraryService.LoadRig(id);
            if (rig == null) { missing?.Add(id); continue; }
            // An empty Model in the rig falls back to model.glb inside the item folder.
            var modelPath = Path.Combine(dir, string.IsNullOrEmpty(rig.Model) ? "model.glb" : rig.Model);
            if (!File.Exists(modelPath)) { missing?.Add(id); continue; }
            var mt = File.GetLastWriteTimeUtc(modelPath).Ticks;
            var rt = File.GetLastWriteTimeUtc(rigFile).Ticks;
            var ut = AnimLibraryService.UserEditsTicks(id);
            // The newest of the three write times goes into the URL as ?v=, so the viewer fetches
            // the model again after any of them changes.
            var ticks = System.Math.Max(mt, System.Math.Max(rt, ut));
            var url = AnimLibraryService.ToVirtualUrl(modelPath) + "?v=" + ticks.ToString(System.Globalization.CultureInfo.InvariantCulture);
            if (!first) sb.Append(',');
            first = false;
            // Strings go through JsonSerializer for escaping, while the rig JSON is appended as
            // is.
            sb.Append(JsonSerializer.Serialize(id)).Append(":{\"url\":")
              .Append(JsonSerializer.Serialize(url)).Append(",\"name\":")
              .Append(JsonSerializer.Serialize(rig.Name ?? id)).Append(",\"kind\":")
              .Append(JsonSerializer.Serialize(rig.Kind ?? "equipment")).Append(",\"rig\":")
              .Append(rig.ToJsJson()).Append('}');
        }
        sb.Append('}');
        return sb.ToString();
    }

    /// <summary>Rig theo libId; null nếu không có.</summary>
    public static RigDocument? LoadRig(string libId)
    {
        if (string.IsNullOrEmpty(libId)) return null;
        if (SiteParamKit.IsParamLib(libId))
        {
            var spDoc = SiteParamKit.TryGet(libId);
            return spDoc != null ? SiteParamKit.RigOf(spDoc) : null;
        }
        return AnimLibraryService.LoadRig(libId);
    }
}
