/*
 * Tests the server's tools end to end, each in its own server process started through
 * ServerProcess, with fake window rows registered by the test. A tool call is started without
 * awaiting it. AnswerAsync then reads the queued command and writes a reply, and only after that
 * is the call awaited. This lets a test check both the payload the server queued and what the
 * client received. Registered rows never beat, so each test must finish within about ten seconds
 * of Register.
 */
namespace DuToanF1MCP.Tests;

using System.Text.Json;
using ModelContextProtocol.Protocol;
using Xunit;

public class WorkToolsTests
{
    /// <summary>
    /// A canned window reply for search; tests expect the client to receive it unchanged.
    /// </summary>
    private const string SearchReply = """{"items":[{"code":"AF.11111","name":"Bê tông lót móng","unit":"m3"}],"hasMore":false}""";

    private const string Reply = """{"message":"Xong."}""";

    /// <summary>
    /// Reads the first content block as text; the cast throws if the server returns a block of
    /// another type.
    /// </summary>
    private static string Text(CallToolResult result) => ((TextContentBlock)result.Content[0]).Text;

    private static Dictionary<string, object?> Search(string keyword = "bê tông", int limit = 5) => new() { ["keyword"] = keyword, ["limit"] = limit };

    /// <summary>
    /// Only the first line's formula varies; the second line stays 1,2+0,3, written with a decimal
    /// comma.
    /// </summary>
    private static Dictionary<string, object?> AddArguments(string formula = "2,5*3") => new()
    {
        ["code"] = "AF.11111",
        ["name"] = "Bê tông lót móng",
        ["unit"] = "m3",
        ["quantityLines"] = new[] { new { title = "Móng M1", formula }, new { title = "Móng M2", formula = "1,2+0,3" } },
    };

    [Fact]
    public async Task Start_ListsTheSixTools()
    {
        await using ServerProcess server = await ServerProcess.StartAsync();
        // Names are sorted so the check does not depend on the order in which the server lists its
        // tools.
        var tools = (await server.ListToolsAsync()).Select(tool => tool.Name).Order();
        Assert.Equal(["chon_cua_so_du_toan_f1", "liet_ke_cong_tac", "liet_ke_cua_so_du_toan_f1", "them_cong_tac", "tim_cong_tac", "xoa_cong_tac"], tools);
    }

    [Fact]
    public async Task ListWindows_ShowsOnlyLiveWindows()
    {
        await using ServerProcess server = await ServerProcess.StartAsync();
        server.Register("live", "Nhà A");
        // A row 11 s old is past the ten-second liveness limit, so only "live" is expected in the
        // list.
        server.Register("stale", "Nhà B", ageMilliseconds: 11_000);
        CallToolResult result = await server.CallAsync("liet_ke_cua_so_du_toan_f1");
        Assert.Equal("""{"items":[{"instanceId":"live","projectName":"Nh\u00E0 A"}]}""", Text(result));
    }

    [Fact]
    public async Task SelectWindow_RefusesUnknownIdAndSendsCommandsToTheChosenWindow()
    {
        await using ServerProcess server = await ServerProcess.StartAsync();
        server.Register("a", "Nhà A");
        server.Register("b", "Nhà B");
        // "c" was never registered, so selecting it must fail.
        CallToolResult unknown = await server.CallAsync("chon_cua_so_du_toan_f1", new() { ["instanceId"] = "c" });
        Assert.True(unknown.IsError);
        Assert.Contains("không còn khả dụng", Text(unknown));

        // After "b" is chosen, the next command must be queued for b, not a.
        Assert.StartsWith("""{"instanceId":"b",""", Text(await server.CallAsync("chon_cua_so_du_toan_f1", new() { ["instanceId"] = "b" })));
        Task<CallToolResult> call = server.CallAsync("tim_cong_tac", Search());
        Assert.Equal("b", (await server.AnswerAsync(SearchReply)).InstanceId);
        Assert.Equal(SearchReply, Text(await call));
    }

    [Fact]
    public async Task AmbiguousChoice_AsksByFormAndSendsToTheChosenWindow()
    {
        string[]? offered = null;
        await using ServerProcess server = await ServerProcess.StartAsync(request =>
        {
            var schema = (ElicitRequestParams.TitledSingleSelectEnumSchema)request.RequestedSchema!.Properties["instanceId"];
            offered = schema.OneOf.Select(option => option.Const).ToArray();
            return "b";
        });
        server.Register("a", "Nhà A");
        // Window b has no project name, yet it is still expected among the offered choices.
        server.Register("b", null);
        Task<CallToolResult> call = server.CallAsync("tim_cong_tac", Search());
        Assert.Equal("b", (await server.AnswerAsync(SearchReply)).InstanceId);
        Assert.Equal(SearchReply, Text(await call));
        // The form is expected to list the ids in the order a, b.
        Assert.Equal(["a", "b"], offered);
    }

    [Fact]
    public async Task Search_QueuesKeywordAndLimitAndReturnsTheReply()
    {
        await using ServerProcess server = await ServerProcess.StartAsync();
        server.Register("a", "Nhà A");
        Task<CallToolResult> call = server.CallAsync("tim_cong_tac", Search());
        QueuedCommand command = await server.AnswerAsync(SearchReply);
        Assert.Equal("search_work", command.Kind);
        // The keyword arrives exactly as given, non-ASCII letters included.
        Assert.Equal("bê tông", command.Payload.GetProperty("keyword").GetString());
        Assert.Equal(5, command.Payload.GetProperty("limit").GetInt32());
        Assert.Equal(SearchReply, Text(await call));
    }

    [Fact]
    public async Task Add_QueuesTheWorkWithItsQuantityLines()
    {
        await using ServerProcess server = await ServerProcess.StartAsync();
        server.Register("a", "Nhà A");
        Task<CallToolResult> call = server.CallAsync("them_cong_tac", AddArguments());
        QueuedCommand command = await server.AnswerAsync(Reply);
        Assert.Equal("add_work", command.Kind);
        // The payload is re-serialized with relaxed escaping so Vietnamese letters compare as
        // written. The check also fixes the property names, their order, and that formulas arrive
        // as raw text.
        Assert.Equal(
            """{"code":"AF.11111","name":"Bê tông lót móng","unit":"m3","quantityLines":[{"title":"Móng M1","formula":"2,5*3"},{"title":"Móng M2","formula":"1,2+0,3"}]}""",
            JsonSerializer.Serialize(command.Payload, new JsonSerializerOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
        Assert.Equal(Reply, Text(await call));
    }

    [Fact]
    public async Task ListWorks_ReturnsTheWindowsList()
    {
        const string reply = """{"items":[{"rowNumber":1,"code":"AF.11111","name":"Bê tông","unit":"m3","totalQuantity":9,"quantityLines":[{"title":"M1","formula":"2,5*3"}]}]}""";
        await using ServerProcess server = await ServerProcess.StartAsync();
        server.Register("a", "Nhà A");
        Task<CallToolResult> call = server.CallAsync("liet_ke_cong_tac");
        Assert.Equal("list_work", (await server.AnswerAsync(reply)).Kind);
        Assert.Equal(reply, Text(await call));
    }

    [Fact]
    public async Task Delete_QueuesRowAndCode()
    {
        await using ServerProcess server = await ServerProcess.StartAsync();
        server.Register("a", "Nhà A");
        Task<CallToolResult> call = server.CallAsync("xoa_cong_tac", new() { ["rowNumber"] = 2, ["code"] = "AF.11111" });
        QueuedCommand command = await server.AnswerAsync(Reply);
        Assert.Equal("delete_work", command.Kind);
        // GetRawText compares the exact JSON text, so property order and the numeric form of
        // rowNumber both matter.
        Assert.Equal("""{"rowNumber":2,"code":"AF.11111"}""", command.Payload.GetRawText());
        Assert.Equal(Reply, Text(await call));
    }

    [Fact]
    public async Task InvalidArguments_AreRefusedBeforeAnythingIsQueued()
    {
        await using ServerProcess server = await ServerProcess.StartAsync();
        server.Register("a", "Nhà A");
        // These limits fall just outside the range 1 to 100, one on each side.
        Assert.Contains("từ 1 đến 100", Text(await server.CallAsync("tim_cong_tac", Search(limit: 0))));
        Assert.Contains("từ 1 đến 100", Text(await server.CallAsync("tim_cong_tac", Search(limit: 101))));
        Assert.Contains("Từ khóa không được để trống", Text(await server.CallAsync("tim_cong_tac", Search(keyword: " "))));
        Assert.Contains("Công thức khối lượng không được để trống", Text(await server.CallAsync("them_cong_tac", AddArguments(formula: ""))));
        Assert.Contains("Số dòng phải lớn hơn 0", Text(await server.CallAsync("xoa_cong_tac", new() { ["rowNumber"] = 0, ["code"] = "AF.11111" })));
        // No AnswerAsync runs here, so a count of zero is the proof that each refusal came before
        // anything was queued.
        Assert.Equal(0, server.CommandCount());
    }

    [Fact]
    public async Task RepliesThatBreakTheContract_AreRefused()
    {
        await using ServerProcess server = await ServerProcess.StartAsync();
        server.Register("a", "Nhà A");
        // Each case pairs a reply that breaks the tool's expectations with a fragment of the
        // expected error: two items for limit 1, a row number of 0, an empty message, and a reply
        // that is not JSON.
        var cases = new (string Tool, Dictionary<string, object?>? Arguments, string Reply, string Expected)[]
        {
            ("tim_cong_tac", Search(limit: 1), """{"items":[{"code":"A","name":"B","unit":"m"},{"code":"C","name":"D","unit":"m"}],"hasMore":true}""", "kết quả tìm kiếm không đúng hợp đồng"),
            ("liet_ke_cong_tac", null, """{"items":[{"rowNumber":0,"code":"A","name":"B","unit":"m","totalQuantity":1,"quantityLines":[]}]}""", "danh sách công tác không đúng hợp đồng"),
            ("them_cong_tac", AddArguments(), """{"message":""}""", "có thể không xác định"),
            ("xoa_cong_tac", new() { ["rowNumber"] = 1, ["code"] = "A" }, "not json", "kết quả xóa có thể không xác định"),
        };
        foreach ((string tool, Dictionary<string, object?>? arguments, string reply, string expected) in cases)
        {
            Task<CallToolResult> call = server.CallAsync(tool, arguments);
            // Each case answers its one pending command before the next starts, so AnswerAsync
            // never has two to choose from.
            await server.AnswerAsync(reply);
            CallToolResult result = await call;
            Assert.True(result.IsError, tool);
            Assert.Contains(expected, Text(result));
        }
    }

    [Fact]
    public async Task WindowErrors_ReachTheClientAndAWindowThatClosesLeavesTheOutcomeUnknown()
    {
        await using ServerProcess server = await ServerProcess.StartAsync();
        server.Register("a", "Nhà A");
        Task<CallToolResult> refused = server.CallAsync("xoa_cong_tac", new() { ["rowNumber"] = 3, ["code"] = "AF.11111" });
        // The text goes to the error column, so the server raises it as the tool's error.
        await server.AnswerAsync(null, "Dòng 3 không phải công tác AF.11111.");
        Assert.Contains("Dòng 3 không phải công tác AF.11111.", Text(await refused));

        Task<CallToolResult> unanswered = server.CallAsync("liet_ke_cong_tac");
        // This waits until the second command is queued. Closing earlier would make Enqueue refuse
        // the command, which tests a different path.
        while (server.CommandCount() < 2)
        {
            await Task.Delay(50);
        }
        // Deleting the row while the command is pending leaves the server with no live window to
        // wait for, so it reports an unknown outcome.
        server.Close("a");
        Assert.Contains("không rõ yêu cầu đã được thực hiện hay chưa", Text(await unanswered));
    }

    [Fact]
    public async Task TwoWindowsAndAClientWithoutForms_GetTheInstructionToChoose()
    {
        await using ServerProcess server = await ServerProcess.StartAsync();
        server.Register("a", "Nhà A");
        server.Register("b", "Nhà B");
        // There are two live windows and no form support, so the server cannot pick one and must
        // queue nothing.
        CallToolResult result = await server.CallAsync("liet_ke_cong_tac");
        Assert.Contains("Hãy gọi liet_ke_cua_so_du_toan_f1", Text(result));
        Assert.Equal(0, server.CommandCount());
    }

    [Fact]
    public async Task AfterTheBoundWindowCloses_TheNextCommandAsksEvenWithOneWindowLeft()
    {
        var prompts = 0;
        await using ServerProcess server = await ServerProcess.StartAsync(_ =>
        {
            prompts++;
            return "b";
        });
        server.Register("a", "Nhà A");
        Task<CallToolResult> first = server.CallAsync("liet_ke_cong_tac");
        // The first call lands on a, the only live window, so the chooser's answer of b was not
        // used here.
        Assert.Equal("a", (await server.AnswerAsync("""{"items":[]}""")).InstanceId);
        await first;
        server.Close("a");
        server.Register("b", "Nhà B");
        Task<CallToolResult> second = server.CallAsync("liet_ke_cong_tac");
        Assert.Equal("b", (await server.AnswerAsync("""{"items":[]}""")).InstanceId);
        await second;
        // Exactly one prompt in total: it comes on the second call, after a closed, even though b
        // was then the only live window.
        Assert.Equal(1, prompts);
    }
}
