/*
 * Starts a local HTTP listener on a port picked by `FreePort` and answers every request with the
 * status and JSON body given to the constructor. A background task takes one request at a time,
 * stores its body in `Requests`, then replies. `Dispose` closes the listener, which stops that
 * loop. `FreePort` can also be called on its own to get an address where nothing answers.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace WpdConverter.Core.Tests.Helpers;

/// <summary>
/// An HTTP server on 127.0.0.1 that gives every request the same answer and keeps the bodies it
/// was sent.
/// </summary>
public sealed class LoopbackServer : IDisposable
{
    private readonly HttpListener _listener = new();

    public LoopbackServer(int status, string body)
    {
        Url = $"http://127.0.0.1:{FreePort()}/";
        _listener.Prefixes.Add(Url);
        _listener.Start();
        // The request loop is not awaited; the constructor returns as soon as the listener is
        // started.
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException)
                {
                    return;
                }
                // The whole body is read and recorded before the reply is written, so a client
                // that has received its answer finds its request in `Requests`.
                using (var reader = new StreamReader(context.Request.InputStream))
                    Requests.Add(await reader.ReadToEndAsync());
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json";
                var bytes = Encoding.UTF8.GetBytes(body);
                await context.Response.OutputStream.WriteAsync(bytes);
                context.Response.Close();
            }
        });
    }

    public string Url { get; }

    public List<string> Requests { get; } = new();

    /// <summary>A loopback port that nothing listens on when this returns.</summary>
    public static int FreePort()
    {
        // Port 0 lets the system pick any free loopback port; the probe is stopped at once, so the
        // port is free again when it is returned.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public void Dispose() => _listener.Close();
}
