/*
 * Reports whether system protection is on and creates restore points through the WMI SystemRestore
 * class. IsEnabledAsync reads the SystemRestore registry settings. CreateAsync checks the
 * description and elevation on the caller's thread, then Create invokes CreateRestorePoint on a
 * worker thread. Create counts restore points with CountRestorePoints before and after the call,
 * so a success code that added no point is reported as a rate-limited failure. Each failure
 * carries a distinct code for the caller.
 */
using System.Management;
using NorleLin.Core.Abstractions;
using NorleLin.Core.Errors;
using NorleLin.Core.Results;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace NorleLin.Services.Optimization;

/// <summary>
/// Crée un point de restauration système via WMI (<see cref="IRestorePointService"/>).
/// Windows limite volontairement leur fréquence : deux créations à moins de 24 heures d'intervalle sont ignorées,
/// ce qui se détecte en comparant la liste des points avant et après l'appel.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class RestorePointService : IRestorePointService
{
    private const string SystemRestoreKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\SystemRestore";

    private readonly IPrivilegeService _privileges;
    private readonly ILogger<RestorePointService> _logger;

    public RestorePointService(IPrivilegeService privileges, ILogger<RestorePointService> logger)
    {
        _privileges = privileges ?? throw new ArgumentNullException(nameof(privileges));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public Task<Result<bool>> IsEnabledAsync(CancellationToken cancellationToken = default) =>
        Task.Run<Result<bool>>(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(SystemRestoreKey);
                // RPSessionInterval takes precedence when it is a DWORD: any positive value means
                // enabled, and 0 means disabled whatever DisableSR says.
                if (key?.GetValue("RPSessionInterval") is int interval)
                {
                    return Result.Success(interval > 0);
                }

                // Without an interval, only DisableSR equal to 1 disables protection; a missing
                // key or missing values read as enabled.
                if (key?.GetValue("DisableSR") is int disable && disable == 1)
                {
                    return Result.Success(false);
                }

                return Result.Success(true);
            }
            catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException)
            {
                _logger.LogDebug(ex, "État de la protection système illisible.");
                return Result.Failure<bool>($"Impossible de lire l'état de la protection système : {ex.Message}");
            }
        }, cancellationToken);

    public Task<Result> CreateAsync(string description, CancellationToken cancellationToken = default)
    {
        // Validation and the elevation check run synchronously, so these failures come back as
        // already completed tasks and no worker thread is started.
        if (string.IsNullOrWhiteSpace(description))
        {
            return Task.FromResult(Result.Failure("La description du point de restauration est vide."));
        }

        var privileges = _privileges.EnsureElevated("Créer un point de restauration");
        if (privileges.IsFailure)
        {
            return Task.FromResult(privileges);
        }

        return Task.Run(() => Create(description), cancellationToken);
    }

    private Result Create(string description)
    {
        try
        {
            // The count is taken before the WMI call so that the comparison after it can tell a
            // new point from an ignored request.
            var before = CountRestorePoints();
            using var systemRestore = new ManagementClass(@"\\localhost\root\default", "SystemRestore", null);
            using var inputArgs = systemRestore.GetMethodParameters("CreateRestorePoint");
            inputArgs["Description"] = description;
            inputArgs["RestorePointType"] = 12;
            inputArgs["EventType"] = 100;

            using var outcome = systemRestore.InvokeMethod("CreateRestorePoint", inputArgs, null);
            // A missing outcome or ReturnValue defaults to 1, so an empty answer is treated as a
            // refusal, not as success.
            var returnValue = Convert.ToUInt32(outcome?["ReturnValue"] ?? 1u);
            if (returnValue != 0)
            {
                return Result.Failure(
                    $"Windows a refusé de créer le point de restauration (code {returnValue}). " +
                    "La protection du système est probablement désactivée sur ce disque.",
                    "RESTORE_POINT_REFUSED");
            }

            // Windows can return 0 and still skip the creation; an unchanged count is the only
            // sign of that here.
            if (CountRestorePoints() == before)
            {
                return Result.Failure(
                    "Windows a ignoré la demande : un point de restauration a déjà été créé au cours des 24 dernières " +
                    "heures. Ce point récent reste utilisable.",
                    "RESTORE_POINT_RATE_LIMITED");
            }

            _logger.LogInformation("Point de restauration « {Description} » créé.", description);
            return Result.Success();
        }
        catch (ManagementException ex)
        {
            _logger.LogError(ex, "Création du point de restauration impossible.");
            return Result.Failure($"Impossible de créer un point de restauration : {ex.Message}",
                "RESTORE_POINT_UNAVAILABLE");
        }
        catch (UnauthorizedAccessException ex)
        {
            // Access errors are mapped to ErrorCodes.PrivilegeElevationRequired so callers can
            // tell them apart from an unavailable WMI provider.
            return Result.Failure($"Accès refusé lors de la création du point de restauration : {ex.Message}",
                ErrorCodes.PrivilegeElevationRequired);
        }
    }

    /// <summary>Nombre de points de restauration existants ; -1 si l'espace de noms n'est pas accessible.</summary>
    private int CountRestorePoints()
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(@"\\localhost\root\default",
                "SELECT SequenceNumber FROM SystemRestore");
            using var points = searcher.Get();
            return points.Count;
        }
        catch (ManagementException ex)
        {
            _logger.LogDebug(ex, "Comptage des points de restauration impossible.");
            return -1;
        }
    }
}
