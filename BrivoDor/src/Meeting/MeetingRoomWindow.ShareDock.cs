/*
 * Keeps the overlay windows that appear around a screen share in step with meeting state: the
 * capped strip of camera tiles, the control capsule over a remote presenter's stage, member-card
 * camera hosts and the chat overlay that sits over the shared region. RebuildShareDock picks
 * participants through ChosenShareParticipants, fills the dock, then calls RepositionShareDock and
 * SyncDockHosts. SyncDockHosts and SyncMemberHosts bind or release engine video views through
 * AttachCameraHost and DetachCameraHost, and each pair shares a host-to-binding dictionary.
 * UpdateShareDanmaku drives an Idle, Probing, Safe or Unsafe state with a session counter.
 * RunShareDanmakuProbeAsync checks that counter after every await, so a probe that has been
 * overtaken cannot write its result.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using NordeLix;
using BrivoDor.Chat;
using BrivoDor.Localization;
using BrivoDor.UI;

namespace BrivoDor.Meeting
{
    public partial class MeetingRoomWindow
    {
        /// <summary>共享时把视频瓦片集收束为至多 <see cref="MaxDockTiles"/> 路：被动钉选优先，其余按入座时序 CamAt 升序补足；
        /// 钉选失活即释放。显示顺序按 CamAt 升序（最早入座在前）。</summary>
        private void RebuildShareDock()
        {
            // The dock can still be null after this call, and then nothing below runs.
            EnsureVideoDock();
            if (_videoDock == null) return;
            // When sharing stops, SyncDockHosts builds an empty target set, so it releases every
            // dock camera binding.
            if (!IsSharing) { _videoDock.HideDock(); SyncDockHosts(); return; }
            int maxTiles = MaxDockTiles();
            // With one or two humans the camera filter is skipped, so everyone gets a tile even
            // with the camera off.
            List<MeetingLiveKitEngine.ParticipantInfo> visible =
                ChosenShareParticipants(maxTiles, Humans.Count <= 2);
            // 释放已离开或不再开摄像头的钉选
            _sharePinned.RemoveWhere(id => !Humans.Any(p => p.Identity == id && CameraIntent(p)));
            if (visible.Count == 0)
            {
                // 瓷砖集需把瓷砖归零（过滤空集等情形）
                _videoDock.SetTiles(Array.Empty<MeetingVideoDockWindow.Tile>());
                _videoDock.HideDock(); SyncDockHosts(); return;
            }
            // MicOn is three-valued: null when the participant has no mic, otherwise the inverse
            // of MicMuted.
            _videoDock.SetTiles(visible.Select(p => new MeetingVideoDockWindow.Tile
            {
                Identity = p.Identity,
                Name = DisplayName(p),
                IsLocal = p.IsLocal,
                MicOn = p.HasMic ? !p.MicMuted : (bool?)null,
                Speaking = p.IsSpeaking
            }).ToList());
            foreach (MeetingLiveKitEngine.ParticipantInfo p in visible)
            {
                // The last argument is true when the participant has no camera intent.
                _videoDock.SetTileVideo(p.Identity, HasVideo(p), DisplayName(p), p.Standby, !CameraIntent(p));
            }
            // Example signature: "a:local:video,b:remote:standby". HasVideo wins over Standby, and
            // the string exists only so the log line below is written when the tile set or its
            // states change.
            string sig = string.Join(",", visible.Select(
                p => p.Identity + ":" + (p.IsLocal ? "local" : "remote")
                     + ":" + (HasVideo(p) ? "video" : p.Standby ? "standby" : "off")));
            if (sig != _lastShareDockSignature)
            {
                _lastShareDockSignature = sig;
                NordeLixLog.D($"meeting dock: tiles={visible.Count} [{sig}]");
            }
            // Positioning comes first, then the hosts are rebound against the new tile set.
            RepositionShareDock(); SyncDockHosts();
        }

        /// <summary>共享态视频瓦片上限：取能力上限与 4 的较小者，未设上限时为 4。</summary>
        private int MaxDockTiles()
        {
            int cap = _capabilities.MaxVideoTiles;
            // Examples: a cap of 0 or below gives 4, a cap of 2 gives 2 and a cap of 9 gives 4.
            return cap <= 0 ? 4 : Math.Min(cap, 4);
        }

        // ---------- 共享墙上栏（远端共享态下浮于舞台底部居中） ----------

        /// <summary>远端共享态下确保共享栏在位（已在位、离会、未加载或无远端共享时不建）。</summary>
        private void EnsureRemoteShareBar()
        {
            // An empty _activeScreenIdentity means no remote share is active. An existing bar is
            // reused and never recreated.
            if (_leaving || !IsLoaded || _remoteShareBar != null || _activeScreenIdentity.Length == 0) return;
            RoomShareBarWindow bar = CreateRemoteShareBar();
            try
            {
                bar.Owner = this;
                // If Owner or Show throws, the field stays null, so the next call tries again with
                // a new bar.
                bar.Show();
            }
            catch (Exception ex)
            {
                // 创建期异常下不把悬空 bar 当在位栏
                NordeLixLog.D("meeting share bar: 创建失败 " + ex.GetType().Name + ": " + ex.Message);
                try { bar.Close(); } catch { }
                return;
            }
            // ReferenceEquals keeps a late Closed from an older bar from clearing a newer one.
            bar.Closed += (_, _) => { if (ReferenceEquals(_remoteShareBar, bar)) _remoteShareBar = null; };
            _remoteShareBar = bar;
        }

        /// <summary>按当前状态合成远端共享态胶囊：标注隐藏，事件直绑主窗处理器。</summary>
        private RoomShareBarWindow CreateRemoteShareBar()
        {
            var bar = new RoomShareBarWindow(new RoomShareBarWindow.Options(
                true, "消息", false,
                true, true, false, true, false,
                "举手", false, false, false, false,
                "结束", "共享屏幕"));
            // 控制行：事件直绑主窗处理器
            bar.MicToggled += () => OnMicClick(this, new RoutedEventArgs());
            bar.CameraToggled += () => OnCameraClick(this, new RoutedEventArgs());
            bar.ShareToggled += () => OnShareClick(this, new RoutedEventArgs());
            bar.ChatClicked += () => ToggleMeetingPanel(PanelTab.Messages);
            bar.MembersClicked += () => ToggleMeetingPanel(PanelTab.Members);
            // The room window is activated before the menu opens or leave runs.
            bar.MoreClicked += () => { ActivateRoom(); ShowMoreMenu(bar); };
            bar.HandClicked += () => OnHandClick(this, new RoutedEventArgs());
            bar.LeaveClicked += () => { ActivateRoom(); OnLeaveClick(this, new RoutedEventArgs()); };
            // A size change re-centres the bar on the stage.
            bar.BarResized += RepositionRemoteShareBar;
            // 远端共享期标注隐藏
            bar.SetAnnotateState(false, false);
            bar.Topmost = false;
            bar.SetAnnotateHidden(true);
            // The first argument is the inverse of _micOn.
            bar.SyncStates(!_micOn, _camOn, false);
            // Managers see "结束" and everyone else sees "离开".
            bar.SetDangerLabel(IsManager ? "结束" : "离开");
            bar.SetMembersActive(ChatSurfaceVisible);
            // The speaking highlight needs the mic on and Self non-null and speaking. A null Self
            // fails the property pattern and gives false.
            bar.SetMicSpeaking(_micOn && Self is { IsSpeaking: true });
            return bar;
        }

        /// <summary>把远端共享胶囊摆到舞台底中：舞台过小/最小化/无远端共享时只隐藏不销毁。</summary>
        private void RepositionRemoteShareBar()
        {
            if (_remoteShareBar == null) return;
            // The bar is only hidden here, never closed, so it comes back once these conditions
            // clear.
            if (_activeScreenIdentity.Length == 0 || !IsVisible || WindowState == WindowState.Minimized
                || StageRoot.ActualWidth <= 0 || StageRoot.ActualHeight <= 0)
            { _remoteShareBar.HideOverlay(); return; }
            try
            {
                Point at = StageRoot.PointToScreen(new Point(0, 0));
                // PointToScreen returns device pixels while ActualWidth is in DIPs, so sizes are
                // scaled by the device transform. Identity is used when there is no presentation
                // source.
                Matrix dip = PresentationSource.FromVisual(this)?.CompositionTarget?.TransformToDevice ?? Matrix.Identity;
                // Example at 150% scaling: a stage 800 DIP wide becomes 1200 px, a bar 400 DIP
                // wide becomes 600 px, and x = at.X + 300.
                double sw = StageRoot.ActualWidth * dip.M11, sh = StageRoot.ActualHeight * dip.M22;
                double bw = _remoteShareBar.Width * dip.M11, bh = _remoteShareBar.Height * dip.M22;
                // HideOverlay may have hidden the bar earlier, so it is shown again before it is
                // placed.
                if (!_remoteShareBar.IsVisible) _remoteShareBar.Show();
                // The bar sits 12 physical pixels above the stage's bottom edge.
                _remoteShareBar.PositionPhysical(
                    (int)Math.Round(at.X + (sw - bw) / 2),
                    (int)Math.Round(at.Y + sh - bh - 12));
            }
            catch (Exception ex)
            {
                NordeLixLog.D("meeting share bar: 定位失败 " + ex.Message);
            }
        }

        /// <summary>摆放共享态视频瓦片集。</summary>
        /// <remarks>本机共享时锚至被共享区域 <see cref="_shareFrame"/>；
        /// 否则锚至会议主窗舞台。</remarks>
        private void RepositionShareDock()
        {
            if (_videoDock == null || _leaving) return;
            // When not sharing, the dock is handed back to the meeting window.
            if (!IsSharing) { _videoDock.HideDock(); _videoDock.AttachToMeeting(this); return; }
            if (_videoDock.Tiles.Count == 0) { _videoDock.HideDock(); return; }
            if (_localSharing)
            {
                // A missing shared window or an empty frame leaves nothing to anchor to.
                if (_shareWindowMissing || _shareFrame.Width <= 0 || _shareFrame.Height <= 0)
                { _videoDock.HideDock(); return; }
                _videoDock.AttachToShare(ShareAnchorWindow());
                // 窗口区域共享且系统低于 build 26100 时，瓦片摆在捕获框之外
                _videoDock.OutsideCaptureFrame = _windowShare && _captureRegion
                    && !OperatingSystem.IsWindowsVersionAtLeast(10, 0, 26100, 0);
                _videoDock.ShowAtPhysical(_shareFrame);
                // Restacking runs after ShowAtPhysical so the newly shown dock takes its place
                // among the overlays.
                OrderOverlayWindows();
                return;
            }
            Int32Rect? stage = StageFrame();
            // A null StageFrame hides the dock.
            if (stage == null) { _videoDock.HideDock(); return; }
            _videoDock.AttachToMeeting(this);
            _videoDock.OutsideCaptureFrame = false;
            _videoDock.ShowAtPhysical(stage.Value);
            OrderOverlayWindows();
        }

        /// <summary>瓦片集的锚窗：标注 overlay 优先，其次可见的共享边框，否则共享栏。</summary>
        private Window ShareAnchorWindow()
        {
            Window anchor = _annotOverlay;
            // The share brackets count only while visible. Otherwise the share bar is used, and it
            // may be null.
            if (anchor == null && _shareBrackets is { IsVisible: true }) anchor = _shareBrackets;
            return anchor ?? _shareBar;
        }

        /// <summary>摄像头瓦片挑选器（<see cref="RebuildShareDock"/> 喂食）。</summary>
        /// <remarks>开摄像头者按入座时序 CamAt 升序（最早在前），并列按座位表位置；
        /// 未超 max 时全取，否则被动钉选优先，再按时序补足到 max。
        /// <c>keepCameraOff</c> 且人数 ≤ 2 时不筛摄像头，全员按时序返回。</remarks>
        private List<MeetingLiveKitEngine.ParticipantInfo> ChosenShareParticipants(int max, bool keepCameraOff = false)
        {
            // A non-positive CamAt sorts last. Other values are divided by 1000 and clamped.
            // Example: 1,234,567 becomes 1234, so stamps within the same 1000-unit block tie and
            // fall back to seat order.
            static int CamAt(MeetingLiveKitEngine.ParticipantInfo p) =>
                p.CamAt <= 0 ? int.MaxValue : (int)Math.Min(int.MaxValue, p.CamAt / 1000);
            var index = new Dictionary<string, int>(StringComparer.Ordinal);
            // Identity maps to its position in _participants, and a repeated identity keeps its
            // last index. Identities not in the map sort last.
            for (int i = 0; i < _participants.Count; i++) index[_participants[i].Identity] = i;
            var humans = Humans;
            // This path ignores pins and does not apply max.
            if (keepCameraOff && humans.Count <= 2)
            {
                return humans.OrderBy(CamAt).ThenBy(p => index.TryGetValue(p.Identity, out int i) ? i : int.MaxValue).ToList();
            }
            var active = humans.Where(CameraIntent)
                .OrderBy(CamAt)
                .ThenBy(p => index.TryGetValue(p.Identity, out int i) ? i : int.MaxValue)
                .ToList();
            // At or under the cap every camera participant is returned, so pins make no
            // difference.
            if (active.Count <= max) return active;
            var visible = new List<MeetingLiveKitEngine.ParticipantInfo>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            // 被动钉选占上限内
            foreach (string pinId in _sharePinned)
            {
                MeetingLiveKitEngine.ParticipantInfo p = active.FirstOrDefault(x => x.Identity == pinId);
                if (p != null && seen.Add(pinId)) { visible.Add(p); if (visible.Count >= max) break; }
            }
            // 其余按入座时序补位
            foreach (MeetingLiveKitEngine.ParticipantInfo p in active)
            {
                if (visible.Count >= max) break;
                if (seen.Add(p.Identity)) visible.Add(p);
            }
            // Re-sorting keeps pins from jumping ahead. Example with max 2: active A(10), B(20),
            // C(30) and C pinned gives C then A, returned as A, C.
            return visible
                .OrderBy(CamAt)
                .ThenBy(p => index.TryGetValue(p.Identity, out int i) ? i : int.MaxValue)
                .ToList();
        }

        /// <summary>共享瓦片诊断：5s 一行瓦片几何/引擎视图快照；停止共享或瓦片收起即停。</summary>
        private void StartDockDiag()
        {
            // Only one diagnostic timer runs at a time.
            if (_dockDiag != null) return;
            _dockDiag = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
            _dockDiag.Tick += (_, _) =>
            {
                // The timer stops itself once sharing ends or the dock is null or collapsed.
                if (!IsSharing || _videoDock is not { Collapsed: false }) { _dockDiag?.Stop(); _dockDiag = null; return; }
                try
                {
                    // A failure in a snapshot is logged and the timer keeps ticking.
                    NordeLixLog.D($"meeting dock diag: {_videoDock.DebugGeometry()} engine=[{_engine?.CameraViewDebug()}]");
                }
                catch (Exception ex) { NordeLixLog.D("meeting dock diag: " + ex.Message); }
            };
            _dockDiag.Start();
        }

        // ---------- 视频宿主收束 ----------

        /// <summary>按可见瓦片集收束视频宿主。顺序 = 卸载→绑定。</summary>
        private void SyncDockHosts()
        {
            var target = new HashSet<HwndHostVideoView>();
            if (IsSharing && _videoDock != null)
            {
                // Each tile is an (identity, host) tuple, and only the host goes into the target
                // set.
                foreach ((_, HwndHostVideoView host) in _videoDock.Tiles) target.Add(host);
            }
            // A snapshot is taken because DetachCameraHost removes entries from _dockHosts inside
            // the loop.
            foreach (HwndHostVideoView host in _dockHosts.Keys.ToList())
            {
                if (!target.Contains(host)) DetachCameraHost(host, _dockHosts);
            }
            // Detaching runs first so released views are torn down before new ones are set up.
            foreach (HwndHostVideoView host in target)
            {
                if (!_dockHosts.ContainsKey(host))
                {
                    (string identity, _) = _videoDock!.Tiles.First(t => ReferenceEquals(t.Item2, host));
                    // A host counts as local when its identity equals the engine's LocalIdentity.
                    // Dock views are bound with cover set.
                    AttachCameraHost(host, identity, identity == _engine?.LocalIdentity, _dockHosts, cover: true);
                }
            }
        }


        private void AttachCameraHost(HwndHostVideoView host, string identity, bool local,
            Dictionary<HwndHostVideoView, HostBinding> tracked, bool cover = false)
        {
            // With no engine or an empty identity nothing is bound or recorded.
            if (_engine == null || identity.Length == 0) return;
            IntPtr child = host.Handle;
            // A zero handle means the HWND host is not created yet, and nothing is recorded so a
            // later call can bind it.
            if (child == IntPtr.Zero)
            {
                NordeLixLog.D($"meeting dock: 视频宿主 HWND 未就绪 identity={identity} local={local},等 Loaded 重试");
                return;
            }
            // A host already tracked is left as is, which makes repeated calls no-ops.
            if (tracked.ContainsKey(host)) return;
            if (local) _engine.SetupLocalView(child, cover);
            else _engine.SetupCameraView(identity, child, cover);
            // The handle used at setup is stored so teardown passes the same HWND.
            tracked[host] = new HostBinding(identity, local, child);
            NordeLixLog.D($"meeting dock: 已绑视频宿主 identity={identity} local={local} hwnd=0x{child.ToInt64():X} cover={cover}");
        }

        private void DetachCameraHost(HwndHostVideoView host,
            Dictionary<HwndHostVideoView, HostBinding> tracked)
        {
            // Untracked hosts are ignored. The entry is removed even when the engine is null, in
            // which case no teardown call is made.
            if (!tracked.Remove(host, out HostBinding b)) return;
            if (_engine == null) return;
            if (b.Local) _engine.TeardownLocalView(b.Hwnd);
            else _engine.TeardownCameraView(b.Identity, b.Hwnd);
        }


        // ---------- 成员面板成员卡摄像头宿主 ----------

        /// <summary>按成员行在列表内的可见性显隐成员卡视频宿主。</summary>
        private void UpdateMemberHostClipping()
        {
            if (_memberHosts.Count == 0) return;
            // A list with no height yet cannot be measured against, so visibility is left alone.
            if (MembersList.ActualHeight <= 0) return;

            foreach (HwndHostVideoView host in _memberHosts.Keys)
            {
                // Hosts outside any ListBoxItem are skipped.
                ListBoxItem? li = FindAncestorListBoxItem(host);
                if (li == null) continue;
                Point topLeft;
                // If translation throws, the host's visibility is left unchanged.
                try { topLeft = li.TranslatePoint(new Point(0, 0), MembersList); }
                catch { continue; }
                // A row counts as visible when any part overlaps the list vertically. With a list
                // 300 high, a row at Y = -40 and 60 high ends at 20 and is visible, while a row at
                // Y = 300 is hidden.
                bool visible = topLeft.Y + li.ActualHeight > 0
                    && topLeft.Y < MembersList.ActualHeight;
                // Hidden keeps the host's layout space, unlike Collapsed.
                host.Visibility = visible ? Visibility.Visible : Visibility.Hidden;
            }
        }

        private static ListBoxItem? FindAncestorListBoxItem(DependencyObject element)
        {
            // The walk starts at the element itself, so a ListBoxItem passed in is returned as is.
            for (DependencyObject? cur = element; cur != null; cur = VisualTreeHelper.GetParent(cur))
            {
                if (cur is ListBoxItem li) return li;
            }
            return null;
        }

        /// <summary>成员面板关闭 / 标签切离 / 离房时调用：卸下所有成员卡摄像头绑定。</summary>
        private void DetachAllMemberHosts()
        {
            // A snapshot is needed because DetachCameraHost removes from _memberHosts.
            foreach (HwndHostVideoView host in _memberHosts.Keys.ToList())
                DetachCameraHost(host, _memberHosts);
        }

        /// <summary>成员面板中应显示摄像头画面的成员；面板未开或不在成员标签时为空。</summary>
        private List<string> VisibleThumbnailIdentities()
        {
            if (!(_panelOpen && _panelTab == 0)) return new List<string>();
            if (IsSharing)
            {
                if (_videoDock is not { Collapsed: false }) return new List<string>();
                // The dock's pick is reused without keepCameraOff, so only participants with
                // camera intent are listed even with two or fewer humans.
                return ChosenShareParticipants(MaxDockTiles()).Select(p => p.Identity).ToList();
            }
            // 非共享态：聚焦者优先，其余开摄像头者按 CamAt 升序补满 4 路
            var result = new List<string>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            MeetingLiveKitEngine.ParticipantInfo? spot = SpotlightParticipant();
            // The spotlight participant takes the first slot only with camera intent.
            if (spot != null && CameraIntent(spot))
            {
                result.Add(spot.Identity);
                seen.Add(spot.Identity);
            }
            var index = new Dictionary<string, int>(StringComparer.Ordinal);
            for (int i = 0; i < _participants.Count; i++) index[_participants[i].Identity] = i;
            // Raw CamAt is sorted here, with no division by 1000, and non-positive values go last.
            foreach (MeetingLiveKitEngine.ParticipantInfo p in Humans
                .Where(CameraIntent)
                .OrderBy(p => p.CamAt > 0 ? p.CamAt : long.MaxValue)
                .ThenBy(p => index.TryGetValue(p.Identity, out int i) ? i : int.MaxValue))
            {
                // The spotlight participant counts toward the four.
                if (result.Count >= 4) break;
                if (seen.Add(p.Identity)) result.Add(p.Identity);
            }
            return result;
        }

        /// <summary>按「可见成员卡集」收束宿主，幂等；出可见集或断线即卸载。</summary>
        private void SyncMemberHosts()
        {
            // 标签切走 / 可见集合空就全卸
            var visible = new HashSet<string>(VisibleThumbnailIdentities(), StringComparer.Ordinal);
            // A snapshot is taken because bindings are removed inside the loop. This method only
            // removes bindings and never adds them.
            foreach (KeyValuePair<HwndHostVideoView, HostBinding> kv in _memberHosts.ToList())
            {
                (HwndHostVideoView host, HostBinding b) = kv;
                // A disconnected or missing engine drops every binding whatever the visible set.
                if (!visible.Contains(b.Identity) || _engine == null || !_engine.IsConnected)
                    DetachCameraHost(host, _memberHosts);
            }
        }

        /// <summary>刷新后补一次可见性上报。</summary>
        private void ReportVisibilitySoon()
        {
            // Reporting happens only while an engine exists.
            if (_engine == null) return;
            ReportVisibilityAsync();
        }

        /// <summary>确保会中浮层窗在位并同步位置；离会时不建。</summary>
        private void EnsureLiveOverlay()
        {
            if (_leaving) return;
            // An open overlay is reused and only repositioned.
            if (_liveOverlay is { IsClosed: false }) { UpdateLiveOverlayPosition(); return; }
            var overlay = new MeetingLiveOverlayWindow();
            // Only the current overlay clears the field when it closes.
            overlay.Closed += (_, _) => { if (ReferenceEquals(_liveOverlay, overlay)) _liveOverlay = null; };
            _liveOverlay = overlay;
            UpdateLiveOverlayPosition();
        }

        // ---------- 共享画面上的弹幕层 ----------

        /// <summary>共享弹幕层仅在 build 19041 及以上、26100 以下启用。</summary>
        private static bool UseShareDanmakuLayer =>
            OperatingSystem.IsWindowsVersionAtLeast(10, 0, 19041, 0)
            && !OperatingSystem.IsWindowsVersionAtLeast(10, 0, 26100, 0);

        /// <summary>取共享弹幕层（没有则建）；离会时返回 null。</summary>
        private MeetingShareDanmakuWindow? EnsureShareDanmaku()
        {
            if (_leaving) return null;
            // A closed window is replaced by a new one.
            if (_shareDanmaku is { IsClosed: false }) return _shareDanmaku;
            var win = new MeetingShareDanmakuWindow();
            win.Closed += (_, _) => { if (ReferenceEquals(_shareDanmaku, win)) _shareDanmaku = null; };
            _shareDanmaku = win;
            return win;
        }

        /// <summary>按「本机区域共享 ∧ 弹幕层可用 ∧ 弹幕开 ∧ 共享区有效」把共享弹幕层摆到共享帧之上并跑自检：
        /// WDA 未生效 → 见 <see cref="WarnShareDanmakuUnsafe"/> 并收回；生效则跑 WGC 探针判定是否能被排除出捕获。
        /// 条件不满足时即刻收回并作废进行中的自检。</summary>
        private void UpdateShareDanmaku()
        {
            // Each condition must hold every time, so losing any one of them tears the layer down.
            if (!_localSharing || !_captureRegion || !UseShareDanmakuLayer || !_danmakuOn
                || _shareWindowMissing || _shareFrame.Width <= 0 || _shareFrame.Height <= 0)
            {
                if (_shareDanmakuProbe != ShareDanmakuProbeState.Idle)
                {
                    _shareDanmakuProbe = ShareDanmakuProbeState.Idle;
                    // Bumping the session makes ShareDanmakuProbeAlive reject any probe still in
                    // flight. Resetting to Idle lets probing start again when the conditions
                    // return.
                    _shareDanmakuProbeSession++;
                }
                HideShareDanmaku();
                return;
            }
            // Unsafe stays in force while the conditions hold, and nothing is re-shown or
            // re-warned.
            if (_shareDanmakuProbe == ShareDanmakuProbeState.Unsafe)
            {
                return;
            }
            MeetingShareDanmakuWindow? dm = EnsureShareDanmaku();
            if (dm == null) return;
            // A completed WDA check that failed to exclude the window from capture marks the layer
            // Unsafe without probing.
            if (dm.WdaChecked && !dm.CaptureExcludedOk)
            {
                _shareDanmakuProbe = ShareDanmakuProbeState.Unsafe;
                WarnShareDanmakuUnsafe();
                dm.SetVisible(false);
                return;
            }
            dm.SetTopmost(true);
            // A failed placement is treated the same as a failed exclusion.
            if (!dm.ShowAtPhysical(_shareFrame))
            {
                _shareDanmakuProbe = ShareDanmakuProbeState.Unsafe;
                WarnShareDanmakuUnsafe();
                dm.SetVisible(false);
                return;
            }
            // Placement succeeded, so the warning flag is re-armed and a later failure logs again.
            _shareDanmakuWdaWarned = false;
            // In this mode the WGC probe is skipped and the layer goes straight to Safe.
            if (_shareDanmakuProbe == ShareDanmakuProbeState.Idle && MeetingShareDanmakuWindow.SkipWdaForTest)
            {
                _shareDanmakuProbe = ShareDanmakuProbeState.Safe;
            }
            else if (_shareDanmakuProbe == ShareDanmakuProbeState.Idle)
            {
                // 探针标记点取共享区与显示器交集最大处的中点；无交集则不显示
                Point? visPt = VisibleProbePoint(_shareFrame);
                // With no overlap there is nothing on screen to probe, so the layer stays hidden
                // as Unsafe.
                if (visPt is not { } probePoint)
                {
                    _shareDanmakuProbe = ShareDanmakuProbeState.Unsafe;
                    dm.SetVisible(false);
                    NordeLixLog.D("meeting share danmaku: 被共享矩形与显示器无交集,跳过自检,不显示弹幕");
                    return;
                }
                _shareDanmakuProbe = ShareDanmakuProbeState.Probing;
                // The session number ties this probe to the current run, and any later reset makes
                // it stale.
                int session = ++_shareDanmakuProbeSession;
                // The task is not awaited. RunShareDanmakuProbeAsync catches its own exceptions
                // and reports through state.
                _ = RunShareDanmakuProbeAsync(probePoint, session);
            }
            // Stacking is refreshed on every successful pass, including while probing.
            OrderOverlayWindows();
        }

        private void WarnShareDanmakuUnsafe()
        {
            // The message is logged once until UpdateShareDanmaku re-arms the flag.
            if (_shareDanmakuWdaWarned) return;
            _shareDanmakuWdaWarned = true;
            NordeLixLog.D("meeting share danmaku: WDA 未生效,共享期不显示弹幕(非交互会话?)");
        }

        /// <summary>挑探针标记点：共享矩形与各可共享显示器的交集面积取最大 → 中点；交集全为空返 null（调用方跳过自检，不显示）。</summary>
        private static Point? VisibleProbePoint(Int32Rect frame)
        {
            int area = 0;
            Point? pt = null;
            foreach (NordeLix.ShareDisplay d in NordeLix.Win32ScreenCapture.ListShareableDisplays())
            {
                Int32Rect w = d.Frame;
                int ox = Math.Max(frame.X, w.X), oy = Math.Max(frame.Y, w.Y);
                // Example: frame (0,0,1920,1080) and display (1000,0,1920,1080) give ox 1000, ex
                // 1920, ow 920, oh 1080, and the midpoint is (1460, 540).
                int ex = Math.Min(frame.X + frame.Width, w.X + w.Width), ey = Math.Min(frame.Y + frame.Height, w.Y + w.Height);
                int ow = ex - ox, oh = ey - oy;
                if (ow <= 0 || oh <= 0) continue;
                int a = ow * oh;
                // The comparison is strict, so when two displays overlap equally the first one
                // listed wins.
                if (a > area) { area = a; pt = new Point((ox + ex) / 2.0, (oy + ey) / 2.0); }
            }
            return pt;
        }

        /// <summary>WGC 探针：弹幕层上画标记后抓一帧，确认标记未被捕获 → <see cref="ShareDanmakuProbeState.Safe"/>；
        /// 捕获到标记、无帧或抛错 → <see cref="ShareDanmakuProbeState.Unsafe"/>。
        /// 结果到达时若会话已失效则静默丢弃。</summary>
        private async Task RunShareDanmakuProbeAsync(Point probePoint, int session)
        {
            bool safe = false;
            try
            {
                // Liveness is checked again after every await, because the share can stop or
                // restart during the delay.
                await Task.Delay(80);
                if (!ShareDanmakuProbeAlive(session)) return;
                // The liveness check has just confirmed the layer exists and is open.
                Int32Rect markerRect = _shareDanmaku!.ShowProbeMarkerAt((int)probePoint.X, (int)probePoint.Y);
                await Task.Delay(120);
                if (!ShareDanmakuProbeAlive(session)) return;
                bool? captured = await ProbeWgcMarkerAsync(markerRect);
                // Only an explicit false counts as safe. A captured marker (true) or no frame
                // (null) leaves the layer unsafe.
                safe = captured == false;
                NordeLixLog.D(
                    $"meeting share danmaku: WGC 自检 markerCaptured={captured?.ToString() ?? "no-frame"} " +
                    $"=> {(safe ? "显示弹幕" : "保持隐藏")}");
            }
            catch (Exception ex)
            {
                NordeLixLog.D("meeting share danmaku: WGC 自检异常,按不可排除处理 " + ex.Message);
                safe = false;
            }
            // A stale session or a changed state discards the result without touching the layer.
            if (!ShareDanmakuProbeAlive(session)) return;
            _shareDanmakuProbe = safe ? ShareDanmakuProbeState.Safe : ShareDanmakuProbeState.Unsafe;
            _shareDanmaku?.EndProbe(safe);
            // On success UpdateShareDanmaku runs again with state Safe, which places the layer and
            // restacks the overlays.
            if (safe) UpdateShareDanmaku();
        }

        /// <summary>本次自检结果仍有效的条件：会话号未换 ∧ 态仍 Probing ∧ 弹幕层还在。</summary>
        private bool ShareDanmakuProbeAlive(int session)
            => session == _shareDanmakuProbeSession
            && _shareDanmakuProbe == ShareDanmakuProbeState.Probing
            && _shareDanmaku is { IsClosed: false };
    }
}
