/*
 * Parses the command line, wires the file scanner, SQLite metadata, file storage, anomaly detector
 * and audit logger into a BackupEngine rooted at the backup folder, runs one backup and prints its
 * outcome. The metadata database and the audit log both live directly in the backup root.
 */
using BackupApp.Application;
using BackupApp.Domain;
using BackupApp.Infrastructure;

namespace BackupApp;

/// <summary>
/// Command-line start: backs up source folders into a backup root, then prints the result.
/// </summary>
public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        List<string> arguments = new List<string>(args);
        // Options are removed before the positional arguments are read, so they may appear
        // anywhere. For example, "b s --retention 30 --full" leaves ["b", "s"], with isFull true
        // and retentionDays 30.
        bool isFull = arguments.Remove("--full");
        int? retentionDays = null;
        int retentionIndex = arguments.IndexOf("--retention");
        if (retentionIndex >= 0)
        {
            retentionDays = int.Parse(arguments[retentionIndex + 1]);
            // Removes both the flag and its value, so neither is taken as a source folder.
            arguments.RemoveRange(retentionIndex, 2);
        }
        if (arguments.Count < 2)
        {
            Console.WriteLine("Usage: BackupApp <backupRoot> <sourceFolder>... [--full] [--retention <days>]");
            return 1;
        }
        string backupRoot = Path.GetFullPath(arguments[0]);
        List<string> sourceFolders = arguments.Skip(1).ToList();
        Directory.CreateDirectory(backupRoot);
        BackupEngine engine = new BackupEngine(new FileScanner(), new SqliteMetadataRepository(Path.Combine(backupRoot, "metadata.db")), new FileStorageManager(), new AnomalyDetector(), new FileAuditLogger(Path.Combine(backupRoot, "audit.log")));
        BackupConfiguration defaults = new BackupConfiguration { BackupRoot = backupRoot, SourceFolders = sourceFolders };
        // The defaults instance supplies whatever values the configuration type starts with;
        // --full can only turn incremental mode off, and retention falls back to the default when
        // the flag is absent.
        BackupConfiguration configuration = new BackupConfiguration
        {
            BackupRoot = backupRoot,
            SourceFolders = sourceFolders,
            IsIncremental = defaults.IsIncremental && !isFull,
            RetentionDays = retentionDays ?? defaults.RetentionDays
        };
        BackupResult result = await engine.RunBackupAsync(configuration, new ConsoleProgress());
        Console.WriteLine(result.IsPausedByAnomaly ? "Backup paused: " + result.Message : $"Scanned {result.ScannedFiles} file(s), backed up {result.BackedUpFiles}.");
        // A run paused by an anomaly still exits with 0; only a usage error returns 1.
        return 0;
    }

    /// <summary>
    /// Prints each progress report as it comes, unlike Progress, which posts it for later.
    /// </summary>
    private sealed class ConsoleProgress : IProgress<double>
    {
        public void Report(double value)
        {
            // The "0.#" format keeps one optional decimal, so 42.57 prints as 42.6%.
            Console.WriteLine($"{value:0.#}%");
        }
    }
}
