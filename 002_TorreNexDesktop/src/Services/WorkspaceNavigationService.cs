/*
 * Lets any part of the app request a workspace switch by raising NavigationRequested with a key
 * and an optional parameter; nothing happens when no handler is attached.
 */
using System;

namespace TorreNex.Desktop.Services;

public sealed record WorkspaceNavigationRequest(string Key, object? Parameter = null);

public sealed class WorkspaceNavigationService : IWorkspaceNavigationService
{
    public event EventHandler<WorkspaceNavigationRequest>? NavigationRequested;

    public void NavigateTo(string key, object? parameter = null)
    {
        NavigationRequested?.Invoke(this, new WorkspaceNavigationRequest(key, parameter));
    }
}
