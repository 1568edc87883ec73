/*
 * Runs removal in one of three modes. With "--remove-worker" and a process id, it waits for that
 * process and then opens the form. Run from anywhere other than the installed uninstaller path, it
 * opens the form directly. Run as the installed uninstaller, it copies itself to a uniquely named
 * temp executable, starts that copy as the worker with its own id, and exits. InstallPaths derives
 * all locations from one root folder.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Windows.Forms;

namespace Cylara.Setup {
    internal static class EntryPoint {
        [STAThread]
        private static void Main(string[] args) {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            var paths = new InstallPaths(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Cylara"));
            // Worker mode needs exactly two arguments; a non-numeric id ends the program silently.
            if (args.Length == 2 && args[0] == "--remove-worker") {
                int pid;
                if (!int.TryParse(args[1], out pid)) return;
                // Waiting lets the installed copy that launched this one exit before the form
                // opens.
                WaitForLauncher(pid);
                Application.Run(new SetupForm(paths, true));
                return;
            }

            try {
                string installedUninstaller = Path.GetFullPath(paths.Uninstaller);
                string currentFile = Path.GetFullPath(System.Reflection.Assembly.GetExecutingAssembly().Location);
                // Case is ignored because Windows paths are case-insensitive.
                if (!string.Equals(installedUninstaller, currentFile, StringComparison.OrdinalIgnoreCase)) {
                    Application.Run(new SetupForm(paths, true));
                    return;
                }
                string temporary = Path.Combine(Path.GetTempPath(), "AlviNixRemoval-" + Guid.NewGuid().ToString("N") + ".exe");
                File.Copy(currentFile, temporary);
                var startInfo = new ProcessStartInfo(
                    temporary,
                    "--remove-worker " + Process.GetCurrentProcess().Id.ToString(CultureInfo.InvariantCulture)) {
                    WorkingDirectory = Path.GetTempPath(), UseShellExecute = false
                };
                // The child handle is disposed at once, so this process exits without waiting for
                // the worker.
                using (Process child = Process.Start(startInfo)) { }
            } catch (Exception error) {
                MessageBox.Show(error.Message, "AlviNix removal", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private static void WaitForLauncher(int pid) {
            try {
                // Waits at most five seconds; an id with no running process throws
                // ArgumentException, which is ignored so the form still opens.
                using (Process process = Process.GetProcessById(pid)) process.WaitForExit(5000);
            } catch (ArgumentException) { }
        }
    }

    internal sealed class InstallPaths {
        internal readonly string Root;
        internal readonly string Hub;
        internal readonly string Launcher;
        internal readonly string Uninstaller;

        internal InstallPaths(string root) {
            Root = Path.GetFullPath(root);
            Hub = Path.Combine(Root, "Hub");
            Launcher = Path.Combine(Hub, "AlviNix.exe");
            Uninstaller = Path.Combine(Hub, "AlviNix-Uninstall.exe");
        }

        /// <summary>
        /// For operation "update" this yields "&lt;Root&gt;\Hub.update-&lt;32 hex digits&gt;"; the
        /// folder itself is not created here.
        /// </summary>
        internal string TemporaryFolder(string operation) {
            return Path.Combine(Root, "Hub." + operation + "-" + Guid.NewGuid().ToString("N"));
        }
    }
}
