using System.Globalization;
using GalvoFen.Models;

namespace GalvoFen.Services;

/// <summary>
/// Dịch vụ tính toán Earned Value Management (EVM) trên lịch làm việc của
/// dự án (<see cref="WorkCalendar"/>):
/// <para>
/// • PV (Giá trị dự toán) = BAC × (fraction hoàn thành đến ngày đối chiếu), tính theo lịch
///   làm việc. Mỗi giai đoạn dùng cửa sổ kế hoạch hiệu lực (Kế hoạch Chuẩn nếu có,
///   không thì Start/Finish hiện tại).
/// </para>
/// <para>
/// • EV (Giá trị thực hiện) = BAC × % hoàn thành thực tế, trải trên cửa sổ thực tế
///   [Actual Start → Actual Finish hoặc ngày đối chiếu].
/// </para>
/// <para>AC (Chi phí thực tế): trải trên cùng cửa sổ thực tế như EV.</para>
/// </summary>
public sealed class EvmService
{
    public static EvmService Instance { get; } = new();

    /// <summary>Chỉ số &lt; ngưỡng này = "xấu" trên biểu đồ.</summary>
    public const double IndexBadThreshold = 0.90;

    /// <summary>TCPI &gt; ngưỡng này = rất khó bù tiến độ trong phần còn lại.</summary>
    public const double TcpiBadThreshold = 1.10;

    private const double EPS = 1e-06;

    internal static readonly CultureInfo Vi = CultureInfo.GetCultureInfo("vi-VN");

    private EvmService() { }

    public double CalcPV(GanttTask task, DateTime statusDate)
    {
        double bac = task.BAC;
        if (bac <= 0) return 0;
        var (s, f) = GetPlanWindow(task);
        var cal = task.Calendar ?? WorkCalendar.Default;
        return bac * cal.Fraction(s, f, cal.AsOf(statusDate));
    }

    /// <summary>
    /// Mốc cắt của ngày đối chiếu theo lịch dự án (mặc định: hôm nay).
    /// Mọi tổng lũy EV/PV/AC đều tính đến mốc này.
    /// </summary>
    public static DateTime StatusCutoff(GanttProject? project, DateTime statusDate)
    {
        // DateTime.MinValue stands for "no status date given" and means today.
        if (statusDate == DateTime.MinValue) statusDate = DateTime.Today;
        var calendar = project?.Calendar ?? WorkCalendar.Default;
        return calendar.AsOf(statusDate);
    }

    /// <summary>
    /// Cửa sổ kế hoạch hiệu lực của một task.
    /// Có Baseline → [BaselineStart, BaselineFinish]; không → [Start, Finish].
    /// </summary>
    public static (DateTime S, DateTime F) GetPlanWindow(GanttTask t)
    {
        DateTime s, f;
        if (t.HasBaseline)
        {
            s = t.BaselineStart;
            // A baseline without a finish is treated as a zero-length window at its start.
            f = t.BaselineFinish == DateTime.MinValue
                ? t.BaselineStart
                : t.BaselineFinish;
        }
        else
        {
            s = t.Start;
            f = t.Finish;
        }
        // An inverted window is collapsed to its start so fractions stay between 0 and 1.
        if (f < s) f = s;
        return (s, f);
    }

    /// <summary>
    /// Cửa sổ thực tế của một task: bắt đầu = Actual Start (không có thì min(Start, ngày đối chiếu));
    /// kết thúc = Actual Finish (không có thì max(ngày đối chiếu, bắt đầu)).
    /// Kết thúc không bao giờ trước bắt đầu.
    /// </summary>
    public static (DateTime S, DateTime F) GetActualWindow(GanttTask t, DateTime statusDate)
    {
        // An unstarted task with progress is assumed to have begun at its planned start, or at the
        // status date if that is earlier.
        var s = t.HasActualStart
            ? t.ActualStart
            : (t.Start < statusDate ? t.Start : statusDate);

        var f = t.HasActualFinish
            ? t.ActualFinish
            : (statusDate > s ? statusDate : s);

        if (f < s) f = s;
        return (s, f);
    }

    /// <summary>
    /// Phần đã hoàn thành của [s, f] đến mốc t: 0 nếu t &lt; s, 1 nếu t &gt;= f,
    /// còn lại nội suy tuyến tính theo ngày.</summary>
    internal static double Fraction(DateTime s, DateTime f, DateTime t)
    {
        if (t < s) return 0.0;
        if (t >= f) return 1.0;
        double dur = (f - s).TotalDays;
        // A zero-length window counts as complete as soon as t reaches its start.
        if (dur <= 0.0) return 1.0;
        return (t - s).TotalDays / dur;
    }

    // ------------------------------------------------------------------
    // Tính tổng lũy: PV theo từng task; PV/EV/AC/BAC cộng dồn lên mọi summary cha.
    // ------------------------------------------------------------------
    public void UpdateAllPV(GanttProject project, DateTime statusDate, GanttTask? projectSummaryTask = null)
    {
        if (statusDate == DateTime.MinValue)
            statusDate = DateTime.Today;

        var tasks = project.Tasks;
        var stack = new List<(GanttTask T, double Pv, double Ev, double Ac, double Bac)>();

        // Closing a summary writes the totals gathered for it while it was open.
        void CloseTop()
        {
            var p = stack[^1]; stack.RemoveAt(stack.Count - 1);
            SetSummary(p.T, p.Pv, p.Ev, p.Ac, p.Bac);
        }

        double rootPv = 0, rootEv = 0, rootAc = 0, rootBac = 0;

        for (int i = 0; i < tasks.Count; i++)
        {
            var task = tasks[i];
            while (stack.Count > 0 && stack[^1].T.Level >= task.Level) CloseTop();

            if (task.IsSummary)
            {
                stack.Add((task, 0, 0, 0, 0));
                continue;
            }

            double pv = CalcPV(task, statusDate);
            // A value is written only when it differs by more than EPS. Repeated runs therefore
            // leave unchanged values untouched.
            if (Math.Abs(task.PlannedValue - pv) > EPS) task.PlannedValue = pv;

            double e = task.EarnedValue;
            double a = task.ActualCost;
            double bac = task.BAC;
            // Each leaf is added to every open ancestor, not just its direct parent, so nested
            // summaries all hold full subtree totals.
            for (int k = 0; k < stack.Count; k++)
            {
                var (tt, p2, e2, a2, b2) = stack[k];
                stack[k] = (tt, p2 + pv, e2 + e, a2 + a, b2 + bac);
            }
            // Project totals are built from leaves only, so summaries are never counted twice.
            rootPv += pv; rootEv += e; rootAc += a; rootBac += bac;
        }

        while (stack.Count > 0) CloseTop();

        if (projectSummaryTask != null)
            SetSummary(projectSummaryTask, rootPv, rootEv, rootAc, rootBac);
    }

    private static void SetSummary(GanttTask t, double pv, double ev, double ac, double bac)
    {
        if (Math.Abs(t.PlannedValue - pv) > EPS) t.PlannedValue = pv;
        if (Math.Abs(t.SummaryEarnedValue - ev) > EPS) t.SummaryEarnedValue = ev;
        if (Math.Abs(t.SummaryActualCost - ac) > EPS) t.SummaryActualCost = ac;
        if (Math.Abs(t.SummaryBAC - bac) > EPS) t.SummaryBAC = bac;
    }

    // ------------------------------------------------------------------
    // PHƯƠNG THỨC CHÍNH — tính toán một lần trên mô hình, cho cả chỉ số VÀ đường cong.
    // ------------------------------------------------------------------

    /// <summary>
    /// Tóm tắt EVM tại ngày đối chiếu. Cập nhật PV cho mọi task (và tổng cho
    /// <paramref name="projectSummaryTask"/> nếu có) trước khi tính.
    /// </summary>
    public EvmSummary Evaluate(GanttProject project, DateTime statusDate,
        GanttTask? projectSummaryTask = null)
    {
        // PV has to be written onto every task and summary before the model is built, so that the
        // task grid and the returned summary reflect the same status date.
        UpdateAllPV(project, statusDate, projectSummaryTask);
        return BuildModel(project, statusDate).Summary;
    }

    /// <summary>Tên cũ, giữ tương thích — chính là <see cref="Evaluate"/>.</summary>
    public EvmSummary Calculate(GanttProject project, DateTime statusDate) =>
        Evaluate(project, statusDate, projectSummaryTask: null);

    /// <summary>
    /// Đường cong tổng lũy PV/EV/AC theo thời gian:
    /// <list type="bullet">
    ///   <item>PV trải trên toàn khoảng vẽ; EV/AC chỉ đến ngày đối chiếu;</item>
    ///   <item>Mỗi task phân bổ theo trục ngày làm việc của lịch dự án;</item>
    ///   <item>Khoảng vẽ được mở rộng đến ngày hoàn thành dự báo (có giới hạn).</item>
    /// </list>
    /// </summary>
    public EvmCurve BuildCurve(GanttProject project, DateTime statusDate)
    {
        var m = BuildModel(project, statusDate);
        var s = m.Summary;
        var cut = m.Cut;
        if (!m.HasAnyTask) return EvmCurve.Empty(cut, s);

        var rangeStart = m.MinDate.Date;
        var rangeEnd = m.MaxDate.Date;
        // The range end is rounded up to the next midnight so the last partial day is inside the
        // plotted range.
        if (rangeEnd < m.MaxDate) rangeEnd = rangeEnd.AddDays(1);

        // Khoảng vẽ luôn bao gồm ngày đối chiếu.
        var cutStart = cut.TimeOfDay > TimeSpan.Zero ? cut.Date : cut.Date;
        var cutDay = cut.TimeOfDay > TimeSpan.Zero ? cutStart.AddDays(1) : cutStart;
        if (cutDay > rangeEnd) rangeEnd = cutDay;
        if (cut.Date < rangeStart) rangeStart = cut.Date;

        DateTime? forecastShown = null;
        if (s.ForecastFinish.HasValue && s.ForecastFinish.Value > cut && s.EV < s.BAC - EPS)
        {
            // The forecast shown is limited to the later of two dates: half the planned span past
            // plan finish (at least 14 days), or 14 days past the cutoff. For example, a 60-day
            // plan allows up to 30 days past plan finish. This stops an extreme forecast from
            // squashing the chart.
            var pDays = Math.Max(1, (m.PlanFinish - m.PlanStart).TotalDays);
            var cap = m.PlanFinish.AddDays(Math.Max(14, pDays * 0.5));
            var floor = cut.AddDays(14);
            if (cap < floor) cap = floor;
            forecastShown = s.ForecastFinish.Value <= cap ? s.ForecastFinish.Value : cap;
            if (forecastShown.Value.Date > rangeEnd)
            {
                var ff = forecastShown.Value.Date;
                rangeEnd = ff.AddDays(forecastShown.Value.TimeOfDay > TimeSpan.Zero ? 1 : 0);
            }
        }
        if (rangeEnd <= rangeStart) rangeEnd = rangeStart.AddDays(1);

        // EV and AC stop at the cutoff but never go past the plotted range.
        var cutOn = cut > rangeEnd ? rangeEnd : cut;

        // PV runs across the whole range. The cutoff is passed as an extra point so the PV curve
        // has an exact value at the status date.
        var pv = Cumulative(m.Pv, rangeStart, rangeEnd, m.Axis, cut);
        var ev = Cumulative(m.Ev, rangeStart, cutOn, m.Axis);
        var ac = Cumulative(m.Ac, rangeStart, cutOn, m.Axis);

        // The Y axis covers the budget, any EV or AC overrun and, when a forecast is drawn, EAC.
        double maxY = Math.Max(s.BAC, 0.0);
        foreach (var pt in ev) if (pt.Value > maxY) maxY = pt.Value;
        foreach (var pt in ac) if (pt.Value > maxY) maxY = pt.Value;
        if (forecastShown.HasValue && s.EAC > maxY) maxY = s.EAC;

        return new EvmCurve
        {
            Summary = s,
            RangeStart = rangeStart,
            RangeEnd = rangeEnd,
            StatusDate = cut,
            PlanStart = m.PlanStart,
            PlanFinish = m.PlanFinish,
            ForecastFinish = s.ForecastFinish,
            ForecastShown = forecastShown,
            PV = pv,
            EV = ev,
            AC = ac,
            MaxValue = maxY,
        };
    }

    /// <summary>
    /// Trả về tổng lũy PV/EV/AC tại các mốc cách đều <paramref name="intervalDays"/> ngày
    /// trong [start, end]; EV/AC = NaN sau ngày đối chiếu.
    /// </summary>
    public List<EvmDataPoint> GetSCurveData(GanttProject project,
        DateTime start,
        DateTime end,
        int intervalDays = 7,
        DateTime? statusDate = null)
    {
        var curve = BuildCurve(project, statusDate ?? DateTime.Today);
        var cut = curve.StatusDate;

        var list = new List<EvmDataPoint>();
        if (curve.IsEmpty) return list;

        // A step below one day would never advance the loop.
        if (intervalDays < 1) intervalDays = 1;

        for (var d = start; d <= end; d = d.AddDays(intervalDays))
        {
            list.Add(
                new EvmDataPoint
                {
                    Date = d,
                    PV = EvmCurve.ValueAt(curve.PV, d),
                    EV = d <= cut ? EvmCurve.ValueAt(curve.EV, d) : double.NaN,
                    AC = d <= cut ? EvmCurve.ValueAt(curve.AC, d) : double.NaN,
                });
        }

        return list;
    }

    /// <summary>
    /// Dựng mô hình dùng chung cho chỉ số và đường cong: cửa sổ PV/EV/AC của từng task,
    /// khoảng kế hoạch, số đếm task và bản tóm tắt EVM (SV, CV, SPI, CPI, TCPI,
    /// Earned Schedule, SPI(t), SV(t), ngày hoàn thành dự báo).
    /// </summary>
    private static Model BuildModel(GanttProject project, DateTime statusDate)
    {
        var m = new Model();
        var cal = project.Calendar;

        var cut = StatusCutoff(project, statusDate);
        m.Cut = cut;

        // The axis is anchored at the date part of the project start. Positions before it come out
        // negative, which is still ordered correctly.
        var axis = new Axis(cal, project.ProjectStart.Date);
        m.Axis = axis;

        double completedPV = 0;
        int completed = 0, inProgress = 0, delayed = 0, total = 0;

        foreach (var task in project.Tasks)
        {
            if (task.IsSummary) continue;
            m.HasAnyTask = true;

            var (s, f) = GetPlanWindow(task);
            if (s < m.PlanStart) m.PlanStart = s;
            if (f > m.PlanFinish) m.PlanFinish = f;
            if (s < m.MinDate) m.MinDate = s;
            if (f > m.MaxDate) m.MaxDate = f;

            double bac = task.BAC;
            if (bac > 0)
            {
                m.Pv.Add(new Win(s, f, axis.W(s), axis.W(f), bac));
                completedPV += bac;
            }

            double taskEv = bac * task.PercentComplete / 100.0;
            double taskAc = task.ActualCost;
            if (taskEv > 0 || taskAc > 0)
            {
                var (as_, af) = GetActualWindow(task, cut);
                double aw = axis.W(as_), afw = axis.W(af);
                if (taskEv > 0) m.Ev.Add(new Win(as_, af, aw, afw, taskEv));
                if (taskAc > 0) m.Ac.Add(new Win(as_, af, aw, afw, taskAc));

                if (as_ < m.MinDate) m.MinDate = as_;
                // The chart range only extends to recorded actual finishes. An open window ends at
                // the status date, which is added to the range separately.
                if (task.HasActualFinish && af > m.MaxDate) m.MaxDate = af;
            }

            // Đếm task (bỏ qua mốc): hoàn thành / đang thực hiện / trễ.
            if (!task.IsMilestone)
            {
                total++;
                // A task counts as done only if it is 100 % complete and none of its actual dates
                // fall after the cutoff. Viewing an earlier status date therefore does not count
                // later completions.
                bool done = task.PercentComplete >= 100.0
                             && (!task.HasActualStart || task.ActualStart <= cut)
                             && (!task.HasActualFinish || task.ActualFinish <= cut);
                if (done)
                    completed++;
                else
                {
                    bool started = task.HasActualStart
                        ? task.ActualStart <= cut
                        : task.PercentComplete > 0;
                    if (started) inProgress++;
                    if (cut > task.Finish) delayed++;
                }
            }
        }

        if (!m.HasAnyTask)
        {
            m.Summary = new EvmSummary { StatusDate = cut };
            return m;
        }

        // All totals at the cutoff are read on the working-day axis. This is the same measure the
        // curve uses, so summary figures and chart values agree.
        double now = axis.W(cut);

        double pv = ValueAt(m.Pv, now);
        double ev = ValueAt(m.Ev, now);
        double ac = ValueAt(m.Ac, now);

        // Earned Schedule: ngày EVT, SPI(t), SV(t)
        DateTime? evt = null;
        double? spit = null, svt = null;
        DateTime? forecast = null;
        double ps = axis.W(m.PlanStart), pf = axis.W(m.PlanFinish);
        double sElapsed = now - ps, pDur = pf - ps;

        if (ev > EPS && m.Pv.Count > 0)
        {
            var w = EarnedScheduleW(m.Pv, ev, completedPV, axis);
            if (w.HasValue)
            {
                evt = axis.T(w.Value);
                if (sElapsed > EPS)
                {
                    double se = w.Value - ps;
                    spit = se / sElapsed; svt = se - sElapsed;
                }
            }
        }

        // When everything budgeted has been earned, the forecast finish is the latest
        // actual-window end of any earned task. It is never later than the cutoff.
        if (completedPV > 0 && ev >= completedPV - EPS)
        {
            DateTime latest = DateTime.MinValue;
            foreach (var x in m.Ev) if (x.F > latest) latest = x.F;
            forecast = latest == DateTime.MinValue ? cut : (latest < cut ? latest : cut);
        }
        else if (spit.HasValue && spit.Value > 0.05 && pDur > 0)
            forecast = axis.T(ps + pDur / spit.Value);

        m.Summary = new EvmSummary
        {
            StatusDate = cut,
            PlanStart = m.PlanStart, PlanFinish = m.PlanFinish, BAC = completedPV,
            PV = pv, EV = ev, AC = ac, SV = ev - pv, CV = ev - ac,
            HasSPI = pv > EPS, HasCPI = ac > EPS,
            SPI = pv > EPS ? ev / pv : 1, CPI = ac > EPS ? ev / ac : 1,
            TCPI = (completedPV - ac) > EPS ? (completedPV - ev) / (completedPV - ac)
                   : (completedPV - ev) > EPS ? double.PositiveInfinity : 1,
            EarnedScheduleDate = evt, SPIt = spit, SVtDays = svt, ForecastFinish = forecast,
            CompletedTaskCount = completed, InProgressTaskCount = inProgress,
            DelayedTaskCount = delayed, TaskCount = total,
        };

        return m;
    }

    // ---- Cấu trúc nội bộ ---------------------------------------------------------------
    private readonly record struct Win(DateTime S, DateTime F, double Sw, double Fw, double V);

    /// <summary>Trục ngày làm việc: quy đổi giữa thời điểm và số ngày làm việc kể từ mốc gốc.</summary>
    private sealed class Axis
    {
        private readonly WorkCalendar _cal;
        private readonly DateTime _anchor;
        public Axis(WorkCalendar cal, DateTime anchor) { _cal = cal; _anchor = anchor; }
        public double W(DateTime t) => _cal.WorkSpan(_anchor, t);
        public DateTime T(double w) => _cal.AddWorkSpan(_anchor, w);
    }

    /// <summary>Mô hình dữ liệu trung gian dùng cho chỉ số và đường cong.</summary>
    private sealed class Model
    {
        public bool HasAnyTask;
        public DateTime Cut;
        public Axis Axis;
        public readonly List<Win> Pv = new(), Ev = new(), Ac = new();
        public DateTime PlanStart = DateTime.MaxValue, PlanFinish = DateTime.MinValue;
        public DateTime MinDate = DateTime.MaxValue, MaxDate = DateTime.MinValue;
        public EvmSummary Summary = EvmSummary.Empty;
    }

    // ------------------------------------------------------------------
    // Giá trị tổng lũy tại một điểm trên trục ngày làm việc
    // ------------------------------------------------------------------

    /// <summary>Tổng giá trị các cửa sổ đã hoàn thành đến điểm w.</summary>
    private static double ValueAt(List<Win> windows, double w)
    {
        double v = 0;
        foreach (var x in windows)
            v += x.V * FracW(x.Sw, x.Fw, w);
        return v;
    }

    private static double FracW(double s, double f, double w)
    {
        if (w < s) return 0;
        if (w >= f) return 1;
        double d = f - s;
        // A degenerate window counts as fully done once w reaches its start, which matches the
        // step used for the cumulative curve.
        return d <= 1e-9 ? 1 : (w - s) / d;
    }

    /// <summary>
    /// Earned Schedule: điểm trên trục ngày làm việc mà tại đó PV tổng lũy đạt EV.
    /// </summary>
    /// <remarks>
    /// Nếu EV ≥ BAC trả về điểm kết thúc kế hoạch muộn nhất; còn lại nội suy tuyến tính
    /// giữa hai điểm liền kề của đường PV tổng lũy.
    /// </remarks>
    private static double? EarnedScheduleW(List<Win> pv, double ev, double bac, Axis ax)
    {
        if (pv.Count == 0) return null;

        DateTime from = DateTime.MaxValue, to = DateTime.MinValue;
        double toW = 0;
        foreach (var x in pv)
        {
            if (x.S < from) from = x.S;
            if (x.F > to) { to = x.F; toW = x.Fw; }
        }

        // Once earned value reaches the budget, the earned-schedule point is the latest planned
        // finish, not an interpolated point.
        if (ev >= bac - EPS)
            return toW;

        var cum = CumulativeRaw(pv, from, to, ax);

        for (int i = 0; i < cum.Count; i++)
        {
            // This finds the first cumulative PV point that reaches EV, then interpolates linearly
            // from the point before it. For example, if PV is 40 at w = 10 and 80 at w = 20, then
            // EV = 60 gives w = 15.
            if (cum[i].V + EPS < ev) continue;
            if (i == 0) return cum[0].W;
            var a = cum[i - 1]; var b = cum[i];
            // A flat or zero-width segment cannot be interpolated, so its right end is used.
            if (b.W - a.W <= 1e-12 || b.V - a.V <= EPS) return b.W;
            double k = (ev - a.V) / (b.V - a.V);
            return a.W + (b.W - a.W) * Math.Clamp(k, 0.0, 1.0);
        }
        return toW;
    }

    // ------------------------------------------------------------------
    // Đường tổng lũy của các cửa sổ
    // ------------------------------------------------------------------

    /// <summary>Một điểm tổng lũy trên trục ngày làm việc.</summary>
    private readonly record struct CumPt(DateTime T, double W, double V);

    /// <summary>
    /// Đường tổng lũy của các cửa sổ trong [from, to], có thêm mốc phụ
    /// <paramref name="extra"/> nếu nằm trong khoảng.
    /// </summary>
    private static List<EvmCurvePoint> Cumulative(List<Win> windows,
        DateTime from, DateTime to, Axis ax,
        DateTime? extra = null)
    {
        var raw = CumulativeRaw(windows, from, to, ax, extra);
        var list = new List<EvmCurvePoint>(raw.Count);
        foreach (var p in raw) list.Add(new EvmCurvePoint(p.T, p.V));
        return list;
    }

    /// <summary>Đường tổng lũy kèm tọa độ trên trục ngày làm việc.</summary>
    private static List<CumPt> CumulativeRaw(List<Win> windows,
        DateTime from, DateTime to, Axis ax,
        DateTime? extra = null)
    {
        var outList = new List<CumPt>();
        if (to < from) return outList;

        // Mỗi cửa sổ: thay đổi độ dốc tại đầu và cuối; cửa sổ suy biến thành bước nhảy.
        var events = new SortedDictionary<(double W, DateTime T), (double slope, double jump)>();
        void Add(double w, DateTime t, double slope, double jump)
        {
            events.TryGetValue((w, t), out var cur);
            events[(w, t)] = (cur.slope + slope, cur.jump + jump);
        }
        foreach (var x in windows)
        {
            if (x.V <= 0) continue;
            double len = x.Fw - x.Sw;
            // A window with zero working length, such as a milestone or one lying wholly in
            // non-working time, would divide by zero. It becomes a single step of its full value
            // instead.
            if (len <= 1e-9) { Add(x.Sw, x.S, 0, x.V); continue; }
            // The value is spread evenly over working days. For example, V = 100 on Sw = 2, Fw = 6
            // gives a rate of 25 per working day, so the running total is 50 at w = 4.
            double rate = x.V / len;
            Add(x.Sw, x.S, rate, 0);
            Add(x.Fw, x.F, -rate, 0);
        }

        // Mốc đầu, mốc cuối và mốc phụ.
        var baseT = (W: ax.W(from), T: from);
        var endT = (W: ax.W(to), T: to);
        if (!events.ContainsKey(baseT)) events[baseT] = (0, 0);
        if (!events.ContainsKey(endT)) events[endT] = (0, 0);
        if (extra.HasValue)
        {
            var e = extra.Value;
            if (e > from && e < to)
            {
                var et = (W: ax.W(e), T: e);
                if (!events.ContainsKey(et)) events[et] = (0, 0);
            }
        }

        // Quét theo thứ tự: cộng độ dốc giữa các mốc; thêm điểm trước và sau bước nhảy.
        double raw = 0, slope = 0;
        (double W, DateTime T)? prev = null;
        foreach (var kv in events)
        {
            var (w, t) = kv.Key;
            // The value accumulated since the previous event is added before the range check. That
            // way the running total at the first in-range event already includes everything earned
            // before `from`.
            if (prev.HasValue) raw += slope * (w - prev.Value.W);
            if (t > to) break;
            bool inRange = t >= from;
            // When there is a jump, one point is added before it and one after, at the same time,
            // so the chart draws a vertical step instead of a slope.
            if (inRange && Math.Abs(kv.Value.jump) > 0) AddPoint(outList, t, w, raw);
            raw += kv.Value.jump;
            slope += kv.Value.slope;
            // Adding and removing the same rates in floating point can leave a tiny residue. It is
            // snapped to zero so flat stretches stay flat.
            if (Math.Abs(slope) < 1e-9) slope = 0;
            if (inRange) AddPoint(outList, t, w, raw);
            prev = (w, t);
        }
        return outList;
    }

    private static void AddPoint(List<CumPt> list, DateTime t, double w, double v)
    {
        // Rounding can push the running total slightly below zero. The curve is never drawn below
        // zero.
        if (v < 0) v = 0;
        if (list.Count > 0)
        {
            var last = list[^1];
            // Consecutive points at the same time with the same value are dropped. This happens
            // when an event adds no jump.
            if (last.T == t && Math.Abs(last.V - v) < EPS) return;
        }
        list.Add(new(t, w, v));
    }

    // ------------------------------------------------------------------
    // Định dạng hiển thị tiếng Việt
    // ------------------------------------------------------------------

    /// <summary>Định dạng tiền VND ngắn gọn (13,5 tr, 3 tỷ, 316 tỷ).</summary>
    public static string FormatMoneyShort(double v, bool signed = false)
    {
        if (double.IsNaN(v) || double.IsInfinity(v)) return "—";
        // A typographic minus sign is used instead of a hyphen, and "+" is added only on request.
        string sign = v < 0 ? "−" : (signed && v > 0 ? "+" : "");
        double a = Math.Abs(v);
        string measure;
        // Fewer decimals are shown as amounts grow. For example, 3.456 billion gives "3,46 tỷ",
        // 34.56 billion gives "34,6 tỷ", and 316.4 billion gives "316 tỷ". The vi-VN culture uses
        // a comma as the decimal separator and dots for thousands.
        if (a >= 1_000_000_000) { double x = a / 1_000_000_000; measure = x.ToString(a >= 100_000_000_000 ? "0" : (a >= 10_000_000_000 ? "0.#" : "0.##"), Vi) + " tỷ"; }
        else if (a >= 1_000_000) { double x = a / 1_000_000; measure = x.ToString("0.#", Vi) + " tr"; }
        else measure = a.ToString("N0", Vi) + " đ";
        return sign + measure;
    }

    /// <summary>Định dạng tiền VND đầy đủ — nguyên số (ví dụ: 30.000.000 đ).</summary>
    public static string FormatMoneyFull(double v)
    {
        if (double.IsNaN(v) || double.IsInfinity(v)) return "—";
        return (v < 0 ? "−" : "") + Math.Abs(v).ToString("N0", Vi) + " đ";
    }

    /// <summary>Chỉ số &lt; 0.9 = xấu; ≥ 1 = tốt; còn lại = cảnh báo.</summary>
    internal static EvmTone IndexTone(double v, bool has)
    {
        if (!has || double.IsNaN(v)) return EvmTone.Neutral;
        // The small tolerance lets values like 0.9999999 from rounding still count as good.
        if (v >= 1.0 - 1e-6) return EvmTone.Good;
        if (v >= IndexBadThreshold) return EvmTone.Warn;
        return EvmTone.Bad;
    }
}
