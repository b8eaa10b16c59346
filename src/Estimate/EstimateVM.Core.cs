/*
 * View model core of the estimate tab. The constructor wires the services, commands and option
 * lists, then loads the first listed project, or creates and saves a default one. Once
 * AttachItemSync has hooked the active version's items, every edit or row change goes through
 * OnItemChanged or OnItemsChanged. A cost-related change recomputes the totals, schedules a
 * debounced consulting-rate pass and requests a save. Any other change only requests a save. The
 * regulation loaders fill the bound lists from the shared master database and push their tables
 * into the estimate engine. OpenMatrix reloads them and reruns the rate pass after an edit.
 */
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
    /// Core of the estimate tab's view model: construction, the collections the tabs and report
    /// views bind to, item hooks, norm assignment, the consulting-rate pass and the regulation lists.
    /// </summary>
    public partial class EstimateVM
    {
        private readonly List<IEstimateUndoCommand> _undoStack = new();
        private readonly List<IEstimateUndoCommand> _redoStack = new();
        /// <summary>
        /// Compared ignoring case, so "g_tv" and "G_TV" count as the same consulting code.
        /// </summary>
        private HashSet<string> _visibleConsultingCodes = new(StringComparer.OrdinalIgnoreCase);
        private string _statusMessage = "";

        public EstimateVM(EstimateDbContext ctx, PriceCatalogService priceService,
            ItemResourceService itemResourceService, NormLibraryService normLibrary)
        {
            _ctx = ctx;
            _priceService = priceService;
            _itemResourceService = itemResourceService;
            _normLibrary = normLibrary;
            _estimateService = EstimateService.Instance;
            // With no database context there is no repository.
            _repository = ctx != null ? new EstimateRepository(ctx) : null;
            _ownerProjectContext = EstimateContext.Instance?.ProjectContext;
            // Registration comes before the project is loaded.
            RegisterLiveInstance(this);
            InitConstructionModule();
            OpenOtherCostMatrixCommand = new RelayCommand(_ => OpenMatrix("G_K"));
            OpenConsultingMatrixCommand = new RelayCommand(_ => OpenMatrix("G_TV"));
            OpenProjectMgmtMatrixCommand = new RelayCommand(_ => OpenMatrix("G_QLDA"));
            BrowseNormCommand = new RelayCommand(p => BrowseNorm(p as EstimateItem));
            AddVersionCommand = new RelayCommand(_ => AddVersion());
            OpenEquipmentDialogCommand = new RelayCommand(p => OpenEquipmentDialog(p is EquipmentCategory c ? c : EquipmentCategory.Purchase));
            // The two entries the direct-cost method picker offers; their Display text is what the
            // user sees.
            DirectCostMethodOptions.Add(new DirectCostMethodOption { Method = DirectCostMethod.MarketPrice, Display = "Trực tiếp theo giá thị trường" });
            DirectCostMethodOptions.Add(new DirectCostMethodOption { Method = DirectCostMethod.Compensation, Display = "Bù chênh lệch (đơn giá gốc + CL)" });
            InitializeWorkTypeCollections();
            // General-cost tables go into the engine before any project loads, so the first rate
            // pass already has them.
            LoadConstructionTablesIntoEngine();

            // On an empty project list the default entry has a null Id, so LoadProject is skipped.
            var first = ListProjects().FirstOrDefault();
            if (!string.IsNullOrEmpty(first.Id)) LoadProject(first.Id);
            // When nothing was loaded (no projects, or the load left _project null), a default
            // project is created and saved at once, so the tab always has a project to show.
            if (_project == null)
            {
                NewProject();
                Save();
            }
        }

        // ── Commands the tab binds ───────────────────────────────────────────
        public ICommand OpenOtherCostMatrixCommand { get; }
        public ICommand OpenConsultingMatrixCommand { get; }
        public ICommand OpenProjectMgmtMatrixCommand { get; }
        /// <summary>Norm lookup for the item passed (or the first blank row).</summary>
        public ICommand BrowseNormCommand { get; }
        public ICommand AddVersionCommand { get; }
        /// <summary>Equipment lines of one <see cref="EquipmentCategory"/> (parameter).</summary>
        public ICommand OpenEquipmentDialogCommand { get; }

        // ── Regulation lists and options ─────────────────────────────────────
        public ObservableCollection<ConsultingRegulation> ConsultingRegulations { get; } = new();
        public ObservableCollection<ProjectMgmtRegulation> ProjectMgmtRegulations { get; } = new();
        public ObservableCollection<GeneralCostRegulation> GeneralCostRegulations { get; } = new();
        public ObservableCollection<ContingencyRegulation> ContingencyRegulations { get; } = new();
        public ObservableCollection<OtherCostRegulation> OtherCostRegulations { get; } = new();
        public ObservableCollection<GeneralCostBasisOption> GeneralCostBasisOptions { get; } = new();
        public ObservableCollection<GeneralCostSubCase> GeneralCostSubCaseOptions { get; } = new();
        public ObservableCollection<DirectCostMethodOption> DirectCostMethodOptions { get; } = new();

        // ── Work type (group → sub-type, level) ──────────────────────────────
        public ObservableCollection<WorkGroup> WorkGroups { get; } = new();
        public ObservableCollection<WorkSubType> WorkSubTypes { get; } = new();
        public ObservableCollection<WorkLevel> WorkLevels { get; } = new();
        /// <summary>
        /// This is a derived flag, so the SelectedWorkGroup setter raises its change notification
        /// by hand.
        /// </summary>
        public bool HasWorkGroup => _selectedWorkGroup != null;

        public WorkGroup SelectedWorkGroup
        {
            get => _selectedWorkGroup;
            set
            {
                // SetProperty returns false when the value is unchanged, so picking the same group
                // again triggers neither the notification nor the sub-type refresh.
                if (!SetProperty(ref _selectedWorkGroup, value)) return;
                OnPropertyChanged(nameof(HasWorkGroup));
                OnWorkGroupChanged();
            }
        }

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

        // ── Report rows ──────────────────────────────────────────────────────
        public ObservableCollection<MucSummaryRow> MucSummaryRows { get; } = new();
        public ObservableCollection<MucSummaryRow> CtSummaryRows { get; } = new();
        public ObservableCollection<MucSummaryRow> BidSummaryRows { get; } = new();
        public ObservableCollection<BidTableRow> BidTableRows { get; } = new();
        public ObservableCollection<MucSummaryRow> ConstructionPackageRows { get; } = new();
        public ObservableCollection<MucSummaryRow> EquipmentPackageRows { get; } = new();
        public ObservableCollection<MucSummaryRow> TotalInvestmentRows { get; } = new();
        public ObservableCollection<UnitPriceDetailRow> UnitPriceDetailRows { get; } = new();
        public ObservableCollection<MaterialBreakdownRow> MaterialBreakdownRows { get; } = new();
        public ObservableCollection<PriceCompareRow> MaterialSummaryRows { get; } = new();
        public ObservableCollection<PriceCompareRow> LaborSummaryRows { get; } = new();
        public ObservableCollection<PriceCompareRow> MachineSummaryRows { get; } = new();

        /// <summary>
        /// Shared factory for the summary tables; the helpers below differ only in which collection
        /// they append to.
        /// </summary>
        private static void AddSummaryRow(ObservableCollection<MucSummaryRow> rows, string stt, string content, string formula,
            double value, string symbol, SummaryRowStyle style) =>
            rows.Add(new MucSummaryRow { Stt = stt, Content = content, Formula = formula, Value = value, Symbol = symbol, RowStyle = style });

        private void AddMucSummaryRow(string stt, string content, string formula, double value, string symbol, SummaryRowStyle style) =>
            AddSummaryRow(MucSummaryRows, stt, content, formula, value, symbol, style);
        private void AddCtsRow(string stt, string content, string formula, double value, string symbol, SummaryRowStyle style) =>
            AddSummaryRow(CtSummaryRows, stt, content, formula, value, symbol, style);
        private void AddCpkRow(string stt, string content, string formula, double value, string symbol, SummaryRowStyle style) =>
            AddSummaryRow(ConstructionPackageRows, stt, content, formula, value, symbol, style);
        private void AddEqRow(string stt, string content, string formula, double value, string symbol, SummaryRowStyle style) =>
            AddSummaryRow(EquipmentPackageRows, stt, content, formula, value, symbol, style);

        /// <summary>TMĐT row whose last column is its share of V.</summary>
        private void AddRow(string stt, string content, string formula, double value, double share, SummaryRowStyle style) =>
            AddSummaryRow(TotalInvestmentRows, stt, content, formula, value, $"{share:P2}", style);

        /// <summary>
        /// Builds one line of the unit-price detail report from already computed figures; it does
        /// no arithmetic itself.
        /// </summary>
        private static UnitPriceDetailRow Row(string code, string content, string unit, double consumption, double unitPrice,
            double amount, string sourceDocument, UnitPriceRowKind kind, string techTip, string priceTip) => new()
        {
            Code = code, Content = content, Unit = unit, Consumption = consumption, UnitPrice = unitPrice, Amount = amount,
            SourceDocument = sourceDocument, RowKind = kind, TechnicalTooltip = techTip, PriceTooltip = priceTip
        };

        /// <summary>
        /// All money in the reports is rounded through ReportMoney.R.
        /// </summary>
        private static double RoundVND(double v) => ReportMoney.R(v);

        // ── G_TB figures of the project ──────────────────────────────────────
        public double EquipmentCost => _project?.EquipmentCost ?? 0;
        /// <summary>
        /// Like the other equipment figures, this reads 0 while no project is loaded.
        /// </summary>
        public double EquipmentFabricationTotal => _project?.EquipmentFabricationTotal ?? 0;
        public double EquipmentInstallationTotal => _project?.EquipmentInstallationTotal ?? 0;
        public double EquipmentMgmtCost => _project?.EquipmentMgmtCost ?? 0;
        public double EquipmentLicensingCost => _project?.EquipmentLicensingCost ?? 0;
        public double EquipmentTrainingCost => _project?.EquipmentTrainingCost ?? 0;
        public double EquipmentTestRunCost => _project?.EquipmentTestRunCost ?? 0;
        public double EquipmentTransportCost => _project?.EquipmentTransportCost ?? 0;
        public double EquipmentMiscCost => _project?.EquipmentMiscCost ?? 0;

        // ── Project creation ─────────────────────────────────────────────────
        /// <summary>New project with its first version, the default consulting fees and other costs.</summary>
        private EstimateProject CreateDefaultProject()
        {
            var p = new EstimateProject { Name = "Dự toán mới" };
            // The first version starts in the detailed-design stage and is priced as of today.
            var v = new EstimateVersion { ProjectId = p.Id, VersionName = "Dự toán gốc", Stage = EstimateStage.DetailedDesign, PricingDate = DateTime.Today };
            // A first version is the root of its own version chain.
            v.RootVersionId = v.Id;
            p.Versions.Add(v);
            p.ActiveVersion = v;
            // Consulting fees start from the registry defaults. The other-cost lines are seeded
            // next, before anything is computed.
            foreach (var fee in ConsultingFeeRegistry.CreateDefault()) p.ConsultingFees.Add(fee);
            SeedDefaultOtherCostItems(p);
            return p;
        }

        // ── Item hooks ───────────────────────────────────────────────────────
        /// <summary>Listens to the active version's item list and to each item.</summary>
        private void AttachItemSync()
        {
            var v = _project?.ActiveVersion;
            // Unsubscribes from the version synced last time before switching. Otherwise a version
            // switch would leave the old list still firing into this view model.
            if (_syncedVersion != null) _syncedVersion.Items.CollectionChanged -= OnItemsChanged;
            _syncedVersion = v;
            // Records whether a version is attached. It is false when the project or its active
            // version is null.
            _itemSyncAttachedToVersion = v != null;
            if (v == null) return;
            v.Items.CollectionChanged += OnItemsChanged;
            // Items already in the list never raise CollectionChanged, so they are hooked by hand
            // here.
            foreach (var it in v.Items) HookItem(it);
        }

        private void OnItemsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.NewItems != null) foreach (EstimateItem it in e.NewItems) HookItem(it);
            // Removed items are unhooked, so edits to a row that is no longer in the list no
            // longer trigger recomputes.
            if (e.OldItems != null) foreach (EstimateItem it in e.OldItems) it.PropertyChanged -= OnItemChanged;
            // One row removed by the user can be undone (undo/redo itself pushes nothing).
            if (e.Action == NotifyCollectionChangedAction.Remove && e.OldItems?.Count == 1 && e.OldItems[0] is EstimateItem gone
                && !IsBlankRow(gone) && sender is ObservableCollection<EstimateItem> list)
                PushUndoCommand(new RemoveItemUndoCommand(this, list, gone, e.OldStartingIndex));
            // Every collection change, including add, move and reset, is treated as a cost change,
            // since rows enter or leave the totals.
            OnItemCostsChanged();
        }

        /// <summary>Hooks the item once (totals, rates and autosave follow its edits).</summary>
        private void HookItem(EstimateItem item)
        {
            if (item == null) return;
            // Unsubscribing first makes repeated calls harmless. BrowseNorm hooks a new row and
            // OnItemsChanged hooks it again on Add, yet only one handler stays attached.
            item.PropertyChanged -= OnItemChanged;
            item.PropertyChanged += OnItemChanged;
        }

        /// <summary>
        /// Edits to these properties change totals and rates. Edits to any other property only
        /// trigger an autosave.
        /// </summary>
        private static readonly HashSet<string> CostProperties = new()
        {
            nameof(EstimateItem.Quantity), nameof(EstimateItem.MaterialCost), nameof(EstimateItem.LaborCost),
            nameof(EstimateItem.MachineCost), nameof(EstimateItem.DirectCost), nameof(EstimateItem.MaterialFactor),
            nameof(EstimateItem.LaborFactor), nameof(EstimateItem.MachineFactor)
        };

        private void OnItemChanged(object sender, PropertyChangedEventArgs e)
        {
            if (sender is not EstimateItem item) return;
            // A norm code or name being set may turn a blank row into a filled one. This check
            // runs before the IsSelected filter below.
            if (e.PropertyName is nameof(EstimateItem.NormCode) or nameof(EstimateItem.Name)) NotifyPossibleRowFilled(item);
            // Selection is view state, so it neither recomputes nor saves.
            if (e.PropertyName == nameof(EstimateItem.IsSelected)) return;
            // A null property name means all properties changed, so it is treated as a cost
            // change.
            if (e.PropertyName == null || CostProperties.Contains(e.PropertyName)) OnItemCostsChanged();
            else RequestSave();
        }

        private void OnItemCostsChanged()
        {
            // The sequence is fixed: totals are recomputed at once, the rate pass is debounced,
            // and the save request comes last.
            _project?.RecomputeTotals();
            DebounceUpdateConsultingRates();
            RequestSave();
        }

        /// <summary>Copies the norm's resources (priced at the item's date and the project location) into the item.</summary>
        public void AssignNormToItem(EstimateItem item, NormItem norm)
        {
            if (item == null || norm == null) return;
            // Local prices apply only when the project has AutoApplyLocalPrice on. Otherwise the
            // default location is passed.
            var loc = _project?.AutoApplyLocalPrice == true ? PricingLocation.From(_project) : default;
            // Date fallback: the item's own date, else the active version's pricing date, else
            // today. An item with no date in a version priced on 1 March is priced at 1 March.
            var date = item.PricingDate == default ? _project?.ActiveVersion?.PricingDate ?? DateTime.Today : item.PricingDate;
            // The snapshot is taken before AssignNorm changes the item; with the after-snapshot it
            // lets undo restore the row.
            var before = ItemNormSnapshot.Capture(item);
            _estimateService.AssignNorm(item, norm, date, _priceService, loc);
            // A name given to a row before it had a norm (quick create's display name) is kept.
            if (string.IsNullOrWhiteSpace(before.NormCode) && !string.IsNullOrWhiteSpace(before.Name)) item.Name = before.Name;
            item.NotifyComputedChanged();
            // The undo entry is pushed after the name restore, so redo reproduces the kept name
            // too.
            PushUndoCommand(new AssignNormUndoCommand(this, item, before, ItemNormSnapshot.Capture(item), $"Gán định mức {norm.Code}"));
            NotifyPossibleRowFilled(item);
            OnItemCostsChanged();
            StatusMessage = $"Đã gán định mức {norm.Code} cho công tác.";
        }

        /// <summary>Norm lookup; the pick goes to the given row, else the first blank row (one is appended when none).</summary>
        private void BrowseNorm(EstimateItem target)
        {
            var items = _project?.ActiveVersion?.Items;
            // With no active version there is nowhere to put a pick, so the dialog is not even
            // opened.
            if (items == null) return;
            var dlg = new NormBrowserDialog(_normLibrary) { Owner = ActiveWindow };
            // Cancelling, or confirming with no norm chosen, leaves every row untouched.
            if (dlg.ShowDialog() != true || dlg.SelectedNorm == null) return;
            if (target == null)
            {
                target = items.FirstOrDefault(IsBlankRow);
                if (target == null)
                {
                    // A row appended for the pick takes the version's pricing date, so
                    // AssignNormToItem prices it at that date rather than today.
                    target = new EstimateItem { PricingDate = _project.ActiveVersion.PricingDate };
                    HookItem(target);
                    items.Add(target);
                }
            }
            AssignNormToItem(target, dlg.SelectedNorm);
            // Selecting the target moves the grid to the row that just received the norm, even
            // when it was newly appended.
            SelectedItem = target;
        }

        // ── Consulting / QLDA / other costs pass ─────────────────────────────
        /// <summary>
        /// Recomputes the general cost, QLDA, consulting fees (with the BIM ceiling) and other
        /// costs from the regulation tables on live totals, each step reading what the one before
        /// changed; the pass repeats until the TMĐT settles, since fees on a G_TMĐT basis and
        /// the other costs feed back into it.
        /// </summary>
        private void UpdateConsultingRates()
        {
            // Also returns when called while a pass is already running, so a nested call does
            // nothing.
            if (_project == null || _updatingRates) return;
            // The totals it recomputes raise the equipment figures, whose change handler asks for
            // this pass again; the flag keeps that echo from restarting it every 300 ms.
            _updatingRates = true;
            try
            {
                // At most 12 passes. The loop stops once a pass moves the TMĐT by less than half a
                // unit: for example 1,000,000 → 1,020,000 → 1,020,300 → 1,020,300.2 ends on the
                // third pass.
                for (int pass = 0; pass < 12; pass++)
                {
                    double before = _project.TotalInvestmentCost;
                    _estimateService.UpdateAllRates(_project);
                    EstimateService.ApplyBimCeiling(_project);
                    _project.RecomputeTotals();
                    if (Math.Abs(_project.TotalInvestmentCost - before) < 0.5) break;
                }
                // Bindings are refreshed once after the loop rather than on every pass.
                NotifyAllTotalsChanged();
            }
            finally { _updatingRates = false; }
        }

        private bool _updatingRates;

        private void DebounceUpdateConsultingRates()
        {
            // Requests made during a running pass are dropped; that pass already reads the current
            // totals.
            if (_updatingRates) return;
            if (_consultingDebounce == null)
            {
                // The timer is created lazily on first use and reused afterwards.
                _consultingDebounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
                // The tick stops the timer first, so each start yields a single pass rather than
                // one every 300 ms.
                _consultingDebounce.Tick += (_, _) => { _consultingDebounce.Stop(); UpdateConsultingRates(); };
            }
            // Stop then Start restarts the countdown. A burst of edits therefore produces one
            // pass, 300 ms after the last edit.
            _consultingDebounce.Stop();
            _consultingDebounce.Start();
        }

        // ── Regulation lists ─────────────────────────────────────────────────
        /// <summary>Consulting regulations of master.db (seeded when empty), their tables in the engine, and the project's pick.</summary>
        private void LoadConsultingRegulations()
        {
            // This flag is raised while the list is rebuilt and the selection is assigned through
            // the field, and the finally block clears it even on failure.
            _loadingRegulation = true;
            try
            {
                ConsultingRegulations.Clear();
                var master = App.SharedMasterDb;
                if (master != null)
                {
                    var svc = new ConsultingFeeService(master);
                    // An empty master table is seeded before it is read, so a fresh master
                    // database still yields regulations.
                    svc.SeedIfEmpty();
                    foreach (var r in svc.GetRegulations(true)) ConsultingRegulations.Add(r);
                    svc.LoadIntoEngine(_estimateService);
                }
                // With no project, only the list and the engine tables are filled.
                if (_project == null) return;
                // The project's stored code is matched first. If it is missing or unknown, the
                // last regulation in the list is used. That choice is then written back so the
                // project records it.
                _selectedConsultingRegulation = ConsultingRegulations.FirstOrDefault(r => r.Code == _project.ConsultingRegulationCode)
                                                ?? ConsultingRegulations.LastOrDefault();
                if (_selectedConsultingRegulation != null) _project.ConsultingRegulationCode = _selectedConsultingRegulation.Code;
                OnPropertyChanged(nameof(SelectedConsultingRegulation));
                // Which consulting fees are visible depends on the regulation just chosen, so they
                // are refreshed after the selection.
                RefreshVisibleConsultingFees();
            }
            catch (Exception ex) { StatusMessage = "Không nạp được văn bản tư vấn: " + ex.Message; }
            finally { _loadingRegulation = false; }
        }

        private void LoadProjectMgmtRegulations()
        {
            // Same pattern as the consulting loader, with its own flag and the project's QLDA
            // code.
            _loadingProjectMgmtRegulation = true;
            try
            {
                ProjectMgmtRegulations.Clear();
                var master = App.SharedMasterDb;
                if (master != null)
                {
                    var svc = new ProjectMgmtFeeService(master);
                    svc.SeedIfEmpty();
                    foreach (var r in svc.GetRegulations(true)) ProjectMgmtRegulations.Add(r);
                    svc.LoadIntoEngine(_estimateService);
                }
                if (_project == null) return;
                // Falls back to the last listed regulation when the stored code matches none; the
                // choice is then written back to the project.
                _selectedProjectMgmtRegulation = ProjectMgmtRegulations.FirstOrDefault(r => r.Code == _project.ProjectMgmtRegulationCode)
                                                 ?? ProjectMgmtRegulations.LastOrDefault();
                if (_selectedProjectMgmtRegulation != null) _project.ProjectMgmtRegulationCode = _selectedProjectMgmtRegulation.Code;
                OnPropertyChanged(nameof(SelectedProjectMgmtRegulation));
            }
            catch (Exception ex) { StatusMessage = "Không nạp được văn bản QLDA: " + ex.Message; }
            finally { _loadingProjectMgmtRegulation = false; }
        }

        /// <summary>General-cost tables are read once per tab (they change through the matrix dialog).</summary>
        private void LoadConstructionTablesIntoEngine()
        {
            var master = App.SharedMasterDb;
            // Without the master database the engine keeps whatever tables it already had, and no
            // message is shown.
            if (master == null) return;
            try
            {
                var svc = new ConstructionCostFeeService(master);
                svc.SeedIfEmpty();
                svc.LoadIntoEngine(_estimateService);
            }
            catch (Exception ex) { StatusMessage = "Không nạp được bảng Chi phí chung: " + ex.Message; }
        }

        /// <summary>Rate-matrix editor of G_TV, G_QLDA or G_K; the engine and rates are reloaded after it.</summary>
        private void OpenMatrix(string kind)
        {
            var master = App.SharedMasterDb;
            if (master == null)
            {
                StatusMessage = "Chưa mở được master.db - không thể mở ma trận tỉ lệ.";
                return;
            }
            // The project's work-type group is decoded for the matrix dialog; it is empty when
            // there is no project or the code has no group.
            var group = _project != null ? WorkTypeRegistry.DecodeCode(_project.WorkType).Group ?? "" : "";
            switch (kind)
            {
                case "G_TV":
                    new ConsultingMatrixDialog(new ConsultingFeeService(master), group) { Owner = ActiveWindow }.ShowDialog();
                    LoadConsultingRegulations();
                    break;
                case "G_QLDA":
                    new ProjectMgmtMatrixDialog(new ProjectMgmtFeeService(master), group) { Owner = ActiveWindow }.ShowDialog();
                    LoadProjectMgmtRegulations();
                    break;
                // Any kind other than G_TV and G_QLDA opens the other-cost matrix, not just G_K.
                default:
                    new OtherCostMatrixDialog(new OtherCostFeeService(master), group) { Owner = ActiveWindow }.ShowDialog();
                    LoadOtherCostRegulations();
                    break;
            }
            // The pass runs right away rather than debounced, so the figures reflect the edited
            // matrix before the status message appears.
            UpdateConsultingRates();
            RequestSave();
            StatusMessage = $"Đã cập nhật ma trận tỉ lệ {kind}.";
        }
    }
}
