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
}
