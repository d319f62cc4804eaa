/*
 * Checks that calling the launcher's non-public static Main through reflection starts
 * resources/setup.exe in the test's base directory, which here is a shell script that writes its
 * arguments to a temp file named by a fresh GUID.
 */
using System.Diagnostics;
using System.Reflection;

public class LauncherTests
{
    [Fact]
    public void MainStartsSetupFromResourcesBesideTheLauncher()
    {
        var resources = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "resources");
        Directory.CreateDirectory(resources);
        var mark = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        var setup = Path.Combine(resources, "setup.exe");
        File.WriteAllText(setup, $"#!/bin/sh\necho \"$@\" > '{mark}'\n");
        File.SetUnixFileMode(setup, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

        var launcher = Assembly.Load("TalkMouseInstallerLauncher").GetType("TalkMouseInstallerLauncher.Launcher")!;
        launcher.GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic)!.Invoke(null, [Array.Empty<string>()]);

        var watch = Stopwatch.StartNew();
        while (!File.Exists(mark) && watch.ElapsedMilliseconds < 5000) Thread.Sleep(50);
        Assert.True(File.Exists(mark));
        File.Delete(mark);
    }
}
