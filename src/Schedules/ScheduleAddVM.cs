/*
 * Backs the dialog that adds and edits custom schedule parameters. It works directly on
 * ScheduleVM's CustomParameters collection, so each add or remove lands in that shared collection
 * at once, and OK or Close only end the dialog with a true or false result. SelectedParam is the
 * item the editor shows, and the ForegroundColor brush is turned into a hex string stored on that
 * item.
 */
using GalvoFen.Commands;
using GalvoFen.ViewModels;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Media;

namespace GalvoFen.Schedules
{
    public class ScheduleAddVM : BaseViewModel
    {
        private ScheduleVM _vm;
        private string _ScheduleAddTitle;
        private CustomParameterItem _selectedParam;

        public string ScheduleAddTitle
        {
            get => _ScheduleAddTitle;
            set
            {
                _ScheduleAddTitle = value;
                OnPropertyChanged(nameof(ScheduleAddTitle));
            }
        }

        public CustomParameterItem SelectedParam
        {
            get => _selectedParam;
            set
            {
                SetProperty(ref _selectedParam, value);
                OnPropertyChanged(nameof(HasSelectedParam));
            }
        }
        public bool HasSelectedParam => _selectedParam != null;

        private Brush _ForegroundColor;
        public Brush ForegroundColor
        {
            get => _ForegroundColor;
            // The selected parameter's ForeColor gets the hex text from ScheduleVM.GetHexFromBrush
            // only when a parameter is selected; the brush itself is kept either way.
            set { _ForegroundColor = value; SelectedParam?.ForeColor = _vm.GetHexFromBrush(_ForegroundColor); OnPropertyChanged(nameof(ForegroundColor)); }
        }
        public ObservableCollection<CustomParameterItem> CustomParameters { get; } = new ObservableCollection<CustomParameterItem>();

        public RelayCommand AddParamCommand { get; private set; }
        public RelayCommand RemoveParamCommand { get; private set; }
        public RelayCommand HelpCommand { get; private set; }
        public RelayCommand<System.Windows.Window> CloseCommand { get; set; }
        public RelayCommand<System.Windows.Window> OKCommand { get; set; }
        public string[] Title = new string[] { "Add Parameter to Schedule", "Edit Parameter" };

        public ScheduleAddVM(ScheduleVM vm)
        {
            _vm = vm;
            // Replaces the empty collection from the initializer with ScheduleVM's own instance,
            // so both view models see the same list.
            CustomParameters = vm.CustomParameters;
            InitCommands();
        }

        void InitCommands()
        {
            AddParamCommand = new RelayCommand(() =>
            {
                // The name counts from the current size; for example, with two parameters the new
                // one is Param3.
                var newParam = new CustomParameterItem
                {
                    Name = $"Param{CustomParameters.Count + 1}"
                };
                CustomParameters.Add(newParam);
                SelectedParam = newParam;
            });

            RemoveParamCommand = new RelayCommand(() =>
            {
                if (SelectedParam == null) return;
                CustomParameters.Remove(SelectedParam);
                // After removal the last remaining parameter becomes selected, or null when the
                // list is empty.
                SelectedParam = CustomParameters.LastOrDefault();
            }, () => SelectedParam != null);

            HelpCommand = new RelayCommand((p) =>
            {
                // With shell execution on, the address in HelpURL.HelpScheduleAdd is opened by
                // whatever the system has registered for it.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(HelpURL.HelpScheduleAdd) { UseShellExecute = true });
            });

            CloseCommand = new RelayCommand<System.Windows.Window>((p) =>
            {
                p.DialogResult = false;
                p.Close();
            });

            OKCommand = new RelayCommand<System.Windows.Window>((p) =>
            {
                p.DialogResult = true;
                p.Close();
            }
            , (p) =>
            {
                // OK is enabled only while at least one parameter exists.
                if (CustomParameters.Count > 0)
                {
                    return true;
                }
                return false;
            }
            );
        }
    }
}
