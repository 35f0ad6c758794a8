// Stands in for AX.Ui, the AX suite's shared library, which is not in this repository (see CrashGuard.cs).
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Windows;

namespace EVRARO;

/// <summary>창 자리 — 저장된 자리가 쓸 만한지, 창에 놓기, 지금 자리 읽기.</summary>
public static class SessionFrame
{
    public static bool IsUsable(Rect frame)
    {
        // The title strip must lie on the screens enough to grab the window again.
        var strip = new Rect(frame.Left, frame.Top, frame.Width, 30);
        strip.Intersect(new Rect(SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop,
            SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight));
        return frame.Width >= 200 && frame.Height >= 150 && strip.Width >= 100 && strip.Height >= 20;
    }

    public static void Apply(Window window, Rect frame)
    {
        window.WindowStartupLocation = WindowStartupLocation.Manual;
        window.Left = frame.Left;
        window.Top = frame.Top;
        window.Width = frame.Width;
        window.Height = frame.Height;
    }

    public static Rect Current(Window window) => window.WindowState == WindowState.Normal
        ? new Rect(window.Left, window.Top, window.ActualWidth, window.ActualHeight)
        : window.RestoreBounds;
}

public static class WindowHelpers
{
    /// <summary>WM_GETMINMAXINFO: 최대화한 창이 그 모니터의 작업 영역(작업 표시줄 제외)을 꼭 채우게 한다.</summary>
    public static void ClampMaximized(IntPtr hwnd, IntPtr lParam)
    {
        try
        {
            var info = new MonitorInfo { Size = Marshal.SizeOf<MonitorInfo>() };
            if (!GetMonitorInfo(MonitorFromWindow(hwnd, 2 /* MONITOR_DEFAULTTONEAREST */), ref info))
                return;
            // MINMAXINFO is five POINTs: ptMaxSize at byte 8, ptMaxPosition at byte 16 (relative to the monitor).
            Marshal.WriteInt32(lParam, 8, info.WorkRight - info.WorkLeft);
            Marshal.WriteInt32(lParam, 12, info.WorkBottom - info.WorkTop);
            Marshal.WriteInt32(lParam, 16, info.WorkLeft - info.Left);
            Marshal.WriteInt32(lParam, 20, info.WorkTop - info.Top);
        }
        catch (Exception error)
        {
            CrashGuard.Log("clamp-maximized", error);
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    struct MonitorInfo
    {
        public int Size, Left, Top, Right, Bottom, WorkLeft, WorkTop, WorkRight, WorkBottom, Flags;
    }

    [DllImport("user32.dll")]
    static extern IntPtr MonitorFromWindow(IntPtr hwnd, int flags);

    [DllImport("user32.dll")]
    static extern bool GetMonitorInfo(IntPtr monitor, ref MonitorInfo info);
}

public static class SignedFile
{
    /// <summary>Windows 가 서명을 받아들이고 서명한 곳이 Microsoft Corporation 인 파일인가.</summary>
    public static bool IsMicrosoft(string path)
    {
        var name = IntPtr.Zero;
        var file = IntPtr.Zero;
        try
        {
            name = Marshal.StringToHGlobalUni(path);
            file = Marshal.AllocHGlobal(Marshal.SizeOf<TrustFile>());
            Marshal.StructureToPtr(new TrustFile { Size = Marshal.SizeOf<TrustFile>(), Path = name }, file, false);
            // WTD_UI_NONE, WTD_CHOICE_FILE; no state is kept, so nothing has to be closed.
            var data = new TrustData { Size = Marshal.SizeOf<TrustData>(), UiChoice = 2, UnionChoice = 1, File = file };
            var action = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE"); // WINTRUST_ACTION_GENERIC_VERIFY_V2
            var result = WinVerifyTrust(IntPtr.Zero, ref action, ref data);
            if (result != 0)
            {
                CrashGuard.Note("signed-file", $"서명 확인 실패 0x{result:X8} · {path}");
                return false;
            }
#pragma warning disable SYSLIB0057 // X509CertificateLoader cannot read the signer of a signed file.
            using var signer = X509Certificate.CreateFromSignedFile(path);
#pragma warning restore SYSLIB0057
            var subject = signer.Subject;
            if (subject.Split(',').Any(part => part.Trim() is "O=Microsoft Corporation" or "CN=Microsoft Corporation"))
                return true;
            CrashGuard.Note("signed-file", $"Microsoft 서명이 아님 ({subject}) · {path}");
        }
        catch (Exception error)
        {
            CrashGuard.Log("signed-file", error);
        }
        finally
        {
            Marshal.FreeHGlobal(file);
            Marshal.FreeHGlobal(name);
        }
        return false;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct TrustFile
    {
        public int Size;
        public IntPtr Path, Handle, Subject;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct TrustData
    {
        public int Size;
        public IntPtr PolicyData, SipData;
        public int UiChoice, Revocation, UnionChoice;
        public IntPtr File;
        public int StateAction;
        public IntPtr StateData, Url;
        public int ProviderFlags, UiContext;
        public IntPtr SignatureSettings;
    }

    [DllImport("wintrust.dll")]
    static extern int WinVerifyTrust(IntPtr hwnd, ref Guid action, ref TrustData data);
}

public static class AltKey
{
    /// <summary>페이지가 쓴 Alt 가 창 메뉴를 열지 않게, 아무 뜻 없는 키(0xE8)를 한 번 눌렀다 뗀다.</summary>
    public static void Mask()
    {
        try
        {
            var inputs = new[]
            {
                new Input { Type = 1, Key = new KeyInput { Vk = 0xE8 } },
                new Input { Type = 1, Key = new KeyInput { Vk = 0xE8, Flags = 2 /* KEYEVENTF_KEYUP */ } },
            };
            if (SendInput(inputs.Length, inputs, Marshal.SizeOf<Input>()) != inputs.Length)
                CrashGuard.Note("alt-mask", "SendInput 실패 · " + Marshal.GetLastWin32Error());
        }
        catch (Exception error)
        {
            CrashGuard.Log("alt-mask", error);
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    struct Input
    {
        public int Type;
        public KeyInput Key;
    }

    // The two spare ints pad KEYBDINPUT to the size of MOUSEINPUT, the largest member of INPUT's union.
    [StructLayout(LayoutKind.Sequential)]
    struct KeyInput
    {
        public ushort Vk, Scan;
        public int Flags, Time;
        public IntPtr Extra;
        public int Spare1, Spare2;
    }

    [DllImport("user32.dll", SetLastError = true)]
    static extern int SendInput(int count, Input[] inputs, int size);
}
