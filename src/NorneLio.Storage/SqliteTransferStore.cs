/*
 * Stores transfer jobs and their per-file progress in a SQLite database file named transfers.db
 * inside a storage directory. The constructor creates that directory and both tables before any
 * other call. Every public method opens its own connection while holding one shared lock, does its
 * work synchronously and returns an already-completed task. Job rows keep the file list as JSON,
 * while a second table keyed by transfer id and file id keeps the byte count and verified flag.
 * Reading a job lays that table over the deserialized list, so UpdateFileProgressAsync changes
 * show up without the JSON being rewritten.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;
using NorneLio.Core.Abstractions;
using NorneLio.Core.Models;
using NorneLio.Core.Protocol;
namespace NorneLio.Storage;
public sealed class SqliteTransferStore : ITransferStore
{
    private readonly string _connectionString;
    /// <summary>
    /// Serializes all database work for this instance; each public method holds it for the full
    /// lifetime of its connection and commands.
    /// </summary>
    private readonly Lock _lock = new();
    public SqliteTransferStore(string? storageDirectory = null)
    {
        // A null directory falls back to a NorneLio folder under the user's local application data
        // folder.
        var directory = storageDirectory ?? DefaultStorageDirectory();
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, "transfers.db");
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = path
        }.ToString();

        // Runs in the constructor so both tables exist before any read or write method is called.
        Initialize();
    }
    private void Initialize()
    {
        lock (_lock)
        {
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            // IF NOT EXISTS makes this safe to run against an existing database without losing
            // rows. The progress table has no foreign key to transfer_jobs, so DeleteAsync removes
            // its rows explicitly.
            cmd.CommandText = """
CREATE TABLE IF NOT EXISTS transfer_jobs (
    transfer_id TEXT PRIMARY KEY,
    direction TEXT NOT NULL,
    peer_user_id INTEGER NOT NULL,
    peer_device_id TEXT,
    peer_device_name TEXT NOT NULL,
    state TEXT NOT NULL,
    files_json TEXT NOT NULL,
    created_at TEXT NOT NULL,
    completed_at TEXT,
    selected_transport TEXT,
    error_message TEXT
);
CREATE TABLE IF NOT EXISTS transfer_file_progress (
    transfer_id TEXT NOT NULL,
    file_id TEXT NOT NULL,
    bytes_transferred INTEGER NOT NULL,
    verified INTEGER NOT NULL,
    PRIMARY KEY (transfer_id, file_id)
);
""";
            cmd.ExecuteNonQuery();
        }
    }
    public Task SaveAsync(TransferJob job, CancellationToken ct = default)
    {
        lock (_lock)
        {
            using var conn = Open();
            // The job row and all its progress rows commit together; if any statement throws, the
            // transaction is disposed without Commit and nothing from this save is kept.
            using var transaction = conn.BeginTransaction();

            using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = transaction;
                // Upsert: on an existing transfer_id only state, files_json, completed_at,
                // selected_transport and error_message change, so direction, peer fields and
                // created_at keep the values from the first save.
                cmd.CommandText = """
INSERT INTO transfer_jobs
    (transfer_id, direction, peer_user_id, peer_device_id, peer_device_name, state, files_json, created_at, completed_at, selected_transport, error_message)
VALUES
    ($transferId, $direction, $peerUserId, $peerDeviceId, $peerDeviceName, $state, $filesJson, $createdAt, $completedAt, $selectedTransport, $errorMessage)
ON CONFLICT(transfer_id) DO UPDATE SET
    state = excluded.state,
    files_json = excluded.files_json,
    completed_at = excluded.completed_at,
    selected_transport = excluded.selected_transport,
    error_message = excluded.error_message;
""";
                cmd.Parameters.AddWithValue("$transferId", job.TransferId);
                cmd.Parameters.AddWithValue("$direction", job.Direction.ToString());
                cmd.Parameters.AddWithValue("$peerUserId", job.PeerUserId);
                // Optional values are bound as DBNull so the column holds SQL NULL, which ReadJob
                // turns back into null.
                cmd.Parameters.AddWithValue("$peerDeviceId", (object?)job.PeerDeviceId ?? DBNull.Value);
                cmd.Parameters.AddWithValue("$peerDeviceName", job.PeerDeviceName);
                // State is stored in its wire text form, which is what the NOT IN list in
                // GetActiveAsync compares against.
                cmd.Parameters.AddWithValue("$state", TransferStateWire.ToWire(job.State));
                cmd.Parameters.AddWithValue("$filesJson", JsonSerializer.Serialize(job.Files));
                // Round-trip "O" text keeps the offset; since the column is TEXT, ORDER BY
                // created_at compares these strings character by character.
                cmd.Parameters.AddWithValue("$createdAt", job.CreatedAt.ToString("O"));
                cmd.Parameters.AddWithValue("$completedAt", (object?)job.CompletedAt?.ToString("O") ?? DBNull.Value);
                cmd.Parameters.AddWithValue("$selectedTransport", (object?)job.SelectedTransport ?? DBNull.Value);
                cmd.Parameters.AddWithValue("$errorMessage", (object?)job.ErrorMessage ?? DBNull.Value);
                cmd.ExecuteNonQuery();
            }

            // Upserts one progress row per file in job.Files; rows for file ids not in the current
            // list are left in place.
            foreach (var file in job.Files)
            {
                using var cmd = conn.CreateCommand();
                cmd.Transaction = transaction;
                cmd.CommandText = """
INSERT INTO transfer_file_progress (transfer_id, file_id, bytes_transferred, verified)
VALUES ($transferId, $fileId, $bytesTransferred, $verified)
ON CONFLICT(transfer_id, file_id) DO UPDATE SET
    bytes_transferred = excluded.bytes_transferred,
    verified = excluded.verified;
""";
                cmd.Parameters.AddWithValue("$transferId", job.TransferId);
                cmd.Parameters.AddWithValue("$fileId", file.Metadata.FileId);
                cmd.Parameters.AddWithValue("$bytesTransferred", file.BytesTransferred);
                // Stored as integer 1 or 0; ReadJob treats any nonzero value as true.
                cmd.Parameters.AddWithValue("$verified", file.Verified ? 1 : 0);
                cmd.ExecuteNonQuery();
            }

            transaction.Commit();
        }

        return Task.CompletedTask;
    }
    public Task<TransferJob?> GetAsync(string transferId, CancellationToken ct = default)
    {
        lock (_lock)
        {
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            // ReadJob looks columns up by name, so SELECT * does not depend on column order.
            cmd.CommandText = "SELECT * FROM transfer_jobs WHERE transfer_id = $transferId;";
            cmd.Parameters.AddWithValue("$transferId", transferId);
            using var reader = cmd.ExecuteReader();
            // ReadJob issues a second query on this same connection while this reader is still
            // open on the job row.
            return Task.FromResult(reader.Read() ? ReadJob(reader, conn) : null);
        }
    }
    public Task<IReadOnlyList<TransferJob>> GetActiveAsync(CancellationToken ct = default)
    {
        lock (_lock)
        {
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = """
SELECT * FROM transfer_jobs
WHERE state NOT IN ('completed', 'cancelled', 'failed', 'expired', 'rejected', 'cancelled_by_sender', 'cancelled_by_receiver')
ORDER BY created_at DESC;
""";
            return Task.FromResult(ReadAll(cmd, conn));
        }
    }
    public Task<IReadOnlyList<TransferJob>> GetHistoryAsync(int limit = 100, CancellationToken ct = default)
    {
        lock (_lock)
        {
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            // In SQLite a negative LIMIT means no limit, so a negative argument returns the whole
            // history.
            cmd.CommandText = "SELECT * FROM transfer_jobs ORDER BY created_at DESC LIMIT $limit;";
            cmd.Parameters.AddWithValue("$limit", limit);
            return Task.FromResult(ReadAll(cmd, conn));
        }
    }
    public Task DeleteAsync(string transferId, CancellationToken ct = default)
    {
        lock (_lock)
        {
            using var conn = Open();
            using var transaction = conn.BeginTransaction();

            using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = transaction;
                // Progress rows go first, and both deletes share one transaction; an unknown id
                // affects zero rows and is not an error.
                cmd.CommandText = "DELETE FROM transfer_file_progress WHERE transfer_id = $transferId;";
                cmd.Parameters.AddWithValue("$transferId", transferId);
                cmd.ExecuteNonQuery();
            }

            using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = transaction;
                cmd.CommandText = "DELETE FROM transfer_jobs WHERE transfer_id = $transferId;";
                cmd.Parameters.AddWithValue("$transferId", transferId);
                cmd.ExecuteNonQuery();
            }

            transaction.Commit();
        }

        return Task.CompletedTask;
    }
    public Task UpdateFileProgressAsync(string transferId, string fileId, long bytesTransferred, bool verified, CancellationToken ct = default)
    {
        lock (_lock)
        {
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            // A plain UPDATE: if SaveAsync has not yet written a row for this transfer and file,
            // zero rows change and no error is raised. files_json is not touched, since ReadJob
            // overlays these values.
            cmd.CommandText = """
UPDATE transfer_file_progress
SET bytes_transferred = $bytesTransferred, verified = $verified
WHERE transfer_id = $transferId AND file_id = $fileId;
""";
            cmd.Parameters.AddWithValue("$transferId", transferId);
            cmd.Parameters.AddWithValue("$fileId", fileId);
            cmd.Parameters.AddWithValue("$bytesTransferred", bytesTransferred);
            cmd.Parameters.AddWithValue("$verified", verified ? 1 : 0);
            cmd.ExecuteNonQuery();
        }

        return Task.CompletedTask;
    }
    /// <summary>
    /// Materializes every row into a list before the reader is disposed, so callers get a complete
    /// result with no open database state.
    /// </summary>
    private static IReadOnlyList<TransferJob> ReadAll(SqliteCommand command, SqliteConnection connection)
    {
        var results = new List<TransferJob>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            results.Add(ReadJob(reader, connection));
        }

        return results;
    }
    private static TransferJob ReadJob(SqliteDataReader reader, SqliteConnection connection)
    {
        var transferId = reader.GetString(reader.GetOrdinal("transfer_id"));
        var filesJson = reader.GetString(reader.GetOrdinal("files_json"));
        // A JSON literal null deserializes to null and is replaced by an empty list.
        var files = JsonSerializer.Deserialize<List<TransferFileProgress>>(filesJson) ?? [];

        using (var cmd = connection.CreateCommand())
        {
            cmd.CommandText = "SELECT file_id, bytes_transferred, verified FROM transfer_file_progress WHERE transfer_id = $transferId;";
            cmd.Parameters.AddWithValue("$transferId", transferId);
            using var fileReader = cmd.ExecuteReader();

            // Keyed by file_id; the table's primary key allows one row per transfer and file, so
            // each key appears once.
            var progressByFileId = new Dictionary<string, (long Bytes, bool Verified)>();
            while (fileReader.Read())
            {
                progressByFileId[fileReader.GetString(0)] = (fileReader.GetInt64(1), fileReader.GetInt32(2) != 0);
            }

            // Files with no progress row keep their JSON values. Example: JSON says 0 bytes for
            // file a, progress row says 4096 and verified 1, so the returned file shows 4096 bytes
            // and Verified true.
            foreach (var file in files)
            {
                if (progressByFileId.TryGetValue(file.Metadata.FileId, out var progress))
                {
                    file.BytesTransferred = progress.Bytes;
                    file.Verified = progress.Verified;
                }
            }
        }

        // A NULL completed_at yields null here and so a null CompletedAt below.
        var completedAtText = reader.IsDBNull(reader.GetOrdinal("completed_at"))
            ? null
            : reader.GetString(reader.GetOrdinal("completed_at"));

        return new TransferJob
        {
            TransferId = transferId,
            Direction = Enum.Parse<TransferDirection>(reader.GetString(reader.GetOrdinal("direction"))),
            PeerUserId = reader.GetInt64(reader.GetOrdinal("peer_user_id")),
            PeerDeviceId = reader.IsDBNull(reader.GetOrdinal("peer_device_id")) ? null : reader.GetString(reader.GetOrdinal("peer_device_id")),
            PeerDeviceName = reader.GetString(reader.GetOrdinal("peer_device_name")),
            Files = files,
            State = TransferStateWire.FromWire(reader.GetString(reader.GetOrdinal("state"))),
            CreatedAt = DateTimeOffset.Parse(reader.GetString(reader.GetOrdinal("created_at"))),
            CompletedAt = completedAtText is null ? null : DateTimeOffset.Parse(completedAtText),
            SelectedTransport = reader.IsDBNull(reader.GetOrdinal("selected_transport")) ? null : reader.GetString(reader.GetOrdinal("selected_transport")),
            ErrorMessage = reader.IsDBNull(reader.GetOrdinal("error_message")) ? null : reader.GetString(reader.GetOrdinal("error_message"))
        };
    }
    private SqliteConnection Open()
    {
        // Each call gets a new open connection, and the caller owns it and disposes it via using.
        var conn = new SqliteConnection(_connectionString);
        conn.Open();
        return conn;
    }
    private static string DefaultStorageDirectory()
    {
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "NorneLio");
    }
}
