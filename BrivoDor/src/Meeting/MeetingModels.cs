/*
 * Declares the replay view's load states and the meeting list segments.
 */
namespace BrivoDor.Meeting;

/// <summary>回放视图的加载状态。</summary>
public enum MeetingReplayLoadState
{
    Loading,
    Ready,
    LoggedOut,
    Failed,
}

public enum MeetingSegment
{
    Upcoming,
    Hosted,
    Joined,
}
