/*
 * Toolbar button that keeps its Tag and colours in step with its label. ApplyState runs whenever
 * IsDanger or Content changes. Known labels map to fixed tag strings that style triggers can use,
 * and the button is then painted either in the danger state or in the state ClassroomUiMetrics
 * derives from the label.
 */
using System.Windows;
using System.Windows.Controls;

namespace BrivoDor.UI;

/// <summary>
/// 会议底部工具栏按钮。把 IsDanger 依赖属性与按文案映射的状态暴露出来，
/// 让 WPF Style 的触发器颜色/文案绑定生效。
/// IsDanger=true（离开会议）→ DockDanger 红色按钮。
/// 外部可调 SetMicSpeaking(true) 让麦克风按钮脉动。
/// </summary>
public sealed class DockButton : Button
{
    public static readonly DependencyProperty IsDangerProperty =
        DependencyProperty.Register(
            nameof(IsDanger),
            typeof(bool),
            typeof(DockButton),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender,
                (d, _) => ((DockButton)d).ApplyState()));

    public bool IsDanger
    {
        get => (bool)GetValue(IsDangerProperty);
        set => SetValue(IsDangerProperty, value);
    }

    protected override void OnContentChanged(object oldContent, object newContent)
    {
        base.OnContentChanged(oldContent, newContent);
        ApplyState();
    }

    public void SetMicSpeaking(bool speaking) => SpeakingIndicator.SetPulse(this, speaking);

    /// <summary>
    /// 把 mute/camera/share 的文字按钮文案翻译成语义 Tag，
    /// 委托 <see cref="ClassroomUiMetrics.ApplyButtonState"/> 应用背景/前景色。
    /// IsDanger 优先（离开会议）。
    /// </summary>
    private void ApplyState()
    {
        string? label = Content as string;
        // Unknown or non-string content keeps the current Tag, so a Tag set elsewhere survives;
        // for example, Content 静音麦克风 sets Tag to mic.
        object? tag = label switch
        {
            "取消静音" => "mic-off",
            "静音麦克风" => "mic",
            "打开摄像头" => "cam-off",
            "关闭摄像头" => "cam",
            "停止共享" => "stopshare",
            "屏幕共享" => "share",
            _ => Tag
        };
        Tag = tag;

        // The tag is assigned before this check, so a danger button still carries its semantic
        // tag.
        if (IsDanger)
        {
            ClassroomUiMetrics.ApplyButtonState(this, ClassroomUiMetrics.DockState.Danger);
            return;
        }

        var state = ClassroomUiMetrics.StateForLabel(label);
        ClassroomUiMetrics.ApplyButtonState(this, state);
    }
}
