// Stands in for AX.Ui, the AX suite's shared library, which is not in this repository (see CrashGuard.cs): updates.
using System.Diagnostics;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;

namespace EVRARO;

public enum UpdateStage { None, Downloading, Ready, Waiting }

public sealed record UpdateNote(string Version, string Text);

/// <summary>업데이트의 지금 상태 — 바뀔 때마다 새 값으로 갈아 끼운다.</summary>
public sealed record UpdateStatus(UpdateStage Stage, string? Version, IReadOnlyList<UpdateNote> Notes, string? Reason, string? File);

/// <summary>공용 피드(common.json 의 updateFeed)에서 새 버전을 받아 설치한다.</summary>
public static class AppUpdate
{
    sealed record Feed(string? Version, string? File, List<UpdateNote>? Notes);

    static readonly HttpClient Http = new();
    static int _started;

    public static UpdateStatus Status { get; private set; } = new(UpdateStage.None, null, [], null, null);

    internal static event Action? StatusChanged;

    static void Set(UpdateStatus status)
    {
        Status = status;
        StatusChanged?.Invoke();
    }

    static Version Running { get; } = Full(Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(0, 0));

    // A missing build or revision counts as 0, so "1.2.3" equals "1.2.3.0".
    static Version Full(Version v) => new(v.Major, v.Minor, Math.Max(0, v.Build), Math.Max(0, v.Revision));

    internal static bool Newer(string? version) => Version.TryParse(version, out var v) && Full(v) > Running;

    static async Task<Stream> OpenAsync(string feed, string name) =>
        feed.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || feed.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
            ? await Http.GetStreamAsync(feed.TrimEnd('/') + "/" + name)
            : File.OpenRead(Path.Combine(feed, name));

    public static void StartBackground(string product, bool ask, Func<Task<string>> busyReason) => Task.Run(async () =>
    {
        try
        {
            if (new CommonSettings().UpdateFeed is not { Length: > 0 } feed)
                return;
            Feed? offer;
            await using (var json = await OpenAsync(feed, product + ".json"))
                offer = await JsonSerializer.DeserializeAsync<Feed>(json, new JsonSerializerOptions(JsonSerializerDefaults.Web));
            if (offer is null || !Newer(offer.Version) || offer.File is null)
                return;
            var status = new UpdateStatus(UpdateStage.Downloading, offer.Version, offer.Notes ?? [], null, null);
            Set(status);
            var folder = Path.Combine(Path.GetTempPath(), "AX-update", product);
            Directory.CreateDirectory(folder);
            var file = Path.Combine(folder, Path.GetFileName(offer.File));
            // A partial file never looks fetched.
            await using (var from = await OpenAsync(feed, offer.File))
            await using (var to = File.Create(file + ".part"))
                await from.CopyToAsync(to);
            File.Move(file + ".part", file, true);
            Set(status = status with { Stage = UpdateStage.Ready, File = file });
            if (ask)
                return;
            while (await busyReason() is { } reason)
            {
                Set(status = status with { Stage = UpdateStage.Waiting, Reason = reason });
                await Task.Delay(TimeSpan.FromSeconds(30));
            }
            InstallNow();
        }
        catch (Exception error)
        {
            CrashGuard.Log("update", error);
        }
    });

    /// <summary>받아 둔 설치 파일을 (한 번만) 띄운다.</summary>
    static bool Launch()
    {
        if (Status.Stage is not (UpdateStage.Ready or UpdateStage.Waiting) || Status.File is not { } file
            || Interlocked.Exchange(ref _started, 1) == 1)
            return false;
        try
        {
            Process.Start(new ProcessStartInfo(file) { UseShellExecute = true });
            return true;
        }
        catch (Exception error)
        {
            CrashGuard.Log("update-start", error);
            return false;
        }
    }

    public static void ApplyOnExit() => Launch();

    /// <summary>설치 파일을 띄우고 프로그램을 닫는다.</summary>
    internal static void InstallNow()
    {
        if (Launch() && Application.Current is { } app)
            app.Dispatcher.InvokeAsync(app.Shutdown);
    }
}

/// <summary>창 하나에 업데이트 상태와 다른 도구의 녹화 시작을 알린다.</summary>
public sealed class UpdateIndicator
{
    public event Action? Changed;
    public event Action? RecordingStarted;

    public bool Breathe => AppUpdate.Status.Stage is UpdateStage.Ready or UpdateStage.Waiting;

    public static UpdateIndicator For(Window window)
    {
        var indicator = new UpdateIndicator();
        Action changed = () => window.Dispatcher.InvokeAsync(() => indicator.Changed?.Invoke());
        AppUpdate.StatusChanged += changed;
        window.Closed += (_, _) => AppUpdate.StatusChanged -= changed;
        window.SourceInitialized += (_, _) =>
            HwndSource.FromHwnd(new WindowInteropHelper(window).Handle)?.AddHook((IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled) =>
            {
                // lParam is the sender's process id; our own signal is not news.
                if (msg == ToolSignal.Message && wParam.ToInt32() == (int)ToolSignalKind.RecordingStarted && lParam.ToInt32() != Environment.ProcessId)
                    indicator.RecordingStarted?.Invoke();
                return IntPtr.Zero;
            });
        return indicator;
    }

    public static string Tip(UpdateStatus status) => status.Stage switch
    {
        UpdateStage.Downloading => $"새 버전 {status.Version} 을 받는 중…",
        UpdateStage.Ready => $"새 버전 {status.Version} 이 준비되었습니다",
        UpdateStage.Waiting => status.Reason ?? $"새 버전 {status.Version} 이 준비되었습니다",
        _ => "최신 버전입니다"
    };
}

/// <summary>업데이트 표시를 누르면 뜨는 창 — 알림, 바뀐 점, 지금 업데이트.</summary>
public static class UpdatePopup
{
    static Popup? _popup;

    public static void Toggle(FrameworkElement anchor, Rect at)
    {
        if (_popup is { IsOpen: true })
        {
            _popup.IsOpen = false;
            return;
        }
        var status = AppUpdate.Status;
        var panel = new StackPanel { Margin = new Thickness(14), MaxWidth = 380 };
        panel.Children.Add(new TextBlock { Text = UpdateIndicator.Tip(status), FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
        foreach (var note in UpdateNotes.Behind(status))
            panel.Children.Add(new TextBlock { Text = $"{note.Version}\n{note.Text}", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0) });
        var now = new Button
        {
            Content = "지금 업데이트", IsEnabled = status.File != null, HorizontalAlignment = HorizontalAlignment.Right,
            Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(0, 14, 0, 0)
        };
        now.Click += (_, _) =>
        {
            _popup!.IsOpen = false;
            AppUpdate.InstallNow();
        };
        panel.Children.Add(now);
        _popup = new Popup
        {
            PlacementTarget = anchor, PlacementRectangle = at, Placement = PlacementMode.Bottom, StaysOpen = true,
            Child = new Border
            {
                Background = SystemColors.WindowBrush, BorderBrush = SystemColors.ActiveBorderBrush,
                BorderThickness = new Thickness(1), Child = panel
            },
            IsOpen = true
        };
    }

    /// <summary>기다리는 중(이유를 보여 주는 중)이 아니면 닫는다.</summary>
    public static void CloseUnlessWaiting()
    {
        if (_popup != null && AppUpdate.Status.Stage != UpdateStage.Waiting)
            _popup.IsOpen = false;
    }
}

public static class UpdateNotes
{
    /// <summary>지금 버전보다 새 버전의 바뀐 점.</summary>
    public static IReadOnlyList<UpdateNote> Behind(UpdateStatus status) => status.Notes.Where(n => AppUpdate.Newer(n.Version)).ToList();

    public static string? CountText(IReadOnlyList<UpdateNote> notes) => notes.Count > 0 ? $"새 버전 {notes.Count}개" : null;
}
