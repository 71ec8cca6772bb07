/*
 * Drives each page's view model through its commands as a user would, over file trees in a
 * temporary folder and the registry and WMI data given to WindowsHost. Each test then checks the
 * view state, the files on disk and the audit history. The helpers build the shared services:
 * Cleaning looks only at a Temp subfolder, DriverWmi supplies two devices of which one reports an
 * error, and Audit keeps its history inside the test folder. Because of that, a fresh FileAuditLog
 * over the same folder sees what a view model logged. Until waits for state that settles after a
 * command's task has completed.
 */
using NorleLin.Core.Enums;
using NorleLin.Diagnostics;
using NorleLin.DriverScanner;
using NorleLin.FileOrganizer;
using NorleLin.Security;
using NorleLin.Services.Cleaning;
using NorleLin.Services.Optimization;
using NorleLin.Storage;
using NorleLin.SystemRepair;
using NorleLin.UI.ViewModels;
using NorleLin.Update;

namespace NorleLin.Tests;

/// <summary>Each page's job through its view model, over the real services on the stand-ins.</summary>
public class PageJobsTests
{
    /// <summary>
    /// Polls every 50 ms up to 100 times, about five seconds, then asserts once more so a condition
    /// that never holds fails the test instead of passing silently.
    /// </summary>
    private static async Task Until(Func<bool> condition)
    {
        for (var i = 0; i < 100 && !condition(); i++) await Task.Delay(50);
        Assert.True(condition());
    }

    /// <summary>
    /// The single provider returns only temp/Temp as a root, so a scan sees just the files a test
    /// creates there, under the Temp category.
    /// </summary>
    private static CleaningService Cleaning(TempFolder temp) =>
        new([new CleaningTargetProvider(CleaningCategory.Temp, "Fichiers temporaires", "Temporaires", () => [Path.Combine(temp.Path, "Temp")])],
            new PathSafetyGuard(), NullLogger<CleaningService>.Instance);

    private static WmiDriverScanner Drivers() => new(NullLogger<WmiDriverScanner>.Instance);

    /// <summary>
    /// Keyed by WMI namespace, then class name, then rows of anonymous objects. The two classes
    /// share DeviceID, so the nonzero ConfigManagerErrorCode on the first device marks that driver
    /// as the faulty one the tests expect to be Critical.
    /// </summary>
    private static Dictionary<string, object> DriverWmi() => new()
    {
        [@"root\cimv2"] = new Dictionary<string, object[]>
        {
            ["Win32_PnPSignedDriver"] =
            [
                new { DeviceName = "Webcam", Manufacturer = "Logitech", DriverProviderName = "Logitech", DriverVersion = "1.0", DriverDate = "20240101000000.000000-000", DeviceID = "USB\\CAM" },
                new { DeviceName = "Carte réseau", Manufacturer = "Intel", DriverProviderName = "Intel", DriverVersion = "2.0", DriverDate = "20240101000000.000000-000", DeviceID = "PCI\\NET" },
            ],
            ["Win32_PnPEntity"] = [new { DeviceID = "USB\\CAM", ConfigManagerErrorCode = 28 }],
        },
    };

    /// <summary>
    /// History lives under temp/history; building a second instance over the same folder and
    /// reading it shows what was written there, not only what one instance holds.
    /// </summary>
    private static FileAuditLog Audit(TempFolder temp) => new(Path.Combine(temp.Path, "history"), NullLogger<FileAuditLog>.Instance);

    [Fact]
    public async Task Home_refreshes_the_verdict_and_shows_live_figures()
    {
        using var host = new WindowsHost(WindowsJobsTests.Registry(), WindowsJobsTests.StorageWmi());
        using var home = new HomeViewModel(WindowsJobsTests.HealthProvider(), new PerformanceMonitor(NullLogger<PerformanceMonitor>.Instance));

        // One refresh must move the verdict off Unknown; the disk list and version shown come from
        // the registry and WMI data given to host.
        await home.RefreshCommand.ExecuteAsync(null);
        Assert.NotEqual(HealthStatus.Unknown, home.HealthStatus);
        Assert.Contains(home.Disks, d => d.Name == "/" && d.MediaLabel == "SSD");
        Assert.StartsWith("Windows 10 Pro", home.WindowsVersion);

        home.StartMonitoring();
        // The usage figures show a dash until a first sample lands, so the test waits for RAM to
        // change before stopping and reading CPU; GPU is expected to stay at the dash here.
        await Until(() => home.RamUsage != "—");
        home.StopMonitoring();
        Assert.EndsWith(" %", home.CpuUsage);
        Assert.Equal("—", home.GpuUsage);
    }

    [Fact]
    public async Task Quick_scan_collects_health_cleaning_and_driver_findings()
    {
        using var host = new WindowsHost(WindowsJobsTests.Registry(), DriverWmi());
        host.Folder.File("Temp/old.tmp", 2048);
        var health = WindowsJobsTests.HealthProvider();
        // Counts the health reasons from the same provider first, so the expected total below does
        // not hinge on what that provider reports.
        var reasons = (await health.CaptureAsync()).Value!.HealthReasons.Count;
        var scan = new QuickScanViewModel(health, Cleaning(host.Folder), Drivers());

        await scan.ScanCommand.ExecuteAsync(null);

        Assert.True(scan.HasResults);
        // Worked count: the health reasons, plus one cleaning finding for the single 2048-byte
        // file under Temp, plus one driver finding for the device with an error code.
        Assert.Equal(reasons + 2, scan.Findings.Count);
        Assert.Contains(scan.Findings, f => f.TargetPage == "Nettoyage" && f.Message.Contains("dans 1 fichiers"));
        Assert.Contains(scan.Findings, f => f.Status == HealthStatus.Critical && f.Message == "Windows signale un problème sur un pilote.");
    }

    [Fact]
    public async Task Cleaning_scans_then_deletes_only_the_ticked_item()
    {
        using var temp = new TempFolder();
        var file = temp.File("Temp/old.tmp", 4096);
        var cleaning = new CleaningViewModel(Cleaning(temp), Audit(temp));

        await cleaning.ScanCommand.ExecuteAsync(null);
        var item = Assert.Single(cleaning.Items);
        // Items come back unticked, so nothing can be cleaned until the user ticks one.
        Assert.False(cleaning.CanClean);
        item.IsSelected = true;
        Assert.True(cleaning.CanClean);

        await cleaning.CleanCommand.ExecuteAsync(null);
        Assert.False(File.Exists(file));
        Assert.Empty(cleaning.Items);
        // A fresh audit log over the same folder must hold exactly one entry, named after the
        // page.
        Assert.Equal("Nettoyage", (await Audit(temp).ReadAsync()).Value!.Single().Operation);
    }

    [Fact]
    public async Task Optimization_refreshes_the_lists_and_toggles_a_startup_entry()
    {
        const string run = @"Software\Microsoft\Windows\CurrentVersion\Run";
        using var host = new WindowsHost(
            WindowsJobsTests.Registry(user: new Dictionary<string, object> { [run] = new { Discord = "C:\\discord.exe" } }),
            WindowsJobsTests.Cimv2(new() { ["Win32_Service"] = [new { Name = "Fax", DisplayName = "Fax", State = "Stopped", StartMode = "Manual" }] }));
        var privileges = new PrivilegeService();
        var optimization = new OptimizationViewModel(
            new StartupManager(privileges, NullLogger<StartupManager>.Instance),
            new WindowsServiceInspector(NullLogger<WindowsServiceInspector>.Instance),
            new InstalledAppsProvider(NullLogger<InstalledAppsProvider>.Instance),
            new RestorePointService(privileges, NullLogger<RestorePointService>.Instance));

        await optimization.RefreshCommand.ExecuteAsync(null);
        // One Run value, one service and no installed applications, as supplied to the host.
        Assert.Equal("1 programmes au démarrage · 1 services · 0 applications.", optimization.StatusMessage);
        Assert.Equal("La protection du système est active.", optimization.RestorePointStatus);

        var entry = optimization.StartupEntries.Single();
        await optimization.ToggleStartupCommand.ExecuteAsync(entry);
        Assert.False(entry.IsEnabled);
        // Refreshing reads the startup entries again, so the entry still being disabled shows the
        // toggle reached the registry data and did not only change the row.
        await optimization.RefreshCommand.ExecuteAsync(null);
        Assert.False(optimization.StartupEntries.Single().IsEnabled);
        // The service filter ignores case: FAX finds the service named Fax, while audio finds
        // nothing.
        optimization.ServiceSearch = "FAX";
        Assert.Single(optimization.Services.Visible);
        optimization.ServiceSearch = "audio";
        Assert.Empty(optimization.Services.Visible);
    }

    [Fact]
    public async Task Drivers_scan_and_search()
    {
        using var host = new WindowsHost(wmi: DriverWmi());
        var drivers = new DriversViewModel(Drivers());

        await drivers.ScanCommand.ExecuteAsync(null);
        // Drivers keep the order of the WMI rows; the first row is the device with an error code,
        // hence Critical and the failing label.
        Assert.Equal(["Webcam", "Carte réseau"], drivers.Drivers.Visible.Select(d => d.DeviceName));
        Assert.Equal(HealthStatus.Critical, drivers.Drivers.Visible[0].Status);
        Assert.Equal("En défaut", drivers.Drivers.Visible[0].StatusLabel);
        Assert.True(drivers.Drivers.Visible.All(d => d.HasSupportUrl));

        // INTEL matches only the second device through its maker text, regardless of case, while
        // TotalCount still counts both drivers.
        drivers.SearchText = "INTEL";
        Assert.Equal("Carte réseau", Assert.Single(drivers.Drivers.Visible).DeviceName);
        Assert.Equal(2, drivers.Drivers.TotalCount);
    }

    [Fact]
    public async Task Storage_analyzes_the_personal_folders_and_a_chosen_volume_then_finds_duplicates()
    {
        using var temp = new TempFolder();
        temp.File("a/big.bin", 30_000);
        temp.File("b/big.bin", 30_000);
        temp.File("b/small.bin", 10_000);
        var storage = new StorageViewModel(new StorageAnalyzer(NullLogger<StorageAnalyzer>.Instance), new DuplicateFinder(NullLogger<DuplicateFinder>.Instance));

        // The quick scan covers the personal folders, which the total size label names.
        await storage.QuickScanCommand.ExecuteAsync(null);
        Assert.StartsWith("Dossiers personnels", storage.TotalSize);

        storage.SelectedVolume = temp.Path;
        await storage.FullScanCommand.ExecuteAsync(null);
        // Worked numbers: b holds 30,000 + 10,000 = 40,000 bytes and a holds 30,000, so b comes
        // first with 40,000 / 70,000 = 57.1 percent of the scanned total.
        Assert.Equal(["b", "a"], storage.LargestFolders.Select(f => f.Name));
        Assert.Equal(57.1, storage.LargestFolders[0].SharePercent, 1);
        Assert.Equal(3, storage.LargestFiles.Count);

        // The two 30,000-byte big.bin files form the only duplicate group; small.bin has no twin.
        await storage.FindDuplicatesCommand.ExecuteAsync(null);
        var group = Assert.Single(storage.Duplicates);
        Assert.Equal("big.bin", group.Name);
        Assert.Equal("2 copies", group.CopyCount);
    }

    [Fact]
    public async Task Repair_shows_the_tool_output_and_its_outcome()
    {
        ServicesJobsTests.UseRepairStandIns();
        var repair = new RepairViewModel(new WindowsRepairService(new FixedPrivileges(true), NullLogger<WindowsRepairService>.Instance));
        var sfc = repair.Operations.Single(o => o.Kind == RepairOperationKind.SystemFileCheck);

        // RunCommand takes the operation row itself as its parameter.
        await repair.RunCommand.ExecuteAsync(sfc);

        Assert.Equal($"{sfc.Title} : terminé. Un redémarrage est nécessaire pour finaliser.", repair.StatusMessage);
        // The output list may still be filling after the command returns, so the test polls for
        // its four lines.
        await Until(() => repair.Output.Count == 4);
        Assert.Contains("SFC : sfc.exe /scannow", repair.Output);
        Assert.True(repair.IsIdle);
    }

    [Fact]
    public async Task Organizer_opens_suggests_applies_undoes_and_moves_by_hand()
    {
        using var temp = new TempFolder();
        // Redirects the data home into the test folder for the rest of the test; the finally block
        // clears it again.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(temp.Path, "data"));
        var root = Path.Combine(temp.Path, "Bureau");
        temp.File("Bureau/photo.png", 100);
        temp.File("Bureau/notes.docx", 200);
        // A folder that exists beforehand, which must survive the undo and then serves as the
        // target of the move by hand.
        Directory.CreateDirectory(Path.Combine(root, "Classement"));
        var journal = new UndoJournal(Path.Combine(temp.Path, "undo"), NullLogger<UndoJournal>.Instance);
        var guard = new PathSafetyGuard();
        var organizer = new OrganizerViewModel(
            new FileExplorerService(guard, new FileClassifier(), journal, NullLogger<FileExplorerService>.Instance),
            new FileOrganizerService(new FileClassifier(), guard, journal, NullLogger<FileOrganizerService>.Instance),
            Audit(temp));
        // What a button bound to the command was last told.
        bool? goUp = null, apply = null;
        // Each handler records CanExecute at the moment the command announces a change, so goUp
        // and apply stay null if the event never fires, and the later Assert.True then fails.
        organizer.GoUpCommand.CanExecuteChanged += (_, _) => goUp = organizer.GoUpCommand.CanExecute(null);
        organizer.ApplySuggestionCommand.CanExecuteChanged += (_, _) => apply = organizer.ApplySuggestionCommand.CanExecute(null);
        try
        {
            await organizer.OpenCommand.ExecuteAsync(root);
            Assert.Equal(2, organizer.Files.Count);
            Assert.False(organizer.UndoCommand.CanExecute(null));
            // Opening a folder that has a parent must have raised the change that enables going
            // up.
            Assert.True(goUp);

            await organizer.SuggestCommand.ExecuteAsync(null);
            // One suggested group per kind of file: the .png goes to Images and the .docx to Word.
            // The names are sorted because the order of the groups is not part of the check.
            Assert.Equal(["Images", "Word"], organizer.Suggestion.Select(s => s.Name).Order());
            Assert.True(apply);
            await organizer.ApplySuggestionCommand.ExecuteAsync(null);
            // Applying moves both files out of the root; undo must bring both back and leave
            // Classement as the only folder.
            Assert.Empty(organizer.Files);
            Assert.True(organizer.CanUndo);
            await organizer.UndoCommand.ExecuteAsync(null);
            Assert.Equal(2, organizer.Files.Count);
            Assert.Equal(["Classement"], organizer.Folders.Select(f => f.Name));

            organizer.Files.Single(f => f.Name == "photo.png").IsSelected = true;
            // MoveSelectionAsync works on the selection as recomputed here from the ticked file.
            organizer.RecomputeSelection();
            await organizer.MoveSelectionAsync(Path.Combine(root, "Classement"));
            Assert.True(File.Exists(Path.Combine(root, "Classement", "photo.png")));
            Assert.Equal("1 éléments déplacés. L'opération reste annulable.", organizer.StatusMessage);
            Assert.True(organizer.UndoCommand.CanExecute(null));
            await organizer.UndoCommand.ExecuteAsync(null);
            Assert.True(File.Exists(Path.Combine(root, "photo.png")));
            Assert.Equal("Annulé : 1 éléments remis à leur place.", organizer.StatusMessage);
            // Once the move is undone there is nothing left to undo, so LastOperationId is
            // cleared.
            Assert.Null(organizer.LastOperationId);
            // Four entries are expected in the history after the apply, undo, move by hand and
            // undo.
            Assert.Equal(4, (await Audit(temp).ReadAsync()).Value!.Count);
        }
        finally
        {
            // Clears the variable even when an assertion fails, so later tests see the normal data
            // home.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
        }
    }

    /// <summary>
    /// Builds the tools page with a SMART reader given FixedPrivileges(false) and the health
    /// provider from the Windows job tests; its history goes to the given folder.
    /// </summary>
    private static ToolsViewModel Tools(TempFolder temp) => new(
        new SmartReader(new FixedPrivileges(false), NullLogger<SmartReader>.Instance),
        new BatteryReader(NullLogger<BatteryReader>.Instance),
        new BenchmarkService(NullLogger<BenchmarkService>.Instance),
        WindowsJobsTests.HealthProvider(),
        new PdfReportExporter(NullLogger<PdfReportExporter>.Instance),
        Audit(temp),
        new BiosReader(NullLogger<BiosReader>.Instance));

    [Fact]
    public async Task Tools_refreshes_every_section_and_exports_the_report()
    {
        var wmi = WindowsJobsTests.StorageWmi();
        ((Dictionary<string, object[]>)wmi[@"root\cimv2"])["Win32_BIOS"] = [];
        using var host = new WindowsHost(WindowsJobsTests.Registry(), wmi);
        var tools = Tools(host.Folder);

        await tools.RefreshCommand.ExecuteAsync(null);
        Assert.Equal("Informations à jour.", tools.StatusMessage);
        Assert.Contains(tools.SystemInfo, l => l.Label == "Volume /");
        Assert.Equal("Samsung SSD 980", Assert.Single(tools.Disks).ModelName);
        Assert.False(tools.HasBattery);
        Assert.Equal("La date de votre BIOS est inconnue.", tools.BiosAdvice);

        var pdf = Path.Combine(host.Folder.Path, "rapport.pdf");
        await tools.ExportReportAsync(pdf);
        Assert.Equal($"Rapport exporté : {pdf}", tools.StatusMessage);
        // The exported report must be more than 1000 bytes and be recorded once in the history.
        Assert.True(new FileInfo(pdf).Length > 1000);
        Assert.Equal("Export de rapport", (await Audit(host.Folder).ReadAsync()).Value!.Single().Operation);
    }

    [Fact]
    public async Task Tools_benchmark_measures_cpu_and_disk_and_reports_a_failed_disk_test()
    {
        using var temp = new TempFolder();
        var tools = Tools(temp);
        var tmpdir = Environment.GetEnvironmentVariable("TMPDIR");
        try
        {
            Environment.SetEnvironmentVariable("TMPDIR", temp.Path);
            await tools.RunBenchmarkCommand.ExecuteAsync(null);
            // A figure starts with a digit and may go on with digits, spaces, commas or dots, so
            // grouping and decimal marks of any culture match; it ends with the space before its
            // unit.
            const string figure = @"\d[\d\s,.]* ";
            Assert.Matches($"^Processeur — un cœur : {figure}M op/s\nProcesseur — tous les cœurs : {figure}M op/s\n" +
                           $"Disque — lecture : {figure}Mo/s\nDisque — écriture : {figure}Mo/s$", tools.BenchmarkSummary);
            Assert.StartsWith("Test terminé en ", tools.StatusMessage);
            // The benchmark must leave nothing behind in the temporary folder it was given.
            Assert.Empty(Directory.EnumerateFileSystemEntries(temp.Path));

            // Pointing TMPDIR at a folder that does not exist makes the disk test fail, and the
            // summary must report that instead of figures.
            Environment.SetEnvironmentVariable("TMPDIR", Path.Combine(temp.Path, "absent"));
            await tools.RunBenchmarkCommand.ExecuteAsync(null);
            Assert.StartsWith("Test disque impossible : ", tools.BenchmarkSummary);
        }
        finally
        {
            // Restores the earlier value, which removes the variable if it was unset before.
            Environment.SetEnvironmentVariable("TMPDIR", tmpdir);
        }
    }

    [Fact]
    public async Task Browsers_scan_then_clean_the_ticked_category()
    {
        using var temp = new TempFolder();
        var browsers = new BrowsersViewModel(ServicesJobsTests.BrowserTree(temp), Audit(temp));

        await browsers.ScanCommand.ExecuteAsync(null);
        Assert.Equal(2, browsers.Profiles.Count);
        // Ticks every cookie category in both profiles; the confirmation text must then carry the
        // sign-out warning.
        foreach (var cookies in browsers.Profiles.SelectMany(p => p.Categories).Where(c => c.IsCookies))
            cookies.IsSelected = true;
        Assert.True(browsers.CanClean);
        Assert.Contains("Vous serez déconnecté", browsers.BuildConfirmationSummary());

        var raised = new List<string?>();
        // The list of raised names lets the test check that CanClean was announced and not only
        // changed; the assertions below show the deletion and its single history entry survive the
        // late cancel.
        browsers.PropertyChanged += (_, e) =>
        {
            raised.Add(e.PropertyName);
            // The user cancels once the clean is done, while it is being logged.
            if (browsers.StatusMessage.Contains("libérés")) browsers.CleanCommand.Cancel();
        };
        await browsers.CleanCommand.ExecuteAsync(null);
        Assert.False(browsers.CanClean);
        Assert.Contains(nameof(browsers.CanClean), raised);
        Assert.False(File.Exists(Path.Combine(temp.Path, "Local/Google/Chrome/User Data/Default/Network/Cookies")));
        Assert.False(File.Exists(Path.Combine(temp.Path, "Roaming/Mozilla/Firefox/Profiles/abc.default/cookies.sqlite")));
        // Only cookie files are removed; the history file of the same profile stays.
        Assert.True(File.Exists(Path.Combine(temp.Path, "Local/Google/Chrome/User Data/Default/History")));
        Assert.EndsWith("libérés. Données de navigation supprimées.", browsers.StatusMessage);
        Assert.Empty(browsers.Profiles);
        Assert.Equal("Nettoyage des navigateurs", Assert.Single((await Audit(temp).ReadAsync()).Value!).Operation);

        // Nothing ticked: nothing is done and the status keeps the last result.
        await browsers.CleanCommand.ExecuteAsync(null);
        Assert.EndsWith("libérés. Données de navigation supprimées.", browsers.StatusMessage);
    }

    [Fact]
    public async Task Settings_checks_for_updates_on_loopback_and_refreshes_then_clears_history()
    {
        using var temp = new TempFolder();
        var audit = Audit(temp);
        await audit.WriteAsync("Nettoyage", "1 fichier supprimé.");
        SettingsViewModel settings;
        // The check runs while the loopback server is up. Disposing it clears the environment
        // variable, and the assertions after it read only what the view model kept.
        using (new Loopback("""{"tag_name": "v99.0.0", "html_url": "http://127.0.0.1/release"}"""))
        {
            settings = new SettingsViewModel(new GitHubUpdateService(new HttpClient(), NullLogger<GitHubUpdateService>.Instance), new PrivilegeService(), audit);
            await settings.CheckForUpdatesCommand.ExecuteAsync(null);
        }

        Assert.True(settings.IsUpdateAvailable);
        Assert.StartsWith("Version 99.0.0 disponible.", settings.UpdateStatus);

        await settings.RefreshHistoryCommand.ExecuteAsync(null);
        Assert.Equal("Nettoyage", Assert.Single(settings.History).Operation);
        // Clearing must empty both the page's list and the history on disk.
        await settings.ClearHistoryCommand.ExecuteAsync(null);
        Assert.Empty(settings.History);
        Assert.Empty((await audit.ReadAsync()).Value!);
    }
}
