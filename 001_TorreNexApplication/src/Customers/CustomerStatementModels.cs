/*
 * Immutable records for customer credit payments and statements: a statement pairs an account
 * summary and a date range with a read-only list of rows, each holding debit, credit and signed
 * points amounts.
 */
namespace TorreNex.Application.Customers;

public sealed record CustomerCreditPaymentRequest(
    Guid CustomerId,
    decimal Amount,
    DateTime PaidAt,
    string PaymentMethod,
    string ReferenceNo,
    string Notes);

public sealed record CustomerTransactionDto(
    DateTime OccurredAt,
    string TransactionType,
    string ReferenceNo,
    decimal Debit,
    decimal Credit,
    decimal BalanceAfter,
    long PointsDelta,
    long PointsBalanceAfter,
    string Notes);

public sealed record CustomerStatementDto(
    CustomerAccountSummaryDto Customer,
    DateTime FromDate,
    DateTime ToDate,
    IReadOnlyList<CustomerTransactionDto> Transactions);
