/*
 * Runs the launcher executable under mono, with a fake install root taken from CommonProgramW6432.
 * The launcher's path comes from the assembly's "Launcher" metadata value, with backslashes turned
 * into the platform separator. The test checks that the launcher starts the program under that
 * root's bin folder and passes on its own arguments unchanged. The fake program is a shell script
 * that writes each argument it receives on its own line.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

namespace InstallationManager.Tests
{
    public class LauncherTests
    {
        [Fact]
        public void LauncherStartsTheInstalledProgramWithItsArguments()
        {
            string launcher = Path.GetFullPath(typeof(LauncherTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
                .Single(a => a.Key == "Launcher").Value.Replace('\\', Path.DirectorySeparatorChar));
            string root = Directory.CreateTempSubdirectory().FullName;
            string bin = Directory.CreateDirectory(Path.Combine(root, "torneTec", "InstallationManager", "bin")).FullName;
            string target = Path.Combine(bin, "InstallationManager.exe");
            string received = Path.Combine(bin, "args.txt");
            // The script writes to a ".tmp" file and then renames it, so the test never reads a
            // half-written file.
            File.WriteAllText(target, "#!/bin/sh\nfor a in \"$@\"; do printf '%s\\n' \"$a\"; done > \"" + received + ".tmp\"\nmv \"" + received + ".tmp\" \"" + received + "\"\n");
            File.SetUnixFileMode(target, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

            var start = new ProcessStartInfo("mono") { ArgumentList = { launcher, "/OpenView:Licensing", "/f1" + root + "/My Licenses/license.dsp" } };
            start.Environment["CommonProgramW6432"] = root;
            using (Process process = Process.Start(start))
            {
                Assert.True(process.WaitForExit(60000));
                Assert.Equal(0, process.ExitCode);
            }

            // The launcher may exit before the started script has finished, so the test waits up
            // to 100 × 100 ms for the file.
            for (int i = 0; i < 100 && !File.Exists(received); i++)
            {
                System.Threading.Thread.Sleep(100);
            }
            // The argument holding a space arrives as one argument.
            Assert.Equal(new[] { "/OpenView:Licensing", "/f1" + root + "/My Licenses/license.dsp" }, File.ReadAllLines(received));
        }
    }
}
