using NorleLin.Core.Enums;
using NorleLin.Core.Models;
using NorleLin.Security;
using NorleLin.Services.Browsers;
using NorleLin.SystemRepair;
using NorleLin.Update;

namespace NorleLin.Tests;

public class ServicesJobsTests
{
    /// <summary>Where the repository's stand-ins live, found from the test binaries upwards.</summary>
    internal static string Stubs(string relative)
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(directory.FullName, "stubs"))) directory = directory.Parent!;
        return Path.Combine(directory.FullName, "stubs", relative);
    }

    /// <summary>Puts stubs/bin first on PATH, as tests and runs do off Windows.</summary>
    internal static void UseRepairStandIns()
    {
        var bin = Stubs("bin");
        var path = Environment.GetEnvironmentVariable("PATH") ?? string.Empty;
        // The prefix check stops repeated calls from stacking the same folder onto PATH.
        if (!path.StartsWith(bin, StringComparison.Ordinal))
            Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + path);
    }

    /// <summary>A Chrome profile and a Firefox profile, each with data, a password store and bookmarks.</summary>
    internal static BrowserDataCleaner BrowserTree(TempFolder temp)
    {
        // Sizes are chosen so Chrome's cache, cookies and history total 5000. Cleaning cache and
        // cookies in both browsers frees 4000 + 300 + 2000 + 500 = 6800 bytes across 4 files.
        temp.File("Local/Google/Chrome/User Data/Default/Cache/Cache_Data/f_000001", 4000);
        temp.File("Local/Google/Chrome/User Data/Default/Network/Cookies", 300);
        temp.File("Local/Google/Chrome/User Data/Default/History", 700);
        // Login Data, Bookmarks, Local State, logins.json and places.sqlite must never appear
        // among scanned paths.
        temp.File("Local/Google/Chrome/User Data/Default/Login Data", 50);
        temp.File("Local/Google/Chrome/User Data/Default/Bookmarks", 60);
        temp.File("Local/Google/Chrome/User Data/Local State", 10);
        temp.File("Local/Mozilla/Firefox/Profiles/abc.default/cache2/entries/E1", 2000);
        temp.File("Roaming/Mozilla/Firefox/Profiles/abc.default/cookies.sqlite", 500);
        temp.File("Roaming/Mozilla/Firefox/Profiles/abc.default/logins.json", 40);
        temp.File("Roaming/Mozilla/Firefox/Profiles/abc.default/places.sqlite", 900);
        // Local and roaming roots are passed separately, so Firefox's cache and cookies join one
        // profile.
        return new BrowserDataCleaner(new PathSafetyGuard(), NullLogger<BrowserDataCleaner>.Instance,
            Path.Combine(temp.Path, "Local"), Path.Combine(temp.Path, "Roaming"));
    }

    [Fact]
    public async Task Browser_scan_finds_each_profile_and_clean_deletes_only_the_ticked_categories()
    {
        using var temp = new TempFolder();
        var cleaner = BrowserTree(temp);

        var profiles = (await cleaner.ScanAsync()).Value!;
        // Chrome comes before Firefox, and profiles[0] relies on that.
        Assert.Equal(["Google Chrome", "Mozilla Firefox"], profiles.Select(p => p.BrowserName));
        var chrome = profiles[0];
        Assert.Equal("Default", chrome.ProfileName);
        Assert.Equal([BrowserDataCategory.Cache, BrowserDataCategory.Cookies, BrowserDataCategory.History], chrome.Items.Select(i => i.Category));
        Assert.Equal(5000, chrome.TotalBytes);
        Assert.Equal([BrowserDataCategory.Cache, BrowserDataCategory.Cookies], profiles[1].Items.Select(i => i.Category));
        Assert.DoesNotContain(profiles.SelectMany(p => p.Items).SelectMany(i => i.Paths),
            p => p.EndsWith("Login Data") || p.EndsWith("Bookmarks") || p.EndsWith("logins.json") || p.EndsWith("places.sqlite"));

        // History is left out of the approval, so its file must survive the clean.
        var approved = profiles.Select(p => p with { Items = p.Items.Where(i => i.Category is BrowserDataCategory.Cookies or BrowserDataCategory.Cache).ToArray() }).ToArray();
        var report = (await cleaner.CleanAsync(approved)).Value!;

        Assert.Equal(4, report.FilesDeleted);
        Assert.Equal(6800, report.BytesFreed);
        Assert.False(report.HadFailures);
        var left = Directory.GetFiles(temp.Path, "*", SearchOption.AllDirectories).Select(p => Path.GetFileName(p)!).Order(StringComparer.Ordinal).ToArray();
        // Ordinal order puts upper case first, so "Login Data" sorts before "logins.json".
        Assert.Equal(["Bookmarks", "History", "Local State", "Login Data", "logins.json", "places.sqlite"], left);
        Assert.Equal("Cookies", BrowserDataMap.DisplayName(BrowserDataCategory.Cookies));
        Assert.Contains("déconnecté", BrowserDataMap.Consequence(BrowserDataCategory.Cookies));
    }

    [Fact]
    public async Task Repair_runs_the_tool_and_reports_its_lines_in_order()
    {
        UseRepairStandIns();
        // Elevated is true, so the privilege check passes.
        var service = new WindowsRepairService(new FixedPrivileges(true), NullLogger<WindowsRepairService>.Instance);
        var lines = new List<string>();

        // SyncProgress reports inline. Progress<T> posts through a context or the thread pool, so
        // lines could arrive late or out of order.
        var result = await service.ExecuteAsync(RepairOperationKind.SystemFileCheck, new SyncProgress(lines.Add));

        Assert.True(result.IsSuccess);
        Assert.Equal(0, result.Value.ExitCode);
        Assert.True(result.Value.RebootRequired);
        // The command line comes first, and every tool line carries the "SFC : " prefix.
        Assert.Equal(["SFC : sfc.exe /scannow", "SFC : 50 % effectué.", "SFC : 100 % effectué.", "SFC : aucune erreur trouvée."], lines);
        Assert.Equal(3, Enum.GetValues<RepairOperationKind>().Select(service.Describe).Count(d => d.RequiresElevation));
    }

    [Fact]
    public async Task Update_check_answers_newer_same_unreadable_and_offline()
    {
        var service = () => new GitHubUpdateService(new HttpClient(), NullLogger<GitHubUpdateService>.Instance);
        using (new Loopback(File.ReadAllText(Stubs("releases/repos/example-owner/example-app/releases/latest"))))
        {
            var newer = (await service().CheckAsync()).Value!;
            Assert.True(newer.IsUpdateAvailable);
            // 99.0.0 is newer than the running version, so a download URL must be present.
            Assert.Equal(new Version(99, 0, 0), newer.LatestVersion);
            Assert.NotNull(newer.DownloadUrl);
        }

        using (new Loopback("""{"tag_name": "v1.0.0.0"}"""))
        {
            var same = (await service().CheckAsync()).Value!;
            Assert.False(same.IsUpdateAvailable);
            Assert.Null(same.DownloadUrl);
        }

        using (new Loopback("""{"tag_name": "nightly"}"""))
        {
            // A tag that isn't a version gives a failed result mentioning "illisible", not an
            // exception.
            Assert.Contains("illisible", (await service().CheckAsync()).Error);
        }

        // Nothing listens on the free port, so the refused connection has to map to
        // NetworkUnavailable. The finally clears the variable for later tests.
        Environment.SetEnvironmentVariable("NORLELIN_RELEASES_API", $"http://127.0.0.1:{Loopback.FreePort()}");
        try
        {
            Assert.Equal(UpdateErrorCodes.NetworkUnavailable, (await service().CheckAsync()).ErrorCode);
        }
        finally
        {
            Environment.SetEnvironmentVariable("NORLELIN_RELEASES_API", null);
        }
    }
}

/// <summary>Reports on the calling thread, so lines keep their order.</summary>
public sealed class SyncProgress(Action<string> report) : IProgress<string>
{
    public void Report(string value) => report(value);
}
