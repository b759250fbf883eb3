/*
 * Entity Framework context for the client's local database, with three analytics tables and the
 * download packages. Each entity's key is its _Id property, which OnModelCreating sets explicitly
 * because EF Core does not find that name by convention.
 */
using Microsoft.EntityFrameworkCore;
using ObroZa.Shared.Dtos;
using ObroZa.Shared.Dtos.Download;

namespace ObroZa.Client.Core.Data;

public class ClientAppDbContext(DbContextOptions<ClientAppDbContext> options) : DbContext(options)
{
    public DbSet<Analytics21> Analytics { get; set; }
    public DbSet<AnalyticsDetails21> AnalyticsDetails { get; set; }
    public DbSet<AnalyticsLog21> AnalyticsLogs { get; set; }
    public DbSet<DownloadPackageDto> DownloadPackages { get; set; }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<Analytics21>().HasKey(e => e._Id);
        modelBuilder.Entity<AnalyticsDetails21>().HasKey(e => e._Id);
        modelBuilder.Entity<AnalyticsLog21>().HasKey(e => e._Id);
        modelBuilder.Entity<DownloadPackageDto>().HasKey(e => e._Id);
    }
}
