// Stands in for AX.Ui, the AX suite's shared library, which is not in this repository (see CrashGuard.cs): shortcuts and common.json.
using System.Text.Json;
using System.Text.Json.Nodes;

namespace EVRARO;

public sealed record ShortcutDef(string Id, string Group, string Label, string Default);

/// <summary>AX 도구들이 아는 단축키 — 화면 안의 것과 전역의 것.</summary>
public static class Shortcuts
{
    public static IReadOnlyList<ShortcutDef> All { get; } =
    [
        new("explorer.panel", "AXD 화면", "탐색기 패널 열기·닫기", "Ctrl+E"),
        new("session.next", "AXD 화면", "다음 세션", "Ctrl+Tab"),
        new("shot.region", "화면 찍기 (전역)", "영역 골라 찍기", "Ctrl+Shift+S"),
        new("shot.lastRegion", "화면 찍기 (전역)", "마지막 영역 다시 찍기", "Ctrl+Shift+D"),
    ];

    public static ShortcutDef? Find(string id) => All.FirstOrDefault(d => d.Id == id);
}

/// <summary>설정 폴더의 common.json — 단축키, 강제 단축키, 업데이트 자리.</summary>
public sealed class CommonSettings
{
    static string FilePath => Path.Combine(SettingsFolder.Default, "common.json");

    /// <summary>바꿔 둔 단축키만 (id → 키, "" 는 끔).</summary>
    public Dictionary<string, string> Shortcuts { get; private set; } = [];
    public bool ForceHotkeys { get; private set; }
    public string? UpdateFeed { get; private set; }

    public CommonSettings() => Reload();

    public string ShortcutFor(string id) =>
        Shortcuts.TryGetValue(id, out var key) ? key : EVRARO.Shortcuts.Find(id)?.Default ?? "";

    public void Reload()
    {
        var root = JsonFile.Read(FilePath);
        Shortcuts = root?["shortcuts"] is JsonObject map
            ? map.Where(p => p.Value?.GetValueKind() == JsonValueKind.String).ToDictionary(p => p.Key, p => (string)p.Value!)
            : [];
        ForceHotkeys = root?["forceHotkeys"]?.GetValueKind() == JsonValueKind.True;
        UpdateFeed = root?["updateFeed"] is JsonValue feed && feed.GetValueKind() == JsonValueKind.String ? (string?)feed : null;
    }

    // Only "shortcuts" is written; keys other tools keep in the file stay as they are.
    internal void SaveShortcuts(Dictionary<string, string> map)
    {
        var root = JsonFile.Read(FilePath) ?? new JsonObject();
        var set = new JsonObject();
        foreach (var (id, key) in map)
            set[id] = key;
        root["shortcuts"] = set;
        JsonFile.Write(FilePath, root);
        Shortcuts = map;
    }
}

/// <summary>단축키 저장 — 확인하고, 저장하고, 전역 단축키를 다시 걸고, 다른 도구에 알린다.</summary>
public sealed class CommonSettingsHost(CommonSettings settings, Func<HotkeyRelay?> relay, Action<CommonSettings> saved)
{
    public Task<(bool ok, string error)> SaveShortcutsAsync(IReadOnlyDictionary<string, string> map)
    {
        var all = Shortcuts.All.ToDictionary(d => d.Id, d => settings.ShortcutFor(d.Id));
        foreach (var (id, key) in map)
            all[id] = key;
        var set = new Dictionary<string, string>();
        var owner = new Dictionary<string, string>();
        foreach (var (id, key) in all)
        {
            if (KeyChord.Normalize(key) is not { } chord)
                return Task.FromResult((false, $"{Name(id)}: '{key}'은(는) 단축키로 쓸 수 없습니다 — Ctrl·Alt·Shift·Win 과 키 하나로 적어 주세요."));
            if (chord != "" && !owner.TryAdd(chord, id))
                return Task.FromResult((false, $"{Name(id)}: {chord}은(는) 이미 {Name(owner[chord])}에 쓰이고 있습니다."));
            if (chord != Shortcuts.Find(id)?.Default)
                set[id] = chord;
        }
        try
        {
            settings.SaveShortcuts(set);
        }
        catch (Exception error)
        {
            CrashGuard.Log("shortcuts-save", error);
            return Task.FromResult((false, "단축키를 저장하지 못했습니다: " + error.Message));
        }
        relay()?.Reload();
        ToolSignal.Post(ToolSignalKind.StoreChanged);
        saved(settings);
        return Task.FromResult((true, ""));
    }

    static string Name(string id) => Shortcuts.Find(id) is { } d ? $"'{d.Label}'({id})" : id;
}

/// <summary>"Ctrl+Shift+S" 같은 키 글 ↔ RegisterHotKey 의 (modifiers, virtual-key).</summary>
internal static class KeyChord
{
    static readonly (string Name, uint Bit)[] Mods = [("Ctrl", 2), ("Alt", 1), ("Shift", 4), ("Win", 8)];
    static readonly Dictionary<string, uint> Keys = Table();

    static Dictionary<string, uint> Table()
    {
        var keys = new Dictionary<string, uint>(StringComparer.OrdinalIgnoreCase)
        {
            ["Tab"] = 0x09, ["Enter"] = 0x0D, ["Esc"] = 0x1B, ["Space"] = 0x20, ["PageUp"] = 0x21, ["PageDown"] = 0x22,
            ["End"] = 0x23, ["Home"] = 0x24, ["Left"] = 0x25, ["Up"] = 0x26, ["Right"] = 0x27, ["Down"] = 0x28,
            ["PrintScreen"] = 0x2C, ["Insert"] = 0x2D, ["Delete"] = 0x2E,
        };
        for (var c = 'A'; c <= 'Z'; c++)
            keys[c.ToString()] = c;
        for (var c = '0'; c <= '9'; c++)
            keys[c.ToString()] = c;
        for (var f = 1u; f <= 24; f++)
            keys["F" + f] = 0x6F + f;
        return keys;
    }

    internal static bool TryParse(string? text, out uint mods, out uint vk)
    {
        mods = vk = 0;
        foreach (var part in (text ?? "").Split('+', StringSplitOptions.TrimEntries))
        {
            var m = Array.FindIndex(Mods, x => x.Name.Equals(part, StringComparison.OrdinalIgnoreCase));
            if (m >= 0 && (mods & Mods[m].Bit) == 0)
                mods |= Mods[m].Bit;
            else if (vk == 0 && Keys.TryGetValue(part, out var key))
                vk = key;
            else
                return false;
        }
        return vk != 0;
    }

    /// <summary>같은 키는 같은 글로 · "" 는 그대로 · 읽을 수 없으면 null.</summary>
    internal static string? Normalize(string? text) =>
        string.IsNullOrWhiteSpace(text) ? ""
        : TryParse(text, out var mods, out var vk)
            ? string.Join("+", Mods.Where(x => (mods & x.Bit) != 0).Select(x => x.Name).Append(Keys.First(p => p.Value == vk).Key))
            : null;
}

/// <summary>설정 폴더의 JSON 파일 하나 — 읽기는 실패해도 null, 쓰기는 던진다.</summary>
internal static class JsonFile
{
    internal static JsonObject? Read(string path)
    {
        try
        {
            return File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path)) as JsonObject : null;
        }
        catch (Exception error)
        {
            CrashGuard.Log("settings-read", error);
            return null;
        }
    }

    internal static void Write(string path, JsonObject root)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Written beside and moved in, so a reader never sees half a file.
        File.WriteAllText(path + ".tmp", root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        File.Move(path + ".tmp", path, true);
    }
}
