/*
 * Declares the service contracts the application is built from. Most asynchronous methods return a
 * Result or Result<T>, so a failure reaches the caller as a value carrying a message and an
 * optional code, and every asynchronous method takes an optional cancellation token. Several
 * contracts work in two steps: a scan or plan produces a value that the caller approves and hands
 * back to a second method that acts on it. A move reports a Guid that a later undo call takes.
 */
using NorleLin.Core.Enums;
using NorleLin.Core.Models;
using NorleLin.Core.Results;

namespace NorleLin.Core.Abstractions;

public interface ISystemHealthProvider
{
    Task<Result<SystemHealthSnapshot>> CaptureAsync(CancellationToken cancellationToken = default);
}

/// <summary>
/// Extends IDisposable, so the caller is expected to dispose the monitor once it stops watching.
/// </summary>
public interface IPerformanceMonitor : IDisposable
{
    /// <summary>
    /// Samples arrive through an async sequence read with await foreach; the interval sets the
    /// spacing the caller asks for.
    /// </summary>
    IAsyncEnumerable<PerformanceSample> WatchAsync(TimeSpan interval, CancellationToken cancellationToken = default);
}

public interface ISmartReader
{
    Task<Result<IReadOnlyList<SmartStatus>>> ReadAsync(CancellationToken cancellationToken = default);
}

public interface IBatteryReader
{
    Task<Result<BatteryStatus>> ReadAsync(CancellationToken cancellationToken = default);
}

public interface IBenchmarkService
{
    Task<Result<BenchmarkResult>> RunAsync(IProgress<string>? progress = null, CancellationToken cancellationToken = default);
}

public interface IReportExporter
{
    Task<Result> ExportPdfAsync(string destinationPath, SystemReport report, CancellationToken cancellationToken = default);
}

public interface IBiosReader
{
    Task<Result<BiosInfo>> ReadAsync(CancellationToken cancellationToken = default);
}

public interface IStartupManager
{
    Task<Result<IReadOnlyList<StartupEntry>>> GetEntriesAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes an entry as returned by GetEntriesAsync; the bool is the wanted state, not a toggle.
    /// </summary>
    Task<Result> SetEnabledAsync(StartupEntry entry, bool enabled, CancellationToken cancellationToken = default);
}

public interface IWindowsServiceInspector
{
    Task<Result<IReadOnlyList<WindowsServiceInfo>>> GetServicesAsync(CancellationToken cancellationToken = default);
}

public interface IInstalledAppsProvider
{
    Task<Result<IReadOnlyList<InstalledApp>>> GetAppsAsync(CancellationToken cancellationToken = default);
}

public interface IRestorePointService
{
    /// <summary>
    /// Wraps the bool in a Result so that a failed query stays distinct from restore points that
    /// are simply turned off.
    /// </summary>
    Task<Result<bool>> IsEnabledAsync(CancellationToken cancellationToken = default);

    Task<Result> CreateAsync(string description, CancellationToken cancellationToken = default);
}

public interface IStorageAnalyzer
{
    Task<Result<StorageAnalysisResult>> AnalyzeAsync(
        StorageScanOptions options,
        IProgress<ScanProgress>? progress = null,
        CancellationToken cancellationToken = default);
}

public interface IDuplicateFinder
{
    Task<Result<IReadOnlyList<DuplicateGroup>>> FindAsync(
        StorageScanOptions options,
        IProgress<ScanProgress>? progress = null,
        CancellationToken cancellationToken = default);
}

public interface IFileClassifier
{
    /// <summary>
    /// Synchronous: it works from the arguments alone, so callers can classify entries they have
    /// already listed without opening the file again.
    /// </summary>
    FileCategory Classify(string fileName, long sizeBytes);

    /// <summary>
    /// FileClassifier falls back to a fixed name for categories that have no folder of their own,
    /// such as Unknown.
    /// </summary>
    string GetFolderName(FileCategory category);
}

public interface IFileOrganizerService
{
    Task<Result<OrganizationPlan>> PlanAsync(
        string folderPath,
        IProgress<ScanProgress>? progress = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Expects the plan PlanAsync returned, once the user has approved it; the report carries the
    /// PlanId that UndoAsync takes.
    /// </summary>
    Task<Result<OrganizationReport>> ApplyAsync(
        OrganizationPlan approvedPlan,
        IProgress<ScanProgress>? progress = null,
        CancellationToken cancellationToken = default);

    Task<Result<OrganizationReport>> UndoAsync(Guid planId, CancellationToken cancellationToken = default);

    Task<Result<IReadOnlyList<OrganizationReport>>> GetUndoableOperationsAsync(CancellationToken cancellationToken = default);
}

public interface IFileExplorerService
{
    Task<Result<IReadOnlyList<FolderEntry>>> GetStartLocationsAsync(CancellationToken cancellationToken = default);

    Task<Result<FolderContent>> ListAsync(string path, CancellationToken cancellationToken = default);

    Task<Result> CreateFolderAsync(string parentPath, string name, CancellationToken cancellationToken = default);

    Task<Result> RenameAsync(string path, string newName, CancellationToken cancellationToken = default);

    /// <summary>
    /// In FileExplorerService, refused items are listed in the report's Failures while the rest
    /// still move, and the report's PlanId is the operationId that UndoAsync takes.
    /// </summary>
    Task<Result<OrganizationReport>> MoveAsync(
        IReadOnlyList<string> paths,
        string destinationFolder,
        CancellationToken cancellationToken = default);

    Task<Result<OrganizationReport>> UndoAsync(Guid operationId, CancellationToken cancellationToken = default);
}

public interface IDriverScannerService
{
    Task<Result<IReadOnlyList<DriverInfo>>> ScanAsync(
        IProgress<ScanProgress>? progress = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns null when no support address is known for the driver.
    /// </summary>
    Uri? GetManufacturerSupportUrl(DriverInfo driver);
}

public interface ISystemRepairService
{
    /// <summary>
    /// Synchronous, so the description can be shown before ExecuteAsync runs the tool.
    /// </summary>
    RepairOperationDescription Describe(RepairOperationKind kind);

    Task<Result<RepairReport>> ExecuteAsync(
        RepairOperationKind kind,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default);
}

public interface IUpdateService
{
    Task<Result<UpdateInfo>> CheckAsync(CancellationToken cancellationToken = default);
}

public interface IPathSafetyGuard
{
    /// <summary>Success when the file may be deleted by a cleaning.</summary>
    Result EnsureDeletable(string? path);

    /// <summary>Success when the file may be moved from source to destination.</summary>
    Result EnsureMovable(string? sourcePath, string? destinationPath);

    /// <summary>True when cleanup must never descend into this folder.</summary>
    bool IsProtected(string path);
}

public interface IPrivilegeService
{
    bool IsElevated { get; }

    /// <summary>Success when elevated; otherwise a failure naming the operation.</summary>
    Result EnsureElevated(string operation);
}

public interface IHistoryReader
{
    /// <summary>The recorded operations, newest first.</summary>
    Task<Result<IReadOnlyList<HistoryEntry>>> ReadAsync(CancellationToken cancellationToken = default);

    Task<Result> ClearAsync(CancellationToken cancellationToken = default);
}

public interface ICleaningService
{
    /// <summary>
    /// Only the listed categories are scanned; the CleaningScanResult it returns is what CleanAsync
    /// takes once the user approves it.
    /// </summary>
    Task<Result<CleaningScanResult>> ScanAsync(
        IReadOnlyCollection<CleaningCategory> categories,
        IProgress<ScanProgress>? progress = null,
        CancellationToken cancellationToken = default);

    Task<Result<CleaningReport>> CleanAsync(
        CleaningScanResult approvedScan,
        IProgress<ScanProgress>? progress = null,
        CancellationToken cancellationToken = default);
}

public interface ICleaningTargetProvider
{
    CleaningCategory Category { get; }

    string DisplayName { get; }

    string Description { get; }

    /// <summary>The existing directories whose files this target may delete.</summary>
    IReadOnlyList<string> GetTargetDirectories();
}

public interface IBrowserDataCleaner
{
    /// <summary>Display names of the browsers that have a process running.</summary>
    Task<Result<IReadOnlyList<string>>> GetRunningBrowsersAsync(CancellationToken cancellationToken = default);

    Task<Result<IReadOnlyList<BrowserProfileScan>>> ScanAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes profile scans from ScanAsync that the user approved; GetRunningBrowsersAsync lets the
    /// caller first check which browsers are still open.
    /// </summary>
    Task<Result<CleaningReport>> CleanAsync(
        IReadOnlyList<BrowserProfileScan> approved,
        IProgress<ScanProgress>? progress = null,
        CancellationToken cancellationToken = default);
}
