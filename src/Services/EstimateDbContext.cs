using GalvoFen.Models;
using Microsoft.EntityFrameworkCore;
using System;
using System.IO;

namespace GalvoFen.Services
{

    /// <summary>
    /// One instance is bound to the single SQLite file path given to its constructor. The DbSet
    /// properties are expression-bodied calls to Set&lt;T&gt;() and hold no state of their own. The
    /// model comes from OnModelCreating and the Configure methods it calls. The Migrate methods
    /// patch existing files with raw DDL, which has to describe the same tables and columns that
    /// the model maps.
    /// </summary>
    public class EstimateDbContext : DbContext
    {

        // BoQ repository (BOQ-001 Phase 1)
        public DbSet<BoqInstanceEntity> BoqInstances => Set<BoqInstanceEntity>();
        public DbSet<BoqLineItemEntity> BoqLineItems => Set<BoqLineItemEntity>();
        public DbSet<BoqBidPackageEntity> BoqBidPackages => Set<BoqBidPackageEntity>();
        public DbSet<BoqBidderEntity> BoqBidders => Set<BoqBidderEntity>();
        public DbSet<BoqBidSubmissionEntity> BoqBidSubmissions => Set<BoqBidSubmissionEntity>();

        /// <summary>BID-006 (14-05-2026) — thêm cột BoqInstances.LinkedTemplateId idempotent trên DB cũ.
        /// Gọi cùng <see cref="MigrateBidSchema"/> trong startup.</summary>
        public void MigrateBoqSchema()
        {
            // The statements below run in order inside one try. If one throws, the tables and
            // indexes after it are skipped on this call and are only attempted again the next time
            // this method runs.
            try
            {
                // Apart from Id and IssuedAtUtc, every column here is NOT NULL with a default, so
                // a row inserted without those values still satisfies the schema. Timestamps are
                // TEXT and default to an empty string.
                Database.ExecuteSqlRaw(@"
                    CREATE TABLE IF NOT EXISTS BoqInstances (
                        Id                      TEXT PRIMARY KEY,
                        ProjectId               TEXT    NOT NULL DEFAULT '',
                        Name                    TEXT    NOT NULL DEFAULT '',
                        SourceTemplateId        TEXT    NOT NULL DEFAULT '',
                        SourceTemplateName      TEXT    NOT NULL DEFAULT '',
                        StandardCode            TEXT    NOT NULL DEFAULT 'CUSTOM',
                        ClassificationTreeJson  TEXT    NOT NULL DEFAULT '[]',
                        ColumnDefinitionsJson   TEXT    NOT NULL DEFAULT '[]',
                        CreatedAtUtc            TEXT    NOT NULL DEFAULT '',
                        UpdatedAtUtc            TEXT    NOT NULL DEFAULT '',
                        IssuedAtUtc             TEXT    NULL,
                        Notes                   TEXT    NOT NULL DEFAULT ''
                    );");
                // The ProjectId index backs lookups of the BoQ instances that belong to one
                // project. IF NOT EXISTS makes a second run a no-op.
                Database.ExecuteSqlRaw(@"
                    CREATE INDEX IF NOT EXISTS IX_BoqInstances_ProjectId
                        ON BoqInstances (ProjectId);");

                // Line items point to their instance through BoqInstanceId, a plain TEXT column
                // with no REFERENCES clause, so the database itself does not remove them when an
                // instance row goes. Quantity defaults to 0, and IsManuallyOverridden is stored as
                // INTEGER 0 or 1.
                Database.ExecuteSqlRaw(@"
                    CREATE TABLE IF NOT EXISTS BoqLineItems (
                        Id                       TEXT PRIMARY KEY,
                        BoqInstanceId            TEXT    NOT NULL DEFAULT '',
                        ClassificationNodeId     TEXT    NOT NULL DEFAULT '',
                        Code                     TEXT    NOT NULL DEFAULT '',
                        Description              TEXT    NOT NULL DEFAULT '',
                        Unit                     TEXT    NOT NULL DEFAULT '',
                        QuantitySourceRefsJson   TEXT    NOT NULL DEFAULT '[]',
                        Quantity                 REAL    NOT NULL DEFAULT 0,
                        IsManuallyOverridden     INTEGER NOT NULL DEFAULT 0,
                        CustomFieldValuesJson    TEXT    NOT NULL DEFAULT '{{}}',
                        SortOrder                INTEGER NOT NULL DEFAULT 0
                    );");
                Database.ExecuteSqlRaw(@"
                    CREATE INDEX IF NOT EXISTS IX_BoqLineItems_InstanceId
                        ON BoqLineItems (BoqInstanceId);");

                // A package links to a BoQ instance by BoqInstanceId, and its Status starts as
                // 'Draft' for rows inserted without one. IssuedAtUtc is the package's only
                // nullable column.
                Database.ExecuteSqlRaw(@"
                    CREATE TABLE IF NOT EXISTS BoqBidPackages (
                        Id                      TEXT PRIMARY KEY,
                        BoqInstanceId           TEXT    NOT NULL DEFAULT '',
                        Name                    TEXT    NOT NULL DEFAULT '',
                        Status                  TEXT    NOT NULL DEFAULT 'Draft',
                        IssuedAtUtc             TEXT    NULL,
                        PrimaryEvaluationMethod TEXT    NOT NULL DEFAULT '',
                        CreatedAtUtc            TEXT    NOT NULL DEFAULT '',
                        UpdatedAtUtc            TEXT    NOT NULL DEFAULT '',
                        Notes                   TEXT    NOT NULL DEFAULT ''
                    );");
                Database.ExecuteSqlRaw(@"
                    CREATE INDEX IF NOT EXISTS IX_BoqBidPackages_InstanceId
                        ON BoqBidPackages (BoqInstanceId);");

                // Bidders hang off a bid package through BidPackageId. ExportedAtUtc stays NULL
                // until a value is written, while ExportedFilePath defaults to an empty string.
                Database.ExecuteSqlRaw(@"
                    CREATE TABLE IF NOT EXISTS BoqBidders (
                        Id                 TEXT PRIMARY KEY,
                        BidPackageId       TEXT    NOT NULL DEFAULT '',
                        Name               TEXT    NOT NULL DEFAULT '',
                        ContactInfo        TEXT    NOT NULL DEFAULT '',
                        ExportedFilePath   TEXT    NOT NULL DEFAULT '',
                        ExportedAtUtc      TEXT    NULL,
                        SortOrder          INTEGER NOT NULL DEFAULT 0
                    );");
                Database.ExecuteSqlRaw(@"
                    CREATE INDEX IF NOT EXISTS IX_BoqBidders_PackageId
                        ON BoqBidders (BidPackageId);");

                // A submission records both the package and the bidder. LineValuesJson and
                // ValidationWarningsJson default to the text '[]', an empty JSON array, rather
                // than an empty string.
                Database.ExecuteSqlRaw(@"
                    CREATE TABLE IF NOT EXISTS BoqBidSubmissions (
                        Id                       TEXT PRIMARY KEY,
                        BidPackageId             TEXT    NOT NULL DEFAULT '',
                        BidderId                 TEXT    NOT NULL DEFAULT '',
                        ImportedAtUtc            TEXT    NOT NULL DEFAULT '',
                        SourceFilePath           TEXT    NOT NULL DEFAULT '',
                        LineValuesJson           TEXT    NOT NULL DEFAULT '[]',
                        ValidationWarningsJson   TEXT    NOT NULL DEFAULT '[]'
                    );");
                // The composite index is ordered by BidPackageId first, so SQLite can also use it
                // for lookups by package alone, but not for lookups by bidder alone.
                Database.ExecuteSqlRaw(@"
                    CREATE INDEX IF NOT EXISTS IX_BoqBidSubmissions_PackageBidder
                        ON BoqBidSubmissions (BidPackageId, BidderId);");

                // BID-014 (15-05-2026): add EvaluationBreakdownJson column (idempotent).
                try
                {
                    // This ALTER has its own try because SQLite rejects ADD COLUMN for a column
                    // that already exists. Catching that error here lets the next ALTER still run
                    // instead of jumping to the outer catch. The column is nullable, so existing
                    // submissions read NULL.
                    Database.ExecuteSqlRaw(@"
                        ALTER TABLE BoqBidSubmissions ADD COLUMN EvaluationBreakdownJson TEXT NULL;");
                }
                catch
                {
                    /* Column đã tồn tại — yêu cầu ignore. */
                }

                // MIG-014 (16-05-2026): thêm cột BoqInstances.LinkedTemplateId idempotent.
                try
                {
                    Database.ExecuteSqlRaw(@"
                        ALTER TABLE BoqInstances ADD COLUMN LinkedTemplateId TEXT NULL;");
                }
                catch
                {
                    /* Column đã tồn tại — ignore. */
                }
            }
            catch (Exception)
            {
                /* Idempotent DDL — yêu cầu không raise nếu bảng legacy. */
            }
        }

        /// <summary>
        /// ConfigureClashModel names these tables with the clash_ prefix rather than after these
        /// properties. MigrateClashSchema must use the same three names.
        /// </summary>
        public DbSet<ClashTestDefinitionEntity> ClashTests => Set<ClashTestDefinitionEntity>();
        public DbSet<ClashResultGroupEntity> ClashResultGroups => Set<ClashResultGroupEntity>();
        public DbSet<ClashItemEntity> ClashItems => Set<ClashItemEntity>();

        /// <summary>
        /// CLASH-011 — yêu cầu fluent config cho agg 3 entity (test → group → item).
        /// Cascade xóa để yêu cầu `DELETE FROM clash_TestDefinitions` rely on DbSet-level cascade
        /// thay vì duplicate logic ở repository.
        /// </summary>
        public void ConfigureClashModel(ModelBuilder modelBuilder)
        {
            // Maps the three-level clash aggregate: a test definition owns result groups, and each
            // group owns clash items. It has effect only because OnModelCreating passes its
            // builder here.
            modelBuilder.Entity<ClashTestDefinitionEntity>(e =>
            {
                e.ToTable("clash_TestDefinitions");
                e.HasKey(x => x.Id);
                e.HasIndex(x => x.Name);
                // This cascade is EF's delete behavior: deleting a test through the context also
                // deletes its groups, and those deletions cascade to the items. The clash tables
                // created by MigrateClashSchema declare no foreign keys, so on those files the
                // database deletes no children itself. There the cascade covers only the
                // dependents the context is tracking.
                e.HasMany(x => x.ResultGroups).WithOne(x => x.Test).HasForeignKey(x => x.TestId).OnDelete(DeleteBehavior.Cascade);
            });
            modelBuilder.Entity<ClashResultGroupEntity>(e =>
            {
                e.ToTable("clash_ResultGroups");
                e.HasKey(x => x.Id);
                e.HasIndex(x => x.TestId);
                // A group's items are found through GroupId. With the cascade above, a group
                // deleted through the context takes its tracked items with it.
                e.HasMany(x => x.Items).WithOne(x => x.Group).HasForeignKey(x => x.GroupId).OnDelete(DeleteBehavior.Cascade);
            });
            modelBuilder.Entity<ClashItemEntity>(e =>
            {
                e.ToTable("clash_Items");
                e.HasKey(x => x.Id);
                // The GroupId index gets EF's default name IX_clash_Items_GroupId, the same name
                // the raw DDL uses, so on a file that EnsureCreated built, CREATE INDEX IF NOT
                // EXISTS finds it and skips it.
                e.HasIndex(x => x.GroupId);
                // The Screenshot property is stored in the ScreenshotPng column. The raw CREATE
                // TABLE and both TryAddColumn passes use that column name, so renaming only one
                // side breaks screenshot reads.
                e.Property(x => x.Screenshot).HasColumnName("ScreenshotPng");
            });
        }

        /// <summary>
        /// CLASH-011 — schema safety net. DDL idempotent. Mở rộng cột cho v2 sẵn qua
        /// TryAddColumn pattern.
        /// </summary>
        public void MigrateClashSchema()
        {
            // Creates the three clash tables and their indexes if absent, then adds newer
            // clash_Items columns to tables created before those columns existed. A failed CREATE
            // skips the rest of this block, which is why the same column list runs again below.
            try
            {
                // ClashType and Tolerance default to 0, and LastRunAt is the only nullable column.
                Database.ExecuteSqlRaw(@"
                    CREATE TABLE IF NOT EXISTS clash_TestDefinitions (
                        Id               TEXT PRIMARY KEY,
                        Name             TEXT    NOT NULL DEFAULT '',
                        SelectionAJson   TEXT    NOT NULL DEFAULT '{{}}',
                        SelectionBJson   TEXT    NOT NULL DEFAULT '{{}}',
                        ClashType        INTEGER NOT NULL DEFAULT 0,
                        Tolerance        REAL    NOT NULL DEFAULT 0,
                        CreatedAt        TEXT    NOT NULL DEFAULT '',
                        LastRunAt        TEXT    NULL
                    );");
                Database.ExecuteSqlRaw(@"
                    CREATE INDEX IF NOT EXISTS IX_clash_TestDefinitions_Name
                        ON clash_TestDefinitions (Name);");

                // Status is stored as an INTEGER. The assignment and approval fields and
                // Description are nullable, so a new group needs only its test id, pair label and
                // status.
                Database.ExecuteSqlRaw(@"
                    CREATE TABLE IF NOT EXISTS clash_ResultGroups (
                        Id               TEXT PRIMARY KEY,
                        TestId           TEXT    NOT NULL DEFAULT '',
                        ModelPairLabel   TEXT    NOT NULL DEFAULT '',
                        Status           INTEGER NOT NULL DEFAULT 0,
                        AssignedTo       TEXT    NULL,
                        ApprovedBy       TEXT    NULL,
                        ApprovedAt       TEXT    NULL,
                        Description      TEXT    NULL
                    );");
                Database.ExecuteSqlRaw(@"
                    CREATE INDEX IF NOT EXISTS IX_clash_ResultGroups_TestId
                        ON clash_ResultGroups (TestId);");

                // The element ids GlobalIdA and GlobalIdB are INTEGER, and the clash point is
                // split into PointX, PointY and PointZ plus Distance. Status and the columns after
                // it are the ones the TryAddColumn calls may add to older tables.
                Database.ExecuteSqlRaw(@"
                    CREATE TABLE IF NOT EXISTS clash_Items (
                        Id             TEXT PRIMARY KEY,
                        GroupId        TEXT    NOT NULL DEFAULT '',
                        GlobalIdA      INTEGER NOT NULL DEFAULT 0,
                        GlobalIdB      INTEGER NOT NULL DEFAULT 0,
                        PointX         REAL    NOT NULL DEFAULT 0,
                        PointY         REAL    NOT NULL DEFAULT 0,
                        PointZ         REAL    NOT NULL DEFAULT 0,
                        Distance       REAL    NOT NULL DEFAULT 0,
                        LevelA         TEXT    NULL,
                        LevelB         TEXT    NULL,
                        Status         INTEGER NOT NULL DEFAULT 0,
                        AssignedTo     TEXT    NULL,
                        Notes          TEXT    NULL,
                        ScreenshotPng  BLOB    NULL,
                        ViewpointJson  TEXT    NULL,
                        IfcGuidA       TEXT    NULL,
                        IfcGuidB       TEXT    NULL,
                        RevitIdA       TEXT    NULL,
                        RevitIdB       TEXT    NULL,
                        NameA          TEXT    NULL,
                        NameB          TEXT    NULL
                    );");
                Database.ExecuteSqlRaw(@"
                    CREATE INDEX IF NOT EXISTS IX_clash_Items_GroupId
                        ON clash_Items (GroupId);");

                TryAddColumn("clash_Items", "Status", "INTEGER NOT NULL DEFAULT 0");
                TryAddColumn("clash_Items", "AssignedTo", "TEXT NULL");
                TryAddColumn("clash_Items", "Notes", "TEXT NULL");
                TryAddColumn("clash_Items", "ScreenshotPng", "BLOB NULL");
                TryAddColumn("clash_Items", "ViewpointJson", "TEXT NULL");
                // CLASH-012 (24-05-2026): thêm cột cho session restore + zoom rệp.
                TryAddColumn("clash_Items", "IfcGuidA", "TEXT NULL");
                TryAddColumn("clash_Items", "IfcGuidB", "TEXT NULL");
                TryAddColumn("clash_Items", "RevitIdA", "TEXT NULL");
                TryAddColumn("clash_Items", "RevitIdB", "TEXT NULL");
                TryAddColumn("clash_Items", "NameA", "TEXT NULL");
                TryAddColumn("clash_Items", "NameB", "TEXT NULL");
            }
            catch (Exception) { /* không raise — schema legacy DB */ }

            // Explicit safety net — chạy TryAddColumn sau try/catch chính để bảng đã được tạo
            // bởi CLASH-011 wave.
            if (TableExists("clash_Items"))
            {
                // This runs outside the main try, so it still happens when an earlier CREATE or
                // index statement threw. TableExists gates it so that no ALTER is aimed at a
                // missing table. The list repeats the eleven columns above, and the ColumnExists
                // check inside TryAddColumn stops any column from being added twice.
                foreach (var col in new[]
                {
                    ("Status", "INTEGER NOT NULL DEFAULT 0"),
                    ("AssignedTo", "TEXT NULL"),
                    ("Notes", "TEXT NULL"),
                    ("ScreenshotPng", "BLOB NULL"),
                    ("ViewpointJson", "TEXT NULL"),
                    ("IfcGuidA", "TEXT NULL"),
                    ("IfcGuidB", "TEXT NULL"),
                    ("RevitIdA", "TEXT NULL"),
                    ("RevitIdB", "TEXT NULL"),
                    ("NameA", "TEXT NULL"),
                    ("NameB", "TEXT NULL"),
                })
                {
                    // Deconstructs the tuple into the column name and its SQL type clause, which
                    // TryAddColumn places after ADD COLUMN.
                    var (name, type) = col;
                    TryAddColumn("clash_Items", name, type);
                }
            }
        }

        /// <summary>
        /// Reports whether a table exists by counting the sqlite_master rows of type 'table' with
        /// that name. Any error, including a failure to open the connection, gives false.
        /// </summary>
        private bool TableExists(string table)
        {
            try
            {
                using var cmd = Database.GetDbConnection().CreateCommand();
                var conn = cmd.Connection;
                // The command is built on EF's own connection, which may still be closed. It is
                // opened here if needed and is not closed again by this method.
                if (conn!.State != System.Data.ConnectionState.Open) conn.Open();
                // The table name is passed as the $n parameter, a prefix that
                // Microsoft.Data.Sqlite accepts for named parameters. The name is therefore
                // compared as a value rather than spliced into the SQL.
                cmd.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = $n;";
                var p = cmd.CreateParameter();
                p.ParameterName = "$n";
                p.Value = table;
                cmd.Parameters.Add(p);
                var result = cmd.ExecuteScalar();
                // ExecuteScalar returns the count as an object, and Convert.ToInt64 turns it into
                // a number. For example, a count of 1 for clash_Items gives true and a count of 0
                // gives false.
                return Convert.ToInt64(result) > 0;
            }
            catch { return false; }
        }

        private void TryAddColumn(string table, string column, string typeDef)
        {
            try
            {
                // typeDef is inserted into the SQL as written. SQLite accepts ADD COLUMN with NOT
                // NULL only when a non-NULL DEFAULT is given, which is why every NOT NULL entry in
                // these column lists carries a DEFAULT.
                if (!ColumnExists(table, column))
                    Database.ExecuteSqlRaw($"ALTER TABLE {table} ADD COLUMN {column} {typeDef};");
            }
            catch (Exception) { /* idempotent */ }
        }

        // ── Chi phí bồi thường (Compensation) ──────────────────────────────
        public DbSet<CompensationItemEntity> CompensationItems => Set<CompensationItemEntity>();

        /// <summary>
        /// Creates CompensationItems with an auto-incrementing integer key, adds two newer columns
        /// to tables made before them, then indexes ProjectId. One try covers the whole sequence,
        /// with inner tries only around the two ALTERs.
        /// </summary>
        public void MigrateCompensationSchema()
        {
            try
            {
                // INTEGER PRIMARY KEY AUTOINCREMENT makes Id the rowid: SQLite assigns it on
                // insert and does not reuse it after deletes. Rows inserted without IsActive start
                // at 1, and Quantity and UnitPrice default to 0.
                Database.ExecuteSqlRaw(@"
                    CREATE TABLE IF NOT EXISTS CompensationItems (
                        Id          INTEGER PRIMARY KEY AUTOINCREMENT,
                        ProjectId   TEXT    NOT NULL DEFAULT '',
                        Code        TEXT    NOT NULL DEFAULT '',
                        Name        TEXT    NOT NULL DEFAULT '',
                        Category    TEXT    NOT NULL DEFAULT 'Bồi thường về đất',
                        Unit        TEXT    NOT NULL DEFAULT '',
                        Quantity    REAL    NOT NULL DEFAULT 0,
                        UnitPrice   REAL    NOT NULL DEFAULT 0,
                        IsParent    INTEGER NOT NULL DEFAULT 0,
                        ParentCode  TEXT    NOT NULL DEFAULT '',
                        IsActive    INTEGER NOT NULL DEFAULT 1,
                        Notes       TEXT    NOT NULL DEFAULT '',
                        SortOrder   INTEGER NOT NULL DEFAULT 0
                    );");

                // V2 — thêm 2 cột IsParent + ParentCode nếu schema cũ chưa có (idempotent)
                try { Database.ExecuteSqlRaw("ALTER TABLE CompensationItems ADD COLUMN IsParent INTEGER NOT NULL DEFAULT 0;"); } catch { /* column exists */ }
                // On a table the CREATE above has just made, both ALTERs fail because the columns
                // already exist, and the inner catches ignore the error. Only older tables gain
                // the columns, and their existing rows read the defaults 0 and ''.
                try { Database.ExecuteSqlRaw("ALTER TABLE CompensationItems ADD COLUMN ParentCode TEXT NOT NULL DEFAULT '';"); } catch { /* column exists */ }

                // The index is created after the ALTERs and outside their inner tries. A failure
                // here lands in the outer catch and does not undo the columns already added.
                Database.ExecuteSqlRaw(@"
                    CREATE INDEX IF NOT EXISTS IX_CompensationItems_ProjectId
                        ON CompensationItems (ProjectId);");
            }
            catch (Exception) { /* table may exist */ }
        }

        /// <summary>
        /// CST-V2-001 (06-05-2026): đảm bảo schema cho 8 cột mới của Build v2.1 trên
        /// DB hiện có (idempotent DDL). Caller gọi <see cref="MigrateConstructionSchema"/>
        /// sau <see cref="Database.EnsureCreated"/>.
        /// </summary>
        public void MigrateConstructionSchema()
        {
            // CST-V2-001 v2.1 — 8 cột dự toán CĐ rate-based (idempotent ALTER TABLE).
            var columns = new[]
            {
                ("Projects", "GeneralCostRegulationCode", "TEXT NOT NULL DEFAULT ''"),
                ("Projects", "GeneralCostBasis",          "TEXT NOT NULL DEFAULT 'TotalDirect'"),
                ("Projects", "GeneralCostSubCase",        "TEXT NOT NULL DEFAULT ''"),
                ("Projects", "DirectCostMethod",          "TEXT NOT NULL DEFAULT 'MarketPrice'"),
                ("Projects", "MaterialPriceDiff",         "REAL NOT NULL DEFAULT 0"),
                ("Projects", "LaborPriceDiff",            "REAL NOT NULL DEFAULT 0"),
                ("Projects", "MachinePriceDiff",          "REAL NOT NULL DEFAULT 0"),
                ("Projects", "UndefinedWorkRate",         "REAL NOT NULL DEFAULT 0"),
            };

            // Each column gets its own try, so one failed ALTER does not stop the rest of the
            // list. All eight entries target Projects.
            foreach (var (table, column, typeDef) in columns)
            {
                try
                {
                    // New NOT NULL columns fill existing projects with their defaults. An older
                    // project therefore reads GeneralCostBasis 'TotalDirect', DirectCostMethod
                    // 'MarketPrice', and 0 for the three price differences and UndefinedWorkRate.
                    if (!ColumnExistsConstruction(table, column))
                    {
                        var sql = $"ALTER TABLE {table} ADD COLUMN {column} {typeDef};";
                        Database.ExecuteSqlRaw(sql);
                    }
                }
                catch (Exception)
                {
                    // Best-effort; nếu schema lỗi triplet vẫn chấp nhận (compat với DB cũ).
                }
            }
        }

        private bool ColumnExistsConstruction(string tableName, string columnName)
        {
            try
            {
                var connection = Database.GetDbConnection();
                using var command = connection.CreateCommand();
                if (command.Connection!.State != System.Data.ConnectionState.Open)
                    command.Connection.Open();
                command.CommandText = $"PRAGMA table_info({tableName});";
                using var reader = command.ExecuteReader();
                while (reader.Read())
                {
                    // Column 1 of table_info holds the column name; column 0 holds its position.
                    // The case-insensitive compare matches SQLite's own handling of column names,
                    // so 'vatrate' finds VatRate.
                    if (string.Equals(reader.GetString(1), columnName,
                        StringComparison.OrdinalIgnoreCase))
                        return true;
                }
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// CST-V2-002 (06-05-2026): đảm bảo schema cho 4 cột mới
        /// <c>ConsultingFees.Method</c>, <c>BaseFeeCode</c>, <c>SubItemsJson</c>,
        /// <c>ShowSubItemsInReport</c> + dữ liệu sub-item chi phí tư vấn thiết kế 2023.
        /// Idempotent qua <see cref="ColumnExistsConsultingSub"/>.
        /// </summary>
        public void MigrateConsultingSubEstimateSchema()
        {
            // CST-V2-002 v2.1 — sub-estimate columns cho ConsultingFeeEntity (idempotent ALTER TABLE).
            var columns = new[]
            {
                ("ConsultingFees", "Method",                "TEXT NOT NULL DEFAULT 'PercentRate'"),
                ("ConsultingFees", "BaseFeeCode",           "TEXT NOT NULL DEFAULT ''"),
                ("ConsultingFees", "SubItemsJson",          "TEXT NOT NULL DEFAULT '[]'"),
                ("ConsultingFees", "ShowSubItemsInReport",  "INTEGER NOT NULL DEFAULT 1"),
            };

            // Adds four ConsultingFees columns. Existing fee rows get Method 'PercentRate', an
            // empty BaseFeeCode, '[]' for SubItemsJson and 1 for ShowSubItemsInReport.
            foreach (var (table, column, typeDef) in columns)
            {
                try
                {
                    if (!ColumnExistsConsultingSub(table, column))
                    {
                        var sql = $"ALTER TABLE {table} ADD COLUMN {column} {typeDef};";
                        Database.ExecuteSqlRaw(sql);
                    }
                }
                catch (Exception)
                {
                    // Best-effort; nếu schema lỗi triplet vẫn chấp nhận (compat với DB cũ).
                }
            }
        }

        private bool ColumnExistsConsultingSub(string tableName, string columnName)
        {
            try
            {
                var connection = Database.GetDbConnection();
                using var command = connection.CreateCommand();
                if (command.Connection!.State != System.Data.ConnectionState.Open)
                    command.Connection.Open();
                command.CommandText = $"PRAGMA table_info({tableName});";
                using var reader = command.ExecuteReader();
                while (reader.Read())
                {
                    if (string.Equals(reader.GetString(1), columnName,
                        StringComparison.OrdinalIgnoreCase))
                        return true;
                }
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Bảng chi tiết đơn (General) — BK-V2-001.
        /// </summary>
        public DbSet<EquipmentSubItemEntity> EquipmentItems => Set<EquipmentSubItemEntity>();

        // ── GTb schema migration (Guide §4.1) ───────────────────────────────
        /// <summary>
        /// Đảm bảo schema thiết bị của BK-V2 (cột trên Projects + bảng EquipmentItems và
        /// bảng con) tồn tại trên DB hiện có (idempotent DDL — chạy nhiều lần không hỏng).
        /// Caller gọi sau <see cref="Database.EnsureCreated"/> trong app startup.
        /// </summary>
        public void MigrateGTbSchema()
        {
            // Phase 5 + Phase 9: thêm cột trên Projects.
            MigrateGTbProjectColumns();

            // Tạo bảng EquipmentItems nếu chưa có.
            EnsureEquipmentItemsTable();

            // Gap 5+6: thêm cột price breakdown lên EquipmentItems.
            MigrateEquipmentPriceBreakdownColumns();

            // BK-V2.2 — schema rate-based trên Projects (CostMethod, Capacity,
            // CapacityUnit, RateNorm, RateAdjustFactor, RateExtraCost, RateSource).
            MigrateEquipmentRateBasedColumns();

            // BK-V2.2 (15-05-2026) — bảng con cho chi phí Training + Licensing
            // + flag UseDetailed{Training,Licensing} trên Project.
            MigrateEquipmentDetailEstimateSchema();
        }

        /// <summary>
        /// Adds ten Projects columns one at a time, each checked with ColumnExistsGTb and each
        /// wrapped in its own try.
        /// </summary>
        private void MigrateGTbProjectColumns()
        {
            // The three CostOverride columns are bare REAL with no NOT NULL, so existing projects
            // read NULL for them. EquipmentTransportRate starts at 0.05 and LaborPriceLevel at 1
            // on every existing row.
            var columns = new[]
            {
                // Phase 5 — labor area:
                ("Projects", "LaborPriceLevel",                   "INTEGER NOT NULL DEFAULT 1"),
                // Phase 9 — equipment area:
                ("Projects", "EquipmentMgmtRate",                 "REAL NOT NULL DEFAULT 0"),
                ("Projects", "EquipmentMgmtCostOverride",         "REAL"),
                ("Projects", "EquipmentLicensingCost",            "REAL NOT NULL DEFAULT 0"),
                ("Projects", "EquipmentTrainingCost",             "REAL NOT NULL DEFAULT 0"),
                ("Projects", "EquipmentTestRunRate",              "REAL NOT NULL DEFAULT 0"),
                ("Projects", "EquipmentTestRunCostOverride",      "REAL"),
                ("Projects", "EquipmentTransportRate",            "REAL NOT NULL DEFAULT 0.05"),
                ("Projects", "EquipmentTransportCostOverride",    "REAL"),
                ("Projects", "EquipmentMiscCost",                 "REAL NOT NULL DEFAULT 0"),
            };

            // A true result from ColumnExistsGTb skips the ALTER entirely, so a rerun issues no
            // DDL for columns already present.
            foreach (var (table, column, typeDef) in columns)
            {
                try
                {
                    if (!ColumnExistsGTb(table, column))
                    {
                        var sql = $"ALTER TABLE {table} ADD COLUMN {column} {typeDef};";
                        Database.ExecuteSqlRaw(sql);
                    }
                }
                catch (Exception)
                {
                    // Cột đã tồn tại hoặc schema lỗi — bỏ qua, không chặn startup
                }
            }
        }

        /// <summary>
        /// Creates EquipmentItems and its ProjectId index only when the table is missing. This must
        /// run before MigrateEquipmentPriceBreakdownColumns, which ALTERs this table, and
        /// MigrateGTbSchema calls them in that order.
        /// </summary>
        private void EnsureEquipmentItemsTable()
        {
            try
            {
                // The early return also skips the CREATE INDEX, so this method does not add the
                // index to a table that already exists.
                if (TableExistsGTb("EquipmentItems"))
                    return;

                // The string holds two statements. Microsoft.Data.Sqlite runs each statement of a
                // multi-statement command in turn, so the table and its index are created in one
                // call.
                var sql = @"
                    CREATE TABLE IF NOT EXISTS EquipmentItems (
                        Id              TEXT NOT NULL PRIMARY KEY,
                        ProjectId       TEXT NOT NULL DEFAULT '',
                        OrderIndex      INTEGER NOT NULL DEFAULT 0,
                        Category        TEXT NOT NULL DEFAULT 'Purchase',
                        Code            TEXT NOT NULL DEFAULT '',
                        Name            TEXT NOT NULL DEFAULT '',
                        Unit            TEXT NOT NULL DEFAULT '',
                        Specification   TEXT NOT NULL DEFAULT '',
                        Manufacturer    TEXT NOT NULL DEFAULT '',
                        CountryOfOrigin TEXT NOT NULL DEFAULT '',
                        ModelCode       TEXT NOT NULL DEFAULT '',
                        Quantity        REAL NOT NULL DEFAULT 0,
                        UnitPrice       REAL NOT NULL DEFAULT 0,
                        LaborUnitPrice  REAL NOT NULL DEFAULT 0,
                        PriceSource     TEXT NOT NULL DEFAULT '',
                        Notes           TEXT NOT NULL DEFAULT ''
                    );
                    CREATE INDEX IF NOT EXISTS IX_EquipmentItem_Project
                        ON EquipmentItems (ProjectId);
                ";
                Database.ExecuteSqlRaw(sql);
            }
            catch (Exception)
            {
                // Bảng đã tồn tại hoặc lỗi DDL — bỏ qua
            }
        }

        /// <summary>
        /// The column test used by the equipment migrations. It behaves the same as ColumnExists:
        /// false for a missing column, a missing table or any error.
        /// </summary>
        private bool ColumnExistsGTb(string tableName, string columnName)
        {
            try
            {
                var connection = Database.GetDbConnection();
                using var command = connection.CreateCommand();
                if (command.Connection!.State != System.Data.ConnectionState.Open)
                    command.Connection.Open();
                command.CommandText = $"PRAGMA table_info({tableName});";
                using var reader = command.ExecuteReader();
                while (reader.Read())
                {
                    if (string.Equals(reader.GetString(1), columnName,
                        StringComparison.OrdinalIgnoreCase))
                        return true;
                }
                return false;
            }
            catch
            {
                return false;
            }
        }

        private bool TableExistsGTb(string tableName)
        {
            try
            {
                var connection = Database.GetDbConnection();
                using var command = connection.CreateCommand();
                if (command.Connection!.State != System.Data.ConnectionState.Open)
                    command.Connection.Open();
                command.CommandText =
                    $"SELECT name FROM sqlite_master WHERE type='table' AND name=@name;";
                var param = command.CreateParameter();
                param.ParameterName = "@name";
                param.Value = tableName;
                command.Parameters.Add(param);
                using var reader = command.ExecuteReader();
                return reader.Read();
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Bảng con chi phí chi tiết: Training + Licensing (BK-V2.2 — 15-05-2026).
        /// </summary>
        public DbSet<EquipmentCostDetailItemEntity> EquipmentCostDetailItems =>
            Set<EquipmentCostDetailItemEntity>();

        /// <summary>
        /// BK-V2.2 (15-05-2026) — bootstrap bảng <c>EquipmentCostDetailItems</c>
        /// (polymorphic Training/Licensing) + 2 cột flag
        /// <c>Projects.UseDetailedTraining</c> + <c>Projects.UseDetailedLicensing</c>.
        /// Idempotent — gọi an toàn ở mọi startup.
        /// </summary>
        public void MigrateEquipmentDetailEstimateSchema()
        {
            // 1) Bảng con Training + Licensing
            try
            {
                // The existence check and IF NOT EXISTS overlap: either one alone would stop a
                // second run from creating the table again.
                if (!TableExistsGTb("EquipmentCostDetailItems"))
                {
                    // Kind defaults to 'Training' and Quantity to 1, unlike the 0 default for
                    // Quantity in the EquipmentItems, CompensationItems and OtherCostSubItems
                    // tables. The ProjectId index is created in the same command.
                    const string createSql = @"
                        CREATE TABLE IF NOT EXISTS EquipmentCostDetailItems (
                            Id          TEXT NOT NULL PRIMARY KEY,
                            ProjectId   TEXT NOT NULL DEFAULT '',
                            Kind        TEXT NOT NULL DEFAULT 'Training',
                            OrderIndex  INTEGER NOT NULL DEFAULT 0,
                            Name        TEXT NOT NULL DEFAULT '',
                            Unit        TEXT NOT NULL DEFAULT '',
                            Quantity    REAL NOT NULL DEFAULT 1,
                            UnitPrice   REAL NOT NULL DEFAULT 0,
                            Notes       TEXT NOT NULL DEFAULT ''
                        );
                        CREATE INDEX IF NOT EXISTS IX_EqpCostDetail_Project
                            ON EquipmentCostDetailItems (ProjectId);
                    ";
                    Database.ExecuteSqlRaw(createSql);
                }
            }
            catch (Exception)
            {
                // Bảng đã tồn tại hoặc lỗi DDL — bỏ qua (idempotent)
            }

            // 2) Cột flag trên Projects
            var flagColumns = new[]
            {
                ("Projects", "UseDetailedLicensing", "INTEGER NOT NULL DEFAULT 0"),
                ("Projects", "UseDetailedTraining",  "INTEGER NOT NULL DEFAULT 0"),
            };

            // Adds the two flag columns to Projects. Both default to 0, so existing projects read
            // the flags as 0 until they are set.
            foreach (var (table, column, typeDef) in flagColumns)
            {
                try
                {
                    if (!ColumnExistsGTb(table, column))
                    {
                        var sql = $"ALTER TABLE {table} ADD COLUMN {column} {typeDef};";
                        Database.ExecuteSqlRaw(sql);
                    }
                }
                catch (Exception)
                {
                    // Cột đã tồn tại hoặc schema lỗi — bỏ qua, không chặn startup
                }
            }
        }

        /// <summary>
        /// BK-V2.2 (15-05-2026) — thêm 7 cột rate-based vào Projects
        /// theo Gap-Analysis_Equipment-Rate-Based_2026-05-15.md (A1, A2, A3).
        /// Idempotent — gọi an toàn ở mọi startup.
        /// </summary>
        public void MigrateEquipmentRateBasedColumns()
        {
            // Adds seven Projects columns. Existing projects get EquipmentCostMethod 'Detailed',
            // EquipmentRateAdjustFactor 1.0, and 0 or an empty string for the other five.
            var columns = new[]
            {
                // A1 + A2 — Project cost method + inputs cho RateBased
                ("Projects", "EquipmentCostMethod",         "TEXT NOT NULL DEFAULT 'Detailed'"),
                ("Projects", "EquipmentCapacity",           "REAL NOT NULL DEFAULT 0"),
                ("Projects", "EquipmentCapacityUnit",       "TEXT NOT NULL DEFAULT ''"),
                ("Projects", "EquipmentRateNorm",           "REAL NOT NULL DEFAULT 0"),
                ("Projects", "EquipmentRateAdjustFactor",   "REAL NOT NULL DEFAULT 1.0"),
                ("Projects", "EquipmentRateExtraCost",      "REAL NOT NULL DEFAULT 0"),
                ("Projects", "EquipmentRateSource",         "TEXT NOT NULL DEFAULT ''"),
            };

            foreach (var (table, column, typeDef) in columns)
            {
                try
                {
                    if (!ColumnExistsGTb(table, column))
                    {
                        var sql = $"ALTER TABLE {table} ADD COLUMN {column} {typeDef};";
                        Database.ExecuteSqlRaw(sql);
                    }
                }
                catch (Exception)
                {
                    // Cột đã tồn tại hoặc schema lỗi — bỏ qua, không chặn startup
                }
            }
        }

        /// <summary>
        /// Gap 5+6 (15-05-2026): thêm 8 cột price breakdown vào EquipmentItems
        /// (UsePriceBreakdown + 7 thành phần) theo Gap-Analysis_Equipment-Composite_2026-05-15.md.
        /// Idempotent — gọi an toàn ở mọi startup.
        /// </summary>
        public void MigrateEquipmentPriceBreakdownColumns()
        {
            var columns = new[]
            {
                ("EquipmentItems", "UsePriceBreakdown",      "INTEGER NOT NULL DEFAULT 0"),
                ("EquipmentItems", "BasePrice",              "REAL NOT NULL DEFAULT 0"),
                ("EquipmentItems", "ImportDutyRate",         "REAL NOT NULL DEFAULT 0"),
                ("EquipmentItems", "VatRate",                "REAL NOT NULL DEFAULT 0.08"),
                ("EquipmentItems", "InlandTransportPerUnit", "REAL NOT NULL DEFAULT 0"),
                ("EquipmentItems", "StoragePerUnit",         "REAL NOT NULL DEFAULT 0"),
                ("EquipmentItems", "PreservationPerUnit",    "REAL NOT NULL DEFAULT 0"),
                ("EquipmentItems", "OtherImportFeePerUnit",  "REAL NOT NULL DEFAULT 0"),
            };

            foreach (var (table, column, typeDef) in columns)
            {
                try
                {
                    if (!ColumnExistsGTb(table, column))
                    {
                        var sql = $"ALTER TABLE {table} ADD COLUMN {column} {typeDef};";
                        Database.ExecuteSqlRaw(sql);
                    }
                }
                catch (Exception)
                {
                    // Cột đã tồn tại hoặc schema lỗi — bỏ qua, không chặn startup
                }
            }
        }
        /// <summary>
        /// Path of the SQLite file. It is fixed at construction and read by OnConfiguring to build
        /// the connection string.
        /// </summary>
        public string DatabasePath { get; }

        /// <summary>
        /// The core estimate sets. OnModelCreating gives each of these seven entities an explicit
        /// table name and key.
        /// </summary>
        public DbSet<EstimateProjectEntity> Projects => Set<EstimateProjectEntity>();
        public DbSet<EstimateVersionEntity> Versions => Set<EstimateVersionEntity>();
        public DbSet<EstimateItemEntity> Items => Set<EstimateItemEntity>();
        public DbSet<ResourceSnapshotEntity> ResourceSnapshots => Set<ResourceSnapshotEntity>();
        public DbSet<ConsultingFeeEntity> ConsultingFees => Set<ConsultingFeeEntity>();
        public DbSet<YearlyEscalationEntity> YearlyEscalations => Set<YearlyEscalationEntity>();
        public DbSet<AuditLogEntry> AuditLogs => Set<AuditLogEntry>();

        /// <summary>
        /// Only stores the path. No connection is opened until EF or one of the helper methods
        /// needs one.
        /// </summary>
        public EstimateDbContext(string databasePath)
        {
            DatabasePath = databasePath;
        }

        /// <summary>
        /// EF calls this when the context first needs its options. This is where the file path
        /// becomes the SQLite data source.
        /// </summary>
        protected override void OnConfiguring(DbContextOptionsBuilder ob)
        {
            // The path is embedded as the Data Source. SQLite's default open mode creates the file
            // when it is missing, which is why OpenProjectFile checks for the file first.
            ob.UseSqlite($"Data Source={DatabasePath}");
            // Ignore the ambient transaction warning.
            ob.ConfigureWarnings(w => w.Ignore(
                Microsoft.EntityFrameworkCore.Diagnostics.RelationalEventId.AmbientTransactionWarning));
        }

        /// <summary>
        /// Maps the core entities to fixed table names, then passes the same builder to the five
        /// Configure methods. A mapping written in a Configure method is part of the model only if
        /// that method is called from here.
        /// </summary>
        protected override void OnModelCreating(ModelBuilder mb)
        {
            mb.Entity<EstimateProjectEntity>(e =>
            {
                e.ToTable("Projects");
                e.HasKey(p => p.Id);
            });
            mb.Entity<EstimateVersionEntity>(e =>
            {
                e.ToTable("Versions");
                e.HasKey(v => v.Id);
                e.HasIndex(v => v.ProjectId);
            });
            mb.Entity<EstimateItemEntity>(e =>
            {
                e.ToTable("Items");
                e.HasKey(i => i.Id);
                // The names IX_Item_Version and IX_Item_Task are set explicitly instead of using
                // EF's default IX_<table>_<column> names.
                e.HasIndex(i => i.VersionId).HasDatabaseName("IX_Item_Version");
                e.HasIndex(i => i.LinkedTaskId).HasDatabaseName("IX_Item_Task");
                // Fix CS-008: map property Linked<Ifc>Ids → cột SQLite LinkedIfcIds (legacy column name).
                e.Property(i => i.LinkedIfcIdsJson).HasColumnName("LinkedIfcIds");
            });
            mb.Entity<ResourceSnapshotEntity>(e =>
            {
                e.ToTable("ResourceSnapshots");
                e.HasKey(r => r.Id);
                e.HasIndex(r => r.ItemId);
            });
            mb.Entity<ConsultingFeeEntity>(e =>
            {
                e.ToTable("ConsultingFees");
                e.HasKey(c => c.Id);
                e.HasIndex(c => c.ProjectId);
            });
            mb.Entity<YearlyEscalationEntity>(e =>
            {
                e.ToTable("YearlyEscalations");
                e.HasKey(y => y.Id);
                e.HasIndex(y => y.ProjectId);
            });
            mb.Entity<AuditLogEntry>(e =>
            {
                e.ToTable("AuditLogs");
                e.HasKey(a => a.Id);
                // The Timestamp index lets the audit log be ordered or filtered by time without
                // scanning the whole table.
                e.HasIndex(a => a.Timestamp);
            });

            // BIM 3D multi-schedule builder (v2.8.0)
            ConfigureBim3dModel(mb);

            // BIM 4D TimeLiner (v2.8.2).
            ConfigureBim4dModel(mb);

            // CLASH-011 (23-05-2026): agg ClashTestDefinitionEntity + ClashResultGroupEntity + ClashItemEntity.
            ConfigureClashModel(mb);

            // BIM 3D Sets (v2.16.2) — tree Sets/Views/Animations.
            ConfigureSetsModel(mb);

            // BIM 4D Animation (v2.19.0) — profile + scene + insert + task effect tables.
            ConfigureAnimModel(mb);

            base.OnModelCreating(mb);
        }

        // ── File-based project lifecycle helpers ──────────────────────────────

        /// <summary>Thrown by <see cref="CreateNewProjectFile"/> when target already exists and overwrite=false.</summary>
        public class ProjectFileAlreadyExistsException : Exception
        {
            /// <summary>
            /// Carries the path that already exists. The message passed to the base constructor is
            /// built from the same path.
            /// </summary>
            public string FilePath { get; }
            public ProjectFileAlreadyExistsException(string filePath)
                : base($"File project đã tồn tại: {filePath}")
            {
                FilePath = filePath;
            }
        }

        /// <summary>Create a fresh project file (fails if exists unless overwrite=true).</summary>
        public static EstimateDbContext CreateNewProjectFile(string filePath, bool overwrite = false)
        {
            // Creates the parent folder when the path names one. A bare file name gives an empty
            // directory string, and no folder is created.
            var dir = Path.GetDirectoryName(filePath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            // With overwrite false, an existing file raises ProjectFileAlreadyExistsException.
            // With overwrite true, the file is deleted first, so the new context starts from a
            // missing file and EnsureCreated builds every mapped table.
            if (File.Exists(filePath))
            {
                if (!overwrite)
                    throw new ProjectFileAlreadyExistsException(filePath);
                File.Delete(filePath);
            }

            var ctx = new EstimateDbContext(filePath);
            // EnsureCreated runs before MigrateSchema, so the base tables exist before any ALTER.
            // On this fresh file, the migration's IF NOT EXISTS clauses and column checks skip
            // whatever the model has already created.
            ctx.Database.EnsureCreated();
            ctx.MigrateSchema();
            // The caller owns the returned context and is responsible for disposing it.
            return ctx;
        }

        /// <summary>Open an existing project file with EnsureCreated + schema migration.</summary>
        public static EstimateDbContext OpenProjectFile(string filePath)
        {
            // Rejecting a missing path stops this method from creating an empty file through
            // SQLite's open-or-create behavior.
            if (!File.Exists(filePath))
                throw new FileNotFoundException("Không tìm thấy file project: " + filePath);

            // EnsureCreated does nothing on a file that already has tables, so MigrateSchema is
            // what brings an older file's tables and columns up to date.
            var ctx = new EstimateDbContext(filePath);
            ctx.Database.EnsureCreated();
            ctx.MigrateSchema();
            return ctx;
        }

        /// <summary>
        /// Migration: add new columns via DDL if they don't exist yet.
        /// Idempotent — safe to call repeatedly.
        /// </summary>
        public void MigrateSchema()
        {
            // 1. Add missing columns to existing tables
            var columns = new[]
            {
                ("ResourceSnapshots", "ResourceId",        "TEXT NOT NULL DEFAULT ''"),
                ("ResourceSnapshots", "OriginalConsumption","REAL NOT NULL DEFAULT 0"),
                ("ResourceSnapshots", "IsAdded",           "INTEGER NOT NULL DEFAULT 0"),
                ("ResourceSnapshots", "MixDesignCode",     "TEXT NOT NULL DEFAULT ''"),
                ("ResourceSnapshots", "IsPercentOfGroup",  "INTEGER NOT NULL DEFAULT 0"),
                ("ResourceSnapshots", "GroupPercent",      "REAL NOT NULL DEFAULT 0"),
                ("ResourceSnapshots", "AliasId",           "TEXT NOT NULL DEFAULT ''"),
                ("ResourceSnapshots", "PriceSourceLocation",       "TEXT NOT NULL DEFAULT ''"),
                ("ResourceSnapshots", "PriceTooltip",              "TEXT NOT NULL DEFAULT ''"),

                // Price binding feature — Project fields
                ("Projects", "WardCode",                "TEXT"),
                ("Projects", "AutoApplyLocalPrice",     "INTEGER NOT NULL DEFAULT 1"),
                ("Projects", "ResourceBindingsJson",    "TEXT"),
                ("Projects", "AnnouncedPricesJson",     "TEXT"),
                ("Projects", "AliasSupplierChoicesJson","TEXT"),

                // FEAT-004 rate factors — Item-level manual override
                ("Items", "MaterialFactor",             "REAL"),
                ("Items", "LaborFactor",                "REAL"),
                ("Items", "MachineFactor",              "REAL"),
                ("Items", "FactorNote",                 "TEXT"),
                ("Items", "FactorReview",               "INTEGER NOT NULL DEFAULT 0"),
            };

            // Handles the columns on the base tables: nine on ResourceSnapshots, five on Projects
            // and five on Items. Each ALTER is guarded by ColumnExists and by its own try.
            foreach (var (table, column, typeDef) in columns)
            {
                try
                {
                    // Entries with a bare type, such as WardCode or MaterialFactor, create
                    // nullable columns, so existing rows read NULL. NOT NULL entries fill existing
                    // rows with their default; for example, AutoApplyLocalPrice becomes 1.
                    if (!ColumnExists(table, column))
                    {
                        var sql = $"ALTER TABLE {table} ADD COLUMN {column} {typeDef};";
                        Database.ExecuteSqlRaw(sql);
                    }
                }
                catch (Exception)
                {
                    // Column probably exists already or schema mismatch — ignore.
                }
            }

            // v2.0.3 GTb — LaborPriceLevel + 8 cột bảng chi phí máy (Gap #7 v2.1).
            MigrateGTbSchema();

            // v2.0.3 QT0109 — Add ConsultingRegulationCode/ProjectMgmtRegulationCode columns.
            MigrateRegulationSchema();

            // v2.0.4 QT0109 — Add OtherCostRegulationCode to projects/variants.
            MigrateOtherCostRegSchema();

            // v2.0.3 QT0188 — Add MachineShiftRegulationCode to projects/variants.
            MigrateMachineShiftRegSchema();

            // CST-V2-002 (06-05-2026) — sub-estimate chi phí tư vấn thiết kế 2023.
            MigrateConsultingSubEstimateSchema();

            // Chi phí khác (v2.2.3) — bảng OtherCostItems
            MigrateOtherCostSchema();

            // Chi phí bồi thường (v2.2.4) — bảng CompensationItems
            MigrateCompensationSchema();

            // BLD-V2-001 (04-05-2026) — hệ số rủi ro thầu (BidCoefficient).
            MigrateBidSchema();

            // BOQ-001 (08-05-2026) — bảng BoqInstances/BoqLineItems/BoqBidPackages/
            // BoqBidders/BoqBidSubmissions cho BoQ repository (Phase 1 backend).
            MigrateBoqSchema();

            // CLASH-011 (23-05-2026) — bảng clash_TestDefinitions/clash_ResultGroups/clash_Items
            // cho clash detection v1 (aggregate 3-tầng).
            MigrateClashSchema();

            // SETS-015 (26-05-2026) — bảng b3d_SetItems cho BIM 3D Sets (tree Sets/Views/Animation).
            MigrateSetsSchema();

            // BIM 3D schedules (v2.8.0) and BIM 4D TimeLiner (v2.8.2) tables.
            MigrateBim3dSchema();
            // This call and the other migration calls in this list each catch their own failures,
            // so one feature area failing does not stop the calls after it.
            MigrateBim4dSchema();

            // BIM 4D Animation (19.0.0) — 4 bảng: AppearanceProfiles + AnimScenes + AnimInserts + TaskEffects.
            MigrateAnimSchema();

            // GTb schema migration — 8 cột construction (02-06-2026).
            MigrateConstructionSchema();

            // TM-FIX-01 (07-06-2026): 7 cột còn thiếu trên DB legacy.
            MigrateCostAnchorSchema();
        }

        /// <summary>
        /// Check if a column exists in a SQLite table using PRAGMA.
        /// </summary>
        private bool ColumnExists(string tableName, string columnName)
        {
            try
            {
                var connection = Database.GetDbConnection();
                using var command = connection.CreateCommand();
                if (command.Connection!.State != System.Data.ConnectionState.Open)
                    command.Connection.Open();
                command.CommandText = $"PRAGMA table_info({tableName});";
                using var reader = command.ExecuteReader();
                while (reader.Read())
                {
                    string name = reader.GetString(1);
                    if (string.Equals(name, columnName, StringComparison.OrdinalIgnoreCase))
                        return true;
                }
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// TM-FIX-01 (07-06-2026) — thêm 7 cột còn thiếu (quy định dự phòng, quản lý dự án,
        /// chi phí chung, công trình tuyến, VAT tư vấn) trên DB legacy. Idempotent DDL.
        /// </summary>
        public void MigrateCostAnchorSchema()
        {
            // Adds seven columns, six on Projects and one on ConsultingFees. Existing rows get VAT
            // rates of 0.1, a GeneralCostRegionalFactor of 1, and 0 or an empty string for the
            // rest.
            var columns = new[]
            {
                ("Projects", "ContingencyRegulationCode",        "TEXT NOT NULL DEFAULT ''"),
                ("Projects", "ProjectMgmtHiredConsultant",       "INTEGER NOT NULL DEFAULT 0"),
                ("Projects", "ProjectMgmtVatRate",               "REAL NOT NULL DEFAULT 0.1"),
                ("Projects", "GeneralCostLookupBasisOverride",   "REAL NOT NULL DEFAULT 0"),
                ("Projects", "GeneralCostRegionalFactor",        "REAL NOT NULL DEFAULT 1"),
                ("Projects", "IsLinearConstruction",             "INTEGER NOT NULL DEFAULT 0"),
                ("ConsultingFees", "VatRate",                    "REAL NOT NULL DEFAULT 0.1"),
            };

            foreach (var (table, column, typeDef) in columns)
            {
                try
                {
                    if (!ColumnExists(table, column))
                    {
                        var sql = $"ALTER TABLE {table} ADD COLUMN {column} {typeDef};";
                        Database.ExecuteSqlRaw(sql);
                    }
                }
                catch (Exception) { /* best-effort; legacy DB compat */ }
            }
        }

        /// <summary>Quy định số + cột điều chỉnh Tư vấn + Quản lý dự án (v2.0.3).</summary>
        public void MigrateRegulationSchema()
        {
            // Adds six Projects columns, checked with ColumnExistsRegulation. Existing projects
            // get EquipmentDefaultVatRate 0.1, ProjectMgmtAutoHeavyEquipmentFactor 1, and 0 or an
            // empty string for the others.
            var columns = new[]
            {
                ("Projects", "ConsultingRegulationCode",   "TEXT NOT NULL DEFAULT ''"),
                ("Projects", "ProjectMgmtRegulationCode",  "TEXT NOT NULL DEFAULT ''"),
                ("Projects", "EquipmentDefaultVatRate",    "REAL NOT NULL DEFAULT 0.1"),
                ("Projects", "ProjectMgmtAutoHeavyEquipmentFactor", "INTEGER NOT NULL DEFAULT 1"),
                ("Projects", "ProjectMgmtApplyBim",        "INTEGER NOT NULL DEFAULT 0"),
                ("Projects", "ProjectMgmtBimUpliftRate",   "REAL NOT NULL DEFAULT 0"),
            };

            foreach (var (table, column, typeDef) in columns)
            {
                try
                {
                    if (!ColumnExistsRegulation(table, column))
                    {
                        var sql = $"ALTER TABLE {table} ADD COLUMN {column} {typeDef};";
                        Database.ExecuteSqlRaw(sql);
                    }
                }
                catch (Exception)
                {
                    // Cột có thể đã tồn tại hoặc schema lỗi — bỏ qua.
                }
            }
        }

        /// <summary>Kiểm tra cột cho Regulation migration.</summary>
        private bool ColumnExistsRegulation(string tableName, string columnName)
        {
            try
            {
                var connection = Database.GetDbConnection();
                using var command = connection.CreateCommand();
                if (command.Connection!.State != System.Data.ConnectionState.Open)
                    command.Connection.Open();
                command.CommandText = $"PRAGMA table_info({tableName});";
                using var reader = command.ExecuteReader();
                while (reader.Read())
                {
                    string name = reader.GetString(1);
                    if (string.Equals(name, columnName, StringComparison.OrdinalIgnoreCase))
                        return true;
                }
                return false;
            }
            catch
            {
                return false;
            }
        }

        // ── Chi phí khác (v2.2.3) ──
        public DbSet<OtherCostItemEntity> OtherCostItems => Set<OtherCostItemEntity>();

        /// <summary>
        /// Sub-items refer to their parent through OtherCostItemId. OnModelCreating configures
        /// neither of these two entities.
        /// </summary>
        public DbSet<OtherCostSubItemEntity> OtherCostSubItems => Set<OtherCostSubItemEntity>();

        /// <summary>
        /// Creates both other-cost tables and their indexes, and adds two newer columns to older
        /// OtherCostItems tables. One outer try covers everything, so a failed statement skips the
        /// statements after it.
        /// </summary>
        public void MigrateOtherCostSchema()
        {
            try
            {
                // Method defaults to 2 and BasisType to 'G_XD'. ManualOverride is the only
                // nullable column, and VatRate starts at 0.1.
                Database.ExecuteSqlRaw(@"
                    CREATE TABLE IF NOT EXISTS OtherCostItems (
                        Id              INTEGER PRIMARY KEY AUTOINCREMENT,
                        ProjectId       TEXT    NOT NULL DEFAULT '',
                        Code            TEXT    NOT NULL DEFAULT '',
                        Name            TEXT    NOT NULL DEFAULT '',
                        Category        TEXT    NOT NULL DEFAULT 'Khác',
                        Method          INTEGER NOT NULL DEFAULT 2,
                        BasisType       TEXT    NOT NULL DEFAULT 'G_XD',
                        BasisValue      REAL    NOT NULL DEFAULT 0,
                        Rate            REAL    NOT NULL DEFAULT 0,
                        DirectAmount    REAL    NOT NULL DEFAULT 0,
                        VatRate         REAL    NOT NULL DEFAULT 0.1,
                        IsActive        INTEGER NOT NULL DEFAULT 1,
                        ManualOverride  REAL    NULL,
                        IsRateLocked    INTEGER NOT NULL DEFAULT 0,
                        InsuranceConfigJson TEXT NOT NULL DEFAULT '',
                        Notes           TEXT    NOT NULL DEFAULT '',
                        SortOrder       INTEGER NOT NULL DEFAULT 0
                    );");

                // Add columns if they don't exist (idempotent)
                try { Database.ExecuteSqlRaw("ALTER TABLE OtherCostItems ADD COLUMN IsRateLocked INTEGER NOT NULL DEFAULT 0;"); } catch { /* column exists */ }
                // As with the compensation table, these ALTERs succeed only on tables older than
                // the CREATE above. Otherwise the duplicate-column error is ignored by the inner
                // catch.
                try { Database.ExecuteSqlRaw("ALTER TABLE OtherCostItems ADD COLUMN InsuranceConfigJson TEXT NOT NULL DEFAULT '';"); } catch { /* column exists */ }

                Database.ExecuteSqlRaw(@"
                    CREATE INDEX IF NOT EXISTS IX_OtherCostItems_ProjectId
                        ON OtherCostItems (ProjectId);");

                // Bug 017 (06-05-2026) — bảng con sub-items dạng bid-vector (giống EquipmentSubItem)
                // để khai công việc chi tiết cho Chi phí khác.
                Database.ExecuteSqlRaw(@"
                    CREATE TABLE IF NOT EXISTS OtherCostSubItems (
                        Id               INTEGER PRIMARY KEY AUTOINCREMENT,
                        OtherCostItemId  INTEGER NOT NULL DEFAULT 0,
                        WorkName         TEXT    NOT NULL DEFAULT '',
                        Unit             TEXT    NOT NULL DEFAULT '',
                        Quantity         REAL    NOT NULL DEFAULT 0,
                        UnitPrice        REAL    NOT NULL DEFAULT 0,
                        Notes            TEXT    NOT NULL DEFAULT '',
                        SortOrder        INTEGER NOT NULL DEFAULT 0
                    );");

                // The OtherCostItemId index serves fetching one parent's sub-items. The sub-item
                // table itself declares no foreign key to OtherCostItems.
                Database.ExecuteSqlRaw(@"
                    CREATE INDEX IF NOT EXISTS IX_OtherCostSubItems_Parent
                        ON OtherCostSubItems (OtherCostItemId);");
            }
            catch (Exception)
            {
                // Table may already exist — safe to ignore
            }
        }

        /// <summary>
        /// Bug 018 (06-05-2026) — đảm bảo cột <c>OtherCostRegulationCode</c> tồn tại trên
        /// bảng <c>Projects</c> (idempotent). Caller gọi <see cref="MigrateOtherCostRegSchema"/> sau
        /// <see cref="Database.EnsureCreated"/>.
        /// </summary>
        public void MigrateOtherCostRegSchema()
        {
            // A single-column migration: ColumnExistsOtherCostReg guards the ALTER, and the catch
            // absorbs any failure, including one from the check itself.
            try
            {
                if (!ColumnExistsOtherCostReg("Projects", "OtherCostRegulationCode"))
                {
                    var sql = "ALTER TABLE Projects ADD COLUMN OtherCostRegulationCode TEXT NOT NULL DEFAULT '';";
                    Database.ExecuteSqlRaw(sql);
                }
            }
            catch (Exception)
            {
                // Best-effort; nếu schema lỗi triplet vẫn chấp nhận (compat với DB cũ).
            }
        }

        private bool ColumnExistsOtherCostReg(string tableName, string columnName)
        {
            try
            {
                var connection = Database.GetDbConnection();
                // This helper opens the connection before creating the command, while the others
                // open it through command.Connection. Both refer to the same connection that EF
                // holds.
                if (connection.State != System.Data.ConnectionState.Open)
                    connection.Open();
                using var command = connection.CreateCommand();
                command.CommandText = $"PRAGMA table_info({tableName});";
                using var reader = command.ExecuteReader();
                while (reader.Read())
                {
                    if (string.Equals(reader.GetString(1), columnName,
                        StringComparison.OrdinalIgnoreCase))
                        return true;
                }
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Bug 019 (06-05-2026) — đảm bảo cột <c>MachineShiftRegulationCode</c> tồn tại trên
        /// bảng <c>Projects</c> (idempotent). Caller gọi <see cref="MigrateMachineShiftRegSchema"/> sau
        /// <see cref="Database.EnsureCreated"/>.
        /// </summary>
        public void MigrateMachineShiftRegSchema()
        {
            // A single-column migration for MachineShiftRegulationCode. Existing projects read an
            // empty string.
            try
            {
                if (!ColumnExistsMachineShiftReg("Projects", "MachineShiftRegulationCode"))
                {
                    var sql = "ALTER TABLE Projects ADD COLUMN MachineShiftRegulationCode TEXT NOT NULL DEFAULT '';";
                    Database.ExecuteSqlRaw(sql);
                }
            }
            catch (Exception)
            {
                // Best-effort; nếu schema lỗi triplet vẫn chấp nhận (compat với DB cũ).
            }
        }

        private bool ColumnExistsMachineShiftReg(string tableName, string columnName)
        {
            try
            {
                var connection = Database.GetDbConnection();
                using var command = connection.CreateCommand();
                if (command.Connection!.State != System.Data.ConnectionState.Open)
                    command.Connection.Open();
                command.CommandText = $"PRAGMA table_info({tableName});";
                using var reader = command.ExecuteReader();
                while (reader.Read())
                {
                    if (string.Equals(reader.GetString(1), columnName,
                        StringComparison.OrdinalIgnoreCase))
                        return true;
                }
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// BLD-V2-001 (04-05-2026) — đảm bảo cột <c>BidCoefficient</c> tồn tại trên bảng
        /// <c>Projects</c> (idempotent). Caller gọi <see cref="MigrateBidSchema"/> sau <see cref="Database.EnsureCreated"/>.
        /// </summary>
        public void MigrateBidSchema()
        {
            // BidCoefficient defaults to 1 for existing projects. PdfExportSettingsJson is
            // nullable, so existing projects read NULL.
            var columns = new[]
            {
                ("Projects", "BidCoefficient", "REAL NOT NULL DEFAULT 1"),
                ("Projects", "PdfExportSettingsJson", "TEXT"),
            };

            foreach (var (table, column, typeDef) in columns)
            {
                try
                {
                    if (!ColumnExistsBid(table, column))
                    {
                        var sql = $"ALTER TABLE {table} ADD COLUMN {column} {typeDef};";
                        Database.ExecuteSqlRaw(sql);
                    }
                }
                catch (Exception)
                {
                    // Best-effort; if schema is wrong the triple-state behavior falls back to default.
                }
            }
        }

        private bool ColumnExistsBid(string tableName, string columnName)
        {
            try
            {
                var connection = Database.GetDbConnection();
                using var command = connection.CreateCommand();
                if (command.Connection!.State != System.Data.ConnectionState.Open)
                    command.Connection.Open();
                command.CommandText = $"PRAGMA table_info({tableName});";
                using var reader = command.ExecuteReader();
                while (reader.Read())
                {
                    if (string.Equals(reader.GetString(1), columnName, StringComparison.OrdinalIgnoreCase))
                        return true;
                }
                return false;
            }
            catch
            {
                return false;
            }
        }

        // ── BIM 4D Animation (v2.19.0) ──
        /// <summary>BIM 4D AppearanceProfile (registry). Persistent — global.</summary>
        public DbSet<Bim4dAppearanceProfileEntity> Bim4dAppearanceProfiles => Set<Bim4dAppearanceProfileEntity>();

        /// <summary>BIM 4D AnimScene (registry). Persistent — per TimeLiner.</summary>
        public DbSet<Bim4dAnimSceneEntity> Bim4dAnimScenes => Set<Bim4dAnimSceneEntity>();

        /// <summary>BIM 4D AnimInsert (cache). Inline per IFC task — fast bulk save.</summary>
        public DbSet<Bim4dAnimInsertEntity> Bim4dAnimInserts => Set<Bim4dAnimInsertEntity>();

        /// <summary>BIM 4D Task Effect slot (cache).</summary>
        public DbSet<Bim4dTaskEffectEntity> Bim4dTaskEffects => Set<Bim4dTaskEffectEntity>();

        /// <summary>
        /// Animation Studio persistence. Bảng:
        ///   - `b4d_AppearanceProfiles` (Persistent — registry)
        ///   - `b4d_AnimScenes`         (Persistent — registry)
        ///   - `b4d_AnimInserts`        (Cache      — inline per IFC task, per TimeLiner)
        ///   - `b4d_TaskEffects`        (Cache      — inline task effects)
        /// </summary>
        public void ConfigureAnimModel(ModelBuilder modelBuilder)
        {
            // Profiles are configured with a key only. Scenes, inserts and task effects carry a
            // TimeLinerId and are indexed by it.
            modelBuilder.Entity<Bim4dAppearanceProfileEntity>(e =>
            {
                e.ToTable("b4d_AppearanceProfiles");
                e.HasKey(x => x.Id);
            });

            modelBuilder.Entity<Bim4dAnimSceneEntity>(e =>
            {
                e.ToTable("b4d_AnimScenes");
                e.HasKey(x => x.Id);
                e.HasIndex(x => x.TimeLinerId);
            });

            modelBuilder.Entity<Bim4dAnimInsertEntity>(e =>
            {
                e.ToTable("b4d_AnimInserts");
                e.HasKey(x => x.Id);
                // The composite index (TimeLinerId, TaskId) serves lookups by timeline alone or by
                // timeline and task together. MigrateAnimSchema creates it under EF's default
                // name, so both paths produce the same index.
                e.HasIndex(x => new { x.TimeLinerId, x.TaskId });
                e.HasIndex(x => x.SceneId);
            });

            modelBuilder.Entity<Bim4dTaskEffectEntity>(e =>
            {
                e.ToTable("b4d_TaskEffects");
                e.HasKey(x => x.Id);
                e.HasIndex(x => x.TimeLinerId);
            });
        }

        /// <summary>
        /// Animation Studio schema safety-net: CREATE TABLE IF NOT EXISTS cho 4 bảng
        /// b4d_* + index, an toàn cho database cũ (idempotent).
        /// </summary>
        public void MigrateAnimSchema()
        {
            // Creates the four b4d_ animation tables and their indexes if missing. The index names
            // follow EF's IX_<table>_<columns> pattern, so indexes that EnsureCreated has already
            // built are skipped, not duplicated.
            try
            {
                // A profile keeps its settings as a Json text column next to Name and Sim4DType,
                // and all its columns default to 0 or an empty string.
                Database.ExecuteSqlRaw(@"
                    CREATE TABLE IF NOT EXISTS b4d_AppearanceProfiles (
                        Id         TEXT    NOT NULL PRIMARY KEY,
                        Name       TEXT    NOT NULL DEFAULT '',
                        Sim4DType  INTEGER NOT NULL DEFAULT 0,
                        Json       TEXT    NOT NULL DEFAULT '',
                        UpdatedAt  TEXT    NOT NULL DEFAULT ''
                    );");

                Database.ExecuteSqlRaw(@"
                    CREATE TABLE IF NOT EXISTS b4d_AnimScenes (
                        Id           TEXT NOT NULL PRIMARY KEY,
                        TimeLinerId  TEXT NOT NULL DEFAULT '',
                        Name         TEXT NOT NULL DEFAULT '',
                        Json         TEXT NOT NULL DEFAULT '',
                        CreatedAt    TEXT NOT NULL DEFAULT '',
                        UpdatedAt    TEXT NOT NULL DEFAULT ''
                    );");
                Database.ExecuteSqlRaw(@"
                    CREATE INDEX IF NOT EXISTS IX_b4d_AnimScenes_TimeLinerId
                        ON b4d_AnimScenes (TimeLinerId);");

                // Speed and HideTaskElements default to 1, and the other numeric columns to 0.
                // Every column is NOT NULL, so older rows are never read as NULL here.
                Database.ExecuteSqlRaw(@"
                    CREATE TABLE IF NOT EXISTS b4d_AnimInserts (
                        Id                TEXT    NOT NULL PRIMARY KEY,
                        TimeLinerId       TEXT    NOT NULL DEFAULT '',
                        TaskId            TEXT    NOT NULL DEFAULT '',
                        SceneId           TEXT    NOT NULL DEFAULT '',
                        OrderIndex        INTEGER NOT NULL DEFAULT 0,
                        Mode              INTEGER NOT NULL DEFAULT 0,
                        InsertAt          INTEGER NOT NULL DEFAULT 0,
                        InsertPercent     REAL    NOT NULL DEFAULT 0,
                        AnchorType        INTEGER NOT NULL DEFAULT 0,
                        AnchorLevel       TEXT    NOT NULL DEFAULT '',
                        OffsetX           REAL    NOT NULL DEFAULT 0,
                        OffsetY           REAL    NOT NULL DEFAULT 0,
                        OffsetZ           REAL    NOT NULL DEFAULT 0,
                        Speed             REAL    NOT NULL DEFAULT 1,
                        RepeatCount       INTEGER NOT NULL DEFAULT 0,
                        RepeatSource      TEXT    NOT NULL DEFAULT '',
                        CameraMode        INTEGER NOT NULL DEFAULT 0,
                        ContextMode       INTEGER NOT NULL DEFAULT 0,
                        HideTaskElements  INTEGER NOT NULL DEFAULT 1,
                        SettingsJson      TEXT    NOT NULL DEFAULT '',
                        UpdatedAt         TEXT    NOT NULL DEFAULT ''
                    );");
                Database.ExecuteSqlRaw(@"
                    CREATE INDEX IF NOT EXISTS IX_b4d_AnimInserts_TimeLinerId_TaskId
                        ON b4d_AnimInserts (TimeLinerId, TaskId);");
                // The separate SceneId index serves finding every insert that uses a given scene,
                // which the (TimeLinerId, TaskId) index cannot do.
                Database.ExecuteSqlRaw(@"
                    CREATE INDEX IF NOT EXISTS IX_b4d_AnimInserts_SceneId
                        ON b4d_AnimInserts (SceneId);");

                Database.ExecuteSqlRaw(@"
                    CREATE TABLE IF NOT EXISTS b4d_TaskEffects (
                        Id           TEXT NOT NULL PRIMARY KEY,
                        TimeLinerId  TEXT NOT NULL DEFAULT '',
                        TaskId       TEXT NOT NULL DEFAULT '',
                        Kind         TEXT NOT NULL DEFAULT '',
                        Json         TEXT NOT NULL DEFAULT '',
                        UpdatedAt    TEXT NOT NULL DEFAULT ''
                    );");
                Database.ExecuteSqlRaw(@"
                    CREATE INDEX IF NOT EXISTS IX_b4d_TaskEffects_TimeLinerId
                        ON b4d_TaskEffects (TimeLinerId);");
            }
            catch (Exception)
            {
                // Table may already exist — safe to ignore (IF NOT EXISTS dedupes).
            }
        }

        // ── BIM 3D multi-schedule builder (v2.8.0) ────────────────────────────
        public DbSet<Bim3dScheduleEntity> Bim3dSchedules => Set<Bim3dScheduleEntity>();
        /// <summary>
        /// Each of these child sets links to a schedule through ScheduleId and is removed with it
        /// under the cascade configured in ConfigureBim3dModel.
        /// </summary>
        public DbSet<Bim3dScheduleColumnEntity> Bim3dScheduleColumns => Set<Bim3dScheduleColumnEntity>();
        public DbSet<Bim3dFormulaFieldEntity> Bim3dFormulaFields => Set<Bim3dFormulaFieldEntity>();
        public DbSet<Bim3dCombineFieldEntity> Bim3dCombineFields => Set<Bim3dCombineFieldEntity>();
        public DbSet<Bim3dCustomParameterEntity> Bim3dCustomParameters => Set<Bim3dCustomParameterEntity>();
        public DbSet<Bim3dCustomParamValueEntity> Bim3dCustomParamValues => Set<Bim3dCustomParamValueEntity>();
        public DbSet<Bim3dNormMappingEntity> Bim3dNormMappings => Set<Bim3dNormMappingEntity>();

        /// <summary>
        /// Add fluent EF config cho BIM 3D tables. Cascade-delete từ parent về children.
        /// Giá trị custom parameter unique theo (ScheduleId, EntityLabel, ParameterName).
        /// </summary>
        public void ConfigureBim3dModel(ModelBuilder modelBuilder)
        {
            // No ToTable call is made here; the [Table] attributes on the entities name the
            // tables. MigrateBim3dSchema creates them on older files.
            modelBuilder.Entity<Bim3dScheduleEntity>(e =>
            {
                // Six one-to-many relations share the ScheduleId foreign key, and all of them
                // cascade. Deleting a schedule through the context removes its columns, formula
                // fields, combine fields, parameters, values and norm mappings.
                e.HasKey(x => x.Id);
                e.HasIndex(x => x.Name);
                e.HasMany(x => x.Columns).WithOne(x => x.Schedule).HasForeignKey(x => x.ScheduleId).OnDelete(DeleteBehavior.Cascade);
                e.HasMany(x => x.FormulaFields).WithOne(x => x.Schedule).HasForeignKey(x => x.ScheduleId).OnDelete(DeleteBehavior.Cascade);
                e.HasMany(x => x.CombineFields).WithOne(x => x.Schedule).HasForeignKey(x => x.ScheduleId).OnDelete(DeleteBehavior.Cascade);
                e.HasMany(x => x.CustomParameters).WithOne(x => x.Schedule).HasForeignKey(x => x.ScheduleId).OnDelete(DeleteBehavior.Cascade);
                e.HasMany(x => x.CustomParamValues).WithOne(x => x.Schedule).HasForeignKey(x => x.ScheduleId).OnDelete(DeleteBehavior.Cascade);
                e.HasMany(x => x.NormMappings).WithOne(x => x.Schedule).HasForeignKey(x => x.ScheduleId).OnDelete(DeleteBehavior.Cascade);
            });

            modelBuilder.Entity<Bim3dScheduleColumnEntity>(e =>
            {
                e.HasKey(x => x.Id);
                // The (ScheduleId, OrderIndex) index lets a schedule's columns be read in
                // OrderIndex order.
                e.HasIndex(x => new { x.ScheduleId, x.OrderIndex });
            });

            modelBuilder.Entity<Bim3dFormulaFieldEntity>(e =>
            {
                e.HasKey(x => x.Id);
                e.HasIndex(x => x.ScheduleId);
            });

            modelBuilder.Entity<Bim3dCombineFieldEntity>(e =>
            {
                e.HasKey(x => x.Id);
                e.HasIndex(x => x.ScheduleId);
            });

            modelBuilder.Entity<Bim3dCustomParameterEntity>(e =>
            {
                e.HasKey(x => x.Id);
                e.HasIndex(x => new { x.ScheduleId, x.Name });
            });

            modelBuilder.Entity<Bim3dCustomParamValueEntity>(e =>
            {
                e.HasKey(x => x.Id);
                // Unique on (ScheduleId, EntityLabel, ParameterName). A second value for the same
                // element and parameter in one schedule fails on save, so an update must modify
                // the existing row.
                e.HasIndex(x => new { x.ScheduleId, x.EntityLabel, x.ParameterName }).IsUnique();
                e.HasIndex(x => x.EntityLabel);
            });

            modelBuilder.Entity<Bim3dNormMappingEntity>(e =>
            {
                e.HasKey(x => x.Id);
                e.HasIndex(x => new { x.ScheduleId, x.GroupKey, x.OrderIndex });
                // The unique index allows each NormCode once per (ScheduleId, GroupKey). The
                // non-unique index beside it orders the mappings within a group.
                e.HasIndex(x => new { x.ScheduleId, x.GroupKey, x.NormCode }).IsUnique();
            });
        }

        /// <summary>
        /// BIM 3D schema safety-net: CREATE TABLE IF NOT EXISTS for the b3d_ schedule tables and
        /// their indexes, as <see cref="ConfigureBim3dModel"/> maps them, on files made before them.
        /// </summary>
        public void MigrateBim3dSchema()
        {
            // Creates the seven b3d_ tables. The six child tables declare ScheduleId REFERENCES
            // b3d_Schedules ON DELETE CASCADE. None of these columns has a DEFAULT, so a raw
            // insert must supply every NOT NULL value.
            try
            {
                // Each ExecuteSqlRaw call carries a table together with its indexes. A failure in
                // one call stops the block before the next table.
                Database.ExecuteSqlRaw(@"
                    CREATE TABLE IF NOT EXISTS b3d_Schedules (
                        Id               TEXT NOT NULL PRIMARY KEY,
                        Name             TEXT NOT NULL,
                        Category         TEXT NOT NULL,
                        FilterText       TEXT NOT NULL,
                        GroupByField     TEXT NOT NULL,
                        SortByField      TEXT NOT NULL,
                        SumByFieldsJson  TEXT NOT NULL,
                        CreatedAt        TEXT NOT NULL,
                        UpdatedAt        TEXT NOT NULL
                    );
                    CREATE INDEX IF NOT EXISTS IX_b3d_Schedules_Name ON b3d_Schedules (Name);");
                // The child tables use INTEGER AUTOINCREMENT keys, while the schedule itself has a
                // TEXT key.
                Database.ExecuteSqlRaw(@"
                    CREATE TABLE IF NOT EXISTS b3d_ScheduleColumns (
                        Id            INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
                        ScheduleId    TEXT    NOT NULL REFERENCES b3d_Schedules (Id) ON DELETE CASCADE,
                        ColumnName    TEXT    NOT NULL,
                        OrderIndex    INTEGER NOT NULL,
                        DisplayName   TEXT    NOT NULL,
                        Alignment     TEXT    NOT NULL,
                        NumberFormat  TEXT    NOT NULL,
                        Unit          TEXT    NOT NULL,
                        Bold          INTEGER NOT NULL,
                        Italic        INTEGER NOT NULL,
                        Underline     INTEGER NOT NULL,
                        ForeColor     TEXT    NOT NULL,
                        Width         INTEGER NOT NULL
                    );
                    CREATE INDEX IF NOT EXISTS IX_b3d_ScheduleColumns_ScheduleId_OrderIndex
                        ON b3d_ScheduleColumns (ScheduleId, OrderIndex);");
                Database.ExecuteSqlRaw(@"
                    CREATE TABLE IF NOT EXISTS b3d_FormulaFields (
                        Id          INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
                        ScheduleId  TEXT    NOT NULL REFERENCES b3d_Schedules (Id) ON DELETE CASCADE,
                        Name        TEXT    NOT NULL,
                        Expression  TEXT    NOT NULL
                    );
                    CREATE INDEX IF NOT EXISTS IX_b3d_FormulaFields_ScheduleId ON b3d_FormulaFields (ScheduleId);");
                Database.ExecuteSqlRaw(@"
                    CREATE TABLE IF NOT EXISTS b3d_CombineFields (
                        Id            INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
                        ScheduleId    TEXT    NOT NULL REFERENCES b3d_Schedules (Id) ON DELETE CASCADE,
                        Name          TEXT    NOT NULL,
                        SegmentsJson  TEXT    NOT NULL,
                        Prefix        TEXT    NOT NULL,
                        Suffix        TEXT    NOT NULL
                    );
                    CREATE INDEX IF NOT EXISTS IX_b3d_CombineFields_ScheduleId ON b3d_CombineFields (ScheduleId);");
                Database.ExecuteSqlRaw(@"
                    CREATE TABLE IF NOT EXISTS b3d_CustomParameters (
                        Id             INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
                        ScheduleId     TEXT    NOT NULL REFERENCES b3d_Schedules (Id) ON DELETE CASCADE,
                        Name           TEXT    NOT NULL,
                        Type           INTEGER NOT NULL,
                        QuantityField  TEXT    NULL,
                        DefaultValue   TEXT    NOT NULL,
                        Description    TEXT    NOT NULL,
                        Multiplier     REAL    NOT NULL
                    );
                    CREATE INDEX IF NOT EXISTS IX_b3d_CustomParameters_ScheduleId_Name
                        ON b3d_CustomParameters (ScheduleId, Name);");
                // The UNIQUE index mirrors IsUnique in ConfigureBim3dModel, so the uniqueness rule
                // holds on migrated files as well as on files built by EnsureCreated.
                Database.ExecuteSqlRaw(@"
                    CREATE TABLE IF NOT EXISTS b3d_CustomParamValues (
                        Id             INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
                        ScheduleId     TEXT    NOT NULL REFERENCES b3d_Schedules (Id) ON DELETE CASCADE,
                        EntityLabel    TEXT    NOT NULL,
                        ParameterName  TEXT    NOT NULL,
                        Value          TEXT    NOT NULL
                    );
                    CREATE UNIQUE INDEX IF NOT EXISTS IX_b3d_CustomParamValues_ScheduleId_EntityLabel_ParameterName
                        ON b3d_CustomParamValues (ScheduleId, EntityLabel, ParameterName);
                    CREATE INDEX IF NOT EXISTS IX_b3d_CustomParamValues_EntityLabel ON b3d_CustomParamValues (EntityLabel);");
                // Norm mappings use a TEXT key, unlike the other child tables, and Notes is their
                // only nullable column. Both indexes mirror the model, including the unique one on
                // NormCode.
                Database.ExecuteSqlRaw(@"
                    CREATE TABLE IF NOT EXISTS b3d_NormMappings (
                        Id              TEXT    NOT NULL PRIMARY KEY,
                        ScheduleId      TEXT    NOT NULL REFERENCES b3d_Schedules (Id) ON DELETE CASCADE,
                        GroupKey        TEXT    NOT NULL,
                        NormCode        TEXT    NOT NULL,
                        TaskName        TEXT    NOT NULL,
                        QuantitySource  TEXT    NOT NULL,
                        Multiplier      REAL    NOT NULL,
                        Notes           TEXT    NULL,
                        OrderIndex      INTEGER NOT NULL
                    );
                    CREATE INDEX IF NOT EXISTS IX_b3d_NormMappings_ScheduleId_GroupKey_OrderIndex
                        ON b3d_NormMappings (ScheduleId, GroupKey, OrderIndex);
                    CREATE UNIQUE INDEX IF NOT EXISTS IX_b3d_NormMappings_ScheduleId_GroupKey_NormCode
                        ON b3d_NormMappings (ScheduleId, GroupKey, NormCode);");
            }
            catch (Exception)
            {
                // Table may already exist — safe to ignore (IF NOT EXISTS dedupes).
            }
        }

        // ── BIM 4D TimeLiner (v2.8.2) ─────────────────────────────────────────
        public DbSet<Bim4dTimeLinerEntity> Bim4dTimeLiners => Set<Bim4dTimeLinerEntity>();
        /// <summary>
        /// Tasks and dependencies hang off a TimeLiner. Labor assignments and the two link tables
        /// hang off a task.
        /// </summary>
        public DbSet<Bim4dTaskEntity> Bim4dTasks => Set<Bim4dTaskEntity>();
        public DbSet<Bim4dDependencyEntity> Bim4dDependencies => Set<Bim4dDependencyEntity>();
        public DbSet<Bim4dLaborAssignmentEntity> Bim4dLaborAssignments => Set<Bim4dLaborAssignmentEntity>();
        public DbSet<Bim4dTaskIfcLinkEntity> Bim4dTaskIfcLinks => Set<Bim4dTaskIfcLinkEntity>();
        public DbSet<Bim4dTaskItemLinkEntity> Bim4dTaskItemLinks => Set<Bim4dTaskItemLinkEntity>();

        /// <summary>
        /// Add fluent EF config cho BIM 4D tables (TimeLiner → task/dependency, task →
        /// labor/IFC link/item link) với cascade-delete từ parent về children.
        /// </summary>
        public void ConfigureBim4dModel(ModelBuilder modelBuilder)
        {
            modelBuilder.Entity<Bim4dTimeLinerEntity>(e =>
            {
                e.HasKey(x => x.Id);
                e.HasIndex(x => x.Name);
                // Deleting a TimeLiner through the context removes its tasks and dependencies.
                // Each task in turn removes its labor assignments, IFC links and item links.
                e.HasMany(x => x.Tasks).WithOne(x => x.TimeLiner).HasForeignKey(x => x.TimeLinerId).OnDelete(DeleteBehavior.Cascade);
                e.HasMany(x => x.Dependencies).WithOne(x => x.TimeLiner).HasForeignKey(x => x.TimeLinerId).OnDelete(DeleteBehavior.Cascade);
            });

            modelBuilder.Entity<Bim4dTaskEntity>(e =>
            {
                e.HasKey(x => x.Id);
                e.HasIndex(x => new { x.TimeLinerId, x.OrderIndex });
                e.HasMany(x => x.LaborAssignments).WithOne(x => x.Task).HasForeignKey(x => x.TaskId).OnDelete(DeleteBehavior.Cascade);
                e.HasMany(x => x.IfcLinks).WithOne(x => x.Task).HasForeignKey(x => x.TaskId).OnDelete(DeleteBehavior.Cascade);
                e.HasMany(x => x.ItemLinks).WithOne(x => x.Task).HasForeignKey(x => x.TaskId).OnDelete(DeleteBehavior.Cascade);
            });

            modelBuilder.Entity<Bim4dDependencyEntity>(e =>
            {
                e.HasKey(x => x.Id);
                e.HasIndex(x => x.TimeLinerId);
                // PredecessorId and SuccessorId are each indexed, so dependencies can be found
                // from either end of a link.
                e.HasIndex(x => x.PredecessorId);
                e.HasIndex(x => x.SuccessorId);
            });

            modelBuilder.Entity<Bim4dLaborAssignmentEntity>(e =>
            {
                e.HasKey(x => x.Id);
                e.HasIndex(x => new { x.TaskId, x.OrderIndex });
            });

            modelBuilder.Entity<Bim4dTaskIfcLinkEntity>(e =>
            {
                // The composite key (TaskId, EntityLabel) lets a task link to a given IFC element
                // at most once. The EntityLabel index finds the tasks linked to an element.
                e.HasKey(x => new { x.TaskId, x.EntityLabel });
                e.HasIndex(x => x.EntityLabel);
            });

            modelBuilder.Entity<Bim4dTaskItemLinkEntity>(e =>
            {
                // The same pattern for estimate items: one row per pair of task and item, with an
                // ItemId index for reverse lookups.
                e.HasKey(x => new { x.TaskId, x.ItemId });
                e.HasIndex(x => x.ItemId);
            });
        }

        /// <summary>
        /// BIM 4D schema safety-net: CREATE TABLE IF NOT EXISTS for the b4d_ TimeLiner tables and
        /// their indexes, as <see cref="ConfigureBim4dModel"/> maps them, on files made before them.
        /// </summary>
        public void MigrateBim4dSchema()
        {
            // Creates the six b4d_ TimeLiner tables. Tasks and dependencies reference their
            // TimeLiner, and the three task child tables reference their task, all with ON DELETE
            // CASCADE to match ConfigureBim4dModel.
            try
            {
                Database.ExecuteSqlRaw(@"
                    CREATE TABLE IF NOT EXISTS b4d_TimeLiners (
                        Id                  TEXT    NOT NULL PRIMARY KEY,
                        Name                TEXT    NOT NULL,
                        Description         TEXT    NOT NULL,
                        CreatedAt           TEXT    NOT NULL,
                        UpdatedAt           TEXT    NOT NULL,
                        ProjectName         TEXT    NOT NULL,
                        ProjectDescription  TEXT    NOT NULL,
                        ProjectStart        TEXT    NOT NULL,
                        ProjectEnd          TEXT    NOT NULL,
                        WorkWeekStartDow    INTEGER NOT NULL,
                        IncludeSaturday     INTEGER NOT NULL,
                        IncludeSunday       INTEGER NOT NULL,
                        ViewStateJson       TEXT    NULL
                    );
                    CREATE INDEX IF NOT EXISTS IX_b4d_TimeLiners_Name ON b4d_TimeLiners (Name);");
                // Every task column except PeoplePerDayOverride is NOT NULL with no default, so a
                // raw insert must give all of them. Schedule dates are stored as TEXT.
                Database.ExecuteSqlRaw(@"
                    CREATE TABLE IF NOT EXISTS b4d_Tasks (
                        Id                    TEXT    NOT NULL PRIMARY KEY,
                        TimeLinerId           TEXT    NOT NULL REFERENCES b4d_TimeLiners (Id) ON DELETE CASCADE,
                        WbsCode               TEXT    NOT NULL,
                        Name                  TEXT    NOT NULL,
                        Level                 INTEGER NOT NULL,
                        OrderIndex            INTEGER NOT NULL,
                        IsExpanded            INTEGER NOT NULL,
                        Start                 TEXT    NOT NULL,
                        Finish                TEXT    NOT NULL,
                        BaselineStart         TEXT    NOT NULL,
                        BaselineFinish        TEXT    NOT NULL,
                        ActualStart           TEXT    NOT NULL,
                        ActualFinish          TEXT    NOT NULL,
                        TaskType              INTEGER NOT NULL,
                        BimColor              TEXT    NOT NULL,
                        AttachColor           TEXT    NOT NULL,
                        EndColor              TEXT    NOT NULL,
                        Sim4DType             INTEGER NOT NULL,
                        Status                INTEGER NOT NULL,
                        PercentComplete       REAL    NOT NULL,
                        ActualCost            REAL    NOT NULL,
                        MaterialCost          REAL    NOT NULL,
                        LaborCost             REAL    NOT NULL,
                        MachineCost           REAL    NOT NULL,
                        SubCost               REAL    NOT NULL,
                        TotalManDays          REAL    NOT NULL,
                        PeoplePerDayOverride  REAL    NULL,
                        AvgSkillLevel         REAL    NOT NULL,
                        IsLaborDetailed       INTEGER NOT NULL,
                        Notes                 TEXT    NOT NULL,
                        EarlyStart            TEXT    NOT NULL,
                        EarlyFinish           TEXT    NOT NULL,
                        LateStart             TEXT    NOT NULL,
                        LateFinish            TEXT    NOT NULL,
                        TotalFloat            REAL    NOT NULL,
                        IsCritical            INTEGER NOT NULL
                    );
                    CREATE INDEX IF NOT EXISTS IX_b4d_Tasks_TimeLinerId_OrderIndex ON b4d_Tasks (TimeLinerId, OrderIndex);");
                // Dependencies cascade with their TimeLiner, not with either task. DepType and
                // LagDays are integers.
                Database.ExecuteSqlRaw(@"
                    CREATE TABLE IF NOT EXISTS b4d_Dependencies (
                        Id             INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
                        TimeLinerId    TEXT    NOT NULL REFERENCES b4d_TimeLiners (Id) ON DELETE CASCADE,
                        PredecessorId  TEXT    NOT NULL,
                        SuccessorId    TEXT    NOT NULL,
                        DepType        INTEGER NOT NULL,
                        LagDays        INTEGER NOT NULL
                    );
                    CREATE INDEX IF NOT EXISTS IX_b4d_Dependencies_TimeLinerId ON b4d_Dependencies (TimeLinerId);
                    CREATE INDEX IF NOT EXISTS IX_b4d_Dependencies_PredecessorId ON b4d_Dependencies (PredecessorId);
                    CREATE INDEX IF NOT EXISTS IX_b4d_Dependencies_SuccessorId ON b4d_Dependencies (SuccessorId);");
                Database.ExecuteSqlRaw(@"
                    CREATE TABLE IF NOT EXISTS b4d_LaborAssignments (
                        Id              INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
                        TaskId          TEXT    NOT NULL REFERENCES b4d_Tasks (Id) ON DELETE CASCADE,
                        Role            TEXT    NOT NULL,
                        SkillLevel      REAL    NOT NULL,
                        Count           INTEGER NOT NULL,
                        EstimateItemId  TEXT    NULL,
                        OrderIndex      INTEGER NOT NULL
                    );
                    CREATE INDEX IF NOT EXISTS IX_b4d_LaborAssignments_TaskId_OrderIndex
                        ON b4d_LaborAssignments (TaskId, OrderIndex);");
                // PRIMARY KEY (TaskId, EntityLabel) matches the composite key in the model, so a
                // duplicate link is rejected by the database as well.
                Database.ExecuteSqlRaw(@"
                    CREATE TABLE IF NOT EXISTS b4d_TaskIfcLinks (
                        TaskId       TEXT NOT NULL REFERENCES b4d_Tasks (Id) ON DELETE CASCADE,
                        EntityLabel  TEXT NOT NULL,
                        PRIMARY KEY (TaskId, EntityLabel)
                    );
                    CREATE INDEX IF NOT EXISTS IX_b4d_TaskIfcLinks_EntityLabel ON b4d_TaskIfcLinks (EntityLabel);");
                Database.ExecuteSqlRaw(@"
                    CREATE TABLE IF NOT EXISTS b4d_TaskItemLinks (
                        TaskId  TEXT NOT NULL REFERENCES b4d_Tasks (Id) ON DELETE CASCADE,
                        ItemId  TEXT NOT NULL,
                        PRIMARY KEY (TaskId, ItemId)
                    );
                    CREATE INDEX IF NOT EXISTS IX_b4d_TaskItemLinks_ItemId ON b4d_TaskItemLinks (ItemId);");
            }
            catch (Exception)
            {
                // Table may already exist — safe to ignore (IF NOT EXISTS dedupes).
            }
        }

        // ── BIM 3D Sets tree (v2.16.2 — SETS-015) ──
        /// <summary>BIM 3D SetItems collection (Sets + Views + nested Animations + SetFolder).</summary>
        public DbSet<Bim3dSetItemEntity> Bim3dSetItems => Set<Bim3dSetItemEntity>();

        /// <summary>
        /// SETS-015: schema SetItem. Bảng `b3d_SetItems` single-table với
        /// ParentId self-reference, index theo (ParentId, OrderIndex).
        /// </summary>
        public void ConfigureSetsModel(ModelBuilder modelBuilder)
        {
            // ParentId forms a self-referencing tree in one table. The (ParentId, OrderIndex)
            // index lists a node's children in OrderIndex order.
            modelBuilder.Entity<Bim3dSetItemEntity>(e =>
            {
                e.ToTable("b3d_SetItems");
                e.HasKey(x => x.Id);
                e.HasIndex(x => new { x.ParentId, x.OrderIndex });
            });
        }

        /// <summary>
        /// SETS-015: schema safety-net cho bảng `b3d_SetItems`. CREATE TABLE IF NOT
        /// EXISTS để database v2.8.x trở lên bootstrap an toàn.
        /// </summary>
        public void MigrateSetsSchema()
        {
            try
            {
                // ParentId, CameraJson, Thumbnail, AnchorDate and SettingsJson are nullable. The
                // other columns default to 0 or an empty string.
                Database.ExecuteSqlRaw(@"
                    CREATE TABLE IF NOT EXISTS b3d_SetItems (
                        Id             TEXT    NOT NULL PRIMARY KEY,
                        ParentId       TEXT    NULL,
                        OrderIndex     INTEGER NOT NULL DEFAULT 0,
                        ItemType       INTEGER NOT NULL DEFAULT 0,
                        Name           TEXT    NOT NULL DEFAULT '',
                        CameraJson     TEXT    NULL,
                        Thumbnail      BLOB    NULL,
                        TransitionSec  REAL    NOT NULL DEFAULT 0,
                        HoldSec        REAL    NOT NULL DEFAULT 0,
                        AnchorDate     TEXT    NULL,
                        SettingsJson   TEXT    NULL,
                        CreatedAt      TEXT    NOT NULL DEFAULT ''
                    );");
                // The index name follows EF's convention for the model's (ParentId, OrderIndex)
                // index. On a table built by EnsureCreated the index already exists, and this
                // statement is skipped.
                Database.ExecuteSqlRaw(@"
                    CREATE INDEX IF NOT EXISTS IX_b3d_SetItems_ParentId_OrderIndex
                        ON b3d_SetItems (ParentId, OrderIndex);");
            }
            catch (Exception)
            {
                // Table may already exist — safe to ignore (IF NOT EXISTS dedupes).
            }
        }
    }
}
