/*
 * Maps drive letters to SSD, HDD or unknown by joining two WMI views. One view gives physical disk
 * numbers with their media type, from the Storage namespace. The other walks each Win32 disk drive
 * through its partitions to its logical disks. The joined map is built once, on the first Resolve
 * call, and reused afterwards. A WMI or access failure during the build produces an empty map, so
 * every later lookup answers Unknown without retrying. Keys are normalized to upper case with no
 * trailing backslash, so "c:\" and "C:" resolve alike.
 */
using System.Globalization;
using System.Management;
using System.Runtime.Versioning;
using NorleLin.Core.Enums;
using Microsoft.Extensions.Logging;

namespace NorleLin.Diagnostics;

/// <summary>
/// Resolves the physical medium behind a drive letter — SSD, HDD or unknown.
/// </summary>
/// <remarks>
/// Built lazily and cached for the life of the instance: mapping partitions to disks goes through
/// chained WMI queries and is expensive to repeat per file.
/// </remarks>
[SupportedOSPlatform("windows")]
public sealed class DiskMediaTypeResolver
{
    private readonly ILogger<DiskMediaTypeResolver> _logger;
    private readonly Lazy<IReadOnlyDictionary<string, StorageMediaType>> _map;

    /// <summary>Initializes the resolver.</summary>
    /// <param name="logger">The logger for this component.</param>
    public DiskMediaTypeResolver(ILogger<DiskMediaTypeResolver> logger)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        // true selects thread-safe, run-once initialization, so concurrent first calls still build
        // the map only once.
        _map = new Lazy<IReadOnlyDictionary<string, StorageMediaType>>(BuildMap, true);
    }

    /// <summary>Resolves a drive letter ("C:") to its media type; unknown media yields
    /// <see cref="StorageMediaType.Unknown"/>.</summary>
    public StorageMediaType Resolve(string driveLetter)
    {
        // The same normalization is applied when the map is built, so lookups and stored keys
        // agree.
        string key = Normalize(driveLetter);
        return _map.Value.TryGetValue(key, out StorageMediaType mediaType) ? mediaType : StorageMediaType.Unknown;
    }

    private IReadOnlyDictionary<string, StorageMediaType> BuildMap()
    {
        try
        {
            return MapDriveLettersToDisks(ReadPhysicalDiskMediaTypes());
        }
        catch (ManagementException exception)
        {
            _logger.LogWarning(exception, "Type de support indéterminable : WMI n'a pas répondu.");
            return new Dictionary<string, StorageMediaType>();
        }
        catch (UnauthorizedAccessException exception)
        {
            _logger.LogWarning(exception, "Type de support indéterminable : accès WMI refusé.");
            return new Dictionary<string, StorageMediaType>();
        }
    }

    /// <summary>
    /// The key is DeviceId parsed as an unsigned disk number. Instances whose DeviceId does not
    /// parse are skipped, and a repeated number keeps the last media type seen.
    /// </summary>
    private static Dictionary<uint, StorageMediaType> ReadPhysicalDiskMediaTypes()
    {
        Dictionary<uint, StorageMediaType> mediaByDiskNumber = [];
        ManagementScope scope = new(@"\\.\root\Microsoft\Windows\Storage");
        using ManagementObjectSearcher searcher = new(scope, new ObjectQuery("SELECT DeviceId, MediaType FROM MSFT_PhysicalDisk"));

        using ManagementObjectCollection results = searcher.Get();
        foreach (ManagementObject obj in results)
        {
            using (obj)
            {
                if (!uint.TryParse(obj["DeviceId"]?.ToString(), out uint diskNumber))
                {
                    continue;
                }

                mediaByDiskNumber[diskNumber] = ToMediaType(obj["MediaType"]);
            }
        }

        return mediaByDiskNumber;
    }

    /// <summary>
    /// Joins on disk number: a Win32_DiskDrive Index must equal an MSFT_PhysicalDisk DeviceId.
    /// Otherwise that drive's letters are left out and later resolve to Unknown.
    /// </summary>
    private static Dictionary<string, StorageMediaType> MapDriveLettersToDisks(
        IReadOnlyDictionary<uint, StorageMediaType> mediaByDiskNumber)
    {
        Dictionary<string, StorageMediaType> result = new(StringComparer.OrdinalIgnoreCase);

        using ManagementObjectSearcher diskSearcher = new("SELECT Index, DeviceID FROM Win32_DiskDrive");
        using ManagementObjectCollection results = diskSearcher.Get();
        foreach (ManagementObject drive in results)
        {
            using (drive)
            {
                if (!uint.TryParse(drive["Index"]?.ToString(), out uint diskNumber)
                    || !mediaByDiskNumber.TryGetValue(diskNumber, out StorageMediaType mediaType))
                {
                    continue;
                }

                // A disk with several lettered partitions maps every letter to the same media
                // type; a letter seen on two disks keeps the last one.
                foreach (string driveLetter in GetDriveLetters(drive))
                {
                    result[driveLetter] = mediaType;
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Walks from the disk drive to its partitions and then to their logical disks, through two
    /// association classes. As an iterator, it runs its WMI calls while the caller loops, which
    /// happens inside the caller's using block for the drive.
    /// </summary>
    private static IEnumerable<string> GetDriveLetters(ManagementObject drive)
    {
        foreach (ManagementObject partition in Related(drive, "Win32_DiskDriveToDiskPartition"))
        {
            using (partition)
            {
                foreach (ManagementObject logicalDisk in Related(partition, "Win32_LogicalDiskToPartition"))
                {
                    using (logicalDisk)
                    {
                        // Logical disks whose DeviceID is missing or empty are skipped.
                        if (logicalDisk["DeviceID"]?.ToString() is { Length: > 0 } deviceId)
                        {
                            yield return Normalize(deviceId);
                        }
                    }
                }
            }
        }
    }

    private static IEnumerable<ManagementObject> Related(ManagementObject source, string associationClass) =>
        source.GetRelated(null, associationClass, null, null, null, null, false, null).Cast<ManagementObject>();

    /// <summary>
    /// A null MediaType is treated as 0, so it resolves to Unknown, like any code other than 3, 4
    /// or 5.
    /// </summary>
    private static StorageMediaType ToMediaType(object? mediaType) =>
        Convert.ToInt32(mediaType ?? 0, CultureInfo.InvariantCulture) switch
        {
            3 => StorageMediaType.HardDiskDrive,
            4 or 5 => StorageMediaType.SolidState,
            _ => StorageMediaType.Unknown
        };

    /// <summary>
    /// Only trailing backslashes are trimmed, so "c:\" becomes "C:".
    /// </summary>
    private static string Normalize(string driveLetter) =>
        driveLetter.TrimEnd('\\').ToUpperInvariant();
}
