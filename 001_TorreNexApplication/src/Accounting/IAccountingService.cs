/*
 * Posts sales invoices, purchase invoices and expenses to the accounts; the cost of goods sold for
 * a sale is passed in as paisa rather than worked out here.
 */
namespace TorreNex.Application.Accounting;

public interface IAccountingService
{
    Task EnsureSystemAccountsAsync(CancellationToken cancellationToken = default);
    Task PostSalesInvoiceAsync(Guid salesInvoiceId, long costOfGoodsSoldPaisa, CancellationToken cancellationToken = default);
    Task PostPurchaseInvoiceAsync(Guid purchaseInvoiceId, CancellationToken cancellationToken = default);
    Task RecordExpenseAsync(ExpenseRecordRequest request, CancellationToken cancellationToken = default);
}
