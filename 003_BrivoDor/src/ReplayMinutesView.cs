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
