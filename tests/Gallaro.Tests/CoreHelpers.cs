/*
 * Test doubles for the update code. Files keeps byte arrays in ByPath and builds CDN-style
 * manifests and zip or tar.gz packages. The in-memory handler and LoopbackServer both look bodies
 * up through Find, so each request sees the latest Publish or direct write. TempDir gives a test
 * its own scratch folder.
 */
using System.Formats.Tar;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Gallaro.Tests;

// Serves the files a test builds itself, by path, over an in-memory handler or a loopback HttpListener.
internal sealed class Files : HttpMessageHandler
{
    /// <summary>
    /// Keys are URL absolute paths such as /r/manifest.json; a missing key answers 404.
    /// </summary>
    public Dictionary<string, byte[]> ByPath { get; } = [];

    // How long each answer takes; Timeout.InfiniteTimeSpan stalls until the request is cancelled.
    public TimeSpan Delay { get; init; }

    public byte[]? Find(string path) => ByPath.GetValueOrDefault(path);

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        // The request's own token ends the delay, so Stalled fails through the HttpClient's 100 ms
        // timeout rather than hanging.
        await Task.Delay(Delay, ct);
        return Find(request.RequestUri!.AbsolutePath) is { } body
            ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(body) }
            : new HttpResponseMessage(HttpStatusCode.NotFound);
    }

    public static HttpClient Stalled() =>
        new(new Files { Delay = Timeout.InfiniteTimeSpan }) { Timeout = TimeSpan.FromMilliseconds(100) };

    /// <summary>
    /// Publishes the files and their manifest.json under the folder path, as the CDN does; served replaces the bytes
    /// of some files without changing the manifest.
    /// </summary>
    public void Publish(string folder, Dictionary<string, byte[]> files, string? appVersion = "1.0.0", bool withSha = true,
        Dictionary<string, byte[]>? served = null)
    {
        // Each listed file records its length and its lowercase hex SHA-256, or an empty hash when
        // withSha is false.
        var manifest = new
        {
            version = 1700000000000,
            appVersion,
            files = files.ToDictionary(f => f.Key, f => new { size = f.Value.Length, sha256 = withSha ? Sha(f.Value) : "", gz = false }),
        };
        ByPath[folder + "/manifest.json"] = JsonSerializer.SerializeToUtf8Bytes(manifest);
        // Because served entries are written after files, a same-named entry wins at that path;
        // tests use this to serve bytes whose hash no longer matches the manifest.
        foreach (var (name, bytes) in files.Concat(served ?? [])) ByPath[folder + "/" + name] = bytes;
    }

    public static string Sha(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

    public static byte[] Zip(string name, string text)
    {
        using var stream = new MemoryStream();
        // The archive is disposed before ToArray so that its central directory has been written.
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create))
        using (var entry = zip.CreateEntry(name).Open())
            entry.Write(Encoding.UTF8.GetBytes(text));
        return stream.ToArray();
    }

    public static byte[] TarGz(string name, string text)
    {
        using var stream = new MemoryStream();
        // Disposing the tar writer and the gzip stream before ToArray flushes their last blocks.
        using (var gzip = new GZipStream(stream, CompressionLevel.Fastest))
        using (var tar = new TarWriter(gzip))
            tar.WriteEntry(new PaxTarEntry(TarEntryType.RegularFile, name)
                { DataStream = new MemoryStream(Encoding.UTF8.GetBytes(text)) });
        return stream.ToArray();
    }
}

internal sealed class LoopbackServer : IDisposable
{
    private readonly HttpListener _listener = new();

    public LoopbackServer(Files files)
    {
        // Binding port 0 lets the system pick a free loopback port, which is then released for
        // HttpListener.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        BaseUrl = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}";
        probe.Stop();
        _listener.Prefixes.Add(BaseUrl + "/");
        _listener.Start();
        // Answers requests in the background while the listener is listening: 200 with the body
        // that Find returns, otherwise 404.
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                var context = await _listener.GetContextAsync();
                var body = files.Find(context.Request.Url!.AbsolutePath);
                context.Response.StatusCode = body is null ? 404 : 200;
                if (body is not null) await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
        });
    }

    public string BaseUrl { get; }

    public void Dispose() => _listener.Close();
}

// A folder beside the tests, on the volume of the staging folder (AppPaths), removed afterwards.
internal sealed class TempDir : IDisposable
{
    /// <summary>
    /// The GUID in the name keeps parallel tests from sharing a folder; deletion is recursive, so
    /// everything inside goes too.
    /// </summary>
    public string Path { get; } = Directory.CreateDirectory(
        System.IO.Path.Combine(AppContext.BaseDirectory, "tmp-" + Guid.NewGuid().ToString("N"))).FullName;

    public string this[string name] => System.IO.Path.Combine(Path, name);

    public void Dispose() => Directory.Delete(Path, recursive: true);
}
