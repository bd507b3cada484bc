/*
 * Stores one row per backed-up copy of a file in a SQLite table and answers the engine's version
 * queries from it. Every query goes through QueryVersionsAsync, which selects from Versions under
 * the alias v; the shared NewestFirst and IsNewestOfPath fragments rely on that alias and on
 * BackupUtc being integer ticks. Writes go through ExecuteAsync under a one-slot semaphore, while
 * reads open their own connection without it. InitializeAsync must run before the other calls,
 * since it creates the table.
 */
using BackupApp.Application;
using BackupApp.Domain;
using Microsoft.Data.Sqlite;

namespace BackupApp.Infrastructure;

/// <summary>
/// Keeps version records in a SQLite file; BackupUtc is stored as UTC ticks, so it reads back exactly.
/// </summary>
public sealed class SqliteMetadataRepository : IMetadataRepository
{
    /// <summary>
    /// Id breaks ties, so when two versions share a BackupUtc the one inserted later counts as
    /// newer.
    /// </summary>
    private const string NewestFirst = " ORDER BY BackupUtc DESC, Id DESC";

    /// <summary>
    /// Correlated subquery: a row passes only if it is the first row for its own FilePath under
    /// NewestFirst, so each path contributes exactly one row. For example, with rows at now and now
    /// minus one day for a path, only the row at now passes.
    /// </summary>
    private const string IsNewestOfPath = "v.Id = (SELECT Id FROM Versions WHERE FilePath = v.FilePath" + NewestFirst + " LIMIT 1)";

    private readonly string _connectionString;

    // The engine adds versions from parallel copies; writes take turns so none meets a locked database.
    private readonly SemaphoreSlim _writeLock = new SemaphoreSlim(1, 1);

    public SqliteMetadataRepository(string databasePath)
    {
        // The builder formats the path as a proper connection string value.
        _connectionString = new SqliteConnectionStringBuilder { DataSource = databasePath }.ToString();
    }

    public Task InitializeAsync(CancellationToken cancellationToken)
    {
        // IF NOT EXISTS makes repeated initialization harmless, and the FilePath index backs the
        // per-path lookups and the correlated subquery.
        return ExecuteAsync("CREATE TABLE IF NOT EXISTS Versions (Id INTEGER PRIMARY KEY AUTOINCREMENT, FilePath TEXT NOT NULL, Hash TEXT NOT NULL, StoragePath TEXT NOT NULL, BackupUtc INTEGER NOT NULL, Size INTEGER NOT NULL);"
            + " CREATE INDEX IF NOT EXISTS IX_Versions_FilePath ON Versions (FilePath);", cancellationToken);
    }

    public async Task<BackupVersion?> GetLatestVersionAsync(string filePath, CancellationToken cancellationToken)
    {
        List<BackupVersion> versions = await QueryVersionsAsync("FilePath = $path" + NewestFirst + " LIMIT 1", cancellationToken, new SqliteParameter("$path", filePath));
        return versions.FirstOrDefault();
    }

    public Task AddVersionAsync(FileSnapshot snapshot, string storagePath, DateTime backupUtc, CancellationToken cancellationToken)
    {
        // FilePath holds the snapshot's full path, not its relative path; a null hash is stored as
        // an empty string because the column is NOT NULL, and the time goes in as ticks.
        return ExecuteAsync("INSERT INTO Versions (FilePath, Hash, StoragePath, BackupUtc, Size) VALUES ($path, $hash, $storagePath, $backupUtc, $size)", cancellationToken,
            new SqliteParameter("$path", snapshot.FullPath),
            new SqliteParameter("$hash", snapshot.Hash ?? string.Empty),
            new SqliteParameter("$storagePath", storagePath),
            new SqliteParameter("$backupUtc", backupUtc.Ticks),
            new SqliteParameter("$size", snapshot.Size));
    }

    public async Task<IReadOnlyList<BackupVersion>> GetVersionsAsync(string filePath, CancellationToken cancellationToken)
    {
        return await QueryVersionsAsync("FilePath = $path" + NewestFirst, cancellationToken, new SqliteParameter("$path", filePath));
    }

    public async Task<IReadOnlyList<string>> GetDistinctFilePathsAsync(CancellationToken cancellationToken)
    {
        // Keeping only the newest row of each path yields each path once, sorted by FilePath.
        List<BackupVersion> versions = await QueryVersionsAsync(IsNewestOfPath + " ORDER BY FilePath", cancellationToken);
        return versions.Select(version => version.FilePath).ToList();
    }

    public async Task<IReadOnlyList<BackupVersion>> GetLatestVersionsForFolderAsync(string folderPrefix, CancellationToken cancellationToken)
    {
        // substr compares a literal prefix, so characters such as % or _ in the folder have no
        // wildcard meaning. A trailing separator matters: "/data/docs/" matches "/data/docs/a.txt"
        // but not "/data/docs2/b.txt".
        return await QueryVersionsAsync("substr(FilePath, 1, length($prefix)) = $prefix AND " + IsNewestOfPath + " ORDER BY FilePath", cancellationToken, new SqliteParameter("$prefix", folderPrefix));
    }

    /// <summary>
    /// With retentionDays 30, the cutoff is now minus 30 days in ticks, so a version from 40 days
    /// ago qualifies unless it is its path's newest.
    /// </summary>
    public async Task<IReadOnlyList<BackupVersion>> GetOldVersionsAsync(int retentionDays, CancellationToken cancellationToken)
    {
        // The newest version of each path is kept, so a file that stopped changing keeps its last copy.
        return await QueryVersionsAsync("BackupUtc < $cutoff AND NOT " + IsNewestOfPath, cancellationToken, new SqliteParameter("$cutoff", DateTime.UtcNow.AddDays(-retentionDays).Ticks));
    }

    public Task DeleteVersionAsync(int id, CancellationToken cancellationToken)
    {
        return ExecuteAsync("DELETE FROM Versions WHERE Id = $id", cancellationToken, new SqliteParameter("$id", id));
    }

    /// <summary>
    /// The caller owns the connection and disposes it, which also closes it.
    /// </summary>
    private static async Task<SqliteCommand> CreateCommandAsync(SqliteConnection connection, string sql, SqliteParameter[] parameters, CancellationToken cancellationToken)
    {
        await connection.OpenAsync(cancellationToken);
        SqliteCommand command = new SqliteCommand(sql, connection);
        command.Parameters.AddRange(parameters);
        return command;
    }

    private async Task ExecuteAsync(string sql, CancellationToken cancellationToken, params SqliteParameter[] parameters)
    {
        // The semaphore only orders writes made through this instance.
        await _writeLock.WaitAsync(cancellationToken);
        try
        {
            await using (SqliteConnection connection = new SqliteConnection(_connectionString))
            {
                SqliteCommand command = await CreateCommandAsync(connection, sql, parameters, cancellationToken);
                await command.ExecuteNonQueryAsync(cancellationToken);
            }
        }
        finally
        {
            _writeLock.Release();
        }
    }

    private async Task<List<BackupVersion>> QueryVersionsAsync(string condition, CancellationToken cancellationToken, params SqliteParameter[] parameters)
    {
        List<BackupVersion> versions = new List<BackupVersion>();
        await using (SqliteConnection connection = new SqliteConnection(_connectionString))
        {
            SqliteCommand command = await CreateCommandAsync(connection, "SELECT Id, FilePath, Hash, StoragePath, BackupUtc, Size FROM Versions v WHERE " + condition, parameters, cancellationToken);
            await using (SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken))
            {
                while (await reader.ReadAsync(cancellationToken))
                {
                    // Ticks are rebuilt with Kind Utc, so a stored DateTime compares equal to the
                    // one written.
                    versions.Add(new BackupVersion(reader.GetInt64(0), reader.GetString(1), reader.GetString(2), reader.GetString(3), new DateTime(reader.GetInt64(4), DateTimeKind.Utc), reader.GetInt64(5)));
                }
            }
        }
        return versions;
    }
}
