/*
 * Decodes a QR code locally with ZXing from a WPF bitmap, the clipboard or an image file. The
 * clipboard and file methods only obtain a BitmapSource and hand it to TryDecode, which normalises
 * the pixels and runs the reader. Every method reports failure as false with an empty payload
 * instead of throwing.
 */
using System.Windows.Media.Imaging;
using NordeLix;
using ZXing;
using ZXing.Common;
using ZXing.QrCode;

namespace BrivoDor;

/// <summary>
/// 从位图里识别二维码 -- 纯 ZXing 解码,在用户选中的图片上本地完成,
/// 不经任何图片上传,也不保存图片内容。
/// </summary>
public static class QrImageScan
{
    /// <summary>从 BitmapSource 识别。返回是否解到了内容。</summary>
    public static bool TryDecode(BitmapSource source, out string payload)
    {
        payload = "";
        if (source == null) return false;
        try
        {
            // 用户选的图片位深很杂(24bpp 是常态),截屏也常带 alpha,别赌它是哪种 -- 先规范化成
            // Bgra32,再 copy 出带 stride 的缓冲区。
            var bgra = new FormatConvertedBitmap(source, System.Windows.Media.PixelFormats.Bgra32, null, 0);
            // Converting to Bgra32 fixes 4 bytes per pixel, so the stride below is exact: a
            // 320-pixel-wide image gives 1280-byte rows and a 409,600-byte buffer for 320 rows.
            int w = bgra.PixelWidth, h = bgra.PixelHeight;
            if (w <= 0 || h <= 0) return false;

            int stride = w * 4;
            byte[] buf = new byte[stride * h];
            bgra.CopyPixels(buf, stride, 0);

            // AutoRotate and TryHarder make the reader spend more effort on rotated or
            // hard-to-read images.
            var reader = new BarcodeReaderGeneric
            {
                AutoRotate = true,
                Options = new DecodingOptions
                {
                    // 只认 QR_CODE:图片里可能印着商品码或条形码,
                    // 放开其他格式会把它们当二维码解出来。
                    TryHarder = true,
                    PossibleFormats = new List<BarcodeFormat> { BarcodeFormat.QR_CODE },
                },
            };
            // The buffer format passed here must match the Bgra32 conversion above; a missing
            // result and whitespace-only text both count as not found.
            var text = reader.Decode(new RGBLuminanceSource(buf, w, h, RGBLuminanceSource.BitmapFormat.BGRA32))?.Text?.Trim() ?? "";
            if (text.Length == 0) return false;
            payload = text;
            return true;
        }
        catch (Exception ex)
        {
            NordeLixLog.D("qr scan: 识别图片失败 " + ex.GetType().Name + ": " + ex.Message);
            payload = "";
            return false;
        }
    }

    /// <summary>剪贴板里当前是不是一张位图(纯只读探测)。</summary>
    public static bool HasClipboardImage()
    {
        try { return System.Windows.Clipboard.ContainsImage(); }
        catch (Exception ex) { NordeLixLog.D("qr scan: 读剪贴板失败 " + ex.GetType().Name + ": " + ex.Message); return false; }
    }

    /// <summary>
    /// 从剪贴板的位图里识别(截图粘贴)。
    /// 剪贴板可能为空或内容不是位图 -- 都正常返回 false,不算错误。
    /// </summary>
    public static bool TryDecodeClipboard(out string payload)
    {
        payload = "";
        try
        {
            // Checking first lets an empty or non-image clipboard return false without an
            // exception.
            if (!System.Windows.Clipboard.ContainsImage()) return false;
            var img = System.Windows.Clipboard.GetImage();
            return img != null && TryDecode(img, out payload);
        }
        catch (Exception ex)
        {
            // 另一个程序正占着剪贴板 (ExternalException) / 内容无法渲染成位图 (NotSupportedException)
            NordeLixLog.D("qr scan: 读剪贴板图片失败 " + ex.GetType().Name + ": " + ex.Message);
            payload = "";
            return false;
        }
    }

    /// <summary>从图片文件识别。用 BitmapDecoder + OnLoad,读完即释放文件句柄。</summary>
    public static bool TryDecodeFile(string path, out string payload)
    {
        payload = "";
        if (string.IsNullOrWhiteSpace(path)) return false;
        try
        {
            using var fs = System.IO.File.OpenRead(path);
            // OnLoad reads all pixels before the stream is disposed at method exit, so the
            // returned frame stays usable afterwards.
            var decoder = BitmapDecoder.Create(fs, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
            if (decoder.Frames.Count == 0) return false;
            // Only the first frame is used; any further frames of a multi-frame image are ignored.
            return TryDecode(decoder.Frames[0], out payload);
        }
        catch (Exception ex)
        {
            // 不存在/无读权限/损坏图片/不支持的格式
            NordeLixLog.D($"qr scan: 读图片文件失败({path}) {ex.GetType().Name}: {ex.Message}");
            payload = "";
            return false;
        }
    }
}
