/*
 * Produces printed or PDF output: thermal receipts, A4 invoice PDFs, barcode sticker sheets,
 * report and customer statement PDFs, shift Z reports and payout slips, each returning a
 * PrintedDocumentResult.
 */
namespace TorreNex.Application.Printing;

using TorreNex.Application.Reports;

public interface IPrintingService
{
    Task<PrintedDocumentResult> PrintThermalReceiptAsync(ThermalReceiptDocument document, CancellationToken cancellationToken = default);
    Task<PrintedDocumentResult> GenerateA4InvoicePdfAsync(A4InvoiceDocument document, CancellationToken cancellationToken = default);
    Task<PrintedDocumentResult> GenerateBarcodeStickerSheetAsync(BarcodeStickerDocument document, CancellationToken cancellationToken = default);
    /// <summary>
    /// Only the report and customer statement PDFs accept an optional target file path; the other
    /// outputs take just the document.
    /// </summary>
    Task<PrintedDocumentResult> GenerateReportPdfAsync(ReportExportDocument document, string? targetFilePath = null, CancellationToken cancellationToken = default);
    Task<PrintedDocumentResult> GenerateCustomerStatementPdfAsync(CustomerStatementDocument document, string? targetFilePath = null, CancellationToken cancellationToken = default);
    Task<PrintedDocumentResult> PrintShiftZReportAsync(ShiftZReportDocument document, CancellationToken cancellationToken = default);
    Task<PrintedDocumentResult> PrintPayoutSlipAsync(PayoutSlipDocument document, CancellationToken cancellationToken = default);
}
