/*
 * Starts the AXD WPF app as a single instance. OnStartup awaits StartAsync, and any exception from
 * it is logged and reported, and the app exits with code 1. StartAsync claims the "axd" tool host.
 * If another instance already holds it, the send list (or a plain activate) is handed to that
 * instance and this one shuts down. Otherwise it adds AXD status and server-log sections to
 * problem reports, shows the window, relays host messages onto the dispatcher, and queues
 * idle-priority work: update and report checks, old-profile cleanup and hotkeys. OnExit undoes
 * this and applies any pending update.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace EVRARO;

public partial class AxdApp : Application
{
    ToolHost _host;
    AxdWindow _window;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        CrashGuardUi.Install(this);
        DevTitle.Install();
        // Awaiting inside the try lets failures from any point of StartAsync, including after its
        // first await, reach the catch below.
        try { await StartAsync(e.Args); }
        catch (Exception ex)
        {
            CrashGuard.Log("startup", ex);
            ProblemReporter.StartupFailed(ex, fromUi: false);
            Shutdown(1);
        }
    }

    async Task StartAsync(string[] args)
    {
        // send may be null or empty; the `{ Count: > 0 }` patterns below treat both as nothing to
        // forward.
        var send = ToolArgs.TakeSend(args.ToList());
        _host = ToolHost.Claim("axd", shortcut: true);
        // A null host means another process owns "axd", so this one only forwards and quits.
        if (_host == null)
        {
            // 이미 실행 중이면 그쪽에 넘기고 끝낸다.
            await SecondInstance.HandOffAsync("axd", send is { Count: > 0 } ? ToolMessage.Send(send) : ToolMessage.Activate);
            Shutdown();
            return;
        }

        ProblemReporter.ExtraSections = () =>
        {
            // The server-log section is added only when this tail is non-empty; the status section
            // is always present.
            var log = AxdServerHost.ServerLogTail(49152);
            return string.IsNullOrEmpty(log) ? new[] { new ProblemReport.Section("AXD 상태", StatusText()) }
                : new[] { new ProblemReport.Section("AXD 상태", StatusText()), new ProblemReport.Section("서버 기록(끝부분)", log) };
        };
        _window = new AxdWindow();
        MainWindow = _window;
        // Host messages are marshalled onto the UI dispatcher before the window handles them.
        _host.Listen(m => Dispatcher.BeginInvoke(() => _window?.OnToolMessage(m)));
        ToolSignal.Post(ToolSignalKind.ForegroundRequest);
        _window.Show();
        if (send is { Count: > 0 }) _window.Receive(send);

        // 뒤에서 업데이트 확인.
        Dispatcher.BeginInvoke(() => AppUpdate.StartBackground("AXD", false, BusyReason), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        Dispatcher.BeginInvoke(ProblemReporter.CheckInBackground, System.Windows.Threading.DispatcherPriority.ApplicationIdle);

        // The old-profile cleanup is skipped while StartupSmoke is active.
        if (!StartupSmoke.Active)
            Dispatcher.BeginInvoke(ForgetChromeProfile, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        // 전역 단축키.
        Dispatcher.BeginInvoke(() => { if (_window is { } w) AxdHotkeys.Start(w); }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    }

    /// <summary>받는 중인 영상이 있으면 업데이트를 미루는 이유(null이면 바로 업데이트한다).</summary>
    static Task<string> BusyReason() => Task.Run(() =>
    {
        // No busy items returns null, so the update can proceed at once.
        var busy = AxdServerHost.Busy();
        if (busy <= 0) return null;
        // The static flag makes Drain run only on the first busy check, not on every later poll.
        if (!_drained) { _drained = true; AxdServerHost.Drain(); }
        var pending = AxdServerHost.Background();
        // The second, longer wording is chosen when Background reports pending work.
        return pending <= 0 ? $"AXD 에서 받는 중인 영상 {busy}개가 끝나면 업데이트합니다. 대기열은 업데이트 뒤에 이어 받습니다."
            : $"AXD 에서 받는 중인 영상 · 진행 중인 일(변환 · 언어별 파일 · 폴더 옮기기) {busy}개가 끝나면 업데이트합니다. 대기열은 업데이트 뒤에 이어 받습니다.";
    });
    static bool _drained;

    /// <summary>쓰지 않는 옛 크롬 프로필 폴더를, 옛 창을 닫은 뒤 지운다.</summary>
    static void ForgetChromeProfile()
    {
        var chromeProfile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EVRARO", "AXD", "ChromeProfile");
        if (!Directory.Exists(chromeProfile)) return;
        Task.Run(() =>
        {
            // Old chrome windows are closed first, waiting up to 3 seconds, so the profile folder
            // can be deleted. IO and access errors are swallowed, which may leave the folder in
            // place.
            AxdOldWindows.Close("chrome", TimeSpan.FromSeconds(3));
            try { Directory.Delete(chromeProfile, true); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        });
    }

    /// <summary>문제 보고에 싣는 앱의 상태 줄들.</summary>
    internal static string StatusText()
    {
        var loadPage = Path.Combine(AxdServerHost.Root, "web", "index.html");
        var pageAt = File.Exists(loadPage) ? File.GetLastWriteTime(loadPage).ToString("yyyy-MM-dd HH:mm:ss") : "없음";
        return string.Join(Environment.NewLine,
            $"옛 크롬 AXD 창: {AxdOldWindows.Count("chrome")}개",
            $"서버: {AxdServerHost.Url("/")} · {AxdServerHost.HealthText()}",
            $"화면 파일: {loadPage} · {pageAt}");
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _host?.Dispose();
        _host = null;
        // A graceful stop with a 5-second limit is used only when the window reports the server
        // started; otherwise the server is aborted.
        if (_window?.ServerStarted == true) AxdServerHost.Stop(TimeSpan.FromSeconds(5));
        else AxdServerHost.Abort();
        AxdHotkeys.Stop();
        ToolSignal.Post(ToolSignalKind.ForegroundRequest);
        AppUpdate.ApplyOnExit();
        base.OnExit(e);
    }
}
