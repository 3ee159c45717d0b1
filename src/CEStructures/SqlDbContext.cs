/*
 * Chooses the database provider from ConnString when the context is first used without options of
 * its own: a Data Source ending in ".db" selects SQLite, whose schema is created at most once per
 * connection string in this process, and anything else selects SQL Server. The model keeps
 * statistics when their imported object is deleted, and under SQLite gives every string column
 * case-insensitive collation.
 */
using System.Data.Common;
using CECommon.Structures;
using Microsoft.EntityFrameworkCore;

namespace CEStructures
{
    /// <summary>
    /// The reporting and global database. The connection comes from ConnString: SQL Server, or SQLite
    /// when its Data Source is a .db file (for machines without SQL Server).
    /// </summary>
    public class SqlDbContext : DbContext
    {
        /// <summary>
        /// Newest schema version; "Sql Scripts/Sql Server full.sql" records it in __EFMigrationsHistory.
        /// </summary>
        public static string lastMigrationName = "20250601000000_ReportingModel";

        /// <summary>
        /// Connection strings whose SQLite schema has already been ensured in this process; it is
        /// locked on use because HashSet is not safe for concurrent writers.
        /// </summary>
        private static readonly HashSet<string> sqliteCreated = new();

        public SqlDbContext(DbContextOptions<SqlDbContext> options) : base(options) { }

        /// <summary>
        /// OnConfiguring reads this when the context first touches the database, so it must be set
        /// before any query; it is ignored when the constructor's options already name a provider.
        /// </summary>
        public string ConnString { get; set; }

        public DbSet<Services> Services { get; set; }
        public DbSet<Projects> Projects { get; set; }
        public DbSet<Accounts> Accounts { get; set; }
        public DbSet<Workflows> Workflows { get; set; }
        public DbSet<ExecutionContainers> ExecutionContainers { get; set; }
        public DbSet<Profiles> Profiles { get; set; }
        public DbSet<ComponentBlob> ComponentBlobs { get; set; }
        public DbSet<ImportedObject> ImportedObjects { get; set; }
        public DbSet<Attachments> Attachments { get; set; }
        public DbSet<Process> Processes { get; set; }
        public DbSet<ProcessStep> ProcessSteps { get; set; }
        public DbSet<ExtInfo> ExtInfos { get; set; }
        public DbSet<ExtInfoFile> ExtInfoFiles { get; set; }
        public DbSet<StatsProcess> StatsProcesses { get; set; }
        public DbSet<ArchivedDocStruct> ArchivedDocStructs { get; set; }
        public DbSet<LicenseInfo> LicenseInfos { get; set; }
        public DbSet<PurgeHistory> PurgeHistories { get; set; }

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            // Options given to the constructor win. The inner context below relies on this, since
            // its ConnString is never set and would otherwise be parsed as empty.
            if (optionsBuilder.IsConfigured)
            {
                return;
            }
            // Keys are matched without case. For example, "Data
            // Source=C:\data\ce.db;MultipleActiveResultSets=True" yields "C:\data\ce.db", which
            // ends in ".db", so SQLite is used.
            var csb = new DbConnectionStringBuilder { ConnectionString = ConnString };
            if (csb.TryGetValue("Data Source", out object dataSource) && dataSource.ToString().EndsWith(".db", StringComparison.OrdinalIgnoreCase))
            {
                // MultipleActiveResultSets is a SQL Server keyword that the SQLite provider does
                // not accept, so it is dropped before the string is used.
                csb.Remove("MultipleActiveResultSets");
                string cs = csb.ConnectionString;
                optionsBuilder.UseSqlite(cs);
                // EnsureCreated builds the tables from the current model when the database has
                // none and applies no migrations, so lastMigrationName plays no part here.
                lock (sqliteCreated)
                {
                    if (!sqliteCreated.Contains(cs))
                    {
                        using var context = new SqlDbContext(new DbContextOptionsBuilder<SqlDbContext>().UseSqlite(cs).Options);
                        context.Database.EnsureCreated();
                        // The string is recorded only after EnsureCreated returns, so a failed
                        // attempt is tried again by the next context.
                        sqliteCreated.Add(cs);
                    }
                }
            }
            else
            {
                // SQL Server receives ConnString unchanged, MultipleActiveResultSets included.
                optionsBuilder.UseSqlServer(ConnString);
            }
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            // Statistics outlive the imported objects that the purge removes.
            modelBuilder.Entity<ImportedObject>().HasMany(o => o.StatsProcesses).WithOne()
                .HasForeignKey(s => s.ImportedObjectId).OnDelete(DeleteBehavior.SetNull);
            // BaseDocStructId becomes a foreign key to StatsExportDoc, with no navigation property
            // on either side.
            modelBuilder.Entity<ArchivedDocStruct>().HasOne<StatsExportDoc>().WithMany().HasForeignKey(d => d.BaseDocStructId);
            if (Database.IsSqlite())
            {
                // SQL Server compares text regardless of case, and the code relies on it.
                foreach (var property in modelBuilder.Model.GetEntityTypes().SelectMany(t => t.GetProperties()).Where(p => p.ClrType == typeof(string)))
                {
                    property.SetCollation("NOCASE");
                }
            }
        }
    }
}
