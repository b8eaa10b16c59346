using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using GalvoFen.Phasing;
using GalvoFen.Services;
using GalvoFen.TimeLiner;

namespace GalvoFen.Schedules
{
    /// <summary>
    /// Lọc HẠNG MỤC ở bảng lịch theo bộ lọc giai đoạn — dùng chung cho mọi bảng
    /// (Khối lượng, Nhà thầu, sau này Tiến độ…). Bỏ ở đây = chuỗi sau (lần tạm, chiết
    /// tính) hết nhìn thấy → tách hạng mục hạ tầng khỏi bộ khối lượng bàn giao.
    /// </summary>
    internal sealed class SchedulePhaseFilter
    {
        public string PhaseName { get; private init; } = "";
        public string FilterName { get; private init; } = "";
        public string PhaseId { get; private init; } = "";

        public static SchedulePhaseFilter? Build(string? phaseId, string? filterId)
        {
            // No phase selected means no filtering at all; callers treat a null filter as keep
            // every row.
            if (string.IsNullOrEmpty(phaseId)) return null;
            try
            {
                var svc = PhaseService.Instance;
                if (!svc.HasProject) return null;
                // Without a master project an empty one is used, so windows and the index are
                // built from nothing rather than throwing.
                var master = svc.MasterProject(out var vm) ?? new Models.GanttProject();
                var windows = svc.Windows(master);
                var win = windows.FirstOrDefault(x => x.Id == phaseId);
                if (win == null) return null;

                var idx = svc.BuildIndex(master, vm);
                var flt = PhaseFilters.Get(svc.Store, filterId);
                return new SchedulePhaseFilter
                {
                    PhaseId = win.Id,
                    PhaseName = string.IsNullOrWhiteSpace(win.Code) || win.IsExisting
                        ? win.Name : win.Code + " " + win.Name,
                    FilterName = flt.Name,
                    _st = svc.Statuses(idx, win),
                    _flt = flt,
                    _unlinkedAs = svc.UnlinkedStatus(windows, win),
                    _e2l = PsetsDataService.Instance.GetExprToLocalMap(),
                };
            }
            catch (Exception) { return null; }
        }

        private Dictionary<string, PhaseStatus> _st = new(StringComparer.Ordinal);
        private PhaseFilterDef _flt = PhaseFilters.Get(null);
        private PhaseStatus _unlinkedAs;
        private Dictionary<int, int>? _e2l;

        /// <summary>Giữ hạng mục theo trạng thái giai đoạn? true = giữ (không lọc nổi).</summary>
        public bool Keep(QuantityRow? r)
        {
            // Rows whose label is not an integer cannot be looked up in the phase index, so they
            // are always kept.
            if (r == null || !int.TryParse(r.EntityLabel, NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out int rawExpr))
                return true;

            // DỰ ÁN MỚI: track giả + khóa DỰ ÁN ("beltarix:<hash>") — dedup theo phiên bản,
            // có phiên dở đủ lịch thì cả tiến độ và bóc khối lượng áp phase cho nó.
            if (PsetsDataService.IsBeltarixId(rawExpr))
            {
                string? ik = Services.BeltarixModelService.Instance.KeyOf(rawExpr);
                // An unknown key has no schedule to judge by, so the row stays visible.
                if (ik == null) return true;
                // m5: khối móng giao chung mã → khóa pit:MAKỆ: dự án móng nhận lịch
                // PIT; khối nổi (không móng) nhận lịch VÙNG của khối.
                foreach (var pkey in PhaseKeys(ik))
                    if (_st.TryGetValue(pkey, out var pst))
                        return KeepBeltarix(pkey, pst);
                return true;
            }
            // M1/M3: trên Bản sao, lịch tham chiếu chiếu gốc (e2l) → Bản gốc
            int lp = _e2l != null && _e2l.TryGetValue(rawExpr, out int mapped) ? mapped : rawExpr;
            PhaseStatus st = _st.TryGetValue(
                lp.ToString(CultureInfo.InvariantCulture),
                out var ps) ? ps : default;
            return _flt.ShowOf(PhaseFilters.Effective(st, _unlinkedAs)) != PhaseShow.Hide;
        }

        // Khóa lịch theo mã: cụ thể → cha (tách theo ':', tới hai phần đầu).
        // Hạ tầng: site:item/site:route/site:road đổi sang prefix riêng; khối đào
        // "dig:<mã>:…" cuối cùng nhận thêm lịch móng "pit:<mã>".
        internal static IEnumerable<string> PhaseKeys(string key)
        {
            // Infrastructure prefixes map to exactly one key and stop, so they never fall back to
            // a parent key.
            if (key.StartsWith("site:item:", StringComparison.Ordinal))
            { yield return "site:" + key.Substring("site:item:".Length); yield break; }
            if (key.StartsWith("site:route:", StringComparison.Ordinal))
            { yield return "route:" + key.Substring("site:route:".Length); yield break; }
            if (key.StartsWith("site:road:", StringComparison.Ordinal))
            { yield return "road:" + key.Substring("site:road:".Length); yield break; }
            // Example: "dig:A:3" yields "dig:A:3", "dig:A", then "pit:A"; a key with no ':' yields
            // nothing.
            string[] p = key.Split(':');
            for (int n = p.Length; n >= 2; n--)
                yield return string.Join(":", p, 0, n);
            if (p.Length >= 2 && p[0] == "dig")
                yield return "pit:" + p[1];   // project móng: một lịch "PIT:<mã project>"
        }

        // m4: Dự án mới (site:item:…) CHỈ theo lịch riêng — không nhận fallback tổng:
        // trạng thái chưa gán lịch coi là Gone (nếu lịch tổng là Gone) hoặc Future.
        private bool KeepBeltarix(string key, PhaseStatus s)
        {
            // Unlinked statuses here resolve only to Gone or Future, never to the general unlinked
            // status itself.
            PhaseStatus eff = PhaseFilters.Effective(s, _unlinkedAs == PhaseStatus.Gone
                ? PhaseStatus.Gone : PhaseStatus.Future);
            // Khối móng (pit:PIT:X) gom CẢ khối nổi trên (site-ref kéo pl "pit:"):
            // đào X còn Future ⇒ khối nổi cũng bị coi Chưa làm → bỏ.
            if (key.StartsWith("pit:", StringComparison.Ordinal) && eff == PhaseStatus.Future)
                return false;
            return _flt.ShowOf(eff) != PhaseShow.Hide;
        }

        /// <summary>
        /// The filter name is added in parentheses only when it is non-empty.
        /// </summary>
        public string Describe() =>
            "Giai đoạn " + PhaseName + (FilterName.Length > 0 ? " (" + FilterName + ")" : "");
    }
}
