using System.Runtime.CompilerServices;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GalneTro.Tests;

/// <summary>
/// Points the app-state and log folders at a temporary folder for the whole test run, so no test
/// touches the real user's profile.
/// </summary>
internal static class TestAppState
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "galnetro-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Initialize()
    {
        // The folders must exist: GetFolderPath gives an empty path for a missing one.
        Directory.CreateDirectory(Path.Combine(Root, "config"));
        Directory.CreateDirectory(Path.Combine(Root, "data"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
        Environment.SetEnvironmentVariable("APPDATA", Path.Combine(Root, "config"));
        Environment.SetEnvironmentVariable("LOCALAPPDATA", Path.Combine(Root, "data"));
    }

    /// <summary>
    /// Removes every app-state file a test may have left.
    /// </summary>
    public static void Reset()
    {
        var directory = GalneTro.Application.Licensing.CurrentLicenseConstants.AppStateDirectory;
        Assert.StartsWith(Root, directory);
        if (Directory.Exists(directory))
        {
            Directory.Delete(directory, recursive: true);
        }
    }

    public static string NewFolder()
    {
        var path = Path.Combine(Root, "work-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }
}
