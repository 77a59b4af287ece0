/*
 * Runs a meeting room window on top of a MeetingLiveKitEngine. On load it checks the join data,
 * creates the engine and attaches handlers to it, then connects. After connecting it applies the
 * mic and camera choices made at join time and fetches role policy, mic policy and transcript in
 * the background. Engine callbacks are posted to the Dispatcher, and most of them drop out once
 * _leaving is set. Participant lists drive the spotlight, the member wall, the online count and
 * the speaking indicators. UpdateScreenLayer chooses between the member wall, the local share card
 * and the remote screen view from _localSharing and _activeScreenIdentity. Closing sets _leaving,
 * closes the helper windows, stops sharing and disposes the engine; OnClosed clears the crash room
 * context and raises AnyClosed.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using NordeLix;
using BrivoDor.UI;
using BrivoDor.Windows;

namespace BrivoDor.Meeting;

public partial class MeetingRoomWindow : Window
{
    /// <summary>
    /// Static event raised from OnClosed after any meeting room window has closed; an exception
    /// thrown by a handler is caught and logged, so closing still completes.
    /// </summary>
    public static event Action? AnyClosed;

    /// <summary>
    /// Checks run first, then the engine is created and every handler is attached before
    /// ConnectAsync, so events raised while connecting already reach the window; only the connect
    /// phase is inside the try.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        _videoDock?.AttachToMeeting(this);
        var liveKit = _join.LiveKit;
        // Without LiveKit details no engine is created, so OnClosing later finds _engine null and
        // skips engine teardown.
        if (liveKit == null)
        {
            MessageBox.Show(this, "当前会议未开启音视频服务", "小统智学", MessageBoxButton.OK, MessageBoxImage.Warning);
            Close();
            return;
        }
        var room = _join.Room;
        // A null Room passes this check; only a room known to be of another kind is rejected.
        if (room != null && !room.IsMeeting)
        {
            MessageBox.Show(this, "该房间类型为「" + room.Kind + "」,不是会议,无法在此加入。", "小统智学", MessageBoxButton.OK, MessageBoxImage.Warning);
            Close();
            return;
        }

        var engine = new MeetingLiveKitEngine();
        // The field is set before connecting so that RunAutoTestIfRequestedAsync's IsConnected
        // polling and OnClosing's disposal can reach the engine while ConnectAsync is still
        // pending.
        _engine = engine;
        engine.SetRoomContext(_join.Room);
        engine.SetLocalRole(_role);
        engine.SetLocalDevice(_join.Device);
        engine.SetServerOffset(_serverOffsetMs);
        engine.ParticipantsChanged += OnParticipantsChanged;
        engine.ParticipantJoined += OnParticipantJoined;
        engine.DataReceived += OnDataReceived;
        // Handlers post their work to the Dispatcher so UI state is only touched on the UI thread,
        // and they recheck _leaving there because the window may have started closing after the
        // post.
        engine.LocalMediaChanged += (mic, cam) =>
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (_leaving) return;
                _micOn = mic;
                _camOn = cam;
                UpdateSpotlight();
                RebuildMembers();
                RebuildShareDockIfSharing();
                UpdateControls();
                ReportVisibilitySoon();
            }));
        };
        engine.LocalScreenShareChanged += sharing =>
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (_leaving) return;
                _localSharing = sharing;
                // When a share ends, the annotation overlay and meeting panel are removed before
                // the layer switch; the early return after FinishLocalShareUi means the
                // live-overlay and dock positioning below only run while sharing.
                if (!sharing)
                {
                    UninstallAnnotationOverlay();
                    HideMeetingPanelForShareEnd();
                }
                SetCaptureExcluded(sharing);
                UpdateScreenLayer();
                UpdateControls();
                if (!sharing)
                {
                    FinishLocalShareUi();
                    return;
                }
                UpdateLiveOverlayPosition();
                UpdateLiveOverlayVisibility();
                RepositionShareDock();
            }));
        };
        engine.RemoteScreenChanged += (identity, active) =>
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (_leaving) return;
                // A start always takes over; a stop clears only the current presenter. For
                // example, with the current value "B", the event ("A", false) keeps "B" and ("B",
                // false) sets "". An empty string means no remote share.
                _activeScreenIdentity = active ? identity : _activeScreenIdentity == identity ? "" : _activeScreenIdentity;
                UpdateScreenLayer();
            }));
        };
        engine.RemoteScreenSizeChanged += (w, h) =>
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (_leaving) return;
                // A zero or negative size keeps the previous aspect, but FitScreenHost still runs;
                // 1920×1080 gives an aspect of about 1.778.
                if (w > 0 && h > 0)
                    _screenAspect = (double)w / h;
                FitScreenHost();
            }));
        };
        engine.ScreenShareWindowFrame += frame =>
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (_leaving) return;
                OnShareWindowFrame(frame);
            }));
        };
        engine.ScreenShareHealth += issue =>
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (_leaving) return;
                OnShareHealth(issue);
            }));
        };
        engine.ScreenPointerInput += OnScreenPointerInput;
        // Not posted to the Dispatcher: it only feeds _network a poor/not-poor flag with a
        // TickCount64 millisecond timestamp.
        engine.LocalQualityChanged += q =>
        {
            bool poor = q == LiveKit.Proto.ConnectionQuality.QualityPoor;
            long now = Environment.TickCount64;
            _network.OnQuality(poor, now);
        };
        engine.Disconnected += () =>
        {
            Dispatcher.BeginInvoke(new Action(() => OnConnectionLost()));
        };
        // Network history and its warning are cleared, and speaking indicators are switched off
        // while the link is down, because speaking state from before the drop no longer applies.
        engine.Reconnecting += () =>
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                _network.Reset();
                ApplyNetworkWarningUi(false);
                StopSpeakingVisuals();
            }));
        };
        // After reconnecting, quality tracking restarts from the engine's current reading rather
        // than from earlier samples.
        engine.Reconnected += () =>
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                _network.Reset();
                SeedNetworkQuality(engine);
            }));
        };
        // The error is reported only while the window is not closing, but the toast is shown in
        // either case.
        engine.Error += text =>
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (!_leaving)
                    ErrorReporter.ReportErrorText("media", "engine error", text, "meeting", null);
                Toast(text);
            }));
        };
        engine.SetVirtualBackground(_virtualBg);

        try
        {
            await engine.ConnectAsync(liveKit.Url, liveKit.Token, _join.Uid, _join.Name, _join.UserId, CancellationToken.None);
            if (_leaving) return;
            CrashReporter.SetRoom(_join.Meeting.MeetingNo, _join.SessionId, _join.Uid, _join.Role, CrashReporter.NowMs());
            _network.Reset();
            SeedNetworkQuality(engine);

            // A mic toggle made during connect wins over the join-time choice. It is consumed once
            // by clearing it, and _engineReady is set before the mic is applied.
            bool micOn = _micIntentDuringConnect ?? _micOnAtJoin;
            _micIntentDuringConnect = null;
            _engineReady = true;
            engine.SetMicEnabled(micOn);
            NordeLixLog.D($"meeting room: 入会媒体意图 micOn={micOn}(join={_micOnAtJoin}) camOn={_camOnAtJoin} engineCam={engine.CameraEnabled}");
            // The camera is only ever switched on here, never off, and only when it was requested
            // at join and the engine has not already enabled it.
            if (_camOnAtJoin && !engine.CameraEnabled)
                engine.SetCameraEnabled(true);

            EnsureLiveOverlay();
            _ticker.Start();
            UpdateControls();
            Toast("已进入会议");

            // Role policy, mic policy and transcript are fetched one after another on a pool
            // thread, and each result is applied on the UI thread. An exception in any fetch skips
            // the remaining ones and is only logged; null policies are not applied.
            _ = Task.Run(async () =>
            {
                try
                {
                    var role = await MeetingApi.GetRolePolicyAsync(_join.Meeting.MeetingNo, _join.Token, CancellationToken.None);
                    if (role != null)
                        Dispatcher.BeginInvoke(new Action(() => ApplyRolePolicy(role)));

                    var mic = await MeetingApi.GetMicPolicyAsync(_join.Meeting.MeetingNo, _join.Token, CancellationToken.None);
                    if (mic != null)
                        Dispatcher.BeginInvoke(new Action(() => ApplyMicPolicy(mic)));

                    var lines = await MeetingApi.GetTranscriptAsync(_join.Meeting.MeetingNo, _join.Token, CancellationToken.None);
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        foreach (var line in lines)
                            UpsertTranscript(line, false);
                    }));
                }
                catch (Exception ex)
                {
                    NordeLixLog.D("meeting room: 初始化对账失败 " + ex.Message);
                }
            });

            EnsureBotsAsync();
            _ = RunAutoTestIfRequestedAsync();
        }
        catch (Exception ex)
        {
            NordeLixLog.D("meeting room: 连接失败 " + ex.Message);
            ErrorReporter.ReportError("media", "会议音视频连接失败", ex, "meeting", new Dictionary<string, string>
            {
                ["op"] = "connect",
                ["roomId"] = _join.Meeting.MeetingNo,
            });
            MessageBox.Show(this, "音视频连接失败:" + ex.Message, "小统智学", MessageBoxButton.OK, MessageBoxImage.Warning);
            Close();
        }
    }

    /// <summary>
    /// Self-test that runs only when a window keyword launch argument is set. It waits up to 40 ×
    /// 250 ms = 10 s for the connection, pauses 800 ms, then shares the first listed window whose
    /// title or app name contains the keyword (case-insensitive).
    /// </summary>
    private async Task RunAutoTestIfRequestedAsync()
    {
        string keyword = LaunchArgs.MeetingAutoShareWindowKeyword;
        if (string.IsNullOrWhiteSpace(keyword)) return;

        try
        {
            for (int i = 0; i < 40; i++)
            {
                // A null engine counts as not connected, so the loop keeps waiting while the
                // engine is absent.
                if (_engine?.IsConnected ?? false) break;
                await Task.Delay(250);
            }
            if (_engine?.IsConnected != true)
            {
                NordeLixLog.D("autotest: engine not connected, abort");
                return;
            }
            await Task.Delay(800);

            var windows = Win32ScreenCapture.ListShareableWindows();
            var match = windows.FirstOrDefault(w =>
                (w.Title ?? "").Contains(keyword, StringComparison.OrdinalIgnoreCase) ||
                (w.AppName ?? "").Contains(keyword, StringComparison.OrdinalIgnoreCase));
            if (match == null)
            {
                NordeLixLog.D($"autotest: no window matching [{keyword}] candidates={windows.Count}");
                return;
            }

            // With AppName "Editor" and Title "Notes" the label is "Editor — Notes"; with an empty
            // AppName it is just the title.
            string label = string.IsNullOrEmpty(match.AppName) ? match.Title : match.AppName + " — " + match.Title;
            var target = new SharePickerWindow.ShareTarget(label, match.Id, IntPtr.Zero, match.Title, null, false);
            NordeLixLog.D($"autotest: share window [{match.Title}] hwnd={match.Id.ToInt64()} label={label}");
            // InvokeAsync returns an operation wrapping the Task from StartShareWithTargetAsync;
            // the outer await waits for the UI thread to run the call and the inner await waits
            // for the share to start.
            await await Dispatcher.InvokeAsync(() => StartShareWithTargetAsync(target));

            // Ink injection needs a second launch flag and runs 1200 ms after the share call; it
            // gives up with a log line if no annotation overlay exists.
            if (!LaunchArgs.MeetingAutoAnnot) return;
            await Task.Delay(1200);
            await Dispatcher.InvokeAsync(() =>
            {
                if (_annotOverlay == null)
                {
                    NordeLixLog.D("autotest: annotation overlay missing");
                    return;
                }
                SetAnnotationEnabled(true);
                var pen = new PenObject
                {
                    Id = "autotest-ink",
                    Color = Colors.Red,
                    Width = 0.02,
                };
                // Builds 25 points: x runs from 0.08 to 0.08 + 24 × 0.035 = 0.92, and y alternates
                // between 0.3 and 0.58, giving a zigzag.
                for (int i = 0; i <= 24; i++)
                    pen.Points.Add(new Point(0.08 + i * 0.035, 0.3 + (i % 2 == 0 ? 0 : 0.28)));
                _annotOverlay.Overlay.SetObjects(new List<AnnotationObject> { pen });
                _annotOverlay.Overlay.InvalidateVisual();
                NordeLixLog.D($"autotest: ink injected points={pen.Points.Count} overlayVisible={_annotOverlay.IsVisible}");
            });
        }
        catch (Exception ex)
        {
            NordeLixLog.D("autotest EX " + ex);
        }
    }

    /// <summary>
    /// Timers are stopped every time Closing fires; the rest is guarded by _leaving so it runs only
    /// once.
    /// </summary>
    private void OnClosing(object? sender, CancelEventArgs e)
    {
        _ticker.Stop();
        _toastTimer?.Stop();
        _rosterTimer?.Stop();
        if (_leaving) return;

        _leaving = true;
        // The visibility report is not awaited, so closing does not wait for it.
        if (_capabilities.VideoDemand)
            MeetingApi.ReportVisibilityAsync(_join.Meeting.MeetingNo, _join.Token, new List<string>(), false, false, true, CancellationToken.None);
        UninstallAnnotationOverlay();
        CloseNetworkWarningWindow();
        _activeScreenIdentity = "";
        // Each helper window is closed in its own try, so one failure does not stop the rest of
        // the teardown; screen share is stopped before the engine is disposed.
        try { _liveOverlay?.Close(); } catch { }
        try { _shareDanmaku?.Close(); } catch { }
        try { _meetingChatWindow?.Close(); } catch { }
        try { _videoDock?.Close(); } catch { }
        try { _remoteShareBar?.Close(); } catch { }
        ResetShareZoom();
        try { _engine?.StopScreenShare(); } catch { }
        try { _engine?.Dispose(); } catch { }
        _engine = null;
    }

    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        // Crash room context set after a successful connect is cleared here, after the base close
        // handling has run.
        CrashReporter.ClearRoom();
        try
        {
            AnyClosed?.Invoke();
        }
        catch (Exception ex)
        {
            NordeLixLog.D("meeting room: AnyClosed 回调失败 " + ex.Message);
        }
    }

    /// <summary>
    /// Join announcements appear only while danmaku is on, and only for remote human participants
    /// that are not screen publishers.
    /// </summary>
    private void OnParticipantJoined(MeetingLiveKitEngine.ParticipantInfo info)
    {
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (_leaving || !_danmakuOn) return;
            if (info.IsLocal || !info.IsHuman || info.IsScreenPublisher) return;
            PushDanmakuToActiveLayer(DisplayName(info), "加入了会议", false, true);
        }));
    }

    private void OnParticipantsChanged(IReadOnlyList<MeetingLiveKitEngine.ParticipantInfo> list)
    {
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (_leaving) return;
            // Unix millisecond speak times are updated for everyone currently speaking, and
            // entries for identities missing from the new list are dropped. For example, prior
            // keys A and C with a list of A (speaking) and B leaves only A, with a new time.
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            foreach (var p in list)
            {
                if (p.IsSpeaking)
                    _lastSpokeAt[p.Identity] = now;
            }
            var aliveIds = new HashSet<string>(list.Select(p => p.Identity), StringComparer.Ordinal);
            foreach (var id in _lastSpokeAt.Keys.Where(id => !aliveIds.Contains(id)).ToList())
                _lastSpokeAt.Remove(id);

            _participants = list;
            UpdateSpotlight();
            UpdateOnline();
            ApplySpeakingVisuals();
            RebuildShareDockIfSharing();
            // The member wall rebuild is debounced, while the spotlight, online count and
            // indicators update at once.
            ScheduleRosterRebuild();
            UpdateTabTitles();
        }));
    }

    private void ApplySpeakingVisuals()
    {
        // The indicator is lit only while the local mic is on and the engine marks the local
        // participant as speaking.
        bool speaking = _micOn && (Self?.IsSpeaking ?? false);
        MicButton.SetMicSpeaking(speaking);
        _shareBar?.SetMicSpeaking(speaking);
        _remoteShareBar?.SetMicSpeaking(speaking);
    }

    private void StopSpeakingVisuals()
    {
        MicButton.SetMicSpeaking(false);
        _shareBar?.SetMicSpeaking(false);
        _remoteShareBar?.SetMicSpeaking(false);
    }

    /// <summary>
    /// The first call starts a one-shot 400 ms timer; calls while it is pending do nothing. A burst
    /// of changes therefore causes one rebuild, and that rebuild reads the latest _participants.
    /// </summary>
    private void ScheduleRosterRebuild()
    {
        if (_rosterTimer != null) return;
        _rosterTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
        _rosterTimer.Tick += (_, _) =>
        {
            _rosterTimer?.Stop();
            _rosterTimer = null;
            RebuildMembers();
            ReportVisibilitySoon();
        };
        _rosterTimer.Start();
    }

    /// <summary>
    /// Builds a new list on each access, leaving out non-human entries and screen-publisher
    /// entries.
    /// </summary>
    private IReadOnlyList<MeetingLiveKitEngine.ParticipantInfo> Humans =>
        _participants.Where(p => p.IsHuman && !p.IsScreenPublisher).ToList();

    private MeetingLiveKitEngine.ParticipantInfo? Self => _participants.FirstOrDefault(p => p.IsLocal);

    /// <summary>
    /// Counts the local user as 1 even before Self appears in the list, then adds remote humans;
    /// local plus two remote humans plus a screen publisher gives 3.
    /// </summary>
    private int OnlineCount => 1 + Humans.Count(p => !p.IsLocal);

    /// <summary>
    /// Once a role policy is loaded it decides; before that the local _role string is used.
    /// </summary>
    private bool IsManager => _rolePolicy?.IsManager ?? (_role == "host" || _role == "admin");

    private bool IsCreator => _rolePolicy?.IsCreator ?? _role == "host";

    /// <summary>
    /// Priority is: first speaker, first host or admin, the local user, first participant with
    /// camera intent, then any human. Returns null when there are no humans.
    /// </summary>
    private MeetingLiveKitEngine.ParticipantInfo? SpotlightParticipant()
    {
        var humans = Humans;
        return humans.FirstOrDefault(p => p.IsSpeaking)
            ?? humans.FirstOrDefault(p =>
            {
                string role = RoleOf(p);
                return role == "host" || role == "admin";
            })
            ?? humans.FirstOrDefault(p => p.IsLocal)
            ?? humans.FirstOrDefault(CameraIntent)
            ?? humans.FirstOrDefault();
    }

    /// <summary>
    /// The policy answer wins when non-null; otherwise local users get _role and remote users get
    /// "participant", unlike ToWallItem, which falls back to p.Role.
    /// </summary>
    private string RoleOf(MeetingLiveKitEngine.ParticipantInfo p)
    {
        return _rolePolicy?.RoleOf(p.UserId) ?? (p.IsLocal ? _role : "participant");
    }

    /// <summary>
    /// While any share is active this hands off to UpdateScreenLayer. That method's no-share branch
    /// calls back here with both share flags false, so the wall path runs and the calls do not
    /// loop.
    /// </summary>
    private void UpdateSpotlight()
    {
        if (_leaving) return;
        if (_activeScreenIdentity.Length > 0 || _localSharing)
        {
            UpdateScreenLayer();
            return;
        }
        ScreenLayer.Visibility = Visibility.Collapsed;
        MemberWallScroll.Visibility = Visibility.Visible;
        RebuildMemberWall(false);
        var speaker = Humans.FirstOrDefault(p => p.IsSpeaking);
        StageStatusText.Text = speaker != null ? DisplayName(speaker) + " 正在讲话" : $"{OnlineCount} 人在会议中";
    }

    /// <summary>
    /// A remote participant shows video only with a published, unmuted camera and no standby, while
    /// CameraIntent also accepts the CamOn flag alone; the local user uses _camOn in both.
    /// </summary>
    private bool HasVideo(MeetingLiveKitEngine.ParticipantInfo p)
    {
        if (!p.IsLocal)
            return p.HasCamera && !p.CameraMuted && !p.Standby;
        return _camOn;
    }

    private bool CameraIntent(MeetingLiveKitEngine.ParticipantInfo p)
    {
        if (!p.IsLocal)
            return p.CamOn || (p.HasCamera && !p.CameraMuted);
        return _camOn;
    }

    /// <summary>
    /// Does nothing while the wall is hidden or absent. Order is by join time, with unknown (≤ 0)
    /// times last and ties broken by ordinal identity, so the order does not depend on the order of
    /// the engine's list.
    /// </summary>
    private void RebuildMemberWall(bool force = false)
    {
        if (MemberWallScroll.Visibility != Visibility.Visible || _wall == null) return;
        var ordered = Humans
            .OrderBy(p => p.JoinedAtMs <= 0 ? long.MaxValue : p.JoinedAtMs)
            .ThenBy(p => p.Identity, StringComparer.Ordinal)
            .ToList();
        _wall.Apply(ordered.Select(ToWallItem).ToList(), force);
    }

    private MemberWallItem ToWallItem(MeetingLiveKitEngine.ParticipantInfo p)
    {
        string role = _rolePolicy?.RoleOf(p.UserId) ?? (p.IsLocal ? _role : p.Role);
        return new MemberWallItem
        {
            Id = p.Identity,
            Name = DisplayName(p),
            IsLocal = p.IsLocal,
            MicMuted = p.MicMuted,
            Hand = p.Hand,
            Speaking = p.IsSpeaking,
            HasVideo = HasVideo(p),
            IsHost = role == "host",
            IsAdmin = role == "admin",
            LastSpokeAtMs = _lastSpokeAt.TryGetValue(p.Identity, out var spokeAt) ? spokeAt : 0,
        };
    }

    /// <summary>
    /// Uppercases the first UTF-16 unit of the trimmed name; a blank name gives "?".
    /// </summary>
    private static string FirstChar(string name)
    {
        string trimmed = name.Trim();
        if (trimmed.Length != 0)
            return trimmed.Substring(0, 1).ToUpperInvariant();
        return "?";
    }

    /// <summary>
    /// Falls back from the local override name, to the participant's name, to a generic label; Uid
    /// 42 gets the label plus " 42", and Uid 0 gets the label alone.
    /// </summary>
    private string DisplayName(MeetingLiveKitEngine.ParticipantInfo p)
    {
        if (p.IsLocal && !string.IsNullOrWhiteSpace(_localName))
            return _localName;
        if (!string.IsNullOrWhiteSpace(p.Name))
            return p.Name;
        if (p.Uid == 0)
            return "参会人";
        return "参会人 " + p.Uid;
    }

    private void UpdateOnline()
    {
        OnlineText.Text = $"{OnlineCount} 人在线";
        // The connection text is left alone while _connectionLost is set.
        if (!_connectionLost)
            ConnectionText.Text = _engine == null ? "连接中" : "已连接";
        // Mic and camera state are resynced from the engine only once the local participant is
        // listed; with no engine the current values stay.
        if (Self != null)
        {
            _micOn = _engine?.MicEnabled ?? _micOn;
            _camOn = _engine?.CameraEnabled ?? _camOn;
        }
    }

    /// <summary>
    /// wasSharing is captured before _wasSharing is updated, so the no-share branch can tell that a
    /// share just ended. A change from no share to a share clears pins and resets the video dock.
    /// </summary>
    private void UpdateScreenLayer()
    {
        if (_leaving) return;
        bool remoteSharing = _activeScreenIdentity.Length > 0;
        bool sharing = remoteSharing || _localSharing;
        bool wasSharing = _wasSharing;
        if (sharing && !_wasSharing)
        {
            _sharePinned.Clear();
            _videoDock?.ResetForNewShare();
        }
        _wasSharing = sharing;
        MemberWallScroll.Visibility = Visibility.Collapsed;
        _wall?.DetachAll();

        if (_localSharing)
        {
            // Moving from a remote view to a local share forgets the presenter and resets the
            // zoom.
            if (_lastScreenIdentity.Length > 0)
            {
                _lastScreenIdentity = "";
                ResetShareZoom();
            }
            ScreenLayer.Visibility = Visibility.Visible;
            ScreenHost.Visibility = Visibility.Collapsed;
            LocalShareCard.Visibility = Visibility.Visible;
            ScreenLabel.Text = "你正在共享屏幕";
            ShareButton.Content = "停止共享";
            Dock.Visibility = Visibility.Collapsed;
            _remoteShareBar?.HideOverlay();
            RebuildShareDock();
            return;
        }

        if (remoteSharing)
        {
            // Zoom is reset only when the presenter changes, so repeated calls during one share
            // keep the user's zoom.
            if (!string.Equals(_lastScreenIdentity, _activeScreenIdentity, StringComparison.Ordinal))
            {
                _lastScreenIdentity = _activeScreenIdentity;
                ResetShareZoom();
            }
            ScreenLayer.Visibility = Visibility.Visible;
            ScreenHost.Visibility = Visibility.Visible;
            LocalShareCard.Visibility = Visibility.Collapsed;
            ScreenLabel.Text = NameOf(_activeScreenIdentity) + " 正在共享";
            // The remote screen is attached only when an engine exists and the host already has a
            // window handle.
            if (_engine != null && ScreenHost.Handle != IntPtr.Zero)
                _engine.SetupScreenView(ScreenHost.Handle);
            FitScreenHost();
            ShareButton.Content = "屏幕共享";
            Dock.Visibility = Visibility.Collapsed;
            EnsureRemoteShareBar();
            RepositionRemoteShareBar();
            RebuildShareDock();
            return;
        }

        // A share that just ended resets zoom even when no remote identity was remembered, for
        // example after a local share.
        if (_lastScreenIdentity.Length > 0 || wasSharing)
        {
            _lastScreenIdentity = "";
            ResetShareZoom();
        }
        ScreenLayer.Visibility = Visibility.Collapsed;
        LocalShareCard.Visibility = Visibility.Collapsed;
        ShareButton.Content = "屏幕共享";
        Dock.Visibility = Visibility.Visible;
        HideMeetingChatWindow();
        _remoteShareBar?.HideOverlay();
        _videoDock?.HideDock();
        _videoDock?.AttachToMeeting(this);
        SyncDockHosts();
        UpdateSpotlight();
    }

    /// <summary>
    /// Uses the same test as the sharing flag computed in UpdateScreenLayer.
    /// </summary>
    private bool IsSharing => _localSharing || _activeScreenIdentity.Length > 0;

    private bool LocalShareCaptured => _localSharing && _captureRegion;

    /// <summary>
    /// Used by handlers that change members or media, so the share dock refreshes only while some
    /// share is on screen.
    /// </summary>
    private void RebuildShareDockIfSharing()
    {
        if (IsSharing)
            RebuildShareDock();
    }
}
