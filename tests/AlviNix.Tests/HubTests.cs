/*
 * Tests the app store and the Hub update logic against an in-memory HTTP handler. Each test gets
 * its own temporary root holding a bundle folder and a local folder. Helpers publish a package and
 * its optional notices under versioned download URLs and return the matching catalog entry, so a
 * test can then tamper with either the entry or the served bytes. Results are checked through the
 * store's installed records and the files it leaves under the local folder.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;
using AlviNix;

namespace AlviNix.Tests;

/// <summary>Answers each request with the bytes stored under its URL, or 404; a stalled URL never answers.</summary>
internal sealed class TestServer : HttpMessageHandler
{
    internal const string Downloads = "https://cylara.example/downloads/";
    internal readonly Dictionary<string, byte[]> Files = new();
    internal readonly HashSet<string> Stalled = new();
    internal int Requests;

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellation)
    {
        // Counted atomically because requests may arrive on several threads; a test reads it to
        // prove nothing was fetched.
        Interlocked.Increment(ref Requests);
        var url = request.RequestUri!.AbsoluteUri;
        // A stalled URL waits until the caller's token is cancelled, which surfaces as a
        // cancellation exception, so only a caller with its own timeout gets past it.
        if (Stalled.Contains(url))
            await Task.Delay(Timeout.Infinite, cancellation);
        return Files.TryGetValue(url, out var body)
            ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(body) }
            : new HttpResponseMessage(HttpStatusCode.NotFound);
    }
}

public sealed class HubTests : IDisposable
{
    private static readonly byte[] HubExe = File.ReadAllBytes(typeof(AppStore).Assembly.Location);
    private static readonly byte[] Dll = File.ReadAllBytes(typeof(FactAttribute).Assembly.Location);
    private static readonly byte[] Notice = Encoding.UTF8.GetBytes("Third-party notices");
    private static readonly IProgress<TransferProgress> Quiet = new Progress<TransferProgress>();
    /// <summary>
    /// A fresh random folder per test instance keeps tests apart; Dispose deletes it recursively.
    /// </summary>
    private readonly string root = Path.Combine(Path.GetTempPath(), "hub-tests-" + Guid.NewGuid().ToString("N"));
    private readonly TestServer server = new();
    private readonly AppStore store;

    public HubTests()
    {
        Directory.CreateDirectory(Path.Combine(root, "bundle"));
        store = new AppStore(Path.Combine(root, "bundle"), Path.Combine(root, "local"), server);
    }

    public void Dispose()
    {
        store.Dispose();
        Directory.Delete(root, true);
    }

    /// <summary>
    /// Lowercase hex with no separators, always 64 characters, the form the catalog entries carry.
    /// </summary>
    internal static string Sha256(byte[] data) =>
        BitConverter.ToString(SHA256.Create().ComputeHash(data)).Replace("-", "").ToLowerInvariant();

    /// <summary>
    /// Digest and size come from the served bytes, so the entry verifies unless a test changes it
    /// afterwards. The notice file sits in the same version folder as the package.
    /// </summary>
    private CatalogApp Serve(string id, string version, byte[] package, bool notice = false)
    {
        var url = TestServer.Downloads + id + "/" + version + "/" + id + ".exe";
        server.Files[url] = package;
        var noticeUrl = TestServer.Downloads + id + "/" + version + "/notices.txt";
        if (notice) server.Files[noticeUrl] = Notice;
        return new CatalogApp(id, "App " + id, "A test app.", version, notice
            ? new CatalogPackage(url, id + ".exe", Sha256(package), package.Length,
                "notices.txt", Sha256(Notice), Notice.Length, noticeUrl)
            : new CatalogPackage(url, id + ".exe", Sha256(package), package.Length));
    }

    /// <summary>
    /// Serialized with the client's own JSON options, so the body has the shape the client reads.
    /// </summary>
    private void ServeCatalog(params CatalogApp[] apps) => server.Files[TestServer.Downloads + "catalog.json"] =
        JsonSerializer.SerializeToUtf8Bytes(new ReleaseCatalog([.. apps]), CatalogClient.Json);

    private string AppFolder(string id) => Path.Combine(root, "local", "Cylara", "Apps", id);

    [Fact]
    public async Task Browse_returns_the_served_apps_and_their_source()
    {
        ServeCatalog(Serve("volt", "1.0", HubExe), Serve("cylara-files", "2.1", HubExe));
        var library = await store.ReadCatalogAsync(default);
        Assert.Equal(["volt", "cylara-files"], library.Apps.Select(app => app.Id));
        Assert.Equal("cylara.example", library.Source);
    }

    [Theory]
    [InlineData("duplicate")]
    [InlineData("invalid")]
    [InlineData("empty")]
    [InlineData("oversized")]
    public async Task Browse_refuses_a_bad_catalog(string fault)
    {
        var app = Serve("volt", "1.0", HubExe);
        ServeCatalog(fault switch
        {
            "duplicate" => [app, app],
            "invalid" => [app with { Id = "-volt" }],
            "empty" => [],
            _ => [app],
        });
        if (fault == "oversized")
            server.Files[TestServer.Downloads + "catalog.json"] = Encoding.UTF8.GetBytes(
                "{\"apps\":[]}" + new string(' ', 512 * 1024));
        await Assert.ThrowsAsync<InvalidDataException>(() => store.ReadCatalogAsync(default));
    }

    [Fact]
    public void Browse_shows_a_card_for_each_app_and_search_narrows_them()
    {
        ServeCatalog(Serve("volt", "1.0", HubExe), Serve("afterburn", "1.0", HubExe), Serve("foundery", "1.0", HubExe));
        using var form = new HubForm(store);
        form.Show();
        var grid = form.Controls.Find("AppGrid", true).Single();
        int Cards() => grid.Controls.OfType<TableLayoutPanel>().Count();
        // Cards appear only after the catalog loads asynchronously. The loop therefore pumps
        // messages for up to about five seconds, 500 waits of 10 ms.
        for (var wait = 0; wait < 500 && Cards() < 3; wait++)
        {
            Application.DoEvents();
            Thread.Sleep(10);
        }
        Assert.Equal(3, Cards());
        // Walks every descendant, each child before its own children, because the search box is
        // nested inside other controls.
        static IEnumerable<Control> All(Control parent) => parent.Controls.Cast<Control>().SelectMany(child => All(child).Prepend(child));
        All(form).OfType<TextBox>().Single(box => box.AccessibleName == "Search apps").Text = "after";
        // Checked right after setting Text with no message pumping, so filtering must happen
        // synchronously on the text change.
        Assert.Equal(["App afterburn"], grid.Controls.OfType<TableLayoutPanel>().Select(card => card.AccessibleName));
        form.Close();
    }

    [Fact]
    public async Task Install_fetches_verifies_and_activates_the_package_and_its_notices()
    {
        var app = Serve("volt", "1.0", HubExe, notice: true);
        await store.InstallAsync(app, Quiet, default);
        var installed = store.ReadInstalled()["volt"];
        Assert.Equal(app, installed.App);
        // The active generation is a folder name recorded with the install. The package and its
        // notices both land inside it under their catalog file names.
        var generation = Path.Combine(AppFolder("volt"), installed.Generation);
        Assert.Equal(HubExe, File.ReadAllBytes(Path.Combine(generation, "volt.exe")));
        Assert.Equal(Notice, File.ReadAllBytes(Path.Combine(generation, "notices.txt")));
    }

    [Theory]
    [InlineData("digest")]
    [InlineData("size")]
    [InlineData("dll")]
    public async Task Install_refuses_a_package_that_fails_verification(string fault)
    {
        // The dll case serves real bytes with a matching digest and size. Refusal must therefore
        // come from inspecting the file itself, not from the catalog numbers.
        var app = Serve("volt", "1.0", fault == "dll" ? Dll : HubExe);
        app = fault switch
        {
            "digest" => app with { Package = app.Package with { Sha256 = Sha256(Dll) } },
            "size" => app with { Package = app.Package with { Size = app.Package.Size + 1 } },
            _ => app,
        };
        await Assert.ThrowsAsync<InvalidDataException>(() => store.InstallAsync(app, Quiet, default));
        Assert.Empty(store.ReadInstalled());
        // EnumerateFileSystemEntries throws on a missing folder, so the app folder must still
        // exist but be empty after the failed install.
        Assert.Empty(Directory.EnumerateFileSystemEntries(AppFolder("volt")));
    }

    [Fact]
    public async Task Install_refuses_the_installed_version_again()
    {
        var app = Serve("volt", "1.0", HubExe);
        await store.InstallAsync(app, Quiet, default);
        await Assert.ThrowsAsync<InvalidOperationException>(() => store.InstallAsync(app, Quiet, default));
    }

    [Fact]
    public async Task Install_takes_a_bundled_package_without_a_request()
    {
        var app = Serve("volt", "1.0", HubExe);
        Directory.CreateDirectory(Path.Combine(root, "bundle", "packages"));
        File.WriteAllBytes(Path.Combine(root, "bundle", "packages", "volt.exe"), HubExe);
        await store.InstallAsync(app, Quiet, default);
        // Zero requests means neither the catalog nor the package was fetched. The copy under
        // bundle/packages, named like the package file, was used instead.
        Assert.Equal(0, server.Requests);
        Assert.True(store.ReadInstalled().ContainsKey("volt"));
    }

    [Fact]
    public async Task Update_replaces_the_active_generation_and_removes_the_old_one()
    {
        await store.InstallAsync(Serve("volt", "1.0", HubExe), Quiet, default);
        var old = store.ReadInstalled()["volt"].Generation;
        await store.InstallAsync(Serve("volt", "1.1", HubExe), Quiet, default);
        var current = store.ReadInstalled()["volt"];
        Assert.Equal("1.1", current.App.Version);
        // Exactly one directory remains, and it is the new generation. The update therefore both
        // switches the record and deletes the previous folder.
        Assert.Equal([current.Generation], Directory.EnumerateDirectories(AppFolder("volt")).Select(Path.GetFileName));
        Assert.NotEqual(old, current.Generation);
    }

    [Fact]
    public async Task Open_refuses_an_installed_file_that_changed()
    {
        await store.InstallAsync(Serve("volt", "1.0", HubExe), Quiet, default);
        var generation = store.ReadInstalled()["volt"].Generation;
        var executable = Path.Combine(AppFolder("volt"), generation, "volt.exe");
        var changed = File.ReadAllBytes(executable);
        // Flipping the low bit of the last byte keeps the size unchanged, so only a content check
        // can catch it.
        changed[^1] ^= 1;
        File.WriteAllBytes(executable, changed);
        await Assert.ThrowsAsync<InvalidDataException>(() => store.OpenAsync("volt", Quiet, default));
    }

    [Fact]
    public async Task Uninstall_removes_the_app_once()
    {
        await store.InstallAsync(Serve("volt", "1.0", HubExe), Quiet, default);
        store.Uninstall("volt");
        Assert.Empty(store.ReadInstalled());
        Assert.Throws<InvalidOperationException>(() => store.Uninstall("volt"));
    }

    /// <summary>
    /// Without a url argument, the manifest points at the versioned setup path that the update
    /// tests serve.
    /// </summary>
    internal static byte[] ReleaseJson(string version, long size, string sha256, string? url = null) =>
        Encoding.UTF8.GetBytes($"{{\"version\":\"{version}\",\"url\":\"{url ?? TestServer.Downloads + "hub/" + version + "/AlviNixSetup.exe"}\",\"size\":{size},\"sha256\":\"{sha256}\"}}");

    [Fact]
    public async Task Hub_update_check_returns_only_a_newer_release()
    {
        // The size and digest match no served file, yet the check succeeds, so it reads only the
        // manifest. An equal version gives null, so only a strictly newer release counts.
        server.Files[TestServer.Downloads + "hub-release.json"] = ReleaseJson("1.6.0", 10, Sha256(Notice));
        Assert.Equal("1.6.0", (await store.CheckHubUpdateStrictAsync(new Version(1, 5, 0), default))!.Version);
        Assert.Null(await store.CheckHubUpdateStrictAsync(new Version(1, 6, 0), default));
    }

    [Fact]
    public async Task Hub_update_check_that_times_out_reports_no_update()
    {
        // The handler never answers and the token passed is default. The test finishes only if the
        // non-strict check applies its own timeout and turns it into null.
        server.Stalled.Add(TestServer.Downloads + "hub-release.json");
        Assert.Null(await store.CheckHubUpdateAsync(new Version(1, 5, 0), default));
    }

    [Fact]
    public async Task Hub_update_stages_the_x64_setup_and_refuses_an_AnyCPU_exe()
    {
        var setup = File.ReadAllBytes(typeof(Cylara.Setup.SetupOperations).Assembly.Location);
        server.Files[TestServer.Downloads + "hub/1.6.0/AlviNixSetup.exe"] = setup;
        server.Files[TestServer.Downloads + "hub/1.5.0/AlviNixSetup.exe"] = HubExe;
        // Both releases have correct sizes and digests, so the refusal of the 1.5.0 file must rest
        // on the file's own content.
        var staged = await store.StageHubUpdateAsync(new HubRelease("1.6.0", TestServer.Downloads + "hub/1.6.0/AlviNixSetup.exe", setup.Length, Sha256(setup)), Quiet, default);
        Assert.Equal(setup, File.ReadAllBytes(staged));
        // The staged file carries a Zone.Identifier alternate stream with ZoneId=3, the Internet
        // zone, so Windows treats it as downloaded.
        Assert.Contains("ZoneId=3", File.ReadAllText(staged + ":Zone.Identifier"));
        await Assert.ThrowsAsync<InvalidDataException>(() => store.StageHubUpdateAsync(new HubRelease("1.5.0", TestServer.Downloads + "hub/1.5.0/AlviNixSetup.exe", HubExe.Length, Sha256(HubExe)), Quiet, default));
        // No folder remains under Updates after both calls, so a refused stage cleans up after
        // itself.
        Assert.Empty(Directory.EnumerateDirectories(Path.Combine(root, "local", "Cylara", "Updates")));
    }

    [Theory]
    [InlineData("1.6.0", true, true)]
    [InlineData("1.5.9", true, false)]
    [InlineData("1.6.0", false, false)]
    public void Hub_setup_gets_the_one_click_flags_only_from_the_installed_Hub(string version, bool installedHub, bool flags)
    {
        var hub = Path.Combine(root, "local", "Cylara", "Hub", "AlviNix.exe");
        var start = store.CreateHubSetupStartInfo(new HubRelease(version, "", 1, ""), "AlviNixSetup.exe", installedHub ? hub : "AlviNix.exe");
        // Only 1.6.0 started from the installed Hub path gets the flag with this process id. 1.5.9
        // from the same path gets none, so the release version also decides.
        Assert.Equal(flags ? "--update-from-hub " + System.Diagnostics.Process.GetCurrentProcess().Id : "", start.Arguments);
    }

    /// <summary>
    /// Cases in order are a duplicated version key, an unknown notes property, a size given as a
    /// string, and a url whose version folder disagrees with the version. The % is replaced by a
    /// valid digest so that only the listed fault remains.
    /// </summary>
    [Theory]
    [InlineData("{\"version\":\"1.6.0\",\"version\":\"1.6.0\",\"url\":\"https://cylara.example/downloads/hub/1.6.0/AlviNixSetup.exe\",\"size\":1,\"sha256\":\"%\"}")]
    [InlineData("{\"version\":\"1.6.0\",\"url\":\"https://cylara.example/downloads/hub/1.6.0/AlviNixSetup.exe\",\"size\":1,\"sha256\":\"%\",\"notes\":\"\"}")]
    [InlineData("{\"version\":\"1.6.0\",\"url\":\"https://cylara.example/downloads/hub/1.6.0/AlviNixSetup.exe\",\"size\":\"1\",\"sha256\":\"%\"}")]
    [InlineData("{\"version\":\"1.6.0\",\"url\":\"https://cylara.example/downloads/hub/1.5.0/AlviNixSetup.exe\",\"size\":1,\"sha256\":\"%\"}")]
    public async Task Hub_release_manifest_is_refused(string json)
    {
        using var stream = new MemoryStream(Encoding.UTF8.GetBytes(json.Replace("%", Sha256(Notice))));
        await Assert.ThrowsAsync<InvalidDataException>(() => HubRelease.ReadAsync(stream, default));
    }

    [Theory]
    [InlineData("http://cylara.example/downloads/a.exe")]
    [InlineData("https://other.example/downloads/a.exe")]
    [InlineData("https://cylara.example:8443/downloads/a.exe")]
    [InlineData("https://cylara.example/downloads/a.exe?x=1")]
    [InlineData("https://cylara.example/downloads/../a.exe")]
    public void Policy_refuses_a_url_outside_the_catalog(string url)
    {
        // The baseline must pass first, so each refusal below rests on its one change: plain http,
        // another host, an explicit port, a query string, or a dot segment.
        Assert.True(CatalogPolicy.ValidUrl("https://cylara.example/downloads/a.exe"));
        Assert.False(CatalogPolicy.ValidUrl(url));
    }

    /// <summary>
    /// Rejects a reserved Windows device name and an id that starts with a hyphen.
    /// </summary>
    [Theory]
    [InlineData("com1")]
    [InlineData("-volt")]
    public void Policy_refuses_a_device_name_or_leading_hyphen_as_id(string id) => Assert.False(CatalogPolicy.ValidId(id));
}
