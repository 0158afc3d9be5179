/*
 * Walks the parked-order service through parking, listing, resuming and deleting, then damages its
 * JSON file to check how reads and writes treat it.
 */
using TorreNex.Application.Abstractions;
using Xunit;

namespace TorreNex.Tests;

public sealed class ParkedOrderTests
{
    [Fact]
    public async Task Orders_are_parked_listed_resumed_and_deleted()
    {
        await using var app = await TestApp.StartAsync();
        var parked = app.Get<IParkedOrderService>();
        // The store is a file under TestApp.StorageRoot, which can outlive a single app, so orders
        // left by an earlier run are cleared first.
        foreach (var leftover in await parked.GetParkedOrdersAsync())
        {
            await parked.DeleteParkedOrderAsync(leftover.Id);
        }

        const string cartJson = """[{"Sku":"RX-NAPA-EXT","Quantity":2}]""";
        await parked.ParkOrderAsync("Walk-in", 30m, cartJson);
        await parked.ParkOrderAsync("Rahim Store", 45m, "[]");

        var orders = await parked.GetParkedOrdersAsync();
        // Orders are listed in the order they were parked.
        Assert.Equal(["Walk-in", "Rahim Store"], orders.Select(x => x.CustomerName));
        // Resuming, as the POS does, reads the cart back and deletes the parked entry.
        var resumed = orders[0];
        Assert.Equal((30m, cartJson), (resumed.TotalAmount, resumed.CartLinesJson));
        await parked.DeleteParkedOrderAsync(resumed.Id);
        Assert.Equal("Rahim Store", Assert.Single(await parked.GetParkedOrdersAsync()).CustomerName);

        await parked.DeleteParkedOrderAsync(orders[1].Id);
        Assert.Empty(await parked.GetParkedOrdersAsync());
        var storagePath = Path.Combine(TestApp.StorageRoot, "TorreNex", "parked_orders.json");
        Assert.True(File.Exists(storagePath));

        // A file that cannot be read is listed as empty, and parking fails rather than overwrite it.
        const string damaged = "[{\"Id\":";
        await File.WriteAllTextAsync(storagePath, damaged);
        Assert.Empty(await parked.GetParkedOrdersAsync());
        // Any exception type is accepted here; what matters is that the damaged text stays as it
        // was.
        await Assert.ThrowsAnyAsync<Exception>(() => parked.ParkOrderAsync("Walk-in", 10m, "[]"));
        Assert.Equal(damaged, await File.ReadAllTextAsync(storagePath));
        // The file is removed so a later test starts without the damaged content.
        File.Delete(storagePath);
    }
}
