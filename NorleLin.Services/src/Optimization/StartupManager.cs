/*
 * Lists the programs launched at sign-in and switches them on or off without touching the launch
 * commands themselves. GetEntriesAsync gathers the Run values of the current user and of the
 * machine, plus the files in the user's Startup folder. Each entry is marked enabled from its
 * matching StartupApproved value. SetEnabledAsync checks elevation for machine-wide entries, then
 * SetApproval writes a new binary value built by StartupApproval. Reads and writes must use the
 * same value names: the Run value name for registry entries, and the file name with its extension
 * for folder entries.
 */
using NorleLin.Core.Abstractions;
using NorleLin.Core.Enums;
using NorleLin.Core.Errors;
using NorleLin.Core.Results;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace NorleLin.Services.Optimization;

/// <summary>
/// Lit les programmes de démarrage et bascule leur état via la clé de registre consultée par le Gestionnaire des tâches
/// (voir <see cref="StartupApproval"/>). La suppression volontaire des valeurs «<c>Run</c>» est exclue.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class StartupManager : IStartupManager
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ApprovedRunKey = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run";
    private const string ApprovedFolderKey = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\StartupFolder";

    private readonly IPrivilegeService _privileges;
    private readonly ILogger<StartupManager> _logger;

    public StartupManager(IPrivilegeService privileges, ILogger<StartupManager> logger)
    {
        _privileges = privileges ?? throw new ArgumentNullException(nameof(privileges));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public Task<Result<IReadOnlyList<StartupEntry>>> GetEntriesAsync(CancellationToken cancellationToken = default) =>
        Task.Run<Result<IReadOnlyList<StartupEntry>>>(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            var entries = new List<StartupEntry>();
            // Entries from different locations are not merged, so one name can appear several
            // times, each with its own Location.
            entries.AddRange(ReadRunKey(Registry.CurrentUser, StartupLocation.CurrentUserRegistry));
            entries.AddRange(ReadRunKey(Registry.LocalMachine, StartupLocation.LocalMachineRegistry));
            entries.AddRange(ReadStartupFolder());
            return Result.Success<IReadOnlyList<StartupEntry>>(
                entries.OrderBy(e => e.Name, StringComparer.CurrentCultureIgnoreCase).ToArray());
        }, cancellationToken);

    public Task<Result> SetEnabledAsync(StartupEntry entry, bool enabled,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(entry);
        // Only machine-wide entries need elevation; user and folder entries live under the current
        // user's hive and go straight to the worker thread.
        if (entry.Location == StartupLocation.LocalMachineRegistry && !_privileges.IsElevated)
        {
            return Task.FromResult(_privileges.EnsureElevated(
                $"Modifier « {entry.Name} », qui démarre pour tous les utilisateurs"));
        }

        return Task.Run(() => SetApproval(entry, enabled), cancellationToken);
    }

    private IReadOnlyList<StartupEntry> ReadRunKey(RegistryKey hive, StartupLocation location)
    {
        var entries = new List<StartupEntry>();
        try
        {
            using var run = hive.OpenSubKey(RunKey);
            if (run is null)
            {
                return entries;
            }

            // The approval key may be absent; IsApproved then receives null and every entry counts
            // as enabled.
            using var approved = hive.OpenSubKey(ApprovedRunKey);
            foreach (var valueName in run.GetValueNames())
            {
                var command = run.GetValue(valueName)?.ToString();
                // Values with empty or blank data are skipped, so they never appear and cannot be
                // toggled.
                if (string.IsNullOrWhiteSpace(command))
                {
                    continue;
                }

                entries.Add(new StartupEntry
                {
                    Name = valueName,
                    Command = command,
                    IsEnabled = IsApproved(approved, valueName),
                    Location = location,
                    IsSystemCritical = LooksSystemCritical(valueName, command),
                });
            }
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException)
        {
            _logger.LogDebug(ex, "Clé Run illisible pour {Location}.", location);
        }

        return entries;
    }

    private IReadOnlyList<StartupEntry> ReadStartupFolder()
    {
        var entries = new List<StartupEntry>();
        var folder = Environment.GetFolderPath(Environment.SpecialFolder.Startup);
        if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
        {
            return entries;
        }

        try
        {
            using var approved = Registry.CurrentUser.OpenSubKey(ApprovedFolderKey);
            foreach (var file in Directory.GetFiles(folder))
            {
                var fileName = Path.GetFileName(file);
                entries.Add(new StartupEntry
                {
                    Name = Path.GetFileNameWithoutExtension(file),
                    Command = file,
                    IsEnabled = IsApproved(approved, fileName),
                    Location = StartupLocation.StartupFolder,
                    IsSystemCritical = false,
                });
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogDebug(ex, "Dossier de démarrage illisible.");
        }

        return entries;
    }

    private static bool IsApproved(RegistryKey? approved, string valueName) =>
        StartupApproval.IsEnabled(approved?.GetValue(valueName) as byte[]);

    private Result SetApproval(StartupEntry entry, bool enabled)
    {
        // Folder entries are keyed by file name and registry entries by their Run value name; an
        // unknown location yields a null hive and the failure below.
        var (hive, keyPath, valueName) = entry.Location switch
        {
            StartupLocation.CurrentUserRegistry => ((RegistryKey?)Registry.CurrentUser, ApprovedRunKey, entry.Name),
            StartupLocation.LocalMachineRegistry => ((RegistryKey?)Registry.LocalMachine, ApprovedRunKey, entry.Name),
            StartupLocation.StartupFolder => (Registry.CurrentUser, ApprovedFolderKey, Path.GetFileName(entry.Command)),
            _ => (null, string.Empty, string.Empty),
        };

        if (hive is null)
        {
            return Result.Failure($"Origine inconnue pour « {entry.Name} ».");
        }

        try
        {
            // CreateSubKey creates the StartupApproved key when it does not exist yet, so the
            // first toggle on a fresh profile still has somewhere to write.
            using var key = hive.CreateSubKey(keyPath, writable: true);
            if (key is null)
            {
                return Result.Failure($"Impossible d'ouvrir le registre pour « {entry.Name} ».");
            }

            // Enabling and disabling both replace the whole 12-byte value; the current UTC time is
            // stored only when disabling.
            key.SetValue(valueName, StartupApproval.BuildValue(enabled, DateTimeOffset.UtcNow), RegistryValueKind.Binary);
            _logger.LogInformation("Entrée de démarrage « {Name} » {State}.", entry.Name, enabled ? "activée" : "désactivée");
            return Result.Success();
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException)
        {
            return Result.Failure($"Accès refusé pour « {entry.Name} » : {ex.Message}", ErrorCodes.PrivilegeElevationRequired);
        }
        catch (IOException ex)
        {
            return Result.Failure($"Écriture impossible pour « {entry.Name} » : {ex.Message}");
        }
    }

    private static bool LooksSystemCritical(string name, string command)
    {
        // Matching is by substring on the lowercased name and command, so "OneDrive" hits
        // "onedrive". The "amd " marker needs a following space, so "AMD Software" matches.
        string[] markers = ["defender", "security", "antivirus", "audio", "realtek", "nvidia", "amd ", "intel",
            "synaptics", "elan", "touchpad", "bluetooth", "onedrive"];
        var haystack = (name + " " + command).ToLowerInvariant();
        // An ordinal comparison is enough because both sides are already lowercase.
        return markers.Any(marker => haystack.Contains(marker, StringComparison.Ordinal));
    }
}
