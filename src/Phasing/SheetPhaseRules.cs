using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using GalvoFen.Terrain;

namespace GalvoFen.Phasing
{
    /// <summary>
    /// Giai đoạn tự gắn cho tờ bản vẽ công trường chưa có giai đoạn: theo đợt đào của hố, theo
    /// giai đoạn đào hố, rồi theo ngày tiến độ tờ dùng trước đây (tra gần đúng).
    /// </summary>
    public static class SheetPhaseRules
    {
        /// <summary>Thông tin tờ trang gửi về: loại tờ, hố, tầng chống, đợt đào, ngày cũ (yyyy-MM-dd).</summary>
        public sealed class SheetInfo
        {
            public string Type { get; set; } = "";
            public string Pit { get; set; } = "";
            public int? Sl { get; set; }
            public int? St { get; set; }
            public string Day { get; set; } = "";
        }

        /// <summary>Dữ liệu giai đoạn của dự án, đọc một lần cho một lượt xét.</summary>
        public sealed class Ctx
        {
            public IReadOnlyList<PhaseWindow> Windows { get; init; } = Array.Empty<PhaseWindow>();
            public IReadOnlyList<PhaseElementOverride> Overrides { get; init; } = Array.Empty<PhaseElementOverride>();
            public IReadOnlyList<TerrainPit> Pits { get; init; } = Array.Empty<TerrainPit>();

            /// <summary>Có giai đoạn thật (ngoài hiện trạng).</summary>
            public bool HasPhases => Windows.Any(w => !w.IsExisting);

            public PhaseWindow? Find(string? id) => id == null ? null : Windows.FirstOrDefault(w => w.Id == id);

            /// <summary>Null khi chưa mở dự án có giai đoạn.</summary>
            public static Ctx? Create()
            {
                try
                {
                    var s = PhaseService.Instance;
                    if (!s.HasProject) return null;
                    IReadOnlyList<TerrainPit> pits;
                    try { pits = TerrainService.Instance.Doc.Pits; } catch { pits = Array.Empty<TerrainPit>(); }
                    return new Ctx { Windows = s.Windows(s.MasterProject(out _)), Overrides = s.Store.Overrides, Pits = pits };
                }
                catch { return null; }
            }
        }

        /// <summary>Id giai đoạn cho tờ, hoặc null khi không luật nào khớp.</summary>
        public static string? Auto(Ctx ctx, SheetInfo s)
        {
            if (ctx == null || s == null || !ctx.HasPhases) return null;
            if (s.Pit.Length > 0)
            {
                var pit = ctx.Pits.FirstOrDefault(p => p.Id == s.Pit);
                // Tờ của một đợt đào: giai đoạn của đợt đó.
                var stages = pit?.Dig?.Stages;
                if (s.St is int st && stages != null && st >= 0 && st < stages.Count && ctx.Find(stages[st].PhaseId) is { } ws) return ws.Id;
                // Tờ của cả hố: giai đoạn đào hố.
                var ov = ctx.Overrides.FirstOrDefault(o => o.Key == TerrainPhaseDates.PitPrefix + s.Pit);
                if (ctx.Find(ov?.CreatedPhaseId) is { } wp) return wp.Id;
                // Hố chưa gắn giai đoạn mà các đợt có: đợt đầu.
                if (stages?.Select(x => ctx.Find(x.PhaseId)).FirstOrDefault(w => w != null) is { } wf) return wf.Id;
            }
            return ByDay(ctx, s.Day);
        }

        /// <summary>Giai đoạn (lá sâu nhất) chứa ngày; ngoài mọi khoảng thì giai đoạn kết thúc gần ngày nhất.</summary>
        private static string? ByDay(Ctx ctx, string day)
        {
            if (!DateTime.TryParseExact(day, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)) return null;
            var real = ctx.Windows.Where(w => !w.IsExisting).ToList();
            var hit = real.Where(w => w.Start <= d && d <= w.End).OrderByDescending(w => w.Level).ThenBy(w => w.End - w.Start).FirstOrDefault();
            if (hit != null) return hit.Id;
            return real.Where(w => !w.IsParent).OrderBy(w => Math.Abs((w.End - d).TotalDays)).FirstOrDefault()?.Id;
        }
    }
}
