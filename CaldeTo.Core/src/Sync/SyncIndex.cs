using Microsoft.Data.Sqlite;
using CaldeTo.Core.Infrastructure;

namespace CaldeTo.Core.Sync;

/// <summary>One file a source knows in the cloud: its local size and modification time (Unix
/// seconds) when it was handled, where it is in the cloud and how it got there.</summary>
public sealed record SyncEntry(long Size, long Mtime, string Remote, SyncEntryState State, string? CloudId = null);

/// <summary>What each source already has in the cloud, so a scan only uploads what changed.
/// Keys are relative paths for folders and asset ids for the photo library. Kept in SQLite
/// beside the settings.</summary>
public sealed class SyncIndex
{
    public static SyncIndex Shared { get; } = new();

    private readonly SemaphoreSlim _gate = new(1, 1);

    public Task<Dictionary<string, SyncEntry>> EntriesAsync(Guid source) => RunAsync(db =>
    {
        var result = new Dictionary<string, SyncEntry>(StringComparer.Ordinal);
        using var cmd = Command(db, "SELECT key, size, mtime, remote, state, cloud_id FROM entries WHERE source = $source", source);
        using var r = cmd.ExecuteReader();
        while (r.Read())
            result[r.GetString(0)] = new SyncEntry(r.GetInt64(1), r.GetInt64(2), r.GetString(3),
                (SyncEntryState)r.GetInt32(4), r.IsDBNull(5) ? null : r.GetString(5));
        return result;
    });

    public Task UpsertAsync(Guid source, string key, SyncEntry entry) => UpsertManyAsync(source, [(key, entry)]);

    public Task UpsertManyAsync(Guid source, IEnumerable<(string Key, SyncEntry Entry)> entries) => RunAsync(db =>
    {
        using var tx = db.BeginTransaction();
        foreach (var (key, e) in entries)
        {
            using var cmd = Command(db, "INSERT OR REPLACE INTO entries (source, key, size, mtime, remote, state, cloud_id) " +
                "VALUES ($source, $key, $size, $mtime, $remote, $state, $cloud)", source);
            cmd.Parameters.AddWithValue("$key", key);
            cmd.Parameters.AddWithValue("$size", e.Size);
            cmd.Parameters.AddWithValue("$mtime", e.Mtime);
            cmd.Parameters.AddWithValue("$remote", e.Remote);
            cmd.Parameters.AddWithValue("$state", (int)e.State);
            cmd.Parameters.AddWithValue("$cloud", (object?)e.CloudId ?? DBNull.Value);
            cmd.ExecuteNonQuery();
        }
        tx.Commit();
        return 0;
    });

    /// <summary>A file moved in the cloud: the entry keeps its size, date and state under the new key.</summary>
    public Task RenameAsync(Guid source, string oldKey, string newKey, string newRemote) => RunAsync(db =>
    {
        using var cmd = Command(db, "DELETE FROM entries WHERE source = $source AND key = $new; " +
            "UPDATE entries SET key = $new, remote = $remote WHERE source = $source AND key = $old", source);
        cmd.Parameters.AddWithValue("$old", oldKey);
        cmd.Parameters.AddWithValue("$new", newKey);
        cmd.Parameters.AddWithValue("$remote", newRemote);
        return cmd.ExecuteNonQuery();
    });

    public Task RemoveAsync(Guid source, IEnumerable<string> keys) => RunAsync(db =>
    {
        using var tx = db.BeginTransaction();
        foreach (var key in keys)
        {
            using var cmd = Command(db, "DELETE FROM entries WHERE source = $source AND key = $key", source);
            cmd.Parameters.AddWithValue("$key", key);
            cmd.ExecuteNonQuery();
        }
        tx.Commit();
        return 0;
    });

    /// <summary>Forgets a source that was removed.</summary>
    public Task RemoveSourceAsync(Guid source) => RunAsync(db => Command(db, "DELETE FROM entries WHERE source = $source", source).ExecuteNonQuery());

    /// <summary>The source's totals: what is in the cloud (uploaded or found there) and what failed.</summary>
    public Task<SyncCounts> CountsAsync(Guid source) => RunAsync(db =>
    {
        int uploaded = 0, there = 0, failed = 0;
        long bytes = 0;
        using var cmd = Command(db, "SELECT state, COUNT(*), TOTAL(size) FROM entries WHERE source = $source GROUP BY state", source);
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            var (state, count, size) = ((SyncEntryState)r.GetInt32(0), r.GetInt32(1), (long)r.GetDouble(2));
            if (state == SyncEntryState.Uploaded) uploaded = count;
            else if (state == SyncEntryState.AlreadyThere) there = count;
            else if (state == SyncEntryState.Failed) failed = count;
            if (state is SyncEntryState.Uploaded or SyncEntryState.AlreadyThere) bytes += size;
        }
        return new SyncCounts(uploaded + there, bytes, uploaded, there, failed);
    });

    private static SqliteCommand Command(SqliteConnection db, string sql, Guid source)
    {
        var cmd = db.CreateCommand();
        cmd.CommandText = sql;
        cmd.Parameters.AddWithValue("$source", source.ToString());
        return cmd;
    }

    /// <summary>One statement batch at a time, off the caller's thread.</summary>
    private async Task<T> RunAsync<T>(Func<SqliteConnection, T> work)
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            return await Task.Run(() =>
            {
                using var db = new SqliteConnection(new SqliteConnectionStringBuilder
                {
                    DataSource = Path.Combine(AppPaths.Support, "sync_index.sqlite"),
                    Mode = SqliteOpenMode.ReadWriteCreate,
                }.ToString());
                db.Open();
                using (var schema = db.CreateCommand())
                {
                    schema.CommandText = "CREATE TABLE IF NOT EXISTS entries (source TEXT NOT NULL, key TEXT NOT NULL, " +
                        "size INTEGER NOT NULL, mtime INTEGER NOT NULL, remote TEXT NOT NULL, state INTEGER NOT NULL, " +
                        "cloud_id TEXT, PRIMARY KEY (source, key))";
                    schema.ExecuteNonQuery();
                }
                return work(db);
            }).ConfigureAwait(false);
        }
        finally { _gate.Release(); }
    }
}
