/*
 * Backs the dialog that builds combined columns, each a CombineFieldItem made of segments that
 * reference schedule fields. It edits ScheduleVM's CombineFields collection in place and offers
 * the field names a segment may point to, taken from ScheduleVM's selected fields first and then
 * its available fields. Choosing a combine through SelectedCombine clears the segment selection,
 * re-queries the commands and rebuilds both the dialog-wide name list and that item's own list.
 * Segment edits change Segments directly, so each is followed by NotifyPreview to refresh the
 * item's preview.
 */
using GalvoFen.Commands;
using GalvoFen.ViewModels;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Media;

namespace GalvoFen.Schedules
{
    public class ScheduleComVM : BaseViewModel
    {
        private ScheduleVM _vm;
        private string _ScheduleComTitle;
        private CombineFieldItem _selectedCombine;
        private Brush _ForegroundColor;
        private CombineSegment _selectedSegment;

        public string ScheduleComTitle
        {
            get => _ScheduleComTitle;
            set
            {
                _ScheduleComTitle = value;
                OnPropertyChanged(nameof(ScheduleComTitle));
            }
        }
      

        public CombineFieldItem SelectedCombine
        {
            get => _selectedCombine;
            set
            {
                SetProperty(ref _selectedCombine, value);
                OnPropertyChanged(nameof(HasSelectedCombine));
                // These commands test SelectedCombine in their can-execute checks, so they must be
                // re-queried whenever it changes.
                RemoveCombineCommand?.RaiseCanExecuteChanged();
                AddSegmentCommand?.RaiseCanExecuteChanged();
                // A segment of the previous combine must not stay selected once another combine,
                // or none, is chosen.
                SelectedSegment = null;

           
                // Rebuilt on every selection, so the names match ScheduleVM's field lists at that
                // moment; the item's own list is synced only when a combine is actually chosen.
                RefreshAllCombineFieldNames();
                if (value != null) SyncCombineFieldNames(value);
            }
        }

        public Brush ForegroundColor
        {
            get => _ForegroundColor;
            // Applies to the selected combine only; the brush is stored even when none is
            // selected.
            set { _ForegroundColor = value; SelectedCombine?.ForeColor = _vm.GetHexFromBrush(_ForegroundColor); OnPropertyChanged(nameof(ForegroundColor)); }
        }

        public bool HasSelectedCombine => _selectedCombine != null;

        /// <summary>
        /// Rebuilds the dialog-wide name list from scratch, with selected fields first and then
        /// available ones.
        /// </summary>
        private void RefreshAllCombineFieldNames()
        {
            AllCombineFieldNames.Clear();
            void AddName(string name)
            {
                // Skips empty names, the "(None)" entry and duplicates, so a name found in both
                // field lists appears once.
                if (!string.IsNullOrEmpty(name) && name != "(None)" && !AllCombineFieldNames.Contains(name))
                    AllCombineFieldNames.Add(name);
            }
            foreach (var f in _vm.SelectedFields)
            {
                AddName(f.Name);
                // Also offers the name without its prefix; for example, "Prop_Length" adds
                // "Length" and "Qty_Area" adds "Area".
                if (f.Name.StartsWith("Prop_")) AddName(f.Name.Substring(5));
                else if (f.Name.StartsWith("Qty_")) AddName(f.Name.Substring(4));
                // A field's custom display name is offered as a third choice.
                if (!string.IsNullOrEmpty(f.CustomDisplayName)) AddName(f.CustomDisplayName);
            }
            foreach (var f in _vm.AvailableFields)
            {
                AddName(f.Name);
                if (f.Name.StartsWith("Prop_")) AddName(f.Name.Substring(5));
                else if (f.Name.StartsWith("Qty_")) AddName(f.Name.Substring(4));
                if (!string.IsNullOrEmpty(f.CustomDisplayName)) AddName(f.CustomDisplayName);
            }
        }
        public CombineSegment SelectedSegment
        {
            get => _selectedSegment;
            set
            {
                SetProperty(ref _selectedSegment, value);
                OnPropertyChanged(nameof(HasSelectedSegment));
                RemoveSegmentCommand?.RaiseCanExecuteChanged();
            }
        }

        public bool HasSelectedSegment => _selectedSegment != null;

        public ObservableCollection<CombineFieldItem> CombineFields { get; } = new ObservableCollection<CombineFieldItem>();

        public ObservableCollection<string> AllCombineFieldNames { get; } = new ObservableCollection<string>();

        public RelayCommand AddCombineCommand { get; private set; }
        public RelayCommand RemoveCombineCommand { get; private set; }
        public RelayCommand AddSegmentCommand { get; private set; }
        public RelayCommand RemoveSegmentCommand { get; private set; }
        public RelayCommand RemoveSegmentByItemCommand { get; private set; }
        public RelayCommand HelpCommand { get; private set; }
        public RelayCommand<System.Windows.Window> CloseCommand { get; set; }
        public RelayCommand<System.Windows.Window> OKCommand { get; set; }

        public string[] Title = new string[] { "Add Combine", "Change Combine" };

        public ScheduleComVM(ScheduleVM vm)
        {
            _vm = vm;
            // Shares ScheduleVM's collection instead of a copy, so adding or removing combines
            // changes that collection directly.
            CombineFields = _vm.CombineFields;
            ScheduleComTitle = Title[0];
            InitCommands();
        }

        void InitCommands()
        {
            AddCombineCommand = new RelayCommand(AddCombine);
            RemoveCombineCommand = new RelayCommand(RemoveCombine, () => SelectedCombine != null);
            AddSegmentCommand = new RelayCommand(AddSegment, () => SelectedCombine != null);
            RemoveSegmentCommand = new RelayCommand(RemoveSegment, () => SelectedSegment != null);
            RemoveSegmentByItemCommand = new RelayCommand(o =>
            {
                if (SelectedCombine == null) return;
                // Removes the segment passed as the command parameter without changing
                // SelectedSegment; any other parameter is ignored.
                if (o is CombineSegment seg) { SelectedCombine.Segments.Remove(seg); SelectedCombine.NotifyPreview(); }
            });
            HelpCommand = new RelayCommand((p) =>
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(HelpURL.HelpScheduleFunAdd) { UseShellExecute = true });
            });

            CloseCommand = new RelayCommand<System.Windows.Window>((p) => { p.DialogResult = false; p.Close(); });

            OKCommand = new RelayCommand<System.Windows.Window>((p) => OnOK(p), (p) =>
            {
                // OK stays enabled whenever the collection exists, even when it holds no combines.
                if (CombineFields == null) return false;
                return true;
            });
        }

        private void AddCombine()
        {
            // Named from the current count; for example, two existing combines give Combine3.
            var item = new CombineFieldItem { Name = $"Combine{CombineFields.Count + 1}" };
            // The name list is filled here and again when the item becomes SelectedCombine below.
            SyncCombineFieldNames(item);
            // The first segment points at the first selected field, or else the first available
            // field, or else an empty name.
            item.Segments.Add(new CombineSegment
            {
                Type = "Field",
                Value = _vm.SelectedFields.FirstOrDefault()?.Name
                     ?? _vm.AvailableFields.FirstOrDefault()?.Name
                     ?? ""
            });
            CombineFields.Add(item);
            // Selecting the new item also rebuilds the name lists and clears SelectedSegment.
            SelectedCombine = item;
        }

        private void RemoveCombine()
        {
            if (SelectedCombine == null) return;
            CombineFields.Remove(SelectedCombine);
            // The last remaining combine becomes selected, or null when none are left.
            SelectedCombine = CombineFields.LastOrDefault();
        }

        private void AddSegment()
        {
            if (SelectedCombine == null) return;
            // Names are refreshed first, so the choices for the new segment match ScheduleVM's
            // current fields.
            SyncCombineFieldNames(SelectedCombine);
            // Unlike AddCombine, only the selected fields are tried here; with none selected the
            // value is empty.
            var seg = new CombineSegment { Type = "Field", Value = _vm.SelectedFields.FirstOrDefault()?.Name ?? "" };
            SelectedCombine.Segments.Add(seg);
            // Selecting the new segment also re-queries RemoveSegmentCommand.
            SelectedSegment = seg;
            SelectedCombine.NotifyPreview();
        }

        private void RemoveSegment()
        {
            if (SelectedCombine == null || SelectedSegment == null) return;
            SelectedCombine.Segments.Remove(SelectedSegment);
            // Falls back to the last remaining segment, or to null, which disables
            // RemoveSegmentCommand.
            SelectedSegment = SelectedCombine.Segments.LastOrDefault();
            SelectedCombine.NotifyPreview();
        }

        private void SyncCombineFieldNames(CombineFieldItem item)
        {
            item.AvailableFieldNames.Clear();
            void AddField(ScheduleField f)
            {
                // Null or empty names and the "(None)" entry return before any prefix check.
                if (string.IsNullOrEmpty(f.Name) || f.Name == "(None)") return;
                if (!item.AvailableFieldNames.Contains(f.Name))
                    item.AvailableFieldNames.Add(f.Name);
                // raw is the name without a "Prop_" or "Qty_" prefix, or null when neither prefix
                // is present.
                string raw = f.Name.StartsWith("Prop_") ? f.Name.Substring(5)
                           : f.Name.StartsWith("Qty_") ? f.Name.Substring(4) : null;
                if (raw != null && !item.AvailableFieldNames.Contains(raw))
                    item.AvailableFieldNames.Add(raw);
                if (!string.IsNullOrEmpty(f.CustomDisplayName) && !item.AvailableFieldNames.Contains(f.CustomDisplayName))
                    item.AvailableFieldNames.Add(f.CustomDisplayName);
            }
            foreach (var f in _vm.SelectedFields) AddField(f);
            foreach (var f in _vm.AvailableFields) AddField(f);
        }

        void OnOK(System.Windows.Window p)
        {
            p.DialogResult = true;
            // Hands the edited collection back to ScheduleVM before the window closes.
            _vm.CombineFields = CombineFields;
            p.Close();
        }
    }
}
