using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;
using System.Windows.Threading;
using GalvoFen.Commands;
using GalvoFen.Models;
using GalvoFen.Services;
using GalvoFen.Services.Estimates;
using GalvoFen.ViewModels;

namespace GalvoFen.Estimate
{
    /// <summary>
    /// Core of the estimate view model: construction, the collections the tabs bind, the work-item
    /// sync (totals, save, undo of removals), norm assignment and the consulting/QLDA/other-cost
    /// recalculation that every tab relies on.
    /// </summary>
    public partial class EstimateVM
    {
        private string _statusMessage = "";
        private HashSet<string> _visibleConsultingCodes = new();
        private readonly List<IEstimateUndoCommand> _undoStack = new();
        private readonly List<IEstimateUndoCommand> _redoStack = new();
        private bool _updatingConsultingRates;
        private ICommand _browseNormCommand, _openOtherCostMatrixCommand, _openConsultingMatrixCommand,
            _openProjectMgmtMatrixCommand, _addVersionCommand, _openEquipmentDialogCommand, _refreshTotalsCommand,
            _deleteItemCommand;

        public EstimateVM(EstimateDbContext ctx, PriceCatalogService priceService,
            ItemResourceService itemResourceService, NormLibraryService normLibrary)
        {
            _ctx = ctx;
            _priceService = priceService;
            _itemResourceService = itemResourceService;
            _normLibrary = normLibrary;
            _estimateService = EstimateService.Instance;
            _repository = ctx != null ? new EstimateRepository(ctx) : null;
            try { _ownerProjectContext = EstimateContext.Instance?.ProjectContext; } catch (Exception) { }
            RegisterLiveInstance(this);
            InitConstructionModule();
            DirectCostMethodOptions.Add(new DirectCostMethodOption { Method = DirectCostMethod.MarketPrice, Display = "Theo giá thị trường" });
            DirectCostMethodOptions.Add(new DirectCostMethodOption { Method = DirectCostMethod.Compensation, Display = "Bù chênh lệch giá (CL_VL, CL_NC, CL_M)" });
            InitializeWorkTypeCollections();

            // The first project of the estimate DB is opened; an empty DB gets a default project.
            var first = ListProjects().FirstOrDefault();
            if (!string.IsNullOrEmpty(first.Id)) LoadProject(first.Id);
            if (_project == null)
            {
                Project = CreateDefaultProject();
                if (_repository != null) Save();
            }
        }

        // ── Collections bound by the tabs and report views ──
        public ObservableCollection<MucSummaryRow> BidSummaryRows { get; } = new();
        public ObservableCollection<BidTableRow> BidTableRows { get; } = new();
        public ObservableCollection<MucSummaryRow> ConstructionPackageRows { get; } = new();
        public ObservableCollection<MucSummaryRow> CtSummaryRows { get; } = new();
        public ObservableCollection<MucSummaryRow> EquipmentPackageRows { get; } = new();
        public ObservableCollection<MucSummaryRow> MucSummaryRows { get; } = new();
        public ObservableCollection<MucSummaryRow> TotalInvestmentRows { get; } = new();
        public ObservableCollection<UnitPriceDetailRow> UnitPriceDetailRows { get; } = new();
        public ObservableCollection<MaterialBreakdownRow> MaterialBreakdownRows { get; } = new();
        public ObservableCollection<PriceCompareRow> MaterialSummaryRows { get; } = new();
        public ObservableCollection<PriceCompareRow> LaborSummaryRows { get; } = new();
        public ObservableCollection<PriceCompareRow> MachineSummaryRows { get; } = new();

        public ObservableCollection<GeneralCostRegulation> GeneralCostRegulations { get; } = new();
        public ObservableCollection<GeneralCostBasisOption> GeneralCostBasisOptions { get; } = new();
        public ObservableCollection<GeneralCostSubCase> GeneralCostSubCaseOptions { get; } = new();
        public ObservableCollection<DirectCostMethodOption> DirectCostMethodOptions { get; } = new();
        public ObservableCollection<ContingencyRegulation> ContingencyRegulations { get; } = new();
        public ObservableCollection<OtherCostRegulation> OtherCostRegulations { get; } = new();
        public ObservableCollection<ConsultingRegulation> ConsultingRegulations { get; } = new();
        public ObservableCollection<ProjectMgmtRegulation> ProjectMgmtRegulations { get; } = new();
        public ObservableCollection<WorkGroup> WorkGroups { get; } = new();
        public ObservableCollection<WorkSubType> WorkSubTypes { get; } = new();
        public ObservableCollection<WorkLevel> WorkLevels { get; } = new();

        // ── Work type (group → sub-type, level) ──
        public WorkGroup SelectedWorkGroup
        {
            get => _selectedWorkGroup;
            set { if (SetProperty(ref _selectedWorkGroup, value)) { OnPropertyChanged(nameof(HasWorkGroup)); OnWorkGroupChanged(); } }
        }

        public bool HasWorkGroup => _selectedWorkGroup != null;

        public WorkSubType SelectedWorkSubType
        {
            get => _selectedWorkSubType;
            set { if (SetProperty(ref _selectedWorkSubType, value)) OnWorkSubTypeChanged(); }
        }

        public WorkLevel SelectedWorkLevel
        {
            get => _selectedWorkLevel;
            set { if (SetProperty(ref _selectedWorkLevel, value)) OnWorkLevelChanged(); }
        }

        // ── Equipment totals (G_TB) ──
        public double EquipmentFabricationTotal => _project?.EquipmentFabricationTotal ?? 0;
        public double EquipmentMgmtCost => _project?.EquipmentMgmtCost ?? 0;
        public double EquipmentLicensingCost => _project?.EquipmentLicensingCost ?? 0;
        public double EquipmentTrainingCost => _project?.EquipmentTrainingCost ?? 0;
        public double EquipmentInstallationTotal => _project?.EquipmentInstallationTotal ?? 0;
        public double EquipmentTestRunCost => _project?.EquipmentTestRunCost ?? 0;
        public double EquipmentTransportCost => _project?.EquipmentTransportCost ?? 0;
        public double EquipmentMiscCost => _project?.EquipmentMiscCost ?? 0;
        public double EquipmentCost => _project?.EquipmentCost ?? 0;

        // ── Commands with no other way in ──
        public ICommand BrowseNormCommand => _browseNormCommand ??= new RelayCommand(p => BrowseNorm(p as EstimateItem));
        public ICommand OpenOtherCostMatrixCommand => _openOtherCostMatrixCommand ??= new RelayCommand(_ => OpenOtherCostMatrix());
        public ICommand OpenConsultingMatrixCommand => _openConsultingMatrixCommand ??= new RelayCommand(_ => OpenConsultingMatrix());
        public ICommand OpenProjectMgmtMatrixCommand => _openProjectMgmtMatrixCommand ??= new RelayCommand(_ => OpenProjectMgmtMatrix());
        public ICommand AddVersionCommand => _addVersionCommand ??= new RelayCommand(_ => AddVersion(), _ => _project != null);
        public ICommand RefreshTotalsCommand => _refreshTotalsCommand ??= new RelayCommand(_ => RefreshTotals());
        public ICommand DeleteItemCommand => _deleteItemCommand ??= new RelayCommand(_ => DeleteSelectedItem(), _ => HasSelectedItem);

        /// <summary>G_MS / G_LĐ detail dialog; parameter: "Fabrication" or "Installation".</summary>
        public ICommand OpenEquipmentDialogCommand => _openEquipmentDialogCommand ??= new RelayCommand(p =>
        {
            if (Enum.TryParse(p?.ToString(), out EquipmentCategory category)) OpenEquipmentDialog(category);
        });

        /// <summary>New project with one version "Dự toán gốc", the default consulting fees and other costs and
        /// the latest regulation codes of master.db.</summary>
        private EstimateProject CreateDefaultProject()
        {
            var project = new EstimateProject
            {
                Name = "Dự toán mới",
                LaborRegion = "II",
                ProjectMgmtRegulationCode = TryGetLatestProjectMgmtRegulationCode(),
                OtherCostRegulationCode = TryGetLatestOtherCostRegulationCode(),
            };
            var version = new EstimateVersion
            {
                ProjectId = project.Id,
                VersionName = "Dự toán gốc",
                Stage = EstimateStage.DetailedDesign,
                PricingDate = DateTime.Today,
            };
            version.RootVersionId = version.Id;
            project.Versions.Add(version);
            project.ActiveVersion = version;
            foreach (var fee in ConsultingFeeRegistry.CreateDefault()) project.ConsultingFees.Add(fee);
            SeedDefaultOtherCostItems(project);
            return project;
        }

        // ── Work-item sync ──

        /// <summary>Follows the edits of one work item (idempotent).</summary>
        private void HookItem(EstimateItem item)
        {
            if (item == null) return;
            item.PropertyChanged -= OnItemPropertyChanged;
            item.PropertyChanged += OnItemPropertyChanged;
        }

        private void OnItemPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (sender is not EstimateItem item) return;
            switch (e.PropertyName)
            {
                case nameof(EstimateItem.NormCode):
                case nameof(EstimateItem.Name):
                    NotifyPossibleRowFilled(item);
                    RequestSave();
                    break;
                case nameof(EstimateItem.Quantity):
                case nameof(EstimateItem.MaterialFactor):
                case nameof(EstimateItem.LaborFactor):
                case nameof(EstimateItem.MachineFactor):
                case "UnitPrice":
                    _project?.RecomputeTotals();
                    DebounceUpdateConsultingRates();
                    RequestSave();
                    break;
                case nameof(EstimateItem.Unit):
                case nameof(EstimateItem.Notes):
                case nameof(EstimateItem.FactorNote):
                case nameof(EstimateItem.LinkedTaskId):
                case nameof(EstimateItem.PricingDate):
                    RequestSave();
                    break;
            }
        }

        /// <summary>Hooks the items of the active version and follows rows added and removed.</summary>
        private void AttachItemSync()
        {
            var version = _project?.ActiveVersion;
            if (!ReferenceEquals(_syncedVersion, version))
            {
                if (_syncedVersion != null) _syncedVersion.Items.CollectionChanged -= OnItemsCollectionChanged;
                _syncedVersion = version;
                _itemSyncAttachedToVersion = false;
            }
            if (version == null) return;
            foreach (var item in version.Items) HookItem(item);
            if (_itemSyncAttachedToVersion) return;
            version.Items.CollectionChanged += OnItemsCollectionChanged;
            _itemSyncAttachedToVersion = true;
        }

        private void OnItemsCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.NewItems != null)
                foreach (EstimateItem item in e.NewItems) HookItem(item);
            if (e.OldItems != null)
            {
                foreach (EstimateItem item in e.OldItems) item.PropertyChanged -= OnItemPropertyChanged;
                // A single row removed by the user is undoable; undo/redo itself pushes nothing.
                if (e.Action == NotifyCollectionChangedAction.Remove && e.OldItems.Count == 1 && sender is ObservableCollection<EstimateItem> list
                    && e.OldItems[0] is EstimateItem removed && !IsBlankRow(removed))
                    PushUndoCommand(new RemoveItemUndoCommand(this, list, removed, e.OldStartingIndex));
            }
            if (e.Action == NotifyCollectionChangedAction.Add) return;   // a new row holds no cost yet
            _project?.RecomputeTotals();
            DebounceUpdateConsultingRates();
            RequestSave();
        }

        private void DeleteSelectedItem()
        {
            var items = _project?.ActiveVersion?.Items;
            var item = SelectedItem;
            if (items == null || item == null) return;
            int index = items.IndexOf(item);
            if (index < 0) return;
            items.Remove(item);
            SelectAfterRemoval(items, index);
            StatusMessage = $"Đã xoá công tác \"{item.Name}\" (Ctrl+Z để hoàn tác).";
        }

        // ── Norms ──

        /// <summary>
        /// Applies a norm to a work item: its resources are copied from the norm and priced at the
        /// item's pricing date (local prices when the project asks for them), the totals are
        /// recomputed and the change can be undone. A name the user set on a row without a norm is kept.
        /// </summary>
        public void AssignNormToItem(EstimateItem item, NormItem norm)
        {
            if (item == null || norm == null) return;
            var before = ItemNormSnapshot.Capture(item);
            var date = item.PricingDate != default ? item.PricingDate
                : _project?.ActiveVersion?.PricingDate ?? DateTime.Today;
            PricingLocation location = _project != null && _project.AutoApplyLocalPrice
                ? PricingLocation.From(_project) : default;
            _estimateService.AssignNorm(item, norm, date, _priceService, location);
            if (string.IsNullOrWhiteSpace(before.NormCode) && !string.IsNullOrWhiteSpace(before.Name))
                item.Name = before.Name;
            item.NotifyComputedChanged();
            PushUndoCommand(new AssignNormUndoCommand(this, item, before, ItemNormSnapshot.Capture(item),
                $"Gán định mức {norm.Code}"));
            _project?.RecomputeTotals();
            DebounceUpdateConsultingRates();
            RequestSave();
        }

        /// <summary>Opens the norm library; the chosen norm goes to <paramref name="target"/> or to a free row.</summary>
        private void BrowseNorm(EstimateItem target)
        {
            var dlg = new NormBrowserDialog(_normLibrary) { Owner = ActiveWindow };
            if (dlg.ShowDialog() != true || dlg.SelectedNorm == null) return;
            var items = _project?.ActiveVersion?.Items;
            if (items == null) return;
            if (target == null || !items.Contains(target))
            {
                target = items.FirstOrDefault(IsBlankRow);
                if (target == null)
                {
                    target = new EstimateItem();
                    HookItem(target);
                    items.Add(target);
                }
                target.PricingDate = _project.ActiveVersion.PricingDate;
                if (target.Quantity <= 0) target.Quantity = 1;
            }
            AssignNormToItem(target, dlg.SelectedNorm);
            SelectedItem = target;
            NotifyPossibleRowFilled(target);
            NotifyAllTotalsChanged();
            StatusMessage = $"Đã gán định mức {dlg.SelectedNorm.Code} - {dlg.SelectedNorm.Name}.";
        }

        // ── Regulations ──

        private void LoadConsultingRegulations()
        {
            _loadingRegulation = true;
            try
            {
                ConsultingRegulations.Clear();
                var master = App.SharedMasterDb;
                if (master != null)
                {
                    var svc = new ConsultingFeeService(master);
                    svc.SeedIfEmpty();
                    foreach (var r in svc.GetRegulations()) ConsultingRegulations.Add(r);
                    svc.LoadIntoEngine(_estimateService);
                }
                if (_project == null) return;
                var selected = ConsultingRegulations.FirstOrDefault(r => r.Code == _project.ConsultingRegulationCode)
                    ?? ConsultingRegulations.Where(r => r.IsActive).OrderBy(r => r.EffectiveDate).ThenBy(r => r.SortOrder).LastOrDefault()
                    ?? ConsultingRegulations.LastOrDefault();
                _selectedConsultingRegulation = selected;
                if (selected != null) _project.ConsultingRegulationCode = selected.Code;
                OnPropertyChanged(nameof(SelectedConsultingRegulation));
                if (_consultingFeesView != null) RefreshVisibleConsultingFees();
            }
            catch (Exception) { /* tolerant startup: the built-in tables stay in the engine */ }
            finally { _loadingRegulation = false; }
        }

        private void LoadProjectMgmtRegulations()
        {
            _loadingProjectMgmtRegulation = true;
            try
            {
                ProjectMgmtRegulations.Clear();
                var master = App.SharedMasterDb;
                if (master != null)
                {
                    var svc = new ProjectMgmtFeeService(master);
                    svc.SeedIfEmpty();
                    foreach (var r in svc.GetRegulations()) ProjectMgmtRegulations.Add(r);
                    svc.LoadIntoEngine(_estimateService);
                }
                if (_project == null) return;
                var selected = ProjectMgmtRegulations.FirstOrDefault(r => r.Code == _project.ProjectMgmtRegulationCode)
                    ?? ProjectMgmtRegulations.Where(r => r.IsActive).OrderBy(r => r.EffectiveDate).ThenBy(r => r.SortOrder).LastOrDefault()
                    ?? ProjectMgmtRegulations.LastOrDefault();
                _selectedProjectMgmtRegulation = selected;
                if (selected != null) _project.ProjectMgmtRegulationCode = selected.Code;
                OnPropertyChanged(nameof(SelectedProjectMgmtRegulation));
            }
            catch (Exception) { }
            finally { _loadingProjectMgmtRegulation = false; }
        }

        // ── Recalculation ──

        /// <summary>
        /// Recomputes every rate that depends on the totals (general cost, QLDA, consulting fees with
        /// the BIM ceiling, other costs), then the totals and the report tables.
        /// </summary>
        private void UpdateConsultingRates()
        {
            if (_project?.ActiveVersion == null || _updatingConsultingRates) return;
            _updatingConsultingRates = true;
            try
            {
                using (_project.BeginBulkUpdate())
                {
                    _estimateService.UpdateAllRates(_project);
                    EstimateService.ApplyBimCeiling(_project);
                }
                _project.RecomputeTotals();
                NotifyAllTotalsChanged();
                RefreshConstructionGuide();
            }
            finally { _updatingConsultingRates = false; }
            Bim5dIntegrationHub.Instance.NotifyCostsRecomputed();
        }

        /// <summary>Coalesces bursts of edits into one recalculation 300 ms after the last one.</summary>
        private void DebounceUpdateConsultingRates()
        {
            if (_updatingConsultingRates) return;
            if (_consultingDebounce == null)
            {
                _consultingDebounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
                _consultingDebounce.Tick += (_, _) => { _consultingDebounce.Stop(); UpdateConsultingRates(); };
            }
            _consultingDebounce.Stop();
            _consultingDebounce.Start();
        }

        // ── Rate matrix editors ──

        private string ProjectWorkGroupCode() =>
            _project == null ? "" : WorkTypeRegistry.DecodeCode(_project.WorkType).Item1 ?? "";

        private void OpenOtherCostMatrix()
        {
            var master = App.SharedMasterDb;
            if (master is null) { StatusMessage = "Chưa mở được master.db - không thể mở ma trận Chi phí khác."; return; }
            var svc = new OtherCostFeeService(master);
            new OtherCostMatrixDialog(svc, ProjectWorkGroupCode()) { Owner = ActiveWindow }.ShowDialog();
            LoadOtherCostRegulations();
            UpdateConsultingRates();
            StatusMessage = "Đã cập nhật ma trận tỉ lệ Chi phí khác (G_K).";
        }

        private void OpenConsultingMatrix()
        {
            var master = App.SharedMasterDb;
            if (master is null) { StatusMessage = "Chưa mở được master.db - không thể mở ma trận Chi phí tư vấn."; return; }
            new ConsultingMatrixDialog(new ConsultingFeeService(master), ProjectWorkGroupCode()) { Owner = ActiveWindow }.ShowDialog();
            LoadConsultingRegulations();
            UpdateConsultingRates();
            StatusMessage = "Đã cập nhật ma trận tỉ lệ Chi phí tư vấn (G_TV).";
        }

        private void OpenProjectMgmtMatrix()
        {
            var master = App.SharedMasterDb;
            if (master is null) { StatusMessage = "Chưa mở được master.db - không thể mở ma trận Chi phí QLDA."; return; }
            new ProjectMgmtMatrixDialog(new ProjectMgmtFeeService(master), ProjectWorkGroupCode()) { Owner = ActiveWindow }.ShowDialog();
            LoadProjectMgmtRegulations();
            UpdateConsultingRates();
            StatusMessage = "Đã cập nhật ma trận tỉ lệ Chi phí QLDA (G_QLDA).";
        }
    }
}
