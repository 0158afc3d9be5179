/*
 * Lets Entity Framework design-time tools build an AppDbContext on SQLite against
 * torrenex.design.sqlite3 under the app storage root, a file separate from
 * LocalDatabasePath.DefaultFileName; the args are ignored.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace TorreNex.Infrastructure.Persistence;

public sealed class DesignTimeDbContextFactory : IDesignTimeDbContextFactory<AppDbContext>
{
    public AppDbContext CreateDbContext(string[] args)
    {
        var optionsBuilder = new DbContextOptionsBuilder<AppDbContext>();
        var databasePath = LocalDatabasePath.GetDefaultDatabasePath("torrenex.design.sqlite3");

        optionsBuilder.UseSqlite($"Data Source={databasePath}");
        return new AppDbContext(optionsBuilder.Options);
    }
}
