/*
 * A partial view model for a construction cost estimate that fills the general-cost and
 * contingency regulation lists from the shared master database. It keeps each selected regulation
 * matched to the code stored on the open project and writes back a fallback code when the stored
 * one is missing. It suggests TT, TL and LT rates from the selected regulation and applies them
 * after the user confirms. It forwards the project's cost totals as bindable properties. The
 * Project setter swaps the project's change subscription and then runs the loaders and sync steps
 * in a fixed order. Loading flags are raised while selections are set from code, so that code
 * checking them can tell a reload from a user choice.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using Microsoft.Win32;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using GalvoFen.Commands;
using GalvoFen.Models;
using GalvoFen.Services;
using GalvoFen.ViewModels;

namespace GalvoFen.Estimate
{
    public partial class EstimateVM : BaseViewModel, IDisposable
    {
        /// <summary>
        /// Rebuilds the general-cost regulation list and picks the entry for the project. It tries
        /// the project's stored code first, then the built-in catalog, and otherwise falls back to
        /// the last entry in the list. _loadingGeneralCostRegulation stays raised for the whole
        /// rebuild and is cleared in finally. Any code that checks it therefore sees the whole
        /// reload as one programmatic change.
        /// </summary>
        private void LoadGeneralCostRegulations()
        {
            _loadingGeneralCostRegulation = true;
            try
            {
                // The list is cleared before it is refilled. If the master is missing, or yields
                // nothing, the list stays empty unless a catalog entry is appended below.
                GeneralCostRegulations.Clear();
                var master = App.SharedMasterDb;
                if (master != null)
                {
                    // Seeds the master when it is empty and only then reads it, so a fresh master
                    // still produces entries.
                    var svc = new ConstructionCostFeeService(master);
                    svc.SeedIfEmpty();
                    foreach (var reg in svc.GetRegulations(true))
                        GeneralCostRegulations.Add(reg);
                }

                // Returning here still runs the finally block, so the guide properties are
                // refreshed even when no project is open.
                if (_project == null) return;

                var code = _project.GeneralCostRegulationCode;
                // Uses plain string equality, which is case-sensitive. The contingency lookup
                // below ignores case.
                var selected = GeneralCostRegulations.FirstOrDefault(r => r.Code == code);

                // Nếu project dùng văn bản legacy đã bỏ seed/master, vẫn giữ đúng code đó
                // trong hiệu lực để không âm thầm áp tỉ lệ mới ngoài dropdown.
                if (selected == null && !string.IsNullOrWhiteSpace(code))
                {
                    // A catalog entry found this way is appended to the end of the list. The
                    // dropdown can then show it even though the master does not hold it.
                    var builtIn = GeneralCostRegulationCatalog.Find(code);
                    if (builtIn != null)
                    {
                        GeneralCostRegulations.Add(builtIn);
                        selected = builtIn;
                    }
                }

                if (selected != null)
                {
                    // Writes the backing field instead of the property, so the property setter's
                    // side effects are skipped. Bindings are told at the end of the block.
                    _selectedGeneralCostRegulation = selected;
                }
                else
                {
                    // Dự toán cũ/chưa lưu code: chọn văn bản cuối danh sách,
                    // nếu đã có hạng mục thì ưu tiên văn bản không tách riêng chi phí lán trại.
                    var fallback = _project.ActiveVersion?.Items?.Count > 0
                        ? GeneralCostRegulations.LastOrDefault(r => !r.TempWorksSeparate)
                          ?? GeneralCostRegulations.LastOrDefault()
                        : GeneralCostRegulations.LastOrDefault();

                    _selectedGeneralCostRegulation = fallback;
                    // The project's code is overwritten only when a fallback exists. An empty list
                    // leaves the stored code unchanged.
                    if (fallback != null) _project.GeneralCostRegulationCode = fallback.Code;
                }

                OnPropertyChanged(nameof(SelectedGeneralCostRegulation));
            }
            finally
            {
                _loadingGeneralCostRegulation = false;
                // Runs after the flag is cleared, so property reads triggered by these
                // notifications see the finished selection.
                RefreshConstructionGuide();
            }
        }

        /// <summary>
        /// Chọn mục "Áp tỉ lệ trên" trùng với
        /// <c>Project.GeneralCostBasis</c> đã lưu (mặc định
        /// TotalDirect).
        /// </summary>
        private void SyncGeneralCostBasisFromProject()
        {
            // The flag is raised only around choosing the basis option. The sub-case load and the
            // direct-cost sync at the end run after it has been cleared.
            _loadingGeneralCostRegulation = true;
            try
            {
                // With no project, or no stored basis, the basis defaults to TotalDirect. If no
                // option carries that basis, the first option is taken instead.
                var basis = _project?.GeneralCostBasis ?? GeneralCostBasis.TotalDirect;
                _selectedGeneralCostBasis = GeneralCostBasisOptions.FirstOrDefault(o => o.Basis == basis)
                    ?? GeneralCostBasisOptions.FirstOrDefault();
                OnPropertyChanged(nameof(SelectedGeneralCostBasis));
            }
            finally
            {
                _loadingGeneralCostRegulation = false;
            }

            LoadGeneralCostSubCases();
            SyncDirectCostMethodFromProject();
        }

        /// <summary>
        /// Opens the regulation matrix dialog modally and then reloads everything that depends on
        /// it. The reload runs however the dialog was closed. Without a master it only sets a
        /// status message and returns.
        /// </summary>
        private void OpenConstructionMatrix()
        {
            var master = App.SharedMasterDb;
            if (master is null)
            {
                StatusMessage = "Chưa mở được master.db - không thể mở ma trận Chi phí chung.";
                return;
            }

            // Mặc định bật sẵn loại công trình của dự toán đang mở nếu có.
            var workTypeCode = "";
            // Only the first element of the decoded work type is passed to the dialog. A null
            // first element becomes an empty string.
            if (_project != null)
                workTypeCode = WorkTypeRegistry.DecodeCode(_project.WorkType).Item1 ?? "";

            var svc = new ConstructionCostFeeService(master);
            new ConstructionMatrixDialog(svc, workTypeCode)
            {
                Owner = Application.Current?.MainWindow,
            }.ShowDialog();

            // Exceptions from pushing the matrix into the engine are discarded, so the list reload
            // and the rate update below still run.
            try { svc.LoadIntoEngine(EstimateService.Instance); }
            catch (Exception) { }
            LoadGeneralCostRegulations();
            UpdateConsultingRates();
            StatusMessage = "Đã cập nhật ma trận tỉ lệ Chi phí chung (G_XD).";
        }

        // ── Gợi ý tỉ lệ chi phí (TT/TL/LT) từ văn bản vừa áp ---------

        /// <summary>Áp tỉ lệ TT, TL, LT theo bảng gợi ý của văn bản đang chọn (có hỏi lại).</summary>
        public ICommand ApplyConstructionGuideRatesCommand => _applyConstructionGuideRatesCommand
            ??= new RelayCommand(_ => ApplyConstructionGuideRates());

        /// <summary>
        /// Formats a fraction as a percentage with one to three decimals in the _viGuide culture.
        /// Example: 0.065 gives 6.5 and 0.05 gives 5.0, each followed by "%".
        /// </summary>
        private static string Pct(double v) => (v * 100.0).ToString("0.0##", _viGuide) + "%";

        /// <summary>
        /// Hệ số điều chỉnh tỉ lệ chi phí chung vùng đặc biệt. Nhập 1 nếu
        /// không áp dụng. Setter bỏ qua khi giá trị không đổi.
        /// </summary>
        public double GeneralCostRegionalFactor
        {
            // Reads as 1 when no project is open.
            get => _project?.GeneralCostRegionalFactor ?? 1;
            set
            {
                if (_project == null) return;
                var previous = _project.GeneralCostRegionalFactor;
                _project.GeneralCostRegionalFactor = value;
                // Compares the previous value with what the project holds after the assignment,
                // not with the raw input. Differences under 1e-9 count as no change, so nothing is
                // notified, saved or recalculated.
                if (Math.Abs(previous - _project.GeneralCostRegionalFactor) < 1e-9) return;

                OnPropertyChanged(nameof(GeneralCostRegionalFactor));
                OnPropertyChanged(nameof(IsRegionalFactorOutOfRange));
                UpdateConsultingRates();
                RequestSave();
                var factor = _project.GeneralCostRegionalFactor;
                // A factor within 1e-9 of 1 is reported as no regional adjustment.
                StatusMessage = Math.Abs(factor - 1.0) < 1e-9
                    ? "Chi phí chung: không điều chỉnh hệ số vùng."
                    : "Chi phí chung: nhân hệ số vùng " + factor.ToString("0.0##", _viGuide) + ".";
            }
        }

        /// <summary>
        /// Hệ số vùng hiện tại có nằm ngoài khoảng ghi trên văn bản đang chọn
        /// hay không, dùng để tô đỏ/đen ô nhập hệ số vùng.
        /// </summary>
        public bool IsRegionalFactorOutOfRange => _project?.IsRegionalFactorOutOfRange ?? false;

        public string RegionalFactorToolTip
        {
            get
            {
                // The range sentence is added only when the project's construction rule has
                // non-empty range text.
                var rule = _project?.ConstructionRule;
                var sb = new StringBuilder("Hệ số điều chỉnh tỉ lệ Chi phí chung cho công trình tại vùng núi, biên giới, trên biển và hải đảo.\nNhập 1 nếu không điều chỉnh.");
                var range = rule?.RegionalFactorRangeText ?? "";
                if (!string.IsNullOrEmpty(range))
                    sb.Append($"\n{rule.DisplayName}: hệ số {range}.");
                return sb.ToString();
            }
        }

        /// <summary>Công trình theo tuyến – dùng khi tra tỉ lệ gợi ý.</summary>
        public bool IsLinearConstruction
        {
            get => _project?.IsLinearConstruction ?? false;
            set
            {
                // Setting the same value, or setting it with no project, does nothing, so no
                // refresh or save is triggered.
                if (_project == null || _project.IsLinearConstruction == value) return;
                _project.IsLinearConstruction = value;
                OnPropertyChanged(nameof(IsLinearConstruction));
                RefreshConstructionGuide();
                RequestSave();
            }
        }

        /// <summary>Văn bản đang chọn có hàng tỉ lệ – hiện nút gợi ý.</summary>
        public bool HasConstructionGuideRates => _project?.ConstructionRule?.HasGuideRates == true;

        /// <summary>Dự toán tách riêng chi phí nhà tạm.</summary>
        public bool IsTempWorksSeparate => _project?.IsTempWorksSeparate == true;

        /// <summary>Tỉ lệ gợi ý cho văn bản đang chọn (null nếu không có nguồn).</summary>
        private ConstructionGuideSuggestion CurrentGuideSuggestion()
        {
            // Parses the current rule's GuideRatesJson again on every call, so each read reflects
            // the project's latest state. Returns null when there is no project or the parse
            // yields null.
            var proj = _project;
            if (proj == null) return null;
            var rates = ConstructionGuideRates.Parse(proj.ConstructionRule?.GuideRatesJson);
            return rates?.Suggest(proj);
        }

        /// <summary>Dự toán đang dùng tỉ lệ lệch một trong các ô gợi ý.</summary>
        public bool IsConstructionGuideMismatch
        {
            get
            {
                var s = CurrentGuideSuggestion();
                // True only when there is a suggestion with at least one rate and the project's
                // current rates do not match it.
                return s != null && s.HasAny && _project != null && !s.Matches(_project);
            }
        }

        public string ConstructionGuideToolTip
        {
            get
            {
                var s = CurrentGuideSuggestion();
                if (s == null || !s.HasAny || _project == null)
                    return "Văn bản đang chọn chưa có bảng tỉ lệ gợi ý.";
                // The tooltip lists the suggestion's source followed by one line per suggested
                // rate.
                return "Gợi ý theo " + s.Source + ":\n" + DescribeGuide(s, _project) + "\nBấm để xem và áp dụng (có hỏi lại).";
            }
        }

        /// <summary>
        /// Builds one line for each rate that the suggestion actually carries, in the form "current
        /// → suggested (note)". Example: an undefined-work rate of 0.02 with a suggestion of 0.025
        /// gives 2.0% → 2.5%. TrimEnd removes the final line break.
        /// </summary>
        private static string DescribeGuide(ConstructionGuideSuggestion s, EstimateProject p)
        {
            var sb = new StringBuilder();
            if (s.UndefinedWorkRate is { } ttNew)
                sb.AppendLine($"- TT (công việc không xác định được khối lượng): {Pct(p.UndefinedWorkRate)} → {Pct(ttNew)} ({s.UndefinedWorkNote})");
            if (s.TaxableProfitRate is { } tlNew)
                sb.AppendLine($"- TL (thu nhập chịu thuế tính trước): {Pct(p.TaxableProfitRate)} → {Pct(tlNew)} ({s.TaxableProfitNote})");
            if (s.TempWorksRate is { } ltNew)
                sb.AppendLine($"- LT (nhà tạm để ở và điều hành thi công): {Pct(p.TempWorksRate)} → {Pct(ltNew)} ({s.TempWorksNote})");
            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Applies the suggested rates after a confirmation prompt. Cancelling returns before any
        /// rate is written.
        /// </summary>
        private void ApplyConstructionGuideRates()
        {
            var proj = _project;
            if (proj == null) return;
            var s = CurrentGuideSuggestion();
            if (s == null || !s.HasAny)
            {
                StatusMessage = "Văn bản Chi phí chung đang chọn chưa có bảng tỉ lệ gợi ý TT, TL, LT.";
                return;
            }

            if (!BTMessage.Confirm(
                    "Áp dụng tỉ lệ theo " + s.Source + "?\n\n" + DescribeGuide(s, proj) + "\n\n" +
                    "Tỉ lệ nhà tạm tra theo CP XD trước thuế trong TMĐT được duyệt (ô ở thanh trên; " +
                    "để 0 thì lấy CP XD trước thuế của dự toán này) và lựa chọn \"Công trình theo tuyến\".",
                    "Tỉ lệ theo văn bản",
                    null,
                    MessageInfo.Question))
                return;

            // Ghi đủ 3 số trước khi cập nhật/tra lại bảng chi phí tư vấn.
            if (s.UndefinedWorkRate is { } tt) proj.UndefinedWorkRate = tt;
            // Only rates that the suggestion carries are overwritten. The others keep their
            // current values.
            if (s.TaxableProfitRate is { } tl) proj.TaxableProfitRate = tl;
            if (s.TempWorksRate is { } lt) proj.TempWorksRate = lt;
            UpdateConsultingRates();

            // Tra lại tỉ lệ nhà tạm sau khi cập nhật, vì cơ sở tra có thể đã đổi.
            var after = CurrentGuideSuggestion();
            // Only LT is looked up again. TT and TL stay as first applied. LT is rewritten only
            // when the new lookup differs by more than 1e-9, and the rates are then updated a
            // second time.
            if (after?.TempWorksRate is { } updatedLt && Math.Abs(updatedLt - proj.TempWorksRate) > 1e-9)
                proj.TempWorksRate = updatedLt;
            UpdateConsultingRates();

            RequestSave();
            RefreshConstructionGuide();
            StatusMessage = $"Đã áp tỉ lệ TT, TL, LT theo {s.Source}.";
        }

        /// <summary>
        /// Only raises change notifications for the guide-related properties. The values themselves
        /// are computed when bindings read them.
        /// </summary>
        private void RefreshConstructionGuide()
        {
            OnPropertyChanged(nameof(GeneralCostRegionalFactor));
            OnPropertyChanged(nameof(IsRegionalFactorOutOfRange));
            OnPropertyChanged(nameof(RegionalFactorToolTip));
            OnPropertyChanged(nameof(IsLinearConstruction));
            OnPropertyChanged(nameof(HasConstructionGuideRates));
            OnPropertyChanged(nameof(IsTempWorksSeparate));
            OnPropertyChanged(nameof(IsConstructionGuideMismatch));
            OnPropertyChanged(nameof(ConstructionGuideToolTip));
        }

        /// <summary>
        /// Refreshes the guide only for project properties that feed the rates, the lookup basis,
        /// the regulation or the work type. Any other property name is ignored.
        /// </summary>
        private void OnProjectChangedForConstructionGuide(string propertyName)
        {
            switch (propertyName)
            {
                case nameof(EstimateProject.TempWorksRate):
                case nameof(EstimateProject.TaxableProfitRate):
                case nameof(EstimateProject.UndefinedWorkRate):
                case nameof(EstimateProject.ConstructionCostBeforeVat):
                case nameof(EstimateProject.GeneralCostRegulationCode):
                case nameof(EstimateProject.GeneralCostRegionalFactor):
                case nameof(EstimateProject.GeneralCostLookupBasisOverride):
                case nameof(EstimateProject.GeneralCostSubCaseKey):
                case nameof(EstimateProject.WorkType):
                case nameof(EstimateProject.IsLinearConstruction):
                    RefreshConstructionGuide();
                    break;
            }
        }

        #region Contingency regulation

        /// <summary>Văn bản Chi phí dự phòng đang chọn để tính.</summary>
        public ContingencyRegulation SelectedContingencyRegulation
        {
            get => _selectedContingencyRegulation;
            set
            {
                // SetProperty returns true only when the value changed. During a load, or without
                // a project or a value, only the field changes. Otherwise the code and rule are
                // written to the project, the totals are notified and a save is requested.
                if (SetProperty(ref _selectedContingencyRegulation, value))
                {
                    if (_loadingContingencyRegulation) return;
                    if (_project == null || value == null) return;
                    _project.ContingencyRegulationCode = value.Code;
                    _project.ContingencyRule = value;
                    NotifyAllTotalsChanged();
                    RequestSave();
                    StatusMessage = "Đã đổi văn bản Chi phí dự phòng: " + value.DisplayName;
                }
            }
        }

        /// <summary>Nạp văn bản dự phòng từ master rồi đồng bộ với project.</summary>
        private void LoadContingencyRegulations()
        {
            // Rebuilds the contingency list, selects the project's entry and notifies totals only
            // when the effective rule changed. Any exception ends the load with whatever list and
            // selection were reached by then. The loading flag is still cleared in finally.
            _loadingContingencyRegulation = true;
            try
            {
                ContingencyRegulations.Clear();
                var master = App.SharedMasterDb;
                if (master != null)
                {
                    // EnsureSeed (idempotent) - phòng master cũ chưa có văn bản dự phòng.
                    var svc = new ContingencyRuleService(master);
                    svc.EnsureSeed();
                    foreach (var reg in svc.GetRegulations(true))
                        ContingencyRegulations.Add(reg);
                }
                // Fall back to built-in when the master is unavailable or empty.
                if (ContingencyRegulations.Count == 0)
                {
                    foreach (var reg in ContingencyRegulation.BuiltIn.OrderBy(r => r.SortOrder))
                        ContingencyRegulations.Add(reg);
                }

                if (_project == null) return;

                // The rule in effect is captured before the reselection, so the comparison below
                // can detect a real change.
                var before = _project.ContingencyRuleInEffect;
                var code = _project.ContingencyRegulationCode;
                // Ưu tiên đúng code đã lưu; nếu thiếu (master đổi/xoá), rơi về
                // văn bản đang hiệu lực có thứ tự sau cùng rồi ghi lại code đó.
                var selected = ContingencyRegulations.FirstOrDefault(r =>
                    string.Equals(r.Code, code, StringComparison.OrdinalIgnoreCase));
                if (selected == null)
                {
                    // Example: the active entries have sort orders 1, 3 and 2, so the one with
                    // order 3 is chosen. With no active entries, the last entry in the list is
                    // used.
                    selected = ContingencyRegulations
                            .Where(r => r.IsActive)
                            .OrderBy(r => r.SortOrder)
                            .LastOrDefault()
                        ?? ContingencyRegulations.LastOrDefault();
                    if (selected != null)
                        _project.ContingencyRegulationCode = selected.Code;
                }

                _selectedContingencyRegulation = selected;
                _project.ContingencyRule = selected;

                OnPropertyChanged(nameof(SelectedContingencyRegulation));

                // Totals are notified only when the effect differs. Switching between regulations
                // with identical rules skips the notifications.
                if (!SameContingencyEffect(before, _project.ContingencyRuleInEffect))
                {
                    NotifyAllTotalsChanged();
                }
            }
            catch (Exception)
            {
                // Non-fatal – leave as built defaults.
            }
            finally
            {
                _loadingContingencyRegulation = false;
            }
        }

        /// <summary>
        /// Compares only the five base-inclusion flags and MaxQuantityRate, the latter within 1e-9.
        /// Codes and display names are ignored.
        /// </summary>
        private static bool SameContingencyEffect(ContingencyRegulation a, ContingencyRegulation b)
        {
            return a.BaseIncludesCompensation == b.BaseIncludesCompensation
                && a.BaseIncludesEquipment == b.BaseIncludesEquipment
                && a.BaseIncludesProjectMgmt == b.BaseIncludesProjectMgmt
                && a.BaseIncludesConsulting == b.BaseIncludesConsulting
                && a.BaseIncludesOtherCosts == b.BaseIncludesOtherCosts
                && Math.Abs(a.MaxQuantityRate - b.MaxQuantityRate) < 1e-9;
        }

        #endregion

        #region Consulting and project-management totals

        /// <summary>
        /// These totals are read from the project and show 0 without one.
        /// </summary>
        public double TotalConsultingCostBeforeVat => _project?.TotalConsultingCostBeforeVat ?? 0;
        public double TotalConsultingVat => _project?.TotalConsultingVat ?? 0;
        public double ProjectMgmtVat => _project?.ProjectMgmtVat ?? 0;
        public double ProjectMgmtCostWithVat => _project?.ProjectMgmtCostWithVat ?? 0;

        /// <summary>
        /// Báo thay đổi các tổng chi phí tư vấn và QLDA (trước thuế, thuế, sau thuế).
        /// </summary>
        private void NotifyCostAnchorTotals()
        {
            OnPropertyChanged(nameof(TotalConsultingCostBeforeVat));
            OnPropertyChanged(nameof(TotalConsultingVat));
            OnPropertyChanged(nameof(ProjectMgmtVat));
            OnPropertyChanged(nameof(ProjectMgmtCostWithVat));
        }

        /// <summary>
        /// CP XD trước thuế trong TMĐT được duyệt, dùng để tra tỉ lệ Chi phí chung;
        /// để 0 thì tra theo CP XD trước thuế của dự toán.
        /// </summary>
        public double GeneralCostLookupBasisOverride
        {
            // Reads 0 without a project. Zero means the lookup uses the estimate's own
            // construction cost before tax.
            get => _project?.GeneralCostLookupBasisOverride ?? 0;
            set
            {
                if (_project == null) return;
                var previous = _project.GeneralCostLookupBasisOverride;
                _project.GeneralCostLookupBasisOverride = value;
                // Changes smaller than 0.5 are ignored. Example: going from 1,000,000 to
                // 1,000,000.3 triggers no notification, rate update or save.
                if (Math.Abs(previous - _project.GeneralCostLookupBasisOverride) < 0.5) return;

                OnPropertyChanged(nameof(GeneralCostLookupBasisOverride));
                UpdateConsultingRates();
                RequestSave();
                // Only a positive override is named in the message. Zero or a negative value is
                // reported as using the estimate's own cost.
                StatusMessage = _project.GeneralCostLookupBasisOverride > 0
                    ? $"Tỉ lệ Chi phí chung tra theo CP XD trước thuế trong TMĐT được duyệt: {_project.GeneralCostLookupBasisOverride:N0}"
                    : "Tỉ lệ Chi phí chung tra theo CP XD trước thuế của dự toán.";
            }
        }

        #endregion

        #region Project and collections

        /// <summary>
        /// The setter has no equality check, so assigning the same project reruns the whole
        /// sequence. The handler is moved from the old project to the new one before the loaders
        /// run. The loaders run in a fixed order: work type, consulting, project management,
        /// general cost, basis, contingency and other costs. After them come the sync hooks,
        /// blank-row seeding, the undo/redo reset, the rate update and the scheduled notices.
        /// </summary>
        public EstimateProject Project
        {
            get => _project;
            set
            {
                if (_project != null)
                    _project.PropertyChanged -= OnProjectChanged;
                _project = value;
                if (_project != null)
                    _project.PropertyChanged += OnProjectChanged;
                Bim5dIntegrationHub.Instance.SetEstimateProject(_project);

                OnPropertyChanged(nameof(Project));
                OnPropertyChanged(nameof(Items));
                OnPropertyChanged(nameof(ConsultingFees));
                // The cached view is dropped, but ConsultingFeesView is not announced until after
                // LoadConsultingRegulations. The rebuilt view therefore filters against the new
                // regulation list.
                _consultingFeesView = null;
                OnPropertyChanged(nameof(OtherCostItems));
                OnPropertyChanged(nameof(CompensationItems));
                OnPropertyChanged(nameof(YearlyEscalations));
                NotifyAllTotalsChanged();
                SyncWorkTypeFromProject();
                LoadConsultingRegulations();
                OnPropertyChanged(nameof(ConsultingFeesView));
                LoadProjectMgmtRegulations();
                LoadGeneralCostRegulations();
                SyncGeneralCostBasisFromProject();
                LoadContingencyRegulations();
                OnPropertyChanged(nameof(GeneralCostLookupBasisOverride));
                LoadOtherCostRegulations();
                _project?.AttachConsultingFeeSync();
                _project?.AttachOtherCostSync();
                _project?.AttachCompensationSync();
                AttachItemSync();
                SeedInitialBlankRowsIfEmpty();
                ResetUndoRedoStacks();
                if (_project != null)
                    UpdateConsultingRates();
                ScheduleLegacyFactorNotice(_project);
                ScheduleLaborGradeNotice(_project);
            }
        }

        /// <summary>
        /// Null when there is no project or no active version.
        /// </summary>
        public ObservableCollection<EstimateItem> Items => _project?.ActiveVersion?.Items;

        public ObservableCollection<ConsultingFeeItem> ConsultingFees => _project?.ConsultingFees;

        public ObservableCollection<CompensationItem> CompensationItems => _project?.CompensationItems;

        /// <summary>Danh sách chi phí tư vấn đã lọc theo văn bản tư vấn đang chọn.</summary>
        public ICollectionView ConsultingFeesView
        {
            get
            {
                // The view is built lazily on first read. GetDefaultView returns the collection's
                // shared default view, so the filter set here applies to every binding that uses
                // that default view.
                if (_project?.ConsultingFees == null) return null;
                if (_consultingFeesView == null)
                {
                    _consultingFeesView = CollectionViewSource.GetDefaultView(_project.ConsultingFees);
                    _consultingFeesView.Filter = ConsultingFeeFilter;
                    RecomputeVisibleConsultingCodes();
                }
                return _consultingFeesView;
            }
        }

        private bool ConsultingFeeFilter(object obj)
        {
            // Objects that are not fee items always pass. An empty code set shows every fee.
            if (obj is not ConsultingFeeItem fee) return true;
            if (_visibleConsultingCodes.Count == 0) return true;
            return _visibleConsultingCodes.Contains(fee.Code);
        }

        private void RecomputeVisibleConsultingCodes()
        {
            // Prefers the selected regulation's code and falls back to the code stored on the
            // project. The resulting set is also pushed to the project.
            var code = _selectedConsultingRegulation?.Code ?? _project?.ConsultingRegulationCode;
            _visibleConsultingCodes = ConsultingFeeRegistry.GetVisibleFeeCodes(ConsultingRegulations, code);
            _project?.SetVisibleConsultingCodes(_visibleConsultingCodes);
        }

        private void RefreshVisibleConsultingFees()
        {
            // Reading ConsultingFeesView first makes sure the view exists before it is refreshed.
            var view = ConsultingFeesView;
            RecomputeVisibleConsultingCodes();
            view?.Refresh();
        }

        public ObservableCollection<OtherCostItem> OtherCostItems => _project?.OtherCostItems;

        public ConsultingRegulation SelectedConsultingRegulation
        {
            get => _selectedConsultingRegulation;
            set
            {
                // During _loadingRegulation, or without a project or a value, only the field
                // changes. Otherwise the code is stored, the fee list is refiltered and the rates
                // are updated.
                if (SetProperty(ref _selectedConsultingRegulation, value))
                {
                    if (_loadingRegulation) return;
                    if (_project == null || value == null) return;
                    _project.ConsultingRegulationCode = value.Code;
                    RefreshVisibleConsultingFees();
                    UpdateConsultingRates();
                    StatusMessage = "Đã đổi văn bản tư vấn: " + value.DisplayName;
                }
            }
        }

        public ProjectMgmtRegulation SelectedProjectMgmtRegulation
        {
            get => _selectedProjectMgmtRegulation;
            set
            {
                // During _loadingProjectMgmtRegulation, or without a project or a value, only the
                // field changes. Otherwise the code is stored and the rates are updated.
                if (SetProperty(ref _selectedProjectMgmtRegulation, value))
                {
                    if (_loadingProjectMgmtRegulation) return;
                    if (_project == null || value == null) return;
                    _project.ProjectMgmtRegulationCode = value.Code;
                    UpdateConsultingRates();
                    StatusMessage = "Đã đổi văn bản QLDA: " + value.DisplayName;
                }
            }
        }

        public ObservableCollection<YearlyEscalation> YearlyEscalations => _project?.YearlyEscalations;

        public EstimateItem SelectedItem
        {
            get => _selectedItem;
            set
            {
                // Notifies HasSelectedItem and asks WPF to re-evaluate every command's CanExecute,
                // since some commands depend on the selection.
                if (SetProperty(ref _selectedItem, value))
                {
                    OnPropertyChanged(nameof(HasSelectedItem));
                    CommandManager.InvalidateRequerySuggested();
                }
            }
        }

        public bool HasSelectedItem => _selectedItem != null;

        public int SelectedTabIndex
        {
            get => _selectedTabIndex;
            set => SetProperty(ref _selectedTabIndex, value);
        }

        public string StatusMessage
        {
            get => _statusMessage;
            set => SetProperty(ref _statusMessage, value);
        }

        public bool IsBusy
        {
            get => _isBusy;
            set => SetProperty(ref _isBusy, value);
        }

        #endregion

        #region Cost totals

        public double TotalDirectCost => _project?.TotalDirectCost ?? 0;
        public double GeneralCost => _project?.GeneralCost ?? 0;
        public double TaxableProfit => _project?.TaxableProfit ?? 0;
        public double VatAmount => _project?.VatAmount ?? 0;
        public double TempWorksCost => _project?.TempWorksCost ?? 0;
        public double ConstructionCostBeforeVat => _project?.ConstructionCostBeforeVat ?? 0;
        public double ConstructionCostBeforeVatInTmdt => _project?.ConstructionCostBeforeVatInTmdt ?? 0;
        public double ConstructionCost => _project?.ConstructionCost ?? 0;
        public double TotalConsultingCost => _project?.TotalConsultingCost ?? 0;
        public double ProjectMgmtCost => _project?.ProjectMgmtCost ?? 0;

        /// <summary>Tỉ lệ QLDA thực tế = Chi phí QLDA / cơ sở tính (0 nếu chưa có cơ sở).</summary>
        public double ProjectMgmtEffectiveRate
        {
            get
            {
                // A basis under 0.01 returns 0 rather than dividing. Example: a cost of
                // 150,000,000 over a basis of 10,000,000,000 gives 0.015.
                var basis = _project?.ProjectMgmtBasis ?? 0;
                if (basis < 0.01) return 0;
                return (_project?.ProjectMgmtCost ?? 0) / basis;
            }
        }

        public double ProjectMgmtBasis => _project?.ProjectMgmtBasis ?? 0;
        public double EquipmentCostBeforeVat => _project?.EquipmentCostBeforeVat ?? 0;
        public double EquipmentRatioInBasis => _project?.EquipmentRatioInBasis ?? 0;
        public double ProjectMgmtHeavyEquipmentFactor => _project?.ProjectMgmtHeavyEquipmentFactor ?? 1;
        public double ProjectMgmtBimFactor => _project?.ProjectMgmtBimFactor ?? 1;

        /// <summary>Diễn giải cách tính Chi phí QLDA: (CP XD + CP TB) × tỉ lệ × các hệ số.</summary>
        public string ProjectMgmtCalcDisplay
        {
            get
            {
                if (_project == null) return "";
                var construction = _project.ConstructionCostBeforeVatInTmdt;
                var equipment = _project.EquipmentCostBeforeVat;
                var heavyFactor = _project.ProjectMgmtHeavyEquipmentFactor;
                var bimFactor = _project.ProjectMgmtBimFactor;
                var combinedFactor = heavyFactor * bimFactor;
                // Divides the heavy-equipment and BIM factors back out of the effective rate.
                // Example: 0.018 with factors 1.2 × 1.0 gives 0.015, shown as a percentage with
                // three decimals. A combined factor at or below 1e-7 shows a rate of 0.
                var baseRate = combinedFactor > 1e-7 ? ProjectMgmtEffectiveRate / combinedFactor : 0;
                // A new vi-VN culture is created on every read, so numbers use that culture's
                // separators.
                var vi = new System.Globalization.CultureInfo("vi-VN");
                var constructionText = construction.ToString("N0", vi);
                var equipmentText = equipment.ToString("N0", vi);
                var rateText = baseRate.ToString("P3", vi);
                var heavyText = heavyFactor.ToString("0.##", vi);
                var bimText = bimFactor.ToString("0.##", vi);
                return $"({constructionText} + {equipmentText}) × {rateText} × {heavyText} × {bimText}";
            }
        }

        public string ProjectMgmtBasisCalcDisplay
        {
            get
            {
                // Shows the two addends of the project-management basis without the total.
                if (_project == null) return "";
                var vi = new System.Globalization.CultureInfo("vi-VN");
                var constructionText = _project.ConstructionCostBeforeVatInTmdt.ToString("N0", vi);
                var equipmentText = _project.EquipmentCostBeforeVat.ToString("N0", vi);
                return constructionText + " + " + equipmentText;
            }
        }

        /// <summary>
        /// These pass through the project's totals and show 0 without a project.
        /// </summary>
        public double TotalCompensationCost => _project?.TotalCompensationCost ?? 0;
        public double CompensationCost => _project?.CompensationCost ?? 0;
        public double TotalOtherCost => _project?.TotalOtherCost ?? 0;
        public double OtherCosts => _project?.OtherCosts ?? 0;
        public double QuantityContingency => _project?.QuantityContingency ?? 0;
        public double PriceContingency => _project?.PriceContingency ?? 0;
        public double ContingencyCost => _project?.ContingencyCost ?? 0;
        public double ContingencyBase => _project?.ContingencyBase ?? 0;
        public double TotalInvestmentCost => _project?.TotalInvestmentCost ?? 0;
        public double ConstructionEstimateCost => _project?.ConstructionEstimateCost ?? 0;
        public double EquipmentPurchaseTotal => _project?.EquipmentPurchaseTotal ?? 0;

        #endregion
    }
}
