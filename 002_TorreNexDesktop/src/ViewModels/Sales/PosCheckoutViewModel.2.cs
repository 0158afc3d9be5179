/*
 * Handles the register screen's user actions: closing a shift and printing its Z-report, building
 * the cart from product tiles, scans and parked orders, keypad quantity entry, choosing and
 * splitting payments, and posting the finished sale. Each cart line's PropertyChanged is hooked to
 * HandleCartLineChanged when it enters CartLines and unhooked when it leaves, so later quantity or
 * price edits recalculate totals. Payment state is spread over SelectedPaymentMethod,
 * AppliedPayments, PaymentAmount and AmountReceivedText, and the payment commands update them
 * together before NotifyPaymentStateChanged. Batch-tracked products take two steps:
 * AddProductToCart opens a batch picker, and SelectBatch calls it again with the chosen batch.
 */
using TorreNex.Application.Abstractions;
using TorreNex.Application.Printing;
using TorreNex.Application.Sync;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;

namespace TorreNex.Desktop.ViewModels.Sales;

public sealed partial class PosCheckoutViewModel : ObservableObject, IWorkspacePage
{
    /// <summary>
    /// Shown to the view as a generated CloseShiftCommand. It needs POS access and an active shift.
    /// The closing cash text must parse to a value of zero or more, so text that does not parse, or
    /// a negative amount, stops here with an error.
    /// </summary>
    [RelayCommand]
    private async Task CloseShiftAsync()
    {
        if (!CanAccessPos)
        {
            ErrorMessage = Translate("You do not have permission to access the POS.");
            return;
        }
        if (ActiveShift == null) return;
        
        var parsedAmount = _languageService.ParseDecimal(ActualClosingCashText);
        if (!parsedAmount.HasValue || parsedAmount.Value < 0)
        {
            ErrorMessage = Translate("Please enter a valid closing cash amount.");
            return;
        }
        
        try
        {
            IsBusy = true;
            // The shift is closed on the service before anything is printed. Local state is reset
            // only after printing returns, so an exception from the profile lookup or the print
            // leaves ActiveShift and IsShiftOpen still set.
            var closedShift = await _shiftService.CloseShiftAsync(ActiveShift.Id, parsedAmount.Value);
            
            // Print Z-Report
            var profile = await _db.BusinessProfiles
                .AsNoTracking()
                .OrderBy(x => x.CreatedAtUtc)
                .LastOrDefaultAsync();
            
            // The newest business profile by CreatedAtUtc supplies the header, with a fixed name
            // when none exists. Integer paisa fields are divided by 100m, so 12345 becomes 123.45.
            // A missing ClosedAt falls back to the current time.
            var zDoc = new ShiftZReportDocument(
                BusinessName: profile?.BusinessName ?? "TORRENEX",
                Address: profile?.Address,
                CashierName: closedShift.CashierName,
                OpenedAt: closedShift.OpenedAt.ToLocalTime(),
                ClosedAt: (closedShift.ClosedAt ?? DateTime.Now).ToLocalTime(),
                OpeningCash: (decimal)closedShift.OpeningCashBalancePaisa / 100m,
                TotalCashSales: (decimal)closedShift.TotalCashSalesPaisa / 100m,
                TotalCashRefunds: (decimal)closedShift.TotalCashRefundsPaisa / 100m,
                ExpectedClosingBalance: (decimal)closedShift.ExpectedClosingBalancePaisa / 100m,
                ActualClosingBalance: (decimal)closedShift.ActualClosingBalancePaisa / 100m,
                DiscrepancyAmount: (decimal)closedShift.DiscrepancyAmountPaisa / 100m
            );
            
            await _printingService.PrintShiftZReportAsync(zDoc);
            
            ActiveShift = null;
            IsShiftOpen = false;
            IsClosingShift = false;
            StatusMessage = Translate("Register closed. Z-Report generated.");
        }
        catch (Exception ex)
        {
            // Any failure from closing, the lookup or printing is shown as the raw exception
            // message. The finally block clears IsBusy on every path.
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Reloads the tiles using the current ProductSearchText.
    /// </summary>
    [RelayCommand]
    private async Task SearchProductsAsync()
    {
        await LoadProductsAsync();
    }

    /// <summary>
    /// Clears any earlier error, empties the quick-customer form and restores its default credit
    /// limit before showing it.
    /// </summary>
    [RelayCommand]
    private void ShowCreateCustomer()
    {
        ErrorMessage = "";
        NewCustomerName = "";
        NewCustomerPhone = "";
        NewCustomerEmail = "";
        NewCustomerAddress = "";
        NewCustomerCreditLimit = 10000m;
        IsCreatingCustomer = true;
    }

    [RelayCommand]
    private void CancelCreateCustomer()
    {
        IsCreatingCustomer = false;
    }

    /// <summary>
    /// Quick customers are gated by the sales-invoice permission, not by POS access. A name that is
    /// empty or only whitespace is rejected before the service is called.
    /// </summary>
    [RelayCommand]
    private async Task SaveQuickCustomerAsync()
    {
        if (!CanCreateSalesInvoice)
        {
            ErrorMessage = Translate("You do not have permission to create sales invoices.");
            return;
        }
        if (string.IsNullOrWhiteSpace(NewCustomerName))
        {
            ErrorMessage = Translate("Name is required.");
            return;
        }

        try
        {
            IsBusy = true;
            var customerId = await _customerAccountService.CreateCustomerAsync(
                NewCustomerName,
                NewCustomerPhone,
                NewCustomerEmail,
                NewCustomerAddress,
                NewCustomerCreditLimit);

            IsCreatingCustomer = false;
            StatusMessage = Translate("Customer created successfully.");
            
            // Reload and select
            await LoadCustomersAsync();
            // The new customer is selected by the id the service returned. If the reloaded list
            // does not contain that id, FirstOrDefault leaves SelectedCustomer null.
            SelectedCustomer = Customers.FirstOrDefault(x => x.Id == customerId);
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task SearchCustomersAsync()
    {
        await LoadCustomersAsync();
    }

    /// <summary>
    /// A tile click both highlights the tile and adds one unit, so the highlighted tile follows the
    /// last product added.
    /// </summary>
    [RelayCommand]
    private void AddProduct(SalesProductViewModel product)
    {
        if (product is null)
        {
            return;
        }

        SelectedProductTile = product;
        AddProductToCart(product, 1m);
    }

    [RelayCommand]
    private void AddHighlightedProduct()
    {
        // Falls back to the first tile when nothing is highlighted, so the command still adds a
        // product whenever any tiles are listed.
        var product = SelectedProductTile ?? ProductTiles.FirstOrDefault();
        if (product is null)
        {
            return;
        }

        AddProductToCart(product, 1m);
    }

    /// <summary>
    /// The scan is trimmed and first matched against loaded tiles by barcode or SKU, ignoring case.
    /// Only a miss queries the catalog. For example, " ab12 " becomes "ab12" and matches a tile
    /// whose SKU is "AB12".
    /// </summary>
    [RelayCommand]
    private async Task ScanBarcodeAsync(string? barcode)
    {
        if (string.IsNullOrWhiteSpace(barcode))
        {
            return;
        }

        ErrorMessage = "";
        var normalized = barcode.Trim();
        var localProduct = ProductTiles.FirstOrDefault(x =>
            string.Equals(x.Barcode, normalized, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(x.Sku, normalized, StringComparison.OrdinalIgnoreCase));

        var resolvedProduct = localProduct ?? await LoadSingleProductAsync(normalized);
        if (resolvedProduct is null)
        {
            // The message shows the trimmed code that failed, not the raw input.
            ErrorMessage = string.Format(Translate("No product found for barcode/SKU {0}."), normalized);
            return;
        }

        AddProductToCart(resolvedProduct, 1m);
    }

    [RelayCommand]
    private void IncreaseQuantity(CartLineViewModel? line)
    {
        if (line is null)
        {
            return;
        }

        // Adds a whole unit even when fractional quantities are on, so 0.5 becomes 1.5.
        line.Quantity += 1m;
        RecalculateTotals();
    }

    [RelayCommand]
    private void DecreaseQuantity(CartLineViewModel? line)
    {
        if (line is null)
        {
            return;
        }

        // A line that reaches zero or below is removed; for example, 0.5 drops to -0.5 and is
        // removed. RemoveLine recalculates totals itself, so returning here avoids a second
        // recalculation.
        line.Quantity -= 1m;
        if (line.Quantity <= 0)
        {
            RemoveLine(line);
            return;
        }

        RecalculateTotals();
    }

    [RelayCommand]
    private void RemoveLine(CartLineViewModel? line)
    {
        if (line is null)
        {
            return;
        }

        // Unhooks the handler first so the removed line can no longer trigger recalculation.
        // Selection then moves to the last remaining line, or null when the cart is empty.
        line.PropertyChanged -= HandleCartLineChanged;
        CartLines.Remove(line);
        SelectedCartLine = CartLines.LastOrDefault();
        RecalculateTotals();
    }

    [RelayCommand]
    private void AppendQuantityInput(string value)
    {
        // A decimal point is refused when fractional quantities are off or the buffer already has
        // one, so "1.5" followed by "." stays "1.5". Other keys are appended without checks.
        if (value == "." && (!IsFractionalQuantitiesEnabled || QuantityBuffer.Contains('.')))
        {
            return;
        }

        QuantityBuffer += value;
    }

    [RelayCommand]
    private void ClearQuantityInput()
    {
        QuantityBuffer = string.Empty;
    }

    [RelayCommand]
    private void ApplyQuantityInput()
    {
        // Parsing goes through the language service, so the separator follows its rules. With no
        // selected line, unparseable text or a value of zero or less, the command does nothing and
        // keeps the buffer.
        var parsed = _languageService.ParseDecimal(QuantityBuffer);
        if (SelectedCartLine is null || parsed is null || parsed <= 0)
        {
            return;
        }

        // With fractions off, 2.5 fails because Math.Truncate gives 2, while 3.0 passes. The
        // buffer is kept so the entry can be corrected.
        if (!IsFractionalQuantitiesEnabled && parsed.Value != Math.Truncate(parsed.Value))
        {
            ErrorMessage = Translate("Fractional quantities are disabled for this installation.");
            return;
        }

        SelectedCartLine.Quantity = parsed.Value;
        QuantityBuffer = string.Empty;
        RecalculateTotals();
    }

    [RelayCommand]
    private void SelectPaymentMethod(PaymentMethodOptionViewModel? option)
    {
        // Hidden options are ignored, such as Mobile Banking when it is turned off in
        // BuildPaymentMethods.
        if (option is null || !option.IsVisible)
        {
            return;
        }

        SelectedPaymentMethod = option;
        if (option.Key == "Credit")
        {
            // Credit (Baki) cannot be combined with other methods on a single sale.
            // Clear any split payments already added.
            AppliedPayments.Clear();
            PaymentAmount = 0m;
            AmountReceivedText = "0";
        }
        else if (option.Key != "Cash")
        {
            // Electronic payment methods (Card, MobileBanking, BankTransfer) default
            // to the full sale amount.
            AmountReceivedText = TotalDue.ToString("N2");
            // The received text shows the whole TotalDue. PaymentAmount, the amount AddPayment
            // would apply next, takes RemainingBalance instead.
            PaymentAmount = RemainingBalance;
        }
        else
        {
            // Cash leaves AmountReceivedText as typed, so tendered cash already entered is kept.
            PaymentAmount = RemainingBalance;
        }

        NotifyPaymentStateChanged();
    }

    [RelayCommand]
    private void ExactAmount()
    {
        // N2 formats with two decimals and the current culture's separators, so 1234.5 shows as
        // "1,234.50" under an en-US culture.
        AmountReceivedText = TotalDue.ToString("N2");
    }

    [RelayCommand]
    private void QuickCash(string? value)
    {
        // Preset amounts replace the received text rather than add to it. A value that does not
        // parse is ignored.
        if (_languageService.ParseDecimal(value) is decimal amount)
        {
            AmountReceivedText = amount.ToString("N2");
        }
    }

    [RelayCommand]
    private void ClearCart()
    {
        // Every line is unhooked before the collection is cleared, matching the per-line unhook in
        // RemoveLine. The selected customer and payment method are not reset here.
        foreach (var line in CartLines)
        {
            line.PropertyChanged -= HandleCartLineChanged;
        }
        CartLines.Clear();
        SelectedCartLine = null;
        DiscountText = "0";
        RedeemPointsText = "0";
        AmountReceivedText = "0";
        AppliedPayments.Clear();
        PaymentAmount = 0m;
        QuantityBuffer = string.Empty;
        RecalculateTotals();
    }

    [RelayCommand]
    private async Task CompleteCheckoutAsync()
    {
        // Clearing both messages first means that only the outcome of this attempt is shown.
        ErrorMessage = string.Empty;
        StatusMessage = string.Empty;

        if (!CanCreateSalesInvoice)
        {
            ErrorMessage = Translate("You do not have permission to create sales invoices.");
            return;
        }

        if (!IsShiftOpen)
        {
            ErrorMessage = Translate("You must open a shift before processing sales.");
            return;
        }

        var checkoutError = await ValidateCheckoutAsync();
        if (checkoutError is not null)
        {
            ErrorMessage = checkoutError;
            return;
        }

        IsBusy = true;
        try
        {
            var payments = BuildSalePayments();
            // Two or more payment entries are recorded as "Split"; otherwise the selected method's
            // key is used.
            var paymentMethod = payments.Count > 1 ? "Split" : SelectedPaymentMethod!.Key;
            var paidAmount = CalculateReceiptPaidAmount();
            var changeDue = CalculateReceiptChangeDue(paidAmount);

            // Record the sale.
            var saleResult = await _salesSyncService.PostPosSaleAsync(new SaleSyncRequestDto(
                RequestedInvoiceNo: null,
                InvoiceType: "POS",
                InvoiceDateUtc: DateTime.UtcNow,
                CustomerId: SelectedCustomer?.Id,
                PaymentMethod: paymentMethod,
                GrossAmount: Subtotal,
                Discount: DiscountAmount,
                Tax: TaxAmount,
                NetAmount: TotalDue,
                AmountReceived: paidAmount,
                ChangeDue: changeDue,
                TerminalName: Environment.MachineName,
                Lines: CartLines.Select(line => new SaleLineSyncDto(
                    line.ProductId,
                    line.Sku,
                    line.Name,
                    line.Quantity,
                    line.UnitPrice,
                    0m, // Discount per line
                    0m, // Tax per line
                    line.LineTotal,
                    line.BatchId)).ToList(),
                Payments: payments,
                RedeemedPoints: GetRedeemedPoints()));

            // A rejected sale becomes an exception, so the catch shows its message and the cart
            // stays intact because ClearCart is never reached.
            if (!saleResult.Accepted)
            {
                throw new InvalidOperationException(saleResult.Message);
            }

            // Record the cash drawer movement.
            var cashDrawerSaleAmount = GetCashDrawerSaleAmount();
            // Only the cash-drawer share of the sale is recorded, converted to integer paisa. The
            // sale is already posted at this point, so a failure here shows an error but leaves
            // the cart uncleared.
            if (cashDrawerSaleAmount > 0m && ActiveShift is not null)
            {
                await _shiftService.RecordCashSaleAsync(ActiveShift.Id, ToPaisa(cashDrawerSaleAmount));
            }

            var receiptMessage = "";
            // Printing runs only when thermal printing is on. The printer's message is appended
            // with a leading space to the status text.
            if (_isThermalPrintingEnabled)
            {
                var receiptDocument = await BuildReceiptDocumentAsync(saleResult.InvoiceNo);
                var printResult = await _printingService.PrintThermalReceiptAsync(receiptDocument);
                receiptMessage = $" {printResult.Message}";
            }

            StatusMessage = string.Format(
                Translate("Checkout complete: {0}.{1}"),
                saleResult.InvoiceNo,
                receiptMessage);
            // The cart is cleared after the status text is set. The catalog is invalidated and
            // both lists are reloaded so the tiles and customers are re-read after the sale.
            ClearCart();
            _productCatalog.Invalidate();
            await LoadCustomersAsync();
            await LoadProductsAsync();
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task ParkCartAsync()
    {
        // An empty cart is ignored without a message.
        if (CartLines.Count == 0) return;
        
        try
        {
            // Only the listed line fields are stored. Discount, points, payments and the customer
            // id are not, and the customer is kept only as a display label, "Walk-in" when none is
            // selected.
            var cartJson = System.Text.Json.JsonSerializer.Serialize(CartLines.Select(x => new
            {
                x.ProductId, x.Sku, x.Name, x.UnitSymbol, x.UnitPrice, x.Quantity, x.BatchId, x.BatchNo
            }).ToList());

            await _parkedOrderService.ParkOrderAsync(SelectedCustomer?.DisplayName ?? Translate("Walk-in"), TotalDue, cartJson);
            StatusMessage = Translate("Cart parked successfully.");
            
            // The cart is cleared only after the service call succeeds, so a failed park keeps the
            // lines on screen.
            ClearCart();
            await LoadParkedOrdersAsync();
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
    }

    [RelayCommand]
    private async Task ResumeOrderAsync(ParkedOrder order)
    {
        if (order == null) return;
        
        try
        {
            // Refuses to run while the cart has lines, so parked lines never merge with current
            // ones.
            if (CartLines.Count > 0)
            {
                ErrorMessage = Translate("Clear the current cart before resuming a parked order.");
                return;
            }

            // System.Text.Json matches properties by name, so ParkedOrderLineDto must use the same
            // names as the anonymous shape written in ParkCartAsync. A literal JSON null yields no
            // lines, but the order is still deleted.
            var dtos = System.Text.Json.JsonSerializer.Deserialize<List<ParkedOrderLineDto>>(order.CartLinesJson);
            if (dtos != null)
            {
                foreach (var dto in dtos)
                {
                    // Lines are rebuilt directly, without going through AddProductToCart. This
                    // skips the batch picker and line merging, so each line is hooked up here
                    // instead.
                    var line = new CartLineViewModel(dto.ProductId, dto.Sku, dto.Name, dto.UnitSymbol, dto.UnitPrice, dto.Quantity, dto.BatchId, dto.BatchNo);
                    line.PropertyChanged += HandleCartLineChanged;
                    CartLines.Add(line);
                }
                RecalculateTotals();
            }
            
            // The parked record is deleted only after its lines load. A deserialization exception
            // jumps to the catch and leaves the order parked.
            await _parkedOrderService.DeleteParkedOrderAsync(order.Id);
            await LoadParkedOrdersAsync();
            StatusMessage = Translate("Order resumed.");
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
    }

    [RelayCommand]
    private void AddPayment()
    {
        ErrorMessage = "";
        if (SelectedPaymentMethod is null)
        {
            ErrorMessage = Translate("Select a payment method.");
            return;
        }

        // Credit must cover the whole sale, so it is never accepted as one part of a split.
        if (SelectedPaymentMethod.Key == "Credit")
        {
            ErrorMessage = Translate("Credit / Baki cannot be added as a split payment. Select Credit / Baki for the whole sale.");
            return;
        }

        if (CartLines.Count == 0)
        {
            ErrorMessage = Translate("Cart is empty.");
            return;
        }

        // Rounded to cents away from zero, so 10.005 becomes 10.01.
        var appliedAmount = Math.Round(PaymentAmount, 2, MidpointRounding.AwayFromZero);
        if (appliedAmount <= 0m)
        {
            ErrorMessage = Translate("Enter a payment amount greater than zero.");
            return;
        }

        var remaining = RemainingBalance;
        // A remaining balance of 0.01 or less counts as fully covered.
        if (remaining <= 0.01m)
        {
            ErrorMessage = Translate("The payable total is already fully covered.");
            return;
        }

        // Overpayment is allowed up to 0.01. With 50.00 remaining, 50.01 is accepted (a difference
        // of 0.01) and 50.02 is rejected.
        if (appliedAmount - remaining > 0.01m)
        {
            ErrorMessage = Translate("Payment amount cannot exceed the remaining balance.");
            return;
        }

        AppliedPayments.Add(new AppliedPaymentViewModel(
            SelectedPaymentMethod.Key,
            SelectedPaymentMethod.DisplayName,
            appliedAmount));

        // PaymentAmount then suggests the next remaining balance, and the received text shows the
        // applied sum, so payments of 30 and 20 show "50.00".
        PaymentAmount = RemainingBalance;
        AmountReceivedText = AppliedPayments.Sum(x => x.Amount).ToString("N2");
        NotifyPaymentStateChanged();
    }

    [RelayCommand]
    private void RemovePayment(AppliedPaymentViewModel? payment)
    {
        AppliedPayments.Remove(payment!);
        PaymentAmount = RemainingBalance;
        // With no payments left, the text is reset to "0", the same value ClearCart and Credit
        // selection use.
        AmountReceivedText = AppliedPayments.Count == 0 ? "0" : AppliedPayments.Sum(x => x.Amount).ToString("N2");
        NotifyPaymentStateChanged();
    }

    [RelayCommand]
    private void SelectBatch(Application.Sync.ProductBatchDto batch)
    {
        // Ignored when no product is waiting for a batch.
        if (PendingProduct == null) return;
        
        IsSelectingBatch = false;
        // Passing the batch id skips the batch lookup, and the line is keyed by product and batch.
        AddProductToCart(PendingProduct, 1m, batch.Id, batch.BatchNo);
        PendingProduct = null;
    }

    [RelayCommand]
    private void CancelBatchSelection()
    {
        // Discards the waiting product, so nothing is added to the cart.
        IsSelectingBatch = false;
        PendingProduct = null;
    }

    [RelayCommand]
    private void OpenB2B()
    {
        // The B2B screen is guarded by the same sales-invoice permission as checkout.
        if (!CanCreateSalesInvoice)
        {
            ErrorMessage = Translate("You do not have permission to create sales invoices.");
            return;
        }

        _navigationService.NavigateTo("b2b", null);
    }

    private async Task LoadProductsAsync(CancellationToken cancellationToken = default)
    {
        // Tiles are cleared before the search is awaited, so the list is empty while results load.
        // At most 60 products are requested.
        ProductTiles.Clear();

        var products = await _productCatalog.SearchProductsAsync(ProductSearchText, 60, cancellationToken);

        foreach (var product in products)
        {
            ProductTiles.Add(ToSalesProductViewModel(product));
        }

        // Keep the description panel anchored on a real product so the checkout
        // pane is never blank after a fresh sync or a search with no exact match.
        if (SelectedProductTile == null || ProductTiles.All(x => x.Id != SelectedProductTile.Id))
        {
            SelectedProductTile = ProductTiles.FirstOrDefault();
        }
    }

    private async Task<SalesProductViewModel?> LoadSingleProductAsync(string skuOrBarcode)
    {
        // Used by barcode scans that miss the loaded tiles. Returns null when the catalog has no
        // match.
        var product = await _productCatalog.FindBySkuOrBarcodeAsync(skuOrBarcode);
        return product is null ? null : ToSalesProductViewModel(product);
    }

    private static SalesProductViewModel ToSalesProductViewModel(Application.Sync.ProductCatalogItemDto product)
    {
        return new SalesProductViewModel(
            product.Id,
            product.Sku,
            product.Barcode,
            product.Name,
            product.UnitSymbol,
            product.RetailPrice,
            product.WholesalePrice,
            product.DistributorPrice,
            product.StockOnHand,
            product.IsBatchTracked);
    }

    private void BuildPaymentMethods()
    {
        // Rebuilt whenever labels are re-translated. Selection then resets to the first visible
        // option, unlike BuildDiscountModes, which keeps its key.
        PaymentMethods.Clear();
        PaymentMethods.Add(new PaymentMethodOptionViewModel("Cash", Translate("Cash"), true));
        PaymentMethods.Add(new PaymentMethodOptionViewModel("Card", Translate("Card"), true));
        PaymentMethods.Add(new PaymentMethodOptionViewModel("MobileBanking", Translate("Mobile Banking"), IsMobileBankingEnabled));
        PaymentMethods.Add(new PaymentMethodOptionViewModel("BankTransfer", Translate("Bank Transfer"), true));
        PaymentMethods.Add(new PaymentMethodOptionViewModel("Credit", Translate("Credit / Baki"), true));
        SelectedPaymentMethod = PaymentMethods.FirstOrDefault(x => x.IsVisible);
    }

    private void BuildDiscountModes()
    {
        // Keeps the previously chosen mode across a rebuild, falling back to Flat and then to the
        // first option.
        var selectedKey = SelectedDiscountMode?.Key ?? "Flat";
        DiscountModes.Clear();
        DiscountModes.Add(new LocalizedOption("Flat", Translate("Flat")));
        DiscountModes.Add(new LocalizedOption("Percent", Translate("Percent")));
        SelectedDiscountMode = DiscountModes.FirstOrDefault(x => x.Key == selectedKey) ?? DiscountModes.FirstOrDefault();
    }

    private string Translate(string key) => _languageService.Translate(key);

    private void RefreshLocalizedLabels()
    {
        // Raises a change for each label so bindings reread the translated text. The option lists
        // are then rebuilt because their display names are translated when they are built.
        OnPropertyChanged(nameof(SalesLabel));
        OnPropertyChanged(nameof(CustomerLabel));
        OnPropertyChanged(nameof(PaymentLabel));
        OnPropertyChanged(nameof(CheckoutLabel));
        OnPropertyChanged(nameof(TotalLabel));
        OnPropertyChanged(nameof(SubtotalLabel));
        OnPropertyChanged(nameof(DiscountLabel));
        OnPropertyChanged(nameof(DueLabel));
        OnPropertyChanged(nameof(ChangeDueLabel));
        OnPropertyChanged(nameof(AmountReceivedLabel));
        OnPropertyChanged(nameof(ItemLabel));
        OnPropertyChanged(nameof(QtyLabel));
        OnPropertyChanged(nameof(RateLabel));
        OnPropertyChanged(nameof(LineTotalLabel));
        OnPropertyChanged(nameof(DiscountValueLabel));
        OnPropertyChanged(nameof(ExactLabel));
        OnPropertyChanged(nameof(QuantityPadLabel));
        OnPropertyChanged(nameof(ApplyQuantityLabel));
        OnPropertyChanged(nameof(CustomerSearchHint));
        OnPropertyChanged(nameof(ProductSearchHint));
        OnPropertyChanged(nameof(RedeemPointsLabel));
        OnPropertyChanged(nameof(OpenRegisterLabel));
        OnPropertyChanged(nameof(StartShiftLabel));
        OnPropertyChanged(nameof(CancelLabel));
        OnPropertyChanged(nameof(CloseShiftLabel));
        OnPropertyChanged(nameof(ExpectedCashLabel));
        OnPropertyChanged(nameof(ActualCashLabel));
        OnPropertyChanged(nameof(ScannerHintLabel));
        OnPropertyChanged(nameof(ShiftOpeningNotice));
        OnPropertyChanged(nameof(ShiftClosingNotice));
        BuildPaymentMethods();
        BuildDiscountModes();
    }

    /// <summary>
    /// Product selection for the cart; a batch-tracked product with no batch chosen only opens the
    /// batch picker and returns, and SelectBatch later re-enters with the chosen batch. If the
    /// product has no active batches it falls through and is added without a batch. The method is
    /// async void, so callers continue before the batch lookup finishes and exceptions are not
    /// observed by them; a failed batch lookup is shown in ErrorMessage instead.
    /// </summary>
    private async void AddProductToCart(SalesProductViewModel product, decimal quantity, Guid? batchId = null, string? batchNo = null)
    {
        if (product.IsBatchTracked && batchId == null)
        {
            IReadOnlyList<ProductBatchDto> batches;
            try
            {
                batches = await _productCatalog.GetActiveBatchesAsync(product.Id);
            }
            catch (Exception ex)
            {
                ErrorMessage = ex.Message;
                return;
            }
            // With no active batches, this branch falls through and the product is added without a
            // batch.
            if (batches.Count > 0)
            {
                AvailableBatches.Clear();
                foreach (var b in batches) AvailableBatches.Add(b);
                
                PendingProduct = product;
                IsSelectingBatch = true;
                return;
            }
        }

        // Lines merge only on the same product and the same batch, so one product in two batches
        // gives two lines. Lines without a batch match each other through their null ids.
        var existing = CartLines.FirstOrDefault(x =>
            x.ProductId == product.Id &&
            x.BatchId == batchId);

        if (existing is not null)
        {
            // Repeated adds raise the quantity, so scanning the same item twice gives one line
            // with quantity 2.
            existing.Quantity += quantity;
            SelectedCartLine = existing;
            RecalculateTotals();
            return;
        }

        // The unit price is copied from EffectiveRetailPrice when the line is created, and the new
        // line is hooked up so later edits recalculate totals.
        var line = new CartLineViewModel(product.Id, product.Sku, product.Name, product.UnitSymbol, product.EffectiveRetailPrice, quantity, batchId, batchNo);
        line.PropertyChanged += HandleCartLineChanged;
        CartLines.Add(line);
        SelectedCartLine = line;
        RecalculateTotals();
    }

    private void HandleCartLineChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only Quantity and UnitPrice changes affect totals; other line properties are ignored.
        if (e.PropertyName is nameof(CartLineViewModel.Quantity) or nameof(CartLineViewModel.UnitPrice))
        {
            RecalculateTotals();
        }
    }
}
