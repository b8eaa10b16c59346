using System;
using System.Collections.Generic;
using System.Linq;
using GalvoFen.Models;
using GalvoFen.Services;
using GalvoFen.Terrain;

namespace GalvoFen.Anim4D
{
    /// <summary>Một tiến độ (TimeLiner definition) để chọn công tác.</summary>
    public sealed class SiteTaskDef
    {
        public string Id { get; init; } = "";
        public string Name { get; init; } = "";
        public override string ToString() => Name;
    }

    /// <summary>Một công tác của tiến độ, chụp lại để tra ngày và nhãn.</summary>
    public sealed class SiteTaskRow
    {
        public string Id { get; init; } = "";
        public string Wbs { get; init; } = "";
        public string Name { get; init; } = "";
        public DateTime Start { get; init; }
        public DateTime Finish { get; init; }
        public bool IsSummary { get; init; }
        public int Level { get; init; }
        public string Label => TerrainTasks.Label(this);
    }

    /// <summary>Công tác đã chọn: ngày theo mốc, nhãn và tham chiếu "def|task|kind".</summary>
    public sealed class SitePickedTask
    {
        public DateTime Date { get; init; }
        public string TaskName { get; init; } = "";
        public string TaskRef { get; init; } = "";
    }

    /// <summary>
    /// Tra công tác của các tiến độ dự án cho mặt bằng, địa hình và giai đoạn. Tham chiếu
    /// "defId|taskId|kind" và nhãn dùng chung với TerrainTasks.
    /// </summary>
    public static class SiteTasks
    {
        public static List<SiteTaskDef> Definitions()
        {
            try { return TimeLinerService.Instance.Definitions.Select(d => new SiteTaskDef { Id = d.Id, Name = d.Name }).ToList(); }
            catch (Exception) { return new List<SiteTaskDef>(); }
        }

        /// <summary>Công tác của một tiến độ: bản đang mở (chưa lưu) trước, không thì bản đã lưu.</summary>
        public static List<SiteTaskRow> Load(string defId)
        {
            var list = new List<SiteTaskRow>();
            if (string.IsNullOrEmpty(defId)) return list;
            try
            {
                var p = TimeLiner.TimeLinerVM.TryGetLive(defId)?.Project;
                if (p == null)
                {
                    var gp = new GanttProject();
                    if (TimeLinerService.Instance.TryLoadProject(defId, gp)) p = gp;
                }
                if (p == null) return list;
                foreach (var t in p.Tasks)
                    list.Add(new SiteTaskRow
                    {
                        Id = t.Id ?? "", Wbs = t.WbsCode ?? "", Name = t.Name ?? "",
                        Start = t.Start.Date, Finish = t.Finish.Date, IsSummary = t.IsSummary, Level = t.Level,
                    });
            }
            catch (Exception) { }
            return list;
        }

        public static string MakeRef(string defId, string taskId, string kind) => TerrainTasks.MakeRef(defId, taskId, kind);

        /// <summary>Nhãn công tác kèm mốc (bắt đầu / kết thúc / sau kết thúc).</summary>
        public static string Label(SiteTaskRow t, string kind) => TerrainTasks.LabelOf(MakeRef("", t.Id, kind), t);

        /// <summary>Ngày của mốc: start = ngày đầu, finish = ngày cuối, after = ngày sau cuối, span = ngày đầu.</summary>
        public static DateTime DateOf(SiteTaskRow t, string kind) =>
            DateTime.FromOADate(TerrainTasks.DatesOf(MakeRef("", t.Id, kind), t.Start, t.Finish).start);

        /// <summary>Ngày + nhãn hiện hành của tham chiếu; null khi không còn công tác đó.</summary>
        public static (DateTime Date, string Name)? Resolve(string? taskRef, Dictionary<string, List<SiteTaskRow>>? cache = null)
        {
            var t = TerrainTasks.Find(taskRef, cache);
            if (t == null) return null;
            var kind = TerrainTasks.KindOf(taskRef!);
            return (DateOf(t, kind), Label(t, kind));
        }
    }
}
