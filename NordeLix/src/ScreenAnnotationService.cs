/*
 * Holds the shared list of annotation objects for a live session and keeps it in step with the
 * other side through the transport that Start installs. Each local gesture from the overlay
 * becomes a LocalOp. Its Apply steps run on the local list and go out as annot events, and its
 * Undo and Redo steps wait on bounded stacks. Incoming JSON is parsed and posted to the UI thread.
 * It is filtered by a per-session sequence cursor and applied to the same list, then the overlay
 * is redrawn and the delegate gets the new count. Stop detaches the transport callbacks and resets
 * all list, stack and cursor state.
 */
using System.Collections;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using WinPoint = System.Windows.Point;

namespace NordeLix;

/// <summary>
/// 全功能屏幕标注服务。
/// </summary>
public sealed class ScreenAnnotationService : IScreenAnnotation
{
    private ScreenAnnotationConfig? _config;
    private IScreenAnnotationTransport? _transport;
    private readonly List<AnnotationObject> _objects = new();
    private readonly List<LocalOp> _undoStack = new();
    private readonly List<LocalOp> _redoStack = new();
    private AnnotationOverlay? _overlay;
    private AnnotationTool _currentTool = AnnotationTool.Pen;
    private bool _canEdit = true;
    private Color _strokeColor = Colors.Red;
    private double _strokeWidth = 0.01;
    private int _idCounter;
    private int _eventCounter;
    /// <summary>
    /// Highest remote seq applied so far; events at or below it are dropped, and it returns to 0 on
    /// Stop or a session change.
    /// </summary>
    private int _lastSeq;
    private int _videoW, _videoH;
    private string _lastSessionId = "";
    /// <summary>
    /// Object data captured when a select-drag begins, so undoing the move restores the pre-drag
    /// position rather than an intermediate one; consumed and cleared by OnSelectMove.
    /// </summary>
    private Dictionary<string, object?>? _moveStartSnapshot;

    internal Func<long> InkClockMs { get; set; } = () => Environment.TickCount64;
    /// <summary>仅本人书写笔记连续笔迹的 50ms coalesce 节流。</summary>
    internal AnnotationInkThrottle PenInkThrottle { get; }
    /// <summary>
    /// Tag used in object and event ids when the config has no ClientId: "local-" plus the first 8
    /// hex digits of a new Guid.
    /// </summary>
    private readonly string _fallbackTag = "local-" + Guid.NewGuid().ToString("N")[..8];

    public ScreenAnnotationService()
        => PenInkThrottle = new AnnotationInkThrottle(() => InkClockMs());

    public IScreenAnnotationDelegate? Delegate { get; set; }
    /// <summary>镜像钩子:每个发出的事件 JSON 也交给它。</summary>
    public Action<string>? Mirror { get; set; }

    /// <summary>服务端 command 透传。</summary>
    public Action<string>? OnServerCommand { get; set; }

    // ========== 生命周期 ==========
    public void Start(ScreenAnnotationConfig config)
    {
        NordeLixLog.D($"annot: start room={config.RoomId} client={config.ClientId} sid={config.SessionId ?? "nil"} annotator={config.IsAnnotator}");
        // Stop runs while _config still holds the previous config, so a previous annotator's
        // canvas is cleared and that clear is sent over the old transport before it closes.
        Stop();
        _config = config;
        _canEdit = config.IsAnnotator;
        if (_overlay != null) _overlay.CanEdit = _canEdit;

        var transport = config.Transport;
        _transport = transport;
        transport.OnAnnot = json => OnRemoteAnnot(json);
        transport.OnDisconnected = reason =>
            UiThread.Post(() => Delegate?.DidDisconnect(this, reason));
        // A session change empties the canvas and both stacks, so undo or redo cannot bring back
        // objects from the earlier session, and it rewinds the sequence cursor.
        transport.OnSessionChanged = sid =>
            UiThread.Post(() =>
            {
                NordeLixLog.D($"annot: 会话切换 {_lastSessionId} → {sid},清空画布");
                _objects.Clear();
                _undoStack.Clear();
                _redoStack.Clear();
                _lastSeq = 0;
                _lastSessionId = sid;
                _overlay?.SetObjects(_objects);
                _overlay?.InvalidateVisual();
                NotifyCount();
            });
        transport.Connect(config.RoomId, config.ClientId, config.SessionId,
            config.RoomToken, _lastSeq,
            onConnected: () => UiThread.Post(
                () => Delegate?.DidConnect(this, config.RoomId)),
            onError: err => UiThread.Post(
                () => Delegate?.DidError(this, err)));
    }

    public void Stop()
    {
        NordeLixLog.D($"annot: stop objects={_objects.Count}");
        // Clear commits a cmd.clear op, so it has to run before the transport is closed below for
        // the peer to receive it.
        if (_config?.IsAnnotator == true) Clear();
        if (_transport != null)
        {
            // Handlers are detached before Close so the closed transport no longer calls into this
            // instance.
            _transport.OnAnnot = null;
            _transport.OnDisconnected = null;
            _transport.OnSessionChanged = null;
            _transport.Close();
        }
        _transport = null;
        _config = null;
        _objects.Clear();
        _undoStack.Clear();
        _redoStack.Clear();
        _lastSeq = 0;
        _lastSessionId = "";
        _overlay?.DismissTextField();
        // The overlay gets a fresh empty list rather than _objects.
        _overlay?.SetObjects(new List<AnnotationObject>());
        UiThread.Post(() => Delegate?.ObjectCountDidChange(this, 0));
    }

    // ========== UI ==========
    public FrameworkElement CreateOverlayView()
    {
        // The overlay starts from the service's current tool, colour, width and permission, so
        // setters called before the view exists still take effect.
        var overlay = new AnnotationOverlay
        {
            CanEdit = _canEdit,
            CurrentTool = _currentTool,
            StrokeColor = _strokeColor,
            StrokeWidth = _strokeWidth,
            IdProvider = NextId
        };
        overlay.SetObjects(_objects);
        overlay.SetVideoSize(_videoW, _videoH);
        // Finished pen strokes, shapes and text each become one undoable op whose undo deletes the
        // object.
        overlay.OnStrokeCompleted = o => CommitLocal(CreateOp(o));
        // While a pen stroke is in progress, Begin resets the throttle, SendPenInk sends partial
        // strokes and End closes the run; the final stroke is committed separately through
        // OnStrokeCompleted.
        overlay.OnPenStrokeBegan = _ => PenInkThrottle.Begin();
        overlay.OnPenInk = SendPenInk;
        overlay.OnPenStrokeEnded = () => PenInkThrottle.End();
        overlay.OnShapeCompleted = o => CommitLocal(CreateOp(o));
        overlay.OnTextCompleted = o => CommitLocal(CreateOp(o));
        overlay.OnErase = id => EraseObject(id, "eraser");
        overlay.OnMoveStarted = moved =>
        {
            // 记下移动前快照,用于 Undo
            var origin = _objects.FirstOrDefault(o => o.Id == moved.Id);
            if (origin != null) _moveStartSnapshot = ScreenAnnotationCodec.ObjectData(origin);
        };
        overlay.OnSelectMove = moved =>
        {
            // 选择工具移动。
            // 语义与橡皮不同:同 id 覆盖(origin 在移动前已记入 Undo 快照)。
            var origin = _objects.FirstOrDefault(o => o.Id == moved.Id);
            if (origin == null) return;
            var op = new LocalOp();
            op.Apply.Add(("obj.upsert", ScreenAnnotationCodec.ObjectData(moved)));
            // If no snapshot was taken at move start, the object as it stands before the upsert
            // below is used as the undo state.
            op.Undo.Add(("obj.upsert", _moveStartSnapshot ?? ScreenAnnotationCodec.ObjectData(origin)));
            op.Redo.Add(("obj.upsert", ScreenAnnotationCodec.ObjectData(moved)));
            _moveStartSnapshot = null;
            CommitLocal(op);
        };
        // 激光笔:不入对象列表,只发 laser 事件。
        overlay.OnLaser = (pts, color, ageMs) =>
        {
            // Laser points are only sent; they never enter _objects or the undo stack.
            SendEvent("laser", new Dictionary<string, object?>
            {
                ["pts"] = pts.Select(p => new[] { p.X, p.Y }).ToList(),
                ["color"] = NordeLixCodec.HexString(color),
                ["ageMs"] = ageMs
            });
        };
        _overlay = overlay;
        return overlay;
    }

    private LocalOp CreateOp(AnnotationObject o)
    {
        // An empty id or the "?" placeholder is replaced with a fresh id before any snapshot is
        // taken, so Apply, Undo and Redo all refer to the same id.
        if (string.IsNullOrEmpty(o.Id) || o.Id == "?") o.Id = NextId();
        return new LocalOp
        {
            Apply = { ("obj.upsert", ScreenAnnotationCodec.ObjectData(o)) },
            Undo = { ("obj.delete", new Dictionary<string, object?> { ["id"] = o.Id, ["reason"] = "undo" }) },
            Redo = { ("obj.upsert", ScreenAnnotationCodec.ObjectData(o)) }
        };
    }

    // ========== 测试接缝 ==========

    internal void UseTransportForTest(IScreenAnnotationTransport transport) => _transport = transport;
    internal void CommitPenStrokeForTest(PenObject o) => CommitLocal(CreateOp(o));

    /// <summary>增量帧门控:复用 <see cref="AnnotationInkThrottle"/></summary>
    internal void SendPenInk(PenObject o)
    {
        if (_transport == null) return;
        // The throttle decides from the current point count whether enough time or points have
        // passed; MarkSent records what was sent.
        if (!PenInkThrottle.ShouldSend(o.Points.Count)) return;
        PenInkThrottle.MarkSent(o.Points.Count);
        // Partial strokes are sent with compact logging and are not applied locally or pushed on
        // the undo stack.
        SendEvent("obj.upsert", ScreenAnnotationCodec.ObjectData(o), true);
    }

    /// <summary>
    /// An unknown id is ignored; otherwise undo re-upserts the object data captured before
    /// deletion, and the reason ("eraser" or "select") goes out with the delete.
    /// </summary>
    private void EraseObject(string id, string reason)
    {
        var obj = _objects.FirstOrDefault(o => o.Id == id);
        if (obj == null) return;
        var op = new LocalOp();
        op.Apply.Add(("obj.delete", new Dictionary<string, object?> { ["id"] = id, ["reason"] = reason }));
        op.Undo.Add(("obj.upsert", ScreenAnnotationCodec.ObjectData(obj)));
        op.Redo.Add(("obj.delete", new Dictionary<string, object?> { ["id"] = id, ["reason"] = reason }));
        CommitLocal(op);
    }

    public void SetTool(AnnotationTool tool)
    {
        _currentTool = tool;
        _overlay?.DismissTextField();  // 切走文字工具隐藏未确认草稿
        if (_overlay != null) { _overlay.CurrentTool = tool; _overlay.InvalidateVisual(); }
    }
    public void SetColor(Color color)
    {
        _strokeColor = color;
        if (_overlay != null) { _overlay.StrokeColor = color; _overlay.InvalidateVisual(); }
    }
    public void SetStrokeWidth(double widthFraction)
    {
        _strokeWidth = widthFraction;
        if (_overlay != null) { _overlay.StrokeWidth = widthFraction; _overlay.InvalidateVisual(); }
    }
    public void SetAllowRemoteEdit(bool enabled)
    {
        // Local editing stays enabled here; the chosen value travels only in the cmd.permission
        // event, which a non-annotator peer applies in OnRemoteAnnot.
        _canEdit = true;
        if (_overlay != null) _overlay.CanEdit = true;
        SendEvent("cmd.permission", new Dictionary<string, object?> { ["allowRemoteEdit"] = enabled });
    }

    // ========== 撤销 / 重做 / 清空 / 保存 ==========
    public void Undo()
    {
        if (_undoStack.Count == 0) return;
        var op = _undoStack[^1];
        _undoStack.RemoveAt(_undoStack.Count - 1);
        // Undo steps are both applied locally and broadcast, so the peer reverts the same change;
        // the op then moves to the redo stack.
        foreach (var (name, data) in op.Undo)
        {
            ApplyEvent(name, data);
            SendEvent(name, data);
        }
        _redoStack.Add(op);
        NotifyCount();
    }

    public void Redo()
    {
        if (_redoStack.Count == 0) return;
        var op = _redoStack[^1];
        _redoStack.RemoveAt(_redoStack.Count - 1);
        foreach (var (name, data) in op.Redo)
        {
            ApplyEvent(name, data);
            SendEvent(name, data);
        }
        _undoStack.Add(op);
        NotifyCount();
    }

    public void Clear()
    {
        _overlay?.DismissTextField();
        _overlay?.ResetDraftState();  // 清空一并丢弃未提交草稿
        var op = new LocalOp();
        op.Apply.Add(("cmd.clear", new Dictionary<string, object?>()));
        // The undo of a clear re-upserts every object present now; on an empty canvas it has no
        // steps.
        op.Undo.AddRange(_objects.Select(o =>
            ("obj.upsert", ScreenAnnotationCodec.ObjectData(o))));
        op.Redo.Add(("cmd.clear", new Dictionary<string, object?>()));
        CommitLocal(op);
    }

    public void Save() => SendEvent("session.save", new Dictionary<string, object?>());

    /// <summary>删除当前选中对象。</summary>
    public void DeleteSelected()
    {
        var selected = _overlay?.SelectedObjectId();
        if (!string.IsNullOrEmpty(selected))
            EraseObject(selected, "select");
    }

    /// <summary>视频分辨率变化时调用(标注坐标基于视频分辨率)</summary>
    public void OnVideoSizeChanged(int width, int height)
    {
        _videoW = width; _videoH = height;
        _overlay?.SetVideoSize(width, height);
    }

    // ========== 私有 ==========
    private void CommitLocal(LocalOp op)
    {
        foreach (var (name, data) in op.Apply)
        {
            ApplyEvent(name, data);
            SendEvent(name, data);
        }
        _undoStack.Add(op);
        // The stack keeps at most 100 ops, dropping the oldest; any new op also empties the redo
        // stack.
        if (_undoStack.Count > 100) _undoStack.RemoveAt(0);
        _redoStack.Clear();
        NotifyCount();
    }

    private void SendEvent(string opName, Dictionary<string, object?> data, bool compact = false)
    {
        // Outgoing events carry a per-client eventId such as "c7-e3" but no seq; seq is read only
        // from incoming events.
        var evt = new Dictionary<string, object?>
        {
            ["type"] = "annot",
            ["clientId"] = _config?.ClientId ?? "",
            ["eventId"] = NextEventId(),
            ["op"] = opName,
            ["data"] = data
        };
        var json = JsonSerializer.Serialize(evt);
        if (compact)
            NordeLixLog.D($"annot: send op={opName} (增量 {(data.TryGetValue("pts", out var p) && p is ICollection c ? c.Count : 0)} 点,点列略)");
        else
            NordeLixLog.D("annot: send op=" + opName + " " + json[..Math.Min(json.Length, 160)]);
        _transport?.SendAnnot(json);
        Mirror?.Invoke(json);
    }

    /// <summary>应用事件到本地对象列表</summary>
    private void ApplyEvent(string opName, Dictionary<string, object?>? data)
    {
        switch (opName)
        {
            case "obj.upsert":
                // Local data is serialized and reparsed so local and remote upserts go through the
                // same ParseObject; an existing id is replaced in place, keeping its draw order.
                if (ScreenAnnotationCodec.ParseObject(DataToJsonElement(data)) is { } o)
                {
                    var idx = _objects.FindIndex(x => x.Id == o.Id);
                    if (idx >= 0) _objects[idx] = o; else _objects.Add(o);
                }
                break;
            case "obj.delete":
                if (data != null && data.TryGetValue("id", out var idObj) && idObj is string id)
                    _objects.RemoveAll(o => o.Id == id);
                break;
            case "cmd.clear":
                _objects.Clear();
                break;
        }
        if (_overlay != null)
        {
            _overlay.SetObjects(_objects);
            _overlay.InvalidateVisual();
        }
    }

    // 收到远程事件
    private void OnRemoteAnnot(string json)
    {
        // JSON that does not parse as an annot event is passed to OnServerCommand instead of being
        // drawn.
        var evt = ScreenAnnotationCodec.ParseEvent(json);
        if (evt == null)
        {
            UiThread.Post(() => OnServerCommand?.Invoke(json));
            return;  // 对齐 js-sdk/harmony:服务端本地推进的命令透传,不当笔画渲染
        }
        UiThread.Post(() =>
        {
            // 会话切换检测:切班时重置 seq 游标。
            if (!string.IsNullOrEmpty(evt.SessionId) && !string.IsNullOrEmpty(_lastSessionId) && evt.SessionId != _lastSessionId)
            {
                NordeLixLog.D($"annot: 会话切换 {_lastSessionId} → {evt.SessionId},重置 seq 游标");
                _lastSeq = 0;
            }
            if (!string.IsNullOrEmpty(evt.SessionId)) _lastSessionId = evt.SessionId;

            // Example: with _lastSeq 5, a repeated seq 5 is dropped and seq 6 is applied and
            // becomes the new cursor.
            if (evt.Seq <= _lastSeq)
            {
                NordeLixLog.D($"annot: 收到旧事件丢弃 seq={evt.Seq}(last={_lastSeq}) op={evt.Op}");
                return;
            }
            _lastSeq = evt.Seq;
            // Values in this dictionary are JsonElement, not CLR types, which is why GetString and
            // the checks below handle JsonElement.
            var data = evt.Data != null ? JsonElementToDict(evt.Data.Value) : null;
            switch (evt.Op)
            {
                case "obj.upsert":
                    if (ScreenAnnotationCodec.ParseObject(evt.Data) is { } o)
                    {
                        var idx = _objects.FindIndex(x => x.Id == o.Id);
                        if (idx >= 0) _objects[idx] = o; else _objects.Add(o);
                    }
                    break;
                case "obj.delete":
                    if (GetString(data, "id") is { } delId)
                        _objects.RemoveAll(o => o.Id == delId);
                    break;
                case "cmd.clear":
                    _objects.Clear();
                    break;
                case "laser":
                    // 远端激光笔(只给本人看)
                    {
                        var pts = new List<WinPoint>();
                        // pts must be an array of [x, y] arrays; entries that are shorter or not
                        // numeric are skipped.
                        if (data != null && data.TryGetValue("pts", out var lpObj) && lpObj is JsonElement lpEl
                            && lpEl.ValueKind == JsonValueKind.Array)
                        {
                            foreach (var p in lpEl.EnumerateArray())
                            {
                                if (p.ValueKind == JsonValueKind.Array)
                                {
                                    var a = p.EnumerateArray().ToArray();
                                    if (a.Length >= 2 && a[0].TryGetDouble(out var px) && a[1].TryGetDouble(out var py))
                                        pts.Add(new WinPoint(px, py));
                                }
                            }
                        }
                        var color = NordeLixCodec.ColorFromHex(GetString(data, "color"));
                        // ageMs falls back to 1200 when missing or not an Int32.
                        var ageMs = data != null && data.TryGetValue("ageMs", out var am) && am is JsonElement a2
                            && a2.TryGetInt32(out var i) ? i : 1200;
                        // Fewer than two valid points show nothing.
                        if (pts.Count >= 2) _overlay?.ShowRemoteLaser(pts, color, ageMs);
                    }
                    break;
                case "cmd.permission":
                    // 权限移到工具条的对象点选切换,移除标注弹窗后
                    // 本端无弹窗控件可同步,远端发的标准权限事件在这里应用。
                    var allow = data != null && data.TryGetValue("allowRemoteEdit", out var v)
                        && (v is JsonElement je
                            ? je.ValueKind == JsonValueKind.True
                            : v is bool b && b);
                    // An annotator ignores remote permission events and keeps its own edit state.
                    if (_config?.IsAnnotator != true)
                    {
                        _canEdit = allow;
                        if (_overlay != null) _overlay.CanEdit = allow;
                        Delegate?.OnEditPermissionChanged(this, allow);
                    }
                    break;
            }
            if (_overlay != null)
            {
                _overlay.SetObjects(_objects);
                _overlay.InvalidateVisual();
            }
            // Laser events are left out of the log.
            if (evt.Op != "laser")
                NordeLixLog.D($"annot: recv seq={evt.Seq} op={evt.Op} objects={_objects.Count}");
            Delegate?.DidReceiveRemoteEvent(this, evt.Op);
            NotifyCount();
        });
    }

    // ========== 辅助 ==========
    private static JsonElement? DataToJsonElement(Dictionary<string, object?>? data)
    {
        if (data == null) return null;
        var json = JsonSerializer.Serialize(data);
        // Clone gives an element that does not depend on the parsed document.
        return JsonDocument.Parse(json).RootElement.Clone();
    }

    private static Dictionary<string, object?>? JsonElementToDict(JsonElement el)
    {
        if (el.ValueKind != JsonValueKind.Object) return null;
        var dict = new Dictionary<string, object?>();
        foreach (var prop in el.EnumerateObject())
            dict[prop.Name] = prop.Value.Clone();
        return dict;
    }

    private static string? GetString(Dictionary<string, object?>? data, string key)
    {
        if (data == null || !data.TryGetValue(key, out var v)) return null;
        if (v is string s) return s;
        // A JSON string element is unwrapped; numbers or other kinds yield null.
        if (v is JsonElement je && je.ValueKind == JsonValueKind.String) return je.GetString();
        return null;
    }

    /// <summary>
    /// Object ids look like "c7-a1", "c7-a2" for ClientId "c7"; the counter is never reset by Stop.
    /// </summary>
    private string NextId() => $"{ClientTag()}-a{++_idCounter}";

    /// <summary>标签:客户端 clientId,为空时用本地随机标签</summary>
    private string ClientTag()
    {
        var tag = _config?.ClientId ?? "";
        return string.IsNullOrEmpty(tag) ? _fallbackTag : tag;
    }
    private string NextEventId() => $"{ClientTag()}-e{++_eventCounter}";

    /// <summary>
    /// The count is read when the posted action runs, not when it is queued.
    /// </summary>
    private void NotifyCount()
        => UiThread.Post(() => Delegate?.ObjectCountDidChange(this, _objects.Count));

    // 本地操作(支持撤销)
    private sealed class LocalOp
    {
        /// <summary>
        /// Apply runs on commit, Undo on undo and Redo on redo; each entry is an op name plus its
        /// event data.
        /// </summary>
        public List<(string Op, Dictionary<string, object?> Data)> Apply { get; } = new();
        public List<(string Op, Dictionary<string, object?> Data)> Undo { get; } = new();
        public List<(string Op, Dictionary<string, object?> Data)> Redo { get; } = new();
    }
}
