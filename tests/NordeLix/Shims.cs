// Test-only shims for the two NordeLix classes the linked transports call but whose files need
// WPF or the whole engine: the process-wide HTTP flags and the UI-thread hop (inline here, as
// UiThread does when no dispatcher is set).
namespace NordeLix;

public static class NordeLixApi
{
    public static bool InsecureTls { get; set; }
    public static bool BypassProxy { get; set; } = true;
}

public static class UiThread
{
    public static void Post(Action action) => action();
}

