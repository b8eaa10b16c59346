using System;
using System.IO;
using Microsoft.EntityFrameworkCore;
using GalvoFen.Services;
using GalvoFen.Services.Estimates;

namespace GalvoFen.Services;

/// <summary>
/// Singleton quản lý toàn bộ state của phiên làm việc Dự toán.
///
/// Giữ:
///   - DB projectfile (dữ liệu dự toán, project mở/lưu);
///   - master.db (dùng chung cho mọi project, lấy từ App.SharedMasterDb);
///   - các dịch vụ giá / tài nguyên / alias dựng trên master.db;
///   - NormLibrary (thư viện định mức, gắn master DB).
///
/// Lifecycle:
///   var ctx = EstimateContext.Instance;
///   ctx.Initialize("path/to/project.estproj");
///   // khi đổi project: ctx.Dispose(); ctx.Initialize(newPath);
/// </summary>
public class EstimateContext : IDisposable
{
    /// <summary>
    /// Lazy gives one thread-safe instance, and the private constructor blocks any other.
    /// </summary>
    private static readonly Lazy<EstimateContext> _instance =
        new(() => new EstimateContext());
    public static EstimateContext Instance => _instance.Value;

    /// <summary>Database dữ liệu dự toán (file project).</summary>
    public EstimateDbContext Db { get; private set; } = null!;

    /// <summary>DB dùng chung (master.db). Singleton từ App.SharedMasterDb.</summary>
    public MasterDbContext MasterDb { get; private set; } = null!;

    /// <summary>Catalog giá dùng chung từ master.db qua EF.</summary>
    public PriceCatalogService PriceService { get; private set; } = null!;

    /// <summary>Norm library: thư viện định mức, gắn master DB.</summary>
    public NormLibraryService NormLibrary { get; private set; } = null!;

    /// <summary>PriceIndex: index giá theo năm/khu vực (master.db).</summary>
    public PriceIndexService PriceIndexService { get; private set; } = null!;

    /// <summary>Dịch vụ danh mục tài nguyên chuẩn (L/M codes).</summary>
    public ResourceMasterService ResourceMasterService { get; private set; } = null!;

    /// <summary>Dịch vụ alias tài nguyên (map code khác nhau cùng bản chất).</summary>
    public ResourceAliasService AliasService { get; private set; } = null!;

    /// <summary>V-code: match catalog tài nguyên đang dùng.</summary>
    public VCodeMatchService VCodeMatch { get; private set; } = null!;

    /// <summary>V-code: cache aliases giá từ master.db.</summary>
    public VCodeAliasMapService AliasMapService { get; private set; } = null!;

    /// <summary>Dịch vụ resolve tài nguyên cho estimate items.</summary>
    public GalvoFen.Services.Estimates.ItemResourceService ItemResourceService { get; private set; } = null!;

    public bool IsInitialized { get; private set; }

    /// <summary>Project đang được mở (nullable — chưa có project là hợp lệ).</summary>
    public ProjectContext? ProjectContext { get; private set; }

    /// <summary>Đường dẫn project đang làm việc (*.estproj). Rỗng nếu chưa chọn project.</summary>
    public string DatabasePath { get; private set; } = "";

    private EstimateContext() { }

    /// <summary>
    /// Publishes the process-wide catalogues the estimate engine reads through their Instance
    /// properties (labour price levels, machine shift specs and rates) on <paramref name="master"/>
    /// and loads its mix designs into the engine. Called on every initialize and after a master
    /// DB reset, so they never read a disposed database; a failure leaves the engine with the
    /// prices it already has.
    /// </summary>
    public static void PublishEngineCatalogs(MasterDbContext master)
    {
        if (master == null) return;
        try
        {
            LaborPricingCatalog.Instance = new LaborPricingCatalog(master);
            MachineShiftSpecCatalog.Instance = new MachineShiftSpecCatalog(master);
            MachineShiftRateService.Instance = new MachineShiftRateService(
                MachineShiftSpecCatalog.Instance, LaborPricingCatalog.Instance);
        }
        catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"[Estimate] Rate catalogues: {ex.Message}"); }
        try { new MixDesignService(master).LoadIntoEngine(EstimateService.Instance); }
        catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"[Estimate] Mix designs: {ex.Message}"); }
    }

    /// <summary>
    /// Khởi tạo context với project cho sẵn.
    /// DatabasePath được lấy từ projectCtx.DataDbPath.
    /// </summary>
    public void Initialize(ProjectContext projectCtx)
    {
        // Passing the same ProjectContext again is a no-op; passing a different one disposes the
        // current project's resources and rebuilds every service.
        if (projectCtx == null) throw new ArgumentNullException(nameof(projectCtx));

        // Nếu đã init, đóng DB + NormLibrary cũ trước khi mở project mới.
        if (IsInitialized && ProjectContext != projectCtx)
            DisposeProjectResources();
        else if (IsInitialized)
            return;

        ProjectContext = projectCtx;
        InitializeCore(projectCtx.DataDbPath, masterDbPath: null);
    }

    /// <summary>
    /// Khởi tạo context từ file .estproj tại dbPath (legacy path — không gắn ProjectContext).
    /// </summary>
    public void Initialize(string? dbPath = null, string? masterDbPath = null)
    {
        // This overload never reopens. Once initialized, a new path is ignored until Dispose is
        // called.
        if (IsInitialized) return;
        InitializeCore(dbPath, masterDbPath);
    }

    private void InitializeCore(string? dbPath, string? masterDbPath)
    {
        string baseDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "GalvoFen");
        // The folder is created before defaulting so the demo project file and master.db path
        // resolve under Documents.
        Directory.CreateDirectory(baseDir);

        if (dbPath == null)
            dbPath = Path.Combine(baseDir, "demo_project.estproj");

        if (masterDbPath == null)
            masterDbPath = Path.Combine(baseDir, "master.db");

        DatabasePath = dbPath;

        // 1) Project file (.estproj) — mở/tạo file project.
        MasterDb = App.SharedMasterDb
                   ?? throw new InvalidOperationException(
                       "App.SharedMasterDb chưa khởi tạo. Đảm bảo gọi sau App.OnStartup.");
        // A missing project file is created instead of opened, so any non-null path produces a
        // database.
        Db = File.Exists(dbPath)
            ? EstimateDbContext.OpenProjectFile(dbPath)
            : EstimateDbContext.CreateNewProjectFile(dbPath);
        // A checkpoint with TRUNCATE merges the WAL into the main file and empties it; a failure
        // is only logged and does not stop opening.
        try { Db.Database.ExecuteSqlRaw("PRAGMA wal_checkpoint(TRUNCATE);"); }
        catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"Warning: {ex.Message}"); }

        // Đọc kích thước file sau WAL checkpoint.
        try { if (File.Exists(dbPath)) _ = new FileInfo(dbPath).Length; } catch { }

        // 2) Cache alias V-code trước, rồi dựng các dịch vụ giá / tài nguyên trên master.db.
        AliasMapService = new VCodeAliasMapService(MasterDb);
        // The alias cache must be loaded before PriceCatalogService is built, because that service
        // takes it as a dependency.
        AliasMapService.EnsureCacheLoaded();
        PriceService = new PriceCatalogService(MasterDb, AliasMapService);
        PriceIndexService = new PriceIndexService(MasterDb);
        ResourceMasterService = new ResourceMasterService(MasterDb);
        // Hard rule: bắt buộc cache loaded TRƯỚC khi giải quyết bất kỳ mã nào.
        ResourceMasterService.EnsureCacheLoaded();
        AliasService = new ResourceAliasService(MasterDb);
        // VCodeMatch gets a snapshot of active resources taken once here; later changes to master
        // data are not seen until the next initialize.
        VCodeMatch = new VCodeMatchService(ResourceMasterService.GetAllActive());

        // 3) Norm library (LOAD THỨ CUỐI).
        NormLibrary = new NormLibraryService(masterDbPath);
        ItemResourceService = new GalvoFen.Services.Estimates.ItemResourceService(PriceService, ResourceMasterService);

        PublishEngineCatalogs(MasterDb);

        // LoadTestData has an empty body, so an empty norm library stays empty.
        if (NormLibrary.MasterCount == 0)
            LoadTestData();

        // Attach DB CUỐI CÙNG (sau khi master đã load xong)
        NormLibrary.AttachProject(MasterDb);

        // Seed định mức công ty vào thư viện.
        try { new CompanyNormStore().SeedIntoLibrary(NormLibrary); }
        catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"[CompanyNorm] Seed failed: {ex.Message}"); }

        // Inject NormLibrary into NormCodeAutoCompleteBehavior and NormCodeComboBoxBehavior
        Behaviors.NormCodeAutoCompleteBehavior.InjectNormLibrary(NormLibrary);
        Behaviors.NormCodeComboBoxBehavior.InjectNormLibrary(NormLibrary);

        // Set only after every step has succeeded; an exception partway through leaves
        // IsInitialized false, so a later call retries.
        IsInitialized = true;
    }

    private void LoadTestData()
    {
    }

    /// <summary>
    /// Steps run in a fixed order: checkpoint, close, dispose, clear pools. Closing and clearing
    /// pools release the SQLite file handle so the project file can be reopened or moved.
    /// </summary>
    private void DisposeProjectResources()
    {
        // Checkpoint WAL trước khi đổi file — đảm bảo không mất dữ liệu
        if (Db != null)
        {
            try { Db.Database.ExecuteSqlRaw("PRAGMA wal_checkpoint(TRUNCATE);"); }
            catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"Warning: {ex.Message}"); }
            // Close connection TRƯỚC khi dispose — giải phóng file lock
            try { Db.Database.GetDbConnection().Close(); }
            catch { }
            Db.Dispose();
            Db = null!;
            // Clear SQLite ADO.NET pool để release file handle ngay lập tức
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        }
        // KHÔNG dispose MasterDb (singleton of App)
        PriceService = null!;
        PriceIndexService = null!;
        ResourceMasterService = null!;
        ItemResourceService = null!;
        NormLibrary = null!;
        ProjectContext = null;
        IsInitialized = false;
    }

    /// <summary>Đóng toàn bộ connection / DB local khi thoát ứng dụng.</summary>
    public void Dispose()
    {
        DisposeProjectResources();
        // Only the reference is dropped; the App owns the shared master context.
        MasterDb = null!;
        // SharedMasterDb nằm trong App — không dispose ở đây
    }
}
