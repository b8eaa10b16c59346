using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data.Common;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using GalvoFen.Commands;
using GalvoFen.Evnovik;
using GalvoFen.Models;
using GalvoFen.ViewModels;
using GalvoFen.Services;
using GalvoFen.Services.Estimates;
using Microsoft.EntityFrameworkCore;

namespace GalvoFen.Estimate
{
    /// <summary>
    /// ViewModel chính — kết nối EstimateProject với thanh Ribbon + Grid.
    /// </summary>
    public partial class EstimateVM : BaseViewModel, IDisposable
    {
        private string TryGetLatestProjectMgmtRegulationCode()
        {
            try
            {
                var master = App.SharedMasterDb;
                // A missing master DB or any error gives an empty code instead of an exception.
                if (master == null) return "";
                var svc = new ProjectMgmtFeeService(master);
                return svc.GetLatestRegulation()?.Code ?? "";
            }
            catch { return ""; }
        }

        private void RefreshTotals()
        {
            // "Tra lại giá" — toàn bộ công tác của phiên bản đang mở.
            // Giá mới lấy từ dịch vụ bảng giá trong DB (cache được xoá trước khi tra).
            if (_project?.ActiveVersion != null)
            {
                var priceService = EstimateContext.Instance?.PriceService;
                if (priceService != null)
                {
                    // The cache is cleared first so that repricing reads the current price tables
                    // rather than values cached before an import.
                    priceService.ClearCache();
                    int repriced = 0;

                    // Local prices apply only when the project opts in. Otherwise the default
                    // location is passed to RePriceItem.
                    PricingLocation priceLocation =
                        _project.AutoApplyLocalPrice
                            ? PricingLocation.From(_project)
                            : default;

                    foreach (var item in _project.ActiveVersion.Items)
                    {
                        _estimateService.RePriceItem(item, item.PricingDate, priceService, priceLocation);
                        repriced++;
                    }

                    // Totals must be recomputed before the consulting rates are updated and the UI
                    // is notified, because both read the new totals.
                    _project.RecomputeTotals();
                    UpdateConsultingRates();
                    NotifyAllTotalsChanged();
                    RequestSave();

                    // Báo sót vật tư thiếu giá qua StatusMessage (kèm gợi ý nút "Khớp vật tư")
                    // thay vì hộp thoại chặn luồng.
                    var missing = EstimateService.FindMissingPrices(_project);
                    if (missing.HasMissing)
                    {
                        StatusMessage = $"Đã tra lại giá & tính lại {repriced} công tác. " +
                            $"⚠ {missing.DistinctCount} vật tư thiếu giá " +
                            $"({missing.TotalOccurrences} dòng) - bấm \"Khớp vật tư\" hoặc Import bổ sung giá.";
                    }
                    else
                    {
                        StatusMessage = $"Đã tra lại giá & tính lại {repriced} công tác. ✓ Đủ giá.";
                    }
                    // The early return skips the fallback path below, which would otherwise
                    // recompute and save a second time.
                    return;
                }
            }
            // Không có DB bảng giá → chỉ tính lại theo dữ liệu đang có
            _project?.RecomputeTotals();
            UpdateConsultingRates();
            NotifyAllTotalsChanged();
            RequestSave();
            StatusMessage = "Đã tính lại toàn bộ";
        }

        private void OnProjectChanged(object sender, PropertyChangedEventArgs e)
        {
            // Forward construction-guide drawer rows when a relevant field changes on project.
            OnProjectChangedForConstructionGuide(e.PropertyName);

            switch (e.PropertyName)
            {
                case nameof(EstimateProject.TotalDirectCost):
                case nameof(EstimateProject.ProjectMgmtCost):
                case nameof(EstimateProject.ContingencyBase):
                case nameof(EstimateProject.ContingencyCost):
                case nameof(EstimateProject.ConstructionCost):
                case nameof(EstimateProject.PriceContingency):
                case nameof(EstimateProject.ConstructionCostBeforeVat):
            	case nameof(EstimateProject.ConstructionCostBeforeVatInTmdt):
                case nameof(EstimateProject.GeneralCost):
                case nameof(EstimateProject.TaxableProfit):
                case nameof(EstimateProject.TempWorksCost):
                case nameof(EstimateProject.VatAmount):
                case nameof(EstimateProject.TotalConsultingCost):
                case nameof(EstimateProject.QuantityContingency):
                case nameof(EstimateProject.TotalInvestmentCost):
                case nameof(EstimateProject.TotalConsultingCostBeforeVat):
                case nameof(EstimateProject.TotalConsultingVat):
                case nameof(EstimateProject.ProjectMgmtVat):
            	case "TotalOtherCost":
            	case "ProjectMgmtCostWithVat":
            	case "GeneralCostLookupBasisOverride":
            	case "OtherCosts":
            	case "ConstructionEstimateCost":
                    // These totals are only re-raised for the bindings. They do not trigger a
                    // save.
                    OnPropertyChanged(e.PropertyName);
                    break;

                case nameof(EstimateProject.EquipmentFabricationTotal):
                case nameof(EstimateProject.EquipmentCost):
                case nameof(EstimateProject.EquipmentPurchaseTotal):
                case nameof(EstimateProject.EquipmentLicensingCost):
                case nameof(EstimateProject.EquipmentTransportRate):
                case nameof(EstimateProject.EquipmentTransportCost):
                case nameof(EstimateProject.EquipmentInstallationTotal):
                case nameof(EstimateProject.EquipmentMgmtRate):
                case nameof(EstimateProject.EquipmentMgmtCost):
            	case nameof(EstimateProject.EquipmentMiscCost):
            	case nameof(EstimateProject.EquipmentTrainingCost):
            	case nameof(EstimateProject.EquipmentTestRunRate):
            	case nameof(EstimateProject.EquipmentTestRunCost):
                    OnPropertyChanged(e.PropertyName);
                    // Equipment values feed the consulting-fee basis, so the rates are
                    // recalculated, debounced to coalesce bursts of edits.
                    DebounceUpdateConsultingRates();
                    break;

                case nameof(EstimateProject.ProjectMgmtVatRate):
            	case nameof(EstimateProject.ProjectMgmtHiredConsultant):
                    OnPropertyChanged(e.PropertyName);
                    DebounceUpdateConsultingRates();
                    // These two fields are user inputs rather than derived totals, so they also
                    // schedule a save.
                    RequestSave();
                    break;

                case nameof(EstimateProject.GeneralCostRate):
                case nameof(EstimateProject.UndefinedWorkRate):
                case nameof(EstimateProject.TempWorksRate):
                case nameof(EstimateProject.TaxableProfitRate):
                case nameof(EstimateProject.VatRate):
                case nameof(EstimateProject.ProjectMgmtAutoHeavyEquipmentFactor):
                case nameof(EstimateProject.ProjectMgmtApplyBim):
                case nameof(EstimateProject.ProjectMgmtBimUpliftRate):
                case nameof(EstimateProject.QuantityContingencyRate):
                    // Rate inputs the tabs bind straight to the project: recalculate the rates and
                    // save. The rate pass's own write of C is not an edit.
                    if (_updatingRates) break;
                    DebounceUpdateConsultingRates();
                    RequestSave();
                    break;

                case nameof(EstimateProject.WorkTypeDisplayName):
                case nameof(EstimateProject.WorkType):
                    // Đổi loại công trình → cập nhật lại tỷ lệ chi phí tư vấn.
                    OnPropertyChanged(nameof(EstimateProject.WorkTypeDisplayName));
                    DebounceUpdateConsultingRates();
                    break;
            }
        }

        /// <summary>
        /// Báo UI tất cả totals đã đổi và dựng lại các bảng tổng hợp.
        /// </summary>
        private void NotifyAllTotalsChanged()
        {
            OnPropertyChanged(nameof(TotalDirectCost));
            OnPropertyChanged(nameof(GeneralCost));
            OnPropertyChanged(nameof(TaxableProfit));
            OnPropertyChanged(nameof(VatAmount));
            OnPropertyChanged(nameof(TempWorksCost));
            OnPropertyChanged(nameof(ConstructionCostBeforeVat));
            OnPropertyChanged(nameof(ConstructionCostBeforeVatInTmdt));
            OnPropertyChanged(nameof(ConstructionCost));
            OnPropertyChanged(nameof(TotalConsultingCost));
            OnPropertyChanged(nameof(ProjectMgmtCost));
            OnPropertyChanged(nameof(ProjectMgmtEffectiveRate));
            OnPropertyChanged(nameof(ProjectMgmtBasis));
            OnPropertyChanged(nameof(EquipmentCostBeforeVat));
            OnPropertyChanged(nameof(EquipmentRatioInBasis));
            OnPropertyChanged(nameof(ProjectMgmtHeavyEquipmentFactor));
            OnPropertyChanged(nameof(ProjectMgmtBimFactor));
            // Chuỗi hiển thị chi tiết phép tính.
            OnPropertyChanged(nameof(ProjectMgmtCalcDisplay));
            OnPropertyChanged(nameof(ProjectMgmtBasisCalcDisplay));
            OnPropertyChanged(nameof(TotalCompensationCost));
            OnPropertyChanged(nameof(CompensationCost));
            OnPropertyChanged(nameof(TotalOtherCost));
            OnPropertyChanged(nameof(OtherCosts));
            OnPropertyChanged(nameof(QuantityContingency));
            OnPropertyChanged(nameof(ContingencyBase));
            OnPropertyChanged(nameof(PriceContingency));
            OnPropertyChanged(nameof(ContingencyCost));
            OnPropertyChanged(nameof(TotalInvestmentCost));
            NotifyCostAnchorTotals();
        	OnPropertyChanged(nameof(ConstructionEstimateCost));
            OnPropertyChanged(nameof(EquipmentPurchaseTotal));
            OnPropertyChanged(nameof(EquipmentFabricationTotal));
            OnPropertyChanged(nameof(EquipmentMgmtCost));
            OnPropertyChanged(nameof(EquipmentLicensingCost));
            OnPropertyChanged(nameof(EquipmentTrainingCost));
            OnPropertyChanged(nameof(EquipmentInstallationTotal));
            OnPropertyChanged(nameof(EquipmentTestRunCost));
            OnPropertyChanged(nameof(EquipmentTransportCost));
            OnPropertyChanged(nameof(EquipmentMiscCost));
            OnPropertyChanged(nameof(EquipmentCost));
            RebuildResourceAggregates();
            RebuildMucSummary();
            RebuildCtSummary();
            // Tab đơn giá chi tiết → rebuild khi tính lại giá.
            RebuildUnitPriceDetail();
            // Tổng hợp đơn giá + Tổng hợp giá dự thầu — rebuild khi item/đơn giá đổi.
            RebuildBidTable();
            RebuildBidSummary();
            // Gói thầu Xây dựng.
            RebuildConstructionPackage();
            // Gói thầu Thiết bị.
            RebuildEquipmentPackage();
            // Tổng mức đầu tư — rebuild explicit.
            RebuildTotalInvestment();
        }

        // ═════════════════════════════════════════════════════════════
        // SAVE / LOAD VIA SQLITE
        // ═════════════════════════════════════════════════════════════

        /// <summary>Gọi mỗi khi project thay đổi → debounce save sau 500ms idle.</summary>
        public void RequestSave()
        {
            DebounceSave();
            // BIM 5D: báo chi phí đã được tính lại.
            Bim5dIntegrationHub.Instance.NotifyCostsRecomputed();
        }

        /// <summary>G_BT / G_K edits feed the TMĐT and the fees on it: rate pass and save, as the rate inputs do.</summary>
        public void RequestRatesAndSave()
        {
            DebounceUpdateConsultingRates();
            RequestSave();
        }

        /// <summary>Sau khi giá được tra lại từ bên ngoài → cập nhật tỷ lệ chi phí tư vấn.</summary>
        public void RefreshAfterExternalReprice()
        {
            if (_project == null) return;
            UpdateConsultingRates();
        }

        /// <summary>Khởi động lại bộ đếm debounce save (500ms).</summary>
        private void DebounceSave()
        {
            if (_saveDebounce == null)
            {
                _saveDebounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
                // The timer stops itself before saving, so one quiet period produces exactly one
                // save rather than a save every 500 ms.
                _saveDebounce.Tick += (_, _) => {
                    _saveDebounce.Stop();
                    Save();
                };
            }
            // Stop then Start restarts the 500 ms countdown. A burst of edits, for example 10
            // edits 100 ms apart, ends in a single save 500 ms after the last one.
            _saveDebounce.Stop();
            _saveDebounce.Start();
        }

        /// <summary>Save ngay lập tức.</summary>
        private void Save()
        {
            // Đảm bảo repository trỏ vào ctx mới nhất trước khi lưu
            EnsureRepositoryCurrent();

            if (_repository == null || _project == null)
            {
                StatusMessage = "Chưa kết nối DB - không thể lưu";
                return;
            }
            try
            {
                var sw = Stopwatch.StartNew();
                _repository.Save(_project);
                sw.Stop();

                // Only mark the active project's file dirty once the SQLite write succeeded.
                try { ProjectContext.Current?.MarkDirty(); } catch (Exception) { }

                StatusMessage = $"✓ Đã lưu \"{_project.Name}\" ({sw.ElapsedMilliseconds} ms) " +
                                $"lúc {DateTime.Now:HH:mm:ss}";
            }
            catch (Exception ex)
            {
                StatusMessage = $"✗ Lỗi lưu: {ex.Message}";
                // Popup lỗi thay vì chỉ dòng nhỏ ở status bar.
                BTMessage.ShowError(
                    $"Không thể lưu dự toán:\n\n{ex.Message}\n\n{ex.InnerException?.Message}",
                    ex, null, null);
            }
        }

        /// <summary>
        /// Load project từ DB hiện tại theo Id và đặt làm project đang mở.
        /// </summary>
        public void LoadProject(string projectId)
        {
            EnsureRepositoryCurrent();
            if (_repository == null) return;
            try
            {
                var p = _repository.Load(projectId);
                if (p == null) { StatusMessage = "Không tìm thấy dự án"; return; }
                Project = p;
                // Refresh rates from the consulting tables of this project's own WorkType.
                UpdateConsultingRates();
                StatusMessage = "✓ Đã mở: " + p.Name;
            }
            catch (Exception ex)
            {
                StatusMessage = "✗ Lỗi load: " + ex.Message;
            }
        }

        public void NewProject(string name = "Dự toán mới")
        {
            var p = CreateDefaultProject();
            p.Name = name;
            Project = p;
            StatusMessage = $"Đã tạo: {name} (chưa lưu)";
        }

        /// <summary>Liệt kê projects trong DB hiện tại (project đang mở).</summary>
        public System.Collections.Generic.IEnumerable<(string Id, string Name)> ListProjects()
        {
            EnsureRepositoryCurrent();
            return _repository?.ListProjects() ?? Enumerable.Empty<(string, string)>();
        }

        // ═════════════════════════════════════════════════════════════
        // PENDING-SAVE FLUSH: các VM còn sống được giữ qua tham chiếu yếu;
        // FlushAllPendingSaves() ghi ngay các save đang chờ debounce.
        // ═════════════════════════════════════════════════════════════

        /// <summary>Đăng ký VM vào danh sách yếu (dọn các tham chiếu đã chết trước).</summary>
        private static void RegisterLiveInstance(EstimateVM vm)
        {
            // Dead references are pruned on every registration, so the list does not grow with
            // view-models that have already been collected.
            _liveInstances.RemoveAll(w => !w.TryGetTarget(out _));
            _liveInstances.Add(new WeakReference<EstimateVM>(vm));
        }

        /// <summary>Gọi mọi VM còn sống có save đang pending — ghi ngay.</summary>
        public static void FlushAllPendingSaves()
        {
            // The loop runs over a snapshot, because FlushPendingSave can save and raise change
            // events while the list is being read. Dead references are pruned after the loop.
            foreach (var wr in _liveInstances.ToList())
            {
                if (wr.TryGetTarget(out var vm))
                    vm.FlushPendingSave();
            }
            _liveInstances.RemoveAll(w => !w.TryGetTarget(out _));
        }

        /// <summary>Nếu đang có save debounce chờ (500ms) → dừng timer & lưu ngay.</summary>
        public void FlushPendingSave()
        {
            // A timer that is enabled means an edit arrived within the last 500 ms and has not
            // been written yet. Otherwise there is nothing to flush.
            if (_saveDebounce == null || !_saveDebounce.IsEnabled) return;
            _saveDebounce.Stop();
            Save();
        }

        /// <summary>
        /// Đảm bảo _repository + _ctx trỏ vào ctx MỚI NHẤT.
        /// Trường hợp hay gặp: user click project trong list → ctx mới
        /// nhưng VM cũ vẫn giữ _repository với ctx cũ → save sẽ trỏ DB cũ.
        /// Call này swap lại cho ctx mới.
        /// </summary>
        private void EnsureRepositoryCurrent()
        {
            try
            {
                var fresh = EstimateContext.Instance;
                // The DB is swapped only when the shared context still belongs to the estimate
                // this VM opened. Without this check, a save from an older window would write its
                // project into another estimate's database.
                var freshDb = fresh.Db;
                // If the shared DB is missing or is already the one held, the current repository
                // is kept. Any exception here is swallowed, so a failure leaves the old repository
                // in place.
                if (freshDb == null || freshDb == _ctx) return;
                // Chỉ hoán đổi DB khi ProjectContext của Instance vẫn là dự toán VM này
                // đang giữ; khác thì bỏ qua, VM giữ project lúc mở.
                if (_ownerProjectContext != null &&
                    !ReferenceEquals(fresh.ProjectContext, _ownerProjectContext))
                    return;
                _ctx = freshDb;
                _repository = new EstimateRepository(freshDb);
            }
            catch (Exception) { }
        }

        // ═════════════════════════════════════════════════════════════
        // Version action
        // ═════════════════════════════════════════════════════════════

        private void AddVersion()
        {
            if (_project == null) return;

            // Tạo phiên bản mới; user phải nhập lại dữ liệu phát sinh cho từng phiên bản
            var v = new EstimateVersion
            {
                ProjectId = _project.Id,
                ParentVersionId = _project.ActiveVersion?.Id,
            	RootVersionId = _project.ActiveVersion?.RootVersionId ?? _project.ActiveVersion?.Id ?? "",
                VersionName = $"Phiên bản {_project.Versions.Count + 1}",
                Stage = EstimateStage.Adjustment,
                PricingDate = DateTime.Today,
            };
            _project.Versions.Add(v);
            // The new version is made active before the reset, so the data that is cleared and
            // recomputed applies to it.
            _project.ActiveVersion = v;

            // Reset dữ liệu nhập theo project về mặc định
            _project.EquipmentItems.Clear();
            _project.EquipmentMgmtCostOverride = null;
            _project.EquipmentLicensingCost = 0;
            _project.LicensingDetailItems.Clear();
            _project.UseDetailedLicensing = false;
            _project.EquipmentTrainingCost = 0;
            _project.TrainingDetailItems.Clear();
            _project.UseDetailedTraining = false;
            _project.EquipmentTestRunCostOverride = null;
            _project.EquipmentTransportCostOverride = null;
            _project.EquipmentMiscCost = 0;
            _project.EquipmentCostMethod = EquipmentCostMethod.Detailed;
            _project.EquipmentCapacity = 0;
            _project.EquipmentCapacityUnit = "";
            _project.EquipmentRateNorm = 0;
            _project.EquipmentRateAdjustFactor = 1;
            _project.EquipmentRateExtraCost = 0;
            _project.EquipmentRateSource = "";
            _project.OtherCostItems.Clear();
            _project.OtherCosts = 0;
            _project.YearlyEscalations.Clear();
            _project.BidCoefficient = 1;
            _project.CompensationItems.Clear();
            _project.CompensationCost = 0;
            _project.ProjectMgmtCost = 0;

            // Reset consulting fees (basis=0, override=null) → các dòng hiển thị 0
            foreach (var fee in _project.ConsultingFees)
            {
                fee.BasisValue = 0;
                fee.ManualOverride = null;
            }

            // Totals are recomputed after all fields are reset, so the derived values start from
            // zero rather than from the previous version.
            _project.RecomputeTotals();

            OnPropertyChanged(nameof(Items));
            OnPropertyChanged(nameof(ConsultingFees));
            RefreshVisibleConsultingFees();
            OnPropertyChanged(nameof(OtherCostItems));
            OnPropertyChanged(nameof(CompensationItems));
            OnPropertyChanged(nameof(YearlyEscalations));

            // Re-attach sync listeners cho collections mới (đã Clear → trống)
            AttachItemSync();
            SeedInitialBlankRowsIfEmpty();
            UpdateConsultingRates();
            NotifyAllTotalsChanged();
            RequestSave();

            StatusMessage = $"Đã tạo {v.VersionName} - dữ liệu đã reset về mặc định";
        }

        /// <summary>
        /// Gom nhiều thay đổi, chỉ RecomputeTotals 1 lần khi nhả scope.
        /// </summary>
        public IDisposable? BeginBulkUpdate() => _project?.BeginBulkUpdate();

        // ═════════════════════════════════════════════════════════════
        // EQUIPMENT DIALOG
        // ═════════════════════════════════════════════════════════════

        private void OpenEquipmentDialog(EquipmentCategory category)
        {
            if (_project == null) return;

            // Nếu đang ở tab Thiết bị → chỉnh trực tiếp, không mở dialog
            if (SelectedTabIndex == 8)
            {
                StatusMessage = "Đang ở tab Thiết bị - chỉnh trực tiếp ở đây";
                return;
            }

            // Dialog trả true = mở toàn cảnh (chuyển sang tab Thiết bị).
            bool useFull = new EquipmentDetailDialog(_project.EquipmentItems, category)
            {
                Owner = System.Windows.Application.Current?.MainWindow,
            }.ShowDialog() == true;
            // The refresh runs after the dialog closes whatever it returned, because it edits
            // EquipmentItems directly.
            NotifyEquipmentChanged();
            DebounceUpdateConsultingRates();
            RequestSave();
            if (useFull)
            {
                SelectedTabIndex = 8;   // tab Thiết bị
                StatusMessage = "Đã chuyển sang tab Thiết bị toàn cảnh";
            }
            else
            {
                int n = _project.EquipmentItems.Count(i => i.Category == category);
                StatusMessage = category == EquipmentCategory.Fabrication
                    ? $"Đã cập nhật G_MS - {n} thiết bị"
                    : $"Đã cập nhật G_LĐ - {n} công lắp đặt";
            }
        }

        private void NotifyEquipmentChanged()
        {
            OnPropertyChanged(nameof(EquipmentPurchaseTotal));
            OnPropertyChanged(nameof(EquipmentFabricationTotal));
            OnPropertyChanged(nameof(EquipmentMgmtCost));
            OnPropertyChanged(nameof(EquipmentLicensingCost));
            OnPropertyChanged(nameof(EquipmentTrainingCost));
            OnPropertyChanged(nameof(EquipmentInstallationTotal));
            OnPropertyChanged(nameof(EquipmentTestRunCost));
            OnPropertyChanged(nameof(EquipmentTransportCost));
            OnPropertyChanged(nameof(EquipmentMiscCost));
            OnPropertyChanged(nameof(EquipmentCost));
        }

        // ═════════════════════════════════════════════════════════════
        // LOẠI CÔNG TRÌNH (linked dropdowns): Nhóm → Loại, cùng Cấp.
        // Mã legacy vẫn được chuẩn hoá khi mở.
        // ═════════════════════════════════════════════════════════════

        private void InitializeWorkTypeCollections()
        {
            foreach (var g in WorkTypeRegistry.Groups) WorkGroups.Add(g);
            foreach (var l in WorkTypeRegistry.Levels) WorkLevels.Add(l);
            SyncWorkTypeFromProject();
        }

        /// <summary>
        /// Load mới project → reflect loại công trình (giải mã từ WorkType, hỗ trợ legacy) vào dropdown.
        /// Set selection trực tiếp (không trigger handler) → không ghi đè giá trị load vào DB.
        /// </summary>
        private void SyncWorkTypeFromProject()
        {
            if (_project == null) return;
            // The flag blocks the selection-changed handlers while the dropdowns are set, so
            // loading never rewrites WorkType or triggers a save.
            _isReloadingWorkType = true;
            try
            {
                // Chuẩn hoá mã legacy sang mã mới ngay khi mở; "" / legacy không map → giữ nguyên.
                var normalized = WorkTypeRegistry.TryNormalizeLegacy(_project.WorkType);
                // The code is replaced only when normalization yields a different non-empty code.
                // An empty or unmapped code is left as it is.
                if (normalized != _project.WorkType && !string.IsNullOrEmpty(normalized))
                    _project.WorkType = normalized;

                var (gCode, sCode, lCode) = WorkTypeRegistry.DecodeCode(_project.WorkType);

                _selectedWorkGroup = WorkTypeRegistry.GetGroup(gCode);
                OnPropertyChanged(nameof(SelectedWorkGroup));
                OnPropertyChanged(nameof(HasWorkGroup));

                // Subtypes must be reloaded for the group before the subtype is selected, so the
                // selection exists in the list.
                ReloadSubTypes(gCode);
                _selectedWorkSubType = WorkTypeRegistry.GetSubType(sCode);
                OnPropertyChanged(nameof(SelectedWorkSubType));

                _selectedWorkLevel = WorkTypeRegistry.GetLevel(lCode);
                OnPropertyChanged(nameof(SelectedWorkLevel));
            }
            finally { _isReloadingWorkType = false; }
        }

        /// <summary>Đổi NHÓM → reload loại, chọn loại đầu tiên của nhóm đó, ghi mã.</summary>
        private void OnWorkGroupChanged()
        {
            if (_isReloadingWorkType || _project == null) return;
            ReloadSubTypes(_selectedWorkGroup?.Code);
            // Picking the group's first subtype is done under the guard so that
            // OnWorkSubTypeChanged does not rebuild the code. The single rebuild below then writes
            // it.
            _isReloadingWorkType = true;
            try
            {
                _selectedWorkSubType = WorkSubTypes.FirstOrDefault();
                OnPropertyChanged(nameof(SelectedWorkSubType));
            }
            finally { _isReloadingWorkType = false; }
            RebuildProjectWorkType();
        }

        /// <summary>Đổi LOẠI → ghi mã ghép.</summary>
        private void OnWorkSubTypeChanged()
        {
            if (_isReloadingWorkType || _project == null) return;
            RebuildProjectWorkType();
        }

        private void OnWorkLevelChanged()
        {
            if (_isReloadingWorkType || _project == null) return;
            RebuildProjectWorkType();
        }

        /// <summary>Điền lại collection loại theo nhóm.</summary>
        private void ReloadSubTypes(string? groupCode)
        {
            WorkSubTypes.Clear();
            foreach (var s in WorkTypeRegistry.ForGroup(groupCode)) WorkSubTypes.Add(s);
        }

        /// <summary>
        /// Ghép mã loại + cấp → Project.WorkType; nếu đổi thì nạp lại bảng tư vấn theo loại mới,
        /// cập nhật tỷ lệ (debounce) và lưu.
        /// </summary>
        private void RebuildProjectWorkType()
        {
            if (_project == null) return;
            var code = WorkTypeRegistry.EncodeCode(_selectedWorkSubType?.Code, _selectedWorkLevel?.Code);
            // An unchanged code does nothing, which avoids reloading the consulting tables and
            // saving needlessly.
            if (_project.WorkType != code)
            {
                // A null encoded code is stored as an empty string.
                _project.WorkType = code ?? string.Empty;
                _estimateService.ReloadConsultingTablesFor(_project.WorkType, _selectedWorkLevel?.Code);
                DebounceUpdateConsultingRates();
                DebounceSave();
                StatusMessage = $"Đã đổi loại công trình: {_project.WorkTypeDisplayName}";
            }
        }

        // ═════════════════════════════════════════════════════════════
        // Dispose
        // ═════════════════════════════════════════════════════════════

        public void Dispose()
        {
            // Unsubscribing and stopping both timers keeps a disposed VM from reacting to the
            // project or saving later. Any save still pending is dropped, not flushed.
            if (_project != null)
                _project.PropertyChanged -= OnProjectChanged;
            _saveDebounce?.Stop();
            _saveDebounce = null;
            _consultingDebounce?.Stop();
            _consultingDebounce = null;
        }

        // ════════════════════════════════════════════════════════════
        // Grid Sync + Cell Tracking
        // ════════════════════════════════════════════════════════════

        /// <summary>Expose per-resource service cho Resource tab.</summary>
        public ItemResourceService ItemResourceService => _itemResourceService;

        /// <summary>Tạo 9 dòng trống ban đầu khi Items rỗng.</summary>
        public void SeedInitialBlankRowsIfEmpty()
        {
            var items = _project?.ActiveVersion?.Items;
            // Seeding happens only into an empty list, so calling this again or after edits never
            // adds rows.
            if (items == null || items.Count > 0) return;

            for (int i = 0; i < 9; i++)
            {
                var row = new EstimateItem
                {
                    PricingDate = _project?.ActiveVersion?.PricingDate ?? DateTime.Today,
                };
                HookItem(row);
                items.Add(row);
            }
        }

        /// <summary>
        /// Disposable scope: trong khi scope mở, NotifyPossibleRowFilled KHÔNG append trailing blank.
        /// Dùng cho programmatic data inserts.
        /// </summary>
        private IDisposable SuppressAutoAppend() => new AutoAppendSuppressScope(this);

        /// <summary>Called sau khi dữ liệu được điền vào item đang là trailing blank.
        /// Quyết định có THÊM một dòng trống cuối hay không.
        /// Bỏ qua khi đang trong scope suppress (_suppressAutoAppendDepth &gt; 0).</summary>
        public void NotifyPossibleRowFilled(EstimateItem item)
        {
            if (item == null) return;
            // Inserts made by code and undo/redo both fill rows without user typing. Appending
            // here would add spurious blank rows.
            if (_suppressAutoAppendDepth > 0) return;   // drop khi trong scope
            if (_isApplyingUndoRedo) return;            // Ctrl+Z/Y shouldn't auto-append spurious row
            var items = _project?.ActiveVersion?.Items;
            if (items == null || items.Count == 0) return;
            // Only when item is the last row and has data
            if (!ReferenceEquals(items[^1], item)) return;
            if (!HasRowData(item)) return;
            AppendTrailingBlankRow(items);
        }

        /// <summary>
        /// A row counts as blank when both the norm code and the name are empty or whitespace.
        /// Other fields are ignored.
        /// </summary>
        private static bool IsBlankRow(EstimateItem item) =>
            string.IsNullOrWhiteSpace(item.NormCode) && string.IsNullOrWhiteSpace(item.Name);
        private static bool HasRowData(EstimateItem item) => !IsBlankRow(item);

        /// <summary>Thêm một dòng trống cuối (sync listener attached). Đã đang blank thì giữ.</summary>
        private void AppendTrailingBlankRow(System.Collections.ObjectModel.ObservableCollection<EstimateItem> items)
        {
            // At most one trailing blank row is kept, so repeated calls do not stack blanks.
            if (items.Count > 0 && IsBlankRow(items[^1])) return;
            var row = new EstimateItem { PricingDate = _project?.ActiveVersion?.PricingDate ?? DateTime.Today };
            HookItem(row);
            items.Add(row);
        }

// ═════════════════════════════════════════════════════════════
// Khối lượng cấu kiện: dựng công tác bê tông - ván khuôn - cốt thép
// từ cửa sổ ElementEstimateWIN rồi áp vào danh sách công tác.
//--------------------------------------------------------------------

public ICommand ElementImportCommand => _elementImportCommand ??= new RelayCommand(_ => ImportElements());

/// Danh sách cấp phối từ master DB (rỗng khi không có DB hoặc lỗi).
private static IReadOnlyList<MixDesign> MixesForEstimate()
{
    try
    {
        var master = EstimateContext.Instance.MasterDb;
        // A missing master DB or a lookup failure gives an empty list, and the dialog still opens
        // without mixes.
        return master != null
            ? new MixDesignService(master).GetAll(activeOnly: false)
            : (IReadOnlyList<MixDesign>)Array.Empty<MixDesign>();
    }
    catch { return Array.Empty<MixDesign>(); }
}

private void ImportElements()
{
    if (_project?.ActiveVersion == null)
    {
        BTMessage.Show("Chưa có phiên bản dự toán để đưa khối lượng cấu kiện vào.", "Cấu kiện");
        return;
    }

    // An empty template set cannot build concrete, formwork or rebar items, so the import stops.
    NormTemplates.Load(false);  // đảm bảo đã nạp định mức trước khi dựng công tác
    if (NormTemplates.Count == 0)
    {
        BTMessage.Show("Chưa có mẫu công tác nào (Resources/Seeds/*_NormTemplates*.json) nên chưa dựng được công tác bê tông, ván khuôn, cốt thép.", "Cấu kiện", MessageButtons.OK, MessageInfo.Warning);
        return;
    }

    var items = _project.ActiveVersion.Items;
    var win = new ElementEstimateWIN(NormTemplates, items, MixesForEstimate())
    {
        Owner = System.Windows.Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive),
    };
    // A cancelled dialog or an empty result changes nothing, so no totals are recomputed and
    // nothing is saved.
    if (win.ShowDialog() != true || win.Result.Count == 0) return;

    // The pricing date is captured once so that every row filled or added by the import gets the
    // version's date as it was before the apply ran.
    var prevPricingDate = _project.ActiveVersion.PricingDate;
    var (added, updated, removed, firstItem) = ElementEstimate.Apply(
        win.Result, items,
        blankRow: () =>
        {
            // Existing blank rows are reused before new ones are added. The seeded blank rows fill
            // up first, and the grid does not grow with empty rows left behind.
            var blank = items.FirstOrDefault(IsBlankRow);   // ưu tiên lấp dòng trống
            if (blank == null)
            {
                blank = new EstimateItem();
                HookItem(blank);
                items.Add(blank);
            }
            blank.PricingDate = prevPricingDate;
            return blank;
        },
        assign: AssignNormToItem);

    _project.RecomputeTotals();
    NotifyAllTotalsChanged();
    if (firstItem != null)
    {
        SelectedItem = firstItem;   // nhảy tới công tác chạm tới trước
        // The trailing blank row is checked only for the first touched item. It is appended only
        // if that item is the last row.
        NotifyPossibleRowFilled(firstItem);
    }
    DebounceSave();

    var parts = new List<string>();
    if (added > 0) parts.Add($"thêm {added}");
    if (updated > 0) parts.Add($"cập nhật {updated}");
    if (removed > 0) parts.Add($"xoá {removed}");
    // A line counts as linked to the schedule only when it is not a removal, has a norm, and has a
    // non-empty task id.
    var taskLinked = win.Result.Count(l => l.Action != "remove" && l.Norm != null && l.TaskId.Length > 0);
    StatusMessage = "Khối lượng cấu kiện: " + (parts.Count > 0 ? string.Join(", ", parts) : "không đổi") + " dòng" + (taskLinked > 0 ? $", {taskLinked} dòng gắn tiến độ." : ".");
}


private void ScheduleLegacyFactorNotice(EstimateProject project)
{
    // The notice is raised only when legacy factor items were detected. It needs a running WPF
    // Application for its dispatcher.
    if (project == null || project.LegacyFactorItems.Count == 0) return;

    var app = System.Windows.Application.Current;
    if (app == null) return;

    // The list is copied before Clear because the deferred callback runs later. If it read the
    // live collection, it would find it empty.
    var detectedItems = project.LegacyFactorItems.ToList();

    // Clear immediately so the notice can only appear once.
    project.LegacyFactorItems.Clear();
    // ApplicationIdle priority shows the notice only after pending layout and loading work has
    // finished, so it does not interrupt opening the project.
    app.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle, new Action(() =>
    {
        try
        {
            BTMessage.Show(
                BuildLegacyFactorMessage(detectedItems),
                MessageInfo.Warning,
                MessageButtons.OK,
                "Hệ số điều chỉnh đã tách theo VL, NC, MTC");
        }
        catch { }
    }));
}

public static string BuildLegacyFactorMessage(IReadOnlyList<LegacyFactorItem> list)
{
    var sb = new StringBuilder();
    sb.Append("Dự án có ").Append(list.Count)
      .Append(" công tác dùng hệ số chung nhân cả vật liệu, nhân công, máy (hệ số vùng, hệ số điều chỉnh). ")
      .Append("Từ bản này, hệ số điều chỉnh tách riêng cho VL, NC, MTC (TT 36/2026). ")
      .Append("Cả 3 hệ số của các công tác đó đã đặt bằng hệ số cũ nên tổng tiền không đổi.\n\n")
      .Append("Nên xem lại theo thuyết minh định mức (thường chỉ điều chỉnh nhân công hoặc máy):\n");

    // Version tags are shown only when the items come from more than one version, to keep
    // single-version lists short.
    bool hasVersionInfo = list.Select(x => x.VersionName).Distinct().Count() > 1;
    // At most 10 items are listed. The rest are summarised as a count, for example 13 items show
    // 10 plus "và 3".
    foreach (var item in list.Take(10))
    {
        string name = (item.Name ?? "").Trim();
        // Names longer than 45 characters are cut to 45, trailing spaces are trimmed, and an
        // ellipsis is added.
        if (name.Length > 45) name = name.Substring(0, 45).TrimEnd() + "...";

        sb.Append("- ");
        if (hasVersionInfo && !string.IsNullOrWhiteSpace(item.VersionName))
            sb.Append('[').Append(item.VersionName.Trim()).Append("] ");
        if (!string.IsNullOrWhiteSpace(item.NormCode))
            sb.Append(item.NormCode.Trim()).Append("  ");
        // The factor is shown with up to 3 decimals and trailing zeros dropped, so 1.150 shows as
        // 1.15.
        sb.Append(name).Append(": ").Append(item.Factor.ToString("0.###")).Append('\n');
    }

    if (list.Count > 10)
        sb.Append("(và ").Append(list.Count - 10).Append(" công tác khác)\n");

    sb.Append("\nCác công tác này có ô HS VL, HS NC, HS MTC tô màu cam tới khi sửa hệ số ")
      .Append("hoặc ghi căn cứ ở chân tab Hao phí.");
    return sb.ToString();
}
    }
}
