using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using GalvoFen.Controls;
using GalvoFen.Models;
using GalvoFen.Services;
using GalvoFen.ViewModels;

namespace GalvoFen.TimeLiner
{
    /// <summary>
    /// Edit model for one Gantt task. Fields hold dialog-local copies; the task itself changes only
    /// in CommitChanges, and a project row (Level &lt; 0) commits only a rename.
    /// </summary>
    public class TaskEditVM : BaseEditVM
    {
        // ==== RAW fields ====
        private readonly GanttTask _originalTask;
        private readonly TimeLinerVM _parentVm;
        /// <summary>
        /// Re-entrancy guard: Start, Finish and Duration setters call each other, and this stops a
        /// change made by one from being recomputed back by another.
        /// </summary>
        private bool _syncing;
        private readonly WorkCalendar _cal;
        /// <summary>
        /// Date-only values seen at open, so commit can tell "date untouched" from "date changed"
        /// and keep the task's original time of day when untouched.
        /// </summary>
        private DateTime _origStartDate; // để so sánh: nếu Start không đổi => giữ nguyên giờ gốc
        private DateTime _origFinishDate;
        /// <summary>
        /// Type at open. Changing to or from Milestone forces the finish to be recomputed even if
        /// the finish date itself looks unchanged.
        /// </summary>
        private TaskType _originalTypeAtOpen; // loại task lúc mở dialog
        private string _name;
        private DateTime _start;
        private DateTime _finish;
        private int _duration;
        private double _percent;
        private TaskType _taskType;
        private string _predecessorStr;
        private Sim4DTaskType _sim4DType;
        private double _materialCost;
        private double _laborCost;
        private double _machineCost;
        private double _subCost;
        private DateTime? _actualStart;
        private DateTime? _actualFinish;
        private double _actualCost;

        // ==== Labor fields ====
        private double _totalManDays;
        private double? _peoplePerDayOverride;
        private double _avgSkillLevel;
        private bool _isLaborDetailed;
        private double _detailedSumManDays;

        // ==== Notes ====
        private string _notes;

        public TaskType[] AvailableTypes { get; } = new[]
        {
            TaskType.Task, TaskType.Milestone, TaskType.Summary
        };

        public Sim4DTaskType[] AvailableSim4DTypes { get; } = new[]
        {
            Sim4DTaskType.Construct, Sim4DTaskType.Demolish, Sim4DTaskType.Temporary,
            Sim4DTaskType.MaintenancePaint
        };

        public string[] AvailableSkillLevels { get; } = new[]
        {
            "1.0/7", "1.5/7", "2.0/7", "2.5/7", "3.0/7", "3.5/7", "4.0/7",
            "4.5/7", "5.0/7", "5.5/7", "6.0/7", "6.5/7", "7.0/7"
        };

        public TaskEditVM(GanttTask task, TimeLinerVM parentVm)
        {
            _originalTask = task;
            _parentVm = parentVm;
            // A task without its own calendar uses the default one, so duration and finish always
            // have a calendar to count working days against.
            _cal = task.Calendar ?? WorkCalendar.Default;

            _name = task.Name;
            _start = task.Start.Date;
            _finish = task.Finish.Date;
            _origStartDate = _start;
            _origFinishDate = _finish;
            _originalTypeAtOpen = task.TaskType;
            // Duration is never below 1, and a milestone counts as 1, so the finish computed from
            // start and duration is never before start.
            _duration = Math.Max(1, task.IsMilestone ? 1 : task.Duration);
            _percent = task.PercentComplete;
            _taskType = task.TaskType;
            _predecessorStr = task.PredecessorStr ?? "";
            _sim4DType = task.Sim4DType;
            _materialCost = task.MaterialCost;
            _laborCost = task.LaborCost;
            _machineCost = task.MachineCost;
            _subCost = task.SubCost;
            _actualStart = task.HasActualStart ? task.ActualStart.Date : (DateTime?)null;
            _actualFinish = task.HasActualFinish ? task.ActualFinish.Date : (DateTime?)null;
            _actualCost = task.ActualCost;
            _notes = task.Notes ?? "";

            _totalManDays = task.TotalManDays;
            _peoplePerDayOverride = task.PeoplePerDayOverride;
            // A stored skill of 0 or less is treated as unset and replaced by 3.5, the middle of
            // the 1.0 to 7.0 range used by AvgSkillLevel.
            _avgSkillLevel = task.AvgSkillLevel > 0 ? task.AvgSkillLevel : 3.5;
            _isLaborDetailed = task.IsLaborDetailed;

            WindowTitle = "Chỉnh sửa: " + task.Name;
        }

        // Dòng tổng dự án (Level < 0) được sửa TÊN = đổi tên tiến độ (tab).

        public bool IsProjectRow => _originalTask.Level < 0;
        public bool IsTaskRow => !IsProjectRow;

        public string NameLabel => IsProjectRow ? "Tên tiến độ:" : "Tên task:";

        public string NameHint => IsProjectRow
            ? "Dòng tổng dự án: đổi tên ở đây là đổi tên tiến độ (tên tab). Ngày và % tự tính từ các công tác."
            : "Tên công tác";
        public string Name { get => _name; set { _name = value; OnPropertyChanged(); } }
        public DateTime Start
        {
            get => _start;
            set
            {
                // Only the date part is kept; the time of day is reapplied from the calendar or
                // the original task at commit.
                var d = value.Date;
                if (_start == d) return;
                _start = d;
                OnPropertyChanged();
                // When another setter is already syncing, only store the value; recomputing here
                // would bounce the change back.
                if (_syncing) return;
                // Đổi ngày bắt đầu: giữ độ dài (ngày làm việc theo lịch công tác) → cập nhật ngày kết thúc
                _syncing = true;
                // A milestone finishes on its start date. Otherwise the finish is start plus
                // _duration working days, e.g. start Friday, 3 days, weekend off gives finish
                // Tuesday.
                Finish = _taskType == TaskType.Milestone
                    ? _start
                    : _cal.FinishFrom(_cal.StartOfDay(_start), _duration).Date;
                _syncing = false;
            }
        }
        public DateTime Finish
        {
            get => _finish;
            set
            {
                var d = value.Date;
                if (_finish == d) return;
                _finish = d;
                OnPropertyChanged();
                if (_syncing) return;
                // Đổi ngày kết thúc: tính lại số ngày làm việc theo lịch công tác
                _syncing = true;
                // Inclusive count of working days between the two dates, floored at 1, so a finish
                // before start still leaves duration at 1 rather than 0 or negative.
                _duration = Math.Max(1, _cal.WorkDays(_cal.StartOfDay(_start), _cal.EndOfDay(_finish)));
                // People per day depends on duration, so the labour fields must refresh whenever
                // duration moves.
                OnPropertyChanged(nameof(Duration));
                OnPropertyChanged(nameof(PeoplePerDay));
                OnPropertyChanged(nameof(PeoplePerDayAuto));
                OnPropertyChanged(nameof(OverrideStatusText));
                _syncing = false;
            }
        }

        // Số ngày làm việc (theo lịch) — sửa lại để đổi ngày kết thúc theo độ dài
        public int Duration
        {
            get => _duration;
            set
            {
                // Compared before clamping, so entering 0 or a negative value still stores 1 and
                // moves the finish.
                if (_duration == value) return;
                _duration = Math.Max(1, value);
                OnPropertyChanged();
                if (!_syncing)
                {
                    _syncing = true;
                    Finish = _cal.FinishFrom(_cal.StartOfDay(_start), _duration).Date;
                    _syncing = false;
                }
                OnPropertyChanged(nameof(PeoplePerDay));
                OnPropertyChanged(nameof(PeoplePerDayAuto));
                OnPropertyChanged(nameof(OverrideStatusText));
            }
        }
        public double Percent { get => _percent; set { _percent = Math.Clamp(value, 0, 100); OnPropertyChanged(); } }
        public TaskType TaskType { get => _taskType; set { _taskType = value; OnPropertyChanged(); } }
        public string PredecessorStr { get => _predecessorStr; set { _predecessorStr = value; OnPropertyChanged(); } }
        public Sim4DTaskType Sim4DType
        {
            get => _sim4DType;
            set { _sim4DType = value; OnPropertyChanged(); }
        }

        // ==== Chi phí (VNĐ) ====
        public double MaterialCost { get => _materialCost; set { _materialCost = Math.Max(0, value); OnPropertyChanged(); OnPropertyChanged(nameof(TotalCost)); } }
        public double LaborCost { get => _laborCost; set { _laborCost = Math.Max(0, value); OnPropertyChanged(); OnPropertyChanged(nameof(TotalCost)); } }
        public double MachineCost { get => _machineCost; set { _machineCost = Math.Max(0, value); OnPropertyChanged(); OnPropertyChanged(nameof(TotalCost)); } }
        public double SubCost { get => _subCost; set { _subCost = Math.Max(0, value); OnPropertyChanged(); OnPropertyChanged(nameof(TotalCost)); } }
        public double TotalCost => _materialCost + _laborCost + _machineCost + _subCost;

        // ==== Chi phí thực tế ====
        public DateTime? ActualStart { get => _actualStart; set { _actualStart = value; OnPropertyChanged(); } }
        public DateTime? ActualFinish { get => _actualFinish; set { _actualFinish = value; OnPropertyChanged(); } }
        public double ActualCost { get => _actualCost; set { _actualCost = Math.Max(0, value); OnPropertyChanged(); } }

        // ==== Labor edit props ====
        public double TotalManDays
        {
            get => _totalManDays;
            set
            {
                _totalManDays = Math.Max(0, value);
                OnPropertyChanged();
                OnPropertyChanged(nameof(PeoplePerDay));
                OnPropertyChanged(nameof(PeoplePerDayAuto));
            }
        }

        public double? PeoplePerDayOverride
        {
            get => _peoplePerDayOverride;
            set
            {
                // Negative values clear the override; 0 is kept as an explicit override.
                _peoplePerDayOverride = (value.HasValue && value.Value >= 0) ? value : null;
                OnPropertyChanged();
                OnPropertyChanged(nameof(PeoplePerDay));
                OnPropertyChanged(nameof(IsPeoplePerDayOverridden));
                OnPropertyChanged(nameof(OverrideStatusText));
            }
        }

        /// <summary>Số người/ngày tự tính = TotalManDays / max(1, duration).</summary>
        public double PeoplePerDayAuto
        {
            get
            {
                // Guard against division by zero; duration is already kept at 1 or more, this
                // repeats it for safety of the formula. Example: 20 man-days over 4 days gives 5
                // people per day.
                var dur = Math.Max(1, _duration);
                return _totalManDays / dur;
            }
        }

        /// <summary>Số người/ngày (UI edit). Set = override (hoặc clear override nếu = auto).</summary>
        public double PeoplePerDay
        {
            get
            {
                if (_peoplePerDayOverride.HasValue) return _peoplePerDayOverride.Value;
                return PeoplePerDayAuto;
            }
            set
            {
                // A value within 0.01 of the computed figure clears the override instead of
                // storing it, so typing back the auto value returns to auto mode.
                if (Math.Abs(value - PeoplePerDayAuto) < 0.01)
                {
                    PeoplePerDayOverride = null; // tự tính
                }
                else
                {
                    PeoplePerDayOverride = value; // override
                }
            }
        }

        public bool IsPeoplePerDayOverridden => _peoplePerDayOverride.HasValue;

        /// <summary>Khi đang override: hiện giá trị tự tính "(auto = X)"; không override: rỗng.</summary>
        public string OverrideStatusText =>
            IsPeoplePerDayOverridden
            ? $"(auto = {PeoplePerDayAuto:F1})"
            : "";

        public double AvgSkillLevel
        {
            get => _avgSkillLevel;
            set
            {
                var clamped = Math.Clamp(value, 1.0, 7.0);
                // Changes under 0.01 are ignored so the text and numeric forms do not keep firing
                // notifications at each other.
                if (Math.Abs(_avgSkillLevel - clamped) < 0.01) return;
                _avgSkillLevel = clamped;
                OnPropertyChanged();
                OnPropertyChanged(nameof(AvgSkillLevelText));
            }
        }

        /// <summary>String format "3.5/7" — set thì parse lại phần trước dấu "/".</summary>
        public string AvgSkillLevelText
        {
            get => _avgSkillLevel.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + "/7";
            set
            {
                if (string.IsNullOrWhiteSpace(value)) return;
                var parts = value.Split('/');
                // Only the part before "/" is read and a comma is accepted as decimal mark, so
                // "3,5/7", "3.5" and "3.5/7" all give 3.5; unparsable text leaves the value
                // unchanged.
                if (double.TryParse(parts[0].Trim().Replace(',', '.'),
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var d))
                {
                    AvgSkillLevel = d;
                }
            }
        }

        public bool IsLaborDetailed
        {
            get => _isLaborDetailed;
            set
            {
                if (_isLaborDetailed == value) return;
                _isLaborDetailed = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(IsSimpleMode));
                OnPropertyChanged(nameof(AvgSkillLevelEditable));
                OnPropertyChanged(nameof(ValidationWarningText));
                OnPropertyChanged(nameof(ValidationWarningVisible));
            }
        }

        /// <summary>Simple mode: khi KHÔNG detailed.</summary>
        public bool IsSimpleMode => !_isLaborDetailed;

        /// <summary>AvgSkillLevel editable khi SimpleMode. Khi Detailed, tự tính từ danh sách.</summary>
        public bool AvgSkillLevelEditable => !_isLaborDetailed;

        /// <summary>Tổng công từ LaborEditControl (Detailed mode).</summary>
        public double DetailedSumManDays
        {
            get => _detailedSumManDays;
            set
            {
                _detailedSumManDays = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(ValidationWarningText));
                OnPropertyChanged(nameof(ValidationWarningVisible));
            }
        }

        public string ValidationWarningText
        {
            get
            {
                if (!_isLaborDetailed) return "";
                var diff = _detailedSumManDays - _totalManDays;
                // Sums within half a man-day of the total count as matching, consistent with the
                // F0 display rounding.
                if (Math.Abs(diff) < 0.5)
                    return $"✓ Tổng phân chia: {_detailedSumManDays:F0} công (khớp)";
                return diff > 0
                    ? $"⚠ Tổng phân chia: {_detailedSumManDays:F0} công (vượt {diff:F0} công)"
                    : $"⚠ Tổng phân chia: {_detailedSumManDays:F0} công (thiếu {-diff:F0} công)";
            }
        }

        public bool ValidationWarningVisible
        {
            get
            {
                if (!_isLaborDetailed) return false;
                return Math.Abs(_detailedSumManDays - _totalManDays) >= 0.5;
            }
        }

        /// <summary>Set by the window: the detailed labour rows' error, or null when they are valid.</summary>
        public Func<string?>? LaborError { get; set; }

        // ==== Notes ====
        public string Notes { get => _notes; set { _notes = value; OnPropertyChanged(); } }

        protected override bool Validate(out string errorMessage)
        {
            if (string.IsNullOrWhiteSpace(Name))
            {
                errorMessage = IsProjectRow ? "Tên tiến độ không được để trống." : "Tên task không được để trống.";
                return false;
            }
            // Dòng tổng dự án: chỉ đổi tên, không ràng buộc ngày.
            if (IsProjectRow)
            {
                errorMessage = "";
                return true;
            }
            if (Finish < Start) { errorMessage = "Ngày kết thúc không được trước ngày bắt đầu."; return false; }
            if (TaskType == TaskType.Milestone && Finish != Start)
            {
                errorMessage = "Milestone phải có ngày bắt đầu và kết thúc giống nhau.";
                return false;
            }
            // Dates thực tế cũng phải hợp lệ
            if (_actualStart.HasValue && _actualFinish.HasValue && _actualFinish.Value < _actualStart.Value)
            {
                errorMessage = "Ngày kết thúc thực tế không được trước ngày bắt đầu thực tế.";
                return false;
            }
            // Soát lỗi công tác trước khi chuỗi predecessors thay đổi
            if ((PredecessorStr ?? "") != (_originalTask.PredecessorStr ?? ""))
            {
                // Parse to collect issues; errors are shown at most eight at a time.
                _parentVm.ParsePredecessors(_originalTask, PredecessorStr, out var issues);
                if (issues.Count > 0)
                {
                    errorMessage = "Công tác trước (Predecessors) có lỗi:\n- "
                        + string.Join("\n- ", issues.Take(8))
                        + (issues.Count > 8 ? "\n- ..." : "")
                        + "\n\nViết dạng: 2FS, 3SS+2, 1.2FF-1 "
                        + "(Lag tính bằng ngày làm việc, có thể ghi 3d; thêm nl để tính ngày lịch, vd 4FS+7nl).";
                    return false;
                }
            }
            // Detailed labour rows are checked here too, so invalid rows block the commit.
            if (IsLaborDetailed && LaborError?.Invoke() is string laborErr)
            { errorMessage = "Nhân công: " + laborErr; return false; }
            errorMessage = "";
            return true;
        }

        protected override void CommitChanges()
        {
            // ==== Dòng tổng dự án: chỉ đổi tên tiến độ (tab), không động tới ngày/%/chi phí ====
            if (IsProjectRow)
            {
                _parentVm.RenameSchedule(Name);
                return;
            }

            // Nếu user KHÔNG đổi ngày/loại so với giá trị gốc khi mở dialog,
            // thì GIỮ NGUYÊN giờ gốc của task (tránh ghi đè giờ lẻ bằng 00:00).
            var prevStart = _originalTask.Start;
            var prevFinish = _originalTask.Finish;

            _originalTask.Name = Name.Trim();
            _originalTask.TaskType = TaskType;

            // Ngày bắt đầu/kết thúc xử lý riêng: mỗi ngày chỉ đổi khi chính nó thay đổi.
            var newStart = Start.Date == _origStartDate && prevStart.Date == _origStartDate
                ? prevStart
                : _cal.StartOfDay(Start);
            // The finish keeps its stored time only when its date and the task type are both
            // unchanged; a finish before start is lifted to the start's end of day.
            var newFinish = TaskType == TaskType.Milestone
                ? newStart // milestone: cùng ngày
                : (Finish.Date == _origFinishDate && prevFinish.Date == _origFinishDate
                        && TaskType == _originalTypeAtOpen
                    ? prevFinish
                    : _cal.EndOfDay(Finish < Start ? Start : Finish));
            // Start and finish are applied together so the task never holds an intermediate pair
            // with finish before start.
            _originalTask.SetDates(newStart, newFinish);

            _originalTask.PercentComplete = Percent;
            _originalTask.Sim4DType = Sim4DType;
            _originalTask.MaterialCost = MaterialCost;
            _originalTask.LaborCost = LaborCost;
            _originalTask.MachineCost = MachineCost;
            _originalTask.SubCost = SubCost;
            // A cleared actual date is stored as DateTime.MinValue.
            _originalTask.ActualStart = _actualStart?.Date ?? DateTime.MinValue;
            _originalTask.ActualFinish = _actualFinish?.Date ?? DateTime.MinValue;
            _originalTask.ActualCost = ActualCost;
            _originalTask.Notes = Notes;

            // Labor edit persisted
            _originalTask.TotalManDays = TotalManDays;
            _originalTask.PeoplePerDayOverride = PeoplePerDayOverride;
            _originalTask.AvgSkillLevel = AvgSkillLevel;
            _originalTask.IsLaborDetailed = IsLaborDetailed;

            // In detailed mode the labour list is saved by the window after the dialog closes, so
            // it is not overwritten here.
            if (!IsLaborDetailed)
            {
                SyncSimpleModeLaborAssignment();
            }

            // Công tác trước — validate đã qua ParsePredecessors (an toàn để parse lại)
            if ((PredecessorStr ?? "") != (_originalTask.PredecessorStr ?? ""))
                _parentVm.SetPredecessorsFromString(_originalTask, PredecessorStr ?? "", false, false);

            // Đổi ngày bắt đầu bằng tay: giữ ngày đã nhập (bằng lag) để CPM không đẩy task.
            bool changedStart = _originalTask.Start != prevStart;
            if (changedStart)
                _parentVm.KeepManualStartByLag(_originalTask);
            // Recalc toàn bộ PV theo status date (PV phụ thuộc tiến độ + ngân sách đã đổi)
            GalvoFen.Services.EvmService.Instance.UpdateAllPV(_parentVm.Project, _parentVm.StatusDate);

            // The id is set only for the rebuild and refresh that follow, and cleared right after,
            // so only this pass treats the task as manually moved.
            _parentVm.ManualEditTaskId = changedStart ? _originalTask.Id : "";
            _parentVm.RebuildWbs();
            _parentVm.RefreshVisible();
            _parentVm.ManualEditTaskId = "";
            // Reload from the task because the rebuild may have shifted it; a dialog left open
            // would otherwise commit stale dates next time.
            SyncFromTaskAfterCommit();
        }

        /// <summary>Đồng bộ các field Start/Finish/Duration/Predecessors của VM từ
        /// _originalTask hiện tại SAU khi CPM (KeepManualStartByLag) đã có thể shift
        /// task.Start — để dialog giữ mở sẽ ghi đúng ngày mới lần sau.</summary>
        private void SyncFromTaskAfterCommit()
        {
            _syncing = true;
            try
            {
                _start = _originalTask.Start.Date;
                _finish = _originalTask.Finish.Date;
                _duration = Math.Max(1, _originalTask.IsMilestone ? 1 : _originalTask.Duration);
                _origStartDate = _start;
                _origFinishDate = _finish;
                _originalTypeAtOpen = _originalTask.TaskType;
                _predecessorStr = _originalTask.PredecessorStr ?? "";
                OnPropertyChanged(nameof(Start));
                OnPropertyChanged(nameof(Finish));
                OnPropertyChanged(nameof(Duration));
                OnPropertyChanged(nameof(PredecessorStr));
                OnPropertyChanged(nameof(PeoplePerDay));
                OnPropertyChanged(nameof(PeoplePerDayAuto));
            }
            finally { _syncing = false; }
        }

        /// <summary>
        /// Simple mode: tự đồng bộ LaborAssignment ở level ẩn.
        /// Algorithm:
        /// - Nếu TotalManDays ≤ 0.5: xoá LaborAssignments (task không cần labor)
        /// - Else: tạo/replace 1 LaborAssignment "Lao động phổ thông" với Count = PeoplePerDay làm tròn lên (tối thiểu 1)
        /// </summary>
        private void SyncSimpleModeLaborAssignment()
        {
            // Half a man-day or less means the task needs no labour, so every assignment is
            // removed.
            if (TotalManDays <= 0.5)
            {
                _originalTask.LaborAssignments.Clear();
                return;
            }

            // Fractional people round up, e.g. 2.3 per day becomes 3, with a minimum of 1.
            var peopleInt = (int)Math.Ceiling(PeoplePerDay);
            if (peopleInt < 1) peopleInt = 1;

            var la = new LaborAssignment
            {
                Role = "Lao động phổ thông",
                SkillLevel = AvgSkillLevel,
                Count = peopleInt,
                TaskId = _originalTask.Id,
            };

            // Simple mode always leaves exactly one assignment, replacing any detailed list.
            _originalTask.LaborAssignments.Clear();
            _originalTask.LaborAssignments.Add(la);
        }

        // ============================================================
        // VNĐ formatting helpers: định dạng chi phí theo văn hoá vi-VN;
        // giá trị 0 hiển thị rỗng.
        // ============================================================

        public static string FormatVnd(double v)
            => v == 0 ? "" : v.ToString("#,##0.##", _vnd);

        public static string FormatVndPlain(double v)
            => v == 0 ? "" : v.ToString("0.##", _vnd);

        /// <summary>Parse giá trị chi phí (vd "1.234,56" / "1 234.56") → số thực. Trả TRUE nếu OK.</summary>
        public static bool TryParseVnd(string s, out double v)
            => VndNumberParser.TryParse(s, out v);

        // Parse chi phí; không hợp lệ → 0
        public static double ParseVnd(string s)
            => TryParseVnd(s, out var v) ? v : 0;

        /// <summary>
        /// Vietnamese culture uses "." for thousands and "," for decimals, e.g. 1234567.5 shows as
        /// "1.234.567,5".
        /// </summary>
        private static readonly CultureInfo _vnd = new CultureInfo("vi-VN");
    }
}
