/*
 * Builds the view models for the home window's replay and meeting cards and handles the buttons on
 * those cards. ReplayItem.FromServer turns a ReplayAvailability into a classroom replay card.
 * MeetingReplayRow.FromServer and MeetingRow.FromServer do the same for PortalReplay and
 * PortalMeeting records. Each builder formats time, duration, room number and counts into text
 * segments joined with " · ". Each button carries its row in Tag. The click handlers read that
 * row, then copy its share text, open the player, or call a hide API. After a hide they remove the
 * matching row from _replayItems or _meetingReplayItems and call RenderReplayList.
 */
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using NordeLix;
using BrivoDor.Controls;
using BrivoDor.Meeting;

namespace BrivoDor
{
    public partial class HomeWindow : Window
    {
        public sealed partial class ReplayItem
        {
            /// <summary>
            /// RoomId together with LessonId selects the row to remove from _replayItems after a
            /// delete, and both values are sent to the hide APIs.
            /// </summary>
            public string RoomId { get; init; } = "";
            public string LessonId { get; init; } = "";
            /// <summary>接口 skuName。</summary>
            public string SkuName { get; init; } = "";
            /// <summary>回放卡片展示标题；优先用服务端返回的课程名。</summary>
            public string CardTitle { get; init; } = "";
            /// <summary>
            /// FromServer always stores either "HOST" or "PARTICIPANT" here, whatever casing the
            /// server used; the delete-by-device call forwards this value.
            /// </summary>
            public string Role { get; init; } = "PARTICIPANT";
            public string RoleLabel { get; init; } = "参会者";
            /// <summary>
            /// FromServer leaves this empty for hosts and fills it with the server user id only for
            /// participants.
            /// </summary>
            public string ParticipantId { get; init; } = "";
            public string TimeText { get; init; } = "";
            public string Status { get; init; } = "";
            public string StatusText { get; init; } = "";
            /// <summary>
            /// Hex colour string bound as a brush; FromServer sets another colour when the entry is
            /// playable and keeps this default otherwise.
            /// </summary>
            public string StatusBrush { get; init; } = "#6B7280";
            /// <summary>时间块：两行分别是时分 & 月日星期。</summary>
            public string WhenTime { get; init; } = "—";
            /// <summary>
            /// Second line of the time block; FromServer fills both lines from the same FmtWhen
            /// result.
            /// </summary>
            public string WhenDay { get; init; } = "";
            /// <summary>副描述：角色 · 时间 · 时长 · N 路回放。原 TimeText 仍保留。</summary>
            public string MetaText { get; init; } = "";
            /// <summary>回放卡片字段：日期徽章和右侧数据摘要。</summary>
            public string DateBadge { get; init; } = "";
            public string Weekday { get; init; } = "";
            public string DurationText { get; init; } = "";
            public string SideMeta { get; init; } = "";
            /// <summary>
            /// Reads "这节课还没评价" until a rating exists; after that, FromServer and WithRating both
            /// prefix the score text with "我的评价:".
            /// </summary>
            public string RatingText { get; init; } = "";
            public string RatingBrush { get; init; } = "#6B7280";
            public string RateButtonText { get; init; } = "评价";
            public List<string> RatingTags { get; init; } = new();
            public string RatingComment { get; init; } = "";
            public string HostName { get; init; } = "";
            /// <summary>合并键：同一房间、同一课次、同一角色视作一组。</summary>
            public string MergeKey { get; init; } = "";
            /// <summary>
            /// The copy-link handler passes ShareText and ReplayUrl to
            /// ReplayShareText.PreferServerOrUrl, which picks between the two.
            /// </summary>
            public string ReplayUrl { get; init; } = "";
            public string ShareText { get; init; } = "";
            public string ReplaySource { get; init; } = "";
            public string ConferenceNo { get; init; } = "";

            /// <summary>
            /// Computed from Status on every read, so the chip follows the raw status code rather
            /// than the localized StatusText.
            /// </summary>
            public string ChipText => ReplayStatusChip.Text(Status);
            public string ChipStyle => ReplayStatusChip.Style(Status);
            /// <summary>
            /// Case-insensitive match; any role other than HOST, including an empty one, maps to
            /// the participant tile.
            /// </summary>
            public string AudioTileRole => Role.Equals("HOST", StringComparison.OrdinalIgnoreCase) ? "host" : "participant";

            /// <summary>
            /// Returns a new item because every property is init-only, so any property added to
            /// ReplayItem must also be copied here or the copy falls back to its default. Rated is
            /// true only when score is 1, 2 or 3, but the rating text, brush and button label
            /// switch to the rated wording for any score. Passing null tags keeps the current list,
            /// and non-null tags are copied into a new list. A null comment keeps the existing
            /// comment.
            /// </summary>
            public ReplayItem WithRating(int score, string scoreText, IEnumerable<string>? tags = null, string? comment = null)
            {
                return new ReplayItem
                {
                    RoomId = RoomId,
                    LessonId = LessonId,
                    SkuName = SkuName,
                    CardTitle = CardTitle,
                    Role = Role,
                    RoleLabel = RoleLabel,
                    ParticipantId = ParticipantId,
                    Uid = Uid,
                    TimeText = TimeText,
                    Status = Status,
                    StatusText = StatusText,
                    StatusBrush = StatusBrush,
                    WhenTime = WhenTime,
                    WhenDay = WhenDay,
                    MetaText = MetaText,
                    DateBadge = DateBadge,
                    Weekday = Weekday,
                    DurationText = DurationText,
                    SideMeta = SideMeta,
                    CanOpen = CanOpen,
                    CanRate = CanRate,
                    Rated = score is >= 1 and <= 3,
                    RatingText = $"我的评价:{scoreText}",
                    RatingBrush = "#004B98",
                    RateButtonText = "修改评价",
                    Score = score,
                    RatingTags = tags == null ? RatingTags : new List<string>(tags),
                    RatingComment = comment ?? RatingComment,
                    HostName = HostName,
                    StartAt = StartAt,
                    EndAt = EndAt,
                    LastJoinAt = LastJoinAt,
                    SortTs = SortTs,
                    MergeKey = MergeKey,
                    ReplayUrl = ReplayUrl,
                    ShareText = ShareText,
                    CanHide = CanHide,
                    ReplaySource = ReplaySource,
                    ConferenceNo = ConferenceNo
                };
            }

            /// <summary>
            /// Maps one server availability record into a card; every time text and SortTs come
            /// from the single timestamp chosen below.
            /// </summary>
            public static ReplayItem FromServer(ReplayAvailability a)
            {
                var isHost = a.Role.Equals("HOST", StringComparison.OrdinalIgnoreCase);
                // For example, status "ok" with PlayableTiles 2 gives "可回放 · 2 路". Any status not
                // listed, including an empty one, falls to the generic "暂时查不到" text.
                var statusText = a.Status switch
                {
                    "ok" => $"可回放 · {a.PlayableTiles} 路",
                    "pending" => "录课上传中",
                    "none" => "录课已清理",
                    "upcoming" => "待上课",
                    "missed" => "未上课",
                    "denied" => "本机无入室记录",
                    _ => "暂时查不到"
                };
                // Prefers the last join time when it is positive; otherwise it uses the scheduled
                // start, so a class never joined is dated and sorted by its start.
                var ts = a.LastJoinAt > 0 ? a.LastJoinAt : a.StartAt;
                var dateText = FmtTs(ts);
                var when = FmtWhen(ts);
                var dayText = FmtDay(ts);
                // TimeText always starts with the role label, then adds the full date only if
                // formatting produced text, then the duration only when DurationMs is set and
                // positive.
                var segments = new List<string> { isHost ? "主持人" : "参会者" };
                if (dateText.Length > 0) segments.Add(dateText);
                if (a.DurationMs is > 0)
                    segments.Add("时长 " + ReplayTimelineLogic.FmtClock(a.DurationMs!.Value));
                // MetaText uses the shorter month-day-time form and adds the playable tile count
                // only when the entry is Ok and has at least one tile.
                var metaSegments = new List<string> { isHost ? "主持人" : "参会者" };
                var mdText = FmtMonthDayHm(ts);
                if (mdText.Length > 0) metaSegments.Add(mdText);
                if (a.DurationMs is > 0)
                    metaSegments.Add("时长 " + ReplayTimelineLogic.FmtClock(a.DurationMs!.Value));
                if (a.Ok && a.PlayableTiles > 0) metaSegments.Add($"{a.PlayableTiles} 路可回放");
                // The title falls back in order: the server course name, then "课堂 · " plus the
                // month-day text, then plain "课堂".
                var cardTitle = a.SkuName.Length > 0
                    ? a.SkuName
                    : mdText.Length > 0 ? "课堂 · " + mdText : "课堂";
                // When SkuName is empty it becomes "课程 " plus LessonId, with RoomId appended only
                // if LessonId is also empty; for example, an empty LessonId with room "r1" gives
                // "课程 r1". CanRate takes the server flag when present; otherwise it is true only
                // for a participant with a non-empty user id. SideMeta drops an empty date instead
                // of leaving a trailing separator.
                return new ReplayItem
                {
                    RoomId = a.RoomId,
                    LessonId = a.LessonId,
                    SkuName = a.SkuName.Length > 0 ? a.SkuName : $"课程 {a.LessonId}{(a.LessonId.Length == 0 ? a.RoomId : "")}",
                    CardTitle = cardTitle,
                    Role = isHost ? "HOST" : "PARTICIPANT",
                    RoleLabel = isHost ? "主持人" : "参会者",
                    ParticipantId = isHost ? "" : a.UserId,
                    Uid = a.Uid,
                    TimeText = string.Join(" · ", segments),
                    Status = a.Status,
                    StatusText = statusText,
                    StatusBrush = a.Ok ? "#004B98" : "#6B7280",
                    WhenTime = when.Time,
                    WhenDay = when.Day,
                    MetaText = string.Join(" · ", metaSegments),
                    DateBadge = dayText.DateText,
                    Weekday = dayText.Weekday,
                    DurationText = a.DurationMs is > 0 ? ReplayTimelineLogic.FmtClock(a.DurationMs!.Value) : "",
                    SideMeta = string.Join(" · ", new[] { isHost ? "主持人" : "参会者", dateText }.Where(s => s.Length > 0)),
                    CanOpen = a.Ok,
                    CanRate = a.CanRate ?? (!isHost && a.UserId.Length > 0),
                    Rated = a.Rated,
                    RatingText = a.Rated ? $"我的评价:{a.ScoreText}" : "这节课还没评价",
                    RatingBrush = a.Rated ? "#004B98" : "#6B7280",
                    RateButtonText = a.Rated ? "修改评价" : "评价",
                    Score = a.Score,
                    RatingTags = a.RatingTags,
                    RatingComment = a.RatingComment,
                    HostName = a.HostName,
                    StartAt = a.StartAt,
                    EndAt = a.EndAt,
                    LastJoinAt = a.LastJoinAt,
                    SortTs = ts,
                    MergeKey = $"c:{a.RoomId}|{a.LessonId}|{(isHost ? "HOST" : "PARTICIPANT")}",
                    ReplayUrl = a.ReplayUrl,
                    ShareText = a.ShareText,
                    CanHide = a.CanHide,
                    ReplaySource = a.ReplaySource,
                    ConferenceNo = a.ConferenceNo
                };
            }
        }

        /// <summary>会议形态回放卡片。卡片结构沿用课堂回放，字段用会议语义。</summary>
        public sealed class MeetingReplayRow
        {
            /// <summary>
            /// MeetingNo is sent to HideReplayAsync and used to find the row to remove; MergeKey
            /// uses its trimmed form.
            /// </summary>
            public string MeetingNo { get; init; } = "";
            /// <summary>
            /// Holds the room number as formatted by MeetingLink.FormatRoomNo, not the raw server
            /// value.
            /// </summary>
            public string DisplayNo { get; init; } = "";
            public string Title { get; init; } = "";
            public string CardTitle { get; init; } = "";
            public string Tag { get; init; } = "会议";
            public string TimeText { get; init; } = "";
            public string MetaText { get; init; } = "";
            public string HostName { get; init; } = "";
            public int ParticipantCount { get; init; }
            public string WhenTime { get; init; } = "—";
            public string WhenDay { get; init; } = "";
            public string RecordingText { get; init; } = "";
            public string ReplayUrl { get; init; } = "";
            public string ShareText { get; init; } = "";
            public string CoverUrl { get; init; } = "";
            public long SortTs { get; init; }
            /// <summary>同一会议取最新一场的合并键。</summary>
            public string MergeKey { get; init; } = "";

            /// <summary>
            /// Meeting replays always show the ended chip, whatever state the server reports.
            /// </summary>
            public string ChipText => "已结束";
            public string ChipStyle => "done";
            public bool HasRecording => RecordingText.Length > 0;
            public bool HasCover => CoverUrl.Length > 0;
            /// <summary>
            /// CanOpen, CanDelete and HasActions all depend only on a non-empty ReplayUrl, so a row
            /// without a URL shows no actions and cannot be deleted.
            /// </summary>
            public bool CanOpen => ReplayUrl.Length > 0;
            public bool CanDelete => CanOpen;
            public bool HasActions => CanOpen;

            /// <summary>
            /// Converts a portal replay record into a card and reads only fields of the record.
            /// </summary>
            public static MeetingReplayRow FromServer(PortalReplay r)
            {
                var timeSegments = new List<string>();
                // Only one time segment is added: the first positive value among end, start and
                // scheduled start, each with its own label.
                if (r.EndedAt > 0) timeSegments.Add("结束 " + FmtTs(r.EndedAt));
                else if (r.StartedAt > 0) timeSegments.Add("开始 " + FmtTs(r.StartedAt));
                else if (r.ScheduledStart > 0) timeSegments.Add("预约 " + FmtTs(r.ScheduledStart));
                // The formatted number feeds both TimeText and MetaText and is skipped in both
                // when it is empty.
                var no = MeetingLink.FormatRoomNo(r.DisplayNo);
                if (no.Length > 0) timeSegments.Add("会议号 " + no);

                var recordingText = "";
                // For example, a record with 2 recordings and a positive duration gives "录制 2 段 ·
                // " followed by the clock text. With zero recordings the text stays empty, and
                // HasRecording is then false.
                if (r.RecordingCount > 0)
                {
                    recordingText = $"录制 {r.RecordingCount} 段";
                    if (r.RecordingDurationMs > 0) recordingText += " · " + ReplayTimelineLogic.FmtClock(r.RecordingDurationMs);
                }

                var metaSegments = new List<string>();
                if (no.Length > 0) metaSegments.Add("会议号 " + no);
                // The "开始于" segment falls back to the scheduled start when the meeting never
                // started.
                var startAt = r.StartedAt > 0 ? r.StartedAt : r.ScheduledStart;
                var startText = FmtMonthDayHm(startAt);
                if (startText.Length > 0) metaSegments.Add("开始于 " + startText);
                if (r.HostName.Length > 0) metaSegments.Add("主持人 " + r.HostName);
                if (r.ParticipantCount > 0) metaSegments.Add(r.ParticipantCount + " 人在线");
                if (r.RecordingCount > 0) metaSegments.Add("回放 " + r.RecordingCount + " 段");
                if (r.RecordingDurationMs > 0) metaSegments.Add("时长 " + ReplayTimelineLogic.FmtClock(r.RecordingDurationMs));
                // The time block and SortTs both use DisplayTs, which is separate from the start
                // and end times used in the texts above.
                var rwhen = FmtWhen(r.DisplayTs);
                // Title keeps the server display title, while CardTitle uses the trimmed raw title
                // and falls back to "会议回放" when that is blank.
                return new MeetingReplayRow
                {
                    MeetingNo = r.MeetingNo,
                    DisplayNo = no,
                    Title = r.DisplayTitle,
                    CardTitle = r.Title.Trim().Length > 0 ? r.Title.Trim() : "会议回放",
                    TimeText = string.Join(" · ", timeSegments),
                    MetaText = string.Join(" · ", metaSegments),
                    HostName = r.HostName,
                    ParticipantCount = r.ParticipantCount,
                    WhenTime = rwhen.Time,
                    WhenDay = rwhen.Day,
                    RecordingText = recordingText,
                    ReplayUrl = MeetingApi.ReplayUrl(r),
                    ShareText = r.ShareText,
                    CoverUrl = r.ReplayCoverUrl,
                    SortTs = r.DisplayTs,
                    MergeKey = "m:" + r.MeetingNo.Trim()
                };
            }
        }

        /// <summary>会议形态卡片：统一承载进行中/预约/已结束，视觉与普通会议卡片一致。</summary>
        public sealed class MeetingRow
        {
            public string MeetingNo { get; init; } = "";
            public string DisplayNo { get; init; } = "";
            public string Title { get; init; } = "";
            public string CardTitle { get; init; } = "";
            public string WhenTime { get; init; } = "—";
            public string WhenDay { get; init; } = "";
            public string MetaText { get; init; } = "";
            /// <summary>
            /// Chip text and style are fixed when the row is built from the status, unlike
            /// ReplayItem, which derives them on each read.
            /// </summary>
            public string ChipText { get; init; } = "";
            public string ChipStyle { get; init; } = "default";
            public string Status { get; init; } = "";
            public string ReplayUrl { get; init; } = "";
            public bool CanOpenMeeting { get; init; }
            public bool CanOpenReplay { get; init; }
            /// <summary>
            /// The card counts as openable if either the live meeting or its replay can be opened.
            /// </summary>
            public bool CanOpen => CanOpenMeeting || CanOpenReplay;
            /// <summary>
            /// Meeting cards never show a cover; these constant members let them bind to the same
            /// card template as replay rows.
            /// </summary>
            public bool HasCover => false;
            public string CoverUrl => "";

            /// <summary>
            /// Uses FmtMeetingWhen for the time block, not the FmtWhen used by the replay rows.
            /// </summary>
            public static MeetingRow FromServer(PortalMeeting m)
            {
                var no = MeetingLink.FormatRoomNo(m.DisplayNo);
                var metaSegments = new List<string>();
                if (no.Length > 0) metaSegments.Add("会议号 " + no);
                if (m.HostName.Length > 0) metaSegments.Add("主持人 " + m.HostName);
                if (m.ParticipantCount > 0) metaSegments.Add(m.ParticipantCount + " 人在线");
                var when = FmtMeetingWhen(m.DisplayTs);
                // CanOpenReplay below needs both the server flag and a non-empty URL from
                // MeetingApi.ReplayUrl.
                var replayUrl = MeetingApi.ReplayUrl(m);
                return new MeetingRow
                {
                    MeetingNo = m.MeetingNo,
                    DisplayNo = no,
                    Title = m.DisplayTitle,
                    CardTitle = m.DisplayTitle,
                    WhenTime = when.Time,
                    WhenDay = when.Day,
                    MetaText = string.Join(" · ", metaSegments),
                    ChipText = MeetingPortalMeetings.StatusText(m.Status),
                    ChipStyle = MeetingPortalMeetings.ChipStyle(m.Status),
                    Status = m.Status,
                    ReplayUrl = replayUrl,
                    CanOpenMeeting = m.CanOpenMeeting,
                    CanOpenReplay = m.CanOpenReplay && replayUrl.Length > 0
                };
            }
        }

        /// <summary>提示与问题反馈里的短说明行。</summary>
        public sealed class ReplayHintRow
        {
            /// <summary>
            /// Display text only; the row has no other state.
            /// </summary>
            public string Text { get; init; } = "";
        }

        /// <summary>
        /// Defaults are 640×480 at 15 fps for both the recording stream and the interactive stream.
        /// </summary>
        private sealed class ClientVideoConfig
        {
            public int RecordWidth = 640;
            public int RecordHeight = 480;
            public int FrameRate = 15;
            public int InteractiveWidth = 640;
            public int InteractiveHeight = 480;
            public int InteractiveFrameRate = 15;
        }

        /// <summary>
        /// Mutable holder for a join outcome: user identity and token with expiry, class end time,
        /// LiveKit details, session id and room context with its token.
        /// </summary>
        private sealed class JoinResult
        {
            public bool Conflict;

            public uint Uid;
            public string UserId = "";
            public string UserRole = "";
            public string UserToken = "";
            public long UserTokenExp;
            public long ClassEndAt;
            public LiveKitClassroomInfo? LiveKit;
            public string SessionId = "";
            public RoomContext? Room;
            public string RoomToken = "";
        }

        /// <summary>
        /// Marking the event handled stops the routed click from bubbling up to parent elements of
        /// the button.
        /// </summary>
        private async void MeetingReplayCopyLink_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            // Returns silently when the button's Tag is not a meeting replay row.
            if ((sender as Button)?.Tag is not MeetingReplayRow item) return;
            await CopyReplayLinkAsync(ReplayShareText.PreferServerOrUrl(item.ShareText, item.ReplayUrl));
        }

        private async void MeetingReplayDelete_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            var item = (sender as Button)?.Tag as MeetingReplayRow;
            // Stops early when the row has no replay URL or the user declines the confirmation.
            if (item == null || !item.CanDelete) return;
            if (!ConfirmDeleteReplay()) return;
            try
            {
                // The server hide runs first, and the local list changes only after it succeeds,
                // so a failed call leaves the card in place.
                await MeetingApi.HideReplayAsync(item.MeetingNo, MeetingAccountStore.Token);
                // Removes only the first row with the same MeetingNo, then redraws the list.
                var existing = _meetingReplayItems.FirstOrDefault(r => r.MeetingNo == item.MeetingNo);
                if (existing != null) _meetingReplayItems.Remove(existing);
                RenderReplayList();
                ShowHomeToast("已删除");
            }
            catch (MeetingApiException ex)
            {
                // API errors show the server's own message to the user.
                NordeLixLog.D($"meeting replay hide failed: no={item.MeetingNo} code={ex.Code} {ex.Message}");
                ShowHomeToast(ex.Message);
            }
            catch (Exception ex)
            {
                // Any other failure is logged and shows a generic retry message.
                NordeLixLog.D($"meeting replay hide failed: no={item.MeetingNo} {ex.Message}");
                ShowHomeToast("删除失败，请稍后重试");
            }
        }

        private async void ReplayCopyLink_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            // Same flow as the meeting copy handler, but for classroom replay cards.
            if ((sender as Button)?.Tag is not ReplayItem item) return;
            await CopyReplayLinkAsync(ReplayShareText.PreferServerOrUrl(item.ShareText, item.ReplayUrl));
        }

        private async void ReplayDelete_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            var item = (sender as Button)?.Tag as ReplayItem;
            // Only rows the server marked as hideable can be deleted.
            if (item == null || !item.CanHide) return;
            if (!ConfirmDeleteReplay()) return;
            // Read before the try block so the catch can still reach the identity used.
            var identity = ReplayIdentityStore.Latest();
            // Deletion goes by user only in "user" mode with a stored identity; otherwise it falls
            // back to the device path.
            var byUser = _replayMode == "user" && identity != null;
            try
            {
                var accountToken = MeetingAccountStore.Token;
                // The user path sends the identity token, room and lesson. The device path instead
                // sends the device id, role and Uid. Both also pass the account token.
                if (byUser)
                    await ReplayApi.HideByUserAsync(identity!.Token, item.RoomId, item.LessonId, accountToken);
                else
                    await ReplayApi.HideByDeviceAsync(DeviceId(), item.RoomId, item.Role, item.Uid, item.LessonId, accountToken);
                // Matches on room, lesson and role, so another role's row for that lesson stays.
                var existing = _replayItems.FirstOrDefault(r => r.RoomId == item.RoomId && r.LessonId == item.LessonId && r.Role == item.Role);
                if (existing != null) _replayItems.Remove(existing);
                RenderReplayList();
                ShowHomeToast("已删除");
            }
            catch (ReplayApiException ex)
            {
                // When the error code is 30022 and an identity exists, that identity is removed
                // from the store. This happens even when the delete went by device.
                if (ex.Code == 30022 && identity != null) ReplayIdentityStore.Remove(identity.UserId);
                NordeLixLog.D($"replay hide failed: roomId={item.RoomId} code={ex.Code} {ex.Message}");
                ShowHomeToast(ex.Message);
            }
            catch (Exception ex)
            {
                // Failures other than ReplayApiException leave the identity store unchanged.
                NordeLixLog.D($"replay hide failed: roomId={item.RoomId} {ex.Message}");
                ShowHomeToast("删除失败，请稍后重试");
            }
        }

        /// <summary>
        /// Unlike the other button handlers, this one does not mark the event handled before
        /// opening the player.
        /// </summary>
        private async void ReplayOpen_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as Button)?.Tag is not ReplayItem item) return;
            await OpenReplayPlayerAsync(item);
        }
    }
}
