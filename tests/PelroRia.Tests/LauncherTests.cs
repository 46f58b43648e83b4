/*
 * Starts the built PelroRia.exe under mono from its build folder and checks the files it leaves
 * and the text it prints. Each run gets a dratetra URL, TMPDIR pointed at a fresh folder and
 * LD_LIBRARY_PATH pointed at the stub control's build output. All folders are derived from the
 * test assembly's location. The download test points the launcher's config at a Python stub server
 * on a free port, then waits for the log that DrateTraOpen writes. The upload test reads the
 * UpLoadEnd lines that the stub control prints.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace PelroRia.Tests
{
    // Runs the built PelroRia.exe with one dratetra:// URL, as the browser starts it.
    public class LauncherTests
    {
        /// <summary>
        /// The assembly sits in bin/&lt;configuration&gt;/net48, so the parent of its folder names
        /// the configuration: bin/Debug/net48 gives "Debug".
        /// </summary>
        internal static readonly string Configuration =
            new FileInfo(typeof(LauncherTests).Assembly.Location).Directory.Parent.Name;

        internal static readonly string Root = FindRoot();

        internal static readonly string StubControlFolder =
            Path.Combine(Root, "stubs", "LanneNex", "bin", Configuration, "net48");

        private static readonly string LauncherFolder =
            Path.Combine(Root, "PelroRia", "bin", Configuration, "net48");

        private static string FindRoot()
        {
            DirectoryInfo folder = new FileInfo(typeof(LauncherTests).Assembly.Location).Directory;
            // Walks up from the assembly's folder until it reaches the folder that holds the
            // solution file.
            while (!File.Exists(Path.Combine(folder.FullName, "PelroRia.slnx")))
                folder = folder.Parent;
            return folder.FullName;
        }

        private static string RunLauncher(string url, string tempFolder)
        {
            ProcessStartInfo start = new ProcessStartInfo("mono", "PelroRia.exe \"" + url + "\"")
            {
                WorkingDirectory = LauncherFolder,
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            // On Unix, Path.GetTempPath reads TMPDIR, so the launcher's temp files land in
            // tempFolder, where the tests can inspect them.
            start.EnvironmentVariables["TMPDIR"] = tempFolder;
            start.EnvironmentVariables["LD_LIBRARY_PATH"] = StubControlFolder;

            using (Process launcher = Process.Start(start))
            {
                // Stdout is read to the end before waiting, so a full output pipe cannot stall the
                // child while the test waits for it.
                string output = launcher.StandardOutput.ReadToEnd();
                // The run must finish within one minute (60000 ms) and exit with code 0.
                Assert.True(launcher.WaitForExit(60000));
                Assert.Equal(0, launcher.ExitCode);
                return output;
            }
        }

        private static bool IsListening(int port)
        {
            try
            {
                // The connect succeeds only when something is listening; a refused connect throws
                // SocketException, which gives false.
                using (new TcpClient("127.0.0.1", port))
                    return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        private static string NewFolder()
        {
            // The "N" format gives 32 hex digits without hyphens, so every call gets its own
            // folder.
            string folder = Path.Combine(Path.GetTempPath(), "PelroRia.Tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        [Fact]
        public void DownloadWithMalformedTokenEndsQuietlyWithoutHdFile()
        {
            string temp = NewFolder();

            // 63 'a' plus 'g' makes 64 characters, the length of the two-Guid token below, but the
            // last one is not a hex digit.
            RunLauncher("dratetra://download?token=" + new string('a', 63) + "g", temp);

            Assert.False(Directory.Exists(Path.Combine(temp, "DrateTra")));
        }

        [Fact]
        public void DownloadDropsDayOldHdFilesSavesServerHdAndStartsDrateTraOpen()
        {
            string data = NewFolder();
            string temp = NewFolder();
            string token = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");
            File.WriteAllText(Path.Combine(data, token + ".hd"), "download info " + token);
            string tempHdFolder = Path.Combine(temp, "DrateTra");
            Directory.CreateDirectory(tempHdFolder);
            File.WriteAllText(Path.Combine(tempHdFolder, "old.hd"), "");
            // old.hd is backdated two days and recent.hd keeps the current time, so only old.hd
            // should be deleted.
            File.SetLastWriteTime(Path.Combine(tempHdFolder, "old.hd"), DateTime.Now.AddDays(-2));
            File.WriteAllText(Path.Combine(tempHdFolder, "recent.hd"), "");
            // Binding port 0 lets the system pick a free port; the listener is stopped so the
            // server can take that port.
            TcpListener freePort = new TcpListener(IPAddress.Loopback, 0);
            freePort.Start();
            int port = ((IPEndPoint)freePort.LocalEndpoint).Port;
            freePort.Stop();
            // Overwrites the config in the launcher's build folder, replacing the template's
            // ":8765/" with the chosen port so the launcher talks to this server.
            File.WriteAllText(Path.Combine(LauncherFolder, "PelroRia.exe.config"),
                File.ReadAllText(Path.Combine(Root, "stubs", "PelroRia.exe.config")).Replace(":8765/", ":" + port + "/"));

            using (Process server = Process.Start(new ProcessStartInfo("python3",
                "\"" + Path.Combine(Root, "stubs", "server", "server.py") + "\" " + port + " \"" + data + "\"")
                { UseShellExecute = false }))
            {
                try
                {
                    // Polls up to 50 times at 100 ms, about five seconds, for the server to start
                    // listening.
                    for (int wait = 0; wait < 50 && !IsListening(port); wait++)
                        Thread.Sleep(100);
                    RunLauncher("dratetra://download?token=" + token, temp);
                }
                finally
                {
                    // The server is killed even when the launcher run fails its asserts.
                    server.Kill();
                }
            }

            Assert.False(File.Exists(Path.Combine(tempHdFolder, "old.hd")));
            Assert.True(File.Exists(Path.Combine(tempHdFolder, "recent.hd")));
            // Single also asserts that exactly one dratetra_*.hd file was saved.
            string hdFile = Directory.GetFiles(tempHdFolder, "dratetra_*.hd").Single();
            Assert.Equal("download info " + token, File.ReadAllText(hdFile));

            string log = Path.Combine(LauncherFolder, "DrateTraOpen.log");
            // DrateTraOpen may still be writing after the launcher has exited, so this polls up to
            // 100 times at 200 ms for a log line that names the file.
            for (int wait = 0; wait < 100 && !(File.Exists(log) && File.ReadAllText(log).Contains(hdFile)); wait++)
                Thread.Sleep(200);
            Assert.Contains(hdFile + "\t" + LauncherFolder + "\tdownload info " + token, File.ReadAllText(log));
        }

        [Fact]
        public void UploadTestDrivesControlWithTrimmedFileNumbersInOrderOrSingleFileNo()
        {
            // %20 decodes to a space, so the expected "3 1 2" shows that the leading space is
            // trimmed, the empty entry is dropped and the order is kept.
            string output = RunLauncher("dratetra://upload-test?fileNos=%203,1,,2", NewFolder());

            Assert.Contains("UpLoadEnd testuser 3 1 2", output);
            Assert.Contains("UpLoadEnd testuser 7", RunLauncher("dratetra://upload-test?fileNo=7", NewFolder()));
        }
    }
}
