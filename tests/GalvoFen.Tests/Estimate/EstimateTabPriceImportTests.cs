/*
 * Builds a small provincial price workbook with ClosedXML and imports it into a temporary
 * master.db through the three-tier importer. The tests check which rows are stored and with what
 * province, prices and start date. Row 1 is a header and data starts on row 2 of the sheet named
 * below.
 */
using ClosedXML.Excel;
using GalvoFen.Services;
using Xunit;

namespace GalvoFen.Tests.Estimate;

/// <summary>"Nhập giá Excel" (ExcelPriceImportDialog): a provincial (Cấp II) price sheet imported into master.db.</summary>
public class EstimateTabPriceImportTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "estui_" + Guid.NewGuid().ToString("N"));

    public EstimateTabPriceImportTests() => Directory.CreateDirectory(_dir);

    public void Dispose()
    {
        // No context is held in a field; each test disposes its own with using, and the pool clear
        // frees the file before the delete.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    [Fact]
    public void Provincial_sheet_rows_with_a_price_are_stored_for_their_province()
    {
        string xlsx = Path.Combine(_dir, "gia.xlsx");
        using (var wb = new XLWorkbook())
        {
            var ws = wb.AddWorksheet("2_CapII_Tinh");
            ws.Cell(1, 1).Value = "Mã tỉnh";
            // The columns are province code, province name, resource code, name, unit, supplier,
            // five blanks, then price before VAT in column 12 and after VAT in column 13. The
            // second row has no prices.
            object[][] rows =
            {
                new object[] { "01", "Hà Nội", "VL.X1", "Cát vàng", "m3", "NCC A", "", "", "", "", "", 100000, 110000 },
                new object[] { "01", "Hà Nội", "VL.X2", "Đá 1x2", "m3", "NCC A", "", "", "", "", "", "", "" },
            };
            for (int r = 0; r < rows.Length; r++)
                for (int c = 0; c < rows[r].Length; c++)
                    ws.Cell(r + 2, c + 1).Value = XLCellValue.FromObject(rows[r][c]);
            // The workbook is saved and disposed before the importer opens the file.
            wb.SaveAs(xlsx);
        }

        using var db = MasterDbContext.OpenOrCreate(Path.Combine(_dir, "master.db"));
        var aliases = new VCodeAliasMapService(db);
        var importer = new ThreeTierPriceExcelImporter(new PriceCatalogService(db, aliases), new ResourceMasterService(db), aliases);

        var result = importer.Import(xlsx);

        // One row is stored, the unpriced row is listed as skipped, and the province read from the
        // rows is "01".
        Assert.Equal(1, result.CapII.Inserted);
        Assert.Equal("01", result.DetectedProvinceCode);
        Assert.Single(result.CapII.SkippedNoPrice);
        var entry = Assert.Single(db.PriceEntries.Where(p => p.ResourceId == "VL.X1").ToList());
        Assert.Equal("01", entry.ProvinceCode);
        Assert.Equal(100000, entry.UnitPriceExVat);
        Assert.Equal(110000, entry.UnitPriceIncVat);
    }

    [Fact]
    public void A_period_typed_as_the_number_202502_takes_effect_on_1_February_2025()
    {
        string xlsx = Path.Combine(_dir, "gia.xlsx");
        using (var wb = new XLWorkbook())
        {
            var ws = wb.AddWorksheet("2_CapII_Tinh");
            ws.Cell(1, 1).Value = "Mã tỉnh";
            // Same layout, with the period as the number 202502 in column 16, after two more
            // blanks.
            object[] row = { "01", "Hà Nội", "VL.X1", "Cát vàng", "m3", "NCC A", "", "", "", "", "", 100000, 110000, "", "", 202502 };
            for (int c = 0; c < row.Length; c++)
                ws.Cell(2, c + 1).Value = XLCellValue.FromObject(row[c]);
            wb.SaveAs(xlsx);
        }

        using var db = MasterDbContext.OpenOrCreate(Path.Combine(_dir, "master.db"));
        var aliases = new VCodeAliasMapService(db);
        new ThreeTierPriceExcelImporter(new PriceCatalogService(db, aliases), new ResourceMasterService(db), aliases).Import(xlsx);

        var entry = Assert.Single(db.PriceEntries.Where(p => p.ResourceId == "VL.X1").ToList());
        // The number is read as year and month, giving the first day of that month.
        Assert.Equal(new DateTime(2025, 2, 1), entry.EffectiveFrom);
    }
}
