// Stand-in for the public speed-test server that SpeedTester measures against, which cannot be
// reached from this machine. It is not the real server: a small HTTP listener on 127.0.0.1 that
// answers GET .../__down?bytes=N with N bytes and POST .../__up by reading the whole body.
// SpeedTester is pointed at it through its own override, WELBEZO_SPEEDTEST_URL.
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace WelbeZo.Stubs;

public sealed class SpeedServer : IDisposable
{
    private readonly HttpListener _listener = new();

    /// <summary>Base address with a trailing slash, as SpeedTester.BaseUrl expects.</summary>
    public string BaseUrl { get; }

    public SpeedServer()
    {
        // A free port is taken from the system first, then the listener binds to it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        BaseUrl = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(BaseUrl);
        _listener.Start();
        _ = Task.Run(Serve);
    }

    private async Task Serve()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); }
            catch (Exception e) when (e is HttpListenerException or ObjectDisposedException or InvalidOperationException) { return; }
            _ = Task.Run(() => Answer(ctx));
        }
    }

    private static async Task Answer(HttpListenerContext ctx)
    {
        var req = ctx.Request;
        var resp = ctx.Response;
        try
        {
            string path = req.Url!.AbsolutePath;
            if (req.HttpMethod == "GET" && path.EndsWith("/__down")
                && long.TryParse(req.QueryString["bytes"], out long bytes) && bytes >= 0)
            {
                resp.ContentLength64 = bytes;
                var block = new byte[65536];
                for (long left = bytes; left > 0; left -= block.Length)
                    await resp.OutputStream.WriteAsync(block, 0, (int)Math.Min(block.Length, left));
            }
            else if (req.HttpMethod == "POST" && path.EndsWith("/__up"))
            {
                var buffer = new byte[65536];
                while (await req.InputStream.ReadAsync(buffer, 0, buffer.Length) > 0) { }
                resp.ContentLength64 = 0;
            }
            else resp.StatusCode = 404;
            resp.Close();
        }
        catch (Exception e) when (e is HttpListenerException or System.IO.IOException or ObjectDisposedException)
        {
            resp.Abort();
        }
    }

    public void Dispose() => _listener.Close();
}
