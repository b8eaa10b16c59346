using System;
using System.Collections.Generic;
using System.Linq;
using GalvoFen.Models;
using Microsoft.EntityFrameworkCore;

namespace GalvoFen.Services;

/// <summary>Một ứng viên gộp: dòng gốc (target) + điểm khớp tên (0..1).</summary>
public sealed class MergeTargetCandidate
{
    public ResourceMaster? Target { get; init; }
    public double Score { get; init; }
    /// <summary>
    /// The "keep as is" choice is a candidate with no target and score 0; the lists always put it
    /// first.
    /// </summary>
    public bool IsNone => Target == null;
    public string Display => IsNone
        ? "- Giữ nguyên (không gộp) -"
        : $"{Target!.Id} · {Target.Name}{(string.IsNullOrEmpty(Target.Unit) ? "" : " (" + Target.Unit + ")")}   •   {Score:P0}";

    public string SearchBlob { get; init; } = "";

    public string IdLower { get; init; } = "";
}

/// <summary>Danh mục vừa nhập (AUTO-) cần người review + gợi ý ứng viên gộp.</summary>
public sealed class ImportedResourceInfo
{
    public ResourceMaster Imported { get; init; } = null!;
    public List<MergeTargetCandidate> Candidates { get; init; } = new();
}

/// <summary>
/// Gộp (Merge) danh mục VỪA NHẬP (AUTO-) vào danh mục CÓ SẴN trong phiên hiện tại
/// (<c>active.db</c>).
///
/// Thao tác:
/// — Dồn tên và các tên thay thế của mục nguồn vào AlternateNames của mục tiêu,
/// — Trỏ lại giá của mục nguồn sang mục tiêu,
/// — Đánh dấu mục nguồn: <c>SoftDelete</c>.
/// </summary>
public sealed class ResourceCatalogMerger
{
    private readonly ResourceMasterService _rms;
    private readonly PriceCatalogService _prices;

    public ResourceCatalogMerger(ResourceMasterService rms, PriceCatalogService prices)
    {
        _rms    = rms ?? throw new ArgumentNullException(nameof(rms));
        _prices = prices ?? throw new ArgumentNullException(nameof(prices));
    }

    /// <summary>
    /// Danh mục vừa nhập: có mã tạm AUTO- trong AlternateNames và không mang
    /// mã định mức VL./NC./MTC.
    /// </summary>
    public static bool IsImported(ResourceMaster rm)
    {
        // Both conditions are needed: an AUTO- code marks an import, but a row that also carries a
        // VL./NC./MTC. code belongs to the definition module and is left out.
        if (!rm.AlternateNames.Any(a =>
                a.StartsWith("AUTO-", StringComparison.OrdinalIgnoreCase)))
            return false;     // mã thường (KHÔNG gốc AUTO-) -> không tính "nhập vào"
        if (IsDefinitionResource(rm)) return false;
        return true;
    }

    /// <summary>
    /// Danh mục có AlternateNames mang mã định mức VL./NC./MTC. (chấm hoặc gạch)
    /// -> thuộc module riêng, KHÔNG tính vào danh mục "Nhập vào".
    /// </summary>
    public static bool IsDefinitionResource(ResourceMaster rm)
        => rm.AlternateNames.Any(IsDefinitionCanonical);

    private static bool IsDefinitionCanonical(string a)
    {
        if (string.IsNullOrEmpty(a)) return false;
        // Accepts dash forms too, unlike IsCanonicalCode, so "VL-0001" excludes a row from imports
        // yet still counts as a name when scoring or merging.
        return a.StartsWith("VL.", StringComparison.OrdinalIgnoreCase)   // danh mục vật liệu (VL.xxxx)
        ||     a.StartsWith("VL-", StringComparison.OrdinalIgnoreCase)
        ||     a.StartsWith("NC.", StringComparison.OrdinalIgnoreCase)   // nhân công (NC.xxxx)
        ||     a.StartsWith("NC-", StringComparison.OrdinalIgnoreCase)
        ||     a.StartsWith("MTC.", StringComparison.OrdinalIgnoreCase)  // máy và thiết bị (MTC.xxxx)
        ||     a.StartsWith("MTC-", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Mã chính tắc (VL./NC./MTC./AUTO-): không dùng để chấm điểm tên và
    /// không dồn sang mục tiêu khi gộp.
    /// </summary>
    private static bool IsCanonicalCode(string a)
        => a.StartsWith("VL.", StringComparison.OrdinalIgnoreCase)
        || a.StartsWith("NC.", StringComparison.OrdinalIgnoreCase)
        || a.StartsWith("MTC.", StringComparison.OrdinalIgnoreCase)
        || a.StartsWith("AUTO-", StringComparison.OrdinalIgnoreCase);

    /// <summary>Danh mục vừa nhập chưa gộp vào gốc, kèm N ứng viên gộp tốt nhất.</summary>
    public List<ImportedResourceInfo> ListImportedNeedingReview(int topSuggestions = 8)
        => ListImportedNeedingReview(topSuggestions, skipCandidates: false);

    /// <summary>
    /// <paramref name="skipCandidates"/>: KHÔNG chạy RankTargets (so khớp tên
    /// trên cả danh mục gốc) — mỗi mục chỉ có ứng viên "Giữ nguyên".
    /// </summary>
    public List<ImportedResourceInfo> ListImportedNeedingReview(int topSuggestions, bool skipCandidates)
    {
        _rms.EnsureCacheLoaded();
        // An empty query with no type filter and no limit pulls the whole catalog once for both
        // the import list and the target pools.
        var all = _rms.SearchByName("", null, int.MaxValue).ToList();
        // Nhập-vào = mang mã tạm AUTO- và chưa gộp vào danh mục gốc.
        var imported = all.Where(IsImported)
            .OrderBy(r => r.Name).ToList();

        if (skipCandidates)
            return imported.Select(imp => new ImportedResourceInfo
                { Imported = imp, Candidates = new List<MergeTargetCandidate>
                    { new MergeTargetCandidate() } }).ToList();

        // Pool đích: mọi danh mục không phải nhập-vào, chia theo nhóm.
        var byType = all.Where(r => !IsImported(r))
            .GroupBy(r => r.Type).ToDictionary(g => g.Key, g => g.ToList());

        var result = new List<ImportedResourceInfo>();
        foreach (var imp in imported)
        {
            byType.TryGetValue(imp.Type, out var pool);
            pool ??= new List<ResourceMaster>();
            var candidates = new List<MergeTargetCandidate>
                { new MergeTargetCandidate() };   // ứng viên "Giữ nguyên"
            candidates.AddRange(RankTargets(imp.Name, imp.Unit, pool, topSuggestions));
            result.Add(new ImportedResourceInfo { Imported = imp, Candidates = candidates });
        }
        return result;
    }

    /// <summary>Xếp hạng ứng viên gộp cho một tên trong một pool cùng nhóm.</summary>
    public List<MergeTargetCandidate> RankTargets(string name, string unit, IEnumerable<ResourceMaster> pool, int top = 8)
    {
        // Pool names are normalized per candidate in ScoreWithUnit; only the query name is
        // normalized once here.
        string normName = PriceMatchService.Normalize(name);
        return pool
            .Select(rm => new MergeTargetCandidate
            {
                Target = rm,
                Score  = ScoreWithUnit(normName, unit, rm)
            })
            .Where(c => c.Score > 0)
            .OrderByDescending(c => c.Score)
            .ThenBy(c => c.Target!.Name)
            .Take(top)
            .ToList();
    }

    /// <summary>
    /// Chấm tên (cả AlternateNames, bỏ qua mã chính tắc) + cộng thưởng nếu cùng đơn vị.
    /// </summary>
    private static double ScoreWithUnit(string normName, string unit, ResourceMaster rm)
    {
        double best = PriceMatchService.Similarity(normName, PriceMatchService.Normalize(rm.Name));
        foreach (var alt in rm.AlternateNames)
        {
            if (string.IsNullOrWhiteSpace(alt)) continue;
            if (IsCanonicalCode(alt)) continue;  // bỏ qua mã chính tắc
            double a = PriceMatchService.Similarity(normName, PriceMatchService.Normalize(alt));
            if (a > best) best = a;
        }
        // không cộng thưởng đơn vị nếu Unit rỗng.
        if (!string.IsNullOrWhiteSpace(unit)
            && PriceMatchService.Normalize(unit) == PriceMatchService.Normalize(rm.Unit))
            best = Math.Min(1.0, best + 0.1);
        return best;
    }

    /// <summary>
    /// Gộp một cặp thủ công: <paramref name="sourceVId"/> (mục AUTO- muốn gộp)
    /// vào <paramref name="targetVId"/> (mã gốc). Trả về số dòng
    /// bảng giá bị đánh lại trỏ.
    /// </summary>
    public int Merge(string sourceVId, string targetVId)
    {
        // Merging a row into itself or with a blank id does nothing and reports 0 repointed
        // prices.
        if (string.IsNullOrEmpty(sourceVId) || string.IsNullOrEmpty(targetVId)
            || string.Equals(sourceVId, targetVId, StringComparison.OrdinalIgnoreCase))
            return 0;

        var src = _rms.GetById(sourceVId);
        var dst = _rms.GetById(targetVId);
        if (src == null || dst == null) return 0;

        // Collect the source's own name + all its alternates (minus canonical codes VL./NC./MTC./AUTO-).
        var toTransfer = new List<string>();
        // The source's main name moves across as an alternate, so future name searches for it
        // still reach the target.
        if (!string.IsNullOrWhiteSpace(src.Name)) toTransfer.Add(src.Name.Trim());
        toTransfer.AddRange(src.AlternateNames);
        bool added = false;
        foreach (var alt in toTransfer)
        {
            if (!string.IsNullOrWhiteSpace(alt) && !IsCanonicalCode(alt))
            {
                var v = alt.Trim();
                // Case-insensitive check keeps the target's alternate list free of duplicates
                // differing only in case.
                if (!dst.AlternateNames.Any(x => string.Equals(x, v, StringComparison.OrdinalIgnoreCase)))
                {
                    dst.AlternateNames.Add(v);
                    added = true;
                }
            }
        }
        if (added) _rms.Update(dst);

        // Prices are repointed before the source is soft-deleted, so no price row is left pointing
        // at a deleted resource if deletion succeeds.
        int repointed = _prices.RepointResource(sourceVId, targetVId);
        _rms.SoftDelete(sourceVId);
        _rms.RefreshCache();
        _prices.ClearCache();
        return repointed;
    }
}
