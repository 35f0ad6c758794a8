/*
 * Hosts the app's web UI in a WebView2 control pointed at a local server. StartAsync runs once on
 * load: it makes sure a WebView2 runtime exists, installing it silently, polling for it or waiting
 * on the user, and starts the server off the UI thread. InitWebAsync then creates the browser,
 * wires its events and navigates. The first finished navigation sets _ready, which gates page
 * messages, delivery of pending paths and the close prompt. A dead browser process is replaced by
 * a new control in the same place, and server failures switch the view to a status text with a
 * restart button.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace EVRARO;

/// <summary>
/// AXD 의 창 — 엔진이 켠 로컬 서버의 화면을 WebView2 로 싣고, 창 자리 · 크기를 기억한다.
/// WebView2 런타임이 PC에 없으면 받아서 깐 뒤 이어서 연다.
/// </summary>
public partial class AxdWindow : Window
{
    /// <summary>
    /// Used both for the silent setup download and for the manual download button.
    /// </summary>
    const string RuntimePage = "https://go.microsoft.com/fwlink/p/?LinkId=2124703";
    /// <summary>
    /// Counts only failures before the first good navigation; RecreateWebAsync resets the count.
    /// </summary>
    const int MaxNavRetries = 5;

    /// <summary>
    /// Set only by a quit from a tool, so OnClosing skips the prompt about running work.
    /// </summary>
    bool _quitByTool;
    /// <summary>
    /// False until the first navigation completes, and cleared again when the browser is recreated.
    /// While it is false, Receive holds paths, PostUpdateState skips and settings requests are
    /// ignored.
    /// </summary>
    bool _ready;
    /// <summary>
    /// Set once on Closed; the start sequence, the retry timers and the server callbacks check it
    /// so they stop touching a closed window.
    /// </summary>
    bool _closed;
    readonly UpdateIndicator _updates;
    int _navRetries;
    /// <summary>
    /// Runtime folder found by scanning disk folders; null when the default lookup finds a runtime.
    /// Passed to CoreWebView2Environment.CreateAsync.
    /// </summary>
    static string? _runtimeFolder;

    bool QuitByTool(ToolMessage message)
    {
        if (message.Cmd != "quit")
            return false;
        if (!AxPackage.IsMine(message.Path))
            return true; // 남의 묶음의 인사는 거둔다
        _quitByTool = true;
        Close();
        return true;
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // Asks only when the user closes a ready window; a tool-requested quit or a window that is
        // not ready closes without asking.
        if (!e.Cancel && !_quitByTool && _ready)
        {
            // If background jobs are running and the user declines, the close is cancelled and the
            // frame is not saved.
            var working = AxdServerHost.Background();
            if (working > 0 && !AxMessage.Confirm(
                    this,
                    "진행 중인 일이 있습니다",
                    $"변환 · 언어별 파일 · 폴더 옮기기 {working}개가 멈춥니다. 받은 영상은 그대로이고, 다음에 다시 할 수 있습니다.",
                    "닫기",
                    icon: AxMessageIcon.Warning))
                e.Cancel = true;
        }

        if (!e.Cancel)
            SaveFrame();
        base.OnClosing(e);
    }

    /// <summary>
    /// Set once the server has started without failure; it stays false if startup failed or never
    /// ran.
    /// </summary>
    internal bool ServerStarted { get; private set; }
    public AxdWindow()
    {
        InitializeComponent();
        LastToolWatch.Attach(this, "axd");
        // Runs before HookFrame, and WriteLater also ignores changes until the window is loaded,
        // so applying the saved bounds does not schedule a write.
        RestoreFrame();
        OnStateChanged(this, EventArgs.Empty);
        HookFrame();
        // Adds a pin toggle to each session menu, passing the current Topmost value.
        Sessions.MenuOpening += menu => menu.Items.Add(
            AxToolbar.MenuLine(
                "항상 위",
                "Icon.Pin",
                () => SetAlwaysOnTop(!Topmost),
                Topmost));
        HookSend();
        Sessions.LookUpShortcut = id => AxdHotkeys.Common.ShortcutFor(id);
        // A hotkey reload pushes the new list with request id 0, because no page request asked for
        // it.
        AxdHotkeys.Reloaded += () => PostShortcuts(0, true, "");
        SourceInitialized += (_, _) =>
            HwndSource.FromHwnd(new WindowInteropHelper(this).Handle)?.AddHook(
                (IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled) =>
                {
                    if (msg == 0x0024) // WM_GETMINMAXINFO — 최대화의 자리, 창 테두리가 화면 밖을 가리키지 않게
                        WindowHelpers.ClampMaximized(hwnd, lParam);
                    return IntPtr.Zero;
                });
        Closed += (_, _) => _closed = true;
        Loaded += async (_, _) =>
        {
            await StartAsync();
        };
        // Update changes refresh the page's update badge, which PostUpdateState skips until the
        // page is ready.
        _updates = UpdateIndicator.For(this);
        _updates.Changed += PostUpdateState;
        _updates.RecordingStarted += UpdatePopup.CloseUnlessWaiting;
    }

    void PostUpdateState()
    {
        if (!_ready)
            return;
        var status = AppUpdate.Status;
        // notes is sent as an empty string rather than null when there is no count text.
        PostWeb(
            new
            {
                cmd = "update-state",
                stage = status.Stage.ToString().ToLowerInvariant(),
                tip = UpdateIndicator.Tip(status),
                breathe = _updates.Breathe,
                notes = UpdateNotes.CountText(UpdateNotes.Behind(status)) ?? ""
            });
    }

    void OpenUpdate(JsonElement root)
    {
        // 웹이 잰 자리(rect)를 화면 배율(Web.ZoomFactor)만큼 키워 창의 자리로 옮긴다.
        double Read(string name)
        {
            // Any coordinate that is missing, not a number or not finite reads as 0.
            return root.TryGetProperty("rect", out var r)
                && r.TryGetProperty(name, out var e)
                && e.ValueKind == JsonValueKind.Number
                && e.TryGetDouble(out var d)
                && double.IsFinite(d)
                    ? d
                    : 0;
        }

        // With no update stage, there is nothing to show, so the request is ignored.
        if (AppUpdate.Status.Stage == UpdateStage.None)
            return;
        var scale = Web.ZoomFactor > 0 ? Web.ZoomFactor : 1;
        // Width and height are kept at least 1. Example: x 100 and w 0 at zoom 1.25 give x 125 and
        // width 1.
        UpdatePopup.Toggle(Web, new Rect(Read("x") * scale, Read("y") * scale, Math.Max(1, Read("w") * scale), Math.Max(1, Read("h") * scale)));
    }

    async Task StartAsync()
    {
        if (RuntimeVersion() is null)
        {
            StatusText.Text = "AXD 화면에 필요한 Microsoft WebView2 런타임을 설치하는 중… (처음 한 번 · 1~2분)";
            // Up to three install tries, stopping early once a runtime appears or the window
            // closes. A setup run that finishes gets 30 s of polling; a failed try waits 15 s
            // before the next one, and there is no wait after the third.
            for (var attempt = 1; attempt <= 3 && RuntimeVersion() is null && !_closed; attempt++)
            {
                if (await InstallRuntimeAsync())
                    await WaitRuntimeAsync(TimeSpan.FromSeconds(30));
                else if (attempt < 3)
                    await WaitRuntimeAsync(TimeSpan.FromSeconds(15)); // 런타임을 못 깐 이유가 다른 설치기가 자리를 잡고 있어서일 수 있어, 잠깐 말미 두고 다시 셈한다
            }
            if (RuntimeVersion() is null)
            {
                StatusText.Text = "AXD 화면에 필요한 Microsoft WebView2 런타임을 설치하지 못했습니다(인터넷 연결을 확인해 주세요).\n받는 곳에서 설치하면 저절로 이어서 엽니다.";
                RuntimeButton.Visibility = Visibility.Visible;
                // Polls every 2 s with no limit until a runtime appears, for example after the
                // user installs it through the button, or until the window closes.
                await WaitRuntimeAsync(Timeout.InfiniteTimeSpan);
                if (_closed)
                    return;
                RuntimeButton.Visibility = Visibility.Collapsed;
            }
            if (_closed)
                return;
            StatusText.Text = "서버를 켜는 중…";
        }

        // The server starts on a worker thread; a non-null result carries the failure's title and
        // text.
        var startup = await Task.Run(AxdServerHost.Start);
        if (startup is { } failure)
        {
            AxMessage.Tell(this, failure.Title, failure.Text, icon: AxMessageIcon.Error);
            Close();
            return;
        }

        // Reflects the server, not the window, so it is set before the closed check.
        ServerStarted = true;
        if (_closed)
            return;
        AxdServerHost.Restarted += OnServerRestarted;
        AxdServerHost.Failed += OnServerFailed;
        // Unsubscribes on close so the server's static events no longer hold this window.
        Closed += (_, _) =>
        {
            AxdServerHost.Restarted -= OnServerRestarted;
            AxdServerHost.Failed -= OnServerFailed;
        };
        await InitWebAsync();
    }

    async Task InitWebAsync()
    {
        try
        {
            // A null runtime folder lets WebView2 use the installed runtime; the user-data folder
            // depends on smoke mode and on installed versus dev builds.
            var environment = await CoreWebView2Environment.CreateAsync(_runtimeFolder, WebDataFolder());
            await Web.EnsureCoreWebView2Async(environment);
        }
        catch (Exception ex)
        {
            CrashGuard.Log("axd-webview2", ex);
            AxMessage.Tell(this, "AXD 화면을 열지 못했습니다", "WebView2 를 준비하지 못했습니다.", icon: AxMessageIcon.Error, detail: ex.Message);
            Close();
            return;
        }

        var core = Web.CoreWebView2;
        core.Settings.IsStatusBarEnabled = false;
        // Installed builds turn off dev tools and the browser's shortcut keys, and get the F5
        // reload below instead.
        ApplyBrowserSettings(core.Settings, AxdServerHost.Installed);
        Web.ZoomFactor = 1;
        core.ScriptDialogOpening += OnScriptDialog;
        // 우클릭 메뉴 — 입력란의 잘라내기 · 복사 · 붙여넣기 · 모두 선택만 남긴다
        core.ContextMenuRequested += OnContextMenu;
        if (AxdServerHost.Installed)
        {
            Web.KeyDown += (_, e) =>
            {
                if (e.Key == Key.F5)
                {
                    Web.CoreWebView2?.Reload();
                    e.Handled = true;
                }
            };
        }

        core.NewWindowRequested += OnNewWindowRequested;
        core.NavigationStarting += OnNavigationStarting;
        core.WebMessageReceived += OnWebMessage;
        // A crashed render process is recovered with a reload. A dead browser process needs a
        // whole new control, which RecreateWebAsync builds on the UI thread. Other failure kinds
        // are only noted.
        core.ProcessFailed += (_, e) =>
        {
            CrashGuard.Note("axd-webview2-process", e.ProcessFailedKind.ToString());
            if (e.ProcessFailedKind == CoreWebView2ProcessFailedKind.RenderProcessExited)
                core.Reload();
            else if (e.ProcessFailedKind == CoreWebView2ProcessFailedKind.BrowserProcessExited)
                Dispatcher.BeginInvoke(new Action(async () => await RecreateWebAsync()));
        };

        core.NavigationCompleted += (_, e) =>
        {
            // Once the first page has loaded, later navigations such as reloads and restarts are
            // not handled here.
            if (_ready)
                return;
            // A failed first load is retried after one second, up to 5 times; after the fifth
            // retry the window is marked ready anyway and shows whatever the control loaded.
            if (!e.IsSuccess && _navRetries < MaxNavRetries)
            {
                _navRetries++;
                CrashGuard.Note("axd-webview2-nav", $"첫 탐색 실패({e.WebErrorStatus}) · 다시 {_navRetries}/{MaxNavRetries}");
                // WebView2 런타임을 막 깔았거나, 서버가 방금 포트를 잡느라 화면이 못 닿기도 한다.
                _ = Task.Delay(1000).ContinueWith(_ => Dispatcher.BeginInvoke(() =>
                {
                    // The delayed continuation runs on the thread pool, so the retry goes back to
                    // the UI thread and is skipped if the window has closed.
                    if (!_closed)
                        Web.CoreWebView2?.Navigate(AxdServerHost.Url("/?host=ax"));
                }), TaskScheduler.Default);
                return;
            }
            _ready = true;
            PostUpdateState();
            StatusText.Visibility = Visibility.Collapsed;
            Web.Visibility = Visibility.Visible;
            // Paths received before the page was ready are delivered once, then cleared.
            if (_pendingReceive is { } paths)
            {
                _pendingReceive = null;
                PostReceive(paths);
            }
        };
        // The same host=ax address is used for the first load, the retries, server restarts and
        // the restart button.
        core.Navigate(AxdServerHost.Url("/?host=ax"));
    }

    async Task RecreateWebAsync()
    {
        // 브라우저 프로세스가 끝나면 WebView2 를 새로 만들어 같은 자리에서 다시 연다.
        if (_closed || Web.Parent is not Panel parent)
            return;
        // The new control goes into the same panel slot and starts hidden; the first good
        // navigation in InitWebAsync makes it visible.
        var index = parent.Children.IndexOf(Web);
        var replacement = new WebView2
        {
            Visibility = Visibility.Hidden,
            DefaultBackgroundColor = Web.DefaultBackgroundColor
        };
        parent.Children.RemoveAt(index);
        try
        {
            // Any error from disposing the dead control is ignored and the swap continues.
            Web.Dispose();
        }
        catch (Exception)
        {
        }
        parent.Children.Insert(index, replacement);
        // Web is reassigned, so all later handlers and PostWeb calls target the new control.
        Web = replacement;
        // Resetting to not ready makes the new control's first navigation run the ready steps
        // again, including pending paths and update state.
        _ready = false;
        _navRetries = 0;
        StatusText.Text = "화면을 다시 여는 중…";
        StatusText.Visibility = Visibility.Visible;
        await InitWebAsync();
    }

    void OnServerRestarted()
    {
        // Handled on the UI thread through the Dispatcher and ignored once the window has closed.
        Dispatcher.BeginInvoke(() =>
        {
            if (_closed)
                return;
            RestartButton.Visibility = Visibility.Collapsed;
            Web.CoreWebView2?.Navigate(AxdServerHost.Url("/?host=ax"));
        });
    }

    void OnServerFailed(string title, string text)
    {
        Dispatcher.BeginInvoke(() =>
        {
            if (_closed)
                return;
            // Hides the page and shows the error with a restart button; OnRestartClick reverses
            // this when a restart succeeds.
            Web.Visibility = Visibility.Hidden;
            StatusText.Text = title + Environment.NewLine + Environment.NewLine + text;
            StatusText.Visibility = Visibility.Visible;
            RestartButton.Visibility = Visibility.Visible;
        });
    }

    async void OnRestartClick(object sender, RoutedEventArgs e)
    {
        RestartButton.Visibility = Visibility.Collapsed;
        StatusText.Text = "서버를 다시 켜는 중…";
        // The restart runs off the UI thread; on failure, the same error view is shown again.
        var failure = await Task.Run(AxdServerHost.Restart);
        if (failure is { } reason)
        {
            OnServerFailed(reason.Title, reason.Text);
            return;
        }
        StatusText.Visibility = Visibility.Collapsed;
        Web.Visibility = Visibility.Visible;
        Web.CoreWebView2?.Navigate(AxdServerHost.Url("/?host=ax"));
    }

    /// <summary>
    /// Tries the default runtime lookup first and clears _runtimeFolder when that works. Otherwise
    /// it scans the runtime folders, newest first, and keeps the first one that reports a version.
    /// Returns null when neither works. Polling calls this many times, so the folder is noted only
    /// when it differs from the one found last time.
    /// </summary>
    static string? RuntimeVersion()
    {
        try
        {
            var version = CoreWebView2Environment.GetAvailableBrowserVersionString();
            if (!string.IsNullOrEmpty(version))
            {
                _runtimeFolder = null;
                return version;
            }
        }
        catch (WebView2RuntimeNotFoundException)
        {
        }
        catch (Exception ex)
        {
            CrashGuard.Log("axd-webview2-version", ex);
        }

        foreach (var folder in RuntimeFolders())
        {
            try
            {
                var version = CoreWebView2Environment.GetAvailableBrowserVersionString(folder);
                if (string.IsNullOrEmpty(version))
                    continue;
                if (_runtimeFolder != folder)
                    CrashGuard.Note("axd-webview2-folder", "레지스트리로 못 찾아 폴더에서 · " + folder);
                _runtimeFolder = folder;
                return version;
            }
            catch (Exception)
            {
            }
        }

        return null;
    }

    /// <summary>EdgeWebView\Application 아래의 버전 폴더 — 버전 내림차순으로.</summary>
    static IEnumerable<string> RuntimeFolders()
    {
        // Checks both Program Files roots and the per-user local app data root; Distinct drops a
        // root when two of them resolve to the same path.
        var roots = new[]
        {
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                "Microsoft",
                "EdgeWebView",
                "Application"),
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                "Microsoft",
                "EdgeWebView",
                "Application"),
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Microsoft",
                "EdgeWebView",
                "Application")
        }
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(Directory.Exists);

        // An unreadable root yields no folders instead of stopping the scan. Names that are not
        // versions sort as 0.0, last; for example 120.0.1 comes before 119.0.5, and both come
        // before a folder named temp.
        return roots
            .SelectMany(root =>
            {
                try
                {
                    return Directory.GetDirectories(root);
                }
                catch (Exception)
                {
                    return Array.Empty<string>();
                }
            })
            .Where(dir => File.Exists(Path.Combine(dir, "msedgewebview2.exe")))
            .OrderByDescending(dir =>
                Version.TryParse(Path.GetFileName(dir), out var version) ? version : new Version(0, 0));
    }

    static async Task<bool> InstallRuntimeAsync()
    {
        // Each attempt gets its own GUID-named temp folder, which finally deletes whatever the
        // outcome.
        var folder = Path.Combine(Path.GetTempPath(), "AX-WebView2-" + Guid.NewGuid().ToString("N"));
        var setup = Path.Combine(folder, "MicrosoftEdgeWebview2Setup.exe");
        try
        {
            using (var http = new HttpClient { Timeout = TimeSpan.FromMinutes(2) })
            {
                // The 2-minute HTTP timeout covers the download; going past it throws, and the
                // method returns false.
                var bytes = await http.GetByteArrayAsync(RuntimePage);
                Directory.CreateDirectory(folder);
                await File.WriteAllBytesAsync(setup, bytes);
            }

            // 받은 설치 파일은 Microsoft 서명을 확인한 뒤에만 실행한다.
            if (!SignedFile.IsMicrosoft(setup))
            {
                CrashGuard.Note("axd-webview2-install", "받은 설치 파일의 Microsoft 서명을 확인하지 못해 실행하지 않음");
                return false;
            }

            var psi = new ProcessStartInfo(setup, "/silent /install") { UseShellExecute = false, CreateNoWindow = true };
            using (var process = Process.Start(psi))
            {
                if (process is null)
                    return false;
                using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(5));
                // Waits at most 5 minutes; a timeout throws and is caught below as a failure. The
                // exit code is only noted, so any run that finishes counts as true, and the caller
                // then polls for the runtime.
                await process.WaitForExitAsync(timeout.Token);
                CrashGuard.Note("axd-webview2-install", $"끝 · 코드 {process.ExitCode}");
                return true;
            }
        }
        catch (Exception ex)
        {
            CrashGuard.Log("axd-webview2-install", ex);
            return false;
        }
        finally
        {
            try
            {
                // Delete errors are ignored, which leaves the folder in temp.
                Directory.Delete(folder, true);
            }
            catch (Exception)
            {
            }
        }
    }

    async Task WaitRuntimeAsync(TimeSpan limit)
    {
        // An infinite limit maps to DateTime.MaxValue, so the loop ends only on close or when a
        // runtime appears, checking every 2 s.
        var until = limit == Timeout.InfiniteTimeSpan ? DateTime.MaxValue : DateTime.UtcNow + limit;
        while (!_closed && DateTime.UtcNow < until && RuntimeVersion() is null)
            await Task.Delay(2000);
    }

    void OnRuntimePageClick(object sender, RoutedEventArgs e)
    {
        OpenOutside(RuntimePage); // Microsoft WebView2 받는 곳
    }

    /// <summary>
    /// Installed and dev builds use separate folders under local app data, so their browser data
    /// stays apart.
    /// </summary>
    static string WebDataFolder()
    {
        // 스모크 점검은 설정 폴더 아래 따로 — 사용자 화면의 데이터 폴더를 건드리지 않게 한다
        return StartupSmoke.Active
            ? Path.Combine(SettingsFolder.Default, "WebView2-smoke")
            : Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "AX", "AXD", AxdServerHost.Installed ? "WebView2" : "WebView2-dev");
    }

    static bool Ours(Uri uri)
    {
        return uri.Scheme == Uri.UriSchemeHttp && uri.Host == "127.0.0.1" && uri.Port == AxdServerHost.Port;
    }

    void OnNewWindowRequested(object? sender, CoreWebView2NewWindowRequestedEventArgs e)
    {
        // No new window ever opens inside the app: own pages load in the current view, the
        // feedback page opens the report dialog, outside http(s) links open in the default browser
        // and other schemes are dropped.
        e.Handled = true;
        if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out var uri))
            return;
        if (Ours(uri))
        {
            if (uri.AbsolutePath.EndsWith("/feedback.html", StringComparison.OrdinalIgnoreCase))
                ProblemReporter.ShowManual(this);
            else
                Web.CoreWebView2.Navigate(uri.ToString());
            return;
        }
        if (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
            OpenOutside(uri.ToString());
    }

    void OnNavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
    {
        // Own pages and about: and data: URIs load in place; outside http(s) links open in the
        // default browser, and all other schemes are only cancelled.
        if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out var uri) || Ours(uri) || uri.Scheme == "about" || uri.Scheme == "data")
            return;

        e.Cancel = true; // 밖의 주소는 화면에서 뜨지 않는다
        if (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
            OpenOutside(uri.ToString());
    }

    internal static void ApplyBrowserSettings(CoreWebView2Settings settings, bool installed)
    {
        settings.IsZoomControlEnabled = false;
        settings.IsGeneralAutofillEnabled = false;   // 입력란 기억은 쓰지 않는다
        settings.IsPasswordAutosaveEnabled = false;
        settings.AreDefaultScriptDialogsEnabled = false; // alert · confirm · prompt 는 ScriptDialogOpening 에서 AXD 상자로 받는다
        settings.AreDevToolsEnabled = !installed;
        settings.AreBrowserAcceleratorKeysEnabled = !installed;
    }

    static void OnContextMenu(object? sender, CoreWebView2ContextMenuRequestedEventArgs e)
    {
        if (!e.ContextMenuTarget.IsEditable)
        {
            e.Handled = true; // 입력란이 아닌 곳에서는 기본 앱 메뉴를 띄우지 않는다
            return;
        }

        var keep = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "cut", "copy", "paste", "selectAll" };
        // Walks backward so removing an item does not shift the indexes still to be visited.
        for (var i = e.MenuItems.Count - 1; i >= 0; i--)
        {
            if (!keep.Contains(e.MenuItems[i].Name))
                e.MenuItems.RemoveAt(i);
        }
    }

    void OnScriptDialog(object? sender, CoreWebView2ScriptDialogOpeningEventArgs e)
    {
        // The deferral keeps the script waiting while the box is shown later on the Dispatcher;
        // Complete in finally releases it even when showing the box throws.
        var deferral = e.GetDeferral();
        Dispatcher.BeginInvoke(() =>
        {
            try
            {
                // The first line becomes the title and the rest the body; for example
                // "Delete?\nThis cannot be undone" gives the title "Delete?" and that body, while
                // a one-line message has no body.
                var lines = (e.Message ?? "").Split('\n', 2);
                var title = lines[0].Trim();
                var text = lines.Length > 1 ? lines[1].Trim() : null;
                if (e.Kind == CoreWebView2ScriptDialogKind.Alert)
                {
                    AxMessage.Tell(this, title, text);
                    return;
                }

                // Confirm and prompt both use the confirm box; without Accept, the dialog counts
                // as cancelled.
                if (AxMessage.Confirm(this, title, text, "확인"))
                    e.Accept();
            }
            finally
            {
                deferral.Complete();
            }
        });
    }

    /// <summary>
    /// 창 자리는 AXD 서버 집(home)의 data\frame.json 에 둔다 — 다시 열어도 같은 자리 · 크기로 뜬다.
    /// </summary>
    static string FrameFile => Path.Combine(AxdServerHost.Home, "data", "frame.json");

    /// <summary>
    /// Top defaults to false, so frame files without it still load.
    /// </summary>
    sealed record Frame(double X, double Y, double W, double H, bool Max, bool Top = false);

    static Frame? ReadFrame()
    {
        try
        {
            // A missing or unreadable file, bad JSON or a JSON null all give null, and callers
            // then keep their defaults.
            return JsonSerializer.Deserialize<Frame>(File.ReadAllText(FrameFile));
        }
        catch (Exception)
        {
            return null;
        }
    }

    void RestoreFrame()
    {
        var frame = ReadFrame();
        if (frame is null)
            return;
        // The pin is applied even when the saved rectangle is unusable; position, size and
        // maximize are applied only for a usable one.
        Topmost = frame.Top;
        var rect = new Rect(frame.X, frame.Y, frame.W, frame.H);
        if (!SessionFrame.IsUsable(rect))
            return;
        SessionFrame.Apply(this, rect);
        if (frame.Max)
            WindowState = WindowState.Maximized;
    }

    /// <summary>창이 움직이거나 크기가 바뀌어도 바로 저장하지 않고 조금 모은다 — 끌기 · 늘리기 한 번에 생김새가 수백 번 덮이지 않게 한다(디스크 쓰기 줄임).</summary>
    DispatcherTimer? _frameTimer;

    void HookFrame()
    {
        LocationChanged += (_, _) => WriteLater();
        SizeChanged += (_, _) => WriteLater();
        StateChanged += (_, _) => WriteLater();
        Closed += (_, _) => _frameTimer?.Stop();
    }

    void WriteLater()
    {
        if (!IsLoaded)
            return;
        // One timer is created on first use and reused; restarting it on each change means the
        // save happens 600 ms after the last move, resize or state change, so a drag that fires
        // many events saves once.
        _frameTimer ??= new DispatcherTimer(TimeSpan.FromMilliseconds(600), DispatcherPriority.Background, (_, _) =>
        {
            _frameTimer!.Stop();
            SaveFrame();
        }, Dispatcher);
        _frameTimer.Stop();
        _frameTimer.Start();
    }

    void SaveFrame()
    {
        if (!IsLoaded)
            return;
        var bounds = SessionFrame.Current(this);
        // A minimized window keeps the maximized flag from the last saved frame, so after a
        // restart it comes back maximized.
        var max = WindowState == WindowState.Maximized
            || (WindowState == WindowState.Minimized && ReadFrame()?.Max == true);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FrameFile)!);
            File.WriteAllText(FrameFile, JsonSerializer.Serialize(new Frame(
                bounds.X,
                bounds.Y,
                bounds.Width,
                bounds.Height,
                max,
                Topmost)));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { } // 저장 자리를 못 열어도 창은 그대로
    }
}
