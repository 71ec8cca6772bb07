using NorleLin.Core.Abstractions;
using NorleLin.FileOrganizer;
using NorleLin.Storage;

namespace NorleLin.Tests;

public class StorageJobsTests
{
    [Fact]
    public async Task Analysis_rolls_sizes_up_keeps_the_largest_files_and_prunes_tiny_folders()
    {
        using var temp = new TempFolder();
        // The root totals 601,010. "big" holds 500,000 including deep's 200,000. root.bin counts
        // only at the root.
        temp.File("big/a.bin", 300_000);
        temp.File("big/deep/b.bin", 200_000);
        temp.File("small/c.bin", 100_000);
        temp.File("tiny/d.bin", 10);
        temp.File("root.bin", 1_000);

        var result = await new StorageAnalyzer(NullLogger<StorageAnalyzer>.Instance)
            .AnalyzeAsync(StorageScanOptions.ForFolder(temp.Path));

        Assert.True(result.IsSuccess);
        var tree = result.Value.Tree!;
        Assert.Equal(temp.Path, result.Value.RootPath);
        Assert.Equal(601_010, tree.SizeBytes);
        // Children come largest first. The 10-byte "tiny" folder is pruned from the children but
        // still counted in the total.
        Assert.Equal(["big", "small"], tree.Children.Select(c => c.Name));
        Assert.Equal(500_000, tree.Children[0].SizeBytes);
        Assert.Equal(200_000, tree.Children[0].Children.Single().SizeBytes);
        // Largest files span the whole tree and include d.bin, so pruning applies to folders only.
        Assert.Equal(["a.bin", "b.bin", "c.bin", "root.bin", "d.bin"], result.Value.LargestFiles.Select(f => f.Name));
        Assert.True((await new StorageAnalyzer(NullLogger<StorageAnalyzer>.Instance)
            .AnalyzeAsync(StorageScanOptions.ForFolder("relative"))).IsFailure);
    }

    [Fact]
    public async Task Quick_analysis_aggregates_the_personal_folders_under_one_node()
    {
        // Quick reads this machine's own personal folders, so only the root-equals-sum-of-children
        // rule can be checked.
        var result = await new StorageAnalyzer(NullLogger<StorageAnalyzer>.Instance).AnalyzeAsync(StorageScanOptions.Quick);

        Assert.True(result.IsSuccess);
        Assert.Equal("Dossiers personnels", result.Value.RootPath);
        Assert.Equal(result.Value.Tree!.Children.Sum(c => c.SizeBytes), result.Value.Tree.SizeBytes);
    }

    [Fact]
    public async Task Duplicates_are_grouped_by_content_not_by_size_or_prefix()
    {
        using var temp = new TempFolder();
        // The third file differs only in its last byte, so size or prefix alone must not group it.
        // The identical four-byte pair is expected to stay ungrouped.
        var same = new string('x', 20_000);
        temp.File("one/copy.txt", text: same);
        temp.File("two/copy.txt", text: same);
        temp.File("three/other.txt", text: same[..^1] + "y");
        temp.File("small/a.txt", text: "tiny");
        temp.File("small/b.txt", text: "tiny");

        var result = await new DuplicateFinder(NullLogger<DuplicateFinder>.Instance)
            .FindAsync(StorageScanOptions.ForFolder(temp.Path));

        Assert.True(result.IsSuccess);
        var group = Assert.Single(result.Value);
        Assert.Equal(20_000, group.SizeBytes);
        // Reclaimable bytes are size × (copies − 1): 20,000 × 1.
        Assert.Equal(20_000, group.ReclaimableBytes);
        Assert.All(group.Paths, p => Assert.EndsWith("copy.txt", p));
    }

    [Fact]
    public async Task Undo_journal_writes_reads_lists_deletes_and_reports_corrupt_files()
    {
        using var temp = new TempFolder();
        var journal = new UndoJournal(temp.Path, NullLogger<UndoJournal>.Instance);
        var older = new UndoRecord(Guid.NewGuid(), "/root", DateTimeOffset.Now.AddHours(-1), [new UndoEntry("/a", "/b")]);
        var newer = older with { PlanId = Guid.NewGuid(), CreatedAt = DateTimeOffset.Now };

        Assert.True((await journal.WriteAsync(older)).IsSuccess);
        Assert.True((await journal.WriteAsync(newer)).IsSuccess);
        var read = await journal.ReadAsync(older.PlanId);
        Assert.Equal("/b", read.Value!.Entries.Single().To);

        // A file that isn't a record is skipped by ListAsync rather than failing it.
        File.WriteAllText(Path.Combine(temp.Path, "broken.json"), "{ not json");
        var list = await journal.ListAsync();
        // The list comes newest first.
        Assert.Equal([newer.PlanId, older.PlanId], list.Value!.Select(r => r.PlanId));

        Assert.True(journal.Delete(older.PlanId).IsSuccess);
        Assert.Equal(OrganizerErrorCodes.JournalNotFound, (await journal.ReadAsync(older.PlanId)).ErrorCode);

        var corrupt = Guid.NewGuid();
        // A file named after the plan id that holds "null" reads as corrupt, not as not found.
        File.WriteAllText(Path.Combine(temp.Path, $"{corrupt:N}.json"), "null");
        Assert.Equal(OrganizerErrorCodes.JournalCorrupt, (await journal.ReadAsync(corrupt)).ErrorCode);
    }
}
