using TorreNex.Application.Abstractions;
using TorreNex.Application.Printing;
using UglyToad.PdfPig;
using Xunit;

namespace TorreNex.Tests;

public sealed class SalesPrintingTests
{
    [Fact]
    public async Task The_thermal_receipt_and_the_A4_invoice_name_the_invoice_number_and_totals()
    {
        await using var app = await TestApp.StartAsync();
        var printing = app.Get<IPrintingService>();

        var receipt = await printing.PrintThermalReceiptAsync(new ThermalReceiptDocument(
            "Rahman Pharmacy", "Dhaka", "POS-20250101-0001", DateTime.Now,
            [new ReceiptLineDocument("RX-NAPA-EXT", "Napa Extend 665mg", 3m, 15m, 45m)],
            Subtotal: 45m, Discount: 5m, Tax: 0m, Total: 40m, Paid: 50m, ChangeDue: 10m, PaymentMethod: "Cash"));
        var invoice = await printing.GenerateA4InvoicePdfAsync(new A4InvoiceDocument(
            "Rahman Pharmacy", "Dhaka", "01700000000", "BIN-1", "B2B-20250101-0002", DateTime.Now,
            "Modhu Enterprise", "01911223344", "Sylhet", "Wholesale",
            [new InvoiceLineDocument("RX-NAPA-EXT", "Napa Extend 665mg", 100m, 12m, 0m, 180m, 1380m)],
            Subtotal: 1200m, Discount: 0m, Tax: 180m, Total: 1380m, Notes: ""));

        var receiptText = await File.ReadAllTextAsync(receipt.OutputPath);
        Assert.Contains("POS-20250101-0001", receiptText);
        Assert.Matches(@"Discount +-BDT 5\.00", receiptText);
        Assert.Matches(@"TOTAL +BDT 40\.00", receiptText);
        Assert.Matches(@"Change +BDT 10\.00", receiptText);

        using var pdf = PdfDocument.Open(invoice.OutputPath);
        var pdfText = string.Join(" ", pdf.GetPages().Select(page => page.Text));
        Assert.Contains("B2B-20250101-0002", pdfText);
        Assert.Contains("Modhu Enterprise", pdfText);
        Assert.Contains(1380m.ToString("N2"), pdfText);
        Assert.Contains(180m.ToString("N2"), pdfText);
    }

    [Fact]
    public async Task The_Z_report_of_a_closed_shift_carries_its_cash_totals()
    {
        await using var app = await TestApp.StartAsync();
        var shifts = app.Get<IShiftManagementService>();
        var shift = await shifts.OpenShiftAsync(Guid.NewGuid(), "Karim", 1000m);
        await shifts.RecordCashSaleAsync(shift.Id, 45_000);
        var closed = await shifts.CloseShiftAsync(shift.Id, 1440m);

        // Built from the closed shift as PosCheckoutViewModel.CloseShiftAsync builds it.
        var report = await app.Get<IPrintingService>().PrintShiftZReportAsync(new ShiftZReportDocument(
            "Rahman Pharmacy", null, closed.CashierName, closed.OpenedAt.ToLocalTime(), closed.ClosedAt!.Value.ToLocalTime(),
            closed.OpeningCashBalancePaisa / 100m, closed.TotalCashSalesPaisa / 100m, closed.TotalCashRefundsPaisa / 100m,
            closed.ExpectedClosingBalancePaisa / 100m, closed.ActualClosingBalancePaisa / 100m, closed.DiscrepancyAmountPaisa / 100m));

        var text = await File.ReadAllTextAsync(report.OutputPath);
        Assert.Contains($"Total Sales   : {450m:N2}", text);
        Assert.Contains($"Expected Cash : {1450m:N2}", text);
        Assert.Contains($"Actual Cash   : {1440m:N2}", text);
        Assert.Contains($"Discrepancy   : {-10m:N2}", text);
        Assert.Contains("Status: SHORT", text);
    }
}
