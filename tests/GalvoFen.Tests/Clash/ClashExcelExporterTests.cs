/*
 * Exports one clash test with a single result group of two pairs to a temporary workbook. It then
 * reopens the workbook with ClosedXML and looks for the expected texts in any cell of the first
 * sheet. The file is deleted whether or not the asserts pass.
 */
using ClosedXML.Excel;
using GalvoFen.Clash;
using GalvoFen.Models;
using Xunit;

namespace GalvoFen.Tests.Clash;

public class ClashExcelExporterTests
{
    [Fact]
    public void Report_lists_each_group_with_its_pairs_and_reads_back()
    {
        var def = new ClashTestDefinition { Name = "Kết cấu vs MEP", LastRunAt = new DateTime(2026, 12, 1, 9, 30, 0) };
        var g = new ClashResultGroup { ModelPairLabel = "KC ↔ MEP", Status = ClashStatus.Active };
        g.Items.Add(new ClashItem { GlobalIdA = 11, GlobalIdB = 22, IfcGuidA = "2O2Fr$t4X7Zf8NOew3FLOH", Distance = 0.05, Status = ClashStatus.New, Notes = "dời ống" });
        g.Items.Add(new ClashItem { GlobalIdA = 12, GlobalIdB = 23, Distance = 0.01, Status = ClashStatus.Resolved });
        def.ResultGroups.Add(g);
        var path = Path.Combine(Path.GetTempPath(), "galvofen-clash-" + Guid.NewGuid().ToString("N") + ".xlsx");
        try
        {
            ClashExcelExporter.Export(def, path);
            using var wb = new XLWorkbook(path);
            var ws = wb.Worksheet(1);
            // Cells are compared as strings, so the second pair's B id 23 is looked for as "23".
            // The group heading begins with its label and pair count, and each pair's status
            // appears by its enum name.
            var texts = ws.CellsUsed().Select(c => c.GetString()).ToList();
            Assert.Contains("Test: Kết cấu vs MEP", texts);
            Assert.Contains(texts, t => t.StartsWith("KC ↔ MEP - 2 cặp xung đột"));
            Assert.Contains("2O2Fr$t4X7Zf8NOew3FLOH", texts);
            Assert.Contains("23", texts);
            Assert.Contains("dời ống", texts);
            Assert.Contains("Resolved", texts);
        }
        finally { File.Delete(path); }
    }
}
