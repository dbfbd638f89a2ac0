using System.Diagnostics;
using System.Linq;
using Xunit;

namespace Torrimex.Tests
{
    /// <summary>
    /// Needs the sc.exe and net.exe stand-ins at /sc.exe and /net.exe (see the README).
    /// </summary>
    public class InstallerTests
    {
        private static string[] InstallUtil(string options)
        {
            // installutil takes a path that begins with a slash for an option.
            ProcessStartInfo start = new ProcessStartInfo("mono", "/usr/lib/mono/4.5/installutil.exe " + options +
                                                          " HardwareService.exe");
            start.WorkingDirectory = ServiceRun.Folder;
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            using (Process process = Process.Start(start))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
                return output.Split('\n').Where(line => line.Contains(" stand-in: ")).ToArray();
            }
        }

        [Fact]
        public void InstallStopsReplacesAndConfiguresTheServiceAndUninstallStopsAndDeletesIt()
        {
            Assert.Equal(new[] { "net stand-in: stop Torrimex Hardware Service",
                                 "sc stand-in: delete Torrimex Hardware Service",
                                 "sc stand-in: config Torrimex Hardware Service type= interact type= own" },
                         InstallUtil(""));
            Assert.Equal(new[] { "net stand-in: stop Torrimex Hardware Service",
                                 "sc stand-in: delete Torrimex Hardware Service" },
                         InstallUtil("/u"));
        }
    }
}
