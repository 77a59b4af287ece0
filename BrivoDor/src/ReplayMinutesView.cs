/*
 * Holds plain data for the summary page. ReplayMinutesView carries a state, a kicker and a
 * message, with IsReady derived from State. ReplayInfoRow is an immutable key/value pair.
 */
namespace BrivoDor;

/// <summary>会议纪要页各状态的标题文案 —— 留在内核里,无 UI 的脚本也能直接校验。</summary>
public sealed class ReplayMinutesView
{
    public ReplayMinutesState State;
    public bool IsReady => State == ReplayMinutesState.Ready;
    public string Kicker = "AI 纪要 · 自动生成";
    public string Message = "";
}

/// <summary>右栏资料的一行:标签/取值。</summary>
public sealed class ReplayInfoRow
{
    public ReplayInfoRow(string key, string value)
    {
        Key = key;
        Value = value;
    }

    public string Key { get; }
    public string Value { get; }
}

/// <summary>回放纪要的处理状态。</summary>
public enum ReplayMinutesState
{
    /// <summary>纪要已生成。</summary>
    Ready,
    /// <summary>处理中。</summary>
    Pending,
    /// <summary>转写失败。</summary>
    Failed,
    /// <summary>本场跳过纪要。</summary>
    Skipped,
    /// <summary>未知 / 尚未加载。</summary>
    None,
}
