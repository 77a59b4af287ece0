/*
 * Reads single fields from a JsonElement without throwing. Each reader first checks that the
 * container is an object with the key, accepts the expected kind, falls back to parsing strings,
 * and otherwise returns an empty value. Obj returns a default element on failure, which every
 * reader then treats as a missing object, so lookups can chain through absent parents.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace BrivoDor;

/// <summary>
/// JsonElement 安全取值 helper。仅依赖 System.Text.Json，纯类型 + 逻辑。
/// </summary>
public static class JsonHelp
{
    public static string Str(JsonElement o, string key)
    {
        if (o.ValueKind != JsonValueKind.Object || !o.TryGetProperty(key, out var v)) return "";
        // Non-string values come back as raw JSON text, e.g. 42 gives "42" and true gives "true";
        // only null or absence gives "".
        return v.ValueKind switch
        {
            JsonValueKind.String => v.GetString() ?? "",
            JsonValueKind.Null or JsonValueKind.Undefined => "",
            _ => v.GetRawText(),
        };
    }

    public static long Long(JsonElement o, string key)
    {
        if (o.ValueKind != JsonValueKind.Object || !o.TryGetProperty(key, out var v)) return 0;
        // TryGetInt64 fails for fractions and out-of-range numbers, so 1.5 reads 0, while the
        // string "123" reads 123.
        if (v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var n)) return n;
        if (v.ValueKind == JsonValueKind.String && long.TryParse(v.GetString(), out var s)) return s;
        return 0;
    }

    /// <summary>与 <see cref="Long"/> 同款：缺失/Null/非数字返回 null。
    /// 用于时间戳：0 本来就无意义，因此 null=「未知」，不会把 0 误当成真偏移。</summary>
    public static long? LongNullable(JsonElement o, string key)
    {
        if (o.ValueKind != JsonValueKind.Object || !o.TryGetProperty(key, out var v)) return null;
        if (v.ValueKind == JsonValueKind.Null || v.ValueKind == JsonValueKind.Undefined) return null;
        if (v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var n)) return n;
        if (v.ValueKind == JsonValueKind.String && long.TryParse(v.GetString(), out var s)) return s;
        return null;
    }

    public static int Int(JsonElement o, string key, int fallback = 0)
    {
        if (o.ValueKind != JsonValueKind.Object || !o.TryGetProperty(key, out var v)) return fallback;
        // Values outside int range, e.g. 3000000000, return fallback rather than a truncated
        // number.
        if (v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n)) return n;
        if (v.ValueKind == JsonValueKind.String && int.TryParse(v.GetString(), out var s)) return s;
        return fallback;
    }

    public static bool Bool(JsonElement o, string key)
    {
        if (o.ValueKind != JsonValueKind.Object || !o.TryGetProperty(key, out var v)) return false;
        // Numbers are true only as nonzero integers; strings match only "1", "true" or "True", so
        // "TRUE" or "yes" read false.
        return v.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.Number => v.TryGetInt32(out var n) && n != 0,
            JsonValueKind.String => v.GetString() is "1" or "true" or "True",
            _ => false,
        };
    }

    /// <summary>字段缺失（老后端未下发）时返回 null，区分「明确不可评价」与「未下发/归档期间」。</summary>
    public static bool? BoolOrNull(JsonElement o, string key)
    {
        if (o.ValueKind != JsonValueKind.Object || !o.TryGetProperty(key, out var v)) return null;
        // Unlike Bool, JSON null or an array or object gives null, while an unmatched string such
        // as "no" still gives false.
        return v.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.Number => v.TryGetInt32(out var n) && n != 0,
            JsonValueKind.String => v.GetString() is "1" or "true" or "True",
            _ => null,
        };
    }

    public static JsonElement Obj(JsonElement o, string key) =>
        o.ValueKind == JsonValueKind.Object && o.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.Object
            ? v : default;

    public static List<JsonElement> Arr(JsonElement o, string key)
    {
        var list = new List<JsonElement>();
        // Non-object entries are skipped, e.g. [{...}, 3, null] yields one element, so callers can
        // read fields without kind checks.
        if (o.ValueKind == JsonValueKind.Object && o.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.Array)
            foreach (var el in v.EnumerateArray())
                if (el.ValueKind == JsonValueKind.Object) list.Add(el);
        return list;
    }

    /// <summary>取字符串数组字段（rating.tags 这类标签列表）。缺失/非数组 → 空列表；非字符串项跳过。</summary>
    public static List<string> StrArr(JsonElement o, string key)
    {
        var list = new List<string>();
        if (o.ValueKind == JsonValueKind.Object && o.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.Array)
            foreach (var el in v.EnumerateArray())
                if (el.ValueKind == JsonValueKind.String)
                {
                    var s = el.GetString();
                    // Blank or whitespace-only strings are dropped as well.
                    if (!string.IsNullOrWhiteSpace(s)) list.Add(s!);
                }
        return list;
    }
}
