/*
 * Installs, updates and removes a per-user app under an install root by swapping whole
 * directories, guarded by a named mutex, ownership markers and repeated path checks. An install
 * extracts and hash-checks a zip payload into a stage folder, stamps it, moves any current Hub
 * folder to a backup, moves the stage into place and writes an uninstall registry entry, undoing
 * those moves and the registry on failure. Removal moves the Hub folder aside before deleting it.
 * Automatic updates first prove the setup executable sits in a GUID-named Updates folder and that
 * the calling Hub process has exited or is the installed launcher.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Cylara.Setup
{
    static class SetupOperations
    {
        /// <summary>
        /// File name written into each managed Hub folder; VerifyOwned accepts the folder only if
        /// this file holds MarkerContent or LegacyMarkerContent exactly.
        /// </summary>
        const string OwnershipMarker = ".cylara-hub";
        /// <summary>
        /// Holds the installed version as major.minor.build text, one of the sources
        /// ReadInstalledVersion compares.
        /// </summary>
        internal const string VersionStamp = ".cylara-hub-version";
        const string LegacyMarkerContent = "Cylara Hub installer-managed directory v1";
        const string MarkerContent = "Cylara Hub installer-managed directory v2";
        const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\AlviNix";
        /// <summary>
        /// Each of these must be listed in the payload manifest; ExtractVerified rejects a package
        /// that lacks any.
        /// </summary>
        static readonly string[] Required = { "AlviNix.exe", "AlviNix-Uninstall.exe", "catalog.json" };
        /// <summary>
        /// Ordinal, so names are case-sensitive and use forward slashes, matching zip entry names
        /// rather than Windows paths.
        /// </summary>
        static readonly HashSet<string> Allowed = new HashSet<string>(
            Required.Concat(new[] { "Cylara Hub runtime notices.txt", "packages/VOLT.exe", "packages/VOLT-notices.txt" }),
            StringComparer.Ordinal);
        /// <summary>
        /// Three components of the running assembly version, e.g. 2.4.1 from 2.4.1.0.
        /// </summary>
        internal static readonly string Version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(3);

        /// <summary>
        /// Accepts exactly two arguments, the flag and a positive decimal PID; NumberStyles.None
        /// rejects "+12", " 12" and "-12", and any listed exception during the path or process
        /// checks yields false rather than an error.
        /// </summary>
        internal static bool CanStartAutomaticUpdate(InstallPaths paths, string executable, string[] args)
        {
            int hubPid;
            if (args.Length != 2 || !string.Equals(args[0], "--update-from-hub", StringComparison.Ordinal) ||
                !int.TryParse(args[1], NumberStyles.None, CultureInfo.InvariantCulture, out hubPid) || hubPid <= 0)
            {
                return false;
            }
            try
            {
                VerifyAutomaticUpdatePaths(paths, executable);
                return HubProcessMatchesOrExited(paths, hubPid);
            }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
            catch (ArgumentException) { return false; }
            catch (NotSupportedException) { return false; }
            catch (System.Security.SecurityException) { return false; }
            catch (System.ComponentModel.Win32Exception) { return false; }
            catch (InvalidOperationException) { return false; }
        }

        /// <summary>
        /// True when the PID no longer exists, the process has exited, or its main module is the
        /// installed launcher.
        /// </summary>
        static bool HubProcessMatchesOrExited(InstallPaths paths, int hubPid)
        {
            try
            {
                using (var hub = Process.GetProcessById(hubPid))
                {
                    // If the main module cannot be read, the second HasExited below still reports
                    // true for a process that exited in the meantime.
                    if (hub.HasExited) return true;
                    ProcessModule module = null;
                    try { module = hub.MainModule; }
                    catch (System.ComponentModel.Win32Exception) { }
                    catch (InvalidOperationException) { }
                    // Parsed as (module present and matches launcher) or exited, because && binds
                    // tighter than ||.
                    return module != null && string.Equals(module.FileName, paths.Launcher, StringComparison.OrdinalIgnoreCase) || hub.HasExited;
                }
            }
            catch (ArgumentException) { return true; }
        }

        /// <summary>
        /// Called both before staging and again just before the directory swap, so a path replaced
        /// during extraction is caught.
        /// </summary>
        static void VerifyAutomaticUpdatePaths(InstallPaths paths, string executable)
        {
            string setup = Path.GetFullPath(executable);
            string updateFolder = Path.GetDirectoryName(setup);
            Guid updateId;
            // The update setup must sit at exactly Root\Updates\<32-hex-digit GUID>\AlviNixSetup.exe.
            // Any other location is refused before anything is touched.
            if (updateFolder == null || !string.Equals(Path.GetDirectoryName(updateFolder),
                    Path.Combine(paths.Root, "Updates"), StringComparison.OrdinalIgnoreCase) ||
                !Guid.TryParseExact(Path.GetFileName(updateFolder), "N", out updateId) ||
                !string.Equals(Path.GetFileName(setup), "AlviNixSetup.exe", StringComparison.OrdinalIgnoreCase))
            {
                throw new IOException("The saved Hub update is unavailable. Check for the update again in Cylara Hub.");
            }
            // The setup, the launcher and the ownership marker must each be plain files reached
            // through plain directories.
            VerifyRegularPath(setup);
            VerifyRegularPath(paths.Launcher);
            VerifyRegularPath(Path.Combine(paths.Hub, OwnershipMarker));
            VerifyOwned(paths, paths.Hub);
        }

        /// <summary>
        /// Walks from the file up to the drive root: the first path must be a non-directory and
        /// every ancestor a directory, and none may be a reparse point. For
        /// Root\Updates\&lt;id&gt;\AlviNixSetup.exe, the exe, &lt;id&gt;, Updates, Root and each
        /// parent up to the drive are checked.
        /// </summary>
        static void VerifyRegularPath(string file)
        {
            var expectedDirectory = false;
            for (var path = file; path != null; path = Path.GetDirectoryName(path))
            {
                var attributes = File.GetAttributes(path);
                if ((attributes & FileAttributes.ReparsePoint) != 0 ||
                    ((attributes & FileAttributes.Directory) != 0) != expectedDirectory)
                    throw new IOException("The Hub update location has changed. Open Cylara Hub and try again.");
                expectedDirectory = true;
            }
        }

        /// <summary>
        /// Manual install: the caller chooses shortcut and registry integration, and the root is
        /// created if missing.
        /// </summary>
        internal static string Install(InstallPaths paths, Stream payload, string candidateVersion, bool shortcut,
            bool integrate, IProgress<string> progress)
        {
            return InstallWithLock(paths, payload, candidateVersion, shortcut, integrate, progress, null);
        }

        /// <summary>
        /// Always integrates, and creates or refreshes the shortcut only if one already exists, as
        /// DefaultShortcut(true) decides.
        /// </summary>
        internal static string InstallAutomaticUpdate(InstallPaths paths, Stream payload, string candidateVersion,
            string executable, IProgress<string> progress)
        {
            return InstallWithLock(paths, payload, candidateVersion, DefaultShortcut(true), true, progress, executable);
        }

        static string InstallWithLock(InstallPaths paths, Stream payload, string candidateVersion, bool shortcut,
            bool integrate, IProgress<string> progress, string automaticSetup)
        {
            // The same mutex name is used by Remove, so an install and a removal can never overlap
            // in this session.
            using (var mutex = new System.Threading.Mutex(false, "Local\\CyvoVel"))
            {
                // Does not wait; a held mutex fails at once.
                if (!TryEnter(mutex)) throw new InvalidOperationException("Another CyvoVel is open. Close it and retry.");
                try { return InstallLocked(paths, payload, candidateVersion, shortcut, integrate, progress, automaticSetup); }
                finally { mutex.ReleaseMutex(); }
            }
        }

        internal static string Remove(InstallPaths paths, bool integrate, IProgress<string> progress)
        {
            using (var mutex = new System.Threading.Mutex(false, "Local\\CyvoVel"))
            {
                if (!TryEnter(mutex)) throw new InvalidOperationException("Another CyvoVel is open. Close it and retry.");
                try { return RemoveLocked(paths, integrate, progress); }
                finally { mutex.ReleaseMutex(); }
            }
        }

        /// <summary>
        /// WaitOne(0) polls without blocking. An abandoned mutex is now owned by this thread, so it
        /// counts as acquired.
        /// </summary>
        static bool TryEnter(System.Threading.Mutex mutex)
        {
            try { return mutex.WaitOne(0); }
            catch (System.Threading.AbandonedMutexException) { return true; }
        }

        /// <summary>
        /// Returns newline-joined notices for non-fatal problems, or an empty string. Verification,
        /// the downgrade check and the Hub wait run before staging and again before the swap, since
        /// extraction can take time while the Hub restarts or another version appears.
        /// </summary>
        static string InstallLocked(InstallPaths paths, Stream payload, string candidateVersion, bool shortcut,
            bool integrate, IProgress<string> progress, string automaticSetup)
        {
            if (payload == null) throw new InvalidDataException("The installer package is missing.");
            var requested = ParseVersion(candidateVersion);
            if (requested == null) throw new InvalidDataException("The installer version could not be verified.");
            if (automaticSetup == null) VerifyRoot(paths, true);
            else VerifyAutomaticUpdatePaths(paths, automaticSetup);
            CheckUpgrade(paths, requested, integrate);
            WaitForHubExit(paths, progress);
            var stage = paths.TemporaryFolder("stage");
            var backup = paths.TemporaryFolder("backup");
            bool hadCurrent = false, committed = false;
            // Snapshot taken before any registry write so a failed install can put the entry back
            // as it was; null means no entry existed.
            Dictionary<string, RegistryValue> previousRegistration = integrate ? ReadRegistration() : null;
            try
            {
                Directory.CreateDirectory(stage);
                ExtractVerified(payload, stage, progress);
                // Written without a byte order mark so ReadAllText returns text that compares
                // equal to MarkerContent.
                File.WriteAllText(Path.Combine(stage, OwnershipMarker), MarkerContent, new UTF8Encoding(false));
                File.WriteAllText(Path.Combine(stage, VersionStamp), requested.ToString(3), new UTF8Encoding(false));
                WaitForHubExit(paths, progress);
                if (automaticSetup != null) VerifyAutomaticUpdatePaths(paths, automaticSetup);
                CheckUpgrade(paths, requested, integrate);
                Report(progress, "Finishing setup…");
                // hadCurrent is set only after the move succeeds, so rollback restores a backup
                // only if one was made.
                if (Directory.Exists(paths.Hub)) { Directory.Move(paths.Hub, backup); hadCurrent = true; }
                // From here the new Hub is live; a later failure in Register is undone by the
                // catch block.
                Directory.Move(stage, paths.Hub); committed = true;
                if (integrate) Register(paths, requested.ToString(3));
            }
            catch
            {
                // Undo in reverse order: move the new Hub back to the stage (the finally deletes
                // it), then the backup back into place.
                if (committed) Directory.Move(paths.Hub, stage);
                if (hadCurrent) Directory.Move(backup, paths.Hub);
                if (integrate)
                {
                    // The registration is never partially relied upon: restore the previous state exactly.
                    if (committed) RestoreRegistration(previousRegistration);
                }
                throw;
            }
            finally { TryDeleteWorkFolder(paths, stage); }
            var notices = new List<string>();
            // A leftover backup does not fail the install; the new Hub is already in place.
            if (hadCurrent && !TryDeleteWorkFolder(paths, backup)) notices.Add("A backup of the previous Hub remains in your local app data.");
            if (integrate)
            {
                // Shortcut failures become notices instead of triggering rollback, since the
                // directory swap is already committed.
                try { UpdateShortcut(paths, shortcut); }
                catch (Exception) { notices.Add("The Start menu shortcut could not be updated."); }
            }
            return string.Join(Environment.NewLine, notices);
        }

        /// <summary>
        /// The root is not created here, so removing from a missing root does nothing to the file
        /// system. The Hub folder is moved aside first and deleted afterwards, so a failed registry
        /// delete can put it back intact.
        /// </summary>
        static string RemoveLocked(InstallPaths paths, bool integrate, IProgress<string> progress)
        {
            VerifyRoot(paths, false);
            WaitForHubExit(paths, progress);
            var removed = paths.TemporaryFolder("removed");
            bool moved = false;
            try
            {
                Report(progress, "Removing Cylara Hub…");
                if (Directory.Exists(paths.Hub))
                {
                    VerifyOwned(paths, paths.Hub);
                    Directory.Move(paths.Hub, removed); moved = true;
                }
                // The false argument makes a missing key a no-op instead of an error.
                if (integrate) Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
            }
            catch { if (moved) Directory.Move(removed, paths.Hub); throw; }
            var notices = new List<string>();
            if (moved && !TryDeleteWorkFolder(paths, removed)) notices.Add("Some removed Hub files are awaiting cleanup in your local app data.");
            if (integrate) { try { UpdateShortcut(paths, false); } catch (Exception) { notices.Add("The Start menu shortcut could not be removed."); } }
            return string.Join(Environment.NewLine, notices);
        }

        static void Report(IProgress<string> progress, string status)
        {
            if (progress != null) progress.Report(status);
        }

        /// <summary>
        /// With create false and no root present, the check passes without touching anything.
        /// </summary>
        static void VerifyRoot(InstallPaths paths, bool create)
        {
            if (create) Directory.CreateDirectory(paths.Root);
            if (Directory.Exists(paths.Root) && (File.GetAttributes(paths.Root) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("The Cylara app data directory points to another location.");
        }

        /// <summary>
        /// The folder must be a direct, non-reparse child of Root and contain the ownership marker
        /// in either accepted form; a missing marker reads as null and fails.
        /// </summary>
        static void VerifyOwned(InstallPaths paths, string folder)
        {
            if (!string.Equals(Path.GetDirectoryName(Path.GetFullPath(folder)), paths.Root, StringComparison.OrdinalIgnoreCase) ||
                (File.GetAttributes(folder) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Setup cannot use this Cylara Hub directory.");
            var marker = Path.Combine(folder, OwnershipMarker);
            var content = File.Exists(marker) ? File.ReadAllText(marker) : null;
            if (!string.Equals(content, MarkerContent, StringComparison.Ordinal) &&
                !string.Equals(content, LegacyMarkerContent, StringComparison.Ordinal))
                throw new IOException("Another folder is using the Cylara Hub install location.");
        }

        /// <summary>
        /// Equal or newer versions pass; only an older request is refused, e.g. installed 1.4.0
        /// with requested 1.3.9 throws.
        /// </summary>
        static void CheckUpgrade(InstallPaths paths, Version requested, bool integrate)
        {
            var installed = ReadInstalledVersion(paths, integrate);
            if (installed != null && installed.CompareTo(requested) > 0)
                throw new InvalidOperationException("Cylara Hub " + installed.ToString(3) + " is already installed. Use that version or download a newer setup.");
        }

        /// <summary>
        /// Parse failures give false; I/O and permission errors while reading the installed version
        /// also give false.
        /// </summary>
        internal static bool IsSameInstalledVersion(InstallPaths paths, string candidateVersion, bool integrate)
        {
            try
            {
                var requested = ParseVersion(candidateVersion);
                return requested != null && requested.Equals(ReadInstalledVersion(paths, integrate));
            }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
            catch (System.Security.SecurityException) { return false; }
        }

        /// <summary>
        /// Returns the highest version among the stamp file, the launcher's product and file
        /// versions and, when integrated, the registry DisplayVersion, or null if none parse. The
        /// registry value counts only if its InstallLocation equals this Hub path.
        /// </summary>
        static Version ReadInstalledVersion(InstallPaths paths, bool integrate)
        {
            if (!Directory.Exists(paths.Hub)) return null;
            VerifyOwned(paths, paths.Hub);
            var versions = new List<Version>();
            var stamp = Path.Combine(paths.Hub, VersionStamp);
            if (File.Exists(stamp)) AddVersion(versions, File.ReadAllText(stamp));
            if (File.Exists(paths.Launcher))
            {
                var info = FileVersionInfo.GetVersionInfo(paths.Launcher);
                AddVersion(versions, info.ProductVersion);
                AddVersion(versions, info.FileVersion);
            }
            if (integrate)
                using (var key = Registry.CurrentUser.OpenSubKey(UninstallKey))
                    if (key != null && string.Equals(key.GetValue("InstallLocation") as string, paths.Hub, StringComparison.OrdinalIgnoreCase))
                        AddVersion(versions, key.GetValue("DisplayVersion") as string);
            return versions.OrderByDescending(version => version).FirstOrDefault();
        }

        static void AddVersion(List<Version> versions, string text)
        {
            var version = ParseVersion(text);
            if (version != null) versions.Add(version);
        }

        static Version ParseVersion(string text)
        {
            Version version;
            if (string.IsNullOrWhiteSpace(text) || !System.Version.TryParse(text.Trim().Split('+', '-')[0], out version)) return null;
            return new Version(version.Major, version.Minor, Math.Max(0, version.Build));
        }

        /// <summary>
        /// Returns true when the folder is gone or was never there; false when it is refused or
        /// deletion hits an I/O or access error.
        /// </summary>
        static bool TryDeleteWorkFolder(InstallPaths paths, string folder)
        {
            try
            {
                if (!Directory.Exists(folder)) return true;
                var fullFolder = Path.GetFullPath(folder);
                var name = Path.GetFileName(fullFolder);
                // Never recursively remove anything unless both the parent and a setup-owned child name match.
                if (!string.Equals(Path.GetDirectoryName(fullFolder), paths.Root, StringComparison.OrdinalIgnoreCase) ||
                    (!name.StartsWith("Hub.stage-", StringComparison.Ordinal) && !name.StartsWith("Hub.backup-", StringComparison.Ordinal) && !name.StartsWith("Hub.removed-", StringComparison.Ordinal)))
                    return false;
                DeleteTree(fullFolder);
                return true;
            }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }

        /// <summary>
        /// Depth-first: files, then subfolders, then the folder itself, which must be empty by
        /// then.
        /// </summary>
        static void DeleteTree(string folder)
        {
            // Do not follow directory junctions/symlinks; unlink their root instead.
            if ((File.GetAttributes(folder) & FileAttributes.ReparsePoint) != 0)
            {
                Directory.Delete(folder);
                return;
            }
            foreach (var file in Directory.EnumerateFiles(folder))
                File.Delete(file);
            foreach (var child in Directory.EnumerateDirectories(folder))
                DeleteTree(child);
            Directory.Delete(folder);
        }

        static void WaitForHubExit(InstallPaths paths, IProgress<string> progress)
        {
            // Matching by name alone is not enough; only processes whose main module is the
            // installed launcher are waited on.
            var processes = Process.GetProcessesByName("AlviNix");
            var stopwatch = Stopwatch.StartNew();
            try
            {
                foreach (var process in processes)
                {
                    string location;
                    try
                    {
                        var module = process.MainModule;
                        // A process whose main module is unavailable is not the protected process.
                        location = module == null ? null : module.FileName;
                    }
                    catch (System.ComponentModel.Win32Exception) { continue; }
                    catch (InvalidOperationException) { continue; }
                    if (!string.Equals(location, paths.Launcher, StringComparison.OrdinalIgnoreCase)) continue;
                    Report(progress, "Waiting for Cylara Hub to close…");
                    // All matches share one 6500 ms budget; once it is spent, each further wait
                    // becomes a zero-timeout check.
                    if (!process.WaitForExit((int)Math.Max(0, 6500 - stopwatch.ElapsedMilliseconds)))
                        throw new IOException("Cylara Hub is still open. Close it, then try again.");
                }
            }
            finally { foreach (var process in processes) process.Dispose(); }
        }

        /// <summary>
        /// With a null stage it only hashes entries in memory streams; otherwise each entry is
        /// written to the stage while its hash is computed.
        /// </summary>
        internal static void ExtractVerified(Stream payload, string stage, IProgress<string> progress)
        {
            if (payload == null) throw new InvalidDataException("The installer package is missing.");
            using (var zip = new ZipArchive(payload, ZipArchiveMode.Read, true))
            {
                // Manifest lines are "<64 hex digits><tab><allowed name>"; a bad line, an unknown
                // name or a repeated name rejects the package.
                var manifest = zip.GetEntry("payload-sha256.txt");
                if (manifest == null) throw new InvalidDataException("The installer package verification data is missing.");
                var records = new Dictionary<string, string>(StringComparer.Ordinal);
                using (var reader = new StreamReader(manifest.Open(), Encoding.UTF8))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        var fields = line.Split('\t');
                        if (fields.Length != 2 || fields[0].Length != 64 || !fields[0].All(Uri.IsHexDigit) ||
                            !Allowed.Contains(fields[1]) || records.ContainsKey(fields[1]))
                            throw new InvalidDataException("The installer package verification data is invalid.");
                        records.Add(fields[1], fields[0]);
                    }
                }
                // The +1 is the manifest itself, so the archive may hold no entry beyond the
                // listed files.
                if (!Required.All(records.ContainsKey) || zip.Entries.Count != records.Count + 1)
                    throw new InvalidDataException("The installer package is incomplete.");
                foreach (var record in records)
                {
                    var entry = zip.GetEntry(record.Key);
                    // Zero-length entries are refused as well as missing ones.
                    if (entry == null || entry.Length < 1) throw new InvalidDataException("The installer package is incomplete.");
                    Report(progress, record.Key == "AlviNix.exe" ? "Preparing Cylara Hub…" : "Verifying packaged files…");
                    using (var hash = System.Security.Cryptography.SHA256.Create())
                    using (var input = entry.Open())
                    {
                        string actual;
                        if (stage == null) actual = BitConverter.ToString(hash.ComputeHash(input)).Replace("-", "");
                        else
                        {
                            // A single streaming pass verifies each file without loading it or rescanning the stage.
                            var output = Path.Combine(stage, record.Key.Replace('/', Path.DirectorySeparatorChar));
                            Directory.CreateDirectory(Path.GetDirectoryName(output));
                            // CreateNew fails if the file already exists in the stage instead of
                            // overwriting it.
                            using (var file = new FileStream(output, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                            using (var verified = new System.Security.Cryptography.CryptoStream(file, hash, System.Security.Cryptography.CryptoStreamMode.Write))
                            {
                                input.CopyTo(verified);
                                // Completes the hash so hash.Hash is available; before this call
                                // it would not be.
                                verified.FlushFinalBlock();
                                actual = BitConverter.ToString(hash.Hash).Replace("-", "");
                            }
                        }
                        // Case-insensitive, so the manifest may use either hex case, while
                        // BitConverter yields uppercase.
                        if (!string.Equals(actual, record.Value, StringComparison.OrdinalIgnoreCase))
                            throw new InvalidDataException("A packaged file did not pass verification.");
                    }
                }
            }
        }

        /// <summary>
        /// One registry value with its kind, kept so RestoreRegistration can write it back with the
        /// same type.
        /// </summary>
        sealed class RegistryValue
        {
            internal object Value;
            internal RegistryValueKind Kind;
        }

        /// <summary>
        /// Values are read without expanding environment names so expandable strings are restored
        /// verbatim.
        /// </summary>
        static Dictionary<string, RegistryValue> ReadRegistration()
        {
            using (var key = Registry.CurrentUser.OpenSubKey(UninstallKey))
            {
                if (key == null) return null;
                return key.GetValueNames().ToDictionary(name => name, name => new RegistryValue
                {
                    Value = key.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames),
                    Kind = key.GetValueKind(name),
                }, StringComparer.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Clears the key first so values added by Register do not survive; a null snapshot leaves
        /// the key absent.
        /// </summary>
        static void RestoreRegistration(Dictionary<string, RegistryValue> values)
        {
            Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
            if (values == null) return;
            using (var key = Registry.CurrentUser.CreateSubKey(UninstallKey))
                foreach (var value in values) key.SetValue(value.Key, value.Value.Value, value.Value.Kind);
        }

        static void Register(InstallPaths paths, string version)
        {
            using (var key = Registry.CurrentUser.CreateSubKey(UninstallKey))
            {
                // Total bytes of every file under the Hub, used for EstimatedSize below.
                long size = new DirectoryInfo(paths.Hub).EnumerateFiles("*", SearchOption.AllDirectories).Sum(file => file.Length);
                key.SetValue("DisplayName", "Cylara Hub");
                key.SetValue("DisplayVersion", version);
                key.SetValue("Publisher", "Cylara");
                key.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd", CultureInfo.InvariantCulture));
                key.SetValue("InstallLocation", paths.Hub);
                key.SetValue("DisplayIcon", "\"" + paths.Launcher + "\",0");
                key.SetValue("UninstallString", "\"" + paths.Uninstaller + "\"");
                key.SetValue("URLInfoAbout", "https://publisher.example/");
                // Kilobytes rounded up and capped at int.MaxValue: 1025 bytes gives
                // (1025+1023)/1024 = 2.
                key.SetValue("EstimatedSize", (int)Math.Min(int.MaxValue, (size + 1023) / 1024), RegistryValueKind.DWord);
                key.SetValue("NoModify", 1, RegistryValueKind.DWord);
                key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            }
        }

        /// <summary>
        /// A fresh install defaults to creating the shortcut; an update only keeps one that already
        /// exists, since &amp;&amp; binds tighter than ||.
        /// </summary>
        internal static bool DefaultShortcut(bool updating)
        {
            var programs = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
            return !updating || !string.IsNullOrWhiteSpace(programs) && File.Exists(Path.Combine(programs, "Cylara Hub.lnk"));
        }

        /// <summary>
        /// With create false it only deletes an existing shortcut; in both modes a shortcut
        /// pointing anywhere but the launcher is left alone and an IOException is raised.
        /// </summary>
        static void UpdateShortcut(InstallPaths paths, bool create)
        {
            var programs = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
            if (string.IsNullOrWhiteSpace(programs)) throw new IOException("The Start menu folder could not be found.");
            var shortcut = Path.Combine(programs, "Cylara Hub.lnk");
            if (!create && !File.Exists(shortcut)) return;
            if (create) Directory.CreateDirectory(programs);
            // WScript.Shell is reached through late binding, so its members are called via
            // dynamic.
            var shellType = Type.GetTypeFromProgID("WScript.Shell", true);
            object shell = Activator.CreateInstance(shellType);
            object link = null;
            try
            {
                link = ((dynamic)shell).CreateShortcut(shortcut);
                dynamic shellLink = link;
                if (File.Exists(shortcut) && !string.Equals((string)shellLink.TargetPath, paths.Launcher, StringComparison.OrdinalIgnoreCase))
                    throw new IOException("A different shortcut already uses this name.");
                if (!create) File.Delete(shortcut);
                else
                {
                    shellLink.TargetPath = paths.Launcher;
                    shellLink.WorkingDirectory = paths.Hub;
                    shellLink.Description = "Open Cylara Hub";
                    shellLink.IconLocation = paths.Launcher + ",0";
                    shellLink.Save();
                }
            }
            finally
            { if (link != null && System.Runtime.InteropServices.Marshal.IsComObject(link)) System.Runtime.InteropServices.Marshal.FinalReleaseComObject(link);
              // Both COM objects are released in the finally block, whether the shortcut was
              // saved, deleted or refused.
              if (System.Runtime.InteropServices.Marshal.IsComObject(shell)) System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shell);
            }
        }
    }
}
