using System.Runtime.CompilerServices;

namespace LorneRo.Tests;

/// <summary>
/// Points the per-user application data folder (%AppData% on Windows, XDG_CONFIG_HOME on Linux)
/// at a fresh temporary folder before any test runs, so no test reads or writes the real one.
/// Test classes that use it share the "AppData" collection and so never run at the same time.
/// </summary>
internal static class TestEnvironment
{
    public static string AppData { get; private set; } = string.Empty;

    [ModuleInitializer]
    internal static void Initialize()
    {
        AppData = Path.Combine(Path.GetTempPath(), "lornero-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(AppData);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", AppData);
    }
}
