/*
 * Holds a titled table of string headers and string rows for report export.
 */
namespace TorreNex.Application.Reports;

public sealed record ReportExportTable(
    string Title,
    IReadOnlyList<string> Headers,
    IReadOnlyList<IReadOnlyList<string>> Rows);
