/*
 * Edits a task's labor rows in a working list and builds the row UI in code. LoadFromTask builds
 * new entries from the task's assignments, or one placeholder row, then calls RebuildRows.
 * RebuildRows recreates a header and one grid per entry, with role, level, count and delete
 * controls whose handlers write into the entries and raise WorkingChanged. The task's own list
 * changes only in SaveToTask, which a caller runs after Validate succeeds, and UpdateSummary
 * refreshes the people-times-days text after count edits and rebuilds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using GalvoFen.Models;
using GalvoFen.Services;

namespace GalvoFen.Controls
{
    /// <summary>
    /// Control để chỉnh sửa raw nhân công của một task.
    /// </summary>
    public partial class LaborEditControl : UserControl
    {
        /// <summary>
        /// These are the half-step choices offered in the level combo; a stored level that is not
        /// among them is shown by an extra item that BuildSkillLevelCombo adds.
        /// </summary>
        private static readonly double[] SkillLevels =
            { 1.0, 1.5, 2.0, 2.5, 3.0, 3.5, 4.0, 4.5, 5.0, 5.5, 6.0, 6.5, 7.0 };

        /// <summary>
        /// Each entry is captured by the handlers built for it in RebuildRows, so editing a control
        /// changes the matching entry directly.
        /// </summary>
        public List<LaborAssignment> Working { get; } = new();
        private GanttTask _task;
        private List<string> _allRoles = new();

        /// <summary>
        /// Raised after loading and after any row edit, add or delete, so a host can react to
        /// changes in Working.
        /// </summary>
        public event Action WorkingChanged;

        // ---- TỔNG NGÀY CÔNG (tính từ Working) ----

        /// <summary>Tổng số người = Sum(Count) của các role hợp lệ.</summary>
        public int TotalPeople => Working.Where(la => la.Count > 0 && !string.IsNullOrWhiteSpace(la.Role))
                                         .Sum(la => la.Count);

        /// <summary>Bậc thợ trung bình, có trọng số theo số người của các role hợp lệ.</summary>
        public double WeightedAvgSkill
        {
            get
            {
                // Worked example: 2 people at level 3.0 and 1 at 4.5 give (6 + 4.5) / 3 = 3.5.
                // Rows with Count 0 or a blank role are ignored, and if none are left the result
                // is 0.
                var valid = Working.Where(la => la.Count > 0 && !string.IsNullOrWhiteSpace(la.Role)).ToList();
                if (valid.Count == 0) return 0;
                var total = valid.Sum(la => la.Count);
                if (total == 0) return 0;
                return valid.Sum(la => la.SkillLevel * la.Count) / total;
            }
        }

        // ---- INIT ----

        public LaborEditControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Load task vào control. Nếu task chưa có labor thì hiển thị sẵn 1 dòng với Count = 0,
        /// dòng này không được lưu khi SaveToTask.
        /// </summary>
        public void LoadFromTask(GanttTask task, List<string> allRoles = null)
        {
            _task = task;
            // A null or empty role list falls back to LaborRoleRegistry.DefaultRoles, and the
            // first entry of whichever list is used seeds both the placeholder row and added rows.
            _allRoles = allRoles is { Count: > 0 } ? allRoles : LaborRoleRegistry.DefaultRoles;
            Working.Clear();
            foreach (var src in task.LaborAssignments)
            {
                // Fields are copied into a new entry rather than reusing the task's entry, and a
                // SkillLevel of 0 or below is shown as 3.
                Working.Add(new LaborAssignment
                {
                    Role = src.Role,
                    SkillLevel = src.SkillLevel > 0 ? src.SkillLevel : 3,
                    Count = src.Count,
                    TaskId = src.TaskId,
                    EstimateItemId = src.EstimateItemId
                });
            }
            // Default cho task mới (chưa từng có labor): hiển thị sẵn 1 dòng role đầu tiên
            // trong UI để user biết có thể bắt đầu edit — nhưng chưa lưu.
            if (Working.Count == 0 && _allRoles.Count > 0)
            {
                var firstRole = _allRoles[0];
                // The role's DefaultLevel is used when LaborRoleService knows the name; otherwise
                // the level is 3.
                var lvl = LaborRoleService.Instance.GetByName(firstRole)?.DefaultLevel ?? 3;
                Working.Add(new LaborAssignment
                {
                    Role = firstRole,
                    SkillLevel = lvl,
                    Count = 0,
                    TaskId = task.Id,
                });
            }
            RebuildRows();
            WorkingChanged?.Invoke();
        }

        /// <summary>Lưu Working → task.LaborAssignments. Bỏ qua dòng có Count = 0 hoặc Role rỗng.</summary>
        public void SaveToTask()
        {
            if (_task == null) return;

            // Chuyển focus đi để ComboBox chức danh (Editable) đang gõ dở nhận LostFocus
            // và ghi text hiện tại vào Working trước khi lưu.
            (System.Windows.Input.Keyboard.FocusedElement as UIElement)?.MoveFocus(new System.Windows.Input.TraversalRequest(System.Windows.Input.FocusNavigationDirection.Next));

            // The task's list is cleared and refilled from Working, leaving out rows with Count 0
            // or a blank role, such as an untouched placeholder.
            _task.LaborAssignments.Clear();
            foreach (var la in Working.Where(la => la.Count > 0 && !string.IsNullOrWhiteSpace(la.Role)))
                _task.LaborAssignments.Add(la);
        }

        /// <summary>True nếu mọi dòng có Count >= 0, có chức danh khi Count > 0 và skill trong phạm vi 1-7.</summary>
        public bool Validate(out string errorMessage)
        {
            // Rows are checked in order and the first failure sets the message. A row with Count 0
            // and no role passes as long as its level is within 1 to 7.
            foreach (var la in Working)
            {
                if (la.Count < 0) { errorMessage = "Số người không được âm."; return false; }
                if (la.Count > 0 && string.IsNullOrWhiteSpace(la.Role))
                    { errorMessage = "Có dòng nhân công chưa nhập chức danh."; return false; }
                if (la.SkillLevel is < 1 or > 7)
                    { errorMessage = "Bậc thợ phải trong khoảng 1-7."; return false; }
            }
            errorMessage = "";
            return true;
        }

        // ---- REBUILD ROWS ----

        private void RebuildRows()
        {
            // Every call throws away all row controls and rebuilds them from Working, so any
            // change to the list's length or order needs a rebuild afterwards.
            LaborPanel.Children.Clear();

            // Header row (chỉ hiện khi có ít nhất 1 dòng)
            if (Working.Count > 0)
            {
                // The header uses the same four-column grid as the rows, so its labels line up
                // with the role, level and count columns.
                var header = MakeRowGrid();
                var hRole = MakeHeaderLabel("Chức danh");
                var hSkill = MakeHeaderLabel("Bậc"); hSkill.TextAlignment = TextAlignment.Center;
                Grid.SetColumn(hSkill, 1);
                var hCount = MakeHeaderLabel("Số người"); hCount.TextAlignment = TextAlignment.Center;
                Grid.SetColumn(hCount, 2);
                header.Children.Add(hRole);
                header.Children.Add(hSkill);
                header.Children.Add(hCount);
                LaborPanel.Children.Add(header);
            }

            for (int i = 0; i < Working.Count; i++)
            {
                var la = Working[i];
                // The loop index is copied per iteration so each delete handler removes its own
                // row. This stays correct because every delete rebuilds all rows with fresh
                // indices.
                int idx = i;

                var rowGrid = MakeRowGrid();
                rowGrid.Margin = new Thickness(0, 0, 0, 6);

                // CỘT 0: Chức danh
                var roleCombo = BuildRoleCombo(la);
                Grid.SetColumn(roleCombo, 0);

                // CỘT 1: Bậc thợ
                var skillCombo = BuildSkillLevelCombo(la);
                Grid.SetColumn(skillCombo, 1);

                // CỘT 2: Số người
                var numBox = new TextBox
                {
                    Style = (Style)Application.Current.FindResource("BeltarixTextBoxRight"),
                    Height = 30,
                    FontSize = 12,
                    Text = la.Count.ToString()
                };
                numBox.TextChanged += (_, _) =>
                {
                    // Text that does not parse as an integer is ignored, leaving Count at its last
                    // good value, and negative numbers are stored as 0. Only the summary is
                    // refreshed and no rebuild happens, so this text box stays in place while the
                    // user types.
                    if (int.TryParse(numBox.Text, out int v))
                    {
                        la.Count = Math.Max(0, v);
                        UpdateSummary();
                        WorkingChanged?.Invoke();
                    }
                };
                Grid.SetColumn(numBox, 2);

                // CỘT 3: Nút xóa
                var delBtn = new Button
                {
                    Style = (Style)Application.Current.FindResource("BeltarixButtonRed"),
                    Content = "✕",
                    Width = 21, Height = 21,
                    FontSize = 10
                };
                delBtn.Click += (_, _) =>
                {
                    // Removing an entry shifts later entries down, and the rebuild below recreates
                    // every row with new indices.
                    Working.RemoveAt(idx);
                    RebuildRows();
                    WorkingChanged?.Invoke();
                };
                Grid.SetColumn(delBtn, 3);

                rowGrid.Children.Add(roleCombo);
                rowGrid.Children.Add(skillCombo);
                rowGrid.Children.Add(numBox);
                rowGrid.Children.Add(delBtn);
                LaborPanel.Children.Add(rowGrid);
            }

            UpdateSummary();
        }

        private void UpdateSummary()
        {
            // The people count takes every row with Count above 0. The duration is Finish minus
            // Start in whole days, with a minimum of 1, so 4 people over 5 days shows 20 công.
            // With no task loaded the duration is 0.
            var valid = Working.Where(la => la.Count > 0).ToList();
            int totalPeople = valid.Sum(la => la.Count);
            int duration = _task != null ? Math.Max(1, (_task.Finish - _task.Start).Days) : 0;
            int totalCong = totalPeople * duration;
            TxtSummary.Text = totalPeople == 0
                ? "Chưa có nhân công"
                : $"Tổng: {totalPeople} người × {duration} ngày = {totalCong:N0} công";
        }

        // ---- HELPERS ----

        private Grid MakeRowGrid() => new()
        {
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                new ColumnDefinition { Width = new GridLength(90) },
                new ColumnDefinition { Width = new GridLength(60) },
                new ColumnDefinition { Width = new GridLength(38) }
            }
        };

        private TextBlock MakeHeaderLabel(string text) => new()
        {
            Text = text,
            FontSize = 9,
            Foreground = new SolidColorBrush(Color.FromRgb(130, 130, 145)),
            Margin = new Thickness(2, 0, 2, 0)
        };

        /// <summary>
        /// Picking a list item sets Role and, only if the row has no positive level yet, the role's
        /// default level. Typed text is written on LostFocus.
        /// </summary>
        private ComboBox BuildRoleCombo(LaborAssignment la)
        {
            var combo = new ComboBox
            {
                Margin = new Thickness(0, 0, 6, 0),
                Height = 30,
                FontSize = 12,
                Foreground = Brushes.White,
                Background = new SolidColorBrush(Color.FromRgb(40, 44, 58)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(58, 63, 82)),
                IsEditable = true,
                // TẮT incremental search: mặc định ComboBox Editable tự autoselect theo
                // ký tự đầu và ghi đè text user đang gõ.
                IsTextSearchEnabled = false,
                StaysOpenOnEdit = true
            };

            foreach (var r in _allRoles)
                combo.Items.Add(r);

            // The text is set before the handlers are attached, so filling the initial value does
            // not raise WorkingChanged.
            combo.Text = la.Role ?? string.Empty;
            combo.SelectionChanged += (_, _) =>
            {
                if (combo.SelectedItem is string s)
                {
                    la.Role = s;
                    var role = LaborRoleService.Instance.GetByName(s);
                    if (role != null && la.SkillLevel <= 0)
                        la.SkillLevel = role.DefaultLevel;
                    WorkingChanged?.Invoke();
                }
            };
            combo.LostFocus += (_, _) =>
            {
                // Blank text is ignored, so clearing the box keeps the previous role; otherwise
                // the trimmed text replaces it, including names that are not in the list.
                if (!string.IsNullOrWhiteSpace(combo.Text))
                {
                    la.Role = combo.Text.Trim();
                    WorkingChanged?.Invoke();
                }
            };

            return combo;
        }

        private ComboBox BuildSkillLevelCombo(LaborAssignment la)
        {
            var combo = new ComboBox
            {
                Margin = new Thickness(0, 0, 6, 0),
                Height = 30,
                FontSize = 12,
                Background = new SolidColorBrush(Color.FromRgb(40, 44, 58)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(58, 63, 82)),
                IsEditable = false,
                HorizontalContentAlignment = HorizontalAlignment.Center
            };

            // Style ReadOnly: tìm theo tree của control, không có thì lấy từ resource của Application.
            var readOnlyStyle = combo.TryFindResource("BeltarixProReadOnlyCombobox") as Style
                                ?? Application.Current.TryFindResource("BeltarixProReadOnlyCombobox") as Style;
            if (readOnlyStyle != null)
            {
                combo.Style = readOnlyStyle;
            }

            // Each level is shown as "<level>/7" in invariant format, so 2.5 becomes "2.5/7" and
            // 3.0 becomes "3/7". The first item within 0.01 of the row's level is selected.
            string? selectedText = null;
            foreach (var level in SkillLevels)
            {
                var text = FormattableString.Invariant($"{level:0.#}/7");
                combo.Items.Add(text);
                if (selectedText == null && Math.Abs(level - la.SkillLevel) < 0.01)
                    selectedText = text;
            }

            // Skill hiện tại không nằm trong danh sách bậc: chèn thêm một mục lên đầu
            // để vẫn hiển thị đúng trị số.
            if (selectedText == null && la.SkillLevel > 0)
            {
                // For example, a stored 4.2 adds "4.2/7" at the top and selects it. A level of 0
                // or below gets no extra item, so the combo shows "1/7" while the row keeps its
                // own value until the user picks one.
                var custom = FormattableString.Invariant($"{la.SkillLevel:0.#}/7");
                combo.Items.Insert(0, custom);
                selectedText = custom;
            }

            combo.SelectedItem = selectedText ?? combo.Items[0];

            // The handler is attached after the initial selection, so loading does not count as an
            // edit. The chosen text is parsed from the part before "/" with invariant culture, so
            // "4.5/7" sets 4.5.
            combo.SelectionChanged += (_, _) =>
            {
                if (combo.SelectedItem is string s
                    && double.TryParse(s.Split('/')[0], System.Globalization.NumberStyles.Any,
                                       System.Globalization.CultureInfo.InvariantCulture, out double level))
                {
                    la.SkillLevel = level;
                    WorkingChanged?.Invoke();
                }
            };

            return combo;
        }

        private void BtnAddRole_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing before LoadFromTask has set a task or when no roles exist. The new row
            // starts with Count 1, so unlike the placeholder it is saved unless the count is
            // changed to 0.
            if (_task == null || _allRoles.Count == 0) return;
            var defRole = _allRoles[0];
            var lvl = LaborRoleService.Instance.GetByName(defRole)?.DefaultLevel ?? 3;
            Working.Add(new LaborAssignment { Role = defRole, SkillLevel = lvl, Count = 1, TaskId = _task.Id });
            RebuildRows();
            WorkingChanged?.Invoke();
        }
    }
}
