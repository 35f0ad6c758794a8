// Stands in for AX.Ui, the AX suite's shared library, which is not in this repository: the crash log.
namespace EVRARO;

/// <summary>설정 폴더의 logs\crash.log 에 한 줄씩 남긴다 — 기록이 실패해도 던지지 않는다.</summary>
public static class CrashGuard
{
    static readonly object Gate = new();

    public static string LogFile => Path.Combine(SettingsFolder.Default, "logs", "crash.log");

    public static void Log(string where, Exception error) => Note(where, error.ToString());

    public static void Note(string where, string text)
    {
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LogFile)!);
                File.AppendAllText(LogFile, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{where}] {text}{Environment.NewLine}");
            }
        }
        catch (Exception)
        {
            // 기록하지 못해도 프로그램은 계속된다.
        }
    }
}
