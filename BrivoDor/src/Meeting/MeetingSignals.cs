/*
 * Turns one text message from the server into a flat MeetingSignal. Parse reads a JSON object,
 * takes the message kind from its "t" property and fills only the fields that kind uses; every
 * other field keeps its default. The GetString, GetUInt32 and GetBool helpers return a fallback
 * instead of failing when a property is missing or has the wrong type, so a partial message still
 * produces a signal. Parse returns null for blank text, non-object JSON, a missing kind, a track
 * without a uid, or any exception while reading. MeetingTrack describes one media stream and keys
 * it by uid and kind.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BrivoDor.Meeting;

public sealed record MeetingTrack(
    uint Uid, string Kind, string Codec, int Width, int Height, int Fps, byte[] Description)
{
    /// <summary>
    /// Uid and kind together make the key, so one participant's camera and screen streams get
    /// different keys: uid 7 with kind "camera" gives "7-camera".
    /// </summary>
    public string Key => KeyOf(Uid, Kind);
    /// <summary>
    /// The comparison ignores case, so a kind of "Screen" also counts.
    /// </summary>
    public bool IsScreen => string.Equals(Kind, "screen", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Static so that callers can build the same key from a track-end or need-key uid/kind pair
    /// without a MeetingTrack.
    /// </summary>
    public static string KeyOf(uint uid, string kind) => $"{uid}-{kind}";
}

/// <summary>
/// Type says which group of properties Parse filled in. Fields that message kind does not use keep
/// the defaults below, such as a guest role and camera kinds.
/// </summary>
public sealed class MeetingSignal
{
    public string Type { get; init; } = "";
    public uint SelfUid { get; init; }
    public string SelfRole { get; init; } = "guest";
    public string SelfName { get; init; } = "";
    public IReadOnlyList<MeetingParticipant> Participants { get; init; } = Array.Empty<MeetingParticipant>();
    public MeetingTrack? Track { get; init; }
    public uint TrackEndUid { get; init; }
    public string TrackEndKind { get; init; } = "camera";
    public bool ScreenActive { get; init; }
    /// <summary>
    /// Null unless the screen is active and the uid is non-zero.
    /// </summary>
    public uint? ScreenUid { get; init; }
    public int ScreenWidth { get; init; }
    public int ScreenHeight { get; init; }
    public bool Recording { get; init; }
    public uint NeedKeyUid { get; init; }
    public string NeedKeyKind { get; init; } = "camera";
    public string Reason { get; init; } = "";
    public string ErrorCode { get; init; } = "";
    public string ErrorMessage { get; init; } = "";
}

public static class MeetingSignals
{
    public static MeetingSignal? Parse(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        // Every exception is turned into null, not just JsonException.
        try
        {
            using var doc = JsonDocument.Parse(text);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null;
            var type = GetString(root, "t");
            // A kind sent as a number comes back as its raw text, so {"t":5} reaches the default
            // case with Type "5".
            if (string.IsNullOrEmpty(type)) return null;

            switch (type)
            {
                case "joined":
                {
                    uint selfUid = 0;
                    string role = "guest";
                    string name = "";
                    // A missing or non-object "self" leaves uid 0, role guest and an empty name.
                    if (root.TryGetProperty("self", out var self) && self.ValueKind == JsonValueKind.Object)
                    {
                        selfUid = GetUInt32(self, "uid");
                        role = GetString(self, "role", "guest");
                        name = GetString(self, "name");
                    }
                    bool recording = false;
                    if (root.TryGetProperty("room", out var room) && room.ValueKind == JsonValueKind.Object)
                        recording = GetBool(room, "recording");
                    // The role is checked for guest a second time because GetString returns a
                    // present but empty string unchanged; it only falls back when the property is
                    // absent.
                    return new MeetingSignal
                    {
                        Type = type,
                        SelfUid = selfUid,
                        SelfRole = string.IsNullOrEmpty(role) ? "guest" : role,
                        SelfName = name,
                        Participants = ParseParticipants(root, "participants"),
                        Recording = recording
                    };
                }
                case "roster":
                    return new MeetingSignal { Type = type, Participants = ParseParticipants(root, "participants") };
                case "track":
                {
                    uint uid = GetUInt32(root, "uid");
                    // A track with no uid, or with uid 0, makes Parse return null instead of a
                    // signal.
                    if (uid == 0) return null;
                    string kind = GetString(root, "kind", "camera");
                    // A missing, blank or invalid base64 description gives null here.
                    byte[]? desc = ParseBase64(GetString(root, "description"));
                    return new MeetingSignal
                    {
                        Type = type,
                        Track = new MeetingTrack(
                            uid, kind, GetString(root, "codec", "h264"),
                            (int)GetUInt32(root, "width"), (int)GetUInt32(root, "height"),
                            (int)GetUInt32(root, "fps"), desc!)
                    };
                }
                case "track-end":
                    return new MeetingSignal
                    {
                        Type = type,
                        TrackEndUid = GetUInt32(root, "uid"),
                        TrackEndKind = GetString(root, "kind", "camera")
                    };
                case "screen-state":
                {
                    bool active = GetBool(root, "active");
                    uint uid = GetUInt32(root, "uid");
                    // The uid is dropped when sharing is inactive. With active false and uid 5,
                    // ScreenUid is null; with active true and uid 0, it is also null.
                    return new MeetingSignal
                    {
                        Type = type,
                        ScreenActive = active,
                        ScreenUid = active && uid != 0 ? uid : null,
                        ScreenWidth = (int)GetUInt32(root, "width"),
                        ScreenHeight = (int)GetUInt32(root, "height")
                    };
                }
                case "record-state":
                    return new MeetingSignal { Type = type, Recording = GetBool(root, "recording") };
                case "need-key":
                    return new MeetingSignal
                    {
                        Type = type,
                        NeedKeyUid = GetUInt32(root, "uid"),
                        NeedKeyKind = GetString(root, "kind", "camera")
                    };
                case "ended":
                    return new MeetingSignal { Type = type, Reason = GetString(root, "reason") };
                case "error":
                    return new MeetingSignal
                    {
                        Type = type,
                        ErrorCode = GetStringOrNumber(root, "code"),
                        ErrorMessage = GetString(root, "message", "会议服务返回错误")
                    };
                // A kind this switch does not know still yields a signal that carries only its
                // Type.
                default:
                    return new MeetingSignal { Type = type };
            }
        }
        catch (JsonException) { return null; }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Entries that are not objects, or whose uid is missing or 0, are skipped. When absent, muted
    /// defaults to true, the other flags to false and the role to participant.
    /// </summary>
    private static List<MeetingParticipant> ParseParticipants(JsonElement root, string property)
    {
        var list = new List<MeetingParticipant>();
        if (!root.TryGetProperty(property, out var arr) || arr.ValueKind != JsonValueKind.Array)
            return list;
        foreach (var item in arr.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Object) continue;
            uint uid = GetUInt32(item, "uid");
            if (uid == 0) continue;
            list.Add(new MeetingParticipant(
                uid,
                GetString(item, "name"),
                GetString(item, "role", "participant"),
                GetBool(item, "muted", true),
                GetBool(item, "camera"),
                GetBool(item, "screen"),
                GetBool(item, "isGuest")));
        }
        // Sorting by uid makes the order independent of the server. OrderBy is stable, so
        // duplicate uids stay in their original relative order.
        return list.OrderBy(p => p.Uid).ToList();
    }

    private static byte[]? ParseBase64(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        try { return Convert.FromBase64String(text); }
        catch (FormatException) { return null; }
    }

    /// <summary>
    /// A number comes back as its raw JSON text ({"code":42} gives "42"). Null, booleans, arrays
    /// and objects give the fallback.
    /// </summary>
    private static string GetString(JsonElement element, string name, string fallback = "")
    {
        if (!element.TryGetProperty(name, out var value)) return fallback;
        return value.ValueKind switch
        {
            JsonValueKind.String => value.GetString() ?? fallback,
            JsonValueKind.Number => value.GetRawText(),
            _ => fallback
        };
    }

    private static string GetStringOrNumber(JsonElement element, string name)
    {
        if (!element.TryGetProperty(name, out var value)) return "";
        return value.ValueKind switch
        {
            JsonValueKind.String => value.GetString() ?? "",
            JsonValueKind.Number => value.GetRawText(),
            _ => ""
        };
    }

    /// <summary>
    /// Never negative. 5 gives 5 and -3 gives 0; 5000000000 is clamped to uint.MaxValue; 2.7 goes
    /// through the double path and truncates to 2; the string "12" parses to 12; anything else
    /// gives 0.
    /// </summary>
    private static uint GetUInt32(JsonElement element, string name)
    {
        if (!element.TryGetProperty(name, out var value)) return 0;
        if (value.ValueKind == JsonValueKind.Number)
        {
            if (value.TryGetUInt32(out var u)) return u;
            if (value.TryGetInt64(out var l)) return l > 0 ? (uint)Math.Min(l, uint.MaxValue) : 0;
            if (value.TryGetDouble(out var d)) return d > 0 ? (uint)Math.Min(d, uint.MaxValue) : 0;
        }
        else if (value.ValueKind == JsonValueKind.String && uint.TryParse(value.GetString(), out var su))
            return su;
        return 0;
    }

    private static bool GetBool(JsonElement element, string name, bool fallback = false)
    {
        if (!element.TryGetProperty(name, out var value)) return fallback;
        // A number counts as true only when it is a non-zero whole int32, so 2 is true and 1.5 is
        // false. Strings such as "true" get the fallback.
        return value.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.Number => value.TryGetInt32(out var n) && n != 0,
            _ => fallback
        };
    }
}
