/*
 * Runs the virtual background pipeline against a synthetic frame and prints PASS/FAIL lines; Run
 * returns 0 when every check passes and 1 otherwise. It checks that the segmentation model file is
 * present and that the off preset passes frames through unchanged. For the four presets it feeds
 * frames until a mask exists, then compares each output with the input frame. All comparisons use
 * the same generated frame and the same per-channel tolerance.
 */
using NordeLix;

namespace BrivoDor;

/// <summary>
/// 虚拟背景推理链自检(--vbg-selfcheck):用合成帧逐预设跑 WindowsVirtualBackground.Process,
/// 校验分割模型随包可见、分割会话可起并产出 mask、四个预设(书房 warm-study/蓝调 calm-blue/
/// 虚化 blur-light/统一AI unified-ai)都能产出与原图不同的帧。
/// 零用户数据、零网络;只验"模型能加载+推理+换背景"本身。
///
/// 判据:
///   • off — 直通,输出恒等于输入。
///   • warm-study/calm-blue/blur-light/unified-ai — 输出必须与输入不同;
///     warm-study 与 calm-blue 的输出之间也必须不同。
/// </summary>
public static class VirtualBgSelfCheck
{
    private const int Width = 640;
    private const int Height = 360;
    /// <summary>
    /// Limits for the first mask and for each later preset switch; the first has the longer budget,
    /// matching the check message that the first session is slow.
    /// </summary>
    private const int FirstMaskTimeoutMs = 45_000;
    private const int NextPresetTimeoutMs = 8_000;

    private static int _failed;

    private static void Check(bool ok, string message)
    {
        Console.WriteLine((ok ? "PASS virtual-bg: " : "FAIL virtual-bg: ") + message);
        try
        {
            NordeLixLog.D((ok ? "virtual-bg-selfcheck PASS: " : "virtual-bg-selfcheck FAIL: ") + message);
        }
        catch { /* 日志初始化失败不影响自检判定 */ }
        // Counts failures across every Check call; Run turns this count into its exit code.
        if (!ok) _failed++;
    }

    /// 合成 BGRA 帧:横向/纵向梯度 + 8px 棋盘格;所有检查共用这同一帧内容。
    private static byte[] MakeFrame()
    {
        var bytes = new byte[Width * Height * 4];
        for (var y = 0; y < Height; y++)
            for (var x = 0; x < Width; x++)
            {
                var i = (y * Width + x) * 4;
                // Blue runs from 0 to 255 across the width and green down the height. For example,
                // x=320 gives 320*255/639 = 127.
                bytes[i] = (byte)(x * 255 / (Width - 1));
                bytes[i + 1] = (byte)(y * 255 / (Height - 1));
                // Red alternates in 8-pixel squares: (8,0) gives 1+0, which is odd, so 20; (0,0)
                // gives 200.
                bytes[i + 2] = ((x / 8 + y / 8) % 2 == 0) ? (byte)200 : (byte)20;
                bytes[i + 3] = 255;
            }
        return bytes;
    }

    /// 逐像素(仅前三个颜色通道,忽略 Alpha)差异计数:任一通道差 >8 即计一个差异像素。
    private static long DiffPixels(byte[] a, byte[] b)
    {
        var diff = 0L;
        for (var i = 0; i < a.Length; i += 4)
        {
            // A tolerance of 8 per channel: 100 vs 109 counts as a difference, 100 vs 108 does
            // not.
            if (Math.Abs(a[i] - b[i]) > 8 || Math.Abs(a[i + 1] - b[i + 1]) > 8 || Math.Abs(a[i + 2] - b[i + 2]) > 8)
                diff++;
        }
        return diff;
    }

    /// 反射读 WindowsVirtualBackground._mask,区分"首遮罩已出"与"分割尚未产出 mask"。
    private static byte[]? ReadMask(WindowsVirtualBackground vbg)
    {
        // If the field cannot be found, this returns null, so FeedUntil never sees a mask and runs
        // until its timeout.
        return typeof(WindowsVirtualBackground)
            .GetField("_mask", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)?
            .GetValue(vbg) as byte[];
    }

    /// 持续送帧直到首遮罩产出(或超时);产出后额外再送 30 帧(约 1s)让输出稳定再返回。
    private static byte[] FeedUntil(WindowsVirtualBackground vbg, int timeoutMs, out bool maskReady)
    {
        var deadline = Environment.TickCount64 + timeoutMs;
        var lastOut = MakeFrame();
        maskReady = false;
        const int rgbaStride = Width * 4;
        while (Environment.TickCount64 < deadline)
        {
            var input = MakeFrame();
            // Copied so later Process calls cannot change the kept result, even if the returned
            // array is reused.
            lastOut = (byte[])vbg.Process(input, Width, Height, rgbaStride).Clone();
            if (ReadMask(vbg) is not null)
            {
                maskReady = true;
                break;
            }
            Thread.Sleep(33);
        }
        if (maskReady) // 再送 ~1s 帧后返回输出帧
        {
            for (var i = 0; i < 30; i++)
            {
                var input = MakeFrame();
                lastOut = (byte[])vbg.Process(input, Width, Height, rgbaStride).Clone();
                Thread.Sleep(33);
            }
        }
        // Without a mask, this is the last output seen before the deadline and the extra 30 frames
        // are skipped.
        return lastOut;
    }

    public static int Run()
    {
        Console.WriteLine("== virtual-bg self-check ==");
        Console.WriteLine("base=" + AppContext.BaseDirectory);

        // 分割模型随包可见性
        var segPath = Path.Combine(AppContext.BaseDirectory, "Assets", "meeting-backgrounds", "selfie_segmenter.onnx");
        Check(File.Exists(segPath), "随包分割模型存在: " + segPath);

        var frame = MakeFrame();
        using var vbg = new WindowsVirtualBackground();

        // off 档 = 直通:输出恒等于输入
        vbg.SetPreset("off");
        var offOut = (byte[])vbg.Process(MakeFrame(), Width, Height, Width * 4).Clone();
        Check(DiffPixels(frame, offOut) == 0, "关闭档保持原始画面");

        // 四个预设逐个参与分割推理与背景替换
        vbg.SetPreset("warm-study");
        bool mask;
        var warmOut = FeedUntil(vbg, FirstMaskTimeoutMs, out mask);
        Check(mask, "分割会话初始化并产出 mask(DirectML 首会话慢属正常)");
        var warmDiff = DiffPixels(frame, warmOut);
        // 115200 is half of the frame's 640×360 = 230400 pixels, so more than half the pixels must
        // change.
        Check(warmDiff > 115200, $"暖色书房替换画面(diff={warmDiff}/{230400})");

        vbg.SetPreset("calm-blue");
        // The mask result is not rechecked here, because the mask from the first preset's session
        // is already present.
        var calmOut = FeedUntil(vbg, NextPresetTimeoutMs, out _);
        var calmDiff = DiffPixels(frame, calmOut);
        Check(calmDiff > 115200, "静谧蓝替换画面");
        Check(DiffPixels(warmOut, calmOut) > 115200, "换预设真的改变了输出(warm → calm)");

        vbg.SetPreset("blur-light");
        var blurOut = FeedUntil(vbg, NextPresetTimeoutMs, out _);
        var blurDiff = DiffPixels(frame, blurOut);
        // Blur only has to change at least one pixel, not half the frame.
        Check(blurDiff > 0, $"轻度虚化改变画面(diff={blurDiff})");

        vbg.SetPreset("unified-ai");
        var aiOut = FeedUntil(vbg, NextPresetTimeoutMs, out _);
        var aiDiff = DiffPixels(frame, aiOut);
        Check(aiDiff > 115200, "统一AI 替换画面");

        // 切回 off 复查直通
        vbg.SetPreset("off");
        var offAfter = (byte[])vbg.Process(MakeFrame(), Width, Height, Width * 4).Clone();
        Check(DiffPixels(frame, offAfter) == 0, "关闭档恢复原始画面");

        Console.WriteLine(_failed == 0 ? "virtual-bg-selfcheck: PASS" : $"virtual-bg-selfcheck: FAIL ({_failed} 项)");
        return _failed == 0 ? 0 : 1;
    }
}
