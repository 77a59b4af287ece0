/*
 * Extracts a participant's device kind, label and optional detail from JSON metadata, accepting
 * the device entry either as a nested object or as a string holding JSON. FromMetadata parses the
 * raw text and passes the root to FromJson. FromJson unwraps the string form with a second parse,
 * and both forms then reach FromDeviceObject. Parse errors, missing or non-string fields, and a
 * blank kind or label all yield null instead of throwing.
 */
using System.Text.Json;

namespace BrivoDor.Meeting;

/// <summary>
/// The client type a meeting participant reported about themselves in their
/// participant metadata.
///
/// The <c>device</c> property may arrive either as a <b>string holding JSON</b>
/// or as an object; both forms are accepted. Malformed JSON yields null.
/// </summary>
public sealed record ParticipantDevice(string Kind, string Label, string Detail = "")
{
    /// <summary>Icon name for the device kind; null for unknown kinds.</summary>
    public string? Icon => Kind switch
    {
        "phone" => "phone",
        "tablet" => "tablet",
        "desktop" => "desktop",
        "web" => "globe",
        _ => null,
    };

    /// <summary>
    /// Parsed from the raw metadata string; null when it carries no usable
    /// device property.
    /// </summary>
    public static ParticipantDevice? FromMetadata(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        try
        {
            using var doc = JsonDocument.Parse(raw);
            return FromJson(doc.RootElement);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>From a metadata object: <c>device</c> is a JSON string OR an object.</summary>
    public static ParticipantDevice? FromJson(JsonElement obj)
    {
        // The root must be an object; an array or scalar root is rejected here before any property
        // lookup.
        if (obj.ValueKind != JsonValueKind.Object ||
            !obj.TryGetProperty("device", out var device)) return null;

        if (device.ValueKind == JsonValueKind.String)
        {
            // String form: the device object encoded as JSON text
            var raw = device.GetString();
            if (string.IsNullOrWhiteSpace(raw)) return null;
            try
            {
                using var doc = JsonDocument.Parse(raw);
                return FromDeviceObject(doc.RootElement);
            }
            catch (JsonException)
            {
                return null;
            }
        }

        return FromDeviceObject(device);
    }

    private static ParticipantDevice? FromDeviceObject(JsonElement device)
    {
        if (device.ValueKind != JsonValueKind.Object) return null;
        var kind = Read(device, "kind");
        var label = Read(device, "label");
        // Kind and label are required after trimming, while detail may be empty.
        if (kind.Length == 0 || label.Length == 0) return null;
        var detail = Read(device, "detail");
        // A label is cut to its first 12 characters and a detail to its first 80; for example, a
        // 20-character label keeps characters 0 to 11 and a 5-character label is kept whole.
        return new ParticipantDevice(kind, label.Length > 12 ? label[..12] : label,
            detail.Length > 80 ? detail[..80] : detail);
    }

    /// <summary>
    /// A non-string value such as a number reads as empty, so a numeric kind makes the whole device
    /// null.
    /// </summary>
    private static string Read(JsonElement obj, string name) =>
        obj.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.String
            ? (el.GetString() ?? "").Trim() : "";
}
