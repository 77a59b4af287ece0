/*
 * Encodes and decodes the small JSON envelopes broadcast between classroom clients (chat, hand
 * signals, end of class and host away) and converts colors to and from #RRGGBB. Every envelope
 * carries v=1, a type tag t, the sender uid in from and a millisecond timestamp. Decoders take the
 * transport-level uid as a fallback sender and return null rather than throwing when the payload
 * is not valid JSON or not an object. None of them read v or t, so the caller decides which
 * decoder runs.
 */
using System.Text.Json;
using System.Windows.Media;

namespace NordeLix;

/// <summary>
/// 课堂 UID 广播信令编解码 —— 对等 NordeLixCodec.swift。
/// 双端(macOS/Windows)必须发/收相同的 JSON 字段(chat/hand 信封),跨平台才互通。
/// </summary>
public static class NordeLixCodec
{
    /// <summary>UTF-8 JSON 聊天信封:{"v":1,"t":"chat","from":uid,"name":displayName,"role":"teacher"|"student"|"guest"|"","text":text,"ts":毫秒}。
    /// 缺 name / 缺 role 时注入 "",接收端回退到提供的兜底值。</summary>
    public static string ChatEnvelope(Message m)
    {
        // Timestamp is seconds as a double and ts stores truncated milliseconds, so 1.2345 s
        // becomes 1234.
        var dict = new Dictionary<string, object?>
        {
            ["v"] = 1,
            ["t"] = "chat",
            ["from"] = m.FromUid,
            ["name"] = m.SenderName ?? "",
            ["role"] = m.SenderRole.HasValue ? RoleWire.Name(m.SenderRole!.Value) : "",
            ["text"] = m.Text,
            ["ts"] = (long)(m.Timestamp * 1000),
        };
        return JsonSerializer.Serialize(dict);
    }

    /// <summary>反序列化聊天信封;返回 null 表示 JSON 损坏或非本协议。</summary>
    public static Message? ChatDecode(uint uid, byte[] data)
    {
        try
        {
            using var doc = JsonDocument.Parse(data);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null;
            // text is the only required field; a missing or non-string text rejects the whole
            // message.
            if (!root.TryGetProperty("text", out var textEl) || textEl.ValueKind != JsonValueKind.String) return null;
            var text = textEl.GetString() ?? "";
            // from falls back to the transport uid when absent or not a valid uint32, for example
            // a negative or fractional number.
            var from = root.TryGetProperty("from", out var fromEl) && fromEl.TryGetUInt32(out var fromVal) ? fromVal : uid;
            // A missing ts decodes as 0, giving a Message timestamp of 0.0 seconds; 1500 gives
            // 1.5.
            var ts = root.TryGetProperty("ts", out var tsEl) && tsEl.TryGetInt64(out var tsVal) ? tsVal : 0;
            var name = root.TryGetProperty("name", out var nameEl) && nameEl.ValueKind == JsonValueKind.String ? nameEl.GetString() : null;
            var roleStr = root.TryGetProperty("role", out var roleEl) && roleEl.ValueKind == JsonValueKind.String ? roleEl.GetString() : null;
            // Empty name and role strings become null, mirroring the encoder's empty string for
            // missing values.
            return new Message(text, from, ts / 1000.0, string.IsNullOrEmpty(name) ? null : name, RoleWire.Parse(string.IsNullOrEmpty(roleStr) ? null : roleStr));
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>举手信封:{"v":1,"t":"hand","from":uid,"a":"raise"|"lower"|"dismiss","ts":…}。</summary>
    public static string HandEnvelope(uint from, HandSignal signal)
    {
        // Any signal other than Lower or Dismiss is written as raise, and ts is taken from the
        // current clock rather than from the caller.
        var dict = new Dictionary<string, object?>
        {
            ["v"] = 1,
            ["t"] = "hand",
            ["from"] = from,
            ["a"] = signal switch
            {
                HandSignal.Lower => "lower",
                HandSignal.Dismiss => "dismiss",
                _ => "raise",
            },
            ["ts"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
        };
        return JsonSerializer.Serialize(dict);
    }

    /// <summary>解析举手信封;返回 (uid, HandSignal),损坏或未知 action 返回 null。</summary>
    public static (uint uid, HandSignal signal)? HandDecode(uint uid, byte[] data)
    {
        try
        {
            using var doc = JsonDocument.Parse(data);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null;
            var from = root.TryGetProperty("from", out var fromEl) && fromEl.TryGetUInt32(out var fromVal) ? fromVal : uid;
            var action = root.TryGetProperty("a", out var actionEl) && actionEl.ValueKind == JsonValueKind.String ? actionEl.GetString() : null;
            // Only the three exact lowercase actions are accepted; anything else, including a
            // missing a field, yields null.
            HandSignal? sig = action switch
            {
                "raise" => HandSignal.Raise,
                "lower" => HandSignal.Lower,
                "dismiss" => HandSignal.Dismiss,
                _ => null,
            };
            if (sig is null) return null;
            return (from, sig.Value);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>结束课堂信封:{"v":1,"t":"end","from":uid,"ts":…}(教师离开课堂时广播,对等 macOS NordeLixCodec.endEnvelope)。</summary>
    public static string EndEnvelope(uint from)
    {
        var dict = new Dictionary<string, object?>
        {
            ["v"] = 1,
            ["t"] = "end",
            ["from"] = from,
            ["ts"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
        };
        return JsonSerializer.Serialize(dict);
    }

    public static uint? EndDecode(uint uid, byte[] data)
    {
        try
        {
            using var doc = JsonDocument.Parse(data);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null;
            // Any JSON object decodes; only the sender is read, and it defaults to the transport
            // uid.
            return root.TryGetProperty("from", out var f) && f.TryGetUInt32(out var fv) ? fv : uid;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>班主任请前往教务处信封:{"v":1,"t":"away","from":uid,"ts":…}(教师发,学生端弹提示)。</summary>
    public static string AwayEnvelope(uint from)
    {
        var dict = new Dictionary<string, object?>
        {
            ["v"] = 1,
            ["t"] = "away",
            ["from"] = from,
            ["ts"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
        };
        return JsonSerializer.Serialize(dict);
    }

    /// <summary>
    /// Reuses EndDecode's parsing, since the away envelope has the same fields apart from t.
    /// </summary>
    public static uint? AwayDecode(uint uid, byte[] data) => EndDecode(uid, data);

    /// <summary>"#RRGGBB"。对等 Swift hexString。</summary>
    public static string HexString(Color color) => $"#{color.R:X2}{color.G:X2}{color.B:X2}";

    /// <summary>"#RRGGBB" → 颜色,无效返回黑。对等 Swift colorFromHex。</summary>
    public static Color ColorFromHex(string? hex)
    {
        // Requires exactly seven characters beginning with #; for example "#FF8000" parses to
        // 0xFF8000, giving R=255, G=128, B=0, always fully opaque, just as HexString drops alpha.
        if (hex is { Length: 7 } s && s[0] == '#' &&
            uint.TryParse(s.AsSpan(1), System.Globalization.NumberStyles.HexNumber, null, out var v))
            return Color.FromRgb((byte)((v >> 16) & 0xFF), (byte)((v >> 8) & 0xFF), (byte)(v & 0xFF));
        // Null input, the wrong length or non-hex digits all fall back to black instead of
        // throwing.
        return Colors.Black;
    }
}
