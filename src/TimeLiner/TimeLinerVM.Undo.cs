/*
 * Provides undo support for the TimeLiner Gantt view model, plus small value holders for task
 * copy/paste and 4D video export. Undoable edits go through a private command interface with a
 * description and paired Undo/Redo; here it is implemented by a drag command that stores a task's
 * dates before and after a move or resize. A separate field snapshot captures a task's editable
 * values, labor assignments and incoming dependencies, so two snapshots can be compared and one
 * written back onto the task and project. The copy, paste-plan and export option classes only
 * carry values, except for a video length estimate.
 */
using GalvoFen.Models;
using GalvoFen.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;

namespace GalvoFen.TimeLiner
{
    /// <summary>
    /// VM cho cửa sổ TimeLiner — quản lý lịch Gantt.
    /// </summary>
    public partial class TimeLinerVM : BaseViewModel, IDisposable
    {
        /// <summary>
        /// Records one move or resize as two start/finish pairs, so Undo and Redo each write back a
        /// single pair; _isResize only changes the Description text.
        /// </summary>
        private sealed class DragTaskUndoCommand : IGanttUndoCommand
        {
            private readonly TimeLinerVM _vm;
            private readonly GanttTask _task;
            private readonly DateTime _oldStart, _oldFinish, _newStart, _newFinish;
            private readonly bool _isResize;

            public DragTaskUndoCommand(TimeLinerVM vm, GanttTask task, DateTime oldStart, DateTime oldFinish,
                                         DateTime newStart, DateTime newFinish, bool isResize)
            {
                _vm = vm; _task = task;
                _oldStart = oldStart; _oldFinish = oldFinish;
                _newStart = newStart; _newFinish = newFinish;
                _isResize = isResize;
            }

            public string Description => _isResize ? $"Đổi thời lượng: {_task.Name}" : $"Kéo di chuyển: {_task.Name}";
            public void Undo()
            {
                // The task is made the selection before RebuildWbs(true) and RefreshVisible run,
                // and Redo repeats the same order, so either direction leaves the view on the
                // affected task.
                _task.SetDates(_oldStart, _oldFinish);
                _vm.SelectedTask = _task;
                _vm.RebuildWbs(true);
                _vm.RefreshVisible();
            }
            public void Redo()
            {
                _task.SetDates(_newStart, _newFinish);
                _vm.SelectedTask = _task;
                _vm.RebuildWbs(true);
                _vm.RefreshVisible();
            }
        }

        /// <summary>
        /// Holds one task's editable values plus the dependencies whose successor is that task, so
        /// it can be compared with another snapshot via HasChangesComparedTo and written back with
        /// ApplyTo.
        /// </summary>
        private sealed class TaskFieldSnapshot
        {
            public string Name = "";
            public DateTime Start, Finish;
            public double PercentComplete;
            public TaskType TaskType;
            public Sim4DTaskType Sim4DType;
            public double MaterialCost, LaborCost, MachineCost, SubCost;
            public DateTime ActualStart, ActualFinish;
            public double ActualCost;
            public string Notes = "";
            public List<LaborAssignment> LaborAssignments = new List<LaborAssignment>();
            public double TotalManDays;
            public double? PeoplePerDayOverride;
            public double AvgSkillLevel;
            public List<TaskDependency> Predecessors = new List<TaskDependency>();
            public bool IsLaborDetailed;

            public static TaskFieldSnapshot Capture(GanttTask task, GanttProject project)
            {
                var s = new TaskFieldSnapshot
                {
                    Name = task.Name, Start = task.Start, Finish = task.Finish,
                    PercentComplete = task.PercentComplete, TaskType = task.TaskType,
                    Sim4DType = task.Sim4DType,
                    MaterialCost = task.MaterialCost, LaborCost = task.LaborCost,
                    MachineCost = task.MachineCost, SubCost = task.SubCost,
                    ActualStart = task.ActualStart, ActualFinish = task.ActualFinish,
                    ActualCost = task.ActualCost, Notes = task.Notes,
                    TotalManDays = task.TotalManDays,
                    PeoplePerDayOverride = task.PeoplePerDayOverride,
                    AvgSkillLevel = task.AvgSkillLevel,
                    IsLaborDetailed = task.IsLaborDetailed
                };
                // Assignments and dependencies are cloned so later edits to the live objects do
                // not change what the snapshot holds.
                foreach (var la in task.LaborAssignments)
                    s.LaborAssignments.Add(CloneLaborAssignment(la));
                // Only incoming links, where this task is the successor, are captured; links where
                // it is the predecessor are neither stored nor touched by ApplyTo.
                foreach (var d in project.Dependencies)
                    if (d.SuccessorId == task.Id)
                        s.Predecessors.Add(CloneDep(d));
                return s;
            }

            public void ApplyTo(GanttTask task, GanttProject project)
            {
                task.Name = Name;
                task.TaskType = TaskType;
                task.SetDates(Start, Finish);
                task.PercentComplete = PercentComplete;
                task.Sim4DType = Sim4DType;
                task.MaterialCost = MaterialCost;
                task.LaborCost = LaborCost;
                task.MachineCost = MachineCost;
                task.SubCost = SubCost;
                task.ActualStart = ActualStart;
                task.ActualFinish = ActualFinish;
                task.ActualCost = ActualCost;
                task.Notes = Notes;
                task.TotalManDays = TotalManDays;
                task.PeoplePerDayOverride = PeoplePerDayOverride;
                task.AvgSkillLevel = AvgSkillLevel;
                task.IsLaborDetailed = IsLaborDetailed;

                // The task's list is emptied and refilled with fresh clones, so applying the same
                // snapshot again later never shares LaborAssignment instances with the task.
                task.LaborAssignments.Clear();
                foreach (var la in LaborAssignments)
                    task.LaborAssignments.Add(CloneLaborAssignment(la));

                // ToList materialises the matches first because removing from project.Dependencies
                // while the Where query is still enumerating it would throw. All incoming links
                // are then replaced by the snapshot's, so a link added after capture disappears
                // and a deleted one comes back.
                foreach (var d in project.Dependencies.Where(d => d.SuccessorId == task.Id).ToList())
                    project.Dependencies.Remove(d);
                foreach (var d in Predecessors)
                    project.Dependencies.Add(CloneDep(d));
            }

            /// <summary>
            /// Returns true if any field differs. Doubles use a 0.001 tolerance, e.g.
            /// PercentComplete 50.0 vs 50.0005 counts as unchanged; strings, dates, the nullable
            /// PeoplePerDayOverride and dependency LagDays compare exactly. Lists compare counts
            /// first, then pairs in order, so the same items in a different order count as a
            /// change. Each `!...Any(x =&gt; x) == false` parses as `(!Any) == false`, which is
            /// just Any: true when some pair differs.
            /// </summary>
            public bool HasChangesComparedTo(TaskFieldSnapshot other) =>
                Name != other.Name ||
                Start != other.Start || Finish != other.Finish ||
                Math.Abs(PercentComplete - other.PercentComplete) > 0.001 ||
                TaskType != other.TaskType ||
                Sim4DType != other.Sim4DType ||
                Math.Abs(MaterialCost - other.MaterialCost) > 0.001 ||
                Math.Abs(LaborCost - other.LaborCost) > 0.001 ||
                Math.Abs(MachineCost - other.MachineCost) > 0.001 ||
                Math.Abs(SubCost - other.SubCost) > 0.001 ||
                ActualStart != other.ActualStart || ActualFinish != other.ActualFinish ||
                Math.Abs(ActualCost - other.ActualCost) > 0.001 ||
                Notes != other.Notes ||
                Math.Abs(TotalManDays - other.TotalManDays) > 0.001 ||
                PeoplePerDayOverride != other.PeoplePerDayOverride ||
                Math.Abs(AvgSkillLevel - other.AvgSkillLevel) > 0.001 ||
                IsLaborDetailed != other.IsLaborDetailed ||
                LaborAssignments.Count != other.LaborAssignments.Count ||
                !LaborAssignments.Zip(other.LaborAssignments, (a, b) =>
                    a.Role != b.Role || a.Count != b.Count || Math.Abs(a.SkillLevel - b.SkillLevel) > 0.001).Any(x => x) == false ||
                Predecessors.Count != other.Predecessors.Count ||
                !Predecessors.Zip(other.Predecessors, (a, b) =>
                    a.PredecessorId != b.PredecessorId || a.Type != b.Type ||
                    a.LagDays != b.LagDays || a.LagElapsed != b.LagElapsed).Any(x => x) == false;

            /// <summary>
            /// TaskId and EstimateItemId are copied unchanged, so the clone still points at the
            /// same task and estimate item as the source.
            /// </summary>
            private static LaborAssignment CloneLaborAssignment(LaborAssignment la) => new LaborAssignment
            {
                Role = la.Role, SkillLevel = la.SkillLevel, Count = la.Count,
                TaskId = la.TaskId, EstimateItemId = la.EstimateItemId
            };
            /// <summary>
            /// The clone keeps the original SuccessorId, so restored links attach to the same task
            /// the snapshot was captured from.
            /// </summary>
            private static TaskDependency CloneDep(TaskDependency d) => new TaskDependency
            {
                PredecessorId = d.PredecessorId, SuccessorId = d.SuccessorId,
                Type = d.Type, LagDays = d.LagDays, LagElapsed = d.LagElapsed
            };
        }

        /// <summary>
        /// One row of an undo/redo history list; StepsToApply is the count of Undo or Redo calls
        /// needed to reach this entry, and nothing in this class computes it.
        /// </summary>
        public sealed class UndoHistoryEntry
        {
            public string Label { get; set; } = "";
            public bool IsUndo { get; set; }
            /// <summary>Số bước Undo/Redo cần áp dụng để đi đến mục này.</summary>
            public int StepsToApply { get; set; }
        }

        /// <summary>
        /// Contract for an undoable edit: Description labels it, and Undo and Redo each reapply one
        /// stored state, as DragTaskUndoCommand does.
        /// </summary>
        private interface IGanttUndoCommand
        {
            string Description { get; }
            void Undo();
            void Redo();
        }
    }

    /// <summary>
    /// Kết quả sao chép task: danh sách task mới + thống kê
    /// </summary>
    public sealed class TaskCopyResult
    {
        /// <summary>Task mới đầu tiên được tạo</summary>
        public GalvoFen.Models.GanttTask? FirstNew { get; set; }
        /// <summary>Các task cụm của bản sao đầu tiên</summary>
        public List<GalvoFen.Models.GanttTask> FirstCopyTasks { get; } = new List<GalvoFen.Models.GanttTask>();
        /// <summary>
        /// These counters are filled in by the code that performs the copy; this class does not
        /// derive or cross-check them.
        /// </summary>
        public int Sources { get; set; }
        public int Copies { get; set; }
        public int Created { get; set; }
        public int LinksCreated { get; set; }
        public int LinksSkipped { get; set; }
        public List<string> Notes { get; } = new List<string>();
    }
    /// <summary>
    /// Kết quả kiểm tra dán (hợp lệ hay không) của các task đã sao chép lên đích.
    /// </summary>
    public sealed class TaskPastePlan
    {
        /// <summary>
        /// Ok and Error are independent settable values; nothing here keeps Error empty when Ok is
        /// true.
        /// </summary>
        public bool Ok { get; set; }
        public string Error { get; set; } = "";
        public GalvoFen.Models.GanttTask? Target { get; set; }
        public GalvoFen.Models.GanttTask? Anchor { get; set; }
        public int InsertAt { get; set; }
        public int LevelShift { get; set; }
        public bool AsChild { get; set; }
        public int NameOffset { get; set; }
        /// <summary>
        /// Nullable, so null means no follow-after date was set for the paste.
        /// </summary>
        public DateTime? FollowAfter { get; set; }
        public List<GalvoFen.Models.GanttTask> Sources { get; } = new();
        /// <summary>Mô tả vị trí đích.</summary>
        public string Where { get; set; } = "";
    }
    /// <summary>
    /// Tham số xuất Video4D.
    /// </summary>
    public sealed class Video4DExportOptions
    {
        /// <summary>
        /// From and To bound the schedule window that EstimateSeconds measures; other defaults are
        /// 1920x1080 at 30 fps.
        /// </summary>
        public DateTime From { get; set; }
        public DateTime To { get; set; }
        /// <summary>
        /// EstimateSeconds takes a rate like this as a parameter: a 70-day window at 7.0 days per
        /// second gives 10 s of animation plus HoldStartSec 1.0 and HoldEndSec 1.5, 11.5 s total.
        /// The span is clamped at 0 and the rate at 0.1, so To before From yields 2.5 s and a rate
        /// of 0 cannot divide by zero.
        /// </summary>
        public double DaysPerSecond { get; set; } = 7.0;
        public int Width { get; set; } = 1920;
        public int Height { get; set; } = 1080;
        public int Fps { get; set; } = 30;
        public bool ShowHud { get; set; } = true;
        public bool UseCameraSync { get; set; } = true;
        public bool WaitForModel { get; set; } = true;
        public bool FrameByFrame { get; set; } = true;
        /// <summary>Thời gian giữ cố định trước khi tiến độ chạy.</summary>
        public const double HoldStartSec = 1.0;
        /// <summary>Thời gian giữ cố định sau khi tiến độ chạy xong.</summary>
        public const double HoldEndSec = 1.5;
        /// <summary>
        /// Nullable optional caption text; null means none was given.
        /// </summary>
        public string? Caption { get; set; }
        /// <summary>Ước tính tổng thời lượng video (giây) cho cửa sổ [from, to], gồm 2 khung giữ cố định + hoạt ảnh.</summary>
        public static double EstimateSeconds(DateTime from, DateTime to, double daysPerSecond)
            => Math.Max(0, (to - from).TotalDays) / Math.Max(0.1, daysPerSecond) + HoldStartSec + HoldEndSec;
    }

}
