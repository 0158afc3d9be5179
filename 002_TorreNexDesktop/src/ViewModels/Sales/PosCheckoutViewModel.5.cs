using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using TorreNex.Application.Abstractions;
using TorreNex.Application.Sync;
using TorreNex.Application.Common;
using TorreNex.Application.Sales.PosCheckout;
using TorreNex.Domain.Shared;
using TorreNex.Domain.Catalog;
using TorreNex.Desktop.ViewModels.Orders;
using TorreNex.Desktop.ViewModels.Permissions;
using TorreNex.Desktop.Views.Sales;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using OrderDomain = TorreNex.Domain.Sales.Order;

namespace TorreNex.Desktop.ViewModels.Sales;

/// <summary>
/// Four-panel POS: virtualized category facets, virtualized results, persistent cart, and quick customer creation.
/// </summary>
public sealed partial class PosCheckoutViewModel : ObservableObject, IWorkspacePage
{
    /// <summary>
    /// Payments may fall short of the total by up to one hundredth and still pass the checkout
    /// check, so rounding in currency conversion does not block a sale. For example, a total of
    /// 100.00 accepts payments summing to 99.99.
    /// </summary>
    private const decimal PaymentTolerance = 0.01m;

    [RelayCommand]
    private void CancelCloseShift() => IsCloseShiftPanelVisible = false;

    [RelayCommand]
    private void ShowShortcuts()
    {
        System.Windows.MessageBox.Show("⌨️ Keyboard Shortcuts:\n\n• Barcode Scan: Auto-detects and adds item\n• Arrow Up/Down: Highlight products in search grid\n• Enter (while highlighted): Add highlighted item to cart\n• Ctrl + H: Show this help dialog\n• Escape: Close active popups", "⌨️ POS Keyboard Shortcuts", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
    }

    [RelayCommand]
    private void ClearSearch()
    {
        SearchText = string.Empty;
        HighlightedProductIndex = -1;
    }

    /// <summary>Submits cashier counts, closes the till, and signals shell logout.</summary>
    [RelayCommand]
    private async Task CloseShiftAsync()
    {
        await RunBusyAsync(async () =>
        {
            // Only BDT notes are counted at close. A missing or empty denomination list stops the
            // close before any request is sent, so the till is never closed with a zero count by
            // accident.
            if (!CloseShiftEnvironment.ZeroDenominations.TryGetValue(ClosingCloseBdtCurrencyId, out var bdtDenoms)
                || bdtDenoms.Count == 0)
                throw new InvalidOperationException("BDT close protocol is unavailable. Refresh the session and try again.");

            // Denominations with a zero or negative count are left out, so the request carries
            // only notes actually counted. If every count is zero, the closing cash is 0.
            var dict = new Dictionary<Guid, decimal>();
            foreach (var denom in bdtDenoms)
            {
                var count = denom.Count;
                if (count <= 0) continue;
                dict[denom.DenominationId] = count;
            }

            // Closing cash is the sum of count times face value. For example, 3 notes of 500 and 4
            // notes of 100 give 1,900.
            var closingCash = dict.Sum(kvp =>
            {
                var denom = bdtDenoms.First(d => d.DenominationId == kvp.Key);
                return kvp.Value * denom.Value;
            });

            // A failed close is turned into an exception so that RunBusyAsync reports it and the
            // panels stay as they were.
            var result = await _closeShift.ExecuteAsync(
                EffectiveShiftId!.Value,
                new Application.Sales.Shifts.CloseShiftRequest(dict, closingCash)).ConfigureAwait(true);

            if (result.IsFailure) throw new InvalidOperationException(result.Error);

            // The panels are hidden before the summary is shown, so the cashier cannot reach the
            // scaffold navigation once the till is closed.
            RunOnUi(() =>
            {
                IsCloseShiftPanelVisible = false;
                IsScaffoldNavigationVisible = false;
            });
                await ExecutePostCompletionAsync(new ShiftSummaryDisplay(
                    result.Value.OpeningCashBdt,
                    result.Value.CashSalesBdt,
                    result.Value.CashExpensesBdt,
                    result.Value.ClosingCashBdt,
                    result.Value.CashVarianceBdt,
                    HandoverDenominationCounts: CloseShiftDenomCounts.Count > 0
                        ? CloseShiftDenomCounts.ToDictionary(k => k.Key, v => v.Value)
                        : null)).ConfigureAwait(true);
        }).ConfigureAwait(true);
    }

    [RelayCommand]
    private async Task SearchProductsAsync()
    {
        await RunBusyAsync(async () =>
        {
            // The current row count is used as the offset, so repeated calls append the next page.
            // A skip of 0 means a fresh search, and the list is cleared first.
            var skip = Products.Count;
            var (items, total) = await _search.SearchAsync(new ProductSearchQuery
            {
                BranchId = EffectiveBranchId,
                CatalogSearchMode = _catalogSearchMode,
                Search = string.IsNullOrWhiteSpace(SearchText) ? null : SearchText.Trim(),
                CategoryId = SelectedCategory?.CategoryId,
                Skip = skip,
                Take = PageSize
            }).ConfigureAwait(true);

            RunOnUi(() =>
            {
                if (skip == 0) Products.Clear();
                foreach (var product in items) Products.Add(product);
                // More pages are assumed only when a full page came back. A total that is an exact
                // multiple of PageSize therefore costs one extra empty fetch.
                HasMore = items.Count == PageSize;
            });
        }).ConfigureAwait(true);
    }

    [RelayCommand]
    private void ShowCreateCustomer()
    {
        IsCreateCustomerVisible = true;
        // The customer search text is used as the starting name, and in the save it is also sent
        // as the phone. This lets a typed phone number become the new customer's contact.
        QuickCustomerName = CustomerSearchText;
    }

    [RelayCommand]
    private void CancelCreateCustomer() => IsCreateCustomerVisible = false;

    [RelayCommand]
    private async Task SaveQuickCustomerAsync()
    {
        // A blank email is allowed, but a non-blank one must pass validation before anything is
        // sent.
        if (!string.IsNullOrWhiteSpace(QuickCustomerEmail) && !EmailValidator.IsValid(QuickCustomerEmail))
        {
            ErrorMessage = "Please enter a valid email address or leave it blank.";
            return;
        }

        await RunBusyAsync(async () =>
        {
            var result = await _quickCreate.ExecuteAsync(new Application.Sales.PosCheckout.QuickCreateCustomerRequest
            {
                Name = QuickCustomerName,
                Phone = string.IsNullOrWhiteSpace(CustomerSearchText) ? null : CustomerSearchText,
                OpeningBalanceType = Application.CustomerManagement.CustomerCreateOpeningBalanceType.Receivable,
                OpeningBalance = OpeningBalance.None
            }).ConfigureAwait(true);

            if (!result.IsSuccess) throw new InvalidOperationException(result.Error);

            RunOnUi(() =>
            {
                // The new customer is selected directly from the create result, so the cashier
                // does not need a second search.
                SelectedCustomer = new CustomerSearchRow(
                    result.Value.CustomerId,
                    result.Value.Name,
                    result.Value.Phone is null ? null : PhoneNumbers.Normalize(result.Value.Phone),
                    null,
                    false,
                    default,
                    null);
                CustomerSearchText = result.Value.Name;
                CustomerSuggestions.Clear();
                IsCreateCustomerVisible = false;
            });
        }).ConfigureAwait(true);
    }

    [RelayCommand]
    private async Task SearchCustomersAsync()
    {
        await RunBusyAsync(async () =>
        {
            // All-or-nothing: a mid-pagination failure leaves grid unchanged (internal buffer, single batch commit).
            var search = CustomerSearchText.Trim();
            // Searches shorter than two characters are sent as no filter, which returns the whole
            // customer list in pages.
            var effectiveSearch = search is null or { Length: < 2 } ? null : search;
            const int pageSize = 500;
            var buffer = new List<CustomerSearchRow>();
            var skip = 0;
            while (true)
            {
                var (items, total) = await _customers.SearchAsync(
                    new CustomerSearchQuery(effectiveSearch, Skip: skip, Take: pageSize)).ConfigureAwait(true);
                buffer.AddRange(items);
                skip += items.Count;
                // The loop stops on a short page or once the reported total is reached. An empty
                // page also ends it, so a shrinking list cannot loop forever.
                if (items.Count < pageSize || skip >= total) break;
            }

            RunOnUi(() =>
            {
                CustomerSuggestions.Clear();
                foreach (var row in buffer) CustomerSuggestions.Add(row);

                // Auto-match exact phone in search results for speed
                if (PhoneNumbers.TryNormalize(CustomerSearchText) is { } normPhone &&
                    buffer.FirstOrDefault(r => r.Phone == normPhone) is { } match)
                {
                    SelectedCustomer = match;
                }
            });
        }).ConfigureAwait(true);
    }

    [RelayCommand]
    private void AddProduct(SalesProductViewModel? product)
    {
        if (product is null) return;
        // This is fire-and-forget, so any exception inside AddProductInternalAsync is not observed
        // here.
        _ = AddProductInternalAsync(product);
    }

    [RelayCommand]
    private void AddHighlightedProduct()
    {
        // An index of -1 means nothing is highlighted, and the bounds check also guards against a
        // stale index after the list shrinks.
        if (HighlightedProductIndex >= 0 && HighlightedProductIndex < Products.Count)
        {
            var highlighted = Products[HighlightedProductIndex];
            _ = AddProductInternalAsync(highlighted);
        }
    }

    [RelayCommand]
    private async Task ScanBarcodeAsync(string? barcode)
    {
        if (string.IsNullOrWhiteSpace(barcode)) return;
        // Control characters that scanners may append, such as a trailing carriage return, are
        // stripped before matching.
        var safe = new string(barcode.Where(c => !char.IsControl(c)).ToArray()).Trim();
        if (safe.Length == 0) return;
        
        await RunBusyAsync(async () =>
        {
            var (items, total) = await _search.SearchAsync(new ProductSearchQuery
            {
                Search = safe,
                Skip = 0,
                Take = 1
            });

            // Only an exact barcode or SKU match is added to the cart, so a partial text hit is
            // never added by a scan.
            var first = items.FirstOrDefault(i => i.PrimaryBarcode == safe || i.Sku == safe);
            if (first is not null)
            {
                await AddProductInternalAsync(first);
            }
            else if (items.Count == 1)
            {
                // A single non-exact hit is shown in the search box for the cashier to confirm,
                // rather than being added.
                RunOnUi(() => SearchText = barcode);
            }
            else
            {
                RunOnUi(() =>
                {
                    ErrorMessage = $"Product not found for barcode/SKU: {barcode}";
                    SearchText = barcode;
                });
            }
        }).ConfigureAwait(true);
    }

    [RelayCommand]
    private void IncreaseQuantity(CartLineViewModel? line)
    {
        if (line is null) return;
        var br = EffectiveBranchId;
        if (br.HasValue)
        {
            try
            {
                var current = _stockBalance.GetCurrentStock(br.Value, line.ProductId);
                // The increase is refused when stock would fall below the new quantity. If the
                // stock lookup throws, the check is skipped and the increase goes ahead.
                if (current < line.Quantity + 1m)
                {
                    RunOnUi(() => ErrorMessage = $"Insufficient stock for '{line.Name}'. Available: {current:0.0###}");
                    return;
                }
            }
            catch { /* ignore */ }
        }
        RunOnUi(() =>
        {
            line.Quantity += 1m;
            RunPreviewThrottled();
        });
    }

    [RelayCommand]
    private void DecreaseQuantity(CartLineViewModel? line)
    {
        if (line is null) return;
        RunOnUi(() =>
        {
            // Decreasing a line at quantity 1 or less removes it, so no line is ever left at zero.
            if (line.Quantity <= 1m) _lines.Remove(line);
            else line.Quantity -= 1m;
            RunPreviewThrottled();
        });
    }

    [RelayCommand]
    private void RemoveLine(CartLineViewModel? line)
    {
        if (line is null) return;
        RunOnUi(() =>
        {
            _lines.Remove(line);
            RunPreviewThrottled();
        });
    }

    [RelayCommand]
    private void AppendQuantityInput(string? digit)
    {
        if (string.IsNullOrWhiteSpace(digit)) return;
        RunOnUi(() =>
        {
            // A second decimal point is ignored, and a leading "0" is replaced by the first digit.
            // For example, "0" then "5" gives "5", but "0" then "." gives "0.".
            QuantityInput = digit == "." && QuantityInput.Contains(".") ? QuantityInput : (QuantityInput == "0" && digit != "." ? digit : QuantityInput + digit);
        });
    }

    [RelayCommand]
    private void ClearQuantityInput() => RunOnUi(() => QuantityInput = "0");

    [RelayCommand]
    private void ApplyQuantityInput()
    {
        // The keypad value sets the selected line's quantity when it is positive. Otherwise the
        // same value becomes the paid amount, including zero or negative numbers.
        if (SelectedCartLine is not null && decimal.TryParse(QuantityInput, out var quantity) && quantity > 0)
        {
            RunOnUi(() =>
            {
                SelectedCartLine.Quantity = quantity;
                RunPreviewThrottled();
            });
        }
        else if (decimal.TryParse(QuantityInput, out var amount))
        {
            RunOnUi(() => PaidAmount = amount);
        }
    }

    [RelayCommand]
    private void SelectPaymentMethod(PaymentMethodOptionViewModel? method)
    {
        if (method is null) return;
        RunOnUi(() => _selectedPaymentMethod = method);
    }

    [RelayCommand]
    private void ExactAmount() => RunOnUi(() => PaidAmount = Total);

    [RelayCommand]
    private void QuickCash(string? amountString)
    {
        if (decimal.TryParse(amountString, out var amount)) RunOnUi(() => PaidAmount = amount);
    }

    [RelayCommand]
    private void ClearCart()
    {
        RunOnUi(() =>
        {
            _lines.Clear();
            PaidAmount = 0m;
            QuantityInput = "0";
            DiscountAmount = 0m;
            DiscountPercent = 0m;
            SelectedCartLine = null;
            RunPreviewThrottled();
        });
    }

    [RelayCommand]
    private async Task CompleteCheckoutAsync()
    {
        if (!EffectiveShiftId.HasValue) return;

        // If shift is locked by permission → route to hold (the single legal exit).
        // Never just "drop" the cart silently — always create the ParkedOrder first.
        if (!CanCheckout && ShiftGuardVm is not null)
        {
            // When the shift is locked, the cart is held instead of sold, so the sale is not lost.
            var focused = IsFullScreenIconVisible ? CartSurface : Products.FirstOrDefault();
            await ShiftGuardVm.HoldSaleAsync(focused!).ConfigureAwait(true);
            return;
        }

        var activePayments = Payments.Select(p => new AppliedPayment {
            PaymentId = p.PaymentId,
            Label = p.PaymentType.ToString(),
            CurrencyId = p.CurrencyId,
            CurrencyCode = p.CurrencyCode,
            CurrencySymbol = p.CurrencySymbol,
            AmountForeign = p.AmountForeign,
            AmountBase = p.AmountBase
        }).ToList();

        await RunBusyAsync(async () =>
        {
            if (EffectiveShiftId is null) throw new InvalidOperationException("A shift is required.");
            // A customer is required only when the cart holds at most one distinct product. An
            // empty cart also falls under this rule.
            if (EffectiveCustomerId is null && Lines.Select(l => l.ProductId).Distinct().Count() <= 1)
                throw new InvalidOperationException("Customer is required.");

            // Completing with an empty cart cancels the order on the server instead of creating a
            // sale.
            if (Lines.Count == 0)
            {
                var token = await _cancelOrder.ExecuteAsync(new PosCancelOrderRequest(EffectiveShiftId.Value, true)).ConfigureAwait(true);
                if (token.IsFailure) throw new InvalidOperationException(token.Error);
                RunOnUi(() =>
                {
                    PaidAmount = 0m;
                    _lines.Clear();
                    Payments.Clear();
                    ErrorMessage = string.Empty;
                    StatusMessage = "Cart cancelled.";
                });
                return;
            }

            if (activePayments.Sum(p => p.AmountBase) < Total - PaymentTolerance)
                throw new InvalidOperationException("Insufficient payment.");

            var request = new PosCompleteOrderRequest(
                EffectiveShiftId!.Value,
                EffectiveCustomerId,
                Lines.Select(l => new PosCompleteOrderLine(l.ProductId, l.Quantity, l.UnitPrice, l.BatchId)).ToList(),
                DiscountPercent,
                DiscountAmount,
                0,
                activePayments,
                IsDefault: false);

            var result = await _complete.ExecuteAsync(request).ConfigureAwait(true);
            if (result.IsFailure) throw new InvalidOperationException(result.Error);

            // The values are captured before the UI reset below clears the customer, discount and
            // payments, so the receipt prompt gets what was sold.
            var (orderId, invoiceNumber, totalAmount) = result.Value;
            Guid? customerId = EffectiveCustomerId;
            string? customerName = SelectedCustomer?.Name;
            string? customerPhone = SelectedCustomer?.Phone;
            decimal discount = DiscountAmount;
            // The receipt lines and payments are copied so that clearing the cart afterwards does
            // not empty the receipt data.
            var printLines = EffectiveReceiptLines.ToList();
            var snapshot = activePayments.ToList();

            _biometricGate.AuthorizeVoidInvoice(orderId.ToString());

            RunOnUi(() =>
            {
                LastCompletedOrderId = orderId;
                ShowCustomerReceiptPrompt = true;
                PresentPrintReceiptPrompt(new PrintReceiptPromptInfo(
                    orderId, invoiceNumber, customerId, customerName, customerPhone, totalAmount, discount, printLines, snapshot));

                PaidAmount = 0m;
                _lines.Clear();
                Payments.Clear();
                SelectedCustomer = null;
                DiscountAmount = 0m;
                DiscountPercent = 0m;
                ErrorMessage = string.Empty;
                RunPreviewThrottled();
            });
        }).ConfigureAwait(true);
    }

    [RelayCommand]
    private async Task ParkCartAsync()
    {
        // Parking needs a non-empty cart, an open shift and a branch. Otherwise it does nothing.
        if (!Lines.Any() || !EffectiveShiftId.HasValue || !EffectiveBranchId.HasValue) return;

        // Route through ShiftGuardVm.HoldSaleAsync when the shift is locked,
        // so loss-prevention always applies regardless of the entry point.
        if (!CanCheckout && ShiftGuardVm is not null)
        {
            var focused = IsFullScreenIconVisible ? CartSurface : Products.FirstOrDefault();
            await ShiftGuardVm.HoldSaleAsync(focused!).ConfigureAwait(true);
            return;
        }

        await RunBusyAsync(async () =>
        {
            var payload = Lines.Select(l => new ParkedOrderLineDto(
                l.ProductId, l.Sku, l.Name, l.UnitSymbol, l.UnitPrice, l.Quantity, l.BatchId, l.BatchNo)).ToList();
            
            var result = await _parkedOrders.SaveAsync(
                EffectiveShiftId.Value,
                EffectiveBranchId.Value,
                SelectedCustomer?.CustomerId,
                SelectedCustomer?.Name,
                DiscountPercent,
                DiscountAmount,
                JsonSerializer.Serialize(payload)).ConfigureAwait(true);

            RunOnUi(() =>
            {
                // The customer name is read before SelectedCustomer is cleared, so the status
                // message names the parked cart's owner.
                var parkedCustomerName = SelectedCustomer?.Name ?? "Walk-in";
                _lines.Clear();
                SelectedCustomer = null;
                CustomerSearchText = "";
                _ = RefreshHeldOrdersCountAsync();
                StatusMessage = $"{parkedCustomerName} cart parked successfully.";
            });
        }).ConfigureAwait(true);
    }

    [RelayCommand]
    private async Task ResumeOrderAsync(ParkedOrder? order)
    {
        if (order is null) return;
        // A held order resumes only into an empty cart, so two carts are never merged.
        if (Lines.Count > 0) return;

        await RunBusyAsync(async () =>
        {
            try
            {
                var lines = JsonSerializer.Deserialize<List<ParkedOrderLineDto>>(order.CartPayloadJson) ?? [];
                RunOnUi(() =>
                {
                    foreach (var ln in lines)
                    {
                        var prod = new SalesProductViewModel(new Application.Sales.PosCheckout.PosProductHit(ln.ProductId, ln.Sku, null, ln.Name, ln.UnitPrice, false, "/", ln.UnitSymbol, "{}"));
                        var added = AddLine(prod);
                        if (added)
                        {
                            // The line is found by product, so two parked lines for the same
                            // product both update the first cart line.
                            var line = Lines.First(l => l.ProductId == ln.ProductId);
                            line.Quantity = ln.Quantity;
                            line.BatchId = ln.BatchId;
                            line.BatchNo = ln.BatchNo;
                        }
                    }
                    
                    DiscountPercent = order.GlobalDiscountPercent;
                    DiscountAmount = order.GlobalDiscountAmountBdt;
                    if (order.CustomerId.HasValue)
                    {
                        SelectedCustomer = new CustomerSearchRow(order.CustomerId.Value, order.CustomerName ?? "Walk-in Customer", null, null, false, default(OpeningBalance), null);
                    }

                    // The parked order is removed without waiting, and the held count is lowered
                    // locally, never going below zero.
                    _ = _parkedOrders.RemoveAsync(order.ParkedOrderId);
                    HeldOrdersCount = Math.Max(0, HeldOrdersCount - 1);
                    
                    StatusMessage = $"Resumed order #{order.ParkedOrderId} successfully.";
                    RunPreviewThrottled();
                    // Auto-close drawer to reveal the recalled cart on the expanded workspace
                    IsHeldOrdersVisible = false;
                });
            }
            catch (Exception ex)
            {
                throw new Exception("Could not resume order: " + ex.Message, ex);
            }
        }).ConfigureAwait(true);
    }

    [RelayCommand]
    private void AddPayment()
    {
        if (SelectedPaymentMethod is null) return;
        decimal amountBase;
        // Conversion errors are shown as a message rather than thrown, and the payment is not
        // added.
        try { amountBase = AmountConverterHelper.ToBase(PaidAmount, SelectedPaymentMethod.ExchangeRateToBase); }
        catch (InvalidOperationException ex) { RunOnUi(() => ErrorMessage = $"Add payment failed: {ex.Message}"); return; }
        // The zero check uses the converted base amount, so a foreign amount that rounds to
        // nothing is rejected.
        if (amountBase <= 0m) { RunOnUi(() => ErrorMessage = "Enter amount greater than 0."); return; }

        RunOnUi(() =>
        {
            switch (SelectedPaymentMethod.Kind)
            {
                case PaymentMethodOptionKind.Cash:
                    Payments.Add(new AppliedPaymentViewModel(
                        new AppliedPayment { PaymentType = PaymentType.Cash, AmountForeign = PaidAmount, AmountBase = amountBase },
                        SelectedPaymentMethod.ExchangeRateToBase
                    ));
                    break;
                // A currency option without a CurrencyId adds no payment, but the paid amount is
                // still reset below.
                case PaymentMethodOptionKind.Currency when SelectedPaymentMethod.CurrencyId is not null:
                    Payments.Add(new AppliedPaymentViewModel(
                        new AppliedPayment { PaymentType = PaymentType.MixedCurrency, CurrencyId = SelectedPaymentMethod.CurrencyId.Value, CurrencyCode = SelectedPaymentMethod.CurrencyCode, AmountForeign = PaidAmount, AmountBase = amountBase },
                        SelectedPaymentMethod.ExchangeRateToBase
                    ));
                    break;
            }
            PaidAmount = 0m;
        });
    }

    [RelayCommand] private void RemovePayment(AppliedPaymentViewModel? payment) { if (payment is not null) RunOnUi(() => Payments.Remove(payment)); }

    [RelayCommand]
    private void SelectBatch(ProductBatchDto? batch)
    {
        if (batch is null) return;
        var product = _batchSelectionProduct ?? SelectedProduct;
        if (product is null) return;

        RunOnUi(() =>
        {
            ErrorMessage = string.Empty;
            // Provide memoized balance from product hydration to ensure stock guard works synchronously
            // without risking stale snapshots from sequential Add-then-Recalculate sequences.
            var added = AddLine(product, currentStock: _memoizedBalanceForBatch, batch);
            if (product.ProductId != ShiftGuardVm.ForceHoldForTestingProductId && added && EffectiveShiftId.HasValue)
                StatusMessage = $"{product.Name} was already placed on hold.";
            // The batch picker state is cleared after every selection, so a later selection cannot
            // reuse this product or its stock.
            IsBatchSelectionVisible = false;
            _batchSelectionProduct = null;
            _memoizedBalanceForBatch = null;
            RunPreviewThrottled();
        });
    }

    [RelayCommand]
    private void CancelBatchSelection()
    {
        RunOnUi(() =>
        {
            IsBatchSelectionVisible = false;
            _batchSelectionProduct = null;
            _memoizedBalanceForBatch = null;
        });
    }

    [RelayCommand]
    private void OpenB2B()
    {
        var win = new Views.Sales.CreateB2BInvoiceWindow(_createB2B, _printReceipt);
        // The dialog is owned by the main window only when that window is loaded, which keeps it
        // centred and modal over the POS.
        if (System.Windows.Application.Current.MainWindow is { IsLoaded: true } mw && mw != win)
            win.Owner = mw;
        _ = win.ShowDialog();
    }

    private sealed record ProductProjection(Guid Id, string Sku, string? PrimaryBarcode, string Name, Guid BaseUnitId, string DynamicAttributesJson);
    private record ParkedOrderLineDto(Guid ProductId, string Sku, string Name, string UnitSymbol, decimal UnitPrice, decimal Quantity, Guid? BatchId, string? BatchNo);
}
