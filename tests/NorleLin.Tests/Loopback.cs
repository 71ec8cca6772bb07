/*
 * Serves a fixed JSON body over HTTP on a loopback port picked by FreePort, answering each request
 * from a background loop, and points the NORLELIN_RELEASES_API environment variable at it so
 * release lookups in the same process reach it. Dispose clears the variable and closes the
 * listener, which ends the loop.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace NorleLin.Tests;

/// <summary>A release server on 127.0.0.1 that answers every request with one JSON body.</summary>
public sealed class Loopback : IDisposable
{
    private readonly HttpListener _listener = new();

    public Loopback(string json)
    {
        Port = FreePort();
        _listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                try
                {
                    var context = await _listener.GetContextAsync();
                    var body = Encoding.UTF8.GetBytes(json);
                    context.Response.ContentType = "application/json";
                    await context.Response.OutputStream.WriteAsync(body);
                    context.Response.Close();
                }
                catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException)
                {
                    // Closing the listener in Dispose surfaces here as one of these two
                    // exceptions, so the loop ends quietly.
                    return;
                }
            }
        });
        Environment.SetEnvironmentVariable("NORLELIN_RELEASES_API", $"http://127.0.0.1:{Port}");
    }

    public int Port { get; }

    /// <summary>A port nothing listens on once the probe is closed.</summary>
    public static int FreePort()
    {
        using var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        return ((IPEndPoint)probe.LocalEndpoint).Port;
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("NORLELIN_RELEASES_API", null);
        _listener.Close();
    }
}
