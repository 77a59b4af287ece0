using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Color = System.Windows.Media.Color;
using MediaBrush = System.Windows.Media.Brush;
using MediaBrushes = System.Windows.Media.Brushes;
using MediaColor = System.Windows.Media.Color;
using Brushes = System.Windows.Media.Brushes;
using BrivoDor.Room;

namespace BrivoDor.Overlay;

/// <summary>
/// 屏幕分享所在的场景类别:教室或会议。
/// </summary>
public enum RoomShareDockKind
{
    /// <summary>教室内分享。</summary>
    Classroom,

    /// <summary>会议内分享。</summary>
    Meeting,
}
