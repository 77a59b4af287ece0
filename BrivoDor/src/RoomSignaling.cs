/*
 * Builds, parses and de-duplicates JSON signaling envelopes. Each envelope carries an event name,
 * kind, timestamp, optional sender and a payload. Senders call SendAsync, which takes its packets
 * from Outgoing: the envelope from the string Encode overload, then an optional legacy packet,
 * each published reliably through the room's local participant. Receivers validate and unpack with
 * TryDecode, then pass Key or PayloadKey values to a DedupWindow to drop repeats seen within a
 * time window. Canonical sorts object properties, so the same payload always yields the same key
 * text whatever its property order.
 */
using System.Text;
using System.Text.Json;
using LiveKit.Rtc;

namespace BrivoDor;

/// <summary>
/// Versioned teacher↔student classroom signaling envelope (protocol v2): one
/// <c>pl-room</c> topic, JSON envelopes with short field names, an optional
/// legacy mirror packet, and dedup keys for duplicate delivery.
/// </summary>
public static class RoomSignaling
{
    /// <summary>Shared v2 Room-level data topic.</summary>
    public const string Topic = "pl-room";
    /// <summary>
    /// Written into "v" by Encode, and TryDecode rejects any other value, so peers must agree on
    /// this number.
    /// </summary>
    public const int ProtocolVersion = 2;

    public const string KindClass = "class";
    public const string KindMeeting = "meeting";

    /// <summary>Current UTC epoch milliseconds; overridable through the <c>at</c> argument of <see cref="Encode(string,string,JsonElement,string,long?)"/>.</summary>
    public static long NowMs() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    /// <summary>
    /// Encode a v2 envelope. A payload that is neither an object nor an array normalizes to <c>{}</c>.
    /// </summary>
    public static string Encode(string eventName, string kind, JsonElement data, string by = "", long? at = null)
    {
        using var ms = new MemoryStream();
        // The writer must be disposed, which flushes it, before ms.ToArray runs; the inner using
        // block ends first, so the buffer is complete.
        using (var w = new Utf8JsonWriter(ms))
        {
            w.WriteStartObject();
            w.WriteNumber("v", ProtocolVersion);
            w.WriteString("t", eventName ?? "");
            w.WriteString("kind", kind ?? "");
            // With at left null, two otherwise identical calls normally differ in "at" and so also
            // yield different Key values.
            w.WriteNumber("at", at ?? NowMs());
            w.WritePropertyName("data");
            // A default (Undefined) element or a scalar such as "x" becomes "data":{}; arrays are
            // written as given, though TryDecode later replaces them with {}.
            if (data.ValueKind == JsonValueKind.Object || data.ValueKind == JsonValueKind.Array)
                data.WriteTo(w);
            else
            {
                w.WriteStartObject();
                w.WriteEndObject();
            }
            // An empty sender is omitted, and TryDecode reads a missing "by" as "", so both cases
            // decode alike.
            if (!string.IsNullOrEmpty(by))
                w.WriteString("by", by);
            w.WriteEndObject();
        }
        return Encoding.UTF8.GetString(ms.ToArray());
    }

    /// <summary>String form for legacy call sites. Invalid data JSON returns an empty string.</summary>
    public static string Encode(string eventName, string kind, string dataJson, string by = "", long? at = null)
    {
        JsonElement data;
        try
        {
            // Null or blank input is treated as an empty object rather than as a parse failure.
            using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(dataJson) ? "{}" : dataJson);
            // Clone detaches the element from doc, which is disposed when the try block ends;
            // without it, data would be unusable in the call below.
            data = doc.RootElement.Clone();
        }
        catch (JsonException)
        {
            // The empty string is the failure signal; Outgoing checks its length and then skips
            // the v2 packet.
            return "";
        }
        return Encode(eventName, kind, data, by, at);
    }

    /// <summary>UTF-8 byte overload of <see cref="TryDecode(string?, out Envelope?)"/>.</summary>
    public static bool TryDecode(byte[] bytes, out Envelope? envelope)
    {
        envelope = null;
        if (bytes == null || bytes.Length == 0)
            return false;
        return TryDecode(Encoding.UTF8.GetString(bytes), out envelope);
    }

    /// <summary>
    /// Parse a valid v2 envelope. Only v==2 is accepted. Missing kind/by are
    /// empty; non-object data normalizes to an object.
    /// </summary>
    public static bool TryDecode(string? text, out Envelope? envelope)
    {
        envelope = null;
        if (string.IsNullOrWhiteSpace(text)) return false;
        try
        {
            using var doc = JsonDocument.Parse(text);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return false;
            // TryInt64 also accepts a numeric string, so "v":"2" passes as well as "v":2.
            if (!TryInt64(root, "v", out long version) || version != ProtocolVersion)
                return false;
            if (!root.TryGetProperty("t", out var tEl) || tEl.ValueKind != JsonValueKind.String)
                return false;
            string eventName = tEl.GetString() ?? "";
            // An empty event name is rejected, so every decoded envelope has a non-empty Event.
            if (eventName.Length == 0) return false;
            string kind = root.TryGetProperty("kind", out var kEl) && kEl.ValueKind == JsonValueKind.String
                ? kEl.GetString() ?? ""
                : "";
            string by = root.TryGetProperty("by", out var byEl) && byEl.ValueKind == JsonValueKind.String
                ? byEl.GetString() ?? ""
                : "";
            // A missing or non-integer "at" becomes 0, so such envelopes from one sender for one
            // event share a Key.
            long at = TryInt64(root, "at", out long atValue) ? atValue : 0;
            JsonElement data;
            // Only object data is kept, cloned so it outlives doc; anything else, arrays included,
            // becomes a fresh empty object.
            if (root.TryGetProperty("data", out var dEl) && dEl.ValueKind == JsonValueKind.Object)
                data = dEl.Clone();
            else
                data = JsonSerializer.SerializeToElement(new Dictionary<string, object?>());
            envelope = new Envelope(eventName, kind, at, by, data);
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Build the outgoing packet list for an event: the v2 envelope when the
    /// data encodes, followed by the legacy topic/payload when a legacy topic is given.
    /// </summary>
    public static IReadOnlyList<OutgoingPacket> Outgoing(
        string eventName,
        string kind,
        string dataJson,
        string legacyTopic,
        string legacyPayload,
        string by = "",
        long? at = null)
    {
        // At most two packets are added, the envelope first and then the legacy packet.
        var list = new List<OutgoingPacket>(2);
        string envelope = Encode(eventName, kind, dataJson, by, at);
        if (envelope.Length > 0)
            list.Add(new OutgoingPacket(Topic, envelope));
        // The legacy packet is added even when the envelope failed to encode, so a legacy-only
        // send can still succeed.
        if (!string.IsNullOrEmpty(legacyTopic))
            list.Add(new OutgoingPacket(legacyTopic, legacyPayload));
        return list;
    }

    /// <summary>
    /// Send a v2 envelope and its optional legacy mirror through one Room.
    /// A throwing publish marks only that packet false and never aborts the other.
    /// </summary>
    public static async Task<Delivery> SendAsync(
        LiveKit.Rtc.Room room,
        string eventName,
        string kind,
        string dataJson,
        string legacyTopic,
        string legacyPayload,
        string by = "",
        long? at = null)
    {
        bool v2 = false, legacy = false;
        var local = room.LocalParticipant;
        // Without a local participant nothing is published and both flags stay false.
        if (local is null)
            return new Delivery(false, false);

        foreach (var packet in Outgoing(eventName, kind, dataJson, legacyTopic, legacyPayload, by, at))
        {
            bool ok = false;
            try
            {
                // A null legacyPayload makes GetBytes throw, which the catch below turns into a
                // false result for that packet.
                await local.PublishDataAsync(
                    Encoding.UTF8.GetBytes(packet.Payload),
                    new DataPublishOptions { Topic = packet.Topic, Reliable = true }).ConfigureAwait(false);
                ok = true;
            }
            catch (Exception) { ok = false; }
            // Results are matched by topic: if legacyTopic equals Topic, both packets set V2 and
            // Legacy stays false.
            if (packet.Topic == Topic) v2 = ok;
            else legacy = ok;
        }
        return new Delivery(v2, legacy);
    }

    /// <summary>
    /// Deterministic dedup key for one envelope: <c>{Event}|{at}|{by}</c>.
    /// </summary>
    public static string Key(string eventName, long at, string by) => $"{eventName}|{at}|{by}";

    /// <summary>
    /// Payload-only dedup key: the object's string <c>type</c> property (or empty)
    /// followed by the canonical JSON. Non-object payloads yield the canonical JSON alone.
    /// </summary>
    public static string PayloadKey(System.Text.Json.JsonElement payload)
    {
        // For example, {"b":1,"type":"x","a":2} gives x|{"a":2,"b":1,"type":"x"}.
        if (payload.ValueKind != System.Text.Json.JsonValueKind.Object)
            return Canonical(payload);
        string type = payload.TryGetProperty("type", out var tEl) && tEl.ValueKind == System.Text.Json.JsonValueKind.String
            ? tEl.GetString() ?? "" : "";
        return type + "|" + Canonical(payload);
    }

    /// <summary>
    /// Stable textual canonicalization for envelope data deduplication: object
    /// properties recursively sorted by an ordinal name. JSON arrays keep order.
    /// </summary>
    public static string Canonical(JsonElement element)
    {
        using var ms = new MemoryStream();
        // Disposing the writer flushes it, so the buffer read below holds the whole output.
        using (var writer = new Utf8JsonWriter(ms))
            WriteCanonical(writer, element);
        return Encoding.UTF8.GetString(ms.ToArray());
    }

    private static void WriteCanonical(Utf8JsonWriter writer, JsonElement element)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                writer.WriteStartObject();
                // Sorting is ordinal, so "B" precedes "a"; duplicate names stay in their original
                // relative order because OrderBy is stable.
                foreach (var property in element.EnumerateObject().OrderBy(p => p.Name, StringComparer.Ordinal))
                {
                    writer.WritePropertyName(property.Name);
                    WriteCanonical(writer, property.Value);
                }
                writer.WriteEndObject();
                break;
            case JsonValueKind.Array:
                writer.WriteStartArray();
                foreach (var item in element.EnumerateArray())
                    WriteCanonical(writer, item);
                writer.WriteEndArray();
                break;
            case JsonValueKind.String:
                writer.WriteStringValue(element.GetString());
                break;
            case JsonValueKind.Number:
                // Numbers keep their raw text, so 1 and 1.0 canonicalize differently and give
                // different keys.
                writer.WriteRawValue(element.GetRawText(), skipInputValidation: false);
                break;
            case JsonValueKind.True:
                writer.WriteBooleanValue(true);
                break;
            case JsonValueKind.False:
                writer.WriteBooleanValue(false);
                break;
            // Null and Undefined both fall through to here and are written as null.
            default:
                writer.WriteNullValue();
                break;
        }
    }

    private static bool TryInt64(JsonElement root, string name, out long value)
    {
        value = 0;
        if (!root.TryGetProperty(name, out JsonElement e))
            return false;
        // A number that is fractional or out of range for long fails, as does any non-numeric
        // string.
        return e.ValueKind switch
        {
            JsonValueKind.Number => e.TryGetInt64(out value),
            JsonValueKind.String => long.TryParse(e.GetString(), out value),
            _ => false,
        };
    }

    /// <summary>Parsed and validated v2 envelope.</summary>
    public sealed record Envelope(string Event, string Kind, long At, string By, JsonElement Data);

    /// <summary>One publishable data packet and the topic it is sent on.</summary>
    public sealed record OutgoingPacket(string Topic, string Payload);

    /// <summary>Per-publish result; Ok is true when either packet publishes cleanly.</summary>
    public sealed record Delivery(bool V2, bool Legacy)
    {
        /// <summary>
        /// True when at least one of the two publishes completed without throwing.
        /// </summary>
        public bool Ok => V2 || Legacy;
    }

    /// <summary>
    /// Bounded, thread-safe dedup window. Equal live keys return false; expired
    /// keys and capacity eviction accept again.
    /// </summary>
    public sealed class DedupWindow
    {
        private readonly long _windowMs;
        private readonly int _maxEntries;
        /// <summary>
        /// Issues a fresh token each time a key is inserted as new.
        /// </summary>
        private long _seq;
        private readonly object _gate = new();
        /// <summary>
        /// Maps each key to the time it was last seen and the token of the queue entry that owns
        /// it.
        /// </summary>
        private readonly Dictionary<string, (long Last, long Token)> _seen = new(StringComparer.Ordinal);
        /// <summary>
        /// Holds keys in insertion order; an entry whose token no longer matches _seen is stale and
        /// is skipped on eviction.
        /// </summary>
        private readonly Queue<(string Key, long Token)> _order = new();

        public DedupWindow(long windowMs = 800, int maxEntries = 256)
        {
            _windowMs = windowMs;
            _maxEntries = maxEntries;
        }

        /// <summary>True when first seen; otherwise refreshes liveness and returns false.</summary>
        public bool Accept(string key, long? now = null)
        {
            // Empty keys are never stored and are always accepted.
            if (string.IsNullOrEmpty(key))
                return true;
            long ms = now ?? NowMs();
            lock (_gate)
            {
                // A repeat counts only if it is not earlier than the last sighting and falls
                // within the window; an earlier now is treated as new. With an 800 ms window: 1000
                // is accepted, 1700 rejected (gap 700), 2400 rejected, and 3300 accepted (gap
                // 900).
                if (_seen.TryGetValue(key, out var prior) &&
                    ms >= prior.Last && ms - prior.Last <= _windowMs)
                {
                    // Refreshing Last makes the window slide, so a key repeated every 500 ms is
                    // never accepted again; the token is kept so the original queue entry still
                    // owns the key.
                    _seen[key] = (ms, prior.Token);
                    return false;
                }

                // The new token makes any older queue entry for this key stale.
                long token = ++_seq;
                _seen[key] = (ms, token);
                _order.Enqueue((key, token));
                // Oldest owning entries are evicted until the count is within the limit. An
                // evicted key is accepted again even inside its window, and with maxEntries 0 the
                // key just added is removed at once, so every call returns true.
                while (_seen.Count > _maxEntries && _order.Count > 0)
                {
                    var oldest = _order.Dequeue();
                    if (_seen.TryGetValue(oldest.Key, out var current) && current.Token == oldest.Token)
                        _seen.Remove(oldest.Key);
                }
                // Stale entries are dropped once they outnumber the capacity, keeping the queue
                // bounded.
                if (_order.Count > _seen.Count + _maxEntries)
                {
                    var live = _order.Where(e => _seen.TryGetValue(e.Key, out var c) && c.Token == e.Token).ToList();
                    _order.Clear();
                    foreach (var e in live)
                        _order.Enqueue(e);
                }
            }
            return true;
        }

        /// <summary>Forget all history.</summary>
        public void Clear()
        {
            // Both collections are cleared under the lock so that no queue entry outlives its key;
            // _seq keeps counting, and tokens only need to differ.
            lock (_gate)
            {
                _seen.Clear();
                _order.Clear();
            }
        }
    }
}
