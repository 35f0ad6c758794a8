/*
 * Launches a Node.js server from the app folder as a child process on a loopback port, watches it,
 * and starts it again when it exits on its own. Start checks for server/index.js and a node.exe,
 * then ChoosePort probes candidate ports. For a port that answers, Identify reads the /api/health
 * reply to tell this folder's own server from another AXD folder's server or a foreign program.
 * Start then reuses our server, launches a new one, or returns a title and text describing why it
 * could not. A launched server is watched only after its port answers, and an exit nobody asked
 * for triggers Revive up to MaxRestarts times, which raises Restarted or Failed. Stop and Abort
 * set the shared _stopping flag so the exits they cause are not revived, and every HTTP helper
 * talks to whatever Port currently holds.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace EVRARO;

/// <summary>
/// AX 데스크톱 창이 AXD 서버를 자기 자식으로 띄운다. 창이 서버를 지켜보고, 저절로 꺼지면 다시 띄운다.
/// </summary>
internal static partial class AxdServerHost
{
    /// <summary>
    /// Identify treats a listener as an AXD server only when the health reply's "app" field equals
    /// this value.
    /// </summary>
    private const string AppId = "premium-downloader";
    /// <summary>
    /// Tried right after the saved port, and used as Port when there is no saved port and no usable
    /// one.
    /// </summary>
    public const int DefaultPort = 5179;
    // 앞에서부터 자리를 찾는다.
    public static readonly int[] SparePorts = { 38127, 38179, 38227, 38277, 38327, 38377, 38427 };
    public static readonly string Root;
    public static readonly bool Installed;
    public static readonly string Home;
    public static readonly string Downloads;
    /// <summary>
    /// When set, ChoosePort uses only this port and never scans, and SavePort never writes the port
    /// file.
    /// </summary>
    private static readonly int? FixedPort = FixedPortFromEnvironment();
    /// <summary>
    /// How long StartServer polls for the port before giving up; the timeout message shows it in
    /// whole seconds.
    /// </summary>
    private static readonly TimeSpan ServerWait;

    /// <summary>
    /// ChoosePort rewrites this while it scans, so PortOpen, Identify and Url check whichever
    /// candidate is being tested.
    /// </summary>
    public static int Port { get; private set; }
    public static string Url(string path = "/") => $"http://127.0.0.1:{Port}{path}";

    /// <summary>
    /// None means free, Ours means a server reporting the same Root, Other means anything else that
    /// answers, and Blocked means no usable port.
    /// </summary>
    public enum Owner { None, Ours, Other, Blocked }

    private static Process? _process;              // 우리가 띄운 서버 · 아니면 보는 이가 붙지 않음
    /// <summary>
    /// Kept so Revive can relaunch with the same executable that Start found.
    /// </summary>
    private static string? _node;
    /// <summary>
    /// The Exited handler and Revive read this on thread-pool threads, while Stop, Abort and
    /// Restart set it from the caller's thread.
    /// </summary>
    private static volatile bool _stopping;
    /// <summary>
    /// Revive increments this before comparing it, so with MaxRestarts 3 the fourth unrequested
    /// exit raises Failed instead of relaunching.
    /// </summary>
    private static int _restarts;
    public const int MaxRestarts = 3;

    /// <summary>서버가 다시 뜨면.</summary>
    public static event Action? Restarted;
    /// <summary>다시 띄우지 못하면 — 제목과 본문을 넘긴다.</summary>
    public static event Action<string, string>? Failed;

    /// <summary>
    /// Returns null on success, otherwise a title and text to show. The port file is saved only
    /// after a port was reused or a server actually came up.
    /// </summary>
    public static (string Title, string Text)? Start()
    {
        if (!File.Exists(Path.Combine(Root, "server", "index.js")))
            return ("AXD 서버 파일이 없습니다", "AXD\\server\\index.js 가 실행 파일 곁에 있어야 합니다.\n" + Root);

        var node = FindNode();
        if (node is null) return ("Node.js 를 찾지 못했습니다", "AXD\\node\\node.exe 가 빠졌습니다. AX 를 다시 설치해 주세요.");
        _node = node;

        switch (ChoosePort(out var otherRoot))
        {
            case Owner.Blocked:
                return ("서버를 띄울 포트를 찾지 못했습니다",
                    $"{DefaultPort} · {SparePorts[0]}~{SparePorts[^1]} 이 모두 막혀 있거나 다른 프로그램이 쓰고 있습니다.");
            case Owner.Other:
                // otherRoot is set only when the listener proved to be AXD from a different
                // folder; otherwise it is a foreign program, so the text points to PD_PORT.
                return otherRoot is { } root
                    ? ($"{Port} 포트를 다른 폴더의 AXD 가 쓰고 있습니다", root + "\n그쪽 AXD 를 닫은 뒤 다시 켜세요.")
                    : ($"{Port} 포트를 다른 프로그램이 쓰고 있습니다", "그 프로그램을 끄거나 PD_PORT 로 다른 포트를 고르세요.");
            case Owner.Ours:
                // Reuses the server that is already running: nothing is launched and no watcher is
                // attached on this path.
                Hold();
                break;
            default:
                if (StartServer(node) is { } failure) return failure;
                break;
        }

        SavePort();
        return null;
    }

    /// <summary>
    /// 쓸 포트를 고른다 — 우리 서버가 이미 있으면 Ours, 빈 자리면 None,
    /// 고정 포트를 남이 쓰면 Other, 자리가 없으면 Blocked.
    /// </summary>
    public static Owner ChoosePort(out string? otherRoot)
    {
        otherRoot = null;
        // With a fixed port, silence means None at once, without the binding test that the scan
        // uses.
        if (FixedPort is { } fixedPort)
        {
            Port = fixedPort;
            if (!PortOpen()) return Owner.None;
            return Identify(out otherRoot);
        }
        // Candidates are the saved port (or the default), the default, then the spares, with
        // duplicates removed. For example, a saved 38179 gives 38179, 5179, 38127, 38227 and so
        // on.
        foreach (var candidate in new[] { SavedPort() ?? DefaultPort, DefaultPort }.Concat(SparePorts).Distinct())
        {
            Port = candidate;
            // Identify runs only when something answers. Ours ends the search and Other skips the
            // port, while any other result, such as a closing server that freed the port, falls
            // through to the binding test.
            if (PortOpen() && Identify(out var root) is { } owner)
                switch (owner)
                {
                    case Owner.Ours: return Owner.Ours;
                    case Owner.Other: continue; // 남이 쓰는 자리는 건너뛴다
                }
            // A port that did not answer may still refuse a bind, so only a successful exclusive
            // bind counts as free.
            if (CanListen(candidate)) return Owner.None;
        }
        // Resets Port so the Blocked message and later URLs name the saved or default port rather
        // than the last spare tried.
        Port = SavedPort() ?? DefaultPort;
        return Owner.Blocked;
    }

    /// <summary>
    /// Binds loopback exclusively and releases the port at once; any SocketException counts as
    /// unusable.
    /// </summary>
    private static bool CanListen(int port)
    {
        try
        {
            var listener = new TcpListener(IPAddress.Loopback, port) { ExclusiveAddressUse = true };
            listener.Start();
            listener.Stop();
            return true;
        }
        catch (SocketException)
        {
            return false;
        }
    }
    /// <summary>
    /// Holds the last used port as invariant-culture digits, which SavedPort reads back.
    /// </summary>
    private static string PortFile => Path.Combine(Home, "server.port");
    /// <summary>
    /// The server gets this path as PD_ERR_LOG, and StartServer writes a banner to it that Tail
    /// uses to find the current run.
    /// </summary>
    private static string ErrLog => Path.Combine(Home, "logs", "server.err.log");

    private static int? SavedPort()
    {
        try
        {
            // A missing, unreadable or out-of-range file such as "70000" yields null, so callers
            // fall back to DefaultPort.
            return int.TryParse(File.ReadAllText(PortFile).Trim(), out var port) && port is > 0 and < 65536 ? port : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static void SavePort()
    {
        if (FixedPort is not null || SavedPort() == Port) return; // 이미 선 포트는 거푸 쓰지 않는다
        try
        {
            Directory.CreateDirectory(Home);
            File.WriteAllText(PortFile, Port.ToString(CultureInfo.InvariantCulture));
        }
        catch (Exception)
        {
            // 포트 파일이 없어도 서버는 선다.
        }
    }

    private static (string Title, string Text)? StartServer(string node)
    {
        try
        {
            // The log is deleted once it passes 1 MiB (1,048,576 bytes), so it restarts instead of
            // growing. Failures in this housekeeping do not stop the launch.
            Directory.CreateDirectory(Path.GetDirectoryName(ErrLog)!);
            if (File.Exists(ErrLog) && new FileInfo(ErrLog).Length > 1_048_576) File.Delete(ErrLog);
            // Tail looks for the "==== " prefix of this banner so that it shows only output from
            // this launch.
            File.AppendAllText(ErrLog, $"\r\n==== {DateTime.Now:yyyy-MM-dd HH:mm:ss} 서버 시작 ====\r\n");
        }
        catch (Exception)
        {
        }

        var index = Path.Combine(Root, "server", "index.js");
        // UseShellExecute must be false for the Environment entries below to reach the child.
        var info = new ProcessStartInfo(node)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = Root,
        };
        // ArgumentList handles quoting itself, so a Root containing spaces still passes as one
        // argument.
        info.ArgumentList.Add(index);
        info.Environment["PD_ERR_LOG"] = ErrLog;
        info.Environment["AX_TOOL_TAIL"] = ToolScope.Suffix;
        info.Environment["AX_LOCAL_ROOT"] = SettingsFolder.Default;
        info.Environment["AX_SESSION"] = ToolClient.SessionId.ToString(CultureInfo.InvariantCulture);
        // Tells the child which port ChoosePort settled on.
        info.Environment["PD_PORT"] = Port.ToString(CultureInfo.InvariantCulture);
        info.Environment["AX_COMMON_JSON"] = Path.Combine(SettingsFolder.Default, "common.json");
        info.Environment["AX_APP_BASE"] = AppContext.BaseDirectory;
        // Home and download paths are passed only for an installed app or when PD_HOME is already
        // set here. Rescued folders are merged into Downloads before the server starts.
        if (Installed || Environment.GetEnvironmentVariable("PD_HOME") is { Length: > 0 })
        {
            info.Environment["PD_HOME"] = Home;
            info.Environment["PD_DOWNLOAD"] = Downloads;
            FinishRescue();
        }
        try
        {
            _process = Process.Start(info);
        }
        catch (Exception error) when (error is System.ComponentModel.Win32Exception or InvalidOperationException or IOException)
        {
            CrashGuard.Log("axd-server-start", error);
            return ("서버를 띄우지 못했습니다", $"{error.Message}\n{node}\n\n전체 기록: {ErrLog}");
        }
        // Process.Start can return null without throwing, which gets its own message.
        if (_process is null) return ("서버를 띄우지 못했습니다", node + "\n\n전체 기록: " + ErrLog);
        ChildProcessJob.Add(_process);

        // Returns as soon as the port answers; an early exit is reported with its exit code and
        // the log tail rather than waiting out ServerWait. Only a server that answered is watched,
        // so that early exit is not also revived behind the caller.
        var deadline = DateTime.UtcNow + ServerWait;
        // Polls every 150 ms until the port answers, the process exits, or ServerWait runs out.
        while (DateTime.UtcNow < deadline)
        {
            if (PortOpen())
            {
                Watch(_process);
                return null;
            }
            if (_process is { HasExited: true })
                return ($"서버가 시작하자마자 꺼졌습니다(종료 코드 {_process.ExitCode})",
                    Tail(ErrLog) + "\n\n전체 기록: " + ErrLog);
            Thread.Sleep(150);
        }

        return ($"서버가 {ServerWait.TotalSeconds:0}초 안에 뜨지 않았습니다", $"127.0.0.1:{Port}\n\n{Tail(ErrLog)}\n\n전체 기록: {ErrLog}");
    }

    /// <summary>창이 닫힐 때 서버를 내린다.</summary>
    public static void Stop(TimeSpan wait)
    {
        _stopping = true; // 이 끝냄은 사고가 아니다 — 되살리지 않는다
        // Reads the token from the start page, then posts /api/quit with it. If reading the token
        // throws, the quit request is skipped and only logged.
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(3) };
            var token = Token(http);
            using var quit = new HttpRequestMessage(HttpMethod.Post, Url("/api/quit"));
            if (token is not null) quit.Headers.Add("X-PD-Token", token);
            http.Send(quit).Dispose();
        }
        catch (Exception error)
        {
            CrashGuard.Log("axd-stop", error);
        }

        // One deadline covers both waits. For example, with a 5 s wait and the port closing after
        // 2 s, WaitForExit gets about 3 s. Math.Max keeps the timeout from going negative, because
        // -1 would mean wait forever.
        var deadline = DateTime.UtcNow + wait;
        while (DateTime.UtcNow < deadline && PortOpen()) Thread.Sleep(100);
        try
        {
            _process?.WaitForExit((int)Math.Max(0, (deadline - DateTime.UtcNow).TotalMilliseconds));
        }
        catch (Exception)
        {
        }

        // 남은 yt-dlp 를 끝낸다. 이 앱 폴더에서 띄운 것만 끝내므로 다른 프로그램 것은 건드리지 않는다.
        EndLeftoverYtdlp();
    }

    private static void EndLeftoverYtdlp()
    {
        foreach (var leftover in Process.GetProcessesByName("yt-dlp"))
        {
            try
            {
                var path = leftover.MainModule?.FileName;
                // Paths are compared case-insensitively by prefix, and Kill(true) ends the whole
                // process tree. A process whose module cannot be read is logged, and the loop
                // moves on.
                if (path is not null && path.StartsWith(AppContext.BaseDirectory, StringComparison.OrdinalIgnoreCase))
                    leftover.Kill(true);
            }
            catch (Exception error)
            {
                CrashGuard.Log("axd-stop", error);
            }
            finally
            {
                // Each handle returned by GetProcessesByName is released whether or not it was
                // killed.
                leftover.Dispose();
            }
        }
    }

    private static void Watch(Process process)
    {
        // Exited is raised only when EnableRaisingEvents is true.
        process.EnableRaisingEvents = true;
        process.Exited += (_, _) =>
        {
            // Ignores exits caused by Stop or Abort, and exits of a process that a later launch
            // has replaced in _process.
            if (_stopping || process != _process) return;
            int code;
            try
            {
                // ExitCode can throw here, so -1 stands in for the note.
                code = process.ExitCode;
            }
            catch (Exception)
            {
                code = -1;
            }
            CrashGuard.Note("axd-server-exited", $"서버가 저절로 꺼짐(종료 코드 {code}) · 다시 켬 {_restarts + 1}/{MaxRestarts}");
            // Revive runs on the thread pool because its StartServer call can block for up to
            // ServerWait.
            Task.Run(Revive);
        };
    }

    private static void Revive()
    {
        if (_stopping) return;
        if (++_restarts > MaxRestarts || _node is null)
        {
            Failed?.Invoke("AXD 서버가 거듭 꺼졌습니다", Tail(ErrLog) + "\n\n전체 기록: " + ErrLog);
            return;
        }
        // A successful StartServer watches the new process, so later exits keep counting toward
        // MaxRestarts.
        if (StartServer(_node) is { } failure)
        {
            Failed?.Invoke(failure.Title, failure.Text);
            return;
        }
        Restarted?.Invoke();
    }

    /// <summary>
    /// A manual retry clears the restart count and the stop flag, then runs the full Start again,
    /// port choice included.
    /// </summary>
    public static (string Title, string Text)? Restart()
    {
        _restarts = 0;
        _stopping = false;
        return Start();
    }

    public static void Abort()
    {
        // Set before the kill so that the Exited handler ignores the exit this causes.
        _stopping = true;
        try
        {
            // A local copy makes the exit check and the kill act on the same object even if
            // _process changes.
            var process = _process;
            if (process is { HasExited: false }) process.Kill(true);
        }
        catch (Exception error)
        {
            CrashGuard.Log("axd-server-abort", error);
        }
    }

    /// <summary>서버에 비우기를 알린다.</summary>
    public static void Drain()
    {
        // Uses the same token-then-POST pattern as Stop; a server that is already gone only
        // produces a log entry.
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(3) };
            var token = Token(http);
            using var request = new HttpRequestMessage(HttpMethod.Post, Url("/api/drain"));
            if (token is not null) request.Headers.Add("X-PD-Token", token);
            http.Send(request).Dispose();
        }
        catch (Exception error)
        {
            CrashGuard.Log("axd-drain", error); // 서버가 이미 내려갔으면 그게 답이다
        }
    }

    /// <summary>서버가 알리는 background 수 · 답이 없으면 0.</summary>
    public static int Background()
    {
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(2) };
            using var json = JsonDocument.Parse(http.GetStringAsync(Url("/api/health")).GetAwaiter().GetResult());
            // A missing or non-integer "background" field, or any request or parse failure, yields
            // 0.
            return json.RootElement.TryGetProperty("background", out var count) && count.TryGetInt32(out var n) ? n : 0;
        }
        catch (Exception) { return 0; }
    }

    /// <summary>받는 중인 수 · 답이 없으면 0.</summary>
    public static int Busy()
    {
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(2) };
            using var json = JsonDocument.Parse(http.GetStringAsync(Url("/api/health")).GetAwaiter().GetResult());
            // The "busy" field is read with the same fallbacks as Background.
            return json.RootElement.TryGetProperty("busy", out var count) && count.TryGetInt32(out var n) ? n : 0;
        }
        catch (Exception) { return 0; }
    }

    /// <summary>건강 응답을 글 그대로 돌려준다.</summary>
    public static string HealthText()
    {
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(2) };
            // Returns the raw body. On failure it returns the exception type name instead of
            // throwing.
            return http.GetStringAsync(Url("/api/health")).GetAwaiter().GetResult();
        }
        catch (Exception error)
        {
            return "답 없음(" + error.GetType().Name + ")";
        }
    }

    private static string? Token(HttpClient http)
    {
        // 첫 화면에 심긴 토큰을 읽는다 · 없으면 헤더 없이 보낸다.
        var html = http.GetStringAsync(Url("/")).GetAwaiter().GetResult();
        // Pulls the hex content of the pd-token meta tag; without a match callers send no header.
        // A failed GET throws to the caller.
        var match = Regex.Match(html, @"<meta name=""pd-token"" content=""([0-9a-fA-F]+)""");
        return match.Success ? match.Groups[1].Value : null;
    }

    private static void Hold()
    {
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
            // The reply is ignored, and any failure is swallowed.
            http.GetStringAsync(Url("/api/health?hold=1")).GetAwaiter().GetResult();
        }
        catch (Exception)
        {
        }
    }
    #region 프로세스 분리
    private static Owner Identify(out string? otherRoot)
    {
        otherRoot = null;
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
            using var response = http.GetAsync(Url("/api/health")).GetAwaiter().GetResult();
            // Any non-success status counts as a foreign program.
            if (!response.IsSuccessStatusCode) return Owner.Other;
            using var json = JsonDocument.Parse(response.Content.ReadAsStringAsync().GetAwaiter().GetResult());
            var root = json.RootElement;
            // The reply must be a JSON object with "app" equal to AppId and a string "root";
            // anything else counts as Other.
            if (root.ValueKind != JsonValueKind.Object ||
                !root.TryGetProperty("app", out var app) || app.ValueKind != JsonValueKind.String || app.GetString() != AppId ||
                !root.TryGetProperty("root", out var serverRoot) || serverRoot.ValueKind != JsonValueKind.String)
                return Owner.Other;
            var theirs = serverRoot.GetString() ?? "";
            // If our own server reports it is closing, this polls every 200 ms for up to 6 s. If
            // the port frees up in that time it returns None so a fresh server can start;
            // otherwise it falls through to Ours.
            if (root.TryGetProperty("closing", out var closing) && closing.ValueKind == JsonValueKind.True && SamePath(theirs, Root))
            {
                var endsBy = DateTime.UtcNow + TimeSpan.FromSeconds(6);
                while (DateTime.UtcNow < endsBy && PortOpen()) Thread.Sleep(200);
                if (!PortOpen()) return Owner.None;
            }
            if (SamePath(theirs, Root)) return Owner.Ours;
            otherRoot = theirs;
            return Owner.Other;
        }
        catch (Exception)
        {
            // A timeout or unparsable reply is judged by whether the port still answers.
            return PortOpen() ? Owner.Other : Owner.None;
        }
    }

    public static bool PortOpen()
    {
        try
        {
            using var client = new TcpClient();
            var connecting = client.ConnectAsync(IPAddress.Loopback, Port);
            // Observes the exception of a connect that is abandoned after the timeout, so it is
            // not left unobserved.
            _ = connecting.ContinueWith(t => t.Exception, TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously);
            try
            {
                // A connect that is still pending after 300 ms counts as closed; the client is
                // disposed on return.
                return connecting.Wait(300) && client.Connected;
            }
            catch (AggregateException)
            {
                // 연결이 거절되면 Wait 가 던진다 — 닿지 않은 것이다.
                return false;
            }
        }
        catch (SocketException)
        {
            return false;
        }
    }

    /// <summary>
    /// The bundled node.exe is checked first, then the one under Program Files.
    /// </summary>
    private static string? FindNode()
    {
        // 찾는 자리는 번들된 node 와 시스템 설치뿐이다.
        return new List<string>
        {
            Path.Combine(Root, "node", "node.exe"),
            Path.Combine(Environment.GetEnvironmentVariable("ProgramFiles") ?? "", "nodejs", "node.exe"),
        }.FirstOrDefault(p => !string.IsNullOrEmpty(p) && File.Exists(p));
    }

    /// <summary>
    /// Compares full paths case-insensitively after trimming a trailing separator. For example,
    /// "C:\AX\AXD\" matches "c:\ax\axd". A path that cannot be resolved compares as different.
    /// </summary>
    private static bool SamePath(string a, string b)
    {
        try
        {
            return string.Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(a)),
                Path.TrimEndingDirectorySeparator(Path.GetFullPath(b)), StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception)
        {
            return false;
        }
    }

    private static string Tail(string file)
    {
        try
        {
            var lines = File.ReadAllLines(file);
            // FindLastIndex gives -1 when there is no banner, so Skip(0) then covers the whole
            // file.
            var start = Array.FindLastIndex(lines, l => l.StartsWith("==== ", StringComparison.Ordinal));
            // Blank lines are dropped and only the last 8 lines are kept.
            var mine = lines.Skip(Math.Max(0, start + 1)).Where(l => l.Trim().Length > 0).TakeLast(8).ToArray();
            return mine.Length == 0 ? "(남은 출력이 없습니다)" : string.Join("\n", mine);
        }
        catch (Exception)
        {
            return "(남은 출력이 없습니다)";
        }
    }

    /// <summary>server.log 의 끝 bytes 바이트.</summary>
    public static string ServerLogTail(int bytes)
    {
        try
        {
            // The sharing flags let the server keep writing to, or delete, the log while it is
            // being read.
            using var fs = new FileStream(Path.Combine(Home, "logs", "server.log"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            // Starts reading bytes before the end, or at the start when the file is shorter.
            fs.Seek(Math.Max(0, fs.Length - bytes), SeekOrigin.Begin);
            using var reader = new StreamReader(fs);
            return reader.ReadToEnd();
        }
        catch (Exception)
        {
            return ""; // 로그가 아직 없거나 잡혀 있어도 안내 자체는 뜬다
        }
    }

    private static void FinishRescue()
    {
        // 서버가 옮겨 담은 위치를 다운로드 자리로 합친다.
        try
        {
            if (!Directory.Exists(Home)) return;
            // Each rescued-download-* folder is merged into Downloads and then pruned. Any failure
            // ends the pass silently.
            foreach (var dir in Directory.GetDirectories(Home, "rescued-download-*"))
            {
                MoveTree(dir, Downloads);
                RemoveEmpty(dir);
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Files move only when their name is free in the target, and files whose names are taken stay
    /// in the source. A folder moves whole when the target lacks it; if that move throws
    /// IOException, or the target exists, its contents are merged by recursion.
    /// </summary>
    private static void MoveTree(string from, string to)
    {
        Directory.CreateDirectory(to);
        foreach (var file in Directory.GetFiles(from))
        {
            var target = Path.Combine(to, Path.GetFileName(file));
            if (!File.Exists(target)) File.Move(file, target);
        }

        foreach (var dir in Directory.GetDirectories(from))
        {
            var target = Path.Combine(to, Path.GetFileName(dir));
            if (!Directory.Exists(target))
            {
                try
                {
                    Directory.Move(dir, target);
                    continue;
                }
                catch (IOException)
                {
                    // 통째로 못 옮기면 아래에서 나눠 담는다.
                }
            }

            MoveTree(dir, target);
        }
    }

    /// <summary>
    /// Works depth-first and deletes only folders left empty, so a rescued folder that still holds
    /// conflicting files survives.
    /// </summary>
    private static void RemoveEmpty(string dir)
    {
        foreach (var sub in Directory.GetDirectories(dir)) RemoveEmpty(sub);
        if (!Directory.EnumerateFileSystemEntries(dir).Any()) Directory.Delete(dir);
    }
    #endregion
}
