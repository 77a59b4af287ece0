/*
 * Declares the side panel's page tabs and the room shell's meeting or classroom mode, both plain
 * enums with no behaviour attached.
 */
using Brushes = System.Windows.Media.Brushes;
using NordeLix;
using BrivoDor.Meeting;
using BrivoDor.Room;
using BrivoDor.Speech;

namespace BrivoDor.UI;

/// <summary>
/// 侧栏面板的页签:消息、成员、转写。
/// </summary>
public enum PanelTab
{
    Messages,
    Members,
    Transcript,
}

/// <summary>
/// 房间外壳当前的模式:会议或课堂。
/// </summary>
public enum RoomShellMode
{
    Meeting,
    Classroom,
}
