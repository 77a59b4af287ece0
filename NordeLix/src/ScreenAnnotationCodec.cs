/*
 * Wire form of annotation objects and incoming annot events. An object travels as a flat JSON
 * object: id, type (pen | shape | text), color "#RRGGBB", width, and per type pts as [x, y]
 * pairs, kind with x1/y1/x2/y2, or x/y/text/size. Events are {type:"annot", op, seq, sessionId,
 * data}; anything else parses to null so the caller can hand it on as a server command.
 */
using System.Text.Json;
using System.Windows;

namespace NordeLix;

internal static class ScreenAnnotationCodec
{
    /// <summary>An incoming annot event; Seq is 0 when the server sent none.</summary>
    internal sealed record RemoteEvent(string Op, int Seq, string? SessionId, JsonElement? Data);

    public static Dictionary<string, object?> ObjectData(AnnotationObject o)
    {
        var d = new Dictionary<string, object?>
        {
            ["id"] = o.Id,
            ["color"] = NordeLixCodec.HexString(o.Color),
            ["width"] = o.Width
        };
        switch (o)
        {
            case PenObject pen:
                d["type"] = "pen";
                d["pts"] = pen.Points.Select(p => new[] { p.X, p.Y }).ToList();
                break;
            case ShapeObject shape:
                d["type"] = "shape";
                d["kind"] = shape.Kind;
                d["x1"] = shape.X1; d["y1"] = shape.Y1; d["x2"] = shape.X2; d["y2"] = shape.Y2;
                break;
            case TextObject text:
                d["type"] = "text";
                d["x"] = text.X; d["y"] = text.Y; d["text"] = text.Text; d["size"] = text.Size;
                break;
        }
        return d;
    }

    /// <summary>Null when the element is not an object with an id and a known type.</summary>
    public static AnnotationObject? ParseObject(JsonElement? data)
    {
        if (data is not { ValueKind: JsonValueKind.Object } el) return null;
        var id = Str(el, "id");
        if (string.IsNullOrEmpty(id)) return null;
        AnnotationObject? o;
        switch (Str(el, "type"))
        {
            case "pen":
                var pen = new PenObject();
                if (el.TryGetProperty("pts", out var pts) && pts.ValueKind == JsonValueKind.Array)
                    foreach (var p in pts.EnumerateArray())
                        if (p.ValueKind == JsonValueKind.Array && p.GetArrayLength() >= 2
                            && p[0].TryGetDouble(out var x) && p[1].TryGetDouble(out var y))
                            pen.Points.Add(new Point(x, y));
                o = pen;
                break;
            case "shape":
                o = new ShapeObject
                {
                    Kind = Str(el, "kind") ?? "rect",
                    X1 = Num(el, "x1", 0), Y1 = Num(el, "y1", 0), X2 = Num(el, "x2", 0), Y2 = Num(el, "y2", 0)
                };
                break;
            case "text":
                o = new TextObject
                {
                    X = Num(el, "x", 0), Y = Num(el, "y", 0), Text = Str(el, "text") ?? "", Size = Num(el, "size", 0.04)
                };
                break;
            default:
                return null;
        }
        o.Id = id;
        o.Color = NordeLixCodec.ColorFromHex(Str(el, "color"));
        o.Width = Num(el, "width", 0.01);
        return o;
    }

    /// <summary>Null when the text is not JSON or not an annot event with an op.</summary>
    public static RemoteEvent? ParseEvent(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object || Str(root, "type") != "annot") return null;
            var op = Str(root, "op");
            if (string.IsNullOrEmpty(op)) return null;
            int seq = root.TryGetProperty("seq", out var s) && s.TryGetInt32(out var n) ? n : 0;
            JsonElement? data = root.TryGetProperty("data", out var d) ? d.Clone() : null;
            return new RemoteEvent(op, seq, Str(root, "sessionId"), data);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static string? Str(JsonElement el, string key)
        => el.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    private static double Num(JsonElement el, string key, double fallback)
        => el.TryGetProperty(key, out var v) && v.TryGetDouble(out var d) ? d : fallback;
}
