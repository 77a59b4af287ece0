/*
 * The meeting socket's wire format and the H.264 byte-stream helpers around it. Text messages are
 * JSON objects whose kind is in "t", as MeetingSignals reads them. Binary frames start with a kind
 * byte: 0xA1 uplink audio, 0xA2 mixed downlink audio (seq, ts, 16-bit PCM), and 0xB0 | flags for
 * video (flags: 1 screen, 2 keyframe, 4 JPEG) followed by uid, seq, ts, width, height and the
 * length-prefixed (AVCC) payload. All integers are big-endian.
 */
using System.Buffers.Binary;
using System.Text.Json;

namespace BrivoDor.Meeting;

public static class MeetingProtocol
{
    public const byte AudioUp = 0xA1;
    public const byte AudioMix = 0xA2;
    public const byte VideoKind = 0xB0;
    private const int AudioHeader = 9;
    private const int VideoHeaderSize = 17;

    public readonly record struct AudioMixFrame(uint Seq, uint TimestampMs, byte[] Pcm);

    public readonly record struct VideoHeader(
        uint Uid, bool IsScreen, bool Keyframe, bool IsJpeg, uint Seq, uint TimestampMs, int Width, int Height, byte[] Payload);

    /// <summary>
    /// The socket address: wsUrl when absolute, else wsUrl (or the default path) on the base turned
    /// into ws/wss; the token is appended as a query parameter.
    /// </summary>
    public static string BuildWebSocketUrl(string? wsUrl, string? token, string? baseUrl)
    {
        var ws = (wsUrl ?? "").Trim();
        if (!ws.StartsWith("ws://", StringComparison.OrdinalIgnoreCase) && !ws.StartsWith("wss://", StringComparison.OrdinalIgnoreCase))
        {
            var b = MeetingEndpointFallback.NormalizeBase(baseUrl);
            if (b.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) b = "wss://" + b[8..];
            else if (b.StartsWith("http://", StringComparison.OrdinalIgnoreCase)) b = "ws://" + b[7..];
            ws = b + (ws.Length == 0 ? "/api/v1/meeting/ws" : "/" + ws.TrimStart('/'));
        }
        var t = (token ?? "").Trim();
        return t.Length == 0 ? ws : ws + (ws.Contains('?') ? "&" : "?") + "token=" + Uri.EscapeDataString(t);
    }

    public static string BuildStateJson(bool muted, bool camera, bool screen, string name) =>
        JsonSerializer.Serialize(new { t = "state", muted, camera, screen, name });

    public static string BuildSubJson(IEnumerable<uint> cams, bool screen) =>
        JsonSerializer.Serialize(new { t = "sub", cams = cams.OrderBy(c => c).ToArray(), screen });

    public static string BuildNeedKeyJson(uint uid, string kind) =>
        JsonSerializer.Serialize(new { t = "need-key", uid, kind });

    public static string BuildScreenStartJson(int width, int height) =>
        JsonSerializer.Serialize(new { t = "screen-start", width, height });

    public static string BuildTrackJson(string kind, string codec, int width, int height, string description, int fps) =>
        JsonSerializer.Serialize(new { t = "track", kind, codec, width, height, description, fps });

    public static byte[] BuildAudioFrame(uint seq, uint timestampMs, byte[] pcm)
    {
        var frame = new byte[AudioHeader + pcm.Length];
        frame[0] = AudioUp;
        BinaryPrimitives.WriteUInt32BigEndian(frame.AsSpan(1), seq);
        BinaryPrimitives.WriteUInt32BigEndian(frame.AsSpan(5), timestampMs);
        pcm.CopyTo(frame, AudioHeader);
        return frame;
    }

    /// <summary>Null unless the frame is mixed audio with a whole number of 16-bit samples.</summary>
    public static AudioMixFrame? ParseAudioMix(byte[] data)
    {
        if (data.Length <= AudioHeader || data[0] != AudioMix || (data.Length - AudioHeader) % 2 != 0) return null;
        return new AudioMixFrame(BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(1)),
            BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(5)), data[AudioHeader..]);
    }

    public static byte[] BuildVideoFrame(bool isScreen, bool keyframe, uint uid, uint seq, uint timestampMs,
        int width, int height, byte[] payload)
    {
        var frame = new byte[VideoHeaderSize + payload.Length];
        frame[0] = (byte)(VideoKind | (isScreen ? 1 : 0) | (keyframe ? 2 : 0));
        BinaryPrimitives.WriteUInt32BigEndian(frame.AsSpan(1), uid);
        BinaryPrimitives.WriteUInt32BigEndian(frame.AsSpan(5), seq);
        BinaryPrimitives.WriteUInt32BigEndian(frame.AsSpan(9), timestampMs);
        BinaryPrimitives.WriteUInt16BigEndian(frame.AsSpan(13), (ushort)Math.Clamp(width, 0, ushort.MaxValue));
        BinaryPrimitives.WriteUInt16BigEndian(frame.AsSpan(15), (ushort)Math.Clamp(height, 0, ushort.MaxValue));
        payload.CopyTo(frame, VideoHeaderSize);
        return frame;
    }

    /// <summary>Null for anything that is not a video frame with a payload.</summary>
    public static VideoHeader? ParseVideo(byte[] data)
    {
        if (data.Length <= VideoHeaderSize || (data[0] & 0xF0) != VideoKind) return null;
        var flags = data[0] & 0x0F;
        return new VideoHeader(BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(1)), (flags & 1) != 0, (flags & 2) != 0,
            (flags & 4) != 0, BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(5)),
            BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(9)), BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(13)),
            BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(15)), data[VideoHeaderSize..]);
    }

    /// <summary>
    /// The largest size within max that keeps the aspect ratio, never upscaled, with even sides
    /// (the encoder's 4:2:0 chroma needs them).
    /// </summary>
    public static (int Width, int Height) FitSize(int width, int height, int maxWidth, int maxHeight)
    {
        if (width <= 0 || height <= 0) return (0, 0);
        var scale = Math.Min(1.0, Math.Min((double)maxWidth / width, (double)maxHeight / height));
        return (Math.Max(2, (int)(width * scale) & ~1), Math.Max(2, (int)(height * scale) & ~1));
    }

    /// <summary>"avc1.PPCCLL" from the avcC's profile, constraint and level bytes; plain "avc1" without them.</summary>
    public static string CodecString(byte[]? avcC) =>
        avcC is { Length: >= 4 } ? $"avc1.{avcC[1]:X2}{avcC[2]:X2}{avcC[3]:X2}" : "avc1";

    public static bool LooksLikeAnnexB(byte[] data) =>
        data.Length >= 4 && data[0] == 0 && data[1] == 0 && (data[2] == 1 || (data[2] == 0 && data[3] == 1));

    /// <summary>The NAL units of a start-code stream, without their start codes.</summary>
    private static List<ArraySegment<byte>> AnnexBUnits(byte[] data)
    {
        var units = new List<ArraySegment<byte>>();
        int start = -1;
        for (int i = 0; i + 2 < data.Length; i++)
        {
            if (data[i] != 0 || data[i + 1] != 0 || data[i + 2] != 1) continue;
            if (start >= 0) units.Add(Trimmed(data, start, i));
            start = i + 3;
            i += 2;
        }
        if (start >= 0 && start < data.Length) units.Add(new ArraySegment<byte>(data, start, data.Length - start));
        return units;
    }

    // A four-byte start code leaves one zero at the end of the previous unit; it is dropped.
    private static ArraySegment<byte> Trimmed(byte[] data, int start, int end)
    {
        while (end > start && data[end - 1] == 0) end--;
        return new ArraySegment<byte>(data, start, end - start);
    }

    /// <summary>The NAL units of a length-prefixed stream; null when a length runs past the end.</summary>
    private static List<ArraySegment<byte>>? AvccUnits(byte[] data)
    {
        var units = new List<ArraySegment<byte>>();
        for (int off = 0; off < data.Length;)
        {
            if (off + 4 > data.Length) return null;
            var len = (int)BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(off));
            off += 4;
            if (len < 0 || off + len > data.Length) return null;
            units.Add(new ArraySegment<byte>(data, off, len));
            off += len;
        }
        return units;
    }

    public static bool TryExtractParameterSets(byte[] annexB, out byte[] sps, out byte[] pps)
    {
        sps = pps = Array.Empty<byte>();
        foreach (var unit in AnnexBUnits(annexB))
        {
            if (unit.Count == 0) continue;
            var type = unit[0] & 0x1F;
            if (type == 7 && sps.Length == 0) sps = unit.ToArray();
            else if (type == 8 && pps.Length == 0) pps = unit.ToArray();
        }
        return sps.Length > 0 && pps.Length > 0;
    }

    /// <summary>An AVCDecoderConfigurationRecord with one SPS and one PPS; null when the SPS is too short.</summary>
    public static byte[]? BuildAvcC(byte[] sps, byte[] pps)
    {
        if (sps.Length < 4 || pps.Length == 0) return null;
        var avcC = new byte[11 + sps.Length + pps.Length];
        avcC[0] = 1;
        avcC[1] = sps[1];
        avcC[2] = sps[2];
        avcC[3] = sps[3];
        avcC[4] = 0xFF;
        avcC[5] = 0xE1;
        BinaryPrimitives.WriteUInt16BigEndian(avcC.AsSpan(6), (ushort)sps.Length);
        sps.CopyTo(avcC, 8);
        avcC[8 + sps.Length] = 1;
        BinaryPrimitives.WriteUInt16BigEndian(avcC.AsSpan(9 + sps.Length), (ushort)pps.Length);
        pps.CopyTo(avcC, 11 + sps.Length);
        return avcC;
    }

    /// <summary>The first SPS and PPS of an avcC record; false when it is malformed.</summary>
    public static bool TryGetParameterSets(byte[]? avcC, out byte[]? sps, out byte[]? pps)
    {
        sps = pps = null;
        if (avcC == null || avcC.Length < 7 || avcC[0] != 1) return false;
        int off = 5;
        int spsCount = avcC[off++] & 0x1F;
        for (int i = 0; i < spsCount; i++)
        {
            if (off + 2 > avcC.Length) return false;
            int len = BinaryPrimitives.ReadUInt16BigEndian(avcC.AsSpan(off));
            off += 2;
            if (off + len > avcC.Length) return false;
            sps ??= avcC[off..(off + len)];
            off += len;
        }
        if (off >= avcC.Length) return false;
        int ppsCount = avcC[off++];
        for (int i = 0; i < ppsCount; i++)
        {
            if (off + 2 > avcC.Length) return false;
            int len = BinaryPrimitives.ReadUInt16BigEndian(avcC.AsSpan(off));
            off += 2;
            if (off + len > avcC.Length) return false;
            pps ??= avcC[off..(off + len)];
            off += len;
        }
        return sps != null && pps != null;
    }

    public static byte[] AnnexBToAvcc(byte[] annexB)
    {
        using var ms = new MemoryStream(annexB.Length + 16);
        Span<byte> len = stackalloc byte[4];
        foreach (var unit in AnnexBUnits(annexB))
        {
            if (unit.Count == 0) continue;
            BinaryPrimitives.WriteUInt32BigEndian(len, (uint)unit.Count);
            ms.Write(len);
            ms.Write(unit);
        }
        return ms.ToArray();
    }

    /// <summary>Empty when the length prefixes do not add up.</summary>
    public static byte[] AvccToAnnexB(byte[] avcc)
    {
        var units = AvccUnits(avcc);
        if (units == null) return Array.Empty<byte>();
        using var ms = new MemoryStream(avcc.Length + 8);
        ReadOnlySpan<byte> startCode = [0, 0, 0, 1];
        foreach (var unit in units)
        {
            ms.Write(startCode);
            ms.Write(unit);
        }
        return ms.ToArray();
    }

    public static bool ContainsIdrAccessUnit(byte[] avcc) =>
        AvccUnits(avcc)?.Exists(u => u.Count > 0 && (u[0] & 0x1F) == 5) ?? false;
}
