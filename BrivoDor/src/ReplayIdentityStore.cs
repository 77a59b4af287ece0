/*
 * Keeps recent replay identities as one JSON array string in a current-user registry value. List
 * reads the value, drops entries without a UserId, sorts by SavedAtMs newest first and caps the
 * result at ten. Save and Remove both rebuild from List and rewrite the whole value. Every
 * registry or JSON failure is logged and swallowed, so reads yield an empty list and writes are
 * skipped.
 */
using System.Text.Json;
using Microsoft.Win32;
using NordeLix;

namespace BrivoDor;

/// <summary>
/// 回放身份一条记录:带 userToken 进过教室客户端后落盘,供其它教室客户端直接免登进回放。
/// </summary>
public sealed class ReplayIdentity
{
    public string UserId { get; set; } = "";
    public string Role { get; set; } = "";
    public string Token { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>token exp(epoch 秒);0 = 未知。</summary>
    public long Exp { get; set; }
    /// <summary>保存时间(epoch ms),列表按它倒序,最近保存的在前。</summary>
    public long SavedAtMs { get; set; }

    /// <summary>
    /// Save ignores entries for which this is false, so both UserId and Token must be non-empty to
    /// be stored.
    /// </summary>
    public bool Valid => UserId.Length > 0 && Token.Length > 0;
    /// <summary>
    /// The comparison ignores case, so "host" and "Host" both count.
    /// </summary>
    public bool IsHost => Role.Equals("HOST", StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// 回放身份本地存储:注册表 HKCU\Software\NordeLix 下的 ReplayUserIdentities 值,JSON 数组,
/// 按 userId 去重、最近 10 条。只存 token/姓名,不存明文密码。
/// </summary>
public static class ReplayIdentityStore
{
    private const string RegPath = @"Software\NordeLix";
    private const string RegValue = "ReplayUserIdentities";
    private const int MaxEntries = 10;

    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = false,
    };

    public static List<ReplayIdentity> List()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RegPath);
            var json = key?.GetValue(RegValue) as string;
            // A missing key, a missing value, a non-string value or a blank string all give an
            // empty list.
            if (string.IsNullOrWhiteSpace(json)) return new List<ReplayIdentity>();
            var list = JsonSerializer.Deserialize<List<ReplayIdentity>>(json, Options) ?? new List<ReplayIdentity>();
            // Only UserId is filtered, so an entry with an empty Token can still be returned even
            // though Save would not write it.
            return list
                .Where(e => e is { UserId.Length: > 0 })
                .OrderByDescending(e => e.SavedAtMs)
                .Take(MaxEntries)
                .ToList();
        }
        catch (Exception ex)
        {
            NordeLixLog.D("replay identity load failed: " + ex.Message);
            return new List<ReplayIdentity>();
        }
    }

    /// <summary>
    /// Relies on List's ordering: index 0 is the entry with the largest SavedAtMs, and the result
    /// is null when nothing is stored.
    /// </summary>
    public static ReplayIdentity? Latest()
    {
        var list = List();
        return list.Count > 0 ? list[0] : null;
    }

    /// <summary>
    /// Stamps SavedAtMs on the caller's object before writing. An existing entry with the same
    /// UserId is replaced, not duplicated. With ten entries stored and a new user saved, the oldest
    /// entry drops off because Take(MaxEntries) runs after the insert.
    /// </summary>
    public static void Save(ReplayIdentity entry)
    {
        if (!entry.Valid) return;
        entry.SavedAtMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        try
        {
            var list = List().Where(e => e.UserId != entry.UserId).ToList();
            list.Insert(0, entry); // list() 已按 SavedAtMs 倒序,新 entry 时间最大,置顶
            using var key = Registry.CurrentUser.CreateSubKey(RegPath);
            key.SetValue(RegValue, JsonSerializer.Serialize(list.Take(MaxEntries).ToList(), Options));
            NordeLixLog.D($"replay identity saved: userId={entry.UserId} role={entry.Role} exp={entry.Exp}");
        }
        catch (Exception ex)
        {
            NordeLixLog.D("replay identity save failed: " + ex.Message);
        }
    }

    /// <summary>服务器判定某 token 已不是该用户的有效身份时主动清掉这条记录。</summary>
    public static void Remove(string userId)
    {
        // The value is rewritten even when no entry matched, which also stores List's filtered and
        // capped result.
        if (string.IsNullOrEmpty(userId)) return;
        try
        {
            var list = List().Where(e => e.UserId != userId).ToList();
            using var key = Registry.CurrentUser.CreateSubKey(RegPath);
            key.SetValue(RegValue, JsonSerializer.Serialize(list, Options));
            NordeLixLog.D("replay identity removed (token invalid): userId=" + userId);
        }
        catch (Exception ex)
        {
            NordeLixLog.D("replay identity remove failed: " + ex.Message);
        }
    }
}
