/*
 * Routes JSON messages from the WebView2 page by their "cmd" field: dialogs, update popups,
 * shortcut lists, selection tracking, sending paths to a session, dropped files and dragging files
 * out to the shell. Work that touches windows or sessions is queued on the Dispatcher. When that
 * queued work needs the JSON, the root is cloned first, because the parsed document is disposed
 * when the handler returns. Any exception during parsing or routing is logged and swallowed, so it
 * never leaves the WebView2 event.
 */
using System.Text.Json;
using Microsoft.Web.WebView2.Core;

namespace EVRARO;

/// <summary>웹 화면이 보내는 메시지를 받는다.</summary>
public partial class AxdWindow
{
    /// <summary>웹이 묻는 확인 · 고르기 상자를 띄우고 답을 돌려준다.</summary>
    void Ask(JsonElement root)
    {
        // A missing, non-number or out-of-range id falls back to 0; the id is echoed back in
        // "ask-result" so the page can match the answer to its question.
        var id = root.TryGetProperty("id", out var rid) && rid.ValueKind == JsonValueKind.Number && rid.TryGetInt32(out var number) ? number : 0;
        string Read(string name) => root.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
        var title = Read("title");
        var text = Read("text");
        var primary = Read("primary");
        var secondary = Read("secondary");
        var danger = root.TryGetProperty("danger", out var d) && d.ValueKind == JsonValueKind.True;
        Dispatcher.BeginInvoke(() =>
        {
            string answer;
            // A choose box needs a second button label; without one the request falls back to a
            // plain confirm, which can only answer "primary" or "cancel".
            if (Read("kind") == "choose" && secondary.Length > 0)
            {
                answer = AxMessage.Choose(this, title, text.Length > 0 ? text : null,
                    primary.Length > 0 ? primary : "확인", secondary) switch
                {
                    AxAnswer.Primary => "primary",
                    AxAnswer.Secondary => "secondary",
                    _ => "cancel"
                };
            }
            else
            {
                answer = AxMessage.Confirm(this, title, text.Length > 0 ? text : null,
                    primary.Length > 0 ? primary : "확인",
                    danger: danger) ? "primary" : "cancel";
            }
            PostWeb(new { cmd = "ask-result", id, answer });
        });
    }

    void OnWebMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        try
        {
            using var document = JsonDocument.Parse(e.WebMessageAsJson);
            // If the root is not an object or has no cmd, the result is null, which matches no
            // branch, so the message is ignored.
            var cmd = document.RootElement.ValueKind == JsonValueKind.Object
                    && document.RootElement.TryGetProperty("cmd", out var c)
                ? c.GetString()
                : null;
            if (cmd == "feedback")
                ProblemReporter.ShowManual(this);
            else if (cmd == "alt-mask")
                AltKey.Mask();
            else if (cmd == "ask")
                Ask(document.RootElement.Clone());
            else if (cmd == "update")
                OpenUpdate(document.RootElement.Clone());
            else if (cmd == "update-hello")
                PostUpdateState();
            else if (cmd == "shortcuts" || cmd == "shortcut-set")
            {
                var root = document.RootElement.Clone();
                Dispatcher.BeginInvoke(new Action(async () => await ShortcutsAsync(cmd, root)));
            }
            else if (cmd == "selection")
            {
                // The selection is stored at once so the SendPanes getter sees it; only the switch
                // of the active pane waits for the UI thread.
                _webSelection = PathsOf(document.RootElement);
                var active = document.RootElement.TryGetProperty("active", out var a) && a.ValueKind == JsonValueKind.True;
                Dispatcher.BeginInvoke(() => _send?.Use(active ? Web : null)); // UI 자리에서만 바꾼다
            }
            else if (cmd == "send")
            {
                // Here id is a string naming the target session, unlike the numeric request ids
                // used by other commands; a null value sends nothing.
                if (document.RootElement.TryGetProperty("id", out var t))
                {
                    var id = t.GetString();
                    if (id is not null)
                    {
                        var paths = PathsOf(document.RootElement);
                        Dispatcher.BeginInvoke(() =>
                        {
                            Sessions.SendTo(id, paths);
                        });
                    }
                }
            }
            else if (cmd == "drop-paths")
            {
                // The numeric id is echoed so the page can pair the paths with its drop; the files
                // come from the message's AdditionalObjects, not from the JSON.
                if (document.RootElement.TryGetProperty("id", out var rid)
                    && rid.ValueKind == JsonValueKind.Number)
                    PostWeb(new { cmd = "drop-paths", id = rid.GetInt32(), paths = DroppedPaths(e) });
            }
            else if (cmd == "drag-files")
            {
                if (document.RootElement.TryGetProperty("paths", out var dp) && dp.ValueKind == JsonValueKind.Array)
                {
                    // Keeps only absolute paths that exist right now, dropping non-strings and
                    // duplicates that differ only by case; an empty result still reaches
                    // DragFiles, which then only reports drag-end with None.
                    var paths = dp.EnumerateArray()
                        .Select(p => p.GetString())
                        .OfType<string>()
                        .Where(p => Path.IsPathFullyQualified(p) && (File.Exists(p) || Directory.Exists(p)))
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .ToArray();
                    Dispatcher.BeginInvoke(() => DragFiles(paths));
                }
            }
        }
        catch (Exception ex)
        {
            CrashGuard.Log("axd-web-message", ex);
        }
    }
}
