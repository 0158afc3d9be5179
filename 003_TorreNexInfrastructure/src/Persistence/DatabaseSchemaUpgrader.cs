using System.Data;
using TorreNex.Domain.Common;
using Microsoft.EntityFrameworkCore;
using Serilog;

namespace TorreNex.Infrastructure.Persistence;

/// <summary>
/// Performs safe ADDITIVE-ONLY SQLite schema upgrades for existing installed databases.
/// Never drops, renames, or alters existing data.
/// </summary>
public static class DatabaseSchemaUpgrader
{
    /// <summary>
    /// Steps 1 and 2 both ensure IsDeleted, and the second step simply finds it already added.
    /// Steps that finished before a failure stay applied, because nothing here wraps them in a
    /// transaction.
    /// </summary>
    public static async Task ApplySafeUpgradesAsync(
        AppDbContext db,
        CancellationToken cancellationToken = default)
    {
        Log.Information("Starting safe database schema upgrades...");

        try
        {
            // 1. Soft Delete Columns (IsDeleted)
            await AddSoftDeleteColumnsAsync(db, cancellationToken);

            // 2. Auditable Columns (CreatedAtUtc, ModifiedAtUtc, etc.)
            await EnsureAuditableColumnsAsync(db, cancellationToken);

            // 3. Godown Manager Column
            await EnsureGodownManagerColumnAsync(db, cancellationToken);

            // 4. Cashbox Shift Table (Essential for POS)
            await EnsureCashboxShiftTableAsync(db, cancellationToken);

            // 5. Stock ledger reference number column
            if (await TableExistsAsync(db, "StockLedgerEntries", cancellationToken))
                await EnsureColumnAsync(db, "StockLedgerEntries", "ReferenceNo", "TEXT NULL", cancellationToken);

            Log.Information("Database schema upgrades completed successfully.");
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Critical failure during database schema upgrade.");
            // The error is logged and then rethrown with its stack trace, so the caller still sees
            // the upgrade fail.
            throw;
        }
    }

    private static async Task EnsureAuditableColumnsAsync(AppDbContext db, CancellationToken cancellationToken)
    {
        // Distinct ignores case, so a table that several entity types map to is visited only once;
        // the null/whitespace filter drops types that have no table.
        var tableNames = db.Model.GetEntityTypes()
            .Where(x => typeof(AuditableEntity).IsAssignableFrom(x.ClrType))
            .Select(x => x.GetTableName())
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Force sync for critical RBAC tables if they were missed by model discovery
        var rbacTables = new[] { "UserRoles", "RolePermissions", "UserPermissionOverrides" };
        // These names are added in case the model scan did not return them. The check ignores
        // case, so a model entry such as "userroles" does not produce a second pass over the same
        // table.
        foreach (var t in rbacTables)
        {
            if (!tableNames.Contains(t, StringComparer.OrdinalIgnoreCase))
            {
                tableNames.Add(t);
            }
        }

        foreach (var tableName in tableNames)
        {
            // This step never creates tables; a listed table missing from the file is skipped. The
            // ! is safe because blank names were filtered out above.
            if (!await TableExistsAsync(db, tableName!, cancellationToken))
                continue;

            Log.Debug("Checking auditable columns for table: {TableName}", tableName);

            // SQLite rejects ADD COLUMN ... NOT NULL without a default, so every rows-bearing
            // table needs one here; existing rows receive this default value.
            await EnsureColumnAsync(db, tableName!, "Id",
                "TEXT NOT NULL DEFAULT '00000000-0000-0000-0000-000000000000'", cancellationToken);

            // Existing rows get the minimum DateTime text as their creation time, since the real
            // time is unknown.
            await EnsureColumnAsync(db, tableName!, "CreatedAtUtc",
                "TEXT NOT NULL DEFAULT '0001-01-01 00:00:00'", cancellationToken);

            await EnsureColumnAsync(db, tableName!, "CreatedByUserId", "TEXT NULL", cancellationToken);
            await EnsureColumnAsync(db, tableName!, "ModifiedAtUtc", "TEXT NULL", cancellationToken);
            await EnsureColumnAsync(db, tableName!, "ModifiedByUserId", "TEXT NULL", cancellationToken);
            // For tables already handled by AddSoftDeleteColumnsAsync this is a no-op; it matters
            // for the forced RBAC tables and any auditable table that step missed.
            await EnsureColumnAsync(db, tableName!, "IsDeleted",
                "INTEGER NOT NULL DEFAULT 0", cancellationToken);
        }
    }

    /// <summary>
    /// Only the table and column names pass through Quote; columnDefinition is spliced in verbatim
    /// and must be valid SQLite type and constraint text.
    /// </summary>
    private static async Task EnsureColumnAsync(
        AppDbContext db,
        string tableName,
        string columnName,
        string columnDefinition,
        CancellationToken cancellationToken)
    {
        if (await ColumnExistsAsync(db, tableName, columnName, cancellationToken))
            return;

        Log.Information("Adding column {ColumnName} to table {TableName}...", columnName, tableName);

        var sql = $"ALTER TABLE {Quote(tableName)} ADD COLUMN {Quote(columnName)} {columnDefinition};";
        await db.Database.ExecuteSqlRawAsync(sql, cancellationToken);
    }

    private static async Task EnsureGodownManagerColumnAsync(
        AppDbContext db,
        CancellationToken cancellationToken)
    {
        // The || short-circuits: when Godowns is missing, the column check is never run against a
        // nonexistent table.
        if (!await TableExistsAsync(db, "Godowns", cancellationToken) ||
            await ColumnExistsAsync(db, "Godowns", "ManagerName", cancellationToken))
            return;

        Log.Information("Adding ManagerName to Godowns table...");
        await db.Database.ExecuteSqlRawAsync(
            "ALTER TABLE \"Godowns\" ADD COLUMN \"ManagerName\" TEXT NULL;",
            cancellationToken);
    }

    private static async Task AddSoftDeleteColumnsAsync(AppDbContext db, CancellationToken cancellationToken)
    {
        // Same discovery as the audit step, but for the broader Entity base type.
        var tableNames = db.Model.GetEntityTypes()
            .Where(x => typeof(Entity).IsAssignableFrom(x.ClrType))
            .Select(x => x.GetTableName())
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        foreach (var tableName in tableNames)
        {
            if (!await TableExistsAsync(db, tableName!, cancellationToken) ||
                await ColumnExistsAsync(db, tableName!, "IsDeleted", cancellationToken))
                continue;

            Log.Information("Adding IsDeleted column to {TableName}...", tableName);
            // Quote("IsDeleted") yields "IsDeleted" in double quotes, matching the quoting style
            // of the literal SQL elsewhere.
            var sql = $"ALTER TABLE {Quote(tableName!)} ADD COLUMN {Quote("IsDeleted")} INTEGER NOT NULL DEFAULT 0;";
            await db.Database.ExecuteSqlRawAsync(sql, cancellationToken);
        }
    }
    
    private static async Task EnsureCashboxShiftTableAsync(AppDbContext db, CancellationToken cancellationToken)
    {
        // Only the table's existence is checked; an existing CashboxShifts table is left as it is,
        // whatever columns it has.
        if (await TableExistsAsync(db, "CashboxShifts", cancellationToken))
            return;

        Log.Information("Creating CashboxShifts table...");

        // Money columns hold whole paisa as INTEGER, and ShiftStatus starts as 'Open' when no
        // value is given.
        var sql = @"CREATE TABLE ""CashboxShifts"" (
    ""Id"" TEXT NOT NULL CONSTRAINT ""PK_CashboxShifts"" PRIMARY KEY,
    ""IsDeleted"" INTEGER NOT NULL DEFAULT 0,
    ""CreatedAtUtc"" TEXT NOT NULL,
    ""CreatedByUserId"" TEXT NULL,
    ""ModifiedAtUtc"" TEXT NULL,
    ""ModifiedByUserId"" TEXT NULL,
    ""UserId"" TEXT NOT NULL,
    ""PosShiftId"" TEXT NULL,
    ""CashierName"" TEXT NOT NULL,
    ""OpenedAtUtc"" TEXT NOT NULL,
    ""ClosedAtUtc"" TEXT NULL,
    ""OpeningBalancePaisa"" INTEGER NOT NULL DEFAULT 0,
    ""ClosingBalancePaisa"" INTEGER NOT NULL DEFAULT 0,
    ""CashInPaisa"" INTEGER NOT NULL DEFAULT 0,
    ""CashOutPaisa"" INTEGER NOT NULL DEFAULT 0,
    ""ExpectedClosingBalancePaisa"" INTEGER NOT NULL DEFAULT 0,
    ""DiscrepancyPaisa"" INTEGER NOT NULL DEFAULT 0,
    ""ShiftStatus"" TEXT NOT NULL DEFAULT 'Open'
);";

        await db.Database.ExecuteSqlRawAsync(sql, cancellationToken);

        // The indexes are created only right after the table itself, so a table that already
        // existed is never given them by this method.
        var idxSql1 = "CREATE INDEX \"IX_CashboxShifts_UserId_ShiftStatus\" ON \"CashboxShifts\" (\"UserId\", \"ShiftStatus\");";
        await db.Database.ExecuteSqlRawAsync(idxSql1, cancellationToken);

        var idxSql2 = "CREATE INDEX \"IX_CashboxShifts_PosShiftId\" ON \"CashboxShifts\" (\"PosShiftId\");";
        await db.Database.ExecuteSqlRawAsync(idxSql2, cancellationToken);

        var idxSql3 = "CREATE INDEX \"IX_CashboxShifts_OpenedAtUtc\" ON \"CashboxShifts\" (\"OpenedAtUtc\");";
        await db.Database.ExecuteSqlRawAsync(idxSql3, cancellationToken);
    }

    // --- HELPERS ---

    private static async Task<bool> TableExistsAsync(AppDbContext db, string tableName, CancellationToken cancellationToken)
    {
        // The connection belongs to the DbContext. Remembering whether it was closed lets the
        // finally block restore that state, leaving a connection the caller had opened still open.
        var connection = db.Database.GetDbConnection();
        var wasClosed = connection.State == ConnectionState.Closed;

        if (wasClosed)
            await db.Database.OpenConnectionAsync(cancellationToken);

        try
        {
            await using var command = connection.CreateCommand();
            // The table name is bound as the $name parameter rather than spliced into the SQL
            // text.
            command.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = $name;";
            var param = command.CreateParameter();
            param.ParameterName = "$name";
            param.Value = tableName;
            command.Parameters.Add(param);

            var result = await command.ExecuteScalarAsync(cancellationToken);
            // COUNT(*) comes back as a boxed integer; anything above zero means the table exists.
            return Convert.ToInt64(result) > 0;
        }
        finally
        {
            if (wasClosed) await connection.CloseAsync();
        }
    }

    private static async Task<bool> ColumnExistsAsync(AppDbContext db, string tableName, string columnName, CancellationToken cancellationToken)
    {
        var connection = db.Database.GetDbConnection();
        var wasClosed = connection.State == ConnectionState.Closed;

        if (wasClosed)
            await db.Database.OpenConnectionAsync(cancellationToken);

        try
        {
            await using var command = connection.CreateCommand();
            command.CommandText = $"PRAGMA table_info({Quote(tableName)});";

            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
            {
                var existingName = reader.GetString(1); // name column in PRAGMA table_info
                if (string.Equals(existingName, columnName, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }
        finally
        {
            if (wasClosed) await connection.CloseAsync();
        }
    }

    /// <summary>
    /// Embedded quotes are doubled, so a"b becomes "a""b" and cannot end the identifier early.
    /// </summary>
    private static string Quote(string identifier) => "\"" + identifier.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
}
