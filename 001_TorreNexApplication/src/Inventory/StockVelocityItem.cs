/*
 * Immutable record describing one product's sales movement: stock on hand, quantity sold, daily
 * average, days of cover and class.
 */
namespace TorreNex.Application.Inventory;

/// <summary>
/// LastSoldAtUtc is nullable, so an item may carry no last-sale time.
/// </summary>
public sealed record StockVelocityItem(
    Guid ProductId,
    string Sku,
    string ProductName,
    string CategoryName,
    string UnitSymbol,
    decimal StockOnHand,
    decimal SoldQuantity,
    decimal AverageDailySales,
    decimal DaysOfCover,
    DateTime? LastSoldAtUtc,
    string MovementClass);
