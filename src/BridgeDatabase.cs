/*
 * Serves the server's side of a SQLite file shared with separate window processes. It lists
 * windows whose heartbeat is recent, queues a command for one window, then polls until that window
 * writes a result or an error. A caller runs Enqueue first and passes the returned id to
 * WaitAsync. Each query opens its own connection, so the file is the only state shared between
 * calls and processes.
 */
namespace DuToanF1MCP;

using System.Text.Json;
using Microsoft.Data.Sqlite;
using ModelContextProtocol;

public sealed record F1Instance(string Id, string? ProjectName);

public sealed record DongKhoiLuong(string Title, string Formula);

/// <summary>
/// The SQLite file shared with the F1 windows: each window keeps a heartbeat row in instances and
/// answers the commands queued for its id by writing result or error.
/// </summary>
public sealed class BridgeDatabase
{
    /// <summary>
    /// A window is live while its heartbeat is newer than this; windows beat every 2 seconds.
    /// </summary>
    private const long LiveMilliseconds = 10_000;
    private readonly string connectionString;

    public BridgeDatabase(string path)
    {
        // SQLite creates a missing file but not missing folders, so the parent folder is created
        // first; a relative path is resolved against the current directory.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        connectionString = new SqliteConnectionStringBuilder { DataSource = path }.ToString();
        using Stream schema = typeof(BridgeDatabase).Assembly.GetManifestResourceStream("bridge.sql")!;
        using SqliteConnection connection = Open();
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = new StreamReader(schema).ReadToEnd();
        command.ExecuteNonQuery();
    }

    public List<F1Instance> GetLiveInstances()
    {
        using SqliteConnection connection = Open();
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = "SELECT id, project_name FROM instances WHERE heartbeat_at >= $since ORDER BY id";
        command.Parameters.AddWithValue("$since", LiveSince());
        using SqliteDataReader reader = command.ExecuteReader();
        var instances = new List<F1Instance>();
        while (reader.Read())
        {
            instances.Add(new F1Instance(reader.GetString(0), reader.IsDBNull(1) ? null : reader.GetString(1)));
        }
        return instances;
    }

    /// <summary>
    /// Inserts the command only if the window is live, in one statement; returns the new command id,
    /// or null when the window was not live and nothing was inserted.
    /// </summary>
    public string? Enqueue(string instanceId, string kind, object payload)
    {
        string id = Guid.NewGuid().ToString("N");
        using SqliteConnection connection = Open();
        using SqliteCommand command = connection.CreateCommand();
        // INSERT ... SELECT checks liveness and inserts in a single statement, so there is no gap
        // between a separate check and the insert. An unknown or stale id makes the SELECT yield
        // no row, and nothing is inserted.
        command.CommandText = "INSERT INTO commands (id, instance_id, kind, payload) "
            + "SELECT $id, id, $kind, $payload FROM instances WHERE id = $instanceId AND heartbeat_at >= $since";
        command.Parameters.AddWithValue("$id", id);
        command.Parameters.AddWithValue("$kind", kind);
        // Default JsonSerializer settings apply no naming policy, so the JSON property names are
        // exactly the member names of the object passed in.
        command.Parameters.AddWithValue("$payload", JsonSerializer.Serialize(payload));
        command.Parameters.AddWithValue("$instanceId", instanceId);
        command.Parameters.AddWithValue("$since", LiveSince());
        return command.ExecuteNonQuery() == 1 ? id : null;
    }

    /// <summary>
    /// Cancelling the token ends the wait through Task.Delay, which throws
    /// OperationCanceledException.
    /// </summary>
    public async Task<string> WaitAsync(string commandId, CancellationToken cancellationToken)
    {
        while (true)
        {
            using (SqliteConnection connection = Open())
            using (SqliteCommand command = connection.CreateCommand())
            {
                // The LEFT JOIN keeps the command row even after its window's instances row is
                // deleted; the third column is then NULL.
                command.CommandText = "SELECT c.result, c.error, i.heartbeat_at >= $since FROM commands c "
                    + "LEFT JOIN instances i ON i.id = c.instance_id WHERE c.id = $id";
                command.Parameters.AddWithValue("$id", commandId);
                command.Parameters.AddWithValue("$since", LiveSince());
                using SqliteDataReader reader = command.ExecuteReader();
                bool found = reader.Read();
                // Result is checked before error, so a row with both set returns the result.
                if (found && !reader.IsDBNull(0))
                {
                    return reader.GetString(0);
                }
                if (found && !reader.IsDBNull(1))
                {
                    throw new McpException(reader.GetString(1));
                }
                // While the command is unanswered, the wait ends if the command row is missing,
                // the window row is gone, or the heartbeat is older than ten seconds. For example,
                // a window that last beat 12 s ago ends the wait even though its row remains.
                if (!found || reader.IsDBNull(2) || !reader.GetBoolean(2))
                {
                    throw new McpException("Cửa sổ Dự toán F1 đã đóng trước khi trả lời; không rõ yêu cầu đã được thực hiện hay chưa. Không tự gửi lại; hãy kiểm tra Dự toán F1.");
                }
            }
            await Task.Delay(200, cancellationToken);
        }
    }

    private SqliteConnection Open()
    {
        var connection = new SqliteConnection(connectionString);
        connection.Open();
        return connection;
    }

    /// <summary>
    /// At 1,000,000 ms this gives 990,000, so a heartbeat at 990,000 is live and one at 989,999 is
    /// not.
    /// </summary>
    private static long LiveSince() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - LiveMilliseconds;
}
