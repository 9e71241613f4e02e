// Stand-in for the server's database: an EF Core context on a SQLite file. The schema comes from
// the model (EnsureCreated); seed.sql, embedded beside it, loads the plainest data the jobs need.
// The file is kept in WAL mode, so a stored procedure that opens its own context can write while
// the caller's context is still reading. ExecuteCommand runs the SQL the code gives after turning
// SQL Server words ([dbo]., (NOLOCK)) into SQLite's.
using System;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore.Query.SqlExpressions;
using Microsoft.EntityFrameworkCore.Storage;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;

namespace CV.WebServer.Services
{
    public class CommServDBORMContext : DbContext
    {
        private readonly string _connectionString;

        public CommServDBORMContext(string databaseFile)
        {
            _connectionString = new SqliteConnectionStringBuilder { DataSource = databaseFile, DefaultTimeout = 60 }.ToString();
        }

        public DbSet<AppClient> AppClient { get; set; }
        public DbSet<AppPlan> AppPlan { get; set; }
        public DbSet<AppPlanProp> AppPlanProp { get; set; }
        public DbSet<SchedTimeZone> SchedTimeZone { get; set; }
        public DbSet<SchedHoliday> SchedHoliday { get; set; }
        public DbSet<TmAssocEntity> TmAssocEntity { get; set; }
        public DbSet<TmAssocFilter> TmAssocFilter { get; set; }
        public DbSet<TmCreateTaskRequest> TmCreateTaskRequest { get; set; }
        public DbSet<TmJobRequest> TmJobRequest { get; set; }
        public DbSet<TmJobs> TmJobs { get; set; }
        public DbSet<TmPattern> TmPattern { get; set; }
        public DbSet<TmPatternAssoc> TmPatternAssoc { get; set; }
        public DbSet<TmRepeatPattern> TmRepeatPattern { get; set; }
        public DbSet<TmRunTime> TmRunTime { get; set; }
        public DbSet<TmRunTimeAssoc> TmRunTimeAssoc { get; set; }
        public DbSet<TmSubTask> TmSubTask { get; set; }
        public DbSet<TmSubTaskOptions> TmSubTaskOptions { get; set; }
        public DbSet<TmTask> TmTask { get; set; }
        public DbSet<UmgroupAssociation> UmgroupAssociation { get; set; }
        public DbSet<Umusers> Umusers { get; set; }
        public DbSet<GxGlobalParam> GxGlobalParam { get; set; }
        public DbSet<AppCommCell> AppCommCell { get; set; }
        public DbSet<AppApplication> AppApplication { get; set; }
        public DbSet<ArchGroup> ArchGroup { get; set; }
        public DbSet<TmJobOptions> TmJobOptions { get; set; }
        public DbSet<AppSyncCloudStats> AppSyncCloudStats { get; set; }
        public DbSet<AppJobSubscription> AppJobSubscription { get; set; }
        public DbSet<OperationWindow> OperationWindow { get; set; }

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            optionsBuilder.UseSqlite(_connectionString)
                .ConfigureWarnings(w => w.Ignore(RelationalEventId.AmbientTransactionWarning));
        }

        protected override void OnModelCreating(ModelBuilder b)
        {
            b.Entity<AppClient>().ToTable("APP_Client");
            b.Entity<AppPlan>();
            b.Entity<AppPlanProp>().HasKey(p => new { p.ComponentNameId, p.AttrName });
            b.Entity<SchedTimeZone>().HasKey(z => z.TimeZoneId);
            b.Entity<SchedTimeZone>().Property(z => z.TimeZoneId).ValueGeneratedNever();
            b.Entity<SchedHoliday>().Property<int>("ClientId");
            b.Entity<SchedHoliday>().Property<int>("VtPolicyId");
            b.Entity<Umusers>().ToTable("UMUsers");
            b.Entity<GxGlobalParam>().ToTable("GXGlobalParam").HasKey(g => g.Name);
            b.Entity<AppCommCell>().ToTable("APP_CommCell");
            b.Entity<AppApplication>().ToTable("APP_Application");
            b.Entity<ArchGroup>().ToTable("archGroup");
            b.Entity<UmgroupAssociation>().HasKey(u => new { u.GroupId, u.Type1, u.Id1 });
            b.Entity<TmJobOptions>();
            b.Entity<AppSyncCloudStats>().ToTable("APP_SyncCloudStats");
            b.Entity<AppJobSubscription>().HasKey(s => new { s.SubscriptionId, s.JobId });
            b.Entity<OperationWindow>();

            b.Entity<TmTask>().HasKey(t => t.TaskId);
            b.Entity<TmSubTask>().HasKey(s => s.SubTaskId);
            b.Entity<TmSubTask>().HasOne(s => s.Task).WithMany(t => t.TmSubTask).HasForeignKey(s => s.TaskId);
            b.Entity<TmAssocEntity>().HasKey(a => a.AssocId);
            b.Entity<TmAssocEntity>().HasOne<TmTask>().WithMany(t => t.TmAssocEntities).HasForeignKey(a => a.TaskId);
            b.Entity<TmAssocFilter>().HasKey(f => new { f.TaskId, f.FilterType, f.FilterValue });
            b.Entity<TmAssocFilter>().HasOne<TmTask>().WithMany(t => t.TmAssocFilter).HasForeignKey(f => f.TaskId);
            b.Entity<TmAssocWorkFlowEntity>().Property<int>("Id");
            b.Entity<TmAssocWorkFlowEntity>().HasKey("Id");
            b.Entity<TmTask>().HasMany(t => t.TmAssocWorkFlowEntity).WithOne().HasForeignKey("TaskId");
            b.Entity<TmSubTaskOptions>().Property<int>("Id");
            b.Entity<TmSubTaskOptions>().HasKey("Id");
            b.Entity<TmSubTaskOptions>().HasOne<TmSubTask>().WithMany(s => s.TmSubTaskOptions).HasForeignKey(o => o.SubTaskId);
            b.Entity<TmSubTaskXmloptions>().Property<int>("SubTaskId");
            b.Entity<TmSubTaskXmloptions>().HasKey("SubTaskId");
            b.Entity<TmSubTask>().HasOne(s => s.TmSubTaskXmloptions).WithOne().HasForeignKey<TmSubTaskXmloptions>("SubTaskId");
            b.Entity<TmPattern>().HasKey(p => p.PatternId);
            b.Entity<TmPatternAssoc>().HasKey(a => new { a.SubTaskId, a.PatternId });
            b.Entity<TmPatternAssoc>().HasOne(a => a.Pattern).WithMany().HasForeignKey(a => a.PatternId);
            b.Entity<TmPatternAssoc>().HasOne<TmSubTask>().WithMany(s => s.TmPatternAssocs).HasForeignKey(a => a.SubTaskId);
            b.Entity<TmRepeatPattern>().Property<int>("Id");
            b.Entity<TmRepeatPattern>().HasKey("Id");
            b.Entity<TmRepeatPattern>().HasOne<TmPattern>().WithMany(p => p.TmRepeatPattern).HasForeignKey(r => r.PatternId);
            b.Entity<TmRunTime>().HasKey(r => r.RunTimeId);
            b.Entity<TmRunTimeAssoc>().HasKey(r => r.RunTimeAssocId);
            b.Entity<TmRunTimeAssoc>().HasOne<TmRunTime>().WithMany(r => r.TmRunTimeAssoc).HasForeignKey(r => r.RunTimeId);
            b.Entity<TmCreateTaskRequest>();
            b.Entity<TmJobRequest>().HasKey(j => j.JobRequestId);
            b.Entity<TmJobs>().HasKey(j => j.JobId);
            b.Entity<TmJobs>().Property(j => j.JobId).ValueGeneratedNever();
            b.Entity<TmJobs>().HasOne(j => j.JobRequest).WithMany().HasForeignKey(j => j.JobRequestId);

            // The server's database converts text to a number in a query; SQLite does it with CAST.
            b.HasDbFunction(typeof(Convert).GetMethod(nameof(Convert.ToInt32), new[] { typeof(string) }))
             .HasTranslation(args => new SqlUnaryExpression(ExpressionType.Convert, args.First(), typeof(int), new IntTypeMapping("INTEGER")));
        }

        /// <summary>Creates the database from the model and loads the seed the first time; sets WAL mode every time.</summary>
        public void EnsureSeeded()
        {
            bool created = Database.EnsureCreated();
            Database.ExecuteSqlRaw("PRAGMA journal_mode=WAL;");
            if (!created) return;
            using var stream = typeof(CommServDBORMContext).Assembly.GetManifestResourceStream("seed.sql");
            using var reader = new StreamReader(stream);
            Database.ExecuteSqlRaw(reader.ReadToEnd());
        }

        public int ExecuteCommand(string sql)
        {
            return Database.ExecuteSqlRaw(ToSqlite(sql));
        }

        /// <summary>Turns the SQL Server words of the given SQL into SQLite's.</summary>
        public static string ToSqlite(string sql)
        {
            sql = Regex.Replace(sql, @"\[dbo\]\.|\bdbo\.", "", RegexOptions.IgnoreCase);
            return Regex.Replace(sql, @"\(\s*NOLOCK\s*\)", "", RegexOptions.IgnoreCase);
        }
    }
}
