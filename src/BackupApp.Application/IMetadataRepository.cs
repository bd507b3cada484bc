/*
 * Stores backup versions keyed by file path. It can look up a file's latest version or its full
 * history. It can also list distinct paths, the latest versions under a folder prefix, and
 * versions past a retention age, and it deletes versions by id.
 */
using BackupApp.Domain;

namespace BackupApp.Application;

public interface IMetadataRepository
{
    /// <summary>
    /// The engine awaits this at the start of each run, before calling any other member.
    /// </summary>
    Task InitializeAsync(CancellationToken cancellationToken);

    Task<BackupVersion?> GetLatestVersionAsync(string filePath, CancellationToken cancellationToken);

    Task AddVersionAsync(FileSnapshot snapshot, string storagePath, DateTime backupUtc, CancellationToken cancellationToken);

    Task<IReadOnlyList<BackupVersion>> GetVersionsAsync(string filePath, CancellationToken cancellationToken);

    Task<IReadOnlyList<string>> GetDistinctFilePathsAsync(CancellationToken cancellationToken);

    Task<IReadOnlyList<BackupVersion>> GetLatestVersionsForFolderAsync(string folderPrefix, CancellationToken cancellationToken);

    /// <summary>
    /// The engine passes its retention days, deletes each returned version's stored file, and then
    /// calls DeleteVersionAsync with that version's id.
    /// </summary>
    Task<IReadOnlyList<BackupVersion>> GetOldVersionsAsync(int retentionDays, CancellationToken cancellationToken);

    Task DeleteVersionAsync(int id, CancellationToken cancellationToken);
}
