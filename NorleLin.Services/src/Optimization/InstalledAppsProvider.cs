/*
 * Lists installed programs from the registry uninstall entries of the machine's 64-bit and 32-bit
 * views and of the current user. GetAppsAsync runs on a worker thread and calls Collect once per
 * location. Collect passes each subkey to ReadApp, which drops unnamed, system-component and child
 * entries and fills in the size and install date through ReadSize and ReadInstallDate. Apps are
 * keyed by display name and sorted by size, largest first, then by name.
 */
using System.Globalization;
using NorleLin.Core.Abstractions;
using NorleLin.Core.Results;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace NorleLin.Services.Optimization;

/// <summary>
/// Lit les clés Uninstall du registre (<see cref="IInstalledAppsProvider"/>). Les composants de Windows et les
/// éléments enfants sont exclus : ils ne sont pas désinstallables séparément.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class InstalledAppsProvider : IInstalledAppsProvider
{
    private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";
    private const string UninstallKey32 = @"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall";

    private readonly ILogger<InstalledAppsProvider> _logger;

    public InstalledAppsProvider(ILogger<InstalledAppsProvider> logger)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public Task<Result<IReadOnlyList<InstalledApp>>> GetAppsAsync(CancellationToken cancellationToken = default) =>
        Task.Run<Result<IReadOnlyList<InstalledApp>>>(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Names compare without case, and TryAdd in Collect keeps the first one seen, so the
            // order of the three calls below decides which hive wins when two entries share a
            // name.
            var apps = new Dictionary<string, InstalledApp>(StringComparer.OrdinalIgnoreCase);
            Collect(apps, Registry.LocalMachine, UninstallKey, cancellationToken);
            Collect(apps, Registry.LocalMachine, UninstallKey32, cancellationToken);
            Collect(apps, Registry.CurrentUser, UninstallKey, cancellationToken);
            return Result.Success<IReadOnlyList<InstalledApp>>(
                apps.Values.OrderByDescending(a => a.SizeBytes ?? 0).ThenBy(a => a.Name,
                    StringComparer.CurrentCultureIgnoreCase).ToArray());
        }, cancellationToken);

    private void Collect(Dictionary<string, InstalledApp> apps, RegistryKey hive, string keyPath,
        CancellationToken cancellationToken)
    {
        // Only security and access errors are caught here; a cancellation escapes and ends the
        // task as cancelled instead of returning a failure result.
        try
        {
            using var uninstall = hive.OpenSubKey(keyPath);
            if (uninstall is null)
            {
                return;
            }

            foreach (var subKeyName in uninstall.GetSubKeyNames())
            {
                cancellationToken.ThrowIfCancellationRequested();
                using var entry = uninstall.OpenSubKey(subKeyName);
                if (entry is null)
                {
                    continue;
                }

                var app = ReadApp(entry);
                if (app is not null)
                {
                    apps.TryAdd(app.Name, app);
                }
            }
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException)
        {
            _logger.LogDebug(ex, "Clé de désinstallation « {Key} » illisible.", keyPath);
        }
    }

    private static InstalledApp? ReadApp(RegistryKey entry)
    {
        var name = entry.GetValue("DisplayName")?.ToString();
        if (string.IsNullOrWhiteSpace(name))
        {
            return null;
        }

        // Only a DWORD equal to 1 hides the entry; a value stored as another type keeps the app in
        // the list.
        if (entry.GetValue("SystemComponent") is int system && system == 1)
        {
            return null;
        }

        if (entry.GetValue("ParentKeyName") is not null)
        {
            return null;
        }

        return new InstalledApp
        {
            Name = name,
            Publisher = entry.GetValue("Publisher")?.ToString() ?? string.Empty,
            Version = entry.GetValue("DisplayVersion")?.ToString() ?? string.Empty,
            SizeBytes = ReadSize(entry),
            InstalledOn = ReadInstallDate(entry),
            UninstallCommand = entry.GetValue("UninstallString")?.ToString() ?? string.Empty,
        };
    }

    private static long? ReadSize(RegistryKey entry)
    {
        // A missing, non-DWORD, zero or negative EstimatedSize gives an unknown size rather than
        // zero.
        if (entry.GetValue("EstimatedSize") is not int kilobytes || kilobytes <= 0)
        {
            return null;
        }

        // Casting to long before multiplying keeps large kilobyte counts from overflowing int:
        // 2048 gives 2,097,152 bytes.
        return (long)kilobytes * 1024;
    }

    private static DateOnly? ReadInstallDate(RegistryKey entry)
    {
        var raw = entry.GetValue("InstallDate")?.ToString();
        // Only an eight-digit year-month-day string parses; a missing value or any other form
        // gives null instead of an error.
        return DateOnly.TryParseExact(raw, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
            ? date
            : null;
    }
}
