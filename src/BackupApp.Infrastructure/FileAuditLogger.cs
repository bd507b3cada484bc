/*
 * Writes timestamped one-line audit entries to a single text file and reads back the newest ones.
 * InfoAsync and ErrorAsync both go through AppendAsync, which holds a one-slot semaphore around
 * each append, so concurrent calls on the same instance write whole lines in turn.
 */
using BackupApp.Application;

namespace BackupApp.Infrastructure;

/// <summary>
/// Appends one line an entry to a log file; a lock keeps parallel writers from interleaving.
/// </summary>
public sealed class FileAuditLogger : IAuditLogger
{
    private readonly string _logPath;

    private readonly SemaphoreSlim _writeLock = new SemaphoreSlim(1, 1);

    public FileAuditLogger(string logPath)
    {
        _logPath = logPath;
    }

    public Task InfoAsync(string message, CancellationToken cancellationToken = default(CancellationToken))
    {
        return AppendAsync("INFO " + message, cancellationToken);
    }

    public Task ErrorAsync(string message, Exception ex, CancellationToken cancellationToken = default(CancellationToken))
    {
        return AppendAsync("ERROR " + message + ": " + ex.Message, cancellationToken);
    }

    public async Task<IReadOnlyList<string>> ReadRecentAsync(int maxItems, CancellationToken cancellationToken = default(CancellationToken))
    {
        if (!File.Exists(_logPath))
        {
            return new List<string>();
        }
        string[] lines = await File.ReadAllLinesAsync(_logPath, cancellationToken);
        // Slicing by line works because every entry is exactly one line; with maxItems 1 this
        // yields only the latest entry.
        return lines.TakeLast(maxItems).ToList();
    }

    private async Task AppendAsync(string entry, CancellationToken cancellationToken)
    {
        await _writeLock.WaitAsync(cancellationToken);
        try
        {
            // The "O" format gives a round-trip UTC timestamp, and line breaks inside a message
            // become spaces, so a multi-line exception message still stays on one line.
            await File.AppendAllTextAsync(_logPath, $"{DateTime.UtcNow:O} {entry.ReplaceLineEndings(" ")}{Environment.NewLine}", cancellationToken);
        }
        finally
        {
            _writeLock.Release();
        }
    }
}
