/*
 * Turns the object from a join or assign reply into a session description, filling each missing or
 * malformed field from caller-supplied defaults. ParseOrFallback settles kind and role first,
 * because the resolved kind selects the capability preset that RoomFeatures.Parse then overrides
 * flag by flag. The reader helpers share one rule: a field counts only when it is present, has the
 * expected JSON type and holds a usable value.
 */
using System;
using System.Text.Json;

namespace BrivoDor;

/// <summary>
/// Session kind + explicit features of one session. Immutable per session.
/// </summary>
public sealed record RoomContext(
    string Id,
    string Kind,
    int Protocol,
    long UserId,
    string Identity,
    string Role,
    string Name,
    RoomFeatures Features)
{
    /// <summary>
    /// Compares case-insensitively, although ParseOrFallback already stores kind in lower case.
    /// </summary>
    public bool IsClass => string.Equals(Kind, "class", StringComparison.OrdinalIgnoreCase);
    public bool IsMeeting => string.Equals(Kind, "meeting", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Matching is ordinal and case-sensitive, so "Host" is not a known role.
    /// </summary>
    public static bool IsKnownRole(string role) => role == "host" || role == "participant" || role == "admin" || role == "guest";

    /// <summary>
    /// Reads `room.kind`/`room.features` off a join/assign response, using the
    /// supplied defaults when the server omits anything. Returns null when the
    /// element is not a JSON object.
    /// </summary>
    public static RoomContext ParseOrFallback(JsonElement element, string idFallback, string kindFallback, long userIdFallback, string identityFallback, string roleFallback, string nameFallback, RoomFeatures? featuresFallback = null)
    {
        if (element.ValueKind != JsonValueKind.Object)
            return null;
        string kind = String(element, "kind", kindFallback);
        // Anything other than class or meeting, in any letter case, is replaced by kindFallback,
        // so "webinar" becomes the fallback, while "Meeting" is kept and then lowered to
        // "meeting".
        if (!string.Equals(kind, "class", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(kind, "meeting", StringComparison.OrdinalIgnoreCase))
            kind = kindFallback;
        kind = kind.ToLowerInvariant();
        string role = String(element, "role", roleFallback);
        // An unknown role from the server, including a differently cased known one, falls back to
        // roleFallback.
        if (!IsKnownRole(role))
            role = roleFallback;
        // Explicit caller defaults win over the kind-based preset; the server's features object
        // then overrides them one flag at a time.
        var defaults = featuresFallback ?? RoomFeatures.ForKind(kind);
        var features = element.TryGetProperty("features", out var f) ? RoomFeatures.Parse(f, defaults) : defaults;
        // Protocol falls back to 1 when it is missing or is not a 32-bit integer, for example 1.5
        // or 3000000000.
        return new RoomContext(
            Id: String(element, "id", idFallback),
            Kind: kind,
            Protocol: Int(element, "protocol", 1),
            UserId: Long(element, "userId", userIdFallback),
            Identity: String(element, "identity", identityFallback),
            Role: role,
            Name: String(element, "name", nameFallback),
            Features: features);
    }

    /// <summary>
    /// A string that is empty or only whitespace counts as missing, as does a non-string value such
    /// as a number.
    /// </summary>
    private static string String(JsonElement o, string name, string fallback)
        => o.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(v.GetString()) ? v.GetString() : fallback;
    private static int Int(JsonElement o, string name, int fallback)
        => o.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var value) ? value : fallback;
    private static long Long(JsonElement o, string name, long fallback)
        => o.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var value) ? value : fallback;
}

/// <summary>
/// The explicit capability flags of one session. `dualCamera` /
/// `annotationRelay` / `singleSharePublisher` / `away` / `videoDemand`
/// default-off; `screenShare` and `hand` default-on. Meetings enable
/// `videoDemand`; classrooms enable every flag except `videoDemand`.
/// </summary>
public sealed record RoomFeatures(
    bool DualCamera = false,
    bool AnnotationRelay = false,
    bool SingleSharePublisher = false,
    bool Away = false,
    bool ScreenShare = true,
    bool Hand = true,
    bool VideoDemand = false)
{
    /// <summary>
    /// Differs from the parameter defaults only by turning VideoDemand on, so the capture and relay
    /// flags stay off.
    /// </summary>
    public static RoomFeatures Meeting { get; } = new(ScreenShare: true, Hand: true, VideoDemand: true);
    public static RoomFeatures Classroom { get; } = new(DualCamera: true, AnnotationRelay: true, SingleSharePublisher: true, Away: true, ScreenShare: true, Hand: true, VideoDemand: false);

    public static RoomFeatures ForKind(string kind)
        => string.Equals(kind, "class", StringComparison.OrdinalIgnoreCase) ? Classroom : Meeting;

    public static RoomFeatures Parse(JsonElement element, RoomFeatures fallback)
    {
        // A features value that is not an object, such as null or an array, leaves every flag at
        // the fallback.
        if (element.ValueKind != JsonValueKind.Object)
            return fallback;
        return new RoomFeatures(
            Bool(element, "dualCamera", fallback.DualCamera),
            Bool(element, "annotationRelay", fallback.AnnotationRelay),
            Bool(element, "singleSharePublisher", fallback.SingleSharePublisher),
            Bool(element, "away", fallback.Away),
            Bool(element, "screenShare", fallback.ScreenShare),
            Bool(element, "hand", fallback.Hand),
            Bool(element, "videoDemand", fallback.VideoDemand));
    }

    private static bool Bool(JsonElement o, string name, bool fallback)
    {
        if (!o.TryGetProperty(name, out var v))
            return fallback;
        // Numbers act as flags: 0 gives false and any other 32-bit integer gives true, but a
        // non-integer such as 0.5 gives false rather than the fallback; strings and null keep the
        // fallback.
        return v.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.Number => v.TryGetInt32(out var n) && n != 0,
            _ => fallback
        };
    }
}
