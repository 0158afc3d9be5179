/*
 * Immutable record bundling business header text, a customer account summary, a date range and a
 * transaction list for a statement.
 */
using TorreNex.Application.Customers;

namespace TorreNex.Application.Printing;

public sealed record CustomerStatementDocument(
    string BusinessName,
    string BusinessAddress,
    string BusinessPhone,
    CustomerAccountSummaryDto Customer,
    DateTime FromDate,
    DateTime ToDate,
    IReadOnlyList<CustomerTransactionDto> Transactions);
