/*
 * Builds a fixed dialog that either removes the Hub or installs the payload embedded in the
 * assembly. The constructor picks one operation and stores it as a delegate, which Run later
 * executes on a worker thread. A damaged payload is caught before any operation is chosen, and the
 * button is then left disabled. The single button starts the operation until a run succeeds, then
 * closes the window.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Cylara.Setup
{
    /// <summary>
    /// The setup and removal window. Setup installs the embedded payload, removal removes the Hub,
    /// and an accepted automatic update installs the payload by itself once the window is shown.
    /// </summary>
    sealed class SetupForm : Form
    {
        readonly Label status = new Label { AutoSize = false, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft };
        readonly CheckBox shortcut = new CheckBox { Text = "Add a Start menu shortcut", Dock = DockStyle.Bottom, Visible = false };
        readonly Button action = new Button { Dock = DockStyle.Bottom, Height = 32 };
        readonly bool removal;
        /// <summary>
        /// Stays null only when the payload check fails, and the button is then disabled, so Run
        /// never reads it. The returned text holds notices for the success message.
        /// </summary>
        Func<IProgress<string>, string> operation;
        /// <summary>
        /// Set only by a successful run; a failed run leaves it false so the button can retry.
        /// </summary>
        bool finished;

        internal SetupForm(InstallPaths paths, bool removal, string automaticSetup = null)
        {
            this.removal = removal;
            Text = removal ? "AlviNix removal" : "AlviNix setup";
            ClientSize = new Size(440, 190);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            Padding = new Padding(12);
            Controls.Add(status);
            Controls.Add(shortcut);
            Controls.Add(action);
            action.Click += (sender, e) => { if (finished) Close(); else Run(); };
            if (removal)
            {
                action.Text = "Remove";
                status.Text = "Remove Cylara Hub from this Windows account.";
                operation = progress => SetupOperations.Remove(paths, true, progress);
                return;
            }
            action.Text = "Install";
            var payload = typeof(SetupForm).Assembly.GetManifestResourceStream("payload.zip");
            // Only InvalidDataException counts as damage; any other exception escapes the
            // constructor.
            try { SetupOperations.ExtractVerified(payload, null, null); }
            catch (InvalidDataException error)
            {
                status.Text = "This setup is damaged and cannot install. " + error.Message;
                action.Enabled = false;
                return;
            }
            if (automaticSetup != null)
            {
                operation = progress => SetupOperations.InstallAutomaticUpdate(paths, payload, SetupOperations.Version, automaticSetup, progress);
                // An automatic update starts itself when the window first appears, and the
                // shortcut box stays hidden.
                Shown += (sender, e) => Run();
                return;
            }
            status.Text = SetupOperations.IsSameInstalledVersion(paths, SetupOperations.Version, true)
                ? "Cylara Hub " + SetupOperations.Version + " is already installed."
                : "Install Cylara Hub " + SetupOperations.Version + ".";
            shortcut.Visible = true;
            shortcut.Checked = SetupOperations.DefaultShortcut(Directory.Exists(paths.Hub));
            // The lambda reads Checked when it runs, so the user's final choice is used rather
            // than the default set above.
            operation = progress => SetupOperations.Install(paths, payload, SetupOperations.Version, shortcut.Checked, true, progress);
        }

        /// <summary>
        /// Runs the operation off the UI thread, shows each progress text, then the result with its
        /// notices, or the message of the exception it threw.
        /// </summary>
        async void Run()
        {
            action.Enabled = false;
            shortcut.Enabled = false;
            // Created on the UI thread, so each report from the worker is posted back there and
            // can set the label directly.
            var progress = new Progress<string>(text => status.Text = text);
            try
            {
                var notices = await Task.Run(() => operation(progress));
                status.Text = (removal ? "Cylara Hub was removed." : "Cylara Hub " + SetupOperations.Version + " is installed.") +
                    (notices.Length == 0 ? "" : Environment.NewLine + notices);
                finished = true;
                action.Text = "Close";
            }
            catch (Exception error) { status.Text = error.Message; }
            action.Enabled = true;
            shortcut.Enabled = !finished;
        }
    }
}
