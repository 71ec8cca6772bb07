/*
 * Builds one entry for each repair kind from the service's descriptions. It then runs a chosen
 * kind through the service, streams each output line into Output, and turns the returned report
 * into a status message. IsBusy stays raised for the whole run and is lowered in finally, so
 * IsIdle comes back true even when the run fails or is cancelled.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorleLin.Core.Abstractions;
using NorleLin.Core.Enums;

namespace NorleLin.UI.ViewModels;

/// <summary>
/// Réparations réelles de Windows : DISM, SFC, CHKDSK.
///
/// <para>
/// La sortie native de chaque opération est relayée ligne à ligne dans
/// <see cref="Output"/> pour que l'utilisateur sache que le travail se poursuit.
/// </para>
/// </summary>
public sealed partial class RepairViewModel : ObservableObject
{
    private readonly ISystemRepairService _repair;

    public RepairViewModel(ISystemRepairService repair)
    {
        _repair = repair ?? throw new ArgumentNullException(nameof(repair));

        StatusMessage = "Chaque opération est expliquée avant d'être lancée. Aucune n'est exécutée sans votre accord.";

        // Enum.GetValues returns every declared kind in declaration order, so the list shows one
        // entry per kind with no filtering.
        foreach (var kind in Enum.GetValues<RepairOperationKind>())
        {
            Operations.Add(new RepairOperationViewModel(_repair.Describe(kind)));
        }
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsIdle))]
    private bool isBusy;

    [ObservableProperty]
    private string? statusMessage;

    public ObservableCollection<RepairOperationViewModel> Operations { get; } = new();

    public ObservableCollection<string> Output { get; } = new();

    public bool IsIdle => !IsBusy;

    [RelayCommand]
    private async Task RunAsync(RepairOperationViewModel? operation)
    {
        if (operation is null)
        {
            return;
        }

        IsBusy = true;
        // Output is cleared before each run, so only the lines of the latest run are shown.
        Output.Clear();
        StatusMessage = $"{operation.Title} en cours… Windows va demander votre accord administrateur.";

        try
        {
            // Progress<T> posts each report to the synchronization context captured when it is
            // created here, so Output.Add runs on the calling thread rather than on the thread the
            // service reports from.
            var progress = new Progress<string>(line => Output.Add(line));
            var result = await _repair.ExecuteAsync(operation.Kind, progress, CancellationToken.None);

            if (result.IsFailure)
            {
                StatusMessage = result.Error;
                return;
            }

            var report = result.Value;

            // Arm order matters here because the guarded 0 arm must precede the plain 0 arm. An
            // exit code of 0 with RebootRequired gives the reboot message, and 0 alone gives the
            // success message. Any other code, such as 3, gives "terminé avec le code 3".
            StatusMessage = report.ExitCode switch
            {
                0 when report.RebootRequired => $"{operation.Title} : terminé. Un redémarrage est nécessaire pour finaliser.",
                0 => $"{operation.Title} : terminé sans erreur.",
                _ => $"{operation.Title} : terminé avec le code {report.ExitCode}. Consultez la sortie ci-dessous.",
            };
        }
        catch (OperationCanceledException)
        {
            StatusMessage = "Opération interrompue.";
        }
        finally
        {
            IsBusy = false;
        }
    }
}

public sealed record RepairOperationViewModel(RepairOperationDescription Model)
{
    public RepairOperationKind Kind => Model.Kind;
    public string Title => Model.Title;
    public string Explanation => Model.Explanation;

    /// <summary>
    /// A duration of 100 s is 1.67 minutes, which is at least 1, so it shows as "environ 2 min". A
    /// duration of 45 s shows as "environ 45 s".
    /// </summary>
    public string Duration => Model.TypicalDuration.TotalMinutes >= 1
        ? $"environ {Model.TypicalDuration.TotalMinutes:0} min"
        : $"environ {Model.TypicalDuration.TotalSeconds:0} s";

    /// <summary>
    /// The empty string lets a bound text show nothing when no reboot is needed.
    /// </summary>
    public string RebootWarning => Model.RequiresReboot ? "Redémarrage nécessaire" : string.Empty;
    public bool RequiresReboot => Model.RequiresReboot;
}
