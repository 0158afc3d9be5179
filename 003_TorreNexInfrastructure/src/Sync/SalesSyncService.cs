/*
 * Posts a point-of-sale sale, either by forwarding it to a LAN server when in client mode or by
 * writing it to the local database. A local post runs in a fixed order: request checks and a
 * customer credit-limit check, then a stock check inside a transaction, then the invoice, line,
 * stock-ledger and payment rows, then a commit. Accounting and customer-account calls (credit,
 * loyalty redemption and award) run after the commit, followed by a product-catalog cache
 * invalidation. Money is stored as whole paisa (amount × 100) and quantities as micro-units
 * (quantity × 1,000,000), both rounded half away from zero.
 */
using TorreNex.Application.Customers;
using TorreNex.Application.Accounting;
using TorreNex.Application.Sync;
using TorreNex.Domain.Commercial;
using TorreNex.Domain.Common;
using TorreNex.Domain.Inventory;
using TorreNex.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using System.Text.Json;

namespace TorreNex.Infrastructure.Sync;

public sealed class SalesSyncService : ISalesSyncService
{
    /// <summary>
    /// Scale between decimal quantities and the stored micro-unit integers; also divides ledger
    /// sums back to decimal quantities in the stock check.
    /// </summary>
    private const int MicroUnit = 1_000_000;
    private readonly IDbContextFactory<AppDbContext> _dbContextFactory;
    private readonly ILanSyncSettings _settings;
    private readonly ILanSyncClient _client;
    private readonly IAccountingService _accountingService;
    private readonly IProductCatalogService _productCatalog;
    private readonly ICustomerAccountService _customerAccountService;

    public SalesSyncService(
        IDbContextFactory<AppDbContext> dbContextFactory,
        ILanSyncSettings settings,
        ILanSyncClient client,
        IAccountingService accountingService,
        IProductCatalogService productCatalog,
        ICustomerAccountService customerAccountService)
    {
        _dbContextFactory = dbContextFactory;
        _settings = settings;
        _client = client;
        _accountingService = accountingService;
        _productCatalog = productCatalog;
        _customerAccountService = customerAccountService;
    }

    /// <summary>
    /// Returns the server's response unchanged in client mode, so the local checks below are never
    /// applied to forwarded sales.
    /// </summary>
    public async Task<SaleSyncResponseDto> PostPosSaleAsync(SaleSyncRequestDto request, CancellationToken cancellationToken = default)
    {
        if (_settings.IsClientMode)
        {
            var mirroredResponse = await _client.PostSaleAsync(request, cancellationToken);
            if (mirroredResponse.Accepted)
            {
                // Stock on the server changed, so the local catalog cache is dropped; a rejected
                // sale leaves it untouched.
                _productCatalog.Invalidate();
            }

            return mirroredResponse;
        }

        return await PostLocalSaleAsync(request, cancellationToken);
    }

    /// <summary>
    /// Every rejection returns Accepted=false with a null invoice id, an empty invoice number and a
    /// message, and nothing is written. Checks run cheapest first, and the database is only opened
    /// once all request-only checks pass.
    /// </summary>
    private async Task<SaleSyncResponseDto> PostLocalSaleAsync(SaleSyncRequestDto request, CancellationToken cancellationToken)
    {
        if (request.Lines.Count == 0)
        {
            return new SaleSyncResponseDto(false, null, string.Empty, "Sale rejected because the cart is empty.");
        }

        if (request.Lines.Any(x => x.Quantity <= 0m))
        {
            return new SaleSyncResponseDto(false, null, string.Empty, "Sale line quantity must be greater than zero.");
        }

        // Zero amounts pass; only negative unit price, discount, tax or line total are rejected.
        if (request.Lines.Any(x => x.UnitPrice < 0m || x.Discount < 0m || x.Tax < 0m || x.LineTotal < 0m))
        {
            return new SaleSyncResponseDto(false, null, string.Empty, "Sale line amounts cannot be negative.");
        }

        // Case-insensitive, so "credit" and "CREDIT" also make a credit sale.
        var isCreditSale = string.Equals(request.PaymentMethod, "Credit", StringComparison.OrdinalIgnoreCase);
        if (isCreditSale && !request.CustomerId.HasValue)
        {
            return new SaleSyncResponseDto(false, null, string.Empty, "Credit sale requires a customer account.");
        }

        var paymentValidationError = ValidatePaymentRequest(request, isCreditSale);
        if (paymentValidationError is not null)
        {
            return new SaleSyncResponseDto(false, null, string.Empty, paymentValidationError);
        }

        // The limit is checked against the rounded net amount, e.g. 1,250.555 becomes 125,056
        // paisa.
        if (isCreditSale)
        {
            var creditCustomerId = request.CustomerId!.Value;
            var creditLimitError = await _customerAccountService.ValidateCreditLimitAsync(
                creditCustomerId,
                ToPaisa(request.NetAmount),
                cancellationToken);

            if (creditLimitError is not null)
            {
                return new SaleSyncResponseDto(false, null, string.Empty, creditLimitError);
            }
        }

        // A fresh context per call, disposed on every return path below.
        await using var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        // The transaction takes SQLite's write lock before stock is read, so two tills posting at
        // once are checked one after the other.
        await using var transaction = await db.Database.BeginTransactionAsync(cancellationToken);
        // An early return here disposes the transaction uncommitted, which rolls it back, so a
        // failed stock check writes nothing.
        var validationError = await ValidateStockAsync(db, request.Lines, cancellationToken);
        if (validationError is not null)
        {
            return new SaleSyncResponseDto(false, null, string.Empty, validationError);
        }

        // Without a requested number, one is built from local time down to milliseconds, e.g.
        // POS-20240101093015123.
        var invoiceNo = string.IsNullOrWhiteSpace(request.RequestedInvoiceNo)
            ? $"POS-{DateTime.Now:yyyyMMddHHmmssfff}"
            : request.RequestedInvoiceNo.Trim();

        var invoice = new SalesInvoice
        {
            InvoiceNo = invoiceNo,
            InvoiceType = string.IsNullOrWhiteSpace(request.InvoiceType) ? "POS" : request.InvoiceType.Trim(),
            InvoiceDateUtc = request.InvoiceDateUtc == default ? DateTime.UtcNow : request.InvoiceDateUtc,
            CustomerId = request.CustomerId,
            GrossAmountPaisa = ToPaisa(request.GrossAmount),
            DiscountPaisa = ToPaisa(request.Discount),
            TaxPaisa = ToPaisa(request.Tax),
            NetAmountPaisa = ToPaisa(request.NetAmount),
            Status = "Posted",
            MetadataJson = JsonSerializer.Serialize(new
            {
                paymentMethod = request.PaymentMethod,
                terminalName = request.TerminalName,
                amountReceived = request.AmountReceived,
                changeDue = request.ChangeDue,
                redeemedPoints = request.RedeemedPoints,
                immediatePaidAmount = request.Payments is { Count: > 0 } payments
                    ? payments.Sum(x => x.Amount)
                    : isCreditSale ? 0m : request.NetAmount,
                outstandingDueAmount = isCreditSale ? request.NetAmount : 0m,
                payments = request.Payments?.Select(x => new
                {
                    method = x.Method,
                    amount = x.Amount,
                    referenceNo = x.ReferenceNo
                }),
                syncSource = _settings.IsServerMode ? "LAN-Server" : "Local"
            })
        };

        db.SalesInvoices.Add(invoice);

        // Running cost of goods sold in paisa, passed to accounting after the commit.
        long costOfGoodsSoldPaisa = 0;
        foreach (var line in request.Lines)
        {
            var quantityMicroUnits = ToMicroUnits(line.Quantity);
            // Queries the database, so ledger rows added for earlier lines of this same sale are
            // not yet counted; a product on two lines gets the same average cost both times.
            var unitCostPaisa = await GetAverageCostPaisaAsync(db, line.ProductId, cancellationToken);
            costOfGoodsSoldPaisa += CalculateMovementCostPaisa(quantityMicroUnits, unitCostPaisa);

            invoice.Lines.Add(new SalesInvoiceLine
            {
                ProductId = line.ProductId,
                ProductBatchId = line.BatchId,
                ProductNameSnapshot = line.Name,
                SkuSnapshot = line.Sku,
                QuantityMicroUnits = quantityMicroUnits,
                UnitPricePaisa = ToPaisa(line.UnitPrice),
                DiscountPaisa = ToPaisa(line.Discount),
                TaxPaisa = ToPaisa(line.Tax),
                LineTotalPaisa = ToPaisa(line.LineTotal)
            });

            // Sales reduce stock, so the ledger quantity is negated; the row also keeps the
            // average cost used for cost of goods sold.
            db.StockLedgerEntries.Add(new StockLedgerEntry
            {
                OccurredAtUtc = DateTime.UtcNow,
                ProductId = line.ProductId,
                ProductBatchId = line.BatchId,
                QuantityMicroUnits = -quantityMicroUnits,
                UnitCostPaisa = unitCostPaisa,
                MovementType = "Sale",
                SourceDocumentType = nameof(SalesInvoice),
                SourceDocumentId = invoice.Id
            });
        }

        // Split payment lines are each stored, and a blank reference falls back to the invoice
        // number.
        if (request.Payments is not null && request.Payments.Count > 0)
        {
            foreach (var payment in request.Payments)
            {
                db.Payments.Add(new TorreNex.Domain.Commercial.Payment
                {
                    PaidAtUtc = DateTime.UtcNow,
                    PartyType = request.CustomerId.HasValue ? "Customer" : "WalkInCustomer",
                    PartyId = request.CustomerId,
                    Method = payment.Method,
                    AmountPaisa = ToPaisa(payment.Amount),
                    ReferenceNo = string.IsNullOrWhiteSpace(payment.ReferenceNo) ? invoice.InvoiceNo : payment.ReferenceNo,
                    SourceDocumentType = nameof(SalesInvoice),
                    SourceDocumentId = invoice.Id
                });
            }
        }
        else if (!isCreditSale)
        {
            // A non-split cash sale gets one payment row for the full net amount. A credit sale
            // without payment lines gets no payment row at all.
            db.Payments.Add(new TorreNex.Domain.Commercial.Payment
            {
                PaidAtUtc = DateTime.UtcNow,
                PartyType = request.CustomerId.HasValue ? "Customer" : "WalkInCustomer",
                PartyId = request.CustomerId,
                Method = request.PaymentMethod,
                AmountPaisa = invoice.NetAmountPaisa,
                ReferenceNo = invoice.InvoiceNo,
                SourceDocumentType = nameof(SalesInvoice),
                SourceDocumentId = invoice.Id
            });
        }

        // Invoice, lines, ledger and payments are saved together and committed before any
        // follow-on service is called.
        await db.SaveChangesAsync(cancellationToken);
        await transaction.CommitAsync(cancellationToken);
        // Runs after the commit, so the invoice is already stored if this or a later customer call
        // throws.
        await _accountingService.PostSalesInvoiceAsync(invoice.Id, costOfGoodsSoldPaisa, cancellationToken);

        // Walk-in sales skip all customer-account work.
        if (request.CustomerId.HasValue)
        {
            var loyaltyCustomerId = request.CustomerId.Value;

            if (isCreditSale)
            {
                await _customerAccountService.RecordCreditSaleAsync(
                    loyaltyCustomerId,
                    invoice.Id,
                    invoice.InvoiceNo,
                    invoice.NetAmountPaisa,
                    cancellationToken);
            }

            if (request.RedeemedPoints > 0)
            {
                await _customerAccountService.RedeemLoyaltyPointsAsync(
                    loyaltyCustomerId,
                    request.RedeemedPoints,
                    invoice.Id,
                    invoice.InvoiceNo,
                    cancellationToken);
            }

            // Points are awarded on the full net amount, whether or not points were redeemed or
            // the sale was on credit.
            await _customerAccountService.AwardLoyaltyPointsAsync(
                loyaltyCustomerId,
                invoice.NetAmountPaisa,
                invoice.Id,
                invoice.InvoiceNo,
                cancellationToken);
        }

        _productCatalog.Invalidate();

        return new SaleSyncResponseDto(true, invoice.Id, invoice.InvoiceNo, "Sale posted successfully.");
    }

    /// <summary>
    /// Returns an error message or null. With a null payment list it falls to the amount-received
    /// check (or passes for credit). Example: net 100.00 with payments 60.00 + 39.995 totals
    /// 99.995, within 0.01, so it is accepted.
    /// </summary>
    private static string? ValidatePaymentRequest(SaleSyncRequestDto request, bool isCreditSale)
    {
        var payments = request.Payments ?? Array.Empty<PaymentSyncDto>();
        if (payments.Any(x => x.Amount <= 0m))
        {
            return "Payment amount must be greater than zero.";
        }

        if (payments.Any(x => string.Equals(x.Method, "Credit", StringComparison.OrdinalIgnoreCase)))
        {
            return "Credit / Baki cannot be submitted as a split payment line.";
        }

        var paymentTotal = payments.Sum(x => x.Amount);
        if (isCreditSale)
        {
            // Every line is already known to be positive, so any payment line at all makes a
            // credit sale fail here.
            return paymentTotal <= 0m
                ? null
                : "Credit sale cannot include immediate payment lines.";
        }

        if (payments.Count > 0)
        {
            return Math.Abs(paymentTotal - request.NetAmount) <= 0.01m
                ? null
                : "Payment total must equal the invoice payable total.";
        }

        // With no split lines, cash received may fall short by up to 0.01, e.g. 99.99 against
        // 100.00 passes.
        return request.AmountReceived + 0.01m >= request.NetAmount
            ? null
            : "Amount received is less than the payable total.";
    }

    /// <summary>
    /// Returns the first shortfall message, or null when every product and batch has enough ledger
    /// stock.
    /// </summary>
    private static async Task<string?> ValidateStockAsync(
        AppDbContext db,
        IReadOnlyList<SaleLineSyncDto> lines,
        CancellationToken cancellationToken)
    {
        // Loads stock once per product and once per product-batch pair rather than once per line.
        var requestedProductIds = lines
            .Select(x => x.ProductId)
            .Distinct()
            .ToList();
        var requestedBatchIds = lines
            .Where(x => x.BatchId.HasValue)
            .Select(x => x.BatchId!.Value)
            .Distinct()
            .ToList();

        var productQuantities = await db.StockLedgerEntries
            .AsNoTracking()
            .Where(x => requestedProductIds.Contains(x.ProductId))
            .GroupBy(x => x.ProductId)
            .Select(group => new
            {
                ProductId = group.Key,
                Quantity = group.Sum(x => x.QuantityMicroUnits) / (decimal)MicroUnit
            })
            .ToListAsync(cancellationToken);

        // Skips the batch query when no line names a batch; the empty collection expression then
        // yields an empty lookup.
        var batchQuantities = requestedBatchIds.Count == 0
            ? []
            : await db.StockLedgerEntries
                .AsNoTracking()
                .Where(x => x.ProductBatchId.HasValue && requestedBatchIds.Contains(x.ProductBatchId.Value))
                .GroupBy(x => new { x.ProductId, BatchId = x.ProductBatchId!.Value })
                .Select(group => new
                {
                    group.Key.ProductId,
                    group.Key.BatchId,
                    Quantity = group.Sum(x => x.QuantityMicroUnits) / (decimal)MicroUnit
                })
                .ToListAsync(cancellationToken);

        var productLookup = productQuantities.ToDictionary(x => x.ProductId, x => x.Quantity);
        var batchLookup = batchQuantities.ToDictionary(x => (x.ProductId, x.BatchId), x => x.Quantity);

        foreach (var group in lines.GroupBy(x => new { x.ProductId, x.BatchId }))
        {
            // Unbatched lines draw on the product's whole stock, which its batch lines share.
            var requestedQuantity = group.Key.BatchId is null
                ? lines.Where(x => x.ProductId == group.Key.ProductId).Sum(x => x.Quantity)
                : group.Sum(x => x.Quantity);
            // A product or batch with no ledger rows reads as 0 available, so any positive request
            // for it fails.
            var availableQuantity = group.Key.BatchId is null
                ? productLookup.GetValueOrDefault(group.Key.ProductId)
                : batchLookup.GetValueOrDefault((group.Key.ProductId, group.Key.BatchId.Value));

            // Example: product P with unbatched lines of 2 and a batch-B line of 3 needs 5 from
            // P's total and 3 from batch B's total.
            if (availableQuantity < requestedQuantity)
            {
                return $"{group.First().Name} has insufficient stock on the master register.";
            }
        }

        return null;
    }

    /// <summary>
    /// Weighted average over every ledger row of the product, including sale rows at their recorded
    /// cost: sum(quantity × cost) ÷ sum(quantity), in paisa per unit. Example: 2,000,000 µ at 100
    /// and 1,000,000 µ at 130 gives 330,000,000 ÷ 3,000,000 = 110.
    /// </summary>
    private static async Task<long> GetAverageCostPaisaAsync(AppDbContext db, Guid productId, CancellationToken cancellationToken)
    {
        var totals = await db.StockLedgerEntries
            .AsNoTracking()
            .Where(x => x.ProductId == productId)
            .GroupBy(x => x.ProductId)
            .Select(group => new
            {
                Quantity = group.Sum(x => x.QuantityMicroUnits),
                WeightedCost = group.Sum(x => x.QuantityMicroUnits * x.UnitCostPaisa)
            })
            .FirstOrDefaultAsync(cancellationToken);

        // No rows or zero net stock yields a cost of 0 instead of a division by zero.
        if (totals is null || totals.Quantity == 0)
        {
            return 0;
        }

        // Integer division, so fractions of a paisa are truncated toward zero.
        return totals.WeightedCost / totals.Quantity;
    }

    /// <summary>
    /// Example: 12.345 becomes 1234.5, which rounds away from zero to 1235 paisa.
    /// </summary>
    private static long ToPaisa(decimal amount)
    {
        return decimal.ToInt64(decimal.Round(amount * 100m, 0, MidpointRounding.AwayFromZero));
    }

    /// <summary>
    /// Example: 1.5 becomes 1,500,000 micro-units; precision finer than a millionth is rounded.
    /// </summary>
    private static long ToMicroUnits(decimal quantity)
    {
        return decimal.ToInt64(decimal.Round(quantity * MicroUnit, 0, MidpointRounding.AwayFromZero));
    }

    /// <summary>
    /// Uses the absolute quantity, so the result is a positive cost for either sign. Example:
    /// 1,500,000 µ at 200 paisa is 300,000,000 ÷ 1,000,000 = 300 paisa.
    /// </summary>
    private static long CalculateMovementCostPaisa(long quantityMicroUnits, long unitCostPaisa)
    {
        return decimal.ToInt64(decimal.Round(
            (Math.Abs(quantityMicroUnits) * unitCostPaisa) / (decimal)MicroUnit,
            0,
            MidpointRounding.AwayFromZero));
    }
}
