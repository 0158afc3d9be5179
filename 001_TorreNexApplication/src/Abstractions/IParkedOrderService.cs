/*
 * Parks an order with its customer name, total and cart lines as JSON, then lists parked orders or
 * deletes one by id.
 */
namespace TorreNex.Application.Abstractions;

public interface IParkedOrderService
{
    Task ParkOrderAsync(string customerName, decimal totalAmount, string cartLinesJson);
    Task<IReadOnlyList<ParkedOrder>> GetParkedOrdersAsync();
    Task DeleteParkedOrderAsync(Guid id);
}

public record ParkedOrder(
    Guid Id,
    string CustomerName,
    decimal TotalAmount,
    DateTime ParkedAt,
    string CartLinesJson
);
