/*
 * Immutable record holding one customer's contact details, credit figures and loyalty points
 * balance.
 */
namespace TorreNex.Application.Customers;

public sealed record CustomerAccountSummaryDto(
    Guid Id,
    string Name,
    string Phone,
    string Address,
    decimal CreditLimit,
    decimal CurrentBalance,
    decimal AvailableCredit,
    long LoyaltyPointsBalance);
