/*
 * Wraps Velopack's UpdateManager for one fixed update feed and exposes update state through
 * properties and two events. Only CheckForUpdatesManuallyAsync looks for and downloads a release;
 * it stores the release in _pendingUpdate and raises UpdateReady.
 * ApplyDownloadedUpdateAndRestartAsync then installs that release, or one Velopack already holds
 * pending. When the app is not a Velopack installation, checking reports "Not Installed" and
 * applying does nothing.
 */
using System.Threading;
using System.Threading.Tasks;
using TorreNex.Application.Abstractions;
using Microsoft.Extensions.Logging;
using Velopack;

namespace TorreNex.Infrastructure.Services;

public sealed class VelopackUpdateService : IUpdateService
{
    private const string UpdateUrl = "https://updates.vendor.example/erp-pos/stable";
    
    private readonly ILogger<VelopackUpdateService> _logger;
    private readonly UpdateManager _updateManager;
    private VelopackAsset? _pendingUpdate;

    public event EventHandler? UpdateReady;
    public event EventHandler<int>? DownloadProgressChanged;

    public VelopackUpdateService(ILogger<VelopackUpdateService> logger)
    {
        _logger = logger;
        _updateManager = new UpdateManager(UpdateUrl);
        
        CurrentStatus = "Idle";
    }

    public bool IsInstalled => _updateManager.IsInstalled;
    public int DownloadProgress { get; private set; }
    public string CurrentStatus { get; private set; }
    public string? NewVersion { get; private set; }

    /// <summary>
    /// Only logs; background calls never contact the update feed.
    /// </summary>
    public Task CheckForUpdatesInBackgroundAsync(CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("Background update check requested but bypassed by policy.");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Failures never propagate: any exception is logged and shown as an "Error: …" status.
    /// NewVersion and the progress keep whatever values they had when it failed.
    /// </summary>
    public async Task CheckForUpdatesManuallyAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            if (!_updateManager.IsInstalled)
            {
                CurrentStatus = "Not Installed";
                return;
            }

            CurrentStatus = "Checking...";
            NewVersion = null;
            DownloadProgress = 0;

            var updateInfo = await _updateManager.CheckForUpdatesAsync();
            if (updateInfo is null)
            {
                CurrentStatus = "Up to date";
                return;
            }

            NewVersion = updateInfo.TargetFullRelease.Version.ToString();
            CurrentStatus = $"New version {NewVersion} found. Starting download...";

            // The callback stores each progress value and raises DownloadProgressChanged with it.
            await _updateManager.DownloadUpdatesAsync(updateInfo, progress =>
            {
                DownloadProgress = progress;
                DownloadProgressChanged?.Invoke(this, progress);
            });

            // The release is stored only after the download completes, so a failed download leaves
            // this instance nothing to apply.
            _pendingUpdate = updateInfo.TargetFullRelease;
            CurrentStatus = "Download finished. Ready to install.";
            UpdateReady?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Manual update check failed.");
            CurrentStatus = $"Error: {ex.Message}";
        }
    }

    public Task ApplyDownloadedUpdateAndRestartAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        if (!_updateManager.IsInstalled)
        {
            return Task.CompletedTask;
        }

        // Prefers the release this instance downloaded and falls back to one Velopack reports as
        // waiting for restart. With neither, the call returns without effect.
        var target = _pendingUpdate ?? _updateManager.UpdatePendingRestart;
        if (target is null)
        {
            return Task.CompletedTask;
        }

        _updateManager.ApplyUpdatesAndRestart(target);
        return Task.CompletedTask;
    }
}
