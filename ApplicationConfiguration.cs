namespace ZalreMex.Launcher;

/// <summary>
/// The startup settings that the Windows Forms SDK generates only for net6+, written out for net48.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
