/*
 * Registers AXD's global hotkeys through one HotkeyRelay, which reads its shortcuts and force flag
 * from lazily created CommonSettings. Key presses are routed to a screenshot action. Start also
 * hooks the window's message loop, so a StoreChanged signal from another process reloads the
 * settings and the relay and raises Reloaded on the UI thread. Start does nothing while a relay
 * exists; Stop disposes the relay so Start can run again.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;

namespace EVRARO;

/// <summary>AXD의 전역 단축키.</summary>
internal static class AxdHotkeys
{
    public static HotkeyRelay Relay { get; private set; }

    static CommonSettings _common;
    static ShotSettings _shot;
    public static CommonSettings Common => _common ??= new();
    public static event Action Reloaded;

    public static void Start(Window window)
    {
        if (Relay != null) return;
        Relay = new HotkeyRelay("axd", () => Common.Shortcuts, OnHotkey, () => Common.ForceHotkeys);
        Relay.Start();
        HwndSource.FromHwnd(new WindowInteropHelper(window).EnsureHandle())?.AddHook((IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled) =>
        {
            // lParam carries the sender's process id, so this process ignores its own StoreChanged
            // broadcasts.
            if (msg == ToolSignal.Message && wParam.ToInt32() == (int)ToolSignalKind.StoreChanged && lParam.ToInt32() != Environment.ProcessId)
                window.Dispatcher.BeginInvoke(() =>
                {
                    _common?.Reload();
                    Relay?.Reload();
                    Reloaded?.Invoke();
                });
            return IntPtr.Zero;
        });
    }

    public static void Stop() { Relay?.Dispose(); Relay = null; }

    /// <summary>
    /// The task is discarded; "shot.lastRegion" selects the last-region shot, and any other id
    /// takes a fresh shot.
    /// </summary>
    static void OnHotkey(string id) => _ = ShotAsync(last: id == "shot.lastRegion");

    static async Task ShotAsync(bool last)
    {
        _shot ??= new();
        try
        {
            // A non-null result explains why nothing was captured. Exceptions are logged here
            // because no caller awaits this task.
            var noResult = await HotkeyActions.ShotAsync(Common, _shot, last);
            if (noResult != null) AxMessage.Tell(Application.Current?.MainWindow, "찍지 못했습니다", noResult, AxMessageIcon.Information);
        }
        catch (Exception e) { CrashGuard.Log("axd-shot", e); }
    }
}
