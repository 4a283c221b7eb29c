/*
 * Serves one fixed JSON body on a free loopback port and records each request's path and query.
 * Tests point a client at it through an environment variable.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Dravevel.Radio.Agent.Tests;

/// <summary>
/// A listener on 127.0.0.1 that answers every request with one JSON body and keeps the paths asked.
/// </summary>
public sealed class JsonServer : IDisposable
{
    private readonly HttpListener _listener = new();
    public readonly List<string> Requests = new();
    public string Url { get; }

    public JsonServer(string body)
    {
        // Port 0 makes the OS choose a free port; the probe is stopped at once so HttpListener can
        // bind that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        _listener.Prefixes.Add(Url);
        _listener.Start();
        _ = Task.Run(async () =>
        {
            // Serves requests on a pool thread until Dispose closes the listener.
            while (_listener.IsListening)
            {
                var context = await _listener.GetContextAsync();
                // Filled from the listener's thread while the test thread reads it.
                lock (Requests) Requests.Add(context.Request.Url.PathAndQuery);
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        });
    }

    public void Dispose() => _listener.Close();
}
