/*
 * Display item for one member in the side panel; the avatar initial and the camera icon, colour
 * and dot are all derived from Name and CameraOn.
 */
using System.Windows;
using System.Windows.Media;

namespace BrivoDor.UI;

/// <summary>课堂侧边栏（PanelFinal 风格）的成员条目（带开摄像头状态）。</summary>
public sealed class PanelMemberEntry
{
    public string Name { get; init; } = "";
    public string RoleText { get; init; } = "";
    public bool CameraOn { get; init; }
    public bool IsSelf { get; init; }
    /// <summary>首字，用于头像圆圈。</summary>
    public string Initial => Name.Length > 0 ? Name.Substring(0, 1) : "?";
    // PanelFinal 摄像头指示：视频图标颜色 + 开摄圆点
    public string CameraIcon => CameraOn ? "cam" : "cam-off";
    /// <summary>
    /// A new brush is created on every read, so each binding gets its own instance.
    /// </summary>
    public Brush CameraBrush => CameraOn
        ? new SolidColorBrush(Color.FromRgb(0x12, 0xA5, 0x94))
        : new SolidColorBrush(Color.FromRgb(0xB4, 0xBE, 0xCD));
    /// <summary>
    /// Collapsed, unlike Hidden, takes the dot out of layout when the camera is off.
    /// </summary>
    public Visibility CameraDotVisibility => CameraOn ? Visibility.Visible : Visibility.Collapsed;
    public Brush AvatarBrush { get; init; } = new SolidColorBrush(Color.FromRgb(0xDC, 0xEB, 0xF6));
    public Brush AvatarForeground { get; init; } = new SolidColorBrush(Color.FromRgb(0x3C, 0x5E, 0x78));
}
