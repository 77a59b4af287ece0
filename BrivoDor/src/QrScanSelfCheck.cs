/*
 * Runs an offline check of QR decoding and returns 0 when every check passes, otherwise 1. It
 * encodes a fixed payload with ZXing and paints the matrix into a Bgra32 bitmap. QrImageScan must
 * then return exactly that payload from the bitmap, from a PNG round trip and from a temporary
 * file. Two negative cases follow: an all-zero bitmap and a nonexistent path must both return
 * false. Each result goes through the local Check function, which counts totals and failures.
 * Checks that depend on the bitmap are skipped, and not counted, when it could not be built.
 */
using System.IO;
using System.Windows.Media.Imaging;
using NordeLix;
using ZXing;
using ZXing.QrCode;

namespace BrivoDor;

/// <summary>
/// 二维码识别的离线自检(全部通过返回 0,否则返回 1)。
///
/// 生成一张二维码,分别经位图直接解码、PNG 往返、图片文件三条路径走
/// <see cref="QrImageScan"/>,再验证空白图片和不存在的文件都温和返回 false。
/// </summary>
public static class QrScanSelfCheck
{
    private const string Payload = "https://short-link.example/s/AbCd1234";

    public static int Run()
    {
        int failures = 0, total = 0;
        void Check(string name, bool ok, string? detail = null)
        {
            total++;
            if (ok) { NordeLixLog.D("qr scan self-check OK: " + name); return; }
            failures++;
            NordeLixLog.D("qr scan self-check FAIL: " + name + (detail == null ? "" : " — " + detail));
        }

        // 1. 生成:单格式 QR_CODE,320x320,留白 4。
        BitmapSource? img = null;
        try
        {
            var writer = new ZXing.BarcodeWriterGeneric
            {
                Format = BarcodeFormat.QR_CODE,
                Options = new QrCodeEncodingOptions { Width = 320, Height = 320, Margin = 4 },
            };
            var matrix = writer.Encode(Payload);
            // If the matrix is null this check fails and img stays null, which skips the PNG and
            // file stages.
            Check("生成二维码矩阵", matrix != null && matrix.Width > 0 && matrix.Height > 0);
            if (matrix != null)
            {
                int black = 0;
                for (int y = 0; y < matrix.Height; y++)
                    for (int x = 0; x < matrix.Width; x++)
                        if (matrix[x, y]) black++;
                // A matrix with no set modules would mean the encoder produced an empty code.
                Check("二维码矩阵含黑色模块", black > 0, "black=" + black);

                // 位图按 Bgra32 + 96dpi 构造。
                int stride = matrix.Width * 4;
                var pix = new byte[stride * matrix.Height];
                for (int y = 0; y < matrix.Height; y++)
                    for (int x = 0; x < matrix.Width; x++)
                    {
                        // Pixel (x, y) starts at y * stride + x * 4; in a matrix 320 wide, (2, 1)
                        // lands at 1 * 1280 + 8 = 1288.
                        int i = y * stride + x * 4;
                        byte v = matrix[x, y] ? (byte)0 : (byte)255;       // 黑码白底
                        // B, G and R get the same grey value, and alpha is 255 so every pixel is
                        // opaque.
                        pix[i] = v; pix[i + 1] = v; pix[i + 2] = v; pix[i + 3] = 255;
                    }
                img = BitmapSource.Create(matrix.Width, matrix.Height, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null, pix, stride);
                Check("二维码位图尺寸", img.PixelWidth == matrix.Width && img.PixelHeight == matrix.Height);
                var okA = QrImageScan.TryDecode(img, out var backA);
                // On failure the detail shows the mismatching decoded text, or a placeholder when
                // nothing was read.
                Check("位图直接解码往返", okA && backA == Payload, okA ? backA : "<识别失败>");
            }
        }
        catch (Exception ex) { Check("生成二维码", false, ex.GetType().Name + ": " + ex.Message); }

        // 2. 走 PNG 往返:这正是选图/剪贴板会遇到的形态(截图保存下来的 PNG -> BitmapDecoder 读回)。
        if (img != null)
        {
            try
            {
                var png = EncodePng(img);
                Check("PNG 编码有字节", png.Length > 0, "bytes=" + png.Length);
                var decoded = DecodePng(png);
                Check("PNG 解码出位图", decoded != null);
                if (decoded != null)
                {
                    var ok = QrImageScan.TryDecode(decoded, out var back);
                    Check("PNG 往返解码", ok && back == Payload, ok ? back : "<识别失败>");
                }

                // 2b. 走文件路径(TryDecodeFile 用 BitmapDecoder + CacheOption.OnLoad)
                var tmp = Path.Combine(Path.GetTempPath(), "nordelix-qr-selfcheck-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(tmp);
                var png2 = Path.Combine(tmp, "code.png");
                try
                {
                    File.WriteAllBytes(png2, png);
                    var okF = QrImageScan.TryDecodeFile(png2, out var backF);
                    Check("图片文件解码", okF && backF == Payload, okF ? backF : "<识别失败>");
                }
                finally { try { Directory.Delete(tmp, true); } catch { /* 清理失败不影响自检结果 */ } }
            }
            catch (Exception ex) { Check("PNG 往返", false, ex.GetType().Name + ": " + ex.Message); }
        }

        // 3. 负例:空白图片绝不能解出值。
        try
        {
            // A fresh byte array is zero-filled: 160 × 160 × 4 = 102400 bytes with a 640-byte
            // stride, so every pixel is identical and there is no code to find.
            var blank = BitmapSource.Create(160, 160, 96, 96, System.Windows.Media.PixelFormats.Bgra32,
                null, new byte[160 * 160 * 4 / 4 * 4], 160 * 4);
            Check("空白图片不误报", !QrImageScan.TryDecode(blank, out _));
        }
        catch (Exception ex) { Check("空白图片负例", false, ex.GetType().Name + ": " + ex.Message); }

        // 4. 不存在的文件必须温和返回 false(TryDecodeFile 的契约)。
        Check("不存在的图片文件返回 false",
              !QrImageScan.TryDecodeFile(Path.Combine(Path.GetTempPath(), "nordelix-qr-missing-" + Guid.NewGuid().ToString("N") + ".png"), out _));

        // Any single failed check sets the exit code to 1.
        int exit = failures == 0 ? 0 : 1;
        NordeLixLog.D($"qr scan self-check: {total - failures}/{total} passed, exit={exit}");
        return exit;
    }

    private static byte[] EncodePng(BitmapSource image)
    {
        var enc = new PngBitmapEncoder();
        enc.Frames.Add(BitmapFrame.Create(image));
        using var ms = new MemoryStream();
        enc.Save(ms);
        return ms.ToArray();
    }

    private static BitmapSource? DecodePng(byte[] bytes)
    {
        using var ms = new MemoryStream(bytes);
        // OnLoad is required here because the MemoryStream is disposed when the method returns,
        // while the frame is used afterwards.
        var decoder = BitmapDecoder.Create(ms, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
        return decoder.Frames.Count > 0 ? decoder.Frames[0] : null;
    }
}
