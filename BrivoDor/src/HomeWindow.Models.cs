using System;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using BrivoDor.UI;
using WpfApp = System.Windows.Application;
using WpfBrushes = System.Windows.Media.Brushes;
using WpfColor = System.Windows.Media.Color;
using WpfColorConverter = System.Windows.Media.ColorConverter;
using WpfImage = System.Windows.Controls.Image;

namespace BrivoDor
{
    public partial class HomeWindow : Window
    {
        private static readonly TimeSpan ScheduleRefreshInterval = TimeSpan.FromSeconds(60);
        /// <summary>
        /// Matches a full link: a scheme, then "://", a host with no slash, "/s/" and exactly eight
        /// letters or digits, captured as group 1. Because of ^ and $, a trailing slash, query
        /// string or ninth character fails the match.
        /// </summary>
        private static readonly Regex UrlCodeRe = new(@"^[a-zA-Z][a-zA-Z0-9+.\-]*://[^/]+/s/([0-9A-Za-z]{8})$", RegexOptions.Compiled);
        /// <summary>
        /// Same code after a scheme with "s/" where a host would be.
        /// </summary>
        private static readonly Regex SchemeShortCodeRe = new(@"^[a-zA-Z][a-zA-Z0-9+.\-]*://s/([0-9A-Za-z]{8})$", RegexOptions.Compiled);
        /// <summary>
        /// Scheme followed directly by the eight-character code, with no host and no "s/" segment.
        /// </summary>
        private static readonly Regex SchemeBareCodeRe = new(@"^[a-zA-Z][a-zA-Z0-9+.\-]*://([0-9A-Za-z]{8})$", RegexOptions.Compiled);
        /// <summary>
        /// Plain code with no scheme and no capture group, so the whole match is the code.
        /// </summary>
        private static readonly Regex BareCodeRe = new(@"^[0-9A-Za-z]{8}$", RegexOptions.Compiled);


        public sealed class ScheduleItem
        {
            public string Title { get; init; } = "";
            public string Tag { get; init; } = "会议";
            public bool IsMeeting { get; init; }
            public bool Live { get; init; }
            public string Icon { get; init; } = "class";
            public string Meta { get; init; } = "";
            public long SortTs { get; init; }
            public string MeetingNo { get; init; } = "";
            /// <summary>
            /// A schedule row responds to clicks only when MeetingNo is non-empty.
            /// </summary>
            public bool Clickable => MeetingNo.Length > 0;
        }

        /// <summary>一条回看。</summary>
        public sealed partial class ReplayItem
        {
            public int Uid { get; init; }
            public bool CanOpen { get; init; }
            public bool CanRate { get; init; }
            public bool Rated { get; init; }
            public int Score { get; init; }
            public long StartAt { get; init; }
            public long EndAt { get; init; }
            public long LastJoinAt { get; init; }
            public long SortTs { get; init; }
            public bool CanHide { get; init; }
            public bool HasShareLink => ReplayUrl.Length > 0;
            public bool CanDelete => CanHide;
            /// <summary>
            /// Deleting follows CanHide, so a replay with nothing to open, rate or share still
            /// shows actions when CanHide is true.
            /// </summary>
            public bool HasActions => CanOpen || CanRate || HasShareLink || CanDelete;
            /// <summary>封面 CDN 图已接入前不显示占位（不画浅灰缩略块）。</summary>
            public bool HasCover => false;
            public string CoverUrl => "";
        }

        /// <summary>一条待办。</summary>
        public sealed class TodoItem
        {
            /// <summary>
            /// The text properties treat any State other than 1 or 2 as finished. ChipIcon and
            /// ChipStyle single out 3, so a State of 0 shows the finished text with the default
            /// style and the class icon.
            /// </summary>
            private const int STATE_WAIT = 1;
            private const int STATE_RATE = 2;
            private const int STATE_DONE = 3;

            public string LessonId { get; init; } = "";
            public string SkuName { get; init; } = "";
            public string TimeText { get; init; } = "";
            public string InfoText { get; init; } = "";
            public string RoomId { get; init; } = "";
            public string RoomNo { get; init; } = "";
            public string Role { get; init; } = "";
            public bool CanRate { get; set; }
            public string StarText { get; set; } = "";
            public int Star { get; set; }
            public string HostName { get; init; } = "";
            public string ParticipantName { get; init; } = "";
            public int State { get; init; } = STATE_WAIT;
            public string StateText
            {
                get
                {
                    return State switch
                    {
                        STATE_WAIT => "待上课",
                        STATE_RATE => "待评价",
                        _ => "已完成",
                    };
                }
            }
            public string ActionText
            {
                get
                {
                    return State switch
                    {
                        STATE_WAIT => "进入",
                        STATE_RATE => "评价",
                        _ => "",
                    };
                }
            }
            public bool HasAction => State is STATE_WAIT or STATE_RATE;
            public string ChipIcon => State == STATE_DONE ? "check" : "class";
            /// <summary>
            /// With TimeText set, the result is the state label, a middle dot, then the time; an
            /// empty TimeText gives the label alone.
            /// </summary>
            public string SideMeta => TimeText.Length > 0 ? StateText + " · " + TimeText : StateText;
            public string ChipText
            {
                get
                {
                    // In the rating state, a score text wins once rating is off. State 2 with
                    // CanRate false and a non-empty StarText shows that text, and with CanRate
                    // true it shows the rating label. Finished items show their score when they
                    // have one.
                    return State switch
                    {
                        STATE_WAIT => "待上课",
                        STATE_RATE when !CanRate && StarText.Length > 0 => StarText,
                        STATE_RATE => "待评价",
                        _ when StarText.Length > 0 => StarText,
                        _ => "已完成",
                    };
                }
            }
            public string ChipStyle
            {
                get
                {
                    return State switch
                    {
                        STATE_WAIT => "live",
                        STATE_DONE => "done",
                        _ => "default",
                    };
                }
            }
            /// <summary>
            /// True for a host in the rating state who has no score text yet.
            /// </summary>
            public bool HasWaiting => State == STATE_RATE && Role == "HOST" && StarText.Length == 0;
            public bool CanEnter => State == STATE_WAIT;
            public bool CanRateNow => State == STATE_RATE && CanRate;
            public string CardTitle => SkuName.Length > 0 ? SkuName : "课程";
            public bool HasActions => CanEnter || CanRateNow;

            public string StatusText { get; init; } = "";
            public string StatusBrush { get; init; } = "#004B98";
            public string WhenTime { get; init; } = "—";
            public string WhenDay { get; init; } = "";
            public string MetaText { get; init; } = "";
            public string DateBadge { get; init; } = "";
            public string Weekday { get; init; } = "";
            public long StartTs { get; init; }
            public long EndTs { get; init; }

            public TodoItem WithRating(int score, string scoreText) => new()
            {
                LessonId = LessonId,
                SkuName = SkuName,
                TimeText = TimeText,
                InfoText = InfoText,
                RoomId = RoomId,
                RoomNo = RoomNo,
                Role = Role,
                CanRate = false,
                Star = score,
                StarText = scoreText,
                HostName = HostName,
                ParticipantName = ParticipantName,
                State = State,
                StatusText = StatusText,
                StatusBrush = StatusBrush,
                WhenTime = WhenTime,
                WhenDay = WhenDay,
                MetaText = MetaText,
                DateBadge = DateBadge,
                Weekday = Weekday,
                StartTs = StartTs,
                EndTs = EndTs,
            };
        }

        private sealed class ResolvedLink
        {
            public string Server = "";
            public string RoomId = "";
            public string Role = "";
            public long StartTime;
            public long EndTime;
            public long ExpireTime;
            public long PreTime;
            public long DelayTime;
            public string LessonId = "";
            public string ParticipantId = "";
            public string Code = "";
            public string SkuName = "";
            public string HostName = "";
            public long ClassEndAt;
            public long JoinDeadline;
        }

        /// <summary>
        /// Derives from InvalidOperationException, so handlers for that type also catch it.
        /// </summary>
        private sealed class BizApiException : InvalidOperationException
        {
            public int Code { get; }
            public BizApiException(int code, string message) : base(message) => Code = code;
        }
    }
}
