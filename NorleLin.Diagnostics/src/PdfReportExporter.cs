/*
 * Writes a SystemReport to a PDF file with QuestPDF, away from the calling thread. ExportPdfAsync
 * checks its inputs, then runs Build and saves the file inside Task.Run. Build lays out one A4
 * page template with a header (title, machine, Windows version, generation time), then one titled
 * two-column label/value table per report section, then a footer with page numbering. Write and
 * access errors come back as a failed Result with a French message; other exceptions fault the
 * returned task.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using NorleLin.Core.Abstractions;
using NorleLin.Core.Results;
using Microsoft.Extensions.Logging;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace NorleLin.Diagnostics;

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class PdfReportExporter : IReportExporter
{
    private readonly ILogger<PdfReportExporter> _logger;
    public PdfReportExporter(ILogger<PdfReportExporter> logger)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        // QuestPDF requires a license type to be set before it generates documents. This is a
        // global setting and is assigned again on every construction.
        QuestPDF.Settings.License = LicenseType.Community;
    }
    public Task<Result> ExportPdfAsync(string destinationPath, SystemReport report, CancellationToken cancellationToken = default)
    {
        // A null report throws at once, while an empty or blank path returns a failure Result
        // instead of throwing.
        ArgumentNullException.ThrowIfNull(report);
        if (string.IsNullOrWhiteSpace(destinationPath))
        {
            return Task.FromResult(Result.Failure("Aucun fichier de destination n'a été choisi."));
        }
        // Because the token is passed to Task.Run, an already cancelled token yields a cancelled
        // task without running the body. The check inside catches cancellation that happens before
        // the body starts, but GeneratePdf itself is not interrupted.
        return Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                Build(report).GeneratePdf(destinationPath);
                _logger.LogInformation("Rapport exporté vers « {Path} ».", destinationPath);
                return Result.Success();
            }
            catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
            {
                return Result.Failure("Impossible d'écrire le rapport : " + ex.Message);
            }
        }, cancellationToken);
    }
    private static IDocument Build(SystemReport report)
    {
        return Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(2, Unit.Centimetre);
                page.DefaultTextStyle(x => x.FontSize(10).FontFamily("Calibri"));
                page.Header().Column(column =>
                {
                    column.Item().Text("NorleLin — Rapport système").FontSize(18).SemiBold();
                    column.Item().Text(report.MachineName + " · " + report.WindowsVersion)
                        .FontSize(10).FontColor(Colors.Grey.Darken1);
                    // The "f" format gives the full date with short time in the current culture.
                    column.Item().Text($"Généré le {report.GeneratedAt:f}").FontSize(9).FontColor(Colors.Grey.Darken1);
                    column.Item().PaddingTop(8).LineHorizontal(1).LineColor(Colors.Grey.Lighten1);
                });
                page.Content().PaddingVertical(12).Column(column =>
                {
                    column.Spacing(16);
                    foreach (var section in report.Sections)
                    {
                        column.Item().Column(sectionColumn =>
                        {
                            sectionColumn.Item().Text(section.Title).FontSize(13).SemiBold();
                            sectionColumn.Item().PaddingTop(4).Table(table =>
                            {
                                // The label column takes two fifths of the width and the value
                                // column three fifths.
                                table.ColumnsDefinition(columns =>
                                {
                                    columns.RelativeColumn(2);
                                    columns.RelativeColumn(3);
                                });
                                // Cells fill left to right, so each label/value pair takes exactly
                                // one row of the two-column table.
                                foreach (var (label, value) in section.Lines)
                                {
                                    table.Cell().PaddingVertical(2).Text(label).FontColor(Colors.Grey.Darken2);
                                    table.Cell().PaddingVertical(2).Text(value);
                                }
                            });
                        });
                    }
                });
                page.Footer().AlignCenter().Text(text =>
                {
                    text.Span("Rapport local — aucune donnée transmise. ").FontSize(8).FontColor(Colors.Grey.Darken1);
                    // QuestPDF fills in the page number and total pages during layout, giving
                    // footers such as "2 / 5".
                    text.CurrentPageNumber().FontSize(8);
                    text.Span(" / ").FontSize(8);
                    text.TotalPages().FontSize(8);
                });
            });
        });
    }
}
