/*
 * Exports a report with one 60-line section to PDF, reopens the file with PdfSharp and checks its
 * header, page count and text, then checks that a blank path fails. Text pulls the strings out of
 * a page's content stream by walking its objects.
 */
using System.Text;
using NorleLin.Core.Abstractions;
using NorleLin.Diagnostics;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;
using PdfSharp.Pdf.IO;

namespace NorleLin.Tests;

public class PdfExportTests
{
    [Fact]
    public async Task Export_writes_a_pdf_whose_text_holds_every_line_and_the_page_count()
    {
        using var temp = new TempFolder();
        var path = Path.Combine(temp.Path, "rapport.pdf");
        // Sixty lines are expected to spill onto a second page.
        var lines = Enumerable.Range(1, 60).Select(i => ($"Volume {i}", $"{i} Go libres")).ToArray();
        var report = new SystemReport(DateTimeOffset.Now, "POSTE-01", "Windows 11 Pro", [new ReportSection("Disques", lines)]);

        var result = await new PdfReportExporter(NullLogger<PdfReportExporter>.Instance).ExportPdfAsync(path, report);

        Assert.True(result.IsSuccess);
        Assert.StartsWith("%PDF", Encoding.ASCII.GetString(File.ReadAllBytes(path), 0, 4));
        using var document = PdfReader.Open(path, PdfDocumentOpenMode.Import);
        Assert.True(document.PageCount >= 2);
        var text = string.Concat(document.Pages.Cast<PdfSharp.Pdf.PdfPage>().Select(Text));
        Assert.Contains("POSTE-01", text);
        Assert.Contains("Disques", text);
        Assert.Contains("Volume 60", text);
        Assert.Contains("60 Go libres", text);
        // Each page carries its number over the total, so the first page reads 1 / total.
        Assert.Contains($"1 / {document.PageCount}", text);
        Assert.True((await new PdfReportExporter(NullLogger<PdfReportExporter>.Instance).ExportPdfAsync(" ", report)).IsFailure);
    }

    private static string Text(PdfSharp.Pdf.PdfPage page)
    {
        var builder = new StringBuilder();
        // Strings can sit alone, inside nested sequences or among an operator's operands, so the
        // walk recurses through all three.
        void Walk(CObject item)
        {
            if (item is CString s) builder.Append(s.Value);
            else if (item is CSequence seq) foreach (var child in seq) Walk(child);
            else if (item is COperator op) foreach (var operand in op.Operands) Walk(operand);
        }

        Walk(ContentReader.ReadContent(page));
        return builder.ToString();
    }
}
