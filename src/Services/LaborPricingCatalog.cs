using System.Text;

using System.Linq;

using Microsoft.EntityFrameworkCore;

using GalvoFen.Models;



namespace GalvoFen.Services;



/// <summary>

/// Bảng đơn giá nhân công THỐNG NHẤT - mỗi bản ghi là MỘT khung giá + MỘT

/// bảng hệ số, quy trình áp dụng làm một; các barem hay lệch lạc khác

/// được quy về đây qua <see cref="LaborGroupMappingEntity"/>.

///

/// Tầng giá nhân công, ưu tiên thấp → cao:

///   §1   Nền TT13/2021 PL IV <- CÁI NÀY (intrinsic, cập nhật theo PL V NĐ10/2020)

///   §1.5 Giá thô TT ĐS <- GalvoFen.Services.RailwayQuotationTable

///   §2   Giá ưu tiên theo Tỉnh/Phường <- PriceEntry / PriceCatalogService

/// </summary>

public class LaborPricingCatalog

{

	public const string DefaultRegulation = "TT13/2021";

    public static GalvoFen.Services.LaborPricingCatalog Instance { get; set; }



    /// <summary>Option ứng với level; không có thì lấy "Trung bình".</summary>

    public static LevelOption GetLevelOption(LaborPriceLevel level)

        => LevelOptions.FirstOrDefault(o => o.Level == level) ?? LevelOptions[1];



    private readonly MasterDbContext _db;

    private Dictionary<string, LaborPriceGroupEntity> ?_groups;

    private Dictionary<string, LaborCoefProfileEntity> ?_profiles;

    private Dictionary<string, LaborGroupMappingEntity> ?_mappings;



    public LaborPricingCatalog(MasterDbContext db)

        => _db = db ?? throw new ArgumentNullException(nameof(db));



    public int Count() => _db.LaborPriceGroups.Count();



    // ── Tra cứu ────────────────────────────────────────────────────────────

    public void InvalidateCache()

    {

        _groups = null;

        _profiles = null;

        _mappings = null;

    }



    private void EnsureCache()
    {
        if (_groups != null) return;
        // The three dictionaries are filled together and only _groups is tested, so
        // InvalidateCache must always clear all three at once. ToDictionary throws on a duplicate
        // Id, which ReplaceRegulation avoids by building every Id as "reg|code".
        _groups   = _db.LaborPriceGroups.AsNoTracking().ToList().ToDictionary(e => e.Id, e => e);
        _profiles = _db.LaborCoefProfiles.AsNoTracking().ToList().ToDictionary(e => e.Id, e => e);
        _mappings = _db.LaborGroupMappings.AsNoTracking().ToList().ToDictionary(e => e.Id, e => e);
    }



	/// <summary>
	/// Composite key "reg|code", for example K("TT13/2021", "II") gives "TT13/2021|II". It must
	/// match the Id format written in ReplaceRegulation, or lookups miss.
	/// </summary>
	private static string K(string reg, string code) => reg + "|" + code;



	// ── Tra cứu ánh xạ / khung giá / thang hệ số ──────────────────────────



	/// <summary>Ánh xạ theo mã mã nhóm của quy trình ND; null nếu không có.</summary>

	public LaborGroupMappingEntity? GetMapping(string groupKey, string reg = DefaultRegulation)

	{

		EnsureCache();

		return _mappings!.GetValueOrDefault(K(reg, groupKey));

	}



	/// <summary>Nhóm mặc định của một quy trình (mask toàn 0).</summary>

	public LaborGroupMappingEntity? GetDefaultMapping(string reg = DefaultRegulation)

	{

		EnsureCache();

		// When several mappings are flagged IsDefault for the same regulation, the first one in
		// dictionary order wins.
		return _mappings!.Values.FirstOrDefault(m => m.RegulationCode == reg && m.IsDefault);

	}



	public LaborPriceGroupEntity? GetPriceGroup(string priceGroupCode, string reg = DefaultRegulation)

	{

		EnsureCache();

		return _groups!.GetValueOrDefault(K(reg, priceGroupCode));

	}



	public LaborCoefProfileEntity? GetProfile(string profileCode, string reg = DefaultRegulation)

	{

		EnsureCache();

		return _profiles!.GetValueOrDefault(K(reg, profileCode));

	}



	/// <summary>Để UI hiển thị bảng ánh xạ (hỗ trợ tra cứu / tuỳ biến).</summary>

	public IReadOnlyList<LaborGroupMappingEntity> AllMappings(string reg = DefaultRegulation)

	{

		EnsureCache();

		return _mappings!.Values.Where(m => m.RegulationCode == reg)

			.OrderBy(m => m.GroupKey).ToList();

	}



	// ── Tra đơn giá NC nền cho một (nhóm, bậc, vùng, level) ────────────────



	/// <summary>

	/// Kết quả tính thợ theo grade - trái tim của tầng "Giá ND nền".

	///

	/// Công thức:

	///     D_dg  = G_bậc  × (C_cụ_thể / C_bq)

	/// Trong đó:

	///     G_bậc = giá nhân công CỦA NHÓM ở bậc BÌNH QUÂN (PL IV)

	///             lấy theo min/avg/max theo `level`

	///     C_cụ_thể = hệ số của bậc người dùng nhập ("3.5/7", "2/4"...)

	///     C_bq     = hệ số bậc bình quân của nhóm (PL V)

	/// </summary>

	public DayRateResult ComputeDayRate(string groupKey, string gradeText, string region,

		LaborPriceLevel level = LaborPriceLevel.Avg, string reg = DefaultRegulation)

	{

		EnsureCache();

		// An empty region is treated as "II". Other region strings are looked up as given, and a
		// region absent from the price band fails below.
		if (string.IsNullOrWhiteSpace(region)) region = "II";



		// An unknown groupKey silently falls back to the regulation's default mapping. Only a
		// missing default gives the "thiếu ánh xạ" failure.
		var mapping = GetMapping(groupKey, reg) ?? GetDefaultMapping(reg);

		if (mapping is null) return new() { Ok = false, Reason = $"thiếu ánh xạ nhóm '{groupKey}'" };



		var pg = GetPriceGroup(mapping.PriceGroupCode, reg);

		if (pg is null) return new() { Ok = false, Reason = $"thiếu khung giá '{mapping.PriceGroupCode}'" };



		var prof = GetProfile(mapping.CoefProfileCode, reg);

		if (prof is null) return new() { Ok = false, Reason = $"thiếu thang hệ số '{mapping.CoefProfileCode}'" };



		var ranges = pg.ParseRanges();

		if (!ranges.TryGetValue(region, out var rr))

			return new() { Ok = false, Reason = $"khung giá thiếu vùng '{region}'" };



		var groupRate = rr.Pick(level);



		var scale = prof.ParseScale();

		double coef = LaborGradeMath.ParseGrade(gradeText);

		// A grade that parses to 0 or less (such as "") uses the average coefficient, so the day
		// rate equals the group rate. The preview relies on this for the special groups.
		double coefValue = coef > 0 ? LaborGradeMath.Interp(scale, coef) : prof.AvgCoef;



		// If the average coefficient is 0 the ratio is skipped, which avoids division by zero.
		// Example: group rate 300,000, coefficient 2.0, average 2.5 gives 300,000 × 2.0 / 2.5 =
		// 240,000.
		double dayRate = prof.AvgCoef > 0 ? groupRate * coefValue / prof.AvgCoef : groupRate;



		return new DayRateResult {

			Ok = true,

			DayRate = dayRate,

			GroupRate = groupRate,

			Coef = coefValue,

			AvgCoef = prof.AvgCoef,

			PriceGroupCode = pg.Code,

			CoefProfileCode = prof.Code,

		};

	}



	/// <summary>Option chips mức độ → level.</summary>

	public static readonly IReadOnlyList<LevelOption> LevelOptions = new[]

	{

		new LevelOption { Level = LaborPriceLevel.Min,  Name = "Nhỏ nhất" },

		new LevelOption { Level = LaborPriceLevel.Avg,  Name = "Trung bình" },

		new LevelOption { Level = LaborPriceLevel.Max,  Name = "Lớn nhất" },

    };



    public sealed class LevelOption

    {

        public LaborPriceLevel Level { get; init; }

        public string Name { get; init; } = "";

        public override string ToString() => Name;

    }



    public sealed class DayRateResult

    {

        public bool Ok { get; init; }

        public double DayRate { get; init; }

        public double GroupRate { get; init; }

        public double Coef { get; init; }

        public double AvgCoef { get; init; }

        public string PriceGroupCode { get; init; } = "";

        public string CoefProfileCode { get; init; } = "";

        public string Reason { get; init; } = "";

        public override string ToString()

            => Ok

                ? $"{DayRate:N0} đ/công = {GroupRate:N0} × {Coef}/{AvgCoef}"

                : $"(không tính được: {Reason})";

    }



    /// <summary>

    /// Mức giá ND MẶC ĐỊNH cho catalog nền (PubPriceCatalog) sử dụng -

    /// QUYẾT ĐỊNH reusable: chọn Trung bình / Nhỏ nhất / Lớn nhất.

    ///

    /// Cả 2 nơi gọi (ApplyLaborDefaults + GetEffectivePricesTable) đều

    /// đọc từ giá trị này → đảm bảo CHUNG MỨC ĐỘ giữa "Áp Quan... vào DB"

    /// và hiển thị bảng tạm.

    ///

    /// ⚠ Thay đổi giá trị này trong runtime → GetEffectivePricesTable

    ///   sẽ tính lại bảng ngay lần sau; ApplyLaborDefaults cần chạy

    ///   lại để cập nhật giá trong DB.

    /// </summary>

    public static LaborPriceLevel DefaultLevel { get; set; } = LaborPriceLevel.Avg;



    public PriceEntry? BuildLaborNominalEntry(string resourceId, string gradeText, string region,

        LaborPriceLevel level, DateTime date, string groupKey = "", string reg = DefaultRegulation)

    {

        // ComputeDayRate also maps an empty region to "II", so the null fallback here only keeps
        // SourceDocument consistent with that default.
        var r = ComputeDayRate(groupKey, gradeText, region ?? "II", level, reg);

        // A zero or negative rate is dropped rather than stored as a zero-priced entry.
        if (!r.Ok || r.DayRate <= 0) return null;



        string code = resourceId;



        string lvlName = level switch

        {

            LaborPriceLevel.Min => "nhỏ nhất",

            LaborPriceLevel.Max => "lớn nhất",

            _ => "trung bình",

        };



        // Ex-VAT and inc-VAT are set to the same rounded value. The fixed EffectiveFrom, empty
        // province and null region make this the base-layer entry that province and ward prices
        // override.
        return new PriceEntry

        {

            Id = 0,

            Type = ResourceType.Labor,

            ResourceId = code,

            ResourceName = "",

            Unit = "công",

            ProvinceCode = "",

            WardCode = null,

            Region = null,

            LaborGrade = gradeText,

            EffectiveFrom = new DateTime(2000, 1, 1),

            EffectiveTo = null,

            UnitPriceExVat = Math.Round(r.DayRate, 0),

            UnitPriceIncVat = Math.Round(r.DayRate, 0),

            Currency = "VND",

            SourceDocument = $"TT13/2021 PL IV (Vùng {region ?? "II"}, mức {lvlName})",

            PublishedDate = new DateTime(2021, 10, 15),

        };

    }



    // ── Helpers cho UI PriceHub ────────────────────────────────────────────



    /// <summary>Bảng đơn giá hiện thực cho preview UI.</summary>

    public string BuildPreviewText(string region, LaborPriceLevel level)

    {

        EnsureCache();

        if (string.IsNullOrWhiteSpace(region)) region = "II";



        string lvlName = level switch { LaborPriceLevel.Min => "Nhỏ nhất", LaborPriceLevel.Max => "Lớn nhất", _ => "Trung bình" };

        var sb = new StringBuilder();

        sb.AppendLine("ĐƠN GIÁ NHÂN CÔNG NỀN - TT13/2021 (Phụ lục IV)");

        sb.AppendLine($"Vùng {region} · mức {lvlName}   (đồng/ngày công)");

        sb.AppendLine(new string('─', 46));



        // Nhân công xây dựng: 7 bậc x 4 nhóm

        var r0 = ComputeDayRate("II", "3,5/7", region, level, DefaultRegulation);

        if (r0.Ok)

        {

            sb.AppendLine($"• Nhân công xây dựng (Nhóm I-IV) - khung {r0.GroupRate:N0}");

            for (int g = 1; g <= 7; g++)

            {

                var rg = ComputeDayRate("II", $"{g}/7", region, level, DefaultRegulation);

                sb.Append($"    Bậc {g}/7: {rg.DayRate,10:N0}");

                // Breaks the line after every second grade, and after grade 7, so grades print two
                // per row.
                if (g % 2 == 0 || g == 7) sb.AppendLine();

            }

            sb.Append("    Lái xe:");

            for (int g = 1; g <= 4; g++)

            {

                var rg = ComputeDayRate("IV-LX", $"{g}/4", region, level, DefaultRegulation);

                sb.Append($"  {g}/4: {rg.DayRate:N0}");

            }

            sb.AppendLine();

        }

        sb.AppendLine(new string('─', 46));



        // Các nhóm đặc thù

        foreach (var (groupKey, label) in new[] { ("TAU-TT", "Vận hành tàu, thuyền"), ("LAN", "Thợ lặn"), ("KS", "Kỹ sư khảo sát, thí nghiệm"), ("NN", "Nghệ nhân") })

        {

            // Passing an empty grade makes DayRate equal GroupRate, which is why the band rate is
            // printed as the average grade.
            var r = ComputeDayRate(groupKey, "", region, level, DefaultRegulation);

            if (r.Ok) sb.AppendLine($"• {label}: {r.GroupRate:N0} (bậc bình quân)");

        }



        sb.AppendLine(new string('─', 46));

        sb.AppendLine("Ghi chú: đây là GIÁ NỀN (tầng thấp nhất). Nếu Sở XD");

        sb.AppendLine("công bố đơn giá NC theo Tỉnh/Phường thì giá đó ưu tiên.");

        return sb.ToString();

    }



    // ── Quản lý bảng ánh xạ (công cụ bảo trì / migration) ──────────────────



    /// <summary>Xoá hết barem 1 quy định rồi nạp lại (import).</summary>

    public int ReplaceRegulation(string reg, IEnumerable<LaborPriceGroupEntity> groups,

        IEnumerable<LaborCoefProfileEntity> profiles, IEnumerable<LaborGroupMappingEntity> mappings)

    {

        // The old rows are deleted and saved before any insert, because the new rows reuse the
        // same "reg|code" Ids and would clash with tracked deletes. Both saves run inside one
        // transaction, so a failure on the second leaves the old rows in place.
        using var tx = _db.Database.CurrentTransaction == null ? _db.Database.BeginTransaction() : null;
        _db.LaborPriceGroups.RemoveRange(_db.LaborPriceGroups.Where(e => e.RegulationCode == reg));

        _db.LaborCoefProfiles.RemoveRange(_db.LaborCoefProfiles.Where(e => e.RegulationCode == reg));

        _db.LaborGroupMappings.RemoveRange(_db.LaborGroupMappings.Where(e => e.RegulationCode == reg));

        _db.SaveChanges();



        int n = 0;

        foreach (var g in groups)

        {

            g.RegulationCode = reg;

            g.Id = K(reg, g.Code);

            _db.LaborPriceGroups.Add(g);

            // The returned count covers price groups only. Profiles and mappings are not counted.
            n++;

        }

        foreach (var p in profiles)

        {

            p.RegulationCode = reg;

            p.Id = K(reg, p.Code);

            _db.LaborCoefProfiles.Add(p);

        }

        foreach (var m in mappings)

        {

            m.RegulationCode = reg;

            m.Id = K(reg, m.GroupKey);

            _db.LaborGroupMappings.Add(m);

        }

        _db.SaveChanges();

        tx?.Commit();

        // Clears the cache after saving so later lookups reload the replaced tables.
        InvalidateCache();

        return n;

    }



    /// <summary>Mọi barem đang có trong catalog (tối thiểu một cái: TT13/2021).</summary>

    public IReadOnlyList<string> DistinctRegulations()

    {

        // Codes are taken only from the mappings table, so a regulation that has groups but no
        // mappings is not listed.
        var all = (AllRegulationCodes()

            .Where(r => !string.IsNullOrWhiteSpace(r))

            .Distinct(StringComparer.OrdinalIgnoreCase)

            .OrderBy(r => r, StringComparer.OrdinalIgnoreCase)).ToList();

        // An empty catalog still reports the default regulation, so callers always get at least
        // one entry.
        return all.Count == 0 ? new List<string> { DefaultRegulation } : all;

    }



    private IEnumerable<string> AllRegulationCodes()

        => _db.LaborGroupMappings.Select(m => m.RegulationCode).ToList();

}
