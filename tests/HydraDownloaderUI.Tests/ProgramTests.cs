/*
 * Runs the built HydraDownloaderUI.exe under Mono as a separate process against a fresh temporary
 * home folder per test, together with the update server, company-setting and downloader programs
 * from stubs/, and judges each run by its exit code and the files it leaves. The constructor picks
 * a free loopback port and prepares an empty client file; startServer must run before any test
 * that expects a download, and Dispose kills the server and deletes the folder. The tests share
 * the program folder (DownloadTemp, HydraCompanySetting.txt), so they must not run in parallel.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace HydraDownloaderUI.Tests
{
    // Starts the built program with Mono as a user does, with the stand-ins from stubs/.
    // The tests of this class run one at a time: they share the program's folder (DownloadTemp).
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// The base directory ends in &lt;configuration&gt;/net48, so its parent's name is the
        /// build configuration, for example "Debug", and the program is looked up under the same
        /// one.
        /// </summary>
        static readonly String configuration = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).Parent.Name;
        /// <summary>
        /// Five levels up from tests/HydraDownloaderUI.Tests/bin/&lt;configuration&gt;/net48 is the
        /// repository folder.
        /// </summary>
        static readonly String repository = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", ".."));
        static readonly String programFolder = Path.Combine(repository, "src", "bin", configuration, "net48");
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own folder.
        /// </summary>
        readonly String root = Path.Combine(Path.GetTempPath(), "hydra-" + Guid.NewGuid());
        readonly String home;
        readonly String clientFile;
        readonly String url;
        Process server;

        public ProgramTests()
        {
            home = Path.Combine(root, "home");
            Directory.CreateDirectory(home);
            clientFile = Path.Combine(home, "client.txt");
            // An empty client file means the client holds no update yet, so the server lists every
            // file it has.
            File.WriteAllText(clientFile, String.Empty);
            // Port 0 makes the system pick a free port; the listener is stopped again so the
            // server can bind that port.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            url = String.Format("http://127.0.0.1:{0}/", ((IPEndPoint)free.LocalEndpoint).Port);
            free.Stop();
        }

        public void Dispose()
        {
            if (server != null)
            {
                // Set to null by a test that has already killed the server itself.
                server.Kill();
            }
            Directory.Delete(root, true);
        }

        static Process start(String program, String home, params String[] args)
        {
            // Every argument is put in double quotes, so paths with spaces stay one argument.
            ProcessStartInfo info = new ProcessStartInfo("mono", String.Join(" ", new[] { program }.Concat(args).Select(a => "\"" + a + "\"")));
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            // APSTHOME and TMPDIR point at the test's home, so history, ini files and the
            // kernel32-events folder all land where the tests look for them.
            info.EnvironmentVariables["APSTHOME"] = home;
            info.EnvironmentVariables["TMPDIR"] = home;
            return Process.Start(info);
        }

        int run(params String[] args)
        {
            Process program = start(Path.Combine(programFolder, "HydraDownloaderUI.exe"), home, args);
            // A run that hangs fails the test after 60 seconds instead of blocking the suite.
            Assert.True(program.WaitForExit(60000), "the program did not end");
            return program.ExitCode;
        }

        static void waitFor(Func<bool> condition)
        {
            // Polls for up to about 100 seconds (500 tries, 200 ms apart), then checks one last
            // time so a timeout fails the test.
            for (int i = 0; i < 500 && !condition(); i++)
            {
                Thread.Sleep(200);
            }
            Assert.True(condition());
        }

        // The update server stand-in, serving one framework and one driver file.
        void startServer()
        {
            String updates = Path.Combine(root, "updates");
            Directory.CreateDirectory(Path.Combine(updates, "framework"));
            Directory.CreateDirectory(Path.Combine(updates, "driver"));
            File.WriteAllText(Path.Combine(updates, "framework", "a.bin"), "framework update");
            File.WriteAllText(Path.Combine(updates, "driver", "b.inf"), "driver update");
            // The server gets the url prefix and the updates folder; its per-request log on
            // standard output is read back by one test.
            server = start(Path.Combine(repository, "stubs", "UpdateServer", "bin", "UpdateServer.exe"), home, url, updates);
            waitFor(() =>
            {
                try
                {
                    // The server is ready once a TCP connection to its port succeeds.
                    new TcpClient("127.0.0.1", new Uri(url).Port).Close();
                    return true;
                }
                catch (SocketException)
                {
                    return false;
                }
            });
        }

        void writeConfig(String manuUpdate)
        {
            new operateINIFile(Path.Combine(home, "config.ini")).IniWriteValue("config", "manuUpdate", manuUpdate);
        }

        bool downloaded()
        {
            // Both served files must have been moved into their category folders under home.
            return File.Exists(Path.Combine(home, "framework", "a.bin")) && File.Exists(Path.Combine(home, "driver", "b.inf"));
        }

        [Fact]
        public void WrongParametersEndWithCode2()
        {
            // Both a client file that does not exist and an empty url are expected to end with
            // code 2.
            Assert.Equal(2, run("url=" + url, "clientFile=" + Path.Combine(home, "missing.txt")));
            Assert.Equal(2, run("url=", "clientFile=" + clientFile));
            String log = File.ReadAllText(Path.Combine(home, "HydradownloadUILog.txt"));
            Assert.Contains("Start on ", log);
            Assert.Contains("exit parameters error", log);
        }

        [Fact]
        public void OnceDownloadsThenFindsNoUpdate()
        {
            startServer();
            Assert.Equal(0, run("url=" + url, "clientFile=" + clientFile, "once"));
            Assert.True(downloaded());
            String history = File.ReadAllText(Path.Combine(home, "FDAutoUpdaterHistory.txt"));
            Assert.Contains("framework/a.bin", history);
            Assert.Contains("driver/b.inf", history);
            // The first run appended both names to the client file, so the server lists nothing
            // new and the second run reports no update.
            Assert.Equal(100, run("url=" + url, "clientFile=" + clientFile, "once"));
        }

        [Fact]
        public void OnceWithoutServerFails()
        {
            // Nothing listens on the chosen port, so the check cannot reach a server.
            Assert.Equal(1, run("url=" + url, "clientFile=" + clientFile, "once"));
        }

        [Fact]
        public void ManualModeWithNothingToDoExitsWithTheLastStatus()
        {
            // No server is started: in manual mode with nothing to do, the exit code follows the
            // stored status (12 gives 0, 100 gives 100).
            writeConfig("true");
            operateINIFile status = new operateINIFile(Path.Combine(home, "FDAutoUpdate.ini"));
            status.IniWriteValue("config", "status", "12");
            Assert.Equal(0, run("url=" + url, "clientFile=" + clientFile, "once"));
            Assert.Equal("true", new operateINIFile(Path.Combine(home, "FDManuUpdate.ini")).IniReadValue("download", "manuDownloadComplete"));
            status.IniWriteValue("config", "status", "100");
            Assert.Equal(100, run("url=" + url, "clientFile=" + clientFile, "once"));
        }

        [Fact]
        public void ManualModeDownloadsWhenNotComplete()
        {
            startServer();
            writeConfig("true");
            operateINIFile manu = new operateINIFile(Path.Combine(home, "FDManuUpdate.ini"));
            // Marking the manual download as not complete makes the run download and then set the
            // flag back to true.
            manu.IniWriteValue("download", "manuDownloadComplete", "false");
            Assert.Equal(0, run("url=" + url, "clientFile=" + clientFile, "once"));
            Assert.True(downloaded());
            Assert.Equal("true", manu.IniReadValue("download", "manuDownloadComplete"));
        }

        [Fact]
        public void CompanySettingDecidesInNormalMode()
        {
            startServer();
            writeConfig("false");
            String setting = Path.Combine(programFolder, "HydraCompanySetting.txt");
            // With no HydraCompanySetting.txt, that program exits 2 (no setting), and the run is
            // expected to end with 1 without downloading.
            Assert.Equal(1, run("url=" + url, "clientFile=" + clientFile, "once"));
            Assert.False(downloaded());
            try
            {
                // Stored as "false", the setting program exits 1, and the run then downloads.
                File.WriteAllText(setting, "false");
                Assert.Equal(0, run("url=" + url, "clientFile=" + clientFile, "once"));
                Assert.True(downloaded());
            }
            finally
            {
                // The setting file sits in the shared program folder, so it is removed even when
                // an assertion fails.
                File.Delete(setting);
            }
        }

        [Fact]
        public void IntervalRepeatsTheCheck()
        {
            startServer();
            // The client file already names both files, so the first check finds nothing to
            // download.
            File.WriteAllText(clientFile, "framework/a.bin\ndriver/b.inf\n");
            Process program = start(Path.Combine(programFolder, "HydraDownloaderUI.exe"), home, "url=" + url, "clientFile=" + clientFile, "interval=01");
            try
            {
                waitFor(() => File.Exists(Path.Combine(home, "FDAutoUpdate.ini")));
                // Once a first check has written FDAutoUpdate.ini, emptying the client file lets
                // only a repeated check (interval=01) download both files.
                File.WriteAllText(clientFile, String.Empty);
                waitFor(downloaded);
            }
            finally
            {
                program.Kill();
            }
        }

        [Fact]
        public void EventFromAnotherProcessStartsDownload()
        {
            startServer();
            writeConfig("true");
            // Without "once" the program keeps running until the test kills it.
            Process program = start(Path.Combine(programFolder, "HydraDownloaderUI.exe"), home, "url=" + url, "clientFile=" + clientFile);
            try
            {
                operateINIFile manu = new operateINIFile(Path.Combine(home, "FDManuUpdate.ini"));
                waitFor(() => manu.IniReadValue("download", "manuDownloadComplete") == "true");
                Assert.False(downloaded());
                // Reset the flag so that setting the event leads to a new download.
                manu.IniWriteValue("download", "manuDownloadComplete", "false");
                ProcessStartInfo info = new ProcessStartInfo(Path.Combine(repository, "stubs", "kernel32", "setevent"));
                info.UseShellExecute = false;
                info.EnvironmentVariables["TMPDIR"] = home;
                // setevent is given the same TMPDIR and the program's libkernel32.so, so it sets
                // the same named event the program waits on.
                info.EnvironmentVariables["KERNEL32"] = Path.Combine(programFolder, "libkernel32.so");
                Process setevent = Process.Start(info);
                setevent.WaitForExit();
                Assert.Equal(0, setevent.ExitCode);
                waitFor(downloaded);
                // After handling the event, the program is expected to have reset it, so its file
                // reads "0".
                waitFor(() => File.ReadAllText(Path.Combine(home, "kernel32-events", "manuUpdate_event")) == "0");
            }
            finally
            {
                program.Kill();
            }
        }

        [Fact]
        public void EventSetDuringADownloadStartsNoSecondOne()
        {
            startServer();
            writeConfig("true");
            new operateINIFile(Path.Combine(home, "FDManuUpdate.ini")).IniWriteValue("download", "manuDownloadComplete", "false");
            // The other program set the event before the start: the program sees it while its first download runs.
            Directory.CreateDirectory(Path.Combine(home, "kernel32-events"));
            // Writing "1" to the event file sets the event before the program starts.
            File.WriteAllText(Path.Combine(home, "kernel32-events", "manuUpdate_event"), "1");
            Assert.Equal(0, run("url=" + url, "clientFile=" + clientFile, "once"));
            server.Kill();
            // Killing the server first ends its output, so ReadToEnd returns the whole log; server
            // is then set to null so Dispose does not kill it again.
            String served = server.StandardOutput.ReadToEnd();
            server = null;
            // One check and one downloader, each posting the client file once.
            Assert.Equal(2, Regex.Matches(served, "POST update/").Count);
        }
    }
}
