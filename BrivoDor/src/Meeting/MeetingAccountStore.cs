/*
 * Keeps the signed-in meeting account (token, phone, display name) in a small JSON file under the
 * user's local application data, next to meeting-prefs.json. Changed fires after every Save or
 * Clear, on the caller's thread.
 */
using System.Text.Json;

namespace BrivoDor.Meeting;

public static class MeetingAccountStore
{
    private static readonly object Gate = new();
    private static Account? _cached;

    private sealed class Account
    {
        public string Token { get; set; } = "";
        public string Phone { get; set; } = "";
        public string DisplayName { get; set; } = "";
    }

    public static event Action? Changed;

    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NordeLix", "meeting-account.json");

    public static string Token => Load().Token;
    public static string Phone => Load().Phone;
    public static string DisplayName => Load().DisplayName;
    public static bool IsLoggedIn => Token.Length > 0;

    public static void Save(string token, string phone, string displayName)
    {
        Write(new Account { Token = (token ?? "").Trim(), Phone = (phone ?? "").Trim(), DisplayName = (displayName ?? "").Trim() });
    }

    public static void Clear() => Write(new Account());

    private static Account Load()
    {
        lock (Gate)
        {
            if (_cached is not null) return _cached;
            try
            {
                _cached = File.Exists(FilePath) ? JsonSerializer.Deserialize<Account>(File.ReadAllText(FilePath)) : null;
            }
            catch { }
            return _cached ??= new Account();
        }
    }

    private static void Write(Account account)
    {
        lock (Gate)
        {
            _cached = account;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                File.WriteAllText(FilePath, JsonSerializer.Serialize(account));
            }
            catch (Exception ex)
            {
                NordeLix.NordeLixLog.D("meeting account: 保存失败(仅本次有效) " + ex.Message);
            }
        }
        Changed?.Invoke();
    }
}
