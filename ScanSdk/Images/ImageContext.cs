using System.Drawing;

namespace NAPS2.Images;

/// <summary>Decodes and encodes the images the library works on.</summary>
public abstract class ImageContext
{
    public abstract Bitmap Load(byte[] data);

    public abstract byte[] Encode(Bitmap bitmap, ImageFileFormat format, int quality);
}

public enum ImageFileFormat
{
    Unspecified,
    Png,
    Jpeg
}

public enum BitDepth
{
    Color,
    Grayscale,
    BlackAndWhite
}

public class ImageSaveOptions
{
    /// <summary>The JPEG quality, 0 to 100; -1 keeps the library default.</summary>
    public int Quality { get; set; } = -1;
}
