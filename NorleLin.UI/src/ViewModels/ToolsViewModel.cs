/*
 * Drives the tools page by collecting the system summary, SMART disk states, battery state and
 * BIOS details into bindable collections and properties, running a performance test and exporting
 * a PDF report. RefreshAsync calls four loaders in a fixed order, and each loader empties or
 * resets its own data before awaiting its reader. IsBusy is shared by refresh, benchmark and
 * export, and while it is true the refresh and benchmark commands cannot execute. Export reuses
 * the SystemInfo, Disks and BatterySummary values already on screen, so it reflects the last
 * refresh. The support URL stored by LoadBiosAsync is what OpenBiosSupportPage opens.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using NorleLin.Core.Abstractions;
using NorleLin.Core.Enums;
using NorleLin.Core.Models;
using System.Diagnostics;
using Environment = System.Environment;

namespace NorleLin.UI.ViewModels;

/// <summary>ViewModel de la page outils : résumé du système, SMART, batterie, benchmark et export du rapport.</summary>
public sealed partial class ToolsViewModel : ObservableObject
{
    /// <summary>
    /// Each reader returns a result object whose IsFailure is checked before Value is read, and
    /// whose Error text is what gets shown on failure.
    /// </summary>
    private readonly ISmartReader _smart;
    private readonly IBatteryReader _battery;
    private readonly IBenchmarkService _benchmark;
    private readonly ISystemHealthProvider _health;
    private readonly IReportExporter _exporter;
    private readonly IAuditLog _audit;
    private readonly IBiosReader _bios;

    // L'URL de support du fabricant, fournie par la lecture du BIOS quand elle est connue.
    private Uri? _biosSupportUrl;

    /// <summary>
    /// LoadBiosAsync rebuilds this list and clears it first, so a failed BIOS read leaves it empty
    /// while BiosAdvice carries the error text.
    /// </summary>
    public ObservableCollection<InfoLineViewModel> BiosInfo { get; } = new();
    public ObservableCollection<InfoLineViewModel> SystemInfo { get; } = new();
    /// <summary>
    /// Holds one SmartViewModel per disk from the SMART reader, and also feeds the "Disques" export
    /// section through ModelName and Detail.
    /// </summary>
    public ObservableCollection<SmartViewModel> Disks { get; } = new();

    // Le BIOS n'est pas un logiciel qui nettoie votre PC. Il mérite donc sa propre
    // rubrique : quelle mise à jour, à quoi elle sert, et quel conseil suivre.
    [ObservableProperty] public partial bool HasBiosSupportUrl { get; set; }
    /// <summary>
    /// Starts empty and later receives either the BIOS reader's error or the age-based advice from
    /// LoadBiosAsync.
    /// </summary>
    [ObservableProperty] public partial string BiosAdvice { get; set; }
    // Tant qu'une opération tourne, les deux boutons sont grisés, pour ne jamais
    // lancer deux fois la même action par mégarde.
    [ObservableProperty][NotifyPropertyChangedFor(nameof(IsIdle))][NotifyCanExecuteChangedFor(nameof(RefreshCommand))][NotifyCanExecuteChangedFor(nameof(RunBenchmarkCommand))] public partial bool IsBusy { get; set; }
    /// <summary>
    /// Shared by every operation, so the last writer wins: benchmark progress steps, refresh
    /// results and export outcomes overwrite one another.
    /// </summary>
    [ObservableProperty] public partial string StatusMessage { get; set; }
    [ObservableProperty] public partial string BatterySummary { get; set; }
    [ObservableProperty] public partial HealthStatus BatteryStatus { get; set; }
    [ObservableProperty] public partial bool HasBattery { get; set; }

    // Le résultat du test de performances, en clair.
    [ObservableProperty] public partial string? BenchmarkSummary { get; set; }

    /// <summary>
    /// Serves as CanExecute for both generated commands, and the attributes on IsBusy re-query it
    /// so the buttons re-enable when IsBusy returns to false.
    /// </summary>
    public bool IsIdle => !IsBusy;

    /// <summary>
    /// All seven services are required, and a null one throws ArgumentNullException; the texts set
    /// below are what the page shows before the first refresh.
    /// </summary>
    public ToolsViewModel(ISmartReader smart, IBatteryReader battery, IBenchmarkService benchmark, ISystemHealthProvider health, IReportExporter exporter, IAuditLog audit, IBiosReader bios)
    {
        _bios = bios ?? throw new ArgumentNullException(nameof(bios));
        _smart = smart ?? throw new ArgumentNullException(nameof(smart));
        _battery = battery ?? throw new ArgumentNullException(nameof(battery));
        _benchmark = benchmark ?? throw new ArgumentNullException(nameof(benchmark));
        _health = health ?? throw new ArgumentNullException(nameof(health));
        _exporter = exporter ?? throw new ArgumentNullException(nameof(exporter));
        _audit = audit ?? throw new ArgumentNullException(nameof(audit));

        StatusMessage = "Chargement…";
        BatterySummary = "—";
        BiosAdvice = string.Empty;
        BenchmarkSummary = "Aucune mesure. Le test dure environ dix secondes.";
    }

    /// <summary>
    /// If cancellation interrupts a loader, the loaders after it do not run and the earlier ones
    /// keep their freshly loaded data; other exceptions are not caught, but finally still clears
    /// IsBusy.
    /// </summary>
    [RelayCommand(CanExecute = nameof(IsIdle))]
    private async Task RefreshAsync(CancellationToken cancellationToken)
    {
        // Set before the first await so the buttons grey out at once.
        IsBusy = true;
        try
        {
            await LoadSystemInfoAsync(cancellationToken);
            await LoadSmartAsync(cancellationToken);
            await LoadBatteryAsync(cancellationToken);
            await LoadBiosAsync(cancellationToken);
            StatusMessage = "Informations à jour.";
        }
        catch (OperationCanceledException)
        {
            StatusMessage = "Chargement annulé.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand(CanExecute = nameof(IsIdle))]
    private async Task RunBenchmarkAsync(CancellationToken cancellationToken)
    {
        IsBusy = true;
        BenchmarkSummary = "Mesure en cours…";

        try
        {
            // Each step text reported by the benchmark lands in StatusMessage, and Progress<T>
            // raises its handler on the synchronization context captured here.
            var progress = new Progress<string>(step => StatusMessage = step);
            var result = await _benchmark.RunAsync(progress, cancellationToken);

            // The service's error text replaces the summary, and StatusMessage keeps the last
            // progress step.
            if (result.IsFailure)
            {
                BenchmarkSummary = result.Error;
                return;
            }

            var score = result.Value;
            // CPU rates are divided by one million, so 2,500,000 ops/s shows as 2.5 M op/s (with
            // the current culture's decimal separator), while disk rates use N0 and show no
            // decimals.
            BenchmarkSummary =
                $"Processeur — un cœur : {score.CpuSingleThreadOpsPerSecond / 1_000_000d:N1} M op/s\n" +
                $"Processeur — tous les cœurs : {score.CpuMultiThreadOpsPerSecond / 1_000_000d:N1} M op/s\n" +
                $"Disque — lecture : {score.DiskReadMegabytesPerSecond:N0} Mo/s\n" +
                $"Disque — écriture : {score.DiskWriteMegabytesPerSecond:N0} Mo/s";

            StatusMessage = $"Test terminé en {score.Duration.TotalSeconds:N1} s.";
        }
        catch (OperationCanceledException)
        {
            BenchmarkSummary = "Test interrompu.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Ouvre la page de support officielle du fabricant du PC, dans le navigateur.
    /// <para><b>Pourquoi ouvrir un site plutôt que lancer une mise à jour toute
    /// seule ?</b> Parce qu'un BIOS se télécharge depuis le site du fabricant de
    /// votre carte mère, et pas depuis ailleurs. Cacher le téléchargement
    /// derrière un bouton noir qui promet de « sécuriser » votre PC serait le
    /// contraire de notre promesse de transparence.</para>
    /// </summary>
    [RelayCommand]
    private void OpenBiosSupportPage()
    {
        // Before any successful BIOS read, or when no URL was supplied, the command does nothing.
        if (_biosSupportUrl is null)
        {
            return;
        }

        // UseShellExecute lets the shell open the URL in the default browser instead of trying to
        // run it as a program.
        var startInfo = new ProcessStartInfo(_biosSupportUrl.ToString())
        {
            UseShellExecute = true
        };

        // Process.Start can return null when the shell hands the URL to an existing process, hence
        // the null check; disposing only releases the handle and does not wait.
        Process.Start(startInfo)?.Dispose();
    }

    /// <summary>
    /// This is not a generated command, so IsIdle does not guard it, and it takes no cancellation
    /// token.
    /// </summary>
    public async Task ExportReportAsync(string destinationPath)
    {
        IsBusy = true;

        try
        {
            // The fresh snapshot supplies only the machine name and Windows version; an export
            // made before any refresh has empty Système and Disques sections.
            var snapshot = await _health.CaptureAsync();
            if (snapshot.IsFailure)
            {
                StatusMessage = snapshot.Error;
                return;
            }

            var sections = new List<ReportSection>
            {
                new("Système", SystemInfo.Select(i => (i.Label, i.Value)).ToArray()),
                new("Disques", Disks.Select(d => (d.ModelName, d.Detail)).ToArray())
            };

            // La batterie n'apparaît que si vous en avez une. Un PC fixe n'a
            // pas à hériter d'une ligne « Batterie » inventée pour l'occasion.
            if (HasBattery)
            {
                // Only the summary text is exported; BatteryStatus is not included.
                sections.Add(new ReportSection("Batterie", new[] { ("État", BatterySummary) }));
            }

            var report = new SystemReport(
                DateTimeOffset.Now,
                snapshot.Value.MachineName,
                snapshot.Value.WindowsVersion,
                sections);

            var result = await _exporter.ExportPdfAsync(destinationPath, report);

            if (result.IsSuccess)
            {
                // The audit entry is written only after a successful export, before the status
                // changes.
                await _audit.WriteAsync("Export de rapport", $"Rapport système exporté vers {destinationPath}.");
                StatusMessage = $"Rapport exporté : {destinationPath}";
            }
            else
            {
                StatusMessage = result.Error;
            }
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task LoadSystemInfoAsync(CancellationToken cancellationToken)
    {
        // Cleared before the await, so a failed capture leaves the list empty with no message of
        // its own.
        SystemInfo.Clear();

        var snapshot = await _health.CaptureAsync(cancellationToken);
        if (snapshot.IsFailure)
        {
            return;
        }

        var value = snapshot.Value;
        SystemInfo.Add(new InfoLineViewModel("Machine", value.MachineName));
        SystemInfo.Add(new InfoLineViewModel("Windows", value.WindowsVersion));
        // The processor count comes from the runtime environment, not from the snapshot.
        SystemInfo.Add(new InfoLineViewModel("Processeurs logiques", Environment.ProcessorCount.ToString()));
        SystemInfo.Add(new InfoLineViewModel("Mémoire vive", ByteFormatter.Format(value.RamTotalBytes)));
        SystemInfo.Add(new InfoLineViewModel("Score de santé", $"{value.HealthScore}/100"));

        // Adds one line per volume, such as "Volume C:" with its free and total sizes formatted by
        // ByteFormatter.
        foreach (var disk in value.Disks)
        {
            SystemInfo.Add(new InfoLineViewModel(
                $"Volume {disk.Name}",
                $"{ByteFormatter.Format(disk.FreeBytes)} libres sur {ByteFormatter.Format(disk.TotalBytes)}"));
        }
    }

    private async Task LoadBiosAsync(CancellationToken cancellationToken)
    {
        BiosInfo.Clear();

        var result = await _bios.ReadAsync(cancellationToken);

        if (result.IsFailure)
        {
            BiosAdvice = result.Error;
            return;
        }

        var bios = result.Value;

        BiosInfo.Add(new InfoLineViewModel("Version du BIOS", bios.Version));
        // A release date with AgeInYears 4 shows as the short date followed by " (4 ans)"; an age
        // of 0 or null shows the date alone, and a missing date shows "inconnue".
        BiosInfo.Add(new InfoLineViewModel(
            "Date de cette version",
            bios.ReleaseDate is { } date
                ? $"{date:d}{(bios.AgeInYears is { } ans and > 0 ? $" ({ans} ans)" : string.Empty)}"
                : "inconnue"));
        // Trim drops the joining space when the manufacturer or the product is empty.
        BiosInfo.Add(new InfoLineViewModel("Carte mère", $"{bios.BoardManufacturer} {bios.BoardProduct}".Trim()));
        BiosInfo.Add(new InfoLineViewModel("Mode de démarrage", bios.Mode));
        // The nullable flag maps to three texts, and null means the state could not be read.
        BiosInfo.Add(new InfoLineViewModel(
            "Secure Boot",
            bios.SecureBootEnabled is true ? "Activé"
            : bios.SecureBootEnabled is false ? "Désactivé"
            : "Indéterminable"));

        // Stored for OpenBiosSupportPage, while the flag controls whether the link is offered.
        _biosSupportUrl = bios.SupportUrl;
        HasBiosSupportUrl = bios.SupportUrl is not null;

        // Null gives the unknown-date text, 3 or more gives the cautious update advice (so 5
        // yields "Votre BIOS a 5 ans…"), and any other age counts as recent.
        BiosAdvice = bios.AgeInYears switch
        {
            null => "La date de votre BIOS est inconnue.",
            >= 3 => $"Votre BIOS a {bios.AgeInYears} ans. Une version plus récente existe peut-être, " +
                    "mais ne la posez que si elle corrige un problème que vous rencontrez.",
            _ => "Votre BIOS est récent. Aucune raison d'y toucher."
        };
    }

    private async Task LoadSmartAsync(CancellationToken cancellationToken)
    {
        // A failed SMART read leaves the list empty without setting any status text.
        Disks.Clear();

        var result = await _smart.ReadAsync(cancellationToken);
        if (result.IsFailure)
        {
            return;
        }

        foreach (var status in result.Value)
        {
            Disks.Add(new SmartViewModel(status));
        }
    }

    private async Task LoadBatteryAsync(CancellationToken cancellationToken)
    {
        var result = await _battery.ReadAsync(cancellationToken);

        // A read failure and a machine with no battery are treated alike, and HasBattery false
        // also keeps the Batterie section out of the export.
        if (result.IsFailure || !result.Value.IsPresent)
        {
            HasBattery = false;
            return;
        }

        var status = result.Value;
        HasBattery = true;
        BatteryStatus = status.Status;
        // N0 formats the remaining capacity without decimals, and hardware that reports no health
        // value gets the wording about unknown wear instead.
        BatterySummary = status.HealthPercent is { } health
            ? $"Charge actuelle {status.ChargePercent} % · usure : il reste {health:N0} % de la capacité d'origine"
            : $"Charge actuelle {status.ChargePercent} % · usure indéterminable sur ce matériel";
    }
}
