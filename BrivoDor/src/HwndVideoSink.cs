/*
 * Copies each incoming BGRA frame into a retained buffer and uses GDI to stretch it onto every
 * registered window, optionally zoomed and panned per window or scaled to cover it, with a second
 * stream drawn as a bordered corner overlay. One static dispatcher subclasses each HWND once for
 * all sinks in the process and routes its messages to the most recently attached sink. That sink
 * repaints from the retained frame on paint messages and turns mouse and wheel messages of
 * interactive windows into PointerInput events. ProcGate is never held while _gate is taken, so
 * the two locks cannot deadlock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using NordeLix;

namespace BrivoDor;

/// <summary>远端视频输出：WGC BGRA 帧拷栈上目标窗口（本窗口或录屏独立 Win32 窗口）。
/// 与嵌入式 SDL 对齐：视频窗可响应 pin/单击/滚轮，并被用户移动与缩放。</summary>
internal sealed class HwndVideoSink : IDisposable
{
    /// <summary>
    /// Guards the target list and the retained frame buffers; every blit runs under it, so a push
    /// and a paint never draw from a half-copied buffer.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Windows currently drawn to; AddHwnd checks for an existing entry and SetHwnd clears first,
    /// so each HWND appears at most once.
    /// </summary>
    private readonly List<Target> _targets = new(2);

    private const int WmPaint = 0x000F;
    private const int WmEraseBkgnd = 0x0014;
    private const int WmMouseMove = 0x0200;
    private const int WmLeftButtonDown = 0x0201;
    private const int WmLeftButtonUp = 0x0202;
    private const int WmLeftButtonDblClk = 0x0203;
    private const int WmMouseWheel = 0x020A;
    private const int WmNcHitTest = 0x0084;
    private const int WmKeyDown = 0x0100;
    private const int HtClient = 1;
    private const int MkShift = 0x0004;
    private const int MkControl = 0x0008;
    private const int MkLeftButton = 0x0001;
    private const int GwlWndProc = -4;
    private const uint DibRgbColors = 0;
    private const uint SrcCopy = 0x00CC0020;
    private const uint Whiteness = 0x00FF0062;
    private const int StretchHalftone = 4;

    /// <summary>共享视频夹层：宽为客户区宽的 30%，高为宽 × 0.75，贴右上角，白边框。</summary>
    private const double SecondaryPipWidthRatio = 0.30;
    /// <summary>
    /// Overlay height as a fraction of its width, so a 384-pixel-wide overlay is 288 high.
    /// </summary>
    private const double SecondaryPipHeightRatio = 0.75;
    /// <summary>
    /// Width in pixels of the white frame left visible on each side of the overlay image.
    /// </summary>
    private const int SecondaryPipBorder = 2;
    /// <summary>
    /// Upper bound on the gap to the client edges; DrawSecondaryPipLocked lowers it to clientW /
    /// 20, but not below 4.
    /// </summary>
    private const int SecondaryPipMargin = 8;

    /// <summary>
    /// Latest primary frame, kept so new targets, zoom changes and paint messages can redraw
    /// without waiting for the next push.
    /// </summary>
    private byte[]? _last;
    private int _lastW, _lastH, _lastStride;
    /// <summary>
    /// Latest overlay frame; null means no overlay is drawn.
    /// </summary>
    private byte[]? _lastSecondary;
    private int _secondaryW, _secondaryH, _secondaryStride;

    /// <summary>
    /// 1 while armed; it starts armed so the first pushed frame fires OnFirstFrame, and NoteFrame
    /// clears it so later frames do not.
    /// </summary>
    private int _firstFrameArmed = 1;
    /// <summary>
    /// Read by push threads without taking _gate; while set, primary and overlay pushes are dropped
    /// and repaints skip the overlay.
    /// </summary>
    private volatile bool _muted;
    /// <summary>已接收远端视频帧数（含静音）。</summary>
    private long _frameSeq;

    /// <summary>
    /// Invoked on the thread that calls PushBgra, before _gate is taken.
    /// </summary>
    public System.Action? OnFirstFrame;

    [DllImport("user32.dll")] private static extern nint GetDC(nint hWnd);
    [DllImport("user32.dll")] private static extern int ReleaseDC(nint hWnd, nint hDC);
    [DllImport("gdi32.dll")] private static extern int SetStretchBltMode(nint hdc, int mode);
    [DllImport("gdi32.dll")]
    private static extern int StretchDIBits(nint hdc, int xDest, int yDest, int wDest, int hDest,
        int xSrc, int ySrc, int wSrc, int hSrc, byte[] lpBits, ref BitmapInfo lpbmi, uint iUsage, uint rop);
    [DllImport("gdi32.dll")]
    private static extern bool PatBlt(nint hdc, int x, int y, int w, int h, uint rop);
    [DllImport("user32.dll")]
    private static extern nint DefWindowProc(nint hWnd, uint msg, nint wParam, nint lParam);
    [DllImport("user32.dll")] private static extern bool GetClientRect(nint hWnd, out RECT rect);
    [DllImport("user32.dll")] private static extern bool ScreenToClient(nint hWnd, ref POINT pt);
    [DllImport("user32.dll")] private static extern nint SetCapture(nint hWnd);
    [DllImport("user32.dll")] private static extern bool ReleaseCapture();
    [DllImport("user32.dll")] private static extern nint SetFocus(nint hWnd);
    [DllImport("user32.dll")] private static extern nint GetParent(nint hWnd);
    [DllImport("user32.dll")]
    private static extern bool PostMessage(nint hWnd, uint msg, nint wParam, nint lParam);

    // ClientShare 与 Host 常同进程：每 HWND 只允许 SetWindowLong 一次，用共享分发。
    private static readonly object ProcGate = new();
    /// <summary>
    /// Maps each subclassed HWND to the window procedure it replaced and to the sinks attached to
    /// it.
    /// </summary>
    private static readonly Dictionary<nint, WndProcRegistration> ProcMap = new();
    public delegate nint WndProcDelegate(nint hWnd, uint msg, nint wParam, nint lParam);
    /// <summary>
    /// Kept in a static field so the delegate stays reachable while its function pointer is
    /// installed as a window procedure.
    /// </summary>
    private static readonly WndProcDelegate SharedProc = SharedWndProc;

    /// <summary>
    /// Original is the procedure replaced by the first subclass of the window; the last entry in
    /// Sinks receives its messages.
    /// </summary>
    private sealed class WndProcRegistration
    {
        public nint Original;
        public readonly List<HwndVideoSink> Sinks = new();
    }

    /// <summary>
    /// Per-window drawing state: Cover scales the frame uniformly to fill the client area, Zoom and
    /// Pan select a source rectangle, and Interactive enables pointer forwarding.
    /// </summary>
    private sealed class Target
    {
        public nint Hwnd;
        public bool Cover;
        public double Zoom = 1.0;
        public double PanX, PanY;
        public bool Interactive;
    }

    public bool Muted { get => _muted; set => _muted = value; }
    /// <summary>
    /// Interlocked.Read returns a whole 64-bit value even on platforms where plain long reads are
    /// not atomic.
    /// </summary>
    public long FrameSeq => Interlocked.Read(ref _frameSeq);
    public int TargetCount { get { lock (_gate) return _targets.Count; } }

    public void ArmFirstFrame() => Interlocked.Exchange(ref _firstFrameArmed, 1);
    public void DisarmFirstFrame() => Interlocked.Exchange(ref _firstFrameArmed, 0);
    /// <summary>
    /// CompareExchange from 1 to 0 lets exactly one caller per arming invoke OnFirstFrame, even
    /// when frames arrive on several threads.
    /// </summary>
    private void NoteFrame()
    {
        if (Interlocked.CompareExchange(ref _firstFrameArmed, 0, 1) == 1)
            OnFirstFrame?.Invoke();
    }

    /// <summary>
    /// Finds the last sink attached to the window under ProcGate, then calls it after releasing the
    /// lock so the sink can take its own _gate without nesting; a window with no attached sink goes
    /// to DefWindowProc.
    /// </summary>
    static nint SharedWndProc(nint hwnd, uint msg, nint wParam, nint lParam)
    {
        HwndVideoSink? active = null;
        lock (ProcGate)
        {
            if (ProcMap.TryGetValue(hwnd, out var reg) && reg.Sinks.Count > 0)
                active = reg.Sinks[^1];
        }
        if (active == null)
            return DefWindowProc(hwnd, msg, wParam, lParam);
        return active.WndProc(hwnd, msg, wParam, lParam);
    }

    public bool HasHwnd { get { lock (_gate) return _targets.Count > 0; } }

    /// <summary>视频窗需响应 pin / 指针 / 双击的视图模式（主共享窗随 DashboardConnected 启用；Snap 不启用）。</summary>
    public void EnablePointerInput(nint hwnd, bool enabled = true)
    {
        if (hwnd == IntPtr.Zero) return;
        lock (_gate)
        {
            // Only changes a window that is already a target, so calling this before AddHwnd or
            // SetHwnd has no effect.
            var t = _targets.FirstOrDefault(t => t.Hwnd == hwnd);
            if (t != null) t.Interactive = enabled;
        }
    }

    /// <summary>单目标绑定（覆盖旧目标）。</summary>
    public void SetHwnd(nint hwnd)
    {
        lock (_gate)
        {
            // Rebinding the same sole window is a no-op and keeps its zoom, pan and interactive
            // state.
            if (_targets.Count == 1 && _targets[0].Hwnd == hwnd)
                return;
            // Any other call detaches every current window and restores each procedure whose last
            // sink leaves, so passing zero just clears all targets.
            RemoveAllLocked();
            if (hwnd != IntPtr.Zero)
                AddLocked(hwnd, cover: false);
        }
    }

    /// <summary>多渲染目标：嵌入主窗 + 录屏独立窗（同一 _last 帧各自 BitBlt）。</summary>
    public void AddHwnd(nint hwnd, bool cover = false)
    {
        if (hwnd == IntPtr.Zero) return;
        lock (_gate)
        {
            var existing = _targets.FirstOrDefault(t => t.Hwnd == hwnd);
            // An existing window keeps its zoom and interactive state; only a change of cover mode
            // redraws it from the retained frame.
            if (existing != null)
            {
                if (existing.Cover != cover)
                {
                    existing.Cover = cover;
                    if (_last != null) BlitTargetLocked(existing);
                }
                return;
            }
            AddLocked(hwnd, cover);
        }
    }

    /// <summary>摘除目标窗口（折叠/关闭漂浮窗时解除子窗与 WndProc）。</summary>
    public void RemoveHwnd(nint hwnd)
    {
        if (hwnd == IntPtr.Zero) return;
        lock (_gate)
        {
            var idx = _targets.FindIndex(t => t.Hwnd == hwnd);
            if (idx < 0) return;
            // Detaches from the shared dispatcher before dropping the entry, so the window's
            // procedure can be restored while its HWND is still known.
            UnregisterTarget(_targets[idx]);
            _targets.RemoveAt(idx);
        }
    }

    /// <summary>PiP 放大/平移（与 Linux SetZoom 对齐）。</summary>
    public void SetZoom(nint hwnd, double zoom, double panX, double panY)
    {
        if (hwnd == IntPtr.Zero) return;
        lock (_gate)
        {
            var t = _targets.FirstOrDefault(t => t.Hwnd == hwnd);
            if (t == null) return;
            // Zoom is clamped first because ClampPan receives the clamped value and the client
            // size, which stays 0 by 0 when GetClientRect fails.
            t.Zoom = ShareZoomLogic.ClampZoom(zoom);
            double cw = 0, ch = 0;
            if (GetClientRect(hwnd, out var rc)) { cw = rc.Right - rc.Left; ch = rc.Bottom - rc.Top; }
            var (px, py) = ShareZoomLogic.ClampPan(t.Zoom, cw, ch, panX, panY);
            t.PanX = px; t.PanY = py;
            if (_last != null) BlitTargetLocked(t);
        }
    }

    private void AddLocked(nint hwnd, bool cover)
    {
        var t = new Target { Hwnd = hwnd, Cover = cover };
        lock (ProcGate)
        {
            // Only the first sink to attach to a window installs SharedProc and records the
            // procedure it replaced; later sinks just join the list, so a window is never
            // subclassed twice.
            if (!ProcMap.TryGetValue(hwnd, out var reg))
            {
                var prev = NordeLix.Win32.SetWindowLong(hwnd, GwlWndProc,
                    Marshal.GetFunctionPointerForDelegate(SharedProc).ToInt64());
                reg = new WndProcRegistration { Original = (nint)prev };
                ProcMap[hwnd] = reg;
            }
            if (!reg.Sinks.Contains(this))
                reg.Sinks.Add(this);
        }
        _targets.Add(t);
        // A target added after frames have arrived is drawn at once instead of staying blank until
        // the next push.
        if (_last != null) BlitTargetLocked(t);
    }

    private void UnregisterTarget(Target target)
    {
        if (target.Hwnd == IntPtr.Zero) return;
        lock (ProcGate)
        {
            if (!ProcMap.TryGetValue(target.Hwnd, out var reg)) return;
            reg.Sinks.Remove(this);
            if (reg.Sinks.Count == 0)
            {
                // 最后一个 sink 离开才恢复原 WndProc
                try { NordeLix.Win32.SetWindowLong(target.Hwnd, GwlWndProc, reg.Original.ToInt64()); }
                catch { }
                ProcMap.Remove(target.Hwnd);
            }
        }
    }

    public void PushBgra(byte[] bgra, int width, int height, int stride)
    {
        // Muted pushes still fire OnFirstFrame and advance FrameSeq, then return before the frame
        // is copied or drawn.
        NoteFrame();
        Interlocked.Increment(ref _frameSeq);
        if (_muted) return;
        lock (_gate)
        {
            int need = stride * height;
            // The buffer is reused and only grows: a 1920×1080 frame with stride 7680 needs
            // 8,294,400 bytes, and later smaller frames fit into it.
            if (_last == null || _last.Length < need) _last = new byte[need];
            Buffer.BlockCopy(bgra, 0, _last, 0, Math.Min(need, bgra.Length));
            _lastW = width; _lastH = height; _lastStride = stride;
            // Redraws every target with the new frame and the current overlay.
            BlitLocked();
        }
    }

    /// <summary>共享视频夹层（与 Linux PushBgraSecondary 对齐）。muted 时保持上一帧视图。</summary>
    public void PushBgraSecondary(byte[] bgra, int width, int height, int stride)
    {
        // Unlike PushBgra, this rejects non-positive sizes; while muted it keeps the previous
        // overlay buffer.
        if (_muted || width <= 0 || height <= 0 || stride <= 0) return;
        lock (_gate)
        {
            int need = stride * height;
            if (_lastSecondary == null || _lastSecondary.Length < need) _lastSecondary = new byte[need];
            Buffer.BlockCopy(bgra, 0, _lastSecondary, 0, Math.Min(need, bgra.Length));
            _secondaryW = width; _secondaryH = height; _secondaryStride = stride;
            BlitLocked();
        }
    }

    public void ClearSecondary()
    {
        lock (_gate)
        {
            // Without an overlay there is nothing to remove; otherwise the primary frame is
            // redrawn over the whole client area, covering where the overlay was.
            if (_lastSecondary == null) return;
            _lastSecondary = null; _secondaryW = _secondaryH = _secondaryStride = 0;
            if (_last != null) BlitLocked();
        }
    }

    private void BlitLocked()
    {
        // Nothing is drawn until a primary frame exists, so an overlay alone never reaches a
        // window.
        if (_last == null || _lastW <= 0 || _lastH <= 0) return;
        for (int i = 0; i < _targets.Count; i++)
            BlitTargetLocked(_targets[i]);
    }

    private void BlitTargetLocked(Target target)
    {
        var hwnd = target.Hwnd;
        if (hwnd == IntPtr.Zero || _last == null || _lastW <= 0 || _lastH <= 0) return;
        if (!GetClientRect(hwnd, out var rc)) return;
        int cw = rc.Right - rc.Left, ch = rc.Bottom - rc.Top;
        if (cw <= 0 || ch <= 0) return;

        // zoom>1 时只 blit 源矩形
        int srcX = 0, srcY = 0, srcW = _lastW, srcH = _lastH;
        // destination rect (default full client)
        int dx = 0, dy = 0, dw = cw, dh = ch;
        // The 1.001 threshold treats values barely above 1 as unzoomed. A zoomed window stretches
        // a ShareZoomLogic source rectangle over the whole client area and ignores Cover;
        // otherwise the full frame fills the client area, or is scaled uniformly in cover mode.
        if (target.Zoom > 1.001)
        {
            var (x, y, w, h) = ShareZoomLogic.SourceRect(target.Zoom, target.PanX, target.PanY, _lastW, _lastH, cw, ch);
            srcX = x; srcY = y; srcW = w; srcH = h;
        }
        else if (target.Cover)
        {
            // 录屏独立窗：等比覆盖客户区（非 stretch）
            double s = Math.Max((double)cw / _lastW, (double)ch / _lastH);
            // Example: an 800×600 client and a 1920×1080 frame give s = max(0.417, 0.556) = 0.556,
            // so the image is 1067×600 at dx = -133, dy = 0, and its left and right edges fall
            // outside the window.
            dw = Math.Max(1, (int)Math.Round(_lastW * s));
            dh = Math.Max(1, (int)Math.Round(_lastH * s));
            dx = (cw - dw) / 2;
            dy = (ch - dh) / 2;
        }

        // GetDC draws straight onto the window outside any paint cycle, so frames appear as they
        // are pushed; the finally block releases the DC even if drawing throws.
        var hdc = GetDC(hwnd);
        if (hdc == IntPtr.Zero) return;
        try
        {
            // Halftone mode averages source pixels when shrinking, which gives smoother downscaled
            // video than the default mode.
            SetStretchBltMode(hdc, StretchHalftone);
            var bmi = new BitmapInfo
            {
                bmiHeader = new BitmapInfoHeader
                {
                    biSize = Marshal.SizeOf<BitmapInfoHeader>(),
                    biWidth = _lastStride / 4,
                    biHeight = -_lastH, // top-down
                    biPlanes = 1,
                    biBitCount = 32,
                    biCompression = 0,
                    biSizeImage = _lastStride * _lastH
                }
            };
            StretchDIBits(hdc, dx, dy, dw, dh, srcX, srcY, srcW, srcH,
                _last, ref bmi, DibRgbColors, SrcCopy);
            // The overlay is drawn after the primary image so it sits on top; while muted, a
            // repainted window shows only the primary frame.
            if (!_muted)
                DrawSecondaryPipLocked(hdc, cw, ch);
        }
        finally { ReleaseDC(hwnd, hdc); }
    }

    private void DrawSecondaryPipLocked(nint hdc, int clientW, int clientH)
    {
        if (_lastSecondary == null || _secondaryW <= 0 || _secondaryH <= 0) return;
        if (clientW <= 0 || clientH <= 0) return;
        // Example for a 1280×720 client: margin 8, height bound round((720 - 16) / 0.75) = 939,
        // pipW = min(384, 939) = 384 and pipH = 288, so the white box is at (888, 8) and the image
        // inside it is 380×284 at (890, 10).
        int edgeMargin = Math.Max(4, Math.Min(SecondaryPipMargin, clientW / 20));
        int maxH = Math.Min(clientW - 2 * edgeMargin,
            (int)Math.Round((clientH - 2 * edgeMargin) / SecondaryPipHeightRatio));
        int pipW = Math.Min(
            (int)Math.Round(clientW * SecondaryPipWidthRatio),
            maxH);
        // Overlays narrower than 32 pixels are skipped: a 100-pixel-wide client gives margin 5 and
        // pipW 30, so nothing is drawn.
        if (pipW < 32) return;
        // 等比例缩小：高 = 宽 × 0.75
        int pipH = (int)Math.Round(pipW * SecondaryPipHeightRatio);
        int x = clientW - pipW - edgeMargin;
        int y = edgeMargin;
        if (x < 0 || y < 0) return;

        // Fills the whole box white first; drawing the image inset by the border then leaves a
        // white frame.
        PatBlt(hdc, x, y, pipW, pipH, Whiteness);

        int ix = x + SecondaryPipBorder, iy = y + SecondaryPipBorder;
        int iw = pipW - 2 * SecondaryPipBorder, ih = pipH - 2 * SecondaryPipBorder;
        if (iw <= 0 || ih <= 0) return;

        var bmi = new BitmapInfo
        {
            bmiHeader = new BitmapInfoHeader
            {
                biSize = Marshal.SizeOf<BitmapInfoHeader>(),
                biWidth = _secondaryW,
                biHeight = -_secondaryH,
                biPlanes = 1,
                biBitCount = 32,
                biCompression = 0,
                biSizeImage = _secondaryStride * _secondaryH
            }
        };
        // Stretches the full overlay frame into the inner box without keeping the overlay's own
        // aspect ratio.
        StretchDIBits(hdc, ix, iy, iw, ih, 0, 0, _secondaryW, _secondaryH,
            _lastSecondary, ref bmi, DibRgbColors, SrcCopy);
    }

    private nint WndProc(nint hwnd, uint msg, nint wParam, nint lParam)
    {
        if (msg == WmEraseBkgnd)
            return new IntPtr(1); // 擦除由 Paint 整帧 StretchDIBits 覆盖，避免 DefWindowProc Black 顶掉 zoom 刷新
        if (msg == WmNcHitTest && IsPointerTarget(hwnd))
            return new IntPtr(HtClient); // 父窗可拖动；视频子窗仍吃客户区指针
        // On interactive windows, messages for this one key code go to the parent window instead
        // of being handled by the video window.
        if (msg == WmKeyDown && wParam == (nint)0x1B && IsPointerTarget(hwnd))
        {
            PostMessage(GetParent(hwnd), msg, wParam, lParam);
            return IntPtr.Zero;
        }
        // Handled pointer messages return 0 and never reach DefWindowProc.
        if (TryForwardPointer(hwnd, msg, wParam, lParam))
            return IntPtr.Zero;

        var result = DefWindowProc(hwnd, msg, wParam, lParam);
        if (msg == WmPaint)
        {
            // StretchDIBits output is client-space; outer border/title repaint
            // (DefWindowProc above) must not clear the video child surface.
            lock (_gate)
            {
                // Repaints from the retained frame, so a window that was uncovered or resized
                // between pushes is redrawn without a new frame.
                var target = _targets.FirstOrDefault(t => t.Hwnd == hwnd);
                if (target != null)
                    BlitTargetLocked(target);
            }
        }
        return result;
    }

    private bool IsPointerTarget(nint hwnd)
    {
        lock (_gate)
        {
            var t = _targets.FirstOrDefault(t => t.Hwnd == hwnd);
            return t?.Interactive == true;
        }
    }

    /// <summary>
    /// Converts the five mouse messages into pointer events; other messages and non-interactive
    /// windows return false and fall through to DefWindowProc. A double click is reported as
    /// LeftDown with DoubleClick set.
    /// </summary>
    private bool TryForwardPointer(nint hwnd, uint msg, nint wParam, nint lParam)
    {
        VideoPointerKind kind;
        switch (msg)
        {
            case WmMouseMove: kind = VideoPointerKind.Move; break;
            case WmLeftButtonDown: kind = VideoPointerKind.LeftDown; break;
            case WmLeftButtonUp: kind = VideoPointerKind.LeftUp; break;
            case WmLeftButtonDblClk: kind = VideoPointerKind.LeftDown; break;
            case WmMouseWheel: kind = VideoPointerKind.Wheel; break;
            default: return false;
        }

        if (!IsPointerTarget(hwnd))
            return false;

        if (!GetClientRect(hwnd, out var rc))
            return false;

        // For all of these messages, the low word of wParam holds the MK_ key-state flags.
        int keys = LoWord(wParam);
        int wheel = 0;
        int x, y;
        if (kind == VideoPointerKind.Wheel)
        {
            // Wheel coordinates are screen-relative, so they are converted to client space; a
            // wheel outside the client area is posted to the parent and counted as handled.
            var p = new POINT { X = LoWord(lParam), Y = HiWord(lParam) };
            if (!ScreenToClient(hwnd, ref p))
                return false;
            if (p.X < 0 || p.Y < 0 || p.X >= rc.Right || p.Y >= rc.Bottom)
            {
                // WM_MOUSEWHEEL is screen-relative; forward to parent/dashboard.
                PostMessage(GetParent(hwnd), msg, wParam, lParam);
                return true;
            }
            x = p.X;
            y = p.Y;
            // Wheel delta is the signed high word of wParam, positive when the wheel is rotated
            // away from the user.
            wheel = HiWord(wParam);
        }
        else
        {
            // Move and button messages already carry client coordinates; the signed extraction
            // keeps negative values that arrive while the mouse is captured outside the window.
            x = LoWord(lParam);
            y = HiWord(lParam);
        }

        var ev = new VideoPointerEvent
        {
            Kind = kind,
            X = x,
            Y = y,
            WheelDelta = wheel,
            Control = (keys & MkControl) != 0,
            Shift = (keys & MkShift) != 0,
            LeftButton = (keys & MkLeftButton) != 0,
            DoubleClick = msg == WmLeftButtonDblClk,
            ClientWidth = rc.Right - rc.Left,
            ClientHeight = rc.Bottom - rc.Top
        };

        // Capture on button down keeps move and up messages arriving while dragging outside the
        // window, and focus lets it receive key messages.
        if (kind == VideoPointerKind.LeftDown)
        {
            SetCapture(hwnd);
            SetFocus(hwnd);
        }
        else if (kind == VideoPointerKind.LeftUp)
            ReleaseCapture();

        // Handler exceptions are logged and swallowed so they never unwind through the window
        // procedure.
        try { PointerInput?.Invoke(ev); }
        catch (System.Exception ex) { NordeLix.NordeLixLog.D("video sink: 指针回调失败 " + ex.Message); }
        return true;
    }

    /// <summary>
    /// Both helpers cast to short so coordinates keep their sign: lParam 0xFFF60014 gives LoWord 20
    /// and HiWord -10.
    /// </summary>
    private static int LoWord(nint value) => unchecked((short)(long)value);
    private static int HiWord(nint value) => unchecked((short)(((long)value >> 16) & 0xFFFF));

    /// <summary>视频区指针/滚轮（Snap：学习模式 pin 移动与单击跳转）。</summary>
    public event System.Action<VideoPointerEvent>? PointerInput;

    /// <summary>
    /// Unregisters every window from the dispatcher before clearing the list; callers hold _gate.
    /// </summary>
    private void RemoveAllLocked()
    {
        foreach (var t in _targets)
            UnregisterTarget(t);
        _targets.Clear();
    }

    /// <summary>
    /// Detaches all windows and drops both buffers; a later push would allocate a new buffer but
    /// has no window to draw on.
    /// </summary>
    public void Dispose()
    {
        lock (_gate)
        {
            RemoveAllLocked();
            _last = null;
            _lastSecondary = null;
        }
    }

    /// <summary>
    /// Field layout follows the Win32 BITMAPINFOHEADER that StretchDIBits reads; a biCompression of
    /// 0 means uncompressed BI_RGB pixels.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct BitmapInfoHeader
    {
        public int biSize, biWidth, biHeight;
        public short biPlanes, biBitCount;
        public int biCompression, biSizeImage, biXPelsPerMeter, biYPelsPerMeter, biClrUsed, biClrImportant;
    }
    /// <summary>
    /// bmiColors fills the first colour-table slot of BITMAPINFO, which 32-bit DIB_RGB_COLORS
    /// bitmaps do not use.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct BitmapInfo { public BitmapInfoHeader bmiHeader; public int bmiColors; }
    [StructLayout(LayoutKind.Sequential)]
    private struct RECT { public int Left, Top, Right, Bottom; }
    [StructLayout(LayoutKind.Sequential)]
    private struct POINT { public int X, Y; }
}
