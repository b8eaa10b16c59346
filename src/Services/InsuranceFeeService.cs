using System;
using System.Collections.Generic;
using System.Linq;
using GalvoFen.Models;

namespace GalvoFen.Services;

/// <summary>
/// Construction insurance premium (NĐ 67/2023 Phụ lục III): insured value × ‰ rate of the work
/// class, in the table of the installation share. Rates live in master.db InsuranceConstructionRates.
/// </summary>
public class InsuranceFeeService
{
    /// <summary>From NĐ 67/2023: works of at least 1,000 billion đồng may agree a premium, not below 75 % of the table's.</summary>
    public const double LargeProjectFloor = 0.75;

    public sealed class FeeResult
    {
        public double Premium { get; init; }
        public double RatePerMille { get; init; }
        public string Note { get; init; } = "";
    }

    private readonly MasterDbContext _db;
    public InsuranceFeeService(MasterDbContext db) => _db = db ?? throw new ArgumentNullException(nameof(db));

    public List<InsuranceConstructionRate> GetRates(string regulationCode, InstallationShare share)
    {
        int s = (int)share;
        return _db.InsuranceConstructionRates
            .Where(r => r.RegulationCode == regulationCode && r.InstallationShareValue == s)
            .OrderBy(r => r.SortOrder).ToList();
    }

    public void UpsertRate(InsuranceConstructionRate rate)
    {
        if (rate == null) return;
        var existing = rate.Id > 0 ? _db.InsuranceConstructionRates.FirstOrDefault(r => r.Id == rate.Id)
            : _db.InsuranceConstructionRates.FirstOrDefault(r => r.RegulationCode == rate.RegulationCode &&
                r.InstallationShareValue == rate.InstallationShareValue && r.ClassCode == rate.ClassCode);
        if (existing == null) _db.InsuranceConstructionRates.Add(rate);
        else if (!ReferenceEquals(existing, rate))
        {
            existing.RatePerMille = rate.RatePerMille; existing.WorkTypeName = rate.WorkTypeName;
            existing.GroupName = rate.GroupName; existing.DeductibleType = rate.DeductibleType; existing.Notes = rate.Notes;
        }
        _db.SaveChanges();
    }

    /// <summary>Loads the built-in table (<see cref="InsuranceConstructionRegistry"/>) when the regulation has no rows.</summary>
    public void SeedIfEmpty()
    {
        var code = InsuranceConstructionRegistry.RegulationCode;
        if (_db.InsuranceConstructionRates.Any(r => r.RegulationCode == code)) return;
        int order = 0;
        foreach (var row in InsuranceConstructionRegistry.Below50Rows)
            _db.InsuranceConstructionRates.Add(new InsuranceConstructionRate
            {
                RegulationCode = code, InstallationShareValue = (int)InstallationShare.Below50, ClassCode = row.ClassCode,
                GroupName = row.Group, WorkTypeName = row.Name, RatePerMille = row.RatePerMille,
                DeductibleType = row.Deductible, Notes = row.Notes, SortOrder = order++
            });
        _db.SaveChanges();
    }

    /// <summary>Premium at the rate of the selected class in the table of the effective share.</summary>
    public FeeResult ComputeFee(InsuranceConstructionConfig cfg, string authority)
    {
        var row = FindRow(cfg, authority);
        if (row == null)
            return new FeeResult { Note = string.IsNullOrEmpty(cfg?.SelectedClassCode)
                ? "Chưa chọn loại công trình." : $"Không có tỷ lệ cho loại {cfg.SelectedClassCode} ({authority})." };
        return ComputeFeeFromRate(cfg, row.RatePerMille, $"{row.ClassCode} · {row.WorkTypeName} · {row.RatePerMille:N3}‰");
    }

    /// <summary>
    /// Premium = insured value × rate ‰. For a large project the premium is held at no less than
    /// 75 % of the table rate of the selected class.
    /// </summary>
    public FeeResult ComputeFeeFromRate(InsuranceConstructionConfig cfg, double ratePerMille, string label)
    {
        if (cfg == null || cfg.InsuredValue <= 0 || ratePerMille <= 0)
            return new FeeResult { RatePerMille = Math.Max(0, ratePerMille), Note = "Chưa có giá trị bảo hiểm hoặc tỷ lệ." };
        double rate = ratePerMille;
        string note = label;
        if (cfg.IsLargeProject && FindRow(cfg, InsuranceConstructionRegistry.RegulationCode) is { } table
            && rate < table.RatePerMille * LargeProjectFloor)
        {
            rate = table.RatePerMille * LargeProjectFloor;
            note += $" · ≥1.000 tỷ: nâng lên sàn 75% ({rate:N3}‰)";
        }
        return new FeeResult { RatePerMille = rate, Premium = cfg.InsuredValue * rate / 1000.0, Note = note };
    }

    private InsuranceConstructionRate? FindRow(InsuranceConstructionConfig cfg, string regulationCode)
    {
        if (cfg == null || string.IsNullOrEmpty(cfg.SelectedClassCode)) return null;
        int s = (int)cfg.EffectiveShare;
        return _db.InsuranceConstructionRates.FirstOrDefault(r => r.RegulationCode == regulationCode &&
            r.InstallationShareValue == s && r.ClassCode == cfg.SelectedClassCode);
    }
}
