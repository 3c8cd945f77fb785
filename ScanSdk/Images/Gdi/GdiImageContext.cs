using System.Drawing;
using System.Drawing.Imaging;

namespace NAPS2.Images.Gdi;

/// <summary>Images through System.Drawing (GDI+, libgdiplus on Linux).</summary>
public class GdiImageContext : ImageContext
{
    public override Bitmap Load(byte[] data)
    {
        using var stream = new MemoryStream(data);
        using var image = Image.FromStream(stream);
        return new Bitmap(image);
    }

    public override byte[] Encode(Bitmap bitmap, ImageFileFormat format, int quality)
    {
        using var stream = new MemoryStream();
        if (format == ImageFileFormat.Jpeg)
        {
            var codec = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
            using var parameters = new EncoderParameters(1);
            parameters.Param[0] = new EncoderParameter(Encoder.Quality, (long)Math.Clamp(quality, 0, 100));
            bitmap.Save(stream, codec, parameters);
        }
        else
        {
            bitmap.Save(stream, ImageFormat.Png);
        }
        return stream.ToArray();
    }
}
