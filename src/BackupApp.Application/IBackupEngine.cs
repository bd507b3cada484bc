/*
 * Runs one backup from a configuration, with optional progress reporting and cancellation.
 */
using BackupApp.Domain;

namespace BackupApp.Application;

public interface IBackupEngine
{
    Task<BackupResult> RunBackupAsync(BackupConfiguration configuration, IProgress<double>? progress = null, CancellationToken cancellationToken = default(CancellationToken));
}
