using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;

namespace SoldaLix.Tools.VideoDownloader.Maui.Tests;

internal static class TestSetup
{
    /// <summary>The stand-in engine, copied beside the tests by its project reference.</summary>
    public static readonly string EnginePath = Path.Combine(AppContext.BaseDirectory, "VideoDownloader.Engine");

    // Every test runs with the stand-in engine as the app's override, and keeps its settings out
    // of the user's own data folder.
    [ModuleInitializer]
    internal static void Initialize()
    {
        Environment.SetEnvironmentVariable(EnginePathResolver.EnvironmentVariableName, EnginePath);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", NewFolder());
    }

    public static string NewFolder() => Directory.CreateTempSubdirectory("VideoDownloader.Tests.").FullName;
}

/// <summary>
/// Serves made-up videos on 127.0.0.1: /missing... answers 404, /slow/... trickles its bytes for
/// about a minute, and any other path returns 64 KiB at once.
/// </summary>
internal sealed class TestVideoServer : IDisposable
{
    public const int VideoLength = 64 * 1024;
    private readonly HttpListener listener = new();
    private readonly string baseUrl;

    public TestVideoServer()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        baseUrl = $"http://127.0.0.1:{port}/";
        listener.Prefixes.Add(baseUrl);
        listener.Start();
        _ = ServeAsync();
    }

    public string Url(string path) => baseUrl + path;

    public void Dispose() => listener.Close();

    private async Task ServeAsync()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); }
            catch (Exception) { return; }
            _ = Task.Run(() => AnswerAsync(context));
        }
    }

    private static async Task AnswerAsync(HttpListenerContext context)
    {
        var path = context.Request.Url!.AbsolutePath;
        using var response = context.Response;
        try
        {
            if (path.StartsWith("/missing", StringComparison.Ordinal))
            {
                response.StatusCode = 404;
                return;
            }

            var slow = path.StartsWith("/slow/", StringComparison.Ordinal);
            response.ContentLength64 = VideoLength;
            var chunk = new byte[slow ? 1024 : VideoLength];
            for (var sent = 0; sent < VideoLength; sent += chunk.Length)
            {
                await response.OutputStream.WriteAsync(chunk);
                await response.OutputStream.FlushAsync();
                if (slow) await Task.Delay(1000);
            }
        }
        catch (Exception)
        {
            // The engine was killed mid-download.
        }
    }
}
