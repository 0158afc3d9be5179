/*
 * Immutable export payload: a title, a subtitle, a generation timestamp and an ordered list of
 * tables.
 */
namespace TorreNex.Application.Reports;

public sealed record ReportExportDocument(
    string Title,
    string Subtitle,
    DateTime GeneratedAt,
    IReadOnlyList<ReportExportTable> Tables);
