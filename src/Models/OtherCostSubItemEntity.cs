/*
 * Maps one child row of a separately estimated other cost to the OtherCostSubItems table, keyed by
 * Id and linked to its parent through OtherCostItemId.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace GalvoFen.Models
{
    /// <summary>
    /// Entity for child items of Other Costs (sub-estimate rows).
    /// </summary>
    [Table("OtherCostSubItems")]
    public class OtherCostSubItemEntity
    {
        [Key]
        public long Id { get; set; }
        public long OtherCostItemId { get; set; }
        public string WorkName { get; set; } = "";
        public string Unit { get; set; } = "";
        public double Quantity { get; set; }
        public double UnitPrice { get; set; }
        public string Notes { get; set; } = "";
        /// <summary>
        /// Orders the rows within one parent.
        /// </summary>
        public int SortOrder { get; set; }
    }
}
