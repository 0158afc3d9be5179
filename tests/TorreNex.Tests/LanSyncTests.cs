/*
 * Runs two TestApp instances on one machine, one configured as the LAN sync server and one as a
 * client, and starts the server's internal API bridge by hand on a free loopback port. The
 * client's catalogue search and sale posting then travel over HTTP into the server's database, and
 * the second test checks the optional API key. Each test stops the bridge in a finally block, so
 * the port is released even when an assertion fails.
 */
using System.Net;
using System.Net.Sockets;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using TorreNex.Application.Sync;
using TorreNex.Infrastructure.Sync;
using Xunit;
using static TorreNex.Tests.SalesInventorySeed;

namespace TorreNex.Tests;

public sealed class LanSyncTests
{
    [Fact]
    public async Task A_client_till_searches_the_server_catalogue_and_posts_a_sale_into_the_server_database()
    {
        var port = FreeLoopbackPort();
        await using var server = await TestApp.StartAsync(new Dictionary<string, string?>
        {
            ["LanSync:Mode"] = "Server",
            ["LanSync:ServerPort"] = port.ToString()
        });
        await SeedPharmacyAsync(server);
        await using var client = await TestApp.StartAsync(new Dictionary<string, string?>
        {
            ["LanSync:Mode"] = "Client",
            ["LanSync:ServerUrl"] = $"http://127.0.0.1:{port}"
        });
        // Started and stopped as the host runs an AddHostedService registration.
        var bridge = ActivatorUtilities.CreateInstance<InternalApiBridgeHostedService>(server.Services);
        await bridge.StartAsync(CancellationToken.None);
        try
        {
            // The stock of 20 comes from the server's seed. The client database was never seeded,
            // so finding the product shows the search went to the server.
            var found = Assert.Single(await client.Get<IProductCatalogService>().SearchProductsAsync("napa"));
            Assert.Equal((NapaSku, 15m, 20m), (found.Sku, found.RetailPrice, found.StockOnHand));

            var sales = client.Get<ISalesSyncService>();
            var napa = await ProductAsync(server, NapaSku);
            var accepted = await sales.PostPosSaleAsync(Sale(napa, 2m, found.RetailPrice));
            // A copy of a valid sale with its lines emptied, which the server answers with a
            // refused result rather than an exception.
            var refused = await sales.PostPosSaleAsync(Sale(napa, 1m, 15m) with { Lines = [] });

            Assert.True(accepted.Accepted, accepted.Message);
            Assert.Equal((false, "Sale rejected because the cart is empty."), (refused.Accepted, refused.Message));
            await using var serverDb = server.CreateDb();
            var invoice = await serverDb.SalesInvoices.SingleAsync();
            Assert.Equal((accepted.InvoiceId, accepted.InvoiceNo), (invoice.Id, invoice.InvoiceNo));
            // Only the accepted sale moved stock: 20 less 2 is 18. The client database holds no
            // invoice of its own.
            Assert.Equal(18m, await StockAsync(server, napa.Id));
            await using var clientDb = client.CreateDb();
            Assert.False(await clientDb.SalesInvoices.AnyAsync());
        }
        finally
        {
            await bridge.StopAsync(CancellationToken.None);
        }
    }

    [Fact]
    public async Task A_server_with_an_api_key_serves_only_the_tills_that_send_it()
    {
        var port = FreeLoopbackPort();
        await using var server = await TestApp.StartAsync(new Dictionary<string, string?>
        {
            ["LanSync:Mode"] = "Server",
            ["LanSync:ServerPort"] = port.ToString(),
            ["LanSync:ApiKey"] = "shop-key"
        });
        await SeedPharmacyAsync(server);
        var bridge = ActivatorUtilities.CreateInstance<InternalApiBridgeHostedService>(server.Services);
        await bridge.StartAsync(CancellationToken.None);
        try
        {
            var napa = await ProductAsync(server, NapaSku);
            foreach (var (key, allowed) in new[] { ("shop-key", true), ("other-key", false), ("", false) })
            {
                await using var client = await TestApp.StartAsync(new Dictionary<string, string?>
                {
                    ["LanSync:Mode"] = "Client",
                    ["LanSync:ServerUrl"] = $"http://127.0.0.1:{port}",
                    ["LanSync:ApiKey"] = key
                });
                // The post is started before branching, so either branch awaits the same task: one
                // for its result, the other for the expected exception.
                var sale = client.Get<ISalesSyncService>().PostPosSaleAsync(Sale(napa, 1m, 15m));
                if (allowed)
                {
                    Assert.True((await sale).Accepted);
                }
                else
                {
                    // A wrong or empty key surfaces as an HttpRequestException carrying 401, not
                    // as a refused result.
                    var refused = await Assert.ThrowsAsync<HttpRequestException>(() => sale);
                    Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);
                }
            }

            // Only the single request with the right key sold a unit: 20 less 1 is 19.
            Assert.Equal(19m, await StockAsync(server, napa.Id));
        }
        finally
        {
            await bridge.StopAsync(CancellationToken.None);
        }
    }

    private static int FreeLoopbackPort()
    {
        // Port 0 lets the operating system pick a free port. The listener is stopped straight away
        // so the server can bind that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
