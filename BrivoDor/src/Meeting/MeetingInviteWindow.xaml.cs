/*
 * Shows an invite link with its QR code and copies invite text to the clipboard. The constructor
 * fills the link box, the copy text and the QR code from the fallback URL. Once the window has
 * loaded, a share lookup by meeting number may replace the link, redraw the QR code and switch the
 * copy text to the returned invite text. QR images are encoded on a worker thread and applied on
 * the UI thread only while the window is open and no newer request has started. The copy and share
 * buttons both copy _copyText and show a status line that a timer hides after 2.4 seconds.
 */
using System.Windows;
using System.Windows.Threading;
using NordeLix;
using ZXing;
using ZXing.Common;
using ZXing.QrCode;

namespace BrivoDor.Meeting;

/// <summary>
/// The phone-join entry point: the link a meeting host hands to someone with a
/// phone and no client. Starts with the fallback URL, then replaces it with
/// the link and invite text returned by /api/v1/meeting/share when available.
/// </summary>
public partial class MeetingInviteWindow
{
    private readonly string _meetingNo;
    private readonly string _fallbackUrl;
    /// <summary>
    /// This starts as the fallback URL. After a successful share call it holds the server's invite
    /// text, or the link when that text is blank.
    /// </summary>
    private string _copyText;
    private DispatcherTimer? _statusTimer;
    /// <summary>
    /// UpdateQr increments this counter on every call, and a finished encode that carries an older
    /// number is dropped.
    /// </summary>
    private int _qrGeneration;
    private bool _closed;

    public MeetingInviteWindow(string meetingNo, string fallbackUrl)
    {
        InitializeComponent();
        AppIcon.Apply(this);
        _meetingNo = (meetingNo ?? "").Trim();
        _fallbackUrl = (fallbackUrl ?? "").Trim();
        _copyText = _fallbackUrl;
        LinkBox.Text = _fallbackUrl;
        UpdateQr(_fallbackUrl);

        Loaded += OnLoaded;
        Closed += (_, _) =>
        {
            _closed = true;
            _statusTimer?.Stop();
        };
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Without a meeting number there is nothing to look up, so the fallback link stays.
        if (_meetingNo.Length == 0) return;
        try
        {
            var share = await MeetingApi.GetShareAsync(_meetingNo).ConfigureAwait(true);
            if (_closed) return;
            // A blank server URL keeps the fallback, and the QR code is rebuilt only when the link
            // actually differs from what the box shows.
            var link = string.IsNullOrWhiteSpace(share.Url) ? _fallbackUrl : share.Url.Trim();
            if (link.Length > 0 && !string.Equals(link, LinkBox.Text, StringComparison.Ordinal))
            {
                LinkBox.Text = link;
                UpdateQr(link);
            }
            _copyText = string.IsNullOrWhiteSpace(share.Text) ? link : share.Text;
        }
        catch (Exception ex)
        {
            // On failure the fallback link, QR code and copy text stay as they were; the error is
            // only logged.
            NordeLixLog.D("meeting share failed: " + ex.Message);
        }
    }

    private void OnLinkPreviewMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Focus on the first click so GotKeyboardFocus selects the whole link.
        if (LinkBox.IsKeyboardFocusWithin) return;
        // Marking the click handled stops the TextBox from placing a caret that would undo the
        // SelectAll; once the box is focused, later clicks behave normally.
        LinkBox.Focus();
        e.Handled = true;
    }

    private void OnLinkGotKeyboardFocus(object sender, System.Windows.Input.KeyboardFocusChangedEventArgs e)
    {
        LinkBox.SelectAll();
    }

    private async void OnCopyClick(object sender, RoutedEventArgs e)
    {
        if (await TrySetClipboardAsync(_copyText))
            ShowStatus("已复制到剪贴板");
        else
            ShowStatus("复制失败,请稍后重试", error: true);
    }

    private async void OnShareClick(object sender, RoutedEventArgs e)
    {
        if (await TrySetClipboardAsync(_copyText))
            ShowStatus("已复制邀请,请粘贴到微信/钉钉");
        else
            ShowStatus("复制失败,请稍后重试", error: true);
    }

    private void OnCloseClick(object sender, RoutedEventArgs e) => Close();

    private void ShowStatus(string text, bool error = false)
    {
        StatusText.Foreground = (System.Windows.Media.Brush)FindResource(error ? "InviteError" : "InviteStatus");
        StatusText.Text = text;
        StatusText.Visibility = Visibility.Visible;
        // Stopping the previous timer keeps an earlier message's timeout from hiding a newer
        // message early; each call then creates a fresh timer.
        _statusTimer?.Stop();
        _statusTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(2400) };
        _statusTimer.Tick += (_, _) =>
        {
            _statusTimer?.Stop();
            if (!_closed) StatusText.Visibility = Visibility.Collapsed;
        };
        _statusTimer.Start();
    }

    /// <summary>
    /// Clipboard.SetText throws CLIPBRD_E_CANT_OPEN when another app holds the
    /// clipboard; retry briefly instead of surfacing a raw COM exception.
    /// </summary>
    private static async Task<bool> TrySetClipboardAsync(string text)
    {
        if (string.IsNullOrEmpty(text)) return false;
        // There are up to 8 attempts 50 ms apart, so about 400 ms pass before giving up, and any
        // exception type counts as retryable.
        for (int attempt = 0; attempt < 8; attempt++)
        {
            try
            {
                Clipboard.SetText(text);
                return true;
            }
            catch (Exception)
            {
                await Task.Delay(50);
            }
        }
        return false;
    }

    private void UpdateQr(string url)
    {
        var target = (url ?? "").Trim();
        var generation = ++_qrGeneration;
        // An empty target clears the image at once, but it has already bumped the generation, so a
        // pending encode for the old URL is discarded.
        if (target.Length == 0)
        {
            QrImage.Source = null;
            return;
        }

        _ = Task.Run(() =>
        {
            var bitmap = BuildQr(target);
            // This marshals back to the UI thread, and the generation check there drops results
            // from requests that newer ones have replaced.
            Dispatcher.InvokeAsync(() =>
            {
                if (_closed || generation != _qrGeneration) return;
                QrImage.Source = bitmap;
            });
        });
    }

    private static System.Windows.Media.Imaging.BitmapSource? BuildQr(string text)
    {
        try
        {
            var writer = new BarcodeWriterGeneric
            {
                Format = BarcodeFormat.QR_CODE,
                Options = new QrCodeEncodingOptions { Width = 320, Height = 320, Margin = 4 },
            };
            var matrix = writer.Encode(text);
            if (matrix == null || matrix.Width <= 0 || matrix.Height <= 0) return null;

            // Black modules on white, opaque Bgra32
            var stride = matrix.Width * 4;
            var pixels = new byte[stride * matrix.Height];
            for (var y = 0; y < matrix.Height; y++)
            {
                for (var x = 0; x < matrix.Width; x++)
                {
                    var offset = y * stride + x * 4;
                    // A set module becomes 0 (black) and an unset module 255 (white) in the blue,
                    // green and red bytes, and alpha is always 255.
                    var shade = matrix[x, y] ? (byte)0 : (byte)255;
                    pixels[offset] = shade;
                    pixels[offset + 1] = shade;
                    pixels[offset + 2] = shade;
                    pixels[offset + 3] = 255;
                }
            }
            var bitmap = System.Windows.Media.Imaging.BitmapSource.Create(matrix.Width, matrix.Height,
                96, 96, System.Windows.Media.PixelFormats.Bgra32, null, pixels, stride);
            // Freezing lets a bitmap created on this worker thread be assigned to the Image on the
            // UI thread.
            bitmap.Freeze();
            return bitmap;
        }
        catch (Exception ex)
        {
            // A failure is logged and returns null, which UpdateQr then applies as an empty image.
            NordeLixLog.D("invite qr failed: " + ex.Message);
            return null;
        }
    }
}
