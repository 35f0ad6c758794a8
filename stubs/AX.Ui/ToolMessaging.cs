// Stands in for AX.Ui, the AX suite's shared library, which is not in this repository: how the AX tools
// find one another (one copy per tool and session, a named pipe for messages, a broadcast signal).
using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;

namespace EVRARO;

/// <summary>AX 도구들이 함께 쓰는 설정 폴더(common.json · tools · logs · reports).</summary>
public static class SettingsFolder
{
    public static string Default { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), "AX");
}

/// <summary>이 프로그램이 놓인 묶음(설치본 또는 개발본).</summary>
public static class AxPackage
{
    static readonly string Folder = AppContext.BaseDirectory;

    // A build output has a bin folder in its path; an installed copy does not.
    public static bool Installed { get; } =
        !Folder.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).Contains("bin", StringComparer.OrdinalIgnoreCase);

    public static bool IsMine(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return false;
        try
        {
            return string.Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(path)),
                Path.TrimEndingDirectorySeparator(Path.GetFullPath(Folder)), StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception)
        {
            return false;
        }
    }
}

public static class ToolScope
{
    // Development copies get their own names, so they never answer for an installed tool.
    public static string Suffix => AxPackage.Installed ? "" : "-dev";
}

public static class ToolClient
{
    public static int SessionId { get; } = Process.GetCurrentProcess().SessionId;
}

/// <summary>도구끼리 파이프로 주고받는 말 — open(보내기 포함) 또는 quit.</summary>
public sealed record ToolMessage(string Cmd, IReadOnlyList<string> Paths, bool IsSend = false, string? Path = null)
{
    public static ToolMessage Activate => new("open", []);

    public static ToolMessage Send(IReadOnlyList<string> paths) => new("open", paths, true);
}

public static class ToolArgs
{
    /// <summary>--send 와 그 뒤의 경로를 떼어 낸다 · --send 가 없으면 null.</summary>
    public static List<string>? TakeSend(List<string> args)
    {
        var at = args.IndexOf("--send");
        if (at < 0)
            return null;
        var paths = args.GetRange(at + 1, args.Count - at - 1);
        args.RemoveRange(at, args.Count - at);
        return paths;
    }
}

/// <summary>도구 하나가 세션마다 한 번만 뜨게 이름을 잡고, 그 이름의 파이프로 말을 받는다.</summary>
public sealed class ToolHost : IDisposable
{
    readonly Mutex _mutex;
    readonly string _name;
    readonly CancellationTokenSource _stop = new();

    ToolHost(Mutex mutex, string name)
    {
        _mutex = mutex;
        _name = name;
    }

    public static string PipeName(string name) => $"AX.{name}{ToolScope.Suffix}.{ToolClient.SessionId}";

    /// <summary>다른 도구의 도구 막대가 이 도구를 띄울 수 있게 남기는 실행 파일 자리.</summary>
    public static string ToolsFolder => Path.Combine(SettingsFolder.Default, "tools");

    public static ToolHost? Claim(string name, bool shortcut)
    {
        var mutex = new Mutex(true, PipeName(name), out var created);
        if (!created)
        {
            mutex.Dispose();
            return null;
        }
        if (shortcut && Environment.ProcessPath is { } program)
        {
            try
            {
                Directory.CreateDirectory(ToolsFolder);
                File.WriteAllText(Path.Combine(ToolsFolder, name + ".path"), program);
            }
            catch (Exception error)
            {
                CrashGuard.Log("tool-claim", error);
            }
        }
        return new ToolHost(mutex, PipeName(name));
    }

    /// <summary>연결 하나에 JSON 말 하나를 받는다.</summary>
    public void Listen(Action<ToolMessage> received) => Task.Run(async () =>
    {
        while (!_stop.IsCancellationRequested)
        {
            try
            {
                await using var pipe = new NamedPipeServerStream(_name, PipeDirection.In,
                    NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                await pipe.WaitForConnectionAsync(_stop.Token);
                if (await JsonSerializer.DeserializeAsync<ToolMessage>(pipe, cancellationToken: _stop.Token) is { } message)
                    received(message);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (Exception error)
            {
                CrashGuard.Log("tool-listen", error);
            }
        }
    });

    public void Dispose()
    {
        _stop.Cancel();
        _mutex.Dispose();
    }
}

public static class SecondInstance
{
    /// <summary>이미 떠 있는 도구에 말을 넘긴다 · 아무도 받지 않으면 false.</summary>
    public static async Task<bool> HandOffAsync(string name, ToolMessage message)
    {
        try
        {
            using var wait = new CancellationTokenSource(TimeSpan.FromSeconds(3));
            await using var pipe = new NamedPipeClientStream(".", ToolHost.PipeName(name), PipeDirection.Out, PipeOptions.Asynchronous);
            await pipe.ConnectAsync(wait.Token);
            await JsonSerializer.SerializeAsync(pipe, message, cancellationToken: wait.Token);
            return true;
        }
        catch (Exception error) when (error is OperationCanceledException or IOException or TimeoutException or UnauthorizedAccessException)
        {
            return false;
        }
    }
}

public enum ToolSignalKind { ForegroundRequest = 1, StoreChanged = 2, RecordingStarted = 3 }

/// <summary>모든 창에 뿌리는 AX 신호 — wParam 은 종류, lParam 은 보낸 프로세스.</summary>
public static class ToolSignal
{
    static readonly IntPtr Broadcast = new(0xffff);

    public static int Message { get; } = Register();

    static int Register()
    {
        try
        {
            return (int)RegisterWindowMessage("AX.ToolSignal");
        }
        catch (Exception error)
        {
            CrashGuard.Log("tool-signal", error);
            return 0;
        }
    }

    public static void Post(ToolSignalKind kind)
    {
        try
        {
            if (Message == 0 || !PostMessage(Broadcast, (uint)Message, (IntPtr)(int)kind, Environment.ProcessId))
                CrashGuard.Note("tool-signal", "신호를 보내지 못함 · " + kind);
        }
        catch (Exception error)
        {
            CrashGuard.Log("tool-signal", error);
        }
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern uint RegisterWindowMessage(string name);

    [DllImport("user32.dll")]
    static extern bool PostMessage(IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam);
}

/// <summary>창이 앞에 설 때마다 마지막에 쓴 도구로 남긴다.</summary>
public static class LastToolWatch
{
    public static void Attach(Window window, string name) => window.Activated += (_, _) =>
    {
        try
        {
            Directory.CreateDirectory(SettingsFolder.Default);
            File.WriteAllText(Path.Combine(SettingsFolder.Default, "last-tool"), name);
        }
        catch (Exception error)
        {
            CrashGuard.Log("last-tool", error);
        }
    };
}

/// <summary>이 프로그램이 꺼지면 자식도 함께 끝나게 하는 작업 개체 하나.</summary>
public static class ChildProcessJob
{
    static IntPtr _job;

    public static void Add(Process process)
    {
        try
        {
            lock (typeof(ChildProcessJob))
            {
                if (_job == IntPtr.Zero)
                {
                    var job = CreateJobObject(IntPtr.Zero, null);
                    var limits = new ExtendedLimits { LimitFlags = 0x2000 }; // JOB_OBJECT_LIMIT_KILL_ON_JOB_CLOSE
                    if (job == IntPtr.Zero || !SetInformationJobObject(job, 9, ref limits, Marshal.SizeOf<ExtendedLimits>()))
                        throw new System.ComponentModel.Win32Exception();
                    _job = job;
                }
                if (!AssignProcessToJobObject(_job, process.Handle))
                    throw new System.ComponentModel.Win32Exception();
            }
        }
        catch (Exception error)
        {
            CrashGuard.Log("child-job", error);
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    struct ExtendedLimits
    {
        public long PerProcessUserTimeLimit, PerJobUserTimeLimit;
        public uint LimitFlags;
        public UIntPtr MinimumWorkingSetSize, MaximumWorkingSetSize;
        public uint ActiveProcessLimit;
        public UIntPtr Affinity;
        public uint PriorityClass, SchedulingClass;
        public ulong ReadOperationCount, WriteOperationCount, OtherOperationCount, ReadTransferCount, WriteTransferCount, OtherTransferCount;
        public UIntPtr ProcessMemoryLimit, JobMemoryLimit, PeakProcessMemoryUsed, PeakJobMemoryUsed;
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern IntPtr CreateJobObject(IntPtr attributes, string? name);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool SetInformationJobObject(IntPtr job, int infoClass, ref ExtendedLimits info, int length);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool AssignProcessToJobObject(IntPtr job, IntPtr process);
}

public static class StartupSmoke
{
    /// <summary>--smoke 로 띄운 점검 실행.</summary>
    public static bool Active { get; } = Environment.GetCommandLineArgs().Contains("--smoke");
}
