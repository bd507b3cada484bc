/*
 * Yields file snapshots found under the given source folders as an async stream.
 */
using BackupApp.Domain;

namespace BackupApp.Application;

public interface IFileScanner
{
    IAsyncEnumerable<FileSnapshot> ScanAsync(IEnumerable<string> sourceFolders, CancellationToken cancellationToken);
}
