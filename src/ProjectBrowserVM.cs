using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using GalvoFen.Anim4D;
using GalvoFen.Browsers;
using GalvoFen.Plan;
using GalvoFen.Schedules;
using GalvoFen.Services;
using GalvoFen.ViewModels;

namespace GalvoFen
{
    /// <summary>
    /// The Project Browser panel: one filtered view per tree group (perspectives, plans by kind,
    /// sections, elevations, callouts, documentation views, legends, table sets, QTO schedules,
    /// sheets, families, linked models) over the services that own the records. FilterText filters
    /// every group at once by name (ProjectBrowserLogic.Has).
    /// </summary>
    public class ProjectBrowserVM : BaseViewModel
    {
        private const string BuiltInQtoPrefix = "galvofen-";
        private readonly List<ICollectionView> _views = new();
        private bool _hooked;
        private bool _familiesQueued;
        private BrowserVM? _ownLink;
        private ObservableCollection<QuantityScheduleDefinition>? _qtoCopy;

        public event Action? FilterApplied;
        /// <summary>The tree's make-up changed (a group emptied or filled, a table set turned on or off).</summary>
        public event Action? OrgChanged;
        public event Action? NewScheduleRequested;

        public ObservableCollection<FamNode> FamilyRoots { get; } = new();
        public BrowserVM Link => MainVM.Instance?.browserVM ?? (_ownLink ??= new BrowserVM());

        public ICollectionView PerspView { get; }
        public ICollectionView SitePlanView { get; }
        public ICollectionView StrPlanView { get; }
        public ICollectionView ArchPlanView { get; }
        public ICollectionView CeilPlanView { get; }
        public ICollectionView SectionView { get; }
        public ICollectionView ElevationView { get; }
        public ICollectionView CalloutView { get; }
        public ICollectionView DocView { get; }
        public ICollectionView LegendView { get; }
        public ICollectionView SiteTableView { get; }
        public ICollectionView ShoreTableView { get; }
        public ICollectionView DigTableView { get; }
        public ICollectionView QtoView { get; }
        public ICollectionView SheetView { get; }
        public ICollectionView FamilyView { get; }
        private ICollectionView? _linkView;
        /// <summary>Built on first use: the model tree belongs to MainVM, which is still being built when this VM is.</summary>
        public ICollectionView LinkView => _linkView ??=
            View(Link.BrowserItems, o => o is BrowserItem m && (!FilterActive || ProjectBrowserLogic.AcceptModel(Q, m)));

        /// <summary>Views classified as documentation views (they show under their own root instead of their kind).</summary>
        private readonly ObservableCollection<PlanViewDef> _docViews = new();
        public int DocViewCount => _docViews.Count;

        private QuantityScheduleDefinition? _selectedItem;
        public QuantityScheduleDefinition? SelectedItem { get => _selectedItem; set => SetProperty(ref _selectedItem, value); }
        private PlanViewDef? _selectedPlan;
        public PlanViewDef? SelectedPlan { get => _selectedPlan; set => SetProperty(ref _selectedPlan, value); }
        private PerspectiveDef? _selectedPersp;
        public PerspectiveDef? SelectedPersp { get => _selectedPersp; set => SetProperty(ref _selectedPersp, value); }
        private SiteTableInfo? _selectedTable;
        public SiteTableInfo? SelectedTable { get => _selectedTable; set => SetProperty(ref _selectedTable, value); }

        private string _filterText = "";
        public string FilterText
        {
            get => _filterText;
            set
            {
                if (!SetProperty(ref _filterText, value ?? "")) return;
                ApplyFilter();
            }
        }
        public bool FilterActive => _filterText.Trim().Length > 0;
        private string Q => _filterText.Trim();

        /// <summary>QTO schedules that pass the filter (all of them when no filter is set).</summary>
        public IReadOnlyCollection<QuantityScheduleDefinition> QtoShown =>
            QtoView.Cast<QuantityScheduleDefinition>().ToList();

        public ProjectBrowserVM()
        {
            PerspView = View(Plan.PerspectiveService.Views, o => o is PerspectiveDef p && Hit(p.Name));
            SitePlanView = View(PlanViewService.Plans, o => o is PlanViewDef p && p.IsTop && NotDoc(p));
            StrPlanView = View(PlanViewService.Plans, o => o is PlanViewDef p && !p.IsTop && NotDoc(p));
            ArchPlanView = View(PlanViewService.ArchPlans, o => o is PlanViewDef p && NotDoc(p));
            CeilPlanView = View(PlanViewService.CeilPlans, o => o is PlanViewDef p && NotDoc(p));
            SectionView = View(PlanViewService.Sections, o => o is PlanViewDef p && NotDoc(p));
            ElevationView = View(PlanViewService.Elevations, o => o is PlanViewDef p && NotDoc(p));
            CalloutView = View(PlanViewService.Callouts, o => o is PlanViewDef p && NotDoc(p));
            DocView = View(_docViews, o => o is PlanViewDef p && Hit(p.Name));
            LegendView = View(SiteSchedUser.Legends, o => o is SiteTableInfo t && Hit(t.Name));
            SiteTableView = View(SiteSchedUser.Tables, o => o is SiteTableInfo t && Hit(t.Name));
            ShoreTableView = View(SiteSchedUser.ShoreTables, o => o is SiteTableInfo t && Hit(t.Name));
            DigTableView = View(SiteSchedUser.DigTables, o => o is SiteTableInfo t && Hit(t.Name));
            // A list the service keeps is viewed directly; any other sequence is copied at each Refresh.
            var defs = ScheduleService.Instance.Definitions;
            QtoView = View(defs as IList ?? (_qtoCopy = new ObservableCollection<QuantityScheduleDefinition>(defs)),
                o => o is QuantityScheduleDefinition d && !d.Id.StartsWith(BuiltInQtoPrefix, StringComparison.Ordinal) && Hit(d.Name));
            SheetView = View(PlanViewService.Sheets, o => o is PlanViewDef p && Hit(p.Name, p.Display));
            FamilyView = View(FamilyRoots, o => o is FamNode n && n.IsShown);
        }

        private ICollectionView View(IList source, Predicate<object> filter)
        {
            var v = new ListCollectionView(source) { Filter = filter };
            _views.Add(v);
            return v;
        }

        private bool Hit(params string?[] texts) => !FilterActive || ProjectBrowserLogic.Has(Q, texts);
        private bool NotDoc(PlanViewDef p) => !ViewUse.IsDoc(p) && (Hit(p.Name) || p.Kids.Any(k => Hit(k.Name)));

        /// <summary>True when a root's own label matches the filter.</summary>
        public bool RootHit(string label) => FilterActive && ProjectBrowserLogic.Has(Q, label);

        /// <summary>Row filter for the model tree's children (LinkKidsConverter).</summary>
        public bool AcceptLinkChild(BrowserItem owner, BrowserItem child)
        {
            if (!FilterActive) return true;
            var model = owner.Group == Group.Model ? owner : Link.FindParent(owner);
            return ProjectBrowserLogic.AcceptLinkChild(Q, model, owner, child);
        }

        /// <summary>Subscribes (once) to the services whose records the tree shows.</summary>
        public void EnsureHooked()
        {
            if (_hooked) return;
            _hooked = true;
            PlanViewService.ViewsRebuilt += OnRecordsChanged;
            ViewUse.Changed += OnRecordsChanged;
            TableSets.Changed += OnOrg;
            ProjectContext.CurrentChanged += (_, _) => OnUi(() => { Refresh(); QueueFamilies(); });
            Refresh();
            QueueFamilies();
        }

        private void OnRecordsChanged() => OnUi(Refresh);
        private void OnOrg() => OnUi(() => OrgChanged?.Invoke());

        private static void OnUi(Action a)
        {
            var d = Application.Current?.Dispatcher;
            if (d == null || d.CheckAccess()) a();
            else d.BeginInvoke(a);
        }

        /// <summary>Re-reads the documentation-view set and refreshes every group.</summary>
        public void Refresh()
        {
            var docs = PlanViewService.Plans.Concat(PlanViewService.ArchPlans).Concat(PlanViewService.CeilPlans)
                .Concat(PlanViewService.Sections).Concat(PlanViewService.Elevations).Concat(PlanViewService.Callouts)
                .Where(ViewUse.IsDoc).Distinct().ToList();
            if (!docs.SequenceEqual(_docViews))
            {
                _docViews.Clear();
                foreach (var d in docs) _docViews.Add(d);
                OnPropertyChanged(nameof(DocViewCount));
            }
            if (_qtoCopy != null && !_qtoCopy.SequenceEqual(ScheduleService.Instance.Definitions))
            {
                _qtoCopy.Clear();
                foreach (var d in ScheduleService.Instance.Definitions) _qtoCopy.Add(d);
            }
            foreach (var v in _views) v.Refresh();
            OrgChanged?.Invoke();
        }

        private void ApplyFilter()
        {
            FamilyFilter.Apply(FamilyRoots, Q, false, true);
            foreach (var v in _views) v.Refresh();
            OnPropertyChanged(nameof(FilterActive));
            FilterApplied?.Invoke();
        }

        // ---------------- family tree ----------------

        /// <summary>Rebuilds the family tree on the next idle turn; repeated calls collapse into one rebuild.</summary>
        public void QueueFamilies()
        {
            if (_familiesQueued) return;
            _familiesQueued = true;
            var d = Application.Current?.Dispatcher;
            if (d == null) { RefreshFamiliesNow(); return; }
            d.BeginInvoke(new Action(RefreshFamiliesNow), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        }

        /// <summary>Rebuilds the family tree now, keeping node identity (and so expansion) where keys match.</summary>
        public void RefreshFamiliesNow()
        {
            _familiesQueued = false;
            try
            {
                var fresh = FamilyTreeBuilder.Build(new FamilySource());
                FamilyTree.Merge(FamilyRoots, fresh, null!);
                FamilyFilter.Apply(FamilyRoots, Q, false, FilterActive);
                FamilyView.Refresh();
                OrgChanged?.Invoke();
            }
            catch (Exception ex) { App.WriteErrorLog("ProjectBrowserVM.RefreshFamiliesNow", ex); }
        }

        /// <summary>Menu "Làm mới": drop the tree and build it again from scratch.</summary>
        public void ReloadFamilies()
        {
            FamilyRoots.Clear();
            RefreshFamiliesNow();
        }
    }
}
