using System.Runtime.CompilerServices;

namespace IxleZo.Libs.Tests;

/// <summary>
/// Set up once for the test process: the stand-ins' store lives in a temporary folder, and an
/// "xdg-open" placed first on PATH records what the code hands to the shell to open instead of
/// opening it.
/// </summary>
internal static class TestEnvironment
{
    private static readonly string OpenedRecord = Path.Combine(Path.GetTempPath(), $"libs-tests-opened-{Environment.ProcessId}.txt");

    [ModuleInitializer]
    internal static void Init()
    {
        var root = Directory.CreateTempSubdirectory("libs-tests-").FullName;
        Environment.SetEnvironmentVariable("IXLEZO_STANDIN_STORE", Path.Combine(root, "store", "store.json"));

        var bin = Directory.CreateDirectory(Path.Combine(root, "bin")).FullName;
        var opener = Path.Combine(bin, "xdg-open");
        File.WriteAllText(opener, $"#!/bin/sh\necho \"$1\" >> '{OpenedRecord}'\n");
        File.SetUnixFileMode(opener, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
    }

    /// <summary>Waits a little for the opener, which runs as its own process.</summary>
    public static bool WasOpened(string target)
    {
        for (var i = 0; i < 50; i++)
        {
            if (File.Exists(OpenedRecord) && File.ReadAllLines(OpenedRecord).Contains(target))
                return true;
            Thread.Sleep(100);
        }
        return false;
    }
}
