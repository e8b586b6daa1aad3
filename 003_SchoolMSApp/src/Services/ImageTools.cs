using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace SchoolMS.App.Services;

public static class ImageTools
{
    /// <summary>
    /// Read an image at most this big and write it as a JPEG (or PNG when transparency matters).
    /// A raw phone photo would be several megabytes; the database only needs a few kilobytes.
    /// </summary>
    public static byte[] LoadResized(string path, int maxWidth, int maxHeight, bool keepTransparency = false)
    {
        var source = new BitmapImage();
        source.BeginInit();
        source.CacheOption = BitmapCacheOption.OnLoad;   // so the file is no longer held open
        source.UriSource = new Uri(path);
        source.EndInit();
        source.Freeze();

        // Capped at 1 so small images are never enlarged; a 4000x3000 photo into 400x400 scales by
        // 0.1 to 400x300.
        var scale = Math.Min(1.0, Math.Min(
            (double)maxWidth / source.PixelWidth, (double)maxHeight / source.PixelHeight));
        BitmapSource frame = scale < 1
            ? new TransformedBitmap(source, new ScaleTransform(scale, scale))
            : source;

        // Quality 82 trades some detail for a much smaller stored photo.
        BitmapEncoder encoder = keepTransparency ? new PngBitmapEncoder() : new JpegBitmapEncoder { QualityLevel = 82 };
        // JPEG cannot hold transparency.
        if (!keepTransparency && frame.Format != PixelFormats.Bgr24)
            frame = new FormatConvertedBitmap(frame, PixelFormats.Bgr24, null, 0);
        // The Bgr24 conversion above must happen before the frame is added, since the JPEG encoder
        // gets whatever frame is added here.
        encoder.Frames.Add(BitmapFrame.Create(frame));

        using var stream = new MemoryStream();
        encoder.Save(stream);
        return stream.ToArray();
    }
}
