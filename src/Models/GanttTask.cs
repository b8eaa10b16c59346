using System.ComponentModel;
using System.Text.Json.Serialization;

namespace GalvoFen.Models;

public class GanttTask : INotifyPropertyChanged
{
    private string _id = Guid.NewGuid().ToString("N");
    private string _wbsCode = "";
    private string _name = "New Task";
    private int _level;
    private bool _isExpanded = true;
    private TaskType _taskType;

    // Dữ liệu CỐT LÕI của lịch: ngày bắt đầu + ngày kết thúc (chính xác tới giờ) + số ngày công tác.
    // Mọi giá trị luôn được neo vào lịch làm việc (WorkCalendar).
    private WorkCalendar _calendar = WorkCalendar.Default;
    private DateTime _start = WorkCalendar.Default.SnapStart(DateTime.Today);
    private DateTime _finish = WorkCalendar.Default.FinishFrom(DateTime.Today, 5);
    private int _duration = 5;

    private string _predecessorStr = "";

    // Labor resources
    private double _totalManDays;
    private double? _peoplePerDayOverride;
    private double _avgSkillLevel = 3.5;  // 1.0 (Unskilled) to 7.0 (Foreman)
    private bool _isLaborDetailed;

    // Baseline = KẾ HOẠCH GỐC (mốc tham chiếu so sánh cho EVM).
    private DateTime _baselineStart = DateTime.MinValue;
    private DateTime _baselineFinish = DateTime.MinValue;
    private double? _baselineCost;

    // ──────── Progress & EVM tracking ────────
    private double _percentComplete;       // 0–100 %

    private string _resources = "";

    // Màu bắt đầu / kết thúc khi gắn 3D.
    private string _attachColor = "#4CAF50";  // Attach Begin color #
    private string _endColor = "#9E9E9E";     // Attach End color #

    // Estimation linkage (Estimation-First workflow)
    public List<string> LinkedEstimateItemIds { get; set; } = new();

    private Sim4DTaskType _sim4DType;

    private double _materialCost;
    private double _laborCost;
    private double _machineCost;   // May/MTC (thi công bằng máy)
    private double _subCost;       // Thầu phụ

    // ──────── 3D Model Attachment & Visualization ────────
    // LinkedIfcIds: id cấu kiện đã gắn trong mô hình đang nạp. IfcGuids: ánh xạ id → GlobalId.
    public List<string> LinkedIfcIds { get; set; } = new();
    public Dictionary<string, string> IfcGuids { get; set; } = new(StringComparer.Ordinal);
    // GlobalId đã gắn nhưng không còn trong mô hình đang nạp.
    public List<string> MissingIfcGuids { get; set; } = new();

    // Phân bổ nhân công của công việc.
    public List<LaborAssignment> LaborAssignments { get; set; } = new();

    // Ngày sớm/muộn tính theo CPM.
    public DateTime EarlyStart { get; set; }
    public DateTime EarlyFinish { get; set; }
    public DateTime LateStart { get; set; }
    public DateTime LateFinish { get; set; }

    /// <summary>Tổng dự trữ (số ngày công từ EarlyStart tới LateStart); 0 khi chưa tính CPM.</summary>
    public int TotalFloat => EarlyStart == default || LateStart == default
        ? 0 : _calendar.WorkDaysBetween(EarlyStart, LateStart);

    // CPM
    public bool IsSelected
    {
        get => _isSelected;
        set { _isSelected = value; OnPropertyChanged(nameof(IsSelected)); }
    }
    private bool _isSelected;

    public bool IsCritical
    {
        get => _isCritical;
        set { _isCritical = value; OnPropertyChanged(nameof(IsCritical)); }
    }
    private bool _isCritical;

    // ──────── Custom Columns ────────
    private DateTime _actualStart = DateTime.MinValue;
    private DateTime _actualFinish = DateTime.MinValue;
    private double _actualCost;
    private string _attachMode = "Select";   // Select | Auto | Find | Set
    private string _attachLabel = "";        // query/set name (shown in ToolTip)
    private string _bimColor = "#4CAF50";
    private string _notes = "";

    private double _plannedValue;

    // Summary roll-up values
    private double _summaryBAC;
    private double _summaryEarnedValue;
    private double _summaryActualCost;

    // ──────── Basic identity & tree structure ────────

    public string Id
    {
        get => _id;
        set { _id = value; OnPropertyChanged(nameof(Id)); }
    }

    public string WbsCode
    {
        get => _wbsCode;
        set { _wbsCode = value; OnPropertyChanged(nameof(WbsCode)); }
    }

    public string Name
    {
        get => _name;
        set { _name = value; OnPropertyChanged(nameof(Name)); }
    }

    public int Level
    {
        get => _level;
        set { _level = value; OnPropertyChanged(nameof(Level)); OnPropertyChanged(nameof(IndentWidth)); }
    }

    public double IndentWidth => Level * 16;

    public bool IsExpanded
    {
        get => _isExpanded;
        set { _isExpanded = value; OnPropertyChanged(nameof(IsExpanded)); }
    }

    /// <summary>
    /// Loại công việc. Đổi loại sẽ TỰ canh lại Start/Finish/Duration theo quy tắc của loại mới.
    /// </summary>
    public TaskType TaskType
    {
        get => _taskType;
        set
        {
            // The old type is captured first because the re-anchoring below depends on which type
            // the task is leaving. Setting the same type again only re-raises the type
            // notifications.
            var old = _taskType;
            _taskType = value;
            if (old != value)
            {
                // Áp dụng ngay quy tắc của loại mới lên ngày hiện có.
                if (value == TaskType.Milestone)
                {
                    // The start is snapped as a point, not as a day start, so a milestone can sit
                    // at an exact time. Its stored _duration is left alone.
                    _start = _calendar.SnapPoint(_start);
                    _finish = _start;          // Mốc tại 1 thời điểm — Duration = 0.
                }
                else if (value == TaskType.Task)
                {
                    if (old == TaskType.Milestone)
                    {
                        // Mốc vốn = 1 điểm — dựng hạn mức tối thiểu 1 ngày làm việc.
                        _start = _calendar.SnapStart(_start);
                        // A milestone has no usable duration, so the task is rebuilt from at least
                        // one working day counted from the snapped start.
                        _duration = Math.Max(1, _duration);
                        _finish = _calendar.FinishFrom(_start, _duration);
                    }
                    else
                    {
                        // Summary → Task: giữ nguyên span hiện có, neo lại theo lịch.
                        SetDatesCore(_start, _finish);
                    }
                }
                NotifyDates();
            }
            OnPropertyChanged(nameof(TaskType));
            OnPropertyChanged(nameof(IsSummary));
            OnPropertyChanged(nameof(IsMilestone));
        }
    }

    /// <summary>Đúng khi loại công việc là Summary.</summary>
    public bool IsSummary => TaskType == TaskType.Summary;

    /// <summary>Đúng khi loại công việc là Milestone — mốc một thời điểm duy nhất.</summary>
    public bool IsMilestone => TaskType == TaskType.Milestone;

    /// <summary>Lịch làm việc (null = lịch mặc định). Đổi lịch → neo lại ngày hiện có theo lịch mới.</summary>
    [JsonIgnore]
    public WorkCalendar Calendar
    {
        get => _calendar;
        set
        {
            var calendar = value ?? WorkCalendar.Default;
            // Calendars are compared by reference. Assigning an equal but separate calendar
            // instance still re-anchors the dates.
            if (ReferenceEquals(calendar, _calendar)) return;
            _calendar = calendar;
            var oldStart = _start; var oldFinish = _finish; var oldDuration = _duration;
            // Only the span is kept. The duration is recomputed under the new calendar, so the
            // same dates can yield a different number of working days.
            SetDatesCore(_start, _finish);
            if (oldStart != _start || oldFinish != _finish || oldDuration != _duration)
                NotifyDates();
        }
    }

    public DateTime Start
    {
        get => _start;
        set
        {
            // A summary start is taken exactly as given, without snapping, because the roll-up
            // already defines its span. Only the order of the dates is guarded, and duration is
            // recounted from the new span.
            if (IsSummary)
            {
                if (_start == value) return;
                _start = value;
                if (_finish < _start) _finish = _start;   // defensive: never inverted
                _duration = _calendar.WorkDays(_start, _finish);  // số ngày công theo lịch
                NotifyDates();
                return;
            }
            var newStart = IsMilestone ? _calendar.SnapPoint(value) : _calendar.SnapStart(value);
            // Start is re-snapped before comparing, so a value that snaps to the current start
            // with a consistent finish changes nothing and raises no notifications. Without this
            // check every rebind from the grid would re-fire the whole date cluster.
            if (newStart == _start && (IsMilestone ? _finish == _start : _finish == _calendar.FinishFrom(_start, Math.Max(1, _duration))))
                return;   // no-op: ngày đã neo không đổi
            _start = newStart;
            if (IsMilestone) { _finish = _start; }      // mốc: 0 ngày duration
            else { _duration = Math.Max(1, _duration); _finish = _calendar.FinishFrom(_start, _duration); }
            NotifyDates();
        }
    }

    public DateTime Finish
    {
        get => _finish;
        set
        {
            // A milestone has a single point, so setting Finish goes through Start, which snaps
            // the point and sets finish equal to it.
            if (IsMilestone) { Start = value; return; }
            DateTime fd;
            if (IsSummary) { fd = value < _start ? _start : value; }
            else
            {
                fd = _calendar.SnapFinish(value);
                // If the snapped finish lands before the start, it is moved to the end of the
                // start's own working day. A task therefore always covers at least part of one day
                // and keeps a duration of at least 1.
                if (fd < _start) fd = _calendar.EndOfDay(_start.Date);     // không thể trước khi bắt đầu
            }
            if (fd == _finish) return;
            _finish = fd;
            // A summary may report 0 working days when its span covers no working time. A normal
            // task is floored at 1 to match the floor kept by the Start and Duration setters.
            _duration = IsSummary ? _calendar.WorkDays(_start, _finish) : Math.Max(1, _calendar.WorkDays(_start, _finish));
            NotifyDates();
        }
    }

    public int Duration
    {
        // A milestone always reports 0, whatever is stored in _duration. The stored value
        // survives, so switching back to Task restores a duration of at least 1.
        get => IsMilestone ? 0 : _duration;
        set
        {
            if (IsMilestone) return;
            // Values of 0 or below become 1. A zero-length span is only reachable by turning the
            // task into a milestone. For example, Duration = 0 on a task starting Monday gives a
            // one-day task ending Monday.
            var d = Math.Max(1, value);
            var newFinish = _calendar.FinishFrom(_start, d);
            // Both values are compared because a calendar change can leave a stale finish while
            // the day count stays equal. In that case the set still re-anchors the finish.
            if (d == _duration && newFinish == _finish) return;
            _duration = d;
            _finish = newFinish;
            NotifyDates();
        }
    }

    /// <summary>Phần ngày của Start.</summary>
    public DateTime StartDate => _start.Date;
    /// <summary>Phần ngày của Finish.</summary>
    public DateTime FinishDate => _finish.Date;

    // ──────── Date/Duration helpers (atomic) ────────
    // Cập nhật nguyên tử: chỉ báo thay đổi ngày một lần cho cả cụm.

    /// <summary>Sửa cả cụm ngày một lần — chỉ báo thay đổi một lần.</summary>
    public void SetDates(DateTime start, DateTime finish)
    {
        var oldStart = _start; var oldFinish = _finish; var oldDuration = _duration;
        // The old values are compared after the core update so that a call which snaps back to the
        // current dates raises no notifications at all.
        SetDatesCore(start, finish);
        if (oldStart != _start || oldFinish != _finish || oldDuration != _duration)
            NotifyDates();
    }

    /// <summary>Dời Start, giữ nguyên Duration.</summary>
    public void MoveStartKeepDuration(DateTime start) => Start = start;

    /// <summary>
    /// This writes the fields only and raises nothing. Callers decide whether to notify, which lets
    /// batch updates notify once.
    /// </summary>
    private void SetDatesCore(DateTime start, DateTime finish)
    {
        if (IsMilestone)
        {
            _start = _calendar.SnapPoint(start);
            _finish = _start;
            return;
        }

        if (IsSummary)
        {
            // Summary: không neo theo lịch, chỉ chống đảo ngược.
            _start = start;
            // An inverted summary span collapses to a single point at the start. It is not
            // swapped.
            _finish = finish < start ? start : finish;
            _duration = _calendar.WorkDays(_start, _finish);
            return;
        }

        // Task thường: neo cả ngày bắt đầu (mở đầu buổi) lẫn ngày kết thúc (chính xác tới giờ).
        _start = _calendar.SnapStart(start);
        var fd = _calendar.SnapFinish(finish);
        // The finish is clamped to the end of the start's day, which is the same rule the Finish
        // setter uses, so both paths give the same result.
        if (fd < _start) fd = _calendar.EndOfDay(_start.Date);
        _finish = fd;
        _duration = Math.Max(1, _calendar.WorkDays(_start, _finish));
    }

    private void NotifyDates()
    {
        OnPropertyChanged(nameof(Start));
        OnPropertyChanged(nameof(Finish));
        OnPropertyChanged(nameof(Duration));
        OnPropertyChanged(nameof(StartDate));
        OnPropertyChanged(nameof(FinishDate));
        // PeoplePerDay is derived from Duration, so every date change has to refresh it as well.
        OnPropertyChanged(nameof(PeoplePerDay)); // Duration changed => pax/day (auto) changes
        OnPropertyChanged(nameof(Status));       // Overdue check đổi theo Finish
    }

    public string PredecessorStr
    {
        get => _predecessorStr;
        set { _predecessorStr = value; OnPropertyChanged(nameof(PredecessorStr)); }
    }

    // ──────── Labor resource properties ────────

    /// <summary>Tổng công lao động (người-ngày).</summary>
    public double TotalManDays
    {
        get => _totalManDays;
        set
        {
            // Changes smaller than 0.001 man-days are ignored, which keeps repeated edits from
            // re-raising notifications. Negative input is stored as 0.
            if (Math.Abs(_totalManDays - value) >= 0.001)
            {
                _totalManDays = Math.Max(0, value);
                OnPropertyChanged(nameof(TotalManDays));
                OnPropertyChanged(nameof(PeoplePerDay));          // auto-computed unless overridden
                OnPropertyChanged(nameof(IsPeoplePerDayOverridden));
            }
        }
    }

    /// <summary>
    /// Số người/ngày nhập tay (null = tự tính PeoplePerDay = ManDays/Duration; giá trị âm = bỏ ghi đè).
    /// </summary>
    public double? PeoplePerDayOverride
    {
        get => _peoplePerDayOverride;
        set
        {
            // Negative or null values clear the override. Zero is a valid override and pins the
            // rate at 0 people per day.
            _peoplePerDayOverride = value is >= 0 ? value : null;
            OnPropertyChanged(nameof(PeoplePerDayOverride));
            OnPropertyChanged(nameof(PeoplePerDay));
            OnPropertyChanged(nameof(IsPeoplePerDayOverridden));
        }
    }

    /// <summary>Số người/ngày áp dụng: giá trị nhập tay nếu có, ngược lại = ManDays/Duration.</summary>
    public double PeoplePerDay => _peoplePerDayOverride
        ?? (Duration <= 0 ? 0 : _totalManDays / Duration);

    /// <summary>true khi số người/ngày đã bị ghi đè tay thay vì tính theo công thức.</summary>
    public bool IsPeoplePerDayOverridden => _peoplePerDayOverride.HasValue;

    /// <summary>Bỏ ghi đè = quay về công thức tự động.</summary>
    public void ResetPeoplePerDayToAuto() => PeoplePerDayOverride = null;

    /// <summary>Average skill level (1.0 to 7.0).</summary>
    public double AvgSkillLevel
    {
        get => _avgSkillLevel;
        set
        {
            var val = Math.Clamp(value, 1.0, 7.0);
            // The value is clamped to the range 1.0 to 7.0 before the comparison. Out-of-range
            // input that clamps to the current value, or changes under 0.01, raises nothing.
            if (Math.Abs(_avgSkillLevel - val) >= 0.01)
            {
                _avgSkillLevel = val;
                OnPropertyChanged(nameof(AvgSkillLevel));
            }
        }
    }

    /// <summary>True if labor has been manually detailed.</summary>
    public bool IsLaborDetailed
    {
        get => _isLaborDetailed;
        set
        {
            if (_isLaborDetailed != value)
            {
                _isLaborDetailed = value;
                OnPropertyChanged(nameof(IsLaborDetailed));
            }
        }
    }

    /// <summary>Ngày bắt đầu kế hoạch GỐC — mốc tham chiếu so sánh.</summary>
    public DateTime BaselineStart
    {
        get => _baselineStart;
        // Only date-only values, with a time of 00:00, are snapped to the calendar start. A value
        // that carries a time is stored exactly. MinValue means no baseline is set.
        set => _baselineStart = value != DateTime.MinValue && value.TimeOfDay == TimeSpan.Zero
            ? _calendar.SnapStart(value) : value;
    }

    /// <summary>Ngày kết thúc kế hoạch GỐC.</summary>
    public DateTime BaselineFinish
    {
        get => _baselineFinish;
        set
        {
            var v = value;
            if (v != DateTime.MinValue && v.TimeOfDay == TimeSpan.Zero)
            {
                v = _calendar.SnapFinish(v);
                // The finish is clamped to the baseline start only when it was snapped. This
                // relies on BaselineStart being assigned first.
                if (_baselineStart != DateTime.MinValue && v < _baselineStart) v = _baselineStart;
            }
            _baselineFinish = v;
        }
    }

    /// <summary>True nếu đã đánh dấu mốc kế hoạch gốc.</summary>
    public bool HasBaseline => BaselineStart != DateTime.MinValue;

    /// <summary>Chi phí KẾ HOẠCH GỐC — <b>BAC</b> trong EVM; null = dùng TotalCost.</summary>
    public double? BaselineCost
    {
        get => _baselineCost;
        set
        {
            // NaN, infinity and negative values all clear the baseline, so BAC falls back to
            // TotalCost.
            var newV = value.HasValue && value.Value >= 0 && !double.IsNaN(value.Value) && !double.IsInfinity(value.Value)
                ? value.Value
                : (double?)null;
            if (_baselineCost == newV) return;
            _baselineCost = newV;
            OnPropertyChanged(nameof(BaselineCost));
            NotifyEvm();
        }
    }

    /// <summary>Tỷlệ hoàn thành 0–100 %.</summary>
    public double PercentComplete
    {
        get => _percentComplete;
        set
        {
            _percentComplete = Math.Clamp(value, 0, 100);
            OnPropertyChanged(nameof(PercentComplete));
            OnPropertyChanged(nameof(Status));
            NotifyEvm();
        }
    }

    private void NotifyEvm()
    {
        OnPropertyChanged(nameof(BAC));
        OnPropertyChanged(nameof(EarnedValue));
        OnPropertyChanged(nameof(CostVariance));
        OnPropertyChanged(nameof(CPI));
        OnPropertyChanged(nameof(EAC));
        OnPropertyChanged(nameof(ETC));
        OnPropertyChanged(nameof(VAC));
        OnPropertyChanged(nameof(SPI));
        OnPropertyChanged(nameof(ScheduleVariance));
        OnPropertyChanged(nameof(EVMStatus));
    }

    /// <summary>Trạng thái theo % hoàn thành và ngày kết thúc.</summary>
    public TaskStatus Status
    {
        // Completion at 100 wins over overdue. Past the finish, both started and unstarted work
        // count as Delayed. The result depends on the current day, so it only refreshes when a
        // notification fires.
        get => _percentComplete >= 100 ? TaskStatus.Completed
             : _percentComplete > 0 ? (DateTime.Today > Finish ? TaskStatus.Delayed : TaskStatus.InProgress)
             : DateTime.Today > Finish ? TaskStatus.Delayed : TaskStatus.NotStarted;
    }

    public string Resources
    {
        get => _resources;
        set { _resources = value; OnPropertyChanged(nameof(Resources)); }
    }

    /// <summary>Phân loại 4D: Construct / Demolish / Temporary / Paint.</summary>
    public Sim4DTaskType Sim4DType
    {
        get => _sim4DType;
        set { _sim4DType = value; OnPropertyChanged(nameof(Sim4DType)); OnPropertyChanged(nameof(Sim4DTypeStr)); }
    }

    public string Sim4DTypeStr => Sim4DType switch
    {
        Sim4DTaskType.Construct => "Construct",
        Sim4DTaskType.Demolish => "Demolish",
        Sim4DTaskType.Temporary => "Temporary",
        Sim4DTaskType.MaintenancePaint => "Paint",
        _ => "Construct"
    };

    /// <summary>AttachColor — Attach Begin color. Default green.</summary>
    public string AttachColor
    {
        get => _attachColor;
        set { _attachColor = value; OnPropertyChanged(nameof(AttachColor)); }
    }

    /// <summary>EndColor — Attach End color. Default gray.</summary>
    public string EndColor
    {
        get => _endColor;
        set { _endColor = value; OnPropertyChanged(nameof(EndColor)); }
    }

    /// <summary>Chi phí vật liệu (đ).</summary>
    public double MaterialCost
    {
        get => _materialCost;
        set { _materialCost = Math.Max(0, value); OnPropertyChanged(nameof(MaterialCost)); OnPropertyChanged(nameof(TotalCost)); NotifyEvm(); }
    }

    /// <summary>Hao phí nhân công (đ).</summary>
    public double LaborCost
    {
        get => _laborCost;
        set { _laborCost = Math.Max(0, value); OnPropertyChanged(nameof(LaborCost)); OnPropertyChanged(nameof(TotalCost)); NotifyEvm(); }
    }

    /// <summary>Chi phí máy thi công (MTC) — ca máy (đ).</summary>
    public double MachineCost
    {
        get => _machineCost;
        set { _machineCost = Math.Max(0, value); OnPropertyChanged(nameof(MachineCost)); OnPropertyChanged(nameof(TotalCost)); NotifyEvm(); }
    }

    /// <summary>Chi phí thầu phụ — nhà thầu phụ thực hiện (đ).</summary>
    public double SubCost
    {
        get => _subCost;
        set { _subCost = Math.Max(0, value); OnPropertyChanged(nameof(SubCost)); OnPropertyChanged(nameof(TotalCost)); NotifyEvm(); }
    }

    /// <summary>Tổng chi phí cần bỏ ra = Vật liệu + Nhân công + Máy/MTC + Thầu phụ.</summary>
    public double TotalCost => MaterialCost + LaborCost + MachineCost + SubCost;

    /// <summary>Giữ tương thích ngược (alias của TotalCost).</summary>
    public double Cost { get => TotalCost; set { } }

    /// <summary>Ngày bắt đầu THỰC TẾ — user nhập bằng tay.</summary>
    public DateTime ActualStart
    {
        get => _actualStart;
        set
        {
            // A date-only input is moved to the calendar's start of day so that the work-day gap
            // below compares like with like.
            _actualStart = value != DateTime.MinValue && value.TimeOfDay == TimeSpan.Zero
                ? _calendar.StartOfDay(value) : value;
            OnPropertyChanged(nameof(ActualStart));
            OnPropertyChanged(nameof(HasActualStart));
            OnPropertyChanged(nameof(ActualStartDisplay));
            OnPropertyChanged(nameof(ActualDelay));
        }
    }

    /// <summary>Ngày kết thúc THỰC TẾ — user chọn, nhập bằng tay.</summary>
    public DateTime ActualFinish
    {
        get => _actualFinish;
        set
        {
            // A date-only input is moved to the calendar's end of day.
            _actualFinish = value != DateTime.MinValue && value.TimeOfDay == TimeSpan.Zero
                ? _calendar.EndOfDay(value) : value;
            OnPropertyChanged(nameof(ActualFinish));
            OnPropertyChanged(nameof(HasActualFinish));
            OnPropertyChanged(nameof(ActualFinishDisplay));
        }
    }

    /// <summary>AC — Actual Cost: chi phí THỰC TẾ đã phát sinh (user tự nhập).</summary>
    public double ActualCost
    {
        get => _actualCost;
        set { _actualCost = Math.Max(0, value); OnPropertyChanged(nameof(ActualCost)); OnPropertyChanged(nameof(CostVariance)); OnPropertyChanged(nameof(CPI)); OnPropertyChanged(nameof(EAC)); OnPropertyChanged(nameof(ETC)); }
    }

    // Computed helpers for list column bindings.
    public bool HasActualStart { get => _actualStart != DateTime.MinValue; private set { } }
    public bool HasActualFinish { get => _actualFinish != DateTime.MinValue; private set { } }
    public string ActualStartDisplay { get => HasActualStart ? _actualStart.ToString("dd/MM/yyyy") : ""; private set { } }
    public string ActualFinishDisplay { get => HasActualFinish ? _actualFinish.ToString("dd/MM/yyyy") : ""; private set { } }
    /// <summary>
    /// The gap is signed, so an actual start earlier than the planned start gives a negative value.
    /// </summary>
    public int ActualDelay { get => !HasActualStart ? 0 : _calendar.WorkDaysBetween(Start, _actualStart); private set { } } // signed work-day gap

    /// <summary>BAC = Budget At Completion: baseline cost if set, otherwise TotalCost.</summary>
    public double BAC { get => _baselineCost ?? TotalCost; private set { } }

    // Giá trị tổng hợp cho công việc Summary.
    public double SummaryBAC
    {
        get => _summaryBAC;
        set { _summaryBAC = value; OnPropertyChanged(nameof(SummaryBAC)); OnPropertyChanged(nameof(EAC)); OnPropertyChanged(nameof(VAC)); OnPropertyChanged(nameof(EVMStatus)); }
    }
    public double SummaryEarnedValue
    {
        get => _summaryEarnedValue;
        set { _summaryEarnedValue = value; OnPropertyChanged(nameof(SummaryEarnedValue)); OnPropertyChanged(nameof(EarnedValue)); OnPropertyChanged(nameof(CostVariance)); OnPropertyChanged(nameof(CPI)); OnPropertyChanged(nameof(EAC)); OnPropertyChanged(nameof(SPI)); OnPropertyChanged(nameof(ScheduleVariance)); OnPropertyChanged(nameof(EVMStatus)); }
    }
    public double SummaryActualCost
    {
        get => _summaryActualCost;
        set { _summaryActualCost = value; OnPropertyChanged(nameof(SummaryActualCost)); OnPropertyChanged(nameof(CostVariance)); OnPropertyChanged(nameof(CPI)); OnPropertyChanged(nameof(EAC)); OnPropertyChanged(nameof(ETC)); OnPropertyChanged(nameof(EVMStatus)); }
    }

    // Summary dùng giá trị tổng hợp, task thường dùng giá trị riêng.
    private double EffectiveBAC { get => IsSummary ? _summaryBAC : BAC; }
    private double EffectiveAC { get => IsSummary ? _summaryActualCost : ActualCost; }

    // ──────── Cost Performance ────────
    /// <summary>EV — Earned Value = BAC × %Complete.</summary>
    public double EarnedValue { get => IsSummary ? _summaryEarnedValue : BAC * PercentComplete / 100.0; private set { } }
    /// <summary>CV — Cost Variance = EV - AC.</summary>
    public double CostVariance { get => EarnedValue - EffectiveAC; private set { } }
    /// <summary>CPI - Cost Performance Index = EV / AC.</summary>
    public double CPI { get => EffectiveAC > 0 ? EarnedValue / EffectiveAC : 1.0; private set { } }
    /// <summary>EAC - Estimate at Completion = BAC / CPI.</summary>
    public double EAC { get => CPI > 0 ? EffectiveBAC / CPI : EffectiveBAC; private set { } }
    /// <summary>ETC - Estimate to Complete = EAC - AC.</summary>
    public double ETC { get => Math.Max(0, EAC - EffectiveAC); private set { } }
    /// <summary>VAC - Variance at Completion = BAC - EAC.</summary>
    public double VAC { get => EffectiveBAC - EAC; private set { } }

    // ──────── Schedule Performance ────────
    /// <summary>PV — Planned Value.</summary>
    public double PlannedValue
    {
        get => _plannedValue;
        set { _plannedValue = value; OnPropertyChanged(nameof(PlannedValue)); OnPropertyChanged(nameof(ScheduleVariance)); OnPropertyChanged(nameof(SPI)); OnPropertyChanged(nameof(EVMStatus)); }
    }
    /// <summary>SV - Schedule Variance = EV - PV.</summary>
    public double ScheduleVariance { get => EarnedValue - _plannedValue; private set { } }
    /// <summary>SPI - Schedule Performance Index = EV / PV.</summary>
    public double SPI { get => _plannedValue > 0 ? EarnedValue / _plannedValue : 1.0; private set { } }

    /// <summary>Trạng thái EVM tổng hợp: chưa có BAC hoặc chưa thực hiện = NotStarted; còn lại 3 mức theo min(SPI,CPI).</summary>
    public EvmStatus EVMStatus
    {
        get
        {
            // The status takes the worse of the two indices. For example, SPI 0.95 and CPI 1.1
            // give Warning, and anything below 0.9 gives Critical.
            if (EffectiveBAC <= 0 || PercentComplete <= 0) return EvmStatus.NotStarted;
            var indicator = Math.Min(SPI, CPI);
            return indicator >= 1 ? EvmStatus.OnTrack
                 : indicator >= 0.9 ? EvmStatus.Warning : EvmStatus.Critical;
        }
        private set { }
    }

    /// <summary>Chế độ gắn 3D: Select | Auto | Find | Set.</summary>
    public string AttachMode { get => _attachMode; set { _attachMode = value; OnPropertyChanged(nameof(AttachMode)); OnPropertyChanged(nameof(AttachStatus)); OnPropertyChanged(nameof(AttachToolTip)); OnPropertyChanged(nameof(IsDynamicAttach)); } }
    /// <summary>Mô tả mode động (câu truy vấn Find / tên Set).</summary>
    public string AttachLabel { get => _attachLabel; set { _attachLabel = value ?? ""; OnPropertyChanged(nameof(AttachLabel)); OnPropertyChanged(nameof(AttachToolTip)); } }
    /// <summary>True khi dùng chế độ động (Find/Set).</summary>
    public bool IsDynamicAttach => AttachMode == "Find" || AttachMode == "Set";
    public string AttachStatus
    {
        get
        {
            // With no model elements linked, only the count of GalvoFen objects is shown. An empty
            // string means nothing is attached.
            if (LinkedIfcIds.Count == 0) return BeltarixLinkCount > 0 ? $"GalvoFen ({BeltarixLinkCount})" : "";
            var btxt = AttachMode switch { "Auto" => $"Auto ({LinkedIfcIds.Count})", "Find" => $"Find ({LinkedIfcIds.Count})", "Set" => $"Set ({LinkedIfcIds.Count})", _ => $"Select ({LinkedIfcIds.Count})" };
            return BeltarixLinkCount > 0 ? btxt + " +" + BeltarixLinkCount.ToString() : btxt;   // vd. "Auto (18) +3"
        }
    }
    public string AttachToolTip
    {
        get
        {
            var n = LinkedIfcIds.Count;
            // A missing-element line is added even when nothing is linked, so the user can see
            // that links were lost on reload.
            var miss = MissingIfcGuids.Count > 0 ? $"\n{MissingIfcGuids.Count:N0} cấu kiện đã gắn không còn trong mô hình đang nạp (theo GlobalId)" : "";
            var beltarix = BeltarixLinkCount > 0 ? $"\n{BeltarixLinkCount:N0} đối tượng GalvoFen (thiết bị, cây, tuyến rào, đường, cừ, hệ chống)" : "";
            if (n == 0) return BeltarixLinkCount > 0 ? $"Gắn {BeltarixLinkCount:N0} đối tượng GalvoFen (thiết bị, cây, tuyến rào, đường, cừ, hệ chống)" + miss
                                 : (MissingIfcGuids.Count > 0 ? "Chưa gắn cấu kiện 3D nào trong mô hình đang nạp." + miss
                                   : "Chưa gắn cấu kiện 3D. Chuột phải để Attach");
            var head = AttachMode switch
            {
                "Auto" => $"Gắn tự động (Auto Task): {n:N0} cấu kiện",
                "Find" => $"Gắn ĐỘNG theo điều kiện Find: {AttachLabel}\n{n:N0} cấu kiện, tự cập nhật khi mô hình thay đổi",
                "Set" => $"Gắn theo Set: {AttachLabel}\n{n:N0} cấu kiện (Search Set tự cập nhật khi mô hình thay đổi)",
                _ => $"Gắn cố định {n:N0} cấu kiện (Attach lựa chọn)"
            };
            return head + beltarix + miss;
        }
    }
    // Số đối tượng GalvoFen (không thuộc mô hình nạp) đã gắn với công việc.
    [JsonIgnore] public int BeltarixLinkCount { get; set; }

    /// <summary>
    /// The link lists are mutated in place, and those changes raise nothing. Callers must invoke
    /// this after editing LinkedIfcIds, MissingIfcGuids or BeltarixLinkCount.
    /// </summary>
    public void NotifyAttachChanged()
    {
        OnPropertyChanged(nameof(AttachStatus));
        OnPropertyChanged(nameof(AttachToolTip));
        OnPropertyChanged(nameof(LinkedIfcIds));
    }

    public string BimColor
    {
        get => _bimColor;
        set { _bimColor = value; OnPropertyChanged(nameof(BimColor)); }
    }

    public string Notes
    {
        get => _notes;
        set { _notes = value; OnPropertyChanged(nameof(Notes)); }
    }

    #region INotifyPropertyChanged

    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    #endregion
}
