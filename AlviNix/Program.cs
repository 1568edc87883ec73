namespace AlviNix;
internal static class Program
{
    [STAThread]
    private static void Main()
    {
        ApplicationConfiguration.Initialize();
#if NET9_0_OR_GREATER
        Application.SetColorMode(SystemColorMode.Dark);
#endif
        // The mutex is per session, and disposing it at the end of Main releases ownership for the
        // next launch.
        using var instance = new Mutex(true, @"Local\AlviNix", out var owner);
        if (!owner)
        {
            MessageBox.Show("AlviNix is already open.", "AlviNix", MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            return;
        }
        // The AppStore is disposed only after the main form closes.
        using var store = new AppStore(AppContext.BaseDirectory,
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), null);
        Application.Run(new HubForm(store));
    }
}
