/*
 * Runs Program.Main end to end against a temporary source folder and backup root, then checks the
 * stored copies, the SQLite version rows and the last audit log line. Each test gets a fresh temp
 * folder through the constructor, which Dispose deletes. The last test exercises the repository
 * and storage manager directly without running the engine.
 */
using BackupApp.Domain;
using BackupApp.Infrastructure;
using System.Text;
using Xunit;

namespace BackupApp.Tests;

/// <summary>
/// Runs the backup job as a user starts it and checks what it leaves in storage, metadata and the audit log.
/// </summary>
public sealed class BackupTests : IDisposable
{
    /// <summary>
    /// The random temp folder name keeps parallel test classes apart.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("backup-test").FullName;

    private string BackupRoot => Path.Combine(_root, "backup");

    private string Source => Path.Combine(_root, "source");

    public BackupTests()
    {
        Directory.CreateDirectory(Source);
    }

    public void Dispose()
    {
        Directory.Delete(_root, true);
    }

    private SqliteMetadataRepository OpenRepository()
    {
        return new SqliteMetadataRepository(Path.Combine(BackupRoot, "metadata.db"));
    }

    private async Task<string> RunAndReadLastEntryAsync(params string[] options)
    {
        // Main must return 0 even when the run pauses. A separate logger instance reads the same
        // audit file, and ReadRecentAsync(1) returns its final line, which these tests treat as
        // the run summary.
        Assert.Equal(0, await Program.Main(new[] { BackupRoot, Source }.Concat(options).ToArray()));
        IReadOnlyList<string> entries = await new FileAuditLogger(Path.Combine(BackupRoot, "audit.log")).ReadRecentAsync(1);
        return Assert.Single(entries);
    }

    [Fact]
    public async Task RunsStoreNewAndChangedFilesOnly()
    {
        string first = Path.Combine(Source, "a.txt");
        Directory.CreateDirectory(Path.Combine(Source, "sub"));
        File.WriteAllText(first, "one");
        File.WriteAllText(Path.Combine(Source, "sub", "b.txt"), "two");

        // The scanner puts the source folder's own name first in each relative path, so copies
        // land under "source" inside the run folder. metadata.db and audit.log are files, so the
        // run folder is the only directory.
        Assert.EndsWith("Scanned=2, BackedUp=2", await RunAndReadLastEntryAsync());
        string runFolder = Assert.Single(Directory.GetDirectories(BackupRoot));
        Assert.Equal("one", File.ReadAllText(Path.Combine(runFolder, "source", "a.txt")));
        Assert.Equal("two", File.ReadAllText(Path.Combine(runFolder, "source", "sub", "b.txt")));

        Assert.EndsWith("Scanned=2, BackedUp=0", await RunAndReadLastEntryAsync());

        File.AppendAllText(first, " more");
        Assert.EndsWith("Scanned=2, BackedUp=1", await RunAndReadLastEntryAsync());
        // The appended text changes the hash, so only a.txt is copied again, and it then has two
        // version rows.
        Assert.Equal(2, (await OpenRepository().GetVersionsAsync(first, default(CancellationToken))).Count);
    }

    [Fact]
    public async Task ChangedLockedFilePausesTheRun()
    {
        File.WriteAllText(Path.Combine(Source, "a.txt"), "one");
        File.WriteAllText(Path.Combine(Source, "b.Locked"), "two");

        Assert.Contains("Backup paused", await RunAndReadLastEntryAsync());
        // Neither a run folder nor a metadata row exists, so the pause happened before anything
        // was stored. AnomalyDetector matches ".Locked" to ".locked" without regard to case.
        Assert.Empty(Directory.GetDirectories(BackupRoot));
        Assert.Empty(await OpenRepository().GetDistinctFilePathsAsync(default(CancellationToken)));
    }

    [Fact]
    public async Task RetentionDeletesExpiredVersionsButKeepsTheNewestOfEachPath()
    {
        string file = Path.Combine(Source, "a.txt");
        string deletedFile = Path.Combine(Source, "gone.txt");
        File.WriteAllText(file, "one");
        Directory.CreateDirectory(BackupRoot);
        string oldCopy = Path.Combine(BackupRoot, "old-a.txt");
        string lastCopyOfDeleted = Path.Combine(BackupRoot, "old-gone.txt");
        File.WriteAllText(oldCopy, "old");
        File.WriteAllText(lastCopyOfDeleted, "gone");
        SqliteMetadataRepository repository = OpenRepository();
        await repository.InitializeAsync(default(CancellationToken));
        // Both seeded versions are 40 days old, past the 30-day cutoff. The seeded hash is stored
        // as an empty string, so a.txt counts as changed and gets a fresh version, which makes the
        // old one no longer newest.
        DateTime longAgo = DateTime.UtcNow.AddDays(-40);
        await repository.AddVersionAsync(new FileSnapshot(file, "source/a.txt", 3, longAgo, null), oldCopy, longAgo, default(CancellationToken));
        await repository.AddVersionAsync(new FileSnapshot(deletedFile, "source/gone.txt", 4, longAgo, null), lastCopyOfDeleted, longAgo, default(CancellationToken));

        // gone.txt is absent from the source, so its only version stays the newest of its path and
        // must survive, along with its copy.
        await RunAndReadLastEntryAsync("--retention", "30");

        Assert.False(File.Exists(oldCopy));
        BackupVersion kept = Assert.Single(await repository.GetVersionsAsync(file, default(CancellationToken)));
        Assert.True(File.Exists(kept.StoragePath));
        Assert.True(File.Exists(lastCopyOfDeleted));
        Assert.Single(await repository.GetVersionsAsync(deletedFile, default(CancellationToken)));
    }

    [Fact]
    public async Task ReadsFollowTheVersionRules()
    {
        SqliteMetadataRepository repository = OpenRepository();
        Directory.CreateDirectory(BackupRoot);
        await repository.InitializeAsync(default(CancellationToken));
        FileStorageManager storage = new FileStorageManager();
        FileSnapshot inFolder = new FileSnapshot("/data/docs/a.txt", "docs/a.txt", 3, DateTime.UtcNow, "hash");
        FileSnapshot outside = new FileSnapshot("/data/docs2/b.txt", "docs2/b.txt", 3, DateTime.UtcNow, "hash");
        string storagePath = await storage.StoreFileAsync(BackupRoot, inFolder, new MemoryStream(Encoding.UTF8.GetBytes("new")), default(CancellationToken));
        DateTime now = DateTime.UtcNow;
        await repository.AddVersionAsync(outside, "other", now.AddDays(-2), default(CancellationToken));
        // Rows are inserted out of time order, so the expected order below comes from BackupUtc,
        // not insertion. "other" and "older" are not real files, and only the latest copy is ever
        // opened.
        await repository.AddVersionAsync(inFolder, storagePath, now, default(CancellationToken));
        await repository.AddVersionAsync(inFolder, "older", now.AddDays(-1), default(CancellationToken));

        IReadOnlyList<BackupVersion> versions = await repository.GetVersionsAsync(inFolder.FullPath, default(CancellationToken));
        Assert.Equal(new[] { storagePath, "older" }, versions.Select(version => version.StoragePath));
        Assert.Equal(now, versions[0].BackupUtc);
        Assert.Equal(new[] { inFolder.FullPath, outside.FullPath }, await repository.GetDistinctFilePathsAsync(default(CancellationToken)));
        // The trailing separator keeps "/data/docs2/b.txt" out, and only the newest row of a.txt
        // is returned.
        BackupVersion latest = Assert.Single(await repository.GetLatestVersionsForFolderAsync("/data/docs/", default(CancellationToken)));
        Assert.Equal(storagePath, latest.StoragePath);
        using (StreamReader reader = new StreamReader(await storage.OpenFileAsync(latest.StoragePath, default(CancellationToken))))
        {
            Assert.Equal("new", reader.ReadToEnd());
        }
    }
}
