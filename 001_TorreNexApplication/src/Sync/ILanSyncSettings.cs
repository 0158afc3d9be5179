namespace TorreNex.Application.Sync;

public interface ILanSyncSettings
{
    string Mode { get; }
    bool IsServerMode { get; }
    bool IsClientMode { get; }
    string ServerUrl { get; }
    int ServerPort { get; }
    /// <summary>
    /// Lifetime of the cached product list, in seconds.
    /// </summary>
    int ProductCacheSeconds { get; }
    /// <summary>
    /// Shared key that a server requires and a client sends; empty leaves the LAN API open.
    /// </summary>
    string ApiKey { get; }
}
