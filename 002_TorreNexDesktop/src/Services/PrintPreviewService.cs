/*
 * Shows generated print output in a modal PrintPreviewWindow owned by the main window. The window
 * is always created on the UI dispatcher thread, so callers on worker threads can use this
 * service.
 */
using TorreNex.Application.Printing;
using TorreNex.Desktop.Views.SystemSettings;
using System.Windows;
using System.Windows.Threading;

namespace TorreNex.Desktop.Services;

public sealed class PrintPreviewService : IPrintPreviewService
{
    private readonly IPrintingService _printingService;

    public PrintPreviewService(IPrintingService printingService)
    {
        _printingService = printingService;
    }

    public async Task<PrintedDocumentResult> ShowA4InvoicePreviewAsync(A4InvoiceDocument document, CancellationToken cancellationToken = default)
    {
        var result = await _printingService.GenerateA4InvoicePdfAsync(document, cancellationToken);
        // ShowDialog blocks inside the dispatcher callback, so this await finishes only when the
        // user closes the preview, and the PDF result is returned after that.
        await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
        {
            var previewWindow = new PrintPreviewWindow(result)
            {
                Owner = System.Windows.Application.Current.MainWindow
            };
            previewWindow.ShowDialog();
        });

        return result;
    }

    public void PreviewDocument(PrintedDocumentResult result)
    {
        // The synchronous Invoke keeps the caller waiting until the dialog closes.
        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            var previewWindow = new PrintPreviewWindow(result)
            {
                Owner = System.Windows.Application.Current.MainWindow
            };
            previewWindow.ShowDialog();
        });
    }
}
