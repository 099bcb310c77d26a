using System;
using System.IO;
using System.Windows.Media.Imaging;

namespace JalsaRen.Launcher.Services.Bugs;

public sealed record PreparedImage(
    byte[] Jpeg,
    int Width,
    int Height,
    string Thumb,
    int SourceWidth,
    int SourceHeight);

/// <summary>Turns a user drop into one portable JPEG: longest side <= 1920, <= 1.5 MB, quality 85/75/65/55,
/// downscale in 20% steps. If the target is not reachable, the smallest attempt is sent anyway. Pure WIC.</summary>
public static class ImageShrink
{
    public const int MaxSide = 1920;
    public const int TargetBytes = 1_500_000;
    public const int ThumbSide = 320;
    public const int MaxInputBytes = 40 * 1024 * 1024;

    /// <summary>Decodes raw bytes with BitmapDecoder and writes the JPEG later.
    /// BitmapFrame stays usable after the decoder closes the stream.</summary>
    public static PreparedImage Prepare(byte[] input)
    {
        if (input.Length == 0) throw new LauncherException("bug_image_invalid", "Empty image");
        if (input.Length > MaxInputBytes) throw new LauncherException("bug_image_too_big", $"Image is {input.Length} bytes");
        BitmapSource source;
        try
        {
            using var ms = new MemoryStream(input, writable: false);
            // OnLoad reads every pixel before the using block closes the stream.
            // PreservePixelFormat keeps alpha formats so that Opaque can flatten them.
            var decoder = BitmapDecoder.Create(ms, BitmapCreateOptions.PreservePixelFormat | BitmapCreateOptions.IgnoreColorProfile, BitmapCacheOption.OnLoad);
            source = decoder.Frames[0];
        }
        catch (Exception ex) when (ex is NotSupportedException or FileFormatException or ArgumentException
            or InvalidOperationException or System.Runtime.InteropServices.COMException or OverflowException or IOException)
        {
            throw new LauncherException("bug_image_invalid", "Not an image: " + ex.GetType().Name, ex);
        }
        return Prepare(source);
    }

    public static PreparedImage Prepare(BitmapSource source)
    {
        int sw = source.PixelWidth, sh = source.PixelHeight;
        // Each side must be 16 to 16384 pixels. The check sits here so that a BitmapSource passed
        // in directly is held to it too.
        if (sw < 16 || sh < 16 || sw > 16384 || sh > 16384)
            throw new LauncherException("bug_image_invalid", $"Bad image size {sw}x{sh}");

        // JPEG has no alpha: composite onto white / Bgr24
        var opaque = Opaque(source);

        // Images are only scaled down. A 3840x2160 source starts at 0.5 and becomes 1920x1080; a
        // source at or under 1920 keeps 1.0.
        double scale = Math.Min(1.0, MaxSide / (double)Math.Max(sw, sh));
        var qualities = new[] { 85, 75, 65, 55 };
        byte[] jpeg = Array.Empty<byte>();
        BitmapSource work = opaque;

        // This tries up to six sizes, each 80% of the last: 1920, 1536, 1229, 983, 786 and 629 for
        // that source. If none fits, jpeg keeps the quality-55 result of the last size.
        for (int step = 0; step < 6; step++)
        {
            // A scale within 0.1% of 1 reuses the opaque bitmap instead of resampling it.
            work = scale < 0.999 ? Freeze(new TransformedBitmap(opaque, new System.Windows.Media.ScaleTransform(scale, scale))) : opaque;
            foreach (var q in qualities)
            {
                jpeg = Encode(work, q);
                if (jpeg.Length <= TargetBytes) break;
            }
            // The inner break only leaves the quality loop; this one stops the shrinking.
            if (jpeg.Length <= TargetBytes) break;
            scale *= 0.8;
        }

        // Thumb from the final image
        double tscale = Math.Min(1.0, (double)ThumbSide / Math.Max(work.PixelWidth, work.PixelHeight));
        var small = tscale < 0.999 ? Freeze(new TransformedBitmap(work, new System.Windows.Media.ScaleTransform(tscale, tscale))) : work;
        var thumbBytes = Encode(small, 70);
        string thumb = "data:image/jpeg;base64," + Convert.ToBase64String(thumbBytes);

        // Width and Height describe the JPEG being sent; the source size is kept separately.
        return new PreparedImage(jpeg, work.PixelWidth, work.PixelHeight, thumb, sw, sh);
    }

    /// <summary>Small decoded preview for the chosen file, for the picker row.</summary>
    public static string Thumbnail(string path)
    {
        var bmp = new BitmapImage();
        bmp.BeginInit();
        bmp.CacheOption = BitmapCacheOption.OnLoad;
        bmp.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
        // Only the width is set, so the height follows the aspect ratio.
        bmp.DecodePixelWidth = ThumbSide;
        bmp.UriSource = new Uri(path, UriKind.Absolute);
        bmp.EndInit();
        bmp.Freeze();
        var bytes = Encode(Opaque(bmp), 70);
        return "data:image/jpeg;base64," + Convert.ToBase64String(bytes);
    }

    static BitmapSource Opaque(BitmapSource source)
    {
        if (source.Format == System.Windows.Media.PixelFormats.Bgr24 || source.Format == System.Windows.Media.PixelFormats.Bgr32)
            return Freeze(source);
        return Freeze(new FormatConvertedBitmap(source, System.Windows.Media.PixelFormats.Bgr24, null, 0));
    }

    static BitmapSource Freeze(BitmapSource b)
    {
        if (b.CanFreeze && !b.IsFrozen) b.Freeze();
        return b;
    }

    static byte[] Encode(BitmapSource source, int quality)
    {
        var enc = new JpegBitmapEncoder { QualityLevel = quality };
        enc.Frames.Add(BitmapFrame.Create(source));
        using var ms = new MemoryStream();
        enc.Save(ms);
        return ms.ToArray();
    }

    /// <summary>The clipboard's image (CF_DIB) as .bmp bytes; null when it holds none. Called on the UI thread.</summary>
    public static byte[]? FromClipboard()
        => System.Windows.Clipboard.GetData(System.Windows.DataFormats.Dib) is MemoryStream dib ? DibToBmp(dib.ToArray()) : null;

    /// <summary>CF_DIB bitmap to complete .bmp bytes (14-byte header in front) so that System.Drawing and WPF can read it.</summary>
    public static byte[] DibToBmp(byte[] dib)
    {
        if (dib.Length < 40) return null;
        int headerSize = BitConverter.ToInt32(dib, 0);
        if (headerSize < 12 || headerSize > dib.Length) return null;
        short bitCount = headerSize >= 16 ? BitConverter.ToInt16(dib, 14) : (short)24;
        int compression = headerSize >= 20 ? BitConverter.ToInt32(dib, 16) : 0;
        int colorsUsed = headerSize >= 36 ? BitConverter.ToInt32(dib, 32) : 0;

        // With bitfields compression and a 40-byte header, the three masks follow the header
        int masks = (headerSize == 40 && compression == 3) ? 12 : 0;
        // Without a colors-used count, formats up to 8 bits carry a full palette: 8-bit gives 256
        // entries, which is 1024 bytes.
        int palette = colorsUsed != 0 ? colorsUsed : (bitCount <= 8 ? 1 << bitCount : 0);
        // For an 8-bit image with a 40-byte header this is 14+40+1024 = 1078. For 32-bit bitfields
        // it is 14+40+12 = 66.
        int pixelOffset = 14 + headerSize + masks + palette * 4;

        var bmp = new byte[14 + dib.Length];
        bmp[0] = (byte)'B'; bmp[1] = (byte)'M';
        // The file-size field covers the new 14-byte header plus the whole DIB.
        BitConverter.GetBytes(bmp.Length).CopyTo(bmp, 2);
        BitConverter.GetBytes(pixelOffset).CopyTo(bmp, 10);
        dib.CopyTo(bmp, 14);
        return bmp;
    }
}
