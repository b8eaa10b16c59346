using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using GalvoFen.Models;

namespace GalvoFen.Services;

/// <summary>
/// Nhập bảng giá tỉnh từ CSV (xuất từ bất kỳ đâu có Mã V định mức).
///
/// Cột bắt buộc: ResourceId, UnitPriceExVat.
/// Cột tùy chọn: Type, ResourceName, Unit, WardCode, Region, UnitPriceIncVat,
///               SupplierKey, SupplierName, Notes.
///
/// Quy tắc:
///   - Gắn giá theo Mã V (ResourceId), không theo tên.
///   - Dòng để trống WardCode → WardCode=null (áp toàn tỉnh).
///
/// Định dạng số: hỗ trợ "1.234.567,89" (vi-VN), "1,234,567.89" (en-US),
/// và "1234567.89" thuần. Ký hiệu tiền tệ bị strip trước khi parse.
/// </summary>
public sealed class ProvincePriceCsvImporter
{
    private readonly PriceCatalogService _prices;
    private readonly ResourceMasterService _rms;

    public ProvincePriceCsvImporter(PriceCatalogService prices,
        ResourceMasterService rms)
    {
        _prices = prices ?? throw new ArgumentNullException(nameof(prices));
        _rms = rms ?? throw new ArgumentNullException(nameof(rms));
    }

    /// <summary>Kết quả 1 phát Import.</summary>
    public sealed class ImportResult
    {
        public int Inserted { get; set; }
        public List<string> SkippedNoPrice { get; } = new();     // dòng không có giá → ko nạp
        public List<string> SkippedNoId { get; } = new();        // dòng không có Mã V → ko nạp
        public List<string> UnknownIds { get; } = new();         // Mã V không có trong cache
        public List<string> BadRows { get; } = new();            // dòng parse được nhưng sai format

        public string Summary =>
            $"Nạp {Inserted} dòng giá" +
            (SkippedNoPrice.Count > 0 ? $" · bỏ {SkippedNoPrice.Count} dòng trống giá" : "") +
            (SkippedNoId.Count > 0 ? $" · bỏ {SkippedNoId.Count} dòng thiếu Mã V" : "") +
            (UnknownIds.Count > 0 ? $" · ⚠ {UnknownIds.Count} mã lạ (không có trong danh mục)" : "") +
            (BadRows.Count > 0 ? $" · {BadRows.Count} dòng lỗi" : "");
    }

    public ImportResult Import(string path,
        string provinceCode,
        DateTime effectiveFrom,
        DateTime? effectiveTo = null,
        string sourceDocument = "",
        string importedBy = "",
        string packageId = "")
    {
        // Excel đôi khi sinh cột cuối rỗng hoặc dòng thiếu cột.
        // Cell reader phải defensive vs index OOB.
        static string Cell(string[] row, int idx)
        {
            // Returns "" for optional columns (idx -1) and for short rows, so a missing column and
            // an empty cell are handled the same way.
            if (idx < 0 || idx >= row.Length) return "";
            return (row[idx] ?? "").Trim();
        }

        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            throw new FileNotFoundException("Không tìm thấy file CSV.", path);
        if (string.IsNullOrWhiteSpace(provinceCode))
            throw new ArgumentException("Thiếu mã tỉnh.", nameof(provinceCode));

        _rms.EnsureCacheLoaded();

        var result = new ImportResult();
        var priceRows = new List<PriceEntry>();

        // CSV parser tối giản (giữ quoted fields, hỗ trợ newline trong quote).
        // Đọc toàn bộ file để xử lý embedded newline.
        var rows = ReadAllCsvRows(path);
        if (rows.Count == 0)
            throw new InvalidDataException("File CSV rỗng.");

        // ----- Header detection -----
        // Tên cột so khớp không phân biệt hoa thường.
        var header = rows[0];
        var col = MapHeader(header);

        int Need(string name)
        {
            // Keys in col are already lower-cased, so ToLowerInvariant here keeps lookups
            // consistent even though the dictionary also ignores case.
            if (!col.TryGetValue(name.ToLowerInvariant(), out var i))
                throw new InvalidDataException(
                    $"CSV thiếu cột bắt buộc: {name}. " +
                    $"Cột tìm thấy: {string.Join(", ", header)}");
            return i;
        }
        int Opt(string name)
        {
            return col.TryGetValue(name.ToLowerInvariant(), out var i) ? i : -1;
        }

        int mvIdx   = Need("ResourceId");
        int typeIdx = Opt("Type");
        int nameIdx = Opt("ResourceName");
        int unitIdx = Opt("Unit");
        int wardIdx = Opt("WardCode");
        int regionIdx = Opt("Region");
        int priceIdx = Need("UnitPriceExVat");
        int vatPriceIdx = Opt("UnitPriceIncVat");
        int supIdx = Opt("SupplierKey");
        int supNameIdx = Opt("SupplierName");
        int noteIdx = Opt("Notes");

        // ----- Body parse -----
        for (int rIdx = 1; rIdx < rows.Count; rIdx++)
        {
            var row = rows[rIdx];
            if (row.Length == 0) continue;
            // Bỏ qua dòng trống hoàn toàn
            if (row.All(c => string.IsNullOrWhiteSpace(c))) continue;

            string mv = Cell(row, mvIdx);
            if (string.IsNullOrEmpty(mv))
            {
                // rIdx + 1 gives a 1-based line number that counts the header. This is a record
                // index, so it can differ from the physical file line when a quoted cell contains
                // a newline.
                result.SkippedNoId.Add($"dòng {rIdx + 1}");
                continue;
            }

            string priceText = Cell(row, priceIdx);
            if (string.IsNullOrEmpty(priceText))
            {
                result.SkippedNoPrice.Add(mv);
                continue;
            }
            if (!TryParseMoney(priceText, out double excl))
            {
                result.BadRows.Add($"dòng {rIdx + 1} ({mv}): giá '{priceText}' không hợp lệ");
                continue;
            }

            double incl = 0;
            string inclText = Cell(row, vatPriceIdx);
            // An unparsable price including VAT does not drop the row. It is logged in BadRows,
            // and the row is still imported with UnitPriceIncVat = 0.
            if (!string.IsNullOrEmpty(inclText) && !TryParseMoney(inclText, out incl))
            {
                result.BadRows.Add($"dòng {rIdx + 1} ({mv}): giá VAT '{inclText}' bỏ qua");
                incl = 0;
            }

            // Verify Mã V có trong cache. Import vẫn làm, nhưng log để
            // user biết mã nào không trong danh mục.
            var rm = _rms.GetById(mv);
            // An unknown Mã V is only reported, and the row is still imported. With rm null, Unit,
            // ResourceName and Type have no master fallback, so they come from the CSV or are left
            // empty or as Material.
            if (rm == null) result.UnknownIds.Add(mv);

            // ResourceType: đọc cột Type trước; nếu không nhận ra thì lấy
            // Type của ResourceMaster theo Mã V đó.
            var ttype = ResolveType(Cell(row, typeIdx), rm);
            string unit = Cell(row, unitIdx);
            if (string.IsNullOrEmpty(unit))
                unit = rm?.Unit ?? "";
            string supplierKey = supIdx >= 0 ? Cell(row, supIdx) : "";
            string supplierName = supNameIdx >= 0 ? Cell(row, supNameIdx) : "";
            string notes = noteIdx >= 0 ? Cell(row, noteIdx) : "";
            string itemName  = Cell(row, nameIdx);
            if (string.IsNullOrEmpty(itemName))
                itemName = rm?.Name ?? "";
            string wardCode  = Cell(row, wardIdx);
            string region    = regionIdx >= 0 ? Cell(row, regionIdx) : "";

            priceRows.Add(new PriceEntry
            {
                Type = ttype,
                ResourceId = mv,
                ResourceName = itemName,
                Unit = unit,
                ProvinceCode = provinceCode.Trim(),
                WardCode = string.IsNullOrEmpty(wardCode) ? null : wardCode,
                Region = string.IsNullOrEmpty(region) ? null : region,
                SupplierKey = string.IsNullOrEmpty(supplierKey) ? null : supplierKey,
                SupplierName = string.IsNullOrEmpty(supplierName) ? null : supplierName,
                EffectiveFrom = effectiveFrom,
                EffectiveTo = effectiveTo,
                UnitPriceExVat = excl,
                UnitPriceIncVat = incl,
                Currency = "VND",
                SourceDocument = sourceDocument,
                PublishedDate = effectiveFrom,
                ImportedBy = string.IsNullOrEmpty(importedBy) ? "CSV import" : importedBy,
                PackageId = string.IsNullOrEmpty(packageId) ? null : packageId,
                PriceNote = string.IsNullOrEmpty(notes) ? null : notes,
            });
        }

        // Nothing is sent to the catalog when no row is valid. Inserted stays 0, and the skip
        // lists still explain why.
        if (priceRows.Count > 0)
        {
            _prices.BulkImport(priceRows, string.IsNullOrEmpty(sourceDocument)
                ? "CSV import" : sourceDocument);
            result.Inserted = priceRows.Count;
        }

        return result;
    }

    // ----- Column ordinal map (build once per import) -----
    // Tên cột được trim, bỏ BOM và hạ chữ thường; cột trùng tên thì cột đầu tiên thắng.
    private static Dictionary<string, int> MapHeader(string[] header)
    {
        var col = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < header.Length; i++)
        {
            // Whitespace is trimmed first so the BOM trim can reach a BOM at the start of the
            // first header cell.
            var key = (header[i] ?? "").Trim().TrimStart('\uFEFF');
            key = key.ToLowerInvariant();
            if (key.Length == 0) continue;
            // When a column name appears twice, the first column with that name is used.
            if (!col.ContainsKey(key)) col[key] = i;
        }
        return col;
    }

    // Infer ResourceType from a 'Type' cell value (or the Mã V resource).
    // Chấp nhận tên tiếng Việt (Vật liệu / Nhân công / Máy thi công),
    // viết tắt (VL / NC / MTC) và tên tiếng Anh.
    private static ResourceType ResolveType(string raw, ResourceMaster? rm)
    {
        var t = (raw ?? "").Trim().ToLowerInvariant();
        // The Vietnamese checks use Contains and the short codes use exact equality. "máy" is
        // matched as a substring, so any Type text containing it maps to Machine.
        if (t.Contains("nhân công") || t == "nc" || t == "labor")
            return ResourceType.Labor;
        if (t.Contains("máy") || t == "mtc" || t == "machine")
            return ResourceType.Machine;
        if (t.Contains("vật liệu") || t == "vl" || t == "material")
            return ResourceType.Material;
        // Fallback: lấy Type của ResourceMaster theo Mã V
        if (rm != null) return rm.Type;
        // Cuối cùng default Material
        return ResourceType.Material;
    }

    private static bool TryParseMoney(string raw, out double value)
    {
        value = 0;
        if (string.IsNullOrWhiteSpace(raw)) return false;
        string s = raw.Trim();
        // Parse VN formats:
        //   1.234.567,89    -> 1234567.89
        //   1 234 567,89    -> 1234567.89
        //   1,234,567.89    -> 1234567.89
        //   1234567.89      -> 1234567.89 (dot = decimal)
        //   239,003         -> 239003    (comma = thousands when 3 digits after)
        // Currency: 'đ', 'VND', 'vnd'
        s = s.Replace("đ", "").Replace("VND", "")
             .Replace("vnd", "").Replace(" ", "")
             .Replace("\u00A0", ""); // non-breaking space
        if (s.Length == 0) return false;

        // Phân biệt các pattern:
        // Pattern A: vi-VN         "1.234.567,89" "1,5"
        // Pattern B: en-US         "1,234,567.89"
        // Pattern C: no separator  "1234567.89" "239003"
        bool hasComma = s.Contains(',');
        bool hasDot = s.Contains('.');

        if (hasComma && hasDot)
        {
            int lcIdx = s.LastIndexOf(',');
            int ldIdx = s.LastIndexOf('.');
            // When both separators appear, whichever comes last is the decimal mark. In
            // "1.234.567,89" the comma is last, so the dots go and the comma becomes a dot, giving
            // 1234567.89. In "1,234,567.89" the dot is last, so only the commas are removed.
            if (lcIdx > ldIdx)
            {
                // VN: '.' thousands, ',' decimal
                s = s.Replace(".", "").Replace(",", ".");
            }
            else
            {
                s = s.Replace(",", "");
            }
        }
        else if (hasComma)
        {
            // Comma là dấu thập phân VN hoặc dấu phân cách hàng nghìn.
            int thousandsComma = s.Count(ch => ch == ',');
            // One comma with exactly three digits after it is read as a thousands separator, so
            // "239,003" becomes 239003. Any other count is read as a decimal, so "1,5" becomes
            // 1.5. A value like "0,125" therefore parses as 125.
            int digitsAfter = s.Length - s.LastIndexOf(',') - 1;
            if (thousandsComma > 1 || digitsAfter == 3)
                s = s.Replace(",", "");              // en-US 1,234 or 1,234,567
            else
                s = s.Replace(",", ".");             // vn 1,5 (decimal)
        }
        else if (hasDot)
        {
            // Một dấu '.' không theo sau bởi đúng 3 chữ số thì giữ là decimal.
            int thousandsDot = s.Count(ch => ch == '.');
            int digitsAfter = s.Length - s.LastIndexOf('.') - 1;
            // A single dot followed by exactly three digits is dropped as a thousands mark, so
            // "1.234" becomes 1234, not 1.234. "12.5" keeps its dot and parses as 12.5.
            if (thousandsDot > 1 || digitsAfter == 3)
                s = s.Replace(".", "");              // vn 1.234.567
        }

        // By now the string should be in invariant form with '.' as the decimal mark.
        // AllowThousands still lets a leftover comma through, and exponents such as "1e6" are
        // accepted.
        return double.TryParse(s,
            NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite |
            NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint |
            NumberStyles.AllowThousands | NumberStyles.AllowExponent,
            CultureInfo.InvariantCulture, out value);
    }

    // Đọc toàn bộ CSV (hỗ trợ quoted fields + embedded newline). Mỗi phần
    // tử trả về là 1 dòng = mảng cells.
    private static List<string[]> ReadAllCsvRows(string path)
    {
        var content = File.ReadAllText(path, DetectEncoding(path));
        var rows = new List<string[]>();
        var fields = new StringBuilder();
        var cells = new List<string>();
        bool inQuote = false;

        for (int i = 0; i < content.Length; i++)
        {
            char ch = content[i];
            if (inQuote)
            {
                // Inside quotes, a doubled quote is an escaped literal quote and skips the next
                // char. A single quote closes the field, and any text after it up to the next
                // comma is still appended to the same cell.
                if (ch == '"')
                {
                    if (i + 1 < content.Length && content[i + 1] == '"')
                    {
                        fields.Append('"');
                        i++;
                    }
                    else inQuote = false;
                }
                else fields.Append(ch);
            }
            else
            {
                if (ch == '"') inQuote = true;
                else if (ch == ',')
                {
                    cells.Add(fields.ToString());
                    fields.Clear();
                }
                else if (ch == '\r') { /* skip CR của CRLF */ }
                else if (ch == '\n')
                {
                    cells.Add(fields.ToString());
                    fields.Clear();
                    rows.Add(cells.ToArray());
                    cells = new List<string>();
                }
                else fields.Append(ch);
            }
        }
        // This keeps a last line that has no trailing newline. A file ending in "\n" adds nothing
        // extra here, because fields and cells were both cleared at that newline.
        if (fields.Length > 0 || cells.Count > 0)
        {
            cells.Add(fields.ToString());
            rows.Add(cells.ToArray());
        }
        return rows;
    }

    private static Encoding DetectEncoding(string path)
    {
        // BOM check: EF BB BF = UTF-8
        var bom = new byte[3];
        // Read may return fewer than 3 bytes on a short file. The unread slots stay zero, which
        // fails the BOM test and falls back to UTF-8.
        using (var fs = File.OpenRead(path)) fs.Read(bom, 0, 3);
        if (bom[0] == 0xEF && bom[1] == 0xBB && bom[2] == 0xBF) return new UTF8Encoding(encoderShouldEmitUTF8Identifier: true);
        // Fallback UTF-8 no BOM.
        return new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);
    }
}
