/*
 * Reads the name, display name, description, state and start mode of every Windows service through
 * a WMI query on a worker thread, and returns them sorted by display name. Nothing is modified.
 * WMI and access errors become failure results, while cancellation ends the task as cancelled.
 * TranslateStartMode turns start modes into French labels.
 */
using NorleLin.Core.Abstractions;
using NorleLin.Core.Results;
using Microsoft.Extensions.Logging;
using System.Management;

namespace NorleLin.Services.Optimization;

/// <summary>
/// Énumère les services Windows via WMI (classe <c>Win32_Service</c>). Aucun
/// état de service n'est modifié ici ; cette brique ne sert qu'à produire l'inventaire.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class WindowsServiceInspector : IWindowsServiceInspector
{
    private readonly ILogger<WindowsServiceInspector> _logger;

    public WindowsServiceInspector(ILogger<WindowsServiceInspector> logger)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public Task<Result<IReadOnlyList<WindowsServiceInfo>>> GetServicesAsync(
        CancellationToken cancellationToken = default) =>
        Task.Run<Result<IReadOnlyList<WindowsServiceInfo>>>(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                var services = new List<WindowsServiceInfo>();
                using var searcher = new ManagementObjectSearcher(
                    "SELECT Name, DisplayName, Description, State, StartMode FROM Win32_Service");
                using var results = searcher.Get();
                // Each returned object is disposed inside the loop, and cancellation is checked
                // before each service, so a long enumeration can stop early.
                foreach (ManagementObject service in results)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    using (service)
                    {
                        var name = service["Name"]?.ToString();
                        // A row without a name is skipped, and a missing display name falls back
                        // to the name, so DisplayName is never null when sorting.
                        if (string.IsNullOrEmpty(name))
                        {
                            continue;
                        }

                        services.Add(new WindowsServiceInfo
                        {
                            Name = name,
                            DisplayName = service["DisplayName"]?.ToString() ?? name,
                            Description = service["Description"]?.ToString() ?? string.Empty,
                            IsRunning = string.Equals(service["State"]?.ToString(), "Running",
                                StringComparison.OrdinalIgnoreCase),
                            StartMode = TranslateStartMode(service["StartMode"]?.ToString()),
                        });
                    }
                }

                return Result.Success<IReadOnlyList<WindowsServiceInfo>>(
                    services.OrderBy(s => s.DisplayName, StringComparer.CurrentCultureIgnoreCase).ToArray());
            }
            catch (ManagementException ex)
            {
                _logger.LogWarning(ex, "Énumération des services impossible.");
                return Result.Failure<IReadOnlyList<WindowsServiceInfo>>(
                    $"La liste des services est indisponible : {ex.Message}");
            }
            catch (UnauthorizedAccessException ex)
            {
                return Result.Failure<IReadOnlyList<WindowsServiceInfo>>(
                    $"Accès à la liste des services refusé : {ex.Message}");
            }
        }, cancellationToken);

    /// <summary>
    /// Known WMI start modes map to French labels, so "Auto" gives "Automatique". Any other value
    /// passes through unchanged, and null becomes "Inconnu".
    /// </summary>
    private static string TranslateStartMode(string? startMode) => startMode switch
    {
        "Auto" => "Automatique",
        "Manual" => "Manuel",
        "Disabled" => "Désactivé",
        "Boot" => "Démarrage",
        "System" => "Système",
        _ => startMode ?? "Inconnu",
    };
}
