/*
 * Two one-way WPF multi-value converters for grid cells. The first turns a norm code into tooltip
 * text by resolving it against the norm library held by EstimateContext. The second chooses which
 * recipe list applies to a quantity row, preferring the row's own group list and otherwise the
 * schedule's DefaultRecipes. It then packs display text, badge, brush and tooltip into a
 * RecipeSummaryResult for the cell template. Both converters throw from ConvertBack.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using GalvoFen.Models;
using GalvoFen.Schedules;
using GalvoFen.Services;

namespace GalvoFen
{
    public class NormCodeToTooltipConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (values == null || values.Length == 0) return null;
            var raw = values[0]?.ToString();
            // A blank value or "-" means no code has been chosen yet, so a hint is returned
            // instead of running a lookup.
            if (string.IsNullOrWhiteSpace(raw) || raw == "-") return "Double-click để chọn mã hiệu";

            // Any failure while resolving is swallowed, and the raw code is shown, so a broken
            // library never throws into the binding.
            try
            {
                var nlSvc = EstimateContext.Instance?.NormLibrary;
                if (nlSvc != null)
                {
                    var item = nlSvc.Resolve(raw);
                    if (item != null)
                    {
                        // The unit is added in brackets only when present: code "X", name "N",
                        // unit "m" gives "X - N [m]"; with no unit it gives "X - N".
                        var loai = string.IsNullOrWhiteSpace(item.Unit) ? "" : $" [{item.Unit}]";
                        return $"{item.Code} - {item.Name}{loai}";
                    }
                }
            }
            catch { }
            // Reached when the library is unavailable, the code does not resolve, or the lookup
            // failed.
            return raw;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
    
    /// <summary>
    /// Result returned by RecipeSummaryConverter — drives display string, badge styling, and tooltip.
    /// </summary>
    public class RecipeSummaryResult
    {
        public string DisplayText { get; set; } = "";
        public string Tooltip { get; set; } = "";
        public System.Windows.Media.Brush Foreground { get; set; } = System.Windows.Media.Brushes.Gray;
        public bool HasRecipes { get; set; }
        public string Indicator { get; set; } = ""; // 🔵 Custom | 🟢 Fall back | ⚠️ No recipes
        public string SourceLabel { get; set; } = ""; // "Custom" / "Default" / "(none)"
        public string GroupKey { get; set; } = "";
    }
    
    /// <summary>
    /// Multi-binding converter for "Định mứcVật tư" column.
    /// Inputs: values[0] = the QuantityRow (Row), values[1] = the active schedule definition.
    /// 
    /// Logic:
    ///   Find the row's recipe group key (ScheduleViewSettings.GetGroupKey).
    ///   Look up RecipeGroups[key] in the schedule definition's dictionary.
    ///     - Group has recipes → return (display + 🔵 badge)
    ///     - Group missing/empty → fall back to DefaultRecipes (🟢 badge)
    ///     - Both empty → return placeholder (⚠️ badge, click to set up)
    /// </summary>
    public class RecipeSummaryConverter : IMultiValueConverter
    {
        /// <summary>
        /// The three brushes are shared by every cell and frozen in the static constructor so they
        /// cannot be modified and can be used across elements.
        /// </summary>
        private static readonly System.Windows.Media.Brush BrushCustom;
        private static readonly System.Windows.Media.Brush BrushDefault;
        private static readonly System.Windows.Media.Brush BrushEmpty;

        static RecipeSummaryConverter()
        {
            BrushCustom  = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(79, 193, 255));   // sky blue
            BrushDefault = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(78, 201, 176));   // teal
            BrushEmpty   = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(206, 144, 64));   // amber
            BrushCustom.Freeze(); BrushDefault.Freeze(); BrushEmpty.Freeze();
        }

        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            var result = new RecipeSummaryResult();
            // Missing inputs produce the placeholder result rather than an exception. The label
            // passed in is stored as GroupKey and appears in the tooltip as the group name.
            if (values == null || values.Length < 2) return BuildEmpty(result, "(thiếu data)");

            var row = values[0] as Schedules.QuantityRow;
            var def = values[1] as Schedules.QuantityScheduleDefinition;
            if (row == null || def == null) return BuildEmpty(result, "(thiếu context)");

            string groupKey = Schedules.ScheduleViewSettings.GetGroupKey(def, row);
            List<Schedules.NormMapping> recipes = null;
            bool isCustom = false;

            // The group list wins only when the key is non-empty, present, and has at least one
            // entry. An empty group list falls through to the defaults rather than hiding them.
            if (!string.IsNullOrEmpty(groupKey) && def.RecipeGroups.TryGetValue(groupKey, out var custom) && custom != null && custom.Count > 0)
            {
                recipes = custom;
                isCustom = true;
            }
            else if (def.DefaultRecipes != null && def.DefaultRecipes.Count > 0)
            {
                recipes = def.DefaultRecipes;
                isCustom = false;
            }

            if (recipes == null || recipes.Count == 0)
                return BuildEmpty(result, groupKey);

            // Recipes with a blank NormCode are ignored. If every recipe is blank, the cell is
            // treated the same as having none.
            var mappedCodes = recipes.Where(r => !string.IsNullOrWhiteSpace(r.NormCode)).Select(r => r.NormCode).ToList();
            if (mappedCodes.Count == 0)
                return BuildEmpty(result, groupKey);

            string primary = mappedCodes[0];
            int extra = mappedCodes.Count - 1;
            // For example, codes [A, B, C] show as "A +2", and a single code A shows as just "A".
            result.DisplayText = extra > 0 ? $"{primary} +{extra}" : primary;
            result.Indicator = isCustom ? "🔵" : "🟢";
            result.SourceLabel = isCustom ? "Custom" : "Default";
            result.GroupKey = groupKey;
            result.Foreground = isCustom ? BrushCustom : BrushDefault;
            result.HasRecipes = true;
            // The count passed is the number of non-blank codes, so it matches the numbered lines
            // BuildTooltip writes.
            result.Tooltip = BuildTooltip(recipes, isCustom, groupKey, mappedCodes.Count);
            return result;
        }

        /// <summary>
        /// Fills and returns the same instance it is given, marking it as having no recipes with
        /// the amber brush.
        /// </summary>
        private static RecipeSummaryResult BuildEmpty(RecipeSummaryResult r, string groupKey)
        {
            r.DisplayText = "Chưa có định mức";
            r.Indicator = "⚠️";
            r.SourceLabel = "(none)";
            r.GroupKey = groupKey;
            r.Foreground = BrushEmpty;
            r.HasRecipes = false;
            // The tooltip names the group only when a key exists, and otherwise gives the generic
            // setup hint.
            r.Tooltip = string.IsNullOrEmpty(groupKey)
                ? "Chưa setup recipes nào.\nClick để mở Recipes Manager."
                : $"Group \"{groupKey}\" chưa có recipes (kể cả Default).\nClick để mở Recipes Manager.";
            return r;
        }

        /// <summary>
        /// Writes source, group and count header lines, then one numbered pair of lines per recipe.
        /// Blank codes are skipped without advancing the number, so numbering stays continuous.
        /// </summary>
        private static string BuildTooltip(List<Schedules.NormMapping> recipes, bool isCustom, string groupKey, int totalCodes)
        {
            var sb = new System.Text.StringBuilder();
            string src = isCustom ? "Custom group" : "Default (chung)";
            string grp = string.IsNullOrEmpty(groupKey) ? "(no group / default applies)" : groupKey;
            sb.AppendLine($"Nguồn: {src}");
            sb.AppendLine($"Group: {grp}");
            sb.AppendLine($"Số recipes: {totalCodes}");
            sb.AppendLine();
            int idx = 1;
            foreach (var r in recipes)
            {
                if (string.IsNullOrWhiteSpace(r.NormCode)) continue;
                var taskName = string.IsNullOrWhiteSpace(r.TaskName) ? "(no task name)" : r.TaskName;
                sb.AppendLine($"{idx}. {r.NormCode} - {taskName}");
                // The multiplier is shown with two decimals, for example 1.5 becomes "×1.50".
                sb.AppendLine($"   Source: {r.QuantitySource}  ×{r.Multiplier:F2}");
                idx++;
            }
            sb.AppendLine();
            sb.Append("💡 Click để mở Recipes Manager cho group này.");
            return sb.ToString();
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
    
}
