/*
 * Turns a report document into an .xlsx workbook with one worksheet per table, then saves it to
 * the caller's path or to a generated name in the local documents folder. On each sheet, rows 1
 * and 2 repeat the document title and subtitle in merged cells, row 3 stays empty, row 4 holds
 * bold shaded headers, and data starts at row 5. Sheet names come from table titles and the
 * default file name from the document title. All work runs synchronously and returns a completed
 * task.
 */
using TorreNex.Application.Printing;
using TorreNex.Application.Reports;
using TorreNex.Infrastructure.Printing;
using ClosedXML.Excel;

namespace TorreNex.Infrastructure.Reports;

public sealed class ExcelReportExportService : IExcelReportExportService
{
    public Task<PrintedDocumentResult> ExportReportAsync(ReportExportDocument document, string? targetFilePath = null, CancellationToken cancellationToken = default)
    {
        using var workbook = new XLWorkbook();
        foreach (var table in document.Tables)
        {
            var worksheet = workbook.Worksheets.Add(CreateWorksheetName(table.Title, workbook));
            worksheet.Cell(1, 1).Value = document.Title;
            // The merge spans the header count, with a minimum of one column, so a table with no
            // headers still gets a one-cell title row.
            worksheet.Range(1, 1, 1, Math.Max(1, table.Headers.Count)).Merge().Style.Font.Bold = true;
            worksheet.Cell(2, 1).Value = document.Subtitle;
            worksheet.Range(2, 1, 2, Math.Max(1, table.Headers.Count)).Merge();

            for (var column = 0; column < table.Headers.Count; column++)
            {
                worksheet.Cell(4, column + 1).Value = table.Headers[column];
                worksheet.Cell(4, column + 1).Style.Font.Bold = true;
                worksheet.Cell(4, column + 1).Style.Fill.BackgroundColor = XLColor.FromHtml("#E5E7EB");
            }

            for (var row = 0; row < table.Rows.Count; row++)
            {
                for (var column = 0; column < table.Rows[row].Count; column++)
                {
                    // Each row is written to its own length, so a row longer than the headers
                    // spills past the header columns.
                    worksheet.Cell(row + 5, column + 1).Value = table.Rows[row][column];
                }
            }

            // This runs after every cell is filled, so the widths match the final contents.
            worksheet.Columns().AdjustToContents();
        }

        var path = ResolveOutputPath(targetFilePath, CreateFileStem(document.Title), "xlsx");
        workbook.SaveAs(path);
        // The path returned is the one actually written, either the caller's target or the
        // generated name.
        return Task.FromResult(new PrintedDocumentResult("ExcelReport", path, false, "Excel report generated."));
    }

    private static string ResolveOutputPath(string? targetFilePath, string defaultPrefix, string extension)
    {
        // With no target, the file gets a timestamped name from the title stem. A given target is
        // used unchanged, and only its parent folder is created.
        if (string.IsNullOrWhiteSpace(targetFilePath))
        {
            return LocalDocumentPath.CreatePath(defaultPrefix, extension);
        }

        var directoryPath = Path.GetDirectoryName(targetFilePath);
        if (!string.IsNullOrWhiteSpace(directoryPath))
        {
            Directory.CreateDirectory(directoryPath);
        }

        return targetFilePath;
    }

    private static string CreateWorksheetName(string title, XLWorkbook workbook)
    {
        // A table title is filtered with the file-name invalid set, which also contains path
        // separators, and the characters Excel forbids in sheet names, before being used as one.
        var safe = new string(title.Where(x => !Path.GetInvalidFileNameChars().Contains(x) && !"\\/?*[]:".Contains(x)).ToArray());
        // Sheet names are capped at 31 characters and must differ, so a repeated name gets a
        // number: "Sales", "Sales (2)".
        var name = string.IsNullOrWhiteSpace(safe) ? "Report" : safe;
        // For example, a 40-character title is cut to 31 characters. If that name is taken, the
        // 4-character suffix " (2)" joins the first 27 characters, keeping the total at 31, and
        // the count climbs until a free name turns up.
        var unique = name[..Math.Min(31, name.Length)];
        for (var copy = 2; workbook.Worksheets.Contains(unique); copy++)
        {
            var suffix = $" ({copy})";
            unique = name[..Math.Min(31 - suffix.Length, name.Length)] + suffix;
        }

        return unique;
    }

    private static string CreateFileStem(string title)
    {
        // Dashes replace characters rather than collapsing runs, so "Q1 / Sales" becomes
        // "q1---sales" and "Stock Summary" becomes "stock-summary".
        var safe = new string(title.ToLowerInvariant().Select(x => char.IsLetterOrDigit(x) ? x : '-').ToArray()).Trim('-');
        // An all-punctuation title leaves nothing, so it falls back to "report".
        return string.IsNullOrWhiteSpace(safe) ? "report" : safe;
    }
}
