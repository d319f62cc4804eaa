/*
 * Starts resources/setup.exe from the launcher's own folder and exits without waiting for it.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace TalkMouseInstallerLauncher
{
    class Launcher
    {
        static void Main(string[] args)
        {
            // The path is built from the base directory rather than the working directory, so it
            // still resolves when the launcher is started from elsewhere.
            Process.Start(Path.Combine(
                AppDomain.CurrentDomain.BaseDirectory,
                "resources",
                "setup.exe"));
        }
    }
}
