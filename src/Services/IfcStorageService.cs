using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace GalvoFen.Services;

/// <summary>
/// Quản lý kho IFC canonical trong project.inb (wexbim/{modelId}.frag + .psets.json).
/// Một project chứa tối đa 21 chỉ số block cho mô hình IFC.
///
/// Đồng bộ với viewer:
///   RestoreAllModelsFromCanonicalAsync() copy các file canonical vào cache viewer + register metadata.
/// </summary>
public static class IfcStorageService
{
    // Tên file legacy: 1 mô hình `model.frag` + `model.psets.json`.
    // Migration tự đổi tên sang `{modelId}.frag` lần đầu đọc project.
    public const string LegacyCanonicalFragFile  = "model.frag";
    public const string LegacyCanonicalPsetsFile = "model.psets.json";

    // Marker cho file staging cache MỚI khi build dở
    private const string ReloadCacheMarker = ".reload-";

    private static string FragFileName(string modelId)  => modelId + ".frag";
    private static string PsetsFileName(string modelId) => modelId + ".psets.json";

    // ===================================================================
    //  Đường dẫn canonical + viewer cache
    // ===================================================================

    public static string GetCanonicalFragPath(ProjectContext ctx, string modelId)
        => Path.Combine(ctx.WexbimFolder, FragFileName(modelId));

    public static string GetCanonicalPsetsPath(ProjectContext ctx, string modelId)
        => Path.Combine(ctx.WexbimFolder, PsetsFileName(modelId));

    public static string GetViewerCacheFragPath(string modelId)
        => Path.Combine(ViewerAssetsService.GetRuntimeViewerDir(), FragFileName(modelId));

    public static string GetViewerCachePsetsPath(string modelId)
        => Path.Combine(ViewerAssetsService.GetRuntimeViewerDir(), PsetsFileName(modelId));

    // ===================================================================
    //  Xuất model: lưu canonical + metadata
    // ===================================================================

    /// <summary>
    /// Sinh modelId ổn định dạng "{tên file ifc}" theo ý người dùng (vd "Arc", "MEP",
    /// lặp thì thêm _2, _3). modelId đồng thời làm tên file trong project (Arc.frag,
    /// MEP.psets.json) và là key của manifest.
    /// </summary>
    public static string CreateUniqueModelId(ProjectContext ctx, string originalFileName)
    {
        string baseName = Path.GetFileNameWithoutExtension(originalFileName);
        // An empty or whitespace-only name, such as ".ifc", falls back to the id "model".
        if (string.IsNullOrWhiteSpace(baseName)) baseName = "model";
        // Bỏ ký tự không hợp lệ trong tên file Windows
        foreach (char c in Path.GetInvalidFileNameChars()) baseName = baseName.Replace(c, '_');

        // Comparison ignores case, because ids become file names and Windows paths ignore case.
        // "arc" clashes with an existing "Arc" and becomes "arc_2".
        var existing = new HashSet<string>(ctx.Manifest.IfcModelIds ?? new List<string>(),
                                            StringComparer.OrdinalIgnoreCase);
        if (!existing.Contains(baseName)) return baseName;

        int n = 2;
        string candidate;
        // The counter starts at 2. If "Arc" and "Arc_2" exist, this yields "Arc_3".
        do { candidate = $"{baseName}_{n++}"; } while (existing.Contains(candidate));
        return candidate;
    }

    /// <summary>
    /// Nạp 1 mô hình IFC mới từ file Fragments đã convert (.frag). Trả về modelId.
    /// Ném exception nếu project đầy.
    /// </summary>
    public static async Task<string> ImportAsync(string srcFragPath, string originalIfcName)
    {
        var ctx = ProjectContext.Current
            ?? throw new InvalidOperationException("No active project context");
        if (!File.Exists(srcFragPath)) throw new FileNotFoundException("File not found: " + srcFragPath);

        string? srcPsetsPath = Path.ChangeExtension(srcFragPath, ".psets.json");
        // The psets file is optional. Without one, only the frag is copied and the canonical psets
        // path is left absent.
        if (!File.Exists(srcPsetsPath)) srcPsetsPath = null;

        string modelId = CreateUniqueModelId(ctx, originalIfcName);
        // The slot is allocated before any file copy. If the project is full, this throws, and
        // nothing has been written to the project or the cache yet.
        int blockIdx = AllocateBlockIndex(ctx);

        string canonicalFrag  = GetCanonicalFragPath(ctx, modelId);
        string canonicalPsets = GetCanonicalPsetsPath(ctx, modelId);
        Directory.CreateDirectory(Path.GetDirectoryName(canonicalFrag)!);

        await Task.Run(() =>
        {
            File.Copy(srcFragPath, canonicalFrag, overwrite: true);
            if (srcPsetsPath != null) File.Copy(srcPsetsPath, canonicalPsets, overwrite: true);
        });

        // The cache copy result is ignored here. The model is still registered in the manifest
        // even if the viewer cache copy failed, and opening the project restores it from
        // canonical.
        await CopyOneCanonicalToCacheAsync(modelId, canonicalFrag, canonicalPsets);

        // Đăng ký metadata
        ctx.Manifest.IfcModelIds ??= new List<string>();
        ctx.Manifest.IfcModelIds.Add(modelId);

        ctx.Manifest.IfcModelDisplayNames ??= new Dictionary<string, string>();
        ctx.Manifest.IfcModelDisplayNames[modelId] = originalIfcName;

        // IfcFileName only ever holds the first imported model's name. Later imports leave it
        // alone.
        if (string.IsNullOrEmpty(ctx.Manifest.IfcFileName))
            ctx.Manifest.IfcFileName = originalIfcName; // backward compat

        ctx.Manifest.IfcModelBlockIndices ??= new Dictionary<string, int>();
        ctx.Manifest.IfcModelBlockIndices[modelId] = blockIdx;

        ctx.Manifest.IfcModelSourcePaths ??= new Dictionary<string, string>();
        ctx.Manifest.IfcModelSourcePaths[modelId] = InferSourcePath(srcFragPath);

        // Metadata is saved only after the canonical files exist, so the manifest never lists a
        // model id whose frag was never copied.
        ctx.SaveManifest();
        ctx.MarkDirty();

        // Đồng bộ pset registry
        PsetsDataService.Instance.RegisterModel(modelId, originalIfcName, blockIdx);

        return modelId;
    }

    // ===================================================================
    //  Restore: copy tất cả canonical → viewer cache (dùng khi mở project)
    // ===================================================================

    public static async Task<List<(string modelId, string displayName)>> RestoreAllModelsFromCanonicalAsync()
    {
        var ctx = ProjectContext.Current;
        var result = new List<(string modelId, string displayName)>();
        if (ctx == null) return result;

        // Migration project cũ: model.frag → {modelId}.frag
        MigrateLegacyManifestIfNeeded(ctx);

        // Legacy or older manifests may lack block indices. They are filled in and saved once,
        // before models are registered with their indices.
        if (EnsureBlockIndices(ctx))
            ctx.SaveManifest();

        foreach (var modelId in ctx.Manifest.IfcModelIds ?? new List<string>())
        {
            string canonical = GetCanonicalFragPath(ctx, modelId);
            // Models whose canonical frag is missing are skipped silently. They stay in the
            // manifest but are left out of the returned list.
            if (!File.Exists(canonical)) continue;  // skip model thiếu file

            string canonicalPsets = GetCanonicalPsetsPath(ctx, modelId);
            if (!await CopyOneCanonicalToCacheAsync(modelId, canonical, canonicalPsets))
                continue;

            string displayName = ctx.Manifest.IfcModelDisplayNames is { } dn
                                 && dn.TryGetValue(modelId, out var n) ? n : modelId;

            int blockIdx;
            // IfcModelBlockIndices is non-null here, because EnsureBlockIndices above always
            // creates it.
            if (ctx.Manifest.IfcModelBlockIndices.TryGetValue(modelId, out blockIdx))
                PsetsDataService.Instance.RegisterModel(modelId, displayName, blockIdx);

            result.Add((modelId, displayName));
        }

        return result;
    }

    /// <summary>
    /// Project cũ lưu 1 ifc tại wexbim/model.frag với manifest.IfcFileName.
    /// Lần đầu mở project này, đổi tên thành wexbim/{modelId}.frag và đăng ký multi-model.
    /// </summary>
    private static void MigrateLegacyManifestIfNeeded(ProjectContext ctx)
    {
        // Migration only runs when there is no multi-model list yet but a legacy IfcFileName
        // exists. Once IfcModelIds is non-empty, this is a no-op on every later open.
        if (ctx.Manifest.IfcModelIds is { Count: > 0 }) return;      // đã là multi format
        if (string.IsNullOrEmpty(ctx.Manifest.IfcFileName)) return;

        var legacyFrag  = Path.Combine(ctx.WexbimFolder, LegacyCanonicalFragFile);
        var legacyPsets = Path.Combine(ctx.WexbimFolder, LegacyCanonicalPsetsFile);
        if (!File.Exists(legacyFrag)) return;

        var oldIds   = ctx.Manifest.IfcModelIds;
        var oldNames = ctx.Manifest.IfcModelDisplayNames;
        string? movedFrag  = null;
        string? movedPsets = null;
        try
        {
            string modelId      = CreateUniqueModelId(ctx, ctx.Manifest.IfcFileName);
            string canonicalFrag  = GetCanonicalFragPath(ctx, modelId);
            string canonicalPsets = GetCanonicalPsetsPath(ctx, modelId);

            // The frag is moved before the manifest is written. If the move throws, the manifest
            // is left unchanged, and the catch below lets the project open without the legacy
            // model.
            File.Move(legacyFrag,  canonicalFrag);
            movedFrag = canonicalFrag;
            if (File.Exists(legacyPsets)) { File.Move(legacyPsets, canonicalPsets); movedPsets = canonicalPsets; }

            ctx.Manifest.IfcModelIds          = new List<string> { modelId };
            ctx.Manifest.IfcModelDisplayNames = new Dictionary<string, string> { [modelId] = ctx.Manifest.IfcFileName };
            ctx.SaveManifest();
        }
        catch (Exception)
        {
            // Không block mở project nếu migration thất bại — chỉ bỏ qua IFC mặc định
            // Trả file về tên legacy để lần mở sau migration chạy lại.
            ctx.Manifest.IfcModelIds          = oldIds;
            ctx.Manifest.IfcModelDisplayNames = oldNames;
            try { if (movedPsets != null) File.Move(movedPsets, legacyPsets); } catch (Exception) { }
            try { if (movedFrag != null) File.Move(movedFrag, legacyFrag); } catch (Exception) { }
        }
    }

    /// <summary>Copy frag + psets của 1 modelId từ canonical → viewer cache.</summary>
    private static async Task<bool> CopyOneCanonicalToCacheAsync(string modelId, string canonicalFrag, string canonicalPsets)
    {
        if (!File.Exists(canonicalFrag)) return false;
        string cacheFrag  = GetViewerCacheFragPath(modelId);
        string cachePsets = GetViewerCachePsetsPath(modelId);
        try
        {
            await Task.Run(() =>
            {
                Directory.CreateDirectory(Path.GetDirectoryName(cacheFrag)!);
                File.Copy(canonicalFrag, cacheFrag, overwrite: true);
                // A missing canonical psets does not delete an older cached psets here. Callers
                // that need that delete it first, as in RestoreModelCacheFromCanonicalAsync.
                if (File.Exists(canonicalPsets)) File.Copy(canonicalPsets, cachePsets, overwrite: true);
            });
            return true;
        }
        catch (Exception)
        {
            // A copy failure is reported as false rather than thrown, so a single bad model does
            // not abort a restore of all models.
            return false;
        }
    }

    private static bool EnsureBlockIndices(ProjectContext ctx)
    {
        var m = ctx.Manifest;
        m.IfcModelIds ??= new List<string>();
        m.IfcModelBlockIndices ??= new Dictionary<string, int>();

        bool changed = false;
        // nextCandidate starts past both the stored counter and every assigned index. Example:
        // stored 3 and indices {0, 5} give 6, so a fresh slot never collides with an existing one.
        int nextCandidate = Math.Max(m.IfcNextBlockIndex, 0);
        foreach (var idx in m.IfcModelBlockIndices.Values)
            nextCandidate = Math.Max(nextCandidate, idx + 1);

        // Gỡ entry mồ côi
        foreach (var key in m.IfcModelBlockIndices.Keys.Where(k => !m.IfcModelIds.Contains(k)).ToList())
        {
            m.IfcModelBlockIndices.Remove(key);
            changed = true;
        }

        var used = new HashSet<int>(m.IfcModelBlockIndices.Values);
        for (int i = 0; i < m.IfcModelIds.Count; i++)
        {
            string modelId = m.IfcModelIds[i];
            if (m.IfcModelBlockIndices.ContainsKey(modelId)) continue;

            // A model missing an index first tries its list position, so legacy projects keep slot
            // == position. It only falls back to the next fresh number when that position is
            // taken.
            int candidate = i;
            if (used.Contains(candidate))
            {
                candidate = nextCandidate;
                while (used.Contains(candidate)) candidate++;
            }

            m.IfcModelBlockIndices[modelId] = candidate;
            used.Add(candidate);
            nextCandidate = Math.Max(nextCandidate, candidate + 1);
            changed = true;
        }

        if (m.IfcNextBlockIndex != nextCandidate)
        {
            m.IfcNextBlockIndex = nextCandidate;
            changed = true;
        }

        return changed;
    }

    private static int AllocateBlockIndex(ProjectContext ctx)
    {
        EnsureBlockIndices(ctx);
        var m = ctx.Manifest;
        var used = new HashSet<int>(m.IfcModelBlockIndices.Values);
        int next = m.IfcNextBlockIndex;
        // Slots 0..20 are handed out in increasing order first; once IfcNextBlockIndex passes 20,
        // the loop below reuses the lowest free slot. That gives at most 21 models in total.
        if (next <= 20)
        {
            m.IfcNextBlockIndex = next + 1;
            return next;
        }

        // The "used" set comes from IfcModelBlockIndices after EnsureBlockIndices. That call has
        // already dropped entries for model ids missing from IfcModelIds, so a removed model's
        // slot can be found again here.
        for (int i = 0; i <= 20; i++)
            if (!used.Contains(i)) return i;

        throw new InvalidOperationException(
            $"Dự án đã có tối đa {21} mô hình. " +
            $"Hãy gỡ bớt mô hình không dùng (chuột phải trong Browser → Gỡ mô hình) rồi thêm lại.");
    }

    /// <summary>Tìm path IFC gốc bằng cách đổi đuôi .frag → .ifc/.ifczip.</summary>
    private static string InferSourcePath(string srcFragPath)
    {
        foreach (var ext in new[] { ".ifc", ".ifczip" })
        {
            string candidate = Path.ChangeExtension(srcFragPath, ext);
            if (File.Exists(candidate)) return candidate;
        }
        // With no .ifc or .ifczip file next to the frag, the recorded source path is the frag
        // itself.
        return srcFragPath; // fallback: chính frag path
    }

    public static string GetModelDisplayName(string modelId)
    {
        var dict = ProjectContext.Current?.Manifest.IfcModelDisplayNames;
        return (dict != null && dict.TryGetValue(modelId, out var n) && !string.IsNullOrEmpty(n))
            ? n : modelId;
    }

    public static string? GetModelSourcePath(string modelId)
    {
        var dict = ProjectContext.Current?.Manifest.IfcModelSourcePaths;
        return (dict != null && dict.TryGetValue(modelId, out var p) && !string.IsNullOrWhiteSpace(p))
            ? p : null;
    }

    // ===================================================================
    //  Staging-and-swap cho reload: viết vào cache MỚI, giữ canonical cho đến khi
    //  build thành công. Mục tiêu: nếu reload hidden fail, model cũ vẫn mở được.
    // ===================================================================

    /// <summary>
    /// Copy user's IFC-converted frag/psets vào cache staging: <c>{modelId}.reload-{timestamp}.frag</c>.
    /// Trả về <c>stagedName</c>. KHÔNG đụng frag cache chính mà viewer đang dùng.
    ///
    /// Canonical <c>wexbim/{modelId}.frag</c> và manifest KHÔNG bị động; chỉ commit khi
    /// <see cref="CommitModelReplacementAsync"/> được gọi.
    /// </summary>
    public static async Task<string> StageModelCacheAsync(string modelId, string srcFragPath)
    {
        if (!File.Exists(srcFragPath)) throw new FileNotFoundException("File not found: " + srcFragPath);
        string srcPsets = Path.ChangeExtension(srcFragPath, ".psets.json");

        // Earlier staging files for this model are removed first, so at most one staged frag per
        // model exists in the cache at a time.
        CleanupReloadCacheFiles(modelId);

        string stagedName  = NewReloadCacheFileName(modelId);
        string stagedFrag  = Path.Combine(ViewerAssetsService.GetRuntimeViewerDir(), stagedName);
        string cachePsets  = GetViewerCachePsetsPath(modelId);

        await Task.Run(() =>
        {
            Directory.CreateDirectory(Path.GetDirectoryName(stagedFrag)!);
            File.Copy(srcFragPath, stagedFrag, overwrite: true);
            if (File.Exists(srcPsets))
            {
                // Psets ghi đè cache chính
                File.Copy(srcPsets, cachePsets, overwrite: true);
            }
            else
            {
                // Deleting the cached psets keeps an older psets from being shown against a frag
                // that has none.
                TryDeleteFile(cachePsets);
            }
        });

        return stagedName;
    }

    /// <summary>
    /// Copy canonical frag vào cache staging (psets ghi vào cache chính), không đụng frag cache
    /// đang hiển thị. Trả về staged filename, hoặc null nếu không có canonical hoặc copy lỗi.
    /// </summary>
    public static async Task<string?> StageCanonicalForReloadAsync(string modelId)
    {
        var ctx = ProjectContext.Current;
        if (ctx == null) return null;
        string canonicalFrag  = GetCanonicalFragPath(ctx, modelId);
        if (!File.Exists(canonicalFrag)) return null;
        string canonicalPsets = GetCanonicalPsetsPath(ctx, modelId);

        CleanupReloadCacheFiles(modelId);
        string stagedName = NewReloadCacheFileName(modelId);
        string stagedFrag = Path.Combine(ViewerAssetsService.GetRuntimeViewerDir(), stagedName);
        string cachePsets = GetViewerCachePsetsPath(modelId);

        try
        {
            await Task.Run(() =>
            {
                Directory.CreateDirectory(Path.GetDirectoryName(stagedFrag)!);
                File.Copy(canonicalFrag, stagedFrag, overwrite: true);
                if (File.Exists(canonicalPsets))
                    File.Copy(canonicalPsets, cachePsets, overwrite: true);
                else
                    TryDeleteFile(cachePsets);
            });
            return stagedName;
        }
        catch (Exception ex)
        {
            App.WriteErrorLog("IfcStorageService.StageCanonicalForReloadAsync", ex);
            return null;
        }
    }

    /// <summary>
    /// Sau khi viewer đã load thành công staged cache → copy staged đè lên frag cache chính +
    /// xoá các file staged.
    /// </summary>
    public static void PromoteStagedCache(string modelId, string stagedName)
    {
        string stagedFrag = Path.Combine(ViewerAssetsService.GetRuntimeViewerDir(), stagedName);
        string stableFrag = GetViewerCacheFragPath(modelId);

        // Copy stagedFrag đè lên stableFrag (psets cache chính đã được ghi đè trong bước Stage).
        try
        {
            if (File.Exists(stagedFrag))
                File.Copy(stagedFrag, stableFrag, overwrite: true);
        }
        catch (Exception)
        {
            // If the copy fails part-way, the stable frag may be partly overwritten. Deleting it
            // makes the next open copy it again from canonical.
            TryDeleteFile(stableFrag); // file corrupt → ép rebuild lần sau
        }

        // Runs even when the staged file was missing or the copy failed, so staged files never
        // outlive a promote.
        CleanupReloadCacheFiles(modelId);
    }

    // ===================================================================
    //  Helpers reload staging
    // ===================================================================

    private static string NewReloadCacheFileName(string modelId)
        => $"{modelId}{ReloadCacheMarker}{DateTime.Now:yyyyMMddHHmmssfff}.frag";

    /// <summary>
    /// Xoá mọi file <c>{modelId}.reload-*.frag</c> trong viewer cache.
    /// </summary>
    public static void CleanupReloadCacheFiles(string modelId)
    {
        try
        {
            string cacheDir = ViewerAssetsService.GetRuntimeViewerDir();
            if (!Directory.Exists(cacheDir)) return;
            // The prefix includes the ".reload-" marker, so the main "{modelId}.frag" never
            // matches. But a model id that itself starts with "{modelId}.reload-" would also
            // match.
            string prefix = modelId + ReloadCacheMarker;
            foreach (var path in Directory.EnumerateFiles(cacheDir, "*.frag"))
            {
                if (Path.GetFileName(path).StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    TryDeleteFile(path);
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Restore cache viewer từ canonical cho 1 modelId. Trả về true nếu ok.
    /// </summary>
    public static async Task<bool> RestoreModelCacheFromCanonicalAsync(string modelId)
    {
        var ctx = ProjectContext.Current;
        if (ctx == null) return false;
        string canonicalFrag  = GetCanonicalFragPath(ctx, modelId);
        string canonicalPsets = GetCanonicalPsetsPath(ctx, modelId);
        // The stale cache psets is deleted first, because the shared copy helper only ever adds
        // psets and never removes them.
        if (!File.Exists(canonicalPsets))
            TryDeleteFile(GetViewerCachePsetsPath(modelId));
        return await CopyOneCanonicalToCacheAsync(modelId, canonicalFrag, canonicalPsets);
    }

    /// <summary>
    /// Ghi đè canonical + metadata khi reload thành công.
    /// displayName null/rỗng → giữ giá trị cũ; sourcePath null/rỗng → suy ra từ srcFragPath.
    /// </summary>
    public static async Task CommitModelReplacementAsync(
        string modelId, string srcFragPath, string? displayName, string? sourcePath)
    {
        var ctx = ProjectContext.Current
            ?? throw new InvalidOperationException("No active project context");
        string srcPsets = Path.ChangeExtension(srcFragPath, ".psets.json");
        string canonicalFrag  = GetCanonicalFragPath(ctx, modelId);
        string canonicalPsets = GetCanonicalPsetsPath(ctx, modelId);

        await Task.Run(() =>
        {
            Directory.CreateDirectory(Path.GetDirectoryName(canonicalFrag)!);
            File.Copy(srcFragPath, canonicalFrag, overwrite: true);
            // A replacement without psets removes the old canonical psets, so metadata from the
            // previous model is not kept.
            if (File.Exists(srcPsets)) File.Copy(srcPsets, canonicalPsets, overwrite: true);
            else TryDeleteFile(canonicalPsets);
        });

        ctx.Manifest.IfcModelDisplayNames ??= new Dictionary<string, string>();
        // Block index and model id stay the same on replace; only the display name and source path
        // can change.
        if (!string.IsNullOrEmpty(displayName))
            ctx.Manifest.IfcModelDisplayNames[modelId] = displayName;

        ctx.Manifest.IfcModelSourcePaths ??= new Dictionary<string, string>();
        ctx.Manifest.IfcModelSourcePaths[modelId] = string.IsNullOrEmpty(sourcePath)
            ? InferSourcePath(srcFragPath)
            : sourcePath!;

        ctx.SaveManifest();
        ctx.MarkDirty();
    }

    /// <summary>Gỡ 1 mô hình khỏi project: xoá canonical, manifest, metadata. Giải phóng chỉ số block.</summary>
    public static bool RemoveModel(string modelId)
    {
        var ctx = ProjectContext.Current;
        if (ctx == null || string.IsNullOrEmpty(modelId)) return false;

        EnsureBlockIndices(ctx);
        var m = ctx.Manifest;
        // Lookup here is case-sensitive, while CreateUniqueModelId checks ids ignoring case.
        int idx = m.IfcModelIds.FindIndex(x => string.Equals(x, modelId, StringComparison.Ordinal));
        if (idx < 0) return false;

        // The counter is raised past the removed slot rather than lowered, so the freed slot is
        // not reused while fresh slots 0..20 remain. It is only picked up again by the fallback
        // scan in AllocateBlockIndex.
        if (m.IfcModelBlockIndices.TryGetValue(modelId, out int removedBlockIndex))
            m.IfcNextBlockIndex = Math.Max(m.IfcNextBlockIndex, removedBlockIndex + 1);

        m.IfcModelIds.RemoveAt(idx);
        m.IfcModelBlockIndices.Remove(modelId);
        m.IfcModelDisplayNames?.Remove(modelId);
        m.IfcModelSourcePaths?.Remove(modelId);

        // IfcFileName then follows the first remaining model's display name, or becomes empty when
        // no models are left.
        m.IfcFileName = m.IfcModelIds.Count > 0 ? GetModelDisplayName(m.IfcModelIds[0]) : "";

        // Xoá canonical
        TryDeleteFile(GetCanonicalFragPath(ctx, modelId));
        TryDeleteFile(GetCanonicalPsetsPath(ctx, modelId));

        // Xoá cache viewer
        TryDeleteFile(GetViewerCacheFragPath(modelId));
        TryDeleteFile(GetViewerCachePsetsPath(modelId));
        CleanupReloadCacheFiles(modelId);

        ctx.SaveManifest();
        ctx.MarkDirty();
        return true;
    }

    private static void TryDeleteFile(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch (Exception) { }
    }

    public static void ClearCache()
    {
        try
        {
            string viewerDir = ViewerAssetsService.GetRuntimeViewerDir();
            if (!Directory.Exists(viewerDir)) return;
            // This clears every frag and psets file in the viewer directory, including staged
            // reload files, for all models. It stops at the first file that fails to delete.
            foreach (var f in Directory.GetFiles(viewerDir, "*.frag"))         File.Delete(f);
            foreach (var f in Directory.GetFiles(viewerDir, "*.psets.json"))   File.Delete(f);
        }
        catch (Exception) { }
    }

    public static bool HasIfc()
    {
        var ctx = ProjectContext.Current;
        if (ctx == null) return false;
        // Multi format hoặc legacy single
        if (ctx.Manifest.IfcModelIds is { Count: > 0 }) return true;
        // A project counts as having IFC when a legacy model.frag is present, even before
        // migration has run.
        return File.Exists(Path.Combine(ctx.WexbimFolder, LegacyCanonicalFragFile));
    }
}
