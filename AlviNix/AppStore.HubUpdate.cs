/*
 * Downloads, verifies and launches the setup for a newer Hub release. The two check methods pass
 * straight through to the catalog client. StageHubUpdateAsync first clears earlier GUID-named
 * folders under Updates, then places the setup in a fresh one and checks its size, SHA-256 digest
 * and x64 executable headers. It then adds an internet-origin marker to the file.
 * StartHubSetupAsync stages the setup, hashes the staged bytes again and starts the setup, with
 * handoff arguments only when CreateHubSetupStartInfo allows them. Any failure removes the staged
 * folder, while a folder left after a successful start is cleared by the next staging.
 */
using System.Diagnostics;

namespace AlviNix;

internal sealed partial class AppStore
{
    /// <summary>
    /// Releases at or above this version get the handoff arguments in CreateHubSetupStartInfo; for
    /// example 1.6.0 and 2.0.0 qualify, but 1.5.9 does not.
    /// </summary>
    private static readonly Version OneClickSetupVersion = new(1, 6, 0);

    internal Task<HubRelease?> CheckHubUpdateAsync(Version installed, CancellationToken cancellation)
        => catalog.FetchHubReleaseAsync(installed, cancellation);

    internal Task<HubRelease?> CheckHubUpdateStrictAsync(Version installed, CancellationToken cancellation)
        => catalog.FetchHubReleaseStrictAsync(installed, cancellation);

    internal async Task<string> StageHubUpdateAsync(HubRelease release, IProgress<TransferProgress> progress,
        CancellationToken cancellation)
    {
        if (!release.IsValid())
            throw new InvalidDataException("The Hub release manifest is invalid.");
        Paths.EnsureDirectory(vendorRoot);
        var root = Path.Combine(vendorRoot, "Updates");
        Paths.EnsureDirectory(root);
        // Only subfolders whose names parse as GUIDs are removed, so a setup kept after an earlier
        // successful start is cleared here while other entries under Updates stay.
        ClearPreviousHubUpdates(root);
        var directory = Path.Combine(root, Guid.NewGuid().ToString("N"));
        Paths.EnsureDirectory(directory);
        var executable = Path.Combine(directory, HubRelease.FileName);
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
            // The linked source cancels on the caller's token or after 15 minutes, whichever comes
            // first, and covers both the request and the body copy.
            timeout.CancelAfter(TimeSpan.FromMinutes(15));
            progress.Report(new("Connecting to Cylara"));
            using var response = await catalog.DownloadAsync(release.Url, timeout.Token);
            // A response without Content-Length skips this early check; the byte count and digest
            // are still enforced while writing.
            if (response.Content.Headers.ContentLength is { } length && length != release.Size)
                throw new InvalidDataException("The Hub setup size differs from the release manifest.");
            using var downloaded = await response.Content.ReadAsStreamAsync(timeout.Token);
            await WriteVerifiedAsync(downloaded, executable, new(release.Url, HubRelease.FileName,
                release.Sha256, release.Size), "Downloading Hub update", progress, timeout.Token);
            using (var checkedFile = File.OpenRead(executable))
                CheckExecutable(checkedFile, windowsX64: true);
            // This runs only after every check has passed, so a file that failed verification
            // never gets the marker and is deleted by the catch below.
            MarkInternetOrigin(executable, release.Url);
            return executable;
        }
        catch
        {
            Paths.DeleteOwnedDirectory(directory);
            throw;
        }
    }

    internal async Task StartHubSetupAsync(HubRelease release, IProgress<TransferProgress> progress,
        CancellationToken cancellation)
    {
        var executable = await StageHubUpdateAsync(release, progress, cancellation);
        var directory = Path.GetDirectoryName(executable)!;
        try
        {
            // The staged file is hashed again just before launch, so the bytes that Windows starts
            // match the manifest digest even if the folder changed after staging; the null
            // destination means the bytes are only hashed.
            Paths.CheckFile(executable);
            using var file = new FileStream(executable, FileMode.Open, FileAccess.Read, FileShare.Read,
                256 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous);
            progress.Report(new("Verifying Hub setup"));
            await CopyAndVerifyAsync(file, null, release.Size, release.Sha256, _ => { }, cancellation);
            // CheckExecutable seeks this handle itself, so no rewind is needed after hashing.
            CheckExecutable(file, windowsX64: true);
            cancellation.ThrowIfCancellationRequested();
            // Disposing the Process object only releases its handle; the setup keeps running, and
            // its folder is not deleted on success.
            using var process = Process.Start(CreateHubSetupStartInfo(
                release, executable, Environment.ProcessPath)) ??
                throw new InvalidOperationException("Windows could not start the Hub setup.");
        }
        catch
        {
            Paths.DeleteOwnedDirectory(directory);
            throw;
        }
    }

    internal ProcessStartInfo CreateHubSetupStartInfo(HubRelease release, string executable, string? runningHubPath)
    {
        var setup = new ProcessStartInfo { FileName = executable,
            WorkingDirectory = Path.GetDirectoryName(executable),
            UseShellExecute = true };
        // Example: for release 1.6.0 with runningHubPath equal to <vendorRoot>\Hub\AlviNix.exe in
        // any letter case, the setup gets --update-from-hub and this process's id. A Hub run from
        // any other path, or a null path, gets a plain launch.
        if (Version.Parse(release.Version) >= OneClickSetupVersion && string.Equals(runningHubPath,
            Path.Combine(vendorRoot, "Hub", "AlviNix.exe"), StringComparison.OrdinalIgnoreCase))
        {
            setup.ArgumentList.Add("--update-from-hub");
            // The invariant culture keeps the process id as plain digits whatever the user's
            // locale.
            setup.ArgumentList.Add(Environment.ProcessId.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
        return setup;
    }

    /// <summary>
    /// Writes a Zone.Identifier alternate data stream that puts the file in the Internet zone and
    /// records its source URL, so Windows treats the file as downloaded.
    /// </summary>
    private static void MarkInternetOrigin(string file, string url)
        => File.WriteAllText(file + ":Zone.Identifier", "[ZoneTransfer]\r\nZoneId=3\r\nHostUrl=" + url + "\r\n");

    private static void ClearPreviousHubUpdates(string directory)
    {
        foreach (var child in Directory.EnumerateDirectories(directory))
            if (Guid.TryParseExact(Path.GetFileName(child), "N", out _))
                Paths.DeleteOwnedDirectory(child);
    }
}
