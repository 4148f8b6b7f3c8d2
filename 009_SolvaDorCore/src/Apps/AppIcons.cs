using SkiaSharp;

namespace SolvaDor.Core.Apps;

/// <summary>Icons of routed applications, kept with their rules as PNG data URLs.</summary>
public static class AppIcons
{
    /// <summary>Largest side of a kept icon, in pixels; larger images are scaled down.</summary>
    public const int MaxSize = 256;

    /// <summary>
    /// The image in <paramref name="imagePath"/> (PNG, JPEG, GIF, BMP, ICO, WebP, or AVIF where the
    /// image library reads it) as a "data:image/png;base64," URL, or null when the file is not an
    /// image it can read.
    /// </summary>
    /// <param name="executablePath">The application the icon is for, named when the file is empty.</param>
    public static string? PngDataUrlFromFile(string imagePath, string executablePath)
    {
        var bytes = File.ReadAllBytes(imagePath);
        if (bytes.Length == 0)
        {
            throw new InvalidDataException($"the file is empty, so it is no icon for {Path.GetFileName(executablePath.Replace('\\', '/'))}");
        }

        using var codec = SKCodec.Create(new SKMemoryStream(bytes));
        using var image = codec is null ? null : SKBitmap.Decode(codec);
        if (image is null || image.Width == 0 || image.Height == 0)
        {
            return null;
        }

        var scale = Math.Min(1.0, (double)MaxSize / Math.Max(image.Width, image.Height));
        using var sized = scale < 1.0
            ? image.Resize(new SKImageInfo(Math.Max(1, (int)(image.Width * scale)), Math.Max(1, (int)(image.Height * scale))), new SKSamplingOptions(SKCubicResampler.Mitchell))
            : null;
        using var png = (sized ?? image).Encode(SKEncodedImageFormat.Png, 100);
        return "data:image/png;base64," + Convert.ToBase64String(png.ToArray());
    }
}
