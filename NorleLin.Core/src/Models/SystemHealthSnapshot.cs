/*
 * Immutable point-in-time reading of machine health, with usage figures, disks, OS identity and a
 * scored status, RAM percentage derived on read.
 */
using NorleLin.Core.Enums;

namespace NorleLin.Core.Models;

public sealed record SystemHealthSnapshot
{
    public double CpuUsagePercent { get; init; }

    public long RamTotalBytes { get; init; }

    public long RamUsedBytes { get; init; }

    /// <summary>
    /// Recomputed on each read; a zero or negative total yields 0 instead of dividing, e.g. 4 GiB
    /// used of 16 GiB gives 25.
    /// </summary>
    public double RamUsedPercent =>
        RamTotalBytes <= 0
            ? 0
            : (double)RamUsedBytes / RamTotalBytes * 100;

    public double? GpuUsagePercent { get; init; }

    public double? CpuTemperatureCelsius { get; init; }

    public IReadOnlyList<DiskInfo> Disks { get; init; } = Array.Empty<DiskInfo>();

    public string WindowsVersion { get; init; } = string.Empty;

    public string MachineName { get; init; } = string.Empty;

    public int HealthScore { get; init; }

    public HealthStatus HealthStatus { get; init; }

    public IReadOnlyList<string> HealthReasons { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Local time at construction unless an initializer sets it.
    /// </summary>
    public DateTimeOffset CapturedAt { get; init; } = DateTimeOffset.Now;
}
