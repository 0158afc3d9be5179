using Microsoft.EntityFrameworkCore;
using Xunit;

namespace TorreNex.Tests;

public sealed class StartupTests
{
    [Fact]
    public async Task A_new_database_starts_with_the_seeded_roles()
    {
        await using var app = await TestApp.StartAsync();
        await using var db = app.CreateDb();
        Assert.True(await db.Roles.AnyAsync());
    }
}
