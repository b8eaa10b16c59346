/*
 * Defines the SQLite master database for cost-estimation data: the EF Core model with its tables,
 * keys and named indexes, plus hand-written DDL that brings an older database file up to the
 * current shape. OpenOrCreate is the entry point. It creates the folder, runs EnsureCreated and
 * then MigrateSchema, and finally switches the file to WAL journaling. MigrateSchema drops a
 * legacy column, adds missing columns, and issues CREATE TABLE/INDEX IF NOT EXISTS for each table
 * family, with each statement in its own try/catch so one failure does not stop the rest. Dispose
 * and DisposeAsync checkpoint the WAL before closing, so the main file holds the committed rows.
 */
using System;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using GalvoFen.Models;

namespace GalvoFen.Services
{
    /// <summary>
    /// SQLite-backed master database: resources, price list, alias map
    /// and the regulation / rate tables used for cost estimation.
    /// </summary>
    public class MasterDbContext : DbContext
    {
        /// <summary>
        /// Database file path, set once in the constructor and non-null from then on. It is read
        /// only by OnConfiguring when EF first builds the connection string.
        /// </summary>
        private readonly string _dbPath;

        /// <summary>
        /// Bảng quy định chi phí dự phòng.
        /// Một hàng / Code.
        /// </summary>
        public DbSet<ContingencyRegulation> ContingencyRegulations
            => Set<ContingencyRegulation>();

        /// <summary>
        /// Tạo bảng ContingencyRegulations nếu chưa có. Idempotent. Được
        /// gọi từ MigrateSchema() khi database hiện hữu chưa có bảng này
        /// (EnsureCreated không tự động thêm bảng vào DB cũ).
        /// </summary>
        internal void TryCreateContingencyTables()
        {
            // NOT NULL columns carry DEFAULTs, so an insert that omits them still satisfies the
            // constraint. EffectiveDate has no default, so every insert must supply it.
            // MaxQuantityRate falls back to 0.1.
            string[] ddls =
            {
                @"CREATE TABLE IF NOT EXISTS ContingencyRegulations (
                    Code TEXT NOT NULL PRIMARY KEY,
                    DisplayName TEXT NOT NULL DEFAULT '',
                    EffectiveDate TEXT NOT NULL,
                    SortOrder INTEGER NOT NULL DEFAULT 0,
                    IsActive INTEGER NOT NULL DEFAULT 1,
                    Notes TEXT NOT NULL DEFAULT '',
                    LegalSummary TEXT NOT NULL DEFAULT '',
                    BaseIncludesCompensation INTEGER NOT NULL DEFAULT 1,
                    BaseIncludesEquipment INTEGER NOT NULL DEFAULT 1,
                    BaseIncludesProjectMgmt INTEGER NOT NULL DEFAULT 1,
                    BaseIncludesConsulting INTEGER NOT NULL DEFAULT 1,
                    BaseIncludesOtherCosts INTEGER NOT NULL DEFAULT 1,
                    MaxQuantityRate REAL NOT NULL DEFAULT 0.1);",

                @"CREATE INDEX IF NOT EXISTS IX_ContingencyReg_SortOrder
                    ON ContingencyRegulations (SortOrder);",
            };
            // Statements run one by one, table first, because CREATE INDEX on a table that does
            // not exist fails. IF NOT EXISTS turns a rerun into a no-op, which lets MigrateSchema
            // call this on every open.
            foreach (var sql in ddls)
            {
                try { Database.ExecuteSqlRaw(sql); }
                catch (Exception ex)
                {
                    // Debug.WriteLine is compiled out of release builds, so there a failed
                    // statement leaves no trace and the caller is not told.
                    System.Diagnostics.Debug.WriteLine($"[MasterDbContext] {ex.Message}: {sql}");
                }
            }
        }

        /// <summary>
        /// Only stores the path. No connection is opened until EF first needs one.
        /// </summary>
        public MasterDbContext(string dbPath)
        {
            // A null path is rejected here rather than surfacing later as a connection-string
            // error. An empty string is not checked.
            _dbPath = dbPath ?? throw new ArgumentNullException(nameof(dbPath));
        }

        // ── DbSets ──────────────────────────────────────────────────────
        public DbSet<ResourceMasterEntity> ResourceMasters => Set<ResourceMasterEntity>();
        /// <summary>
        /// Each DbSet property calls Set&lt;T&gt;() on every access, returning the context's set
        /// for that entity type rather than a stored field.
        /// </summary>
        public DbSet<PriceEntry> PriceEntries => Set<PriceEntry>();
        public DbSet<ResourceAlias> ResourceAliases => Set<ResourceAlias>();
        public DbSet<VCodeAliasMap> VCodeAliasMaps => Set<VCodeAliasMap>();
        public DbSet<NormOverrideEntity> NormOverrides => Set<NormOverrideEntity>();
        public DbSet<PriceIndexEntry> PriceIndexEntries => Set<PriceIndexEntry>();
        public DbSet<ConsultingFeeDefinition> ConsultingFeeDefinitions => Set<ConsultingFeeDefinition>();
        public DbSet<ConsultingRegulation> ConsultingRegulations => Set<ConsultingRegulation>();
        public DbSet<ConsultingRateTable> ConsultingRateTables => Set<ConsultingRateTable>();
        public DbSet<ProjectMgmtRegulation> ProjectMgmtRegulations => Set<ProjectMgmtRegulation>();
        public DbSet<ProjectMgmtRateTable> ProjectMgmtRateTables => Set<ProjectMgmtRateTable>();
        public DbSet<GeneralCostRegulation> GeneralCostRegulations => Set<GeneralCostRegulation>();
        public DbSet<GeneralCostRateTable> GeneralCostRateTables => Set<GeneralCostRateTable>();
        public DbSet<OtherCostDefinition> OtherCostDefinitions => Set<OtherCostDefinition>();
        public DbSet<OtherCostRegulation> OtherCostRegulations => Set<OtherCostRegulation>();
        public DbSet<OtherCostRateTable> OtherCostRateTables => Set<OtherCostRateTable>();
        public DbSet<InsuranceConstructionRate> InsuranceConstructionRates => Set<InsuranceConstructionRate>();
        public DbSet<MixDesignEntity> MixDesigns => Set<MixDesignEntity>();
        public DbSet<AuditLogEntry> AuditLogs => Set<AuditLogEntry>();

        /// <summary>
        /// Runs when the context is first used. The connection string is built from _dbPath alone,
        /// so this method decides the provider and all connection options.
        /// </summary>
        protected override void OnConfiguring(DbContextOptionsBuilder ob)
        {
            // Pooling=False → close connection ngay khi context.Dispose.
            // Foreign Keys=True → enforce FK at engine (project convention).
            // Cache=Shared → cho phép nhiều connection share cùng DB file.
            var cs = $"Data Source={_dbPath};Cache=Shared;Foreign Keys=True;Pooling=False";
            // The path is inserted into the string as-is. A path containing ';' would be split
            // into separate connection-string keywords.
            ob.UseSqlite(cs);
        }

        /// <summary>
        /// Index names given here must match the hand-written CREATE INDEX statements below. A file
        /// built by EnsureCreated already carries these names, so the later IF NOT EXISTS DDL skips
        /// them; a different name would create a second, identical index.
        /// </summary>
        protected override void OnModelCreating(ModelBuilder mb)
        {
            // ResourceMasterEntity
            mb.Entity<ResourceMasterEntity>(e =>
            {
                // ResourceMasters is keyed by Id and has three non-unique indexes: one on Name,
                // one on the (Type, Category) pair and one on IsActive.
                e.ToTable("ResourceMasters");
                e.HasKey(r => r.Id);
                e.HasIndex(r => r.Name).HasDatabaseName("IX_ResMaster_Name");
                // Cover list-query path: lọc theo Type + Category DB-side.
                e.HasIndex(r => new { r.Type, r.Category })
                  .HasDatabaseName("IX_ResMaster_TypeCategory");
                // Index cho lọc theo IsActive.
                e.HasIndex(r => r.IsActive)
                  .HasDatabaseName("IX_ResMaster_Active");
            });

            // PriceEntry
            mb.Entity<PriceEntry>(e =>
            {
                e.ToTable("PriceEntries");
                e.HasKey(p => p.Id);
                // Tra theo ResourceId; IX_Price_AliasId cho tra theo AliasId.
                e.HasIndex(p => p.ResourceId)
                  .HasDatabaseName("IX_Price_ResourceId");
                // Serves lookups that fix ResourceId and Type and then filter or sort on
                // EffectiveFrom. The AliasId index below does the same for rows found through an
                // alias.
                e.HasIndex(p => new { p.ResourceId, p.Type, p.EffectiveFrom })
                  .HasDatabaseName("IX_Price_Lookup");
                e.HasIndex(p => new { p.AliasId, p.Type, p.EffectiveFrom })
                  .HasDatabaseName("IX_Price_AliasId");
            });

            // ResourceAlias
            mb.Entity<ResourceAlias>(e =>
            {
                e.ToTable("ResourceAliases");
                e.HasKey(a => a.Id);
                // Not unique, so the same normalised name and unit pair may appear in several
                // alias rows.
                e.HasIndex(a => new { a.NameNorm, a.UnitNorm })
                  .HasDatabaseName("IX_Alias_NameUnit");
            });

            // VCodeAliasMap
            mb.Entity<VCodeAliasMap>(e =>
            {
                e.ToTable("VCodeAliasMap");
                // The internal code is the primary key, so each VCode maps to at most one AliasId,
                // while many codes may share one alias through the non-unique AliasId index.
                e.HasKey(a => a.VCode);
                e.HasIndex(a => a.AliasId).HasDatabaseName("IX_AliasMap_AliasId");
            });

            // PriceIndexEntry (NĐ175)
            mb.Entity<PriceIndexEntry>(e =>
            {
                e.ToTable("PriceIndexEntries");
                e.HasKey(p => p.Id);
                // Lookups fix province, work type and category together. PeriodStart has its own
                // index for filtering by period.
                e.HasIndex(p => new { p.ProvinceCode, p.WorkType, p.Category })
                  .HasDatabaseName("IX_PriceIndex_Lookup");
                e.HasIndex(p => p.PeriodStart)
                  .HasDatabaseName("IX_PriceIndex_PeriodStart");
            });

            // AuditLogEntry
            mb.Entity<AuditLogEntry>(e =>
            {
                // Audit rows are found by time or by entity type, each through its own
                // single-column index.
                e.ToTable("AuditLogs");
                e.HasKey(a => a.Id);
                e.HasIndex(a => a.Timestamp).HasDatabaseName("IX_Audit_Timestamp");
                e.HasIndex(a => a.EntityType).HasDatabaseName("IX_Audit_EntityType");
            });

            // Consulting fee definitions (master CRUD)
            mb.Entity<ConsultingFeeDefinition>(e =>
            {
                e.ToTable("ConsultingFeeDefinitions");
                // Definitions and regulations are keyed by their text Code, so inserting a second
                // row with the same Code fails. Rate tables instead use an integer Id and refer to
                // a regulation through RegulationCode.
                e.HasKey(d => d.Code);
                e.HasIndex(d => d.SortOrder)
                  .HasDatabaseName("IX_ConsultDef_SortOrder");
            });

            // Consulting regulations (different decrees across time, e.g.
            // ND 10/2020 vs ND 68/2019)
            mb.Entity<ConsultingRegulation>(e =>
            {
                e.ToTable("ConsultingRegulations");
                e.HasKey(r => r.Code);
                e.HasIndex(r => r.SortOrder)
                  .HasDatabaseName("IX_ConsultReg_SortOrder");
            });

            // Consulting fee rate tables
            mb.Entity<ConsultingRateTable>(e =>
            {
                e.ToTable("ConsultingRateTables");
                e.HasKey(t => t.Id);
                // The three-column index matches a lookup of one rate table by regulation,
                // work-type key and fee code. The DDL defaults WorkTypeKey to '*'.
                e.HasIndex(t => new { t.RegulationCode, t.WorkTypeKey, t.FeeCode })
                  .HasDatabaseName("IX_ConsultRate_Cell");
                e.HasIndex(t => t.RegulationCode)
                  .HasDatabaseName("IX_ConsultRate_Regulation");
            });

            // Project management cost tables — same shape as ConsultingRateTable
            // but without a fee code.
            mb.Entity<ProjectMgmtRegulation>(e =>
            {
                e.ToTable("ProjectMgmtRegulations");
                e.HasKey(r => r.Code);
                e.HasIndex(r => r.SortOrder)
                  .HasDatabaseName("IX_ProjMgmtReg_SortOrder");
            });

            mb.Entity<ProjectMgmtRateTable>(e =>
            {
                e.ToTable("ProjectMgmtRateTables");
                e.HasKey(t => t.Id);
                // Same cell layout as the consulting rates but with two columns, since these rows
                // have no fee code.
                e.HasIndex(t => new { t.RegulationCode, t.WorkTypeKey })
                  .HasDatabaseName("IX_ProjMgmtRate_Cell");
                e.HasIndex(t => t.RegulationCode)
                  .HasDatabaseName("IX_ProjMgmtRate_Regulation");
            });

            // GeneralCostRegulation + GeneralCostRateTable
            mb.Entity<GeneralCostRegulation>(e =>
            {
                e.ToTable("GeneralCostRegulations");
                e.HasKey(r => r.Code);
                e.HasIndex(r => r.SortOrder)
                  .HasDatabaseName("IX_GXDReg_SortOrder");
            });

            mb.Entity<GeneralCostRateTable>(e =>
            {
                e.ToTable("GeneralCostRateTables");
                e.HasKey(t => t.Id);
                // Basis is part of the cell, so one regulation and work type can hold a separate
                // rate table per basis. In the DDL, Basis defaults to 'TotalDirect'.
                e.HasIndex(t => new { t.RegulationCode, t.WorkTypeKey, t.Basis })
                  .HasDatabaseName("IX_GXDRate_Cell");
                e.HasIndex(t => t.RegulationCode)
                  .HasDatabaseName("IX_GXDRate_Regulation");
            });

            // OtherCostRegulation + OtherCostRateTable (BCA 4.4)
            mb.Entity<OtherCostDefinition>(e =>
            {
                e.ToTable("OtherCostDefinitions");
                e.HasKey(d => d.Code);
                e.HasIndex(d => d.SortOrder)
                  .HasDatabaseName("IX_OtherCostDef_SortOrder");
            });
            mb.Entity<OtherCostRegulation>(e =>
            {
                e.ToTable("OtherCostRegulations");
                e.HasKey(r => r.Code);
                e.HasIndex(r => r.SortOrder)
                  .HasDatabaseName("IX_OtherCostReg_SortOrder");
            });

            mb.Entity<OtherCostRateTable>(e =>
            {
                e.ToTable("OtherCostRateTables");
                e.HasKey(t => t.Id);
                // The cell is keyed by OtherCostCode, the way consulting rates use FeeCode.
                e.HasIndex(t => new { t.RegulationCode, t.WorkTypeKey, t.OtherCostCode })
                  .HasDatabaseName("IX_OtherCostRate_Cell");
                e.HasIndex(t => t.RegulationCode)
                  .HasDatabaseName("IX_OtherCostRate_Regulation");
            });

            // InsuranceConstructionRate (BCA 3.0+) — KHÔNG lưu Share/RateFactor
            // (computed at runtime từ InstallationShareValue / RatePerMille).
            mb.Entity<InsuranceConstructionRate>(e =>
            {
                e.ToTable("InsuranceConstructionRates");
                e.HasKey(r => r.Id);
                // Share and RateFactor are excluded from the model, so EF neither expects columns
                // for them nor writes them. The DDL in TryCreateOtherCostTables also has no such
                // columns.
                e.Ignore(r => r.Share);
                e.Ignore(r => r.RateFactor);
                e.HasIndex(r => new
                {
                    r.RegulationCode,
                    r.InstallationShareValue
                })
                  .HasDatabaseName("IX_InsConstrRate_RegShare");
                // The pair index above serves lookups by regulation and installation share.
                // ClassCode gets its own index for lookups by class.
                e.HasIndex(r => r.ClassCode)
                  .HasDatabaseName("IX_InsConstrRate_Class");
            });

            // Mix design standards (TCVN 4453 / ND 175/2025)
            mb.Entity<MixDesignEntity>(e =>
            {
                e.ToTable("MixDesigns");
                // ShortCode is the key. OfficialCode is only indexed, not unique, so two designs
                // may share an official code.
                e.HasKey(d => d.ShortCode);
                e.HasIndex(d => d.OfficialCode)
                  .HasDatabaseName("IX_MixDesign_OfficialCode");
                e.HasIndex(d => new { d.Type, d.CementType })
                  .HasDatabaseName("IX_MixDesign_TypeCement");
                e.HasIndex(d => d.RegulationCode)
                  .HasDatabaseName("IX_MixDesign_Regulation");
                e.HasIndex(d => d.IsActive)
                  .HasDatabaseName("IX_MixDesign_Active");
            });

            // LaborPriceGroups / LaborCoefProfiles / LaborGroupMappings
            // dùng cấu hình mặc định của EF Core.
            base.OnModelCreating(mb);
        }

        /// <summary>
        /// Idempotent helper to add new columns and tables to a pre-existing DB.
        /// </summary>
        public void MigrateSchema()
        {
            // Xoá cột ResourceCode trên PriceEntries (model cũ đã không dùng nữa,
            // nhưng DB cũ có thể còn cột NOT NULL này).
            // Phải drop trước khi add ResourceId, nếu không INSERT PriceEntry
            // sẽ fail "NOT NULL constraint failed: PriceEntries.ResourceCode".
            TryDropLegacyResourceCodeColumn();

            // EnsureCreated does not auto-ALTER existing SQLite tables.
            // We hand-issue ALTERs for the columns the newer model introduces.
            var toAdd = new (string Table, string Col, string SqlType)[]
            {
                ("PriceEntries", "ResourceId",       "TEXT NOT NULL DEFAULT ''"),
                // MixDesign — SandKind.
                ("MixDesigns", "SandKind",           "TEXT NOT NULL DEFAULT ''"),
                ("PriceEntries", "SupplierKey",      "TEXT NULL"),
                ("PriceEntries", "SupplierName",     "TEXT NULL"),
                ("PriceEntries", "AliasGenerated",   "INTEGER NOT NULL DEFAULT 0"),
                ("PriceEntries", "PriceNote",        "TEXT NULL"),
                ("PriceEntries", "AliasId",          "TEXT NULL"),
                ("PriceEntries", "TechnicalStandard","TEXT NULL"),
                ("PriceEntries", "Specification",    "TEXT NULL"),
                ("PriceEntries", "Origin",           "TEXT NULL"),
                ("PriceEntries", "CommercialTerms",  "TEXT NULL"),
                ("PriceEntries", "Transport",        "TEXT NULL"),
            };

            // Each entry is checked and applied on its own. For example,
            // ("PriceEntries","SupplierKey","TEXT NULL") on a file without that column becomes
            // ALTER TABLE PriceEntries ADD COLUMN SupplierKey TEXT NULL; on a file that already
            // has it, nothing runs.
            foreach (var (table, col, type) in toAdd)
            {
                try
                {
                    if (!ColumnExists(table, col))
                    {
                        // SQLite refuses to ADD a NOT NULL column without a non-null default,
                        // which is why every NOT NULL entry in the list carries a DEFAULT.
                        // Existing rows receive that default.
                        var sql = $"ALTER TABLE {table} ADD COLUMN {col} {type};";
                        Database.ExecuteSqlRaw(sql);
                    }
                }
                catch (Exception ex)
                {
                    // The loop moves on to the next column. Later INSERTs that name a column that
                    // could not be added will fail with "no column named".
                    System.Diagnostics.Debug.WriteLine(
                        $"[GalvoFen] Master DB migration: {table}.{col} add failed — {ex.Message}");
                }
            }

            // These run after the column ALTERs, so MixDesigns.SandKind on a file without a
            // MixDesigns table is first attempted (the ALTER fails and is logged) and then created
            // by TryCreateMixDesignTables. Each helper uses IF NOT EXISTS DDL, so on an up-to-date
            // file the sequence changes nothing.
            TryCreateConsultingTables();
            TryCreateProjectMgmtTables();
            TryCreateConstructionTables();
            TryCreateOtherCostTables();
            TryCreateMixDesignTables();
            TryCreateLaborPricingTables();
            TryCreateMachineShiftTables();

            // ── Bảng quy định chi phí dự phòng ────────────
            TryCreateContingencyTables();

            // ── v8 Provincial price package tables ───────────────────────
            TryCreateProvincePriceTables();

            // ── ResourceAliases + VCodeAliasMap + indexes (EF Core
            // OnModelCreating đã định nghĩa, nhưng EnsureCreated() không
            // thêm bảng vào DB đã tồn tại nên cần CREATE TABLE IF NOT EXISTS). ──
            TryCreateAliasMapTables();

            // ResourceAliases is created inline rather than by a helper. Table and index share one
            // try, so if the CREATE TABLE throws, the index statement is skipped as well.
            try
            {
                // Id is AUTOINCREMENT, so SQLite never reuses the id of a deleted alias row. The
                // text columns default to '' and Type defaults to 0.
                Database.ExecuteSqlRaw(@"CREATE TABLE IF NOT EXISTS ResourceAliases (
                        Id INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
                        NameNorm TEXT NOT NULL DEFAULT '',
                        UnitNorm TEXT NOT NULL DEFAULT '',
                        ResourceId TEXT NOT NULL DEFAULT '',
                        SampleName TEXT NOT NULL DEFAULT '',
                        Type INTEGER NOT NULL DEFAULT 0,
                        MappedBy TEXT NOT NULL DEFAULT '',
                        MappedAtUtc TEXT NOT NULL DEFAULT '');");
                // Same name and columns as IX_Alias_NameUnit in OnModelCreating, so a file built
                // by EnsureCreated already has it and this statement does nothing.
                Database.ExecuteSqlRaw(@"CREATE INDEX IF NOT EXISTS IX_Alias_NameUnit
                      ON ResourceAliases (NameNorm, UnitNorm);");
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[MasterDbContext] ResourceAliases DDL failed: {ex.Message}");
            }

            // Additional indexes cover the (ProvinceCode, WardCode) leading
            // columns in PriceEntry so lookups by location stay index-assisted.
            try
            {
                // ProvinceCode and WardCode lead, so a filter on location alone can use the index.
                // The trailing ResourceId, Type and SupplierKey narrow the match to one resource,
                // type and supplier.
                Database.ExecuteSqlRaw(@"CREATE INDEX IF NOT EXISTS IX_Price_LocSupplier
                      ON PriceEntries (ProvinceCode, WardCode, ResourceId, Type, SupplierKey);");
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[MasterDbContext] IX_Price_LocSupplier create failed: {ex.Message}");
            }
            try
            {
                // Alias-keyed twin of the index above. It sits in its own try, so either index can
                // fail without blocking the other.
                Database.ExecuteSqlRaw(@"CREATE INDEX IF NOT EXISTS IX_Price_LocAliasSupplier
                      ON PriceEntries (ProvinceCode, WardCode, AliasId, Type, SupplierKey);");
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[MasterDbContext] IX_Price_LocAliasSupplier create failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Gỡ cột NOT NULL legacy "ResourceCode" khỏi bảng PriceEntries.
        /// Phần model cũ (pre-ResourceId) có thể đã tạo cột này; giờ chúng
        /// ta dùng ResourceId + AliasId nên cột cũ phải bị xóa để INSERT
        /// không còn violate NOT NULL. Idempotent: kiểm tra
        /// <see cref="ColumnExists"/> trước, bỏ qua nếu đã gỡ.
        /// </summary>
        private void TryDropLegacyResourceCodeColumn()
        {
            // MigrateSchema calls this before any column is added, so the old NOT NULL column is
            // removed before new PriceEntries rows are inserted.
            try
            {
                if (!ColumnExists("PriceEntries", "ResourceCode")) return;
                // SQLite's DROP COLUMN fails if the column is part of an index, key or constraint,
                // or if the linked SQLite library predates the command. Any such failure is caught
                // and only logged.
                Database.ExecuteSqlRaw(
                    "ALTER TABLE PriceEntries DROP COLUMN ResourceCode;");
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine(
                    $"[GalvoFen] DROP COLUMN PriceEntries.ResourceCode failed — {ex.Message}");
            }
        }

        /// <summary>Bảng VCodeAliasMap (cầu nối code nội bộ → Alias canonical).</summary>
        private void TryCreateAliasMapTables()
        {
            // AliasId defaults to '' rather than NULL. CanonicalUnit and SourceDocument may be
            // NULL.
            var ddls = new[]
            {
                @"CREATE TABLE IF NOT EXISTS VCodeAliasMap (
                    VCode TEXT NOT NULL PRIMARY KEY,
                    AliasId TEXT NOT NULL DEFAULT '',
                    CanonicalUnit TEXT NULL,
                    SourceDocument TEXT NULL,
                    UpdatedAt TEXT NOT NULL DEFAULT '');",
                @"CREATE INDEX IF NOT EXISTS IX_AliasMap_AliasId
                    ON VCodeAliasMap (AliasId);",
            };
            // Runs table before index, each statement in its own try, the same pattern as the
            // other table helpers.
            foreach (var sql in ddls)
            {
                try { Database.ExecuteSqlRaw(sql); }
                catch (Exception ex)
                {
                    System.Diagnostics.Debug.WriteLine($"[MasterDbContext] {ex.Message}: {sql}");
                }
            }
        }

        private void TryCreateConsultingTables()
        {
            // Creates definitions and regulations keyed by text Code, and rate tables with an
            // auto-increment Id. Rate rows keep their brackets as JSON text defaulting to '[]',
            // with InterpolationMode defaulting to 'Linear'. Regulation rows must supply
            // EffectiveDate, which has no default.
            var ddls = new[]
            {
                @"CREATE TABLE IF NOT EXISTS ConsultingFeeDefinitions (
                    Code TEXT NOT NULL PRIMARY KEY,
                    Name TEXT NOT NULL DEFAULT '',
                    Category TEXT NOT NULL DEFAULT 'Khác',
                    BasisType TEXT NOT NULL DEFAULT 'G_XD',
                    SortOrder INTEGER NOT NULL DEFAULT 0,
                    IsBuiltIn INTEGER NOT NULL DEFAULT 1,
                    Notes TEXT NOT NULL DEFAULT '');",

                @"CREATE TABLE IF NOT EXISTS ConsultingRegulations (
                    Code TEXT NOT NULL PRIMARY KEY,
                    DisplayName TEXT NOT NULL DEFAULT '',
                    EffectiveDate TEXT NOT NULL,
                    SortOrder INTEGER NOT NULL DEFAULT 0,
                    IsActive INTEGER NOT NULL DEFAULT 1,
                    Notes TEXT NOT NULL DEFAULT '');",

                @"CREATE TABLE IF NOT EXISTS ConsultingRateTables (
                    Id INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
                    FeeCode TEXT NOT NULL DEFAULT '',
                    RegulationCode TEXT NOT NULL DEFAULT '',
                    WorkTypeKey TEXT NOT NULL DEFAULT '*',
                    InterpolationMode TEXT NOT NULL DEFAULT 'Linear',
                    BracketsJson TEXT NOT NULL DEFAULT '[]',
                    SourceDocument TEXT NOT NULL DEFAULT '');",

                @"CREATE INDEX IF NOT EXISTS IX_ConsultRate_Cell
                    ON ConsultingRateTables
                    (RegulationCode, WorkTypeKey, FeeCode);",

                @"CREATE INDEX IF NOT EXISTS IX_ConsultRate_Regulation
                    ON ConsultingRateTables (RegulationCode);",

                @"CREATE INDEX IF NOT EXISTS IX_ConsultDef_SortOrder
                    ON ConsultingFeeDefinitions (SortOrder);",

                @"CREATE INDEX IF NOT EXISTS IX_ConsultReg_SortOrder
                    ON ConsultingRegulations (SortOrder);",
            };
            // The list puts the CREATE TABLE statements before the CREATE INDEX statements that
            // depend on them. Reordering it would make index creation fail on a file where the
            // tables are missing.
            foreach (var sql in ddls)
            {
                try { Database.ExecuteSqlRaw(sql); }
                catch (Exception ex)
                {
                    System.Diagnostics.Debug.WriteLine($"[MasterDbContext] {ex.Message}: {sql}");
                }
            }
        }

        private void TryCreateProjectMgmtTables()
        {
            // Same layout as the consulting rate table minus FeeCode, so the cell index covers
            // only (RegulationCode, WorkTypeKey).
            var ddls = new[]
            {
                @"CREATE TABLE IF NOT EXISTS ProjectMgmtRegulations (
                    Code TEXT NOT NULL PRIMARY KEY,
                    DisplayName TEXT NOT NULL DEFAULT '',
                    EffectiveDate TEXT NOT NULL,
                    SortOrder INTEGER NOT NULL DEFAULT 0,
                    IsActive INTEGER NOT NULL DEFAULT 1,
                    Notes TEXT NOT NULL DEFAULT '');",

                @"CREATE TABLE IF NOT EXISTS ProjectMgmtRateTables (
                    Id INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
                    RegulationCode TEXT NOT NULL DEFAULT '',
                    WorkTypeKey TEXT NOT NULL DEFAULT '*',
                    InterpolationMode TEXT NOT NULL DEFAULT 'Linear',
                    BracketsJson TEXT NOT NULL DEFAULT '[]',
                    SourceDocument TEXT NOT NULL DEFAULT '');",

                @"CREATE INDEX IF NOT EXISTS IX_ProjMgmtRate_Cell
                    ON ProjectMgmtRateTables (RegulationCode, WorkTypeKey);",

                @"CREATE INDEX IF NOT EXISTS IX_ProjMgmtRate_Regulation
                    ON ProjectMgmtRateTables (RegulationCode);",

                @"CREATE INDEX IF NOT EXISTS IX_ProjMgmtReg_SortOrder
                    ON ProjectMgmtRegulations (SortOrder);",
            };
            // A failed statement is logged and the remaining ones still run.
            foreach (var sql in ddls)
            {
                try { Database.ExecuteSqlRaw(sql); }
                catch (Exception ex)
                {
                    System.Diagnostics.Debug.WriteLine($"[MasterDbContext] {ex.Message}: {sql}");
                }
            }
        }

        private void TryCreateConstructionTables()
        {
            // The CREATE already lists every narrative and cross-check column. Where this
            // statement creates the table, each ALTER below fails as a duplicate and is swallowed;
            // only tables made by an older CREATE gain the columns.
            var ddls = new[]
            {
                @"CREATE TABLE IF NOT EXISTS GeneralCostRegulations (
                    Code TEXT NOT NULL PRIMARY KEY,
                    DisplayName TEXT NOT NULL DEFAULT '',
                    EffectiveDate TEXT NOT NULL,
                    SortOrder INTEGER NOT NULL DEFAULT 0,
                    IsActive INTEGER NOT NULL DEFAULT 1,
                    Notes TEXT NOT NULL DEFAULT '',
                    LegalSummary TEXT NOT NULL DEFAULT '',
                    Basis31Description TEXT NOT NULL DEFAULT '',
                    Basis32Description TEXT NOT NULL DEFAULT '',
                    RegionalAdjustmentNote TEXT NOT NULL DEFAULT '',
                    TempWorksSeparate INTEGER NOT NULL DEFAULT 0,
                    RegionalFactorMin REAL NOT NULL DEFAULT 0,
                    RegionalFactorMax REAL NOT NULL DEFAULT 0,
                    CostMethodDocument TEXT NOT NULL DEFAULT '',
                    GuideRatesJson TEXT NOT NULL DEFAULT '');",

                @"CREATE TABLE IF NOT EXISTS GeneralCostRateTables (
                    Id INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
                    RegulationCode TEXT NOT NULL DEFAULT '',
                    WorkTypeKey TEXT NOT NULL DEFAULT '*',
                    Basis TEXT NOT NULL DEFAULT 'TotalDirect',
                    InterpolationMode TEXT NOT NULL DEFAULT 'Linear',
                    BracketsJson TEXT NOT NULL DEFAULT '[]',
                    SourceDocument TEXT NOT NULL DEFAULT '');",

                @"CREATE INDEX IF NOT EXISTS IX_GXDRate_Cell
                    ON GeneralCostRateTables (RegulationCode, WorkTypeKey, Basis);",

                @"CREATE INDEX IF NOT EXISTS IX_GXDRate_Regulation
                    ON GeneralCostRateTables (RegulationCode);",

                @"CREATE INDEX IF NOT EXISTS IX_GXDReg_SortOrder
                    ON GeneralCostRegulations (SortOrder);",
            };
            // Tables and indexes first, then the two ALTER loops below. The ALTERs need the table
            // to exist, which this loop has just ensured.
            foreach (var sql in ddls)
            {
                try { Database.ExecuteSqlRaw(sql); }
                catch (Exception ex)
                {
                    System.Diagnostics.Debug.WriteLine($"[MasterDbContext] {ex.Message}: {sql}");
                }
            }

            // Idempotent migrate: ALTER the 4 narrative columns onto pre-
            // existing GeneralCostRegulations rows (Basis31Description etc).
            // SQLite ADD COLUMN IF NOT EXISTS not supported, but try/catch
            // on duplicate column is the canonical SQLite idiom.
            foreach (var col in new[]
            {
                "LegalSummary",
                "Basis31Description",
                "Basis32Description",
                "RegionalAdjustmentNote",
            })
            {
                // There is no ColumnExists check here; the duplicate-column error itself ends each
                // attempt. Any other error, such as a locked file, is swallowed in the same way
                // without a log line.
                try
                {
                    // For example, "LegalSummary" produces ALTER TABLE GeneralCostRegulations ADD
                    // COLUMN LegalSummary TEXT NOT NULL DEFAULT '';.
                    Database.ExecuteSqlRaw(
                        $"ALTER TABLE GeneralCostRegulations ADD COLUMN {col} TEXT NOT NULL DEFAULT '';");
                }
                catch (Exception) { /* column already exists, ignored */ }
            }

            // Migrate the 5 new BCA-cross-check columns onto pre-existing
            // GeneralCostRegulations rows. Same try/catch idempotence pattern.
            foreach (var (col, decl) in new[]
            {
                ("TempWorksSeparate",  "INTEGER NOT NULL DEFAULT 0"),
                ("RegionalFactorMin",  "REAL NOT NULL DEFAULT 0"),
                ("RegionalFactorMax",  "REAL NOT NULL DEFAULT 0"),
                ("CostMethodDocument", "TEXT NOT NULL DEFAULT ''"),
                ("GuideRatesJson",     "TEXT NOT NULL DEFAULT ''"),
            })
            {
                // Column types vary, so each pair carries its own declaration. The non-null
                // defaults let SQLite add these NOT NULL columns to a table that already holds
                // rows.
                try
                {
                    Database.ExecuteSqlRaw(
                        $"ALTER TABLE GeneralCostRegulations ADD COLUMN {col} {decl};");
                }
                catch (Exception) { /* column already exists, ignored */ }
            }
        }

        private void TryCreateOtherCostTables()
        {
            // Besides the three other-cost tables, this list also creates
            // InsuranceConstructionRates and its indexes, so the insurance table is built whenever
            // this helper runs. OtherCostDefinitions defaults DefaultVatRate to 0.1 and
            // MethodValue to 2.
            var ddls = new[]
            {
                @"CREATE TABLE IF NOT EXISTS OtherCostDefinitions (
                    Code TEXT NOT NULL PRIMARY KEY,
                    Name TEXT NOT NULL DEFAULT '',
                    Category TEXT NOT NULL DEFAULT 'Khác',
                    MethodValue INTEGER NOT NULL DEFAULT 2,
                    BasisType TEXT NOT NULL DEFAULT 'G_XD',
                    DefaultVatRate REAL NOT NULL DEFAULT 0.1,
                    DefaultActive INTEGER NOT NULL DEFAULT 1,
                    SortOrder INTEGER NOT NULL DEFAULT 0,
                    IsBuiltIn INTEGER NOT NULL DEFAULT 1,
                    Notes TEXT NOT NULL DEFAULT '');",

                @"CREATE TABLE IF NOT EXISTS OtherCostRegulations (
                    Code TEXT NOT NULL PRIMARY KEY,
                    DisplayName TEXT NOT NULL DEFAULT '',
                    EffectiveDate TEXT NOT NULL,
                    SortOrder INTEGER NOT NULL DEFAULT 0,
                    IsActive INTEGER NOT NULL DEFAULT 1,
                    Notes TEXT NOT NULL DEFAULT '');",

                @"CREATE TABLE IF NOT EXISTS OtherCostRateTables (
                    Id INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
                    RegulationCode TEXT NOT NULL DEFAULT '',
                    WorkTypeKey TEXT NOT NULL DEFAULT '*',
                    OtherCostCode TEXT NOT NULL DEFAULT '',
                    InterpolationMode TEXT NOT NULL DEFAULT 'Linear',
                    BracketsJson TEXT NOT NULL DEFAULT '[]',
                    SourceDocument TEXT NOT NULL DEFAULT '');",

                @"CREATE INDEX IF NOT EXISTS IX_OtherCostRate_Cell
                    ON OtherCostRateTables
                    (RegulationCode, WorkTypeKey, OtherCostCode);",

                @"CREATE INDEX IF NOT EXISTS IX_OtherCostRate_Regulation
                    ON OtherCostRateTables (RegulationCode);",

                @"CREATE INDEX IF NOT EXISTS IX_OtherCostReg_SortOrder
                    ON OtherCostRegulations (SortOrder);",

                @"CREATE INDEX IF NOT EXISTS IX_OtherCostDef_SortOrder
                    ON OtherCostDefinitions (SortOrder);",

                // ── InsuranceConstructionRates — BHCTXD per ND 67/2023 Phụ lục II ──
                // Computed cols (Share, RateFactor) are NOT stored — they
                // are computed at runtime from InstallationShareValue and
                // RatePerMille.
                @"CREATE TABLE IF NOT EXISTS InsuranceConstructionRates (
                    Id INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
                    RegulationCode TEXT NOT NULL DEFAULT 'ND67-2023',
                    InstallationShareValue INTEGER NOT NULL DEFAULT 0,
                    ClassCode TEXT NOT NULL DEFAULT '',
                    GroupName TEXT NOT NULL DEFAULT '',
                    WorkTypeName TEXT NOT NULL DEFAULT '',
                    RatePerMille REAL NOT NULL DEFAULT 0,
                    DeductibleType TEXT NOT NULL DEFAULT 'M',
                    Notes TEXT NOT NULL DEFAULT '',
                    SortOrder INTEGER NOT NULL DEFAULT 0);",

                @"CREATE INDEX IF NOT EXISTS IX_InsConstrRate_RegShare
                    ON InsuranceConstructionRates
                    (RegulationCode, InstallationShareValue);",

                @"CREATE INDEX IF NOT EXISTS IX_InsConstrRate_Class
                    ON InsuranceConstructionRates (ClassCode);",
            };
            // Each statement runs and fails on its own. If the insurance table's CREATE fails, its
            // two indexes then fail too and are logged.
            foreach (var sql in ddls)
            {
                try { Database.ExecuteSqlRaw(sql); }
                catch (Exception ex)
                {
                    System.Diagnostics.Debug.WriteLine($"[MasterDbContext] {ex.Message}: {sql}");
                }
            }
        }

        private void TryCreateMixDesignTables()
        {
            // ShortCode is the primary key. Type defaults to 'Concrete', Unit to 'm³' and
            // ComponentsJson to '[]'. SandKind appears both here and in MigrateSchema's column
            // list, so files created before and after it was introduced both end up with the
            // column.
            var ddls = new[]
            {
                @"CREATE TABLE IF NOT EXISTS MixDesigns (
                    ShortCode TEXT NOT NULL PRIMARY KEY,
                    OfficialCode TEXT NOT NULL DEFAULT '',
                    Name TEXT NOT NULL DEFAULT '',
                    Type TEXT NOT NULL DEFAULT 'Concrete',
                    Unit TEXT NOT NULL DEFAULT 'm³',
                    CementType TEXT NOT NULL DEFAULT '',
                    Slump TEXT NOT NULL DEFAULT '',
                    AggregateSize TEXT NOT NULL DEFAULT '',
                    Grade TEXT NOT NULL DEFAULT '',
                    SandKind TEXT NOT NULL DEFAULT '',
                    RegulationCode TEXT NOT NULL DEFAULT 'TT12-2021',
                    EffectiveDate TEXT NOT NULL DEFAULT '2021-08-31',
                    ComponentsJson TEXT NOT NULL DEFAULT '[]',
                    IsActive INTEGER NOT NULL DEFAULT 1,
                    Notes TEXT NOT NULL DEFAULT '',
                    CreatedAt TEXT NOT NULL DEFAULT '',
                    UpdatedAt TEXT NOT NULL DEFAULT '');",

                @"CREATE INDEX IF NOT EXISTS IX_MixDesign_OfficialCode
                    ON MixDesigns (OfficialCode);",

                @"CREATE INDEX IF NOT EXISTS IX_MixDesign_TypeCement
                    ON MixDesigns (Type, CementType);",

                @"CREATE INDEX IF NOT EXISTS IX_MixDesign_Regulation
                    ON MixDesigns (RegulationCode);",

                @"CREATE INDEX IF NOT EXISTS IX_MixDesign_Active
                    ON MixDesigns (IsActive);",
            };
            // Table first, then the four indexes. Failures are logged per statement.
            foreach (var sql in ddls)
            {
                try { Database.ExecuteSqlRaw(sql); }
                catch (Exception ex)
                {
                    System.Diagnostics.Debug.WriteLine($"[MasterDbContext] {ex.Message}: {sql}");
                }
            }
        }

        /// <summary>
        /// Serves as the existence test for MigrateSchema's column ALTERs and for the legacy drop.
        /// Table and column names come from fixed lists in this class.
        /// </summary>
        private bool ColumnExists(string tableName, string columnName)
        {
            try
            {
                var conn = Database.GetDbConnection();
                if (conn.State != System.Data.ConnectionState.Open) conn.Open();
                using var cmd = conn.CreateCommand();
                cmd.CommandText = $"PRAGMA table_info({tableName});";
                using var r = cmd.ExecuteReader();
                while (r.Read())
                {
                    // The comparison ignores case, matching SQLite's case-insensitive column
                    // names; asking for 'aliasid' finds 'AliasId'.
                    if (string.Equals(r.GetString(1), columnName, System.StringComparison.OrdinalIgnoreCase))
                        return true;
                }
                // Reached when no row matched. The catch below also maps any error to false, so
                // callers cannot tell an absent column from a failed check.
                return false;
            }
            catch { return false; }
        }

        /// <summary>
        /// Static helper: ensure folder exists, run EnsureCreated + WAL mode.
        /// RAII: Caller responsible for keeping context alive while used.
        /// </summary>
        public static MasterDbContext OpenOrCreate(string dbPath)
        {
            // For a bare file name such as 'master.db', GetDirectoryName returns an empty string,
            // and for a root path it returns null. Both skip folder creation and leave the path to
            // SQLite.
            var dir = System.IO.Path.GetDirectoryName(dbPath);
            if (!string.IsNullOrEmpty(dir) && !System.IO.Directory.Exists(dir))
                System.IO.Directory.CreateDirectory(dir);

            // The context is built before any schema work so the catch below can dispose it if
            // that work fails.
            var ctx = new MasterDbContext(dbPath);
            try
            {
                // On a file with no tables, EnsureCreated builds every mapped table with its named
                // indexes. On a file that already has tables it adds nothing, which is why
                // MigrateSchema must follow.
                ctx.Database.EnsureCreated();
                // Schema migration: new columns PriceEntries
                // (ResourceId, AliasId, TechnicalStandard, Specification,
                // Origin, CommercialTerms, ...). EnsureCreated does NOT
                // auto-ALTER existing SQLite tables, so without these
                // ALTER TABLE statements INSERT into PriceEntries fails
                // with "no column named ...". Idempotent via ColumnExists().
                ctx.MigrateSchema();
            }
            catch
            {
                // nếu schema migration fail, đóng DB ngay để không để lộ file
                // rỗng/partial-schema cho caller sử dụng.
                try { ctx.Dispose(); } catch { /* ignored */ }
                // Rethrows the original exception with its stack trace after the context is
                // disposed, so the caller never receives a half-initialised instance. Disposing
                // here also runs Checkpoint through the Dispose override.
                throw;
            }

             // WAL + sync NORMAL + periodic checkpoint
             try
             {
                 // journal_mode=WAL is recorded in the database file itself and stays in effect
                 // for later connections. It is set only after schema work has succeeded.
                 ctx.Database.ExecuteSqlRaw("PRAGMA journal_mode=WAL;");
                 // In WAL mode, synchronous=NORMAL skips the sync on each commit and syncs at
                 // checkpoints. A power loss can drop the most recent commits but leaves the file
                 // consistent.
                 ctx.Database.ExecuteSqlRaw("PRAGMA synchronous=NORMAL;");
                 // SQLite checkpoints automatically once the WAL reaches 100 pages, which keeps
                 // the -wal file small between explicit Checkpoint calls.
                 ctx.Database.ExecuteSqlRaw("PRAGMA wal_autocheckpoint=100;");
             }
             catch (Exception ex)
             {
                 System.Diagnostics.Debug.WriteLine($"WAL cfg: {ex.Message}");
             }

            // The caller owns the returned context and must dispose it. Disposal checkpoints the
            // WAL.
            return ctx;
        }

        /// <summary>
        /// Flush WAL → DB file so an external scan/copy sees the
        /// up-to-date rows. PRAGMA TRUNCATE truncates the -wal at
        /// end, so the master file becomes self-contained. Idempotent.
        /// </summary>
        public void Checkpoint()
        {
            try
            {
                // TRUNCATE copies every WAL frame into the main file and then resets the -wal file
                // to zero bytes. If readers or writers prevent a full checkpoint, it does not
                // complete.
                Database.ExecuteSqlRaw("PRAGMA wal_checkpoint(TRUNCATE);");
            }
            catch (Exception ex)
            {
                // Rows left in the WAL after a failed checkpoint are still read by SQLite. Only
                // the standalone main file lags behind.
                System.Diagnostics.Debug.WriteLine($"Checkpoint: {ex.Message}");
            }
        }

        /// <summary>
        /// Flushes the WAL to the main DB file before the context is
        /// disposed. Without this, nếu caller quên Checkpoint() sau
        /// SaveChanges, the <c>-wal</c> + <c>-shm</c> files remain.
        /// </summary>
        public override void Dispose()
        {
            // Checkpoint must run before base.Dispose, because the Database facade cannot be used
            // after disposal. The surrounding try guards against anything Checkpoint itself lets
            // through.
            try { Checkpoint(); } catch { /* ignored */ }
            // Releases the connection. With Pooling=False in the connection string, the file
            // handle is closed rather than returned to a pool.
            base.Dispose();
        }

        public override System.Threading.Tasks.ValueTask DisposeAsync()
        {
            // The checkpoint runs synchronously on the calling thread before the asynchronous base
            // disposal begins.
            try { Checkpoint(); } catch { /* ignored */ }
            return base.DisposeAsync();
        }

        // ── v10.1 — LaborPricingService (TT 13/2021 6-group labor wage table) ──
        public DbSet<GalvoFen.Models.LaborPriceGroupEntity> LaborPriceGroups
            => Set<GalvoFen.Models.LaborPriceGroupEntity>();
        /// <summary>
        /// EF Core conventions take table names from these DbSet property names, which is why the
        /// DDL below creates LaborPriceGroups, LaborCoefProfiles and LaborGroupMappings under
        /// exactly those names.
        /// </summary>
        public DbSet<GalvoFen.Models.LaborCoefProfileEntity> LaborCoefProfiles
            => Set<GalvoFen.Models.LaborCoefProfileEntity>();
        public DbSet<GalvoFen.Models.LaborGroupMappingEntity> LaborGroupMappings
            => Set<GalvoFen.Models.LaborGroupMappingEntity>();

        /// <summary>
        /// Internal so it can be called from within the assembly as well as from MigrateSchema. IF
        /// NOT EXISTS lets repeated calls succeed.
        /// </summary>
        internal void TryCreateLaborPricingTables()
        {
            // All three tables use a text Id primary key and carry RegulationCode, defaulting to
            // 'TT13/2021'. Each index leads with RegulationCode, so rows for one regulation are
            // found by Code or GroupKey.
            string[] ddls =
            {
                @"CREATE TABLE IF NOT EXISTS LaborPriceGroups (
                    Id TEXT NOT NULL PRIMARY KEY,
                    RegulationCode TEXT NOT NULL DEFAULT 'TT13/2021',
                    Code TEXT NOT NULL DEFAULT '',
                    Name TEXT NOT NULL DEFAULT '',
                    SourceLabel TEXT NOT NULL DEFAULT '',
                    RangesJson TEXT NOT NULL DEFAULT '{{}}',
                    EffectiveDate TEXT NOT NULL);",

                @"CREATE TABLE IF NOT EXISTS LaborCoefProfiles (
                    Id TEXT NOT NULL PRIMARY KEY,
                    RegulationCode TEXT NOT NULL DEFAULT 'TT13/2021',
                    Code TEXT NOT NULL DEFAULT '',
                    Name TEXT NOT NULL DEFAULT '',
                    AvgGradeText TEXT NOT NULL DEFAULT '',
                    AvgGrade REAL NOT NULL DEFAULT 0,
                    MaxGrade INTEGER NOT NULL DEFAULT 0,
                    AvgCoef REAL NOT NULL DEFAULT 1,
                    ScaleJson TEXT NOT NULL DEFAULT '{{}}',
                    EffectiveDate TEXT NOT NULL);",

                @"CREATE TABLE IF NOT EXISTS LaborGroupMappings (
                    Id TEXT NOT NULL PRIMARY KEY,
                    RegulationCode TEXT NOT NULL DEFAULT 'TT13/2021',
                    GroupKey TEXT NOT NULL DEFAULT '',
                    Label TEXT NOT NULL DEFAULT '',
                    PriceGroupCode TEXT NOT NULL DEFAULT '',
                    CoefProfileCode TEXT NOT NULL DEFAULT '',
                    IsDefault INTEGER NOT NULL DEFAULT 0,
                    IsMachineOperator INTEGER NOT NULL DEFAULT 0);",

                @"CREATE INDEX IF NOT EXISTS IX_LaborPriceGroup_Reg
                    ON LaborPriceGroups (RegulationCode, Code);",

                @"CREATE INDEX IF NOT EXISTS IX_LaborCoefProfile_Reg
                    ON LaborCoefProfiles (RegulationCode, Code);",

                @"CREATE INDEX IF NOT EXISTS IX_LaborGroupMapping_Reg
                    ON LaborGroupMappings (RegulationCode, GroupKey);",
            };
            // Each statement runs separately. A failure is logged and the loop continues.
            foreach (var sql in ddls)
            {
                try { Database.ExecuteSqlRaw(sql); }
                catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"[MasterDbContext] {ex.Message}: {sql}"); }
            }
        }

        // ── v10.2 — MachineShiftSpec (TT 13/2021 Phụ lục VI, Hao phí máy) ────
        public DbSet<GalvoFen.Models.MachineShiftSpecEntity> MachineShiftSpecs
            => Set<GalvoFen.Models.MachineShiftSpecEntity>();

        internal void TryCreateMachineShiftTables()
        {
            // One table plus its index. Fuels and operators are stored as JSON arrays defaulting
            // to '[]'. EffectiveDate has no default, so every insert must set it. The table name
            // matches the MachineShiftSpecs property, which EF uses by convention.
            string[] ddls =
            {
                @"CREATE TABLE IF NOT EXISTS MachineShiftSpecs (
                    Id TEXT NOT NULL PRIMARY KEY,
                    RegulationCode TEXT NOT NULL DEFAULT 'TT13/2021',
                    Code TEXT NOT NULL DEFAULT '',
                    Name TEXT NOT NULL DEFAULT '',
                    GroupName TEXT NOT NULL DEFAULT '',
                    FullName TEXT NOT NULL DEFAULT '',
                    Chapter INTEGER NOT NULL DEFAULT 1,
                    Nca INTEGER NOT NULL DEFAULT 0,
                    Dkh REAL NOT NULL DEFAULT 0,
                    Dsc REAL NOT NULL DEFAULT 0,
                    Gk REAL NOT NULL DEFAULT 0,
                    G REAL NOT NULL DEFAULT 0,
                    FuelsJson TEXT NOT NULL DEFAULT '[]',
                    OperatorsJson TEXT NOT NULL DEFAULT '[]',
                    EffectiveDate TEXT NOT NULL);",

                @"CREATE INDEX IF NOT EXISTS IX_MachineShiftSpec_Reg
                    ON MachineShiftSpecs (RegulationCode, Code);",
            };
            // Same per-statement try and log pattern as the other helpers.
            foreach (var sql in ddls)
            {
                try { Database.ExecuteSqlRaw(sql); }
                catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"[MasterDbContext] {ex.Message}: {sql}"); }
            }
        }

        // ── v8 ProvincePricePackage tables (Master v2 provincial pricing) ─────
        public DbSet<ProvincePricePackage> ProvincePricePackages => Set<ProvincePricePackage>();

        private void TryCreateProvincePriceTables()
        {
            // ProvincePricePackages is keyed by a text Id and indexed by ProvinceCode, and
            // EffectiveTo is its only nullable column. The third statement indexes PriceEntries
            // rather than the package table, so it needs PriceEntries and its PackageId column to
            // exist. If it fails, the error is logged and the other two statements are unaffected.
            var ddls = new[]
            {
                @"CREATE TABLE IF NOT EXISTS ProvincePricePackages (
                    Id TEXT NOT NULL PRIMARY KEY,
                    ProvinceCode TEXT NOT NULL DEFAULT '',
                    ProvinceName TEXT NOT NULL DEFAULT '',
                    PriceKy TEXT NOT NULL DEFAULT '',
                    SourceDocument TEXT NOT NULL DEFAULT '',
                    EffectiveFrom TEXT NOT NULL DEFAULT '',
                    EffectiveTo TEXT NULL,
                    EntryCount INTEGER NOT NULL DEFAULT 0,
                    SchemaVersion INTEGER NOT NULL DEFAULT 1,
                    InstalledAtUtc TEXT NOT NULL DEFAULT '',
                    PackageHash TEXT NOT NULL DEFAULT '');",

                @"CREATE INDEX IF NOT EXISTS IX_PricePackage_Province
                    ON ProvincePricePackages (ProvinceCode);",

                @"CREATE INDEX IF NOT EXISTS IX_Price_PackageId
                    ON PriceEntries (PackageId);",
            };
            // Runs after the PriceEntries column ALTERs in MigrateSchema, so the PriceEntries
            // index here sees the table in its migrated shape.
            foreach (var sql in ddls)
            {
                try { Database.ExecuteSqlRaw(sql); }
                catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"[MasterDbContext] {ex.Message}: {sql}"); }
            }
        }

    }
}
