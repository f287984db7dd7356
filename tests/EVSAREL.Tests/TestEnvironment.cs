using System.Runtime.CompilerServices;

namespace EVSAREL.Tests;

/// <summary>
/// Points the app's data folders (application data, local data, documents) at a temp folder
/// before any app class loads, so no test touches the user's own files.
/// </summary>
internal static class TestEnvironment
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "evsarel-tests-" + Environment.ProcessId);

    [ModuleInitializer]
    internal static void Init()
    {
        var config = Path.Combine(Root, "config");
        var data = Path.Combine(Root, "data");
        Directory.CreateDirectory(config);
        Directory.CreateDirectory(data);
        Directory.CreateDirectory(Path.Combine(Root, "Documents"));
        Environment.SetEnvironmentVariable("HOME", Root);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            try { Directory.Delete(Root, true); } catch { }
        };
    }
}
