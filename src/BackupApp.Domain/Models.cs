/*
 * Immutable records describe a scanned file, a stored backup version and one run's outcome, while
 * the configuration must be given a backup root and source folders when it is initialized.
 */
namespace BackupApp.Domain;

/// <summary>
/// Hash may be null here, unlike in BackupVersion.
/// </summary>
public sealed record FileSnapshot(
    string FullPath,
    string RelativePath,
    long Size,
    DateTime LastWriteUtc,
    string? Hash);

public sealed record BackupVersion(
    long Id,
    string FilePath,
    string Hash,
    string StoragePath,
    DateTime BackupUtc,
    long Size);

public sealed record BackupResult(
    int ScannedFiles,
    int BackedUpFiles,
    DateTime StartedUtc,
    DateTime FinishedUtc,
    bool IsPausedByAnomaly,
    string Message);

public sealed class BackupConfiguration
{
    public required string BackupRoot { get; init; }
    public required IReadOnlyList<string> SourceFolders { get; init; }
    /// <summary>
    /// These defaults apply when an initializer leaves the values out: incremental mode is on and
    /// retention is 30 days.
    /// </summary>
    public bool IsIncremental { get; init; } = true;
    public int RetentionDays { get; init; } = 30;
}
