using System;

namespace GalvoFen.Models
{
    /// <summary>
    /// Ánh xạ tên/đơn vị tài nguyên đã chuẩn hóa → mã tài nguyên.
    /// `ResourceId` rỗng = alias "bỏ qua".
    /// `SampleName` = tên mẫu của dòng gốc.
    /// </summary>
    public class ResourceAlias
    {
        public long Id { get; set; }
        public ResourceType Type { get; set; }
        /// <summary>
        /// Lookups match on Type, NameNorm and UnitNorm together, so the same name in two units
        /// needs two aliases.
        /// </summary>
        public string NameNorm { get; set; } = "";     // tên đã chuẩn hóa
        public string UnitNorm { get; set; } = "";     // đơn vị đã chuẩn hóa
        /// <summary>
        /// Empty maps the row to nothing on purpose, distinct from having no alias at all.
        /// </summary>
        public string ResourceId { get; set; } = "";   // rỗng = "bỏ qua"
        public string SampleName { get; set; } = "";
        public string MappedBy { get; set; } = "";
        public DateTime MappedAtUtc { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// Shows "(bỏ qua)" for skip aliases so they are distinguishable in lists.
        /// </summary>
        public override string ToString() =>
            $"{SampleName} [{UnitNorm}] → {(string.IsNullOrEmpty(ResourceId) ? "(bỏ qua)" : ResourceId)}";
    }
}
