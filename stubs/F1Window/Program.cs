// Stand-in for one Dự toán F1 window. F1 itself is a host program that is not rebuilt here: this console
// program only registers in the bridge database, keeps a heartbeat and answers the commands queued for
// its id, searching a dictionary file and keeping the works of its project in memory.
namespace DuToanF1MCP.F1Window;

using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;
using Microsoft.Data.Sqlite;

public sealed record QuantityLine(string Title, string Formula);

public sealed record Work(string Code, string Name, string Unit, decimal TotalQuantity, QuantityLine[] QuantityLines);

public static class Program
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    public static async Task Main(string[] args)
    {
        if (args.Length < 2)
        {
            Console.Error.WriteLine("Cách dùng: dotnet run --project stubs/F1Window -- BRIDGE_DB DICTIONARY_FILE [PROJECT_NAME]");
            Environment.Exit(2);
        }
        string[][] dictionary = File.ReadAllLines(args[1]).Where(line => line.Trim().Length > 0).Select(line => line.Split(';')).ToArray();
        string? projectName = args.Length > 2 ? args[2] : null;
        var works = new List<Work>();
        string id = Guid.NewGuid().ToString("N");

        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(args[0]))!);
        using var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = args[0] }.ToString());
        connection.Open();
        using (var schema = new StreamReader(typeof(Program).Assembly.GetManifestResourceStream("bridge.sql")!))
        {
            Execute(connection, schema.ReadToEnd());
        }
        Execute(connection, "INSERT INTO instances (id, project_name, heartbeat_at) VALUES ($id, $projectName, $now)",
            ("$id", id), ("$projectName", (object?)projectName ?? DBNull.Value), ("$now", Now()));
        Console.WriteLine(id);

        using var stop = new CancellationTokenSource();
        Console.CancelKeyPress += (_, e) =>
        {
            e.Cancel = true;
            stop.Cancel();
        };
        long beatAt = Now();
        while (!stop.IsCancellationRequested)
        {
            if (Now() - beatAt >= 2000)
            {
                beatAt = Now();
                Execute(connection, "UPDATE instances SET heartbeat_at = $now WHERE id = $id", ("$now", beatAt), ("$id", id));
            }
            var pending = new List<(string Id, string Kind, string Payload)>();
            using (SqliteCommand command = Command(connection,
                "SELECT id, kind, payload FROM commands WHERE instance_id = $id AND result IS NULL AND error IS NULL ORDER BY rowid", ("$id", id)))
            using (SqliteDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    pending.Add((reader.GetString(0), reader.GetString(1), reader.GetString(2)));
                }
            }
            foreach ((string commandId, string kind, string payload) in pending)
            {
                string column = "result";
                string reply;
                try
                {
                    using JsonDocument document = JsonDocument.Parse(payload);
                    reply = JsonSerializer.Serialize(Answer(kind, document.RootElement, dictionary, projectName, works), Json);
                }
                catch (InvalidOperationException ex)
                {
                    column = "error";
                    reply = ex.Message;
                }
                Execute(connection, $"UPDATE commands SET {column} = $reply WHERE id = $id", ("$reply", reply), ("$id", commandId));
                Console.WriteLine($"{kind} {column}: {reply}");
            }
            try
            {
                await Task.Delay(200, stop.Token);
            }
            catch (OperationCanceledException)
            {
            }
        }
        Execute(connection, "DELETE FROM instances WHERE id = $id", ("$id", id));
    }

    /// <summary>
    /// Returns the reply object of one command; a refusal is thrown as InvalidOperationException.
    /// </summary>
    private static object Answer(string kind, JsonElement payload, string[][] dictionary, string? projectName, List<Work> works)
    {
        if (kind == "search_work")
        {
            string keyword = payload.GetProperty("keyword").GetString()!;
            int limit = payload.GetProperty("limit").GetInt32();
            string[][] found = dictionary.Where(entry => entry[1].Contains(keyword, StringComparison.OrdinalIgnoreCase)).ToArray();
            return new { items = found.Take(limit).Select(entry => new { code = entry[0], name = entry[1], unit = entry[2] }), hasMore = found.Length > limit };
        }
        if (kind is not ("add_work" or "list_work" or "delete_work"))
        {
            throw new InvalidOperationException($"Không hỗ trợ lệnh {kind}.");
        }
        if (projectName == null)
        {
            throw new InvalidOperationException("Chưa mở công trình trong Dự toán F1.");
        }
        if (kind == "add_work")
        {
            QuantityLine[] lines = payload.GetProperty("quantityLines").Deserialize<QuantityLine[]>(Json)!;
            string code = payload.GetProperty("code").GetString()!;
            works.Add(new Work(code, payload.GetProperty("name").GetString()!, payload.GetProperty("unit").GetString()!,
                lines.Sum(line => Formula.Evaluate(line.Formula)), lines));
            return new { message = $"Đã thêm công tác {code} vào dòng {works.Count}." };
        }
        if (kind == "list_work")
        {
            return new { items = works.Select((work, index) => new { rowNumber = index + 1, work.Code, work.Name, work.Unit, work.TotalQuantity, work.QuantityLines }) };
        }
        int rowNumber = payload.GetProperty("rowNumber").GetInt32();
        string deleteCode = payload.GetProperty("code").GetString()!;
        if (rowNumber < 1 || rowNumber > works.Count || works[rowNumber - 1].Code != deleteCode)
        {
            throw new InvalidOperationException($"Dòng {rowNumber} không phải công tác {deleteCode}; không xóa gì.");
        }
        works.RemoveAt(rowNumber - 1);
        return new { message = $"Đã xóa công tác {deleteCode} ở dòng {rowNumber}." };
    }

    private static long Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    private static void Execute(SqliteConnection connection, string sql, params (string Name, object Value)[] parameters)
    {
        using SqliteCommand command = Command(connection, sql, parameters);
        command.ExecuteNonQuery();
    }

    private static SqliteCommand Command(SqliteConnection connection, string sql, params (string Name, object Value)[] parameters)
    {
        SqliteCommand command = connection.CreateCommand();
        command.CommandText = sql;
        foreach ((string name, object value) in parameters)
        {
            command.Parameters.AddWithValue(name, value);
        }
        return command;
    }
}

/// <summary>
/// Computes a quantity formula written with a decimal comma and + - * / ( ); anything else is refused
/// with InvalidOperationException.
/// </summary>
public sealed class Formula
{
    private readonly string text;
    private int position;

    private Formula(string text) => this.text = text.Replace(" ", "");

    public static decimal Evaluate(string text)
    {
        var formula = new Formula(text);
        try
        {
            decimal value = formula.Sum();
            if (formula.position == formula.text.Length)
            {
                return value;
            }
        }
        catch (Exception ex) when (ex is FormatException or ArithmeticException)
        {
        }
        throw new InvalidOperationException($"Không tính được công thức khối lượng '{text}'.");
    }

    private decimal Sum()
    {
        decimal value = Product();
        while (Next('+') || Next('-'))
        {
            value = text[position - 1] == '+' ? value + Product() : value - Product();
        }
        return value;
    }

    private decimal Product()
    {
        decimal value = Factor();
        while (Next('*') || Next('/'))
        {
            value = text[position - 1] == '*' ? value * Factor() : value / Factor();
        }
        return value;
    }

    private decimal Factor()
    {
        if (Next('-'))
        {
            return -Factor();
        }
        if (Next('('))
        {
            decimal value = Sum();
            return Next(')') ? value : throw new FormatException();
        }
        int start = position;
        while (position < text.Length && (char.IsAsciiDigit(text[position]) || text[position] == ','))
        {
            position++;
        }
        return decimal.Parse(text[start..position].Replace(',', '.'), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture);
    }

    private bool Next(char symbol)
    {
        if (position < text.Length && text[position] == symbol)
        {
            position++;
            return true;
        }
        return false;
    }
}
