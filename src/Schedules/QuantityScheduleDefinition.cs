/*
 * Defines the data that describes a quantity schedule: its category filter, columns and display
 * order, per-column formatting, formula and combined fields, custom parameters and their values,
 * grouping and sorting, and material norm mappings. The classes are property bags with defaults,
 * so a newly constructed definition is usable with empty lists and dictionaries. Computed
 * properties carry JsonIgnore so only stored choices are serialized, and the nullable Itemize and
 * GrandTotals resolve to effective values through a chain of fallbacks.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace GalvoFen.Schedules
{
    /// <summary>
    /// Formatting for one column; a fresh instance means left alignment, width 120 and no styling,
    /// unit, color or custom label.
    /// </summary>
    public class ColumnFormat
    {
        public bool   Bold        { get; set; }
        public bool   Italic      { get; set; }
        public bool   Underline   { get; set; }
        public string Alignment   { get; set; } = "Left";
        public string NumberFormat{ get; set; } = "";
        public string Unit        { get; set; } = "";
        public string ForeColor   { get; set; } = ""; // hex color e.g. #FF2060A0
        public int    Width       { get; set; } = 120;
        public string DisplayName { get; set; } = ""; // custom label shown in header
    }

    public class CustomParameter
    {
        public string Name            { get; set; } = "";
        public CustomParameterType Type { get; set; }
        public string DefaultValue    { get; set; } = "";
        public string Description     { get; set; } = "";
        /// <summary>
        /// QuantityField has no default and stays null unless set; Multiplier starts at 1.0.
        /// </summary>
        public string QuantityField   { get; set; }
        public double Multiplier      { get; set; } = 1.0;
    }

    public class FormulaField
    {
        public string Name       { get; set; } = "";
        public string Expression { get; set; } = "";
    }

    public class ComSegment
    {
        public string Type   { get; set; } = "Field"; // "Field" | "Text" | "Parameter"
        public string Value  { get; set; } = "";
        public string Before { get; set; } = "";
        public string After  { get; set; } = "";
    }

    /// <summary>
    /// A column assembled from an ordered list of segments, with an overall prefix and suffix.
    /// </summary>
    public class ComField
    {
        public string Name     { get; set; } = "";
        public string Prefix   { get; set; } = "";
        public string Suffix   { get; set; } = "";
        public List<ComSegment> Segments { get; set; } = new();
    }

    public class QuantityScheduleDefinition
    {
        /// <summary>
        /// Each new instance gets a fresh GUID string; this Id feeds the catalog default in
        /// ItemizeEff and keys the row ScheduleOptsStore keeps for the schedule.
        /// </summary>
        public string Id              { get; set; } = System.Guid.NewGuid().ToString();
        public string Name            { get; set; } = "New Schedule";
        public string Category        { get; set; } = "";  // "" = all, "A,B,C" = multi
        public List<string> Columns   { get; set; } = new();

        // Per-column format: key = column Name (including "Formula:X" prefix)
        public Dictionary<string, ColumnFormat> ColumnFormats { get; set; } = new();

        // Filter
        public string FilterText      { get; set; } = "";

        // Meta
        public string CreateAt        { get; set; } = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm");

        // Itemize null nghĩa là chưa chọn rõ — dùng mặc định của catalog
        public bool? Itemize          { get; set; }
        /// <summary>
        /// An explicit true or false in Itemize wins; otherwise the catalog default for this Id is
        /// used.
        /// </summary>
        [JsonIgnore]
        public bool ItemizeEff => Itemize ?? BeltarixScheduleCatalog.ItemizeDefault(Id);
        // GrandTotals null nghĩa là theo ItemizeEff
        public bool? GrandTotals      { get; set; }
        /// <summary>
        /// With GrandTotals unset it follows ItemizeEff, so when both are unset grand totals match
        /// the catalog's itemize default.
        /// </summary>
        [JsonIgnore]
        public bool GrandTotalsEff => GrandTotals ?? ItemizeEff;

        /// <summary>
        /// These three, together with Itemize and GrandTotals, are what ScheduleOptsStore saves and
        /// restores per Id; TplRev is stored only when positive.
        /// </summary>
        public string PhaseId         { get; set; }
        public string PhaseFilterId   { get; set; }
        public int? TplRev { get; set; }

        /// <summary>
        /// The category string is interpreted by QtoCommonFields for the multi-category check,
        /// display text and tooltip.
        /// </summary>
        [JsonIgnore]
        public bool IsMultiCategory => QtoCommonFields.IsMultiCategory(Category);
        [JsonIgnore]
        public string CategoryDisplay => QtoCommonFields.GetDisplayCategory(Category);
        [JsonIgnore]
        public string CategoryTooltip => QtoCommonFields.GetCategoryTooltip(Category);

        /// <summary>
        /// Get-or-create: a missing column name gets a default ColumnFormat that is added to
        /// ColumnFormats, so even a read leaves an entry behind and later edits to the returned
        /// object are kept.
        /// </summary>
        public ColumnFormat GetFormat(string colName)
        {
            if (!ColumnFormats.TryGetValue(colName, out var fmt))
            {
                fmt = new ColumnFormat();
                ColumnFormats[colName] = fmt;
            }
            return fmt;
        }

        public List<FormulaField> FormulaFields { get; set; } = new();
        public List<ComField> CombineFields { get; set; } = new();
        public List<CustomParameter>                 CustomParameters { get; set; } = new();
        // Full display order including formula fields
        public List<string>                          ColumnOrder      { get; set; } = new();
        public Dictionary<string, Dictionary<string, string>> CustomParamValues { get; set; } = new();

        // Grouping / sorting / totals
        public string GroupByField         { get; set; } = "";
        public string SortByField         { get; set; } = "";
        public List<string> SumByFields   { get; set; } = new();

        // Gán Vật liệu — bảng các định mức mặc định
        public List<NormMapping> DefaultRecipes { get; set; } = new();

        // Gán Vật liệu cho từng nhóm — Key = tên category
        public Dictionary<string, List<NormMapping>> RecipeGroups { get; set; } = new();
    }
}
