/*
 * Server addresses and the app version compiled into the client.
 */
namespace BrivoDor;

/// <summary>
/// These are const fields, so their values are compiled into every assembly that references them,
/// and those assemblies must be rebuilt as well after a change.
/// </summary>
public static class KeyCenter
{
    // 直接写死。换环境 / 换服务器必须改这几处并重编。
    public const string RelayServerUrl = "wss://vmedia.example";
    public const string RelayAuthBase = "https://v.example";
    public const string BizServerUrl = "https://vbizserver.example";
    public const string MeetingWebUrl = "https://vmedia.example";
    public const string AppVersion = "0.3.64";
}
