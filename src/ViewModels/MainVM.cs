/*
 * Main window view model: it owns the panel view models, the editor tab collection and its active
 * tab, status and progress values, caption button visibility, and the commands bound to them.
 * Several commands only raise events such as NewScheduleRequested or HomeRequested, and the view
 * decides how to respond. Ids of open schedule tabs are loaded from LayoutStateService when the
 * object is built and saved back each time a schedule tab opens or closes. The constructor
 * subscribes to ProjectFileService so panels reload after a project opens and pending edits are
 * flushed before a save.
 */
using GalvoFen.Anim4D;
using GalvoFen.Browsers;
using GalvoFen.Clash;
using GalvoFen.Commands;
using GalvoFen.Estimate;
using GalvoFen.Find;
using GalvoFen.Panels;
using GalvoFen.Schedules;
using GalvoFen.Services;
using GalvoFen.Sets;
using GalvoFen.TimeLiner;
using GalvoFen.Types;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace GalvoFen.ViewModels
{
    public class MainVM : BaseViewModel
    {
        /// <summary>
        /// Set by the constructor, so it points to the most recently constructed MainVM.
        /// </summary>
        public static MainVM? Instance { get; private set; }
        /// <summary>
        /// These request events are raised by commands; with no subscriber, raising one does
        /// nothing.
        /// </summary>
        public event Action? NewScheduleRequested;
        private void RequestNewSchedule() => NewScheduleRequested?.Invoke();

        public event Action? TimeLinerRequested;
        private void RequestTimeLine() => TimeLinerRequested?.Invoke();

        public event Action? EstimateRequested;
        private void RequestEstimate() => EstimateRequested?.Invoke();

        public event Action? ShowViewerTabRequested;
        public void RequestShowViewerTab() => ShowViewerTabRequested?.Invoke();

        /// <summary>
        /// The title acts as the tab key: if a tab with the same title exists, it is activated and
        /// factory is never called.
        /// </summary>
        public void OpenUserControlTab(string title, Func<UIElement> factory)
        {
            foreach (var t in EditorTabs)
                if (t.Title == title) { ActiveTab = t; return; }
            var tab = new EditorTab
            {
                Title = title,
                Type = TabType.UserControl,
                CustomContent = factory()
            };
            EditorTabs.Add(tab);
            ActiveTab = tab;
            // A schedule id is recorded once and persisted, so the open schedule list survives
            // restarts without duplicates.
            if (tab.CustomContent is ScheduleUC sUC && !_openScheduleIds.Contains(sUC.Definition.Id))
            {
                _openScheduleIds.Add(sUC.Definition.Id);
                LayoutStateService.SaveOpenScheduleIds(_openScheduleIds);
            }
        }

        public PropertyVM propertyVM { get; } = new PropertyVM();
        public BrowserVM browserVM { get; } = new BrowserVM();
        public SetVM setVM { get; } = new SetVM();

        public TimeLinerVM timeLineVM { get; } = new TimeLinerVM("");
        public FindVM findVM { get; } = new FindVM();
        public ProjectBrowserVM qtoVM { get; } = new ProjectBrowserVM();
        public BoqPanelVM boqVM { get; } = new BoqPanelVM();
        public ClashPanelVM clashVM { get; } = new ClashPanelVM();

        public ObservableCollection<EditorTab> EditorTabs { get; } = new();
        /// <summary>
        /// This field initializer runs before the constructor body, so the saved ids are loaded
        /// before any tab can open.
        /// </summary>
        private readonly List<string> _openScheduleIds = LayoutStateService.LoadOpenScheduleIds();

        private EditorTab _activeTab;
        public EditorTab ActiveTab
        {
            get => _activeTab;
            set => SetProperty(ref _activeTab, value);
        }

        private string _ifcFileName;
        public string IfcFileName
        {
            get => _ifcFileName;
            set => SetProperty(ref _ifcFileName, value);
        }

        private bool _isIfcLoaded;
        public bool IsIfcLoaded
        {
            get => _isIfcLoaded;
            set => SetProperty(ref _isIfcLoaded, value);
        }

        private bool _isLoading;
        public bool IsLoading
        {
            get => _isLoading;
            set => SetProperty(ref _isLoading, value);
        }

        private bool _isMode;
        public bool IsMode
        {
            get => _isMode;
            set => SetProperty(ref _isMode, value);
        }

        /// <summary>
        /// Unlike SetProperty-based properties, these setters raise PropertyChanged even when the
        /// value is unchanged.
        /// </summary>
        private int _ProgressValue;
        public int ProgressValue
        {
            get => _ProgressValue;
            set
            {
                _ProgressValue = value;
                OnPropertyChanged();
            }
        }

        private string _StatusText;
        public string StatusText
        {
            get => _StatusText;
            set
            {
                _StatusText = value;
                OnPropertyChanged();
            }
        }
        /// <summary>
        /// Defaults to Visible (the enum's zero value), while ButtonMTN starts Collapsed;
        /// OnWindowState keeps the two opposite.
        /// </summary>
        private System.Windows.Visibility _ButtonNTM;
        public System.Windows.Visibility ButtonNTM
        {
            get => _ButtonNTM;
            set
            {
                _ButtonNTM = value;
                OnPropertyChanged();
            }
        }

        private System.Windows.Visibility _ButtonMTN = System.Windows.Visibility.Collapsed;
        public System.Windows.Visibility ButtonMTN
        {
            get => _ButtonMTN;
            set
            {
                _ButtonMTN = value;
                OnPropertyChanged();
            }
        }

        public ObservableCollection<ScheduleField> ListProperty { get; set; }

        private string _SelectionName;
        public string SelectionName
        {
            get => _SelectionName;
            set
            {
                _SelectionName = value;
                OnPropertyChanged();
            }
        }
        private int _SelectionCount;
        public int SelectionCount
        {
            get => _SelectionCount;
            set
            {
                _SelectionCount = value;
                OnPropertyChanged();
            }
        }

        public RelayCommand<Window> WindowCloseCommand { get; set; }
        public RelayCommand<Window> WindowMinimizeCommand { get; set; }
        public RelayCommand<Window> WindowMaximizeCommand { get; set; }

        public RelayCommand<object> MenuCommand { get; }
        public RelayCommand HelpCommand { get; }
        public RelayCommand NewFileCommand { get; }
        public RelayCommand SaveAsFileCommand { get; set; }
        public RelayCommand AppendIFCCommand { get; set; }
        public RelayCommand NewScheduleCommand { get; }
        public RelayCommand OpenFolderCommand { get; }
        public RelayCommand OpenIfcCommand { get; }
        public RelayCommand CloseIfcCommand { get; }
        public RelayCommand SaveCommand { get; }
        public RelayCommand BuildCommand { get; }
        public RelayCommand<EditorTab> CloseTabCommand { get; }
        public RelayCommand TimeLinerCommand { get; }
        public RelayCommand EstimateCommand { get; }

        public RelayCommand HomeCommand { get; }
        public RelayCommand HideElementCommand { get; private set; }
        public RelayCommand UnhideElementCommand { get; private set; }

        public MainVM()
        {
            Instance = this;
            // UseShellExecute lets the shell choose the handler for HelpURL.HelpMain instead of
            // starting it as an executable.
            HelpCommand = new RelayCommand(p =>
            {
                Process.Start(new ProcessStartInfo(HelpURL.HelpMain) { UseShellExecute = true });
            }, null!);
            // The window commands take the target Window as their command parameter.
            WindowMinimizeCommand = new(p => p.WindowState = WindowState.Minimized);
            WindowMaximizeCommand = new(p => OnWindowState(p));
            WindowCloseCommand = new(p => p.Close());
            NewScheduleCommand = new(RequestNewSchedule, null);
            TimeLinerCommand = new(RequestTimeLine, null);
            EstimateCommand = new(RequestEstimate, null);
            HomeCommand = new(ExitMode, null);
            CloseTabCommand = new(CloseTab);
            MenuCommand = new(p => OnMenu(p));
            AppendIFCCommand = new(p => OnAppendFile(), null);

            // Both hide commands do nothing when no MainWindow instance exists, and otherwise
            // await the window's own method.
            HideElementCommand = new RelayCommand(async () =>
            {
                var mw = MainWindow.Instance;
                if (mw == null) return;
                await mw.HideSelectedElementPublic();
            }, null);

            UnhideElementCommand = new RelayCommand(async () =>
            {
                var mw = MainWindow.Instance;
                if (mw == null) return;
                await mw.UnhideAllElementsPublic();
            }, null);

            // Panels reload after a project opens, and unsaved edits are pushed to storage before
            // a save begins.
            ProjectFileService.Instance.ProjectOpened += (_, _) => ReloadProjectPanels();
            ProjectFileService.Instance.ProjectSaving += (_, _) => FlushPanelsBeforeSave();
        }

        private void ReloadProjectPanels()
        {
            // Each reload has its own try, so a failure in the clash panel does not stop the BOQ
            // refresh; exceptions are discarded.
            try { clashVM.ReloadForProjectChange(); } catch { }
            try { boqVM.RefreshInstances(); } catch { }
        }

        private void FlushPanelsBeforeSave()
        {
            // The focused grid edit is committed first so an in-progress cell value reaches the
            // bound data before the flushes run.
            CommitFocusedDataGridEdit();
            EstimateVM.FlushAllPendingSaves();
            TimeLinerVM.FlushAllPendingSaves();
            ScheduleUCVM.FlushAllPendingSaves();
            boqVM.FlushUnsavedChangesToDatabase();
        }

        private static void CommitFocusedDataGridEdit()
        {
            try
            {
                // Walks up from the focused element, using the visual parent for Visual or
                // Visual3D nodes and the logical parent otherwise, and stops at the first
                // DataGrid.
                for (var node = Keyboard.FocusedElement as DependencyObject; node != null;
                     node = node is Visual || node is Visual3D ? VisualTreeHelper.GetParent(node) : LogicalTreeHelper.GetParent(node))
                    if (node is DataGrid dg)
                    {
                        // Commits the whole row being edited, not just the current cell, and
                        // leaves edit mode.
                        dg.CommitEdit(DataGridEditingUnit.Row, true);
                        break;
                    }
            }
            catch { }
        }

        private void CloseTab(EditorTab tab)
        {
            if (tab == null) return;
            // A schedule tab is saved and its definition updated before its id leaves the
            // persisted open list; a TimeLiner tab flushes its view state.
            if (tab.CustomContent is ScheduleUC sUC)
            {
                sUC.SaveBeforeClose();
                ScheduleService.Instance.Update(sUC.Definition);
                _openScheduleIds.Remove(sUC.Definition.Id);
                LayoutStateService.SaveOpenScheduleIds(_openScheduleIds);
            }
            else if (tab.CustomContent is TimeLinerUC tUC)
            {
                tUC.FlushViewState();
            }
            EditorTabs.Remove(tab);
            // When the closed tab was active, the last remaining tab becomes active, or null if
            // none is left.
            if (ActiveTab == tab) ActiveTab = EditorTabs.LastOrDefault();
            StatusText = $"Closed {tab.Title}";
        }

        public event Action? HomeRequested;

        public void EnterMode()
        {
            IsMode = true;
        }

        public void ExitMode()
        {
            IsMode = false;
            // Leaving the mode also raises HomeRequested for the view to handle.
            HomeRequested?.Invoke();
        }

        private void OnMenu(object p)
        {
            // Expects an object array whose first two entries are Buttons, and swaps their
            // visibility. For example, if bt1 is Collapsed, it becomes Visible and bt2 becomes
            // Collapsed.
            var o = (object[])p;
            var bt1 = (Button)o[0];
            var bt2 = (Button)o[1];
            if (bt1.Visibility == Visibility.Visible)
            {
                bt1.Visibility = Visibility.Collapsed;
                bt2.Visibility = Visibility.Visible;
            }
            else
            {
                bt1.Visibility = Visibility.Visible;
                bt2.Visibility = Visibility.Collapsed;
            }
        }
        private void OnWindowState(Window p)
        {
            // XOR toggles the Maximized flag: Normal (0) ^ Maximized (2) gives Maximized, and 2 ^
            // 2 gives Normal.
            p.WindowState ^= WindowState.Maximized;
            // The two caption button visibilities are swapped in step with the window state.
            if (this.ButtonMTN == Visibility.Visible)
            {
                this.ButtonMTN = Visibility.Collapsed;
                this.ButtonNTM = Visibility.Visible;
            }
            else
            {
                this.ButtonNTM = Visibility.Collapsed;
                this.ButtonMTN = Visibility.Visible;
            }
        }
        private void OnAppendFile()
        {
        }
    }
}
