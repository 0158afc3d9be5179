/*
 * Keeps parked orders in a JSON file in the user's local application data folder. Every operation
 * reads the whole list, changes it in memory and writes the whole list back. The file is the only
 * state shared between calls.
 */
using TorreNex.Application.Abstractions;
using System.Text.Json;

namespace TorreNex.Infrastructure.Services;

public sealed class ParkedOrderService : IParkedOrderService
{
    private readonly string _storagePath;

    public ParkedOrderService()
    {
        var appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // Resolves to LocalApplicationData/TorreNex/parked_orders.json. The folder is created here
        // so that later writes do not fail on a missing directory.
        _storagePath = Path.Combine(appDataPath, "TorreNex", "parked_orders.json");
        
        var directory = Path.GetDirectoryName(_storagePath);
        if (!Directory.Exists(directory))
        {
            Directory.CreateDirectory(directory!);
        }
    }

    public async Task ParkOrderAsync(string? customerName, decimal totalAmount, string cartLinesJson)
    {
        var orders = await LoadOrdersAsync();
        // Each order gets a new Guid as its id and a local-time stamp from DateTime.Now.
        orders.Add(new ParkedOrder(Guid.NewGuid(), customerName, totalAmount, DateTime.Now, cartLinesJson));
        await SaveOrdersAsync(orders);
    }

    public async Task<IReadOnlyList<ParkedOrder>> GetParkedOrdersAsync()
    {
        // Only the listing shows an unreadable file as empty; parking and deleting fail instead of
        // overwriting it.
        try
        {
            return await LoadOrdersAsync();
        }
        catch
        {
            return new List<ParkedOrder>();
        }
    }

    public async Task DeleteParkedOrderAsync(Guid id)
    {
        var orders = await LoadOrdersAsync();
        // The file is rewritten only when an order matched, so an unknown id leaves it untouched.
        if (orders.RemoveAll(x => x.Id == id) > 0)
        {
            await SaveOrdersAsync(orders);
        }
    }

    private async Task<List<ParkedOrder>> LoadOrdersAsync()
    {
        // A missing file means no orders yet, and a file holding JSON null also yields an empty
        // list.
        if (!File.Exists(_storagePath))
        {
            return new List<ParkedOrder>();
        }

        var json = await File.ReadAllTextAsync(_storagePath);
        return JsonSerializer.Deserialize<List<ParkedOrder>>(json) ?? new List<ParkedOrder>();
    }

    private async Task SaveOrdersAsync(List<ParkedOrder> orders)
    {
        var json = JsonSerializer.Serialize(orders);
        await File.WriteAllTextAsync(_storagePath, json);
    }
}
