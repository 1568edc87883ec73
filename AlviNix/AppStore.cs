/*
 * Manages a per-user library of apps under LocalAppData\Cylara\Apps, with one folder per app id.
 * Each app folder holds GUID-named generation folders and an installed.json record that names the
 * live one. Install, open and uninstall pass bytes through CopyAndVerifyAsync, which enforces the
 * catalog size and SHA-256 digest, and through CheckExecutable, which inspects the PE headers.
 * Installs and uninstalls hold an exclusive lock file, stage their work in new folders and switch
 * state with a single file or directory move. Paths rejects any directory or file that is a
 * reparse point, and cleanup is best effort, with leftovers swept up by later operations.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;

namespace AlviNix;

/// <summary>
/// These helpers treat any reparse point as invalid, so library paths never resolve through links.
/// </summary>
internal static class Paths
{
    internal static void CheckDirectory(string path)
    {
        // GetAttributes throws if the path is missing, so callers that allow absence test Exists
        // first.
        var attributes = File.GetAttributes(path);
        if ((attributes & FileAttributes.Directory) == 0 || (attributes & FileAttributes.ReparsePoint) != 0)
            throw new IOException("An application folder is not a regular directory.");
    }

    internal static void EnsureDirectory(string path)
    {
        if (!Directory.Exists(path))
            Directory.CreateDirectory(path);
        CheckDirectory(path);
    }

    internal static void CheckFile(string path)
    {
        if ((File.GetAttributes(path) & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0)
            throw new IOException("An application file must be a regular file.");
    }

    /// <summary>
    /// Deletes depth first without following links: reparse entries are skipped rather than
    /// traversed. If one remains, the final non-recursive Directory.Delete fails, and that error,
    /// like any IO or access error here, is swallowed and the folder stays.
    /// </summary>
    internal static void DeleteOwnedDirectory(string path)
    {
        try
        {
            CheckDirectory(path);
            foreach (var entry in Directory.EnumerateFileSystemEntries(path))
            {
                var attributes = File.GetAttributes(entry);
                if ((attributes & FileAttributes.ReparsePoint) != 0)
                    continue;
                if ((attributes & FileAttributes.Directory) != 0)
                    DeleteOwnedDirectory(entry);
                else
                    File.Delete(entry);
            }

            Directory.Delete(path, false);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }
}

internal sealed partial class AppStore : IDisposable
{
    /// <summary>
    /// Per-app record naming the live generation; ReadCurrent ignores it when it is larger than 32
    /// KiB.
    /// </summary>
    private const string CurrentFile = "installed.json";
    private readonly string vendorRoot;
    private readonly string appsRoot;
    private readonly CatalogClient catalog;

    internal AppStore(string bundleRoot, string localAppData,
        HttpMessageHandler? transport = null)
    {
        // GetFullPath makes the root absolute, like Environment.ProcessPath, which
        // CreateHubSetupStartInfo compares against a path built from it.
        vendorRoot = Path.Combine(Path.GetFullPath(localAppData),
            "Cylara");
        appsRoot = Path.Combine(vendorRoot, "Apps");
        catalog = new CatalogClient(bundleRoot, transport);
    }

    internal Task<Library> ReadCatalogAsync(CancellationToken cancellation)
        => catalog.FetchLibraryAsync(cancellation);

    /// <summary>
    /// Folders whose names fail the id rule are skipped, and an app whose record fails
    /// ReadCurrent's checks is left out rather than reported, so a damaged app simply appears
    /// uninstalled.
    /// </summary>
    internal Dictionary<string, InstalledApp> ReadInstalled()
    {
        var installed = new Dictionary<string, InstalledApp>(StringComparer.Ordinal);
        if (!Directory.Exists(appsRoot))
            return installed;

        Paths.CheckDirectory(vendorRoot);
        Paths.CheckDirectory(appsRoot);
        foreach (var directory in Directory.EnumerateDirectories(appsRoot))
        {
            var id = Path.GetFileName(directory);
            if (!CatalogPolicy.ValidId(id))
                continue;
            var current = ReadCurrent(id);
            if (current is not null)
                installed[id] = current;
        }

        return installed;
    }

    internal async Task InstallAsync(CatalogApp app, IProgress<TransferProgress> progress,
        CancellationToken cancellation)
    {
        if (!CatalogPolicy.ValidApp(app))
            throw new InvalidDataException("The app entry is not valid.");

        // The lock is held until the method returns, including during the awaited downloads, so a
        // concurrent install or uninstall fails to open the lock file instead of interleaving with
        // this one.
        using var operationLock = LockLibrary();
        var directory = AppDirectory(app.Id);
        Paths.EnsureDirectory(directory);
        var current = ReadCurrent(app.Id);
        // An equal or lower catalog version is refused: with 2.1 installed, catalog version 2.1
        // throws while 2.2 proceeds.
        if (current is not null && Version.Parse(current.App.Version) >= Version.Parse(app.Version))
            throw new InvalidOperationException("This version or a newer version is already installed.");

        // Each attempt gets a fresh generation folder and a matching marker name, so a failed
        // attempt never touches the live generation.
        var generation = Guid.NewGuid().ToString("N");
        var staging = Path.Combine(directory, generation);
        var marker = Path.Combine(directory, ".install-" + generation);
        Paths.EnsureDirectory(staging);
        var activated = false;
        try
        {
            var package = new Artifact(app.Package.Url, app.Package.File,
                app.Package.Sha256, app.Package.Size);
            var executable = Path.Combine(staging, package.File);
            await FetchVerifiedAsync(package, executable, app.Name, progress, cancellation);
            using (var executableFile = File.OpenRead(executable))
                CheckExecutable(executableFile);
            // The notice fields are read only when NoticeFile is set.
            if (app.Package.NoticeFile is { } noticeFile)
                await FetchVerifiedAsync(new(app.Package.NoticeUrl!, noticeFile,
                    app.Package.NoticeSha256!, app.Package.NoticeSize!.Value),
                    Path.Combine(staging, noticeFile), "license notices", progress, cancellation);

            progress.Report(new("Activating " + app.Name, 100));
            // CreateNew fails if the marker already exists; WriteThrough plus the flush put the
            // record on disk before it becomes installed.json.
            using (var record = new FileStream(marker, FileMode.CreateNew, FileAccess.Write,
                FileShare.None, 4096, FileOptions.WriteThrough | FileOptions.Asynchronous))
            {
                await JsonSerializer.SerializeAsync(record, new InstalledApp(generation, app),
                    CatalogClient.Json, cancellation);
                await record.FlushAsync(cancellation);
            }

            cancellation.ThrowIfCancellationRequested();
            var currentFile = Path.Combine(directory, CurrentFile);
            if (File.Exists(currentFile))
                Paths.CheckFile(currentFile);
            // This move is the activation step. Readers see either the previous record or the new
            // one, and the new record already points at the fully verified staging folder.
            File.Move(marker, currentFile, overwrite: true);
            // From here on the staging folder is live, so the finally block must keep it.
            activated = true;

            try
            {
                // Every other GUID-named folder is a stale generation, including leftovers from
                // failed attempts.
                foreach (var oldGeneration in Directory.EnumerateDirectories(directory))
                {
                    var name = Path.GetFileName(oldGeneration);
                    if (name != generation && Guid.TryParseExact(name, "N", out _))
                        Paths.DeleteOwnedDirectory(oldGeneration);
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // An old generation is not referenced by installed.json; retry during the next install or uninstall.
            }

            SweepRemoved();
        }
        finally
        {
            // After a successful move the marker no longer exists and this does nothing; otherwise
            // it removes the partial record.
            TryDeleteFile(marker);
            if (!activated)
                Paths.DeleteOwnedDirectory(staging);
        }
    }

    internal async Task OpenAsync(string id, IProgress<TransferProgress> progress,
        CancellationToken cancellation)
    {
        // The executable is hashed against the recorded size and digest on every open, so a file
        // changed since install is refused before it starts.
        var current = ReadCurrent(id) ?? throw new InvalidOperationException("This app is no longer installed.");
        var directory = Path.Combine(AppDirectory(id), current.Generation);
        var executable = Path.Combine(directory, current.App.Package.File);
        Paths.CheckFile(executable);
        using var file = new FileStream(executable, FileMode.Open, FileAccess.Read, FileShare.Read,
            256 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous);
        progress.Report(new("Verifying " + current.App.Name));
        await CopyAndVerifyAsync(file, null, current.App.Package.Size, current.App.Package.Sha256,
            _ => { }, cancellation);
        CheckExecutable(file);
        cancellation.ThrowIfCancellationRequested();
        // With UseShellExecute false the file is started directly as a process, with its
        // generation folder as the working directory.
        using var process = Process.Start(new ProcessStartInfo
        {
            FileName = executable,
            WorkingDirectory = directory,
            UseShellExecute = false
        }) ?? throw new InvalidOperationException("Windows could not open this app.");
    }

    /// <summary>
    /// Renaming to a .removed- name first makes the app disappear from ReadCurrent in one step.
    /// Anything the delete leaves behind is retried by SweepRemoved now and on later installs and
    /// uninstalls.
    /// </summary>
    internal void Uninstall(string id)
    {
        using var operationLock = LockLibrary();
        if (ReadCurrent(id) is null)
            throw new InvalidOperationException("This app is already uninstalled.");
        var directory = AppDirectory(id);
        var removal = Path.Combine(appsRoot, ".removed-" + Guid.NewGuid().ToString("N"));
        Directory.Move(directory, removal);
        Paths.DeleteOwnedDirectory(removal);
        SweepRemoved();
    }

    private string AppDirectory(string id)
    {
        if (!CatalogPolicy.ValidId(id))
            throw new InvalidDataException("The app ID is not valid.");
        return Path.Combine(appsRoot, id);
    }

    /// <summary>
    /// Returns null instead of throwing when the record is missing, over 32 KiB, unparseable or
    /// inconsistent, or when its generation folder or executable is missing or a link. An invalid
    /// id also yields null, because the InvalidDataException from AppDirectory is caught here.
    /// </summary>
    private InstalledApp? ReadCurrent(string id)
    {
        try
        {
            if (!Directory.Exists(appsRoot))
                return null;
            Paths.CheckDirectory(vendorRoot);
            Paths.CheckDirectory(appsRoot);
            var directory = AppDirectory(id);
            if (!Directory.Exists(directory))
                return null;
            Paths.CheckDirectory(directory);
            var file = Path.Combine(directory, CurrentFile);
            if (!File.Exists(file))
                return null;
            Paths.CheckFile(file);
            if (new FileInfo(file).Length > 32 * 1024)
                return null;
            using var stream = File.OpenRead(file);
            var current = JsonSerializer.Deserialize<InstalledApp>(stream, CatalogClient.Json);
            // The record's id must equal its folder name, so a record copied into another app's
            // folder is not accepted.
            if (current is null || !Guid.TryParseExact(current.Generation, "N", out _) ||
                !CatalogPolicy.ValidApp(current.App) || current.App.Id != id)
                return null;
            var generationDirectory = Path.Combine(directory, current.Generation);
            Paths.CheckDirectory(generationDirectory);
            Paths.CheckFile(Path.Combine(generationDirectory, current.App.Package.File));
            return current;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or JsonException or InvalidDataException)
        {
            return null;
        }
    }

    /// <summary>
    /// FileShare.None makes the handle exclusive: a second opener gets an IOException until the
    /// returned stream is disposed. The lock file itself is never deleted.
    /// </summary>
    private FileStream LockLibrary()
    {
        Paths.EnsureDirectory(vendorRoot);
        Paths.EnsureDirectory(appsRoot);
        var path = Path.Combine(appsRoot, ".library.lock");
        if (File.Exists(path))
            Paths.CheckFile(path);
        return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
    }

    /// <summary>
    /// A bundled copy with the same file name is preferred. If it fails with one of the listed
    /// exceptions, the download overwrites the partial destination; when there is no URL, that
    /// bundled failure becomes the inner exception.
    /// </summary>
    private async Task FetchVerifiedAsync(Artifact artifact, string destination, string label,
        IProgress<TransferProgress> progress, CancellationToken cancellation)
    {
        Exception? bundledFailure = null;
        try
        {
            if (catalog.FindBundledFile(artifact.File) is { } bundled)
            {
                using var source = new FileStream(bundled, FileMode.Open, FileAccess.Read,
                    FileShare.Read, 256 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous);
                await WriteVerifiedAsync(source, destination, artifact, "Installing " + label,
                    progress, cancellation);
                return;
            }
        }
        catch (Exception exception) when (exception is InvalidDataException or IOException
            or UnauthorizedAccessException)
        {
            bundledFailure = exception;
        }

        if (artifact.Url is null)
            throw new InvalidDataException("The verified bundled file for " + label + " is unavailable.",
                bundledFailure);

        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        timeout.CancelAfter(TimeSpan.FromMinutes(15));
        progress.Report(new("Connecting to Cylara"));
        using var response = await catalog.DownloadAsync(artifact.Url, timeout.Token);
        // A missing Content-Length skips this check; CopyAndVerifyAsync still bounds the byte
        // count.
        if (response.Content.Headers.ContentLength is { } length && length != artifact.Size)
            throw new InvalidDataException("The download size differs from the catalog.");
        using var downloaded = await response.Content.ReadAsStreamAsync(timeout.Token);
        await WriteVerifiedAsync(downloaded, destination, artifact, "Downloading " + label,
            progress, timeout.Token);
    }

    private static async Task WriteVerifiedAsync(Stream source, string destination,
        Artifact artifact, string phase, IProgress<TransferProgress> progress,
        CancellationToken cancellation)
    {
        // FileMode.Create truncates any earlier partial file at this path.
        using var file = new FileStream(destination, FileMode.Create, FileAccess.Write,
            FileShare.None, 256 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous);
        progress.Report(new(phase, 0));
        await CopyAndVerifyAsync(source, file, artifact.Size, artifact.Sha256,
            percent => progress.Report(new(phase, percent)), cancellation);
        await file.FlushAsync(cancellation);
        // FlushAsync empties the stream's buffer, and Flush(true) then asks the OS to write the
        // data to the device before activation can rely on it.
        file.Flush(flushToDisk: true);
    }

    /// <summary>
    /// With a null destination the source is only hashed. Seekable sources are length-checked up
    /// front; others are bounded by the running count, which throws as soon as it passes
    /// expectedSize.
    /// </summary>
    private static async Task CopyAndVerifyAsync(Stream source, Stream? destination,
        long expectedSize, string expectedDigest, Action<int> progress,
        CancellationToken cancellation)
    {
        if (source.CanSeek && source.Length != expectedSize)
            throw new InvalidDataException("The file size differs from the catalog.");
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = System.Buffers.ArrayPool<byte>.Shared.Rent(256 * 1024);
        try
        {
            long size = 0;
            int lastPercent = -1;
            int read;
            while ((read = await source.ReadAsync(buffer, cancellation)) != 0)
            {
                size += read;
                // This test also keeps the division below from dividing by zero: with expectedSize
                // 0, any nonzero read throws here first.
                if (size > expectedSize)
                    throw new InvalidDataException("The file exceeded its verified size.");
                var chunk = buffer.AsMemory(0, read);
                hash.AppendData(buffer, 0, read);
                if (destination is not null)
                    await destination.WriteAsync(chunk, cancellation);
                // Example: with expectedSize 2,000,000, after 500,000 bytes percent is 25, and the
                // callback fires only when the whole percent changes.
                var percent = (int)(size * 100 / expectedSize);
                if (percent != lastPercent)
                    progress(percent);
                lastPercent = percent;
            }

            // Both the size and the digest must match; FixedTimeEquals returns false for a digest
            // of a different length.
            if (size != expectedSize || !CryptographicOperations.FixedTimeEquals(
                hash.GetHashAndReset(), Convert.FromHexString(expectedDigest)))
                throw new InvalidDataException("The file did not match the catalog checksum.");
        }
        finally
        {
            System.Buffers.ArrayPool<byte>.Shared.Return(buffer);
        }
    }

    /// <summary>
    /// Reads the PE headers at fixed offsets and seeks explicitly, so the stream's current position
    /// does not matter; leaveOpen keeps the caller's stream usable. Every image must carry the
    /// executable-image flag and not the DLL flag, and windowsX64 adds the stricter Hub checks.
    /// </summary>
    private static void CheckExecutable(Stream file, bool windowsX64 = false)
    {
        using var reader = new BinaryReader(file, System.Text.Encoding.UTF8, leaveOpen: true);
        if (file.Length < 64)
            throw new InvalidDataException("The package is not a Windows executable.");
        file.Position = 0;
        if (reader.ReadUInt16() != 0x5A4D)
            throw new InvalidDataException("The package is not a Windows executable.");
        // Offset 60 holds the position of the PE header, which must leave room for the 4-byte
        // signature and the 20-byte file header.
        file.Position = 60;
        var offset = reader.ReadInt32();
        if (offset < 64 || offset > file.Length - 24)
            throw new InvalidDataException("The Windows executable header is invalid.");
        file.Position = offset;
        if (reader.ReadUInt32() != 0x00004550)
            throw new InvalidDataException("The Windows executable header is invalid.");
        var machine = reader.ReadUInt16();
        var sections = reader.ReadUInt16();
        // Skips the timestamp and symbol table fields to reach SizeOfOptionalHeader at offset+20.
        file.Position = offset + 20;
        var optionalHeaderSize = reader.ReadUInt16();
        var characteristics = reader.ReadUInt16();
        if ((characteristics & 0x0002) == 0 || (characteristics & 0x2000) != 0)
            throw new InvalidDataException("The package is not a launchable Windows executable.");
        if (!windowsX64)
            return;
        var optionalHeaderOffset = offset + 24;
        // Requires the AMD64 machine type, 1 to 96 sections, an optional header large enough to
        // hold the subsystem field, a section table that fits in the file, and the PE32+ magic.
        // The magic is read at offset+24, and only if every earlier test passes.
        if (machine != 0x8664 || sections > 96 || sections == 0 || optionalHeaderSize < 112 ||
            optionalHeaderOffset + optionalHeaderSize + sections * 40L > file.Length ||
            reader.ReadUInt16() != 0x020B)
            throw new InvalidDataException("The Hub setup must be a Windows x64 executable.");
        // Subsystem sits 68 bytes into a PE32+ optional header; values 2 and 3 are the Windows GUI
        // and console subsystems.
        file.Position = optionalHeaderOffset + 68;
        var subsystem = reader.ReadUInt16();
        if (subsystem is not (2 or 3))
            throw new InvalidDataException("The Hub setup must be a Windows x64 application.");
    }

    /// <summary>
    /// The slice [9..] drops the 9-character ".removed-" prefix, so a name with 32 hex digits after
    /// the prefix is deleted while ".removed-x" is left alone.
    /// </summary>
    private void SweepRemoved()
    {
        try
        {
            foreach (var directory in Directory.EnumerateDirectories(appsRoot, ".removed-*"))
            {
                if (Guid.TryParseExact(Path.GetFileName(directory)[9..], "N", out _))
                    Paths.DeleteOwnedDirectory(directory);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Removed generations are inert; an unreadable sibling never affects the library.
        }
    }

    /// <summary>
    /// A link makes CheckFile throw an IOException, which is caught, so links are skipped and IO or
    /// access errors are ignored.
    /// </summary>
    private static void TryDeleteFile(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                Paths.CheckFile(path);
                File.Delete(path);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Disposes the catalog client that the constructor created.
    /// </summary>
    public void Dispose() => catalog.Dispose();
}
