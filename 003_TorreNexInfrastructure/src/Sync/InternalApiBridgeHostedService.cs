/*
 * Hosts a small HTTP API inside the app so machines on the network can read the product catalog
 * and stock and submit sales, with each endpoint forwarding to the catalog or sales service.
 * StartAsync builds and starts the web app only in server mode and keeps it in _app. StopAsync
 * stops and disposes that app, and returns at once if nothing was started. When a key is
 * configured, a middleware checks it on every request before any endpoint runs.
 */
using System.Security.Cryptography;
using System.Text;
using TorreNex.Application.Sync;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace TorreNex.Infrastructure.Sync;

public sealed class InternalApiBridgeHostedService : IHostedService
{
    public const string ApiKeyHeader = "X-Api-Key";
    private readonly ILanSyncSettings _settings;
    private readonly IProductCatalogService _productCatalog;
    private readonly ISalesSyncService _salesSync;
    private readonly ILogger<InternalApiBridgeHostedService> _logger;
    private WebApplication? _app;

    public InternalApiBridgeHostedService(
        ILanSyncSettings settings,
        IProductCatalogService productCatalog,
        ISalesSyncService salesSync,
        ILogger<InternalApiBridgeHostedService> logger)
    {
        _settings = settings;
        _productCatalog = productCatalog;
        _salesSync = salesSync;
        _logger = logger;
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        if (!_settings.IsServerMode)
        {
            _logger.LogInformation("LAN API bridge is not started because LanSync:Mode is {Mode}.", _settings.Mode);
            return;
        }

        var builder = WebApplication.CreateBuilder();
        builder.Logging.ClearProviders();
        _app = builder.Build();
        _app.Urls.Add($"http://0.0.0.0:{_settings.ServerPort}");
        // Other tills reach the bridge over the LAN; with LanSync:ApiKey set, only those that send
        // the same key are served.
        if (_settings.ApiKey.Length > 0)
        {
            var expectedKey = Encoding.UTF8.GetBytes(_settings.ApiKey);
            // FixedTimeEquals returns false for inputs of differing length, and a missing header
            // reads as an empty string, so it fails. On mismatch the request ends with 401 and
            // next is not called, so the health endpoint is guarded as well.
            _app.Use(async (context, next) =>
            {
                var sentKey = Encoding.UTF8.GetBytes(context.Request.Headers[ApiKeyHeader].ToString());
                if (CryptographicOperations.FixedTimeEquals(sentKey, expectedKey))
                {
                    await next(context);
                    return;
                }

                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
            });
        }

        _app.MapGet("/api/health", () => Results.Ok(new
        {
            status = "ok",
            product = "TORRENEX",
            maker = "Example Software",
            author = "Sample Author",
            mode = _settings.Mode
        }));
        _app.MapGet("/api/products", async (string? search, int? take, CancellationToken ct) =>
            Results.Ok(await _productCatalog.SearchProductsAsync(search, take ?? 100, ct)));
        _app.MapGet("/api/inventory/stock", async (string? productIds, CancellationToken ct) =>
        {
            var ids = ParseProductIds(productIds);
            return Results.Ok(await _productCatalog.GetInventoryStockAsync(ids, ct));
        });
        _app.MapPost("/api/sales", async (SaleSyncRequestDto request, CancellationToken ct) =>
        {
            var response = await _salesSync.PostPosSaleAsync(request, ct);
            // A refused sale goes back as 400 with the same body, which HttpLanSyncClient returns
            // as a refusal instead of throwing.
            return response.Accepted ? Results.Ok(response) : Results.BadRequest(response);
        });

        await _app.StartAsync(cancellationToken);
        _logger.LogInformation("LAN API bridge started on port {Port}.", _settings.ServerPort);
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        if (_app is null)
        {
            return;
        }

        // _app is cleared after disposal so a repeated StopAsync returns early.
        await _app.StopAsync(cancellationToken);
        await _app.DisposeAsync();
        _app = null;
    }

    /// <summary>
    /// Splits on commas, skips blank entries and text that is not a Guid, and removes repeats. For
    /// example, a value holding the same id twice plus "x" yields one id. Null or whitespace yields
    /// an empty array, which matches the client leaving out the query for an empty set.
    /// </summary>
    private static IReadOnlyCollection<Guid> ParseProductIds(string? productIds)
    {
        if (string.IsNullOrWhiteSpace(productIds))
        {
            return Array.Empty<Guid>();
        }

        return productIds
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(x => Guid.TryParse(x, out var id) ? id : (Guid?)null)
            .Where(x => x.HasValue)
            .Select(x => x!.Value)
            .Distinct()
            .ToArray();
    }
}
