/*
 * Starts the real server process and gives tests direct access to its SQLite bridge file, so a
 * test can act as the windows. StartAsync must be used to make an instance, since it sets the
 * client. Register and Close write instances rows, AnswerAsync waits for a queued command and
 * writes its reply, and DisposeAsync stops the client and removes the folder. Every helper opens a
 * fresh, unpooled connection to the same file the server was given.
 */
namespace DuToanF1MCP.Tests;

using System.Text.Json;
using Microsoft.Data.Sqlite;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;

public sealed record QueuedCommand(string Id, string InstanceId, string Kind, JsonElement Payload);

/// <summary>
/// Starts the real server program over stdio on its own bridge file; the test plays the F1 windows
/// by writing instances rows and answering queued commands through that file.
/// </summary>
public sealed class ServerProcess : IAsyncDisposable
{
    /// <summary>
    /// Each instance gets its own temporary folder, so tests never share a bridge file.
    /// </summary>
    private readonly string folder = Directory.CreateTempSubdirectory("dutoanf1-").FullName;
    private McpClient client = null!;

    /// <summary>
    /// With a chooser, the client offers form elicitation and answers each prompt with its choice.
    /// </summary>
    public static async Task<ServerProcess> StartAsync(Func<ElicitRequestParams, string>? chooser = null)
    {
        var server = new ServerProcess();
        var transport = new StdioClientTransport(new StdioClientTransportOptions
        {
            Command = "dotnet",
            Arguments = [Path.Combine(AppContext.BaseDirectory, "DuToanF1MCP.dll"), "--BridgeDatabase=" + Path.Combine(server.folder, "bridge.db")],
        });
        var options = new McpClientOptions();
        // Without a chooser, no elicitation capability is declared; this is how tests model a
        // client without forms.
        if (chooser != null)
        {
            options.Capabilities = new ClientCapabilities { Elicitation = new ElicitationCapability { Form = new FormElicitationCapability() } };
            options.Handlers.ElicitationHandler = (request, _) => ValueTask.FromResult(new ElicitResult
            {
                Action = "accept",
                Content = new Dictionary<string, JsonElement> { ["instanceId"] = JsonSerializer.SerializeToElement(chooser(request!)) },
            });
        }
        server.client = await McpClient.CreateAsync(transport, options);
        return server;
    }

    public Task<IList<McpClientTool>> ListToolsAsync() => client.ListToolsAsync().AsTask();

    public Task<CallToolResult> CallAsync(string tool, Dictionary<string, object?>? arguments = null) =>
        client.CallToolAsync(tool, arguments ?? [], cancellationToken: new CancellationTokenSource(TimeSpan.FromSeconds(20)).Token).AsTask();

    /// <summary>
    /// The heartbeat is set to now minus ageMilliseconds and is never refreshed. The row therefore
    /// counts as live only until it is ten seconds old. ageMilliseconds 11,000 gives a row that is
    /// already stale.
    /// </summary>
    public void Register(string id, string? projectName, long ageMilliseconds = 0) =>
        Execute("INSERT INTO instances (id, project_name, heartbeat_at) VALUES ($a, $b, $c)",
            id, (object?)projectName ?? DBNull.Value, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - ageMilliseconds);

    public void Close(string id) => Execute("DELETE FROM instances WHERE id = $a", id);

    public int CommandCount()
    {
        using SqliteConnection connection = Open();
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = "SELECT COUNT(*) FROM commands";
        return Convert.ToInt32(command.ExecuteScalar());
    }

    /// <summary>
    /// Waits for the next unanswered command and writes the given result or error for it.
    /// </summary>
    public async Task<QueuedCommand> AnswerAsync(string? result, string? error = null)
    {
        for (int attempt = 0; attempt < 100; attempt++)
        {
            using (SqliteConnection connection = Open())
            {
                using SqliteCommand command = connection.CreateCommand();
                // There is no ORDER BY, so when several commands are pending any one may be
                // picked; tests keep only one pending at a time.
                command.CommandText = "SELECT id, instance_id, kind, payload FROM commands WHERE result IS NULL AND error IS NULL";
                using SqliteDataReader reader = command.ExecuteReader();
                if (reader.Read())
                {
                    var queued = new QueuedCommand(reader.GetString(0), reader.GetString(1), reader.GetString(2),
                        JsonDocument.Parse(reader.GetString(3)).RootElement);
                    // The reader is closed before the update, which runs on a second connection,
                    // so no statement is left open on the file during the write.
                    reader.Close();
                    // Both columns are written. With result and error both null, the row stays
                    // unanswered and the server keeps waiting.
                    Execute("UPDATE commands SET result = $a, error = $b WHERE id = $c", (object?)result ?? DBNull.Value, (object?)error ?? DBNull.Value, queued.Id);
                    return queued;
                }
            }
            await Task.Delay(100);
        }
        throw new TimeoutException("No command was queued.");
    }

    public async ValueTask DisposeAsync()
    {
        await client.DisposeAsync();
        Directory.Delete(folder, true);
    }

    private SqliteConnection Open()
    {
        // Pooling is off, so disposing a connection really closes the file; this lets DisposeAsync
        // delete the folder.
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = Path.Combine(folder, "bridge.db"), Pooling = false }.ToString());
        connection.Open();
        return connection;
    }

    private void Execute(string sql, params object[] values)
    {
        using SqliteConnection connection = Open();
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = sql;
        for (int i = 0; i < values.Length; i++)
        {
            // Values bind by position to $a, $b, $c and so on; in Register, the id is $a, the
            // project name $b and the heartbeat $c.
            command.Parameters.AddWithValue("$" + (char)('a' + i), values[i]);
        }
        command.ExecuteNonQuery();
    }
}
