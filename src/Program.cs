/*
 * Runs an MCP server over stdio. It takes the bridge file from the BridgeDatabase setting (for
 * example --BridgeDatabase=path on the command line) or a per-user default path. It builds
 * BridgeDatabase before the host starts, so the schema script runs first, then registers the
 * tools.
 */
namespace DuToanF1MCP;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

public static class Program
{
    public static async Task Main(string[] args)
    {
        HostApplicationBuilder builder = Host.CreateApplicationBuilder(args);
        // stdout carries the MCP protocol, so every log line goes to stderr.
        builder.Logging.AddConsole(options => options.LogToStandardErrorThreshold = LogLevel.Trace);
        string path = builder.Configuration["BridgeDatabase"]
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DuToanF1MCP", "bridge.db");
        builder.Services.AddSingleton(new BridgeDatabase(path));
        builder.Services.AddSingleton<SessionSelector>();
        builder.Services.AddMcpServer().WithStdioServerTransport().WithTools([typeof(WorkTools)]);
        await builder.Build().RunAsync();
    }
}
