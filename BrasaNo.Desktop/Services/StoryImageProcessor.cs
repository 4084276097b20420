/*
 * Prepares a picture for a story: a 1080×1920 JPEG with the picture scaled to fit and centred on a
 * black background. A picture that already has the 9:16 shape is left as it is.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace BrasaNo.Desktop.Services;

public static class StoryImageProcessor
{
    private const int Width = 1080;
    private const int Height = 1920;

    /// <summary>
    /// Returns destination after writing it, or source when the picture is already 9:16 and
    /// nothing was written. An unreadable file throws.
    /// </summary>
    public static string ProcessTo9x16(string source, string destination)
    {
        var image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.UriSource = new Uri(Path.GetFullPath(source));
        image.EndInit();

        if (image.PixelWidth * 16 == image.PixelHeight * 9) return source;

        var scale = Math.Min((double)Width / image.PixelWidth, (double)Height / image.PixelHeight);
        var w = image.PixelWidth * scale;
        var h = image.PixelHeight * scale;
        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            dc.DrawRectangle(Brushes.Black, null, new Rect(0, 0, Width, Height));
            dc.DrawImage(image, new Rect((Width - w) / 2, (Height - h) / 2, w, h));
        }
        var canvas = new RenderTargetBitmap(Width, Height, 96, 96, PixelFormats.Pbgra32);
        canvas.Render(visual);

        var encoder = new JpegBitmapEncoder { QualityLevel = 90 };
        encoder.Frames.Add(BitmapFrame.Create(canvas));
        using var file = File.Create(destination);
        encoder.Save(file);
        return destination;
    }
}
