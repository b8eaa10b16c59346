using GalvoFen.Models;

namespace GalvoFen.Services;

/// <summary>
/// Tóm tắt Earned-Value cho một mức WBS — trình bày sẵn mọi chỉ số để dashboard chỉ việc binding.
/// </summary>
public class EvmSummary
{
    public DateTime StatusDate { get; init; }
    public double BAC { get; init; }
    public double PV { get; init; }
    public double EV { get; init; }
    public double AC { get; init; }
    public double SV { get; init; }
    public double CV { get; init; }
    public double SPI { get; init; } = 1d;
    public double CPI { get; init; } = 1d;
    public double TCPI { get; init; } = 1d;
    public bool HasSPI { get; init; }
    public bool HasCPI { get; init; }
    public DateTime PlanStart { get; init; } = DateTime.MinValue;
    public DateTime PlanFinish { get; init; } = DateTime.MinValue;
    public DateTime? EarnedScheduleDate { get; init; }
    public double? SPIt { get; init; }
    public double? SVtDays { get; init; }
    public DateTime? ForecastFinish { get; init; }

    /// <summary>Dự báo giá quyết toán (EAC, BAC/CPI) — dự báo toàn dự án.</summary>
    public double EAC => !HasCPI ? BAC : (CPI > 1e-9 ? BAC / CPI : AC + Math.Max(0d, BAC - EV));
    /// <summary>Chi phí còn phải chi (ETC).</summary>
    public double ETC => Math.Max(0d, EAC - AC);
    /// <summary>Chênh lệch giá quyết toán (VAC = BAC − EAC).</summary>
    public double VAC => BAC - EAC;

    public int TaskCount { get; init; }
    public int CompletedTaskCount { get; init; }
    public int InProgressTaskCount { get; init; }
    public int DelayedTaskCount { get; init; }

    public bool HasData => BAC > 0d || AC > 0d;

    /// <summary>Trạng thái tổng thể: theo index xấu nhất giữa tiến độ và chi phí.</summary>
    public EvmStatus ProjectStatus
    {
        get
        {
            // EV at or below zero means no work has been earned yet, so the indices are not judged
            // and the status is NotStarted even if cost has been spent.
            if (EV <= 0d) return EvmStatus.NotStarted;
            // A missing index counts as 1.0, so only the index that exists can pull the status
            // down; for example SPI 0.95 with no CPI gives Warning.
            var worst = Math.Min(HasSPI ? SPI : 1.0, HasCPI ? CPI : 1.0);
            return worst >= 1.0 ? EvmStatus.OnTrack :
                   worst >= 0.9 ? EvmStatus.Warning : EvmStatus.Critical;
        }
    }

    /// <summary>Phần trăm hoàn thành kế hoạch tại mốc trạng thái (PV/BAC).</summary>
    public double PlannedPercent => BAC > 0 ? Math.Clamp(PV / BAC * 100d, 0d, 100d) : 0d;
    /// <summary>Phần trăm hoàn thành thực tế tại mốc trạng thái (EV/BAC).</summary>
    public double EarnedPercent => BAC > 0 ? Math.Clamp(EV / BAC * 100d, 0d, 100d) : 0d;
    /// <summary>Phần trăm đã chi (AC/BAC).</summary>
    public double SpentPercent => BAC > 0 ? Math.Clamp(AC / BAC * 100d, 0d, 100d) : 0d;

    public EvmTone SpiTone => EvmService.IndexTone(SPI, HasSPI);
    public EvmTone CpiTone => EvmService.IndexTone(CPI, HasCPI);
    public EvmTone SpiTTone => SPIt.HasValue ? EvmService.IndexTone(SPIt.Value, true) : EvmTone.Neutral;
    /// <summary>SV &lt; 0 = chậm tiến độ.</summary>
    public EvmTone SvTone => HasSPI ? (SV >= -0.5 ? EvmTone.Good : SPI >= 0.9 ? EvmTone.Warn : EvmTone.Bad) : EvmTone.Neutral;
    /// <summary>CV &lt; 0 = vượt chi phí.</summary>
    public EvmTone CvTone => HasCPI ? (CV >= -0.5 ? EvmTone.Good : CPI >= 0.9 ? EvmTone.Warn : EvmTone.Bad) : EvmTone.Neutral;
    /// <summary>VAC &lt; 0 = giá dự kiến quyết toán vượt ngân sách.</summary>
    public EvmTone VacTone => HasCPI ? (VAC >= -0.5 ? EvmTone.Good : CPI >= 0.9 ? EvmTone.Warn : EvmTone.Bad) : EvmTone.Neutral;
    public EvmTone EacTone => VacTone;

    /// <summary>TCPI vừa đủ quyết toán trong ngân sách còn lại; &gt; 1 = rất khó đạt.</summary>
    public EvmTone TcpiTone
    {
        get
        {
            // TCPI carries no meaning without a budget or before any earned value or cost exists,
            // so the tone stays neutral.
            if (BAC <= 0 || (EV <= 0d && AC <= 0d)) return EvmTone.Neutral;
            // An infinite TCPI, or one above 1.10, means the rest of the work would have to be
            // done more than 10% more efficiently than planned.
            if (double.IsInfinity(TCPI) || TCPI > 1.10) return EvmTone.Bad;
            // The 1.000001 threshold keeps rounding noise just above 1 from showing as a warning.
            if (TCPI > 1.000001) return EvmTone.Warn;
            return EvmTone.Good;
        }
    }

    public EvmTone ForecastTone
    {
        get
        {
            if (ForecastFinish is null || PlanFinish == DateTime.MinValue) return EvmTone.Neutral;
            // Only the calendar dates are compared, so the time of day on either date does not
            // change the delay.
            var delta = (ForecastFinish.Value.Date - PlanFinish.Date).TotalDays;
            if (delta <= 0) return EvmTone.Good;
            // The tolerance is 10% of the planned duration, with at least one day; on a 200-day
            // plan a forecast up to 20 days late is Warn, 21 days is Bad.
            var duration = Math.Max(1d, (PlanFinish - PlanStart).TotalDays);
            return delta <= duration * 0.10 ? EvmTone.Warn : EvmTone.Bad;
        }
    }

    public EvmTone OverallTone
    {
        get
        {
            // No overall tone is shown until there is a budget or cost and some earned value,
            // matching ProjectStatus.
            if (!HasData || EV <= 0d) return EvmTone.Neutral;
            var s = HasSPI ? SpiTone : EvmTone.Good;
            var c = HasCPI ? CpiTone : EvmTone.Good;
            if (s == EvmTone.Bad || c == EvmTone.Bad) return EvmTone.Bad;
            return s == EvmTone.Warn || c == EvmTone.Warn ? EvmTone.Warn : EvmTone.Good;
        }
    }

    public string OverallText
    {
        get
        {
            if (!HasData) return "Chưa có ngân sách (BAC) — nhập chi phí cho công tác";
            if (EV <= 0d) return AC > 0d ? "Đã phát sinh chi phí, chưa có khối lượng hoàn thành" : "Chưa bắt đầu thi công";
            // The 0.999999 cutoff treats an index that is 1 apart from floating-point error as on
            // schedule or on budget.
            var sched = HasSPI ? (SPI >= 0.999999 ? "Vượt / đúng tiến độ" : "Chậm tiến độ") : "Chưa đến kế hoạch";
            var cost = HasCPI ? (CPI >= 0.999999 ? "trong ngân sách" : "vượt chi phí") : "chưa có chi phí thực tế";
            return sched + " · " + cost;
        }
    }

    // ---- Hiển thị ----
    public string SPIDisplay => HasSPI ? SPI.ToString("0.00", EvmService.Vi) : "—";
    public string CPIDisplay => HasCPI ? CPI.ToString("0.00", EvmService.Vi) : "—";
    public string TCPIDisplay => BAC <= 0 ? "—" : (double.IsInfinity(TCPI) ? "∞" : TCPI.ToString("0.00", EvmService.Vi));
    public string SPItDisplay => SPIt.HasValue ? SPIt.Value.ToString("0.00", EvmService.Vi) : "—";
    public string BACShort => EvmService.FormatMoneyShort(BAC);
    public string PVShort => EvmService.FormatMoneyShort(PV);
    public string EVShort => EvmService.FormatMoneyShort(EV);
    public string ACShort => EvmService.FormatMoneyShort(AC);
    public string SVShort => HasSPI ? EvmService.FormatMoneyShort(SV, signed: true) : "—";
    public string CVShort => HasCPI ? EvmService.FormatMoneyShort(CV, signed: true) : "—";
    public string EACShort => EvmService.FormatMoneyShort(EAC);
    public string ETCShort => EvmService.FormatMoneyShort(ETC);
    public string VACShort => HasCPI ? EvmService.FormatMoneyShort(VAC, signed: true) : "—";
    public string BACFull => EvmService.FormatMoneyFull(BAC);
    public string PVFull => EvmService.FormatMoneyFull(PV);
    public string EVFull => EvmService.FormatMoneyFull(EV);
    public string ACFull => EvmService.FormatMoneyFull(AC);
    public string SVFull => EvmService.FormatMoneyFull(SV);
    public string CVFull => EvmService.FormatMoneyFull(CV);
    public string EACFull => EvmService.FormatMoneyFull(EAC);
    public string ETCFull => EvmService.FormatMoneyFull(ETC);
    public string VACFull => EvmService.FormatMoneyFull(VAC);
    public string StatusDateDisplay => StatusDate == DateTime.MinValue ? "—" : StatusDate.ToString("dd/MM/yyyy");
    public string PlanRangeDisplay => PlanStart == DateTime.MinValue ? "—" : $"{PlanStart:dd/MM/yyyy} → {PlanFinish:dd/MM/yyyy}";
    public string ForecastFinishDisplay => ForecastFinish is { } d ? d.ToString("dd/MM/yyyy") : "—";
    public string ForecastCaption
    {
        get
        {
            if (ForecastFinish is null || PlanFinish == DateTime.MinValue) return "chưa đủ dữ liệu";
            // The day difference is rounded so a fractional total still gives a whole number of
            // days in the caption.
            var delta = (int)Math.Round((ForecastFinish.Value.Date - PlanFinish.Date).TotalDays);
            return delta > 0 ? $"trễ {delta} ngày" : delta < 0 ? $"sớm {-delta} ngày" : "đúng kế hoạch";
        }
    }
    public string SVtCaption
    {
        get
        {
            if (SVtDays is null) return "chưa đủ dữ liệu";
            var d = (int)Math.Round(SVtDays.Value);
            return d < 0 ? $"chậm {-d} ngày" : d > 0 ? $"nhanh {d} ngày" : "đúng tiến độ";
        }
    }
    public string TasksCaption => TaskCount == 0
        ? ""
        : $"{CompletedTaskCount}/{TaskCount} công tác xong · {InProgressTaskCount} đang làm · {DelayedTaskCount} quá hạn";
    /// <summary>
    /// Unlike EarnedPercent this is not clamped, so earned value above budget shows above 100%.
    /// </summary>
    public string PercentComplete => BAC > 0 ? (EV / BAC * 100d).ToString("0.0", EvmService.Vi) + "%" : "-";
    public string PlannedPercentDisplay => BAC > 0 ? PlannedPercent.ToString("0.0", EvmService.Vi) + "%" : "-";
    public string SpentPercentDisplay => BAC > 0 ? (AC / BAC * 100d).ToString("0.0", EvmService.Vi) + "%" : "-";
    /// <summary>
    /// Shared instance with every value at its default: indices 1, no data, dates unset.
    /// </summary>
    public static EvmSummary Empty { get; } = new();
}

/// <summary>Một điểm trên đường cong tích lũy.</summary>
public readonly record struct EvmCurvePoint(DateTime Date, double Value);

/// <summary>Chuỗi tích lũy PV, EV, AC của một mức WBS — nguồn vẽ biểu đồ đường cong.</summary>
public sealed class EvmCurve
{
    public EvmSummary Summary { get; init; } = EvmSummary.Empty;
    public DateTime RangeStart { get; init; }
    public DateTime RangeEnd { get; init; }
    public DateTime PlanStart { get; init; } = DateTime.MinValue;
    public DateTime PlanFinish { get; init; } = DateTime.MinValue;
    public DateTime StatusDate { get; init; }
    public DateTime? ForecastFinish { get; init; }
    /// <summary>Ngày dự báo dùng để vẽ.</summary>
    public DateTime? ForecastShown { get; init; }
    public double MaxValue { get; init; }
    public IReadOnlyList<EvmCurvePoint> PV { get; init; } = Array.Empty<EvmCurvePoint>();
    public IReadOnlyList<EvmCurvePoint> EV { get; init; } = Array.Empty<EvmCurvePoint>();
    public IReadOnlyList<EvmCurvePoint> AC { get; init; } = Array.Empty<EvmCurvePoint>();
    public bool IsEmpty => PV.Count == 0 && EV.Count == 0 && AC.Count == 0;

    /// <summary>
    /// The range is one day wide from the status date so a chart still has a non-zero axis span.
    /// </summary>
    public static EvmCurve Empty(DateTime statusDate, EvmSummary s) => new()
    {
        Summary = s,
        StatusDate = statusDate,
        RangeStart = statusDate.Date,
        RangeEnd = statusDate.Date.AddDays(1)
    };

    /// <summary>
    /// Tích lũy tại ngày t, nội suy tuyến tính giữa điểm trước và điểm sau.
    /// <paramref name="s"/> được sắp tăng dần theo ngày nên điểm trước được tìm bằng nhị phân.
    /// </summary>
    public static double ValueAt(IReadOnlyList<EvmCurvePoint> s, DateTime t)
    {
        if (s.Count == 0) return 0d;
        // Before the first sample the cumulative value is zero; at or after the last it stays at
        // the last value.
        if (t < s[0].Date) return 0d;
        if (t >= s[^1].Date) return s[^1].Value;

        // Nhị phân tìm chỉ số lớn nhất có Date <= t.
        var lo = 0;
        var hi = s.Count - 1;
        while (lo < hi)
        {
            // Rounding mid up keeps the loop from sticking when lo = hi - 1 and s[mid].Date <= t.
            var mid = (lo + hi + 1) / 2;
            if (s[mid].Date <= t) lo = mid; else hi = mid - 1;
        }
        var a = s[lo];
        if (lo + 1 >= s.Count) return a.Value;

        var b = s[lo + 1];
        var span = (b.Date - a.Date).TotalDays;
        // Two samples on the same date would divide by zero, so the later value is used.
        if (span <= 0) return b.Value;

        // Example: a=(day 0, 100), b=(day 10, 300), t = day 4 gives 100 + 200 × 0.4 = 180.
        return a.Value + (b.Value - a.Value) * ((t - a.Date).TotalDays / span);
    }
}

/// <summary>Một mẫu dữ liệu EVM.</summary>
public class EvmDataPoint
{
    public DateTime Date { get; init; }
    public double PV { get; init; }
    public double EV { get; init; }
    public double AC { get; init; }
}
