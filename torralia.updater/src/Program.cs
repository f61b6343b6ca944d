/*
 * Runs a one-shot updater that takes the installer's URI as its first argument. It downloads the
 * installer to the temp folder and waits until Outlook is closed or the user seems idle. It then
 * waits for Outlook to close and starts a quiet msiexec install, passing LAUNCHAPP=1 if Outlook
 * was running at start. Static fields carry the URI, the local path and the idle-check state
 * between the steps.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using System.Drawing;

namespace torralia.updater
{
    class Program
    {
        static DateTime _lastTest;
        static Point _lastPosition;
        static string _installerUri;
        static string _installer;

        static void Main(string[] args)
        {
            try
            {
                // The list includes this process, so more than one entry means another updater is
                // already running.
                Process[] processes = Process.GetProcessesByName("torralia.updater");
                if (processes != null && processes.Length > 1)
                    return;

                // With no argument, args[0] throws, and the catch below only prints the message.
                Console.WriteLine("Current Update ... " + args[0]);
                _installerUri = args[0];

                _lastPosition = Control.MousePosition;
                _lastTest = DateTime.Now;

                Console.WriteLine("Checking Outlook status ... ");
                bool isOutlookRunning = IsRunning("OUTLOOK");

                Console.WriteLine("Downloading Installater ... ");
                DownloadUpdate();

                Console.WriteLine("Waiting for silence ...");
                WaitForSilence();

                Console.WriteLine("Spawning Update ...");
                SpawnUpdate(isOutlookRunning);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Failed ... " + ex.Message);
            }
        }

        static bool IsRunning(string processName)
        {
            return Process.GetProcessesByName(processName).Length != 0;
        }

        /// <summary>
        /// Returns once Outlook has exited, or when a check made more than 15 minutes after
        /// _lastTest finds the mouse at _lastPosition. For example, if the pointer is at the same
        /// spot at start and at 15:01 minutes, it returns. Otherwise _lastTest restarts the
        /// 15-minute window, and the method never returns false.
        /// </summary>
        static bool WaitForSilence()
        {
            while (true)
            {
                Point pos = Control.MousePosition;
                TimeSpan passed = DateTime.Now - _lastTest;

                if (!IsRunning("OUTLOOK"))
                    return true;

                if (passed.TotalMinutes > 15)
                {
                    if (_lastPosition == pos)
                        return true;
                    else
                        _lastTest = DateTime.Now;
                }

                Thread.Sleep(1000);
            }
        }

        static void DownloadUpdate()
        {
            string fileName = Path.GetFileName(_installerUri);
            string location = _installerUri;

            var tempPath = Path.GetTempPath();
            var local = Path.Combine(tempPath, fileName);
            
            // An older file of the same name is removed before the new one is downloaded.
            if (File.Exists(local))
                File.Delete(local);

            var wc = new WebClient { UseDefaultCredentials = true };
            wc.DownloadFile(location, local);

            _installer = local;
        }

        static void SpawnUpdate(bool launchOutlook)
        {
            try
            {
                string fileName = Path.GetFileName(_installerUri);
                string location = _installerUri;

                var tempPath = Path.GetTempPath();
                var local = Path.Combine(tempPath, fileName);

                // Downloads again only if the installer has disappeared since DownloadUpdate.
                if (!File.Exists(local))
                {
                    var wc = new WebClient { UseDefaultCredentials = true };
                    wc.DownloadFile(location, local);
                }

                // Even after an idle return, the install waits for Outlook to close.
                while (Process.GetProcessesByName("OUTLOOK").Length != 0)
                    Thread.Sleep(1000);

                Process process = new System.Diagnostics.Process();
                process.StartInfo = new System.Diagnostics.ProcessStartInfo();
                process.StartInfo.FileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "msiexec.exe");
                process.StartInfo.Arguments = string.Format("/i \"{0}\" /quiet LAUNCHAPP={1}", local, launchOutlook ? "1" : "0");
                process.StartInfo.CreateNoWindow = false;
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.WindowStyle = ProcessWindowStyle.Normal;
                process.Start();
            }
            catch { }
        }
    }
}
