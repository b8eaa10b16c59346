/*
 * Reads a regulation seed workbook into a SeedDocument and defines the report types that an import
 * fills in. Read requires a _Meta sheet with a RegulationCode; otherwise it throws. Every other
 * sheet whose name does not start with an underscore becomes one SeedCell. The sheet name gives
 * the fee code and basis according to the seed kind, row 3 gives the thresholds, and each later
 * row gives one work type's brackets, interpolation mode and source document. A sheet without an
 * InterpolationMode header is skipped with a warning and does not fail the file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using ClosedXML.Excel;

namespace GalvoFen.Services.Seeds
{
    /// <summary>Order is used for sorting the seed files.</summary>
    public enum SeedKind { Consulting, ProjectMgmt, OtherCost, Construction }

    /// <summary>Key/value rows of the _Meta sheet.</summary>
    public sealed class SeedMeta
    {
        public string RegulationCode { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public DateTime EffectiveDate { get; set; }
        public int SortOrder { get; set; }
        /// <summary>
        /// Stays true unless the _Meta sheet gives a value that parses as false.
        /// </summary>
        public bool IsActive { get; set; } = true;
        public string SourceUrl { get; set; } = "";
        public string Notes { get; set; } = "";
        public bool IsValid => !string.IsNullOrWhiteSpace(RegulationCode);
    }

    /// <summary>One matrix sheet: a fee (or basis) with its brackets per work type.</summary>
    public sealed class SeedCell
    {
        public string SheetName { get; set; } = "";
        public string FeeCode { get; set; } = "";
        public string BasisType { get; set; } = "";
        /// <summary>
        /// Keyed by the work-type text in column 1. A work type with no numeric rates still gets an
        /// empty list, and a repeated work type's brackets come from its last row.
        /// </summary>
        public Dictionary<string, List<(double Threshold, double Rate)>> BracketsByWorkType { get; } = new();
        /// <summary>
        /// These two maps hold only the work types whose mode or source cell is not blank.
        /// </summary>
        public Dictionary<string, string> InterpolationByWorkType { get; } = new();
        public Dictionary<string, string> SourceDocByWorkType { get; } = new();
    }

    public sealed class SeedDocument
    {
        public SeedKind Kind { get; set; }
        public SeedMeta Meta { get; set; } = new();
        public List<SeedCell> Cells { get; } = new();
        public List<string> Warnings { get; } = new();
    }

    public sealed class SeedFileReport
    {
        public string FileName { get; set; } = "";
        public SeedKind Kind { get; set; }
        public string RegulationCode { get; set; } = "";
        public bool Success { get; set; }
        public string Error { get; set; } = "";
        public int CellsImported { get; set; }
        public int CellsSkippedEmpty { get; set; }
        /// <summary>Work-type rows read from the matrix sheets.</summary>
        public int CellsExpanded => CellsImported + CellsSkippedEmpty;
        public List<string> Warnings { get; } = new();
    }

    public sealed class SeedImportReport
    {
        public List<SeedFileReport> Files { get; } = new();
        public List<string> GlobalWarnings { get; } = new();
        public int TotalFilesProcessed => Files.Count(f => f.Success);
        public int TotalFilesFailed => Files.Count(f => !f.Success);
        public int TotalCellsImported => Files.Sum(f => f.CellsImported);
        /// <summary>
        /// Successful files over all files, then the total of tables imported, grouped in thousands
        /// by the current culture.
        /// </summary>
        public string Summary => $"{TotalFilesProcessed}/{Files.Count} file, {TotalCellsImported:N0} bảng tỉ lệ";

        public override string ToString()
        {
            var sb = new StringBuilder(Summary).AppendLine();
            foreach (var f in Files)
            {
                // One line per file with a tick or cross, its counts and any error text, then its
                // warnings indented; global warnings come last.
                sb.AppendLine($"{(f.Success ? "✓" : "✗")} {f.FileName} [{f.Kind}] {f.RegulationCode}: {f.CellsImported} ô, {f.CellsSkippedEmpty} trống {f.Error}");
                foreach (var w in f.Warnings) sb.AppendLine("   ⚠ " + w);
            }
            foreach (var w in GlobalWarnings) sb.AppendLine("⚠ " + w);
            return sb.ToString();
        }
    }

    /// <summary>
    /// Reads a regulation seed workbook in the layout RegulationSeedExcelExporter writes: a _Meta
    /// sheet (Key | Value) and one matrix sheet per fee: row 2 headers, row 3 thresholds (VND),
    /// rows 4.. a work type, its rates, InterpolationMode and SourceDocument.
    /// </summary>
    public sealed class RegulationSeedExcelReader
    {
        public SeedDocument Read(string path, SeedKind kind)
        {
            var doc = new SeedDocument { Kind = kind };
            using var wb = new XLWorkbook(path);
            // A missing _Meta sheet or a blank RegulationCode throws FormatException, so the
            // caller never gets a partial document.
            if (!wb.TryGetWorksheet("_Meta", out var meta)) throw new FormatException("Thiếu sheet _Meta.");
            ReadMeta(meta, doc.Meta);
            if (!doc.Meta.IsValid) throw new FormatException("_Meta thiếu RegulationCode.");
            foreach (var ws in wb.Worksheets)
            {
                if (ws.Name.StartsWith("_")) continue;
                // A sheet that yields null only adds a warning to doc.Warnings.
                var cell = ReadMatrix(ws, kind, doc.Warnings);
                if (cell != null) doc.Cells.Add(cell);
            }
            return doc;
        }

        private static void ReadMeta(IXLWorksheet ws, SeedMeta m)
        {
            // Row 1 is the header, so reading starts at row 2, and an empty sheet reads nothing.
            // Unknown keys are ignored, and a repeated key keeps its last value.
            int last = ws.LastRowUsed()?.RowNumber() ?? 1;
            for (int r = 2; r <= last; r++)
            {
                string key = ws.Cell(r, 1).GetString().Trim(), val = ws.Cell(r, 2).GetString().Trim();
                switch (key)
                {
                    case "RegulationCode": m.RegulationCode = val; break;
                    case "DisplayName": m.DisplayName = val; break;
                    case "EffectiveDate":
                        // A cell typed as a date is taken first. Otherwise the text must be
                        // exactly yyyy-MM-dd, or EffectiveDate keeps its previous value.
                        if (ws.Cell(r, 2).TryGetValue<DateTime>(out var d)) m.EffectiveDate = d;
                        else if (DateTime.TryParseExact(val, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out d)) m.EffectiveDate = d;
                        break;
                    case "SortOrder": m.SortOrder = int.TryParse(val, out var s) ? s : 0; break;
                    // Only text that parses as false turns it off; blank or unparseable values
                    // give true.
                    case "IsActive": m.IsActive = !bool.TryParse(val, out var a) || a; break;
                    case "SourceUrl": m.SourceUrl = val; break;
                    case "Notes": m.Notes = val; break;
                }
            }
        }

        private static SeedCell? ReadMatrix(IXLWorksheet ws, SeedKind kind, List<string> warnings)
        {
            int lastCol = ws.LastColumnUsed()?.ColumnNumber() ?? 0;
            // Searches row 2 from column 3 to the last used column, e.g. lastCol 8 gives Range(3,
            // 6), which is columns 3 to 8. FirstOrDefault yields 0 when no header matches, and
            // that marks the sheet as unusable.
            int interpCol = Enumerable.Range(3, Math.Max(0, lastCol - 2))
                .FirstOrDefault(c => ws.Cell(2, c).GetString().Trim() == "InterpolationMode");
            if (interpCol == 0) { warnings.Add($"Sheet '{ws.Name}' không có cột InterpolationMode - bỏ qua."); return null; }
            var cell = new SeedCell { SheetName = ws.Name };
            (cell.FeeCode, cell.BasisType) = ParseSheetName(ws.Name, kind);
            var thresholds = new List<(int Col, double Value)>();
            // Thresholds are the row-3 cells between column 3 and the InterpolationMode column
            // that read as numbers. A non-numeric cell drops that column for every work type.
            for (int c = 3; c < interpCol; c++)
                if (ws.Cell(3, c).TryGetValue<double>(out var t)) thresholds.Add((c, t));
            int lastRow = ws.LastRowUsed()?.RowNumber() ?? 3;
            for (int r = 4; r <= lastRow; r++)
            {
                string wt = ws.Cell(r, 1).GetString().Trim();
                if (wt.Length == 0) continue;
                var brackets = new List<(double, double)>();
                foreach (var (col, th) in thresholds)
                    if (!ws.Cell(r, col).IsEmpty() && ws.Cell(r, col).TryGetValue<double>(out var rate)) brackets.Add((th, rate));
                cell.BracketsByWorkType[wt] = brackets;
                var interp = ws.Cell(r, interpCol).GetString().Trim();
                if (interp.Length > 0) cell.InterpolationByWorkType[wt] = interp;
                var src = ws.Cell(r, interpCol + 1).GetString().Trim();
                if (src.Length > 0) cell.SourceDocByWorkType[wt] = src;
            }
            return cell;
        }

        /// <summary>"TV01_G_XD" → ("TV.01", "G_XD"); "OC_BHCT" → ("OC.BHCT", ""); construction: the sheet is the basis.</summary>
        private static (string FeeCode, string Basis) ParseSheetName(string name, SeedKind kind)
        {
            switch (kind)
            {
                case SeedKind.Consulting:
                    // "TV01_G_XD" splits into letters "TV", digits "01" and tail "G_XD", giving
                    // ("TV.01", "G_XD"). A name that does not match becomes the fee code
                    // unchanged, with no basis.
                    var m = Regex.Match(name, @"^([A-Za-z]+)(\d+)(?:_(.+))?$");
                    return m.Success ? (m.Groups[1].Value + "." + m.Groups[2].Value, m.Groups[3].Value) : (name, "");
                case SeedKind.OtherCost:
                    // Only the last underscore becomes a dot, so "A_B_C" gives "A_B.C". A name
                    // without an underscore, or with one only at position 0, stays as it is.
                    int i = name.LastIndexOf('_');
                    return (i > 0 ? name[..i] + "." + name[(i + 1)..] : name, "");
                case SeedKind.Construction:
                    // Construction has no fee code. The basis is the sheet name in
                    // GeneralCostBasis's own spelling when it parses, ignoring case, or
                    // TotalDirect when it does not.
                    return ("", Enum.TryParse<GalvoFen.Models.GeneralCostBasis>(name, true, out var b) ? b.ToString() : "TotalDirect");
                // ProjectMgmt and any other kind get an empty fee code and basis.
                default:
                    return ("", "");
            }
        }
    }
}

namespace GalvoFen.Services.Seeds
{
    /// <summary>Finds or creates the catalogue resource of a seed line (code, name, unit, type, source document).</summary>
    public delegate GalvoFen.Models.ResourceMaster ResolveResourceDelegate(string code, string name, string unit,
        GalvoFen.Models.ResourceType type, string sourceDocument);

    /// <summary>Catalogue resource of a V-code.</summary>
    public delegate GalvoFen.Models.ResourceMaster ResolveByVCodeDelegate(string vcode, GalvoFen.Models.ResourceType type, string sourceDocument);

    /// <summary>Renames a catalogue resource to the name a seed gives it.</summary>
    public delegate void RenameResourceDelegate(GalvoFen.Models.ResourceMaster resource, string newName);
}
