/*
 * Contract for asking to move to a workspace by key, with an optional parameter, and an event
 * through which such requests are announced.
 */
namespace TorreNex.Desktop.Services;

public interface IWorkspaceNavigationService
{
    event EventHandler<WorkspaceNavigationRequest>? NavigationRequested;
    void NavigateTo(string key, object? parameter = null);
}
