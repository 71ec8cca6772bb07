/*
 * Shared enumerations used across modules. In HealthStatus, DriverStatus, FileCategory and
 * StorageMediaType, Unknown comes first, so it is the value an unset field holds.
 */
namespace NorleLin.Core.Enums;

public enum HealthStatus { Unknown, Healthy, Warning, Critical, NotApplicable }

public enum DriverStatus { Unknown, Good, Outdated, Failing }

public enum FileCategory
{
    /// <summary>
    /// FileClassifier returns this for unrecognised names, and it has no folder name of its own.
    /// </summary>
    Unknown,
    Image,
    Video,
    Audio,
    Document,
    Pdf,
    Word,
    Excel,
    Archive,
    Executable,
    Installer,
    Project,
    SourceCode,
    Screenshot,
}

public enum StorageMediaType { Unknown, HardDiskDrive, SolidState, Removable }

public enum StartupLocation { CurrentUserRegistry, LocalMachineRegistry, StartupFolder }

public enum CleaningCategory
{
    Temp,
    Thumbnails,
    Prefetch,
    Logs,
    ErrorReports,
    DirectXShaderCache,
    StoreCache,
    WindowsUpdateCache,
    EdgeCache,
    ChromeCache,
    FirefoxCache,
}

public enum RepairOperationKind
{
    /// <summary>DISM /Online /Cleanup-Image /RestoreHealth.</summary>
    DismRestoreHealth,

    /// <summary>SFC /scannow.</summary>
    SystemFileCheck,

    /// <summary>CHKDSK C: /scan.</summary>
    CheckDisk,
}
