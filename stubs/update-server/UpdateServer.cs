// Stand-in for the outside release server behind FGM_UPDATE_FEED: a small HTTP server on the
// loopback address that computes an update manifest from the installer files in a folder (the
// highest version found in a file name, its size and SHA-256, a download URL on itself, the text of
// notes.txt if present) and serves those files with their Content-Length.
// Run: dotnet run --project stubs/update-server -- <folder> [port]   (port 0 or none = any free port)
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace FrameGenManagerNext.Stubs;

public sealed partial class UpdateServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly string _folder;

    private UpdateServer(string folder, int port)
    {
        _folder = Path.GetFullPath(folder);
        if (port == 0)
        {
            // HttpListener cannot bind port 0 itself, so a free port is taken from the system first.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }

        BaseAddress = new Uri($"http://{IPAddress.Loopback}:{port}/");
        _listener.Prefixes.Add(BaseAddress.ToString());
        _listener.Start();
        _ = Task.Run(AcceptAsync);
    }

    public Uri BaseAddress { get; }

    /// <summary>The address to put in FGM_UPDATE_FEED.</summary>
    public Uri ManifestAddress => new(BaseAddress, "manifest.json");

    public static UpdateServer Start(string folder, int port = 0) => new(folder, port);

    public static int Main(string[] args)
    {
        if (args.Length is < 1 or > 2 || !Directory.Exists(args[0]))
        {
            Console.Error.WriteLine("usage: update-server <installer folder> [port]");
            return 2;
        }

        using var server = Start(args[0], args.Length > 1 ? int.Parse(args[1]) : 0);
        Console.WriteLine($"FGM_UPDATE_FEED={server.ManifestAddress}");
        Console.WriteLine("Press Enter to stop.");
        Console.ReadLine();
        return 0;
    }

    public void Dispose() => _listener.Close();

    private async Task AcceptAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception exception) when (exception is HttpListenerException or ObjectDisposedException)
            {
                return;
            }

            _ = Task.Run(() => ServeAsync(context));
        }
    }

    private async Task ServeAsync(HttpListenerContext context)
    {
        var response = context.Response;
        try
        {
            var path = context.Request.Url!.AbsolutePath;
            var file = path.StartsWith("/files/", StringComparison.Ordinal)
                ? Path.Combine(_folder, Path.GetFileName(Uri.UnescapeDataString(path[7..])))
                : null;
            if (path == "/manifest.json")
            {
                var body = JsonSerializer.SerializeToUtf8Bytes(BuildManifest(), new JsonSerializerOptions(JsonSerializerDefaults.Web));
                response.ContentType = "application/json";
                response.ContentLength64 = body.Length;
                await response.OutputStream.WriteAsync(body);
            }
            else if (file is not null && File.Exists(file))
            {
                await using var stream = File.OpenRead(file);
                response.ContentType = "application/octet-stream";
                response.ContentLength64 = stream.Length;
                await stream.CopyToAsync(response.OutputStream);
            }
            else
            {
                response.StatusCode = 404;
            }
        }
        catch (Exception exception) when (exception is IOException or HttpListenerException)
        {
            response.StatusCode = 500;
        }
        finally
        {
            response.Close();
        }
    }

    /// <summary>Computed on every request, so a file changed on disk is described as it now is.</summary>
    private object BuildManifest()
    {
        var newest = Directory.EnumerateFiles(_folder)
            .Select(file => (File: file, Match: VersionPattern().Match(Path.GetFileName(file))))
            .Where(candidate => candidate.Match.Success)
            .MaxBy(candidate => Version.Parse(candidate.Match.Value));
        if (newest.File is null)
        {
            return new { version = "", sources = Array.Empty<object>() };
        }

        var name = Path.GetFileName(newest.File);
        using var stream = File.OpenRead(newest.File);
        var notes = Path.Combine(_folder, "notes.txt");
        return new
        {
            version = newest.Match.Value,
            notes = File.Exists(notes) ? File.ReadAllText(notes) : null,
            sources = new[] { new { name = "update-server", url = new Uri(BaseAddress, "files/" + Uri.EscapeDataString(name)).ToString() } },
            sha256 = Convert.ToHexStringLower(SHA256.HashData(stream)),
            size = stream.Length,
        };
    }

    [GeneratedRegex(@"\d+\.\d+\.\d+(\.\d+)?")]
    private static partial Regex VersionPattern();
}
