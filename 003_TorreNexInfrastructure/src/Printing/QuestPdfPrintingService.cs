/*
 * Turns the application's printable document models into files on disk: plain-text spool files for
 * the thermal receipt, shift Z-report and payout slip, an HTML label sheet for barcode stickers,
 * and QuestPDF-rendered A4 PDFs for invoices, reports and customer statements. Each public method
 * builds its whole output in memory, then writes it in one step. The path comes from
 * LocalDocumentPath.CreatePath, or from ResolveOutputPath for the report and the statement. Each
 * method returns a PrintedDocumentResult naming the document kind and that path. The receipt is
 * laid out by static helpers that pad, wrap and trim to the shared 42-character
 * ThermalReceiptWidth, while the PDF methods share the HeaderCell, BodyCell and AddTotalRow
 * styling helpers. The class keeps no instance state; the only shared setting is QuestPDF's
 * process-wide license type, which each PDF method sets before rendering.
 */
using TorreNex.Application.Printing;
using QuestPDF.Fluent;

namespace TorreNex.Infrastructure.Printing;

public sealed class QuestPdfPrintingService : IPrintingService
{
    /// <summary>
    /// Characters per receipt line. Every receipt helper centers, wraps, pads or draws rules to
    /// this width, so changing it reflows the whole receipt. The Z-report and payout slip do not
    /// use it and draw their own 32-character rules.
    /// </summary>
    private const int ThermalReceiptWidth = 42;

    /// <summary>
    /// Builds the receipt top to bottom: business header, invoice details, item lines, totals,
    /// payments, balance due or change, then the footer. Optional text fields that are null or
    /// whitespace are skipped entirely rather than printed as empty rows.
    /// </summary>
    public async Task<PrintedDocumentResult> PrintThermalReceiptAsync(ThermalReceiptDocument document, CancellationToken cancellationToken = default)
    {
        var outputPath = LocalDocumentPath.CreatePath($"receipt-{document.InvoiceNo}", "txt");
        var builder = new System.Text.StringBuilder();

        AppendCentered(builder, document.BusinessName);
        if (!string.IsNullOrWhiteSpace(document.BusinessPhone))
        {
            AppendCentered(builder, $"Phone: {document.BusinessPhone}");
        }

        if (!string.IsNullOrWhiteSpace(document.Address))
        {
            AppendWrapped(builder, document.Address);
        }

        AppendSeparator(builder, '=');
        AppendTwoColumn(builder, "Invoice", document.InvoiceNo);
        // The format gives day, abbreviated month, four-digit year and 12-hour time with an AM/PM
        // marker, with month and marker names taken from the current culture.
        AppendTwoColumn(builder, "Date", document.InvoiceDate.ToString("dd-MMM-yyyy hh:mm tt"));
        if (!string.IsNullOrWhiteSpace(document.CashierName))
        {
            AppendTwoColumn(builder, "Cashier", document.CashierName);
        }

        if (!string.IsNullOrWhiteSpace(document.TerminalName))
        {
            AppendTwoColumn(builder, "Terminal", document.TerminalName);
        }

        if (!string.IsNullOrWhiteSpace(document.CustomerName))
        {
            AppendTwoColumn(builder, "Customer", document.CustomerName);
            // The customer phone is nested inside the name check, so a phone without a customer
            // name is never printed.
            if (!string.IsNullOrWhiteSpace(document.CustomerPhone))
            {
                AppendTwoColumn(builder, "Phone", document.CustomerPhone);
            }
        }

        AppendSeparator(builder, '-');
        AppendTwoColumn(builder, "Item", "Amount");
        AppendSeparator(builder, '-');
        foreach (var line in document.Lines)
        {
            // Each item takes at least two lines. The first is the description with the SKU in
            // brackets, wrapped to width. The second shows quantity times unit price on the left
            // and the line total on the right. For quantity 2.5 at 120 the left side reads "2.5 x
            // BDT 120.00"; LineTotal is printed as supplied, not recomputed.
            AppendWrapped(builder, $"{line.Description} [{line.Sku}]");
            AppendTwoColumn(builder, $"{FormatQuantity(line.Quantity)} x {FormatMoney(line.UnitPrice)}", FormatMoney(line.LineTotal));
        }

        AppendSeparator(builder, '-');
        AppendTwoColumn(builder, "Subtotal", FormatMoney(document.Subtotal));
        // Discount and tax rows appear only for positive amounts. The discount carries a leading
        // minus, so 50 prints as "-BDT 50.00".
        if (document.Discount > 0)
        {
            AppendTwoColumn(builder, "Discount", "-" + FormatMoney(document.Discount));
        }

        if (document.Tax > 0)
        {
            AppendTwoColumn(builder, "Tax/VAT", FormatMoney(document.Tax));
        }

        AppendSeparator(builder, '=');
        AppendTwoColumn(builder, "TOTAL", FormatMoney(document.Total));
        AppendSeparator(builder, '=');

        // A null Payments collection becomes an empty list, and entries with zero or negative
        // amounts are dropped. When nothing remains, the receipt falls back to a single Method row
        // built from PaymentMethod.
        var paymentLines = document.Payments?.Where(x => x.Amount > 0).ToList() ?? [];
        if (paymentLines.Count > 0)
        {
            builder.AppendLine("Payments");
            foreach (var payment in paymentLines)
            {
                // The label is the method alone, or "method #reference" when a reference number is
                // present.
                var label = string.IsNullOrWhiteSpace(payment.ReferenceNo)
                    ? payment.Method
                    : $"{payment.Method} #{payment.ReferenceNo}";
                AppendTwoColumn(builder, label, FormatMoney(payment.Amount));
            }
        }
        else
        {
            AppendTwoColumn(builder, "Method", document.PaymentMethod);
        }

        AppendTwoColumn(builder, "Paid", FormatMoney(document.Paid));
        // Paid is capped at Total before subtracting, and the result is floored at zero. With
        // Total 1000 and Paid 600 the due is 1000 - 600 = 400. With Paid 1200 it is 1000 - 1000 =
        // 0, so no due row is printed.
        var creditDue = Math.Max(0m, document.Total - Math.Min(document.Paid, document.Total));
        if (creditDue > 0)
        {
            AppendTwoColumn(builder, "Due/Baki", FormatMoney(creditDue));
        }

        // Change comes straight from ChangeDue; it is not derived from Paid and Total here.
        if (document.ChangeDue > 0)
        {
            AppendTwoColumn(builder, "Change", FormatMoney(document.ChangeDue));
        }

        AppendSeparator(builder, '-');
        // A blank FooterNote is replaced by the default thank-you line. The two fixed branding
        // lines after it are centered the same way.
        AppendCentered(builder, string.IsNullOrWhiteSpace(document.FooterNote) ? "Thank you for shopping with us" : document.FooterNote);
        AppendCentered(builder, "ZaldaNia BD");
        AppendCentered(builder, "https://zaldania-bd.com/");

        await File.WriteAllTextAsync(outputPath, builder.ToString(), cancellationToken);
        return new PrintedDocumentResult("ThermalReceipt", outputPath, false, "Thermal receipt spool file generated.");
    }

    /// <summary>
    /// Writes a fixed-layout shift closing report. It uses aligned "label :" rows, 32-character
    /// rules, 24-hour times, and N2 amounts with no currency prefix.
    /// </summary>
    public async Task<PrintedDocumentResult> PrintShiftZReportAsync(ShiftZReportDocument document, CancellationToken cancellationToken = default)
    {
        // The file stem carries the closing time to the minute in yyyyMMddHHmm form.
        var outputPath = LocalDocumentPath.CreatePath($"z-report-{document.ClosedAt:yyyyMMddHHmm}", "txt");
        var sb = new System.Text.StringBuilder();

        sb.AppendLine(document.BusinessName);
        if (!string.IsNullOrWhiteSpace(document.Address)) sb.AppendLine(document.Address);
        sb.AppendLine(new string('=', 32));
        sb.AppendLine("   SHIFT Z-REPORT (EOD)");
        sb.AppendLine(new string('=', 32));
        
        sb.AppendLine($"Cashier : {document.CashierName}");
        sb.AppendLine($"Opened  : {document.OpenedAt:dd-MMM-yyyy HH:mm}");
        sb.AppendLine($"Closed  : {document.ClosedAt:dd-MMM-yyyy HH:mm}");
        sb.AppendLine(new string('-', 32));
        
        sb.AppendLine($"Opening Cash  : {document.OpeningCash:N2}");
        sb.AppendLine($"Total Sales   : {document.TotalCashSales:N2}");
        sb.AppendLine($"Total Refunds : {document.TotalCashRefunds:N2}");
        sb.AppendLine(new string('-', 32));
        
        sb.AppendLine($"Expected Cash : {document.ExpectedClosingBalance:N2}");
        sb.AppendLine($"Actual Cash   : {document.ActualClosingBalance:N2}");
        sb.AppendLine(new string('-', 32));
        
        sb.AppendLine($"Discrepancy   : {document.DiscrepancyAmount:N2}");
        // Only a negative discrepancy prints SHORT; zero and positive values both print "OK /
        // OVER". The sign of DiscrepancyAmount is decided by whoever builds the document.
        sb.AppendLine(document.DiscrepancyAmount < 0 ? "Status: SHORT" : "Status: OK / OVER");
        sb.AppendLine(new string('=', 32));
        
        sb.AppendLine("ZaldaNia BD");
        // This stamp uses the local clock at print time, independent of ClosedAt, so a reprint
        // shows a later time.
        sb.AppendLine("Printed: " + DateTime.Now.ToString("dd-MMM HH:mm"));

        await File.WriteAllTextAsync(outputPath, sb.ToString(), cancellationToken);
        return new PrintedDocumentResult("ShiftZReport", outputPath, false, "Shift Z-Report spool file generated.");
    }
    /// <summary>
    /// Writes a cash payout voucher as plain text: reference, time, cashier, reason and amount,
    /// followed by a signature area.
    /// </summary>
    public async Task<PrintedDocumentResult> PrintPayoutSlipAsync(PayoutSlipDocument document, CancellationToken cancellationToken = default)
    {
        var outputPath = LocalDocumentPath.CreatePath($"payout-{document.ReferenceNo}", "txt");
        var sb = new System.Text.StringBuilder();

        // When the business name is blank, the slip starts directly with the first rule.
        if (!string.IsNullOrWhiteSpace(document.BusinessName)) sb.AppendLine(document.BusinessName);
        sb.AppendLine(new string('=', 32));
        sb.AppendLine("      PAYOUT VOUCHER");
        sb.AppendLine(new string('=', 32));
        
        sb.AppendLine($"Ref No  : {document.ReferenceNo}");
        sb.AppendLine($"Date    : {document.OccurredAt:dd-MMM-yyyy HH:mm}");
        sb.AppendLine($"Cashier : {document.CashierName}");
        sb.AppendLine(new string('-', 32));
        
        sb.AppendLine($"REASON  : {document.Reason}");
        sb.AppendLine(new string('-', 32));
        
        sb.AppendLine($"AMOUNT  : BDT {document.Amount:N2}");
        sb.AppendLine(new string('=', 32));
        
        // The blank lines leave writing space above the dashed signature line.
        sb.AppendLine();
        sb.AppendLine();
        sb.AppendLine("--------------------------------");
        sb.AppendLine("      RECIPIENT SIGNATURE");
        sb.AppendLine();
        
        sb.AppendLine("ZaldaNia BD");
        sb.AppendLine("Printed: " + DateTime.Now.ToString("dd-MMM HH:mm"));

        await File.WriteAllTextAsync(outputPath, sb.ToString(), cancellationToken);
        return new PrintedDocumentResult("PayoutSlip", outputPath, false, "Payout slip spool file generated.");
    }

    /// <summary>
    /// Renders a one-page-layout A4 invoice PDF. It has a business header, then a Bill To block
    /// beside the invoice details, then the item table, a right-aligned totals block, optional
    /// notes and a branded footer. QuestPDF paginates the content if the table grows long.
    /// </summary>
    public Task<PrintedDocumentResult> GenerateA4InvoicePdfAsync(A4InvoiceDocument document, CancellationToken cancellationToken = default)
    {
        // License type is a process-wide static in QuestPDF that must be set before generation.
        // Each PDF method assigns it, so it is set whichever method runs first.
        QuestPDF.Settings.License = QuestPDF.Infrastructure.LicenseType.Community;
        var outputPath = LocalDocumentPath.CreatePath($"invoice-{document.InvoiceNo}", "pdf");

        QuestPDF.Fluent.Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(QuestPDF.Helpers.PageSizes.A4);
                page.Margin(32);
                // Text is 10 pt unless overridden; the business name below is raised to 22 pt.
                page.DefaultTextStyle(x => x.FontSize(10));

                page.Header().Column(column =>
                {
                    column.Item().Text(document.BusinessName).FontSize(22).SemiBold();
                    if (!string.IsNullOrWhiteSpace(document.BusinessAddress))
                    {
                        column.Item().Text(document.BusinessAddress);
                    }

                    if (!string.IsNullOrWhiteSpace(document.BusinessPhone))
                    {
                        column.Item().Text($"Phone: {document.BusinessPhone}");
                    }

                    if (!string.IsNullOrWhiteSpace(document.VatRegistrationNo))
                    {
                        column.Item().Text($"VAT/BIN: {document.VatRegistrationNo}");
                    }
                });

                page.Content().PaddingTop(18).Column(column =>
                {
                    column.Item().Row(row =>
                    {
                        row.RelativeItem().Column(left =>
                        {
                            left.Item().Text("Bill To").SemiBold();
                            left.Item().Text(document.CustomerName);
                            if (!string.IsNullOrWhiteSpace(document.CustomerPhone))
                            {
                                left.Item().Text(document.CustomerPhone);
                            }

                            if (!string.IsNullOrWhiteSpace(document.CustomerAddress))
                            {
                                left.Item().Text(document.CustomerAddress);
                            }
                        });

                        // The right block has a fixed 190-point width, and the Bill To column
                        // takes whatever width remains.
                        row.ConstantItem(190).Column(right =>
                        {
                            right.Item().Text($"Invoice: {document.InvoiceNo}").SemiBold();
                            right.Item().Text($"Date: {document.InvoiceDate:dd-MMM-yyyy}");
                            right.Item().Text($"Price tier: {document.PriceTier}");
                        });
                    });

                    column.Item().PaddingTop(18).Table(table =>
                    {
                        table.ColumnsDefinition(columns =>
                        {
                            // The six relative widths sum to 8.7, so the Item column gets 3/8.7,
                            // about 34% of the table width. Each other column gets between roughly
                            // 11% and 14%.
                            columns.RelativeColumn(1.1f);
                            columns.RelativeColumn(3);
                            columns.RelativeColumn(1);
                            columns.RelativeColumn(1.2f);
                            columns.RelativeColumn(1.2f);
                            columns.RelativeColumn(1.2f);
                        });

                        table.Header(header =>
                        {
                            header.Cell().Element(HeaderCell).Text("SKU");
                            header.Cell().Element(HeaderCell).Text("Item");
                            header.Cell().Element(HeaderCell).AlignRight().Text("Qty");
                            header.Cell().Element(HeaderCell).AlignRight().Text("Rate");
                            header.Cell().Element(HeaderCell).AlignRight().Text("VAT");
                            header.Cell().Element(HeaderCell).AlignRight().Text("Total");
                        });

                        foreach (var line in document.Lines)
                        {
                            table.Cell().Element(BodyCell).Text(line.Sku);
                            table.Cell().Element(BodyCell).Text(line.Description);
                            // Quantity always shows three decimals here, so 2.5 prints as 2.500,
                            // unlike the trimmed form on the thermal receipt.
                            table.Cell().Element(BodyCell).AlignRight().Text(line.Quantity.ToString("N3"));
                            table.Cell().Element(BodyCell).AlignRight().Text(line.UnitPrice.ToString("N2"));
                            table.Cell().Element(BodyCell).AlignRight().Text(line.Tax.ToString("N2"));
                            table.Cell().Element(BodyCell).AlignRight().Text(line.LineTotal.ToString("N2"));
                        }
                    });

                    column.Item().PaddingTop(18).AlignRight().Width(220).Column(totals =>
                    {
                        AddTotalRow(totals, "Subtotal", document.Subtotal);
                        // Unlike the receipt, discount and tax rows are always shown, even when
                        // zero.
                        AddTotalRow(totals, "Discount", document.Discount);
                        AddTotalRow(totals, "Tax/VAT", document.Tax);
                        totals.Item().BorderTop(1).BorderColor(QuestPDF.Helpers.Colors.Grey.Lighten1).PaddingTop(6).Row(row =>
                        {
                            row.RelativeItem().Text("Total").SemiBold();
                            row.RelativeItem().AlignRight().Text(document.Total.ToString("N2")).SemiBold();
                        });
                    });

                    if (!string.IsNullOrWhiteSpace(document.Notes))
                    {
                        column.Item().PaddingTop(20).Text(document.Notes);
                    }
                });

                page.Footer().AlignCenter().Text(text =>
                {
                    text.Span(TorreNex.Application.Branding.AppBranding.DocumentFooter);
                });
            });
        }).GeneratePdf(outputPath);

        // GeneratePdf runs synchronously and has already written the file by this point, so a
        // completed task is returned.
        return Task.FromResult(new PrintedDocumentResult("A4InvoicePdf", outputPath, false, "A4 invoice PDF generated."));
    }

    /// <summary>
    /// Writes an HTML page of price labels laid out in a CSS grid. Each item is repeated for its
    /// copy count, and the page is meant to be printed from a browser.
    /// </summary>
    public async Task<PrintedDocumentResult> GenerateBarcodeStickerSheetAsync(BarcodeStickerDocument document, CancellationToken cancellationToken = default)
    {
        var outputPath = LocalDocumentPath.CreatePath("barcode-stickers", "html");
        var builder = new System.Text.StringBuilder();

        builder.AppendLine("<!doctype html><html><head><meta charset=\"utf-8\">");
        builder.AppendLine("<style>");
        builder.AppendLine("body{font-family:Segoe UI,Arial,sans-serif;margin:12px;color:#111827}");
        // Columns below 1 are clamped, so 0 yields a one-column grid. The doubled braces escape
        // literal CSS braces inside the interpolated string.
        builder.AppendLine($".sheet{{display:grid;grid-template-columns:repeat({Math.Max(1, document.Columns)},1fr);gap:8px}}");
        builder.AppendLine(".label{border:1px solid #d1d5db;border-radius:4px;padding:8px;min-height:84px;page-break-inside:avoid}");
        builder.AppendLine(".name{font-size:11px;font-weight:600;white-space:nowrap;overflow:hidden;text-overflow:ellipsis}");
        builder.AppendLine(".sku{font-size:10px;color:#374151}");
        // The label only renders as bars if one of the listed barcode fonts is available to the
        // viewer. Otherwise the browser falls back to a plain font and shows the text.
        builder.AppendLine(".barcode{font-family:'Libre Barcode 39','IDAutomationHC39M','Segoe UI',monospace;font-size:30px;letter-spacing:1px}");
        builder.AppendLine(".price{font-size:12px;font-weight:700}");
        // grid-column 1/-1 makes the footer span every grid column, whatever the column count.
        builder.AppendLine(".footer{grid-column:1/-1;font-size:10px;color:#6b7280;margin-top:8px}");
        builder.AppendLine("</style></head><body>");
        builder.AppendLine("<div class=\"sheet\">");

        foreach (var item in document.Items)
        {
            // Copies of 0 or less still produce one label.
            for (var i = 0; i < Math.Max(1, item.Copies); i++)
            {
                var cleanBarcodeValue = NormalizeCode39(item.BarcodeValue);
                builder.AppendLine("<div class=\"label\">");
                // Product name and SKU are HTML-encoded, so characters such as < or & display as
                // text instead of breaking the markup.
                builder.AppendLine($"<div class=\"name\">{System.Net.WebUtility.HtmlEncode(item.ProductName)}</div>");
                builder.AppendLine($"<div class=\"sku\">SKU: {System.Net.WebUtility.HtmlEncode(item.Sku)}</div>");
                // The asterisks are the Code 39 start/stop characters. That is why NormalizeCode39
                // keeps '*' out of the data.
                builder.AppendLine($"<div class=\"barcode\">*{System.Net.WebUtility.HtmlEncode(cleanBarcodeValue)}*</div>");
                builder.AppendLine($"<div class=\"price\">BDT {item.Price:N2}</div>");
                builder.AppendLine("</div>");
            }
        }

        builder.AppendLine($"<div class=\"footer\">{System.Net.WebUtility.HtmlEncode(TorreNex.Application.Branding.AppBranding.DocumentFooter)}</div>");
        builder.AppendLine("</div></body></html>");
        await File.WriteAllTextAsync(outputPath, builder.ToString(), cancellationToken);
        return new PrintedDocumentResult("BarcodeStickerSheet", outputPath, false, "Barcode sticker sheet generated.");
    }

    /// <summary>
    /// Renders tabular report data to an A4 PDF. Each table gets a title, an equal-width column per
    /// header, and one body cell per value.
    /// </summary>
    public Task<PrintedDocumentResult> GenerateReportPdfAsync(TorreNex.Application.Reports.ReportExportDocument document, string? targetFilePath = null, CancellationToken cancellationToken = default)
    {
        QuestPDF.Settings.License = QuestPDF.Infrastructure.LicenseType.Community;
        // A blank target path falls back to a generated path named from the title. For example,
        // "Daily Sales" gives the stem "report-daily-sales".
        var outputPath = ResolveOutputPath(targetFilePath, $"report-{NormalizeFileStem(document.Title)}", "pdf");

        QuestPDF.Fluent.Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(QuestPDF.Helpers.PageSizes.A4);
                page.Margin(28);
                page.DefaultTextStyle(x => x.FontSize(9));

                page.Header().Column(header =>
                {
                    header.Item().Text(document.Title).FontSize(18).SemiBold();
                    header.Item().Text(document.Subtitle).FontSize(10).FontColor(QuestPDF.Helpers.Colors.Grey.Darken1);
                    header.Item().Text($"Generated: {document.GeneratedAt:dd-MMM-yyyy hh:mm tt}").FontSize(8).FontColor(QuestPDF.Helpers.Colors.Grey.Darken1);
                });

                page.Content().PaddingTop(14).Column(content =>
                {
                    foreach (var tableDocument in document.Tables)
                    {
                        content.Item().PaddingBottom(10).Text(tableDocument.Title).FontSize(13).SemiBold();
                        content.Item().Table(table =>
                        {
                            table.ColumnsDefinition(columns =>
                            {
                                // One equal relative column is defined per header, so a table with
                                // five headers gives each column a fifth of the width.
                                foreach (var _ in tableDocument.Headers)
                                {
                                    columns.RelativeColumn();
                                }
                            });

                            table.Header(header =>
                            {
                                foreach (var column in tableDocument.Headers)
                                {
                                    header.Cell().Element(HeaderCell).Text(column);
                                }
                            });

                            // QuestPDF places cells left to right and wraps to the next row when
                            // the columns run out. Each row needs exactly as many values as there
                            // are headers, or later cells shift into the wrong columns.
                            foreach (var rowValues in tableDocument.Rows)
                            {
                                foreach (var value in rowValues)
                                {
                                    table.Cell().Element(BodyCell).Text(value);
                                }
                            }
                        });
                        // The empty fixed-height item adds space between consecutive tables.
                        content.Item().Height(14);
                    }
                });

                page.Footer().AlignCenter().Text(TorreNex.Application.Branding.AppBranding.DocumentFooter);
            });
        }).GeneratePdf(outputPath);

        return Task.FromResult(new PrintedDocumentResult("ReportPdf", outputPath, false, "PDF report generated."));
    }

    /// <summary>
    /// Renders a customer ledger statement to an A4 PDF. It shows the customer's details, credit
    /// limit, current due and loyalty balance beside the period, followed by one table row per
    /// transaction.
    /// </summary>
    public Task<PrintedDocumentResult> GenerateCustomerStatementPdfAsync(TorreNex.Application.Printing.CustomerStatementDocument document, string? targetFilePath = null, CancellationToken cancellationToken = default)
    {
        QuestPDF.Settings.License = QuestPDF.Infrastructure.LicenseType.Community;
        // The stem comes from the customer name; "Corner Shop" becomes
        // "customer-statement-corner-shop".
        var outputPath = ResolveOutputPath(targetFilePath, $"customer-statement-{NormalizeFileStem(document.Customer.Name)}", "pdf");

        QuestPDF.Fluent.Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(QuestPDF.Helpers.PageSizes.A4);
                page.Margin(30);
                page.DefaultTextStyle(x => x.FontSize(9));

                page.Header().Column(header =>
                {
                    header.Item().Text("Customer Statement").FontSize(20).SemiBold();
                    header.Item().Text(document.BusinessName).FontSize(11);
                    if (!string.IsNullOrWhiteSpace(document.BusinessAddress))
                    {
                        header.Item().Text(document.BusinessAddress).FontColor(QuestPDF.Helpers.Colors.Grey.Darken1);
                    }
                    if (!string.IsNullOrWhiteSpace(document.BusinessPhone))
                    {
                        header.Item().Text($"Phone: {document.BusinessPhone}").FontColor(QuestPDF.Helpers.Colors.Grey.Darken1);
                    }
                });

                page.Content().PaddingTop(16).Column(content =>
                {
                    content.Item().Row(row =>
                    {
                        row.RelativeItem().Column(left =>
                        {
                            left.Item().Text(document.Customer.Name).SemiBold().FontSize(14);
                            if (!string.IsNullOrWhiteSpace(document.Customer.Phone))
                            {
                                left.Item().Text(document.Customer.Phone);
                            }
                            if (!string.IsNullOrWhiteSpace(document.Customer.Address))
                            {
                                left.Item().Text(document.Customer.Address);
                            }
                        });

                        row.ConstantItem(230).Column(right =>
                        {
                            // Both period dates include the year, which the table's dd-MMM date
                            // column leaves out.
                            right.Item().Text($"Period: {document.FromDate:dd-MMM-yyyy} to {document.ToDate:dd-MMM-yyyy}");
                            right.Item().Text($"Credit limit: BDT {document.Customer.CreditLimit:N2}");
                            right.Item().Text($"Current due: BDT {document.Customer.CurrentBalance:N2}").SemiBold();
                            right.Item().Text($"Loyalty points: {document.Customer.LoyaltyPointsBalance:N0}");
                        });
                    });

                    content.Item().PaddingTop(18).Table(table =>
                    {
                        table.ColumnsDefinition(columns =>
                        {
                            // The date column is fixed at 72 points; the other six share the
                            // remaining width by their relative weights.
                            columns.ConstantColumn(72);
                            columns.RelativeColumn(1.2f);
                            columns.RelativeColumn(1.4f);
                            columns.RelativeColumn(1);
                            columns.RelativeColumn(1);
                            columns.RelativeColumn(1);
                            columns.RelativeColumn(1);
                        });

                        table.Header(header =>
                        {
                            header.Cell().Element(HeaderCell).Text("Date");
                            header.Cell().Element(HeaderCell).Text("Type");
                            header.Cell().Element(HeaderCell).Text("Reference");
                            header.Cell().Element(HeaderCell).AlignRight().Text("Debit");
                            header.Cell().Element(HeaderCell).AlignRight().Text("Credit");
                            header.Cell().Element(HeaderCell).AlignRight().Text("Balance");
                            header.Cell().Element(HeaderCell).AlignRight().Text("Points");
                        });

                        foreach (var item in document.Transactions)
                        {
                            table.Cell().Element(BodyCell).Text(item.OccurredAt.ToString("dd-MMM"));
                            table.Cell().Element(BodyCell).Text(item.TransactionType);
                            table.Cell().Element(BodyCell).Text(item.ReferenceNo);
                            table.Cell().Element(BodyCell).AlignRight().Text(item.Debit.ToString("N2"));
                            table.Cell().Element(BodyCell).AlignRight().Text(item.Credit.ToString("N2"));
                            // Running balance and points are taken from each transaction as
                            // supplied. Rows keep the order of document.Transactions, and nothing
                            // is recomputed here.
                            table.Cell().Element(BodyCell).AlignRight().Text(item.BalanceAfter.ToString("N2"));
                            table.Cell().Element(BodyCell).AlignRight().Text(item.PointsBalanceAfter.ToString("N0"));
                        }
                    });
                });

                page.Footer().AlignCenter().Text(TorreNex.Application.Branding.AppBranding.DocumentFooter);
            });
        }).GeneratePdf(outputPath);

        return Task.FromResult(new PrintedDocumentResult("CustomerStatementPdf", outputPath, false, "Customer statement PDF generated."));
    }

    /// <summary>
    /// Centers a line within the receipt width. Null or whitespace input writes nothing.
    /// </summary>
    private static void AppendCentered(System.Text.StringBuilder builder, string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        var clean = value.Trim();
        // Text as wide as a line or wider goes through AppendWrapped instead, and so comes out
        // left-aligned.
        if (clean.Length >= ThermalReceiptWidth)
        {
            AppendWrapped(builder, clean);
            return;
        }

        // Integer division puts an odd leftover space on the right. For "Thank you" (9
        // characters), (42 - 9) / 2 = 16 spaces go before it.
        var left = Math.Max(0, (ThermalReceiptWidth - clean.Length) / 2);
        builder.AppendLine(new string(' ', left) + clean);
    }

    private static void AppendSeparator(System.Text.StringBuilder builder, char value)
    {
        builder.AppendLine(new string(value, ThermalReceiptWidth));
    }

    /// <summary>
    /// Writes a label flush left and a value flush right on one 42-character line. The label is
    /// shortened when the two would collide.
    /// </summary>
    private static void AppendTwoColumn(System.Text.StringBuilder builder, string? label, string? value)
    {
        var cleanLabel = (label ?? "").Trim();
        var cleanValue = (value ?? "").Trim();
        const int gap = 1;
        // For "Subtotal" and "BDT 1,250.00" (12 characters), the label may use up to 42 - 12 - 1 =
        // 29 characters, and 42 - 8 - 12 = 22 spaces are inserted. A value longer than 41
        // characters leaves 0 room, which empties the label. Then one space precedes the value,
        // and the line runs past the width.
        var maxLabelWidth = Math.Max(0, ThermalReceiptWidth - cleanValue.Length - gap);
        if (cleanLabel.Length > maxLabelWidth)
        {
            cleanLabel = TrimToWidth(cleanLabel, maxLabelWidth);
        }

        var spaces = Math.Max(gap, ThermalReceiptWidth - cleanLabel.Length - cleanValue.Length);
        builder.AppendLine(cleanLabel + new string(' ', spaces) + cleanValue);
    }

    /// <summary>
    /// Breaks text into lines of at most 42 characters, preferring to break at spaces. Each piece
    /// is trimmed, so leading and trailing spaces are dropped at the break.
    /// </summary>
    private static void AppendWrapped(System.Text.StringBuilder builder, string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        var clean = value.Trim();
        while (clean.Length > ThermalReceiptWidth)
        {
            // LastIndexOf searches backward starting at index 42. A space exactly at index 42
            // therefore still yields a full 42-character line.
            var splitAt = clean.LastIndexOf(' ', ThermalReceiptWidth);
            // With no usable space the text is cut hard. A 50-character token becomes a
            // 42-character line followed by an 8-character line.
            if (splitAt <= 0)
            {
                splitAt = ThermalReceiptWidth;
            }

            builder.AppendLine(clean[..splitAt].Trim());
            clean = clean[splitAt..].Trim();
        }

        if (clean.Length > 0)
        {
            builder.AppendLine(clean);
        }
    }

    /// <summary>
    /// Shortens text to a width, using a trailing "..." when the width is more than 3. Width 10 on
    /// a 15-character value keeps 7 characters plus "...". Width 3 or less keeps the first
    /// characters with no ellipsis, and width 0 or less gives "".
    /// </summary>
    private static string TrimToWidth(string value, int width)
    {
        if (width <= 0)
        {
            return "";
        }

        if (value.Length <= width)
        {
            return value;
        }

        return width > 3 ? value[..(width - 3)] + "..." : value[..width];
    }

    /// <summary>
    /// N2 uses the current culture's separators, so 1250 prints as "BDT 1,250.00" under a culture
    /// with comma grouping and a dot decimal point.
    /// </summary>
    private static string FormatMoney(decimal amount) => $"BDT {amount:N2}";

    /// <summary>
    /// Rounds to three decimals, away from zero at midpoints, then drops needless trailing zeros. 3
    /// prints "3", 2.5 prints "2.5" and 1.2345 prints "1.235". Whole numbers get N0 grouping, as in
    /// "1,200".
    /// </summary>
    private static string FormatQuantity(decimal quantity)
    {
        var rounded = Math.Round(quantity, 3, MidpointRounding.AwayFromZero);
        return rounded == Math.Truncate(rounded) ? rounded.ToString("N0") : rounded.ToString("N3").TrimEnd('0').TrimEnd('.');
    }

    /// <summary>
    /// Styles table header cells: semibold text with a dark bottom border. It is passed to
    /// Element() by all three PDF tables.
    /// </summary>
    private static QuestPDF.Infrastructure.IContainer HeaderCell(QuestPDF.Infrastructure.IContainer container)
    {
        return container.DefaultTextStyle(x => x.SemiBold())
            .PaddingVertical(6)
            .BorderBottom(1)
            .BorderColor(QuestPDF.Helpers.Colors.Grey.Darken1);
    }

    /// <summary>
    /// A given target path is returned unchanged after its directory is created. No extension is
    /// enforced. A null or whitespace path gets a generated path built from the prefix and
    /// extension.
    /// </summary>
    private static string ResolveOutputPath(string? targetFilePath, string defaultPrefix, string extension)
    {
        if (string.IsNullOrWhiteSpace(targetFilePath))
        {
            return LocalDocumentPath.CreatePath(defaultPrefix, extension);
        }

        var directory = Path.GetDirectoryName(targetFilePath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            // CreateDirectory does nothing if the folder already exists, so repeat exports to the
            // same folder are fine.
            Directory.CreateDirectory(directory);
        }

        return targetFilePath;
    }

    /// <summary>
    /// Styles body cells with a lighter bottom border than HeaderCell, so the header rule stands
    /// out from the row dividers.
    /// </summary>
    private static QuestPDF.Infrastructure.IContainer BodyCell(QuestPDF.Infrastructure.IContainer container)
    {
        return container.PaddingVertical(5)
            .BorderBottom(1)
            .BorderColor(QuestPDF.Helpers.Colors.Grey.Lighten3);
    }

    /// <summary>
    /// Adds one totals row with the label in the left half and the N2 amount right-aligned in the
    /// right half. No currency prefix is added, unlike the receipt.
    /// </summary>
    private static void AddTotalRow(QuestPDF.Fluent.ColumnDescriptor column, string label, decimal amount)
    {
        column.Item().Row(row =>
        {
            row.RelativeItem().Text(label);
            row.RelativeItem().AlignRight().Text(amount.ToString("N2"));
        });
    }

    /// <summary>
    /// Upper-cases the value and keeps only characters in the Code 39 set, so "abc-12_x" becomes
    /// "ABC-12X". A result that is empty or only spaces becomes "EMPTY", so a label never gets a
    /// blank barcode.
    /// </summary>
    private static string NormalizeCode39(string value)
    {
        const string valid = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ-. $/+%";
        var normalized = new string(value.ToUpperInvariant().Where(valid.Contains).ToArray());

        return string.IsNullOrWhiteSpace(normalized) ? "EMPTY" : normalized;
    }

    /// <summary>
    /// Lower-cases the text and replaces every non-letter, non-digit character with a dash, then
    /// trims edge dashes. For example, "Daily Sales" becomes "daily-sales". When nothing is left, it
    /// falls back to "report".
    /// </summary>
    private static string NormalizeFileStem(string value)
    {
        var normalized = new string(value.ToLowerInvariant().Select(x => char.IsLetterOrDigit(x) ? x : '-').ToArray()).Trim('-');
        // Runs of separators are not collapsed: "Sales & Stock" becomes "sales---stock". Because
        // char.IsLetterOrDigit accepts Unicode letters, non-Latin letters are kept as they are.
        return string.IsNullOrWhiteSpace(normalized) ? "report" : normalized;
    }
}
