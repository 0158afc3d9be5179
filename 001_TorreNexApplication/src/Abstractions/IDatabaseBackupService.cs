/*
 * Maintains the database: it writes a backup zip to a target path, restores from a zip, and
 * vacuums the database.
 */
namespace TorreNex.Application.Abstractions;

public interface IDatabaseBackupService
{
    Task<string> CreateBackupAsync(string targetZipPath, CancellationToken cancellationToken = default);
    Task RestoreBackupAsync(string sourceZipPath, CancellationToken cancellationToken = default);
    Task VacuumDatabaseAsync(CancellationToken cancellationToken = default);
}
