using System.Diagnostics;

namespace EVRARO;

/// <summary>옛 AXD 는 브라우저의 앱 창(제목 AXD)으로 떴다 — 그 창을 세고 닫는다.</summary>
internal static class AxdOldWindows
{
    public static int Count(string browser)
    {
        var old = Find(browser);
        old.ForEach(p => p.Dispose());
        return old.Count;
    }

    public static void Close(string browser, TimeSpan wait)
    {
        var old = Find(browser);
        var deadline = DateTime.UtcNow + wait;
        foreach (var process in old)
        {
            try
            {
                process.CloseMainWindow();
            }
            catch (InvalidOperationException)
            {
                // 이미 끝났다.
            }
        }
        foreach (var process in old)
        {
            try
            {
                process.WaitForExit((int)Math.Max(0, (deadline - DateTime.UtcNow).TotalMilliseconds));
            }
            catch (Exception error) when (error is InvalidOperationException or System.ComponentModel.Win32Exception)
            {
            }
            process.Dispose();
        }
    }

    static List<Process> Find(string browser)
    {
        var found = new List<Process>();
        foreach (var process in Process.GetProcessesByName(browser))
        {
            bool mine;
            try
            {
                mine = process.MainWindowTitle == "AXD";
            }
            catch (InvalidOperationException)
            {
                mine = false;
            }
            if (mine)
                found.Add(process);
            else
                process.Dispose();
        }
        return found;
    }
}
