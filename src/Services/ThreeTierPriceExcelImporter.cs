/*
 * Reads a construction-material price workbook and turns its rows into PriceEntry records. The
 * sheet names decide which of four layouts apply: a ward-level sheet, a province-level sheet, a
 * base catalog (ThongTin plus BangGia), or a supplier quote BangGia whose header carries match
 * columns. Import loads the resource and alias caches, runs each matching reader into one shared
 * sink list and one result object, and only at the end removes older rows of a supplier package if
 * needed, then bulk-imports the sink in a single call. The base-catalog reader also creates or
 * extends ResourceMaster entries, upserts code↔AliasId maps and merges technical specs into a JSON
 * override file. PeekSupplierQuote and SaveIssuesToExcel offer a preview and a fix-list report
 * that import nothing.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using ClosedXML.Excel;
using GalvoFen.Models;
using GalvoFen.Services.Seeds;

namespace GalvoFen.Services;

/// <summary>
/// Holds only the three injected services, so every Import call builds its own result and sink.
/// Nothing carries over between calls except what the services themselves store.
/// </summary>
public sealed class ThreeTierPriceExcelImporter
{
    /// <summary>
    /// Sheet names are compared case-insensitively by FindSheet, so "bangGia" matches the same
    /// sheet as "BangGia".
    /// </summary>
    private const string SheetCapI = "1_CapI_PhuongXa";
    private const string SheetCapII = "2_CapII_Tinh";
    private const string SheetThongTin = "ThongTin";
    private const string SheetBangGia = "BangGia";

    /// <summary>
    /// Receives the final BulkImport and, for supplier quote packages, the earlier
    /// RemovePackageRows call.
    /// </summary>
    private readonly PriceCatalogService _prices;
    /// <summary>
    /// Looked up by code for every row. The base-catalog reader also adds and updates resources
    /// through it during the import.
    /// </summary>
    private readonly ResourceMasterService _rms;
    /// <summary>
    /// Used in both directions: code → AliasId for the Cấp I/II rows, AliasId → codes and canonical
    /// unit for supplier quotes, and BulkUpsert for base-catalog maps.
    /// </summary>
    private readonly VCodeAliasMapService _aliasMap;

    public ThreeTierPriceExcelImporter(
        PriceCatalogService prices,
        ResourceMasterService rms,
        VCodeAliasMapService aliasMap)
    {
        // Null services fail at construction rather than partway through an import.
        _prices = prices ?? throw new System.ArgumentNullException(nameof(prices));
        _rms = rms ?? throw new System.ArgumentNullException(nameof(rms));
        _aliasMap = aliasMap ?? throw new System.ArgumentNullException(nameof(aliasMap));
    }

    public sealed class SheetResult
    {
        public int Inserted { get; set; }
        public List<string> SkippedNoPrice { get; } = new();
        public List<string> SkippedNoVCode { get; } = new();
        /// <summary>
        /// Can hold the same code several times when it appears on several rows. DescribeSheet
        /// counts distinct values.
        /// </summary>
        public List<string> UnknownVCodes { get; } = new();
        public List<string> BadRows { get; } = new();
    }

    public sealed class CapIIIResult
    {
        /// <summary>Số dòng giá đã nạp vào PriceEntry (chỉ các dòng có giá).</summary>
        public int Inserted { get; set; }
        /// <summary>Số ánh xạ VCode↔AliasId đã ghi vào VCodeAliasMap.</summary>
        public int AliasesUpserted { get; set; }
        /// <summary>
        /// Incremented only when ResourceMasterService.Add succeeds for a code not yet in the
        /// catalog.
        /// </summary>
        public int ResourcesCreated { get; set; }
        /// <summary>
        /// Counts resources that gained at least one new keyword, not resources that merely matched
        /// a row.
        /// </summary>
        public int ResourcesUpdated { get; set; }
        /// <summary>Số vật tư có Thông số kỹ thuật thay đổi, ghi vào VCodeTechnicalSpec.json (user override).</summary>
        public int TechnicalSpecsWritten { get; set; }
        /// <summary>
        /// Holds the exception message when the spec merge throws. Price rows and alias maps of the
        /// same import are still written.
        /// </summary>
        public string? TechnicalSpecWriteError { get; set; }
        /// <summary>File riêng từng tỉnh (ThongTin có Mã tỉnh) vs file gốc chưa điền thông tin tỉnh.</summary>
        public bool IsProvincialCatalog { get; set; }
        /// <summary>
        /// Null for a national base catalog, where ThongTin has no province code.
        /// </summary>
        public string? ProvinceCode { get; set; }
        public string? ProvinceName { get; set; }
        /// <summary>Dòng có Keywords sai cú pháp JSON (đã fallback tách phẩy; nên sửa lại ở Excel).</summary>
        public List<string> BadKeywordRows { get; } = new();
        public List<string> SkippedNoPrice { get; } = new();
        /// <summary>
        /// Rows with a price but an empty code column.
        /// </summary>
        public List<string> SkippedNoCode { get; } = new();
        public List<string> BadRows { get; } = new();
    }

    /// <summary>
    /// Top-level outcome of Import. Each Found flag is set only when its reader ran, and Summary
    /// reports only those readers.
    /// </summary>
    public sealed class ImportResult
    {
        public bool CapISheetFound { get; set; }
        public bool CapIISheetFound { get; set; }
        public bool CapIIISheetFound { get; set; }
        public bool SupplierQuoteSheetFound { get; set; }
        public SheetResult CapI { get; } = new();
        public SheetResult CapII { get; } = new();
        public CapIIIResult CapIII { get; } = new();
        /// <summary>Điền khi sheet BangGia nhận đúng định dạng báo giá NCC "Đã khớp AliasId".</summary>
        public SupplierQuoteResult SupplierQuotes { get; } = new();
        /// <summary>Tỉnh nhận diện được từ file.</summary>
        public string? DetectedProvinceCode { get; set; }
        public string? DetectedProvinceName { get; set; }
        /// <summary>
        /// Each reader increments its Inserted counter exactly once per entry it adds to the sink,
        /// so this sum equals the number of entries handed to BulkImport.
        /// </summary>
        public int TotalInserted => CapI.Inserted + CapII.Inserted + CapIII.Inserted + SupplierQuotes.Inserted;

        /// <summary>
        /// A BangGia without ThongTin that fails the header test sets no flag. Such a workbook gets
        /// the fallback message below even though it has a BangGia sheet.
        /// </summary>
        public string Summary
        {
            get
            {
                var parts = new List<string>();
                if (CapISheetFound) parts.Add(DescribeSheet("Cấp I (Phường/Xã)", CapI));
                if (CapIISheetFound) parts.Add(DescribeSheet("Cấp II (Tỉnh)", CapII));
                if (CapIIISheetFound) parts.Add(DescribeCapIII(CapIII));
                if (SupplierQuoteSheetFound) parts.Add(DescribeSupplierQuotes(SupplierQuotes));
                if (parts.Count == 0)
                    return "Không nhận diện được sheet nào phù hợp trong file này (cần 1 trong: \"1_CapI_PhuongXa\", \"2_CapII_Tinh\", \"ThongTin\"+\"BangGia\" (giá nền), hoặc \"BangGia\" báo giá NCC đã khớp AliasId).";

                return string.Join("\n", parts);
            }
        }

        /// <summary>
        /// Builds "label: N dòng đã nạp" plus only the non-zero extras. For example, 12 inserted
        /// and 2 missing prices gives "…: 12 dòng đã nạp - bỏ 2 dòng thiếu giá".
        /// </summary>
        private static string DescribeSheet(string label, SheetResult r)
        {
            var extras = new List<string>();
            if (r.SkippedNoPrice.Count > 0) extras.Add($"bỏ {r.SkippedNoPrice.Count} dòng thiếu giá");
            if (r.SkippedNoVCode.Count > 0) extras.Add($"bỏ {r.SkippedNoVCode.Count} dòng thiếu Mã V");
            if (r.UnknownVCodes.Count > 0) extras.Add($"⚠ {r.UnknownVCodes.Distinct().Count()} Mã V lạ (chưa có trong danh mục)");
            if (r.BadRows.Count > 0) extras.Add($"{r.BadRows.Count} dòng lỗi đọc");
            var extra = extras.Count > 0 ? " - " + string.Join(", ", extras) : "";
            return $"{label}: {r.Inserted} dòng đã nạp{extra}";
        }

        private static string DescribeCapIII(CapIIIResult r)
        {
            // The scope text comes from IsProvincialCatalog, which ImportCapIII sets from the
            // ThongTin province code.
            var scope = r.IsProvincialCatalog
                ? $"catalog tỉnh {r.ProvinceName} ({r.ProvinceCode})"
                : "giá nền toàn quốc";
            var extras = new List<string>();
            if (r.AliasesUpserted > 0) extras.Add($"{r.AliasesUpserted} ánh xạ VCode↔AliasId");
            if (r.ResourcesCreated > 0) extras.Add($"{r.ResourcesCreated} vật tư mới");
            if (r.ResourcesUpdated > 0) extras.Add($"{r.ResourcesUpdated} vật tư gộp thêm từ khóa");
            if (r.TechnicalSpecsWritten > 0) extras.Add($"{r.TechnicalSpecsWritten} thông số kỹ thuật (JSON)");
            if (!string.IsNullOrEmpty(r.TechnicalSpecWriteError))
                extras.Add($"⚠ không ghi được thông số kỹ thuật: {r.TechnicalSpecWriteError}");
            if (r.BadKeywordRows.Count > 0)
                extras.Add($"⚠ {r.BadKeywordRows.Count} ô Keywords sai cú pháp, nên sửa lại Excel: {string.Join(", ", r.BadKeywordRows.Take(10))}{(r.BadKeywordRows.Count > 10 ? " …" : "")}");
            if (r.SkippedNoPrice.Count > 0)
                extras.Add($"{r.SkippedNoPrice.Count} dòng thiếu giá (không tạo giá, nhưng vẫn ghi Mã V↔AliasId nếu dòng có AliasId)");
            if (r.SkippedNoCode.Count > 0) extras.Add($"bỏ {r.SkippedNoCode.Count} dòng thiếu Mã");
            if (r.BadRows.Count > 0) extras.Add($"{r.BadRows.Count} dòng lỗi");
            var extra = extras.Count > 0 ? " - " + string.Join(", ", extras) : "";
            return $"Giá nền (Cấp III, {scope}): {r.Inserted} dòng đã nạp{extra}";
        }

        private static string DescribeSupplierQuotes(SupplierQuoteResult r) => r.Describe();
    }

    /// <summary>
    /// Throws FileNotFoundException for a blank or missing path before touching any service. The
    /// supplier quote reader can throw InvalidOperationException, and because the sink is written
    /// only at the end, such a throw leaves the price catalog unchanged.
    /// </summary>
    public ImportResult Import(string path, SupplierQuoteOptions? supplierOptions = null)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            throw new FileNotFoundException("Không tìm thấy file Excel.", path);

        // Caches must be loaded before the readers call GetById, GetAliasId or GetVCodes.
        _rms.EnsureCacheLoaded();
        _aliasMap.EnsureCacheLoaded();
        var result = new ImportResult();
        // Collects the entries from every sheet so that all prices reach the catalog in one
        // BulkImport, after all sheets are read.
        var sink = new List<PriceEntry>();

        // FileShare.ReadWrite lets the file be opened while another process, such as a spreadsheet
        // program, still holds it open for writing.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var wb = new XLWorkbook(stream);

        var wsCap1 = FindSheet(wb, SheetCapI);
        if (wsCap1 != null)
        {
            result.CapISheetFound = true;
            ImportCapI(wsCap1, sink, result);
        }

        var wsCap2 = FindSheet(wb, SheetCapII);
        if (wsCap2 != null)
        {
            result.CapIISheetFound = true;
            ImportCapII(wsCap2, sink, result);
        }

        var wsThongTin = FindSheet(wb, SheetThongTin);
        var wsBangGia = FindSheet(wb, SheetBangGia);
        // BangGia is interpreted in one of two ways: with ThongTin present it is a base catalog.
        // Without ThongTin it is read only if its header looks like a supplier quote, and
        // otherwise it is ignored.
        if (wsBangGia != null)
        {
            if (wsThongTin != null)
            {
                // Bảng giá nền gốc (file Tong Hop...) hoặc bảng giá tỉnh riêng (file Bang_Gia_...).
                result.CapIIISheetFound = true;
                // The path is passed on so the file name can be used as source text and as the
                // alias-map origin.
                ImportCapIII(wsThongTin, wsBangGia, sink, result, path);
            }
            else if (LooksLikeSupplierQuoteSheet(wsBangGia))
            {
                // Báo giá NCC đã khớp AliasId (không có sheet ThongTin).
                result.SupplierQuoteSheetFound = true;
                ImportSupplierQuotes(wsBangGia, sink, result, path, supplierOptions);
            }
        }

        // When no row produced a price, nothing is written and no package rows are removed.
        if (sink.Count > 0)
        {
            // Nạp lại cùng gói tỉnh/tháng thì thay các dòng giá cũ của gói đó.
            var s = result.SupplierQuotes;
            // Replacement runs only for a supplier quote that inserted rows and has both a package
            // id and a period. It is called before BulkImport adds the new rows. A null province
            // code is passed as an empty string.
            if (result.SupplierQuoteSheetFound && s.Inserted > 0 && !string.IsNullOrEmpty(s.PackageId) && s.DetectedPeriod.HasValue)
                s.ReplacedRows = _prices.RemovePackageRows(
                    s.DetectedProvinceCode ?? "", s.PackageId, s.DetectedPeriod.Value);
            // The label passed with the batch includes only the file name, not the full path.
            _prices.BulkImport(sink, "Nhập giá Excel - " + Path.GetFileName(path));
        }
        return result;
    }

    /// <summary>
    /// Returns the first worksheet whose name matches ignoring case, or null.
    /// </summary>
    private static IXLWorksheet? FindSheet(XLWorkbook wb, string name) =>
        wb.Worksheets.FirstOrDefault(w => string.Equals(w.Name, name, System.StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Checks header cells in row 1 up to the last used column by substring, so "Trạng thái khớp
    /// (tự động)" also counts. A sheet with no used columns returns false.
    /// </summary>
    private static bool LooksLikeSupplierQuoteSheet(IXLWorksheet ws)
    {
        // Nhận đúng dạng sheet "Bảng giá NCC đã khớp AliasId": header có cột "Trạng thái khớp".
        var lastColumn = ws.LastColumnUsed()?.ColumnNumber() ?? 0;
        for (var col = 1; col <= lastColumn; col++)
        {
            var header = GetString(ws, 1, col);
            if (header.IndexOf("Trạng thái khớp", System.StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (header.IndexOf("AliasId (đã khớp)", System.StringComparison.OrdinalIgnoreCase) >= 0) return true;
        }
        return false;
    }

    /// <summary>
    /// Cấp I (ward-level) layout, data from row 2: column 1 province code, 2 province name, 3 ward,
    /// 5 region, 6 V-code, 7 name, 8 unit, 9 supplier, 10 price ex-VAT, 11 price inc-VAT, 13 note,
    /// 14 period, 15 source document, 16 user.
    /// </summary>
    private void ImportCapI(IXLWorksheet ws, List<PriceEntry> sink, ImportResult result)
    {
        var lastRow = ws.LastRowUsed()?.RowNumber() ?? 0;
        var sr = result.CapI;
        for (var r = 2; r <= lastRow; r++)
        {
            var vcode = GetString(ws, r, 6);
            var price = GetPrice(ws, r, 10);
            // A row with neither code nor positive price is treated as blank and is not reported.
            // A row with only one of them is listed as skipped.
            if (string.IsNullOrEmpty(vcode) && price <= 0) continue; // trống hoàn toàn — bỏ qua không báo
            if (string.IsNullOrEmpty(vcode))
            {
                sr.SkippedNoVCode.Add($"dòng {r}");
                continue;
            }
            if (price <= 0)
            {
                sr.SkippedNoPrice.Add($"dòng {r} ({vcode})");
                continue;
            }

            var provinceCode = GetString(ws, r, 1);
            var provinceName = GetString(ws, r, 2);
            if (string.IsNullOrEmpty(result.DetectedProvinceCode) && !string.IsNullOrEmpty(provinceCode))
            {
                result.DetectedProvinceCode = provinceCode;
                result.DetectedProvinceName = provinceName;
            }
            var wardCode = GetString(ws, r, 3);
            var region = GetString(ws, r, 5);
            var resourceName = GetString(ws, r, 7);
            var unit = GetString(ws, r, 8);
            var supplier = GetString(ws, r, 9);
            var priceRaw = GetPrice(ws, r, 11);
            var priceNote = GetString(ws, r, 13);
            var periodRaw = ws.Cell(r, 14);
            var sourceDoc = GetString(ws, r, 15);
            var user = GetString(ws, r, 16);
            // ParsePeriod always returns the first of a month. Without a readable period the entry
            // falls back to today's date, which is not month-aligned.
            var effective = ParsePeriod(periodRaw) ?? System.DateTime.Today;

            // An unknown code is created from the embedded canonical data when possible. Otherwise
            // it is recorded as unknown, but its price is still imported.
            var res = _rms.GetById(vcode);
            if (res == null)
            {
                res = EnsureCanonicalResource(vcode);
                if (res == null) sr.UnknownVCodes.Add(vcode);
            }

            // Without a resource, the type comes from the code's first letter.
            var type = res?.Type ?? InferTypeFromPrefix(vcode);
            // Blank unit and name cells are filled from the resource, or left empty when there is
            // none.
            if (string.IsNullOrEmpty(unit)) unit = res?.Unit ?? "";
            if (string.IsNullOrEmpty(resourceName)) resourceName = res?.Name ?? "";

            // Both prices are rounded to whole đồng away from zero, so 12,345.5 becomes 12,346. A
            // blank inc-VAT cell reads as 0 and is stored as 0. PackageId is the province code,
            // "@" and the effective date as yyyy-MM-dd, or null without a province.
            sink.Add(new PriceEntry
            {
                Type = type,
                ResourceId = vcode,
                ResourceName = resourceName,
                Unit = unit,
                AliasId = _aliasMap.GetAliasId(vcode),
                ProvinceCode = provinceCode,
                WardCode = string.IsNullOrEmpty(wardCode) ? null : wardCode,
                Region = string.IsNullOrEmpty(region) ? null : region,
                SupplierName = string.IsNullOrEmpty(supplier) ? null : supplier,
                SupplierKey = BuildSupplierKey(supplier),
                EffectiveFrom = effective,
                UnitPriceExVat = System.Math.Round(price, System.MidpointRounding.AwayFromZero),
                UnitPriceIncVat = System.Math.Round(priceRaw, System.MidpointRounding.AwayFromZero),
                Currency = "VND",
                SourceDocument = sourceDoc,
                PublishedDate = effective,
                ImportedBy = string.IsNullOrEmpty(user) ? "Excel 3 Cấp - Cấp I" : user,
                PackageId = string.IsNullOrEmpty(provinceCode) ? null : $"{provinceCode}@{effective:yyyy-MM-dd}",
                PriceNote = string.IsNullOrEmpty(priceNote) ? null : priceNote,
            });
            sr.Inserted++;
        }
    }

    /// <summary>
    /// Cấp II (province-level) layout, data from row 2: column 1 province code, 2 province name, 3
    /// V-code, 4 name, 5 unit, 6 supplier, 7 standard, 8 specification, 9 origin, 10 commercial
    /// terms, 11 transport, 12 price ex-VAT, 13 price inc-VAT, 15 note, 16 period, 17 source
    /// document.
    /// </summary>
    private void ImportCapII(IXLWorksheet ws, List<PriceEntry> sink, ImportResult result)
    {
        var lastRow = ws.LastRowUsed()?.RowNumber() ?? 0;
        var sr = result.CapII;
        for (var r = 2; r <= lastRow; r++)
        {
            var vcode = GetString(ws, r, 3);
            var price = GetPrice(ws, r, 12);
            // Same blank-row and skip rules as Cấp I.
            if (string.IsNullOrEmpty(vcode) && price <= 0) continue;
            if (string.IsNullOrEmpty(vcode))
            {
                sr.SkippedNoVCode.Add($"dòng {r}");
                continue;
            }
            if (price <= 0)
            {
                sr.SkippedNoPrice.Add($"dòng {r} ({vcode})");
                continue;
            }

            var provinceCode = GetString(ws, r, 1);
            var provinceName = GetString(ws, r, 2);
            if (string.IsNullOrEmpty(result.DetectedProvinceCode) && !string.IsNullOrEmpty(provinceCode))
            {
                result.DetectedProvinceCode = provinceCode;
                result.DetectedProvinceName = provinceName;
            }
            var resourceName = GetString(ws, r, 4);
            var unit = GetString(ws, r, 5);
            var supplier = GetString(ws, r, 6);
            var standard = GetString(ws, r, 7);
            var spec = GetString(ws, r, 8);
            var origin = GetString(ws, r, 9);
            var terms = GetString(ws, r, 10);
            var transport = GetString(ws, r, 11);
            var priceRaw = GetPrice(ws, r, 13);
            var note = GetString(ws, r, 15);
            var periodRaw = ws.Cell(r, 16);
            var sourceDoc = GetString(ws, r, 17);
            var effective = ParsePeriod(periodRaw) ?? System.DateTime.Today;

            var res = _rms.GetById(vcode);
            if (res == null)
            {
                res = EnsureCanonicalResource(vcode);
                if (res == null) sr.UnknownVCodes.Add(vcode);
            }

            var type = res?.Type ?? InferTypeFromPrefix(vcode);
            if (string.IsNullOrEmpty(unit)) unit = res?.Unit ?? "";
            if (string.IsNullOrEmpty(resourceName)) resourceName = res?.Name ?? "";

            // Góp các ghi chú chất lượng/thương mại vào PriceNote.
            var noteParts = new List<string>();
            if (!string.IsNullOrEmpty(standard)) noteParts.Add($"TC: {standard}");
            if (!string.IsNullOrEmpty(spec)) noteParts.Add($"Quy cách: {spec}");
            if (!string.IsNullOrEmpty(origin)) noteParts.Add($"Xuất xứ: {origin}");
            if (!string.IsNullOrEmpty(terms)) noteParts.Add($"ĐK TM: {terms}");
            if (!string.IsNullOrEmpty(transport)) noteParts.Add($"Vận chuyển: {transport}");
            if (!string.IsNullOrEmpty(note)) noteParts.Add(note);

            sink.Add(new PriceEntry
            {
                Type = type,
                ResourceId = vcode,
                ResourceName = resourceName,
                Unit = unit,
                AliasId = _aliasMap.GetAliasId(vcode),
                ProvinceCode = provinceCode,
                WardCode = null,
                Region = null,
                SupplierName = string.IsNullOrEmpty(supplier) ? null : supplier,
                SupplierKey = BuildSupplierKey(supplier),
                EffectiveFrom = effective,
                UnitPriceExVat = System.Math.Round(price, System.MidpointRounding.AwayFromZero),
                UnitPriceIncVat = System.Math.Round(priceRaw, System.MidpointRounding.AwayFromZero),
                Currency = "VND",
                SourceDocument = sourceDoc,
                PublishedDate = effective,
                ImportedBy = "Excel 3 Cấp - Cấp II",
                PackageId = string.IsNullOrEmpty(provinceCode) ? null : $"{provinceCode}@{effective:yyyy-MM-dd}",
                PriceNote = noteParts.Count > 0 ? string.Join(" | ", noteParts) : null,
            });
            sr.Inserted++;
        }
    }

    /// <summary>
    /// Cấp III — Giá nền. ThongTin: cột A nhãn, cột B giá trị (Mã tỉnh, Tên tỉnh, Kỳ giá,
    /// Văn bản công bố, Hiệu lực từ, Người nhập). BangGia cột: 1 Mã, 2 Loại, 3 Tên, 4 AliasId,
    /// 5 Từ khóa JSON, 6 ĐVT, 7 Nhóm 1, 8 Nhóm 2, 10 Giá, 11 Ghi chú, 12 Thông số kỹ thuật.
    /// Không có Mã tỉnh thì là giá nền toàn quốc (ProvinceCode rỗng, gói GIANEN@ngày).
    /// </summary>
    private void ImportCapIII(IXLWorksheet wsThongTin, IXLWorksheet wsBangGia, List<PriceEntry> sink, ImportResult result, string filePath)
    {
        // Reads header fields from ThongTin once, then walks BangGia from row 2. Per row, it may
        // create or extend a resource, queue an alias map, queue a technical spec and add a price
        // entry. Alias maps and specs are written in bulk only after the loop.
        var sr = result.CapIII;
        var fileName = Path.GetFileName(filePath); // VD "Bang_Gia_Ha_Noi.xlsx" hoặc "BangGia_VLXD_TongHop_...xlsx"

        // Each field is found by a label prefix in column A. A missing label yields "".
        var maTinh = ReadThongTinField(wsThongTin, "Mã tỉnh");
        var tenTinh = ReadThongTinField(wsThongTin, "Tên tỉnh");
        var kyGia = ReadThongTinField(wsThongTin, "Kỳ giá");
        var vanBanCongBo = ReadThongTinField(wsThongTin, "Văn bản công bố");
        var hieuLucTu = ReadThongTinField(wsThongTin, "Hiệu lực từ");
        var nguoiNhap = ReadThongTinField(wsThongTin, "Người nhập");

        // A non-blank province code makes this a provincial catalog. Otherwise prices go in with
        // an empty ProvinceCode under a "GIANEN@" package.
        var isProvincial = !string.IsNullOrWhiteSpace(maTinh);
        sr.IsProvincialCatalog = isProvincial;
        sr.ProvinceCode = isProvincial ? maTinh.Trim() : null;
        sr.ProvinceName = isProvincial ? tenTinh.Trim() : null;
        // Provincial detection overrides any province found earlier by the Cấp I/II readers.
        if (isProvincial)
        {
            result.DetectedProvinceCode = sr.ProvinceCode;
            result.DetectedProvinceName = sr.ProvinceName;
        }

        // Hiệu lực giá: ưu tiên ô "Hiệu lực từ"; nếu không đọc được mới dùng "Kỳ giá".
        System.DateTime priceAt;
        // Hiệu lực từ is parsed as a full day-first date with the vi-VN culture and is not moved
        // to the 1st of the month. Only the Kỳ giá fallback is month-aligned.
        if (System.DateTime.TryParse(hieuLucTu, CultureInfo.GetCultureInfo("vi-VN"),
                DateTimeStyles.None, out var hlt))
        {
            priceAt = hlt;
        }
        else
        {
            // Used only when "Hiệu lực từ" does not parse. Kỳ giá text is aligned to the month
            // start, and unreadable text falls back to today.
            priceAt = TryParsePeriodText(kyGia) ?? System.DateTime.Today;
        }
        // A blank publication document gets a default text built from the scope and the file name.
        if (string.IsNullOrWhiteSpace(vanBanCongBo))
            vanBanCongBo = isProvincial ? "Giá nền (catalog tỉnh) - " + fileName : "Giá nền toàn quốc - " + fileName;
        var importedBy = string.IsNullOrWhiteSpace(nguoiNhap) ? "Excel Giá nền - Cấp III" : nguoiNhap.Trim();

        var lastRow = wsBangGia.LastRowUsed()?.RowNumber() ?? 0;
        // Holds the code, AliasId and unit of rows that have an AliasId, including rows without a
        // price. It is written by one BulkUpsert after the loop.
        var validMaps = new List<(string VCode, string AliasId, string? Unit)>();
        // Maps code → technical-spec text, ignoring case. When a code appears on several rows, the
        // last non-empty spec wins.
        var aliasesByCode = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
        for (var r = 2; r <= lastRow; r++)
        {
            var code = GetString(wsBangGia, r, 1);
            var price = GetPrice(wsBangGia, r, 10);
            // Blank rows are skipped silently. A row with a price but no code is reported, and
            // nothing else is done for it.
            if (string.IsNullOrEmpty(code) && price <= 0) continue; // trống hoàn toàn — bỏ qua
            if (string.IsNullOrEmpty(code))
            {
                sr.SkippedNoCode.Add($"dòng {r}");
                continue;
            }
            // Dòng dự phòng (giá = 0) vẫn phải ghi mã↔AliasId để vòng sau điền giá không mồ côi.
            var hasPrice = price > 0;
            if (!hasPrice)
            {
                sr.SkippedNoPrice.Add($"dòng {r} ({code})");
            }

            var loai = GetString(wsBangGia, r, 2);
            var tenVl = GetString(wsBangGia, r, 3);
            var aliasId = GetString(wsBangGia, r, 4);
            var keywords = GetString(wsBangGia, r, 5);
            var dv = GetString(wsBangGia, r, 6);
            var nhom1 = GetString(wsBangGia, r, 7);
            var nhom2 = GetString(wsBangGia, r, 8);
            var ghiChu = GetString(wsBangGia, r, 11);
            var technicalSpec = GetString(wsBangGia, r, 12);

            // The Loại column decides the type, with the code prefix as fallback.
            var type = MapLoaiToResourceType(loai, code);

            // Malformed keyword JSON still yields comma-split keywords. The row is only flagged
            // for correction.
            var parsedKeywords = ParseJsonStringArray(keywords, out var badKeywordJson);
            if (badKeywordJson)
                sr.BadKeywordRows.Add($"dòng {r} ({code})");

            // New codes become ResourceMaster entries built from this row, with the parsed
            // keywords as deduplicated alternate names.
            var resExisting = _rms.GetById(code);
            if (resExisting == null)
            {
                var rm = new ResourceMaster
                {
                    Id = code,
                    Type = type,
                    Name = tenVl,
                    Unit = dv,
                    Category = nhom1,
                    SubCategory = nhom2,
                    SourceDocument = "Excel Giá nền - Cấp III (" + fileName + ")",
                    IsActive = true
                };
                foreach (var kw in parsedKeywords)
                    if (!rm.AlternateNames.Contains(kw, System.StringComparer.OrdinalIgnoreCase))
                        rm.AlternateNames.Add(kw);
                // If Add throws, the row is recorded as bad and skipped entirely, so it gets no
                // alias map, spec or price. A no-price row can then appear in both SkippedNoPrice
                // and BadRows.
                try
                {
                    resExisting = _rms.Add(rm, ResourceMasterService.IdRange.Standard);
                    sr.ResourcesCreated++;
                }
                catch (System.Exception ex)
                {
                    sr.BadRows.Add($"dòng {r} ({code}): {ex.Message}");
                    continue;
                }
            }
            else
            {
                // For an existing resource, only keywords are merged. Name, unit and categories in
                // the catalog are left as they are, and Update is called only if a keyword was
                // actually new.
                var changed = false;
                foreach (var kw in parsedKeywords)
                {
                    if (!resExisting.AlternateNames.Contains(kw, System.StringComparer.OrdinalIgnoreCase))
                    {
                        resExisting.AlternateNames.Add(kw);
                        changed = true;
                    }
                }
                if (changed)
                {
                    _rms.Update(resExisting);
                    sr.ResourcesUpdated++;
                }
                // Blank unit and name cells borrow the catalog values for the alias map and the
                // price entry. A newly created resource keeps whatever the row had, even empty.
                if (string.IsNullOrEmpty(dv)) dv = resExisting.Unit;
                if (string.IsNullOrEmpty(tenVl)) tenVl = resExisting.Name;
            }

            // A map with an empty unit passes null, not "".
            if (aliasId.Length > 0)
                validMaps.Add((code, aliasId, string.IsNullOrEmpty(dv) ? null : dv));

            if (technicalSpec.Length > 0)
                aliasesByCode[code] = technicalSpec;

            // Base prices carry one value, so the ex-VAT and inc-VAT fields both get the same
            // rounded number.
            if (hasPrice)
            {
                sink.Add(new PriceEntry
                {
                    Type = type,
                    ResourceId = code,
                    ResourceName = tenVl,
                    Unit = dv,
                    AliasId = aliasId.Length > 0 ? aliasId : null,
                    ProvinceCode = isProvincial ? sr.ProvinceCode! : "",
                    WardCode = null,
                    Region = null,
                    EffectiveFrom = priceAt,
                    UnitPriceExVat = System.Math.Round(price, System.MidpointRounding.AwayFromZero),
                    UnitPriceIncVat = System.Math.Round(price, System.MidpointRounding.AwayFromZero),
                    Currency = "VND",
                    SourceDocument = vanBanCongBo,
                    PublishedDate = priceAt,
                    ImportedBy = importedBy,
                    PackageId = isProvincial ? $"{sr.ProvinceCode}@{priceAt:yyyy-MM-dd}" : $"GIANEN@{priceAt:yyyy-MM-dd}",
                    PriceNote = ghiChu.Length > 0 ? ghiChu : null,
                });
                sr.Inserted++;
            }
        }
        // BulkUpsert's return value is reported as the number of maps written. The file name is
        // passed with the batch.
        if (validMaps.Count > 0)
            sr.AliasesUpserted = _aliasMap.BulkUpsert(validMaps, fileName);

        // A failure while writing specs is captured as text rather than thrown, so Import still
        // bulk-imports the prices collected above.
        if (aliasesByCode.Count > 0)
        {
            try { sr.TechnicalSpecsWritten = WriteOrMergeTechnicalSpecs(aliasesByCode); }
            catch (System.Exception ex) { sr.TechnicalSpecWriteError = ex.Message; }
        }
    }

    /// <summary>
    /// Scans column A from row 1 and returns column B of the first row whose label starts with the
    /// given text, ignoring case. "Mã tỉnh (2 số)" therefore matches "Mã tỉnh". Returns "" when no
    /// label matches.
    /// </summary>
    private static string ReadThongTinField(IXLWorksheet ws, string label)
    {
        var lastRow = ws.LastRowUsed()?.RowNumber() ?? 0;
        for (int r = 1; r <= lastRow; r++)
        {
            var a = GetString(ws, r, 1);
            if (a.Length > 0 && a.StartsWith(label, System.StringComparison.OrdinalIgnoreCase))
            {
                // A real date cell is returned as yyyy-MM-dd, whatever this machine's culture.
                var v = ws.Cell(r, 2);
                return v.DataType == XLDataType.DateTime
                    ? v.GetDateTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : GetString(ws, r, 2);
            }
        }
        return "";
    }

    /// <summary>Cột "Loại" của Mã V-code (Vật liệu/Nhân công/Máy) → ResourceType; dự phòng theo prefix mã.</summary>
    private static ResourceType MapLoaiToResourceType(string loai, string fallbackCode)
    {
        var t = (loai ?? "").Trim().ToLowerInvariant();
        if (t.StartsWith("vật liệu") || t == "vl") return ResourceType.Material;
        if (t.StartsWith("nhân công") || t == "nc") return ResourceType.Labor;
        if (t.StartsWith("máy") || t == "mtc") return ResourceType.Machine;
        return InferTypeFromPrefix(fallbackCode);
    }

    private static System.Collections.Generic.List<string> ParseJsonStringArray(string raw)
        => ParseJsonStringArray(raw, out _);

    /// <summary>
    /// Valid JSON yields its trimmed non-blank strings without deduplication, and a JSON null
    /// yields an empty list. Anything that fails to deserialize as a string array, including plain
    /// "a, b" text, sets malformed. It is then split on commas after dropping one leading '[' and
    /// one trailing ']', with straight and curly quotes trimmed and case-insensitive duplicates
    /// removed. For example, [a, "b", A] becomes ["a", "b"].
    /// </summary>
    private static System.Collections.Generic.List<string> ParseJsonStringArray(string raw, out bool malformed)
    {
        malformed = false;
        if (string.IsNullOrWhiteSpace(raw)) return new();
        var s = raw.Trim();
        try
        {
            var list = System.Text.Json.JsonSerializer.Deserialize<System.Collections.Generic.List<string>>(s);
            return list?.Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.Trim()).ToList()
                   ?? new System.Collections.Generic.List<string>();
        }
        catch
        {
            // JSON hỏng: giữ dữ liệu bằng cách tách theo dấu phẩy thay vì bỏ trắng cả dòng.
            malformed = true;
            if (s.StartsWith("[", System.StringComparison.Ordinal)) s = s.Substring(1);
            if (s.EndsWith("]", System.StringComparison.Ordinal)) s = s.Substring(0, s.Length - 1);
            return s.Split(',')
                .Select(x => x.Trim().Trim('"', '\'', '“', '”').Trim())
                .Where(x => x.Length > 0)
                .Distinct(System.StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
    }

    /// <summary>
    /// Ghi hoặc gộp Thông số kỹ thuật vào VCodeTechnicalSpec.json (user override),
    /// rồi gọi VCodeTechnicalSpecStore.Instance.Reload() để hiệu lực ngay, không restart.
    /// Gộp: đọc file hiện có (nếu có), giữ mã ngoài Excel, ghi đè mã trùng với giá trị mới.
    /// Trả về số dòng thực sự có thay đổi so với giá trị hiện tại (shipped hoặc user).
    /// </summary>
    private static int WriteOrMergeTechnicalSpecs(System.Collections.Generic.Dictionary<string, string> specsByCode)
    {
        if (specsByCode.Count == 0) return 0;
        var store = VCodeTechnicalSpecStore.Instance;
        var path = VCodeTechnicalSpecStore.UserOverrideFilePath;
        // Creates the override file's folder so the later temp-file write cannot fail on a missing
        // directory.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);

        System.Text.Json.Nodes.JsonArray arr = new();
        // The existing file may contain comments and trailing commas. A valid JSON root that is
        // not an array is treated as empty, while unparseable text is copied to ".bak" first. In
        // both cases the rewrite replaces the old content.
        if (File.Exists(path))
        {
            try
            {
                var json = File.ReadAllText(path);
                var parsed = System.Text.Json.Nodes.JsonNode.Parse(
                    json,
                    documentOptions: new System.Text.Json.JsonDocumentOptions
                    {
                        AllowTrailingCommas = true,
                        CommentHandling = System.Text.Json.JsonCommentHandling.Skip
                    }) as System.Text.Json.Nodes.JsonArray;
                if (parsed != null) arr = parsed;
            }
            catch
            {
                // File JSON ở thư mục user bị hỏng: sao lưu rồi bắt đầu sạch cho lần ghi này.
                try { File.Copy(path, path + ".bak", true); } catch { }
            }
        }

        // Tách các object ra khỏi mảng để gộp và sắp xếp lại.
        var allObjects = arr.OfType<System.Text.Json.Nodes.JsonObject>().ToList();
        arr.Clear();

        // Gộp: đọc file cũ, giữ mã ngoài Excel, ghi đè mã trùng.
        var byCode = new System.Collections.Generic.Dictionary<string, System.Text.Json.Nodes.JsonObject>(
            System.StringComparer.OrdinalIgnoreCase);
        // Indexes objects by trimmed Code, ignoring case, so an Excel code matches an override
        // regardless of letter case. Objects without a string Code stay in allObjects but cannot
        // be targeted.
        foreach (var o in allObjects)
        {
            var code = JsonStr(o["Code"])?.Trim();
            if (string.IsNullOrEmpty(code)) continue;
            byCode[code] = o;
        }

        var specChanged = 0;
        foreach (var kv in specsByCode)
        {
            var code = (kv.Key ?? "").Trim();
            var spec = (kv.Value ?? "").Trim();
            if (code.Length == 0 || spec.Length == 0) continue;
            // The change count compares against the store's current effective spec. It includes
            // specs that end up removing an override because they equal the shipped value.
            var previous = store.GetSpec(code);
            if (!string.Equals(previous, spec, System.StringComparison.Ordinal)) specChanged++;
            byCode.TryGetValue(code, out var target);

            // Excel trùng giá trị đóng gói sẵn: xóa override TechnicalSpec, giữ các field khác của object.
            if (string.Equals(store.GetShippedSpec(code), spec, System.StringComparison.Ordinal))
            {
                target?.Remove("TechnicalSpec");
                continue;
            }

            if (target == null)
            {
                target = new System.Text.Json.Nodes.JsonObject { ["Code"] = code };
                byCode[code] = target;
                allObjects.Add(target);
            }
            target["TechnicalSpec"] = spec;
        }

        // Object chỉ còn Code thì không còn gì để override.
        allObjects.RemoveAll(o => o.Count(p => !string.Equals(p.Key, "Code",
            System.StringComparison.OrdinalIgnoreCase)) == 0);
        // With no overrides left, the file is deleted rather than written as an empty array.
        // Reload still runs, so the store drops the removed overrides.
        if (allObjects.Count == 0)
        {
            if (File.Exists(path)) File.Delete(path);
            store.Reload();
            return specChanged;
        }

        // The array is rebuilt sorted by Code, ignoring case, so repeated imports produce a stable
        // file order.
        foreach (var o in allObjects.OrderBy(o => JsonStr(o["Code"]) ?? "",
                                             System.StringComparer.OrdinalIgnoreCase))
            arr.Add(o);

        var json2 = arr.ToJsonString(new System.Text.Json.JsonSerializerOptions
        {
            WriteIndented = true,
            Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        });
        // The text is written to a temp file first and then moved over the target, so a failed
        // write leaves the previous override file in place.
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, json2, new System.Text.UTF8Encoding(false)); // UTF-8 không BOM
        File.Move(tmp, path, true);

        store.Reload();
        return specChanged;
    }

    /// <summary>
    /// Returns text only for JSON string values. Numbers, objects, arrays and missing nodes give
    /// null.
    /// </summary>
    private static string? JsonStr(System.Text.Json.Nodes.JsonNode? n)
        => n is System.Text.Json.Nodes.JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    /// <summary>
    /// Returns the cell text trimmed, or "" for empty cells and for any exception while reading.
    /// </summary>
    private static string GetString(IXLWorksheet ws, int r, int c)
    {
        try
        {
            var cell = ws.Cell(r, c);
            if (cell == null || cell.IsEmpty()) return "";
            return (cell.GetString() ?? "").Trim();
        }
        catch { return ""; }
    }

    /// <summary>
    /// Tries, in order: a numeric cell value, the raw text with VndNumberParser, the text reduced
    /// to digits, '.', ',' and '-' with VndNumberParser again, and finally an invariant parse with
    /// commas removed. Returns 0 for empty or unreadable cells and never throws. Callers treat any
    /// value ≤ 0 as missing.
    /// </summary>
    private static double GetPrice(IXLWorksheet ws, int r, int c)
    {
        try
        {
            var cell = ws.Cell(r, c);
            if (cell == null || cell.IsEmpty()) return 0;

            if (cell.TryGetValue<double>(out var d)) return d;

            var raw = cell.GetString() ?? "";
            if (VndNumberParser.TryParse(raw, out var parsed)) return parsed;

            // Dọn ký tự tiền tệ/hậu tố rồi thử lại theo khuôn số Việt (1.234.567,50 hoặc 1,234,567.50).
            var stripped = Regex.Replace(raw, @"[^\d.,\-]", "").Trim();
            if (string.IsNullOrEmpty(stripped)) return 0;
            if (VndNumberParser.TryParse(stripped, out var reparsed)) return reparsed;

            // Khuôn số Anh thuần (1234.50): dấu phẩy chỉ là phân tách nghìn.
            return double.TryParse(
                stripped.Replace(",", ""),
                NumberStyles.Any,
                CultureInfo.InvariantCulture,
                out var fallback) ? fallback : 0;
        }
        catch { return 0; }
    }

    // Kỳ giá từ ô ngày hoặc ô chữ; luôn quy về ngày 1 của tháng.
    private static System.DateTime? ParsePeriod(IXLCell cell)
    {
        try
        {
            if (cell == null || cell.IsEmpty()) return null;

            // A compact yyyyMM period stored as a plain number is read as text, not as a date.
            if (cell.TryGetValue<double>(out var num)
                && TryParsePeriodText(num.ToString(CultureInfo.InvariantCulture)) is { } compact)
                return compact;

            // Real date cells keep only year and month, with the day forced to 1.
            if (cell.TryGetValue<System.DateTime>(out var dt))
                return new System.DateTime(dt.Year, dt.Month, 1);

            return TryParsePeriodText(cell.GetString());
        }
        catch { return null; }
    }

    /// <summary>Nhận một kỳ giá dạng chữ: "2/2025", "Quý 2/2025", "Q2/2025", "2025/2", "202502".</summary>
    private static System.DateTime? TryParsePeriodText(string s)
    {
        s = (s ?? "").Trim();
        if (s.Length == 0) return null;

        // Quý k/năm → tháng đầu quý.
        var q = System.Text.RegularExpressions.Regex.Match(s, @"^(?:Qu[ýy]\s*|[Qq])\s*(\d)\s*[/\-]\s*(\d{4})$");
        if (q.Success
            && int.TryParse(q.Groups[1].Value, out var quy)
            && int.TryParse(q.Groups[2].Value, out var yearQ)
            && quy >= 1 && quy <= 4)
            return new System.DateTime(yearQ, (quy - 1) * 3 + 1, 1);

        var m = System.Text.RegularExpressions.Regex.Match(s, @"^(\d{1,2})\s*[/\-]\s*(\d{4})$");
        if (m.Success
            && int.TryParse(m.Groups[1].Value, out var month)
            && int.TryParse(m.Groups[2].Value, out var year)
            && month >= 1 && month <= 12)
            return new System.DateTime(year, month, 1);

        var m2 = System.Text.RegularExpressions.Regex.Match(s, @"^(\d{4})\s*[/\-]\s*(\d{1,2})$");
        if (m2.Success
            && int.TryParse(m2.Groups[1].Value, out var year2)
            && int.TryParse(m2.Groups[2].Value, out var month2)
            && month2 >= 1 && month2 <= 12)
            return new System.DateTime(year2, month2, 1);

        var m3 = System.Text.RegularExpressions.Regex.Match(s, @"^(20\d{2})(0[1-9]|1[0-2])$");
        if (m3.Success)
        {
            return new System.DateTime(int.Parse(m3.Groups[1].Value), int.Parse(m3.Groups[2].Value), 1);
        }

        return null;
    }

    /// <summary>
    /// Uses the first character of the trimmed code: 'M' is Machine, 'N' is Labor, and anything
    /// else, including an empty code, is Material.
    /// </summary>
    private static ResourceType InferTypeFromPrefix(string vcode)
    {
        if (string.IsNullOrEmpty(vcode)) return ResourceType.Material;
        return char.ToUpperInvariant(vcode.Trim()[0]) switch
        {
            'M' => ResourceType.Machine,
            'N' => ResourceType.Labor,
            _ => ResourceType.Material
        };
    }

    /// <summary>
    /// Nhận chuẩn vật tư nhúng sẵn: nếu mã là chuẩn chính thống và chưa có trong danh mục,
    /// tạo ngay vào ResourceMaster để giá Excel liên kết được.
    /// </summary>
    private ResourceMaster? EnsureCanonicalResource(string vcode)
    {
        if (string.IsNullOrEmpty(vcode)) return null;
        if (!VCodeMapData.IsCanonicalCode(vcode)) return null;

        var row = VCodeMapData.AllRows().FirstOrDefault(r => r.Code == vcode);
        if (row == null) return null;

        var rm = new ResourceMaster
        {
            Id = row.Code,
            Type = InferTypeFromPrefix(row.Code),
            Name = row.Name,
            Unit = row.Unit,
            Category = row.Group,
            SubCategory = row.GroupName,
            SourceDocument = "VCodeMapData (auto, Excel 3 Cấp)",
            IsActive = true
        };
        return _rms.Add(rm, ResourceMasterService.IdRange.Standard);
    }

    /// <summary>
    /// Khóa NCC: slug phần tên trước dấu phẩy đầu tiên (tối đa 40 ký tự) + 8 ký tự hash của
    /// toàn bộ tên (kèm thông tin phân biệt nếu có).
    /// </summary>
    private static string? BuildSupplierKey(string? supplierText, string? distinguishingExtra = null)
    {
        if (string.IsNullOrWhiteSpace(supplierText)) return null;
        var main = supplierText.Trim();
        var slug = Slugify(main.Split(',')[0].Trim());
        if (slug.Length > 40) slug = slug.Substring(0, 40).TrimEnd('-');
        var hash = Sha1Hash8(string.IsNullOrWhiteSpace(distinguishingExtra)
            ? main
            : main + "||" + distinguishingExtra.Trim());
        return !string.IsNullOrEmpty(slug) ? slug + "-" + hash : hash;
    }

    /// <summary>
    /// Removes accents, lower-cases, collapses each run of characters other than a–z and 0–9 into
    /// one hyphen, and trims the end hyphens. "Xã Đông A" becomes "xa-dong-a".
    /// </summary>
    private static string Slugify(string s)
    {
        var noAccent = StripAccents(s).ToLowerInvariant();
        var slug = Regex.Replace(noAccent, @"[^a-z0-9]+", "-").Trim('-');
        return slug;
    }

    /// <summary>
    /// 'đ' and 'Đ' are replaced by hand because FormD decomposition does not split them into a base
    /// letter plus a mark. Other marks are dropped after decomposition.
    /// </summary>
    private static string StripAccents(string s)
    {
        if (string.IsNullOrWhiteSpace(s)) return "";
        s = s.Replace('đ', 'd').Replace('Đ', 'D');
        var normalized = s.Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(normalized.Length);
        foreach (var c in normalized)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                sb.Append(c);
        }
        return sb.ToString().Normalize(NormalizationForm.FormC);
    }

    /// <summary>
    /// Takes only the first 4 bytes of the SHA-1 digest as 8 lowercase hex characters. It is a
    /// short distinguisher used inside keys.
    /// </summary>
    private static string Sha1Hash8(string input)
    {
        using var sha1 = System.Security.Cryptography.SHA1.Create();
        var bytes = sha1.ComputeHash(Encoding.UTF8.GetBytes(input ?? ""));
        var sb = new StringBuilder();
        foreach (var b in bytes.Take(4)) sb.Append(b.ToString("x2"));
        return sb.ToString();
    }

    // ══════════════════════════════════════════════════════════════════════
    //  Phân tích và nạp "Bảng giá NCC đã khớp AliasId" (sheet BangGia)
    // ══════════════════════════════════════════════════════════════════════

    /// <summary>Khóa so khớp tên cột: đã bỏ dấu, viết thường, bỏ khoảng trắng.</summary>
    private static string HeaderKey(string s) =>
        Regex.Replace(PricePackageNaming.StripAccents(s).ToLowerInvariant(), @"\s+", "");

    /// <summary>
    /// Vai trò logic của một cột trong file báo giá NCC đã khớp AliasId.
    /// Thứ tự cột giữa các file có thể khác nhau, phần mềm nhận cột theo tên tiêu đề, không theo số thứ tự.
    /// </summary>
    private enum QCol
    {
        Region, Ward, Name, Unit, Standard, Spec, Supplier, Origin,
        Price, Terms, Transport, Note, PdfPage, Alias, Status, AliasPrice, ConvNote,
    }

    /// <summary>
    /// A Required column that is missing from the header makes ImportSupplierQuotes throw, and
    /// PeekSupplierQuote list it as missing.
    /// </summary>
    private sealed record QColDef(QCol Col, string Canonical, string[] Synonyms, bool Required);

    /// <summary>
    /// Five roles are required: name, unit, ex-VAT price, AliasId and match status. The rest are
    /// read when present and default to "" or 0 otherwise.
    /// </summary>
    private static readonly QColDef[] QuoteColumns =
    {
        new(QCol.Region, "Vùng", System.Array.Empty<string>(), false),
        new(QCol.Ward, "Xã/Phường", new[] { "Phường/Xã" }, false),
        new(QCol.Name, "Tên vật liệu/loại vật liệu xây dựng", new[] { "Tên vật liệu" }, true),
        new(QCol.Unit, "Đơn vị tính", new[] { "ĐVT" }, true),
        new(QCol.Standard, "Tiêu chuẩn kỹ thuật", System.Array.Empty<string>(), false),
        new(QCol.Spec, "Quy cách", System.Array.Empty<string>(), false),
        new(QCol.Supplier, "Nhà sản xuất/kinh doanh", System.Array.Empty<string>(), false),
        new(QCol.Origin, "Xuất xứ", System.Array.Empty<string>(), false),
        new(QCol.Price, "Giá chưa VAT (đ)", new[] { "Giá chưa VAT", "Giá (chưa có VAT)" }, true),
        new(QCol.Terms, "Điều kiện thương mại", System.Array.Empty<string>(), false),
        new(QCol.Transport, "Vận chuyển", System.Array.Empty<string>(), false),
        new(QCol.Note, "Ghi chú", System.Array.Empty<string>(), false),
        new(QCol.PdfPage, "Trang PDF gốc", System.Array.Empty<string>(), false),
        new(QCol.Alias, "AliasId (đã khớp)", new[] { "AliasId" }, true),
        new(QCol.Status, "Trạng thái khớp", System.Array.Empty<string>(), true),
        new(QCol.AliasPrice, "Giá theo ĐVT AliasId (đ)", new[] { "Giá theo ĐVT AliasId" }, false),
        new(QCol.ConvNote, "Cách quy đổi", System.Array.Empty<string>(), false),
    };

    /// <summary>
    /// Đọc dòng tiêu đề: vai trò cột → số cột (cột đầu tiên thắng). Cột "Giá quy đổi..." cũ
    /// không còn đọc, chỉ ghi tên vào <paramref name="legacy"/>.
    /// </summary>
    private static Dictionary<QCol, int> ReadHeaderMap(IXLWorksheet ws, out List<string> legacy)
    {
        legacy = new List<string>();
        var byKey = new Dictionary<string, QCol>();
        foreach (var def in QuoteColumns)
        {
            byKey[HeaderKey(def.Canonical)] = def.Col;
            foreach (var synonym in def.Synonyms)
                byKey[HeaderKey(synonym)] = def.Col;
        }

        var map = new Dictionary<QCol, int>();
        var lastColumn = ws.LastColumnUsed()?.ColumnNumber() ?? 0;
        for (var col = 1; col <= lastColumn; col++)
        {
            var header = CleanText(GetString(ws, 1, col));
            if (header.Length == 0) continue;
            var key = HeaderKey(header);
            if (byKey.TryGetValue(key, out var qcol))
            {
                if (!map.ContainsKey(qcol)) map[qcol] = col;
            }
            else if (key.StartsWith("giaquydoi", System.StringComparison.Ordinal))
            {
                legacy.Add(header);
            }
        }
        return map;
    }

    /// <summary>Mức của một dòng có vấn đề.</summary>
    public enum IssueLevel { Skipped, Warning }

    /// <summary>Dòng cần sửa lại trong file nhập — kèm lý do cụ thể.</summary>
    public sealed class RowIssue
    {
        public int Row { get; init; }
        public IssueLevel Level { get; init; }
        public string Category { get; init; } = "";
        public string Reason { get; init; } = "";
        public string Name { get; init; } = "";
        public string Unit { get; init; } = "";
        public double Price { get; init; }
        public string AliasIds { get; init; } = "";
    }

    public sealed class SupplierQuoteResult
    {
        public string? DetectedProvinceCode { get; set; }
        public string? DetectedProvinceName { get; set; }
        public System.DateTime? DetectedPeriod { get; set; }
        public string? PackageId { get; set; }
        /// <summary>Dòng giá đã nạp vào bảng giá.</summary>
        public int Inserted { get; set; }
        /// <summary>Dòng sheet có trạng thái "Đã khớp".</summary>
        public int SourceRowsMatched { get; set; }
        /// <summary>Dòng sheet thực sự nạp, khác Inserted khi 1 dòng nhiều AliasId.</summary>
        public int SourceRowsImported { get; set; }
        /// <summary>
        /// Counts entries created from rows with more than one AliasId. A row with three aliases
        /// adds 3 here and 3 to Inserted.
        /// </summary>
        public int AliasesExploded { get; set; }
        public List<RowIssue> Issues { get; } = new();
        /// <summary>
        /// Sorted and deduplicated ignoring case, so the summary lists each unknown AliasId once,
        /// in order.
        /// </summary>
        public SortedSet<string> UnknownAliases { get; } = new(System.StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Dòng không nạp vì trạng thái khác "Đã khớp", đếm theo nhóm trạng thái.
        /// </summary>
        public Dictionary<string, int> SkippedByStatus { get; } = new(System.StringComparer.OrdinalIgnoreCase);
        public List<string> LegacyColumns { get; } = new();
        /// <summary>
        /// Set by Import from RemovePackageRows, after this reader has finished.
        /// </summary>
        public int ReplacedRows { get; set; }

        public int SkippedCount => Issues.Count(i => i.Level == IssueLevel.Skipped);
        public int WarningCount => Issues.Count(i => i.Level == IssueLevel.Warning);

        /// <summary>
        /// Builds a headline line and then adds only the non-empty extra lines, formatting counts
        /// with the vi-VN culture.
        /// </summary>
        public string Describe()
        {
            var inv = System.Globalization.CultureInfo.GetCultureInfo("vi-VN");
            var period = DetectedPeriod?.ToString("MM/yyyy", inv) ?? "?";
            var list = new List<string>
            {
                $"Bảng giá {DetectedProvinceName} ({DetectedProvinceCode}), tháng {period}: " +
                $"nạp {SourceRowsImported.ToString("N0", inv)}/{SourceRowsMatched.ToString("N0", inv)} dòng Đã khớp, " +
                $"thành {Inserted.ToString("N0", inv)} dòng giá.",
            };
            if (ReplacedRows > 0) list.Add($"Đã thay {ReplacedRows.ToString("N0", inv)} dòng giá cũ của tháng này.");
            if (SkippedCount > 0)
                list.Add($"Bỏ qua {SkippedCount.ToString("N0", inv)} dòng: {CountByCategory(IssueLevel.Skipped, inv)}.");
            if (WarningCount > 0)
                list.Add($"Cảnh báo {WarningCount.ToString("N0", inv)} dòng: {CountByCategory(IssueLevel.Warning, inv)}.");
            if (SkippedByStatus.Count > 0)
                list.Add($"Không nạp theo trạng thái: {string.Join(", ", SkippedByStatus.Select(kv => kv.Key + " " + kv.Value.ToString("N0", inv)))}.");
            if (UnknownAliases.Count > 0)
                list.Add($"{UnknownAliases.Count} AliasId chưa có trong danh mục (giá chưa dùng được khi lập dự toán): {string.Join(", ", UnknownAliases.Take(8))}{(UnknownAliases.Count > 8 ? ", ..." : "")}.");
            if (LegacyColumns.Count > 0)
                list.Add($"File còn cột quy đổi cũ ({string.Join("; ", LegacyColumns)}), phần mềm không đọc các cột này. Gộp vào cột \"Giá theo ĐVT AliasId (đ)\".");
            return string.Join("\n", list);
        }

        /// <summary>
        /// Groups issues of one level by category, most frequent first, such as "Thiếu giá 5, ĐVT
        /// chưa quy đổi 2".
        /// </summary>
        private string CountByCategory(IssueLevel level, System.Globalization.CultureInfo inv) =>
            string.Join(", ", Issues.Where(i => i.Level == level)
                .GroupBy(i => i.Category)
                .OrderByDescending(g => g.Count())
                .Select(g => $"{g.Key} {g.Count().ToString("N0", inv)}"));
    }

    /// <summary>
    /// Values set here take precedence over the province and period parsed from the file name.
    /// </summary>
    public sealed class SupplierQuoteOptions
    {
        public Province? Province { get; set; }
        public System.DateTime? Period { get; set; }
    }

    /// <summary>Thông tin file bảng giá NCC đã khớp, đủ để chọn ghi đè hay thêm vào
    /// mà KHÔNG nạp giá gì cả.</summary>
    public sealed class SupplierQuotePreview
    {
        public bool IsSupplierQuoteFile { get; init; }
        /// <summary>
        /// Defaults to 1 but is overwritten with the revision parsed from the file name.
        /// </summary>
        public int Revision { get; init; } = 1;
        public Province? Province { get; init; }
        public System.DateTime? Period { get; init; }
        public int DataRows { get; init; }
        public List<string> MissingColumns { get; init; } = new();
        public List<string> LegacyColumns { get; init; } = new();
    }

    /// <summary>
    /// Nhận diện nhanh một file bảng giá NCC đã khớp mà KHÔNG nạp gì.
    /// </summary>
    public static SupplierQuotePreview PeekSupplierQuote(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            throw new FileNotFoundException("Không tìm thấy file Excel.", path);

        // The success flag is not checked. Unparsed outputs end up as the preview's null or
        // default values.
        PricePackageNaming.TryParseFileName(path, out var nameProvince, out var namePeriod, out var nameRevision);

        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var wb = new XLWorkbook(stream);
        var ws = FindSheet(wb, SheetBangGia);
        var isQuote = ws != null
            && FindSheet(wb, SheetThongTin) == null
            && LooksLikeSupplierQuoteSheet(ws);
        if (!isQuote)
            return new SupplierQuotePreview { IsSupplierQuoteFile = false, Province = nameProvince, Period = namePeriod, Revision = nameRevision };

        // A used range only up to row 1 reports 0 data rows. DataRows counts every row below the
        // header, including blank-status rows that import would skip.
        var map = ReadHeaderMap(ws!, out var legacy);
        var last = ws!.LastRowUsed()?.RowNumber() ?? 1;
        return new SupplierQuotePreview
        {
            IsSupplierQuoteFile = true,
            Province = nameProvince,
            Period = namePeriod,
            Revision = nameRevision,
            DataRows = System.Math.Max(0, last - 1),
            MissingColumns = QuoteColumns.Where(d => d.Required && !map.ContainsKey(d.Col)).Select(d => d.Canonical).ToList(),
            LegacyColumns = legacy,
        };
    }

    /// <summary>
    /// Resolves province and period, checks the header, then imports only rows whose status starts
    /// with "Đã khớp". Each such row is checked for aliases, units and price, and one entry is
    /// added per AliasId.
    /// </summary>
    private void ImportSupplierQuotes(
        IXLWorksheet ws, List<PriceEntry> sink, ImportResult result, string filePath,
        SupplierQuoteOptions? options)
    {
        var sr = result.SupplierQuotes;
        var fileName = Path.GetFileName(filePath);

        PricePackageNaming.TryParseFileName(filePath, out var nameProvince, out var namePeriod, out _);
        var province = options?.Province ?? nameProvince;
        var period = options?.Period ?? namePeriod;
        // Fails before any row is read, so nothing is added to the sink for this sheet.
        if (province == null || !period.HasValue)
            throw new System.InvalidOperationException(
                "Chưa xác định được tỉnh hoặc kỳ giá của file.\n" +
                "Đặt tên file theo mẫu TênTỉnh_YYYYMM_BangGiaVLXD, hoặc chọn tỉnh và kỳ giá trong hộp nhập giá.");

        // All entries share this month-start date and one package id, which Import later uses to
        // replace an earlier load of the same package.
        var effective = PricePackageNaming.MonthStart(period.Value);
        var provinceCode = province.Code;
        var packageId = PricePackageNaming.PackageId(provinceCode, effective);

        sr.DetectedProvinceCode = provinceCode;
        sr.DetectedProvinceName = province.Name;
        sr.DetectedPeriod = effective;
        sr.PackageId = packageId;
        result.DetectedProvinceCode = provinceCode;
        result.DetectedProvinceName = province.Name;

        var map = ReadHeaderMap(ws, out var legacy);
        sr.LegacyColumns.AddRange(legacy);
        var missing = QuoteColumns.Where(d => d.Required && !map.ContainsKey(d.Col)).Select(d => d.Canonical).ToList();
        // Missing required columns abort the whole sheet rather than skipping rows one by one.
        if (missing.Count > 0)
            throw new System.InvalidOperationException(
                "Sheet BangGia thiếu cột: " + string.Join(", ", missing) + ".\n" +
                "Sửa dòng tiêu đề theo tài liệu quy định cột rồi nhập lại.");

        // An optional column absent from the header reads as "" or 0 on every row.
        string Cell(int r, QCol c) => map.TryGetValue(c, out var x) ? CleanText(GetString(ws, r, x)) : "";
        double Price(int r, QCol c) => map.TryGetValue(c, out var x) ? GetPrice(ws, r, x) : 0d;
        var vi = System.Globalization.CultureInfo.GetCultureInfo("vi-VN");

        var lastRow = ws.LastRowUsed()?.RowNumber() ?? 0;
        for (int r = 2; r <= lastRow; r++)
        {
            // Chỉ dòng có trạng thái "Đã khớp" mới đem giá vào phần mềm.
            var status = Cell(r, QCol.Status);
            // Rows with an empty status are ignored without being counted anywhere.
            if (status.Length == 0) continue;
            // Non-matching statuses are tallied under a shortened key, so "Chưa khớp — thiếu ĐVT"
            // and "Chưa khớp, …" count together.
            if (!status.StartsWith("Đã khớp", System.StringComparison.OrdinalIgnoreCase))
            {
                var key = StatusKey(status);
                sr.SkippedByStatus[key] = sr.SkippedByStatus.TryGetValue(key, out var n) ? n + 1 : 1;
                continue;
            }
            sr.SourceRowsMatched++;

            var name = Cell(r, QCol.Name);
            var rawUnit = Cell(r, QCol.Unit);
            var priceRaw = Price(r, QCol.Price);

            // Ô AliasId có thể chứa nhiều AliasId trên một dòng.
            var aliases = SplitAliases(Cell(r, QCol.Alias));

            // The local function captures the current row's values, so every issue on this row
            // carries the same name, unit, price and aliases.
            RowIssue Issue(string category, string reason, IssueLevel level = IssueLevel.Skipped) =>
                new()
                {
                    Row = r, Level = level, Category = category, Reason = reason,
                    Name = name, Unit = rawUnit, Price = priceRaw, AliasIds = string.Join(", ", aliases),
                };

            if (aliases.Count == 0)
            {
                sr.Issues.Add(Issue("Thiếu AliasId", "Trạng thái Đã khớp nhưng ô AliasId trống", IssueLevel.Skipped));
                continue;
            }
            // Một dòng nhiều AliasId thì các AliasId phải cùng ĐVT.
            var aliasUnits = aliases.Select(AliasUnit).ToList();
            if (aliasUnits.Where(u => u.Length > 0).Select(NormalizeUnit).Distinct().Count() > 1)
            {
                sr.Issues.Add(Issue("AliasId khác ĐVT trên cùng dòng",
                    "Các AliasId trên dòng có ĐVT khác nhau (" + string.Join(", ", aliasUnits.Where(u => u.Length > 0).Distinct()) + "), tách thành nhiều dòng",
                    IssueLevel.Skipped));
                continue;
            }
            var aliasUnit = aliasUnits.FirstOrDefault(u => u.Length > 0) ?? "";
            // When no alias unit is known, the row's own unit is accepted as is.
            var unitAligned = aliasUnit.Length == 0 || UnitsEquivalent(rawUnit, aliasUnit);

            double priceAmt;
            bool priceConverted;
            var aliasPrice = Price(r, QCol.AliasPrice);
            // A converted price is preferred. It is rejected only when the units differ and it
            // equals the raw price within half a đồng, which shows the original was copied
            // unconverted. "Converted" means the two prices differ by at least 0.5.
            if (aliasPrice > 0)
            {
                if (!unitAligned && priceRaw > 0 && System.Math.Abs(aliasPrice - priceRaw) < 0.5)
                {
                    // Cột quy đổi chép nguyên giá gốc trong khi ĐVT khác ĐVT của AliasId.
                    sr.Issues.Add(Issue("Cột quy đổi chép nguyên giá gốc",
                        $"ĐVT '{rawUnit}' khác ĐVT của AliasId ({aliasUnit}) nhưng giá quy đổi bằng giá gốc", IssueLevel.Skipped));
                    continue;
                }
                priceAmt = aliasPrice;
                priceConverted = System.Math.Abs(aliasPrice - priceRaw) >= 0.5;
            }
            else
            {
                // Without a converted price, the raw price must be positive and its unit
                // equivalent to the alias unit.
                if (priceRaw <= 0)
                {
                    sr.Issues.Add(Issue("Thiếu giá", "Ô giá chưa VAT trống hoặc không phải số", IssueLevel.Skipped));
                    continue;
                }
                if (!unitAligned)
                {
                    sr.Issues.Add(Issue("ĐVT chưa quy đổi",
                        $"ĐVT '{rawUnit}' khác ĐVT của AliasId ({aliasUnit}), chưa có giá quy đổi", IssueLevel.Skipped));
                    continue;
                }
                priceAmt = priceRaw;
                priceConverted = false;
            }

            // Entries are stored in the alias's unit when that unit is known. Otherwise the row's
            // unit is used.
            var priceUnit = aliasUnit.Length > 0 ? aliasUnit : rawUnit;
            // For example, a price of 85 is rejected, since it may be an amount written in
            // thousands of đồng.
            if (priceAmt < MinPlausiblePrice)
            {
                // Giá quá nhỏ: có thể đang nhập theo nghìn đồng, không tạo dòng giá.
                sr.Issues.Add(Issue("Giá dưới 100 đ",
                    $"Giá {priceAmt.ToString("#,##0.###", vi)} đ/{priceUnit}, có thể đang nhập theo nghìn đồng", IssueLevel.Skipped));
                continue;
            }

            string? region = null;
            var regionRaw = Cell(r, QCol.Region);
            if (regionRaw.Length > 0)
            {
                // "Vùng ii" normalizes to "II" and is accepted. "Vùng 2" gives "2", which is
                // reported as a warning while the price is imported with a null region.
                var rg = NormalizeRegion(regionRaw);
                if (rg == "I" || rg == "II" || rg == "III" || rg == "IV") region = rg;
                else
                    sr.Issues.Add(Issue("Vùng không hợp lệ",
                        "Cột Vùng ghi '" + regionRaw + "', chỉ nhận Vùng I, II, III, IV (đã bỏ giá trị này, vẫn nạp giá)",
                        IssueLevel.Warning));
            }

            var wardRaw = Cell(r, QCol.Ward);
            // Ward text becomes a slug, so "Xã Đông A" is stored as "xa-dong-a".
            string? wardCode = wardRaw.Length > 0 ? Slugify(wardRaw) : null;

            var standard = Cell(r, QCol.Standard);
            var spec = Cell(r, QCol.Spec);
            var supplier = Cell(r, QCol.Supplier);
            var origin = Cell(r, QCol.Origin);
            var terms = Cell(r, QCol.Terms);
            var transport = Cell(r, QCol.Transport);
            var note = Cell(r, QCol.Note);
            var pdfPage = Cell(r, QCol.PdfPage);
            var convNote = Cell(r, QCol.ConvNote);

            // The note keeps the original price and unit first when a converted price was used,
            // then the conversion note, the PDF page and the free note, joined with " | ".
            var noteParts = new List<string>();
            if (priceConverted)
                noteParts.Add("Giá gốc " + priceRaw.ToString("#,##0.###", vi) + " đ/" + rawUnit);
            if (convNote.Length > 0) noteParts.Add(convNote);
            if (pdfPage.Length > 0) noteParts.Add("Trang PDF gốc: " + pdfPage);
            if (note.Length > 0) noteParts.Add(note);
            string? priceNote = noteParts.Count > 0 ? string.Join(" | ", noteParts) : null;

            // Transport and terms go into the hash, so one supplier quoting different delivery
            // terms gets separate keys that share the same slug.
            var supplierKey = BuildSupplierKey(supplier, transport + "|" + terms);
            foreach (var alias in aliases)
            {
                // A single target code becomes the ResourceId. With zero or several targets, the
                // AliasId itself is stored as ResourceId. Only the zero-target case is listed as
                // unknown.
                var targets = _aliasMap.GetVCodes(alias);
                if (targets.Count == 0) sr.UnknownAliases.Add(alias);
                var targetCode = targets.Count == 1 ? targets[0] : alias;
                var res = targets.Count == 1 ? _rms.GetById(targets[0]) : null;
                sink.Add(new PriceEntry
                {
                    Type = res?.Type ?? InferTypeFromPrefix(targetCode),
                    ResourceId = targetCode,
                    ResourceName = name.Length > 0 ? name : (res?.Name ?? alias),
                    Unit = priceUnit,
                    AliasId = alias,
                    ProvinceCode = provinceCode,
                    WardCode = wardCode,
                    Region = region,
                    SupplierName = supplier.Length > 0 ? supplier : null,
                    SupplierKey = supplierKey,
                    TechnicalStandard = standard.Length > 0 ? standard : null,
                    Specification = spec.Length > 0 ? spec : null,
                    Origin = origin.Length > 0 ? origin : null,
                    CommercialTerms = terms.Length > 0 ? terms : null,
                    Transport = transport.Length > 0 ? transport : null,
                    EffectiveFrom = effective,
                    UnitPriceExVat = System.Math.Round(priceAmt, System.MidpointRounding.AwayFromZero),
                    UnitPriceIncVat = System.Math.Round(priceAmt, System.MidpointRounding.AwayFromZero),
                    Currency = "VND",
                    SourceDocument = fileName,
                    PublishedDate = effective,
                    ImportedBy = "Excel bảng giá tháng đã khớp AliasId",
                    PackageId = packageId,
                    PriceNote = priceNote,
                });
                sr.Inserted++;
                if (aliases.Count > 1) sr.AliasesExploded++;
            }
            // Counted once per source row, however many aliases it expanded into.
            sr.SourceRowsImported++;
        }
    }

    /// <summary>
    /// Ghi báo cáo "các dòng cần sửa" ra file Excel, để người dùng mở ra sửa
    /// rồi nhập lại.
    /// </summary>
    public static void SaveIssuesToExcel(string path, SupplierQuoteResult r, string sourceFileName)
    {
        using var wb = new XLWorkbook();
        var ws = wb.Worksheets.Add("DongCanSua");
        var headers = new[] { "Dòng Excel", "Mức", "Nhóm lỗi", "Tên vật liệu", "ĐVT", "Giá chưa VAT (đ)", "AliasId", "Chi tiết" };
        for (var c = 0; c < headers.Length; c++) ws.Cell(1, c + 1).Value = headers[c];
        int rr = 2;
        foreach (var i in r.Issues.OrderBy(x => x.Row))
        {
            ws.Cell(rr, 1).Value = i.Row;
            ws.Cell(rr, 2).Value = i.Level == IssueLevel.Skipped ? "Bỏ qua" : "Cảnh báo";
            ws.Cell(rr, 3).Value = i.Category;
            ws.Cell(rr, 4).Value = i.Name;
            ws.Cell(rr, 5).Value = i.Unit;
            ws.Cell(rr, 6).Value = i.Price;
            ws.Cell(rr, 7).Value = i.AliasIds;
            ws.Cell(rr, 8).Value = i.Reason;
            rr++;
        }
        var head = ws.Range(1, 1, 1, headers.Length);
        head.Style.Font.Bold = true;
        head.Style.Font.FontColor = XLColor.White;
        head.Style.Fill.BackgroundColor = XLColor.FromHtml("#1F4E78");
        ws.Style.Font.FontName = "Arial";
        ws.Column(6).Style.NumberFormat.Format = "#,##0.###";
        ws.SheetView.FreezeRows(1);
        ws.Range(1, 1, System.Math.Max(1, rr - 1), headers.Length).SetAutoFilter();
        ws.Column(1).Width = 10; ws.Column(2).Width = 10; ws.Column(3).Width = 30;
        ws.Column(4).Width = 50; ws.Column(5).Width = 8; ws.Column(6).Width = 16;
        ws.Column(7).Width = 36; ws.Column(8).Width = 70;

        var ws2 = wb.Worksheets.Add("TomTat");
        ws2.Cell(1, 1).Value = "File nguồn"; ws2.Cell(1, 2).Value = sourceFileName;
        ws2.Cell(2, 1).Value = "Kết quả"; ws2.Cell(2, 2).Value = r.Describe();
        ws2.Cell(2, 2).Style.Alignment.WrapText = true;
        ws2.Column(1).Width = 14; ws2.Column(2).Width = 120;
        wb.SaveAs(path);
    }

    /// <summary>
    /// Collapses every whitespace run, including line breaks inside cells, into one space and trims
    /// the result.
    /// </summary>
    private static string CleanText(string s) => Regex.Replace(s ?? "", @"\s+", " ").Trim();

    /// <summary>
    /// Một dòng có thể chứa nhiều AliasId (cách nhau bằng dấu phẩy, chấm phẩy hoặc xuống dòng).
    /// </summary>
    private static List<string> SplitAliases(string raw) =>
        raw.Split(new[] { ',', ';', '\n', '\r' }, System.StringSplitOptions.RemoveEmptyEntries)
            .Select(a => a.Trim())
            .Where(a => a.Length > 0)
            .Distinct(System.StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>Nhóm trạng thái lấy phần trước dấu gạch/dấu phân cách đầu tiên của ô.</summary>
    private static string StatusKey(string status)
    {
        var cut = status.IndexOfAny(new[] { '—', '–', ',', '(', ':' });
        var head = (cut > 0 ? status.Substring(0, cut) : status).Trim().TrimEnd('-').Trim();
        if (head.Length == 0) head = status;
        return head.Length <= 40 ? head : head.Substring(0, 40);
    }

    /// <summary>ĐVT của một AliasId: lấy từ bảng ánh xạ, nếu không có thì theo hậu tố sau dấu '_'.</summary>
    private string AliasUnit(string alias)
    {
        var fromMap = _aliasMap.GetCanonicalUnit(alias);
        if (!string.IsNullOrWhiteSpace(fromMap)) return fromMap.Trim();

        var i = alias.LastIndexOf('_');
        return (i >= 0 ? alias.Substring(i + 1) : "").ToUpperInvariant() switch
        {
            "KG" => "kg",
            "M3" => "m³",
            "M2" => "m²",
            "M" => "m",
            "LIT" => "lít",
            "VIEN" => "viên",
            "TAN" => "tấn",
            "CAI" => "cái",
            "BO" => "bộ",
            "CAY" => "cây",
            "THANH" => "thanh",
            "DOI" => "đôi",
            "CUON" => "cuộn",
            "CHAI" => "chai",
            _ => "",
        };
    }

    /// <summary>Giá (đồng) dưới ngưỡng này coi là nhập sai đơn vị, không nạp.</summary>
    public const double MinPlausiblePrice = 100d;

    /// <summary>Chuẩn hóa ĐVT để so sánh đúng "KG" với "kg", "m³" với "m3" — bỏ dấu, viết thường.</summary>
    private static string NormalizeUnit(string unit)
    {
        var s = (unit ?? "").Replace('³', '3').Replace('²', '2');
        s = PricePackageNaming.StripAccents(s).ToLowerInvariant();
        s = Regex.Replace(s, @"[\s\.]", "");
        return s switch
        {
            "m3" or "khoi" or "metkhoi" => "m3",
            "m2" or "metvuong" => "m2",
            "md" or "met" or "metdai" or "m" => "m",
            "lit" or "l" => "lit",
            "kg" or "ki" or "kilogam" => "kg",
            "cai" or "chiec" => "cai",
            _ => s,
        };
    }

    /// <summary>Hai ĐVT cùng nghĩa sau chuẩn hóa (vd. "khối" và "m³", "l" và "lít").</summary>
    private static bool UnitsEquivalent(string a, string b)
    {
        var x = NormalizeUnit(a);
        return x.Length > 0 && x == NormalizeUnit(b);
    }

    /// <summary>Chấp nhận "I" và "Vùng I".</summary>
    private static string NormalizeRegion(string raw)
    {
        var s = (raw ?? "").Trim();
        if (s.Length == 0) return "";
        if (s.StartsWith("VÙNG", System.StringComparison.OrdinalIgnoreCase)) s = s.Substring("VÙNG".Length).Trim();
        return s.ToUpperInvariant();
    }
}
