/*
 * Checks the analytics and export side. The owner dashboard's sales, profit and VAT figures come
 * from posted invoices and journals, and the grand audit workbook and single reports are written
 * to Excel and PDF, then reopened with ClosedXML and PdfPig. Data is seeded through the customer
 * and accounting services or straight into the database, with amounts in hundredths of a taka that
 * come back in taka.
 */
using ClosedXML.Excel;
using TorreNex.Application.Accounting;
using TorreNex.Application.Analytics;
using TorreNex.Application.Customers;
using TorreNex.Application.Printing;
using TorreNex.Application.Reports;
using TorreNex.Domain.Commercial;
using UglyToad.PdfPig;
using Xunit;

namespace TorreNex.Tests;

public sealed class ReportsTests
{
    [Fact]
    public async Task The_owner_dashboard_gives_the_sales_profit_and_vat_of_the_posted_sales_and_journals()
    {
        await using var app = await TestApp.StartAsync();
        // Net amounts include VAT: 1,150 (150 VAT) paid in cash, 575 (75 VAT) on credit.
        await SeedPostedSaleAsync(app, "POS-1", 115_000, 15_000, cashPaisa: 115_000, costPaisa: 60_000);
        await SeedPostedSaleAsync(app, "POS-2", 57_500, 7_500, cashPaisa: 0, costPaisa: 30_000);
        await using (var db = app.CreateDb())
        {
            // A draft invoice that must not count; the 1,725 total shows it was left out.
            db.SalesInvoices.Add(new SalesInvoice { InvoiceNo = "POS-3", InvoiceType = "POS", InvoiceDateUtc = DateTime.UtcNow, NetAmountPaisa = 99_900, TaxPaisa = 9_900, Status = "Draft" });
            await db.SaveChangesAsync();
        }

        await app.Get<IAccountingService>().RecordExpenseAsync(new ExpenseRecordRequest(DateTime.UtcNow, "Rent", 10_000, "Cash", null));

        var snapshot = await app.Get<IAnalyticsService>().BuildOwnerDashboardAsync();

        // Total sales include VAT: 1,150 + 575 = 1,725, counting the credit sale as well as the
        // cash one.
        Assert.Equal(1_725m, snapshot.TotalSales);
        // Revenue 1,500 less cost of goods 900 and expenses 100.
        Assert.Equal((900m, 100m, 500m, 500m), (snapshot.CostOfGoodsSold, snapshot.OperatingExpenses, snapshot.MonthlyProfit, snapshot.NetProfitLoss));
        // Taxable sales exclude VAT: 1,725 - 225 = 1,500, and 225 / 1,500 gives the 15 percent
        // average rate.
        Assert.Equal((1_500m, 225m, 15m), (snapshot.TaxSummary.TaxableSales, snapshot.TaxSummary.VatCollected, snapshot.TaxSummary.AverageVatRatePercent));
        // The last day of the trend is today, and it carries the same VAT-inclusive 1,725.
        Assert.Equal(1_725m, snapshot.DailySalesTrend[^1].Revenue);
    }

    [Fact]
    public async Task The_grand_audit_workbook_reopens_with_its_sheets_headers_expenses_and_customer_balances()
    {
        await using var app = await TestApp.StartAsync();
        var customers = app.Get<ICustomerAccountService>();
        var customerId = await customers.CreateCustomerAsync("Rahim Uddin", "01711000000", null, null, creditLimit: 5_000m);
        await customers.RecordCreditSaleAsync(customerId, Guid.NewGuid(), "POS-1001", 200_000);
        await app.Get<IAccountingService>().RecordExpenseAsync(new ExpenseRecordRequest(DateTime.UtcNow, "Rent", 10_000, "Cash", null));
        var path = Path.Combine(TestApp.StorageRoot, $"audit-{Guid.NewGuid():N}.xlsx");

        var result = await app.Get<IAnalyticsService>().ExportGrandAuditReportAsync(path);

        using var workbook = new XLWorkbook(result.OutputPath);
        Assert.Equal(new[] { "Sales", "Purchases", "Expenses", "Customer Balances" }, workbook.Worksheets.Select(x => x.Name));
        Assert.Equal(new[] { "Invoice", "Date", "Customer", "Product", "Qty", "Unit", "Line Total", "Discount", "Tax", "Status" }, HeaderRow(workbook.Worksheet("Sales")));
        var expenses = workbook.Worksheet("Expenses");
        // The single expense row is the 10,000 rent shown as 100 taka, posted to account 6100
        // under a JV-EXP- journal reference.
        Assert.Equal(("Rent Expense", "6100", 100m), (expenses.Cell(2, 2).GetString(), expenses.Cell(2, 3).GetString(), expenses.Cell(2, 5).GetValue<decimal>()));
        Assert.StartsWith("JV-EXP-", expenses.Cell(2, 4).GetString());
        var balances = workbook.Worksheet("Customer Balances");
        Assert.Equal(new[] { "Customer", "Phone", "Credit Limit", "Current Due", "Available Credit", "Loyalty Points" }, HeaderRow(balances));
        // The due is the 2,000 credit sale, and available credit is the 5,000 limit less that due.
        Assert.Equal(("Rahim Uddin", 2_000m, 3_000m), (balances.Cell(2, 1).GetString(), balances.Cell(2, 4).GetValue<decimal>(), balances.Cell(2, 5).GetValue<decimal>()));
    }

    [Fact]
    public async Task A_report_reopens_from_excel_with_its_headers_and_prints_to_pdf_with_its_title_and_rows()
    {
        await using var app = await TestApp.StartAsync();
        var report = new ReportExportDocument(
            "Profit & Loss",
            "Month: May 2025",
            DateTime.Now,
            [new ReportExportTable("Profit & Loss", ["Section", "Line", "Amount"], [["Income", "Sales Revenue", "BDT 1,500.00"], ["Expense", "Rent Expense", "BDT 100.00"]])]);
        var excelPath = Path.Combine(TestApp.StorageRoot, $"report-{Guid.NewGuid():N}.xlsx");
        var pdfPath = Path.Combine(TestApp.StorageRoot, $"report-{Guid.NewGuid():N}.pdf");

        var excel = await app.Get<IExcelReportExportService>().ExportReportAsync(report, excelPath);
        var pdf = await app.Get<IPrintingService>().GenerateReportPdfAsync(report, pdfPath);

        using var workbook = new XLWorkbook(excel.OutputPath);
        var sheet = Assert.Single(workbook.Worksheets);
        // The one sheet takes its name from the table title and repeats the report title in A1.
        Assert.Equal(("Profit & Loss", "Profit & Loss"), (sheet.Name, sheet.Cell(1, 1).GetString()));
        // Headers sit on row 4 and the two data rows on rows 5 and 6, so row 6 is the rent line.
        Assert.Equal(new[] { "Section", "Line", "Amount" }, sheet.Row(4).CellsUsed().Select(x => x.GetString()));
        Assert.Equal(new[] { "Expense", "Rent Expense", "BDT 100.00" }, sheet.Row(6).CellsUsed().Select(x => x.GetString()));

        using var document = PdfDocument.Open(pdf.OutputPath);
        var text = string.Join(" ", document.GetPages().SelectMany(page => page.GetWords()).Select(word => word.Text));
        // Words are joined by spaces, so the title and subtitle read as one phrase.
        Assert.Contains("Profit & Loss Month: May 2025", text);
        Assert.Contains("Sales Revenue BDT 1,500.00", text);
        Assert.Contains("Rent Expense BDT 100.00", text);
    }

    [Fact]
    public async Task Tables_with_brackets_or_a_repeated_title_export_to_sheets_of_their_own()
    {
        await using var app = await TestApp.StartAsync();
        ReportExportTable Table(string title) => new(title, ["Item"], [["Napa"]]);
        var report = new ReportExportDocument("Stock", "", DateTime.Now, [Table("Stock [May]: A?"), Table("Sales"), Table("Sales")]);

        var excel = await app.Get<IExcelReportExportService>().ExportReportAsync(report, Path.Combine(TestApp.StorageRoot, $"report-{Guid.NewGuid():N}.xlsx"));

        using var workbook = new XLWorkbook(excel.OutputPath);
        // Brackets, the colon and the question mark are dropped from the sheet name, and a
        // repeated title gets a numbered suffix.
        Assert.Equal(["Stock May A", "Sales", "Sales (2)"], workbook.Worksheets.Select(x => x.Name));
    }

    private static IEnumerable<string> HeaderRow(IXLWorksheet sheet) => sheet.Row(1).CellsUsed().Select(x => x.GetString());

    /// <summary>A posted sale as the POS leaves it: the invoice, its cash payment if any, and its journal.</summary>
    private static async Task SeedPostedSaleAsync(TestApp app, string invoiceNo, long netPaisa, long taxPaisa, long cashPaisa, long costPaisa)
    {
        // The payment link reads invoice.Id before SaveChangesAsync, so the id must be set when
        // the object is created.
        var invoice = new SalesInvoice { InvoiceNo = invoiceNo, InvoiceType = "POS", InvoiceDateUtc = DateTime.UtcNow, NetAmountPaisa = netPaisa, TaxPaisa = taxPaisa, Status = "Posted" };
        await using (var db = app.CreateDb())
        {
            db.SalesInvoices.Add(invoice);
            // A zero cash amount adds no payment, which is how POS-2 becomes a credit sale.
            if (cashPaisa > 0)
            {
                db.Payments.Add(new Payment { PaidAtUtc = DateTime.UtcNow, PartyType = "WalkInCustomer", Method = "Cash", AmountPaisa = cashPaisa, ReferenceNo = invoiceNo, SourceDocumentType = nameof(SalesInvoice), SourceDocumentId = invoice.Id });
            }

            await db.SaveChangesAsync();
        }

        // Journal posting runs after the save, in its own call, with costPaisa as the cost of
        // goods it books.
        await app.Get<IAccountingService>().PostSalesInvoiceAsync(invoice.Id, costPaisa);
    }
}
