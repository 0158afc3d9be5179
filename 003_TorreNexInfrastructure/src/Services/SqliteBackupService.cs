/*
 * Backs up, restores and compacts the SQLite database behind AppDbContext. CreateBackupAsync
 * copies the live database into a temporary file with SQLite's online backup, then zips it under
 * the fixed entry name torrenex.sqlite3. RestoreBackupAsync expects that same entry and first
 * saves an emergency backup through CreateBackupAsync. It then copies the extracted file over the
 * live database through a connection from the same factory. Temporary files are removed in finally
 * blocks, and pools are cleared after each side connection so no handle keeps those files open.
 */
using System.IO.Compression;
using TorreNex.Application.Abstractions;
using TorreNex.Infrastructure.Persistence;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace TorreNex.Infrastructure.Services;

public sealed class SqliteBackupService : IDatabaseBackupService
{
    private const string DbFileName = "torrenex.sqlite3";
    private readonly IDbContextFactory<AppDbContext> _dbContextFactory;
    private readonly ILogger<SqliteBackupService> _logger;

    public SqliteBackupService(IDbContextFactory<AppDbContext> dbContextFactory, ILogger<SqliteBackupService> logger)
    {
        _dbContextFactory = dbContextFactory;
        _logger = logger;
    }

    /// <summary>
    /// VACUUM rebuilds the database file without its free pages; it runs on its own context, and
    /// any failure reaches the caller.
    /// </summary>
    public async Task VacuumDatabaseAsync(CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("Running VACUUM on the SQLite database.");
        await using var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        await db.Database.ExecuteSqlRawAsync("VACUUM;", cancellationToken);
        _logger.LogInformation("VACUUM completed successfully.");
    }

    public async Task<string> CreateBackupAsync(string targetZipPath, CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("Creating database backup at: {Path}", targetZipPath);

        // 1. Create a snapshot using SQLite native Online Backup API
        var tempDbPath = Path.Combine(Path.GetTempPath(), $"TorreNex_snapshot_{Guid.NewGuid():N}.sqlite3");

        try
        {
            await using (var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken))
            {
                // This is the connection EF itself uses; it is opened explicitly below so it stays
                // open for the whole copy.
                var liveConnection = db.Database.GetDbConnection() as SqliteConnection
                    ?? throw new InvalidOperationException("Could not obtain a SqliteConnection from EF Core.");

                await db.Database.OpenConnectionAsync(cancellationToken);

                // Open target connection to temp file
                using (var targetConnection = new SqliteConnection($"Data Source={tempDbPath}"))
                {
                    targetConnection.Open();

                    // Perform online binary copy
                    liveConnection.BackupDatabase(targetConnection);

                    targetConnection.Close();
                    // Clearing the temp pool frees the snapshot file for deletion in the finally
                    // block; the live pool is cleared afterwards to drop idle handles.
                    SqliteConnection.ClearPool(targetConnection);
                }

                await db.Database.CloseConnectionAsync();
                SqliteConnection.ClearPool(liveConnection);
            }

            _logger.LogInformation("Online backup snapshot created at temp path: {TempPath}", tempDbPath);

            // 2. Compress into the target ZIP file
            var zipDir = Path.GetDirectoryName(targetZipPath);
            if (!string.IsNullOrWhiteSpace(zipDir))
            {
                Directory.CreateDirectory(zipDir);
            }

            // ZipArchiveMode.Create cannot open an existing file, so any earlier ZIP at the target
            // is deleted first.
            if (File.Exists(targetZipPath))
            {
                File.Delete(targetZipPath);
            }

            using (var archive = ZipFile.Open(targetZipPath, ZipArchiveMode.Create))
            {
                // The entry name is fixed rather than taken from the live file, and
                // RestoreBackupAsync looks for exactly this name.
                archive.CreateEntryFromFile(tempDbPath, DbFileName, CompressionLevel.Optimal);
            }

            _logger.LogInformation("Backup ZIP created successfully at: {Path}", targetZipPath);
            return targetZipPath;
        }
        finally
        {
            // 3. Clean up temp file
            if (File.Exists(tempDbPath))
            {
                // A failed temp deletion is only logged, so it never replaces the backup's result
                // or its exception.
                try
                {
                    File.Delete(tempDbPath);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to delete temp backup file: {Path}", tempDbPath);
                }
            }
        }
    }

    public async Task RestoreBackupAsync(string sourceZipPath, CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("Initiating database restore from: {Path}", sourceZipPath);

        // The file the program actually opened (Database:FileName), not the default name.
        string liveDbPath;
        await using (var pathDb = await _dbContextFactory.CreateDbContextAsync(cancellationToken))
        {
            // This path decides only whether an emergency backup can be taken; the overwrite later
            // goes through a fresh connection.
            liveDbPath = pathDb.Database.GetDbConnection().DataSource;
        }
        var tempExtractDir = Path.Combine(Path.GetTempPath(), $"TorreNex_restore_{Guid.NewGuid():N}");
        var emergencyBackupDir = TorreNex.Application.Storage.AppStoragePaths.GetPath("EmergencyBackups");

        try
        {
            // 1. Validate and Extract ZIP
            Directory.CreateDirectory(tempExtractDir);
            // A missing or invalid ZIP throws here, before anything touches the live database.
            ZipFile.ExtractToDirectory(sourceZipPath, tempExtractDir, overwriteFiles: true);

            var extractedDbPath = Path.Combine(tempExtractDir, DbFileName);
            if (!File.Exists(extractedDbPath))
            {
                throw new FileNotFoundException($"The backup file does not contain the expected database file '{DbFileName}'. This backup may be invalid or corrupted.");
            }

            // Verify extracted DB is a valid SQLite database
            using (var testConnection = new SqliteConnection($"Data Source={extractedDbPath}"))
            {
                // The only check made is that a connection opens on the extracted file; its
                // contents are not inspected.
                testConnection.Open();
                testConnection.Close();
                // A pooled handle would keep the extracted file open and stop its deletion below.
                SqliteConnection.ClearPool(testConnection);
            }

            // 2. Safe Pre-Restore Emergency Backup
            Directory.CreateDirectory(emergencyBackupDir);
            // The name carries local time to the minute, so two restores in the same minute share
            // one name. CreateBackupAsync deletes the earlier file before writing.
            var emergencyBackupPath = Path.Combine(emergencyBackupDir, $"Emergency_{DateTime.Now:yyyyMMdd_HHmm}.zip");

            // With no live file there is nothing to save, so the emergency copy is skipped. If the
            // copy fails, it throws and stops the restore before the overwrite.
            if (File.Exists(liveDbPath))
            {
                await CreateBackupAsync(emergencyBackupPath, cancellationToken);
                _logger.LogInformation("Emergency pre-restore backup saved to: {Path}", emergencyBackupPath);
            }

            // 3. Perform Hot-Swap using SQLite Backup API on the live connection
            await using (var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken))
            {
                var liveConnection = db.Database.GetDbConnection() as SqliteConnection
                    ?? throw new InvalidOperationException("Could not obtain a SqliteConnection from EF Core.");

                await db.Database.OpenConnectionAsync(cancellationToken);

                // The direction is reversed from CreateBackupAsync: the extracted file is the
                // source and the live connection is the destination. Pages are replaced in place
                // without moving or renaming the main file.
                using (var sourceConnection = new SqliteConnection($"Data Source={extractedDbPath}"))
                {
                    sourceConnection.Open();

                    // Perform online binary overwrite back into the live pages
                    sourceConnection.BackupDatabase(liveConnection);

                    sourceConnection.Close();
                    SqliteConnection.ClearPool(sourceConnection);
                    _logger.LogInformation("Database restored successfully from backup.");
                }
            }
        }
        finally
        {
            // 4. Cleanup temp extracted files
            if (Directory.Exists(tempExtractDir))
            {
                // The recursive delete also removes the extracted database; it can succeed only
                // because pooled handles to that file were cleared.
                Directory.Delete(tempExtractDir, recursive: true);
            }
        }
    }
}
