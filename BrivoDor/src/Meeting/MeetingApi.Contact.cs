/*
 * The contact card's QR image: downloads the image the contact record names (relative paths are
 * taken against BaseUrl) and decodes it into a frozen bitmap; null when nothing usable arrives.
 */
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace BrivoDor.Meeting;

public static partial class MeetingApi
{
    public static async Task<ImageSource?> LoadContactImageAsync(MeetingContact contact, CancellationToken ct = default)
    {
        var url = (contact.ImageUrl ?? "").Trim();
        if (url.Length == 0) return null;
        if (url.StartsWith('/')) url = BaseUrl + url;
        var bytes = await NordeLix.NordeLixApi.MakeSession().GetByteArrayAsync(url, ct);
        if (bytes.Length == 0) return null;
        var image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = new MemoryStream(bytes);
        image.EndInit();
        image.Freeze();
        return image;
    }
}
