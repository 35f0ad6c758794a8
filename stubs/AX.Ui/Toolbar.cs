// Stands in for AX.Ui, the AX suite's shared library, which is not in this repository (see CrashGuard.cs): the tool bar.
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;

namespace EVRARO;

/// <summary>다른 AX 도구를 열거나 선택을 보내는 막대 — 도구 단추들, 메뉴(☰), 설정(⚙).</summary>
public class AxToolbar : StackPanel
{
    readonly StackPanel _tools = new() { Orientation = Orientation.Horizontal };

    public event EventHandler<string>? Notice;
    public event EventHandler<string>? LaunchFailed;
    public event EventHandler? SettingsRequested;
    public event Action<ContextMenu>? MenuOpening;

    /// <summary>단축키 id → 키 (툴팁에 보인다).</summary>
    public Func<string, string?>? LookUpShortcut { get; set; }

    // Set by SendPanes.Use: the selection of the pane in use.
    internal Func<IReadOnlyList<string>>? Selection { get; set; }

    public AxToolbar()
    {
        Orientation = Orientation.Horizontal;
        var menu = new Button { Content = "☰", ToolTip = "메뉴" };
        menu.ContextMenu = new ContextMenu { PlacementTarget = menu, Placement = PlacementMode.Bottom };
        menu.ContextMenuOpening += (_, _) => Fill(menu.ContextMenu);
        menu.Click += (_, _) =>
        {
            Fill(menu.ContextMenu);
            menu.ContextMenu.IsOpen = true;
        };
        var settings = new Button { Content = "⚙", ToolTip = "설정" };
        settings.Click += (_, _) => SettingsRequested?.Invoke(this, EventArgs.Empty);
        Children.Add(_tools);
        Children.Add(menu);
        Children.Add(settings);
        Loaded += (_, _) => Refresh();
    }

    void Fill(ContextMenu menu)
    {
        Refresh();
        menu.Items.Clear();
        MenuOpening?.Invoke(menu);
    }

    // One button per tools/<id>.path; this program's own entry is left out.
    void Refresh()
    {
        _tools.Children.Clear();
        try
        {
            if (!Directory.Exists(ToolHost.ToolsFolder))
                return;
            foreach (var file in Directory.GetFiles(ToolHost.ToolsFolder, "*.path").Order())
            {
                if (string.Equals(File.ReadAllText(file).Trim(), Environment.ProcessPath, StringComparison.OrdinalIgnoreCase))
                    continue;
                var id = Path.GetFileNameWithoutExtension(file);
                var key = LookUpShortcut?.Invoke("tool." + id) is { Length: > 0 } k ? k : LookUpShortcut?.Invoke(id);
                var button = new Button { Content = id, ToolTip = string.IsNullOrEmpty(key) ? id : $"{id} ({key})" };
                button.Click += (_, _) => Hand(id, Selection?.Invoke() is { Count: > 0 } paths ? paths : null);
                _tools.Children.Add(button);
            }
        }
        catch (Exception error)
        {
            CrashGuard.Log("toolbar", error);
        }
    }

    /// <summary>경로들을 그 도구로 보낸다 — 떠 있지 않으면 --send 로 띄운다.</summary>
    public void SendTo(string id, IReadOnlyList<string> paths) => Hand(id, paths.Count > 0 ? paths : null);

    // paths null: only open (or bring up) the tool.
    async void Hand(string id, IReadOnlyList<string>? paths)
    {
        try
        {
            var handed = await SecondInstance.HandOffAsync(id, paths is null ? ToolMessage.Activate : ToolMessage.Send(paths));
            if (!handed && !ToolOpen.Start(id, paths is null ? [] : ["--send", .. paths]))
                LaunchFailed?.Invoke(this, id);
            else if (paths is not null)
                Notice?.Invoke(this, $"{id}(으)로 {paths.Count}개를 보냈습니다.");
        }
        catch (Exception error)
        {
            CrashGuard.Log("toolbar-send", error);
        }
    }

    public static MenuItem MenuLine(string label, string iconKey, Action click, bool isChecked)
    {
        var item = new MenuItem { Header = label, IsChecked = isChecked };
        var icon = new System.Windows.Shapes.Path
        {
            Data = Application.Current?.TryFindResource(iconKey) as Geometry,
            Width = 12,
            Height = 12,
            Stretch = Stretch.Uniform,
        };
        icon.SetBinding(System.Windows.Shapes.Shape.StrokeProperty, new Binding(nameof(MenuItem.Foreground)) { Source = item });
        item.Icon = icon;
        item.Click += (_, _) => click();
        return item;
    }
}

/// <summary>막대가 보낼 선택을 어느 창 조각에서 읽을지 정한다.</summary>
public sealed class SendPanes(AxToolbar bar)
{
    readonly Dictionary<FrameworkElement, Func<IReadOnlyList<string>>> _panes = [];

    public SendPanes Add(FrameworkElement pane, Func<IReadOnlyList<string>> selection)
    {
        _panes[pane] = selection;
        return this;
    }

    public void Use(FrameworkElement? pane) =>
        bar.Selection = pane is not null && _panes.TryGetValue(pane, out var selection) ? selection : null;
}

public static class ToolOpen
{
    public static string Failed(string id) => $"{id}을(를) 열지 못했습니다.";

    /// <summary>tools/{id}.path 에 적힌 실행 파일을 그 인수로 띄운다 · 없거나 실패하면 false.</summary>
    public static bool Start(string id, IEnumerable<string> args)
    {
        try
        {
            var file = Path.Combine(ToolHost.ToolsFolder, id + ".path");
            var exe = Path.GetFileName(id) == id && File.Exists(file) ? File.ReadAllText(file).Trim() : "";
            if (!File.Exists(exe))
            {
                CrashGuard.Note("tool-open", $"{id}: 실행 파일이 없음 ({exe})");
                return false;
            }
            var start = new ProcessStartInfo(exe) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(exe)! };
            foreach (var arg in args)
                start.ArgumentList.Add(arg);
            using var process = Process.Start(start);
            return process is not null;
        }
        catch (Exception error)
        {
            CrashGuard.Log("tool-open", error);
            return false;
        }
    }
}
