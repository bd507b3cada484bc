/*
 * Copies a source stream into the backup root at the snapshot's relative path, creating missing
 * folders first, and opens stored copies for reading.
 */
using BackupApp.Application;
using BackupApp.Domain;

namespace BackupApp.Infrastructure;

/// <summary>
/// Stores file copies under a run's backup root at the snapshot's relative path.
/// </summary>
public sealed class FileStorageManager : IStorageManager
{
    public async Task<string> StoreFileAsync(string backupRoot, FileSnapshot snapshot, Stream sourceStream, CancellationToken cancellationToken)
    {
        string storagePath = Path.Combine(backupRoot, snapshot.RelativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(storagePath)!);
        // File.Create truncates any existing copy at this path, so storing the same path twice
        // overwrites it; sourceStream stays open and belongs to the caller.
        await using (FileStream destination = File.Create(storagePath))
        {
            await sourceStream.CopyToAsync(destination, cancellationToken);
        }
        return storagePath;
    }

    public Task<Stream> OpenFileAsync(string storagePath, CancellationToken cancellationToken)
    {
        // The caller owns the returned stream and must dispose it.
        return Task.FromResult<Stream>(File.OpenRead(storagePath));
    }
}
