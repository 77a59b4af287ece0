/*
 * Keeps a meeting room window's video hosts and floating panels in step with its layout. Size and
 * location changes all funnel into the same overlay, share-bar, chat and warning repositioning
 * steps, and a member-wall resize also rebuilds the wall. Camera streams are bound to and released
 * from native window handles through the engine, which may be absent. Participant data is mapped
 * to member-panel rows, and the host can push the meeting end time out through the meeting API.
 */
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using NordeLix;
using BrivoDor.Chat;
using BrivoDor.UI;

namespace BrivoDor.Meeting;

/// <summary>
/// 腾讯会议式会议室。全屏模式下按 Esc 退出全屏。
/// </summary>
public partial class MeetingRoomWindow : Window
{
    private static readonly Brush TranscriptInk = new SolidColorBrush(Color.FromRgb(15, 38, 56));
    private static readonly Brush TranscriptBody = new SolidColorBrush(Color.FromRgb(91, 111, 131));
    private static readonly Brush TranscriptTimeInk = new SolidColorBrush(Color.FromRgb(143, 160, 174));
    private static readonly Brush TranscriptTagBg = new SolidColorBrush(Color.FromRgb(234, 245, 253));
    private static readonly Brush TranscriptTagLine = new SolidColorBrush(Color.FromRgb(191, 225, 246));
    private static readonly Brush TranscriptTagInk = new SolidColorBrush(Color.FromRgb(0, 75, 152));

    private static readonly Color[] AvatarPalette =
    {
        Color.FromRgb(79, 124, 255),
        Color.FromRgb(122, 92, 255),
        Color.FromRgb(14, 165, 164),
        Color.FromRgb(224, 103, 58),
        Color.FromRgb(194, 77, 142),
        Color.FromRgb(47, 158, 68),
        Color.FromRgb(217, 155, 28),
        Color.FromRgb(91, 107, 140),
    };

    private void OnMemberWallScrollChanged(object? sender, ScrollChangedEventArgs e) => UpdateMemberHostClipping();

    private void OnRoomTimerTick(object? sender, EventArgs e) => OnTick();

    private void OnRoomKeyDown(object? sender, KeyEventArgs e)
    {
        // Esc only acts while fullscreen; it goes through the fullscreen click handler so leaving
        // takes the same path as the button, and marking it handled keeps later handlers in the
        // route from also reacting.
        if (e.Key == Key.Escape && _fullscreen)
        {
            OnFullscreenClick(this, new RoutedEventArgs());
            e.Handled = true;
        }
    }

    private void OnScreenHostHandleReady(object? sender, RoutedEventArgs e)
    {
        // 句柄刚创建，允许重新绑定之前失败（句柄 0）的屏幕流
        if (_activeScreenIdentity.Length > 0)
            _engine?.SetupScreenView(ScreenHost.Handle);
    }

    private void OnScreenHostSizeChangedZoom(object? sender, SizeChangedEventArgs e) => ReapplyShareZoom();

    private void OnScreenHostSizeChangedFit(object? sender, SizeChangedEventArgs e) => FitScreenHost();

    // Late join: the track event can fire before this window exists (and before its
    // controls are loaded). Both binds are idempotent, so re-running them once we
    // actually have a visible HWND + a live engine is what makes late joiners see streams.
    private void RebindCameraStream(string identity, bool local, System.IntPtr hwnd)
    {
        // Returns quietly when there is no engine or no handle yet, so callers may invoke this
        // early and again later without checks.
        if (_engine is null || hwnd == System.IntPtr.Zero) return;
        // The local camera has its own view, while remote cameras are keyed by participant
        // identity.
        if (local) _engine.SetupLocalView(hwnd, true);
        else _engine.SetupCameraView(identity, hwnd, true);
    }

    private void ReleaseCameraStream(string identity, bool local, System.IntPtr hwnd)
    {
        // Same guard as the bind path, so releasing before an engine or handle exists does
        // nothing.
        if (_engine is null || hwnd == System.IntPtr.Zero) return;
        if (local)
            _engine.TeardownLocalView(hwnd);
        else
            _engine.TeardownCameraView(identity, hwnd);
    }

    private double UpdateWallPager(int page, int pageCount, bool compact)
    {
        Stage.SetWallPage(page, pageCount, compact);
        // Read after SetWallPage, so any change that call makes to the reserve is included in the
        // value returned.
        return Stage.WallPagerReserve;
    }

    /// <summary>
    /// Rebinds videos, unlike the resize path, which rebuilds without rebinding.
    /// </summary>
    private void RequestMemberWallRebuild() => RebuildMemberWall(force: true);

    /// <summary>控件占位变化（最大化/还原）后更新覆盖层位置。</summary>
    private void OnHostSizeChanged(object? sender, EventArgs? e)
    {
        UpdateLiveOverlayPosition();
        RepositionShareDock();
        RepositionRemoteShareBar();
        PositionMeetingChatWindow();
        PositionNetworkWarningWindow();
    }

    private void OnChromeSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        UpdateLiveOverlayPosition();
        RepositionShareDock();
        RepositionRemoteShareBar();
        PositionMeetingChatWindow();
        PositionNetworkWarningWindow();
    }

    private void OnMemberWallSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        UpdateLiveOverlayPosition();
        RepositionShareDock();
        RepositionRemoteShareBar();
        PositionMeetingChatWindow();
        PositionNetworkWarningWindow();
        // 尺寸变化（换页/全屏切换）时用最新高度再算一次。
        if (MemberWallScroll.Visibility == Visibility.Visible) RebuildMemberWall(force: false);
    }

    private void OnWindowLocationChanged(object? sender, EventArgs e)
    {
        // Unlike the size handlers, moving the window also refreshes overlay visibility and uses
        // the network-warning update rather than only repositioning it.
        UpdateLiveOverlayPosition();
        UpdateLiveOverlayVisibility();
        RepositionShareDock();
        RepositionRemoteShareBar();
        PositionMeetingChatWindow();
        UpdateNetworkWarningOverlay();
    }

    private PanelMemberEntry ToPanelMemberEntry(MeetingLiveKitEngine.ParticipantInfo p)
    {
        // Any role other than "host" or "admin", including an unknown one, is shown as a plain
        // attendee.
        var role = RoleOf(p);
        return new PanelMemberEntry
        {
            Name = DisplayName(p),
            RoleText = role switch
            {
                "host" => "主持人",
                "admin" => "管理员",
                _ => "参会者",
            },
            CameraOn = HasVideo(p) || CameraIntent(p),
            IsSelf = p.IsLocal,
            AvatarBrush = AvatarBrush(DisplayName(p)),
            AvatarForeground = Brushes.White,
        };
    }

    /// <summary>
    /// True for every identity except the local user's numeric id in string form.
    /// </summary>
    private bool IsOtherIdentity(string id) => id != _join.Uid.ToString();

    private async Task Extend(int minutes)
    {
        // Captured before the await so the toast measures the server's new end against the value
        // the request was sent with.
        var from = _endAt;
        try
        {
            var next = await MeetingApi.ExtendAsync(
                _join.Meeting.MeetingNo, _join.Token, from, minutes);
            _endAt = next;
            // Resets the three end-time markers to 0 so none of them keeps a value from before the
            // extension.
            _endNotifiedFor = _endPromptedFor = _endDeclinedFor = 0;
            // Example: a gap of 900 between next and from gives 15 minutes, while a zero or
            // negative gap is clamped to 0 and gives the generic update toast.
            var extended = Math.Max(0, (int)Math.Round((next - from) / 60d));
            Toast(extended > 0 ? $"会议已延长 {extended} 分钟" : "会议结束时间已更新");
        }
        catch (Exception ex)
        {
            // _endAt is only assigned after success, so a failure leaves the old end time in
            // place.
            ErrorReporter.ReportError("other", "会议延时失败", ex, "meeting");
            Toast("延长失败:" + ex.Message);
        }
    }

    /// <summary>
    /// Holds the same three values that RebindCameraStream and ReleaseCameraStream take.
    /// </summary>
    private readonly record struct HostBinding(string Identity, bool Local, nint Hwnd);

    private sealed record ShareProfile(int Width, int Height, int Fps, int MaxBitrate);

    private sealed record MemberRowRef(string Identity, TextBlock Name, TextBlock Status, InClassIcon MicIcon);
}
