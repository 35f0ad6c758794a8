/*
 * Handles the web page's shortcut requests. Any command other than a save just replies with the
 * current bindings. A save starts from every known shortcut as set in the common hotkey settings,
 * overwrites only the web-editable ids found in "keys", stores the full map through
 * CommonSettingsHost and then replies with the result. Replies list only the web-editable ids,
 * each with its group, label, current key and default key.
 */
using System.Text.Json;

namespace EVRARO;

/// <summary>A 화면의 단축키 — 목록을 웹에 보내고, 웹에서 바꾼 것을 공통 단축키 설정(AxdHotkeys.Common)에 저장한다.</summary>
public partial class AxdWindow
{
    /// <summary>
    /// These are the only ids the web may change; PostShortcuts reports only these, and
    /// ShortcutsAsync ignores any other key name it is sent.
    /// </summary>
    internal static readonly string[] WebShortcutIds = ["explorer.panel", "session.next"];

    /// <summary>단축키 목록 요청과 저장 요청을 받는다.</summary>
    async Task ShortcutsAsync(string cmd, JsonElement root)
    {
        var id = root.TryGetProperty("id", out var rid) && rid.ValueKind == JsonValueKind.Number && rid.TryGetInt32(out var n) ? n : 0;
        if (cmd != "shortcut-set")
        {
            PostShortcuts(id, true, "");
            return;
        }
        var map = Shortcuts.All.ToDictionary(d => d.Id, d => AxdHotkeys.Common.ShortcutFor(d.Id));
        if (root.TryGetProperty("keys", out var keys) && keys.ValueKind == JsonValueKind.Object)
        {
            foreach (var entry in keys.EnumerateObject())
            {
                if (WebShortcutIds.Contains(entry.Name) && entry.Value.ValueKind == JsonValueKind.String)
                    map[entry.Name] = entry.Value.GetString() ?? "";
            }
        }
        var (ok, error) = await new CommonSettingsHost(
            AxdHotkeys.Common,
            () => AxdHotkeys.Relay,
            _ => { }
        ).SaveShortcutsAsync(map);
        PostShortcuts(id, ok, error);
    }

    void PostShortcuts(int id, bool ok, string error)
    {
        var items = WebShortcutIds
            .Select(Shortcuts.Find)
            .OfType<ShortcutDef>()
            .Select(d => new { id = d.Id, group = d.Group, label = d.Label, shortcut = AxdHotkeys.Common.ShortcutFor(d.Id), @default = d.Default });
        PostWeb(new { cmd = "shortcuts", id, ok, error, items });
    }
}
