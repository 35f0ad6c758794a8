/*
 * Runs AxdServerHost against a real node process, the way the window calls it, and checks each
 * behaviour through its public calls and the port file. The static constructor sets PD_HOME and
 * PD_DOWNLOAD to folders under one temp directory. xUnit makes a new instance for each test, so
 * the instance constructor runs before every test: it points ProgramFiles at a linked node and
 * deletes the saved port. Dispose stops the server after every test. The tests share the host's
 * static state, so each one leans on that reset.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Xunit;

namespace EVRARO;

/// <summary>AxdServerHost 의 일 — 창이 부르는 그대로, PATH 의 node 로 띄운 대역 서버에 대고.</summary>
public sealed class AxdServerHostTests : IDisposable
{
    /// <summary>
    /// Created once per test run; every later path and every node folder lives under it, so folders
    /// made by UseNode are reused across tests.
    /// </summary>
    static readonly string Temp = Directory.CreateTempSubdirectory("axd-tests-").FullName;
    static readonly string Home = Path.Combine(Temp, "home");
    static readonly string Downloads = Path.Combine(Temp, "downloads");
    static readonly string PortFile = Path.Combine(Home, "server.port");

    static AxdServerHostTests()
    {
        // Set before AxdServerHost's static state is made, as a user's PD_HOME would be.
        Environment.SetEnvironmentVariable("PD_HOME", Home);
        Environment.SetEnvironmentVariable("PD_DOWNLOAD", Downloads);
        // Cleared so no inherited port overrides the default and spare port choice the tests
        // assert.
        Environment.SetEnvironmentVariable("PD_PORT", null);
        Directory.CreateDirectory(Home);
    }

    public AxdServerHostTests()
    {
        // FindNode looks for %ProgramFiles%\nodejs\node.exe: here it links to the node on PATH.
        var node = Environment.GetEnvironmentVariable("PATH")!.Split(Path.PathSeparator)
            .Select(dir => Path.Combine(dir, "node")).First(File.Exists);
        // Runs before every test, so a test that switched ProgramFiles to the "broken" folder is
        // undone for the next one.
        UseNode("real", program => File.CreateSymbolicLink(program, node));
        // Each test starts with no saved port, so the default port is tried first; File.Delete
        // does not throw when the file is absent.
        File.Delete(PortFile);
    }

    public void Dispose() => AxdServerHost.Stop(TimeSpan.FromSeconds(5));

    /// <summary>
    /// Builds &lt;Temp&gt;/&lt;name&gt;/nodejs/node.exe only on first use, then points ProgramFiles
    /// at that folder.
    /// </summary>
    static void UseNode(string name, Action<string> make)
    {
        var folder = Path.Combine(Temp, name);
        var program = Path.Combine(folder, "nodejs", "node.exe");
        if (!File.Exists(program))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(program)!);
            make(program);
        }
        Environment.SetEnvironmentVariable("ProgramFiles", folder);
    }

    /// <summary>
    /// Polls done every 50 ms and returns true as soon as it holds, or false once the deadline has
    /// passed, for example after about 15 seconds by default.
    /// </summary>
    static bool Until(Func<bool> done, int seconds = 15)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!done())
        {
            if (DateTime.UtcNow > deadline) return false;
            Thread.Sleep(50);
        }
        return true;
    }

    /// <summary>
    /// Reads the host's private static _process field, so tests can compare or kill the exact
    /// process the host is watching.
    /// </summary>
    static Process Server() =>
        (Process)typeof(AxdServerHost).GetField("_process", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;

    [Fact]
    public void StartChoosesTheDefaultPortAndSavesIt()
    {
        Assert.Null(AxdServerHost.Start());

        Assert.Equal(AxdServerHost.DefaultPort, AxdServerHost.Port);
        var health = AxdServerHost.HealthText();
        Assert.Contains("\"app\":\"premium-downloader\"", health);
        // Backslashes in Root are doubled because the health JSON escapes them.
        Assert.Contains(AxdServerHost.Root.Replace("\\", "\\\\"), health);
        Assert.Equal("5179", File.ReadAllText(PortFile));
    }

    [Fact]
    public void SecondStartHoldsOurRunningServer()
    {
        Assert.Null(AxdServerHost.Start());
        var first = Server();

        Assert.Null(AxdServerHost.Start());

        Assert.Same(first, Server());
        Assert.Contains("\"holds\":1", AxdServerHost.HealthText());
    }

    [Fact]
    public void PortOfAnotherProgramIsPassedOverAndTheNextIsSavedFirst()
    {
        // Another program on 5179 answers no health: it accepts and hangs up.
        var other = new TcpListener(IPAddress.Loopback, AxdServerHost.DefaultPort);
        other.Start();
        // Accepts every connection and closes it at once, so the port is taken but the health
        // check gets no answer.
        _ = Task.Run(async () =>
        {
            while (true) (await other.AcceptSocketAsync()).Dispose();
        });
        try
        {
            Assert.Null(AxdServerHost.Start());
            Assert.Equal(AxdServerHost.SparePorts[0], AxdServerHost.Port);
        }
        finally
        {
            other.Stop();
        }
        // Stopped here rather than left to Dispose because the same test starts again. The saved
        // port file survives, since only the constructor deletes it.
        AxdServerHost.Stop(TimeSpan.FromSeconds(5));

        // The saved port comes before the default one, now free again.
        Assert.Null(AxdServerHost.Start());
        Assert.Equal(AxdServerHost.SparePorts[0], AxdServerHost.Port);
    }

    [Fact]
    public void StopQuitsWithThePageTokenAndThePortCloses()
    {
        Assert.Null(AxdServerHost.Start());

        AxdServerHost.Stop(TimeSpan.FromSeconds(5));

        Assert.False(AxdServerHost.PortOpen());
        Assert.True(Server().HasExited);
    }

    [Fact]
    public void ServerThatEndsIsStartedAgainUntilMaxRestartsAndRestartClearsTheCount()
    {
        var restarted = 0;
        var failed = new List<string>();
        // Both handlers run on the watcher's thread, hence Interlocked and the lock.
        Action onRestarted = () => Interlocked.Increment(ref restarted);
        Action<string, string> onFailed = (title, _) => { lock (failed) failed.Add(title); };
        AxdServerHost.Restarted += onRestarted;
        AxdServerHost.Failed += onFailed;
        try
        {
            // Restart, not Start, so the crash count begins at zero.
            Assert.Null(AxdServerHost.Restart());
            for (var crash = 1; crash <= AxdServerHost.MaxRestarts; crash++)
            {
                Server().Kill();
                Assert.True(Until(() => restarted == crash && AxdServerHost.PortOpen()));
            }
            // This kill is one beyond MaxRestarts, so the watcher reports Failed instead of
            // starting the server again.
            Server().Kill();
            Assert.True(Until(() => failed.Count == 1));
            Assert.Equal("AXD 서버가 거듭 꺼졌습니다", failed[0]);
            Assert.False(AxdServerHost.PortOpen());

            // A fresh Restart clears the count: one more kill is revived again, and Failed stays
            // at one entry.
            Assert.Null(AxdServerHost.Restart());
            Server().Kill();
            Assert.True(Until(() => restarted == AxdServerHost.MaxRestarts + 1 && AxdServerHost.PortOpen()));
            Assert.Single(failed);
        }
        finally
        {
            // The events are static, so the handlers are removed to keep them from firing in later
            // tests.
            AxdServerHost.Restarted -= onRestarted;
            AxdServerHost.Failed -= onFailed;
        }
    }

    [Fact]
    public void ServerThatEndsAtOnceIsToldWithItsExitCodeAndErrorLog()
    {
        // The earlier server state is ended before ProgramFiles is pointed at the failing program.
        AxdServerHost.Abort();
        UseNode("broken", program =>
        {
            // The script writes a line into the file named by PD_ERR_LOG and exits with code 7, so
            // the failure can be matched to its exit code and error log.
            File.WriteAllText(program, "#!/bin/sh\necho \"listen EADDRINUSE 127.0.0.1:$PD_PORT\" >> \"$PD_ERR_LOG\"\nexit 7\n");
            if (!OperatingSystem.IsWindows())
                File.SetUnixFileMode(program, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        });

        var failed = 0;
        Action<string, string> onFailed = (_, _) => Interlocked.Increment(ref failed);
        AxdServerHost.Failed += onFailed;
        try
        {
            // Restart, as the window's button does, so the watcher is live during the start.
            var failure = AxdServerHost.Restart();

            Assert.NotNull(failure);
            Assert.Equal("서버가 시작하자마자 꺼졌습니다(종료 코드 7)", failure.Value.Title);
            // The port shows as 5179 because the constructor removed any saved port.
            Assert.StartsWith("listen EADDRINUSE 127.0.0.1:5179\n", failure.Value.Text);
            // The failed start is told once, by Start alone: nothing revives it behind the caller.
            Assert.False(Until(() => failed > 0, 2));
        }
        finally
        {
            AxdServerHost.Failed -= onFailed;
        }
    }

    [Fact]
    public void CallsReadTheServerAndSayWhenNoneAnswers()
    {
        Assert.Null(AxdServerHost.Start());

        // An idle server reports zero busy and zero background work.
        Assert.Equal(0, AxdServerHost.Busy());
        Assert.Equal(0, AxdServerHost.Background());
        AxdServerHost.Drain();
        Assert.Contains("POST /api/drain", AxdServerHost.ServerLogTail(4096));
        // ServerLogTail caps its result at the requested number of characters.
        Assert.True(AxdServerHost.ServerLogTail(20).Length <= 20);

        AxdServerHost.Stop(TimeSpan.FromSeconds(5));
        Assert.StartsWith("답 없음(", AxdServerHost.HealthText());
        // Once no server answers, Busy falls back to 0.
        Assert.Equal(0, AxdServerHost.Busy());
    }

    [Fact]
    public void RescuedDownloadsAreMergedWithoutOverwriting()
    {
        var rescued = Path.Combine(Home, "rescued-download-1");
        Directory.CreateDirectory(Path.Combine(rescued, "clips"));
        Directory.CreateDirectory(Downloads);
        File.WriteAllText(Path.Combine(rescued, "same.mp4"), "rescued");
        File.WriteAllText(Path.Combine(rescued, "clips", "new.mp4"), "rescued");
        File.WriteAllText(Path.Combine(Downloads, "same.mp4"), "kept");

        Assert.Null(AxdServerHost.Start());

        Assert.Equal("kept", File.ReadAllText(Path.Combine(Downloads, "same.mp4")));
        Assert.Equal("rescued", File.ReadAllText(Path.Combine(Downloads, "clips", "new.mp4")));
        // Only the clashing file is left in the rescued folder: new.mp4 was moved out and the
        // emptied clips folder no longer remains.
        Assert.Equal(["same.mp4"], Directory.GetFileSystemEntries(rescued).Select(Path.GetFileName));
    }
}
