/*
 * Contract for previewing an A4 invoice asynchronously, which can yield null, and for previewing
 * an already produced document.
 */
using TorreNex.Application.Printing;

namespace TorreNex.Desktop.Services;

public interface IPrintPreviewService
{
    Task<PrintedDocumentResult?> ShowA4InvoicePreviewAsync(A4InvoiceDocument document, CancellationToken cancellationToken = default);
    void PreviewDocument(PrintedDocumentResult result);
}
