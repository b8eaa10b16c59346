using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace GalvoFen.Schedules
{
    /// <summary>Một chiều Nhóm & Tổng cộng hoặc Sắp xếp (phần 3.28 - giống BIM 360 DM).</summary>
    public class ScheduleSortLevel
    {
        public string Field { get; set; } = "";
        public bool Descending { get; set; }

        public ScheduleSortLevel() { }
        public ScheduleSortLevel(string field, bool descending = false)
        {
            // Null becomes empty, so an empty field always means no level.
            Field = field ?? "";
            Descending = descending;
        }

        public ScheduleSortLevel Clone() => new ScheduleSortLevel(Field, Descending);
    }

    /// <summary>Một điều kiện lọc: trường + toán tử + giá trị (phần 3.28).</summary>
    public class ScheduleFilterRule
    {
        public string Field { get; set; } = "";
        public ScheduleFilterOperator Operator { get; set; }
        public string Value { get; set; } = "";

        /// <summary>Điều kiện vô nghĩa (chưa chọn trường, thiếu giá trị) thì bỏ qua.</summary>
        [JsonIgnore]
        public bool IsValid =>
            !string.IsNullOrWhiteSpace(Field)
            && (Operator is ScheduleFilterOperator.HasValue or ScheduleFilterOperator.HasNoValue
                || !string.IsNullOrWhiteSpace(Value));

        public ScheduleFilterRule Clone() => new ScheduleFilterRule { Field = Field, Operator = Operator, Value = Value };
    }

    /// <summary>Bộ lọc (hiển thị) của một bảng kê: ô lọc nhanh + tối đa 6 điều kiện (3.28).</summary>
    public class ScheduleFilterSettings
    {
        public string QuickText { get; set; } = "";
        /// <summary>
        /// The rules all apply at once, joined by one mode; there is no per-rule And or Or.
        /// </summary>
        public bool MatchAny { get; set; }     // false = Và / true = Hoặc
        public List<ScheduleFilterRule> Rules { get; set; } = new List<ScheduleFilterRule>();

        [JsonIgnore]
        public List<ScheduleFilterRule> ValidRules => Rules.FindAll(r => r.IsValid);

        [JsonIgnore]
        public bool HasRules => ValidRules.Count > 0;

        public ScheduleFilterSettings Clone() => new ScheduleFilterSettings
        {
            QuickText = QuickText,
            MatchAny = MatchAny,
            Rules = Rules.ConvertAll(r => r.Clone())
        };
    }

    /// <summary>Mục chọn trường cho Nhóm/Sắp xếp/Bộ lọc (lấy từ nguồn trường của bảng kê).</summary>
    public sealed class ScheduleFieldOption
    {
        public string Key { get; set; } = "";
        public string Display { get; set; } = "";
        public override string ToString() => Display;
    }

    /// <summary>Mục toán tử trong cửa sổ Bộ lọc.</summary>
    public sealed class ScheduleFilterOperatorOption
    {
        public string Display { get; set; } = "";
        public ScheduleFilterOperator Operator { get; set; }
        public override string ToString() => Display;
    }
}
