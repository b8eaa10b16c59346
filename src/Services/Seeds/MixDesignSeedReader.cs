using System.IO;
using ClosedXML.Excel;
using GalvoFen.Models;

namespace GalvoFen.Services.Seeds;

/// <summary>
/// Đọc bảng cấp phối vật liệu do người dùng biên tập từ file Excel
/// (vd. GalvoFen_MixDesignSeed_3173-2025-BXD.xlsx).
/// 
/// Mỗi loại nằm trên một sheet riêng: Concrete, Mortar, Road.
/// Cột chung: ShortCode | OfficialCode | Name | CementType | Grade |
/// Cement_kg | Sand_m3 | Water_lit
/// Concrete: Slump | AggregateSize | Aggregate_m3 | S95_kg | Additive | AdditiveContext
/// Mortar: MortarType | SandKind | Lime_kg | DryMix_kg
/// Road: Da_m3 | Cat_m3 | BotDa_kg | Nhua_kg | NhuTuong_kg | DauMaDut_kg |
///   NhuaBiTum_kg | Nuoc_m3 | Xut_kg | XaPhongGoc_kg | Group | Ratio_pct
/// 
/// Cột không có trong header → bỏ qua, cột có nhưng value rỗng hoặc không
/// phải số → 0.
/// 
/// Tên cột không phân biệt hoa-thường. Nếu thiếu ShortCode → skip sheet.
/// Sheet _Meta chứa metadata file.
/// </summary>
public sealed class MixDesignSeedReader
{
    /// <summary>Các sheet không chứa hàng dữ liệu, bỏ qua khi đọc.</summary>
    private static readonly HashSet<string> ReservedSheets = new(StringComparer.OrdinalIgnoreCase)
    {
        "_Meta", "_Guide", "_Notes", "_Readme",
    };

    /// <summary>
    /// Only a missing file or a _Meta sheet without RegulationCode or DisplayName throws; unknown
    /// sheets, empty sheets and per-sheet read errors become entries in Warnings, and the document
    /// is still returned.
    /// </summary>
    public MixDesignSeedDocument Read(string filePath)
    {
        if (!File.Exists(filePath))
            throw new FileNotFoundException("Mix design seed file not found.", filePath);

        var doc = new MixDesignSeedDocument { FilePath = filePath };

        using var wb = new XLWorkbook(filePath);

        // _Meta: bắt buộc đủ 2 trường RegulationCode + DisplayName.
        doc.Meta = ReadMeta(wb, doc.Warnings);
        // A missing _Meta sheet reaches this check too, because ReadMeta returns an empty SeedMeta
        // instead of throwing.
        if (!doc.Meta.IsValid)
            throw new InvalidDataException(
                $"File '{Path.GetFileName(filePath)}': sheet _Meta thiếu RegulationCode hoặc DisplayName.");

        foreach (var ws in wb.Worksheets)
        {
            // Reserved names are matched case-insensitively, so "_meta" is skipped here as well as
            // "_Meta".
            if (ReservedSheets.Contains(ws.Name)) continue;

            MixDesignType type;
            if (ws.Name.Equals("Concrete", StringComparison.OrdinalIgnoreCase))       type = MixDesignType.Concrete;
            else if (ws.Name.Equals("Mortar", StringComparison.OrdinalIgnoreCase))   type = MixDesignType.Mortar;
            else if (ws.Name.Equals("Road", StringComparison.OrdinalIgnoreCase))     type = MixDesignType.Road;
            else
            {
                doc.Warnings.Add($"Sheet '{ws.Name}': không phải 'Concrete'/'Mortar'/'Road' - bỏ qua.");
                continue;
            }

            // A failure inside one sheet keeps the rows already added from that sheet and still
            // lets the remaining sheets be read.
            try
            {
                ReadSheet(ws, type, doc.Rows, doc.Warnings);
            }
            catch (Exception ex)
            {
                doc.Warnings.Add($"Sheet '{ws.Name}': lỗi đọc - {ex.Message}");
            }
        }

        return doc;
    }

    /// <summary>
    /// Sheet _Meta 2 cột (Key | Value). Key lạ bị bỏ qua.
    /// </summary>
    private static SeedMeta ReadMeta(XLWorkbook wb, List<string> warnings)
    {
        var meta = new SeedMeta();
        if (!wb.TryGetWorksheet("_Meta", out var ws))
        {
            warnings.Add("Thiếu sheet _Meta.");
            return meta;
        }
        // A _Meta sheet with no used rows gives last = 0, so the loop never runs and the empty
        // SeedMeta fails IsValid.
        int last = ws.LastRowUsed()?.RowNumber() ?? 0;
        for (int r = 1; r <= last; r++)
        {
            var key = ws.Cell(r, 1).GetString().Trim();
            var val = ws.Cell(r, 2).GetString().Trim();
            if (string.IsNullOrEmpty(key)) continue;
            // A repeated key overwrites the earlier value, so the last row with that key wins.
            switch (key.ToLowerInvariant())
            {
                case "regulationcode": meta.RegulationCode = val; break;
                case "displayname": meta.DisplayName = val; break;
                // An EffectiveDate that does not parse leaves the field unset and adds no warning.
                case "effectivedate": if (DateTime.TryParse(val, out var d)) meta.EffectiveDate = d; break;
                case "sourceurl": meta.SourceUrl = val; break;
                case "notes": meta.Notes = val; break;
            }
        }
        return meta;
    }

    /// <summary>
    /// Đọc 1 sheet. Cột case-insensitive. Cột không có trong header → bỏ
    /// qua (gán 0 / "" cho các row trong sheet đó). Cột có nhưng value
    /// rỗng → 0 / "". Cột lạ không được dùng tới.
    /// </summary>
    private static void ReadSheet(IXLWorksheet ws, MixDesignType type,
        List<MixDesignSeedRow> rows, List<string> warnings)
    {
        int lastCol = ws.LastColumnUsed()?.ColumnNumber() ?? 0;
        if (lastCol == 0) { warnings.Add($"Sheet '{ws.Name}': rỗng - bỏ qua."); return; }

        // Vị trí cột theo tên header (không phân biệt hoa-thường, lấy lần xuất hiện đầu).
        var col = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        for (int c = 1; c <= lastCol; c++)
        {
            var name = ws.Cell(1, c).GetString().Trim();
            // Only the first occurrence of a duplicated header is kept; a later column with the
            // same name is never read.
            if (!string.IsNullOrEmpty(name) && !col.ContainsKey(name))
                col[name] = c;
        }

        int Col(string name) => col.TryGetValue(name, out var c) ? c : -1;

        string Str(int r, string name)
        {
            var c = Col(name);
            return c < 0 ? "" : ws.Cell(r, c).GetString().Trim();
        }

        double Num(int r, string name)
        {
            var c = Col(name);
            if (c < 0) return 0;
            // Blank or non-numeric cells read as 0, so a 0 in the result can mean either a real
            // zero or bad input.
            return ws.Cell(r, c).TryGetValue<double>(out var v) ? v : 0;
        }

        // Header validation. ShortCode là cột bắt buộc duy nhất; skip sheet nếu thiếu.
        if (Col("ShortCode") < 0)
        {
            warnings.Add($"Sheet '{ws.Name}': thiếu cột 'ShortCode' - bỏ qua sheet.");
            return;
        }

        int lastRow = ws.LastRowUsed()?.RowNumber() ?? 0;
        // Row 1 is the header, so data starts at row 2. SourceRow keeps the sheet row number so a
        // value can be traced back to its cell.
        for (int r = 2; r <= lastRow; r++)
        {
            var shortCode = Str(r, "ShortCode");
            // Rows with a blank ShortCode are dropped silently, without a warning.
            if (string.IsNullOrEmpty(shortCode)) continue;

            var seed = new MixDesignSeedRow
            {
                ShortCode = shortCode,
                OfficialCode = Str(r, "OfficialCode"),
                Name = Str(r, "Name"),
                Type = type,
                CementType = Str(r, "CementType"),
                Grade = Str(r, "Grade"),
                CementKg = Num(r, "Cement_kg"),
                SandM3 = Num(r, "Sand_m3"),
                WaterLit = Num(r, "Water_lit"),
                SourceRow = r,
            };

            if (type == MixDesignType.Concrete)
            {
                seed.SlumpOrMortarType = Str(r, "Slump");
                seed.AggregateSize = Str(r, "AggregateSize");
                seed.AggregateM3 = Num(r, "Aggregate_m3");
                seed.S95Kg = Num(r, "S95_kg");
                seed.AdditiveRaw = Str(r, "Additive");
                var ctx = Str(r, "AdditiveContext");
                // An empty AdditiveContext defaults to "Normal", so every concrete row has a
                // context.
                seed.AdditiveContextRaw = string.IsNullOrEmpty(ctx) ? "Normal" : ctx;
            }
            else if (type == MixDesignType.Mortar)
            {
                // Với vữa, loại vữa đọc từ cột "MortarType" và lưu chung trường với độ sụt.
                seed.SlumpOrMortarType = Str(r, "MortarType");
                seed.SandKind = Str(r, "SandKind");
                seed.LimeKg = Num(r, "Lime_kg");
                seed.DryMixKg = Num(r, "DryMix_kg");
            }
            else // Road
            {
                seed.DaM3 = Num(r, "Da_m3");
                seed.CatM3 = Num(r, "Cat_m3");
                seed.BotDaKg = Num(r, "BotDa_kg");
                seed.NhuaKg = Num(r, "Nhua_kg");
                seed.NhuTuongKg = Num(r, "NhuTuong_kg");
                seed.DauMaDutKg = Num(r, "DauMaDut_kg");
                seed.NhuaBiTumKg = Num(r, "NhuaBiTum_kg");
                seed.NuocM3 = Num(r, "Nuoc_m3");
                seed.XutKg = Num(r, "Xut_kg");
                seed.XaPhongGocKg = Num(r, "XaPhongGoc_kg");
                seed.RoadGroup = Str(r, "Group");
                // Ratio_pct giữ nguyên giá trị đọc được từ file.
                seed.RatioPercent = Num(r, "Ratio_pct");
            }

            rows.Add(seed);
        }
    }
}
