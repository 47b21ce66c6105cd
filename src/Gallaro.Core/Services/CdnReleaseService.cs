using System.Net.Http.Json;
using System.Text.Json;
using Gallaro.Core.Models;

namespace Gallaro.Core.Services;

public class CdnReleaseService : IDisposable
{
    public const string DefaultBaseUrl = "https://cdn.releases-host.example/Releases/launcher";

    private readonly HttpClient _httpClient;
    private readonly bool _disposeClient;

    // Resolved once at construction (constructor argument -> built-in
    // default) and reused by GetLatestReleaseAsync().
    private readonly string _baseUrl;

    public CdnReleaseService(
        HttpClient? httpClient = null,
        string? baseUrl = null)
    {
        // Trailing slashes are trimmed so that appending "/manifest.json" or "/name" never yields
        // a double slash; a null, empty or whitespace URL falls back to DefaultBaseUrl.
        _baseUrl = string.IsNullOrWhiteSpace(baseUrl)
            ? DefaultBaseUrl
            : baseUrl.TrimEnd('/');

        // A caller-supplied client is used as it is, with no user agent or timeout applied, and is
        // never disposed by this service.
        if (httpClient != null)
        {
            _httpClient = httpClient;
            _disposeClient = false;
            return;
        }

        // Use HttpClient and set a user agent
        _httpClient = new HttpClient();
        _httpClient.DefaultRequestHeaders.UserAgent.Add(
            new System.Net.Http.Headers.ProductInfoHeaderValue("Gallaro-Bootstrapper", "1.0"));
        // The 20-second timeout covers each whole request made through this client, including
        // reading the manifest body.
        _httpClient.Timeout = TimeSpan.FromSeconds(20);
        _disposeClient = true;
    }

    public Task<ReleaseInfo?> GetLatestReleaseAsync(CancellationToken ct = default)
        => GetLatestReleaseAsync(_baseUrl, ct);

    /// <summary>
    /// Returns null on a non-success status, an empty or unreadable manifest, or any other failure;
    /// only the caller's cancellation is rethrown.
    /// </summary>
    public async Task<ReleaseInfo?> GetLatestReleaseAsync(string baseUrl, CancellationToken ct = default)
    {
        // The base URL is trimmed again here because callers such as the game update service pass
        // their own root, not the one resolved in the constructor.
        baseUrl = baseUrl.TrimEnd('/');
        try
        {
            string manifestUrl = baseUrl + "/manifest.json";
            
            // Evitar caches de CDN ou do navegador com parâmetro Unix timestamp
            manifestUrl += "?t=" + DateTimeOffset.UtcNow.ToUnixTimeSeconds();

            // The whole response is buffered before it is read as a stream, which fits a small
            // manifest.
            using var response = await _httpClient.GetAsync(manifestUrl, ct);
            if (!response.IsSuccessStatusCode)
                return null;

            await using var stream = await response.Content.ReadAsStreamAsync(ct);
            var manifest = await JsonSerializer.DeserializeAsync<CdnManifest>(stream,
                cancellationToken: ct);

            // A manifest that lists no files counts the same as a missing one, so callers never
            // receive a release without assets.
            if (manifest == null || manifest.Files.Count == 0)
                return null;

            var release = new ReleaseInfo
            {
                Version = BuildDisplayVersion(manifest),
                Name = "CDN Release",
                PublishedAt = manifest.Generated
            };

            // Populate assets
            foreach (var (name, info) in manifest.Files)
            {
                // Append content hash as cache-busting query string so that
                // the CDN (and any intermediate cache) serves the new object
                // immediately instead of waiting for the old one to expire.
                var downloadUrl = string.IsNullOrEmpty(info.Sha256)
                    ? baseUrl + "/" + Uri.EscapeDataString(name)
                    : $"{baseUrl}/{Uri.EscapeDataString(name)}?v={info.Sha256}";

                release.Assets.Add(new ReleaseAsset
                {
                    Name = name,
                    DownloadUrl = downloadUrl,
                    Size = info.Size,
                    Sha256 = info.Sha256
                });
            }

            return release;
        }
        catch (HttpRequestException)
        {
            return null;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Must stay ahead of the general catch below; otherwise a cancelled check would come
            // back as null, looking like "no release". A client timeout is no cancellation by the
            // caller and falls through to null.
            throw; // Propagate cancellation
        }
        catch (Exception)
        {
            return null;
        }
    }

    // Prefers the explicit app version from the manifest. Otherwise, a version
    // above 100 billion is treated as epoch milliseconds and shown as a short
    // UTC date/time; smaller values are shown as they are.
    private static string BuildDisplayVersion(CdnManifest manifest)
    {
        if (!string.IsNullOrWhiteSpace(manifest.AppVersion))
        {
            return manifest.AppVersion.Trim();
        }

        // The threshold keeps small counters as plain numbers; for example, 1700000000000 ms is in
        // November 2023 and displays as "2023.11.14.2213".
        if (manifest.Version > 100_000_000_000L)
        {
            var timestamp = DateTimeOffset.FromUnixTimeMilliseconds(manifest.Version).UtcDateTime;
            return $"{timestamp:yyyy.M.d.HHmm}";
        }

        return manifest.Version.ToString();
    }

    public void Dispose()
    {
        if (_disposeClient)
            _httpClient.Dispose();
    }
}
