using NorleLin.Core.Enums;

namespace NorleLin.Core.Models;

/// <summary>
/// A driver that is currently installed on this machine. Read-only.
/// </summary>
public sealed record DriverInfo
{
    /// <summary>
    /// Required, so every DriverInfo names its device.
    /// </summary>
    public required string DeviceName { get; init; }
    public string Manufacturer { get; init; } = string.Empty;
    public string Version { get; init; } = string.Empty;
    /// <summary>
    /// Null when no driver date is known; Manufacturer and Version default to empty strings
    /// instead.
    /// </summary>
    public DateOnly? Date { get; init; }

    /// <summary>Human-readable device class ("Display adapters").</summary>
    public string DeviceClass { get; init; } = string.Empty;

    public DriverStatus Status { get; init; }
}
