/*
 * Links the window to sessions and to the web page. It keeps the page's current path selection for
 * sending and forwards received paths to the page, holding them until the page is ready. It also
 * collects files dropped on the page, drags page-chosen files out to the shell, opens outside
 * links, and handles tool messages and the window buttons. Every page-bound message here is
 * serialized to JSON and posted through the WebView2 core.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace EVRARO;

/// <summary>
/// A 창의 보내기 · 받기 · 끌기와 창 단추.
/// </summary>
public partial class AxdWindow
{
    /// <summary>
    /// Built in HookSend and null before then, which is why the selection handler calls it with ?.
    /// </summary>
    SendPanes? _send;
    /// <summary>
    /// Only the latest paths are held: a second Receive before the page is ready replaces the
    /// first. The NavigationCompleted handler delivers them and clears this field.
    /// </summary>
    IReadOnlyList<string>? _pendingReceive;
    /// <summary>
    /// Replaced as a whole on each "selection" message and read through the getter given to
    /// SendPanes, so sending always uses the last selection the page reported.
    /// </summary>
    IReadOnlyList<string> _webSelection = Array.Empty<string>();

    void HookSend()
    {
        _send = new SendPanes(Sessions).Add(
            Web,
            () => _webSelection);
        Sessions.Notice += (_, text) => PostWeb(new { cmd = "toast", text });
    }

    static IReadOnlyList<string> PathsOf(JsonElement root)
    {
        if (!root.TryGetProperty("paths", out var p) || p.ValueKind != JsonValueKind.Array)
            return [];
        // Non-string items and relative paths are skipped, and at most 1000 paths are kept,
        // counted after that filtering.
        return p.EnumerateArray()
            .Select(x => x.ValueKind == JsonValueKind.String ? x.GetString() : null)
            .OfType<string>()
            .Where(Path.IsPathFullyQualified)
            .Take(1000)
            .ToList();
    }

    /// <summary>받은 경로를 화면에 넘긴다 — 화면이 준비되기 전이면 맡아 두었다가 준비되면 넘긴다.</summary>
    internal void Receive(IReadOnlyList<string> paths)
    {
        if (!_ready)
        {
            _pendingReceive = paths;
            return;
        }
        PostReceive(paths);
    }

    void PostReceive(IReadOnlyList<string> paths)
    {
        PostWeb(new { cmd = "receive", paths });
    }

    /// <summary>끌어 놓은 파일을 WebView2 의 AdditionalObjects 에서 받는다 — 한 칸이라도 파일 경로가 아니면 아무것도 받지 않는다.</summary>
    internal static IReadOnlyList<string> DroppedPaths(CoreWebView2WebMessageReceivedEventArgs e)
    {
        try
        {
            var objects = e.AdditionalObjects;
            if (objects is null || objects.Count == 0)
                return [];
            var paths = new List<string>(objects.Count);
            foreach (var item in objects)
            {
                if (item is not CoreWebView2File file || file.Path is not { Length: > 0 } path || !Path.IsPathFullyQualified(path))
                    return [];
                paths.Add(path);
            }
            return paths;
        }
        catch (Exception ex) when (ex is InvalidOperationException or COMException or NotImplementedException)
        {
            // Only these exceptions from reading AdditionalObjects are turned into an empty
            // result; any other exception reaches OnWebMessage's logger.
            return [];
        }
    }

    void PostWeb(object message)
    {
        try
        {
            // If the WebView2 core has not been created yet, the message is dropped, not queued.
            Web.CoreWebView2?.PostWebMessageAsJson(JsonSerializer.Serialize(message));
        }
        catch (Exception ex)
        {
            CrashGuard.Log("axd-post-web", ex);
        }
    }

    /// <summary>웹에서 고른 파일을 탐색기로 끌어 낸다.</summary>
    void DragFiles(string[] paths)
    {
        var effect = DragDropEffects.None;
        try
        {
            if (paths.Length > 0)
            {
                var data = new System.Windows.DataObject();
                var files = new System.Collections.Specialized.StringCollection();
                files.AddRange(paths);
                data.SetFileDropList(files);
                // Adds the shell's preferred drop effect as a 4-byte Copy value, so the target
                // defaults to copying even though Move is also allowed.
                data.SetData("Preferred DropEffect", new MemoryStream(BitConverter.GetBytes((int)DragDropEffects.Copy)));
                effect = DragDrop.DoDragDrop(Web, data, DragDropEffects.Copy | DragDropEffects.Move);
            }
        }
        catch (Exception ex) when (ex is COMException or InvalidOperationException)
        {
            CrashGuard.Log("axd-drag-files", ex);
        }
        finally
        {
            // 끌기가 끝나면 결과를 웹에 알린다
            try
            {
                // Uses its own log tag; effect stays None when the list was empty or DoDragDrop
                // threw.
                Web.CoreWebView2?.PostWebMessageAsJson(JsonSerializer.Serialize(new { cmd = "drag-end", effect = effect.ToString() }));
            }
            catch (Exception ex)
            {
                CrashGuard.Log("axd-drag-end", ex);
            }
        }
    }

    static void OpenOutside(string url)
    {
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true })?.Dispose();
        }
        catch (Exception ex)
        {
            CrashGuard.Log("axd-open-outside", ex);
        }
    }

    async void OnSettingsRequested(object? sender, EventArgs e)
    {
        if (!_ready)
            return;
        try
        {
            // The page opens its settings only if it defines window.PDHost; on other pages the
            // script does nothing.
            await Web.CoreWebView2.ExecuteScriptAsync("window.PDHost && window.PDHost.settings()");
        }
        catch (Exception ex)
        {
            CrashGuard.Log("axd-settings", ex);
        }
    }

    void OnToolLaunchFailed(object? sender, string id)
    {
        PostWeb(new { cmd = "toast", text = ToolOpen.Failed(id) });
    }

    internal void OnToolMessage(ToolMessage message)
    {
        // Every quit message is handled by QuitByTool, including those for other packages, which
        // are swallowed.
        if (QuitByTool(message))
            return;
        if (message.Cmd == "open" && message.IsSend)
        {
            // An open-with-send message first runs the activate path through recursion, then hands
            // over the paths, which Receive may hold until the page is ready.
            OnToolMessage(ToolMessage.Activate);
            Receive(message.Paths);
            return;
        }
        if (WindowState == WindowState.Minimized)
            WindowState = ReadFrame()?.Max == true ? WindowState.Maximized : WindowState.Normal;
        Show();
        Activate();
        Topmost = true;
        Topmost = false;
        Focus();
    }

    void OnMinimizeClick(object sender, System.Windows.RoutedEventArgs e) => WindowState = WindowState.Minimized;
    void OnMaximizeClick(object sender, System.Windows.RoutedEventArgs e) => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
    void OnCloseClick(object sender, System.Windows.RoutedEventArgs e) => Close();

    void OnStateChanged(object? sender, EventArgs e)
    {
        var maximized = WindowState == WindowState.Maximized;
        MaximizeGlyph.Data = (System.Windows.Media.Geometry)FindResource(maximized ? "Icon.Restore" : "Icon.Maximize");
        Body.Margin = maximized ? new System.Windows.Thickness(0) : new System.Windows.Thickness(6, 0, 6, 6);
    }

    internal void SetAlwaysOnTop(bool on)
    {
        Topmost = on;
        // Saved at once so the pin survives a restart; the frame file keeps it in Top.
        SaveFrame();
    }
}
