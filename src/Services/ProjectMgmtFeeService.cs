using System;
using System.Collections.Generic;
using System.Linq;
using GalvoFen.Models;
using GalvoFen.Services.Estimates;

namespace GalvoFen.Services;

/// <summary>
/// Facade cho việc tính chi phí QLDA từ BD khái toán.
/// </summary>
public class ProjectMgmtFeeService
{
    private readonly MasterDbContext _db;

    public ProjectMgmtFeeService(MasterDbContext db) => _db = db ?? throw new ArgumentNullException(nameof(db));

    /// <summary>Danh sách quy định — sắp theo SortOrder tăng dần.</summary>
    public List<ProjectMgmtRegulation> GetRegulations(bool includeInactive = true, bool activeOnly = false)
    {
        var q = _db.ProjectMgmtRegulations.AsQueryable();
        if (!includeInactive || activeOnly) q = q.Where(r => r.IsActive);
        return q.OrderBy(r => r.SortOrder).ToList();
    }

    /// <summary>Quy định mới nhất (SortOrder cao nhất) dùng làm mặc định UI.</summary>
    public ProjectMgmtRegulation? GetLatestRegulation()
    {
        return _db.ProjectMgmtRegulations
            .Where(r => r.IsActive)
            .OrderByDescending(r => r.SortOrder)
            .FirstOrDefault();
    }

    /// <summary>Lấy rate tables của một quy định.</summary>
    public List<ProjectMgmtRateTable> GetRateTables(string regulationCode)
    {
        return _db.ProjectMgmtRateTables.Where(t => t.RegulationCode == regulationCode).ToList();
    }

    /// <summary>Lấy một rate table cụ thể.</summary>
    public ProjectMgmtRateTable? GetRateTable(string regulationCode, string workTypeKey)
    {
        return _db.ProjectMgmtRateTables
            .FirstOrDefault(t => t.RegulationCode == regulationCode && t.WorkTypeKey == workTypeKey);
    }

    /// <summary>Upsert một quy định.</summary>
    public void UpsertRegulation(ProjectMgmtRegulation reg)
    {
        // A null reg or a blank Code is ignored silently; nothing is written and no error is
        // raised.
        if (reg == null || string.IsNullOrWhiteSpace(reg.Code)) return;

        var existing = _db.ProjectMgmtRegulations.FirstOrDefault(r => r.Code == reg.Code);
        if (existing == null)
        {
            _db.ProjectMgmtRegulations.Add(reg);
        }
        else
        {
            // On update only these five fields are copied; Code stays the match key and any other
            // property on reg is left as stored.
            existing.DisplayName = reg.DisplayName;
            existing.EffectiveDate = reg.EffectiveDate;
            existing.SortOrder = reg.SortOrder;
            existing.IsActive = reg.IsActive;
            existing.Notes = reg.Notes;
        }
        _db.SaveChanges();
    }

    /// <summary>Upsert một rate table.</summary>
    public void UpsertRateTable(ProjectMgmtRateTable table)
    {
        // Only RegulationCode is checked for blank; WorkTypeKey may be null or empty and still
        // forms part of the match key.
        if (table == null || string.IsNullOrWhiteSpace(table.RegulationCode)) return;

        var existing = _db.ProjectMgmtRateTables
            .FirstOrDefault(t => t.RegulationCode == table.RegulationCode && t.WorkTypeKey == table.WorkTypeKey);
        if (existing == null)
        {
            _db.ProjectMgmtRateTables.Add(table);
        }
        else
        {
            // RegulationCode and WorkTypeKey are the identity, so only the payload fields are
            // overwritten.
            existing.InterpolationMode = table.InterpolationMode;
            existing.BracketsJson = table.BracketsJson;
            existing.SourceDocument = table.SourceDocument;
        }
        _db.SaveChanges();
    }

    /// <summary>Xóa một rate table.</summary>
    public void DeleteRateTable(string regulationCode, string workTypeKey)
    {
        var existing = _db.ProjectMgmtRateTables
            .FirstOrDefault(t => t.RegulationCode == regulationCode && t.WorkTypeKey == workTypeKey);
        if (existing != null)
        {
            _db.ProjectMgmtRateTables.Remove(existing);
            _db.SaveChanges();
        }
    }

    /// <summary>
    /// Load tất cả rate tables từ DB vào EstimateService.
    /// </summary>
    public int LoadIntoEngine(EstimateService engine)
    {
        if (engine == null) return 0;

        // Every table is loaded regardless of whether its regulation is active.
        var allTables = _db.ProjectMgmtRateTables.ToList();
        int loaded = 0;

        foreach (var table in allTables)
        {
            var brackets = table.GetBrackets();
            // A table with no brackets is skipped and not counted in the return value.
            if (brackets.Count == 0) continue;

            // An unknown, null or mis-cased mode string falls back to Linear rather than failing
            // the load.
            var mode = ParseMode(table.InterpolationMode);
            BracketLookup lookup;
            try
            {
                // The lookup name has the form "QLDA/{RegulationCode}/{WorkTypeKey}", e.g.
                // "QLDA/TT12-2021/xyz".
                lookup = new BracketLookup(
                    $"QLDA/{table.RegulationCode}/{table.WorkTypeKey}",
                    brackets.Select(b => (b.Threshold, b.Rate)),
                    mode
                )
                {
                    SourceDocument = table.SourceDocument
                };
            }
            catch
            {
                // Any exception from the constructor drops only this table, so one bad bracket set
                // cannot stop the rest from loading.
                continue; // Bỏ qua table có bracket không hợp lệ
            }

            engine.RegisterProjectMgmtTableFor(table.RegulationCode, table.WorkTypeKey, lookup);
            loaded++;
        }

        // The count covers only tables actually registered, so it can be lower than the number of
        // rows.
        return loaded;
    }

    private static InterpolationMode ParseMode(string? raw)
        => Enum.TryParse<InterpolationMode>(raw, ignoreCase: true, out var m) ? m : InterpolationMode.Linear;

    /// <summary>
    /// Seed dữ liệu mặc định cho TT 12/2021 nếu bảng còn trống.
    /// CHƯA có bảng tỉ lệ % — chỉ seed quy định.
    /// Người dùng phải nhập bảng tra qua UI ma trận.
    /// </summary>
    public void SeedIfEmpty()
    {
        // The guard is any regulation row at all, so the seed runs only on a fresh table and never
        // overwrites edits.
        if (_db.ProjectMgmtRegulations.Any()) return;

        // Seed quy định TT 12 — có effective date, khung.
        // Bảng tra (rate table) CHƯA nhập vì giá trị % cần lấy chính xác
        // từ văn bản gốc. Không nên hardcode giá trị sai.
        _db.ProjectMgmtRegulations.Add(new ProjectMgmtRegulation
        {
            Code = "TT12-2021",
            DisplayName = "TT 12/2021/TT-BXD",
            EffectiveDate = new DateTime(2021, 9, 15),
            SortOrder = 0,
            IsActive = true,
            Notes = "Khung mặc định - tỉ lệ % QLDA CHƯA nhập, cần nhập từ phụ lục văn bản gốc qua UI ma trận."
        });
        _db.SaveChanges();
    }
}
