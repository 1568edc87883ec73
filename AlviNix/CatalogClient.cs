using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;

namespace AlviNix;

// The only component that may fetch anything over the network. Every request is TLS-validated
// (the default handler never overrides certificate validation), targets our own HTTPS origin,
// and must pass the strict allowlist policy before any object is trusted.
internal sealed class CatalogClient : IDisposable
{
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private static readonly Uri CatalogUrl = new("https://cylara.example/downloads/catalog.json");
    private static readonly Uri HubReleaseUrl = new("https://cylara.example/downloads/hub-release.json");

    private readonly HttpClient http;
    private readonly string directory;

    internal CatalogClient(string directory, HttpMessageHandler? transport = null)
    {
        this.directory = Path.GetFullPath(directory);
        // The supplied transport is only a control-plane substitute for tests. Production always
        // uses a TLS handler with the same safe redirect and decompression policy.
        http = new HttpClient(transport ?? new HttpClientHandler
        {
            AllowAutoRedirect = false,
            AutomaticDecompression = DecompressionMethods.None,
            UseCookies = false
        })
        // Downloads are bounded in size and rate, never by elapsed time: a timeout would abort
        // one legitimately slow transfer and leave a truncated file behind.
        { Timeout = Timeout.InfiniteTimeSpan };

        var version = typeof(CatalogClient).Assembly.GetName().Version;

        // ToString(2) sends only major.minor, for example "AlviNix/3.1".
        http.DefaultRequestHeaders.UserAgent.ParseAdd($"AlviNix/{version!.ToString(2)}");
    }

    [System.Diagnostics.CodeAnalysis.SuppressMessage("Reliability", "CA2016:Forward the 'CancellationToken' parameter to methods",
        Justification = "the explicit two-argument base overload times the request out only when the caller did not already cancel")]
    internal async Task<HubRelease?> FetchHubReleaseAsync(Version installed, CancellationToken cancellation)
    {
        try
        {
            // The outer eight-second wait backs up the inner six-second token; a timeout or any
            // other failure becomes "no update", while caller cancellation still propagates.
            return await FetchHubReleaseStrictAsync(installed, cancellation).WaitAsync(TimeSpan.FromSeconds(8), cancellation);
        }
        catch (Exception exception) when (exception is not OperationCanceledException ||
            !cancellation.IsCancellationRequested)
        {
            return null;
        }
    }

    internal async Task<HubRelease?> FetchHubReleaseStrictAsync(Version installed, CancellationToken cancellation)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        // Linked so that either the caller or the six-second limit cancels the request, headers
        // and body reading alike.
        timeout.CancelAfter(TimeSpan.FromSeconds(6));

        using var request = new HttpRequestMessage(HttpMethod.Get, HubReleaseUrl);
        // No-cache asks intermediaries for a fresh copy so a stale notice cannot hide a newer
        // release.
        request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
        response.EnsureSuccessStatusCode();
        using var stream = await response.Content.ReadAsStreamAsync(timeout.Token);
        var release = await HubRelease.ReadAsync(stream, timeout.Token);
        timeout.Token.ThrowIfCancellationRequested();
        // Only a strictly newer version is returned; an equal or older release yields null.
        return Version.Parse(release.Version) > installed ? release : null;
    }

    // The catalog of Cylara software. Malformed data is an exception, never a grid of junk.
    internal async Task<Library> FetchLibraryAsync(CancellationToken cancellation)
    {
        using var response = await http.GetAsync(CatalogUrl, HttpCompletionOption.ResponseHeadersRead,
            cancellation);
        response.EnsureSuccessStatusCode();
        using var stream = await response.Content.ReadAsStreamAsync(cancellation);
        var apps = await ReadCatalogAsync(stream, cancellation);
        return new Library(apps, CatalogUrl.Host);
    }

    internal async Task<HttpResponseMessage> DownloadAsync(string url, CancellationToken cancellation)
    {
        // The address is checked before any request is sent, so a rejected URL never reaches the
        // network.
        if (!CatalogPolicy.ValidUrl(url))
        {
            throw new InvalidDataException("This download address is outside the Cylara catalog.");
        }
        var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellation);
        // On success the caller owns the response and must dispose it; on a failure status it is
        // disposed here before rethrowing.
        try
        {
            response.EnsureSuccessStatusCode();
            return response;
        }
        catch
        {
            response.Dispose();
            throw;
        }
    }

    // Local delivery for before the server holds the object, looked up only in packages/.
    internal string? FindBundledFile(string file)
    {
        var packages = Path.Combine(directory, "packages");
        if (!Directory.Exists(packages))
        {
            return null;
        }
        // The directory is checked before any file inside it is probed.
        Paths.CheckDirectory(packages);
        var candidate = Path.Combine(packages, file);
        if (!File.Exists(candidate))
        {
            return null;
        }
        // Existence alone is not enough; the file itself must also pass its check before its path
        // is returned.
        Paths.CheckFile(candidate);
        return candidate;
    }

    private static async Task<List<CatalogApp>> ReadCatalogAsync(Stream source,
        CancellationToken cancellation)
    {
        // The body is buffered in memory with a 512 KiB cap checked before each write, so an
        // oversized response fails without growing past the limit.
        const int Maximum = 512 * 1024;
        using var body = new MemoryStream();
        var block = new byte[16 * 1024];
        int count;
        while ((count = await source.ReadAsync(block, cancellation)) > 0)
        {
            if (body.Length + count > Maximum)
            {
                throw new InvalidDataException("The catalog exceeds its size limit.");
            }
            body.Write(block, 0, count);
        }
        body.Position = 0;
        var catalog = await JsonSerializer.DeserializeAsync<ReleaseCatalog>(body, Json, cancellation);
        // A missing list, an empty list or more than 100 apps are all rejected as malformed.
        if (catalog?.Apps is null || catalog.Apps.Count is 0 or > 100)
        {
            throw new InvalidDataException("The catalog has no valid app list.");
        }
        // Ids compare ordinally, so ids differing only in case would count as distinct, though the
        // id pattern allows only lowercase.
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var app in catalog.Apps)
        {
            if (!CatalogPolicy.ValidApp(app) || !ids.Add(app.Id))
            {
                throw new InvalidDataException("The catalog has an invalid or duplicate app.");
            }
        }
        return catalog.Apps;
    }

    public void Dispose()
    {
        http.Dispose();
    }
}
