/*
 * Computes the totals of a point-of-sale cart, checks a sale before it is committed, and builds
 * the payment and receipt data from the same state. RecalculateTotals derives Subtotal, the
 * discounts, TotalDue, AmountReceived and ChangeDue from the cart, the discount inputs, the chosen
 * customer and any applied split payments. The validation, receipt and payment builders then read
 * those fields, so totals must be recalculated before they run. Wherever split payments exist,
 * they take precedence over the single selected method and the typed amount received. Money is
 * held as decimal currency units and converted to whole paisa or micro-units where integer amounts
 * are needed.
 */
using System.Text.Json;
using TorreNex.Application.Printing;
using TorreNex.Application.Sync;
using TorreNex.Domain.Inventory;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.EntityFrameworkCore;

namespace TorreNex.Desktop.ViewModels.Sales;

public sealed partial class PosCheckoutViewModel : ObservableObject, IWorkspacePage
{
    private void RecalculateTotals()
    {
        Subtotal = CartLines.Sum(x => x.LineTotal);
        var discountInput = _languageService.ParseDecimal(DiscountText);
        // Percent mode clamps the input to 0–100 and rounds to cents: 15% of 199.99 is 29.9985,
        // which becomes 30.00. Fixed mode clamps the amount to between zero and the subtotal.
        // Unparsable input counts as zero.
        var manualDiscount = DiscountMode == "Percent"
            ? Math.Round(Subtotal * Math.Clamp(discountInput ?? 0m, 0m, 100m) / 100m, 2, MidpointRounding.AwayFromZero)
            : Math.Min(Subtotal, Math.Max(0m, discountInput ?? 0m));
        // Requested points are clamped to the customer's balance. With no customer selected the
        // balance is zero, so no points can be redeemed.
        var requestedPoints = _languageService.ParseLong(RedeemPointsText) ?? 0L;
        var customerPoints = SelectedCustomer?.LoyaltyPoints ?? 0L;
        var redeemablePoints = Math.Clamp(requestedPoints, 0L, customerPoints);
        // Loyalty points are worth one currency unit each. They are capped by the customer's
        // balance and by what is left after the manual discount. Example: subtotal 500, manual
        // discount 450, 80 points requested, customer holds 100, so the loyalty discount is 50.
        // What is left is truncated to whole units, so every unit of discount is backed by a point.
        LoyaltyDiscountAmount = Math.Min((decimal)redeemablePoints, decimal.Truncate(Math.Max(0m, Subtotal - manualDiscount)));
        // The combined discount never exceeds the subtotal, so TotalDue below stays at zero or
        // above.
        DiscountAmount = Math.Min(Subtotal, manualDiscount + LoyaltyDiscountAmount);
        // Tax is always zero in this calculation.
        TaxAmount = 0m;
        TotalDue = Math.Max(0m, Subtotal - DiscountAmount + TaxAmount);
        // Split payments replace the typed amount, so the text box is ignored once any split is
        // applied.
        AmountReceived = AppliedPayments.Count > 0
            ? AppliedPayments.Sum(x => x.Amount)
            : _languageService.ParseDecimal(AmountReceivedText) ?? 0m;
        ChangeDue = Math.Max(0m, AmountReceived - TotalDue);
        NotifyPaymentStateChanged();
    }

    /// <summary>
    /// These two properties are not assigned in this method, so their bindings are refreshed
    /// explicitly after each recalculation.
    /// </summary>
    private void NotifyPaymentStateChanged()
    {
        OnPropertyChanged(nameof(RemainingBalance));
        OnPropertyChanged(nameof(RemainingBalanceText));
    }

    /// <summary>
    /// Returns the translated message of the first rule that fails, or the stock check result when
    /// all rules pass. The synchronous checks run first, then the credit-limit query, and the stock
    /// lookup runs last.
    /// </summary>
    private async Task<string?> ValidateCheckoutAsync()
    {
        if (CartLines.Count == 0)
        {
            return Translate("Cart is empty.");
        }

        if (SelectedPaymentMethod is null)
        {
            return Translate("Select a payment method.");
        }

        if (CartLines.Any(x => x.Quantity <= 0m))
        {
            return Translate("Every cart line must have a quantity greater than zero.");
        }

        if (CartLines.Any(x => x.UnitPrice < 0m))
        {
            return Translate("Every cart line must have a valid selling price.");
        }

        if (SelectedPaymentMethod.Key == "Credit")
        {
            if (SelectedCustomer?.Id is null)
            {
                return Translate("Credit sales require a customer account.");
            }
        }

        var appliedTotal = AppliedPayments.Sum(x => x.Amount);
        if (SelectedPaymentMethod.Key == "Credit" && AppliedPayments.Count > 0)
        {
            return Translate("Credit / Baki sales cannot be mixed with split payments.");
        }

        if (AppliedPayments.Any(x => x.Amount <= 0m))
        {
            return Translate("Every split payment amount must be greater than zero.");
        }

        if (AppliedPayments.Any(x => string.Equals(x.Method, "Credit", StringComparison.OrdinalIgnoreCase)))
        {
            return Translate("Credit / Baki cannot be used inside split payments.");
        }

        // A tolerance of 0.01 absorbs rounding. For example, a total of 100 with splits of 60 and
        // 39.995 leaves 0.005 and is accepted.
        if (SelectedPaymentMethod.Key != "Credit" && AppliedPayments.Count > 0)
        {
            if (TotalDue - appliedTotal > 0.01m)
            {
                return Translate("Split payments must cover the full payable total.");
            }

            if (appliedTotal - TotalDue > 0.01m)
            {
                return Translate("Split payments cannot exceed the payable total.");
            }
        }

        // A single non-credit payment must cover the total. Only cash may exceed it, as the next
        // rule shows.
        if (SelectedPaymentMethod.Key != "Credit" && AppliedPayments.Count == 0 && AmountReceived < TotalDue)
        {
            return Translate("Amount received is less than the payable total.");
        }

        // A card or other non-cash single payment that is more than 0.01 above the total is
        // rejected, so only cash can produce change.
        if (SelectedPaymentMethod.Key is not "Credit" and not "Cash" &&
            AppliedPayments.Count == 0 &&
            AmountReceived - TotalDue > 0.01m)
        {
            return Translate("Non-cash payments must match the payable total.");
        }

        if (DiscountAmount > 0 && !CanApplyDiscount)
        {
            return Translate("You do not have permission to apply discounts.");
        }

        // The redeemed points come from the computed loyalty discount, not from the requested
        // text, so they are already capped.
        var redeemedPoints = GetRedeemedPoints();
        if (redeemedPoints > 0)
        {
            if (SelectedCustomer?.Id is null)
            {
                return Translate("Select a customer before redeeming loyalty points.");
            }
        }

        if (SelectedPaymentMethod.Key == "Credit" && SelectedCustomer?.Id is { } customerId)
        {
            // The limit is checked in paisa. For example, 1234.565 rounds away from zero to
            // 123457.
            var creditLimitError = await _customerAccountService.ValidateCreditLimitAsync(customerId, ToPaisa(TotalDue));
            if (creditLimitError is not null)
            {
                return creditLimitError;
            }
        }

        if (!IsFractionalQuantitiesEnabled && CartLines.Any(x => x.Quantity != decimal.Truncate(x.Quantity)))
        {
            return Translate("Fractional quantities are disabled.");
        }

        return await ValidateCartStockAsync();
    }

    /// <summary>
    /// Lines are grouped by product, so the same product on several lines is checked against its
    /// stock once. For example, lines of 3 and 4 against a stock of 6 fail. A product missing from
    /// the lookup gets the default value, zero.
    /// </summary>
    private async Task<string?> ValidateCartStockFromCatalogAsync()
    {
        var productIds = CartLines.Select(x => x.ProductId).Distinct().ToList();
        var stockByProduct = await _productCatalog.GetStockByProductAsync(productIds);

        foreach (var cartGroup in CartLines.GroupBy(x => x.ProductId))
        {
            var available = stockByProduct.GetValueOrDefault(cartGroup.Key);
            var requested = cartGroup.Sum(x => x.Quantity);
            if (available < requested)
            {
                return string.Format(Translate("{0} has insufficient stock."), cartGroup.First().Name);
            }
        }

        return null;
    }

    /// <summary>
    /// The selected id is captured before the list is cleared. The list is rebuilt with the walk-in
    /// entry, which has a null id, first and up to 40 search results after it. Selection is then
    /// restored by id, and falls back to walk-in when the previous customer is no longer listed.
    /// </summary>
    private async Task LoadCustomersAsync(CancellationToken cancellationToken = default)
    {
        var selectedId = SelectedCustomer?.Id;
        Customers.Clear();
        Customers.Add(new CustomerLookupViewModel(null, Translate("Walk-in customer"), null, null, 0m, 0m, 0L));

        var customers = await _customerAccountService.SearchCustomersAsync(CustomerSearchText, 40, cancellationToken);
        foreach (var customer in customers)
        {
            Customers.Add(new CustomerLookupViewModel(
                customer.Id,
                customer.Name,
                customer.Phone,
                customer.Address,
                customer.CreditLimit,
                customer.CurrentBalance,
                customer.LoyaltyPointsBalance));
        }

        SelectedCustomer = Customers.FirstOrDefault(x => x.Id == selectedId) ?? Customers.FirstOrDefault();
    }

    private async Task<ThermalReceiptDocument> BuildReceiptDocumentAsync(string invoiceNo)
    {
        // The profile with the latest CreatedAtUtc is used. A missing profile falls back to a
        // fixed business name and null contact fields.
        var businessProfile = await _db.BusinessProfiles.AsNoTracking().OrderBy(x => x.CreatedAtUtc).LastOrDefaultAsync();
        var receiptPayments = BuildReceiptPayments();
        var paidAmount = CalculateReceiptPaidAmount();

        return new ThermalReceiptDocument(
            BusinessName: businessProfile?.BusinessName ?? "TORRENEX",
            Address: businessProfile?.Address,
            InvoiceNo: invoiceNo,
            InvoiceDate: DateTime.Now,
            Lines: CartLines.Select(x => new ReceiptLineDocument(x.Sku, x.Name, x.Quantity, x.UnitPrice, x.LineTotal)).ToList(),
            Subtotal: Subtotal,
            Discount: DiscountAmount,
            Tax: TaxAmount,
            Total: TotalDue,
            Paid: paidAmount,
            ChangeDue: CalculateReceiptChangeDue(paidAmount),
            PaymentMethod: BuildPaymentSummary(receiptPayments),
            BusinessPhone: businessProfile?.Phone,
            CustomerName: SelectedCustomer?.Id is null ? Translate("Walk-in customer") : SelectedCustomer.DisplayName,
            CustomerPhone: SelectedCustomer?.Phone,
            CashierName: _userService.DisplayName ?? Translate("Cashier"),
            TerminalName: Environment.MachineName,
            Payments: receiptPayments,
            FooterNote: Translate("Thank you"));
    }

    /// <summary>
    /// A credit sale records no payments because nothing is collected. A single method records
    /// TotalDue rather than AmountReceived, so cash handed back as change is never stored as a
    /// payment.
    /// </summary>
    private IReadOnlyList<PaymentSyncDto> BuildSalePayments()
    {
        if (AppliedPayments.Count > 0)
        {
            return AppliedPayments
                .Select(x => new PaymentSyncDto(x.Method, x.Amount, x.Reference))
                .ToList();
        }

        if (SelectedPaymentMethod?.Key == "Credit")
        {
            return Array.Empty<PaymentSyncDto>();
        }

        return SelectedPaymentMethod is null
            ? Array.Empty<PaymentSyncDto>()
            : new[]
            {
                new PaymentSyncDto(SelectedPaymentMethod.Key, TotalDue, string.Empty)
            };
    }

    /// <summary>
    /// Mirrors BuildSalePayments but uses display names, for printing.
    /// </summary>
    private IReadOnlyList<ReceiptPaymentDocument> BuildReceiptPayments()
    {
        if (AppliedPayments.Count > 0)
        {
            return AppliedPayments
                .Select(x => new ReceiptPaymentDocument(x.MethodName, x.Amount, x.Reference))
                .ToList();
        }

        if (SelectedPaymentMethod?.Key == "Credit")
        {
            return Array.Empty<ReceiptPaymentDocument>();
        }

        return SelectedPaymentMethod is null
            ? Array.Empty<ReceiptPaymentDocument>()
            : new[]
            {
                new ReceiptPaymentDocument(SelectedPaymentMethod.DisplayName, TotalDue, null)
            };
    }

    /// <summary>
    /// Unlike BuildSalePayments, a single payment reports the full amount received, so the receipt
    /// shows the cash tendered.
    /// </summary>
    private decimal CalculateReceiptPaidAmount()
    {
        if (AppliedPayments.Count > 0)
        {
            return AppliedPayments.Sum(x => x.Amount);
        }

        return SelectedPaymentMethod?.Key == "Credit"
            ? 0m
            : AmountReceived;
    }

    /// <summary>
    /// Change appears only for a single cash payment. For example, a total of 75.50 paid with 100
    /// shows 24.50.
    /// </summary>
    private decimal CalculateReceiptChangeDue(decimal paidAmount)
    {
        if (SelectedPaymentMethod?.Key != "Cash" || AppliedPayments.Count > 0)
        {
            return 0m;
        }

        return Math.Max(0m, paidAmount - TotalDue);
    }

    /// <summary>
    /// Only cash reaches the drawer. Splits of Cash 40 and Card 60 give 40, and a single cash sale
    /// counts TotalDue, not the amount tendered.
    /// </summary>
    private decimal GetCashDrawerSaleAmount()
    {
        if (AppliedPayments.Count > 0)
        {
            return AppliedPayments.Where(x => string.Equals(x.Method, "Cash", StringComparison.OrdinalIgnoreCase)).Sum(x => x.Amount);
        }

        return SelectedPaymentMethod?.Key == "Cash" ? TotalDue : 0m;
    }

    private string BuildPaymentSummary(IReadOnlyList<ReceiptPaymentDocument> payments)
    {
        if (SelectedPaymentMethod?.Key == "Credit")
        {
            return SelectedPaymentMethod.DisplayName;
        }

        // With one payment or none, the label is that payment's name, or the selected method, or
        // Cash. With more than one, it reads Split payment.
        return payments.Count <= 1 ? payments.FirstOrDefault()?.Method ?? SelectedPaymentMethod?.DisplayName ?? Translate("Cash") : Translate("Split payment");
    }

    /// <summary>
    /// Returns null when the tier name is unknown or the product has no price row for it. Otherwise
    /// the paisa amount is converted to units: 12550 gives 125.50.
    /// </summary>
    private static decimal? GetTierPrice(
        IReadOnlyList<ProductPrice> prices,
        Dictionary<string, Guid> tierIds,
        Guid productId,
        string tierName)
    {
        if (!tierIds.TryGetValue(tierName, out var tierId))
        {
            return null;
        }

        var price = prices.FirstOrDefault(x => x.ProductId == productId && x.PriceTierId == tierId);
        return price is null ? null : price.PricePaisa / 100m;
    }

    private static decimal TryReadDecimal(string? json, string propertyName)
    {
        try
        {
            // Empty or whitespace JSON is treated as an empty object. A root that is not an object,
            // a missing property, malformed JSON or an unparsable value all give 0.
            using var document = JsonDocument.Parse(string.IsNullOrWhiteSpace(json) ? "{}" : json);
            if (document.RootElement.ValueKind == JsonValueKind.Object && document.RootElement.TryGetProperty(propertyName, out var value))
            {
                // String values are parsed with the current culture's decimal format.
                return value.ValueKind switch
                {
                    JsonValueKind.Number when value.TryGetDecimal(out var number) => number,
                    JsonValueKind.String when decimal.TryParse(value.GetString(), out var number) => number,
                    _ => 0m
                };
            }
        }
        catch (JsonException)
        {
            return 0m;
        }

        return 0m;
    }

    private long GetRedeemedPoints()
    {
        // The loyalty discount is a whole number because it is truncated in RecalculateTotals, so
        // 50.00 gives 50 points.
        return decimal.ToInt64(decimal.Truncate(Math.Max(0m, LoyaltyDiscountAmount)));
    }

    private static long ToPaisa(decimal amount)
    {
        return decimal.ToInt64(decimal.Round(amount * 100m, 0, MidpointRounding.AwayFromZero));
    }

    private static long ToMicroUnits(decimal quantity)
    {
        // The quantity is scaled by MicroUnit and rounded half away from zero to an integer.
        return decimal.ToInt64(decimal.Round(quantity * MicroUnit, 0, MidpointRounding.AwayFromZero));
    }

    /// <summary>
    /// The absolute quantity is used, so movements of either sign give a positive cost. The product
    /// is divided back by MicroUnit and rounded to whole paisa.
    /// </summary>
    private static long CalculateMovementCostPaisa(long quantityMicroUnits, long unitCostPaisa)
        => decimal.ToInt64(decimal.Round(Math.Abs(quantityMicroUnits) * unitCostPaisa / (decimal)MicroUnit, 0, MidpointRounding.AwayFromZero));

    /// <summary>
    /// Each permission is checked through the user service every time the property is read.
    /// </summary>
    private bool CanAccessPos => _userService.HasPermission("pos.access");
    private bool CanCreateSalesInvoice => _userService.HasPermission("sales.invoice.create");
    private bool CanApplyDiscount => _userService.HasPermission("pos.discount.apply");
}
