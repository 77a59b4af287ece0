/*
 * Keeps consent state under one per-user registry key: a Unix-seconds timestamp of agreement (any
 * value above 0 counts as agreed), the policy version agreed to, and a stale-policy flag. Every
 * registry access takes the Gate lock. Read failures degrade to not agreed, an empty version or
 * false rather than throwing. The stale flag also lives in memory: it is loaded once when the
 * class initialises and is updated there first by SetPolicyStale. UploadsAllowed combines it with
 * HasAgreed, and NeedsReconsent and FillVersionIfAbsent both ignore a blank server version.
 */
using Microsoft.Win32;
using NordeLix;

namespace BrivoDor;

/// <summary>
/// 隐私政策 / 用户协议同意状态的本机存储(HKCU\Software\NordeLix)。
/// 存同意时间戳(非 0 即"已同意")、当时同意的政策版本与政策过期标记。
///
/// 所有读写都在此一处(不散落各文件写注册表);线程安全(静态共享状态用 Gate 保护)。
/// 读失败(注册表不可访问等)按"未同意"处理,从不抛出到调用方。
/// </summary>
public static class PrivacyConsentStore
{
    private const string RegPath = @"Software\NordeLix";
    private const string AgreedAtValue = "PrivacyAgreedAt";
    private const string AgreedVersionValue = "PrivacyAgreedVersion";
    private const string PolicyStaleValue = "PrivacyPolicyStale";
    /// <summary>
    /// Must stay declared before _policyStale: static initialisers run in textual order and
    /// ReadPersistedStale locks on Gate, so a later declaration would leave Gate null at that
    /// point.
    /// </summary>
    private static readonly object Gate = new();
    // 跨线程读写,volatile 防可见性滞后;
    // 内存真值,冷启动时从注册表持久值加载(见 ReadPersistedStale)。
    private static volatile bool _policyStale = ReadPersistedStale();

    /// <summary>本地已同意版本与服务端当前版本不一致 —— 凭据/上传需等待重新同意。</summary>
    public static bool PolicyStale => _policyStale;

    /// <summary>
    /// 仅本次进程有效的测试开关:置位后 <see cref="UploadsAllowed"/>
    /// 恒为 true,绕开隐私/重新同意闸。值不落盘。
    /// </summary>
    public static bool SelfTestBypass { get; set; }

    /// <summary>
    /// 账号/凭据上传的放行判据:必须同时 已同意 且 未过期。
    /// 例外:测试开关 <see cref="SelfTestBypass"/>。
    /// </summary>
    public static bool UploadsAllowed =>
        (HasAgreed || SelfTestBypass) && (!_policyStale || SelfTestBypass);

    /// <summary>是否已记录同意(同意时间非 0)。读失败按未同意处理。</summary>
    public static bool HasAgreed
    {
        get
        {
            try
            {
                lock (Gate)
                {
                    using var key = Registry.CurrentUser.OpenSubKey(RegPath);
                    // A missing subkey gives a null key, which ReadAgreedAt turns into 0, so a
                    // fresh install reads as not agreed.
                    return ReadAgreedAt(key) > 0;
                }
            }
            catch (Exception ex)
            {
                NordeLixLog.D("privacy: 读注册表失败(HasAgreed 按未同意处理): " + ex.Message);
                return false;
            }
        }
    }

    /// <summary>记录的同意版本;无记录返回空串。读失败同样返回空串。</summary>
    public static string AgreedVersion
    {
        get
        {
            try
            {
                lock (Gate)
                {
                    using var key = Registry.CurrentUser.OpenSubKey(RegPath);
                    return ReadVersion(key);
                }
            }
            catch (Exception ex)
            {
                NordeLixLog.D("privacy: 读注册表版本失败(按空版本处理): " + ex.Message);
                return "";
            }
        }
    }

    /// <summary>记录"已同意":写本机时间戳 + 当时同意的政策版本(本地计算,不依赖网络)。</summary>
    public static void MarkAgreed(string version)
    {
        try
        {
            lock (Gate)
            {
                using var key = Registry.CurrentUser.CreateSubKey(RegPath);
                if (key == null)
                {
                    NordeLixLog.D("privacy: 注册表键不可写,同意状态未能落盘");
                    return;
                }
                // Stored as a QWord holding the current Unix time in seconds, read back through
                // Convert.ToInt64; any value above 0 means agreed.
                key.SetValue(AgreedAtValue,
                    DateTimeOffset.UtcNow.ToUnixTimeSeconds(), RegistryValueKind.QWord);
                // A null version is stored as an empty string, which NeedsReconsent treats as no
                // version and FillVersionIfAbsent may later fill.
                key.SetValue(AgreedVersionValue, (version ?? "").Trim(), RegistryValueKind.String);
            }
            NordeLixLog.D("privacy: 已记录同意 version=" +
                          (string.IsNullOrWhiteSpace(version) ? "<待补>" : version.Trim()));
        }
        catch (Exception ex)
        {
            NordeLixLog.D("privacy: 写注册表失败(同意状态未落盘,下次启动会重新征求): " + ex.Message);
        }
    }

    /// <summary>
    /// 已同意但版本记录为空时,用本次拉取到的版本补齐(避免反复弹窗);非空不覆盖。
    /// 仅"已同意"状态下生效。
    /// </summary>
    public static void FillVersionIfAbsent(string serverVersion)
    {
        var v = (serverVersion ?? "").Trim();
        if (v.Length == 0) return;
        try
        {
            lock (Gate)
            {
                using var key = Registry.CurrentUser.CreateSubKey(RegPath);
                if (key == null) return;
                // Both checks run under the same lock as the write, so a concurrent MarkAgreed in
                // this process cannot slip between check and write.
                if (ReadAgreedAt(key) <= 0) return;            // 未同意不补
                if (ReadVersion(key).Length > 0) return;       // 已有版本不补
                key.SetValue(AgreedVersionValue, v, RegistryValueKind.String);
            }
            NordeLixLog.D("privacy: 已同意的版本为空,补记为 " + v);
        }
        catch (Exception ex)
        {
            NordeLixLog.D("privacy: 补齐政策版本失败(忽略): " + ex.Message);
        }
    }

    /// <summary>
    /// 判断是否需要重新征求同意:必须同时满足
    ///   ① 本地记录的版本非空(新装/AgreedVersion 为空的旧数据不触发重弹);
    ///   ② 记录版本 != 本次服务端下发版本。
    /// 服务端版本为空也不触发。
    /// </summary>
    public static bool NeedsReconsent(string serverVersion)
    {
        var server = (serverVersion ?? "").Trim();
        if (server.Length == 0) return false;
        // AgreedVersion is already trimmed and returns an empty string on any read failure, which
        // falls through to false here.
        var local = AgreedVersion;
        if (local.Length == 0) return false;
        // The comparison is ordinal and exact: with local "2.0", a server value of " 2.1 " trims
        // to "2.1" and returns true; "V2" and "v2" also count as different.
        return !string.Equals(local, server, StringComparison.Ordinal);
    }

    /// <summary>记录政策过期标记:内存立即生效,并尽力落盘。</summary>
    public static void SetPolicyStale(bool stale)
    {
        // Assigned before the registry write so the in-memory value takes effect even if
        // persisting fails. For example, a user who has agreed but has stale=true gets
        // UploadsAllowed false until this is called with false, unless SelfTestBypass is set.
        _policyStale = stale;   // 注册表写失败不影响内存真值
        try
        {
            lock (Gate)
            {
                using var key = Registry.CurrentUser.CreateSubKey(RegPath);
                // Persisted as DWord 1 or 0; ReadPersistedStale treats any non-zero value as
                // stale.
                key?.SetValue(PolicyStaleValue, stale ? 1 : 0, RegistryValueKind.DWord);
            }
        }
        catch (Exception ex) { NordeLixLog.D("privacy: 写政策过期标记失败(仅内存生效): " + ex.Message); }
    }

    // 冷启动加载持久标记。
    // 无此标记(旧安装态)=> false,UploadsAllowed 只剩 HasAgreed。
    private static bool ReadPersistedStale()
    {
        try
        {
            lock (Gate)
            {
                using var key = Registry.CurrentUser.OpenSubKey(RegPath);
                var v = key?.GetValue(PolicyStaleValue);
                return v != null && Convert.ToInt32(v) != 0;
            }
        }
        catch { return false; }
    }

    private static long ReadAgreedAt(RegistryKey? key)
    {
        try
        {
            var raw = key?.GetValue(AgreedAtValue);
            // Non-numeric data makes Convert.ToInt64 throw; the exception is caught and the value
            // read as 0, meaning not agreed.
            return raw == null ? 0L : Convert.ToInt64(raw);
        }
        catch { return 0L; }
    }

    private static string ReadVersion(RegistryKey? key)
    {
        // A value of any non-string registry kind fails the as-cast and reads as empty.
        return (key?.GetValue(AgreedVersionValue) as string)?.Trim() ?? "";
    }
}
