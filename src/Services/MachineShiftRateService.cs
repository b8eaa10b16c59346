using GalvoFen.Models;

namespace GalvoFen.Services;

/// <summary>
/// Tính giá ca máy THEO VẾT (bóc ra tổng hiện vật chi phí của từng ca máy), tổng
/// hợp cho số hiệu công việc - không lấy sẵn đơn giá ca máy.
///
/// Công thức (kết quả làm tròn đến Đồng):
///   C_CM = (G-G_th) × D_kh × F_ặn/(N_ca × 100) + G × D_sc × F_ặn/(N_ca × 100) + ΣC_nl + ΣC_nc + (G × P_k)/(N_ca × 100)
/// với ΣC_nl = Σ Q_i × P_i × K_pi, ΣC_nc = Σ n_j × H_j (H_j = D_ca).
/// </summary>
public class MachineShiftRateService
{
	public sealed class ShiftRateResult
	{
		public bool   Ok          { get; init; }
		public string Reason      { get; init; } = "";
		public string Code        { get; init; } = "";
		public string FullName    { get; init; } = "";
		public string Regulation  { get; init; } = "";
		public DateTime PublishedDate { get; init; }

		public double G           { get; init; }
		public double Gth         { get; init; }
		public int    Nca         { get; init; }

		public double Ckh         { get; init; }   // Khấu hao
		public double Csc         { get; init; }   // Sửa chữa
		public double Cnl         { get; init; }   // Nhiên liệu (chưa nhân F_ặn)
		public double Cnc         { get; init; }   // Nhân công (chưa nhân F_ặn)
		public double Ccpk        { get; init; }   // Chi phí khác (chưa nhân F_ặn)
		public double Ccm         { get; init; }   // Tổng = Chi phí trực tiếp
		/// <summary>
		/// Matches step 6 of Compute: half of depreciation plus half of labour, plus the other
		/// costs.
		/// </summary>
		public double WaitingRate { get; init; }   // Ca chờ = 50%×(Khấu hao + Nhân công) + Chi phí khác

		public IReadOnlyList<FuelLine>      Fuels      { get; init; } = Array.Empty<FuelLine>();
		public IReadOnlyList<OperatorLine>  Operators  { get; init; } = Array.Empty<OperatorLine>();
		public IReadOnlyList<string>        Warnings   { get; init; } = Array.Empty<string>();

		public override string ToString()
			=> Ok ? $"{Code}: C_CM = {Ccm:N0} đ/ca"
			: $"{Code}: (không tính được: {Reason})";
	}

	public sealed class FuelLine
	{
		public string Type      { get; init; } = "";
		public double Qty       { get; init; }   // lít/ca
		public double UnitPrice { get; init; }   // đồng/lít
		public double Kp        { get; init; }
		public double Cost      { get; init; }
	}

	public sealed class OperatorLine
	{
		public int    Count    { get; init; }
		public string Grade    { get; init; } = "";
		public string GroupKey { get; init; } = "";
		public double DayRate  { get; init; }
		public double Cost     { get; init; }
	}

	/// <summary>Tham số đầu vào cho một lần tính giá ca máy.</summary>
	public struct MachineRateInput
	{
		public string Region         { get; set; }
		public LaborPriceLevel Level { get; set; }

		/// <summary>Thi công trên nước mặn/lợ → F_ặn = 1,05 (Mục II.2.7).</summary>
		public bool Saltwater { get; set; }

		/// <summary>
		/// Đơn giá trước thuế của một MachineFuel BẤT KỲ, trả về 0 nếu chưa có.
		/// Nguồn: PriceCatalog theo VLK, đi Type → mã V trong Mục I (xem FuelVCodes).
		/// </summary>
		public Func<MachineFuel, double> FuelUnitPrice { get; set; }
	}

	// ── Hằng số ────────────────────────────────────────────────────────────
	public const string DefaultRegulation = "TT13/2021";
	private const double GthThreshold = 3e7;   // ngưỡng nguyên giá áp dụng G_th (G ≥ 3e7 đồng)
	private const double GthRate      = 0.10;  // G_th = 10%×G
	private const double SaltwaterFactor = 1.05;

	/// <summary>
	/// K_p - Hệ số theo loại nhiên liệu. Hằng số pháp lý - KHÔNG lưu
	/// CSDL, sửa tay chỉ khi nghị định thay đổi. Khoá là giá trị MachineFuel.Type.
	/// </summary>
	public static readonly IReadOnlyDictionary<string, double> FuelKP = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase)
	{
		["diesel"]   = 1.03,
		["petrol"]   = 1.02,
		["electric"] = 1.05,
		["other"]    = 1.00,
	};

	/// <summary>
	/// Mã VLK nền trong CSDL PriceCatalog cho từng loại nhiên liệu (để Lab/UI
	/// dò giá N_i theo đúng loại đang nhập trong ca máy).
	/// </summary>
	public static readonly IReadOnlyDictionary<string, string[]> FuelVCodes = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
	{
		["diesel"]   = new[] { "V93020", "V93021" },
		["petrol"]   = new[] { "V93130" },
		["electric"] = new[] { "V93150" },
		["other"]    = Array.Empty<string>(),          // tự nhập giá sau
	};

	/// <summary>
	/// Nhóm nhân công mặc định cho lái/thợ vận hành máy chưa ghi tên nhóm.
	/// Không có trong catalog → báo lỗi trong cảnh báo, không tự bịa giá.
	/// </summary>
	public const string OperatorDefaultGroup = "IV-VH";

	// ── Instance & catalog ─────────────────────────────────────────────────
	private readonly MachineShiftSpecCatalog _specs;
	private readonly LaborPricingCatalog     _labor;

	public static MachineShiftRateService Instance { get; set; }

	public MachineShiftRateService(MachineShiftSpecCatalog specs, LaborPricingCatalog labor = null)
	{
		_specs = specs ?? throw new ArgumentNullException(nameof(specs));
		_labor = labor;
	}

	/// <summary>
	/// Falls back to the static instance when none was injected. It can still be null, and Compute
	/// then adds a warning for each operator instead of throwing.
	/// </summary>
	private LaborPricingCatalog Labor => _labor ?? LaborPricingCatalog.Instance;

	/// <summary>
	/// Tính giá một ca máy THEO VẾT từ bản ghi thông số ca máy của quy định
	/// <paramref name="reg"/> (hoặc bản nền nếu quy định đó không có mã máy).
	/// </summary>
	public MachineShiftRateService.ShiftRateResult Compute(
		string machineCode, MachineRateInput input, string reg = DefaultRegulation)
	{
		var spec = _specs.GetEffective(machineCode, reg);
		if (spec is null)
			return new() { Ok = false, Code = machineCode, Regulation = reg, Reason = "không có trong Mục V" };

		// Guards every later division by N. A spec with N_ca 0 or less is rejected outright.
		if (spec.Nca <= 0)
			return new() { Ok = false, Code = machineCode, Regulation = reg, Reason = "N_CA = 0" };

		// Bảng barem theo từng năm (TT13 là nền; các quyết định công bố hàng năm
		// chỉ bổ sung các mã máy chưa có trong Thông tư đầu) thì cho phếp dùng bản gần
		// nhất sẵn có, với nguồn hiển thị rõ ràng trong cảnh báo thay vì chặn.
		var warnings = new List<string>();
		// The spec came from a different regulation than the one requested. The result is still
		// returned, and Regulation reports the regulation actually used.
		if (!string.Equals(spec.RegulationCode, reg, StringComparison.OrdinalIgnoreCase))
			warnings.Add($"mã '{machineCode}' không có trong {reg} - dùng bản {spec.RegulationCode} " +
						 $"(thông tư nền mà {reg} bổ sung vào)");

				// Depreciation, repair and other costs all divide a percentage of G by N. Example:
				// G = 500,000,000, D_kh = 12, N = 250 gives Gth = 50,000,000 and (450,000,000 × 12
				// / 100) / 250 × 1.0 = 216,000 per shift.
				double G = spec.G;
		int    N = spec.Nca;

		// 1. G_th chỉ áp dụng khi G ≥ GthThreshold; dưới ngưỡng G_th = 0
		double Gth = G >= GthThreshold ? GthRate * G : 0d;

		// 2. F_ặn hệ số mặn 1,05
		double Fan = input.Saltwater ? SaltwaterFactor : 1d;

		// 3. Khấu hao, sửa chữa, khác
		if (G <= 0)
			warnings.Add("thiếu nguyên giá (G=0): Khấu hao/Sửa chữa/Chi phí khác đều tính ra 0; " +
						 "cần Chủ đầu tư tự xây dựng giá theo phương pháp hiện hành (NĐ206/2026/NĐ-CP) hoặc " +
						 "tra bảng giá ca máy do Sở Xây dựng tỉnh công bố trước khi dùng số này");
		double ckh = (G - Gth) * spec.Dkh / 100d / N * Fan;
		double csc = G * spec.Dsc / 100d / N * Fan;
		// Unlike depreciation and repair, other costs are not multiplied by the saltwater factor.
		double cpk = G * spec.Gk / 100d / N;

		// 4. Nhiên liệu
		var fuels = new List<FuelLine>();
		double cnl = 0;
		foreach (var f in spec.ParseFuels())
		{
			// A missing price delegate, or a missing price, gives 0. The line then costs nothing
			// and only a warning flags it.
			double N_i = input.FuelUnitPrice?.Invoke(f) ?? 0d;
			// An unknown fuel type uses K_p = 1.0, the same as "other".
			var    Ki  = FuelKP.TryGetValue(f.Type, out var kp) ? kp : 1.0;
			double line = f.Qty * N_i * Ki;
			if (N_i <= 0) warnings.Add($"thiếu giá nhiên liệu '{f.Type}' ({f.Qty} đv)");
			cnl += line;
			fuels.Add(new FuelLine { Type = f.Type, Qty = f.Qty, UnitPrice = N_i, Kp = Ki, Cost = line });
		}

		// 5. Nhân công vận hành
		var operators = new List<OperatorLine>();
		double cnc    = 0;
		var    labor  = Labor;
		foreach (var op in spec.ParseOperators())
		{
			var    groupKey = string.IsNullOrWhiteSpace(op.Group) ? OperatorDefaultGroup : op.Group;
			double dayRate  = 0;
			if (labor != null)
			{
				// Lấy C_TL + Đơn giá ngày TỰ ĐỘNG theo grade + quyết định chứ không nhập tay.
				var rNC = labor.ComputeDayRate(groupKey, op.Grade, input.Region, input.Level, reg);
				// Retries with the base regulation only when a non-default regulation fails. A
				// failure under the base regulation itself is reported directly.
				if (!rNC.Ok && !string.Equals(reg, DefaultRegulation, StringComparison.OrdinalIgnoreCase))
				{
					// Chưa có bảng đơn giá NC riêng cho reg này → dùng TT13,
					// ghi rõ trong cảnh báo thay vì để operator-line báo lỗi.
					var rNcBase = labor.ComputeDayRate(groupKey, op.Grade, input.Region, input.Level, DefaultRegulation);
					if (rNcBase.Ok)
					{
						rNC = rNcBase;
						warnings.Add($"chưa có bảng đơn giá nhân công riêng cho {reg} - tạm dùng {DefaultRegulation} cho nhóm '{groupKey}'");
					}
				}
				if (rNC.Ok)
					dayRate = rNC.DayRate;
				else
					warnings.Add($"C_TL lỗi ({groupKey} {op.Grade}): {rNC.Reason}");
			}
			else warnings.Add("chưa nạp bảng đơn giá nhân công (PL IV)");

			// An operator whose rate could not be found still adds a line with DayRate 0, so C_nc
			// is understated and only the warnings show it.
			double line = op.Count * dayRate;
			cnc += line;
			operators.Add(new OperatorLine { Count = op.Count, Grade = op.Grade, GroupKey = groupKey, DayRate = dayRate, Cost = line });
		}

		// 6. Tổng + Ca chờ
		double total      = ckh + csc + cnl + cnc + cpk;
		double waitingAmt = 0.5 * ckh + 0.5 * cnc + cpk;   // Mục II.2.6

		// Ok stays true even with warnings, such as zero G or missing fuel and labour prices.
		// Callers must read Warnings to tell a full result from a partial one.
		return new ShiftRateResult
		{
			Ok              = true,
			Code            = spec.Code,
			FullName        = spec.FullName,
			Regulation      = spec.RegulationCode,
			PublishedDate   = spec.EffectiveDate,
			G               = G,
			Gth             = Gth,
			Nca             = N,
			Ckh             = Math.Round(ckh, 0),
			Csc             = Math.Round(csc, 0),
			Cnl             = Math.Round(cnl, 0),
			Cnc             = Math.Round(cnc, 0),
			Ccpk            = Math.Round(cpk, 0),
			Ccm             = Math.Round(total, 0),
			WaitingRate     = Math.Round(waitingAmt, 0),
			Fuels           = fuels,
			Operators       = operators,
			Warnings        = warnings,
		};
	}

	/// <summary>
	/// Đóng gói PriceEntry mức dữ liệu nền (Type=Machine) để đổ vào
	/// PubPriceCatalog; cảnh báo của lần tính được ghi kèm vào nguồn.
	/// </summary>
	public static PriceEntry BuildShiftRateEntry(ShiftRateResult r, string resourceKey, DateTime date)
	{
		// A failed or zero-cost result gives null and no entry.
		if (r == null || !r.Ok || r.Ccm <= 0) return null;

		string reg = string.IsNullOrWhiteSpace(r.Regulation) ? DefaultRegulation : r.Regulation;
		// Warnings are embedded in SourceDocument, so an entry built from a partial result carries
		// that notice with it.
		string src = r.Warnings.Count > 0
			? $"{reg} PL V - giá ca máy {r.Code} (⚠ {string.Join("; ", r.Warnings)})"
			: $"{reg} PL V - giá ca máy {r.Code}";

		return new PriceEntry
		{
			Id              = 0,
			Type            = ResourceType.Machine,
			ResourceId      = resourceKey,
			ResourceName    = r.FullName,
			Unit            = "ca",
			ProvinceCode    = "",
			WardCode        = null,
			Region          = null,
			EffectiveFrom   = new DateTime(2000, 1, 1),
			EffectiveTo     = null,
			UnitPriceExVat  = r.Ccm,
			UnitPriceIncVat = r.Ccm,
			Currency        = "VND",
			SourceDocument  = src,
			PublishedDate   = r.PublishedDate > DateTime.MinValue ? r.PublishedDate : new DateTime(2021, 10, 15),
		};
	}
}
