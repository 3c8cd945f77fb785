using System.Buffers.Binary;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO.Hashing;
using System.Text;

namespace NAPS2.Images.Gdi;

/// <summary>
/// Images through System.Drawing (GDI+, libgdiplus on Linux). libgdiplus neither writes nor reads the resolution of
/// PNG and JPEG files, so it is written into and read from their pHYs chunk and JFIF header here.
/// </summary>
public class GdiImageContext : ImageContext
{
    private static readonly byte[] PngSignature = [0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10];

    public override Bitmap Load(byte[] data)
    {
        using var stream = new MemoryStream(data);
        using var image = Image.FromStream(stream);
        var bitmap = new Bitmap(image);
        // Both axes take the one value found in the file. Without it the bitmap keeps whatever
        // resolution System.Drawing assigned.
        if (ReadDpi(data) is { } dpi) bitmap.SetResolution(dpi, dpi);
        return bitmap;
    }

    public override byte[] Encode(Bitmap bitmap, ImageFileFormat format, int quality)
    {
        using var stream = new MemoryStream();
        if (format == ImageFileFormat.Jpeg)
        {
            var codec = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
            using var parameters = new EncoderParameters(1);
            // The quality is clamped to the encoder's 0 to 100 range, so 120 is written as 100.
            parameters.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, (long)Math.Clamp(quality, 0, 100));
            bitmap.Save(stream, codec, parameters);
        }
        else
        {
            bitmap.Save(stream, ImageFormat.Png);
        }
        var data = stream.ToArray();
        // Only the horizontal resolution is written, and it goes to both axes. A resolution of
        // zero or less leaves the encoded bytes unchanged.
        var dpi = (int)Math.Round(bitmap.HorizontalResolution);
        if (dpi <= 0) return data;
        if (format == ImageFileFormat.Jpeg)
        {
            // JFIF APP0 layout: byte 13 is the unit (1 = dots per inch), and bytes 14-15 and 16-17
            // are the big-endian X and Y densities. A JPEG without a JFIF header is returned as it
            // is.
            if (IsJfif(data))
            {
                data[13] = 1;
                BinaryPrimitives.WriteUInt16BigEndian(data.AsSpan(14), (ushort)dpi);
                BinaryPrimitives.WriteUInt16BigEndian(data.AsSpan(16), (ushort)dpi);
            }
            return data;
        }
        // A pHYs chunk in pixels per metre, right after the 25 bytes of signature and IHDR chunk.
        var chunk = new byte[21];
        BinaryPrimitives.WriteInt32BigEndian(chunk, 9);
        Encoding.ASCII.GetBytes("pHYs", chunk.AsSpan(4));
        // The value is pixels per metre, so 300 dpi / 0.0254 = 11811.02, which rounds to 11811.
        BinaryPrimitives.WriteInt32BigEndian(chunk.AsSpan(8), (int)Math.Round(dpi / 0.0254));
        BinaryPrimitives.WriteInt32BigEndian(chunk.AsSpan(12), (int)Math.Round(dpi / 0.0254));
        // Unit byte 1 means the metre.
        chunk[16] = 1;
        // The CRC covers the chunk type and data, which are the 13 bytes from offset 4.
        BinaryPrimitives.WriteUInt32BigEndian(chunk.AsSpan(17), Crc32.HashToUInt32(chunk.AsSpan(4, 13)));
        // 33 is the 8-byte signature plus the 25-byte IHDR chunk (length, type, 13 data bytes,
        // CRC). PNG requires IHDR first, and a pHYs chunk must come before IDAT.
        return [.. data.AsSpan(0, 33), .. chunk, .. data.AsSpan(33)];
    }

    /// <summary>
    /// Length above 18 keeps bytes 13 to 17 readable. The FF E0 APP0 marker is expected at offset 2
    /// and "JFIF\0" at offset 6.
    /// </summary>
    private static bool IsJfif(byte[] data) =>
        data.Length > 18 && data[2] == 0xFF && data[3] == 0xE0 && Encoding.ASCII.GetString(data, 6, 5) == "JFIF\0";

    private static float? ReadDpi(byte[] data)
    {
        if (IsJfif(data))
        {
            var density = BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(14));
            // Unit 2 is dots per centimetre, so 118 becomes 299.72 dpi. Unit 0 carries only an
            // aspect ratio and gives null. Only the X density is read.
            return data[13] switch { 1 => density, 2 => density * 2.54f, _ => null };
        }
        if (!data.AsSpan().StartsWith(PngSignature)) return null;
        // Each chunk spans 12 + length bytes: length, type, data and CRC. The loop needs 8 bytes
        // to read a length and type.
        for (var at = 8; at + 8 <= data.Length;)
        {
            var length = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(at));
            var type = Encoding.ASCII.GetString(data, at + 4, 4);
            // A pHYs chunk must precede IDAT, so the search stops there.
            if (type == "IDAT") break;
            // Pixels per metre times 0.0254, so 11811 reads back as 299.9994.
            if (type == "pHYs" && data[at + 16] == 1) return BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(at + 8)) * 0.0254f;
            at += 12 + length;
        }
        return null;
    }
}
