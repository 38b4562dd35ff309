/*
 * Serves one file as text/calendar at every path under a free loopback port until disposed,
 * reading the file again on each request.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace DevDock.Core.Tests;

/// <summary>Serves one file over HTTP on 127.0.0.1, as a published calendar feed.</summary>
public sealed class FileServer : IDisposable
{
    private readonly HttpListener _listener = new();

    public FileServer(string path)
    {
        // Port 0 lets the system pick a free port; it is read from the probe and released so
        // HttpListener can bind it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        _listener.Prefixes.Add(Url);
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                var context = await _listener.GetContextAsync();
                var body = Encoding.UTF8.GetBytes(File.ReadAllText(path));
                context.Response.ContentType = "text/calendar";
                await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
        });
    }

    public string Url { get; }

    public void Dispose() => _listener.Close();
}
