using System.Runtime.CompilerServices;

namespace MelriLix.Tests;

internal static class TestEnvironment
{
    /// <summary>
    /// Points %APPDATA% (XDG_CONFIG_HOME on Linux) at a fresh folder, so no test reads or writes
    /// the user's real settings, rules, history or licence files.
    /// </summary>
    [ModuleInitializer]
    internal static void IsolateAppData()
    {
        var root = Path.Combine(Path.GetTempPath(), "MelriLix.Tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", root);
        Environment.SetEnvironmentVariable("APPDATA", root);
    }

    public static string NewTempDir()
    {
        var dir = Path.Combine(Path.GetTempPath(), "MelriLix.Tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }
}
