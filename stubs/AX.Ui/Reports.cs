// Stands in for AX.Ui, the AX suite's shared library, which is not in this repository: crash and problem reports.
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;

namespace EVRARO;

/// <summary>처리되지 않은 예외를 crash.log 에 남기고, 화면 쪽 예외는 알리고 넘어간다.</summary>
public static class CrashGuardUi
{
    static bool _telling;

    public static void Install(Application app)
    {
        app.DispatcherUnhandledException += (_, e) =>
        {
            CrashGuard.Log("dispatcher", e.Exception);
            e.Handled = true;
            // A fault that repeats while the message is open must not stack up dialogs.
            if (_telling)
                return;
            _telling = true;
            try
            {
                AxMessage.Tell(app.MainWindow is { IsVisible: true } w ? w : null, "오류",
                    "예기치 않은 오류가 났습니다. 계속 쓸 수 있지만, 문제가 이어지면 문제 보고를 남겨 주세요.",
                    AxMessageIcon.Error, e.Exception.Message);
            }
            catch (Exception error)
            {
                CrashGuard.Log("dispatcher-tell", error);
            }
            finally
            {
                _telling = false;
            }
        };
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            if (e.ExceptionObject is Exception error)
                CrashGuard.Log("domain", error);
        };
        TaskScheduler.UnobservedTaskException += (_, e) => CrashGuard.Log("task", e.Exception);
    }
}

/// <summary>개발본이면 모든 창 제목에 " (dev)" 를 붙인다.</summary>
public static class DevTitle
{
    const string Mark = " (dev)";

    public static void Install()
    {
        if (AxPackage.Installed)
            return;
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent, new RoutedEventHandler((sender, _) =>
        {
            if (sender is Window w && !(w.Title ?? "").EndsWith(Mark, StringComparison.Ordinal))
                w.Title += Mark;
        }));
    }
}

/// <summary>문제 보고서 — 만들고 저장하는 쪽(WPF 없이 돈다).</summary>
public static class ProblemReport
{
    public sealed record Section(string Title, string Text);

    const int LogTail = 16384;

    internal static Func<IEnumerable<Section>>? Extra;

    /// <summary>reports\&lt;시각&gt;.txt 에 쓰고 그 경로를 돌려준다.</summary>
    public static string Write(string words, params Section[] more)
    {
        var entry = Assembly.GetEntryAssembly()?.GetName();
        var sections = new List<Section>
        {
            new("사용자가 적은 내용", string.IsNullOrWhiteSpace(words) ? "(없음)" : words),
            new("프로그램", $"{entry?.Name} {entry?.Version}\n{RuntimeInformation.OSDescription} ({Environment.OSVersion.Version})"),
        };
        sections.AddRange(more);
        sections.Add(new("crash.log (끝부분)", CrashTail()));
        try
        {
            sections.AddRange(Extra?.Invoke() ?? []);
        }
        catch (Exception error)
        {
            sections.Add(new("추가 정보", "만들지 못했습니다: " + error));
        }

        var text = new StringBuilder();
        foreach (var s in sections)
            text.Append("== ").Append(s.Title).Append(" ==\n").Append(s.Text).Append("\n\n");
        var folder = Path.Combine(SettingsFolder.Default, "reports");
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, $"{DateTime.Now:yyyyMMdd-HHmmss}.txt");
        File.WriteAllText(path, text.ToString());
        return path;
    }

    static string CrashTail()
    {
        try
        {
            if (!File.Exists(CrashGuard.LogFile))
                return "(없음)";
            // The log is still open for appending elsewhere, so share it.
            using var stream = new FileStream(CrashGuard.LogFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            stream.Seek(Math.Max(0, stream.Length - LogTail), SeekOrigin.Begin);
            return new StreamReader(stream).ReadToEnd();
        }
        catch (Exception error)
        {
            return "읽지 못했습니다: " + error.Message;
        }
    }
}

/// <summary>문제 보고의 화면 쪽 — 적는 창, 시작 실패 알림, 지난 오류 확인.</summary>
public static class ProblemReporter
{
    const string Title = "문제 보고";

    /// <summary>보고서 끝에 붙는 프로그램별 내용.</summary>
    public static Func<IEnumerable<ProblemReport.Section>>? ExtraSections
    {
        get => ProblemReport.Extra;
        set => ProblemReport.Extra = value;
    }

    public static void ShowManual(Window? owner)
    {
        var box = new TextBox
        {
            AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 160, Margin = new Thickness(0, 8, 0, 12),
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        };
        var save = new Button { Content = "저장", IsDefault = true, MinWidth = 72, Margin = new Thickness(0, 0, 8, 0) };
        var dialog = new Window
        {
            Title = Title, Owner = owner, Width = 440, SizeToContent = SizeToContent.Height, ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            WindowStartupLocation = owner is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner,
            Content = new StackPanel
            {
                Margin = new Thickness(16),
                Children =
                {
                    new TextBlock { Text = "무슨 일이 있었는지 적어 주세요. 프로그램 정보와 오류 기록이 함께 저장됩니다.", TextWrapping = TextWrapping.Wrap },
                    box,
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
                        Children = { save, new Button { Content = "취소", IsCancel = true, MinWidth = 72 } },
                    },
                },
            },
        };
        save.Click += (_, _) => dialog.DialogResult = true;
        dialog.Loaded += (_, _) => box.Focus();
        if (dialog.ShowDialog() != true)
            return;
        try
        {
            AxMessage.Tell(owner, Title, "보고서를 저장했습니다.\n" + ProblemReport.Write(box.Text), AxMessageIcon.Information);
        }
        catch (Exception error)
        {
            CrashGuard.Log("problem-report", error);
            AxMessage.Tell(owner, Title, "보고서를 저장하지 못했습니다.", AxMessageIcon.Error, error.Message);
        }
    }

    public static void StartupFailed(Exception error, bool fromUi)
    {
        CrashGuard.Log(fromUi ? "startup-ui" : "startup", error);
        var text = "프로그램을 시작하지 못했습니다.";
        try
        {
            text += "\n보고서: " + ProblemReport.Write("", new ProblemReport.Section("시작 실패",
                (fromUi ? "화면(UI)에서 났습니다." : "화면을 띄우기 전에 났습니다.") + "\n" + error));
        }
        catch (Exception e)
        {
            CrashGuard.Log("problem-report", e);
        }
        try
        {
            AxMessage.Tell(null, "시작 실패", text, AxMessageIcon.Error, error.Message);
        }
        catch (Exception e)
        {
            CrashGuard.Log("startup-tell", e);
        }
    }

    /// <summary>지난 확인 뒤로 crash.log 가 늘었으면 보고서를 만들지 묻는다. 첫 확인은 길이만 적는다.</summary>
    public static void CheckInBackground()
    {
        try
        {
            var log = new FileInfo(CrashGuard.LogFile);
            var mark = Path.Combine(log.DirectoryName!, "crash.checked");
            var length = log.Exists ? log.Length : 0;
            long? last = File.Exists(mark) && long.TryParse(File.ReadAllText(mark), out var n) ? n : null;
            Directory.CreateDirectory(log.DirectoryName!);
            File.WriteAllText(mark, length.ToString());
            if (last is null || length <= last)
                return;
            var owner = Application.Current?.MainWindow is { IsVisible: true } w ? w : null;
            if (AxMessage.Confirm(owner, Title, "지난번 확인 뒤로 오류 기록이 늘었습니다. 문제 보고서를 남길까요?", "보고서 쓰기",
                    icon: AxMessageIcon.Warning))
                ShowManual(owner);
        }
        catch (Exception error)
        {
            CrashGuard.Log("problem-check", error);
        }
    }
}
