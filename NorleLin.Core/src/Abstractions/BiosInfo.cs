/*
 * BIOS and board details record whose string properties default to empty rather than null.
 */
namespace NorleLin.Core.Abstractions;

public sealed record BiosInfo
{
    public string Manufacturer { get; init; } = string.Empty;
    public string Version { get; init; } = string.Empty;
    public DateOnly? ReleaseDate { get; init; }
    public string BoardManufacturer { get; init; } = string.Empty;
    public string BoardProduct { get; init; } = string.Empty;
    public string Mode { get; init; } = string.Empty;
    public bool? SecureBootEnabled { get; init; }
    public Uri? SupportUrl { get; init; }

    /// <summary>
    /// Whole years since release, counting 365-day years and truncating; for example, 730 days
    /// gives 2, and null without a date.
    /// </summary>
    public int? AgeInYears => ReleaseDate is { } date ? (int)((DateTime.Today - date.ToDateTime(TimeOnly.MinValue)).TotalDays / 365.0) : null;
}
