/*
 * Runs one backup pass and returns its counts. It prepares the metadata store and streams scanned
 * files from the source folders. In incremental mode it drops files whose last recorded version
 * still matches. The anomaly detector then sees the whole changed set and can stop the run before
 * any copy. Otherwise up to four files are copied at once into a per-run folder, and each copy is
 * recorded as a version. Versions past the retention age are then purged, and a summary is written
 * to the audit log.
 */
using BackupApp.Domain;

namespace BackupApp.Application;

public sealed class BackupEngine : IBackupEngine
{
    private readonly IFileScanner _fileScanner;

    private readonly IMetadataRepository _metadataRepository;

    private readonly IStorageManager _storageManager;

    private readonly IAnomalyDetector _anomalyDetector;

    private readonly IAuditLogger _auditLogger;

    public BackupEngine(IFileScanner fileScanner, IMetadataRepository metadataRepository, IStorageManager storageManager, IAnomalyDetector anomalyDetector, IAuditLogger auditLogger)
    {
        _fileScanner = fileScanner;
        _metadataRepository = metadataRepository;
        _storageManager = storageManager;
        _anomalyDetector = anomalyDetector;
        _auditLogger = auditLogger;
    }

    public async Task<BackupResult> RunBackupAsync(BackupConfiguration configuration, IProgress<double>? progress = null, CancellationToken cancellationToken = default(CancellationToken))
    {
        // Start and end times are in UTC, but the folder name below uses local time.
        DateTime started = DateTime.UtcNow;
        await _metadataRepository.InitializeAsync(cancellationToken);
        // The name is precise only to the minute, so two runs started within the same minute write
        // into the same folder.
        string timestamp = DateTime.Now.ToString("yyyy-MM-dd_HHmm");
        string runBackupRoot = Path.Combine(configuration.BackupRoot, timestamp);
        List<FileSnapshot> changedFiles = new List<FileSnapshot>();
        int scannedFiles = 0;
        await foreach (FileSnapshot snapshot in _fileScanner.ScanAsync(configuration.SourceFolders, cancellationToken))
        {
            scannedFiles++;
            // A file is skipped only if a recorded version exists with equal size and a backup
            // time at or after its last write. For example, a file of 100 bytes backed up at 10:00
            // and last written at 09:30 is skipped, but it is copied if it was written at 10:05.
            // Non-incremental runs copy every scanned file.
            bool shouldBackup = true;
            if (configuration.IsIncremental)
            {
                BackupVersion? latestVersion = await _metadataRepository.GetLatestVersionAsync(snapshot.FullPath, cancellationToken);
                if (latestVersion != null && latestVersion.Size == snapshot.Size && latestVersion.BackupUtc >= snapshot.LastWriteUtc)
                {
                    shouldBackup = false;
                }
            }
            if (shouldBackup)
            {
                changedFiles.Add(snapshot);
            }
        }
        // If the run is paused here, it reports zero files backed up with the paused flag and
        // reason set, and retention cleanup is skipped.
        if (_anomalyDetector.IsSuspicious(changedFiles, out string reason))
        {
            await _auditLogger.InfoAsync("Backup paused due to anomaly detection: " + reason, cancellationToken);
            return new BackupResult(scannedFiles, 0, started, DateTime.UtcNow, true, reason);
        }
        int totalToBackup = changedFiles.Count;
        int backedUp = 0;
        ParallelOptions options = new ParallelOptions
        {
            MaxDegreeOfParallelism = 4,
            CancellationToken = cancellationToken
        };
        await Parallel.ForEachAsync(changedFiles, options, async (FileSnapshot snapshot, CancellationToken ct) =>
        {
            // A failure on one file is logged and swallowed so the other files carry on; that file
            // is not counted as backed up.
            try
            {
                // FileShare.ReadWrite lets a file be read while other processes still have it open
                // for writing.
                await using FileStream sourceStream = new FileStream(snapshot.FullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                string storagePath = await _storageManager.StoreFileAsync(runBackupRoot, snapshot, sourceStream, ct);
                // The version is recorded only after the store succeeds, and its time is taken
                // after the copy, so the next incremental check compares against it.
                await _metadataRepository.AddVersionAsync(snapshot, storagePath, DateTime.UtcNow, ct);
                // The tasks run at the same time, so the shared counter is raised atomically, and
                // its return value drives progress. For example, when 3 of 12 are done, 25.0 is
                // reported.
                int completed = Interlocked.Increment(ref backedUp);
                if (totalToBackup > 0)
                {
                    progress?.Report((double)completed / totalToBackup * 100.0);
                }
            }
            catch (Exception ex)
            {
                await _auditLogger.ErrorAsync("Failed to backup file: " + snapshot.FullPath, ex, ct);
            }
        });
        // A retention of zero or less turns cleanup off.
        if (configuration.RetentionDays > 0)
        {
            foreach (BackupVersion oldVersion in await _metadataRepository.GetOldVersionsAsync(configuration.RetentionDays, cancellationToken))
            {
                try
                {
                    // A missing stored file does not stop its metadata row from being deleted. A
                    // failure on one version is logged, and the loop goes on.
                    if (File.Exists(oldVersion.StoragePath))
                    {
                        File.Delete(oldVersion.StoragePath);
                    }
                    await _metadataRepository.DeleteVersionAsync((int)oldVersion.Id, cancellationToken);
                }
                catch (Exception ex)
                {
                    await _auditLogger.ErrorAsync("Failed to delete old version: " + oldVersion.StoragePath, ex, cancellationToken);
                }
            }
        }
        // BackedUp counts only successful copies; failed files appear only in the audit log.
        BackupResult result = new BackupResult(scannedFiles, backedUp, started, DateTime.UtcNow, false, null);
        await _auditLogger.InfoAsync($"Backup completed. Scanned={result.ScannedFiles}, BackedUp={result.BackedUpFiles}", cancellationToken);
        return result;
    }
}
