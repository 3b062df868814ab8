using System.Runtime.CompilerServices;

namespace MarkupDesk.Tests;

/// <summary>
/// Points the application data folder (XDG_CONFIG_HOME on Linux) at a temporary folder before any
/// test runs, so no test reads or writes the real profile.
/// </summary>
internal static class TestProfile
{
    public static readonly string Folder = Path.Combine(Path.GetTempPath(), "MarkupDesk.Tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Initialize()
    {
        Directory.CreateDirectory(Folder);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Folder);
    }
}
