using System.Management;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using NorleLin.Core.Abstractions;
using NorleLin.Core.Models;
using NorleLin.Core.Results;
using NorleLin.Diagnostics.Interop;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using DriveInfo = System.IO.DriveInfo;
using DriveType = System.IO.DriveType;

namespace NorleLin.Diagnostics;

/// <summary>
/// Implémentation de <see cref="ISystemHealthProvider"/> pour Windows.
/// La lecture RAM passe par <c>GlobalMemoryStatusEx</c> ; les disques par <see cref="DriveInfo"/>.
/// Les opérations peuvent bloquer sur un disque réseau déconnecté : elles sont donc
/// exécutées hors du thread appelant.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed partial class SystemHealthProvider : ISystemHealthProvider
{
    private readonly DiskMediaTypeResolver _mediaTypeResolver;
    private readonly ILogger<SystemHealthProvider> _logger;

    /// <summary>Crée le fournisseur de santé.</summary>
    /// <param name="mediaTypeResolver">Résolveur du type de support physique des lecteurs.</param>
    /// <param name="logger">Journal applicatif.</param>
    public SystemHealthProvider(DiskMediaTypeResolver mediaTypeResolver, ILogger<SystemHealthProvider> logger)
    {
        _mediaTypeResolver = mediaTypeResolver ?? throw new ArgumentNullException(nameof(mediaTypeResolver));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <inheritdoc />
    public async Task<Result<SystemHealthSnapshot>> CaptureAsync(CancellationToken cancellationToken = default)
    {
        return await Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            var disks = ReadDisks(cancellationToken);
            var (total, used) = MemoryStatus.Read();
            // With total = 16 GiB and used = 4 GiB, this gives 25. A total of zero gives 0, which
            // avoids a division by zero.
            var usedPercent = total > 0 ? (double)used / total * 100 : 0;
            // Driver problems and cleanup bytes are fixed at 0, so only disks and RAM affect the
            // score.
            var assessment = HealthScoreCalculator.Calculate(new HealthFactors(
                Disks: disks,
                RamUsedPercent: usedPercent,
                DriversWithProblems: 0,
                ReclaimableBytes: 0));
            return Result.Success(new SystemHealthSnapshot
            {
                RamTotalBytes = total,
                RamUsedBytes = used,
                Disks = disks,
                WindowsVersion = ReadWindowsVersion(),
                MachineName = Environment.MachineName,
                HealthScore = assessment.Score,
                HealthStatus = assessment.Status,
                HealthReasons = assessment.Reasons,
            });
        }, cancellationToken).ConfigureAwait(false);
    }

    private string ReadWindowsVersion()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            if (key is null)
            {
                // The OS version string is the fallback whenever the registry key is absent or
                // unreadable.
                return Environment.OSVersion.VersionString;
            }

            var product = key.GetValue("ProductName")?.ToString() ?? "Windows";
            var release = key.GetValue("DisplayVersion")?.ToString();
            var build = Environment.OSVersion.Version.Build;
            // ProductName est resté « Windows 10 » sous Windows 11 : on le corrige
            // à partir du numéro de build, beaucoup plus fiable.
            if (build >= 22000)
            {
                product = product.Replace("Windows 10", "Windows 11", StringComparison.Ordinal);
            }

            // DisplayVersion can be absent. For example, the result is then "Windows 10 Pro (build
            // 19045)" with no release segment.
            return string.IsNullOrEmpty(release)
                ? $"{product} (build {build})"
                : $"{product} {release} (build {build})";
        }
        catch (Exception exception) when (exception is System.Security.SecurityException or UnauthorizedAccessException)
        {
            _logger.LogDebug(exception, "Version de Windows illisible dans le registre.");
            return Environment.OSVersion.VersionString;
        }
    }
}
