/*
 * Checks the rules behind the health score, driver status, SMART device matching, startup approval
 * bytes and storage scan roots, using fixed inputs and exact expected outputs. Disk builds a
 * 1000-byte volume whose free bytes are ten times the given percentage, so the percentage comes
 * out exact; Disk(12) has 120 bytes free.
 */
using NorleLin.Core.Abstractions;
using NorleLin.Core.Enums;
using NorleLin.Core.Models;
using NorleLin.Diagnostics;
using NorleLin.DriverScanner;
using NorleLin.Services.Optimization;
using NorleLin.Storage;

namespace NorleLin.Tests;

public class RulesTests
{
    private static DiskInfo Disk(double freePercent) =>
        new() { Name = "C:\\", TotalBytes = 1000, FreeBytes = (long)(freePercent * 10) };

    /// <summary>
    /// Starting from 100, free space of 30, 20, 12, 8 and 3 percent costs 8, 15, 25, 35 and 45
    /// points, and memory use of 70, 85 and 95 percent costs 6, 12 and 20.
    /// </summary>
    [Theory]
    [InlineData(50, 0, 100)]
    [InlineData(30, 0, 92)]
    [InlineData(20, 0, 85)]
    [InlineData(12, 0, 75)]
    [InlineData(8, 0, 65)]
    [InlineData(3, 0, 55)]
    [InlineData(50, 70, 94)]
    [InlineData(50, 85, 88)]
    [InlineData(50, 95, 80)]
    public void HealthScore_disk_and_memory_bands(double freePercent, double ramPercent, int expected)
    {
        var assessment = HealthScoreCalculator.Calculate(new HealthFactors([Disk(freePercent)], ramPercent, 0));
        Assert.Equal(expected, assessment.Score);
        // A reason is listed exactly when some points were lost.
        Assert.Equal(expected < 100, assessment.Reasons.Count > 0);
    }

    [Fact]
    public void HealthScore_caps_drivers_clamps_and_maps_status()
    {
        // Each failing driver costs 12 points, so one gives 88 and two give 76, but the penalty is
        // capped at 25, so nine give 75.
        Assert.Equal(88, HealthScoreCalculator.Calculate(new HealthFactors([], 0, 1)).Score);
        Assert.Equal(76, HealthScoreCalculator.Calculate(new HealthFactors([], 0, 2)).Score);
        Assert.Equal(75, HealthScoreCalculator.Calculate(new HealthFactors([], 0, 9)).Score);

        // 45 + 20 + 25 + 12 + 10 = 112 points of penalty: clamped to 0.
        var worst = HealthScoreCalculator.Calculate(new HealthFactors(
            [Disk(1)], 99, 5, 60L * 1024 * 1024 * 1024, RestorePointsEnabled: false));
        Assert.Equal(0, worst.Score);
        Assert.Equal(HealthStatus.Critical, worst.Status);
        Assert.Equal(5, worst.Reasons.Count);

        // Worked statuses: 95 percent memory alone costs 20; 3 percent free costs 45; 12 percent
        // free plus nine drivers costs 25 + 25; 3 percent free plus 70 percent memory costs 45 +
        // 6, so 50 is the lowest Warning score shown and 49 already Critical.
        Assert.Equal(HealthStatus.Healthy, HealthScoreCalculator.Calculate(new HealthFactors([Disk(50)], 95, 0)).Status); // 80
        Assert.Equal(HealthStatus.Warning, HealthScoreCalculator.Calculate(new HealthFactors([Disk(3)], 0, 0)).Status); // 55
        Assert.Equal(HealthStatus.Warning, HealthScoreCalculator.Calculate(new HealthFactors([Disk(12)], 0, 9)).Status); // 50
        Assert.Equal(HealthStatus.Critical, HealthScoreCalculator.Calculate(new HealthFactors([Disk(3)], 70, 0)).Status); // 49
    }

    [Fact]
    public void DriverStatusRules_orders_problem_date_provider_and_age()
    {
        // With today fixed at 2 January 2024, a reported problem gives Failing even without a
        // date. A missing date gives Unknown. The vendor's own provider name and the fixed inbox
        // date count as Good despite their age, and a 1980 date counts as unknown.
        var today = new DateOnly(2024, 1, 2);
        Assert.Equal(DriverStatus.Failing, DriverStatusRules.Evaluate(true, null, "Microsoft", today));
        Assert.Equal(DriverStatus.Unknown, DriverStatusRules.Evaluate(false, null, "Microsoft", today));
        Assert.Equal(DriverStatus.Good, DriverStatusRules.Evaluate(false, new DateOnly(2001, 1, 1), "Microsoft Corporation", today));
        Assert.Equal(DriverStatus.Good, DriverStatusRules.Evaluate(false, DriverStatusRules.MicrosoftInboxDriverDate, "Realtek", today));
        Assert.Equal(DriverStatus.Unknown, DriverStatusRules.Evaluate(false, new DateOnly(1980, 1, 1), "Realtek", today));
        // 2020-01-01 lies one day more than four years before today and is Outdated, while
        // 2020-01-03 lies one day less and is Good.
        Assert.Equal(DriverStatus.Outdated, DriverStatusRules.Evaluate(false, new DateOnly(2020, 1, 1), "Realtek", today));
        Assert.Equal(DriverStatus.Good, DriverStatusRules.Evaluate(false, new DateOnly(2020, 1, 3), "Realtek", today));
    }

    /// <summary>
    /// An underscore and digits at the end of the instance name are dropped before a comparison
    /// with the PnP ID that ignores case: _0 goes, but _x and a bare underscore stay. An empty ID
    /// or a blank instance does not match.
    /// </summary>
    [Theory]
    [InlineData("SCSI\\DISK&VEN_X\\4&1_0", "SCSI\\DISK&VEN_X\\4&1", true)]
    [InlineData("scsi\\disk_0", "SCSI\\DISK", true)]
    [InlineData("A_B_x", "A_B", false)]
    [InlineData("A_B_x", "A_B_x", true)]
    [InlineData("_0", "", false)]
    [InlineData("DISK_", "DISK", false)]
    [InlineData(" ", "DISK", false)]
    public void SmartInstanceMatcher_trims_only_a_numeric_suffix(string instance, string pnp, bool expected) =>
        Assert.Equal(expected, SmartInstanceMatcher.Matches(instance, pnp));

    [Fact]
    public void StartupApproval_reads_and_builds_the_status_bytes()
    {
        // Missing or empty data reads as enabled; otherwise the first byte decides, 0x02 for
        // enabled and 0x03 for disabled.
        Assert.True(StartupApproval.IsEnabled(null));
        Assert.True(StartupApproval.IsEnabled([]));
        Assert.True(StartupApproval.IsEnabled([0x02, 0, 0, 0]));
        Assert.False(StartupApproval.IsEnabled([0x03, 0, 0, 0]));

        var at = new DateTimeOffset(2024, 5, 1, 12, 0, 0, TimeSpan.Zero);
        // The built value is twelve bytes: the status byte, then from offset 4 the UTC FILETIME of
        // the change when disabling; an enabled value is zero after its status byte.
        var disabled = StartupApproval.BuildValue(false, at);
        Assert.Equal(12, disabled.Length);
        Assert.Equal(0x03, disabled[0]);
        Assert.Equal(at.UtcDateTime.ToFileTimeUtc(), BitConverter.ToInt64(disabled, 4));
        Assert.False(StartupApproval.IsEnabled(disabled));

        var enabled = StartupApproval.BuildValue(true, at);
        Assert.Equal(0x02, enabled[0]);
        Assert.All(enabled.Skip(1), b => Assert.Equal(0, b));
    }

    [Fact]
    public void StorageScanRoots_resolves_each_scope_and_excludes_system_areas_only_for_quick_and_volume()
    {
        using var temp = new TempFolder();
        // The volume, entire-volume and folder scopes each resolve to just the given path.
        foreach (var options in new[] { StorageScanOptions.ForVolume(temp.Path), StorageScanOptions.ForEntireVolume(temp.Path), StorageScanOptions.ForFolder(temp.Path) })
        {
            var roots = StorageScanRoots.Resolve(options);
            Assert.True(roots.IsSuccess);
            Assert.Equal([temp.Path], roots.Value);
        }

        // Quick needs no root path, while a folder scope fails without a path, with a relative
        // path or with a path that does not exist.
        Assert.True(StorageScanRoots.Resolve(StorageScanOptions.Quick).IsSuccess);
        Assert.Null(StorageScanOptions.Quick.RootPath);
        Assert.True(StorageScanRoots.Resolve(new StorageScanOptions(StorageScanScope.Folder)).IsFailure);
        Assert.True(StorageScanRoots.Resolve(StorageScanOptions.ForFolder("relative/path")).IsFailure);
        Assert.True(StorageScanRoots.Resolve(StorageScanOptions.ForFolder(Path.Combine(temp.Path, "missing"))).IsFailure);

        // Skipped where the platform gives no Program Files path; a folder below it is excluded
        // for quick and volume scans only.
        var system = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) is { Length: > 0 } pf
            ? Path.Combine(pf, "App")
            : null;
        if (system is not null)
        {
            Assert.True(StorageScanRoots.IsExcluded(system, StorageScanScope.Quick));
            Assert.True(StorageScanRoots.IsExcluded(system, StorageScanScope.Volume));
            Assert.False(StorageScanRoots.IsExcluded(system, StorageScanScope.VolumeIncludingSystem));
            Assert.False(StorageScanRoots.IsExcluded(system, StorageScanScope.Folder));
        }

        // An ordinary folder is not excluded, even for a volume scan.
        Assert.False(StorageScanRoots.IsExcluded(temp.Path, StorageScanScope.Volume));
    }
}
