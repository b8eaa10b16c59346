using System.Collections.Generic;
using System.Collections.ObjectModel;
using GalvoFen.ViewModels;

namespace GalvoFen.Schedules
{
    /// <summary>
    /// Wrapper VM cho 1 group của Recipe tab (DEFAULT hoặc group cụ thể).
    /// Contain list <see cref="NormMappingVM"/> editable.
    /// </summary>
    public class RecipeGroupVM : BaseViewModel
    {
        /// <summary>
        /// Empty for DEFAULT; otherwise it is the key that group rows match on.
        /// </summary>
        public string GroupKey { get; }
        public bool IsDefault { get; }
        public ObservableCollection<NormMappingVM> Recipes { get; } = new ObservableCollection<NormMappingVM>();

        /// <summary>
        /// Số row thực tế trong schedule có GroupKey này — display helper để user
        /// biết group có nghĩa (vs group "rỗng" nếu filter cột Excel lệch).
        /// 0 = chưa áp dụng vào cấu kiện nào hoặc Name trong Excel không ăn khớp.
        /// </summary>
        public int RowCount { get; }

        /// <summary>
        /// Group có cấu kiện nhưng CHƯA có recipe riêng — dùng recipe DEFAULT.
        /// KHÔNG lưu trong JSON.
        /// </summary>
        public bool IsInherited => !IsDefault && Recipes.Count == 0 && RowCount > 0;

        /// <summary>
        /// Recipe "mồ côi" — GroupKey không còn khớp cấu kiện nào trong schedule.
        /// Không bao giờ áp dụng.
        /// </summary>
        public bool IsOrphan { get; }

        /// <summary>
        /// Nhóm RIÊNG: không phải DEFAULT và đã có ít nhất một recipe.
        /// </summary>
        public bool IsCustom => !IsDefault && Recipes.Count > 0;

        /// <summary>
        /// Tên hiển thị trong tree — icon prefix để phân biệt group đã claim vs
        /// group nguy cơ filter cột Excel không khớp.
        /// </summary>
        public string DisplayName
        {
            get
            {
                // Checked in order: DEFAULT, then orphan, then a normal group.
                if (IsDefault) return "✨ DEFAULT (apply all)";
                if (IsOrphan) return "⚠ (mất khớp) " + GroupKey;
                return "▶ " + GroupKey;
            }
        }

        public string SubText
        {
            get
            {
                if (IsDefault) return $"{Recipes.Count} recipe" + (Recipes.Count == 1 ? "" : "s");
                if (IsOrphan)
                    return Recipes.Count > 0
                        ? $"{Recipes.Count} recipe" + (Recipes.Count == 1 ? "" : "s") + " • không còn cấu kiện nào khớp"
                        : "Đã bỏ, sẽ xoá khi bấm OK";
                if (IsCustom) return $"{Recipes.Count} recipe" + (Recipes.Count == 1 ? "" : "s") + $" • {RowCount} elements";
                return $"⚠ Chưa có riêng • {RowCount} elements";
            }
        }

        /// <summary>
        /// Tạo group DEFAULT từ list recipe default ban đầu.
        /// </summary>
        public static RecipeGroupVM CreateDefault(IEnumerable<NormMapping> defaultRecipes)
        {
            // DEFAULT takes no row count; the count applies only to named groups.
            var vm = new RecipeGroupVM("", isDefault: true, rowCount: 0);
            if (defaultRecipes != null)
            {
                foreach (var r in defaultRecipes)
                    vm.Recipes.Add(new NormMappingVM(r));
            }
            // Wired after the initial adds, so loading does not raise change events for every
            // recipe.
            vm.WireRecipesChange();
            return vm;
        }

        /// <summary>
        /// Tạo group cụ thể cho Name+TypeName combo với số row thực tế đã đếm sẵn
        /// (0 = group "rỗng" do filter cột Excel lệch).
        /// </summary>
        public static RecipeGroupVM CreateGroup(string groupKey, int rowCount, IEnumerable<NormMapping> recipes)
        {
            var vm = new RecipeGroupVM(groupKey, isDefault: false, rowCount: rowCount);
            if (recipes != null)
            {
                foreach (var r in recipes)
                    vm.Recipes.Add(new NormMappingVM(r));
            }
            vm.WireRecipesChange();
            return vm;
        }

        /// <summary>
        /// Tạo group MỒ CÔI — GroupKey không còn khớp cấu kiện nào trong schedule.
        /// Giữ recipe đã lưu để user thấy (và bỏ được); không bao giờ áp dụng.
        /// </summary>
        public static RecipeGroupVM CreateOrphan(string groupKey, IEnumerable<NormMapping> recipes)
        {
            var vm = new RecipeGroupVM(groupKey, isDefault: false, rowCount: 0, isOrphan: true);
            if (recipes != null)
            {
                foreach (var r in recipes)
                    vm.Recipes.Add(new NormMappingVM(r));
            }
            vm.WireRecipesChange();
            return vm;
        }

        private RecipeGroupVM(string groupKey, bool isDefault, int rowCount, bool isOrphan = false)
        {
            GroupKey = groupKey;
            IsDefault = isDefault;
            RowCount = rowCount;
            IsOrphan = isOrphan;
        }

        private void WireRecipesChange()
        {
            // SubText, IsCustom and IsInherited depend on Recipes.Count and are recomputed on
            // every add or remove.
            Recipes.CollectionChanged += (_, __) =>
            {
                OnPropertyChanged(nameof(SubText));
                OnPropertyChanged(nameof(IsCustom));
                OnPropertyChanged(nameof(IsInherited));
            };
        }
    }
}
