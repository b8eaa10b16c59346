using System;

namespace GalvoFen.Models
{
    /// <summary>
    /// Ánh xạ mã V → alias tài nguyên.
    /// </summary>
    public class VCodeAliasMap
    {
        public string VCode { get; set; } = "";
        public string AliasId { get; set; } = "";
        /// <summary>
        /// Optional unit the V code's quantities are expressed in.
        /// </summary>
        public string CanonicalUnit { get; set; }
        public string SourceDocument { get; set; }
        public DateTime UpdatedAt { get; set; } = DateTime.Now;
    }
}
