/*
 * Exports a clash test definition to PDF and reads the file back with PdfPig to check its layout.
 * One result group of 90 clash items is enough to push the table past a single page. The test can
 * then check what the first and the last page each carry.
 */
using System.Text;
using GalvoFen.Clash;
using GalvoFen.Models;
using UglyToad.PdfPig;
using Xunit;

namespace GalvoFen.Tests.Stubs;

/// <summary>The clash report written through the QuestPDF stand-in (stubs/QuestPDF).</summary>
public class ReportPdfTests
{
    /// <summary>
    /// Normalizes to composed form and strips every whitespace character, so assertions don't
    /// depend on how the PDF text splits words or encodes accented letters. This is why the
    /// expected strings contain no spaces.
    /// </summary>
    static string PageText(PdfDocument pdf, int page) =>
        new string(pdf.GetPage(page).Text.Normalize(NormalizationForm.FormC).Where(c => !char.IsWhiteSpace(c)).ToArray());

    [Fact]
    public void Clash_report_is_a_pdf_with_title_values_and_a_long_table_on_two_pages()
    {
        var def = new ClashTestDefinition { Name = "KetCau-MEP", LastRunAt = new DateTime(2026, 3, 1) };
        var group = new ClashResultGroup { ModelPairLabel = "KC.ifc - MEP.ifc" };
        for (int i = 0; i < 90; i++)
            group.Items.Add(new ClashItem { GlobalIdA = 71000 + i, GlobalIdB = 82000 + i, Distance = 0.0125 });
        def.ResultGroups.Add(group);
        var path = Path.Combine(Path.GetTempPath(), $"clash_{Guid.NewGuid():N}.pdf");
        try
        {
            ClashPdfExporter.Export(def, path);

            // A PDF file starts with the ASCII bytes %PDF, so the first four bytes show a real PDF
            // was written.
            Assert.Equal("%PDF", Encoding.ASCII.GetString(File.ReadAllBytes(path), 0, 4));
            using var pdf = PdfDocument.Open(path);
            Assert.True(pdf.NumberOfPages >= 2);
            var first = PageText(pdf, 1);
            Assert.Contains("BÁOCÁOKIỂMTRAXUNGĐỘT", first);
            Assert.Contains("Test:KetCau-MEP", first);
            Assert.Contains("71000", first);
            var last = PageText(pdf, pdf.NumberOfPages);
            // The last item gets 82000 + 89 = 82089, so finding it shows the table ran on to the
            // final page.
            Assert.Contains("82089", last);
            Assert.Contains("CấukiệnA", last);          // the table header again on the last page
            Assert.Contains($"Trang{pdf.NumberOfPages}/{pdf.NumberOfPages}", last);
        }
        finally { File.Delete(path); }
    }
}
