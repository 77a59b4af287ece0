using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX;
using Windows.Graphics.DirectX.Direct3D11;
using WinRT;

namespace NordeLix;

/// <summary>
/// Windows.Graphics.Capture of one window or display. Items and sessions are made on a dedicated
/// capture thread; each frame is copied through a CPU-readable staging texture and handed to
/// <see cref="OnFrame"/> as packed BGRA.
/// </summary>
public sealed unsafe class Win32ScreenCapture : IDisposable
{
    /// <summary>Asked before each frame is read back; false drops the frame.</summary>
    public Func<bool>? ShouldCapture;
    /// <summary>(bgra, width, height, stride) of each captured frame.</summary>
    public Action<byte[], int, int, int>? OnFrame;
    /// <summary>Problems the capture met and recovered from (or stopped on).</summary>
    public Action<string>? OnCaptureIssue;

    readonly BlockingCollection<Action> _work = new();
    readonly Thread _thread;
    readonly object _lock = new();
    GraphicsCaptureItem? _item;
    Direct3D11CaptureFramePool? _pool;
    GraphicsCaptureSession? _session;
    IDirect3DDevice? _device;
    nint _d3dDevice, _context, _staging;
    int _stagingW, _stagingH;
    Windows.Graphics.SizeInt32 _poolSize;
    string? _lastIssue;

    public Win32ScreenCapture()
    {
        _thread = new Thread(() => { foreach (var job in _work.GetConsumingEnumerable()) job(); })
        { IsBackground = true, Name = "NordeLix capture" };
        _thread.SetApartmentState(ApartmentState.MTA);
        _thread.Start();
    }

    /// <summary>Runs <paramref name="func"/> on the capture thread and returns its result or rethrows its error.</summary>
    public T InvokeOnCaptureThread<T>(Func<T> func)
    {
        if (Thread.CurrentThread == _thread) return func();
        var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        _work.Add(() =>
        {
            try { tcs.SetResult(func()); }
            catch (Exception e) { tcs.SetException(e); }
        });
        return tcs.Task.GetAwaiter().GetResult();
    }

    /// <summary>Starts capturing <paramref name="item"/> with a device from <see cref="CreateDevice"/>.</summary>
    public void Start(GraphicsCaptureItem item, IDirect3DDevice device, object probe, bool includeCursor)
    {
        InvokeOnCaptureThread(() =>
        {
            StopCore();
            lock (_lock)
            {
                _item = item;
                _device = device;
                _d3dDevice = (nint)probe;
                Marshal.AddRef(_d3dDevice);
                nint ctx;
                ((delegate* unmanaged[Stdcall]<nint, nint*, void>)VTable(_d3dDevice)[40])(_d3dDevice, &ctx);
                _context = ctx;
                _poolSize = item.Size;
                _pool = Direct3D11CaptureFramePool.CreateFreeThreaded(device, DirectXPixelFormat.B8G8R8A8UIntNormalized, 2, _poolSize);
                _pool.FrameArrived += OnFrameArrived;
                item.Closed += OnItemClosed;
                _session = _pool.CreateCaptureSession(item);
                _session.IsCursorCaptureEnabled = includeCursor;
                _session.StartCapture();
            }
            return true;
        });
    }

    /// <summary>Starts an item from the system picker on a device of its own.</summary>
    public void StartFromPickerItem(GraphicsCaptureItem item, bool includeCursor)
    {
        var (device, probe) = CreateDevice();
        Start(item, device, probe, includeCursor);
        Marshal.Release((nint)probe);
    }

    public void Stop()
    {
        if (_work.IsAddingCompleted) return;
        InvokeOnCaptureThread(() => { StopCore(); return true; });
    }

    public void Dispose()
    {
        if (_work.IsAddingCompleted) return;
        Stop();
        _work.CompleteAdding();
    }

    void StopCore()
    {
        lock (_lock)
        {
            if (_pool != null) _pool.FrameArrived -= OnFrameArrived;
            if (_item != null) _item.Closed -= OnItemClosed;
            _session?.Dispose(); _session = null;
            _pool?.Dispose(); _pool = null;
            _item = null;
            _device = null;
            if (_staging != 0) { Marshal.Release(_staging); _staging = 0; }
            if (_context != 0) { Marshal.Release(_context); _context = 0; }
            if (_d3dDevice != 0) { Marshal.Release(_d3dDevice); _d3dDevice = 0; }
        }
    }

    void OnItemClosed(GraphicsCaptureItem sender, object args) => Report("共享目标已关闭");

    void Report(string issue)
    {
        // The same issue is reported once until a different one occurs.
        if (issue == _lastIssue) return;
        _lastIssue = issue;
        OnCaptureIssue?.Invoke(issue);
    }

    void OnFrameArrived(Direct3D11CaptureFramePool sender, object args)
    {
        byte[]? bgra = null;
        int width = 0, height = 0;
        try
        {
            lock (_lock)
            {
                if (_pool != sender || _device == null) return;
                using var frame = sender.TryGetNextFrame();
                if (frame == null) return;
                var size = frame.ContentSize;
                // The pool follows the content size; the frame in hand still has the old size.
                if (size.Width != _poolSize.Width || size.Height != _poolSize.Height)
                {
                    _poolSize = size;
                    sender.Recreate(_device, DirectXPixelFormat.B8G8R8A8UIntNormalized, 2, size);
                }
                if (ShouldCapture != null && !ShouldCapture()) return;
                bgra = ReadBack(frame.Surface, size.Width, size.Height, out width, out height);
            }
        }
        catch (Exception e)
        {
            Report($"{e.GetType().Name}: {e.Message}");
            return;
        }
        if (bgra != null) OnFrame?.Invoke(bgra, width, height, width * 4);
    }

    byte[] ReadBack(IDirect3DSurface surface, int contentW, int contentH, out int width, out int height)
    {
        nint unknown = ((IWinRTObject)surface).NativeObject.ThisPtr;
        var accessIid = DxgiInterfaceAccessIid;
        Check(Marshal.QueryInterface(unknown, in accessIid, out nint access));
        nint texture;
        try
        {
            var texIid = Texture2DIid;
            Check(((delegate* unmanaged[Stdcall]<nint, Guid*, nint*, int>)VTable(access)[3])(access, &texIid, &texture));
        }
        finally { Marshal.Release(access); }
        try
        {
            D3D11_TEXTURE2D_DESC desc;
            ((delegate* unmanaged[Stdcall]<nint, D3D11_TEXTURE2D_DESC*, void>)VTable(texture)[10])(texture, &desc);
            if (_staging == 0 || _stagingW != (int)desc.Width || _stagingH != (int)desc.Height)
            {
                if (_staging != 0) Marshal.Release(_staging);
                _staging = 0;
                var staging = desc;
                staging.MipLevels = 1; staging.ArraySize = 1;
                staging.SampleCount = 1; staging.SampleQuality = 0;
                staging.Usage = 3;              // D3D11_USAGE_STAGING
                staging.BindFlags = 0;
                staging.CPUAccessFlags = 0x20000; // D3D11_CPU_ACCESS_READ
                staging.MiscFlags = 0;
                nint created;
                Check(((delegate* unmanaged[Stdcall]<nint, D3D11_TEXTURE2D_DESC*, void*, nint*, int>)VTable(_d3dDevice)[5])(_d3dDevice, &staging, null, &created));
                _staging = created;
                _stagingW = (int)desc.Width; _stagingH = (int)desc.Height;
            }
            ((delegate* unmanaged[Stdcall]<nint, nint, nint, void>)VTable(_context)[47])(_context, _staging, texture);
            width = Math.Min(contentW, _stagingW);
            height = Math.Min(contentH, _stagingH);
            D3D11_MAPPED_SUBRESOURCE mapped;
            Check(((delegate* unmanaged[Stdcall]<nint, nint, uint, int, uint, D3D11_MAPPED_SUBRESOURCE*, int>)VTable(_context)[14])(_context, _staging, 0, 1, 0, &mapped));
            try
            {
                var bgra = new byte[width * height * 4];
                for (int y = 0; y < height; y++)
                {
                    new ReadOnlySpan<byte>((byte*)mapped.pData + (long)y * mapped.RowPitch, width * 4)
                        .CopyTo(bgra.AsSpan(y * width * 4, width * 4));
                }
                return bgra;
            }
            finally
            {
                ((delegate* unmanaged[Stdcall]<nint, nint, uint, void>)VTable(_context)[15])(_context, _staging, 0);
            }
        }
        finally { Marshal.Release(texture); }
    }

    // MARK: - Items, devices and the lists of shareable targets

    /// <summary>Items can be made straight from an HWND or HMONITOR from Windows 10 1903 on.</summary>
    public static bool SupportsDirectItemCreation => OperatingSystem.IsWindowsVersionAtLeast(10, 0, 18362);

    public static GraphicsCaptureItem CreateItemForWindow(nint hwnd) => CreateItem(hwnd, forWindow: true);

    public static GraphicsCaptureItem CreateItemForMonitor(nint monitor) => CreateItem(monitor, forWindow: false);

    static GraphicsCaptureItem CreateItem(nint handle, bool forWindow)
    {
        var factory = ActivationFactory.Get("Windows.Graphics.Capture.GraphicsCaptureItem");
        var interopIid = CaptureItemInteropIid;
        Check(Marshal.QueryInterface(factory.ThisPtr, in interopIid, out nint interop));
        try
        {
            var itemIid = GraphicsCaptureItemIid;
            nint result;
            int slot = forWindow ? 3 : 4;   // CreateForWindow, CreateForMonitor
            Check(((delegate* unmanaged[Stdcall]<nint, nint, Guid*, nint*, int>)VTable(interop)[slot])(interop, handle, &itemIid, &result));
            try { return GraphicsCaptureItem.FromAbi(result); }
            finally { Marshal.Release(result); }
        }
        finally { Marshal.Release(interop); }
    }

    /// <summary>Shows the system capture picker owned by <paramref name="ownerHwnd"/>; null when cancelled.</summary>
    public static Task<GraphicsCaptureItem?> PickItemAsync(nint ownerHwnd)
    {
        var picker = new GraphicsCapturePicker();
        if (ownerHwnd != 0) WinRT.Interop.InitializeWithWindow.Initialize(picker, ownerHwnd);
        return picker.PickSingleItemAsync().AsTask()!;
    }

    /// <summary>A hardware Direct3D 11 device as WinRT device, with the native ID3D11Device as probe.</summary>
    public static (IDirect3DDevice, object) CreateDevice()
    {
        nint device, context;
        int level;
        const uint BgraSupport = 0x20;
        int hr = D3D11CreateDevice(0, 1 /* HARDWARE */, 0, BgraSupport, 0, 0, 7 /* SDK version */, out device, out level, out context);
        if (hr < 0) hr = D3D11CreateDevice(0, 5 /* WARP */, 0, BgraSupport, 0, 0, 7, out device, out level, out context);
        Check(hr);
        Marshal.Release(context);
        var dxgiIid = DxgiDeviceIid;
        Check(Marshal.QueryInterface(device, in dxgiIid, out nint dxgi));
        try
        {
            Check(CreateDirect3D11DeviceFromDXGIDevice(dxgi, out nint inspectable));
            try { return (MarshalInterface<IDirect3DDevice>.FromAbi(inspectable), (object)device); }
            finally { Marshal.Release(inspectable); }
        }
        finally { Marshal.Release(dxgi); }
    }

    public static IReadOnlyList<ShareDisplay> ListShareableDisplays()
    {
        var list = new List<ShareDisplay>();
        EnumDisplayMonitors(0, 0, (monitor, _, _, _) =>
        {
            var info = new Win32.MONITORINFO { cbSize = Marshal.SizeOf<Win32.MONITORINFO>() };
            if (Win32.GetMonitorInfo(monitor, ref info))
            {
                list.Add(new ShareDisplay(monitor, $"屏幕 {list.Count + 1}", info.rcMonitor.ToInt32Rect(),
                    (info.dwFlags & Win32.MONITORINFOF_PRIMARY) != 0));
            }
            return true;
        }, 0);
        return list;
    }

    /// <summary>Visible, titled top-level windows of other processes, in Z order.</summary>
    public static IReadOnlyList<ShareWindow> ListShareableWindows()
    {
        var list = new List<ShareWindow>();
        int own = Environment.ProcessId;
        EnumWindows((hwnd, _) =>
        {
            if (!Win32.IsWindowVisible(hwnd) || Win32.IsIconic(hwnd) || Win32.IsWindowCloaked(hwnd)) return true;
            if (GetWindow(hwnd, 4 /* GW_OWNER */) != 0) return true;
            if ((Win32.GetWindowLong(hwnd, Win32.GWL_EXSTYLE) & 0x80 /* WS_EX_TOOLWINDOW */) != 0) return true;
            int length = GetWindowTextLength(hwnd);
            if (length == 0) return true;
            var title = new StringBuilder(length + 1);
            GetWindowText(hwnd, title, title.Capacity);
            GetWindowThreadProcessId(hwnd, out int pid);
            if (pid == own) return true;
            string app = "";
            try { using var p = Process.GetProcessById(pid); app = p.ProcessName; } catch (ArgumentException) { } catch (InvalidOperationException) { }
            list.Add(new ShareWindow(title.ToString(), hwnd, app));
            return true;
        }, 0);
        return list;
    }

    // MARK: - Native declarations

    static readonly Guid CaptureItemInteropIid = new("3628E81B-3CAC-4C60-B7F4-23CE0E0C3356");
    static readonly Guid GraphicsCaptureItemIid = new("79C3F95B-31F7-4EC2-A464-632EF5D30760");
    static readonly Guid DxgiInterfaceAccessIid = new("A9B3D012-3DF2-4EE3-B8D1-8695F457D3C1");
    static readonly Guid Texture2DIid = new("6F15AAF2-D208-4E89-9AB4-489535D34F9C");
    static readonly Guid DxgiDeviceIid = new("54EC77FA-1377-44E6-8C32-88FD5F44C84C");

    static void** VTable(nint comObject) => *(void***)comObject;

    static void Check(int hr)
    {
        if (hr < 0) Marshal.ThrowExceptionForHR(hr);
    }

    [StructLayout(LayoutKind.Sequential)]
    struct D3D11_TEXTURE2D_DESC
    {
        public uint Width, Height, MipLevels, ArraySize;
        public int Format;
        public uint SampleCount, SampleQuality;
        public int Usage;
        public uint BindFlags, CPUAccessFlags, MiscFlags;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct D3D11_MAPPED_SUBRESOURCE
    {
        public void* pData;
        public uint RowPitch, DepthPitch;
    }

    delegate bool MonitorEnumProc(nint monitor, nint hdc, nint rect, nint data);
    delegate bool WindowEnumProc(nint hwnd, nint data);

    [DllImport("d3d11.dll")]
    static extern int D3D11CreateDevice(nint adapter, int driverType, nint software, uint flags, nint featureLevels,
        uint featureLevelCount, uint sdkVersion, out nint device, out int featureLevel, out nint context);
    [DllImport("d3d11.dll")] static extern int CreateDirect3D11DeviceFromDXGIDevice(nint dxgiDevice, out nint graphicsDevice);
    [DllImport("user32.dll")] static extern bool EnumDisplayMonitors(nint hdc, nint clip, MonitorEnumProc proc, nint data);
    [DllImport("user32.dll")] static extern bool EnumWindows(WindowEnumProc proc, nint data);
    [DllImport("user32.dll")] static extern nint GetWindow(nint hwnd, uint cmd);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetWindowTextLength(nint hwnd);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetWindowText(nint hwnd, StringBuilder text, int max);
    [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(nint hwnd, out int processId);
}
