/*
 * Runs one meeting session over a single MeetingSocket. Join resets the session and connects;
 * incoming text signals then update the roster, the known tracks, the active remote screen and the
 * camera subscriptions, and incoming binary frames are split into mixed audio and video headers
 * for the UI. Microphone PCM and the camera and screen captures are sent only after the server's
 * joined signal, and each video track's descriptor JSON goes out before its first frame. Session
 * fields share _stateGate, while the camera and screen pipelines each keep their own lock around
 * their encoder, sequence and descriptor flags.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using NordeLix;

namespace BrivoDor.Meeting;

/// <summary>
/// 多人会议客户端:负责与会议服务之间的信令、JSON 状态/订阅,以及二进制音视频帧的收发。
/// 对外事件均经 UiThread.Post 投递到 UI 线程。
/// </summary>
public sealed class MeetingClient : IDisposable
{
    private readonly object _stateGate = new();
    private readonly MeetingSocket _socket = new();
    /// <summary>
    /// Restarted on every Join; its elapsed milliseconds become audio frame timestamps, so audio
    /// time counts from the start of the current join.
    /// </summary>
    private readonly Stopwatch _clock = Stopwatch.StartNew();

    // —— 状态(均受 _stateGate 保护)——
    private MeetingApi.MeetingJoin? _join;
    private uint _selfUid;
    private string _selfRole = "guest";
    private string _selfName = "";
    /// <summary>
    /// Set when the socket opens and cleared when it closes; every send path also requires
    /// _joinedOk, so an open socket alone sends nothing.
    /// </summary>
    private bool _socketOpen;
    private bool _joinedOk;                 // 收到 joined 后才发 state/订阅
    /// <summary>
    /// Remembers whether CallAwakeGuard is held, so SetCallAwake calls Acquire and Release only on
    /// a change and never twice in a row.
    /// </summary>
    private bool _callAwakeHeld;
    private volatile bool _muted = true;   // 入会默认静音,由用户主动解除
    /// <summary>
    /// Volatile because capture callbacks and frame paths read it without a lock; it becomes true
    /// only in the capture's Started callback.
    /// </summary>
    private volatile bool _cameraOn;
    private volatile bool _screenOn;
    private bool _disposed;

    /// <summary>
    /// Replaced as a whole list on each roster or joined signal rather than edited in place;
    /// readers take array snapshots under the lock.
    /// </summary>
    private List<MeetingParticipant> _roster = new();
    /// <summary>
    /// Keyed by MeetingTrack.KeyOf(uid, kind) with ordinal comparison, so a later track for the
    /// same uid and kind overwrites the earlier one.
    /// </summary>
    private readonly Dictionary<string, MeetingTrack> _tracks = new(StringComparer.Ordinal);
    /// <summary>
    /// Null means no remote screen is active; it is set by screen-state, by adoption from the
    /// roster, or by the first screen video frame from another uid.
    /// </summary>
    private uint? _activeScreenUid;
    /// <summary>
    /// The camera set last sent in a subscription message; it is compared with the next set so an
    /// unchanged set is not resent.
    /// </summary>
    private HashSet<uint> _subscribedCams = new();
    private bool _subscribedScreen;
    private string _screenTitle = "屏幕";
    /// <summary>
    /// Cap on remote camera subscriptions; when more cameras are on, the lowest uids are chosen.
    /// </summary>
    private const int MaxCameraSubscriptions = 9;

    // 媒体状态(各自独立的锁)
    private readonly object _cameraGate = new();
    private readonly object _screenGate = new();
    /// <summary>
    /// Incremented for every sent audio frame and not reset by Join.
    /// </summary>
    private uint _audioSeq;
    private MeetingVideoEncoder? _cameraEncoder;
    private MeetingCameraCapture? _cameraCapture;
    private uint _cameraSeq;
    /// <summary>
    /// Whether the track descriptor for the current camera encoder has been sent; it is cleared
    /// whenever the encoder is replaced, so the next frame sends it again.
    /// </summary>
    private bool _cameraTrackSent;
    private MeetingVideoEncoder? _screenEncoder;
    private MeetingScreenCapture? _screenCapture;
    private uint _screenSeq;
    private bool _screenTrackSent;
    /// <summary>
    /// The source size is compared with each incoming frame to detect a resized capture; the encode
    /// size is the FitSize result that the encoder was built with.
    /// </summary>
    private int _screenSourceWidth;
    private int _screenSourceHeight;
    private int _screenEncodeWidth;
    private int _screenEncodeHeight;

    // —— 对外事件 ——
    public event Action<MeetingParticipant, IReadOnlyList<MeetingParticipant>>? Joined;
    public event Action<IReadOnlyList<MeetingParticipant>>? RosterChanged;
    public event Action<MeetingTrack>? TrackReceived;
    public event Action<uint, string>? TrackEnded;
    public event Action<uint?, int, int>? ScreenStateChanged;
    public event Action<bool>? RecordingChanged;
    public event Action<MeetingProtocol.VideoHeader>? VideoReceived;
    public event Action<byte[], int, int, int>? LocalCameraFrame;
    public event Action<byte[]>? AudioReceived;
    public event Action<string>? Error;
    public event Action<string>? Closed;
    public event Action? LocalStateChanged;

    // —— 只读状态 ——
    public uint SelfUid { get { lock (_stateGate) return _selfUid; } }
    public string SelfRole { get { lock (_stateGate) return _selfRole; } }
    public string SelfName { get { lock (_stateGate) return _selfName; } }
    public bool IsConnected { get { lock (_stateGate) return _joinedOk; } }
    public bool IsMuted => _muted;
    public bool IsCameraOn => _cameraOn;
    public bool IsScreenOn => _screenOn;
    public string ScreenTitle => _screenTitle;
    public uint? ActiveScreenUid { get { lock (_stateGate) return _activeScreenUid; } }
    /// <summary>
    /// Returns a copy, so the caller's list is unaffected when a later signal replaces _roster.
    /// </summary>
    public IReadOnlyList<MeetingParticipant> Roster { get { lock (_stateGate) return _roster.ToArray(); } }

    public MeetingTrack? FindTrack(uint uid, string kind)
    {
        lock (_stateGate) return _tracks.TryGetValue(MeetingTrack.KeyOf(uid, kind), out var t) ? t : null;
    }

    /// <summary>
    /// The frame counters are incremented with Interlocked on socket and capture threads and read
    /// with Volatile.Read.
    /// </summary>
    public int SentCameraFrames => Volatile.Read(ref _sentCameraFrames);
    public int SentScreenFrames => Volatile.Read(ref _sentScreenFrames);
    public int ReceivedVideoFrames => Volatile.Read(ref _receivedVideoFrames);
    public int ReceivedAudioFrames => Volatile.Read(ref _receivedAudioFrames);

    private int _sentCameraFrames;
    private int _sentScreenFrames;
    /// <summary>
    /// A 0/1 flag that keeps at most one preview frame queued on the UI thread; frames that arrive
    /// while it is 1 skip the preview but are still encoded.
    /// </summary>
    private int _localPreviewPostPending;
    private int _receivedVideoFrames;
    private int _receivedAudioFrames;

    /// <summary>
    /// The handlers are attached once, and the same socket is reused by every later Join.
    /// </summary>
    public MeetingClient()
    {
        _socket.Opened += OnSocketOpened;
        _socket.TextReceived += OnSocketText;
        _socket.BinaryReceived += OnSocketBinary;
        _socket.Closed += OnSocketClosed;
    }

    // ============================ 入会/离会 ============================

    public void Join(MeetingApi.MeetingJoin join)
    {
        // After Dispose this does nothing. It releases any guard held from an earlier session
        // (joined reacquires it), then resets the session fields so that no roster, track or
        // subscription from an earlier meeting survives; with _joinedOk false, nothing is sent
        // until the joined signal arrives.
        if (_disposed) return;
        SetCallAwake(false);
        _join = join;
        lock (_stateGate)
        {
            _selfUid = join.Uid;
            _selfRole = string.IsNullOrEmpty(join.Role) ? "guest" : join.Role;
            _selfName = join.Name;
            _joinedOk = false;
            _roster = new List<MeetingParticipant>();
            _tracks.Clear();
            _activeScreenUid = null;
            _subscribedCams = new HashSet<uint>();
            _subscribedScreen = false;
        }
        _clock.Restart();

        // The log keeps only the text before '?', leaving any query string out of it.
        var url = MeetingProtocol.BuildWebSocketUrl(join.WsUrl, join.Token, MeetingApi.BaseUrl);
        NordeLixLog.D($"meeting client: join no={join.Meeting.MeetingNo} uid={join.Uid} " +
                      $"ws={url.Split('?')[0]}");
        _socket.Connect(url);
    }

    public void Leave()
    {
        // Screen and camera are each stopped inside their own try/catch, so a failing capture
        // still lets the socket close.
        SetCallAwake(false);
        try { StopScreenShare(); } catch (Exception) { }
        try { StopCamera(); } catch (Exception) { }
        _socket.Close();
        lock (_stateGate) _joinedOk = false;
    }

    public void Dispose()
    {
        // _disposed is set before Leave, so any OnSocketClosed that runs after this point returns
        // before posting UI events.
        if (_disposed) return;
        _disposed = true;
        Leave();
        _socket.Dispose();
    }

    // ============================ socket 回调 ============================

    private void OnSocketOpened()
    {
        lock (_stateGate) _socketOpen = true;
        NordeLixLog.D("meeting client: ws open");
    }

    private void OnSocketClosed(string reason)
    {
        // The flags are cleared before the captures are torn down, so frame callbacks that are
        // still running find canSend false and stop sending. The reason is delivered to the UI as
        // both Error and Closed.
        SetCallAwake(false);
        lock (_stateGate)
        {
            _socketOpen = false;
            _joinedOk = false;
        }
        try { StopScreenShare(); } catch (Exception) { }
        try { StopCamera(); } catch (Exception) { }
        if (_disposed) return;
        NordeLixLog.D($"meeting client: closed ({reason})");
        UiThread.Post(() =>
        {
            Error?.Invoke(reason);
            Closed?.Invoke(reason);
            LocalStateChanged?.Invoke();
        });
    }

    private void OnSocketText(string text)
    {
        // Text that does not parse is ignored, and signal types that are not listed fall through
        // to default.
        var signal = MeetingSignals.Parse(text);
        if (signal == null) return;
        switch (signal.Type)
        {
            case "joined":
                HandleJoined(signal);
                break;
            // Roster: the snapshot is taken inside the lock, then a remote screen may be adopted,
            // and the subscriptions are recomputed (sent only if the camera set changed).
            case "roster":
                MeetingParticipant[] roster;
                lock (_stateGate)
                {
                    _roster = signal.Participants.ToList();
                    roster = _roster.ToArray();
                }
                AdoptScreenFromRoster();
                UpdateSubscriptions(false);
                UiThread.Post(() => RosterChanged?.Invoke(roster));
                break;
            case "track":
                var track = signal.Track;
                if (track != null)
                {
                    lock (_stateGate) _tracks[track.Key] = track;
                    UiThread.Post(() => TrackReceived?.Invoke(track));
                }
                break;
            case "track-end":
            {
                // Removes the track, and clears the active screen only when the ended screen
                // belongs to the uid currently shown.
                var key = MeetingTrack.KeyOf(signal.TrackEndUid, signal.TrackEndKind);
                lock (_stateGate)
                {
                    _tracks.Remove(key);
                    if (signal.TrackEndKind == "screen" && _activeScreenUid == signal.TrackEndUid)
                        _activeScreenUid = null;
                }
                var uid = signal.TrackEndUid;
                var kind = signal.TrackEndKind;
                UiThread.Post(() => TrackEnded?.Invoke(uid, kind));
                break;
            }
            // The active uid is the signalled uid when ScreenActive is true, otherwise null; width
            // and height are passed on as received, then the subscriptions are rechecked.
            case "screen-state":
                lock (_stateGate)
                    _activeScreenUid = signal.ScreenActive ? signal.ScreenUid : null;
                {
                    uint? uid = signal.ScreenActive ? signal.ScreenUid : null;
                    var w = signal.ScreenWidth;
                    var h = signal.ScreenHeight;
                    UiThread.Post(() => ScreenStateChanged?.Invoke(uid, w, h));
                }
                UpdateSubscriptions(false);
                break;
            case "record-state":
            {
                var on = signal.Recording;
                UiThread.Post(() => RecordingChanged?.Invoke(on));
                break;
            }
            case "need-key":
                // Acts only on requests for this client's own nonzero uid; kind "screen" goes to
                // the screen encoder and any other kind to the camera encoder.
                if (signal.NeedKeyUid == SelfUid && signal.NeedKeyUid != 0)
                {
                    if (signal.NeedKeyKind == "screen") _screenEncoder?.RequestKeyframe();
                    else _cameraEncoder?.RequestKeyframe();
                }
                break;
            case "ended":
                NordeLixLog.D("meeting client: ended by server");
                // The socket is closed first, then the UI gets Closed with a fixed "meeting ended"
                // text.
                _socket.Close();
                UiThread.Post(() => Closed?.Invoke("会议已结束"));
                break;
            case "error":
            {
                var message = string.IsNullOrWhiteSpace(signal.ErrorMessage) ? "会议服务返回错误" : signal.ErrorMessage!;
                // SCREEN_BUSY stops the local share before the message is shown, which also sends
                // screen-stop if the share was on.
                if (signal.ErrorCode == "SCREEN_BUSY") StopScreenShare();
                UiThread.Post(() => Error?.Invoke(message));
                break;
            }
            default:
                break;
        }
    }

    /// <summary>
    /// The self uid, role and name from the server replace the Join values only when they are
    /// present. Self is looked up in the new roster by uid, or built from the local values when it
    /// is absent.
    /// </summary>
    private void HandleJoined(MeetingSignal signal)
    {
        MeetingParticipant? self;
        MeetingParticipant[] roster;
        lock (_stateGate)
        {
            if (signal.SelfUid != 0) _selfUid = signal.SelfUid;
            if (!string.IsNullOrWhiteSpace(signal.SelfRole)) _selfRole = signal.SelfRole!;
            if (!string.IsNullOrWhiteSpace(signal.SelfName)) _selfName = signal.SelfName!;
            _joinedOk = true;
            _roster = signal.Participants.ToList();
            roster = _roster.ToArray();
            self = _roster.FirstOrDefault(p => p.Uid == _selfUid)
                   ?? new MeetingParticipant(_selfUid, _selfName, _selfRole, true, false, false, _selfRole == "guest");
        }
        // The order matters: the guard is taken, state is sent now that _joinedOk is true, a
        // remote screen is adopted, subscriptions are forced, and a screen share that is already
        // on is announced again.
        SetCallAwake(true);
        // 上行状态:入会后再根据本地控制位发 state。
        SendState();
        AdoptScreenFromRoster();
        // force is true because Join reset _subscribedCams to empty, so an empty camera set would
        // otherwise match and no subscription would be sent.
        UpdateSubscriptions(true);
        if (_screenOn) SendScreenStartIfJoined();
        NordeLixLog.D($"meeting client: joined uid={SelfUid} role={SelfRole} roster={roster.Length}");
        UiThread.Post(() =>
        {
            Joined?.Invoke(self!, roster);
            RecordingChanged?.Invoke(signal.Recording);
            LocalStateChanged?.Invoke();
        });
    }

    // ============================ 上行 JSON ============================

    private void SendState()
    {
        // Updates made before joined are dropped here; HandleJoined calls this right after joined
        // so the current mute, camera and screen bits go out then.
        if (!_socketOpen) return;
        lock (_stateGate) if (!_joinedOk) return;
        _socket.SendText(MeetingProtocol.BuildStateJson(_muted, _cameraOn, _screenOn, _selfName));
    }

    /// <summary>
    /// The UI is notified even when SendState sends nothing, so the local controls always reflect
    /// _muted.
    /// </summary>
    public void SetMuted(bool muted)
    {
        _muted = muted;
        SendState();
        UiThread.Post(() => LocalStateChanged?.Invoke());
    }

    public void ToggleMute() => SetMuted(!_muted);

    private void UpdateSubscriptions(bool force)
    {
        HashSet<uint> cams;
        bool screen;
        lock (_stateGate)
        {
            // Remote participants with their camera on, sorted by uid, with at most nine taken.
            // Example: self 7 and cameras on for 12, 3 and 7 give {3, 12}; with cameras on for
            // uids 1 to 11, uids 1 to 9 are subscribed.
            cams = _roster.Where(p => p.Uid != _selfUid && p.Camera)
                .Select(p => p.Uid).OrderBy(uid => uid).Take(MaxCameraSubscriptions).ToHashSet();
            screen = true;
            // Without force, an unchanged camera set sends nothing; screen is always true, so the
            // message always asks for the screen.
            if (!force && cams.SetEquals(_subscribedCams) && screen == _subscribedScreen) return;
            _subscribedCams = cams;
            _subscribedScreen = screen;
        }
        _socket.SendText(MeetingProtocol.BuildSubJson(cams, true));
    }

    /// <summary>强制刷新订阅列表(仅在用户手动重新拉流时使用)。</summary>
    public void RefreshSubscriptions() => UpdateSubscriptions(true);

    /// <summary>请求指定轨道的关键帧(编码失真时使用)。</summary>
    public void RequestKeyframe(uint uid, string kind)
    {
        // A zero uid is ignored, so no request goes out before a uid is known.
        if (uid == 0) return;
        _socket.SendText(MeetingProtocol.BuildNeedKeyJson(uid, kind));
    }

    /// <summary>
    /// Adopts only when no screen is active: the first remote participant flagged as sharing
    /// becomes active, and the UI is told with width and height 0.
    /// </summary>
    private void AdoptScreenFromRoster()
    {
        uint? newActive = null;
        lock (_stateGate)
        {
            if (_activeScreenUid == null)
            {
                var any = _roster.FirstOrDefault(p => p.Screen && p.Uid != _selfUid);
                if (any != null) newActive = any.Uid;
            }
        }
        if (newActive == null) return;
        lock (_stateGate) _activeScreenUid = newActive;
        var uid = newActive.Value;
        UiThread.Post(() => ScreenStateChanged?.Invoke(uid, 0, 0));
    }

    // ============================ 二进制帧 ============================

    private void OnSocketBinary(byte[] data)
    {
        // Empty frames are dropped. A first byte of 0xA2 goes to the mixed-audio parser and every
        // other frame to the video parser; frames that fail to parse are dropped.
        if (data.Length == 0) return;
        if (data[0] == 0xA2)
        {
            var audio = MeetingProtocol.ParseAudioMix(data);
            if (audio == null) return;
            Interlocked.Increment(ref _receivedAudioFrames);
            UiThread.Post(() => AudioReceived?.Invoke(audio.Value.Pcm));
            return;
        }
        var header = MeetingProtocol.ParseVideo(data);
        if (header == null) return;
        var h = header.Value;
        // Video carrying the client's own uid is dropped before it is counted.
        if (h.Uid == SelfUid) return; // 丢弃自己回环的轨道
        Interlocked.Increment(ref _receivedVideoFrames);
        // JPEG frames are counted but not forwarded; the warning is posted once per client,
        // because Join does not reset _jpegWarned.
        if (h.IsJpeg)
        {
            if (!_jpegWarned)
            {
                _jpegWarned = true;
                UiThread.Post(() => Error?.Invoke("收到 MJPEG 画面(当前客户端只支持 H.264)"));
            }
            return;
        }
        // A screen frame makes its uid active when another uid was active or no screen track is
        // known for it; while no such track entry exists, every frame posts ScreenStateChanged
        // again with the frame's size.
        if (h.IsScreen)
        {
            bool newActive = false;
            lock (_stateGate)
            {
                if (_activeScreenUid != h.Uid || !_tracks.ContainsKey(MeetingTrack.KeyOf(h.Uid, "screen")))
                {
                    _activeScreenUid = h.Uid;
                    newActive = true;
                }
            }
            if (newActive)
            {
                var uid = h.Uid;
                var w = h.Width;
                var ht = h.Height;
                UiThread.Post(() => ScreenStateChanged?.Invoke(uid, w, ht));
            }
        }
        // Every remaining non-JPEG video header goes to the UI, screen or camera.
        UiThread.Post(() => VideoReceived?.Invoke(h));
    }

    private bool _jpegWarned;

    // ============================ 本地媒体 ============================

    public void SendAudio(byte[] pcm)
    {
        // Requires an open, joined socket and a nonzero uid before the mute check.
        if (pcm == null || pcm.Length == 0) return;
        bool canSend;
        lock (_stateGate) canSend = _socketOpen && _joinedOk && _selfUid != 0;
        if (!canSend) return;
        // 静音时不上行音频。
        if (_muted) return;
        byte[] payload;
        // The payload is always 640 bytes: a longer buffer keeps its first 640 bytes, and a
        // shorter one is zero-padded (a 480-byte buffer gets 160 trailing zeros). A buffer of
        // exactly 640 bytes is sent without a copy.
        if (pcm.Length == 640) payload = pcm;
        else if (pcm.Length > 640)
        {
            payload = new byte[640];
            Buffer.BlockCopy(pcm, 0, payload, 0, payload.Length);
        }
        else
        {
            payload = new byte[640];
            Buffer.BlockCopy(pcm, 0, payload, 0, pcm.Length);
        }
        // Milliseconds since the last Join, clamped at zero before the cast to uint.
        var ts = (uint)Math.Max(0, _clock.ElapsedMilliseconds);
        var frame = MeetingProtocol.BuildAudioFrame(_audioSeq++, ts, payload);
        _socket.SendBinary(frame);
    }

    public void StartCamera()
    {
        // _cameraOn becomes true only in Started, so a second call made before Started is stopped
        // by the _cameraCapture check instead.
        if (_cameraOn) return;
        if (!IsConnected)
        {
            ReportError("会议还在连接,稍后再打开摄像头");
            return;
        }
        lock (_cameraGate) { if (_cameraCapture != null) return; }
        MeetingVideoEncoder encoder;
        // The encoder is built before the capture, so an encoder failure reports an error without
        // opening the camera.
        try { encoder = new MeetingVideoEncoder(640, 480, 15, 480_000); }
        catch (Exception ex) { ReportError("摄像头编码器初始化失败:" + ex.Message); return; }

        var capture = new MeetingCameraCapture(640, 480, 15);
        lock (_cameraGate) { _cameraEncoder = encoder; _cameraCapture = capture; _cameraSeq = 0; _cameraTrackSent = false; }
        capture.Started += () =>
        {
            // The reference check ignores callbacks from a capture that has since been stopped or
            // replaced.
            lock (_cameraGate) { if (!ReferenceEquals(_cameraCapture, capture)) return; _cameraOn = true; }
            SendState();
            UiThread.Post(() => LocalStateChanged?.Invoke());
            NordeLixLog.D("meeting client: camera started");
        };
        capture.Failed += message =>
        {
            lock (_cameraGate)
            {
                if (!ReferenceEquals(_cameraCapture, capture)) return;
                // A failed capture drops its encoder and state, and then sends state so the camera
                // shows as off.
                _cameraOn = false; _cameraCapture = null; _cameraEncoder?.Dispose(); _cameraEncoder = null; _cameraTrackSent = false;
            }
            SendState(); ReportError("摄像头不可用:" + message); UiThread.Post(() => LocalStateChanged?.Invoke());
        };
        capture.Frame += OnCameraFrame;
        NordeLixLog.D("meeting client: camera opening");
        capture.Start(null);
        UiThread.Post(() => LocalStateChanged?.Invoke());
    }

    private void OnCameraFrame(byte[] bgra, int width, int height, int stride)
    {
        // Unlocked fast check; the lock below checks again because StopCamera may run in between.
        if (!_cameraOn) return;
        var previewHandler = LocalCameraFrame;
        if (previewHandler != null && Interlocked.CompareExchange(ref _localPreviewPostPending, 1, 0) == 0)
        {
            // Copies stride × height bytes for the UI handler, e.g. 2560 × 480 = 1,228,800 bytes
            // for 640×480 BGRA; the finally block clears the flag even if the handler throws, so
            // later previews are not blocked.
            var copy = new byte[stride * height];
            Buffer.BlockCopy(bgra, 0, copy, 0, copy.Length);
            UiThread.Post(() =>
            {
                try { previewHandler(copy, width, height, stride); }
                finally { Interlocked.Exchange(ref _localPreviewPostPending, 0); }
            });
        }
        lock (_cameraGate)
        {
            if (!_cameraOn || _cameraEncoder == null || _cameraCapture == null) return;
            try
            {
                // Encoding under _cameraGate keeps StopCamera, which disposes the encoder under
                // the same lock, from disposing it in mid-encode; the frames are described with
                // the fixed 640×480 at 15 fps.
                var frames = _cameraEncoder.EncodeBgra(bgra, width, height, stride);
                if (frames.Count > 0)
                    SendEncodedFrames(false, frames, _cameraEncoder, 640, 480, 15);
            }
            catch (Exception ex) { ReportError("摄像头编码失败:" + ex.Message); }
        }
    }

    public void StopCamera()
    {
        MeetingCameraCapture? capture;
        MeetingVideoEncoder? encoder;
        lock (_cameraGate)
        {
            // The fields are swapped out under the lock so that callbacks see null, and the
            // capture is stopped outside the lock.
            capture = _cameraCapture; encoder = _cameraEncoder;
            _cameraCapture = null; _cameraEncoder = null; _cameraOn = false; _cameraTrackSent = false;
        }
        // When nothing was open, the method returns without sending state or notifying the UI.
        if (capture == null && encoder == null) return;
        try { capture?.Stop(); } catch (Exception ex) { NordeLixLog.D("meeting client: camera stop " + ex.Message); }
        try { capture?.Dispose(); } catch (Exception ex) { NordeLixLog.D("meeting client: camera dispose " + ex.Message); }
        // Disposing the encoder under the lock waits for any encode that is in progress.
        lock (_cameraGate) encoder?.Dispose();
        SendState();
        UiThread.Post(() => LocalStateChanged?.Invoke());
    }

    public void StartScreenShare(SharePickerWindow.ShareTarget target)
    {
        if (_screenOn) return;
        if (!IsConnected) { ReportError("会议还在连接,稍后再共享屏幕"); return; }
        // Rejects a second start while a capture is stored.
        lock (_screenGate) { if (_screenCapture != null) return; }
        var capture = new MeetingScreenCapture();
        MeetingVideoEncoder? encoder = null;
        try
        {
            capture.Frame += OnScreenFrame;
            capture.Issue += issue => ReportError("屏幕共享:" + issue);
            // The capture starts first because the encode size comes from its source size, which
            // is clamped to at least 2 before FitSize bounds it to 1920×1080.
            capture.Start(target, 15);
            int srcW = Math.Max(2, capture.SourceWidth), srcH = Math.Max(2, capture.SourceHeight);
            var (dstW, dstH) = MeetingProtocol.FitSize(srcW, srcH, 1920, 1080);
            // A fitted size under 16 in either dimension aborts the start through the catch below.
            if (dstW < 16 || dstH < 16) throw new InvalidOperationException($"采集尺寸异常({srcW}×{srcH})");
            encoder = new MeetingVideoEncoder(dstW, dstH, 15, BitrateForScreen(dstW, dstH));
            lock (_screenGate)
            {
                _screenCapture = capture; _screenEncoder = encoder;
                _screenSourceWidth = srcW; _screenSourceHeight = srcH;
                _screenEncodeWidth = dstW; _screenEncodeHeight = dstH;
                _screenSeq = 0; _screenTrackSent = false;
                _screenTitle = string.IsNullOrWhiteSpace(capture.SourceTitle) ? target.Title : capture.SourceTitle;
            }
            // _screenOn is set only after the encoder and sizes are stored, so OnScreenFrame,
            // which checks _screenOn first, finds them ready.
            lock (_screenGate) _screenOn = true;
            SendScreenStartIfJoined();
            SendState();
            NordeLixLog.D($"meeting client: screen share started source={srcW}x{srcH} encode={dstW}x{dstH}");
            UiThread.Post(() => LocalStateChanged?.Invoke());
        }
        catch
        {
            // Unlike the camera, failures here are rethrown to the caller after the capture and
            // any encoder are released.
            try { capture.Stop(); } catch (Exception) { }
            encoder?.Dispose();
            capture.Dispose();
            throw;
        }
    }

    private void OnScreenFrame(byte[] bgra, int width, int height, int stride)
    {
        if (!_screenOn) return;
        lock (_screenGate)
        {
            if (!_screenOn || _screenEncoder == null || _screenCapture == null) return;
            try
            {
                // On a source resize the source size is updated first; the encoder is rebuilt only
                // when the new fitted size differs and is at least 16×16, and then the descriptor
                // is re-sent and screen-start announced with the new size.
                if (width > 1 && height > 1 && (width != _screenSourceWidth || height != _screenSourceHeight))
                {
                    _screenSourceWidth = width; _screenSourceHeight = height;
                    var (dstW, dstH) = MeetingProtocol.FitSize(width, height, 1920, 1080);
                    if (dstW >= 16 && dstH >= 16 && (dstW != _screenEncodeWidth || dstH != _screenEncodeHeight))
                    {
                        _screenEncoder.Dispose();
                        _screenEncoder = new MeetingVideoEncoder(dstW, dstH, 15, BitrateForScreen(dstW, dstH));
                        _screenEncodeWidth = dstW; _screenEncodeHeight = dstH;
                        _screenTrackSent = false;
                        SendScreenStartIfJoined();
                    }
                }
                // Frames are sent with the encode size, not the incoming frame size.
                var frames = _screenEncoder.EncodeBgra(bgra, width, height, stride);
                if (frames.Count > 0)
                    SendEncodedFrames(true, frames, _screenEncoder, _screenEncodeWidth, _screenEncodeHeight, 15);
            }
            catch (Exception ex) { ReportError("屏幕共享编码失败:" + ex.Message); }
        }
    }

    public void StopScreenShare()
    {
        MeetingScreenCapture? capture;
        MeetingVideoEncoder? encoder;
        bool wasOn;
        lock (_screenGate)
        {
            wasOn = _screenOn;
            capture = _screenCapture; encoder = _screenEncoder;
            // The sequence is reset here as well as in StartScreenShare.
            _screenCapture = null; _screenEncoder = null; _screenOn = false; _screenTrackSent = false; _screenSeq = 0;
        }
        if (capture == null && encoder == null) return;
        try { capture?.Stop(); } catch (Exception ex) { NordeLixLog.D("meeting client: screen stop " + ex.Message); }
        try { capture?.Dispose(); } catch (Exception ex) { NordeLixLog.D("meeting client: screen dispose " + ex.Message); }
        lock (_screenGate) encoder?.Dispose();
        // screen-stop and state are sent only when the share had reached _screenOn.
        if (wasOn)
        {
            _socket.SendText("{\"t\":\"screen-stop\"}");
            SendState();
        }
        UiThread.Post(() => LocalStateChanged?.Invoke());
    }

    private void SendScreenStartIfJoined()
    {
        bool canSend;
        lock (_stateGate) canSend = _socketOpen && _joinedOk;
        int w, h;
        lock (_screenGate) { w = _screenEncodeWidth; h = _screenEncodeHeight; }
        // Before any share the encode size is 0, so nothing is sent.
        if (canSend && w > 1 && h > 1) _socket.SendText(MeetingProtocol.BuildScreenStartJson(w, h));
    }

    private static int BitrateForScreen(int width, int height)
    {
        // ~2.5 Mbps @1080p, clamp。
        long area = (long)width * height;
        // Scales 2.5 Mbps by area relative to 1920×1080 in long arithmetic, then clamps. Examples:
        // 1920×1080 gives 2,500,000; 1280×720 gives 1,111,111; 640×360 computes to 1,250,000 ×
        // 921,600 / 8,294,400, about 277,777, clamped to 600,000.
        var bps = (int)(2_500_000L * area / (1920L * 1080L));
        return Math.Clamp(bps, 600_000, 4_000_000);
    }

    /// <summary>
    /// Always called while holding the camera or screen gate, which guards the sequence and
    /// descriptor flag read here and written back at the end.
    /// </summary>
    private void SendEncodedFrames(bool isScreen, IReadOnlyList<MeetingVideoEncoder.EncodedFrame> frames,
        MeetingVideoEncoder encoder, int width, int height, int fps)
    {
        if (frames.Count == 0) return;
        bool canSend;
        lock (_stateGate) canSend = _socketOpen && _joinedOk && _selfUid != 0;
        if (!canSend) return;
        bool trackSent = isScreen ? _screenTrackSent : _cameraTrackSent;
        uint seq = isScreen ? _screenSeq : _cameraSeq;
        var description = encoder.AvcC;
        var kind = isScreen ? "screen" : "camera";
        // Until the descriptor is sent, frames are skipped rather than sent, so no video frame
        // goes out for a track before its track JSON.
        foreach (var frame in frames)
        {
            if (frame.NewDescription != null) description = frame.NewDescription;
            if (!trackSent)
            {
                if (description == null || description.Length < 8)
                {
                    // 取描述符失败:须关键帧再试,避免永远卡在 needKeyframe。
                    encoder.RequestKeyframe();
                    continue;
                }
                _socket.SendText(MeetingProtocol.BuildTrackJson(
                    kind, MeetingProtocol.CodecString(description), width, height,
                    Convert.ToBase64String(description), fps));
                trackSent = true;
            }
            else if (frame.NewDescription != null)
            {
                // A new descriptor in mid-stream resends the track JSON before that frame.
                _socket.SendText(MeetingProtocol.BuildTrackJson(
                    kind, MeetingProtocol.CodecString(description), width, height,
                    Convert.ToBase64String(description), fps));
            }
            var ts = frame.TimestampMs;
            // Each frame takes the next per-track sequence number; SelfUid is read through the
            // locked property.
            var dataFrame = MeetingProtocol.BuildVideoFrame(isScreen, frame.Keyframe, SelfUid, seq++, ts, width, height, frame.Avcc);
            _socket.SendBinary(dataFrame);
            if (isScreen) Interlocked.Increment(ref _sentScreenFrames);
            else Interlocked.Increment(ref _sentCameraFrames);
        }
        if (isScreen) { _screenTrackSent = trackSent; _screenSeq = seq; }
        else { _cameraTrackSent = trackSent; _cameraSeq = seq; }
    }

    // ============================ 通话保活 ============================

    private void SetCallAwake(bool on)
    {
        // Not locked; it is called from Join, Leave, HandleJoined and OnSocketClosed.
        if (on == _callAwakeHeld) return;
        _callAwakeHeld = on;
        if (on) CallAwakeGuard.Acquire();
        else CallAwakeGuard.Release();
    }

    private void ReportError(string message)
    {
        // Logs at once and posts the message to the UI as Error.
        NordeLixLog.D("meeting client: " + message);
        UiThread.Post(() => Error?.Invoke(message));
    }
}
