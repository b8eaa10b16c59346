/*
 * Defines the row and item view models for a window that maps Qto field names to model parameters,
 * one mapping per selected category table. QtoMapCategoryItem is one table in the picker, with its
 * element count, a badge for user-assigned names and a tooltip. QtoMapFieldRow is one Qto field;
 * Apply turns sampled hit counts into a coverage level, a percentage and source text.
 * QtoMapChainItem is one name in the selected field's candidate chain, and QtoMapParamItem is one
 * model parameter with its sample coverage. Each class formats counts with vi-VN grouping, and
 * both rows and chain items use the level strings "Full", "Partial" and "None".
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Data.Sqlite;
using GalvoFen.ViewModels;

namespace GalvoFen.Schedules
{
    /// <summary>
    /// Cửa sổ ánh xạ tên thông số theo BẢNG ĐANG CHỌN trong ô "Qto category".
    ///
    /// Khác cách dùng cũ của QtoFieldMapWin (chỉ sửa bảng unrestricted Category '*'):
    /// cột từ Step 1 được ánh xạ riêng cho TỪNG bảng — mở cửa sổ ở bảng sàn thì sửa
    /// ánh xạ của bảng sàn, đổi bảng trên ribbon rồi mở lại thì sửa tiếp ánh xạ của
    /// bảng đó. Bảng '*' dùng ánh xạ chung cho mọi loại cấu kiện.
    /// </summary>
    public class QtoMapCategoryItem : BaseViewModel
    {
        private static readonly System.Globalization.CultureInfo Vi = System.Globalization.CultureInfo.GetCultureInfo("vi-VN");
        public string Category { get; init; } = "";
        public string Key { get; init; } = "";
        public string DisplayName { get; init; } = "";
        public string FriendlyName { get; init; } = "";
        public bool IsAll => Key == "*";
        /// <summary>
        /// A positive count is grouped (1234 shows as "1.234"); a table in the model with no
        /// elements shows "0"; a table not in the model shows nothing.
        /// </summary>
        public string CountText => ElementCount > 0 ? ElementCount.ToString("N0", Vi) : (InModel ? "0" : "");

        /// <summary>True khi bảng chỉ dùng ở một ít loại cấu kiện hoặc không bảng nào
        /// bắt buộc dùng — ánh xạ riêng cho bảng này gần như không nhìn thấy được.</summary>
        public bool IsRarelyUsed { get; init; }

        public int ElementCount { get; init; }
        public bool InModel { get; init; }
        private int _userNameCount;
        public int UserNameCount
        {
            get => _userNameCount;
            // UserBadge is computed from the backing field, so its change is raised only when the
            // count actually changes.
            set { if (SetProperty(ref _userNameCount, value)) OnPropertyChanged(nameof(UserBadge)); }
        }
        public string UserBadge => _userNameCount > 0 ? $"đã gán {_userNameCount}" : "";
        /// <summary>
        /// The tooltip has three cases, checked in order: the '*' table, a table absent from the
        /// model, then a category with an optional friendly name and its element count.
        /// </summary>
        public string ToolTipText =>
            IsAll ? "Tên gán ở đây được thử cho MỌI Category, sau tên riêng của từng Category."
                  : !InModel ? Category + ": không có trong mô hình đang mở"
                  : $"{Category}{(FriendlyName.Length > 0 ? " (" + FriendlyName + ")" : "")}: {CountText} cấu kiện";
    }

    public class QtoMapFieldRow : BaseViewModel
    {
        public QtoMapFieldRow(string field, string description)
        {
            Field = field;
            Description = description;
        }

        public string Field { get; }
        public string Description { get; }
        internal int Sample { get; private set; }
        /// <summary>
        /// Uses an ordinal comparer and is replaced as a whole on each Apply rather than merged.
        /// </summary>
        internal Dictionary<string, int> CandidateHits { get; private set; } = new(StringComparer.Ordinal);

        private string _userNamesText = "";
        public string UserNamesText { get => _userNamesText; private set => SetProperty(ref _userNamesText, value); }

        private string _sourcesText = "";
        public string SourcesText { get => _sourcesText; private set => SetProperty(ref _sourcesText, value); }

        private string _coverageText = "";
        public string CoverageText { get => _coverageText; private set => SetProperty(ref _coverageText, value); }

        private string _coverageToolTip = "";
        public string CoverageToolTip { get => _coverageToolTip; private set => SetProperty(ref _coverageToolTip, value); }

        private string _level = "";
        public string Level { get => _level; private set => SetProperty(ref _level, value); }
        // "Full" | "Partial" | "None" | "NoData" | "NotUsed" (bảng mặc định cố ý để trống)

        private static readonly System.Globalization.CultureInfo Vi = System.Globalization.CultureInfo.GetCultureInfo("vi-VN");

        /// <summary>
        /// The arguments are the elements sampled, the sampled elements that got a value, the total
        /// element count, whether the default table leaves this field empty on purpose, the winning
        /// names with their counts, per-candidate hits and the user's names. The empty-sample check
        /// runs before the notUsed check, so NoData takes priority.
        /// </summary>
        internal void Apply(int sample, int hits, int total, bool notUsed,
            Dictionary<string, int> winners, Dictionary<string, int> candidateHits, string userNames)
        {
            Sample = sample;
            CandidateHits = candidateHits;
            UserNamesText = userNames;

            // Only Qto_Level counts unmatched sampled elements as covered, because the level comes
            // from the model tree. With sample 200 and hits 150, pathHits is 50, covered is 200
            // and the level is Full.
            int pathHits = Field == "Qto_Level" ? sample - hits : 0;
            // Shows the three winners with the most hits, and adds "..." when there are more than
            // three.
            var list = winners.OrderByDescending(kv => kv.Value).Take(3)
                .Select(kv => kv.Key + " (" + kv.Value.ToString("N0", Vi) + ")")
                .ToList();
            if (winners.Count > 3) list.Add("...");
            if (pathHits > 0) list.Add("cây mô hình (" + pathHits.ToString("N0", Vi) + ")");

            if (sample == 0)
            {
                Level = "NoData";
                CoverageText = "-";
                SourcesText = notUsed ? "Không dùng (mặc định để trống)" : "";
                CoverageToolTip = "Không có cấu kiện nào trong mô hình đang mở.";
                return;
            }

            if (notUsed)
            {
                Level = "NotUsed";
                CoverageText = "-";
                SourcesText = "Không dùng (mặc định để trống)";
                CoverageToolTip = "Bảng mặc định cố ý để trống biến này cho loại cấu kiện này. " +
                    "Gán tên nếu mô hình có thông số tương ứng.";
                return;
            }

            int covered = hits + pathHits;
            Level = covered >= sample ? "Full" : (covered == 0 ? "None" : "Partial");
            // The percentage is floored, and it is forced to 100 once covered reaches the sample.
            // With covered 1 and sample 500, 0.2 floors to 0, so the text becomes "<1%" instead of
            // "0%".
            int percent = covered >= sample ? 100 : (int)Math.Floor(covered * 100.0 / sample);
            CoverageText = covered > 0 && percent == 0 ? "<1%" : percent + "%";
            // When no source is found, Qto_Unit gets its own message saying the unit stays empty.
            SourcesText = list.Count > 0 ? string.Join(" · ", list) :
                (Field == "Qto_Unit" ? "Mô hình chưa có thông số đơn vị (để trống)" : "Không tìm thấy");
            string tip = "Lấy được giá trị ở " + covered.ToString("N0", Vi) + "/" +
                sample.ToString("N0", Vi) + " cấu kiện";
            // The total is mentioned only when the coverage came from a sample smaller than the
            // whole model.
            if (total > sample) tip += " mẫu (tổng " + total.ToString("N0", Vi) + " cấu kiện)";
            if (pathHits > 0) tip += ".\n" + pathHits.ToString("N0", Vi) +
                " cấu kiện không có thông số tầng, lấy tầng theo cây mô hình.";
            CoverageToolTip = tip;
        }
    }

    /// <summary>Một tên trong chuỗi ứng viên của Field đang chọn.</summary>
    public class QtoMapChainItem
    {
        public int Order { get; init; }
        public string Name { get; init; } = "";
        public string OriginText { get; init; } = "";
        public QtoCandidateOrigin Origin { get; init; }
        public bool IsEditable { get; init; }
        public bool IsNote { get; init; }        // dòng ghi chú (chuỗi trống/rỗng)
        public int Hits { get; init; }            // -1 = không đếm được
        public int Sample { get; init; }

        private static readonly System.Globalization.CultureInfo Vi = System.Globalization.CultureInfo.GetCultureInfo("vi-VN");

        public static QtoMapChainItem Note(string text) => new() { Name = text, IsNote = true };

        public string OrderText => IsNote ? "" : Order + ".";
        /// <summary>
        /// A negative Hits means the name was not counted and shows as "..."; a zero Sample hides
        /// the text.
        /// </summary>
        public string HitsText => IsNote || Sample == 0
            ? ""
            : (Hits < 0 ? "..." : Hits.ToString("N0", Vi) + "/" + Sample.ToString("N0", Vi));
        /// <summary>
        /// Uses the same thresholds as QtoMapFieldRow: hits at or above the sample give Full, zero
        /// gives None, anything else gives Partial. Counts that were not made give no level.
        /// </summary>
        public string Level => IsNote || Sample == 0 || Hits < 0
            ? ""
            : (Hits >= Sample ? "Full" : (Hits == 0 ? "None" : "Partial"));

        public string ToolTipText
        {
            get
            {
                if (IsNote) return Name; // chuỗi trống/rỗng đã nói rõ trên dòng
                // Editable names are the user's own and can be reordered or removed; any other
                // name is read-only and shows its origin in lower case.
                return IsEditable
                    ? Name + ": tên bạn gán. Chọn rồi dùng nút mũi tên để đổi thứ tự, " +
                      "nút xoá (hoặc phím Delete) để bỏ."
                    : Name + ": " + OriginText.ToLowerInvariant() +
                      " (chỉ xem). Muốn ưu tiên tên này, gán nó vào danh sách của bạn.";
            }
        }
    }

    public class QtoMapParamItem : BaseViewModel
    {
        private static readonly System.Globalization.CultureInfo Vi = System.Globalization.CultureInfo.GetCultureInfo("vi-VN");
        public QtoMapParamItem(string pset, string name, string sampleValue, int count, int sample)
        {
            Pset = pset;
            Name = name;
            SampleValue = sampleValue;
            Count = count;
            Sample = sample;
            // " (Type)" là hậu tố của panel Types: spec Psets.*.json lưu tên Pset thật.
            PsetForSpec = pset.EndsWith(" (Type)", StringComparison.OrdinalIgnoreCase)
                ? pset[..^" (Type)".Length] : pset;
            // Built from the Pset name with the " (Type)" suffix removed, so "A (Type)" with the
            // name "W" gives "A.W".
            QualifiedName = PsetForSpec + "." + name;
            // The search key keeps the displayed Pset, including any " (Type)" suffix, together
            // with the name and the sample value.
            SearchKey = QtoFieldMapVM.Fold(name + " " + pset + " " + sampleValue);
        }

        public string Pset { get; }
        public string Name { get; }
        public string SampleValue { get; }
        public int Count { get; }
        public int Sample { get; }
        public string PsetForSpec { get; }
        public string QualifiedName { get; }
        internal string SearchKey { get; }

        /// <summary>
        /// Floors the share of sampled elements that have the parameter. Count 120 of 400 shows
        /// "30%", count 3 of 400 floors to 0 and shows "&lt;1%", and an empty sample shows nothing.
        /// </summary>
        public string CountText => Sample > 0
            ? (Count >= Sample ? "100%" : ((int)Math.Floor(Count * 100.0 / Sample) is int p && p != 0 ? p + "%" : "<1%"))
            : "";
        public string CountToolTip => "Có ở " + Count.ToString("N0", Vi) + "/" + Sample.ToString("N0", Vi) +
            " cấu kiện mẫu";
        public string ToolTipText => $"{Pset} > {Name}\nGiá trị mẫu: {SampleValue}\n{CountToolTip}\n" +
            $"Nhấp đúp để gán vào biến đang chọn.";

        private bool _isInChain;
        public bool IsInChain
        {
            get => _isInChain;
            // Raises InChainMark only when the flag actually changes, because the check mark is
            // derived from it.
            set { if (SetProperty(ref _isInChain, value)) OnPropertyChanged(nameof(InChainMark)); }
        }
        public string InChainMark => _isInChain ? "✓" : "";
    }
}
