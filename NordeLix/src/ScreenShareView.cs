/*
 * Shows received screen frames and routes work onto the UI thread. A producer rents a buffer from
 * the shared pool, fills it with BGRA pixels and passes it to PushBgraFrame. That call accepts at
 * most one pending frame, posts the pixel write to the UI thread and returns the buffer to the
 * pool afterwards. UiThread sends actions to the dispatcher given to Init, and runs them inline
 * when none is set or the caller is already on that thread.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace NordeLix;

/// <summary>收端共享画面视图：UI 线程上填 WriteableBitmap(=iOS UIImageView)，OverlayHost = 自有 overlay 区</summary>
public sealed class ScreenShareView : Grid
{
    public Image Image { get; }
    public Grid OverlayHost { get; }
    /// <summary>
    /// Reused across frames and replaced only when the frame size changes; it is touched only
    /// inside UI-posted actions.
    /// </summary>
    private WriteableBitmap? _bitmap;
    private readonly object _renderLock = new();
    /// <summary>
    /// True from the moment a frame is accepted until its UI-side write finishes; the producer
    /// thread and the UI thread both read it, hence _renderLock.
    /// </summary>
    private bool _renderQueued;

    public ScreenShareView()
    {
        Background = new SolidColorBrush(Color.FromRgb(34, 34, 34));
        Image = new Image { Stretch = Stretch.Uniform, HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch, VerticalAlignment = System.Windows.VerticalAlignment.Stretch };
        Image.SnapsToDevicePixels = true;
        Children.Add(Image);
        // Added after Image so it draws on top; with hit testing off, input passes through it.
        OverlayHost = new Grid { IsHitTestVisible = false };
        Children.Add(OverlayHost);
    }

    /// <summary>上一帧的 UI 侧渲染已完成 ⇒ 可填下一帧</summary>
    public bool CanAcceptFrame { get { lock (_renderLock) { return !_renderQueued; } } }

    /// <summary>从帧池借一块 buffer</summary>
    public byte[] RentFrameBuffer(int size) => Pool.Rent(size);

    /// <summary>UI 线程上落地一帧 BGRA，之后 buffer 归还帧池</summary>
    public void PushBgraFrame(byte[] bgra, int width, int height, int stride)
    {
        // Every call hands ownership of bgra to the view: it goes back to the pool either here,
        // when dropped, or in the finally block after rendering, so the caller must not touch it
        // again.
        lock (_renderLock)
        {
            if (_renderQueued)
            {
                Pool.Return(bgra);   // 上一帧未渲染完，丢弃此帧
                return;
            }
            _renderQueued = true;
        }
        var w = width;
        var h = height;
        var data = bgra;
        var st = stride;
        // Without a dispatcher, or when called on the UI thread, Post runs this at once, so the
        // frame is written before PushBgraFrame returns.
        UiThread.Post(() =>
        {
            try
            {
                // For example, a 1920×1080 frame after 1280×720 ones allocates a new bitmap, while
                // same-size frames reuse the existing one.
                if (_bitmap == null || _bitmap.PixelWidth != w || _bitmap.PixelHeight != h)
                {
                    _bitmap = new WriteableBitmap(w, h, 96, 96, PixelFormats.Bgra32, null);
                }
                if (Image.Source != _bitmap)
                {
                    Image.Source = _bitmap;
                }
                // Copies the full w×h rectangle, so data must hold at least stride×h bytes, with
                // stride being the source row length in bytes.
                _bitmap.WritePixels(new Int32Rect(0, 0, w, h), data, st, 0);
            }
            finally
            {
                // Runs even if WritePixels throws; otherwise the flag would stay set and every
                // later frame would be dropped.
                lock (_renderLock)
                {
                    _renderQueued = false;
                }
                Pool.Return(data);
            }
        });
    }

    /// <summary>
    /// Posted like frames, so it does not overtake frames already queued, but a frame pushed
    /// afterwards sets the source again.
    /// </summary>
    public void Clear() => UiThread.Post(() => { Image.Source = null; });

    /// <summary>
    /// Static, so every view shares one pool of frame buffers.
    /// </summary>
    internal static readonly BgraBufferPool Pool = new();
}

// MARK: - UI スレッド

/// <summary>
/// UI スレッド調停：Dispatcher 未設定または UI スレッド上なら即実行、それ以外は Dispatcher へ送る
/// </summary>
public static class UiThread
{
    public static void Init(System.Windows.Threading.Dispatcher dispatcher) => _dispatcher = dispatcher;

    public static bool IsUi => _dispatcher == null || _dispatcher.CheckAccess();

    public static void Post(Action action)
    {
        var d = _dispatcher;
        if (d == null || d.CheckAccess())
        {
            action();
            return;
        }
        // BeginInvoke queues the action and returns without waiting, unlike Invoke below, which
        // blocks until the UI thread has run it.
        d.BeginInvoke(action);
    }

    /// <summary>UI スレッドで同期実行</summary>
    public static void Invoke(Action action)
    {
        var d = _dispatcher;
        if (d == null || d.CheckAccess())
        {
            action();
            return;
        }
        d.Invoke(action);
    }

    private static System.Windows.Threading.Dispatcher? _dispatcher;
}
