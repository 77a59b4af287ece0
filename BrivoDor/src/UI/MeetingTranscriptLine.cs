/*
 * Mutable record of one in-meeting chat line keyed by message id. Row points at the controls that
 * render the line once a list row exists and stays null until then.
 */
using System.Windows.Controls;

namespace BrivoDor.UI;

/// <summary>会中聊天明细行：按 msg_id 维护，UI 行为其视图。</summary>
public sealed class MeetingTranscriptLineVm
{
    public required string MsgId;
    public required int Uid;
    public required string Name;
    public string Text = "";
    public bool Final;
    public long At;
    public long AtShown;
    public TranscriptRowRef? Row;
}

public sealed class TranscriptRowRef
{
    public required ListBoxItem Item;
    public required TextBlock Name;
    public required Border Tag;
    public required TextBlock Time;
    public required TextBlock Text;
}
