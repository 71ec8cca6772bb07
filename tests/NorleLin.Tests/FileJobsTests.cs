/*
 * Exercises the file services on real files in a temporary folder: cleaning, organizing by
 * category, the explorer, the audit history and the path guard. Each test builds its services
 * directly from a PathSafetyGuard, a FileClassifier where needed and NullLogger, and the organizer
 * and explorer each get an UndoJournal inside that test's temp folder. Moves are applied and then
 * undone through the plan id the service returns. The assertions check both the returned results
 * and the files left on disk.
 */
using NorleLin.Core.Enums;
using NorleLin.FileOrganizer;
using NorleLin.Security;
using NorleLin.Services.Cleaning;

namespace NorleLin.Tests;

public class FileJobsTests
{
    /// <summary>
    /// Keeps the journal under the test's own temp folder, in an undo subfolder, so no two tests
    /// read each other's journals.
    /// </summary>
    private static UndoJournal Journal(TempFolder temp) =>
        new(Path.Combine(temp.Path, "undo"), NullLogger<UndoJournal>.Instance);

    [Fact]
    public async Task Cleaning_scans_a_target_then_deletes_only_what_the_guard_allows()
    {
        using var temp = new TempFolder();
        var target = Path.Combine(temp.Path, "Temp");
        temp.File("Temp/a.tmp", 1000);
        var readOnly = temp.File("Temp/sub/b.log", 500);
        // Made read-only so the clean below must still remove it; the report counts it among the 2
        // deleted files.
        File.SetAttributes(readOnly, FileAttributes.ReadOnly);
        // Login Data is a name the guard refuses, so the scan counts 2 files, not 3, totalling
        // 1000 + 500 = 1500 bytes, and the clean leaves it in place.
        var secret = temp.File("Temp/Login Data", 100);
        var provider = new CleaningTargetProvider(CleaningCategory.Temp, "Fichiers temporaires", "Temporaires", () => [target]);
        // This provider points at a folder that does not exist and yields no item, which is why
        // the scan holds a single one.
        var other = new CleaningTargetProvider(CleaningCategory.Logs, "Journaux", "Logs", () => [Path.Combine(temp.Path, "missing")]);
        var service = new CleaningService([provider, other], new PathSafetyGuard(), NullLogger<CleaningService>.Instance);

        var scan = await service.ScanAsync([]);
        var item = Assert.Single(scan.Value!.Items);
        Assert.Equal(2, item.FileCount);
        Assert.Equal(1500, scan.Value.TotalBytes);

        var report = (await service.CleanAsync(scan.Value)).Value!;
        Assert.Equal(2, report.FilesDeleted);
        Assert.Equal(1500, report.BytesFreed);
        Assert.False(report.HadFailures);
        Assert.True(File.Exists(secret));

        // Hands CleanAsync an item naming the protected file directly, bypassing the scan; the
        // guard must still refuse it, report a failure and leave the file.
        var refused = await service.CleanAsync(new() { Items = [item with { Paths = [secret] }] });
        Assert.True(refused.Value!.HadFailures);
        Assert.True(File.Exists(secret));
    }

    [Fact]
    public async Task Organizing_plans_applies_and_undoes_a_folder_of_mixed_files()
    {
        using var temp = new TempFolder();
        var root = Path.Combine(temp.Path, "Téléchargements");
        temp.File("Téléchargements/photo.jpg", 10);
        // Differs from photo.jpg only in case; both go to Images, and this one gets the " (2)"
        // suffix asserted below.
        temp.File("Téléchargements/PHOTO.jpg", 20);
        temp.File("Téléchargements/Screenshot 2024.png", 30);
        temp.File("Téléchargements/facture.pdf", 40);
        temp.File("Téléchargements/inconnu.xyz", 50);
        // A file in a subfolder is not planned. The plan holds only the 4 classified top-level
        // files, 10 + 20 + 30 + 40 = 100 bytes, and inconnu.xyz is skipped.
        temp.File("Téléchargements/sous-dossier/garde.txt", 5);
        var organizer = new FileOrganizerService(new FileClassifier(), new PathSafetyGuard(), Journal(temp), NullLogger<FileOrganizerService>.Instance);

        var plan = (await organizer.PlanAsync(root)).Value!;
        Assert.Equal(4, plan.FileCount);
        Assert.Equal(100, plan.TotalBytes);
        Assert.Single(plan.Skipped, s => s.Path.EndsWith("inconnu.xyz"));
        Assert.Equal(2, plan.CountByCategory[FileCategory.Image]);
        Assert.Contains(plan.Moves, m => m.DestinationPath == Path.Combine(root, "Images", "PHOTO (2).jpg"));

        var applied = (await organizer.ApplyAsync(plan)).Value!;
        Assert.Equal(4, applied.FilesMoved);
        Assert.True(applied.CanUndo);
        // The screenshot is filed under Captures d'écran rather than Images, which is why Images
        // counts only the 2 photos.
        Assert.True(File.Exists(Path.Combine(root, "Captures d'écran", "Screenshot 2024.png")));
        Assert.True(File.Exists(Path.Combine(root, "PDF", "facture.pdf")));
        Assert.Single((await organizer.GetUndoableOperationsAsync()).Value!);

        var undone = (await organizer.UndoAsync(plan.Id)).Value!;
        Assert.Equal(4, undone.FilesMoved);
        // Every file is back under its original name; ordinal order puts the upper-case names
        // first.
        Assert.Equal(["PHOTO.jpg", "Screenshot 2024.png", "facture.pdf", "inconnu.xyz", "photo.jpg"],
            Directory.GetFiles(root).Select(Path.GetFileName).Order(StringComparer.Ordinal));
        // The category folders the apply created are gone, and only the untouched subfolder
        // remains.
        Assert.Equal(["sous-dossier"], Directory.GetDirectories(root).Select(Path.GetFileName));
        Assert.Empty((await organizer.GetUndoableOperationsAsync()).Value!);
        Assert.Equal(OrganizerErrorCodes.FolderNotFound, (await organizer.PlanAsync(Path.Combine(temp.Path, "nope"))).ErrorCode);
    }

    [Fact]
    public async Task Explorer_lists_creates_renames_moves_undoes_and_refuses_protected_folders()
    {
        using var temp = new TempFolder();
        temp.File("notes.txt", text: "bonjour");
        temp.File("image.png", 64);
        temp.File("Sub/inside.txt", 3);
        // User Data is a protected folder name: it lists as protected and its move below fails.
        Directory.CreateDirectory(Path.Combine(temp.Path, "User Data"));
        var explorer = new FileExplorerService(new PathSafetyGuard(), new FileClassifier(), Journal(temp), NullLogger<FileExplorerService>.Instance);

        var listing = (await explorer.ListAsync(temp.Path)).Value!;
        Assert.Equal(Path.GetDirectoryName(temp.Path), listing.ParentPath);
        Assert.Equal(1, listing.Folders.Single(f => f.Name == "Sub").ItemCount);
        Assert.True(listing.Folders.Single(f => f.Name == "User Data").IsProtected);
        Assert.Equal(FileCategory.Image, listing.Files.Single(f => f.Name == "image.png").Category);
        Assert.Equal(64, listing.Files.Single(f => f.Name == "image.png").SizeBytes);
        // A relative path and an absent folder are failures, not empty listings, and the
        // filesystem root has no parent.
        Assert.True((await explorer.ListAsync("relatif")).IsFailure);
        Assert.True((await explorer.ListAsync(Path.Combine(temp.Path, "absent"))).IsFailure);
        Assert.Null((await explorer.ListAsync("/")).Value!.ParentPath);

        Assert.True((await explorer.CreateFolderAsync(temp.Path, "Rangement")).IsSuccess);
        // A second folder of the same name, a name holding a separator and a blank name all fail.
        Assert.True((await explorer.CreateFolderAsync(temp.Path, "Rangement")).IsFailure);
        Assert.True((await explorer.CreateFolderAsync(temp.Path, "a/b")).IsFailure);
        Assert.True((await explorer.CreateFolderAsync(temp.Path, " ")).IsFailure);
        Assert.True((await explorer.RenameAsync(Path.Combine(temp.Path, "notes.txt"), "mémo.txt")).IsSuccess);

        var destination = Path.Combine(temp.Path, "Rangement");
        // Of three sources, the renamed file and the folder Sub, with its content, move; User Data
        // is reported in Failures. FilesMoved counts the folder as one entry.
        var moved = (await explorer.MoveAsync([Path.Combine(temp.Path, "mémo.txt"), Path.Combine(temp.Path, "Sub"), Path.Combine(temp.Path, "User Data")], destination)).Value!;
        Assert.Equal(2, moved.FilesMoved);
        Assert.Single(moved.Failures, f => f.Path.EndsWith("User Data"));
        Assert.Equal("bonjour", File.ReadAllText(Path.Combine(destination, "mémo.txt")));
        Assert.True(File.Exists(Path.Combine(destination, "Sub", "inside.txt")));

        var undone = (await explorer.UndoAsync(moved.PlanId)).Value!;
        Assert.Equal(2, undone.FilesMoved);
        Assert.True(File.Exists(Path.Combine(temp.Path, "mémo.txt")));
        Assert.True(File.Exists(Path.Combine(temp.Path, "Sub", "inside.txt")));
        Assert.Empty(Directory.EnumerateFileSystemEntries(destination));
        // A plan's journal serves one undo only; a second undo finds none.
        Assert.Equal(OrganizerErrorCodes.JournalNotFound, (await explorer.UndoAsync(moved.PlanId)).ErrorCode);

        // A refused move is not journaled: the undo leaves the file that was already there.
        temp.File("Rangement/image.png", 5);
        // image.png clashes with the 5-byte file already in Rangement, so only mémo.txt moves.
        var partly = (await explorer.MoveAsync([Path.Combine(temp.Path, "image.png"), Path.Combine(temp.Path, "mémo.txt")], destination)).Value!;
        Assert.Equal(1, partly.FilesMoved);
        Assert.Single(partly.Failures, f => f.Path.EndsWith("image.png"));
        // Frees image.png's original place, so a journaled entry for it could move back without a
        // clash; the 5-byte file staying in Rangement shows that none was recorded.
        File.Move(Path.Combine(temp.Path, "image.png"), Path.Combine(temp.Path, "image-2023.png"));
        var restored = (await explorer.UndoAsync(partly.PlanId)).Value!;
        Assert.Equal((1, 0), (restored.FilesMoved, restored.Failures.Count));
        Assert.True(File.Exists(Path.Combine(temp.Path, "mémo.txt")));
        Assert.Equal(5, new FileInfo(Path.Combine(destination, "image.png")).Length);
        Assert.Equal(OrganizerErrorCodes.JournalNotFound, (await explorer.UndoAsync(partly.PlanId)).ErrorCode);

        // A move in which nothing succeeds cannot be undone and leaves no journal.
        var refused = (await explorer.MoveAsync([Path.Combine(temp.Path, "absent.txt")], destination)).Value!;
        Assert.False(refused.CanUndo);
        Assert.Equal(OrganizerErrorCodes.JournalNotFound, (await explorer.UndoAsync(refused.PlanId)).ErrorCode);
    }

    [Fact]
    public async Task History_is_written_read_newest_first_and_cleared()
    {
        using var temp = new TempFolder();
        var log = new FileAuditLog(temp.Path, NullLogger<FileAuditLog>.Instance);
        Assert.Empty((await log.ReadAsync()).Value!);

        await log.WriteAsync("Nettoyage", "12 fichiers supprimés.");
        // Keeps the two writes apart in time before they are read back newest first.
        await Task.Delay(20);
        await log.WriteAsync("Rangement", "3 fichiers rangés.");

        // A second instance over the same folder sees both entries, so they persist in that
        // folder.
        var entries = (await new FileAuditLog(temp.Path, NullLogger<FileAuditLog>.Instance).ReadAsync()).Value!;
        Assert.Equal(["Rangement", "Nettoyage"], entries.Select(e => e.Operation));
        Assert.Equal("12 fichiers supprimés.", entries[1].Details);

        Assert.True((await log.ClearAsync()).IsSuccess);
        Assert.Empty((await log.ReadAsync()).Value!);
    }

    [Fact]
    public void Guard_refuses_blank_relative_escaping_linked_and_protected_paths()
    {
        using var temp = new TempFolder();
        var guard = new PathSafetyGuard();
        var file = temp.File("cache/data_1", 1);
        var link = Path.Combine(temp.Path, "lien");
        // A symbolic link to a deletable file is still refused below.
        File.CreateSymbolicLink(link, file);

        Assert.True(guard.EnsureDeletable(file).IsSuccess);
        // Cache and Cookies inside a User Data profile may be deleted, while Login Data and
        // Bookmarks beside them may not.
        Assert.True(guard.EnsureDeletable(temp.Path + "/User Data/Default/Cache/Cache_Data/f_0001").IsSuccess);
        Assert.True(guard.EnsureDeletable(temp.Path + "/User Data/Default/Cookies").IsSuccess);
        Assert.True(guard.EnsureMovable(file, Path.Combine(temp.Path, "data_1")).IsSuccess);

        // Null, blank and relative paths, a path whose .. climbs out of the temp folder, the link,
        // and credential, SSH key, browser password and bookmark files are each refused.
        foreach (var refused in new string?[]
                 {
                     null, " ", "relatif/fichier", temp.Path + "/a/../../etc/passwd", link,
                     temp.Path + "/AppData/Roaming/Microsoft/Credentials/ABC", temp.Path + "/.ssh/id_ed25519",
                     temp.Path + "/User Data/Default/Login Data", temp.Path + "/User Data/Default/Bookmarks",
                     temp.Path + "/Profiles/x.default/logins.json", temp.Path + "/Profiles/x.default/key4.db",
                 })
        {
            Assert.True(guard.EnsureDeletable(refused).IsFailure, refused);
        }

        // Moving a file into a protected profile, moving a Firefox Profiles folder out, and moving
        // to a null destination all fail.
        Assert.True(guard.EnsureMovable(file, temp.Path + "/User Data/Default/data_1").IsFailure);
        Assert.True(guard.EnsureMovable(temp.Path + "/Firefox/Profiles", temp.Path + "/elsewhere").IsFailure);
        Assert.True(guard.EnsureMovable(file, null).IsFailure);
    }
}
