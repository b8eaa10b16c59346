/*
 * Edit view model for a task's labor rows, following the same flow as LaborEditControl without UI
 * code. The constructor builds new entries from the task's assignments, or one placeholder row
 * with Count 0. The BaseEditVM overrides then check the rows and write them back. Only
 * CommitChanges changes the task, replacing its list with the rows that have a positive count and
 * a role.
 */
using System.Collections.Generic;
using System.Linq;
using GalvoFen.Models;
using GalvoFen.Services;
using GalvoFen.ViewModels;

namespace GalvoFen.Controls
{
    // -----------------------------------------------------------------------
    // ViewModel nhập nhân công cho một task: đọc, validate và lưu LaborAssignments.
    // -----------------------------------------------------------------------
    public class LaborInputVM : BaseEditVM
    {
        /// <summary>Danh sách chức danh — truyền vào, hoặc mặc định từ registry nếu rỗng.</summary>
        public List<string> AllRoles { get; }
        private readonly GanttTask _task;

        public LaborInputVM(GanttTask task, List<string> allRoles)
        {
            _task = task;
            // Null or empty input falls back to the registry list, whose first role seeds the
            // placeholder row.
            AllRoles = allRoles is { Count: > 0 } ? allRoles : LaborRoleRegistry.DefaultRoles;
            WindowTitle = "Nhân công: " + task.Name;

            // Working is filled here although it is declared further down; its initializer runs
            // before the constructor body, so the list already exists. Each source row becomes a
            // new entry, and a level of 0 or below is shown as 3.
            foreach (var src in task.LaborAssignments)
            {
                Working.Add(new LaborAssignment
                {
                    Role = src.Role,
                    SkillLevel = src.SkillLevel > 0 ? src.SkillLevel : 3,
                    Count = src.Count,
                    TaskId = src.TaskId,
                    EstimateItemId = src.EstimateItemId
                });
            }

            // Task mới (chưa có labor): hiển thị sẵn 1 dòng role đầu tiên với Count = 0,
            // dòng này không được lưu khi CommitChanges.
            if (Working.Count == 0 && AllRoles.Count > 0)
            {
                var firstRole = AllRoles[0];
                var lvl = LaborRoleService.Instance.GetByName(firstRole)?.DefaultLevel ?? 3;
                Working.Add(new LaborAssignment
                {
                    Role = firstRole,
                    SkillLevel = lvl,
                    Count = 0,
                    TaskId = task.Id,
                });
            }
        }

        public string TaskName => _task.Name;
        /// <summary>
        /// The day count is the raw whole-day difference, so a task whose Start and Finish fall on
        /// the same day shows 0.
        /// </summary>
        public string TaskDateRange => $"{_task.Start:dd/MM/yyyy} → {_task.Finish:dd/MM/yyyy}  " +
                                       $"({(_task.Finish - _task.Start).Days} ngày)";

        public List<LaborAssignment> Working { get; } = new();

        protected override bool Validate(out string errorMessage)
        {
            // A placeholder row with Count 0 and no role passes, as long as its level is within 1
            // to 7.
            foreach (var la in Working)
            {
                if (la.Count < 0) { errorMessage = "Số người không được âm."; return false; }
                if (la.Count > 0 && string.IsNullOrWhiteSpace(la.Role))
                    { errorMessage = "Có dòng nhân công chưa nhập chức danh."; return false; }
                if (la.SkillLevel is < 1 or > 7)
                    { errorMessage = "Bậc thợ phải trong khoảng 1-7."; return false; }
            }
            errorMessage = "";
            return true;
        }

        protected override void CommitChanges()
        {
            _task.LaborAssignments.Clear();
            foreach (var la in Working.Where(la => la.Count > 0 && !string.IsNullOrWhiteSpace(la.Role)))
                _task.LaborAssignments.Add(la);
        }
    }
}
