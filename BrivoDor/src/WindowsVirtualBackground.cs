/*
 * Replaces the background of BGRA video frames in place. Each frame is shrunk to 256×256 and
 * handed to a background task, which runs a person-segmentation model, refines its confidence
 * output into a byte mask and publishes that mask through a volatile field. The frame thread reads
 * whichever mask was last published and blends every pixel between the camera image and a
 * background. The background is either per-block average colors for the blur presets or a
 * pre-sized image loaded on another task. One lock guards segmenter creation, the in-flight flag
 * and retry state, and a separate lock on the image cache guards background loading. Model
 * failures drop the segmenter and then either switch a non-CPU provider to CPU or wait three
 * seconds before retrying, while frames pass through unchanged.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using MediaPipeNet.Imaging;
using MediaPipeNet.Inference;
using MediaPipeNet.Tasks;
using MediaPipeNet.Tasks.Vision;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace BrivoDor;

/// <summary>
/// Windows 端虚拟背景:MediaPipe 人像分割模型 → 遮罩衰减/膨胀/羽化 → 逐像素 alpha 合成
/// (模糊块背景或背景图片)。输入输出均为 BGRA 帧。
/// </summary>
public sealed class WindowsVirtualBackground : IDisposable
{
    /// <summary>
    /// The model input and the refined mask are both this fixed square; mask row offsets below are
    /// computed as row × MaskW.
    /// </summary>
    private const int MaskW = 256;
    private const int MaskH = 256;

    /// <summary>
    /// 推理最小间隔(ms),按最近一次推理成本在 33/66/110 之间自适应。
    /// </summary>
    private const int SegmentIntervalMinMs = 33;
    private const int SegmentIntervalMidMs = 66;
    private const int SegmentIntervalMaxMs = 110;

    /// <summary>
    /// 遮罩运动残留衰减:未被新推理确认的像素每次推理最多下降 96/255。
    /// </summary>
    private const int MaskDecayByte = 96;

    /// <summary>
    /// Only these preset ids use an image background; any other id besides the two blur ids leaves
    /// IsActive false and frames untouched.
    /// </summary>
    private static readonly string[] ImagePresets = { "warm-study", "calm-blue", "light-office", "unified-ai" };
    /// <summary>
    /// Three seconds expressed in Stopwatch ticks, added to GetTimestamp() when a CPU segmentation
    /// attempt fails.
    /// </summary>
    private static readonly long RetryDelayTicks = (long)(Stopwatch.Frequency * 3.0);
    private static readonly string[] OrtCandidates =
    {
        Path.Combine(AppContext.BaseDirectory, "onnxruntime.dll"),
        Path.Combine(AppContext.BaseDirectory, "runtimes", "win-x64", "native", "onnxruntime.dll"),
    };
    /// <summary>
    /// Static, so provider details are logged at most once per process across all instances; it is
    /// set with Interlocked.Exchange.
    /// </summary>
    private static int _providerLogged;

    private readonly object _gate = new();
    /// <summary>
    /// Normalized preset id, written by SetPreset and read without locking by the frame and
    /// image-loading paths.
    /// </summary>
    private volatile string _preset = "off";
    private ImageSegmenter? _segmenter;
    private volatile bool _initFailed;
    /// <summary>
    /// True from when a downscale is claimed until SegmentAndPublish finishes; it keeps at most one
    /// inference running and stops the shared small buffer from being rewritten while the model
    /// reads it.
    /// </summary>
    private bool _segmentInFlight;
    private Task? _segmentTask;
    private byte[]? _mask; // 256×256 人物置信度(0-255)
    /// <summary>
    /// Stopwatch timestamp of the last scheduled inference, compared against the adaptive interval.
    /// </summary>
    private long _lastSegmentAt;
    private long _lastSegmentCostMs; // 最近一次推理成本，驱动自适应间隔
    /// <summary>
    /// Frame size the interpolation tables were built for; -1 forces a build on the first frame.
    /// </summary>
    private int _tableWidth = -1, _tableHeight = -1;
    private volatile bool _disposed;
    private bool _loggedError;
    /// <summary>
    /// Provider choice for segmenter creation; after a non-CPU failure it is replaced with a CPU
    /// copy so the next creation uses CPU.
    /// </summary>
    private MediaPipeNet.Inference.InferenceOptions? _inference;
    private bool _firstSegmentReported;
    private bool _initInFlight;
    private bool _warmUpRunning;
    /// <summary>
    /// Stopwatch timestamp before which a failed CPU initialization is not retried; zero allows an
    /// immediate retry.
    /// </summary>
    private long _retryAtTicks;

    private byte[]? _blockBg;
    private byte[]? _smallBgra; // 复用的 256×256 BGRA 缓冲,无逐帧 GC 压力
    /// <summary>
    /// Per-column and per-row lookup tables holding two neighboring mask indices and a 0–256 weight
    /// for the second one (see EnsureMaskTables).
    /// </summary>
    private int[]? _mx0, _mx1, _mwx, _my0, _my1, _mwy;

    /// <summary>
    /// These fields describe the single load currently tracked; a request for another preset or
    /// size starts a new load and takes over the fields.
    /// </summary>
    private bool _imageLoading;
    private int _imageLoadW, _imageLoadH;
    /// <summary>
    /// Incremented by RefreshBackground; loads that finish under an older generation are thrown
    /// away.
    /// </summary>
    private int _imageGeneration;
    private string _imageLoadPreset = "";
    /// <summary>
    /// Holds one entry per preset, together with the size it was scaled to; a frame of another size
    /// misses and triggers a reload that replaces the entry.
    /// </summary>
    private readonly Dictionary<string, (int w, int h, byte[] bgra)> _imageCache = new();
    /// <summary>
    /// Keys combine preset, size and generation, so a failure is remembered only for that exact
    /// request.
    /// </summary>
    private readonly HashSet<string> _imageFailed = new();

    // ONNX Runtime 原生库解析:优先加载随包 onnxruntime.dll(并预加载同目录的 provider DLL),
    // 随包 DLL 不存在时退回默认解析。
    static WindowsVirtualBackground()
    {
        try
        {
            // The resolver applies only to the ONNX Runtime managed assembly; returning
            // IntPtr.Zero hands the name back to default resolution.
            NativeLibrary.SetDllImportResolver(typeof(Microsoft.ML.OnnxRuntime.SessionOptions).Assembly, (lib, _, _) =>
            {
                if (!string.Equals(lib, "onnxruntime", StringComparison.OrdinalIgnoreCase)) return IntPtr.Zero;
                foreach (var c in OrtCandidates)
                {
                    if (!File.Exists(c)) continue;
                    var dir = Path.GetDirectoryName(c) ?? AppContext.BaseDirectory;
                    // Provider DLLs next to the runtime are loaded first, ignoring failures, so
                    // they are already in the process when onnxruntime.dll itself loads.
                    foreach (var sibling in new[] { "onnxruntime_providers_shared.dll", "DirectML.dll" })
                    {
                        var sp = Path.Combine(dir, sibling);
                        if (!File.Exists(sp)) continue;
                        try { NativeLibrary.Load(sp); } catch { }
                    }
                    // The first candidate that exists wins; the app directory is checked before
                    // the runtimes subfolder.
                    return NativeLibrary.Load(c);
                }
                NordeLix.NordeLixLog.D("virtual-bg: 随包 onnxruntime.dll 不存在,回退默认解析: " + string.Join(" | ", OrtCandidates));
                return IntPtr.Zero;
            });
        }
        catch (Exception ex)
        {
            NordeLix.NordeLixLog.D("virtual-bg: ORT 解析器安装失败(沿用默认解析): " + ex.GetType().Name + ": " + ex.Message);
        }
    }

    /// <summary>
    /// Only the two blur ids and the image presets count as active; "off" and unknown ids make
    /// Process a pass-through.
    /// </summary>
    public bool IsActive => _preset is "blur-light" or "blur-strong" || IsImagePreset(_preset);

    /// <summary>是否为图片背景预设。</summary>
    private static bool IsImagePreset(string id) => Array.IndexOf(ImagePresets, id) >= 0;

    public void SetPreset(string id)
    {
        // Null or blank ids become "off"; other ids are trimmed and lowercased, so " Blur-Light "
        // matches "blur-light".
        _preset = string.IsNullOrWhiteSpace(id) ? "off" : id.Trim().ToLowerInvariant();
        _initFailed = false; // 切换预设时清除初始化失败状态，立即允许重试
        lock (_gate) _retryAtTicks = 0;
    }

    /// <summary>
    /// 丢掉已缓存/已失败的背景图片并推进代际,下一帧按同一尺寸重新读取。
    /// </summary>
    public void RefreshBackground()
    {
        // Takes the same lock the loading task uses, so a load finishing now either lands before
        // the clear or sees the new generation and is discarded.
        lock (_imageCache)
        {
            _imageCache.Clear();
            _imageLoading = false;
            _imageFailed.Clear();
            _imageGeneration++;
        }
    }

    /// <summary>
    /// 处理一帧 BGRA（原地改写并返回同一个 byte[]）。模型推理非阻塞调度到后台,
    /// 合成走预计算查找表 + 量化遮罩。
    /// width/height 为 BGRA 像素数。
    /// </summary>
    public byte[] Process(byte[] bgra, int width, int height, int stride)
    {
        // Inactive presets and frames narrower or shorter than two pixels are returned untouched.
        if (!IsActive || _disposed || width < 2 || height < 2) return bgra;
        try
        {
            // Scheduling never waits for inference, so this frame is blended with the previously
            // published mask and the mask lags the video by at least one inference.
            ScheduleMaskIfNeeded(bgra, width, height, stride);
            var mask = Volatile.Read(ref _mask);
            if (mask == null) return bgra; // 遮罩尚未就绪:原样返回

            byte[]? image = LoadImageBackground(width, height);
            if (image == null && IsImagePreset(_preset)) return bgra; // 背景图加载中:原样返回
            // Block size sets the blur strength: blur-strong averages 28×28 blocks and every other
            // preset uses 12×12; the image path ignores blocks.
            int block = _preset == "blur-strong" ? 28 : 12;
            // Pixels beyond the last full block reuse its color; for example, width 1280 with
            // block 12 gives 106 blocks, and columns 1272–1279 map to block 105.
            int blocksX = Math.Max(1, width / block);
            int blocksY = Math.Max(1, height / block);

            // 第一级(块内 2 像素采样):块背景色
            byte[]? blockBg = null;
            if (image == null)
            {
                blockBg = EnsureBlockBuffer(blocksX * blocksY * 4);
                ComputeBlockBackground(bgra, width, height, stride, block, blocksX, blocksY, blockBg);
            }

            // 第二级：合成（查表避免逐像素除法）
            EnsureMaskTables(width, height);
            var mx0 = _mx0!; var mx1 = _mx1!; var mwx = _mwx!; var my0 = _my0!; var my1 = _my1!; var mwy = _mwy!;
            for (int y = 0; y < height; y++)
            {
                int my0o = my0[y], my1o = my1[y], wy = mwy[y];
                // Rows past the last full block are clamped to it, matching the column clamp
                // below.
                int blockRow = Math.Min(blocksY - 1, y / block) * blocksX;
                for (int x = 0; x < width; x++)
                {
                    int x0 = mx0[x], x1 = mx1[x], wx = mwx[x];
                    // 双线性插值遮罩(255=人物)
                    int top = (mask[my0o + x0] * (256 - wx) + mask[my0o + x1] * wx) >> 8;
                    int bot = (mask[my1o + x0] * (256 - wx) + mask[my1o + x1] * wx) >> 8;
                    int alpha = (top * (256 - wy) + bot * wy) >> 8; // 255=人物
                    // Frame offsets use stride, which may exceed width × 4, while the background
                    // image below is tightly packed at width × 4.
                    int o = y * stride + x * 4;
                    int br, bg, bb;
                    if (image != null)
                    {
                        int boff = (y * width + x) * 4;
                        br = image[boff]; bg = image[boff + 1]; bb = image[boff + 2];
                    }
                    else
                    {
                        int boff = (blockRow + Math.Min(blocksX - 1, x / block)) * 4;
                        br = blockBg![boff]; bg = blockBg[boff + 1]; bb = blockBg[boff + 2];
                    }
                    // +127 四舍五入
                    bgra[o] = (byte)((bgra[o] * alpha + br * (255 - alpha) + 127) / 255);
                    bgra[o + 1] = (byte)((bgra[o + 1] * alpha + bg * (255 - alpha) + 127) / 255);
                    bgra[o + 2] = (byte)((bgra[o + 2] * alpha + bb * (255 - alpha) + 127) / 255);
                    // Output alpha is forced opaque whatever the input carried.
                    bgra[o + 3] = 255;
                }
            }
            return bgra;
        }
        catch (Exception ex)
        {
            // Only the first error of this instance is logged; later failures pass frames through
            // silently.
            LogOnce("frame failed: " + ex.Message);
            return bgra; // 失败时原图透出
        }
    }

    private byte[] EnsureBlockBuffer(int size)
    {
        // The buffer only grows; a smaller later frame reuses the larger buffer, and only the
        // first blocksX × blocksY entries are written.
        if (_blockBg == null || _blockBg.Length < size) _blockBg = new byte[size];
        return _blockBg;
    }

    /// <summary>
    /// Averages the first three bytes of every second pixel on every second row inside each block,
    /// and writes one opaque 4-byte color per block in row-major order.
    /// </summary>
    private static void ComputeBlockBackground(byte[] bgra, int width, int height, int stride, int block, int blocksX, int blocksY, byte[] bg)
    {
        for (int by = 0; by < blocksY; by++)
            for (int bx = 0; bx < blocksX; bx++)
            {
                long rSum = 0, gSum = 0, bSum = 0;
                int samples = 0;
                int y0 = by * block, y1 = Math.Min(height, y0 + block);
                int x0 = bx * block, x1 = Math.Min(width, x0 + block);
                // 2 像素步距采样
                for (int yy = y0; yy < y1; yy += 2)
                    for (int xx = x0; xx < x1; xx += 2)
                    {
                        int o = yy * stride + xx * 4;
                        rSum += bgra[o]; gSum += bgra[o + 1]; bSum += bgra[o + 2]; samples++;
                    }
                int off = (by * blocksX + bx) * 4;
                // Keeps the division defined; each block always includes at least its top-left
                // pixel.
                if (samples == 0) samples = 1;
                bg[off] = (byte)(rSum / samples);
                bg[off + 1] = (byte)(gSum / samples);
                bg[off + 2] = (byte)(bSum / samples);
                bg[off + 3] = 255;
            }
    }

    /// <summary>
    /// Tables are rebuilt only when the frame size changes. Each output column maps linearly onto
    /// mask columns 0–255 with the end points aligned. For width 640, x = 320 gives 81600 / 639 =
    /// 127 remainder 447, so it blends mask columns 127 and 128 with weight 447 × 256 / 639 = 179
    /// on column 128.
    /// </summary>
    private void EnsureMaskTables(int width, int height)
    {
        if (_tableWidth == width && _tableHeight == height) return;
        _tableWidth = width; _tableHeight = height;
        _mx0 = new int[width]; _mx1 = new int[width]; _mwx = new int[width];
        for (int x = 0; x < width; x++)
        {
            int a = Math.Clamp(width > 1 ? x * (MaskW - 1) / (width - 1) : 0, 0, MaskW - 1);
            // At the last column a = 255, so the neighbor is clamped to 255 and the weight is 0.
            _mx0[x] = a; _mx1[x] = Math.Min(MaskW - 1, a + 1);
            _mwx[x] = width > 1 ? x * (MaskW - 1) % (width - 1) * 256 / (width - 1) : 0;
        }
        _my0 = new int[height]; _my1 = new int[height]; _mwy = new int[height];
        for (int y = 0; y < height; y++)
        {
            int a = Math.Clamp(height > 1 ? y * (MaskH - 1) / (height - 1) : 0, 0, MaskH - 1);
            // Row entries are stored pre-multiplied by MaskW, so the compositing loop can add the
            // column index directly.
            _my0[y] = a * MaskW; _my1[y] = Math.Min(MaskH - 1, a + 1) * MaskW;
            _mwy[y] = height > 1 ? y * (MaskH - 1) % (height - 1) * 256 / (height - 1) : 0;
        }
    }

    private void LogOnce(string message)
    {
        // A single flag per instance, shared by frame, downscale and segmentation failures.
        if (_loggedError) return;
        _loggedError = true;
        try { NordeLix.NordeLixLog.D("virtual-bg: " + message); } catch { }
    }

    /// <summary>
    /// Stores the options in _inference; failure handling may later swap them for a CPU copy, and
    /// EnsureSegmenter calls this only when nothing is stored.
    /// </summary>
    private MediaPipeNet.Inference.InferenceOptions ResolveInference()
    {
        var options = MediaPipeNet.Inference.InferenceOptions.Default with
        {
            Provider = ResolveProviderRequest(),
        };
        _inference = options;
        return options;
    }

    /// <summary>
    /// Either override forces CPU: the environment variable equal to "1" after trimming, or a
    /// nonzero value under the current user's registry key. Read errors fall through, and otherwise
    /// Auto lets the library choose.
    /// </summary>
    private static MediaPipeNet.Inference.ExecutionProvider ResolveProviderRequest()
    {
        try
        {
            // 环境变量强制 CPU
            var env = Environment.GetEnvironmentVariable("NORDELIX_DISABLE_VIRTUAL_BG_DML");
            if (string.Equals(env?.Trim(), "1", StringComparison.Ordinal))
                return MediaPipeNet.Inference.ExecutionProvider.Cpu;
        }
        catch { }
        try
        {
            // 注册表强制 CPU
            using var view = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\NordeLix");
            var forceCpu = view?.GetValue("VirtualBgForceCpu");
            if (forceCpu != null && Convert.ToInt32(forceCpu) != 0)
                    return MediaPipeNet.Inference.ExecutionProvider.Cpu;
        }
        catch { }
        return MediaPipeNet.Inference.ExecutionProvider.Auto;
    }

    /// <summary>
    /// 进程内只记录一次:请求的 provider、可用 provider、候选列表、ORT 版本与 msvcp140 版本。
    /// </summary>
    private static void LogProviderOnce(MediaPipeNet.Inference.ExecutionProvider requested)
    {
        // Exchange returns the prior value, so only the first caller in the process continues.
        if (Interlocked.Exchange(ref _providerLogged, 1) != 0) return;
        try
        {
            var available = MediaPipeNet.Inference.ExecutionProviderSelector.GetAvailableProviders();
            var candidates = MediaPipeNet.Inference.ExecutionProviderSelector.GetCandidates(requested, preferDirectMl: true);
            NordeLix.NordeLixLog.D($"virtual-bg: provider requested={requested} available=[{string.Join(",", available)}] " +
                $"candidates=[{string.Join(",", candidates)}] ort={MediaPipeNet.Inference.ExecutionProviderSelector.GetRuntimeVersion() ?? "?"} " +
                $"msvcp140={CrtVersion()}");
            // An empty provider list is logged as the native runtime failing to load, together
            // with a hint about the bundled VC++ runtime.
            if (available.Count == 0)
                NordeLix.NordeLixLog.D("virtual-bg: ONNX Runtime 原生库未加载 —— app 目录的 VC++ 运行库(msvcp140/vcruntime140)版本过旧时会初始化失败(2026-11-18 现场:System32 14.32 → 0x8007045A);确认随包 VC++ 运行库在 EXE 同目录");
        }
        catch (Exception ex) { try { NordeLix.NordeLixLog.D("virtual-bg: provider probe failed: " + ex.Message); } catch { } }
    }

    /// <summary>
    /// Reports the version of the first msvcp140.dll found, checking the app directory before
    /// System32; returns "?" for an empty version and "missing" when neither file exists or both
    /// checks throw.
    /// </summary>
    private static string CrtVersion()
    {
        foreach (var candidate in new[] { Path.Combine(AppContext.BaseDirectory, "msvcp140.dll"),
                                          Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "msvcp140.dll") })
        {
            try
            {
                if (File.Exists(candidate))
                {
                    var version = FileVersionInfo.GetVersionInfo(candidate).FileVersion;
                    return string.IsNullOrEmpty(version) ? "?" : version;
                }
            }
            catch { }
        }
        return "missing";
    }

    /// <summary>
    /// Slower inference widens the spacing: a 40 ms run gives 66 ms, a 60 ms run gives 110 ms and a
    /// 20 ms run gives 33 ms.
    /// </summary>
    private long CurrentSegmentIntervalMs() =>
        _lastSegmentCostMs > 55 ? SegmentIntervalMaxMs
        : _lastSegmentCostMs > 25 ? SegmentIntervalMidMs
        : SegmentIntervalMinMs;

    /// <summary>
    /// 遮罩后处理:量化到 0-255 → 与上一帧遮罩(衰减 MaskDecayByte 后)取大 → 3×3 膨胀 → 3×3 均值羽化。
    /// </summary>
    private static byte[] RefineMask(float[] fresh, byte[]? previous)
    {
        // Each stage writes a new array, so an array already published as the mask is not modified
        // afterwards.
        var held = new byte[fresh.Length];
        // A previous mask of another length is ignored rather than indexed.
        bool hasPrevious = previous != null && previous.Length == fresh.Length;
        for (int i = 0; i < fresh.Length; i++)
        {
            // Confidence in 0–1 becomes a rounded byte, e.g. 0.3 × 255 + 0.5 = 77; out-of-range
            // values are clamped.
            int current = (int)Math.Clamp(fresh[i] * 255f + 0.5f, 0f, 255f);
            // Holding the decayed old value fades a person who moved away over a few inferences: a
            // previous 200 with fresh 77 becomes 104, and on the next pass max(77, 8) = 77.
            int decayed = hasPrevious ? Math.Max(0, previous![i] - MaskDecayByte) : 0;
            held[i] = (byte)Math.Max(current, decayed);
        }

        // A 3×3 max grows the person region by one mask pixel, about width / 256 frame pixels, in
        // every direction.
        var dilated = new byte[fresh.Length];
        for (int y = 0; y < MaskH; y++)
        {
            int y0 = Math.Max(0, y - 1), y1 = Math.Min(MaskH - 1, y + 1);
            for (int x = 0; x < MaskW; x++)
            {
                int x0 = Math.Max(0, x - 1), x1 = Math.Min(MaskW - 1, x + 1);
                int max = 0;
                for (int yy = y0; yy <= y1; yy++)
                {
                    int row = yy * MaskW;
                    for (int xx = x0; xx <= x1; xx++)
                    {
                        byte v = held[row + xx];
                        if (v > max) max = v;
                    }
                }
                dilated[y * MaskW + x] = (byte)max;
            }
        }

        // A 3×3 mean softens the edge; windows are clipped at the borders, so corners average 4
        // values and edges 6 instead of 9.
        var feathered = new byte[fresh.Length];
        for (int y = 0; y < MaskH; y++)
        {
            int y0 = Math.Max(0, y - 1), y1 = Math.Min(MaskH - 1, y + 1);
            for (int x = 0; x < MaskW; x++)
            {
                int x0 = Math.Max(0, x - 1), x1 = Math.Min(MaskW - 1, x + 1);
                int sum = 0, count = 0;
                for (int yy = y0; yy <= y1; yy++)
                {
                    int row = yy * MaskW;
                    for (int xx = x0; xx <= x1; xx++)
                    {
                        sum += dilated[row + xx];
                        count++;
                    }
                }
                feathered[y * MaskW + x] = (byte)(sum / Math.Max(1, count));
            }
        }
        return feathered;
    }

    private void ScheduleMaskIfNeeded(byte[] bgra, int width, int height, int stride)
    {
        // Cheap unlocked check first, repeated under the lock because Dispose can set the flag in
        // between.
        if (_disposed) return;
        long nowTick = Stopwatch.GetTimestamp();
        lock (_gate)
        {
            if (_disposed || _segmentInFlight) return; // 上一帧还没推理完,跳过这一拍
            // After a CPU failure, inference is suppressed until the retry time; reaching it
            // clears the flag and lets this frame try again.
            if (_initFailed)
            {
                if (nowTick < _retryAtTicks) return;
                _initFailed = false;
            }
            // Until the first mask exists, every free frame schedules inference; afterwards,
            // frames wait out the adaptive interval.
            if (_mask != null && Stopwatch.GetElapsedTime(_lastSegmentAt, nowTick).TotalMilliseconds < CurrentSegmentIntervalMs()) return;
            _segmentInFlight = true;
            // The timestamp is taken at scheduling, so the interval counts from the start of the
            // previous run, not its end.
            _lastSegmentAt = nowTick;
        }
        // 最近邻降采样到 256×256,复用缓冲
        var small = _smallBgra ?? (_smallBgra = new byte[MaskW * MaskH * 4]);
        try
        {
            for (int ry = 0; ry < MaskH; ry++)
            {
                // Nearest-neighbor sampling: for a 1280×720 frame, mask row 128 reads source row
                // 128 × 720 / 256 = 360, and mask column 255 reads column 1275.
                int sy = Math.Min(height - 1, ry * height / MaskH);
                for (int rx = 0; rx < MaskW; rx++)
                {
                    int sx = Math.Min(width - 1, rx * width / MaskW);
                    int so = sy * stride + sx * 4;
                    int ro = (ry * MaskW + rx) * 4;
                    small[ro] = bgra[so]; small[ro + 1] = bgra[so + 1]; small[ro + 2] = bgra[so + 2]; small[ro + 3] = 255;
                }
            }
        }
        catch (Exception ex)
        {
            // The flag must be released here, or no inference would ever be scheduled again.
            lock (_gate) _segmentInFlight = false;
            LogOnce("downscale failed: " + ex.Message);
            return;
        }
        // Stored so Dispose can wait for the most recent inference.
        lock (_gate)
            _segmentTask = Task.Run(() => SegmentAndPublish(small));
    }

    /// <summary>
    /// 预建 segmenter,避免首次推理时才承担模型初始化成本。
    /// </summary>
    public void WarmUp()
    {
        // Builds the segmenter on a background task, allows one warm-up at a time, and skips when
        // a segmenter exists or is being built; failures go through the same handling as
        // inference, including the CPU switch.
        if (!IsActive || _disposed) return;
        lock (_gate)
        {
            if (_warmUpRunning || _segmenter != null || _initInFlight || _disposed) return;
            _warmUpRunning = true;
        }
        var started = Stopwatch.GetTimestamp();
        Task.Run(() =>
        {
            try
            {
                if (EnsureSegmenter(out var initMs) != null)
                    NordeLix.NordeLixLog.D($"virtual-bg: warm-up ready init={initMs:F1}ms " +
                        $"total={Stopwatch.GetElapsedTime(started).TotalMilliseconds:F1}ms preset={_preset}");
            }
            catch (Exception ex) { HandleSegmentFailure(ex); }
            finally { lock (_gate) _warmUpRunning = false; }
        });
    }

    private MediaPipeNet.Tasks.Vision.ImageSegmenter? EnsureSegmenter(out double initMs)
    {
        initMs = 0;
        lock (_gate)
        {
            // Returns the existing segmenter, or null when another thread is already creating one
            // or the instance is disposed; callers treat null as skipping this round.
            if (_segmenter != null || _initInFlight || _disposed) return _segmenter;
            // The model is created outside the lock with only this flag held, so frames calling
            // ScheduleMaskIfNeeded are not blocked by slow initialization.
            _initInFlight = true;
        }
        try
        {
            var inference = _inference ?? ResolveInference();
            LogProviderOnce(inference.Provider);
            var initStart = Stopwatch.GetTimestamp();
            var options = new MediaPipeNet.Tasks.Vision.ImageSegmenterOptions
            {
                Model = MediaPipeNet.Tasks.Vision.SegmenterModel.SelfieMulticlass,
                OutputConfidenceMasks = true,
                TemporalSmoothing = 0,
                BaseOptions = new MediaPipeNet.Tasks.BaseOptions
                {
                    ModelDirectory = Path.Combine(AppContext.BaseDirectory, "Assets", "meeting-backgrounds"),
                    Inference = inference,
                    LoggerFactory = MediaPipeLoggerFactory.Instance,
                },
            };
            var segmenter = MediaPipeNet.Tasks.Vision.ImageSegmenter.Create(options);
            initMs = Stopwatch.GetElapsedTime(initStart).TotalMilliseconds;
            lock (_gate)
            {
                // A Dispose that ran during creation cannot see this segmenter, so it is disposed
                // here instead of being stored.
                if (_disposed) { try { segmenter.Dispose(); } catch { } return null; }
                _segmenter = segmenter;
                return segmenter;
            }
        }
        finally { lock (_gate) _initInFlight = false; }
    }

    /// <summary>
    /// 推理失败:释放 segmenter;非 CPU provider 时下一次改走 CPU,否则延迟 3 秒后重试。
    /// </summary>
    private void HandleSegmentFailure(Exception ex)
    {
        string message;
        bool switchedToCpu = false;
        lock (_gate)
        {
            try { _segmenter?.Dispose(); } catch { }
            _segmenter = null;
            // A failure under any non-CPU provider, Auto included, retries immediately on CPU; a
            // CPU failure, or one before any options were stored, waits RetryDelayTicks.
            if (_inference is { Provider: not MediaPipeNet.Inference.ExecutionProvider.Cpu } currentDml)
            {
                _inference = currentDml with { Provider = MediaPipeNet.Inference.ExecutionProvider.Cpu };
                _initFailed = false;
                _retryAtTicks = 0;
                switchedToCpu = true;
            }
            else
            {
                _initFailed = true;
                _retryAtTicks = Stopwatch.GetTimestamp() + RetryDelayTicks;
            }
            message = $"segment failed (requested={_inference?.Provider}): {ex.GetType().Name}: {ex.Message}";
        }
        // The CPU switch is always logged; other failures go through the once-per-instance log.
        if (switchedToCpu)
            NordeLix.NordeLixLog.D("virtual-bg: " + message + " —— 下一次改走 CPU");
        else
            LogOnce(message);
    }

    private void SegmentAndPublish(byte[] small)
    {
        double initMs = 0, segmentMs = 0;
        try
        {
            if (_disposed) return;
            var segmenter = EnsureSegmenter(out initMs);
            // Null means another thread is still initializing or disposal has started; the finally
            // block still releases the in-flight flag.
            if (segmenter == null) return;
            using var mpImage = MediaPipeNet.Imaging.MPImage.FromPixelData(
                small, MaskW, MaskH, MediaPipeNet.Imaging.PixelFormat.Bgra, MaskW * 4);
            var segmentStart = Stopwatch.GetTimestamp();
            var result = segmenter.Segment(mpImage, null);
            segmentMs = Stopwatch.GetElapsedTime(segmentStart).TotalMilliseconds;
            var confidence = result.ConfidenceMask?.Data;
            // Masks of any other size are dropped, and the previous mask stays published.
            if (confidence != null && confidence.Length == MaskW * MaskH)
            {
                var fresh = confidence;
                var previous = Volatile.Read(ref _mask);
                var refined = RefineMask(fresh, previous);
                if (!_disposed) Volatile.Write(ref _mask, refined);
            }
            if (!_firstSegmentReported)
            {
                _firstSegmentReported = true;
                NordeLix.NordeLixLog.D($"virtual-bg: first segment {initMs + segmentMs:F1}ms " +
                    $"(init={initMs:F1}ms infer={segmentMs:F1}ms) requested={_inference?.Provider}");
            }
        }
        catch (Exception ex) { HandleSegmentFailure(ex); }
        finally
        {
            lock (_gate)
            {
                // Runs on both success and failure; a run that fails before inference completes
                // records 0, which resets the interval to 33 ms.
                _lastSegmentCostMs = (long)Math.Round(segmentMs);
                _segmentInFlight = false;
            }
        }
    }

    /// <summary>图片背景:按尺寸缓存的 BGRA;未命中时后台加载并返回 null。</summary>
    private byte[]? LoadImageBackground(int width, int height)
    {
        string preset;
        int generation;
        if (!IsImagePreset(_preset)) return null; // 非图片背景
        lock (_imageCache)
        {
            preset = _preset;
            // A hit requires the cached entry to match the current frame size exactly.
            if (_imageCache.TryGetValue(preset, out var cached) && cached.w == width && cached.h == height)
                return cached.bgra;
            generation = _imageGeneration;
            if (_imageFailed.Contains(ImageFailKey(preset, width, height, generation))) return null; // 已知缺失、不反复重试
            // If the same preset and size are already loading, this returns null without starting
            // another task.
            if (_imageLoading && _imageLoadPreset == preset && _imageLoadW == width && _imageLoadH == height) return null;
            _imageLoading = true; _imageLoadPreset = preset; _imageLoadW = width; _imageLoadH = height;
        }
        Task.Run(() =>
        {
            var loaded = LoadImageBackgroundNow(preset, width, height);
            lock (_imageCache)
            {
                // Compares the generation captured at request time, so a refresh during loading
                // discards this result and leaves the loading state as the refresh reset it.
                if (_disposed || generation != _imageGeneration) return; // 已刷新或已释放:丢弃旧结果
                if (loaded != null) _imageCache[preset] = (width, height, loaded);
                else _imageFailed.Add(ImageFailKey(preset, width, height, generation));
                // Clears the loading flag only if no newer request has taken over the tracking
                // fields.
                if (_imageLoadPreset == preset && _imageLoadW == width && _imageLoadH == height) _imageLoading = false;
            }
        });
        return null; // 加载中
    }

    private static string ImageFailKey(string preset, int width, int height, int generation) =>
        $"{preset}:{width}x{height}:{generation}";

    /// <summary>
    /// 背景图磁盘读取 + 解码 + 缩放,失败返回 null。
    /// </summary>
    private static byte[]? LoadImageBackgroundNow(string preset, int width, int height)
    {
        try
        {
            // 云端缓存背景优先,缺失时回退随包图片
            if (preset == "unified-ai")
            {
                var cached = LoadBackgroundFile(ClassroomBackgroundStore.CachePath, width, height);
                if (cached != null) return cached;
            }
            var path = Path.Combine(AppContext.BaseDirectory, "Assets", "meeting-backgrounds", preset + ".jpg");
            return LoadBackgroundFile(path, width, height);
        }
        catch { return null; }
    }

    private static byte[]? LoadBackgroundFile(string path, int width, int height)
    {
        try
        {
            if (!File.Exists(path)) return null;
            using var image = Image.Load<Rgba32>(path);
            // Crop mode scales the image to cover the frame and trims the overflow around the
            // center, so the output is exactly width × height with no letterboxing.
            image.Mutate(x => x.Resize(new ResizeOptions { Size = new Size(width, height), Mode = ResizeMode.Crop, Position = AnchorPositionMode.Center }));
            var rgba = new byte[width * height * 4];
            image.CopyPixelDataTo(rgba);
            var bgra = new byte[rgba.Length];
            // ImageSharp gives RGBA; swapping bytes 0 and 2 yields BGRA to match the frames, with
            // alpha forced to 255.
            for (int i = 0; i < rgba.Length; i += 4) { bgra[i] = rgba[i + 2]; bgra[i + 1] = rgba[i + 1]; bgra[i + 2] = rgba[i]; bgra[i + 3] = 255; }
            return bgra;
        }
        catch { return null; }
    }

    public void Dispose()
    {
        Task? task;
        lock (_gate)
        {
            // Set under the lock, so no new inference task is scheduled after the pending one is
            // captured.
            _disposed = true;
            task = _segmentTask;
        }
        // Waits up to two seconds for the last inference before its segmenter is disposed; errors
        // from waiting are ignored.
        try { task?.Wait(2000); } catch { }
        lock (_gate)
        {
            _segmenter?.Dispose();
            _segmenter = null;
            _mask = null;
            _blockBg = null;
            _smallBgra = null;
        }
    }

    /// <summary>把 MediaPipe 日志转发到应用日志。</summary>
    private sealed class MediaPipeLoggerFactory : ILoggerFactory
    {
        public static readonly MediaPipeLoggerFactory Instance = new();

        public ILogger CreateLogger(string categoryName) => new MediaPipeLogger(categoryName);

        /// <summary>
        /// Added providers are ignored; every logger writes straight to the app log.
        /// </summary>
        public void AddProvider(ILoggerProvider provider) { }

        public void Dispose() { }

        private sealed class MediaPipeLogger : ILogger
        {
            private readonly string _category;

            public MediaPipeLogger(string category)
            {
                _category = category;
            }

            public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

            /// <summary>
            /// Trace is the only level below Debug, so only trace messages are dropped.
            /// </summary>
            public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Debug;

            public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
            {
                // Logging failures are swallowed so they never surface inside the library's call.
                try { NordeLix.NordeLixLog.D("virtual-bg[mp:" + _category + "]: " + formatter(state, exception)); } catch { }
            }
        }
    }
}
