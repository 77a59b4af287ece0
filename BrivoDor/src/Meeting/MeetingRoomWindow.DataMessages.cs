/*
 * Manages the meeting window's room state: it builds and updates transcript rows, drives the live
 * subtitle overlay, reacts to in-room data messages and rebuilds the grouped member list.
 * Transcript rows are ListBoxItems whose changeable controls are kept in a TranscriptRowRef, so a
 * later update edits them in place. OnDataReceived queues each message onto the window dispatcher
 * and routes it by type to chat, transcript upsert, the mic, video and role policy appliers,
 * member actions, share interruption, meeting extension or ASR state. Applying a role policy
 * updates shared fields such as _role and _captions, then refreshes the controls and rebuilds the
 * member list and member wall.
 */
using System.Runtime.InteropServices;
using FlyleafLib.Controls.WPF;
using MediaPipeNet.Framework;
using Microsoft.Extensions.Logging;
using NordeLix;
using BrivoDor.UI;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Application = System.Windows.Application;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using Clipboard = System.Windows.Clipboard;
using Color = System.Windows.Media.Color;
using CornerRadius = System.Windows.CornerRadius;
using DragDropEffects = System.Windows.DragDropEffects;
using GroupBox = System.Windows.Controls.GroupBox;
using ListBox = System.Windows.Controls.ListBox;
using MessageBox = System.Windows.MessageBox;
using Rectangle = System.Windows.Shapes.Rectangle;
using RichTextBox = System.Windows.Controls.RichTextBox;
using Window = System.Windows.Window;
using WpfColor = System.Windows.Media.Color;
using WpfFontFamily = System.Windows.Media.FontFamily;
using WpfPoint = System.Windows.Point;
using WpfRect = System.Windows.Rect;

namespace BrivoDor.Meeting;

/// <summary>
/// 会议房间窗口:成员列表、转写字幕与房间内数据消息处理。
/// </summary>
public partial class MeetingRoomWindow : Window
{
    /// <summary>创建转写列表行:左侧圆角姓名色块 + 姓名 + 时间戳 + 正文(未定稿时显示“识别中”标签)。</summary>
    private TranscriptRowRef BuildTranscriptRow(MeetingApi.MeetingTranscriptLine line, long at)
    {
        // Row grid has two columns: the auto column holds the 24px initials badge and the star
        // column holds the header and body text.
        Grid row = new()
        {
            Margin = new Thickness(0, 4, 0, 4)
        };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Border avatar = new()
        {
            Width = 24,
            Height = 24,
            CornerRadius = new CornerRadius(8),
            Background = AvatarBrush(line.Name),
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 1, 0, 0),
            Child = new TextBlock
            {
                Text = TranscriptInitials(line.Name),
                FontSize = 12,
                Foreground = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        };
        Grid.SetColumn(avatar, 0);
        row.Children.Add(avatar);
        StackPanel content = new() { Margin = new Thickness(8, 0, 0, 0) };
        Grid head = new();
        // Header columns are the name, the "识别中" tag, a star spacer that pushes the timestamp
        // right, and the timestamp in column 3; column 2 is left empty on purpose.
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        TextBlock name = new()
        {
            Text = line.Name,
            FontSize = 14,
            FontWeight = FontWeights.SemiBold,
            Foreground = TranscriptInk,
            MaxWidth = 160,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(name, 0);
        head.Children.Add(name);
        // The tag shows only while the line is not final; UpdateTranscriptRow applies the same
        // Visibility rule when a later update finalizes the line.
        Border tag = new()
        {
            Background = TranscriptTagBg,
            BorderBrush = TranscriptTagLine,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(5),
            Padding = new Thickness(4, 0, 4, 0),
            Margin = new Thickness(6, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Visibility = line.Final ? Visibility.Collapsed : Visibility.Visible,
            Child = new TextBlock
            {
                Text = "识别中",
                FontSize = 11,
                Foreground = TranscriptTagInk
            }
        };
        Grid.SetColumn(tag, 1);
        head.Children.Add(tag);
        TextBlock ts = new()
        {
            Text = MeetingApi.FormatClock(at),
            FontSize = 12,
            Foreground = TranscriptTimeInk,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(6, 0, 0, 0)
        };
        // Tabular numerals give every clock digit the same width, so the timestamp does not shift
        // sideways as its value changes.
        System.Windows.Documents.Typography.SetNumeralAlignment(ts, FontNumeralAlignment.Tabular);
        Grid.SetColumn(ts, 3);
        head.Children.Add(ts);
        // Body colour follows finality: TranscriptBody while recognizing, TranscriptInk once
        // final, matching the rule in UpdateTranscriptRow.
        TextBlock text = new()
        {
            Text = line.Text,
            FontSize = 15,
            Foreground = line.Final ? TranscriptInk : TranscriptBody,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 2, 0, 0)
        };
        content.Children.Add(head);
        content.Children.Add(text);
        Grid.SetColumn(content, 1);
        row.Children.Add(content);
        ListBoxItem item = new()
        {
            Content = row,
            Padding = new Thickness(8, 0, 8, 0),
            HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch,
            Background = Brushes.Transparent,
            Focusable = false
        };
        // Returns the item together with the four controls that change later, so updates can set
        // them directly without searching the visual tree.
        return new TranscriptRowRef { Item = item, Name = name, Tag = tag, Time = ts, Text = text };
    }

    /// <summary>就地刷新行的文字 / 状态(复用控件,避免重建视觉树)。</summary>
    private static void UpdateTranscriptRow(MeetingTranscriptLineVm vm)
    {
        TranscriptRowRef row = vm.Row;
        // A view model whose row has not been built yet is skipped; this method never creates a
        // row.
        if (row == null) return;
        row.Name.Text = vm.Name;
        row.Text.Text = vm.Text;
        row.Text.Foreground = vm.Final ? TranscriptInk : TranscriptBody;
        row.Tag.Visibility = vm.Final ? Visibility.Collapsed : Visibility.Visible;
        // The time shown comes from the view model's AtShown, which can differ from the at value
        // the row was first built with.
        row.Time.Text = MeetingApi.FormatClock(vm.AtShown);
    }

    /// <summary>姓名色块的首字(取姓名最后两个字,代理字对不截断)。</summary>
    private static string TranscriptInitials(string name)
    {
        // A null name is treated as empty, and an empty or whitespace-only name produces "?".
        string trimmed = (name ?? "").Trim();
        if (trimmed.Length == 0) return "?";
        List<string> chars = [];
        // Text elements are counted instead of chars, so a surrogate pair or a base character with
        // combining marks stays whole. For example, "王小明" yields "小明" and a one-element name such
        // as "A" yields "A".
        TextElementEnumerator elements = StringInfo.GetTextElementEnumerator(trimmed);
        while (elements.MoveNext())
        {
            chars.Add(elements.GetTextElement());
        }
        return chars.Count > 1 ? chars[^2] + chars[^1] : chars[0];
    }

    /// <summary>大屏字幕:本地显示开启且 ASR 开启时显示最新一句识别文字。</summary>
    private void ShowSubtitle(MeetingApi.MeetingTranscriptLine line)
    {
        // Three gates must all pass: the capability, the local subtitle toggle and the room-wide
        // captions flag set by state and role-policy messages.
        if (!_capabilities.Subtitles)
        {
            return;
        }
        if (!_subtitlesOn || !_captions)
        {
            return;
        }
        // A blank line never shows text; a blank final line schedules the overlay to hide after a
        // 1200 delay, while a blank interim line is simply ignored.
        if (line.Text.Trim().Length == 0)
        {
            if (line.Final)
            {
                _liveOverlay?.HideSubtitleAfter(1200);
            }
            return;
        }
        // 懒建覆盖层并即时适配位置与可见性
        if (_liveOverlay == null || !_liveOverlay.IsVisible || _localSharing)
        {
            // This runs when the overlay is missing or hidden, and on every line while the local
            // user is sharing, so position and visibility are rechecked each time during a share.
            EnsureLiveOverlay();
            UpdateLiveOverlayPosition();
            UpdateLiveOverlayVisibility();
        }
        // If the overlay is still not visible after that attempt, the line is only logged and is
        // dropped, not queued for later.
        if (_liveOverlay == null || !_liveOverlay.IsVisible)
        {
            NordeLixLog.D($"meeting subtitle: 字幕层不可见,本句丢弃 final={line.Final} chars={line.Text.Trim().Length}");
            return;
        }
        if (line.Final)
        {
            NordeLixLog.D($"meeting subtitle: show final chars={line.Text.Trim().Length}");
        }
        _liveOverlay.ShowSubtitle(line.Name, line.Text, line.Final);
    }

    private void OnDataReceived(string type, JsonElement root, string sender)
    {
        // Every branch runs inside this queued callback on the window's dispatcher, so each branch
        // can touch controls and fields; a return inside a case leaves only this lambda.
        Dispatcher.BeginInvoke(() =>
        {
            switch (type)
            {
                case "chat":
                    // Chat whose uid matches the local user is skipped, and chat with blank text
                    // is not appended.
                    if (ValueText(root, "uid") == _join.Uid.ToString()) return;
                    string senderName = ValueText(root, "name");
                    string text = ValueText(root, "text");
                    if (text.Trim().Length > 0)
                    {
                        AppendChat(senderName, text, false);
                    }
                    break;
                case "transcript":
                    MeetingApi.MeetingTranscriptLine speech = new(
                        ValueText(root, "msgId"),
                        ValueInt(root, "uid"),
                        ValueText(root, "name"),
                        ValueText(root, "text"),
                        ValueBool(root, "final"),
                        ValueLong(root, "at"),
                        ValueText(root, "atText"));
                    // Blank interim lines are dropped, but a blank final line still goes through
                    // so an existing line can be finalized.
                    if (speech.Text.Trim().Length > 0 || speech.Final)
                    {
                        UpsertTranscript(speech, true);
                    }
                    break;
                case "video-policy":
                    MeetingApi.MeetingVideoPolicy video = MeetingApi.ParseVideoPolicy(root);
                    ApplyVideoPolicy(video);
                    break;
                case "mic-policy":
                    // The mic policy is applied first, which may already switch the mic off, and
                    // then the targeted action is handled.
                    MeetingApi.MeetingMicPolicy mic = MeetingApi.ParseMicPolicy(root);
                    ApplyMicPolicy(mic);
                    string action = ValueText(root, "action");
                    string target = ValueText(root, "target");
                    // "allow" targeting the local uid turns the mic on. "revoke" targeting the
                    // local uid, or "mute_all" when the local user is not a manager, turns it off.
                    if (action == "allow" && target == _join.Uid.ToString() && _engine != null)
                    {
                        _engine.SetMicEnabled(true); // 主持人允许 → 自动开麦
                    }
                    else if ((action == "revoke" && target == _join.Uid.ToString()) || (action == "mute_all" && !IsManager))
                    {
                        _engine?.SetMicEnabled(false); // 主持人(全部)静音
                    }
                    break;
                case "role-policy":
                    MeetingApi.MeetingRolePolicy rolePolicy = MeetingApi.ParseRolePolicy(root);
                    // A policy that fails to parse, so comes back null, is ignored and the current
                    // role state is kept.
                    if (rolePolicy != null) ApplyRolePolicy(rolePolicy);
                    break;
                case "member-action":
                    string memberAction = ValueText(root, "action");
                    string handoffName = ValueText(root, "text");
                    if (memberAction == "removed")
                    {
                        // Removal closes the window with the server-supplied text when present,
                        // otherwise with the default message.
                        CloseWith(handoffName.Length > 0 ? handoffName : "你已被移出会议");
                    }
                    else if (memberAction == "stop-share" && _localSharing)
                    {
                        // Runs only while the local user is sharing. The flag is cleared before
                        // the UI refresh calls so that they see sharing as ended.
                        _engine?.StopScreenShare();
                        _localSharing = false;
                        UninstallAnnotationOverlay();
                        HideMeetingPanelForShareEnd();
                        FinishLocalShareUi();
                        UpdateScreenLayer();
                        UpdateControls();
                        Toast("主持人已停止你的屏幕共享");
                    }
                    else if (memberAction == "unmute-request")
                    {
                        // 收到解除静音请求时弹窗征询
                        string reqName = ValueText(root, "byName");
                        // The modal prompt blocks this dispatcher callback until answered. The
                        // reply carries the requestId so the request and its answer can be
                        // matched.
                        MessageBoxResult res = MessageBox.Show(this,
                            reqName + " 请求解除你的静音,是否同意?", "解除静音请求",
                            MessageBoxButton.YesNo, MessageBoxImage.Question);
                        string answer = res == MessageBoxResult.Yes ? "unmute_accept" : "unmute_decline";
                        MeetingApi.MemberActionAsync(_join.Meeting.MeetingNo, _join.Token, answer, "", "", ValueText(root, "requestId"));
                    }
                    else if (handoffName.Length > 0)
                    {
                        // Any other action with text shows that text as a toast, including
                        // role-change actions, which also refresh the policy below.
                        Toast(handoffName);
                    }
                    // This check sits outside the if-chain, so these actions re-fetch the role
                    // policy whatever the branches above did.
                    if (memberAction is "role-changed" or "became-host" or "reclaimed-host")
                    {
                        RefreshRolePolicyAsync();
                    }
                    break;
                case "screen-interrupt":
                    string interrupter = ValueText(root, "by");
                    // A screen-interrupt sent by the local uid itself is ignored; otherwise the
                    // local share is stopped with the same steps as a host stop.
                    if (_localSharing && interrupter != _join.Uid.ToString())
                    {
                        _engine?.StopScreenShare();
                        _localSharing = false;
                        UninstallAnnotationOverlay();
                        HideMeetingPanelForShareEnd();
                        FinishLocalShareUi();
                        UpdateScreenLayer();
                        UpdateControls();
                        Toast("你的屏幕共享已被其他参会人打断");
                    }
                    break;
                case "meeting-extended":
                    long prevEnd = _endAt;
                    long newEnd = ValueLong(root, "endAt");
                    long serverNow = ValueLong(root, "serverTime");
                    // serverTime is in seconds and the offset is in milliseconds. Example:
                    // serverNow 2000 gives 2000000, and a local time of 1999400 ms gives an offset
                    // of +600.
                    if (serverNow > 0) _serverOffsetMs = serverNow * 1000 - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                    // Only a positive endAt replaces the end time. The three end markers are reset
                    // so reminders and prompts can fire again for the new end time.
                    if (newEnd > 0) _endAt = newEnd;
                    _endNotifiedFor = 0;
                    _endPromptedFor = 0;
                    _endDeclinedFor = 0;
                    string extendedBy = ValueText(root, "by");
                    // The toast appears only when the end moved later and someone else extended
                    // it. Example: byRole "host" with minutes 30 gives "主持人已延长会议 30 分钟" plus the
                    // new clock; an unknown role gives the generic wording.
                    if (newEnd > prevEnd && extendedBy != _join.Uid.ToString())
                    {
                        int extendedMinutes = ValueInt(root, "minutes");
                        string extendedWho = ValueText(root, "byRole") switch { "admin" => "管理员", "host" => "主持人", _ => "" };
                        string head = extendedMinutes > 0 ? $"已延长会议 {extendedMinutes} 分钟" : "已延长会议";
                        Toast(extendedWho.Length > 0 ? extendedWho + head + "，新的结束时间 " + EndClock(newEnd) : "会议已延时，新的结束时间 " + EndClock(newEnd));
                    }
                    break;
                case "state":
                    // asr is applied only when it is a JSON boolean; a missing asr or any other
                    // value kind leaves the captions flag unchanged.
                    if (root.TryGetProperty("asr", out JsonElement asrElement) && asrElement.ValueKind is JsonValueKind.True or JsonValueKind.False)
                    {
                        _captions = asrElement.GetBoolean();
                        if (!_captions)
                        {
                            _liveOverlay?.HideSubtitle();
                        }
                        UpdateControls();
                    }
                    break;
            }
        });
    }

    /// <summary>服务端广播最新角色策略后,本地立刻就地应用。</summary>
    private void ApplyRolePolicy(MeetingApi.MeetingRolePolicy policy)
    {
        // The previous role is captured before it is overwritten so that a change can be detected
        // for the toast.
        string previousRole = _role;
        _rolePolicy = policy;
        _role = policy.SelfRole;
        _recording = policy.Recording;
        _captions = policy.Captions;
        _allowMultiDevice = policy.AllowMultiDevice;
        if (!_captions)
        {
            _liveOverlay?.HideSubtitle();
        }
        // The engine is told the local role on every policy, even when it did not change.
        _engine?.SetLocalRole(_role);
        // The toast needs both a real role change and a live engine. Example: participant to
        // "host" shows the host message, and a change to any other role shows the generic one.
        if (previousRole != _role && _engine != null)
        {
            Toast(_role == "host" ? "你已成为会议主持人" : _role == "admin" ? "你已被设为管理员" : "你的角色已变更");
        }
        // Controls are refreshed first, then the member list and wall are rebuilt so role badges
        // and ordering reflect the new policy.
        UpdateControls();
        RebuildMembers();
        RebuildMemberWall(false);
    }

    private void ApplyMicPolicy(MeetingApi.MeetingMicPolicy policy)
    {
        _micLocked = policy.Locked;
        _micCanSpeak = policy.CanSpeak;
        // Managers keep their mic even when the policy forbids speaking; other users with the mic
        // on are muted.
        if (!policy.CanSpeak && _micOn && !IsManager)
        {
            _engine?.SetMicEnabled(false);
        }
        UpdateControls();
    }

    private void ApplyVideoPolicy(MeetingApi.MeetingVideoPolicy policy)
    {
        if (policy == null)
        {
            return;
        }
        // When video is disabled, standby is cleared; otherwise standby follows the policy's
        // Standby flag.
        if (!policy.Enabled)
        {
            _engine?.SetStandby(false);
            return;
        }
        _engine?.SetStandby(policy.Standby);
    }

    private async Task RefreshRolePolicyAsync()
    {
        try
        {
            // Fetched policies are applied through the dispatcher queue; a null result changes
            // nothing, and failures are only logged.
            MeetingApi.MeetingRolePolicy? policy = await MeetingApi.GetRolePolicyAsync(_join.Meeting.MeetingNo, _join.Token);
            if (policy != null)
            {
                Dispatcher.BeginInvoke(() => ApplyRolePolicy(policy));
            }
        }
        catch (Exception ex)
        {
            NordeLixLog.D("meeting role: " + ex.Message);
        }
    }

    private void RebuildMembers()
    {
        // Thumbnail identities are compared ordinally so the signature and the Contains checks
        // match exactly.
        HashSet<string> thumbnailIdentities = new(VisibleThumbnailIdentities(), StringComparer.Ordinal);
        // Camera-intent members come first; within each group the order is host 0, admin 1, local
        // 2, speaking 3, hand raised 4, others 5, and ties keep the original Humans order.
        List<MeetingLiveKitEngine.ParticipantInfo> ordered = Humans
            .Select((p, index) => (p, index))
            .OrderBy(x => CameraIntent(x.p) ? 0 : 1)
            .ThenBy(x => RosterPriority(x.p))
            .ThenBy(x => x.index)
            .Select(x => x.p)
            .ToList();
        // 成员签名(缩略图 + 身份/状态)未变时只就地刷新行,不重建列表。
        string signature = (thumbnailIdentities.Count > 0 ? "t:" + string.Join(",", thumbnailIdentities.OrderBy(x => x, StringComparer.Ordinal)) : "t:-") + "|"
            + string.Join("|", ordered.OrderBy(p => p.Identity, StringComparer.Ordinal).Select(p => $"{p.Identity}:{CameraIntent(p)}:{HasVideo(p)}:{p.Standby}:{RoleOf(p)}:{_sharePinned.Contains(p.Identity)}:{DeviceOf(p)?.Kind}:{DeviceOf(p)?.Label}"));
        // The signature sorts members by identity and leaves out speaking and hand state, so
        // changes only to those keep the old row order and go through the in-place refresh. The
        // item count check forces a build when the list is empty.
        if (signature == _memberSignature && MembersList.Items.Count > 0)
        {
            RefreshMemberRows();
            RefreshFloatingPanelData();
            return;
        }
        _memberSignature = signature;
        // Member video hosts are detached before the items are cleared, and SyncMemberHosts
        // reattaches them once the new rows exist.
        DetachAllMemberHosts();
        MembersList.Items.Clear();
        // Members are split into two groups, each under a header with its count; an empty group
        // gets no header.
        List<MeetingLiveKitEngine.ParticipantInfo> withVideo = ordered.Where(CameraIntent).ToList();
        List<MeetingLiveKitEngine.ParticipantInfo> others = ordered.Where(p => !CameraIntent(p)).ToList();
        if (withVideo.Count > 0)
        {
            AddMemberHeader("视频已开", withVideo.Count, "cam");
            foreach (MeetingLiveKitEngine.ParticipantInfo p in withVideo)
            {
                // Only camera-intent members can get a thumbnail, and only if their identity is in
                // the visible thumbnail set.
                AddMemberRow(p, thumbnailIdentities.Contains(p.Identity));
            }
        }
        if (others.Count > 0)
        {
            AddMemberHeader("其他成员", others.Count, "users");
            foreach (MeetingLiveKitEngine.ParticipantInfo p in others)
            {
                AddMemberRow(p, false);
            }
        }
        // With no humans, only a non-interactive placeholder row is added.
        if (Humans.Count == 0)
        {
            MembersList.Items.Add(new ListBoxItem
            {
                Content = new System.Windows.Controls.TextBlock
                {
                    Text = "等待成员加入…",
                    FontSize = 14,
                    Margin = new Thickness(8, 14, 8, 8),
                    Foreground = new SolidColorBrush(Color.FromRgb(0x5B, 0x6F, 0x83))
                },
                IsHitTestVisible = false,
                Focusable = false
            });
        }
        // Host sync runs after all rows exist; clipping is queued on the dispatcher to run after
        // the current work.
        SyncMemberHosts();
        // 列表重建后刷新一次成员视频的裁剪
        Dispatcher.BeginInvoke(UpdateMemberHostClipping);
        RefreshFloatingPanelData();
    }

    /// <summary>同一成员身份下就地刷新姓名/状态/麦克,保留正在滚动的成员列表。</summary>
    private void RefreshMemberRows()
    {
        // OfType and the Tag check skip header and placeholder items; rows whose participant has
        // left are left untouched.
        foreach (ListBoxItem container in MembersList.Items.OfType<ListBoxItem>())
        {
            if (container.Tag is not MemberRowRef row) continue;
            MeetingLiveKitEngine.ParticipantInfo? participant = Humans.FirstOrDefault(x => x.Identity == row.Identity);
            if (participant == null) continue;
            row.Name.Text = DisplayName(participant);
            row.Status.Text = MemberStatus(participant, RoleOf(participant));
            if (row.MicIcon != null)
            {
                // Muted shows the mic-off icon in red, otherwise the mic icon in teal; a new brush
                // is created on each refresh.
                row.MicIcon.Icon = participant.MicMuted ? "mic-off" : "mic";
                row.MicIcon.Foreground = new SolidColorBrush(participant.MicMuted ? Color.FromRgb(0xDE, 0x5A, 0x4B) : Color.FromRgb(0x12, 0xA5, 0x94));
            }
        }
    }

    /// <summary>成员列表排序优先级:主持人/管理员/本人居前,发言者与举手者次之。</summary>
    private int RosterPriority(MeetingLiveKitEngine.ParticipantInfo p)
    {
        // The role is taken from the policy when present; otherwise the local member uses _role
        // and others count as "participant".
        string role = _rolePolicy?.RoleOf(p.UserId) ?? (p.IsLocal ? _role : "participant");
        return role switch
        {
            "host" => 0,
            "admin" => 1,
            _ when p.IsLocal => 2,
            _ when p.IsSpeaking => 3,
            _ when p.Hand => 4,
            _ => 5
        };
    }

    private void AddMemberHeader(string title, int count, string icon)
    {
        // The title panel and the count share one grid cell; the count is right-aligned, so the
        // two sit at opposite ends.
        Grid header = new()
        {
            Height = 32,
            Margin = new Thickness(4, 8, 4, 0)
        };
        StackPanel titlePanel = new()
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center
        };
        titlePanel.Children.Add(new InClassIcon { Icon = icon, Width = 14, Height = 14, VerticalAlignment = VerticalAlignment.Center, Foreground = new SolidColorBrush(Color.FromRgb(0x5B, 0x6F, 0x83)) });
        titlePanel.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = title,
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(Color.FromRgb(0x5B, 0x6F, 0x83)),
            Margin = new Thickness(6, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        });
        header.Children.Add(titlePanel);
        header.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = count.ToString(),
            FontSize = 12,
            Foreground = new SolidColorBrush(Color.FromRgb(0x9E, 0xA8, 0xB2)),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center
        });
        // Headers are not hit-testable or focusable, so they cannot be selected or clicked.
        MembersList.Items.Add(new ListBoxItem
        {
            Content = header,
            IsHitTestVisible = false,
            Focusable = false,
            Padding = new Thickness(0)
        });
    }
}
