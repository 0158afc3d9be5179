/*
 * Manages customer accounts: search and creation, credit limits and their checks, credit sales and
 * payments, loyalty points, and statements built as data or as a PDF.
 */
namespace TorreNex.Application.Customers;

using TorreNex.Application.Printing;

public interface ICustomerAccountService
{
    Task<IReadOnlyList<CustomerAccountSummaryDto>> SearchCustomersAsync(string? search, int take = 50, CancellationToken cancellationToken = default);
    /// <summary>
    /// The credit limit is a decimal here, while credit sale and validation amounts below are long
    /// paisa.
    /// </summary>
    Task<Guid> CreateCustomerAsync(string name, string? phone, string? email, string? address, decimal creditLimit = 0, CancellationToken cancellationToken = default);
    Task<CustomerAccountSummaryDto> GetCustomerAsync(Guid customerId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Checks an extra credit amount in paisa against the customer's account; the result is a
    /// nullable string, not a bool.
    /// </summary>
    Task<string?> ValidateCreditLimitAsync(Guid customerId, long additionalCreditPaisa, CancellationToken cancellationToken = default);
    Task RecordCreditSaleAsync(Guid customerId, Guid salesInvoiceId, string invoiceNo, long amountPaisa, CancellationToken cancellationToken = default);
    Task RecordPaymentAsync(CustomerCreditPaymentRequest request, CancellationToken cancellationToken = default);
    Task UpdateCreditLimitAsync(Guid customerId, decimal creditLimit, CancellationToken cancellationToken = default);
    /// <summary>
    /// Both loyalty methods return a long and take an optional source document id and a reference
    /// number for the change.
    /// </summary>
    Task<long> RedeemLoyaltyPointsAsync(Guid customerId, long pointsToRedeem, Guid? sourceDocumentId, string referenceNo, CancellationToken cancellationToken = default);
    Task<long> AwardLoyaltyPointsAsync(Guid customerId, long saleAmountPaisa, Guid? sourceDocumentId, string referenceNo, CancellationToken cancellationToken = default);
    Task<CustomerStatementDto> BuildStatementAsync(Guid customerId, DateTime fromDate, DateTime toDate, CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes the same customer and date range as BuildStatementAsync; the target file path is
    /// optional.
    /// </summary>
    Task<PrintedDocumentResult> GenerateStatementPdfAsync(Guid customerId, DateTime fromDate, DateTime toDate, string? targetFilePath = null, CancellationToken cancellationToken = default);
}
