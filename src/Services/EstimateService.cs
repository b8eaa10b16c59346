using System;
using System.Collections.Generic;
using System.Linq;
using GalvoFen.Models;
using GalvoFen.Services.Estimates;

namespace GalvoFen.Services
{
    public class EstimateService
    {
        /// <summary>
        /// Lazy creation makes every caller share one instance with one set of active tables, so
        /// each reload replaces the tables for all callers.
        /// </summary>
        private static readonly Lazy<EstimateService> _instance = new(() => new EstimateService());
        public static EstimateService Instance => _instance.Value;

        /// <summary>
        /// Used to convert between hourly and per-shift prices; 8 hours make one shift.
        /// </summary>
        private const double HOURS_PER_SHIFT = 8d;

        // general cost tables: regulation code → basis key → work type key → table
        private readonly Dictionary<string, Dictionary<string, Dictionary<string, BracketLookup>>>
            _generalCostMatrix = new();

        // active general cost tables (work type key → table) for the current regulation + basis
        private readonly Dictionary<string, BracketLookup>
            _generalCostByWorkType = new();

        // Bảng tra Phi/Chi phí tư vấn — flat (no WorkType) — referenced by ConsultingFeeRegistry codes.
        private readonly Dictionary<string, BracketLookup>
            _consultingTables = new();

        // Fallback table for Chi phí quản lý dự án, used when no regulation/work-type table resolves.
        private BracketLookup? _projectMgmtTable;

        // ── Per-regulation × Work-Type matrix (canonical storage) ──
        /// <summary>
        /// matrix[ProjectMgmtRegulationCode][workTypeKey] = BracketLookup.
        /// The active slice is set by ReloadProjectMgmtTableForRegulation().
        /// </summary>
        private readonly Dictionary<string,
            Dictionary<string, BracketLookup>> _projectMgmtMatrix = new();

        /// <summary>Flat ACTIVE (work-type-keyed) view: workTypeKey → table.</summary>
        private readonly Dictionary<string, BracketLookup>
            _projectMgmtByWorkType = new();

        /// <summary>
        /// Per-work-type flat consulting tables, active for the current
        /// ConsultingRegulationCode. Key = work-type code (or "*" for C1),
        /// value = fee code → table.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, BracketLookup>>
            _consultingTablesByWorkType = new();

        /// <summary>Nested matrix: regCode → workTypeKey → feeCode → table.</summary>
        private readonly Dictionary<string,
            Dictionary<string, Dictionary<string, BracketLookup>>>
            _consultingMatrix = new();

        /// <summary>The regulation code whose tables are currently active.</summary>
        public string ActiveRegulationCode { get; private set; } = "";

        /// <summary>
        /// ORDERED regulation chain for the consulting tables — index 0 is the BASE, the last
        /// entry is the most-specific (effective) code. Set by <see cref="SetConsultingRegulationChain"/>.
        /// Loading layers every regulation whose index is ≤ the SELECTED code's index, so sub-regulations
        /// INHERIT their parent's fee tables and override only the items they redefine.
        /// </summary>
        private List<string> _consultingRegulationChain = new();

        // ── Khác (Rate/Hệ số) tables — flat / work-type reload ──
        private readonly Dictionary<string, BracketLookup>  _otherCostTables       = new();
        private readonly Dictionary<string, MixDesign>      _mixDesigns =
            new Dictionary<string, MixDesign>(StringComparer.OrdinalIgnoreCase);

        // ── Khác — Per-regulation × Work-Type matrix ──
        private readonly Dictionary<string,
            Dictionary<string,
                Dictionary<string, BracketLookup>>> _otherCostMatrix = new();
        private readonly Dictionary<string,
            Dictionary<string, BracketLookup>>   _otherCostActiveByWorkType = new();
        private readonly Dictionary<string, BracketLookup>
            _otherCostActive = new();

        /// <summary>Regulation code whose Khác tables are currently active.</summary>
        public string ActiveOtherCostRegulationCode { get; private set; } = "";

        /// <summary>
        /// ORDERED OtherCost regulation chain — same layering as consulting fees (base → effective).
        /// Set by <see cref="SetOtherCostRegulationChain"/>; sub-regulations inherit the parent's
        /// tables and override only the items they redefine.
        /// </summary>
        private List<string> _otherCostRegChain = new();

        private EstimateService() { }

        // ── General cost (chi phí chung) tables ─────────────────────────────

        /// <summary>
        /// Register a general cost table for (regulation, basis key, work type key).
        /// </summary>
        public void RegisterGeneralCostTableFor(string regulationCode, string basisKey, string workTypeKey, BracketLookup table)
        {
            // Blank keys and null tables are ignored silently. A repeat registration for the same
            // three keys replaces the earlier table.
            if (string.IsNullOrWhiteSpace(regulationCode) ||
                string.IsNullOrWhiteSpace(basisKey) ||
                string.IsNullOrWhiteSpace(workTypeKey) ||
                table == null) return;
            if (!_generalCostMatrix.TryGetValue(regulationCode, out var byBasis))
            {
                byBasis = new Dictionary<string, Dictionary<string, BracketLookup>>();
                _generalCostMatrix[regulationCode] = byBasis;
            }
            if (!byBasis.TryGetValue(basisKey, out var byWorkType))
            {
                byWorkType = new Dictionary<string, BracketLookup>();
                byBasis[basisKey] = byWorkType;
            }
            byWorkType[workTypeKey] = table;
        }

        /// <summary>
        /// Reload the active general cost tables for the given regulation and basis.
        /// </summary>
        public void ReloadGeneralCostTableFor(string regulationCode, GeneralCostBasis basis)
        {
            // The active set is cleared first, so a missing regulation or basis leaves no tables
            // active instead of leftovers from the previous project.
            _generalCostByWorkType.Clear();
            if (string.IsNullOrEmpty(regulationCode)) return;
            if (!_generalCostMatrix.TryGetValue(regulationCode, out var byBasis)) return;
            if (!byBasis.TryGetValue(basis.ToDbString(), out var byWorkType)) return;
            foreach (var kv in byWorkType)
                _generalCostByWorkType[kv.Key] = kv.Value;
        }

        /// <summary>
        /// Resolve the general cost table for a WorkType code: exact code, then main code,
        /// then group code, then "*" wildcard.
        /// </summary>
        private BracketLookup? ResolveGeneralCostTable(string? workTypeComposite)
        {
            // With no tables loaded, the result is null, so the caller leaves the rate untouched.
            if (_generalCostByWorkType.Count == 0) return null;

            BracketLookup? resolved = null;
            // Candidates are checked in order of increasing specificity, so each later hit
            // overrides an earlier one. The wildcard applies only when no group, main or exact key
            // is registered.
            if (_generalCostByWorkType.TryGetValue("*", out var wildcard))
                resolved = wildcard;

            if (!string.IsNullOrEmpty(workTypeComposite))
            {
                var (groupCode, mainCode, _) = WorkTypeRegistry.DecodeCode(workTypeComposite);
                if (!string.IsNullOrEmpty(groupCode) &&
                    _generalCostByWorkType.TryGetValue(groupCode, out var groupHit))
                    resolved = groupHit;
                if (!string.IsNullOrEmpty(mainCode) &&
                    _generalCostByWorkType.TryGetValue(mainCode, out var mainHit))
                    resolved = mainHit;
                // An exact match on the composite code is checked last, so it takes priority over
                // the main and group codes.
                if (_generalCostByWorkType.TryGetValue(workTypeComposite, out var exact))
                    resolved = exact;
            }
            return resolved;
        }

        /// <summary>
        /// Recompute the general cost rate. A sub-case key wins over the work-type
        /// lookup; the regional factor is applied when it differs from 1.
        /// </summary>
        public void UpdateGeneralCost(EstimateProject project)
        {
            if (project == null) return;
            ReloadGeneralCostTableFor(project.GeneralCostRegulationCode, project.GeneralCostBasis);

            BracketLookup? table = null;
            string subCaseKey = project.GeneralCostSubCaseKey;
            // A non-blank sub-case key that has a table bypasses the work-type resolution
            // entirely. A sub-case key with no table falls back to that resolution.
            if (!string.IsNullOrWhiteSpace(subCaseKey) &&
                _generalCostByWorkType.TryGetValue(subCaseKey, out var subCaseTable))
                table = subCaseTable;
            else
                table = ResolveGeneralCostTable(project.WorkType);
            // When no table resolves, the existing rate and applied factor stay as they were.
            if (table == null) return;

            double basis;
            // On a labor basis, the lookup uses total labor cost and ignores the override.
            // Otherwise, a positive override replaces the construction cost before VAT.
            if (project.GeneralCostBasis == GeneralCostBasis.LaborCost)
                basis = project.TotalLaborCost;
            else
                basis = project.GeneralCostLookupBasisOverride > 0
                    ? project.GeneralCostLookupBasisOverride
                    : project.ConstructionCostBeforeVat;

            double rate = table.Lookup(basis);
            double regionalFactor = project.GeneralCostRegionalFactor;
            // A factor of 0 or less is ignored. A factor within 1e-9 of 1 is also skipped, so the
            // applied factor is recorded as exactly 1.0.
            bool applyFactor = regionalFactor > 0 && Math.Abs(regionalFactor - 1) > 1e-9;
            if (applyFactor)
                rate *= regionalFactor;
            project.GeneralCostRate = rate;
            project.SetGeneralCostRateFactorApplied(applyFactor ? regionalFactor : 1.0);
        }

        /// <summary>Work-type keys of the currently active general cost tables.</summary>
        public IReadOnlyCollection<string> GetActiveGeneralCostKeys()
            => _generalCostByWorkType.Keys.ToList();

        /// <summary>
        /// Bases that have a general cost table for the given regulation and any of
        /// the sub-case / exact / main / group / "*" keys.
        /// </summary>
        public IReadOnlyList<GeneralCostBasis> GetAvailableGeneralCostBases(string? regulationCode, string? workTypeComposite, string? subCaseKey)
        {
            var result = new List<GeneralCostBasis>();
            if (string.IsNullOrEmpty(regulationCode) ||
                !_generalCostMatrix.TryGetValue(regulationCode, out var byBasis))
                return result;

            // Keys are gathered from most specific to least specific. The order does not change
            // the result here, since any one hit qualifies the basis.
            var keys = new List<string>();
            if (!string.IsNullOrWhiteSpace(subCaseKey))
                keys.Add(subCaseKey);
            if (!string.IsNullOrEmpty(workTypeComposite))
            {
                var (groupCode, mainCode, _) = WorkTypeRegistry.DecodeCode(workTypeComposite);
                keys.Add(workTypeComposite);
                if (!string.IsNullOrEmpty(mainCode)) keys.Add(mainCode);
                if (!string.IsNullOrEmpty(groupCode)) keys.Add(groupCode);
            }
            keys.Add("*");

            // Bases are returned in enum declaration order, and only those with a table under at
            // least one candidate key are included.
            foreach (GeneralCostBasis basis in Enum.GetValues(typeof(GeneralCostBasis)))
            {
                if (byBasis.TryGetValue(basis.ToDbString(), out var byWorkType) &&
                    keys.Any(k => byWorkType.ContainsKey(k)))
                    result.Add(basis);
            }
            return result;
        }

        /// <summary>Set the fallback C9 project-management table, used when no
        /// regulation/work-type table resolves.</summary>
        public void RegisterProjectMgmtTable(BracketLookup table)
        {
            // Passing null clears the fallback table, and UpdateProjectMgmt then returns without
            // writing a cost.
            _projectMgmtTable = table;
        }

        // ── Matrix registration overloads ──────────────────────────────────

        /// <summary>
        /// Register the C9 project-management cost table for a specific
        /// (regulation code, WorkTypeKey).
        /// </summary>
        public void RegisterProjectMgmtTableFor(string regulationCode, string workTypeKey, BracketLookup table)
        {
            // Blank keys and null tables are ignored. A repeat registration for the same pair
            // overwrites the earlier table.
            if (string.IsNullOrWhiteSpace(regulationCode) ||
                string.IsNullOrWhiteSpace(workTypeKey) ||
                table == null) return;
            if (!_projectMgmtMatrix.TryGetValue(regulationCode, out var byWorkType))
            {
                byWorkType = new Dictionary<string, BracketLookup>();
                _projectMgmtMatrix[regulationCode] = byWorkType;
            }
            byWorkType[workTypeKey] = table;
        }

        /// <summary>
        /// Reload the active ACTIVE flat dictionaries from the matrix for the
        /// chosen regulation code.
        /// </summary>
        public void ReloadProjectMgmtTableForRegulation(string regulationCode)
        {
            _projectMgmtByWorkType.Clear();
            if (string.IsNullOrEmpty(regulationCode)) return;
            if (!_projectMgmtMatrix.TryGetValue(regulationCode, out var byWorkType)) return;
            foreach (var kv in byWorkType)
                _projectMgmtByWorkType[kv.Key] = kv.Value;
        }

        /// <summary>
        /// Resolve the right C9 table for a given WorkType code under the
        /// currently-loaded regulation. Falls back through:
        ///   1. exact code match (e.g. "5.2.2.D" or "3.11.1.C")
        ///   2. Main code (Group.Category.Sub)
        ///   3. Group code (Group.Category)
        ///   4. "*" wildcard (defensive)
        /// </summary>
        private BracketLookup? ResolveProjectMgmtTable(string? workTypeComposite)
        {
            // The resolution order matches ResolveGeneralCostTable: wildcard, then group, then
            // main, then exact, with each later hit winning.
            if (_projectMgmtByWorkType.Count == 0) return null;

            BracketLookup? resolved = null;
            if (_projectMgmtByWorkType.TryGetValue("*", out var wildcard))
                resolved = wildcard;

            if (!string.IsNullOrEmpty(workTypeComposite))
            {
                var (groupCode, mainCode, _) = WorkTypeRegistry.DecodeCode(workTypeComposite);
                if (!string.IsNullOrEmpty(groupCode) &&
                    _projectMgmtByWorkType.TryGetValue(groupCode, out var groupHit))
                    resolved = groupHit;
                if (!string.IsNullOrEmpty(mainCode) &&
                    _projectMgmtByWorkType.TryGetValue(mainCode, out var mainHit))
                    resolved = mainHit;
                if (_projectMgmtByWorkType.TryGetValue(workTypeComposite, out var exact))
                    resolved = exact;
            }
            return resolved;
        }

        /// <summary>Đăng ký bảng tra cho từng loại chi phí tư vấn</summary>
        public void RegisterConsultingTable(string feeCode, BracketLookup table)
            => _consultingTables[feeCode] = table;

        /// <summary>Đăng ký bảng tra CP Khác (Rate/Hệ số lookup) cho 1 code.</summary>
        public void RegisterOtherCostTable(string code, BracketLookup table)
        {
            if (string.IsNullOrWhiteSpace(code) || table == null) return;
            _otherCostTables[code] = table;
        }

        /// <summary>
        /// Đăng ký bảng tra cho 1 cặp (loại công trình, feeCode).
        /// </summary>
        public void RegisterConsultingTableFor(string workTypeKey, string feeCode, BracketLookup table)
        {
            // No null checks are made here, so a null key or null table reaches the dictionary
            // directly.
            if (!_consultingTablesByWorkType.TryGetValue(workTypeKey, out var byCode))
            {
                byCode = new Dictionary<string, BracketLookup>();
                _consultingTablesByWorkType[workTypeKey] = byCode;
            }
            byCode[feeCode] = table;
        }

        /// <summary>
        /// 3-level register overload: caller provides ConsultingRegulationCode AND
        /// WorkTypeKey explicitly. Stored into <see cref="_consultingMatrix"/>.
        /// </summary>
        public void RegisterConsultingTableFor(string regulationCode, string workTypeKey, string feeCode, BracketLookup table)
        {
            if (!_consultingMatrix.TryGetValue(regulationCode, out var byWorkType))
            {
                byWorkType = new Dictionary<string, Dictionary<string, BracketLookup>>();
                _consultingMatrix[regulationCode] = byWorkType;
            }
            if (!byWorkType.TryGetValue(workTypeKey, out var byCode))
            {
                byCode = new Dictionary<string, BracketLookup>();
                byWorkType[workTypeKey] = byCode;
            }
            byCode[feeCode] = table;
        }

        /// <summary>
        /// Rebuild <see cref="_consultingTables"/> (the ACTIVE flat dictionary
        /// used by UpdateConsultingFee) from <see cref="_consultingTablesByWorkType"/>.
        /// Layers, in order:
        ///   1. wildcard "*"   (C1 universal)
        ///   2. group code
        ///   3. group code + "_L" + level
        ///   4. main code
        ///   5. exact code
        /// Each successive level overrides the previous one for fees it
        /// supplies. Fees absent at a deeper level keep their parent's value.
        /// </summary>
        public void ReloadConsultingTablesFor(string? workTypeComposite, string? levelCode = null)
        {
            // Layers are applied from least to most specific. Each CopyTablesInto overwrites only
            // the fee codes it holds, so deeper layers override their parents item by item.
            _consultingTables.Clear();
            // Walk the work-type hierarchy with registered-code checks,
            // NOT blind StartsWith prefix matching.
            if (string.IsNullOrEmpty(workTypeComposite))
            {
                // With no work type, only the universal wildcard fees are active.
                CopyTablesInto(_consultingTables, "*");
                return;
            }
            var (groupCode, mainCode, level) = WorkTypeRegistry.DecodeCode(workTypeComposite);
            CopyTablesInto(_consultingTables, "*");
            if (!string.IsNullOrEmpty(groupCode)) CopyTablesInto(_consultingTables, groupCode);
            if (!string.IsNullOrEmpty(groupCode) && !string.IsNullOrEmpty(level))
            {
                // For example, group "3.11" at level "2" gives the key "3.11_L2".
                var mainLevelKey = groupCode + "_L" + level;
                CopyTablesInto(_consultingTables, mainLevelKey);
            }
            if (!string.IsNullOrEmpty(mainCode)) CopyTablesInto(_consultingTables, mainCode);
            if (!string.IsNullOrEmpty(workTypeComposite)) CopyTablesInto(_consultingTables, workTypeComposite);
        }

        /// <summary>
        /// 3-level reload: switch ConsultingRegulationCode AND reload the active
        /// flat dictionaries so subsequent rate-change recomputes reference the
        /// chosen regulation. Caller should follow with
        /// ReloadConsultingTablesFor(workTypeComposite) to apply the work-type
        /// layer on top.
        /// </summary>
        public void ReloadConsultingTablesForRegulation(string regulationCode)
        {
            // Rebuilding from scratch keeps tables from a previously selected regulation from
            // lingering when the new chain lacks them.
            _consultingTablesByWorkType.Clear();
            ActiveRegulationCode = regulationCode ?? "";
            if (string.IsNullOrEmpty(regulationCode)) return;
            // Layer regulations from the BASE down to the SELECTED code: an inherited base carries a
            // value for every item; each later (more-specific) regulation overrides only what it
            // redefines. Absent a registered chain this is just the selected code.
            foreach (var reg in BuildConsultingLoadOrder(regulationCode))
            {
                // A regulation in the chain with no registered tables is skipped. Its parent's
                // tables remain in force.
                if (!_consultingMatrix.TryGetValue(reg, out var byWorkType)) continue;
                foreach (var wtKv in byWorkType)
                {
                    if (!_consultingTablesByWorkType.TryGetValue(wtKv.Key, out var byCode))
                    {
                        byCode = new Dictionary<string, BracketLookup>();
                        _consultingTablesByWorkType[wtKv.Key] = byCode;
                    }
                    foreach (var codeKv in wtKv.Value)
                        byCode[codeKv.Key] = codeKv.Value;
                }
            }
        }

        /// <summary>
        /// Declare the ORDERED regulation chain (base → effective) the consulting tables inherit
        /// through. Pass the whole set in load order; the loader filters it to the project's
        /// selected ConsultingRegulationCode and inherits from its earlier entries.
        /// </summary>
        public void SetConsultingRegulationChain(IEnumerable<string>? orderedCodes)
            => _consultingRegulationChain = orderedCodes?.Where(c => !string.IsNullOrWhiteSpace(c)).ToList() ?? new List<string>();

        /// <summary>
        /// Regulation codes to load for a selection, ordered BASE → SELECTED (top-down).
        /// Returns just <c>[selectedCode]</c> when no chain is registered or the code isn't in it.
        /// </summary>
        private List<string> BuildConsultingLoadOrder(string selectedCode)
        {
            // Example: with the chain [A, B, C] and C selected, the order is A, B, C. With B
            // selected, it is A, B. With an unknown D, it is just D.
            if (_consultingRegulationChain.Count == 0) return new List<string> { selectedCode };
            int idx = _consultingRegulationChain.FindIndex(
                c => string.Equals(c, selectedCode, StringComparison.OrdinalIgnoreCase));
            if (idx < 0) return new List<string> { selectedCode };
            return _consultingRegulationChain.Take(idx + 1).ToList();
        }

        /// <summary>Helper: copy a work-type sub-dict into <paramref name="target"/> without clearing.</summary>
        private void CopyTablesInto(Dictionary<string, BracketLookup> target, string workTypeKey)
        {
            if (!_consultingTablesByWorkType.TryGetValue(workTypeKey, out var src)) return;
            foreach (var kv in src) target[kv.Key] = kv.Value;
        }

        // ─── Recomputation APIs ───

        /// <summary>
        /// Tự động tính lại TẤT CẢ các loại chi phí cho dự án.
        /// Order:
        ///   1. General cost (iterated until the rate converges or cycles).
        ///   2. Project management, then consulting fees in three passes.
        ///   3. Khác items.
        /// </summary>
        public void UpdateAllRates(EstimateProject project)
        {
            if (project?.ActiveVersion == null) return;

            // ── Ensure the selected regulations are loaded as active BEFORE
            // any of the recompute steps below.
            ReloadConsultingTablesForRegulation(project.ConsultingRegulationCode);
            ReloadProjectMgmtTableForRegulation(project.ProjectMgmtRegulationCode);

            // ...AND ensure the active fee dictionaries reflect the current WorkType.
            ReloadConsultingTablesFor(project.WorkType, WorkTypeRegistry.DecodeCode(project.WorkType).Item3);

            // ── 0. General cost (result may move G_XD → iterate to convergence) ──
            UpdateGeneralCost(project);
            var rateSeen = new List<double> { project.GeneralCostRate };
            // The rate feeds back into the construction cost that is its own lookup basis, so it
            // is recomputed up to 12 more times. The loop stops when two successive rates agree
            // within 1e-9.
            for (int iter = 0; iter < 12; iter++)
            {
                double rateBefore = project.GeneralCostRate;
                UpdateGeneralCost(project);
                double rateNow   = project.GeneralCostRate;
                // The 1e-9 tolerance absorbs floating-point noise between passes; it is the same
                // tolerance used to detect a repeated rate.
                if (Math.Abs(rateNow - rateBefore) < 1e-9) break;
                // The rate has returned to a value already seen, so it is oscillating. For
                // example, with seen rates 0.065, 0.07, 0.068 and a new rate of 0.07, the rates
                // from the first 0.07 onward form the cycle, and the largest of them is kept.
                int seenIdx = rateSeen.FindIndex(r => Math.Abs(r - rateNow) < 1e-9);
                if (seenIdx >= 0)
                {
                    // The rate is overwritten directly, not through UpdateGeneralCost, so the
                    // applied regional factor is read first and written back afterwards to keep it
                    // unchanged.
                    var factor = project.GeneralCostRateFactorApplied; // preserve checkbox state
                    project.GeneralCostRate = rateSeen.Skip(seenIdx).Max();
                    project.SetGeneralCostRateFactorApplied(factor);
                    break;
                }
                rateSeen.Add(rateNow);
            }

            // ── 1. Project-level totals used by aggregate fees (PM + consulting) ──
            double gxd = project.ConstructionCostBeforeVatInTmdt;
            double gtb = project.EquipmentCost;

            UpdateProjectMgmt(project, gxdBeforeVat: gxd);

            // First pass — consulting fees whose basis is not an aggregate of other fees.
            // Fees based on other fees' amounts are deferred to later passes.
            foreach (var fee in project.ConsultingFees)
            {
                // PercentOfOtherFee fees need the final amounts of other fees, so they run last,
                // in the third pass.
                if (fee.Method == ConsultingFeeMethod.PercentOfOtherFee) continue; // 3rd pass
                var bt = ConsultingFeeRegistry.GetBasisType(fee.Code);
                // G_TV, G_KS and G_TMDT bases are totals that include other fees, so those fees
                // wait until every fee with a direct basis has its amount.
                if (bt == "G_TV" || bt == "G_KS" || bt == "G_TMDT") continue; // 2nd pass
                UpdateConsultingFee(fee, gxd, gtb, project);
            }

            // Second pass — table-lookup fees whose basis is a total of other fees
            // (G_TV / G_KS / G_TMDT).
            foreach (var fee in project.ConsultingFees)
            {
                // Only TableLookup fees set a rate in UpdateConsultingFee, so only they are run in
                // the second pass.
                if (fee.Method != ConsultingFeeMethod.TableLookup) continue;
                var bt = ConsultingFeeRegistry.GetBasisType(fee.Code);
                if (bt != "G_TV" && bt != "G_KS" && bt != "G_TMDT") continue;
                UpdateConsultingFee(fee, gxd, gtb, project);
            }

            // Third pass — fees that derive their basis from other fees'
            // computed amounts.
            foreach (var fee in project.ConsultingFees)
            {
                if (fee.Method == ConsultingFeeMethod.PercentOfOtherFee)
                    UpdateConsultingFeeFromOthers(fee, project);
            }

            // ── 3. Khác items ───
            ReloadOtherCostTablesForRegulation(project.OtherCostRegulationCode);
            ReloadOtherCostTablesFor(project.WorkType);
            UpdateOtherCosts(project, gxdBeforeVat: gxd, gtbCost: gtb);
        }

        /// <summary>
        /// Recompute the project-management cost (Chi phí quản lý dự án) from
        /// the bracket table. The lookup basis is G_XD+TB (value only, no VAT).
        /// </summary>
        /// <param name="project">Active project.</param>
        /// <param name="gxdBeforeVat">
        /// Optional G_XD value; when given, the basis is this value plus
        /// EquipmentCostBeforeVat. When omitted, falls back to
        /// <see cref="EstimateProject.ProjectMgmtBasis"/>.
        /// </param>
        public void UpdateProjectMgmt(EstimateProject project, double? gxdBeforeVat = null)
        {
            if (project == null) return;
            // A supplied G_XD value is combined with the equipment cost before VAT. This differs
            // from the gtb that UpdateAllRates passes to consulting fees, which is EquipmentCost.
            double basis = gxdBeforeVat.HasValue
                ? (gxdBeforeVat.Value + project.EquipmentCostBeforeVat)
                : project.ProjectMgmtBasis;

            // The fallback table is used only when the regulation/work-type lookup finds nothing.
            var lookup = ResolveProjectMgmtTable(project.WorkType) ?? _projectMgmtTable;
            // Without any table, the previous ProjectMgmtCost is kept as it is.
            if (lookup == null) return;
            double rate = lookup.Lookup(basis);
            double factors = project.ProjectMgmtCombinedFactor;
            // Example: a basis of 100,000,000,000 with a rate of 0.02 and a combined factor of 0.9
            // gives 1,800,000,000.
            project.ProjectMgmtCost = basis * rate * factors;
        }

        /// <summary>
        /// Cập nhật 1 loại chi phí tư vấn dựa trên tham số của dự án.
        /// </summary>
        public void UpdateConsultingFee(ConsultingFeeItem fee, double gxdBeforeVat, double gtb)
            => UpdateConsultingFee(fee, gxdBeforeVat, gtb, null);

        /// <summary>
        /// Variant overload that takes the EstimateProject (so it can resolve
        /// basis types that total other fees or the investment cost).
        /// If <paramref name="project"/> is null those bases resolve to 0.
        /// </summary>
        public void UpdateConsultingFee(ConsultingFeeItem fee, double gxdBeforeVat, double gtb,
                                        EstimateProject? project)
        {
            if (fee == null) return;
            var method = fee.Method;
            // Only TableLookup fees are recomputed here. Other methods keep their stored rate and
            // basis.
            if (method != ConsultingFeeMethod.TableLookup) return;

            var basisType = ConsultingFeeRegistry.GetBasisType(fee.Code);
            double basis;
            switch (basisType)
            {
                // This fee is excluded from its own total, so its amount never feeds back into its
                // own basis.
                case "G_TV":    // TỔNG CHI PHÍ TƯ VẤN before VAT (excluding this fee)
                    basis = ComputeConsultingTotalExcept(project, fee.Code);
                    break;
                case "G_KS":    // TỔNG CHI PHÍ KHẢO SÁT (TV.04+05+06) before VAT
                    basis = ComputeSurveyTotal(project);
                    break;
                case "G_TMDT":  // TỔNG MỨC ĐẦU TƯ
                    basis = project?.TotalInvestmentCost ?? 0;
                    break;
                case "G_XD+TB":
                    basis = gxdBeforeVat + gtb;
                    break;
                case "G_TB":
                    basis = gtb;
                    break;
                default:        // G_XD or anything else → G_XD before VAT
                    basis = gxdBeforeVat;
                    break;
            }
            // BasisValue is written before the table lookup, so it changes even when no table is
            // found.
            fee.BasisValue = basis;
            // TV.29 uses TV.09's table at 40% of its rate.
            if (string.Equals(fee.Code, "TV.29", StringComparison.OrdinalIgnoreCase))
            {
                if (_consultingTables.TryGetValue("TV.09", out var tv29ParentBasisTable))
                {
                    double tv09Rate = tv29ParentBasisTable.Lookup(basis);
                    fee.Rate = tv09Rate * 0.4;
                }
                return;
            }
            // A fee with no active table keeps its previous rate.
            if (_consultingTables.TryGetValue(fee.Code, out var table))
            {
                fee.Rate = table.Lookup(basis);
            }
        }

        /// <summary>
        /// TT09/2024 BIM cost ceiling. If the project has TV.30 (BIM cost) active,
        /// cap it at 50% × Σ(TV.07 + TV.08). Returns true when the factor was changed.
        /// Project must already have its consulting fees computed before calling this —
        /// otherwise C_TK reads as 0 and the cap zeros BIM.
        /// </summary>
        public static bool ApplyBimCeiling(EstimateProject? project)
        {
            if (project == null) return false;
            var bim = project.ConsultingFees.FirstOrDefault(
                f => string.Equals(f.Code, "TV.30", StringComparison.OrdinalIgnoreCase));
            // An inactive or absent BIM fee is never capped.
            if (bim == null || !bim.IsActive) return false;

            // Compute C_TK = Σ(TV.07 + TV.08)
            double cTk = 0;
            foreach (var f in project.ConsultingFees)
            {
                if (!f.IsActive) continue;
                switch (f.Code)
                {
                    case "TV.07":
                    case "TV.08":
                        cTk += f.Amount;
                        break;
                }
            }
            double cap = cTk * 0.5;
            // No design cost yet → BIM factor goes to 0.
            if (cTk <= 0)
            {
                if (bim.AdjustmentFactor > 0)
                {
                    bim.AdjustmentFactor = 0;
                    bim.Notes = "★ BIM cap: C_TK = 0 → HS = 0 (TT09/2024 yêu cầu BIM ≤ 50% × C_TK; chưa có TK thì chưa được tính BIM).";
                    return true;
                }
                return false;
            }

            double sestTotalBim = bim.SubEstimateTotal;
            // A non-positive sub-estimate total cannot be scaled, so the factor is left alone.
            if (sestTotalBim <= 0) return false;
            // Only lowering is done here. A factor already within the cap is never raised.
            if (sestTotalBim * bim.AdjustmentFactor <= cap) return false;

            // Example: TV.07 + TV.08 = 400,000,000 gives a cap of 200,000,000. With a sub-estimate
            // total of 500,000,000 and a factor of 1, the new factor is 0.4.
            double newFactor = cap / sestTotalBim;
            bim.AdjustmentFactor = newFactor;
            bim.Notes = $"★ BIM cap (TT09/2024 Mục 1): Σ SubItems = {sestTotalBim:N0}đ, " +
                        $"50% × C_TK = {cap:N0}đ → HS giảm xuống {newFactor:N3}.";
            return true;
        }

        /// <summary>Σ amounts of fees that are active and in scope for this project,
        /// excluding the given code. Used for the G_TV basis.</summary>
        private static double ComputeConsultingTotalExcept(EstimateProject? project, string excludeCode)
        {
            if (project == null) return 0;
            double total = 0;
            foreach (var f in project.ConsultingFees)
            {
                if (!f.IsActive) continue;
                // Out-of-scope fees are excluded, unlike ComputeSurveyTotal, which counts all
                // active survey fees.
                if (!project.IsConsultingFeeInScope(f.Code)) continue;
                if (string.Equals(f.Code, excludeCode, StringComparison.OrdinalIgnoreCase)) continue;
                total += f.Amount;
            }
            return total;
        }

        /// <summary>G_KS = Σ amounts of the active survey fees TV.04+05+06.</summary>
        private static double ComputeSurveyTotal(EstimateProject? project)
        {
            if (project == null) return 0;
            double total = 0;
            foreach (var f in project.ConsultingFees)
            {
                if (!f.IsActive) continue;
                switch (f.Code)
                {
                    case "TV.04":
                    case "TV.05":
                    case "TV.06":
                        total += f.Amount;
                        break;
                }
            }
            return total;
        }

        /// <summary>
        /// Variant: % methods driven off ANOTHER fee's computed amount. Caller must ensure
        /// the base fees have already been computed by the basis-pass
        /// (UpdateConsultingFee + UpdateAllRates sequencing).
        /// </summary>
        public void UpdateConsultingFeeFromOthers(ConsultingFeeItem fee, EstimateProject project)
        {
            if (fee == null || project == null) return;
            if (fee.Method != ConsultingFeeMethod.PercentOfOtherFee) return;
            // A blank base code clears the basis, so the fee's amount then follows from a basis of
            // 0.
            if (string.IsNullOrWhiteSpace(fee.BaseFeeCode))
            {
                fee.BasisValue = 0;
                return;
            }

            // Sum amounts of all referenced base codes. Supports 'XYZ+AB' for sums.
            var codes   = fee.BaseFeeCode.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            double total = 0;
            foreach (var baseCode in codes)
            {
                // Fees out of scope contribute 0 to the base sum.
                if (!project.IsConsultingFeeInScope(baseCode)) continue;
                // Only the first fee with the code counts, and an unknown code adds nothing.
                var baseFee = project.ConsultingFees.FirstOrDefault(f => string.Equals(f.Code, baseCode, StringComparison.OrdinalIgnoreCase));
                if (baseFee != null) total += baseFee.Amount;
            }
            fee.BasisValue = total;
        }

        /// <summary>
        /// Compute every table-lookup Khác item in a project: resolve its basis from
        /// BasisType, then look up its rate in the active Khác table for its code.
        /// </summary>
        public void UpdateOtherCosts(EstimateProject project,
                                     double? gxdBeforeVat = null, double? gtbCost = null)
        {
            if (project == null) return;
            double gxd = gxdBeforeVat       ?? project.ConstructionCostBeforeVatInTmdt;
            double gtb = gtbCost            ?? project.EquipmentCost;
            double cd  = project.CompensationCost;
            double gql = project.ProjectMgmtCostWithVat;
            double ctk = project.TotalConsultingCost;
            // For example, costs of 1, 50, 10, 2 and 3 give a TMĐT of 66, before the GK and GDP
            // items are added.
            double tmdt = cd + gxd + gtb + gql + ctk;   // TMĐT before GK & GDP

            foreach (var it in project.OtherCostItems)
            {
                if (it.Method != OtherCostMethod.TableLookup) continue;

                // Any unrecognised basis type, including a blank one, is treated as G_XD.
                double basisForTable = it.BasisType switch
                {
                    "G_TB"         => gtb,
                    "G_XD+TB"      => gxd + gtb,
                    "TMĐT_TRƯỚC_GK_GDP" => tmdt,
                    _              => gxd,
                };
                it.BasisValue = basisForTable;
                var table = ResolveOtherCostTable(it.Code);
                // Without a table, the item's previous rate is kept, though BasisValue is still
                // updated.
                if (table != null)
                    it.Rate = table.Lookup(basisForTable);
            }

        }

        /// <summary>
        /// Convert a unit price when the consumption unit is hours and the price is per
        /// shift/công (or the other way round). Other mismatches are left as they are.
        /// </summary>
        private static double AdjustPriceForUnitMismatch(double unitPrice, string? consumptionUnit, string? priceUnit)
        {
            // Zero and negative prices, which mean a price is missing, are passed through
            // unchanged.
            if (unitPrice <= 0) return unitPrice;
            string consUnit  = (consumptionUnit ?? "").Trim().ToLowerInvariant();
            string priceUnitNorm = (priceUnit ?? "").Trim().ToLowerInvariant();
            // Units are compared after trimming and lower-casing, so "Ca" and "ca " count as equal
            // and are not converted.
            if (consUnit.Length == 0 || priceUnitNorm.Length == 0 || consUnit == priceUnitNorm) return unitPrice;

            bool consumptionPerHour = consUnit == "giờ";
            bool pricePerShift      = priceUnitNorm == "ca" || priceUnitNorm == "công";
            // Example: 400,000 per shift, consumed in hours, becomes 50,000 per hour with 8 hours
            // per shift.
            if (consumptionPerHour && pricePerShift)
                return unitPrice / HOURS_PER_SHIFT;

            bool pricePerHour        = priceUnitNorm == "giờ";
            bool consumptionPerShift = consUnit == "ca" || consUnit == "công";
            if (pricePerHour && consumptionPerShift)
                return unitPrice * HOURS_PER_SHIFT;

            return unitPrice;
        }

        // =========================================================================
        //  ASSIGN / RE-PRICE — snapshot pipeline
        // =========================================================================

        /// <summary>
        /// Apply a norm to an EstimateItem: a snapshot copy of the norm's resources
        /// into item.Resources with current prices baked in.
        /// </summary>
        public void AssignNorm(EstimateItem? item, NormItem? norm, DateTime pricingDate, IPriceCatalog priceCatalog,
                               PricingLocation loc = default)
        {
            if (item == null || norm == null) return;

            item.NormCode    = norm.Code;
            item.Name        = norm.Name;
            item.Unit        = norm.Unit;
            item.PricingDate = pricingDate;
            // The old snapshot is discarded, so manual edits to consumption or price on this item
            // are lost.
            item.Resources.Clear();

            foreach (var nr in norm.Resources)
            {
                // Percent rows carry no price of their own. Their amount comes from
                // GroupBaseAmount, which is set at the end of this method.
                if (nr.IsPercentOfGroup)
                {
                    item.Resources.Add(new ResourceSnapshot
                    {
                        Type                 = nr.Type,
                        // percentOfGroup rows are derived, not a catalog resource — but their Name
                        // identifies the category to report under, so default a blank one.
                        Name                 = string.IsNullOrWhiteSpace(nr.Name)
                                                    ? (nr.Type == ResourceType.Machine ? "Máy khác" : "Vật liệu khác")
                                                    : nr.Name,
                        Unit                 = "%",
                        OriginalConsumption  = nr.Consumption,
                        Consumption          = nr.Consumption,
                        IsPercentOfGroup     = true,
                        GroupPercent         = nr.GroupPercent,
                        UnitPriceSnapshot    = 0,
                        PriceEntryId         = 0
                    });
                    continue;
                }

                // Semi-finished mix (Vữa / Bê tông) — explode into its mix-design components.
                if (nr.IsSemiFinished)
                {
                    // A semi-finished row with an unknown mix code is priced as an ordinary
                    // resource instead of being dropped.
                    var mix = FindMixDesign(nr.MixDesignCode);
                    if (mix != null)
                    {
                        foreach (var comp in ExplodeMixDesign(mix, nr.Consumption, pricingDate, priceCatalog, loc, item.Id))
                            item.Resources.Add(comp);
                        continue;
                    }
                    // No matching mix → fall through to standard Resource path.
                }

                // Resolve ResourceId: prefer the persisted one on NormResource; if it
                // is missing, look up by name in the master.
                string rid = nr.ResourceId;
                // The name lookup is used only when the norm has no stored id. If it fails, the id
                // is left empty and the row later shows as missing a price.
                if (string.IsNullOrEmpty(rid))
                    rid = EstimateContext.Instance?.ResourceMasterService?.ResolveIdByName(nr.Name, nr.Type) ?? "";

                // Effective labor grade for pricing + display.
                string? normLaborGrade = LaborGradeMath.Effective(nr.Type, nr.LaborGrade, nr.Name);
                var price = ResolvePrice(rid, nr.Type, pricingDate, priceCatalog, loc, normLaborGrade, item.Id);
                // Price-range tooltip, computed once here and snapshot-baked; re-pricing refreshes it.
                var applyTip = PriceRangeTooltipBuilder.Build(priceCatalog as PriceCatalogService,
                    rid, nr.Type, pricingDate, loc, price);
                item.Resources.Add(new ResourceSnapshot
                {
                    Type                 = nr.Type,
                    ResourceId           = rid,
                    Name                 = nr.Name,
                    Unit                 = nr.Unit,
                    OriginalConsumption  = nr.Consumption,
                    Consumption          = nr.Consumption,
                    LaborGrade           = normLaborGrade,
                    UnitPriceSnapshot    = AdjustPriceForUnitMismatch(price?.UnitPriceExVat ?? 0, nr.Unit, price?.Unit),
                    PriceEntryId         = price?.Id ?? 0,
                    SourceDocument       = price?.SourceDocument ?? "",
                    PriceSourceLocation  = PriceSourceLabeler.FromEntry(price),
                    AliasId              = applyTip.AliasId,
                    PriceTooltip         = applyTip.PriceTooltip,
                    MixDesignCode        = nr.MixDesignCode
                });
            }

            // Group sums must be computed after every priced row has been added, because percent
            // rows read their totals.
            RecomputeGroupPercents(item);
            item.InvalidateCostCache();
        }

        /// <summary>
        /// Stamp each percentOfGroup row with the sum of its type's non-% rows
        /// (its GroupBaseAmount).
        /// </summary>
        public void RecomputeGroupPercents(EstimateItem item)
            => RecomputeGroupPercentsStatic(item);

        /// <summary>
        /// Static util version — callable without instantiating EstimateService.
        /// </summary>
        public static void RecomputeGroupPercentsStatic(EstimateItem item)
        {
            if (item == null || item.Resources.Count == 0) return;

            // Group sums by ResourceType. Rows flagged IsPercentOfGroup are
            // EXCLUDED — they're our result, not an input to the sum.
            var sums = new Dictionary<ResourceType, double>();
            foreach (var r in item.Resources)
            {
                // Percent rows are left out of the sum; otherwise they would count toward their
                // own base.
                if (r.IsPercentOfGroup) continue;
                sums.TryGetValue(r.Type, out double running);
                sums[r.Type] = running + r.Amount;
            }

            // Store the per-row BASE on each percentOfGroup row for the UI.
            foreach (var r in item.Resources)
            {
                if (!r.IsPercentOfGroup) continue;
                // A type with no priced rows gives a base of 0.
                sums.TryGetValue(r.Type, out double typeBase);
                r.GroupBaseAmount = typeBase;  // store per-row BASE for UI rebase
            }
        }

        /// <summary>
        /// Re-price an item to a new pricing date — updates each non-% snapshot's
        /// price fields from the price catalog at the new date.
        /// </summary>
        public void RePriceItem(EstimateItem? item, DateTime newPricingDate, IPriceCatalog priceCatalog,
                                PricingLocation loc = default)
        {
            if (item == null) return;
            item.PricingDate = newPricingDate;
            foreach (var r in item.Resources)
            {
                // Percent rows keep their consumption and only have their base restamped
                // afterwards.
                if (r.IsPercentOfGroup) continue;   // result row — sums recomputed below
                // Backfill empty LaborGrade so re-pricing resolves a grade-matched price.
                if (r.Type == ResourceType.Labor && string.IsNullOrWhiteSpace(r.LaborGrade))
                    r.LaborGrade = LaborGradeMath.FromName(r.Name);
                var p = ResolvePrice(r.ResourceId, r.Type, newPricingDate, priceCatalog, loc, r.LaborGrade, item.Id);
                var tip = PriceRangeTooltipBuilder.Build(priceCatalog as PriceCatalogService,
                    r.ResourceId, r.Type, newPricingDate, loc, p);
                r.UnitPriceSnapshot   = AdjustPriceForUnitMismatch(p?.UnitPriceExVat ?? 0, r.Unit, p?.Unit); // UnitPriceSnapshot is EX-VAT
                r.PriceEntryId        = p?.Id ?? 0;
                r.SourceDocument      = p?.SourceDocument ?? "";
                // Keep the source label in sync with the price actually used.
                r.PriceSourceLocation = PriceSourceLabeler.FromEntry(p);
                // Refresh the price-range tooltip for the new pricing date too.
                r.AliasId             = tip.AliasId;
                r.PriceTooltip        = tip.PriceTooltip;
            }
            // Re-stamp GroupBaseAmount BEFORE notifying — the UI reads it directly.
            RecomputeGroupPercents(item);
            item.NotifyComputedChanged();
            item.InvalidateCostCache();   // re-priced snapshots → drop cached cost figures
        }

        // ── Mix design (semi-finished) registry ──
        /// <summary>
        /// Load mix designs into the service.
        /// </summary>
        public void LoadMixDesigns(IEnumerable<MixDesign> mixes)
        {
            _mixDesigns.Clear();
            // The registry is cleared first, so a null input leaves no mixes loaded.
            if (mixes == null) return;
            foreach (var m in mixes)
                if (!string.IsNullOrWhiteSpace(m.ShortCode))
                    _mixDesigns[m.ShortCode] = m;
        }

        /// <summary>Lookup a mix design by short code (case-insensitive). Returns null if not found.</summary>
        public MixDesign? FindMixDesign(string shortCode)
        {
            if (string.IsNullOrWhiteSpace(shortCode)) return null;
            return _mixDesigns.TryGetValue(shortCode, out var m) ? m : null;
        }

        /// <summary>Total mixes available — for diagnostics.</summary>
        public int MixDesignCount => _mixDesigns.Count;

        /// <summary>
        /// Explode a mix-design into its component ResourceSnapshots, applying:
        ///  - Cement-% additives: cement consumption × dosage
        ///  - Water reduction: factor × consumption × (1 − reduction) for water-affected rows
        ///  - Everything else: factor × consumption
        /// <paramref name="factorVua"/> is the per-item amount of the mix.
        /// </summary>
        public List<ResourceSnapshot> ExplodeMixDesign(MixDesign mix, double factorVua,
                                                       DateTime pricingDate, IPriceCatalog priceCatalog,
                                                       PricingLocation loc = default, string? estimateItemId = null)
        {
            var result = new List<ResourceSnapshot>();
            if (mix == null || mix.Components.Count == 0) return result;

            // Step 1 — cement consumption (base for cement-percent additives)
            double cementConsumption = 0;
            var cement = mix.FindCementComponent();
            // Example: 300 kg of cement per unit of mix with a factor of 0.5 gives a cement base
            // of 150.
            if (cement != null) cementConsumption = cement.Consumption * factorVua;

            // Step 2 — water reduction from the mix's additive.
            double waterReduction = ResolveWaterReduction(mix);

            // Step 3 — emit each component snapshot, priced by its catalog item code.
            foreach (var comp in mix.Components)
            {
                double consumption;
                if (comp.IsCementPercentAdditive)
                {
                    double pct = ResolveAdditiveDosage(comp);
                    // Additive dosage is taken as a fraction of cement consumption, not of the mix
                    // amount. Example: 150 × 0.01 = 1.5.
                    consumption = cementConsumption * pct;
                }
                else if (comp.IsWaterAffectedByAdditive && waterReduction > 0)
                {
                    // Example: water of 200 × 0.5 with a reduction of 0.1 gives 90.
                    consumption = comp.Consumption * factorVua * (1 - waterReduction);
                }
                else
                {
                    consumption = comp.Consumption * factorVua;
                }

                string matId = comp.ResourceId;
                var matPrice = ResolvePrice(matId, ResourceType.Material, pricingDate, priceCatalog, loc, "", estimateItemId);
                var matTip = PriceRangeTooltipBuilder.Build(priceCatalog as PriceCatalogService,
                    matId, ResourceType.Material, pricingDate, loc, matPrice);
                result.Add(new ResourceSnapshot
                {
                    Type                = ResourceType.Material,
                    ResourceId           = matId,
                    Name                 = comp.Name,
                    Unit                 = comp.Unit,
                    OriginalConsumption  = consumption,
                    Consumption          = consumption,
                    UnitPriceSnapshot    = matPrice?.UnitPriceExVat ?? 0,                 // EX-VAT unit
                    PriceEntryId         = matPrice?.Id ?? 0,
                    SourceDocument       = matPrice?.SourceDocument ?? "",
                    PriceSourceLocation  = PriceSourceLabeler.FromEntry(matPrice),
                    AliasId              = matTip.AliasId,
                    PriceTooltip         = matTip.PriceTooltip,
                    LaborGrade           = "",                                            // material — n/a
                    MixDesignCode        = mix.ShortCode
                });
            }

            return result;
        }

        // ── Mix-design resolvers ──
        /// <summary>Dosage = component.DosagePercent if set, else the registry default.</summary>
        private static double ResolveAdditiveDosage(MixDesignComponent c)
        {
            // Only a positive dosage overrides the registry. With neither set, the dosage is 0 and
            // the additive row has zero consumption.
            if (c.DosagePercent > 0) return c.DosagePercent;
            return AdditiveDosageRegistry.Get(c.Additive, c.Context)?.DefaultDosage ?? 0;
        }

        /// <summary>Reduction = the additive component's WaterReductionPercent if set, else the registry default.</summary>
        private static double ResolveWaterReduction(MixDesign mix)
        {
            // Only the first cement-percent additive with a set additive type decides the water
            // reduction.
            var additive = mix.Components.FirstOrDefault(c =>
                c.IsCementPercentAdditive && c.Additive != default);
            if (additive == null) return 0;
            if (additive.WaterReductionPercent > 0) return additive.WaterReductionPercent;
            return AdditiveDosageRegistry.Get(additive.Additive, additive.Context)?.DefaultWaterReduction ?? 0;
        }

        /// <summary>Unified price resolver — prefers location-scoped entries whose
        /// ward/region match the supplied loc, then nationwide entries, then
        /// labor / machine-shift synthesis. Catalogs other than PriceCatalogService
        /// use their own GetPriceAt.</summary>
        internal static PriceEntry? ResolvePrice(string resourceId, ResourceType type, DateTime date,
                                                   IPriceCatalog priceCatalog, PricingLocation loc = default,
                                                   string laborGrade = "", string? estimateItemId = null)
        {
            if (priceCatalog == null) return null;

            if (priceCatalog is PriceCatalogService pcs)
            {
                // 1. Loc-aware: ward > province > nationwide.
                if (loc.HasProvince)
                {
                    // The ward is used only for materials, and the region only for materials and
                    // labor. Machines resolve by province alone.
                    string? ward = (type == ResourceType.Material) ? loc.WardCode : null;
                    string? region = (type == ResourceType.Material || type == ResourceType.Labor)
                        ? loc.Region
                        : null;

                    // When the user explicitly linked this resource to a local
                    // series, prefer that over the automatic pick.
                    ResourcePriceBinding? pubBinding = null;
                    if (loc.Bindings != null)
                    {
                        var bindingKey = ResourcePriceBinding.BindingKey(type, resourceId);
                        loc.Bindings.TryGetValue(bindingKey, out pubBinding);
                    }
                    if (pubBinding != null && !string.IsNullOrEmpty(pubBinding.LocalResourceKey))
                    {
                        string anchorKey = pubBinding.LocalResourceKey;
                        // On the binding, a null province means the estimate's own location, and
                        // an empty one means the nationwide series. These two cases are
                        // deliberately different.
                        if (pubBinding.LocalProvinceCode == null)
                        {
                            // No province on the binding — use the estimate's location.
                            var pinned = pcs.GetPriceAtLocation(
                                anchorKey, type, date,
                                provinceCode: loc.ProvinceCode,
                                wardCode:     ward,
                                region:       region);
                            if (pinned.Found) return pinned.Entry;
                        }
                        else if (pubBinding.LocalProvinceCode.Length == 0)
                        {
                            // Empty province — the nationwide price of the bound series.
                            var nationwide = pcs.GetNationwidePrice(anchorKey, type, date);
                            if (nationwide != null) return nationwide;
                        }
                        else
                        {
                            string? localWard = string.IsNullOrWhiteSpace(pubBinding.LocalWardCode)
                                ? null : pubBinding.LocalWardCode;
                            var pinned = pcs.GetPriceAtLocation(
                                anchorKey, type, date,
                                provinceCode: pubBinding.LocalProvinceCode,
                                wardCode:     localWard,
                                region:       null);
                            if (pinned.Found) return pinned.Entry;
                        }
                        // If the bound series has no row at this loc, fall through
                        // to the nationwide lookup below.
                    }
                    else if (!string.IsNullOrEmpty(resourceId))
                    {
                        // Collect every supplier series at this (loc, date); the first
                        // candidate is the automatic pick.
                        var sup = pcs.GetSupplierCandidates(
                            resourceId, type, date,
                            provinceCode: loc.ProvinceCode,
                            wardCode:     ward,
                            region:       region);
                        if (sup.Found)
                        {
                            // Honour the project's supplier pick for this alias (or the
                            // estimate-row override); fall back to the automatic pick.
                            var chosenId = PickChosenSupplierKey(loc.AliasSupplierChoices, sup.AliasId, estimateItemId);
                            // A stored choice that is not numeric, or that no longer matches a
                            // candidate, falls back to the first candidate.
                            var chosen = chosenId != null && long.TryParse(chosenId, out var cid)
                                ? sup.Candidates.FirstOrDefault(c => c.Id == cid) : null;
                            return chosen ?? sup.Candidates[0]; // Candidates[0] = safe fallback
                        }
                    }
                }

                // 2. Nationwide price.
                var snapshot = pcs.GetNationwidePrice(resourceId, type, date);
                if (snapshot != null) return snapshot;

                // 3. Labor — nominal entry from the labor pricing catalog.
                if (type == ResourceType.Labor)
                {
                    var laborCatalog = LaborPricingCatalog.Instance;
                    if (laborCatalog != null)
                    {
                        var laborEntry = laborCatalog.BuildLaborNominalEntry(
                            resourceId, laborGrade, loc.Region,
                            loc.Level ?? LaborPricingCatalog.DefaultLevel,
                            date, "", "TT13/2021");
                        if (laborEntry != null) return laborEntry;
                    }
                }

                // 4. Machine — shift rate computed from the machine spec.
                if (type == ResourceType.Machine)
                {
                    var machSvc  = MachineShiftRateService.Instance;
                    var specCat  = MachineShiftSpecCatalog.Instance;
                    if (machSvc != null && specCat != null)
                    {
                        string mRegCode = !string.IsNullOrWhiteSpace(loc.MachineRegulationCode)
                            ? loc.MachineRegulationCode! : "TT13/2021";
                        string catCode  = resourceId;

                        var spec = specCat.GetByCatalogCodeEffective(catCode, mRegCode);
                        if (spec != null)
                        {
                            var input = new MachineShiftRateService.MachineRateInput
                            {
                                Region   = loc.Region ?? "II",
                                Level    = loc.Level ?? LaborPricingCatalog.DefaultLevel,
                                Saltwater= false,
                                // Price the fuel at the same loc/date as the machine entry itself.
                                FuelUnitPrice = f => {
                                    // Fuel is priced through this same resolver, using the fuel's
                                    // material codes in order. The first positive price wins, and
                                    // 0 is used when none is found.
                                    foreach (var vc in MachineShiftRateService.FuelVCodes.TryGetValue(f.Type, out var arr) ? arr : Array.Empty<string>()) {
                                        var fe = ResolvePrice(vc, ResourceType.Material, date, priceCatalog, loc, "", estimateItemId);
                                        if (fe != null && fe.UnitPriceExVat > 0) return fe.UnitPriceExVat;
                                    }
                                    return 0.0;
                                },
                            };
                            var rr = machSvc.Compute(spec.Code, input, mRegCode);
                            var machEntry = MachineShiftRateService.BuildShiftRateEntry(rr, catCode, date);
                            if (machEntry != null) return machEntry;
                        }
                    }
                }
                // Returning null leaves the snapshot at price 0, and the row then appears in
                // FindMissingPrices.
                return null;
            }
            // Other catalogs — nationwide
            return priceCatalog.GetPriceAt(resourceId, type, date);
        }

        /// <summary>Returns the stored ChosenSupplierKey for an estimate row + alias
        /// combination. The row-specific pick wins over the generic per-alias pick.
        /// </summary>
        private static string? PickChosenSupplierKey(
            System.Collections.Generic.IReadOnlyList<GalvoFen.Models.AliasSupplierChoice>? choices,
            string? aliasId, string? estimateItemId)
        {
            if (choices == null || choices.Count == 0 || string.IsNullOrEmpty(aliasId)) return null;
            // A pick for this specific row wins. Otherwise, a pick with no row id applies to every
            // row sharing the alias.
            if (!string.IsNullOrEmpty(estimateItemId))
            {
                var exact = choices.FirstOrDefault(c =>
                    c.AliasId == aliasId && c.EstimateItemId == estimateItemId);
                if (exact != null) return exact.ChosenSupplierKey;
            }
            var generic = choices.FirstOrDefault(c =>
                c.AliasId == aliasId && string.IsNullOrEmpty(c.EstimateItemId));
            return generic?.ChosenSupplierKey;
        }

        // ─── Khác — per-regulation × per-WorkType matrix loading ────────────────────

        /// <summary>
        /// Register one Khác table keyed by (regulation, workTypeKey, ocCode).
        /// Only populates <see cref="_otherCostMatrix"/>. The "active" slot is filled
        /// when <see cref="ReloadOtherCostTablesForRegulation"/> is called.
        /// </summary>
        public void RegisterOtherCostTableFor(string regulationCode,
                                              string   workTypeKey,
                                              string   ocCode,
                                              BracketLookup table)
        {
            // Unlike the other registrations, a blank work-type key is accepted here. It is stored
            // under its own key and is only found if a reload copies that exact key.
            if (string.IsNullOrWhiteSpace(regulationCode) ||
                string.IsNullOrWhiteSpace(ocCode) ||
                table == null) return;
            if (!_otherCostMatrix.TryGetValue(regulationCode, out var byWt))
            {
                byWt = new Dictionary<string, Dictionary<string, BracketLookup>>();
                _otherCostMatrix[regulationCode] = byWt;
            }
            if (!byWt.TryGetValue(workTypeKey, out var byOc))
            {
                byOc = new Dictionary<string, BracketLookup>();
                byWt[workTypeKey] = byOc;
            }
            byOc[ocCode] = table;
        }

        public void ClearOtherCostMatrix()
        {
            // All three levels are cleared, so no active table survives a matrix that was removed.
            _otherCostMatrix.Clear();
            _otherCostActiveByWorkType.Clear();
            _otherCostActive.Clear();
            ActiveOtherCostRegulationCode = "";
        }

        /// <summary>Declare the ORDERED Khác regulation chain (base → effective) — see <see cref="SetConsultingRegulationChain"/>.</summary>
        public void SetOtherCostRegulationChain(IEnumerable<string>? orderedCodes)
            => _otherCostRegChain = orderedCodes?.Where(c => !string.IsNullOrWhiteSpace(c)).ToList() ?? new List<string>();

        /// <summary>Regulation codes to load for a selection, ordered BASE → SELECTED (top-down);
        /// just <c>[selectedCode]</c> when no chain is registered or the code isn't in it.</summary>
        private List<string> BuildOtherCostLoadOrder(string selectedCode)
        {
            if (_otherCostRegChain.Count == 0) return new List<string> { selectedCode };
            // Same rule as BuildConsultingLoadOrder: the base comes first, and an unknown code
            // stands alone.
            int idx = _otherCostRegChain.FindIndex(c => string.Equals(c, selectedCode, StringComparison.OrdinalIgnoreCase));
            if (idx < 0) return new List<string> { selectedCode };
            return _otherCostRegChain.Take(idx + 1).ToList();
        }

        /// <summary>
        /// Clear the Khác ACTIVE flat dictionaries, then repopulate them for the
        /// chosen OtherCostRegulationCode. Caller follows up with
        /// <see cref="ReloadOtherCostTablesFor"/>.
        /// </summary>
        public void ReloadOtherCostTablesForRegulation(string regulationCode)
        {
            // Only the work-type view is cleared here. The flat active dictionary keeps its
            // contents until ReloadOtherCostTablesFor clears it.
            _otherCostActiveByWorkType.Clear();
            ActiveOtherCostRegulationCode = regulationCode ?? "";
            if (string.IsNullOrEmpty(regulationCode)) return;
            // Layer regulations from the BASE down to the SELECTED code (inheritance) — see
            // ReloadConsultingTablesForRegulation.
            foreach (var reg in BuildOtherCostLoadOrder(regulationCode))
            {
                if (!_otherCostMatrix.TryGetValue(reg, out var byWt)) continue;
                foreach (var wtKv in byWt)
                {
                    if (!_otherCostActiveByWorkType.TryGetValue(wtKv.Key, out var byOc))
                    {
                        byOc = new Dictionary<string, BracketLookup>();
                        _otherCostActiveByWorkType[wtKv.Key] = byOc;
                    }
                    foreach (var ocKv in wtKv.Value)
                        byOc[ocKv.Key] = ocKv.Value;
                }
            }
        }

        /// <summary>
        /// Populate the active Khác dictionaries for the given work type (hierarchical
        /// inheritance: wildcard → group → group level → main → exact). Same pattern as
        /// <see cref="ReloadConsultingTablesFor"/>.
        /// </summary>
        public void ReloadOtherCostTablesFor(string? workTypeComposite)
        {
            // Layer order, least specific first: wildcard, group, group level, main, exact. Later
            // layers override per code.
            _otherCostActive.Clear();
            if (string.IsNullOrEmpty(workTypeComposite))
            {
                CopyOtherCostInto("*");
                return;
            }
            var (groupCode, mainCode, level) = WorkTypeRegistry.DecodeCode(workTypeComposite);
            CopyOtherCostInto("*");
            if (!string.IsNullOrEmpty(groupCode)) CopyOtherCostInto(groupCode);
            if (!string.IsNullOrEmpty(groupCode) && !string.IsNullOrEmpty(level))
                CopyOtherCostInto(groupCode + "_L" + level);
            if (!string.IsNullOrEmpty(mainCode)) CopyOtherCostInto(mainCode);
            CopyOtherCostInto(workTypeComposite);
        }

        private void CopyOtherCostInto(string workTypeKey)
        {
            if (!_otherCostActiveByWorkType.TryGetValue(workTypeKey, out var src)) return;
            foreach (var kv in src)
                _otherCostActive[kv.Key] = kv.Value;
        }

        /// <summary>
        /// Resolve the Khác table for an OC code under the currently-loaded
        /// regulation. Falls back to the flat <see cref="_otherCostTables"/>
        /// store if no regulation matched.
        /// </summary>
        internal BracketLookup? ResolveOtherCostTable(string ocCode)
        {
            if (string.IsNullOrWhiteSpace(ocCode)) return null;
            // Tables from the active regulation take priority. The flat registrations are used
            // only for codes that the active regulation lacks.
            if (_otherCostActive.TryGetValue(ocCode, out var t) && t != null) return t;
            if (_otherCostTables.TryGetValue(ocCode, out var flat) && flat != null) return flat;
            return null;
        }

        /// <summary>
        /// Walk the project and collect every priced-resource snapshot whose
        /// UnitPriceSnapshot is 0. Deduplicated by ResourceId (or by Name+Type
        /// if no Id) so a single missing price shows up once, not once per
        /// estimate line that references it. The returned items are sorted by
        /// Type, then Name.
        /// </summary>
        public static MissingPriceReport FindMissingPrices(EstimateProject project)
        {
            var report = new MissingPriceReport();
            if (project?.Items == null) return report;

            // Key: ResourceId if known, else "NONAME::{type}::{name}".
            var seen = new Dictionary<string, MissingPriceItem>(StringComparer.OrdinalIgnoreCase);

            var master = EstimateContext.Instance?.ResourceMasterService;

            foreach (var item in project.Items)
            {
                if (item?.Resources == null) continue;
                foreach (var r in item.Resources)
                {
                    if (r == null) continue;
                    // percentOfGroup rows have UnitPriceSnapshot=0 BY DESIGN — skip them.
                    if (r.IsPercentOfGroup) continue;
                    bool hasId = !string.IsNullOrEmpty(r.ResourceId);
                    // A row with neither an id nor a name cannot be identified, so it is not
                    // reported.
                    if (!hasId && string.IsNullOrWhiteSpace(r.Name)) continue;
                    // Negative prices are also treated as missing.
                    if (r.UnitPriceSnapshot > 0) continue;

                    // Rows without an id are grouped by type and by trimmed, lower-cased name, so
                    // one unnamed resource is reported once.
                    string key = string.IsNullOrEmpty(r.ResourceId)
                        ? $"NONAME::{r.Type}::{(r.Name ?? "").Trim().ToLowerInvariant()}"
                        : r.ResourceId;

                    // Repeats only increase the count. The first occurrence's unit and name are
                    // the ones kept.
                    if (seen.TryGetValue(key, out var existing))
                    {
                        existing.Occurrences++;
                        continue;
                    }

                    // For rows without an id, explain why the name did not resolve.
                    string matchHint = "";
                    if (!hasId && master != null)
                    {
                        var match = master.ResolveIdByNameSafe(r.Name, r.Type);
                        matchHint = match.Outcome switch
                        {
                            ResourceMasterService.NameMatchOutcome.NotFound =>
                                "✗ Không có vật tư nào trong danh mục khớp tên này - cần thêm vào danh mục hoặc gán ResourceId trong JSON định mức.",
                            ResourceMasterService.NameMatchOutcome.Ambiguous =>
                                $"⚠ Trùng tên với {match.CandidateIds.Count} vật tư khác " +
                                $"({string.Join(", ", match.CandidateIds)}) - cần gán ResourceId " +
                                "trực tiếp trong JSON định mức để hết mơ hồ.",
                            _ => ""
                        };
                    }

                    seen[key] = new MissingPriceItem
                    {
                        Type             = r.Type,
                        ResourceId       = r.ResourceId,
                        Name             = r.Name,
                        Unit             = r.Unit,
                        Occurrences      = 1,
                        NoResourceMatch  = !hasId,
                        MatchHint        = matchHint
                    };
                }
            }

            report.Items.AddRange(
                seen.Values
                    .OrderBy(i => TypeOrder(i.Type))
                    .ThenBy(i => i.Name, StringComparer.CurrentCultureIgnoreCase));
            return report;
        }

        /// <summary>Sort key — Material → Labor → Machine.</summary>
        private static int TypeOrder(ResourceType t) => t switch
        {
            ResourceType.Material => 0,
            ResourceType.Labor    => 1,
            ResourceType.Machine  => 2,
            _                     => 3
        };
    }
}
