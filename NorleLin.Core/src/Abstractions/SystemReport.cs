/*
 * Report record holding a timestamp, machine name, Windows version and titled sections of
 * label-value lines.
 */
namespace NorleLin.Core.Abstractions;

public sealed record SystemReport(
    DateTimeOffset GeneratedAt,
    string MachineName,
    string WindowsVersion,
    IReadOnlyList<ReportSection> Sections);

public sealed record ReportSection(
    string Title,
    IReadOnlyList<(string Label, string Value)> Lines);
