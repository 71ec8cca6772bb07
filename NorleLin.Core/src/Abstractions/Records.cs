using NorleLin.Core.Enums;

namespace NorleLin.Core.Abstractions;

/// <summary>SMART state of one physical disk; a null health means it could not be determined.</summary>
public sealed record SmartStatus(string Model, bool? IsHealthy, double? TemperatureCelsius, string Message);

/// <summary>A program started with Windows, from a Run key or the Startup folder.</summary>
public sealed record StartupEntry
{
    public required string Name { get; init; }
    public string Command { get; init; } = string.Empty;
    public bool IsEnabled { get; init; }
    public StartupLocation Location { get; init; }
    public bool IsSystemCritical { get; init; }
}

/// <summary>A Windows service, read-only.</summary>
public sealed record WindowsServiceInfo
{
    public required string Name { get; init; }
    public string DisplayName { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    public bool IsRunning { get; init; }
    /// <summary>Start mode in French ("Automatique", "Manuel"…).</summary>
    public string StartMode { get; init; } = string.Empty;
}

/// <summary>An installed program as listed in the Uninstall keys.</summary>
public sealed record InstalledApp
{
    public required string Name { get; init; }
    public string Publisher { get; init; } = string.Empty;
    public string Version { get; init; } = string.Empty;
    public long? SizeBytes { get; init; }
    public DateOnly? InstalledOn { get; init; }
    public string UninstallCommand { get; init; } = string.Empty;
}

/// <summary>The answer of an update check.</summary>
public sealed record UpdateInfo(
    bool IsUpdateAvailable,
    Version LatestVersion,
    Version CurrentVersion,
    Uri? DownloadUrl,
    Uri? ReleaseNotesUrl);

/// <summary>How a repair tool ended.</summary>
public sealed record RepairReport(int ExitCode, bool RebootRequired);
