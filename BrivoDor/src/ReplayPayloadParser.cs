/*
 * Turns replay JSON from the server into typed objects without touching UI or network, using
 * JsonHelp for every field so that missing or wrongly typed fields become empty strings, zero,
 * false or null instead of throwing. Parse walks the full payload top-down: timeline, then each
 * tile with its segments and each segment's variants, then minutes and transcript.
 * ParseAvailability reads the availability and rating answer, and ParseMinutesRefresh reads only
 * the minutes part. Timing fields that must not pass for real offsets go through LongOrNull.
 */
using System.Linq;
using System.Text.Json;

namespace BrivoDor;

/// <summary>
/// 可回放（课程）载荷的纯解析。
/// 输入都只是 JsonElement，不碰界面、不碰网络；仅依赖 System.Text.Json 与 JsonHelp。
/// </summary>
public static class ReplayPayloadParser
{
    // 课程数值字段（时间戳/分支时长）可能缺失或为神秘字符串；缺/坏一律视为
    // 「未知」而非 0，否则老录像会被当成「重叠 0-0」整段丢进偏移段。
    public static long? LongOrNull(JsonElement o, string key)
    {
        // JsonHelp.Long already returns 0 for a missing key, null, a non-numeric string or a
        // fractional number, so one 0 check covers them all; a literal 0 also becomes null, e.g.
        // "durationMs": "abc" and "durationMs": 0 both give null.
        var v = JsonHelp.Long(o, key);
        return v == 0 ? null : v;
    }

    public static ReplayAvailability ParseAvailability(JsonElement o)
    {
        // When rating is absent, Obj gives a default element and every reader returns its empty
        // value, so an unrated lesson gets Score 0, empty texts and no tags.
        var rating = JsonHelp.Obj(o, "rating");
        // Status falls back to "error" when empty, and CanRate stays null when absent so it
        // differs from an explicit false. LastJoinAt, StartAt and EndAt read 0 when missing.
        return new ReplayAvailability
        {
            RoomId = JsonHelp.Str(o, "roomId"),
            LessonId = JsonHelp.Str(o, "lessonId"),
            Status = JsonHelp.Str(o, "status") is { Length: > 0 } st ? st : "error",
            Message = JsonHelp.Str(o, "message"),
            PlayableTiles = JsonHelp.Int(o, "playableTiles"),
            DurationMs = LongOrNull(o, "durationMs"),
            Score = JsonHelp.Int(rating, "score"),
            ScoreText = JsonHelp.Str(rating, "scoreText"),
            RatingTags = JsonHelp.StrArr(rating, "tags"),
            RatingComment = JsonHelp.Str(rating, "comment"),
            HostName = JsonHelp.Str(rating, "hostName"),
            SkuName = JsonHelp.Str(o, "skuName"),
            Role = JsonHelp.Str(o, "role"),
            UserId = JsonHelp.Str(o, "userId"),
            Uid = JsonHelp.Int(o, "uid"),
            LastJoinAt = JsonHelp.Long(o, "lastJoinAt"),
            StartAt = JsonHelp.Long(o, "startAt"),
            EndAt = JsonHelp.Long(o, "endAt"),
            CanRate = JsonHelp.BoolOrNull(o, "canRate"),
            ReplayUrl = JsonHelp.Str(o, "replayUrl"),
            ShareText = JsonHelp.Str(o, "shareText"),
            CanHide = JsonHelp.Bool(o, "canHide"),
            ReplaySource = JsonHelp.Str(o, "replaySource"),
            ConferenceNo = JsonHelp.Str(o, "conferenceNo"),
        };
    }

    public static ReplayPayload Parse(JsonElement d)
    {
        var p = new ReplayPayload
        {
            RoomId = JsonHelp.Str(d, "roomId"),
            LessonId = JsonHelp.Str(d, "lessonId"),
            SkuName = JsonHelp.Str(d, "skuName"),
            RoomName = JsonHelp.Str(d, "roomName"),
            TokenExp = JsonHelp.Long(d, "tokenExp"),
        };
        var tl = JsonHelp.Obj(d, "timeline");
        // Obj returns a default element for non-objects, and the ValueKind check turns that into a
        // null Timeline rather than a timeline of zeros.
        p.Timeline = tl.ValueKind == JsonValueKind.Object ? ParseTimeline(tl) : null;
        // Arr keeps only object entries, so stray numbers or nulls in tiles are dropped rather
        // than becoming blank tiles.
        p.Tiles = JsonHelp.Arr(d, "tiles").ConvertAll(ParseTile);
        var mm = JsonHelp.Obj(d, "minutes");
        p.Minutes = mm.ValueKind == JsonValueKind.Object ? ParseMinutes(mm) : null;
        p.MinutesStatus = JsonHelp.Str(d, "minutesStatus") is { Length: > 0 } mst ? mst : "none";
        // Unlike timeline and minutes, the transcript is always built; from a missing object it
        // has no lines and Count and Chars end up 0.
        p.Transcript = ParseTranscript(JsonHelp.Obj(d, "transcript"));
        p.ReplayUrl = JsonHelp.Str(d, "replayUrl");
        p.ShareText = JsonHelp.Str(d, "shareText");
        return p;
    }

    public static ReplayMinutesRefresh ParseMinutesRefresh(JsonElement d)
    {
        var mm = JsonHelp.Obj(d, "minutes");
        return new ReplayMinutesRefresh
        {
            RoomId = JsonHelp.Str(d, "roomId"),
            Minutes = mm.ValueKind == JsonValueKind.Object ? ParseMinutes(mm) : null,
            MinutesStatus = JsonHelp.Str(d, "minutesStatus") is { Length: > 0 } st ? st : "none",
        };
    }

    private static ReplayMinutes ParseMinutes(JsonElement o) => new()
    {
        ContentMd = JsonHelp.Str(o, "contentMd"),
        GeneratedAtText = JsonHelp.Str(o, "generatedAtText"),
        Model = JsonHelp.Str(o, "model"),
    };

    private static ReplayTranscript ParseTranscript(JsonElement o)
    {
        var t = new ReplayTranscript
        {
            RoomId = JsonHelp.Str(o, "roomId"),
            Count = JsonHelp.Int(o, "count"),
            Chars = JsonHelp.Int(o, "chars"),
        };
        foreach (var rec in JsonHelp.Arr(o, "lines"))
        {
            // OffsetMs uses LongNullable, so an explicit 0 stays a real offset instead of becoming
            // unknown as it would through LongOrNull.
            t.Lines.Add(new ReplayTranscriptLine
            {
                At = JsonHelp.Long(rec, "at"),
                // offsetMs=null 表示「无时间锚」(进行中字幕)，保持可空。
                OffsetMs = JsonHelp.LongNullable(rec, "offsetMs"),
                AtText = JsonHelp.Str(rec, "atText"),
                Role = JsonHelp.Str(rec, "role"),
                Name = JsonHelp.Str(rec, "name"),
                Text = JsonHelp.Str(rec, "text"),
                MsgId = JsonHelp.Str(rec, "msgId"),
            });
        }
        // Positive server counts are kept; otherwise they are rebuilt from the parsed lines, e.g.
        // lines "hi" and "abc" with no count or chars give Count 2 and Chars 5.
        if (t.Count <= 0) t.Count = t.Lines.Count;
        if (t.Chars <= 0) t.Chars = t.Lines.Sum(l => l.Text.Length);
        return t;
    }

    private static ReplayTimeline ParseTimeline(JsonElement o) => new()
    {
        Version = JsonHelp.Int(o, "version"),
        ZeroAtMs = JsonHelp.Long(o, "zeroAtMs"),
        ZeroSource = JsonHelp.Str(o, "zeroSource"),
        DurationMs = LongOrNull(o, "durationMs"),
        MinOffsetMs = JsonHelp.Long(o, "minOffsetMs"),
        Presence = JsonHelp.Arr(o, "presence").ConvertAll(p => new ReplayPresence
        {
            Participant = JsonHelp.Str(p, "participant"),
            Role = JsonHelp.Str(p, "role"),
            RoleLabel = JsonHelp.Str(p, "roleLabel"),
            Uid = JsonHelp.Int(p, "uid"),
            JoinMs = JsonHelp.Long(p, "joinMs"),
            LeaveMs = JsonHelp.Long(p, "leaveMs"),
            Open = JsonHelp.Bool(p, "open"),
        }),
        ScreenSessions = JsonHelp.Arr(o, "screenSessions").ConvertAll(s => new ReplayScreenSpan
        {
            SessionId = JsonHelp.Str(s, "sessionId"),
            StartMs = JsonHelp.Long(s, "startMs"),
            EndMs = JsonHelp.Long(s, "endMs"),
            Source = JsonHelp.Str(s, "source"),
        }),
        Warnings = JsonHelp.StrArr(o, "warnings"),
    };

    private static ReplayTile ParseTile(JsonElement o) => new()
    {
        Role = JsonHelp.Str(o, "role"),
        Label = JsonHelp.Str(o, "label"),
        Segments = JsonHelp.Arr(o, "segments").ConvertAll(ParseSegment),
        PlayableCount = JsonHelp.Int(o, "playableCount"),
    };

    /// <summary>
    /// StartMs, EndMs, OffsetMs and RecStartMs read null when missing, so an old recording gets no
    /// 0-0 span; MtimeMs stays 0 when missing.
    /// </summary>
    private static ReplaySegment ParseSegment(JsonElement o) => new()
    {
        Key = JsonHelp.Str(o, "key"),
        Participant = JsonHelp.Str(o, "participant"),
        SessionId = JsonHelp.Str(o, "sessionId"),
        Variants = JsonHelp.Arr(o, "variants").ConvertAll(ParseVariant),
        StartMs = LongOrNull(o, "startMs"),
        EndMs = LongOrNull(o, "endMs"),
        OffsetMs = LongOrNull(o, "offsetMs"),
        Source = JsonHelp.Str(o, "source"),
        RecStartMs = LongOrNull(o, "recStartMs"),
        MtimeMs = JsonHelp.Long(o, "mtimeMs"),
        Playable = JsonHelp.Bool(o, "playable"),
        Primary = JsonHelp.Str(o, "primary"),
        AudioOnly = JsonHelp.Bool(o, "audioOnly"),
    };

    /// <summary>
    /// Variant becomes null instead of "" and UrlSource falls back to "relay". Ready ORs both
    /// flags, so finalized true gives Ready true whether ready is absent or false.
    /// </summary>
    private static ReplayVariant ParseVariant(JsonElement o) => new()
    {
        Kind = JsonHelp.Str(o, "kind"),
        Label = JsonHelp.Str(o, "label"),
        Variant = JsonHelp.Str(o, "variant") is { Length: > 0 } vt ? vt : null,
        ViewUrl = JsonHelp.Str(o, "viewUrl"),
        Size = JsonHelp.Long(o, "size"),
        Finalized = JsonHelp.Bool(o, "finalized"),
        // ready 缺失（老后端）时退回 finalized。
        Ready = JsonHelp.Bool(o, "ready") || JsonHelp.Bool(o, "finalized"),
        Events = JsonHelp.Int(o, "events"),
        RecStartMs = LongOrNull(o, "recStartMs"),
        UploadState = JsonHelp.Str(o, "uploadState"),
        ExpectedSize = JsonHelp.Long(o, "expectedSize"),
        Progress = JsonHelp.Int(o, "progress"),
        DurationMs = JsonHelp.Long(o, "durationMs"),
        UrlSource = JsonHelp.Str(o, "urlSource") is { Length: > 0 } us ? us : "relay",
    };
}
