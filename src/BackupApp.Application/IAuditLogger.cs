/*
 * Audit log that takes asynchronous info entries and error entries, each error with its exception,
 * and reads back up to a given number of recent entries.
 */
namespace BackupApp.Application;

public interface IAuditLogger
{
    Task InfoAsync(string message, CancellationToken cancellationToken = default(CancellationToken));

    Task ErrorAsync(string message, Exception ex, CancellationToken cancellationToken = default(CancellationToken));

    Task<IReadOnlyList<string>> ReadRecentAsync(int maxItems, CancellationToken cancellationToken = default(CancellationToken));
}
