/*
 * Holds the fixed list of virtual background presets and checks stored ids against it. It also
 * offers a read-only lookup and a best-effort delete for an older per-user registry value. Ids are
 * compared ordinally, so the check is case-sensitive, and anything unknown, null included,
 * normalizes to the off preset.
 */
using Microsoft.Win32;

namespace BrivoDor;

/// <summary>
/// 虚拟背景偏好：预设底图清单与 id 校验，
/// 以及课堂旧值（<c>HKCU\Software\NordeLix\classroomVirtualBg</c>）的读取与清理。
/// </summary>
public static class VirtualBackgroundPrefs
{
    /// <summary>「关闭」的固定 id。旧 id <c>classroomVirtualBg</c> 不属于此集合，见 <see cref="ReadLegacyClassroomIdOrNull"/>。</summary>
    public const string OffId = "off";

    /// <summary>「关闭」的展示名。</summary>
    public const string OffLabel = "关闭";

    /// <summary>
    /// 预设底图清单，按 id 校验。新增预设只加一行——id 与展示名一一对应，
    /// 名字变动不该破坏历史偏好。
    /// </summary>
    public static readonly (string Id, string Label)[] Presets =
    {
        (OffId, OffLabel),
        ("blur-light", "轻度虚化"),
        ("blur-strong", "强虚化"),
        ("warm-study", "暖色书房"),
        ("calm-blue", "静谧蓝"),
        ("light-office", "明亮办公室"),
        ("unified-ai", "统一AI"),
    };

    /// <summary>自 <see cref="Presets"/> 派生的校验集合，保证清单与集合不会各自漂移。</summary>
    private static readonly HashSet<string> Ids = BuildIds();

    /// <summary>
    /// Ids is built from Presets by this method, which works only because Presets is declared
    /// first. Moving Ids above it would make this loop see a null array during type initialization.
    /// A duplicate id is silently dropped by the set.
    /// </summary>
    private static HashSet<string> BuildIds()
    {
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var (id, _) in Presets) ids.Add(id);
        return ids;
    }

    /// <summary>是否为合法预设 id（含 <see cref="OffId"/>）。</summary>
    public static bool IsValid(string? id) => id != null && Ids.Contains(id);

    /// <summary>规范化：非法 id 一律归并为 <see cref="OffId"/>。</summary>
    public static string Normalize(string? id) => IsValid(id) ? id! : OffId;

    /// <summary>
    /// 仅读取旧 id（<c>HKCU\Software\NordeLix\classroomVirtualBg</c>），不写入；读取失败返回 null。
    /// </summary>
    internal static string? ReadLegacyClassroomIdOrNull()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey("Software\\NordeLix");
            // Returns null when the key or value is missing or when the value is not a string, for
            // example a DWORD.
            return key?.GetValue("classroomVirtualBg") as string;
        }
        catch { return null; }
    }

    /// <summary>删除旧 id 值。清理失败不影响任何其他语义。</summary>
    internal static void ClearLegacyClassroomId()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey("Software\\NordeLix", writable: true);
            // A missing key gives a null key and nothing is deleted; a missing value is ignored
            // through the flag, and any other error is swallowed.
            key?.DeleteValue("classroomVirtualBg", throwOnMissingValue: false);
        }
        catch { }
    }
}
