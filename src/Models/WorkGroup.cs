using System.Runtime.CompilerServices;
using System.Text.Json;

namespace GalvoFen.Models
{
    /// <summary>
    /// Nhóm công tác (Cấp 3): Đào, Đắp, Bê tông, Cốt thép, Ốp tường, Trát tường...
    /// </summary>
    public sealed class WorkGroup
    {
        /// <summary>
        /// Immutable; ToString returns Name so that combo boxes show it without a template.
        /// </summary>
        public string Code { get; }
        public string Name { get; }
        public string Icon { get; }

        public WorkGroup(string code, string name, string icon)
        {
            Code = code;
            Name = name;
            Icon = icon;
        }

        public override string ToString() => Name;
    }

    /// <summary>
    /// Kiểu con (Cấp 4): Đất nền, Cát vàng, Đất cấp 1, Gạch xây...
    /// </summary>
    public sealed class WorkSubType
    {
        /// <summary>
        /// GroupCode links the subtype to a WorkGroup.Code; the constructor does not check that the
        /// link exists.
        /// </summary>
        public string GroupCode { get; }
        public string Code { get; }
        public string Name { get; }

        public WorkSubType(string groupCode, string code, string name)
        {
            GroupCode = groupCode;
            Code = code;
            Name = name;
        }

        public override string ToString() => Name;
    }

    /// <summary>
    /// Cấp độ (Cấp 5): cấp đất, nhám, loại đất nền, mức thu hồi...
    /// </summary>
    public sealed class WorkLevel
    {
        /// <summary>
        /// Plain code and name pair with no link to a group or subtype.
        /// </summary>
        public string Code { get; }
        public string Name { get; }

        public WorkLevel(string code, string name)
        {
            Code = code;
            Name = name;
        }

        public override string ToString() => Name;
    }
}
