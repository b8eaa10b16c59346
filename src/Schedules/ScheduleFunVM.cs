/*
 * Backs a dialog for editing a schedule's formula columns. It works on the FormulaFields
 * collection taken from the ScheduleVM passed in, lets the user add and remove entries, and pushes
 * the chosen color onto the selected entry. OK first validates every entry against the schedule's
 * selected field names and only then assigns the list back to the ScheduleVM and closes the
 * window; Close sets a false dialog result instead.
 */
using GalvoFen.Commands;
using GalvoFen.ViewModels;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace GalvoFen.Schedules
{
    public class ScheduleFunVM : BaseViewModel
    {
        ScheduleVM scheduleVM;
        /// <summary>
        /// Index 0 is the title for adding and index 1 for editing; the constructor starts with
        /// index 0.
        /// </summary>
        public string[] Title = new string[] { "Add Function to Schedule", "Edit Function" };
        string _ScheduleFunTitle;
        public string ScheduleFunTitle
        {
            get => _ScheduleFunTitle;
            set { _ScheduleFunTitle = value; OnPropertyChanged("ScheduleFunTitle"); }
        }

        Brush _ForegroundColor;
        public Brush ForegroundColor
        {
            get => _ForegroundColor;
            set
            {
                // The brush is turned into a hex string by the schedule view model and written to
                // the selected entry's ForeColor; with no selection only the brush changes.
                _ForegroundColor = value;
                // ForeColor viết thẳng xuống mục vừa chọn trong danh sách
                if (SelectedFormula != null)
                    SelectedFormula.ForeColor = scheduleVM?.GetHexFromBrush(_ForegroundColor);
                OnPropertyChanged("ForegroundColor");
            }
        }
        string _FunctionName;
        public string FunctionName
        {
            get => _FunctionName;
            set { _FunctionName = value; OnPropertyChanged("FunctionName"); }
        }
        public ObservableCollection<FormulaFieldItem> FormulaFields { get; } = new ObservableCollection<FormulaFieldItem>();
        string _LabelCondition;
        public string LabelCondition
        {
            get => _LabelCondition;
            set { _LabelCondition = value; OnPropertyChanged("LabelCondition"); }
        }
        string _LabelFormula;
        public string LabelFormula
        {
            get => _LabelFormula;
            set { _LabelFormula = value; OnPropertyChanged("LabelFormula"); }
        }
        FormulaFieldItem _selectedFormula;
        public FormulaFieldItem SelectedFormula
        {
            get => _selectedFormula;
            set
            {
                // Remove is enabled only while an entry is selected, so its CanExecute is
                // re-queried on every selection change.
                SetProperty(ref _selectedFormula, value);
                RemoveFormulaCommand.RaiseCanExecuteChanged();
            }
        }

        public RelayCommand AddFormulaCommand { get; private set; }
        public RelayCommand RemoveFormulaCommand { get; private set; }
        public RelayCommand HelpCommand { get; set; }
        public RelayCommand<Window> CloseCommand { get; set; }
        public RelayCommand<Window> OKCommand { get; set; }

        public ScheduleFunVM(ScheduleVM VM)
        {
            scheduleVM = VM;
            // Replaces the empty initial collection with the schedule view model's FormulaFields,
            // so the list shown is the schedule's own.
            FormulaFields = scheduleVM.FormulaFields;
            ScheduleFunTitle = Title[0];
            InitCommands();
        }

        private void InitCommands()
        {
            AddFormulaCommand = new RelayCommand(AddFormula);
            RemoveFormulaCommand = new RelayCommand(RemoveFormula, () => SelectedFormula != null);
            HelpCommand = new RelayCommand((p) => { Process.Start(new ProcessStartInfo(HelpURL.HelpScheduleFun) { UseShellExecute = true }); });
            CloseCommand = new RelayCommand<Window>(p => { p.DialogResult = false; p.Close(); });
            // OK là nơi áp danh sách Function vào bảng
            OKCommand = new RelayCommand<Window>(p => {
                if (!ValidateFormulas(p)) return; // không có tên/công thức sai thì không cho áp
                // Reached only when validation passes; the second lambda keeps OK disabled while
                // the list is empty.
                scheduleVM.FormulaFields = FormulaFields;
                p.Close(); },
                p => FormulaFields.Count > 0);
        }

        // Kiểm từng cột Function: không để trống tên, không trùng tên, công thức phải chấm được
        private bool ValidateFormulas(Window owner)
        {
            // Expressions may refer to the names of the schedule's selected fields, and Validate
            // checks them against this list.
            var colNames = scheduleVM.SelectedFields.Select(f => f.Name).ToList();
            // Names are compared trimmed and ignoring case, so "Area" followed by " area " is
            // reported as a duplicate.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var ff in FormulaFields)
            {
                string bad = null;
                string name = (ff.Name ?? "").Trim();
                if (name.Length == 0) bad = "chưa đặt tên cột";
                else if (!seen.Add(name)) bad = "trùng tên với 1 cột Function khác";
                else if (!ExpressionEvaluator.Validate(ff.Expression ?? "", colNames, out var err)) bad = err;
                if (bad != null)
                {
                    // The first failing entry is selected so the warning points at it, and
                    // checking stops there.
                    SelectedFormula = ff;
                    BTMessage.Show(owner,
                        $"Cột Function \"{(name.Length > 0 ? name : "(chưa có tên)")}\": {bad}\n\n"
                        + "Công thức dùng tên trường trong bảng (vd Qto_Volume), số thập phân viết 1,5 hoặc 1.5, các phép + - * / ^ và ngoặc ( ).",
                        "Kiểm tra công thức", MessageButtons.OK, MessageInfo.Warning);
                    return false;
                }
            }
            return true;
        }

        private void AddFormula()
        {
            // The default name counts existing entries plus one, e.g. "Formula3" with two entries;
            // after removals it can repeat a name already listed, which ValidateFormulas reports
            // on OK.
            var ff = new FormulaFieldItem { Name = $"Formula{FormulaFields.Count + 1}", Expression = "" };
            FormulaFields.Add(ff);
            SelectedFormula = ff;
        }

        private void RemoveFormula()
        {
            if (SelectedFormula == null) return;
            FormulaFields.Remove(SelectedFormula);
            // Selects the last remaining entry, or null when the list is now empty, which also
            // disables Remove.
            SelectedFormula = FormulaFields.LastOrDefault();
        }
    }
}
