/*
 * Exports a ReportExportDocument, the type the PDF report also takes, to Excel, optionally at a
 * given path.
 */
namespace TorreNex.Application.Reports;

using TorreNex.Application.Printing;

public interface IExcelReportExportService
{
    Task<PrintedDocumentResult> ExportReportAsync(ReportExportDocument document, string? targetFilePath = null, CancellationToken cancellationToken = default);
}
