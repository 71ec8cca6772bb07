/*
 * Builds the disk list from the drives the system reports, keeping only fixed and removable drives
 * that are ready. Removable drives are typed directly; fixed ones get their media type from
 * _mediaTypeResolver by drive name. A drive that throws an I/O or access error is logged at debug
 * level and left out, so one such drive does not stop the others from being read.
 */
using NorleLin.Core.Enums;
using NorleLin.Core.Models;
using Microsoft.Extensions.Logging;
using DriveInfo = System.IO.DriveInfo;
using DriveType = System.IO.DriveType;

namespace NorleLin.Diagnostics;

public sealed partial class SystemHealthProvider
{
    /// <summary>
    /// Les lecteurs fixes et amovibles prêts ; un lecteur qui cesse de répondre pendant la lecture
    /// est ignoré.
    /// </summary>
    private List<DiskInfo> ReadDisks(CancellationToken cancellationToken)
    {
        var disks = new List<DiskInfo>();
        foreach (var drive in DriveInfo.GetDrives())
        {
            // Checked for each drive, so cancellation throws instead of returning a partial list.
            cancellationToken.ThrowIfCancellationRequested();
            if (drive.DriveType is not (DriveType.Fixed or DriveType.Removable))
            {
                continue;
            }

            try
            {
                if (!drive.IsReady)
                {
                    continue;
                }

                disks.Add(new DiskInfo
                {
                    Name = drive.Name,
                    TotalBytes = drive.TotalSize,
                    FreeBytes = drive.TotalFreeSpace,
                    MediaType = drive.DriveType == DriveType.Removable
                        ? StorageMediaType.Removable
                        : _mediaTypeResolver.Resolve(drive.Name),
                });
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                _logger.LogDebug(exception, "Lecteur « {Drive} » illisible.", drive.Name);
            }
        }

        return disks;
    }
}
