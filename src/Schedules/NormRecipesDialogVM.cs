/*
 * Builds the recipe groups that the norm-mapping dialog edits, using the schedule's Definition and
 * Rows. The default group always comes first, followed by one group for each non-empty row group
 * key. Last come "orphan" groups: saved keys that still hold recipes but match no current row.
 * Choosing a group and a recipe re-evaluates which commands are enabled. Every command edits the
 * selected group's Recipes collection in place, and StatusText is raised after each change.
 * Nothing reaches the Definition until SaveToDefinition writes the default recipes and the custom
 * groups back.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using GalvoFen.Commands;
using GalvoFen.ViewModels;

namespace GalvoFen.Schedules
{
    /// <summary>
    /// ViewModel cho dialog QLDM. StatusText động: count groups, count modified.
    /// </summary>
    public class NormRecipesDialogVM : BaseViewModel
    {
        /// <summary>
        /// Shared schedule view model. BuildGroups reads its Definition and Rows, and
        /// SaveToDefinition writes into the same Definition object.
        /// </summary>
        private readonly ScheduleUCVM _scheduleVM;

        public NormRecipesDialogVM(ScheduleUCVM scheduleVM)
        {
            // Rejecting null here keeps BuildGroups and SaveToDefinition from failing later on
            // _scheduleVM.Definition.
            _scheduleVM = scheduleVM ?? throw new ArgumentNullException(nameof(scheduleVM));

            // The commands must exist before SelectedGroup is assigned at the end of the
            // constructor. Its setter calls RaiseCommandsCanExecuteChanged, which dereferences
            // most of these commands without a null check.
            AddRecipeCommand = new RelayCommand(ExecAddRecipe, CanExecAddRecipe);
            RemoveRecipeCommand = new RelayCommand(ExecRemoveRecipe, () => HasSelectedRecipe);
            MoveRecipeUpCommand = new RelayCommand(ExecMoveRecipeUp, CanMoveUp);
            MoveRecipeDownCommand = new RelayCommand(ExecMoveRecipeDown, CanMoveDown);
            CopyFromDefaultCommand = new RelayCommand(ExecCopyFromDefault,
                () => CanCopyFromDefault);
            ResetGroupCommand = new RelayCommand(ExecResetGroup, () => CanResetGroup);
            MakeCustomCommand = new RelayCommand(ExecMakeCustom, () => CanMakeCustom);
            RemoveGroupCommand = new RelayCommand(ExecRemoveGroup, () => CanRemoveGroup);
            // Reading _selectedGroup.Recipes is safe here because IsOrphanSelected is true only
            // when _selectedGroup is not null.
            ReassignOrphanCommand = new RelayCommand(
                ExecReassignOrphan,
                () => IsOrphanSelected && _reassignTarget != null
                      && _selectedGroup.Recipes.Count > 0);

            // The window arrives as the command parameter, and a null parameter does nothing.
            CloseCommand = new RelayCommand<Window>(p => p?.Close());
            // UseShellExecute is set so the help address opens with the system's default handler
            // rather than being run as an executable.
            HelpCommand = new RelayCommand(p => System.Diagnostics.Process.Start(
				new System.Diagnostics.ProcessStartInfo(GalvoFen.HelpURL.HelpScheduleNormPicker) { UseShellExecute = true }));

            // BuildGroups always adds the default group first, so the selection that follows
            // starts on it.
            BuildGroups();

            SelectedGroup = Groups.FirstOrDefault();
        }

        #region Groups

        /// <summary>
        /// Order is the default group, then live groups in sorted key order, then orphans sorted
        /// the same way. ReassignOrphan may later remove an orphan.
        /// </summary>
        public ObservableCollection<RecipeGroupVM> Groups { get; } = new();

        private void BuildGroups()
        {
            // Clearing first means a rebuild replaces the groups rather than appending to them.
            Groups.Clear();
            var def = _scheduleVM.Definition;
            Groups.Add(RecipeGroupVM.CreateDefault(def.DefaultRecipes));

            var groupLevels = ScheduleViewSettings.GetGroupLevels(def);
            // With no grouping levels, no live keys exist, so every saved group that holds recipes
            // is listed as an orphan.
            if (groupLevels.Count == 0)
            {
                AddOrphanGroups(def, new HashSet<string>(StringComparer.Ordinal));
                return;
            }

            var comparer = Comparer<string>.Create(ScheduleRowComparer.NaturalCompare);
            // Rows whose key is null or empty are dropped, so they produce no group of their own.
            var rowGroups = _scheduleVM.Rows
                .GroupBy(row => ScheduleViewSettings.GetGroupKey(groupLevels, row))
                .Where(g => !string.IsNullOrEmpty(g.Key))
                .OrderBy(g => g.Key, comparer)
                .ToList();

            foreach (var rowGroup in rowGroups)
            {
                string key = rowGroup.Key;
                int rowCount = rowGroup.Count();
                List<NormMapping> recipes = null;
                // Saved recipes are matched to the row key by exact dictionary lookup. When
                // nothing matches, CreateGroup receives null.
                if (def.RecipeGroups != null && def.RecipeGroups.TryGetValue(key, out var existing))
                    recipes = existing;
                Groups.Add(RecipeGroupVM.CreateGroup(key, rowCount, recipes));
            }

            // The live keys are passed on so that AddOrphanGroups skips any saved group that still
            // matches rows.
            AddOrphanGroups(def, new HashSet<string>(rowGroups.Select(g => g.Key), StringComparer.Ordinal));
        }

        /// <summary>Nhóm có recipes riêng nhưng không còn khớp với dòng nào.</summary>
        private void AddOrphanGroups(QuantityScheduleDefinition def, HashSet<string> liveKeys)
        {
            // A definition with no saved groups has no orphans.
            if (def.RecipeGroups == null) return;

            var comparer = Comparer<string>.Create(ScheduleRowComparer.NaturalCompare);
            // Example: saved keys A (2 recipes), B (0) and C (1), with rows producing only A. C
            // becomes an orphan, and B is skipped because it is empty.
            foreach (var kv in def.RecipeGroups
                .Where(kv => kv.Value != null && kv.Value.Count > 0 && !liveKeys.Contains(kv.Key))
                .OrderBy(kv => kv.Key, comparer))
            {
                var orphan = RecipeGroupVM.CreateOrphan(kv.Key, kv.Value);
                // The status text counts orphans by their recipe count, so any change to an
                // orphan's list refreshes it.
                orphan.Recipes.CollectionChanged += (_, _) => OnPropertyChanged(nameof(StatusText));
                Groups.Add(orphan);
            }
        }

        private RecipeGroupVM _selectedGroup;
        public RecipeGroupVM SelectedGroup
        {
            get => _selectedGroup;
            set
            {
                // The equality check stops reselecting the same group from clearing the current
                // recipe.
                if (_selectedGroup == value) return;
                SetProperty(ref _selectedGroup, value);
                // The recipe selection belongs to the previous group's list, so it is cleared.
                SelectedRecipe = null;
                OnPropertyChanged(nameof(HasSelectedGroup));
                OnPropertyChanged(nameof(CanRemoveGroup));
                OnPropertyChanged(nameof(CanMakeCustom));
                OnPropertyChanged(nameof(CanCopyFromDefault));
                OnPropertyChanged(nameof(CanResetGroup));
                OnPropertyChanged(nameof(CurrentRecipes));
                OnPropertyChanged(nameof(IsOrphanSelected));
                OnPropertyChanged(nameof(ReassignTargets));
                RaiseCommandsCanExecuteChanged();
            }
        }
        public bool HasSelectedGroup => _selectedGroup != null;

        public bool IsOrphanSelected => _selectedGroup?.IsOrphan == true;

        /// <summary>Group đích để gán lại: custom hoặc inherited (không phải default/orphan).</summary>
        public List<RecipeGroupVM> ReassignTargets
            => Groups.Where(g => !g.IsDefault && !g.IsOrphan).ToList();

        private RecipeGroupVM _reassignTarget;
        public RecipeGroupVM ReassignTarget
        {
            get => _reassignTarget;
            set
            {
                if (_reassignTarget == value) return;
                SetProperty(ref _reassignTarget, value);
                // Re-evaluates the reassign command, whose enabling depends on a target being
                // chosen.
                ReassignOrphanCommand?.RaiseCanExecuteChanged();
            }
        }

        /// <summary>Dồn recipes của nhóm mất khớp sang group đích rồi xóa nhóm cũ.</summary>
        public RelayCommand ReassignOrphanCommand { get; }

        private void ExecReassignOrphan()
        {
            var src = _selectedGroup;
            var dst = _reassignTarget;
            // These checks repeat the command's CanExecute condition, so a direct call with
            // invalid state does nothing.
            if (src == null || !src.IsOrphan || dst == null || src.Recipes.Count == 0)
                return;

            // The user is asked to confirm only when the destination already has recipes. The
            // orphan's recipes are appended after them.
            if (dst.Recipes.Count > 0)
            {
                var ok = BTMessage.Show(
                    $"Nhóm '{dst.GroupKey}' đã có {dst.Recipes.Count} recipe riêng.\n" +
                    $"Thêm {src.Recipes.Count} recipe của nhóm mất khớp vào sau các recipe đó?",
                    "Gán lại định mức",
                    MessageButtons.YesNo,
                    MessageInfo.Question);
                if (ok != MessageResult.Yes) return;
            }
            // The same recipe objects are moved, not copied. ToList takes a snapshot before the
            // source is cleared.
            foreach (var r in src.Recipes.ToList())
                dst.Recipes.Add(r);
            src.Recipes.Clear();
            // Once removed from Groups, the orphan key is no longer written by SaveToDefinition.
            Groups.Remove(src);
            ReassignTarget = null;
            // Selecting the destination raises CurrentRecipes, IsOrphanSelected and the command
            // states for the new group.
            SelectedGroup = dst;
            OnPropertyChanged(nameof(StatusText));
        }

        /// <summary>
        /// Returns the selected group's live collection, so edits in the view change the group
        /// directly. It is null when no group is selected.
        /// </summary>
        public ObservableCollection<NormMappingVM> CurrentRecipes
            => _selectedGroup?.Recipes;

        private NormMappingVM _selectedRecipe;
        public NormMappingVM SelectedRecipe
        {
            get => _selectedRecipe;
            set
            {
                if (_selectedRecipe == value) return;
                SetProperty(ref _selectedRecipe, value);
                OnPropertyChanged(nameof(HasSelectedRecipe));
                RaiseCommandsCanExecuteChanged();
            }
        }
        public bool HasSelectedRecipe => _selectedRecipe != null;

        /// <summary>
        /// Chỉ cho xóa nhóm custom. "Không có nhóm riêng" (default tự động)
        /// không có gì để xóa -> tránh thông báo sai sự thật.
        /// </summary>
        public bool CanRemoveGroup =>
            _selectedGroup != null && _selectedGroup.IsCustom;

        public bool CanMakeCustom =>
            _selectedGroup != null && _selectedGroup.IsInherited;

        /// <summary>
        /// Copy-to-custom giống RemoveGroup: không có ý nghĩa với group
        /// default (đang là gốc bạn đang copy TỪ).
        /// </summary>
        public bool CanCopyFromDefault =>
            _selectedGroup != null && !_selectedGroup.IsDefault;

        /// <summary>Reset chỉ có nghĩa trên group đang custom.</summary>
        public bool CanResetGroup =>
            _selectedGroup != null && _selectedGroup.IsCustom;

        /// <summary>
        /// Example: with three non-default groups, one of which is an orphan, groupCount is 3 - 1 =
        /// 2 and the text reads "2 groups". Exactly one gives "group". Orphans that still hold
        /// recipes are subtracted from the custom figure.
        /// </summary>
        public string StatusText
        {
            get
            {
                int groupCount = Groups.Count(g => !g.IsDefault);
                int customCount = Groups.Count(g => g.IsCustom);
                int defaultRecipeCount = Groups.FirstOrDefault(g => g.IsDefault)?.Recipes.Count ?? 0;
                int inheritedCount = Groups.Count(g => g.IsInherited);
                int orphanMissCount = Groups.Count(g => g.IsOrphan && g.Recipes.Count > 0);
                groupCount -= Groups.Count(g => g.IsOrphan);

                var baseText = $"{groupCount} group{(groupCount == 1 ? "" : "s")}, " +
                               $"{customCount - orphanMissCount} có recipes riêng, " +
                               $"{inheritedCount} dùng default ({defaultRecipeCount} recipes).";
                // The warning is added only when an orphan still has recipes.
                var tail = orphanMissCount > 0
                    ? $" CHÚ Ý: {orphanMissCount} nhóm mất khớp (định mức vẫn giữ, chưa áp dụng) - chọn nhóm đó để gán lại."
                    : "";
                return baseText + tail;
            }
        }

        #endregion

        #region Commands

        public RelayCommand AddRecipeCommand { get; }
        public RelayCommand RemoveRecipeCommand { get; }
        public RelayCommand MoveRecipeUpCommand { get; }
        public RelayCommand MoveRecipeDownCommand { get; }
        public RelayCommand CopyFromDefaultCommand { get; }
        public RelayCommand ResetGroupCommand { get; }
        public RelayCommand MakeCustomCommand { get; }
        public RelayCommand RemoveGroupCommand { get; }
        public RelayCommand HelpCommand { get; private set; }
        public RelayCommand<Window> CloseCommand { get; set; }

        #endregion

        #region Command handlers

        /// <summary>
        /// Any selected group accepts new recipes, including the default group and orphans.
        /// </summary>
        private bool CanExecAddRecipe() => _selectedGroup != null;



        private void ExecAddRecipe()
        {
            if (_selectedGroup == null) return;

            // The picker is owned by whichever window is active. If no window is active, Owner is
            // null.
            var dlg = new NormPickerDialog
            {
                Owner = Application.Current.Windows.OfType<Window>()
                    .FirstOrDefault(w => w.IsActive)
            };

            // A recipe is added only when the dialog is confirmed and a norm was actually chosen.
            if (dlg.ShowDialog() == true && dlg.SelectedNorm != null)
            {
                var newVM = new NormMappingVM(dlg.SelectedNorm);
                _selectedGroup.Recipes.Add(newVM);
                SelectedRecipe = newVM;
                OnPropertyChanged(nameof(StatusText));
            }
        }

        private void ExecRemoveRecipe()
        {
            if (_selectedGroup == null || _selectedRecipe == null) return;

            // The index is taken before removal so the nearest remaining item can be selected.
            int idx = _selectedGroup.Recipes.IndexOf(_selectedRecipe);
            _selectedGroup.Recipes.Remove(_selectedRecipe);

            // Select item gần nhất
            if (_selectedGroup.Recipes.Count > 0)
            {
                // Removing index 4 of 5 leaves 4 items, so min(4, 3) selects the new last item.
                // Removing index 1 selects whatever moved into index 1.
                int newIdx = Math.Min(idx, _selectedGroup.Recipes.Count - 1);
                SelectedRecipe = _selectedGroup.Recipes[newIdx];
            }
            else
                SelectedRecipe = null;

            OnPropertyChanged(nameof(StatusText));
        }

        private bool CanMoveUp()
        {
            if (_selectedGroup == null || _selectedRecipe == null) return false;
            // IndexOf returns -1 for a recipe not in the list, so the result is false as well as
            // for the first item.
            return _selectedGroup.Recipes.IndexOf(_selectedRecipe) > 0;
        }

        private void ExecMoveRecipeUp()
        {
            if (_selectedGroup == null || _selectedRecipe == null) return;
            int idx = _selectedGroup.Recipes.IndexOf(_selectedRecipe);
            if (idx <= 0) return;
            // Move keeps the same object selected while it changes position.
            _selectedGroup.Recipes.Move(idx, idx - 1);
        }

        private bool CanMoveDown()
        {
            if (_selectedGroup == null || _selectedRecipe == null) return false;
            int idx = _selectedGroup.Recipes.IndexOf(_selectedRecipe);
            // The first clause rejects -1 (not found), and the second rejects the last item.
            return idx >= 0 && idx < _selectedGroup.Recipes.Count - 1;
        }

        private void ExecMoveRecipeDown()
        {
            if (_selectedGroup == null || _selectedRecipe == null) return;
            int idx = _selectedGroup.Recipes.IndexOf(_selectedRecipe);
            if (idx < 0 || idx >= _selectedGroup.Recipes.Count - 1) return;
            _selectedGroup.Recipes.Move(idx, idx + 1);
        }

        /// <summary>
        /// The default recipes are appended to whatever the group already holds, so running it
        /// again adds the default set a second time.
        /// </summary>
        private void ExecCopyFromDefault()
        {
            if (_selectedGroup == null || _selectedGroup.IsDefault) return;
            var defGroup = Groups.FirstOrDefault(g => g.IsDefault);
            if (defGroup == null) return;

            // Copy sang group hiện tại
            foreach (var src in defGroup.Recipes)
            {
                // Tạo bản copy - ToModel().Clone()
                var model = src.ToModel().Clone();
                // Each new entry wraps a clone of the default recipe's model instead of the
                // default's own NormMappingVM.
                var newVM = new NormMappingVM(model);
                _selectedGroup.Recipes.Add(newVM);
            }
            OnPropertyChanged(nameof(StatusText));
        }

        private void ExecResetGroup()
        {
            // The group object stays in Groups. Only its Recipes collection is cleared.
            if (_selectedGroup == null || !_selectedGroup.IsCustom) return;

            var confirm = BTMessage.Show(
                $"Xóa tất cả {_selectedGroup.Recipes.Count} recipes của group này?\n" +
                $"Group sẽ chuyển về dùng default.",
                "Xác nhận reset",
                MessageButtons.YesNo,
                MessageInfo.Question);

            if (confirm != MessageResult.Yes) return;

            _selectedGroup.Recipes.Clear();
            SelectedRecipe = null;
            OnPropertyChanged(nameof(StatusText));
        }

        /// <summary>
        /// The IsInherited guard lives here, and the actual copying is done by ExecCopyFromDefault.
        /// </summary>
        private void ExecMakeCustom()
        {
            if (_selectedGroup == null || !_selectedGroup.IsInherited) return;
            // Copy default recipes sang group này - nghĩa là "unlink" khỏi default
            ExecCopyFromDefault();
        }

        private void ExecRemoveGroup()
        {
            // Chỉ group custom mới có recipes riêng để xóa
            if (_selectedGroup == null || !_selectedGroup.IsCustom) return;

            // The end result matches ExecResetGroup. Only the confirmation message differs.
            var confirm = BTMessage.Show(
                "Xóa tất cả recipes riêng của group này?\nGroup sẽ chuyển về dùng default.",
                "Xác nhận xóa",
                MessageButtons.YesNo,
                MessageInfo.Question);

            if (confirm != MessageResult.Yes) return;

            _selectedGroup.Recipes.Clear();
            SelectedRecipe = null;
            OnPropertyChanged(nameof(StatusText));
        }

        #endregion

        #region Save / Persist

        /// <summary>
        /// Đọc ngược từ ViewModel về Definition (dùng khi user bấm Lưu).
        /// </summary>
        public void SaveToDefinition()
        {
            // Both properties are replaced with new lists built from ToModel. RecipeGroups keeps
            // only groups flagged IsCustom, keyed by GroupKey. The keys are distinct because live
            // keys come from GroupBy and orphan keys exclude live ones.
            var def = _scheduleVM.Definition;

            // DefaultRecipes
            var defaultGroup = Groups.FirstOrDefault(g => g.IsDefault);
            // With no default group, an empty list is written instead of null.
            def.DefaultRecipes = defaultGroup?.Recipes
                .Select(vm => vm.ToModel()).ToList()
                ?? new List<NormMapping>();

            // RecipeGroups - chỉ giữ custom
            def.RecipeGroups = Groups
                .Where(g => g.IsCustom)
                .ToDictionary(
                    g => g.GroupKey,
                    g => g.Recipes.Select(vm => vm.ToModel()).ToList());
        }

        /// <summary>
        /// GroupKey từ row theo field.
        /// </summary>
        private static string GetGroupKeyForRow(QuantityRow row, string groupByField)
        {
            // Wraps the single field in a one-level list, passing false, and uses the same key
            // function as BuildGroups.
            return ScheduleViewSettings.GetGroupKey(
                new List<ScheduleSortLevel> { new(groupByField, false) },
                row);
        }

        #endregion

        /// <summary>
        /// Called after any change to the group or recipe selection so that every button's enabled
        /// state is refreshed.
        /// </summary>
        private void RaiseCommandsCanExecuteChanged()
        {
            AddRecipeCommand.RaiseCanExecuteChanged();
            RemoveRecipeCommand.RaiseCanExecuteChanged();
            MoveRecipeUpCommand.RaiseCanExecuteChanged();
            MoveRecipeDownCommand.RaiseCanExecuteChanged();
            CopyFromDefaultCommand.RaiseCanExecuteChanged();
            ResetGroupCommand.RaiseCanExecuteChanged();
            MakeCustomCommand.RaiseCanExecuteChanged();
            RemoveGroupCommand.RaiseCanExecuteChanged();
            // The null-conditional call matches the one in the ReassignTarget setter.
            ReassignOrphanCommand?.RaiseCanExecuteChanged();
        }
    }
}
