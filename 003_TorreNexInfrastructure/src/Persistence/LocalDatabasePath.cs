/*
 * Resolves a database file path under the app storage root, creating that directory first. When no
 * file exists there yet but one exists at the legacy location, it copies the file across together
 * with its SQLite -wal and -shm sidecar files.
 */
using TorreNex.Application.Storage;

namespace TorreNex.Infrastructure.Persistence;

public static class LocalDatabasePath
{
    public const string DefaultFileName = "torrenex.sqlite3";

    public static string GetDefaultDatabasePath(string fileName)
    {
        var databasePath = Path.Combine(AppStoragePaths.EnsureRootDirectory(), fileName);
        MigrateLegacyDatabaseIfNeeded(fileName, databasePath);
        return databasePath;
    }

    private static void MigrateLegacyDatabaseIfNeeded(string fileName, string databasePath)
    {
        if (File.Exists(databasePath))
        {
            return;
        }

        var legacyPath = AppStoragePaths.GetLegacyPath(fileName);
        if (!File.Exists(legacyPath))
        {
            return;
        }

        AppStoragePaths.EnsureParentDirectory(databasePath);
        // Files are copied, not moved, and only when the new path is absent, so an existing
        // database or sidecar is never overwritten.
        File.Copy(legacyPath, databasePath, overwrite: false);
        CopySidecarIfPresent(legacyPath, databasePath, "-wal");
        CopySidecarIfPresent(legacyPath, databasePath, "-shm");
    }

    private static void CopySidecarIfPresent(string legacyDatabasePath, string databasePath, string suffix)
    {
        var legacySidecarPath = legacyDatabasePath + suffix;
        var sidecarPath = databasePath + suffix;

        if (File.Exists(legacySidecarPath) && !File.Exists(sidecarPath))
        {
            File.Copy(legacySidecarPath, sidecarPath, overwrite: false);
        }
    }
}
