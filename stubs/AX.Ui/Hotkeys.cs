// Stands in for AX.Ui, the AX suite's shared library, which is not in this repository (see CrashGuard.cs): global hotkeys and the screen shot.
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace EVRARO;

/// <summary>전역 단축키 — RegisterHotKey, 다른 프로그램이 쥔 키는 (강제일 때) 키보드 훅으로 가로챈다.</summary>
public sealed class HotkeyRelay(string tool, Func<IReadOnlyDictionary<string, string>> shortcuts, Action<string> onHotkey, Func<bool> force) : IDisposable
{
    static readonly string[] Global = ["shot.region", "shot.lastRegion"];
    readonly List<(uint Mods, uint Vk, string Id)> _forced = [];
    HwndSource? _window;
    IntPtr _hook;
    HookProc? _proc;

    public void Start()
    {
        if (_window != null)
            return;
        try
        {
            _window = new HwndSource(new HwndSourceParameters("AX.Hotkeys." + tool) { ParentWindow = new IntPtr(-3) }); // HWND_MESSAGE
            _window.AddHook(OnMessage);
            Register();
        }
        catch (Exception error)
        {
            CrashGuard.Log("hotkeys-" + tool, error);
        }
    }

    public void Reload()
    {
        try
        {
            Unregister();
            Register();
        }
        catch (Exception error)
        {
            CrashGuard.Log("hotkeys-" + tool, error);
        }
    }

    void Register()
    {
        if (_window == null)
            return;
        var map = shortcuts();
        for (var i = 0; i < Global.Length; i++)
        {
            var key = map.TryGetValue(Global[i], out var set) ? set : Shortcuts.Find(Global[i])?.Default;
            if (!KeyChord.TryParse(key, out var mods, out var vk) || RegisterHotKey(_window.Handle, i + 1, mods | 0x4000, vk)) // MOD_NOREPEAT
                continue;
            if (force())
                _forced.Add((mods, vk, Global[i]));
            else
                CrashGuard.Note("hotkeys-" + tool, $"{key} 은(는) 다른 프로그램이 쓰고 있음 ({Global[i]})");
        }
        if (_forced.Count > 0 && _hook == IntPtr.Zero)
        {
            _hook = SetWindowsHookEx(13, _proc ??= OnKey, GetModuleHandle(null), 0); // WH_KEYBOARD_LL
            if (_hook == IntPtr.Zero)
                CrashGuard.Log("hotkeys-" + tool, new Win32Exception());
        }
    }

    void Unregister()
    {
        for (var i = 0; i < Global.Length && _window != null; i++)
            UnregisterHotKey(_window.Handle, i + 1);
        _forced.Clear();
        if (_hook != IntPtr.Zero)
            UnhookWindowsHookEx(_hook);
        _hook = IntPtr.Zero;
    }

    IntPtr OnMessage(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == 0x0312 && wParam.ToInt32() is var id and > 0 && id <= Global.Length) // WM_HOTKEY
        {
            handled = true;
            onHotkey(Global[id - 1]);
        }
        return IntPtr.Zero;
    }

    // Runs on this thread's message loop; the key is swallowed and the action posted so the hook returns at once.
    IntPtr OnKey(int code, IntPtr wParam, IntPtr lParam)
    {
        if (code >= 0 && wParam is 0x100 or 0x104) // WM_KEYDOWN, WM_SYSKEYDOWN
        {
            var vk = (uint)Marshal.ReadInt32(lParam);
            var held = (Down(0x11) ? 2u : 0) | (Down(0x12) ? 1u : 0) | (Down(0x10) ? 4u : 0) | (Down(0x5B) || Down(0x5C) ? 8u : 0);
            foreach (var (mods, key, id) in _forced)
            {
                if (key == vk && mods == held)
                {
                    _window?.Dispatcher.BeginInvoke(() => onHotkey(id));
                    return 1;
                }
            }
        }
        return CallNextHookEx(IntPtr.Zero, code, wParam, lParam);
    }

    static bool Down(int vk) => GetAsyncKeyState(vk) < 0;

    public void Dispose()
    {
        try
        {
            Unregister();
            _window?.Dispose();
            _window = null;
        }
        catch (Exception error)
        {
            CrashGuard.Log("hotkeys-" + tool, error);
        }
    }

    delegate IntPtr HookProc(int code, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll", SetLastError = true)]
    static extern bool RegisterHotKey(IntPtr hwnd, int id, uint modifiers, uint vk);

    [DllImport("user32.dll")]
    static extern bool UnregisterHotKey(IntPtr hwnd, int id);

    [DllImport("user32.dll", SetLastError = true)]
    static extern IntPtr SetWindowsHookEx(int hookId, HookProc proc, IntPtr module, uint threadId);

    [DllImport("user32.dll")]
    static extern bool UnhookWindowsHookEx(IntPtr hook);

    [DllImport("user32.dll")]
    static extern IntPtr CallNextHookEx(IntPtr hook, int code, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll")]
    static extern short GetAsyncKeyState(int vk);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    static extern IntPtr GetModuleHandle(string? name);
}

/// <summary>설정 폴더의 shot.json — 마지막으로 찍은 영역(화면 픽셀).</summary>
public sealed class ShotSettings
{
    static string FilePath => Path.Combine(SettingsFolder.Default, "shot.json");

    public Int32Rect? LastRegion { get; set; }

    public ShotSettings()
    {
        try
        {
            if (JsonFile.Read(FilePath)?["last"] is JsonArray a && a.Count == 4)
                LastRegion = new Int32Rect((int)a[0]!, (int)a[1]!, (int)a[2]!, (int)a[3]!);
        }
        catch (Exception error)
        {
            CrashGuard.Log("shot-settings", error);
        }
    }

    public void Save()
    {
        try
        {
            var root = JsonFile.Read(FilePath) ?? new JsonObject();
            root["last"] = LastRegion is { } r ? new JsonArray(r.X, r.Y, r.Width, r.Height) : null;
            JsonFile.Write(FilePath, root);
        }
        catch (Exception error)
        {
            CrashGuard.Log("shot-settings", error);
        }
    }
}

/// <summary>전역 단축키가 하는 일 — 화면 영역 찍기.</summary>
public static class HotkeyActions
{
    /// <summary>영역을 찍어 shots 폴더와 클립보드에 남긴다 · 아무것도 찍지 못했을 때만 그 까닭을 돌려준다.</summary>
    public static async Task<string?> ShotAsync(CommonSettings common, ShotSettings shot, bool last)
    {
        var region = last ? shot.LastRegion : await PickAsync();
        if (region is not { } r)
            return last ? "아직 찍은 영역이 없습니다 — 먼저 영역을 골라 찍어 주세요." : null;
        if (!last)
            await Task.Delay(200); // lets the closed overlay leave the screen
        BitmapSource image;
        try
        {
            image = Capture(r);
        }
        catch (Exception error)
        {
            CrashGuard.Log("shot-capture", error);
            return "화면을 찍지 못했습니다: " + error.Message;
        }
        var kept = false;
        try
        {
            var folder = Path.Combine(SettingsFolder.Default, "shots");
            Directory.CreateDirectory(folder);
            using var file = File.Create(Path.Combine(folder, $"{DateTime.Now:yyyyMMdd-HHmmss-fff}.png"));
            new PngBitmapEncoder { Frames = { BitmapFrame.Create(image) } }.Save(file);
            kept = true;
        }
        catch (Exception error)
        {
            CrashGuard.Log("shot-save", error);
        }
        try
        {
            Clipboard.SetImage(image);
            kept = true;
        }
        catch (Exception error)
        {
            CrashGuard.Log("shot-clipboard", error);
        }
        if (!last)
        {
            shot.LastRegion = r;
            shot.Save();
        }
        return kept ? null : "찍은 화면을 파일에도 클립보드에도 남기지 못했습니다.";
    }

    // A translucent window over the whole virtual screen; Esc or a click without a drag gives null.
    static Task<Int32Rect?> PickAsync()
    {
        var done = new TaskCompletionSource<Int32Rect?>(TaskCreationOptions.RunContinuationsAsynchronously);
        var box = new Border { BorderBrush = Brushes.White, BorderThickness = new Thickness(1), Background = new SolidColorBrush(Color.FromArgb(0x40, 255, 255, 255)), Visibility = Visibility.Collapsed };
        var canvas = new Canvas { Background = new SolidColorBrush(Color.FromArgb(0x50, 0, 0, 0)), Cursor = Cursors.Cross, Children = { box } };
        var overlay = new Window
        {
            Title = "화면 찍기", WindowStyle = WindowStyle.None, AllowsTransparency = true, Background = Brushes.Transparent,
            Topmost = true, ShowInTaskbar = false, ResizeMode = ResizeMode.NoResize, Content = canvas,
            Left = SystemParameters.VirtualScreenLeft, Top = SystemParameters.VirtualScreenTop,
            Width = SystemParameters.VirtualScreenWidth, Height = SystemParameters.VirtualScreenHeight,
        };
        Point? start = null;
        canvas.MouseLeftButtonDown += (_, e) =>
        {
            start = e.GetPosition(canvas);
            canvas.CaptureMouse();
        };
        canvas.MouseMove += (_, e) =>
        {
            if (start is not { } a)
                return;
            var drag = new Rect(a, e.GetPosition(canvas));
            Canvas.SetLeft(box, drag.X);
            Canvas.SetTop(box, drag.Y);
            box.Width = drag.Width;
            box.Height = drag.Height;
            box.Visibility = Visibility.Visible;
        };
        canvas.MouseLeftButtonUp += (_, e) =>
        {
            if (start is not { } a)
                return;
            // Both corners go through the visual's device transform, so the region is in screen pixels.
            var px = new Rect(canvas.PointToScreen(a), canvas.PointToScreen(e.GetPosition(canvas)));
            if (px.Width >= 4 && px.Height >= 4)
                done.TrySetResult(new Int32Rect((int)Math.Round(px.X), (int)Math.Round(px.Y), (int)Math.Round(px.Width), (int)Math.Round(px.Height)));
            canvas.ReleaseMouseCapture();
            overlay.Close();
        };
        overlay.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
                overlay.Close();
        };
        overlay.Closed += (_, _) => done.TrySetResult(null);
        overlay.Show();
        overlay.Activate();
        return done.Task;
    }

    static BitmapSource Capture(Int32Rect r)
    {
        var screen = GetDC(IntPtr.Zero);
        var memory = CreateCompatibleDC(screen);
        var bitmap = CreateCompatibleBitmap(screen, r.Width, r.Height);
        var old = SelectObject(memory, bitmap);
        try
        {
            if (screen == IntPtr.Zero || bitmap == IntPtr.Zero || !BitBlt(memory, 0, 0, r.Width, r.Height, screen, r.X, r.Y, 0x40CC0020)) // SRCCOPY | CAPTUREBLT
                throw new Win32Exception();
            SelectObject(memory, old);
            // Bgr32 drops the undefined alpha of the screen bitmap.
            var image = new FormatConvertedBitmap(
                Imaging.CreateBitmapSourceFromHBitmap(bitmap, IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions()),
                PixelFormats.Bgr32, null, 0);
            image.Freeze();
            return image;
        }
        finally
        {
            SelectObject(memory, old);
            DeleteObject(bitmap);
            DeleteDC(memory);
            ReleaseDC(IntPtr.Zero, screen);
        }
    }

    [DllImport("user32.dll")]
    static extern IntPtr GetDC(IntPtr hwnd);

    [DllImport("user32.dll")]
    static extern int ReleaseDC(IntPtr hwnd, IntPtr dc);

    [DllImport("gdi32.dll")]
    static extern IntPtr CreateCompatibleDC(IntPtr dc);

    [DllImport("gdi32.dll")]
    static extern IntPtr CreateCompatibleBitmap(IntPtr dc, int width, int height);

    [DllImport("gdi32.dll")]
    static extern IntPtr SelectObject(IntPtr dc, IntPtr obj);

    [DllImport("gdi32.dll", SetLastError = true)]
    static extern bool BitBlt(IntPtr dest, int x, int y, int width, int height, IntPtr source, int sx, int sy, uint rop);

    [DllImport("gdi32.dll")]
    static extern bool DeleteObject(IntPtr obj);

    [DllImport("gdi32.dll")]
    static extern bool DeleteDC(IntPtr dc);
}
