/*
 * Entity Framework Core context that exposes the application's tables as DbSets. Model building
 * first applies every IEntityTypeConfiguration found in this assembly. Only when the SQL Server
 * provider is active does it then override the ShiftSessions mappings; other providers keep the
 * configurations and conventions alone. Async saves pass through FixNullValues before EF writes
 * anything.
 */
using Microsoft.EntityFrameworkCore;
using SyteLix.Data.Entities;
using SyteLix.Data.Helpers;
using System;

namespace SyteLix.Data.Context
{
    public class SyteLixContext : DbContext
    {
        public SyteLixContext(DbContextOptions<SyteLixContext> options) : base(options)
        {
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            base.OnModelCreating(modelBuilder);
            // This runs first so the SQL Server block below can override settings that those
            // configuration classes set for ShiftSessions.
            modelBuilder.ApplyConfigurationsFromAssembly(typeof(SyteLixContext).Assembly);
            // The check matches the provider's exact name string, so any other provider skips
            // these column rules.
            if (this.Database.ProviderName == "Microsoft.EntityFrameworkCore.SqlServer")
            {
                // decimal fields
                modelBuilder.Entity<ShiftSessions>(e =>
                {
                    // GId is stored as text capped at 36 characters.
                    e.Property(x => x.GId)
                        .HasConversion<string>()
                        .HasMaxLength(36);

                    // Money columns become decimal(18,2): up to 18 digits with 2 after the point,
                    // so stored values keep cents. The nullable properties stay nullable.
                    e.Property(x => x.OpeningCash).HasConversion<decimal>().HasPrecision(18, 2);
                    e.Property(x => x.ExpectedClosingCash).HasConversion<decimal>().HasPrecision(18, 2);
                    e.Property(x => x.ActualClosingCash).HasConversion<decimal?>().HasPrecision(18, 2);
                    e.Property(x => x.CashDifference).HasConversion<decimal?>().HasPrecision(18, 2);
                    e.Property(x => x.TotalSalesAmount).HasConversion<decimal>().HasPrecision(18, 2);
                    e.Property(x => x.TotalCashSales).HasConversion<decimal>().HasPrecision(18, 2);
                    e.Property(x => x.TotalMadaSales).HasConversion<decimal>().HasPrecision(18, 2);
                    e.Property(x => x.TotalAjelSales).HasConversion<decimal>().HasPrecision(18, 2);
                    e.Property(x => x.TotalReturns).HasConversion<decimal>().HasPrecision(18, 2);
                });
            }
        }

        public override async Task<int> SaveChangesAsync(CancellationToken cancellationToken = default)
        {
            // Runs on every async save before EF writes; the synchronous SaveChanges is not
            // overridden here and skips this step.
            this.FixNullValues();
            return await base.SaveChangesAsync(cancellationToken);
        }


        public DbSet<StockItem> StockItems { get; set; }
        public DbSet<Customers> Customers { get; set; }
        public DbSet<Branches> Branches { get; set; }
        public DbSet<Employees> Employees { get; set; }
        public DbSet<MainCategories> MainCategories { get; set; }
        public DbSet<SellBill> SellBills { get; set; }
        public DbSet<DAL.SellBillDetails> SellBillDetails { get; set; }
        public DbSet<ReturnSellBills> ReturnSellBills { get; set; }
        public DbSet<ReturnSellBillDetails> ReturnSellBillDetails { get; set; }
        public DbSet<BuyBill> BuyBill { get; set; }
        public DbSet<BuyBillDetail> BuyBillDetail { get; set; }
        public DbSet<Suppliers> Suppliers { get; set; }
        public DbSet<Voucher> Vouchers { get; set; }
        public DbSet<ShiftSessions> ShiftSessions { get; set; }
        public DbSet<Permission> Permissions { get; set; }
        public DbSet<EmployeePermission> EmployeePermissions { get; set; }
        /// <summary>
        /// By EF Core convention the table is named after the property, StockMovements, unless a
        /// configuration sets another name.
        /// </summary>
        public DbSet<StockHistoryEntry> StockMovements { get; set; }
        public DbSet<ItemAddition> ItemAddition { get; set; }

    }
}
