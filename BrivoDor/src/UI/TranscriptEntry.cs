/*
 * Plain display item for one line of a replayed chat log; the avatar defaults to a light brush and
 * a question-mark initial.
 */
using System.Windows.Media;

namespace BrivoDor.UI;

/// <summary>课堂复盘「聊天记录（ClassroomReplay.TabChat）」的数据项。</summary>
public sealed class TranscriptEntry
{
    public string Name { get; init; } = "";
    public string Text { get; init; } = "";
    public string TimeText { get; init; } = "";
    public string Initial { get; init; } = "?";
    public Brush AvatarBrush { get; init; } = new SolidColorBrush(Color.FromRgb(0xDC, 0xEB, 0xF6));
}
