using System;

namespace GalvoFen.Models
{
    /// <summary>
    /// Entity dùng cho SQLite với định dạng mã nguồn lực rút gọn
    /// ID: [Loại][5 số] VD: V00001, N00012, M00004
    /// </summary>
    public class ResourceMasterEntity
    {
        public string Id { get; set; } = "";
        /// <summary>
        /// Type is stored as text, and alternate names as a JSON array string whose default "[]" is
        /// an empty list, not null.
        /// </summary>
        public string Type { get; set; } = "";
        public string Name { get; set; } = "";
        public string Unit { get; set; } = "";
        public string Category { get; set; } = "";
        public string SubCategory { get; set; } = "";
        public string Specification { get; set; } = "";
        public string Manufacturer { get; set; } = "";
        public string Origin { get; set; } = "";
        public string AlternateNamesJson { get; set; } = "[]";
        public string LaborGrade { get; set; } = "";
        public string MachinePower { get; set; } = "";
        public string SourceDocument { get; set; } = "";
        public bool IsActive { get; set; } = true;
        public string Notes { get; set; } = "";
        /// <summary>
        /// Unlike ResourceMaster, the timestamps have no default here and start as
        /// DateTime.MinValue.
        /// </summary>
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
    }
}
