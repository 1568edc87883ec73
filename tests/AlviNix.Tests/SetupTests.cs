/*
 * Each test gets a fresh install root under a new temporary folder, since xUnit makes a new
 * instance per test, and Dispose deletes it afterwards. Installs use the payload.zip embedded in
 * the setup assembly at the setup's own version, without the two boolean options and with no
 * progress callback.
 */
using System.IO.Compression;
using System.Text;
using Cylara.Setup;

namespace AlviNix.Tests;

public sealed class SetupTests : IDisposable
{
    private readonly InstallPaths paths = new(Path.Combine(Path.GetTempPath(), "setup-tests-" + Guid.NewGuid().ToString("N")));

    public void Dispose()
    {
        if (Directory.Exists(paths.Root)) Directory.Delete(paths.Root, true);
    }

    /// <summary>
    /// The null-forgiving operator assumes the setup assembly always embeds payload.zip.
    /// </summary>
    private static Stream Payload() => typeof(SetupOperations).Assembly.GetManifestResourceStream("payload.zip")!;

    private void Install() => SetupOperations.Install(paths, Payload(), SetupOperations.Version, false, false, null);

    [Fact]
    public void Install_leaves_the_payload_the_marker_and_the_version_stamp()
    {
        Install();
        // Names are sorted ordinally, so the dot-prefixed marker files come first, since '.' sorts
        // before letters.
        Assert.Equal([".cylara-hub", ".cylara-hub-version", "AlviNix-Uninstall.exe", "AlviNix.exe", "catalog.json"],
            Directory.EnumerateFiles(paths.Hub).Select(Path.GetFileName).OrderBy(name => name, StringComparer.Ordinal));
        Assert.Equal(SetupOperations.Version, File.ReadAllText(Path.Combine(paths.Hub, SetupOperations.VersionStamp)));
    }

    [Fact]
    public void Install_refuses_to_replace_a_newer_version()
    {
        Install();
        // Stamping 99.0.0 over the installed version makes the second Install meet a version above
        // SetupOperations.Version.
        File.WriteAllText(Path.Combine(paths.Hub, SetupOperations.VersionStamp), "99.0.0");
        Assert.Throws<InvalidOperationException>(Install);
    }

    [Theory]
    [InlineData("changed")]
    [InlineData("extra")]
    [InlineData("no manifest")]
    public void Extract_refuses_a_payload_that_does_not_match_its_manifest(string fault)
    {
        var files = new Dictionary<string, string> { ["AlviNix.exe"] = "hub", ["AlviNix-Uninstall.exe"] = "uninstall", ["catalog.json"] = "{}" };
        using var payload = new MemoryStream();
        // leaveOpen is true so that disposing the archive writes its directory but keeps the
        // stream readable.
        using (var zip = new ZipArchive(payload, ZipArchiveMode.Create, true))
        {
            void Add(string name, string text)
            {
                using var writer = new StreamWriter(zip.CreateEntry(name).Open());
                writer.Write(text);
            }
            if (fault != "no manifest")
                Add("payload-sha256.txt", string.Concat(files.Select(file => HubTests.Sha256(Encoding.UTF8.GetBytes(file.Value)) + "\t" + file.Key + "\n")));
            foreach (var file in files) Add(file.Key, fault == "changed" && file.Key == "catalog.json" ? "[]" : file.Value);
            if (fault == "extra") Add("extra.dll", "x");
        }
        payload.Position = 0;
        Directory.CreateDirectory(paths.Root);
        Assert.Throws<InvalidDataException>(() => SetupOperations.ExtractVerified(payload, paths.Root, null));
    }

    [Fact]
    public void Remove_leaves_no_Hub_folder()
    {
        Install();
        SetupOperations.Remove(paths, false, null);
        Assert.False(Directory.Exists(paths.Hub));
    }

    [Theory]
    [InlineData("2147483647", "AlviNixSetup.exe", true)]
    [InlineData("+2147483647", "AlviNixSetup.exe", false)]
    [InlineData("2147483647 ", "AlviNixSetup.exe", false)]
    [InlineData("2147483647", "Setup.exe", false)]
    public void Automatic_update_starts_only_from_the_staged_setup_with_a_numeric_pid(string pid, string file, bool accepted)
    {
        Install();
        // Staged setups sit in Root/Updates/<guid>/.
        var staged = Path.Combine(paths.Root, "Updates", Guid.NewGuid().ToString("N"), file);
        Directory.CreateDirectory(Path.GetDirectoryName(staged)!);
        File.WriteAllText(staged, "setup");
        Assert.Equal(accepted, SetupOperations.CanStartAutomaticUpdate(paths, staged, ["--update-from-hub", pid]));
    }
}
