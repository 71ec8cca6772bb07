using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.Versioning;
using NorleLin.Core.Abstractions;
using NorleLin.Core.Enums;
using NorleLin.Core.Results;
using Microsoft.Extensions.Logging;

namespace NorleLin.SystemRepair;

/// <summary>
/// Lance les outils de réparation de Windows (DISM, SFC, CHKDSK) et relaie leur sortie ligne à
/// ligne. Sans élévation, c'est l'invite d'élévation de Windows qui demande l'accord de
/// l'utilisateur ; la sortie d'un outil élevé n'est alors pas lisible depuis ce processus.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsRepairService : ISystemRepairService
{
    /// <summary>ERROR_SUCCESS_REBOOT_REQUIRED: done, and a restart finishes the repair.</summary>
    private const int RebootRequiredExitCode = 3010;

    /// <summary>
    /// Each kind maps to a fixed executable, fixed arguments and a description. CheckDisk always
    /// targets C:.
    /// </summary>
    private static readonly Dictionary<RepairOperationKind, (string FileName, string Arguments, RepairOperationDescription Description)> Operations = new()
    {
        [RepairOperationKind.DismRestoreHealth] = ("dism.exe", "/Online /Cleanup-Image /RestoreHealth", new(
            RepairOperationKind.DismRestoreHealth,
            "Réparer l'image de Windows (DISM)",
            "Compare les composants de Windows à une copie saine fournie par Windows Update et remplace ceux qui sont abîmés. À lancer avant SFC quand celui-ci ne parvient pas à tout réparer.",
            RequiresElevation: true,
            RequiresReboot: false,
            TimeSpan.FromMinutes(20))),
        [RepairOperationKind.SystemFileCheck] = ("sfc.exe", "/scannow", new(
            RepairOperationKind.SystemFileCheck,
            "Vérifier les fichiers système (SFC)",
            "Contrôle l'intégrité de tous les fichiers protégés de Windows et restaure ceux qui ont été modifiés ou endommagés.",
            RequiresElevation: true,
            RequiresReboot: true,
            TimeSpan.FromMinutes(15))),
        [RepairOperationKind.CheckDisk] = ("chkdsk.exe", "C: /scan", new(
            RepairOperationKind.CheckDisk,
            "Analyser le disque système (CHKDSK)",
            "Recherche les erreurs du système de fichiers du lecteur C: sans le démonter : vous pouvez continuer à travailler pendant l'analyse.",
            RequiresElevation: true,
            RequiresReboot: false,
            TimeSpan.FromMinutes(10))),
    };

    private readonly IPrivilegeService _privileges;
    private readonly ILogger<WindowsRepairService> _logger;

    public WindowsRepairService(IPrivilegeService privileges, ILogger<WindowsRepairService> logger)
    {
        _privileges = privileges ?? throw new ArgumentNullException(nameof(privileges));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <inheritdoc />
    public RepairOperationDescription Describe(RepairOperationKind kind) => Operations[kind].Description;

    /// <inheritdoc />
    public async Task<Result<RepairReport>> ExecuteAsync(
        RepairOperationKind kind,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // A kind missing from the table throws KeyNotFoundException here, as Describe does.
        var (fileName, arguments, description) = Operations[kind];
        var elevated = _privileges.IsElevated;
        var startInfo = new ProcessStartInfo(fileName, arguments)
        {
            // Élevé : la sortie est lue ligne à ligne. Sinon, l'invite d'élévation de Windows
            // demande l'accord, et la fenêtre de l'outil montre elle-même sa progression.
            UseShellExecute = !elevated,
            Verb = elevated ? string.Empty : "runas",
            RedirectStandardOutput = elevated,
            RedirectStandardError = elevated,
            CreateNoWindow = elevated,
        };

        try
        {
            using var process = new Process { StartInfo = startInfo };
            if (elevated)
            {
                // Handlers are attached before Start and reading begins only after it, so early
                // lines are not lost. Blank lines are dropped.
                process.OutputDataReceived += (_, e) => { if (!string.IsNullOrWhiteSpace(e.Data)) progress?.Report(e.Data); };
                process.ErrorDataReceived += (_, e) => { if (!string.IsNullOrWhiteSpace(e.Data)) progress?.Report(e.Data); };
            }

            // For a runas launch, a refused or failed start throws Win32Exception, which is
            // handled below.
            process.Start();
            if (elevated)
            {
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
            }
            else
            {
                progress?.Report($"{description.Title} s'exécute dans une fenêtre administrateur.");
            }

            try
            {
                await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Kills the whole process tree, then rethrows, so the caller sees cancellation
                // instead of a Result.
                process.Kill(entireProcessTree: true);
                throw;
            }

            var exitCode = process.ExitCode;
            _logger.LogInformation("{Tool} terminé avec le code {ExitCode}.", fileName, exitCode);
            // 3010 becomes exit code 0 with the reboot flag set. SFC returning 0 also sets the
            // flag, through RequiresReboot. Any other non-zero code, for example CHKDSK returning
            // 2, is still a Success carrying (2, false).
            return Result.Success(new RepairReport(
                exitCode == RebootRequiredExitCode ? 0 : exitCode,
                exitCode == RebootRequiredExitCode || (exitCode == 0 && description.RequiresReboot)));
        }
        catch (Win32Exception ex)
        {
            // 1223 : l'utilisateur a refusé l'invite d'élévation.
            _logger.LogWarning(ex, "{Tool} n'a pas pu être lancé.", fileName);
            return Result.Failure<RepairReport>(ex.NativeErrorCode == 1223
                ? "Opération annulée : l'accord administrateur a été refusé."
                : $"Impossible de lancer {fileName} : {ex.Message}");
        }
    }
}
