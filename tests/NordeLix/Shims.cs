// Test-only shims for the two NordeLix classes the linked transports call but whose files need
// WPF or the whole engine: the process-wide HTTP flags and shared client and the UI-thread hop (inline here, as
// UiThread does when no dispatcher is set).
namespace NordeLix;

public static class NordeLixApi
{
    public static bool InsecureTls { get; set; }
    public static bool BypassProxy { get; set; } = true;
    private static readonly HttpClient Client = new();
    public static HttpClient MakeSession() => Client;
}

public static class UiThread
{
    public static void Post(Action action) => action();
}

