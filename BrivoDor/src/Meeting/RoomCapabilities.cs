/*
 * Holds a room's feature switches and display settings, with two preset sets. Meeting uses the
 * record's declared defaults, and Classroom turns off management, transcript, danmaku, subtitles
 * and video demand while turning on the classroom-only features and auto mic. Parse lays the
 * server's capabilities JSON over a base preset field by field. Its Bool, String and Int helpers
 * convert one key each, or return the base value when the key is missing or has the wrong kind.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace BrivoDor.Meeting;

/// <summary>
/// Feature gates a room declares to the client.
/// </summary>
public sealed record RoomCapabilities(
    bool MemberManagement = true,
    bool MediaPolicy = true,
    bool Transcript = true,
    bool Danmaku = true,
    bool Subtitles = true,
    bool VideoDemand = true,
    bool MemberWall = true,
    bool ShareZoom = true,
    bool ClassEndReminder = true,
    bool Rating = false,
    bool Annotation = true,
    bool AutoMicOn = false,
    string VideoAspect = "4:3",
    int MaxVideoTiles = 0,
    IReadOnlyList<string>? Roles = null,
    bool ClassSession = false,
    bool Hud = false,
    bool Away = false,
    bool ClaimHost = false,
    bool OfflineDialog = false,
    bool ShortLinkInvite = false)
{
    /// <summary>
    /// Classroom defaults.
    /// </summary>
    public static RoomCapabilities Classroom { get; } = new(
        MemberManagement: false,
        MediaPolicy: false,
        Transcript: false,
        Danmaku: false,
        Subtitles: false,
        VideoDemand: false,
        MemberWall: true,
        ShareZoom: true,
        ClassEndReminder: true,
        Rating: false,
        Annotation: true,
        AutoMicOn: true,
        Roles: new[] { "HOST", "PARTICIPANT" },
        ClassSession: true,
        Hud: true,
        Away: true,
        ClaimHost: true,
        OfflineDialog: true,
        ShortLinkInvite: true);

    /// <summary>
    /// Every field takes its declared default. This is also Parse's base when no fallback is given.
    /// </summary>
    public static RoomCapabilities Meeting { get; } = new();

    /// <summary>
    /// An exact case-insensitive match, so any other aspect string reads as not 4:3.
    /// </summary>
    public bool IsFourThree => string.Equals(VideoAspect, "4:3", System.StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns the shared preset instances rather than building new ones.
    /// </summary>
    public static RoomCapabilities ForClassroom(bool isClass) => isClass ? Classroom : Meeting;

    /// <summary>
    /// Reads the connect response's `capabilities` object over <paramref name="fallback"/>.
    /// Missing/garbage keys keep the fallback's value (not this record's defaults).
    /// </summary>
    public static RoomCapabilities Parse(JsonElement element, RoomCapabilities? fallback = null)
    {
        RoomCapabilities b = fallback ?? Meeting;
        // Any non-object, such as null, an array or an undefined element, returns the base
        // unchanged.
        if (element.ValueKind != JsonValueKind.Object) return b;

        // Roles are replaced only when the array holds at least one string. Non-string entries are
        // skipped, so [] or [1, 2] keeps the base roles.
        IReadOnlyList<string>? roles = b.Roles;
        if (element.TryGetProperty("roles", out JsonElement rolesEl) && rolesEl.ValueKind == JsonValueKind.Array)
        {
            var list = new List<string>();
            foreach (JsonElement r in rolesEl.EnumerateArray())
                if (r.ValueKind == JsonValueKind.String) list.Add(r.GetString() ?? "");
            if (list.Count > 0) roles = list;
        }

        // Every field falls back to b, so Parse({"rating":1}, Classroom) yields the Classroom
        // values with Rating set to true.
        return new RoomCapabilities(
            MemberManagement: Bool(element, "memberManagement", b.MemberManagement),
            MediaPolicy: Bool(element, "mediaPolicy", b.MediaPolicy),
            Transcript: Bool(element, "transcript", b.Transcript),
            Danmaku: Bool(element, "danmaku", b.Danmaku),
            Subtitles: Bool(element, "subtitles", b.Subtitles),
            VideoDemand: Bool(element, "videoDemand", b.VideoDemand),
            MemberWall: Bool(element, "memberWall", b.MemberWall),
            ShareZoom: Bool(element, "shareZoom", b.ShareZoom),
            ClassEndReminder: Bool(element, "classEndReminder", b.ClassEndReminder),
            Rating: Bool(element, "rating", b.Rating),
            Annotation: Bool(element, "annotation", b.Annotation),
            AutoMicOn: Bool(element, "autoMicOn", b.AutoMicOn),
            VideoAspect: String(element, "videoAspect", b.VideoAspect),
            MaxVideoTiles: Int(element, "maxVideoTiles", b.MaxVideoTiles),
            Roles: roles,
            ClassSession: Bool(element, "classSession", b.ClassSession),
            Hud: Bool(element, "hud", b.Hud),
            Away: Bool(element, "away", b.Away),
            ClaimHost: Bool(element, "claimHost", b.ClaimHost),
            OfflineDialog: Bool(element, "offlineDialog", b.OfflineDialog),
            ShortLinkInvite: Bool(element, "shortLinkInvite", b.ShortLinkInvite));
    }

    /// <summary>
    /// JSON true and false map directly, and integers map to true when nonzero. A fractional or
    /// out-of-range number gives false rather than the fallback, while strings such as "true" and
    /// null keep the fallback.
    /// </summary>
    static bool Bool(JsonElement o, string name, bool fallback) =>
        o.TryGetProperty(name, out JsonElement v)
            ? v.ValueKind switch
            {
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                JsonValueKind.Number => v.TryGetInt32(out int n) && n != 0,
                _ => fallback
            }
            : fallback;

    /// <summary>
    /// Non-string values and blank or whitespace-only strings keep the fallback.
    /// </summary>
    static string String(JsonElement o, string name, string fallback) =>
        o.TryGetProperty(name, out JsonElement v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() is string s && !string.IsNullOrWhiteSpace(s) ? s : fallback
            : fallback;

    /// <summary>
    /// Fractional numbers, numbers outside the int range and non-number values keep the fallback.
    /// </summary>
    static int Int(JsonElement o, string name, int fallback) =>
        o.TryGetProperty(name, out JsonElement v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out int n)
            ? n
            : fallback;
}
