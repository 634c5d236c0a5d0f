/*
 * Runs an in-process HTTP server on a free loopback port. GET requests are answered from an
 * in-memory map of paths to bytes, and every POST is recorded and answered with a fixed JSON
 * reply. Publish fills the map and writes a manifest.json describing what it added, so a test can
 * publish first and then overwrite single entries to make them disagree with the manifest. One
 * background loop serves one request at a time until Dispose closes the listener.
 */
using System.Collections.Specialized;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Launcher.Tests;

/// <summary>The tests' own server on 127.0.0.1: serves the files it is given and takes
/// diagnostics uploads.</summary>
internal sealed class LoopbackServer : IDisposable
{
    private readonly HttpListener _listener = new();

    public LoopbackServer()
    {
        // Port 0 lets the system pick a free port; the probe is stopped so the HttpListener can
        // bind that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Url = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(Url);
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public string Url { get; }

    /// <summary>What the server answers a GET of each path with.</summary>
    public Dictionary<string, byte[]> Files { get; } = new();

    /// <summary>The uploads received: their headers and their body.</summary>
    public List<(NameValueCollection Headers, string Body)> Uploads { get; } = new();

    /// <summary>Serves the files and a manifest.json that lists them with their real hashes.</summary>
    public void Publish(params (string Path, string Content)[] files)
    {
        foreach (var (path, content) in files)
            Files[path] = Encoding.UTF8.GetBytes(content);
        // Hashes and sizes come from the stored bytes; only the files of this call are listed,
        // though earlier entries stay servable.
        var entries = files.Select(f => new
        {
            path = f.Path,
            sha256 = Convert.ToHexStringLower(SHA256.HashData(Files[f.Path])),
            size = Files[f.Path].LongLength,
        });
        // The version is fixed at "7" and base_url is the server's own URL, so downloads come back
        // here.
        Files["manifest.json"] = JsonSerializer.SerializeToUtf8Bytes(new { version = "7", base_url = Url, files = entries });
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                // Closing the listener makes this throw, which ends the loop.
                context = await _listener.GetContextAsync();
            }
            catch
            {
                return;
            }

            HttpListenerResponse response = context.Response;
            byte[]? body;
            if (context.Request.HttpMethod == "POST")
            {
                using var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);
                lock (Uploads)
                    Uploads.Add((context.Request.Headers, reader.ReadToEnd()));
                // A fixed reply that marks every upload as new.
                body = Encoding.UTF8.GetBytes("""{"duplicate":false,"report_id":1,"cluster_hash":"c1"}""");
            }
            else if (!Files.TryGetValue(context.Request.Url!.AbsolutePath.TrimStart('/'), out body))
            {
                // Unknown paths get a 404 with an empty body.
                response.StatusCode = 404;
            }

            // Write and close errors are ignored, so a client that drops its connection does not
            // end the loop.
            try
            {
                if (body != null)
                    await response.OutputStream.WriteAsync(body);
                response.Close();
            }
            catch
            {
            }
        }
    }

    public void Dispose() => _listener.Close();
}
