using System;
using System.IO;
using System.Windows.Forms;

namespace Cylara.Setup
{
    static class SetupEntryPoint
    {
        /// <summary>
        /// The setup's start: the Hub's --update-from-hub flags, once accepted, make the window run
        /// the automatic update; otherwise it is the normal setup window.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            var paths = new InstallPaths(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Cylara"));
            var executable = System.Reflection.Assembly.GetExecutingAssembly().Location;
            Application.Run(new SetupForm(paths, false,
                SetupOperations.CanStartAutomaticUpdate(paths, executable, args) ? executable : null));
        }
    }
}
