namespace EVRARO;

/// <summary>AXD 서버의 자리 — 실행 파일 곁의 AXD 폴더, 집(home), 받는 곳.</summary>
internal static partial class AxdServerHost
{
    static AxdServerHost()
    {
        Root = Path.Combine(AppContext.BaseDirectory, "AXD");
        Installed = AxPackage.Installed;
        // An installed copy keeps its home beside its WebView2 data; a development copy's server keeps it in its own root.
        Home = Environment.GetEnvironmentVariable("PD_HOME") is { Length: > 0 } home ? home
            : Installed ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AX", "AXD")
            : Root;
        Downloads = Environment.GetEnvironmentVariable("PD_DOWNLOAD") is { Length: > 0 } downloads ? downloads
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "AXD");
        ServerWait = TimeSpan.FromSeconds(20);
    }

    /// <summary>PD_PORT 로 고른 포트 · 없거나 틀리면 null.</summary>
    private static int? FixedPortFromEnvironment() =>
        int.TryParse(Environment.GetEnvironmentVariable("PD_PORT"), out var port) && port is > 0 and < 65536 ? port : null;
}
