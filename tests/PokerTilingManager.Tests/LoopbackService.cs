using System.Net;
using System.Net.Sockets;
using System.Text;

namespace PokerTilingManager.Tests;

/// <summary>An HttpListener on a free loopback port that answers every request with one status and body.</summary>
internal sealed class LoopbackService : IDisposable
{
    private readonly HttpListener _listener = new();

    internal LoopbackService(int status, string body)
    {
        // Binding to port 0 makes the OS choose a free port; the probe is stopped so that
        // HttpListener can claim that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        BaseUrl = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(BaseUrl);
        _listener.Start();
        // Background loop that is never awaited; once the listener closes, GetContextAsync throws
        // and the loop returns.
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { return; }
                // Only the absolute path is recorded, without the query string, in arrival order,
                // e.g. "/auth/sign-in".
                Paths.Add(context.Request.Url!.AbsolutePath);
                var bytes = Encoding.UTF8.GetBytes(body);
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json";
                await context.Response.OutputStream.WriteAsync(bytes);
                context.Response.Close();
            }
        });
    }

    internal string BaseUrl { get; }

    internal List<string> Paths { get; } = [];

    public void Dispose() => _listener.Close();
}
