namespace FolderMirror;

/// <summary>
/// The net48 stand-in for the initializer that .NET 6+ generates under the same name.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
