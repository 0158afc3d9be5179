/*
 * Maps the domain types to EF Core tables through one DbSet per type. It adds indexes for the
 * cashbox shift table, plus indexes and a cascading foreign key for the customer ledger table. It
 * also puts an IsDeleted query filter on every root entity type that derives from Entity. Both
 * SaveChanges overrides stamp creation and modification times on tracked AuditableEntity entries
 * before passing to the base save. EF Core's other SaveChanges overloads route through these two,
 * so any save through this context stamps those times.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using TorreNex.Domain.Accounting;
using TorreNex.Domain.Commercial;
using TorreNex.Domain.Common;
using TorreNex.Domain.Configuration;
using TorreNex.Domain.Inventory;
using TorreNex.Domain.Parties;
using TorreNex.Domain.Security;

namespace TorreNex.Infrastructure.Persistence;

/// <summary>
/// Table names are the DbSet names and columns the property names, because the raw SQL in
/// DatabaseSchemaUpgrader, DatabaseSeeder and CachedProductCatalogService names them so.
/// </summary>
public sealed class AppDbContext : DbContext
{
    /// <summary>
    /// Options are supplied from outside, for example by the IDbContextFactory that CsvDataService
    /// uses to create one short-lived context per operation.
    /// </summary>
    public AppDbContext(DbContextOptions<AppDbContext> options)
        : base(options)
    {
    }

    /// <summary>
    /// Each set is fetched through Set&lt;T&gt;() when accessed, with no backing field, and EF Core
    /// still discovers it as a DbSet property because it has a public getter.
    /// </summary>
    public DbSet<UserAccount> UserAccounts => Set<UserAccount>();
    public DbSet<Role> Roles => Set<Role>();
    public DbSet<UserRole> UserRoles => Set<UserRole>();
    public DbSet<RolePermission> RolePermissions => Set<RolePermission>();
    public DbSet<UserPermissionOverride> UserPermissionOverrides => Set<UserPermissionOverride>();
    public DbSet<Permission> Permissions => Set<Permission>();
    public DbSet<AuditLog> AuditLogs => Set<AuditLog>();
    public DbSet<BusinessProfile> BusinessProfiles => Set<BusinessProfile>();
    public DbSet<FeatureFlag> FeatureFlags => Set<FeatureFlag>();
    public DbSet<Product> Products => Set<Product>();
    public DbSet<Category> Categories => Set<Category>();
    public DbSet<UnitOfMeasure> Units => Set<UnitOfMeasure>();
    public DbSet<PriceTier> PriceTiers => Set<PriceTier>();
    public DbSet<ProductPrice> ProductPrices => Set<ProductPrice>();
    public DbSet<ProductBatch> ProductBatches => Set<ProductBatch>();
    public DbSet<ProductSerial> ProductSerials => Set<ProductSerial>();
    public DbSet<StockLedgerEntry> StockLedgerEntries => Set<StockLedgerEntry>();
    public DbSet<Godown> Godowns => Set<Godown>();
    public DbSet<RackLocation> RackLocations => Set<RackLocation>();
    public DbSet<Customer> Customers => Set<Customer>();
    public DbSet<CustomerTransaction> CustomerTransactions => Set<CustomerTransaction>();
    public DbSet<SalesInvoice> SalesInvoices => Set<SalesInvoice>();
    public DbSet<SalesInvoiceLine> SalesInvoiceLines => Set<SalesInvoiceLine>();
    public DbSet<Payment> Payments => Set<Payment>();
    public DbSet<PurchaseInvoice> PurchaseInvoices => Set<PurchaseInvoice>();
    public DbSet<Supplier> Suppliers => Set<Supplier>();
    public DbSet<PosShift> PosShifts => Set<PosShift>();
    public DbSet<CashboxShift> CashboxShifts => Set<CashboxShift>();
    public DbSet<LedgerAccount> LedgerAccounts => Set<LedgerAccount>();
    public DbSet<JournalEntry> JournalEntries => Set<JournalEntry>();
    public DbSet<JournalLine> JournalLines => Set<JournalLine>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        base.OnModelCreating(modelBuilder);

        // Same shape as the CREATE TABLE in DatabaseSchemaUpgrader.EnsureCashboxShiftTableAsync.
        modelBuilder.Entity<CashboxShift>(entity =>
        {
            // Declares a database-side default of 'Open' for the ShiftStatus column in the model.
            entity.Property(x => x.ShiftStatus).HasDefaultValue("Open");
            // The composite index leads with UserId, so it serves lookups by user alone as well as
            // by user and status together.
            entity.HasIndex(x => new { x.UserId, x.ShiftStatus });
            entity.HasIndex(x => x.PosShiftId);
            entity.HasIndex(x => x.OpenedAtUtc);
        });

        // Same shape as the CREATE TABLE in DatabaseSeeder.EnsurePhase9CustomerSchemaAsync.
        modelBuilder.Entity<CustomerTransaction>(entity =>
        {
            // No navigation property exists on either side, so the relationship is declared by
            // type only; deleting a Customer row deletes its ledger rows in the database.
            entity.HasOne<Customer>()
                .WithMany()
                .HasForeignKey(x => x.CustomerId)
                .OnDelete(DeleteBehavior.Cascade);
            entity.HasIndex(x => new { x.CustomerId, x.OccurredAtUtc });
            // Lets all ledger rows produced by one source document be found by its type and id
            // together.
            entity.HasIndex(x => new { x.SourceDocumentType, x.SourceDocumentId });
        });

        // Soft-deleted rows are hidden everywhere; IgnoreQueryFilters shows them again.
        foreach (var entityType in modelBuilder.Model.GetEntityTypes()
                     .Where(x => x.BaseType is null && typeof(Entity).IsAssignableFrom(x.ClrType)))
        {
            // The CLR type is known only at run time, so the lambda entity => !entity.IsDeleted is
            // built as an expression tree for each type.
            var parameter = Expression.Parameter(entityType.ClrType, "entity");
            var filter = Expression.Lambda(
                Expression.Not(Expression.Property(parameter, nameof(Entity.IsDeleted))),
                parameter);
            modelBuilder.Entity(entityType.ClrType).HasQueryFilter(filter);
        }
    }

    /// <summary>
    /// Timestamps are set before the base call so they are part of the same INSERT or UPDATE
    /// statements.
    /// </summary>
    public override int SaveChanges(bool acceptAllChangesOnSuccess)
    {
        StampAuditFields();
        return base.SaveChanges(acceptAllChangesOnSuccess);
    }

    /// <summary>
    /// Same stamping as the synchronous path, so async saves behave identically.
    /// </summary>
    public override Task<int> SaveChangesAsync(bool acceptAllChangesOnSuccess, CancellationToken cancellationToken = default)
    {
        StampAuditFields();
        return base.SaveChangesAsync(acceptAllChangesOnSuccess, cancellationToken);
    }

    private void StampAuditFields()
    {
        // A single clock reading is used for the whole batch, so all rows saved together share one
        // timestamp.
        var utcNow = DateTime.UtcNow;
        // Entries<AuditableEntity>() also yields derived types; Added rows get only CreatedAtUtc,
        // Modified rows only ModifiedAtUtc, and Deleted or Unchanged rows are left untouched.
        foreach (var entry in ChangeTracker.Entries<AuditableEntity>())
        {
            if (entry.State == EntityState.Added)
            {
                entry.Entity.CreatedAtUtc = utcNow;
            }
            else if (entry.State == EntityState.Modified)
            {
                entry.Entity.ModifiedAtUtc = utcNow;
            }
        }
    }
}
