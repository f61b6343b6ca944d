/*
 * Runs the built updater under mono as a child process and points it at a local file URI of a
 * small fake installer. A stub msiexec directory is put first on PATH, and TMPDIR is set to a
 * private temp folder. Both the download and the install call can then be checked from files.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace torralia.Tests.Updater
{
    public class UpdaterTests
    {
        /// <summary>
        /// Climbs parent directories from the test's base directory until one contains
        /// torralia.sln, and returns that directory's full path.
        /// </summary>
        static string RepoRoot()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "torralia.sln")))
                dir = dir.Parent;
            return dir.FullName;
        }

        // The updater's job: download the installer named on its command line to the temp folder,
        // then (Outlook not running) hand it to msiexec for a quiet install; a copy left in the temp
        // folder by an earlier (broken or older) download is replaced, not installed.
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void DownloadsTheInstallerAndHandsItToMsiexec(bool staleCopyInTemp)
        {
            string root = RepoRoot();
            string work = Path.Combine(Path.GetTempPath(), "torralia-tests", Guid.NewGuid().ToString("N"));
            string temp = Path.Combine(work, "tmp");
            Directory.CreateDirectory(temp);
            string source = Path.Combine(work, "setup-1.2.msi");
            File.WriteAllText(source, "installer bytes");
            // In the stale case, a different, shorter file waits under the same name, so the
            // content check below proves it was overwritten.
            if (staleCopyInTemp)
                File.WriteAllText(Path.Combine(temp, "setup-1.2.msi"), "partial");
            string log = Path.Combine(work, "msiexec.log");

            var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(root, "torralia.updater/bin/Debug/net48/torralia.updater.exe") + "\" " + new Uri(source).AbsoluteUri)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            };
            // Because the stub directory comes first on PATH, the updater finds the stub msiexec
            // before any other.
            psi.EnvironmentVariables["PATH"] = Path.Combine(root, "stubs/msiexec") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
            psi.EnvironmentVariables["TMPDIR"] = temp;
            psi.EnvironmentVariables["MSIEXEC_STANDIN_LOG"] = log;
            using (var p = Process.Start(psi))
            {
                // Output is read to the end before the wait, so a full pipe cannot stall the
                // child. A "Failed" line in the output fails the test.
                string output = p.StandardOutput.ReadToEnd();
                Assert.True(p.WaitForExit(60000));
                Assert.DoesNotContain("Failed", output);
            }

            string downloaded = Path.Combine(temp, "setup-1.2.msi");
            Assert.Equal("installer bytes", File.ReadAllText(downloaded));
            // The log is polled up to 50 times at 100 ms, about five seconds, before its single
            // line is compared.
            for (int i = 0; i < 50 && !File.Exists(log); i++) System.Threading.Thread.Sleep(100);
            Assert.Equal("/i " + downloaded + " /quiet LAUNCHAPP=0", File.ReadAllText(log).Trim());
        }
    }
}
