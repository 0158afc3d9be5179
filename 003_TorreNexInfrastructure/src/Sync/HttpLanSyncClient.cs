/*
 * Sends catalog searches, stock lookups and sale posts as HTTP requests to the configured server
 * URL. A single HttpClient is built in the constructor, with the shared key header already
 * attached, and every call reuses it until Dispose releases it. For sale posts, a 400 reply is
 * read as a refusal that carries a response body rather than as a transport failure.
 */
using System.Net;
using System.Net.Http.Json;
using TorreNex.Application.Sync;

namespace TorreNex.Infrastructure.Sync;

public sealed class HttpLanSyncClient : ILanSyncClient, IDisposable
{
    private readonly ILanSyncSettings _settings;
    private readonly HttpClient _httpClient;

    public HttpLanSyncClient(ILanSyncSettings settings)
    {
        _settings = settings;
        // Twelve seconds bounds every request, so an unreachable server makes the awaited call
        // fail instead of hanging.
        _httpClient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(12)
        };
        // The header name is taken from the bridge so both ends agree; with an empty key no header
        // is sent, and a bridge that has its own key set then answers 401.
        if (settings.ApiKey.Length > 0)
        {
            _httpClient.DefaultRequestHeaders.Add(InternalApiBridgeHostedService.ApiKeyHeader, settings.ApiKey);
        }
    }

    public async Task<IReadOnlyList<ProductCatalogItemDto>> GetProductsAsync(
        string? search,
        int take,
        CancellationToken cancellationToken = default)
    {
        // take is clamped before sending, so 0 becomes 1 and 1000 becomes 500; a blank search is
        // left out of the query entirely.
        var query = $"take={Math.Clamp(take, 1, 500)}";
        if (!string.IsNullOrWhiteSpace(search))
        {
            query += "&search=" + Uri.EscapeDataString(search.Trim());
        }

        var products = await _httpClient.GetFromJsonAsync<IReadOnlyList<ProductCatalogItemDto>>(
            $"{_settings.ServerUrl}/api/products?{query}",
            cancellationToken);
        return products ?? [];
    }

    public async Task<IReadOnlyList<InventoryStockDto>> GetInventoryStockAsync(
        IReadOnlyCollection<Guid> productIds,
        CancellationToken cancellationToken = default)
    {
        // An empty set sends no query at all; otherwise the ids are comma-joined and escaped as
        // one value, which the bridge splits again.
        var ids = productIds.Count == 0
            ? ""
            : "?productIds=" + Uri.EscapeDataString(string.Join(",", productIds));

        var stock = await _httpClient.GetFromJsonAsync<IReadOnlyList<InventoryStockDto>>(
            $"{_settings.ServerUrl}/api/inventory/stock{ids}",
            cancellationToken);
        return stock ?? [];
    }

    public async Task<SaleSyncResponseDto> PostSaleAsync(SaleSyncRequestDto request, CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.PostAsJsonAsync(
            $"{_settings.ServerUrl}/api/sales",
            request,
            cancellationToken);

        // The server answers a refused sale with 400 and its response; any other failure status
        // carries no sale response.
        if (response.StatusCode != HttpStatusCode.BadRequest)
        {
            response.EnsureSuccessStatusCode();
        }

        // Reached only on success or 400; a 400 whose body holds a refusal is returned as is.
        var result = await response.Content.ReadFromJsonAsync<SaleSyncResponseDto>(cancellationToken);
        if (result is not null)
        {
            return result;
        }

        // Only a 400 can throw here, so a null body on 400 raises, while a null body on success
        // returns the locally built refusal.
        response.EnsureSuccessStatusCode();
        return new SaleSyncResponseDto(false, null, "", "The server returned an empty sales response.");
    }

    public void Dispose()
    {
        _httpClient.Dispose();
    }
}
