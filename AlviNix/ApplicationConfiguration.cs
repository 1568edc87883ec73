namespace AlviNix;

/// <summary>
/// The startup settings that the .NET Windows Forms SDK generates for .NET 6 and later, written
/// out for net48.
/// </summary>
internal static class ApplicationConfiguration
{
    internal static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
