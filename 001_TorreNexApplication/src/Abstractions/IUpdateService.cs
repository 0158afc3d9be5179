/*
 * Checks for application updates in the background or on demand, and reports progress through
 * DownloadProgressChanged and the status properties. UpdateReady is raised, and
 * ApplyDownloadedUpdateAndRestartAsync then applies the downloaded update and restarts.
 */
namespace TorreNex.Application.Abstractions;

public interface IUpdateService
{
    event EventHandler UpdateReady;
    event EventHandler<int> DownloadProgressChanged;

    bool IsInstalled { get; }
    int DownloadProgress { get; }
    string CurrentStatus { get; }
    string NewVersion { get; }

    Task CheckForUpdatesInBackgroundAsync(CancellationToken cancellationToken = default);
    Task CheckForUpdatesManuallyAsync(CancellationToken cancellationToken = default);
    Task ApplyDownloadedUpdateAndRestartAsync(CancellationToken cancellationToken = default);
}
