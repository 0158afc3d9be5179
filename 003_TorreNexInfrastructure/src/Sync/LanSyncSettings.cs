/*
 * Reads the LanSync configuration section once at construction into fixed values, and replaces
 * absent or unusable entries with defaults.
 */
using TorreNex.Application.Sync;
using Microsoft.Extensions.Configuration;

namespace TorreNex.Infrastructure.Sync;

public sealed class LanSyncSettings : ILanSyncSettings
{
    public LanSyncSettings(IConfiguration configuration)
    {
        // Only "Server" and "Client", in any case, turn a mode flag on; a missing value becomes
        // Standalone, and any other text leaves both flags false.
        Mode = configuration["LanSync:Mode"]?.Trim() ?? "Standalone";
        ServerUrl = NormalizeServerUrl(configuration["LanSync:ServerUrl"]);
        ServerPort = TryReadInt(configuration["LanSync:ServerPort"], 5000);
        // Clamped to 1..600 after parsing, so 900 becomes 600.
        ProductCacheSeconds = Math.Clamp(TryReadInt(configuration["LanSync:ProductCacheSeconds"], 30), 1, 600);
        ApiKey = configuration["LanSync:ApiKey"]?.Trim() ?? "";
    }

    public string Mode { get; }
    public bool IsServerMode => string.Equals(Mode, "Server", StringComparison.OrdinalIgnoreCase);
    public bool IsClientMode => string.Equals(Mode, "Client", StringComparison.OrdinalIgnoreCase);
    public string ServerUrl { get; }
    public int ServerPort { get; }
    public int ProductCacheSeconds { get; }
    public string ApiKey { get; }

    private static int TryReadInt(string? value, int fallback)
    {
        // Non-numeric, zero or negative input falls back; for example "-5" returns the fallback.
        return int.TryParse(value, out var parsed) && parsed > 0 ? parsed : fallback;
    }

    private static string NormalizeServerUrl(string? value)
    {
        var normalized = string.IsNullOrWhiteSpace(value) ? "http://127.0.0.1:5000" : value.Trim();
        // Trailing slashes are removed because HttpLanSyncClient appends paths that start with
        // '/'.
        return normalized.TrimEnd('/');
    }
}
