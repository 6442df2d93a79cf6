using Microsoft.EntityFrameworkCore;
using SysAdminTools.Core.Data.Entities;

namespace SysAdminTools.Core.Data;

/// <summary>The host's SQLite database: saved scans with their trees, share credentials and the
/// topology target history. The schema is created from this model at start-up.</summary>
public sealed class AppDbContext : DbContext
{
    public AppDbContext(DbContextOptions<AppDbContext> options)
        : base(options)
    {
    }

    public DbSet<Scan> Scans => Set<Scan>();
    public DbSet<ScanNode> ScanNodes => Set<ScanNode>();
    public DbSet<ScanFile> ScanFiles => Set<ScanFile>();
    public DbSet<ScanSkippedRecord> ScanSkippedRecords => Set<ScanSkippedRecord>();
    public DbSet<NetworkShareCredential> NetworkShareCredentials => Set<NetworkShareCredential>();
    public DbSet<TopologyTargetHistory> TopologyTargetHistory => Set<TopologyTargetHistory>();
}
