/*
 * Immutable scan settings made of a scope and an optional root path, built through static
 * factories, one for each scope.
 */
using NorleLin.Core.Enums;

namespace NorleLin.Core.Abstractions;

public sealed record StorageScanOptions(
    StorageScanScope Scope,
    string? RootPath = null)
{
    /// <summary>
    /// Quick passes no root path, so RootPath stays null.
    /// </summary>
    public static StorageScanOptions Quick { get; } = new(StorageScanScope.Quick);

    public static StorageScanOptions ForVolume(string volumeRoot) =>
        new(StorageScanScope.Volume, volumeRoot);

    /// <summary>
    /// Takes the same root as ForVolume but sets the VolumeIncludingSystem scope.
    /// </summary>
    public static StorageScanOptions ForEntireVolume(string volumeRoot) =>
        new(StorageScanScope.VolumeIncludingSystem, volumeRoot);

    public static StorageScanOptions ForFolder(string folderPath) =>
        new(StorageScanScope.Folder, folderPath);
}
