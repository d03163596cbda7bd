/*
 * Runs the built hjha888 launcher as a child process in a freshly copied install folder, with
 * every HTTP request routed through a local listener that serves a generated versions.json and
 * download files from a separate site folder. Each test lays out files in the install and site
 * folders, starts the launcher, answers its numbered prompts by writing lines to its stdin, and
 * waits on its stdout text. It then checks the resulting files, the logged request lines and
 * game.log. Install owns the two folders, the listener and the process: Start must come before
 * Type, WaitFor and WaitClosed, and Dispose kills the process tree and deletes both folders.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using Xunit;

/// <summary>Each test starts the built hjha888 in an install folder of its own, the stand-in server as its proxy.</summary>
public class LauncherTests
{
    /// <summary>
    /// The request line the listener's callback logs for one version check; tests compare against
    /// it to count version checks and to show that no download request followed.
    /// </summary>
    const string Check = "POST http://321.api.example/HttpManager/Controller?command=AssemblComand (1024 bytes) -> 200";

    [Fact]
    public void AllCurrent_DeletesOldResourcesAndStartsGame()
    {
        // gamever gets the same three versions that versions.json offers, so the launcher, game
        // and DLL all count as current; oldres lists one path per line for the launcher to delete,
        // and that list file must go too.
        using (Install i = new Install("1.0009", "1.0", "1"))
        {
            i.Write("gamever", "1.0009\r\n1.0\r\n1");
            Directory.CreateDirectory(i.Path("olddir/sub"));
            i.Write("oldfile", "old");
            i.Write("persistentData/oldres", i.Path("oldfile") + "\n" + i.Path("olddir"));
            i.Start();
            i.WaitClosed();
            Assert.Contains("当前版本-:1.0009 | 正在检测更新", i.Screen);
            Assert.True(File.Exists(i.Path("bootLog.txt")));
            Assert.False(File.Exists(i.Path("oldfile")) || Directory.Exists(i.Path("olddir")) || File.Exists(i.Path("persistentData/oldres")));
            // A single logged request means the version check was the only traffic and nothing was
            // downloaded.
            Assert.Equal(new[] { Check }, i.Requests);
            Assert.Equal("-popupwindow", File.ReadAllText(i.Path("game.log")).Trim());
        }
    }

    [Fact]
    public void AnswerThatIsNotVersionJson_RetryAsksAgain_CancelQuits()
    {
        // With null versions, versions.json is empty, so the answer to the version request is not
        // version JSON.
        using (Install i = new Install(null, null, null))
        {
            i.Start();
            i.WaitFor("网络故障 [1 重试] [2 取消]");
            i.Type("1");
            // A second logged request shows that typing 1 really sent the version request again.
            i.Until(() => i.Requests.Length == 2, "the version request again");
            i.Type("2");
            i.WaitClosed();
        }
    }

    [Fact]
    public void NoAnswer_ShowsNetworkFault()
    {
        using (Install i = new Install(null, null, null))
        {
            // Stopping the listener before the launcher starts leaves nothing on the proxy port,
            // so the version request gets no answer.
            i.server.Stop();
            i.Start();
            i.WaitFor("网络故障 [1 重试] [2 取消]");
        }
    }

    [Fact]
    public void MajorVersionDiffers_SendsToPortalDownload()
    {
        // A launcher version of 2.0000 leads to the portal-download prompt instead of a setup
        // download.
        using (Install i = new Install("2.0000", "1.0", "0"))
        {
            i.Start();
            i.WaitFor("请到官网下载最新版本 [1 去下载]");
            i.Type("1");
            i.WaitClosed();
            Assert.Contains("OpenURL http://www.game-portal.example/down.se", i.Screen);
        }
    }

    [Fact]
    public void MinorVersionDiffers_DownloadsSetupFromFirstMirrorThatAnswers()
    {
        using (Install i = new Install("1.0010", "1.0", "0"))
        {
            byte[] setup = Encoding.UTF8.GetBytes("setup 1.0010");
            // Of the three setup URLs, only the third (mirror2's setup.exe) names a file that the
            // site folder holds.
            File.WriteAllBytes(System.IO.Path.Combine(i.site, "setup.exe"), setup);
            i.Start();
            i.WaitFor("正在重新启动"); // the first mirror, on this machine, is down; the second answers 404
            // Requests[0] is the version check. The localhost mirror skips the proxy because of
            // no_proxy, so it never shows in the log, and Requests[1] is mirror1's
            // setup.1.0010.exe, which the site lacks.
            Assert.EndsWith("-> 404", i.Requests[1]);
            Assert.Equal(setup, File.ReadAllBytes(i.Path("setup.exe")));
        }
    }

    [Fact]
    public void InstallerAlreadyInUpdateFolder_IsStartedWithoutDownload()
    {
        using (Install i = new Install("1.0010", "1.0", "0"))
        {
            // An installer already under update/, named setup.<version>.exe, is an executable
            // script that leaves "started" in a setup.log when it runs.
            i.Write("update/setup.1.0010.exe", "#!/bin/sh\necho started > \"$(dirname \"$0\")/setup.log\"\n");
            File.SetUnixFileMode(i.Path("update/setup.1.0010.exe"), (UnixFileMode)0x1ed); // rwxr-xr-x
            i.Start();
            i.WaitClosed();
            Assert.Equal("started", File.ReadAllText(i.Path("setup.log")).Trim());
            // No request beyond the version check proves the installer was not downloaded.
            Assert.Equal(new[] { Check }, i.Requests);
        }
    }

    [Fact]
    public void GameUpdate_DownloadsUnpacksAndStartsGame()
    {
        using (Install i = new Install("1.0009", "1.1", "0"))
        {
            string game = System.IO.Path.Combine(i.site, "gamefiles");
            Directory.CreateDirectory(game + "/data");
            File.WriteAllText(game + "/readme.txt", "readme");
            File.WriteAllText(game + "/data/level.txt", "level one");
            // CompressTo leaves its package, named after the folder, inside that folder; it is
            // moved to the name the game URL asks for.
            Compress.CompressTo(game);
            File.Move(game + "/gamefiles.zip", System.IO.Path.Combine(i.site, "game.tmp"));
            i.Start();
            i.WaitClosed();
            Assert.Contains("正在解压安装", i.Screen);
            Assert.Equal("readme", File.ReadAllText(i.Path("readme.txt")));
            Assert.Equal("level one", File.ReadAllText(i.Path("data/level.txt")));
            Assert.False(File.Exists(i.Path("game.tmp")));
            // Line two of gamever holds the game version, and it must now read 1.1.
            Assert.Equal("1.1", File.ReadAllLines(i.Path("gamever"))[1]);
            Assert.Equal("-popupwindow", File.ReadAllText(i.Path("game.log")).Trim());
        }
    }

    [Fact]
    public void ScriptsDllUpdate_SavesDllAndStartsLauncherAgain()
    {
        // The DLL version 2 in versions.json differs from the 1 on line three of gamever, so only
        // the scripts DLL is out of date.
        using (Install i = new Install("1.0009", "1.0", "2"))
        {
            byte[] dll = Encoding.UTF8.GetBytes("scripts 2");
            File.WriteAllBytes(System.IO.Path.Combine(i.site, "Assembly-CSharp.dll"), dll);
            i.Write("gamever", "1.0009\r\n1.0\r\n1");
            i.Start();
            i.WaitClosed(); // the launcher started again shares the screen: it finds all current, starts the game and exits
            Assert.Equal(dll, File.ReadAllBytes(i.Path("hjha888_Data/Managed/Assembly-CSharp.dll")));
            Assert.Equal("2", File.ReadAllLines(i.Path("gamever"))[2]);
            // One version check for each of the two launcher runs.
            Assert.Equal(2, i.Requests.Count(r => r == Check));
            Assert.Equal("-popupwindow", File.ReadAllText(i.Path("game.log")).Trim());
        }
    }

    [Fact]
    public void DllAlreadyInUpdateFolder_ReplacesScriptsDllAndStartsGame()
    {
        using (Install i = new Install("1.0009", "1.0", "2"))
        {
            i.Write("gamever", "1.0009\r\n1.0\r\n1");
            // A DLL already under update/, named Assembly-CSharp.<version>.dll, is used in place
            // of a download.
            i.Write("update/Assembly-CSharp.2.dll", "scripts 2");
            i.Start();
            i.WaitClosed();
            Assert.Equal("scripts 2", File.ReadAllText(i.Path("hjha888_Data/Managed/Assembly-CSharp.dll")));
            Assert.Equal("-popupwindow", File.ReadAllText(i.Path("game.log")).Trim());
        }
    }

    [Fact]
    public void GameRunning_AsksToCloseIt_RetryChecksAgain()
    {
        using (Install i = new Install("1.0009", "1.1", "0"))
        {
            // A copy of sleep named hjha keeps a process of that name alive for 60 seconds, which
            // the launcher takes to be the running game.
            File.Copy("/bin/sleep", i.Path("hjha"));
            using (Process game = Process.Start(i.Path("hjha"), "60"))
            {
                try
                {
                    i.Start();
                    i.WaitFor("发现正在运行游戏,请关闭游戏后重试! [1 重试] [2 取消]");
                }
                finally
                {
                    // The finally block kills it even when the wait fails, so it never outlives
                    // the test.
                    game.Kill();
                    game.WaitForExit();
                }
            }
            // With the fake game gone, the retry passes the check, and the game version 1.1
            // differs from the installed one, so the download starts.
            i.Type("1");
            i.WaitFor("正在下载更新");
        }
    }

    /// <summary>
    /// The first row blocks the game package's temporary file and the second blocks the scripts
    /// DLL's, each by a folder of that name in the install folder.
    /// </summary>
    [Theory]
    [InlineData("1.1", "0", "game.tmp", "game.tmp.tmp")]
    [InlineData("1.0", "2", "Assembly-CSharp.dll", "hjha888_Data/Managed/Assembly-CSharp.dll.tmp")]
    public void FileThatCannotBeSaved_ShowsSaveFailed_ExitQuits(string game, string dll, string download, string blocked)
    {
        using (Install i = new Install("1.0009", game, dll))
        {
            i.Write("gamever", "1.0009\r\n1.0\r\n1");
            File.WriteAllText(System.IO.Path.Combine(i.site, download), "package");
            Directory.CreateDirectory(i.Path(blocked)); // a folder stands where the launcher writes
            i.Start();
            i.WaitFor("保存失败! [1 退出]");
            i.Type("1");
            i.WaitClosed();
            // No game.log means the game was never started after the failed save.
            Assert.False(File.Exists(i.Path("game.log")));
        }
    }

    [Fact]
    public void PortalLinkOpensPayPage()
    {
        using (Install i = new Install(null, null, null))
        {
            i.Start();
            // Typing "web 2" asks for portal link 2; the launcher echoes an OpenURL line naming
            // the pay page.
            i.Type("web 2");
            i.WaitFor("OpenURL http://www.game-portal.example/pay.se");
        }
    }

    /// <summary>
    /// Binds a loopback listener to port 0 so the system picks a free port, reads that port and
    /// releases it. It also serves as a port nobody listens on, as in the first setup URL.
    /// </summary>
    internal static int FreePort()
    {
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>
    /// One launcher run: a copy of the built player, a site folder served by the listener, the
    /// logged request lines and the captured stdout.
    /// </summary>
    sealed class Install : IDisposable
    {
        /// <summary>
        /// dir is an install subfolder of a new temp folder, which lets Dispose delete that whole
        /// parent.
        /// </summary>
        public readonly string dir = ScriptTests.NewFolder() + "/install";
        public readonly string site = ScriptTests.NewFolder();
        readonly List<string> requests = new List<string>();
        readonly StringBuilder screen = new StringBuilder();
        public readonly HttpListener server;
        readonly int port = FreePort();
        Process launcher;
        /// <summary>
        /// Set on the output-reader thread and polled by Until on the test thread.
        /// </summary>
        volatile bool closed;

        /// <summary>versions.json names the launcher's, the game's and the DLL's versions; empty where boot is null.</summary>
        public Install(string boot, string game, string dll)
        {
            // cp -a copies the built player folder, and since dir does not exist yet, the copy
            // itself becomes dir.
            Run("cp", "-a", Setting("PlayerDir"), dir);
            // StubsDir is joined without a separator, so its value must end in a slash.
            Run("cp", Setting("StubsDir") + "hjha.exe", dir);
            string versions = boot == null ? string.Empty : "{\"Vers\":["
                + Version(1, boot, "http://localhost:" + FreePort() + "/setup.exe", "http://mirror1.example/setup." + boot + ".exe", "http://mirror2.example/setup.exe") + ","
                + Version(2, game, "http://mirror1.example/game.tmp") + ","
                + Version(3, dll, "http://mirror1.example/Assembly-CSharp.dll") + "]}";
            File.WriteAllText(System.IO.Path.Combine(site, "versions.json"), versions);
            // The callback runs on listener threads, so the request list is locked both here and
            // in Requests.
            server = GameServer.Start(port, site, (line, body) => { lock (requests) { requests.Add(line); } });
        }

        public string[] Requests
        {
            // Returns a snapshot, so callers can read it while the listener keeps adding.
            get { lock (requests) { return requests.ToArray(); } }
        }

        public string Screen
        {
            get { lock (screen) { return screen.ToString(); } }
        }

        public string Path(string name)
        {
            return System.IO.Path.Combine(dir, name);
        }

        public void Write(string name, string text)
        {
            // Creates parent folders first, so nested names such as update/setup.1.0010.exe work.
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path(name)));
            File.WriteAllText(Path(name), text);
        }

        public void Start()
        {
            // stdin is redirected for Type and stdout for Screen; the working directory is the
            // install folder, so relative paths resolve there.
            ProcessStartInfo start = new ProcessStartInfo(Path("hjha888")) { RedirectStandardInput = true, RedirectStandardOutput = true, WorkingDirectory = dir };
            // The proxy sends every request, whatever its host, to the listener; no_proxy makes
            // localhost URLs go direct.
            start.Environment["http_proxy"] = "http://127.0.0.1:" + port;
            start.Environment["no_proxy"] = "localhost";
            launcher = Process.Start(start);
            launcher.OutputDataReceived += (sender, e) =>
            {
                // Null data marks the end of the stdout stream.
                if (e.Data == null)
                {
                    closed = true;
                    return;
                }
                lock (screen)
                {
                    screen.AppendLine(e.Data);
                }
            };
            launcher.BeginOutputReadLine();
        }

        public void Type(string line)
        {
            launcher.StandardInput.WriteLine(line);
        }

        public void WaitFor(string text)
        {
            Until(() => Screen.Contains(text), "the screen to show " + text);
        }

        /// <summary>Until every process that shares the launcher's screen has ended.</summary>
        public void WaitClosed()
        {
            Until(() => closed, "the launcher to exit");
        }

        public void Until(Func<bool> done, string what)
        {
            // Polls up to 300 times at 100 ms, about 30 seconds in all.
            for (int n = 0; n < 300 && !done(); n++)
            {
                Thread.Sleep(100);
            }
            // Checks once more after the loop; a failure message carries the whole screen and the
            // request log.
            Assert.True(done(), "waited for " + what + "; the screen:\n" + Screen + "requests:\n" + string.Join("\n", Requests));
        }

        public void Dispose()
        {
            if (launcher != null && !launcher.HasExited)
            {
                // Kill(true) ends the whole process tree, including a restarted launcher or a
                // started game, then waits up to 10 seconds.
                launcher.Kill(true);
                launcher.WaitForExit(10000);
            }
            server.Close();
            Directory.Delete(System.IO.Path.GetDirectoryName(dir), true);
            Directory.Delete(site, true);
        }

        static string Version(int id, string ver, params string[] urls)
        {
            return "{\"id\":" + id + ",\"ver\":\"" + ver + "\",\"downLoadPath\":[\"" + string.Join("\",\"", urls) + "\"]}";
        }

        static string Setting(string key)
        {
            // Reads AssemblyMetadata attributes on the test assembly; First throws if the key is
            // missing.
            return typeof(LauncherTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == key).Value;
        }

        static void Run(string command, params string[] args)
        {
            using (Process process = Process.Start(command, args))
            {
                // Waits so each copy is complete before the next step writes into dir.
                process.WaitForExit();
            }
        }
    }
}
