/*
 * Interleaves classroom and meeting entries into one list ordered by timestamp, newest first,
 * using caller-supplied timestamp and key selectors. Each entry is tagged with kind 0 for
 * classroom or 1 for meeting, the list is sorted once, and the tags are then stripped to return
 * the original objects.
 */
namespace BrivoDor;

/// <summary>
/// 「观看回放」合并列表的纯逻辑(按时间戳倒序穿插),拆出来便于 headless 自测。
/// 同刻教室课先于会议,再按键的字典序保证稳定。
/// </summary>
public static class ReplayMergeLogic
{
    /// <typeparam name="TA">教室课类型</typeparam>
    /// <typeparam name="TB">会议类型</typeparam>
    public static List<object> Merge<TA, TB>(
        IReadOnlyList<TA> classroom,
        IReadOnlyList<TB> meetings,
        Func<TA, long> classroomSortTs,
        Func<TA, string> classroomKey,
        Func<TB, long> meetingSortTs,
        Func<TB, string> meetingKey)
    {
        var items = new List<(object Item, long Ts, int Kind, string Key)>(classroom.Count + meetings.Count);
        foreach (var c in classroom)
            items.Add((c!, classroomSortTs(c), 0, classroomKey(c)));
        foreach (var m in meetings)
            items.Add((m!, meetingSortTs(m), 1, meetingKey(m)));

        // A timestamp of zero or below counts as missing. For example, a classroom entry at 200, a
        // meeting at 300 and a meeting at 0 sort as meeting 300, classroom 200, then meeting 0.
        // Two entries without timestamps fall through to the kind and key tiebreaks.
        items.Sort((a, b) =>
        {
            // 有时间戳的倒序(新归档在前);无时间戳的排在后。
            var hasA = a.Ts > 0;
            var hasB = b.Ts > 0;
            if (hasA && hasB)
            {
                if (a.Ts != b.Ts) return b.Ts.CompareTo(a.Ts);
            }
            else
            {
                if (hasA) return -1;
                if (hasB) return 1;
            }

            if (a.Kind != b.Kind) return a.Kind.CompareTo(b.Kind);
            return string.CompareOrdinal(a.Key, b.Key);
        });

        var result = new List<object>(items.Count);
        foreach (var i in items)
            result.Add(i.Item);
        return result;
    }
}
