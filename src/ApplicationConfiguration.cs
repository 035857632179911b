namespace Hyperion.OnlineSetup;

// Written by hand: the Windows Forms generator writes it only for newer .NET.
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
