/*
 * Contract for restoring, starting by user id, or clearing the signed-in session; the async calls
 * report success as a bool.
 */
namespace TorreNex.Desktop.Services;

public interface IUserSessionService
{
    Task<bool> TryRestoreAsync(CancellationToken cancellationToken = default);
    Task<bool> SignInAsync(Guid userId, CancellationToken cancellationToken = default);
    void Clear();
}
