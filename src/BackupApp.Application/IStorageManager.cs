/*
 * Writes a file's content under a backup root and returns the storage path, which is recorded and
 * later reopened by that path.
 */
using BackupApp.Domain;

namespace BackupApp.Application;

public interface IStorageManager
{
    Task<string> StoreFileAsync(string backupRoot, FileSnapshot snapshot, Stream sourceStream, CancellationToken cancellationToken);

    Task<Stream> OpenFileAsync(string storagePath, CancellationToken cancellationToken);
}
