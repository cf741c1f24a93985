/*
 * Lets MCP clients list, choose and send commands to open Dự toán F1 windows through a shared
 * bridge database. Each work tool checks its arguments, then has SessionSelector resolve a target
 * window and enqueue a command. The tool then waits on the database for the reply and checks the
 * reply's JSON shape before returning the original text unchanged. The selector's chosen window id
 * and confirmation flag are shared by all tool calls and guarded by one semaphore, so listing,
 * choosing and enqueueing never interleave.
 */
namespace DuToanF1MCP;

using System.ComponentModel;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Data.Sqlite;
using ModelContextProtocol;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;

/// <summary>
/// Selects one F1 window for the current client, prompts when ambiguous, then enqueues F1 commands.
/// </summary>
public sealed class SessionSelector
{
    /// <summary>
    /// Supplies the live window snapshot used for every decision, and the command queue that
    /// Enqueue writes to.
    /// </summary>
    private readonly BridgeDatabase database;
    /// <summary>
    /// Single-permit lock held for the whole of each public method, including the await on
    /// elicitation, so a second tool call waits until the user has answered the form.
    /// </summary>
    private readonly SemaphoreSlim selectionLock = new(1, 1);
    /// <summary>
    /// Null means no window is bound. It is set by an explicit choice, by picking the only live
    /// window automatically, or by the elicitation form.
    /// </summary>
    private string? selectedId;
    /// <summary>
    /// Set when a bound window disappears. It blocks the automatic single-window pick until the
    /// user confirms a window again.
    /// </summary>
    private bool requireConfirmation;

    public SessionSelector(BridgeDatabase database) => this.database = database;

    public async Task<List<F1Instance>> GetAvailableInstancesAsync(CancellationToken cancellationToken)
    {
        await selectionLock.WaitAsync(cancellationToken);
        try
        {
            // Returns the snapshot as read under the lock; the selection is not touched.
            return database.GetLiveInstances();
        }
        finally
        {
            selectionLock.Release();
        }
    }

    public async Task<F1Instance> SelectInstanceAsync(string instanceId, CancellationToken cancellationToken)
    {
        await selectionLock.WaitAsync(cancellationToken);
        try
        {
            // An unknown or closed id throws before any field changes, so the previous selection
            // stays in effect.
            F1Instance? selected = database.GetLiveInstances().FirstOrDefault(x => x.Id == instanceId)
                ?? throw new McpException("Cửa sổ Dự toán F1 không còn khả dụng. Hãy gọi liet_ke_cua_so_du_toan_f1 để xem các cửa sổ đang mở.");
            selectedId = selected.Id;
            // An explicit choice counts as confirmation, so later writes go straight to this
            // window.
            requireConfirmation = false;
            return selected;
        }
        finally
        {
            selectionLock.Release();
        }
    }

    /// <summary>
    /// Resolves a target window, enqueues the command for it and returns the command id. The loop
    /// repeats only when the insert reports that the window vanished. Every exit from the loop
    /// either returns an id or throws.
    /// </summary>
    public async Task<string> EnqueueAsync(McpServer server, string kind, object payload, CancellationToken cancellationToken)
    {
        await selectionLock.WaitAsync(cancellationToken);
        try
        {
            while (true)
            {
                // A fresh snapshot on each pass, so a retry sees windows that closed or opened
                // since the last pass.
                List<F1Instance> instances = database.GetLiveInstances();
                if (selectedId != null && instances.All(x => x.Id != selectedId))
                {
                    // The first write after an ambiguous state still asks, even
                    // when only one live window remains.
                    selectedId = null;
                    requireConfirmation = true;
                }
                // Resolution order is: no windows throws; one window with no pending confirmation
                // is bound silently; anything else asks the user.
                if (selectedId == null)
                {
                    if (instances.Count == 0)
                    {
                        throw new McpException("Không có cửa sổ Dự toán F1 khả dụng. Hãy mở Dự toán F1 và thử lại.");
                    }
                    // Example: a new session with one live window binds it at once. If the bound
                    // window closes and one other remains, the flag set above sends this case to
                    // the form instead.
                    if (instances.Count == 1 && !requireConfirmation)
                    {
                        selectedId = instances[0].Id;
                    }
                    else
                    {
                        // Without form elicitation support, the client is told to use the list and
                        // select tools by hand.
                        if (server.ClientCapabilities?.Elicitation?.Form is null)
                        {
                            throw new McpException("Cần chọn cửa sổ Dự toán F1. Hãy gọi liet_ke_cua_so_du_toan_f1 để xem các cửa sổ đang mở, sau đó gọi chon_cua_so_du_toan_f1 với instanceId cần dùng.");
                        }
                        // Offers only the windows in this snapshot. Each option's label shows the
                        // project name, or a placeholder when none is open, followed by the id.
                        ElicitResult result = await server.ElicitAsync(new ElicitRequestParams
                        {
                            Mode = "form",
                            Message = "Chọn cửa sổ Dự toán F1 để làm việc.",
                            RequestedSchema = new ElicitRequestParams.RequestSchema
                            {
                                Properties = new Dictionary<string, ElicitRequestParams.PrimitiveSchemaDefinition>
                                {
                                    ["instanceId"] = new ElicitRequestParams.TitledSingleSelectEnumSchema
                                    {
                                        Title = "Cửa sổ Dự toán F1",
                                        OneOf = instances.Select(x => new ElicitRequestParams.EnumSchemaOption
                                        {
                                            Const = x.Id,
                                            Title = $"{x.ProjectName ?? "Chưa mở công trình"} ({x.Id})"
                                        }).ToList()
                                    }
                                },
                                Required = ["instanceId"]
                            }
                        }, cancellationToken);
                        // Declined or cancelled forms, a missing or non-string field, and an id
                        // outside the offered snapshot all throw with nothing enqueued. In these
                        // cases selectedId stays null and the flag is unchanged.
                        if (!result.IsAccepted || result.Content?.TryGetValue("instanceId", out JsonElement id) != true || id.ValueKind != JsonValueKind.String || instances.All(x => x.Id != id.GetString()))
                        {
                            throw new McpException("Chưa chọn cửa sổ Dự toán F1 hợp lệ; yêu cầu chưa được gửi.");
                        }
                        selectedId = id.GetString();
                        requireConfirmation = false;
                    }
                }
                string? commandId;
                try
                {
                    // A null result makes the loop run again. The id the user picked is passed in
                    // as is.
                    commandId = database.Enqueue(selectedId, kind, payload);
                }
                catch (SqliteException ex)
                {
                    // The full exception goes to stderr, while the client gets only the short
                    // message below.
                    Console.Error.WriteLine($"Lỗi SQLite khi xếp hàng: {ex}");
                    // A failure during the write may still have enqueued the
                    // command; replaying it could duplicate a non-idempotent
                    // add or delete in F1.
                    throw new McpException("Không thể xác nhận yêu cầu đã được xếp hàng hay chưa do lỗi SQLite. Không tự gửi lại; hãy kiểm tra Dự toán F1.", ex);
                }
                // Commands are never sent to the database more than once. A returned id ends the
                // method, and an SQLite failure throws without a retry.
                if (commandId != null)
                {
                    return commandId;
                }
                // The selected window closed in the tiny window between listing
                // and insertion. Do not silently bind to another window.
                selectedId = null;
                requireConfirmation = true;
            }
        }
        finally
        {
            selectionLock.Release();
        }
    }
}

/// <summary>
/// Tool handlers exposed to MCP clients. The selector, database and server parameters are supplied
/// by the host, and the others come from the client's call.
/// </summary>
[McpServerToolType]
public static class WorkTools
{
    [McpServerTool(Name = "liet_ke_cua_so_du_toan_f1", Title = "Liệt kê cửa sổ Dự toán F1")]
    [Description("Liệt kê các cửa sổ Dự toán F1 đang khả dụng cùng instanceId để chọn thủ công khi cần.")]
    public static async Task<string> ListF1Instances(SessionSelector selector, CancellationToken cancellationToken = default)
    {
        // Only the id and project name of each window are exposed, wrapped in an object under
        // "items".
        var items = (await selector.GetAvailableInstancesAsync(cancellationToken))
            .Select(instance => new { instanceId = instance.Id, projectName = instance.ProjectName });
        return JsonSerializer.Serialize(new { items });
    }

    [McpServerTool(Name = "chon_cua_so_du_toan_f1", Title = "Chọn cửa sổ Dự toán F1")]
    [Description("Chọn cửa sổ Dự toán F1 theo instanceId từ liet_ke_cua_so_du_toan_f1.")]
    public static async Task<string> SelectF1Instance(
        SessionSelector selector,
        [Description("instanceId của cửa sổ Dự toán F1 cần chọn, lấy từ liet_ke_cua_so_du_toan_f1.")] string instanceId,
        CancellationToken cancellationToken = default)
    {
        // Blank or whitespace ids are rejected here, before the selection lock is taken.
        RequireText(instanceId, "instanceId");
        F1Instance selected = await selector.SelectInstanceAsync(instanceId, cancellationToken);
        return JsonSerializer.Serialize(new { instanceId = selected.Id, projectName = selected.ProjectName, message = "Đã chọn cửa sổ Dự toán F1." });
    }

    [McpServerTool(Name = "tim_cong_tac", Title = "Tìm công tác")]
    [Description("Tìm công tác (công việc) theo tên công tác trong từ điển (đơn giá/định mức đã chọn) của cửa sổ Dự toán F1 đã chọn.")]
    public static async Task<string> Search(
        SessionSelector selector,
        BridgeDatabase database,
        McpServer server,
        [Description("Từ khóa tìm công tác theo tên công tác.")] string keyword,
        [Description("Số kết quả tối đa, từ 1 đến 100; mặc định 50.")] int limit = 50,
        CancellationToken cancellationToken = default)
    {
        RequireText(keyword, "Từ khóa");
        // Checked before enqueueing, so an out-of-range value never reaches F1. The same limit
        // bounds the reply check below.
        if (limit is < 1 or > 100)
        {
            throw new McpException("Giới hạn phải từ 1 đến 100.");
        }
        string commandId = await selector.EnqueueAsync(server, "search_work", new { keyword, limit }, cancellationToken);
        // Blocks until F1 writes a result for this command id, or until cancellation.
        string result = await database.WaitAsync(commandId, cancellationToken);
        using JsonDocument document = ParseResult(result);
        JsonElement root = document.RootElement;
        // The reply must be an object with an "items" array of at most limit entries and a boolean
        // "hasMore". Each item needs non-blank code, name and unit. Example: with limit 10, a
        // reply of 11 items is rejected.
        if (root.ValueKind != JsonValueKind.Object
            || !root.TryGetProperty("items", out JsonElement items)
            || items.ValueKind != JsonValueKind.Array
            || items.GetArrayLength() > limit
            || !root.TryGetProperty("hasMore", out JsonElement hasMore)
            || hasMore.ValueKind is not JsonValueKind.True and not JsonValueKind.False
            || items.EnumerateArray().Any(item => !HasText(item, "code") || !HasText(item, "name") || !HasText(item, "unit")))
        {
            throw new McpException("Dự toán F1 trả kết quả tìm kiếm không đúng hợp đồng.");
        }
        return result;
    }

    [McpServerTool(Name = "them_cong_tac", Title = "Thêm công tác")]
    [Description("Thêm công tác (công việc) vào công trình đang mở trong cửa sổ Dự toán F1 đã chọn.")]
    public static async Task<string> Add(
        SessionSelector selector,
        BridgeDatabase database,
        McpServer server,
        [Description("Mã công tác.")] string code,
        [Description("Tên công tác.")] string name,
        [Description("Đơn vị công tác.")] string unit,
        [Description("Danh sách dòng khối lượng theo thứ tự, mỗi dòng gồm title và formula (nhớ dùng dấu phẩy để phân cách thập phân).")] DongKhoiLuong[] quantityLines,
        CancellationToken cancellationToken = default)
    {
        RequireText(code, "Mã công tác");
        RequireText(name, "Tên công tác");
        RequireText(unit, "Đơn vị");
        // A null or empty array is rejected, and so is any null element in it, so the payload
        // below never carries null lines.
        if (quantityLines == null || quantityLines.Length == 0)
        {
            throw new McpException("Cần ít nhất một dòng khối lượng.");
        }
        foreach (DongKhoiLuong quantityLine in quantityLines)
        {
            if (quantityLine == null)
            {
                throw new McpException("Dòng khối lượng không được để trống.");
            }
            RequireText(quantityLine.Title, "Tiêu đề dòng khối lượng");
            RequireText(quantityLine.Formula, "Công thức khối lượng");
        }

        // Lines keep their order and are re-shaped into lower-case "title" and "formula" fields.
        // The formula text is passed through untouched.
        string commandId = await selector.EnqueueAsync(server, "add_work", new
        {
            code,
            name,
            unit,
            quantityLines = quantityLines.Select(line => new { title = line.Title, formula = line.Formula }).ToArray()
        }, cancellationToken);
        string result = await database.WaitAsync(commandId, cancellationToken);
        using JsonDocument document = ParseResult(result, "thêm");
        // Only a non-blank "message" string is required, since the reply confirms the write rather
        // than carrying data.
        if (!HasText(document.RootElement, "message"))
        {
            throw new McpException("Dự toán F1 trả kết quả thêm công tác không đúng hợp đồng; kết quả có thể không xác định, không tự gửi lại.");
        }
        return result;
    }

    [McpServerTool(Name = "liet_ke_cong_tac", Title = "Liệt kê công tác", ReadOnly = true)]
    [Description("Liệt kê công tác (công việc) và các dòng khối lượng trong hạng mục đang mở của cửa sổ Dự toán F1 đã chọn.")]
    public static async Task<string> List(
        SessionSelector selector,
        BridgeDatabase database,
        McpServer server,
        CancellationToken cancellationToken = default)
    {
        // An empty object payload; the command kind alone tells F1 what to do.
        string commandId = await selector.EnqueueAsync(server, "list_work", new { }, cancellationToken);
        string result = await database.WaitAsync(commandId, cancellationToken);
        using JsonDocument document = ParseResult(result);
        JsonElement root = document.RootElement;
        // The reply must be an object whose "items" array holds only entries that pass IsWorkItem.
        // An empty array passes.
        if (root.ValueKind != JsonValueKind.Object
            || !root.TryGetProperty("items", out JsonElement items)
            || items.ValueKind != JsonValueKind.Array
            || items.EnumerateArray().Any(item => !IsWorkItem(item)))
        {
            throw new McpException(
                "Dự toán F1 trả danh sách công tác không đúng hợp đồng.");
        }
        return result;
    }

    [McpServerTool(Name = "xoa_cong_tac", Title = "Xóa công tác", Destructive = true)]
    [Description("Xóa công tác (công việc) theo số dòng và mã từ kết quả liet_ke_cong_tac, cùng các dòng khối lượng của công tác đó.")]
    public static async Task<string> Delete(
        SessionSelector selector,
        BridgeDatabase database,
        McpServer server,
        [Description("Số dòng công tác trong bảng F1, lấy từ liet_ke_cong_tac.")] int rowNumber,
        [Description("Mã công tác tại dòng đó, lấy từ liet_ke_cong_tac để kiểm tra trước khi xóa.")] string code,
        CancellationToken cancellationToken = default)
    {
        // Row numbers start at 1, matching the positive rowNumber required of listed items by
        // HasRowNumber.
        if (rowNumber < 1)
        {
            throw new McpException("Số dòng phải lớn hơn 0.");
        }
        RequireText(code, "Mã công tác");

        // The code is sent with the row so F1 can check it against that row before deleting, as
        // the tool description asks.
        string commandId = await selector.EnqueueAsync(server, "delete_work", new { rowNumber, code }, cancellationToken);
        string result = await database.WaitAsync(commandId, cancellationToken);
        using JsonDocument document = ParseResult(result, "xóa");
        if (!HasText(document.RootElement, "message"))
        {
            throw new McpException("Dự toán F1 trả kết quả xóa công tác không đúng hợp đồng; kết quả có thể không xác định, không tự gửi lại.");
        }
        return result;
    }

    /// <summary>
    /// Unlike HasText, code, name and unit here may be empty strings. totalQuantity must be
    /// numeric. Each quantity line must be an object with a string formula, and other fields are
    /// not checked.
    /// </summary>
    private static bool IsWorkItem(JsonElement item) => item.ValueKind == JsonValueKind.Object
        && HasRowNumber(item)
        && HasString(item, "code")
        && HasString(item, "name")
        && HasString(item, "unit")
        && item.TryGetProperty("totalQuantity", out JsonElement total) && total.ValueKind == JsonValueKind.Number
        && item.TryGetProperty("quantityLines", out JsonElement lines)
        && lines.ValueKind == JsonValueKind.Array
        && lines.EnumerateArray().All(line => line.ValueKind == JsonValueKind.Object && line.TryGetProperty("formula", out JsonElement formula) && formula.ValueKind == JsonValueKind.String);

    /// <summary>
    /// Needs a JSON number that fits Int32 and is above zero. Example: 3 passes, while 0, -2 and
    /// 3.5 fail.
    /// </summary>
    private static bool HasRowNumber(JsonElement element) => element.TryGetProperty("rowNumber", out JsonElement value)
        && value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out int row) && row > 0;

    private static bool HasString(JsonElement element, string property) => element.TryGetProperty(property, out JsonElement value)
        && value.ValueKind == JsonValueKind.String;

    /// <summary>
    /// Null, empty and whitespace-only values all fail. The label is put at the start of the error
    /// message.
    /// </summary>
    private static void RequireText(string value, string name)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new McpException(name + " không được để trống.");
        }
    }

    /// <summary>
    /// The caller owns the returned document and disposes it with using. With no action, the
    /// message is the plain read-tool error. With an action, the message warns that the write may
    /// have taken effect.
    /// </summary>
    private static JsonDocument ParseResult(string json, string? action = null)
    {
        try
        {
            return JsonDocument.Parse(json);
        }
        catch (JsonException ex)
        {
            throw new McpException(action is null
                ? "Dự toán F1 trả JSON không hợp lệ."
                : $"Dự toán F1 trả JSON không hợp lệ; kết quả {action} có thể không xác định, không tự gửi lại.", ex);
        }
    }

    /// <summary>
    /// A non-object element returns false rather than throwing, so it is safe to call on any reply
    /// root.
    /// </summary>
    private static bool HasText(JsonElement element, string property) => element.ValueKind == JsonValueKind.Object
        && element.TryGetProperty(property, out JsonElement value)
        && value.ValueKind == JsonValueKind.String
        && !string.IsNullOrWhiteSpace(value.GetString());
}
