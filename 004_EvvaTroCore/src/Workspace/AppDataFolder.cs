namespace EvvaTro.Core.Workspace;

/// <summary>
/// The per-user folder for the program's own settings (%LOCALAPPDATA%\EvvaTro). The environment
/// variable EVVATRO_DATA_DIR points it elsewhere, which the tests use for a temporary folder.
/// </summary>
public static class AppDataFolder
{
    public static string Path
    {
        get
        {
            var custom = Environment.GetEnvironmentVariable("EVVATRO_DATA_DIR");
            return string.IsNullOrWhiteSpace(custom)
                ? System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EvvaTro")
                : custom;
        }
    }

    public static string File(string name) => System.IO.Path.Combine(Path, name);
}
