using System.IO;
using System.Windows.Media.Imaging;

namespace BrivoTor.Mail.App.Services;

/// <summary>
/// Turns picture bytes into something WPF can show, without the two ways a bitmap has of making a mail window
/// look broken: a picture decoded at its own size when the page lays it out a few pixels wide hits a renderer
/// limit that has no error (the whole Messages tab simply stops painting), and one that cannot be decoded, or
/// whose codec is absent, throws where the caller draws a missing-picture mark instead.
/// </summary>
public static class Images
{
    /// <summary>Frozen so it can be used on any thread; null when the bytes cannot be decoded.</summary>
    public static BitmapSource? Decode(byte[] data, int? height = null)
    {
        try
        {
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.StreamSource = new MemoryStream(data);
            // OnLoad reads the whole stream during EndInit. Freeze needs that, and afterwards the
            // bitmap no longer depends on the MemoryStream.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            // Only the height is set, so WPF scales the width to keep the aspect ratio, and the
            // picture is decoded near the size it is shown at.
            if (height is { } tall) bitmap.DecodePixelHeight = tall;
            bitmap.EndInit();
            bitmap.Freeze();
            return bitmap;
        }
        catch (Exception ex) when (ex is NotSupportedException or FileFormatException or IOException
            or ArgumentException or InvalidOperationException or OverflowException) { return null; }
    }
}
